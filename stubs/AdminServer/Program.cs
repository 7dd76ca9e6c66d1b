// Stand-in for the main admin server, a PHP application that cannot be had here. It serves, under
// http://127.0.0.1:PORT/mikrotik/admin/, only what the agent and its settings page call:
// api/output_fleet_register.php, api/output_fleet_poll.php and output_devices.php, and keeps the
// nodes and jobs in memory. It knows "server-local", unsigned, and the client instance of the
// install_config.php named on its command line.
// Usage: mono AdminServer.exe [--port N] [path/to/install_config.php]   (port 8080 by default)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SyleRen.OutputDeviceAgent.AdminServer
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        private static readonly Dictionary<string, string> secrets = new Dictionary<string, string> { { "server-local", "" } };
        private static readonly Dictionary<string, Dictionary<string, object>> nodes = new Dictionary<string, Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> jobs = new List<Dictionary<string, object>>();

        private static void Main(string[] args)
        {
            int port = 8080;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else
                {
                    string config = File.ReadAllText(args[i], Encoding.UTF8);
                    secrets[PhpValue(config, "instance_id")] = PhpValue(config, "secret");
                }
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/mikrotik/admin/");
            listener.Start();
            Console.WriteLine("Admin server stand-in: http://127.0.0.1:" + port + "/mikrotik/admin/output_devices.php");
            // One request at a time, so the nodes and jobs need no lock.
            while (true) Handle(listener.GetContext());
        }

        private static string PhpValue(string source, string key)
        {
            Match match = Regex.Match(source, "['\"]" + Regex.Escape(key) + "['\"]\\s*=>\\s*['\"]([^'\"]*)['\"]", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.ToLowerInvariant();
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            int status = 200;
            object answer;
            try
            {
                if (path.EndsWith("/output_devices.php") && request.HttpMethod == "GET")
                {
                    Write(context.Response, 200, "text/html; charset=utf-8", Page());
                    return;
                }
                if (path.EndsWith("/output_devices.php") && request.HttpMethod == "POST")
                {
                    Dictionary<string, object> job = json.Deserialize<Dictionary<string, object>>(body);
                    if (!job.ContainsKey("node_id") || !job.ContainsKey("printer")) throw new InvalidOperationException("node_id_and_printer_required");
                    if (!job.ContainsKey("type")) job["type"] = "HTML";
                    job["id"] = jobs.Count + 1;
                    job["state"] = "queued";
                    job["message"] = "";
                    jobs.Add(job);
                    answer = new Dictionary<string, object> { { "ok", true }, { "id", job["id"] } };
                }
                else if (!path.EndsWith("/api/output_fleet_register.php") && !path.EndsWith("/api/output_fleet_poll.php"))
                {
                    status = 404;
                    answer = new Dictionary<string, object> { { "ok", false }, { "error", "not_found" } };
                }
                else if (!Signed(request, body))
                {
                    status = 401;
                    answer = new Dictionary<string, object> { { "ok", false }, { "error", "invalid_signature" } };
                }
                else
                {
                    Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(body);
                    string nodeId = Convert.ToString(data["node_id"]);
                    answer = new Dictionary<string, object> { { "ok", true } };
                    if (path.EndsWith("/api/output_fleet_register.php")) nodes[nodeId] = data;
                    else if (data.ContainsKey("complete_job_id"))
                    {
                        Dictionary<string, object> job = jobs.Find(j => Convert.ToString(j["node_id"]) == nodeId && Convert.ToInt32(j["id"]) == Convert.ToInt32(data["complete_job_id"]));
                        if (job == null) throw new InvalidOperationException("job_not_found");
                        job["state"] = Convert.ToBoolean(data["success"]) ? "done" : "failed";
                        job["message"] = Convert.ToString(data["message"]);
                    }
                    else
                    {
                        Dictionary<string, object> job = jobs.Find(j => Convert.ToString(j["node_id"]) == nodeId && (string)j["state"] == "queued");
                        if (job != null) job["state"] = "sent";
                        ((Dictionary<string, object>)answer)["job"] = job;
                    }
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = new Dictionary<string, object> { { "ok", false }, { "error", ex.GetBaseException().Message } };
            }
            Write(context.Response, status, "application/json; charset=utf-8", json.Serialize(answer));
        }

        /// <summary>
        /// "server-local" and a known instance without a secret pass unsigned; a known instance with
        /// a secret needs X-UA-Signature, the HMAC-SHA256 of "timestamp.nonce.body" keyed with the
        /// lower-case hex SHA-256 of the secret. An unknown instance never passes.
        /// </summary>
        private static bool Signed(HttpListenerRequest request, string body)
        {
            string secret;
            if (!secrets.TryGetValue(request.Headers["X-UA-Instance"] ?? "", out secret)) return false;
            if (secret == "") return true;
            string secretHash;
            using (SHA256 hash = SHA256.Create()) secretHash = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(secret))).Replace("-", "").ToLowerInvariant();
            using (HMACSHA256 signature = new HMACSHA256(Encoding.UTF8.GetBytes(secretHash)))
                return BitConverter.ToString(signature.ComputeHash(Encoding.UTF8.GetBytes(request.Headers["X-UA-Timestamp"] + "." + request.Headers["X-UA-Nonce"] + "." + body))).Replace("-", "").ToLowerInvariant() == request.Headers["X-UA-Signature"];
        }

        private static string Page()
        {
            StringBuilder page = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Output devices</title></head><body>");
            page.Append("<h1>Nodes</h1><table border=\"1\">").Append(Row("Node", "Machine", "Version", "Port", "Network", "Agent token", "Printers"));
            foreach (Dictionary<string, object> node in nodes.Values)
            {
                List<string> printers = new List<string>();
                foreach (IDictionary<string, object> printer in (IEnumerable)node["printers"])
                    printers.Add(printer["name"] + (Convert.ToBoolean(printer["default"]) ? " (default)" : ""));
                page.Append(Row(node["node_id"], node["machine_name"], node["version"], node["port"], node["network"], node["agent_token"], string.Join(", ", printers)));
            }
            page.Append("</table><h1>Jobs</h1><table border=\"1\">").Append(Row("Id", "Node", "Type", "Printer", "State", "Message"));
            foreach (Dictionary<string, object> job in jobs)
                page.Append(Row(job["id"], job["node_id"], job["type"], job["printer"], job["state"], job["message"]));
            return page.Append("</table></body></html>").ToString();
        }

        private static string Row(params object[] cells)
        {
            StringBuilder row = new StringBuilder("<tr>");
            foreach (object cell in cells) row.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(cell))).Append("</td>");
            return row.Append("</tr>").ToString();
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
