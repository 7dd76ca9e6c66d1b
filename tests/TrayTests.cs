/*
 * Starts a separate agent for each test through AgentHost and drives its tray menu: item 2 copies
 * the pairing token to the clipboard, and item 3, clicked by Dispose, stops the agent and closes
 * its listener.
 */
using System.Net.Http;
using System.Windows.Forms;
using Xunit;

namespace SyleRen.OutputDeviceAgent.Tests
{
    public class TrayTests
    {
        [Fact]
        public void CopyPairingToken_PutsTheTokenOnTheClipboard()
        {
            using (AgentHost agent = new AgentHost())
            {
                // The clipboard is seeded first, so the test proves the click replaced the text.
                agent.OnUi(() => { Clipboard.SetText("before"); return 0; });
                agent.Click(2);
                Assert.Equal(AgentHost.KeptToken, agent.OnUi(Clipboard.GetText));
            }
        }

        [Fact]
        public void Stop_ClosesTheListener()
        {
            using (AgentHost agent = new AgentHost())
            {
                Assert.Equal(200, agent.Send("GET", "/health").Status);
                // After this, the using block's own Dispose returns at once because the agent has
                // already stopped.
                agent.Dispose();
                Assert.ThrowsAny<HttpRequestException>(() => agent.Send("GET", "/health"));
            }
        }
    }
}
