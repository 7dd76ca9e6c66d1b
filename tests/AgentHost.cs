using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Port 9123 is fixed, so one agent runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleRen.OutputDeviceAgent.Tests
{
    /// <summary>
    /// Hosts the real agent as Program.Main does, with Application.Run on an STA thread, and stops it
    /// through the tray's own "stop" item on that thread. Every agent runs on the same thread, one
    /// after the other: Mono's Windows Forms sends the quit message to the thread that first used it.
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleRen");
        /// <summary>The pairing token as the agent keeps it in output-agent-token.txt.</summary>
        public static string KeptToken { get { return File.ReadAllText(Path.Combine(DataDirectory, "output-agent-token.txt")); } }
        private static readonly BlockingCollection<AgentHost> starts = new BlockingCollection<AgentHost>();
        internal OutputAgentContext Context;
        private Exception failure;
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim();
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();
        private readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9123/") };

        public AgentHost()
        {
            starts.Add(this);
            ready.Wait();
            if (failure != null) throw failure;
        }

        static AgentHost()
        {
            Thread thread = new Thread(delegate ()
            {
                foreach (AgentHost host in starts.GetConsumingEnumerable())
                {
                    try { host.Context = new OutputAgentContext(); }
                    catch (Exception ex) { host.failure = ex; }
                    host.ready.Set();
                    if (host.Context != null) Application.Run(host.Context);
                    host.stopped.Set();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        internal T Field<T>(string name)
        {
            return (T)typeof(OutputAgentContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Context);
        }

        /// <summary>Clicks tray menu item <paramref name="index"/> on the agent's UI thread.</summary>
        public void Click(int index)
        {
            ToolStripItem item = Field<NotifyIcon>("tray").ContextMenuStrip.Items[index];
            Field<Control>("uiInvoker").BeginInvoke(new MethodInvoker(item.PerformClick));
        }

        public T OnUi<T>(Func<T> action)
        {
            return (T)Field<Control>("uiInvoker").Invoke(action);
        }

        public (int Status, string Body) Send(string method, string path, string json = null, string origin = null, string token = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            if (token != null) request.Headers.Add("X-UA-Output-Token", token);
            using (HttpResponseMessage response = http.SendAsync(request).GetAwaiter().GetResult())
                return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        public void Dispose()
        {
            if (stopped.IsSet) return;
            Click(3);
            stopped.Wait();
        }
    }
}
