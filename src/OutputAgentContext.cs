/*
 * Runs a tray-resident print agent that takes print jobs over an HTTP listener on port 9123 and
 * also pulls jobs from a main server. The constructor loads or creates a persisted access token
 * and node id, builds the tray menu, starts the listener and its accept loop, then starts two
 * timers: one re-registers the node and its printers with the main server every minute, the other
 * polls the server every four seconds for one queued job. HTTP requests and fleet jobs both pass
 * through the single-slot printQueue semaphore, so prints run one at a time. HTML jobs are
 * rendered in a hidden WebView2 on the UI thread through uiInvoker, while PDF and DOCX files are
 * handed to the shell "printto" verb. Server calls read their address, instance id and secret from
 * an install_config.php one directory above the executable and carry an HMAC signature when a
 * secret is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyleRen.OutputDeviceAgent
{
    /// <summary>
    /// An ApplicationContext with no main form, so the message loop keeps running while only the
    /// tray icon is visible, until ExitThread is called.
    /// </summary>
    internal sealed class OutputAgentContext : ApplicationContext
    {
        /// <summary>
        /// Assigned by StartListener, which tries a second time if the first prefix fails. Its
        /// prefix list is later used to report whether the agent is reachable from the network.
        /// </summary>
        private HttpListener listener;
        private readonly NotifyIcon tray;
        /// <summary>
        /// Shared secret that non-local callers must send in the X-UA-Output-Token header. It is
        /// also sent to the main server at registration and can be shown or copied from the tray
        /// menu.
        /// </summary>
        private readonly string accessToken;
        /// <summary>
        /// Identifies this machine in fleet registration and polling. It is persisted so it stays
        /// the same across restarts when the file can be written.
        /// </summary>
        private readonly string nodeId;
        private readonly System.Threading.Timer registrationTimer;
        private readonly System.Threading.Timer fleetPollTimer;
        /// <summary>
        /// Capacity of one, so HTTP print requests and fleet jobs wait for each other and only one
        /// print runs at any moment.
        /// </summary>
        private readonly SemaphoreSlim printQueue = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Never shown. It serves only as a BeginInvoke target, so work started from thread-pool
        /// threads can be marshalled onto the thread that created it.
        /// </summary>
        private readonly Control uiInvoker = new Control();
        /// <summary>
        /// Set by ExitThreadCore. ListenLoop checks it to leave its loop and to skip the retry
        /// pause while shutting down.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// The limit is raised to 32 MB so large HTML bodies and base64 file payloads can be parsed
        /// and produced. This one instance is shared by every handler and timer callback.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        public OutputAgentContext()
        {
            // Forces the window handle to exist now, on the UI thread, before any worker thread
            // calls BeginInvoke on this control.
            uiInvoker.CreateControl();
            accessToken = LoadOrCreateToken();
            nodeId = LoadOrCreateNodeId();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("فتح إعدادات الطابعات والماسحات", null, delegate { OpenSettings(); });
            menu.Items.Add("عرض معلومات الربط الشبكي", null, delegate { ShowNetworkInfo(); });
            menu.Items.Add("نسخ مفتاح ربط الطابعات", null, delegate { CopyPairingToken(); });
            menu.Items.Add("إيقاف الوكيل", null, delegate { ExitThread(); });
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "NOC Output Device Agent", Visible = true, ContextMenuStrip = menu };
            tray.DoubleClick += delegate { OpenSettings(); };
            // Must run before ListenLoop starts, because the loop reads listener.IsListening on
            // its first check.
            StartListener();
            Task.Run(ListenLoop);
            // First registration after 1.5 s, then every 60 s. The callback only starts
            // RegisterWithMain and does not wait for it.
            registrationTimer = new System.Threading.Timer(delegate { Task.Run(RegisterWithMain); }, null, 1500, 60000);
            // First poll after 5 s, then every 4 s. Each tick handles at most one job, and a tick
            // that arrives during a slow print queues behind printQueue.
            fleetPollTimer = new System.Threading.Timer(delegate { Task.Run(PollFleetJobs); }, null, 5000, 4000);
        }

        /// <summary>
        /// Tries the all-interfaces prefix first, which needs a URL reservation or elevated rights.
        /// If Start throws, it falls back to a loopback-only prefix. If that also fails, the
        /// exception leaves the constructor.
        /// </summary>
        private void StartListener()
        {
            HttpListener candidate = null;
            try
            {
                candidate = new HttpListener();
                candidate.Prefixes.Add("http://+:9123/");
                candidate.Start();
                listener = candidate;
            }
            catch
            {
                // The failed listener is closed before a new one is created. Errors during that
                // close are ignored.
                try { if (candidate != null) candidate.Close(); } catch { }
                candidate = new HttpListener();
                candidate.Prefixes.Add("http://127.0.0.1:9123/");
                candidate.Start();
                listener = candidate;
            }
        }

        /// <summary>
        /// Opens the local admin page with the default shell handler. Any failure to launch is
        /// ignored.
        /// </summary>
        private void OpenSettings()
        {
            try { Process.Start("http://127.0.0.1:8080/mikrotik/admin/output_devices.php"); }
            catch { }
        }

        /// <summary>
        /// If the clipboard call throws, for example because another process holds the clipboard,
        /// the token is shown in a message box instead.
        /// </summary>
        private void CopyPairingToken()
        {
            try
            {
                Clipboard.SetText(accessToken);
                tray.ShowBalloonTip(2500, "SyleRen", "تم نسخ مفتاح ربط الطابعات.", ToolTipIcon.Info);
            }
            catch { MessageBox.Show(accessToken, "مفتاح ربط الطابعات", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Builds one URL per non-loopback IPv4 address of this host. If name resolution fails or
        /// finds no such address, only the loopback URL is shown, followed in either case by the
        /// pairing token.
        /// </summary>
        private void ShowNetworkInfo()
        {
            List<string> urls = new List<string>();
            try
            {
                foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                        urls.Add("http://" + address + ":9123");
            }
            catch { }
            string message = urls.Count > 0 ? string.Join("\r\n", urls.ToArray()) : "http://127.0.0.1:9123";
            MessageBox.Show("عناوين وكيل الطباعة:\r\n" + message + "\r\n\r\nمفتاح الربط:\r\n" + accessToken, "معلومات ربط الطابعات", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reuses a stored token only if it is at least 32 characters after trimming. Otherwise 32
        /// random bytes are made base64url without padding: 32 bytes encode to 44 characters ending
        /// in one '=', which leaves 43. On any I/O failure it returns two concatenated GUIDs (64
        /// hex characters) that are not saved, so the token changes on every start.
        /// </summary>
        private static string LoadOrCreateToken()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleRen");
            string file = Path.Combine(directory, "output-agent-token.txt");
            try
            {
                if (File.Exists(file))
                {
                    string current = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (current.Length >= 32) return current;
                }
                Directory.CreateDirectory(directory);
                byte[] raw = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(raw);
                string token = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                File.WriteAllText(file, token, new UTF8Encoding(false));
                return token;
            }
            catch { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Same load-or-create pattern. A new id is "node-" plus 32 hex digits, 37 characters,
        /// which passes the 24-character check on the next load. The fallback is not saved, so the
        /// id changes each run if the file cannot be written.
        /// </summary>
        private static string LoadOrCreateNodeId()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleRen");
            string file = Path.Combine(directory, "output-agent-node.txt");
            try
            {
                if (File.Exists(file))
                {
                    string current = File.ReadAllText(file).Trim();
                    if (current.Length >= 24) return current;
                }
                Directory.CreateDirectory(directory);
                string id = "node-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(file, id, new UTF8Encoding(false));
                return id;
            }
            catch { return "node-" + Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Pulls the quoted value of a 'key' =&gt; 'value' entry out of PHP array text, with either
        /// quote style and a case-insensitive key. For example, 'instance_id' =&gt; ' abc ' yields
        /// "abc". The value cannot contain quotes, and no match or a null source gives "".
        /// </summary>
        private static string PhpValue(string source, string key)
        {
            Match match = Regex.Match(source ?? "", "['\"]" + Regex.Escape(key) + "['\"]\\s*=>\\s*['\"]([^'\"]*)['\"]", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }

        /// <summary>
        /// Sends this node's id, port, network flag, token and printer list to the main server.
        /// Every failure, including a non-success HTTP status (GetResponseAsync throws on those),
        /// is caught and logged to a file, so the timer never sees an exception.
        /// </summary>
        private async Task RegisterWithMain()
        {
            try
            {
                string configFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "install_config.php"));
                string config = File.Exists(configFile) ? File.ReadAllText(configFile, Encoding.UTF8) : "";
                string installType = PhpValue(config, "install_type");
                // A missing install_type is treated as a server install.
                if (installType == "") installType = "server";
                string mainUrl = PhpValue(config, "server_url");
                if (mainUrl == "") mainUrl = "http://127.0.0.1:8080/";
                string instanceId = PhpValue(config, "instance_id");
                string secret = PhpValue(config, "secret");
                // A server install without an instance id uses "server-local", which also turns
                // off signing below.
                if (installType == "server" && instanceId == "") instanceId = "server-local";
                string baseUrl = mainUrl.TrimEnd('/');
                // A server_url ending in "/admin" or "/admin/" is used as is. Any other has
                // "/mikrotik/admin" appended after the trailing slashes are trimmed.
                if (!baseUrl.EndsWith("/admin", StringComparison.OrdinalIgnoreCase)) baseUrl += "/mikrotik/admin";

                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload.Add("node_id", nodeId);
                payload.Add("machine_name", Environment.MachineName);
                payload.Add("version", "2.0.0");
                payload.Add("port", 9123);
                // True only when the listener won the all-interfaces prefix, not the loopback
                // fallback.
                payload.Add("network", listener != null && listener.Prefixes.Contains("http://+:9123/"));
                payload.Add("agent_token", accessToken);
                payload.Add("printers", PrinterDetails());
                string body = json.Serialize(payload);
                // Both the seconds timestamp and the random nonce go into the headers and into the
                // signed text, so the receiver can check freshness and reuse.
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string nonce = Guid.NewGuid().ToString("N");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/output_fleet_register.php");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 15000;
                request.Headers["X-UA-Instance"] = instanceId;
                request.Headers["X-UA-Timestamp"] = timestamp.ToString();
                request.Headers["X-UA-Nonce"] = nonce;
                // Signs only when the instance is not server-local and a secret exists. The HMAC
                // key is the UTF-8 bytes of the secret's lowercase hex SHA-256. The signed text is
                // "timestamp.nonce.body", and the result is sent as 64 lowercase hex characters.
                if (instanceId != "server-local" && secret != "")
                {
                    string secretHash;
                    using (SHA256 hash = SHA256.Create()) secretHash = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(secret))).Replace("-", "").ToLowerInvariant();
                    using (HMACSHA256 signature = new HMACSHA256(Encoding.UTF8.GetBytes(secretHash)))
                        request.Headers["X-UA-Signature"] = BitConverter.ToString(signature.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "." + nonce + "." + body))).Replace("-", "").ToLowerInvariant();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
                // The response is opened only to complete the exchange. Its body is discarded.
                using (WebResponse response = await request.GetResponseAsync()) { }
            }
            catch (Exception ex)
            {
                try
                {
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleRen");
                    Directory.CreateDirectory(logDir);
                    // The log file is overwritten each time, so it keeps only the latest
                    // registration error.
                    File.WriteAllText(Path.Combine(logDir, "output-agent-registration-error.txt"), DateTime.Now.ToString("s") + " " + ex.GetBaseException().Message, Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Uses the same config lookup, base URL and signing as RegisterWithMain, but with any
        /// endpoint, a 20 s timeout and a parsed JSON object as the result. Nothing is caught here,
        /// so network, status and parse errors reach the caller. The config file is read again on
        /// every call.
        /// </summary>
        private async Task<Dictionary<string, object>> FleetRequest(string endpoint, Dictionary<string, object> payload)
        {
            string configFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "install_config.php"));
            string config = File.Exists(configFile) ? File.ReadAllText(configFile, Encoding.UTF8) : "";
            string installType = PhpValue(config, "install_type");
            if (installType == "") installType = "server";
            string mainUrl = PhpValue(config, "server_url");
            if (mainUrl == "") mainUrl = "http://127.0.0.1:8080/";
            string instanceId = PhpValue(config, "instance_id");
            string secret = PhpValue(config, "secret");
            if (installType == "server" && instanceId == "") instanceId = "server-local";
            string baseUrl = mainUrl.TrimEnd('/');
            if (!baseUrl.EndsWith("/admin", StringComparison.OrdinalIgnoreCase)) baseUrl += "/mikrotik/admin";

            string body = json.Serialize(payload);
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string nonce = Guid.NewGuid().ToString("N");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/" + endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 20000;
            request.Headers["X-UA-Instance"] = instanceId;
            request.Headers["X-UA-Timestamp"] = timestamp.ToString();
            request.Headers["X-UA-Nonce"] = nonce;
            if (instanceId != "server-local" && secret != "")
            {
                string secretHash;
                using (SHA256 hash = SHA256.Create()) secretHash = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(secret))).Replace("-", "").ToLowerInvariant();
                using (HMACSHA256 signature = new HMACSHA256(Encoding.UTF8.GetBytes(secretHash)))
                    request.Headers["X-UA-Signature"] = BitConverter.ToString(signature.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "." + nonce + "." + body))).Replace("-", "").ToLowerInvariant();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
            // The response must be a JSON object. An array or a non-JSON body makes Deserialize
            // throw to the caller.
            using (WebResponse response = await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return json.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
        }

        /// <summary>
        /// Asks the server for one job, runs it under printQueue, then reports the result to the
        /// same endpoint with complete_job_id, success and message. The outer catch swallows
        /// everything, including failures of the poll and of the report itself.
        /// </summary>
        private async Task PollFleetJobs()
        {
            try
            {
                Dictionary<string, object> response = await FleetRequest("output_fleet_poll.php", new Dictionary<string, object> { { "node_id", nodeId } });
                // No job, or a null job, returns without any report.
                if (response == null || !response.ContainsKey("job") || response["job"] == null) return;
                Dictionary<string, object> jobData = response["job"] as Dictionary<string, object>;
                if (jobData == null) return;
                // This conversion sits outside the inner try. A missing or non-numeric id falls to
                // the outer catch, and no completion report is sent.
                int jobId = Convert.ToInt32(jobData["id"]);
                bool success = false;
                string message = "";
                try
                {
                    await printQueue.WaitAsync();
                    try
                    {
                        // A job without a type is treated as HTML. Only "FILE", in any case, goes
                        // to PrintFile, and every other value takes the HTML path.
                        string typeText = Convert.ToString(jobData.ContainsKey("type") ? jobData["type"] : "HTML");
                        if (string.Equals(typeText, "FILE", StringComparison.OrdinalIgnoreCase))
                        {
                            // PrintFile is synchronous and waits on child processes, so it runs on
                            // the thread pool rather than blocking this continuation.
                            message = await Task.Run(() => PrintFile(new FilePrintJob
                            {
                                printer = Convert.ToString(jobData["printer"]),
                                copies = Convert.ToInt32(jobData["copies"]),
                                file_name = Convert.ToString(jobData["file_name"]),
                                file_base64 = Convert.ToString(jobData["file_base64"])
                            }));
                        }
                        else
                        {
                            PrintJob job = new PrintJob();
                            job.printer = Convert.ToString(jobData["printer"]);
                            job.copies = Convert.ToInt32(jobData["copies"]);
                            job.paper = Convert.ToString(jobData["paper"]);
                            job.title = Convert.ToString(jobData["title"]);
                            job.html = Convert.ToString(jobData["html"]);
                            // Rendering has to happen on the UI thread, so InvokePrint posts the
                            // job there and this awaits the result.
                            message = await InvokePrint(job);
                        }
                        // Reached only when printing returned normally. A missing key or a print
                        // failure jumps to the catch and leaves success false, with the exception
                        // text as the message.
                        success = true;
                    }
                    finally { printQueue.Release(); }
                }
                catch (Exception ex) { message = ex.GetBaseException().Message; }
                // The result is reported for both success and failure, so the server can close the
                // job either way.
                await FleetRequest("output_fleet_poll.php", new Dictionary<string, object> { { "node_id", nodeId }, { "complete_job_id", jobId }, { "success", success }, { "message", message } });
            }
            catch { }
        }

        /// <summary>
        /// Two checks. The TCP peer must be a loopback address. Then an absent Origin header is
        /// accepted, as from a non-browser local client, and so is a loopback origin. Any other
        /// origin passes only if its scheme, host and port match server_url's, so an origin that
        /// differs only in port is rejected. A malformed origin, or a config that cannot be read,
        /// denies.
        /// </summary>
        private static bool IsLocalCaller(HttpListenerRequest request)
        {
            // If the remote endpoint cannot be read, the caller is treated as non-local.
            try { if (request.RemoteEndPoint != null && !IPAddress.IsLoopback(request.RemoteEndPoint.Address)) return false; }
            catch { return false; }
            string origin = request.Headers["Origin"];
            if (String.IsNullOrEmpty(origin)) return true;
            Uri originUri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out originUri)) return false;
            if (originUri.IsLoopback) return true;
            try
            {
                string configFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "install_config.php"));
                string config = File.Exists(configFile) ? File.ReadAllText(configFile, Encoding.UTF8) : "";
                Uri mainUri;
                string mainUrl = PhpValue(config, "server_url");
                if (mainUrl != "" && Uri.TryCreate(mainUrl, UriKind.Absolute, out mainUri))
                    return String.Equals(originUri.GetLeftPart(UriPartial.Authority), mainUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Local callers need no token. Others must send X-UA-Output-Token with the same length as
        /// accessToken, and a missing header becomes "" and fails. The loop ORs the XOR of every
        /// character pair, so it always scans the full length before deciding.
        /// </summary>
        private bool IsAuthorized(HttpListenerRequest request)
        {
            if (IsLocalCaller(request)) return true;
            string supplied = request.Headers["X-UA-Output-Token"] ?? "";
            if (supplied.Length != accessToken.Length) return false;
            int diff = 0;
            for (int i = 0; i < supplied.Length; i++) diff |= supplied[i] ^ accessToken[i];
            return diff == 0;
        }

        /// <summary>
        /// Accepts one request per pass and hands it to Handle on the thread pool without waiting,
        /// so requests are handled concurrently while printing stays serialized. A failed accept
        /// pauses 150 ms unless shutting down. Once the listener is stopped, IsListening turns
        /// false and the loop ends.
        /// </summary>
        private async Task ListenLoop()
        {
            while (!stopping && listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(delegate { return Handle(context); });
                }
                catch { if (!stopping) Thread.Sleep(150); }
            }
        }

        /// <summary>
        /// CORS headers are added before anything else, so preflight, error and success responses
        /// all carry them. Any exception from a route becomes a 500 JSON reply holding the
        /// innermost exception's message.
        /// </summary>
        private async Task Handle(HttpListenerContext context)
        {
            AddCors(context.Response);
            try
            {
                // Preflight is answered without any token check, because browsers do not send
                // custom headers such as the token on a preflight.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.StatusCode = 204;
                    Close(context.Response);
                    return;
                }
                // Routing ignores case and a trailing slash, so "/Printers/" matches "/printers".
                string path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                // Needs no authorization. It reports only status, version and whether network mode
                // is active.
                if (path == "" || path == "/health")
                {
                    WriteJson(context.Response, new Dictionary<string, object>
                    {
                        { "ok", true }, { "service", "NOC Output Device Agent" }, { "version", "1.1.0" },
                        { "network", listener != null && listener.Prefixes.Contains("http://+:9123/") }, { "token_required_for_remote", true }
                    });
                    return;
                }
                // Hands the token only to local callers. This lets a page on this machine or on
                // the configured server origin obtain it without the tray menu.
                if (path == "/pairing" && context.Request.HttpMethod == "GET")
                {
                    if (!IsLocalCaller(context.Request))
                    {
                        context.Response.StatusCode = 403;
                        WriteJson(context.Response, new Dictionary<string, object> { { "ok", false }, { "error", "pairing_local_only" } });
                        return;
                    }
                    WriteJson(context.Response, new Dictionary<string, object> { { "ok", true }, { "token", accessToken } });
                    return;
                }
                if (path == "/printers" && context.Request.HttpMethod == "GET")
                {
                    if (!IsAuthorized(context.Request)) { Unauthorized(context.Response); return; }
                    WriteJson(context.Response, PrinterNames());
                    return;
                }
                if (path == "/scanners" && context.Request.HttpMethod == "GET")
                {
                    if (!IsAuthorized(context.Request)) { Unauthorized(context.Response); return; }
                    WriteJson(context.Response, ScannerNames());
                    return;
                }
                if (path == "/print" && context.Request.HttpMethod == "POST")
                {
                    if (!IsAuthorized(context.Request)) { Unauthorized(context.Response); return; }
                    string body;
                    // When the request declares no charset, the body is read as UTF-8.
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8)) body = await reader.ReadToEndAsync();
                    PrintJob job = json.Deserialize<PrintJob>(body);
                    // Thrown validation errors reach the catch below and come back as a 500 with
                    // this code as the error text.
                    if (job == null || String.IsNullOrWhiteSpace(job.printer) || String.IsNullOrWhiteSpace(job.html)) throw new InvalidOperationException("printer_and_html_required");
                    // The response is written while the semaphore is still held, and it is
                    // released in finally even when printing throws.
                    await printQueue.WaitAsync();
                    try
                    {
                        string status = await InvokePrint(job);
                        WriteJson(context.Response, new Dictionary<string, object> { { "ok", true }, { "printer", job.printer }, { "status", status } });
                    }
                    finally { printQueue.Release(); }
                    return;
                }
                if (path == "/print-file" && context.Request.HttpMethod == "POST")
                {
                    if (!IsAuthorized(context.Request)) { Unauthorized(context.Response); return; }
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8)) body = await reader.ReadToEndAsync();
                    FilePrintJob job = json.Deserialize<FilePrintJob>(body);
                    if (job == null || String.IsNullOrWhiteSpace(job.printer) || String.IsNullOrWhiteSpace(job.file_base64)) throw new InvalidOperationException("printer_and_file_required");
                    await printQueue.WaitAsync();
                    try
                    {
                        // PrintFile blocks while the shell handlers run, so it is moved to the
                        // thread pool.
                        string status = await Task.Run(delegate { return PrintFile(job); });
                        WriteJson(context.Response, new Dictionary<string, object> { { "ok", true }, { "printer", job.printer }, { "status", status } });
                    }
                    finally { printQueue.Release(); }
                    return;
                }
                // Any other path, or a known path with the wrong method, ends here.
                context.Response.StatusCode = 404;
                WriteJson(context.Response, new Dictionary<string, object> { { "ok", false }, { "error", "not_found" } });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                WriteJson(context.Response, new Dictionary<string, object> { { "ok", false }, { "error", ex.GetBaseException().Message } });
            }
        }

        private void Unauthorized(HttpListenerResponse response)
        {
            response.StatusCode = 401;
            WriteJson(response, new Dictionary<string, object> { { "ok", false }, { "error", "invalid_output_agent_token" } });
        }

        /// <summary>
        /// The lowercase property names match the JSON keys that JavaScriptSerializer binds by
        /// name. Copies are clamped later, so zero or negative values are allowed here.
        /// </summary>
        private sealed class PrintJob
        {
            public string printer { get; set; }
            public int copies { get; set; }
            public string paper { get; set; }
            public string title { get; set; }
            public string html { get; set; }
        }

        /// <summary>
        /// Bound by name from JSON like PrintJob. The file arrives as base64 text, and file_name is
        /// used only for its extension.
        /// </summary>
        private sealed class FilePrintJob
        {
            public string printer { get; set; }
            public int copies { get; set; }
            public string file_name { get; set; }
            public string file_base64 { get; set; }
        }

        /// <summary>
        /// Bridges to the UI thread. BeginInvoke posts an async delegate to uiInvoker's thread, and
        /// the TaskCompletionSource carries its result or exception back. The catch is required
        /// because an async void delegate has no task through which an exception could surface.
        /// </summary>
        private Task<string> InvokePrint(PrintJob job)
        {
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
            uiInvoker.BeginInvoke(new MethodInvoker(async delegate
            {
                try { completion.SetResult(await PrintOnUi(job)); }
                catch (Exception ex) { completion.SetException(ex); }
            }));
            return completion.Task;
        }

        /// <summary>
        /// Must run on the UI thread, since it creates a Form and a WebView2. The printer name has
        /// to match an installed printer, ignoring case, before anything is created.
        /// </summary>
        private async Task<string> PrintOnUi(PrintJob job)
        {
            bool printerInstalled = false;
            foreach (string installed in PrinterSettings.InstalledPrinters)
            {
                if (String.Equals(installed, job.printer, StringComparison.OrdinalIgnoreCase)) { printerInstalled = true; break; }
            }
            if (!printerInstalled) throw new InvalidOperationException("printer_not_installed: " + job.printer);

            Form host = new Form();
            WebView2 web = new WebView2();
            try
            {
                host.ShowInTaskbar = false;
                host.FormBorderStyle = FormBorderStyle.None;
                host.StartPosition = FormStartPosition.Manual;
                // Placed far off screen so the form can be shown, giving the control a live
                // window, without ever appearing to the user.
                host.Location = new Point(-30000, -30000);
                host.Size = new Size(900, 1200);
                web.Dock = DockStyle.Fill;
                host.Controls.Add(web);
                host.Show();

                await web.EnsureCoreWebView2Async();
                TaskCompletionSource<bool> navigated = new TaskCompletionSource<bool>();
                // The handler removes itself on the first completion, and it turns a failed
                // navigation into an exception at the await below.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
                handler = delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
                {
                    web.NavigationCompleted -= handler;
                    if (args.IsSuccess) navigated.TrySetResult(true);
                    else navigated.TrySetException(new InvalidOperationException("html_render_failed"));
                };
                web.NavigationCompleted += handler;
                web.NavigateToString(job.html);
                await navigated.Task;
                // Gives the page 250 ms after navigation completes before printing starts.
                await Task.Delay(250);

                CoreWebView2PrintSettings settings = web.CoreWebView2.Environment.CreatePrintSettings();
                settings.PrinterName = job.printer;
                // Clamped to 1–99: 0 or a negative count prints once, and 150 prints 99.
                settings.Copies = Math.Max(1, Math.Min(99, job.copies));
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;
                ApplyPaper(settings, job.paper);
                CoreWebView2PrintStatus status = await web.CoreWebView2.PrintAsync(settings);
                // The form is closed before the status check. The finally block still disposes
                // both the form and the view whatever the outcome.
                host.Close();
                // Any status other than Succeeded becomes an exception, which InvokePrint passes
                // to the caller.
                if (status != CoreWebView2PrintStatus.Succeeded) throw new InvalidOperationException("print_status: " + status);
                return status.ToString();
            }
            finally
            {
                if (web != null) web.Dispose();
                if (host != null) host.Dispose();
            }
        }

        /// <summary>
        /// Sets a custom page in inches with 0.18 in margins on every side. Input is trimmed and
        /// lowercased, so " A5 " selects A5 (5.83 × 8.27). The roll widths come from millimetres:
        /// 80 / 25.4 ≈ 3.15 and 58 / 25.4 ≈ 2.28, both with the A4 height of 11.69. Empty or
        /// unknown values give A4, 8.27 × 11.69.
        /// </summary>
        private static void ApplyPaper(CoreWebView2PrintSettings settings, string paper)
        {
            string normalized = (paper ?? "").Trim().ToLowerInvariant();
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.18;
            if (normalized == "a5") { settings.PageWidth = 5.83; settings.PageHeight = 8.27; }
            else if (normalized == "letter") { settings.PageWidth = 8.5; settings.PageHeight = 11; }
            else if (normalized == "80mm") { settings.PageWidth = 3.15; settings.PageHeight = 11.69; }
            else if (normalized == "58mm") { settings.PageWidth = 2.28; settings.PageHeight = 11.69; }
            else { settings.PageWidth = 8.27; settings.PageHeight = 11.69; }
        }

        /// <summary>
        /// Checks the printer, allows only .pdf or .docx in any case, decodes the base64 and
        /// requires 1 byte to 32 MiB. It writes a temp file with a random name and starts the shell
        /// "printto" verb once per copy. It returns "Queued" because it only knows the handlers
        /// were started, not that pages printed.
        /// </summary>
        private static string PrintFile(FilePrintJob job)
        {
            bool printerInstalled = false;
            foreach (string installed in PrinterSettings.InstalledPrinters)
                if (String.Equals(installed, job.printer, StringComparison.OrdinalIgnoreCase)) { printerInstalled = true; break; }
            if (!printerInstalled) throw new InvalidOperationException("printer_not_installed: " + job.printer);

            string extension = Path.GetExtension(job.file_name ?? "").ToLowerInvariant();
            if (extension != ".docx" && extension != ".pdf") throw new InvalidOperationException("unsupported_print_file");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(job.file_base64); }
            catch { throw new InvalidOperationException("invalid_print_file"); }
            // An empty payload decodes to zero bytes and is rejected here, as is anything larger
            // than 32 × 1024 × 1024 bytes.
            if (bytes.Length < 1 || bytes.Length > 32 * 1024 * 1024) throw new InvalidOperationException("invalid_print_file_size");

            string directory = Path.Combine(Path.GetTempPath(), "SyleRen", "PrintQueue");
            Directory.CreateDirectory(directory);
            string filePath = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(filePath, bytes);

            // Clamped to 1–20, so 0 prints once and 50 prints 20.
            int copies = Math.Max(1, Math.Min(20, job.copies));
            try
            {
                for (int copyNo = 0; copyNo < copies; copyNo++)
                {
                    ProcessStartInfo start = new ProcessStartInfo();
                    start.FileName = filePath;
                    start.Verb = "printto";
                    // Embedded quotes are removed so the printer name stays a single quoted
                    // argument.
                    start.Arguments = "\"" + job.printer.Replace("\"", "") + "\"";
                    start.UseShellExecute = true;
                    start.WindowStyle = ProcessWindowStyle.Hidden;
                    start.CreateNoWindow = true;
                    using (Process process = Process.Start(start))
                    {
                        // Start returns null when the shell hands the file to a handler that is
                        // already running: the copy was still dispatched, and there is no process
                        // to wait on.
                        if (process == null) continue;
                        // Waits at most 60 s per copy. A handler still running after that is left
                        // alone, and the loop goes on to the next copy.
                        process.WaitForExit(60000);
                    }
                }
            }
            catch
            {
                // On any failure the temp file is deleted at once and the original exception is
                // rethrown.
                try { File.Delete(filePath); } catch { }
                throw;
            }
            // On success the file is deleted two minutes later on a background task. The method
            // does not wait for it, and a failed delete is ignored.
            Task.Run(async delegate
            {
                await Task.Delay(120000);
                try { File.Delete(filePath); } catch { }
            });
            return "Queued";
        }

        /// <summary>
        /// Only the names of installed printers, as served by the /printers route.
        /// </summary>
        private static List<string> PrinterNames()
        {
            List<string> names = new List<string>();
            foreach (string name in PrinterSettings.InstalledPrinters) names.Add(name);
            return names;
        }

        /// <summary>
        /// Queries WMI for each printer's name, driver, port and default flag, skipping blank
        /// names. If WMI throws, installed printer names are used instead, with empty driver and
        /// port. The default is found by comparing with the printer name of a fresh
        /// PrinterSettings, which is the system default.
        /// </summary>
        private static List<Dictionary<string, object>> PrinterDetails()
        {
            List<Dictionary<string, object>> printers = new List<Dictionary<string, object>>();
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Name,DriverName,PortName,Default FROM Win32_Printer"))
                foreach (System.Management.ManagementObject item in searcher.Get())
                {
                    string name = Convert.ToString(item["Name"]);
                    if (String.IsNullOrWhiteSpace(name)) continue;
                    // A null Default value counts as false.
                    printers.Add(new Dictionary<string, object> { { "name", name }, { "driver", Convert.ToString(item["DriverName"]) }, { "port", Convert.ToString(item["PortName"]) }, { "default", Convert.ToBoolean(item["Default"] ?? false) } });
                }
            }
            catch
            {
                string defaultName = new PrinterSettings().PrinterName;
                foreach (string name in PrinterSettings.InstalledPrinters) printers.Add(new Dictionary<string, object> { { "name", name }, { "driver", "" }, { "port", "" }, { "default", name == defaultName } });
            }
            return printers;
        }

        /// <summary>
        /// Collects Image-class device names from WMI without duplicates. Only when none are found,
        /// including after a WMI failure, does it run PowerShell Get-PnpDevice and take one
        /// friendly name per output line. All failures are ignored, so the result may be empty.
        /// </summary>
        private static List<string> ScannerNames()
        {
            List<string> names = new List<string>();
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE PNPClass='Image'"))
                foreach (System.Management.ManagementObject item in searcher.Get())
                {
                    string name = Convert.ToString(item["Name"]);
                    if (!String.IsNullOrWhiteSpace(name) && !names.Contains(name)) names.Add(name);
                }
            }
            catch { }

            if (names.Count == 0) try
            {
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoLogo -NoProfile -NonInteractive -Command \"Get-PnpDevice -Class Image -ErrorAction SilentlyContinue | ForEach-Object { $_.FriendlyName }\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(start))
                {
                    // Standard output is read to the end before waiting, so a full output pipe
                    // cannot stall the child while this waits for it to exit.
                    string output = p.StandardOutput.ReadToEnd();
                    // Waits at most 5 s for exit after the output is read. The names already read
                    // are used either way.
                    p.WaitForExit(5000);
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string name = line.Trim();
                        if (name.Length > 0 && !names.Contains(name)) names.Add(name);
                    }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Every call finishes the response by closing it. Callers must therefore set StatusCode
        /// before calling, and cannot write anything after it.
        /// </summary>
        private void WriteJson(HttpListenerResponse response, object data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(data));
            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            Close(response);
        }

        /// <summary>
        /// Allows any origin at the CORS level, and lists X-UA-Output-Token so browser pages can
        /// send the token. Access is still decided by IsLocalCaller and IsAuthorized.
        /// </summary>
        private static void AddCors(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-UA-Output-Token";
        }
        /// <summary>
        /// Each close is wrapped on its own, so a client that has already disconnected does not
        /// raise from the handler or its catch.
        /// </summary>
        private static void Close(HttpListenerResponse response)
        {
            try { response.OutputStream.Close(); } catch { }
            try { response.Close(); } catch { }
        }

        /// <summary>
        /// Runs when the tray menu calls ExitThread. Setting stopping first means the failed
        /// pending accept caused by Stop ends ListenLoop without the retry pause. After that the
        /// listener, tray icon, timers and invoker control are released before the message loop
        /// exits.
        /// </summary>
        protected override void ExitThreadCore()
        {
            stopping = true;
            try { if (listener != null) { listener.Stop(); listener.Close(); } } catch { }
            tray.Visible = false;
            tray.Dispose();
            if (registrationTimer != null) registrationTimer.Dispose();
            if (fleetPollTimer != null) fleetPollTimer.Dispose();
            uiInvoker.Dispose();
            base.ExitThreadCore();
        }
    }
}
