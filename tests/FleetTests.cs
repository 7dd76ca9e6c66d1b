/*
 * Checks that an agent registers with the admin server and prints and reports the jobs queued for
 * it there. FleetHost writes the config, starts AdminServer.exe on it, waits for its first output
 * line and only then starts an agent; Dispose undoes these steps in reverse. The tests see the
 * agent's work only through the server's HTML page, polled by WaitForPage, and through files in
 * AgentHost.DataDirectory. The node id is read when the test class is built, which xUnit does
 * after the fixture has started the agent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SyleRen.OutputDeviceAgent.Tests
{
    /// <summary>
    /// The admin server stand-in on port 18080, and an agent that is its client instance through
    /// an install_config.php above the test build.
    /// </summary>
    public sealed class FleetHost : IDisposable
    {
        public const string SettingsPage = "http://127.0.0.1:18080/mikrotik/admin/output_devices.php";
        private static readonly string configFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "install_config.php"));
        public readonly AgentHost Agent;
        private readonly Process server;

        public FleetHost()
        {
            // AdminServer reads the instance id and secret only once, at start, so the file must
            // exist before the process is launched.
            WriteConfig("fleet-secret");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdminServer.exe");
            // Both paths are quoted so that directories containing spaces still reach the server
            // as single arguments.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port 18080 \"" + configFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The stand-in prints its address once it listens.
            server.StandardOutput.ReadLine();
            Agent = new AgentHost();
        }

        public static void WriteConfig(string secret)
        {
            // The secret is pasted unescaped into a single-quoted PHP string, and the server's
            // parser stops at the first quote, so a secret must not contain quotes.
            File.WriteAllText(configFile, "<?php\nreturn [\n    'install_type' => 'client',\n    'server_url' => 'http://127.0.0.1:18080/',\n    'instance_id' => 'branch-7',\n    'secret' => '" + secret + "',\n];\n");
        }

        /// <summary>Reads the settings page until it matches the pattern, for up to 30 s.</summary>
        public static void WaitForPage(string pattern)
        {
            string page = "";
            using (WebClient web = new WebClient())
                for (int i = 0; i < 60 && !Regex.IsMatch(page, pattern); i++, Thread.Sleep(500)) page = web.DownloadString(SettingsPage);
            // If nothing matched, this fails and shows the last page that was read.
            Assert.Matches(pattern, page);
        }

        public void Dispose()
        {
            // The agent stops first, so it does not poll a server that is already gone or read a
            // config file that has been deleted.
            Agent.Dispose();
            server.Kill();
            File.Delete(configFile);
        }
    }

    public class FleetTests : IClassFixture<FleetHost>
    {
        private readonly FleetHost fleet;
        private readonly string node = File.ReadAllText(Path.Combine(AgentHost.DataDirectory, "output-agent-node.txt"));

        public FleetTests(FleetHost fleet) { this.fleet = fleet; }

        [Fact]
        public void Registration_RecordsTheNode_AndAWrongSecretIsRefused()
        {
            string token = AgentHost.KeptToken;
            // The node id and the token are put into the regex unescaped; ".*" skips the Machine,
            // Version, Port and Network cells, and the printers must be listed in this order.
            FleetHost.WaitForPage("<tr><td>" + node + "</td>.*<td>" + token + "</td><td>Office_PDF \\(default\\), Front_Desk</td></tr>");

            string errorFile = Path.Combine(AgentHost.DataDirectory, "output-agent-registration-error.txt");
            // AdminServer still holds "fleet-secret" from its start, so an agent that signs with
            // this secret gets its signature refused with 401.
            FleetHost.WriteConfig("wrong-secret");
            try
            {
                // The old error file is deleted so the assertion reads only what this registration
                // wrote.
                File.Delete(errorFile);
                // RegisterWithMain is private and returns a Task, so it is called through
                // reflection and waited on.
                MethodInfo register = typeof(OutputAgentContext).GetMethod("RegisterWithMain", BindingFlags.NonPublic | BindingFlags.Instance);
                ((Task)register.Invoke(fleet.Agent.Context, null)).Wait();
                Assert.Contains("(401) Unauthorized", File.ReadAllText(errorFile));
            }
            finally { FleetHost.WriteConfig("fleet-secret"); }
        }

        [Fact]
        public void FleetJobs_ArePrintedAndReported()
        {
            // The server gives each job the id jobs.Count + 1 and state "queued"; the agent picks
            // it up on its next poll and reports the result as done or failed, with a message.
            string html = Queue("{\"node_id\":\"" + node + "\",\"type\":\"HTML\",\"printer\":\"Office_PDF\",\"copies\":1,\"paper\":\"a5\",\"title\":\"Ticket\",\"html\":\"<p>Ticket</p>\"}");
            string file = Queue("{\"node_id\":\"" + node + "\",\"type\":\"FILE\",\"printer\":\"Office_PDF\",\"copies\":1,\"file_name\":\"x.txt\",\"file_base64\":\"aGk=\"}");
            FleetHost.WaitForPage("<tr><td>" + html + "</td><td>" + node + "</td><td>HTML</td><td>Office_PDF</td><td>done</td><td>Succeeded</td></tr>");
            // A .txt file is rejected with the same error that /print-file returns for a.txt in
            // HttpApiTests.
            FleetHost.WaitForPage("<tr><td>" + file + "</td><td>" + node + "</td><td>FILE</td><td>Office_PDF</td><td>failed</td><td>unsupported_print_file</td></tr>");
        }

        private static string Queue(string job)
        {
            using (WebClient web = new WebClient())
                return Regex.Match(web.UploadString(FleetHost.SettingsPage, job), "\"id\":(\\d+)").Groups[1].Value;
        }
    }
}
