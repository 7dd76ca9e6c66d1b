/*
 * Calls the agent's local HTTP API on port 9123 through the shared AgentHost fixture and compares
 * exact status codes and JSON bodies. A request without an Origin header counts as local; one with
 * the foreign Origin must carry X-UA-Output-Token, and pairing refuses it outright. The machine
 * must have the CUPS queues Office_PDF and Front_Desk and the SANE test backend. Rejected print
 * jobs answer 500 with ok false and an error code.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace SyleRen.OutputDeviceAgent.Tests
{
    public class HttpApiTests : IClassFixture<AgentHost>
    {
        /// <summary>
        /// This value is only sent as an Origin header and is never resolved.
        /// </summary>
        private const string Foreign = "http://remote.example";
        private readonly AgentHost agent;

        public HttpApiTests(AgentHost agent) { this.agent = agent; }

        [Fact]
        public void HealthIsOpen_AndPairingGivesTheKeptTokenToLocalCallersOnly()
        {
            // Health needs no token, even from a foreign origin, and reports that remote callers
            // need one.
            Assert.Equal((200, "{\"ok\":true,\"service\":\"NOC Output Device Agent\",\"version\":\"1.1.0\",\"network\":true,\"token_required_for_remote\":true}"), agent.Send("GET", "/health", origin: Foreign));
            string kept = AgentHost.KeptToken;
            // The pairing reply must match the token kept in output-agent-token.txt.
            Assert.Equal((200, "{\"ok\":true,\"token\":\"" + kept + "\"}"), agent.Send("GET", "/pairing"));
            Assert.Equal((403, "{\"ok\":false,\"error\":\"pairing_local_only\"}"), agent.Send("GET", "/pairing", origin: Foreign));
        }

        [Fact]
        public void Printers_ListsCupsQueues_AndForeignCallersNeedTheToken()
        {
            string token = AgentHost.KeptToken;
            // The order is the CUPS queue order that FleetTests also expects in the node's printer
            // list.
            Assert.Equal((200, "[\"Office_PDF\",\"Front_Desk\"]"), agent.Send("GET", "/printers"));
            Assert.Equal((401, "{\"ok\":false,\"error\":\"invalid_output_agent_token\"}"), agent.Send("GET", "/printers", origin: Foreign));
            // The kept token lets the same foreign caller through.
            Assert.Equal((200, "[\"Office_PDF\",\"Front_Desk\"]"), agent.Send("GET", "/printers", origin: Foreign, token: token));
        }

        [Fact]
        public void Scanners_ListsSaneTestDevices()
        {
            // These are the two devices of the SANE test backend.
            Assert.Equal((200, "[\"Noname frontend-tester (test:0)\",\"Noname frontend-tester (test:1)\"]"), agent.Send("GET", "/scanners"));
        }

        [Fact]
        public void Print_SendsThePageToTheCupsQueue()
        {
            // Jobs are counted before and after the print; two copies still make one CUPS job, so
            // the count grows by exactly one.
            int before = QueueJobs("Office_PDF");
            Assert.Equal((200, "{\"ok\":true,\"printer\":\"Office_PDF\",\"status\":\"Succeeded\"}"),
                agent.Send("POST", "/print", "{\"printer\":\"Office_PDF\",\"html\":\"<p>Receipt</p>\",\"copies\":2,\"paper\":\"80mm\"}"));
            Assert.Equal(before + 1, QueueJobs("Office_PDF"));
        }

        [Fact]
        public void Print_RejectsMissingHtmlAndUnknownPrinter()
        {
            // An empty html value is refused the same way as a missing one.
            Assert.Equal((500, "{\"ok\":false,\"error\":\"printer_and_html_required\"}"), agent.Send("POST", "/print", "{\"printer\":\"Office_PDF\",\"html\":\"\"}"));
            // The unknown printer name is echoed after the colon.
            Assert.Equal((500, "{\"ok\":false,\"error\":\"printer_not_installed: Nowhere\"}"), agent.Send("POST", "/print", "{\"printer\":\"Nowhere\",\"html\":\"<p>x</p>\"}"));
        }

        [Fact]
        public void PrintFile_RejectsBadJobsBeforeTheShell()
        {
            // A file name without file_base64 counts as a missing file.
            Assert.Equal((500, "{\"ok\":false,\"error\":\"printer_and_file_required\"}"), agent.Send("POST", "/print-file", "{\"printer\":\"Office_PDF\",\"file_name\":\"a.pdf\"}"));
            Assert.Equal((500, "{\"ok\":false,\"error\":\"printer_not_installed: Nowhere\"}"), agent.Send("POST", "/print-file", "{\"printer\":\"Nowhere\",\"file_name\":\"a.pdf\",\"file_base64\":\"JVBERi0=\"}"));
            // The content is valid base64, so the .txt extension alone is what gets refused.
            Assert.Equal((500, "{\"ok\":false,\"error\":\"unsupported_print_file\"}"), agent.Send("POST", "/print-file", "{\"printer\":\"Office_PDF\",\"file_name\":\"a.txt\",\"file_base64\":\"aGk=\"}"));
            // The .pdf extension is accepted here, but the content does not decode as base64.
            Assert.Equal((500, "{\"ok\":false,\"error\":\"invalid_print_file\"}"), agent.Send("POST", "/print-file", "{\"printer\":\"Office_PDF\",\"file_name\":\"a.pdf\",\"file_base64\":\"not base64!\"}"));
        }

        [Fact]
        public async Task Preflight_Answers204WithCors_AndUnknownPathIsNotFound()
        {
            Assert.Equal((404, "{\"ok\":false,\"error\":\"not_found\"}"), agent.Send("GET", "/nothing"));
            using (HttpClient http = new HttpClient())
            using (HttpResponseMessage response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:9123/print")))
            {
                Assert.Equal(204, (int)response.StatusCode);
                // The values are joined, so a repeated header would fail this check.
                Assert.Equal("*", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Origin")));
                Assert.Equal("Content-Type, X-UA-Output-Token", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Headers")));
            }
        }

        private static int QueueJobs(string queue)
        {
            // "-W all" lists both completed and pending jobs, so a job that has already printed is
            // still counted.
            using (Process lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o " + queue) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = lpstat.StandardOutput.ReadToEnd();
                lpstat.WaitForExit();
                // Empty lines are dropped, so a trailing newline or empty output adds nothing to
                // the count.
                return output.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }
    }
}
