// Stand-in for the licence server: serves the routes AuthClient and the plug-in call, and always refuses a licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenseServer
{
    public static class Program
    {
        private static readonly HashSet<string> CancelledPolls = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DateTime> HandedOutPolls = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static TimeSpan _confirmationWindow = TimeSpan.FromSeconds(10);
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static int Main(string[] args)
        {
            int port = 0;
            double window = _confirmationWindow.TotalSeconds;
            if ((args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
                || (args.Length > 1 && (!double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out window) || window < 0)))
            {
                Console.Error.WriteLine("usage: LicenseServer.exe [port [confirmation window in seconds]]");
                return 2;
            }
            _confirmationWindow = TimeSpan.FromSeconds(window);
            if (port == 0)
                port = FreePort();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening http://127.0.0.1:{port}");

            // Runs until the process is stopped (Ctrl+C, or a kill from the test that started it).
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        /// <summary>A loopback port nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.RawUrl.Split('?')[0];
            int status;
            JObject body;
            try
            {
                // The listener itself answers 411 to a POST without a length; such a request is not acted on.
                if (request.HttpMethod == "POST" && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null)
                {
                    body = Answer(411, out status, "error", "length_required");
                }
                else
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                        body = Route(request.HttpMethod, path, reader.ReadToEnd(), out status);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = new JObject { ["error"] = ex.Message };
            }

            Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = status;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away, or the listener already answered (e.g. 411 for a POST without a length).
            }
        }

        /// <summary>
        /// Routes are "/{name}" or "/{name}/{argument}"; the argument is one escaped path segment.
        /// </summary>
        private static JObject Route(string method, string path, string requestBody, out int status)
        {
            string[] parts = path.Trim('/').Split('/');
            string name = parts[0];
            string argument = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : null;
            bool hasArgument = !string.IsNullOrEmpty(argument);

            if (method == "GET" && name == "license" && hasArgument)
                return Answer(200, out status, "message", "Valid");
            if (method == "GET" && name == "user_exists" && hasArgument)
            {
                if (!IsSignInPayload(argument))
                    return Answer(400, out status, "error", "invalid_request");
                // The sign-in stays pending until the emailed link is confirmed, which never happens here.
                string pollId = Guid.NewGuid().ToString("N");
                lock (CancelledPolls)
                    HandedOutPolls[pollId] = DateTime.UtcNow;
                status = 200;
                return new JObject { ["exists"] = true, ["poll_id"] = pollId };
            }
            if (method == "GET" && name == "check_longpull_status" && hasArgument)
            {
                lock (CancelledPolls)
                {
                    if (!HandedOutPolls.TryGetValue(argument, out DateTime handedOut))
                        return Answer(404, out status, "error", "not_found");
                    if (CancelledPolls.Contains(argument))
                        return Answer(409, out status, "status", "cancelled");
                    if (DateTime.UtcNow - handedOut < _confirmationWindow)
                        return Answer(202, out status, "status", "pending");
                    return Answer(410, out status, "status", "expired");
                }
            }
            if (method == "POST" && name == "cancel_longpull" && hasArgument)
            {
                lock (CancelledPolls)
                {
                    if (!HandedOutPolls.ContainsKey(argument))
                        return Answer(404, out status, "error", "not_found");
                    CancelledPolls.Add(argument);
                }
                return Answer(200, out status, "status", "cancelled");
            }
            if (method == "POST" && (name == "validate_token" || name == "renew_token") && parts.Length == 1)
            {
                if (string.IsNullOrWhiteSpace(ReadToken(requestBody)))
                    return Answer(400, out status, "error", "invalid_request");
                return Answer(401, out status, "error", "token_revoked");
            }
            if (method == "GET" && name == "client_sign_out" && hasArgument)
                return Answer(200, out status, "message", "signed_out");
            if (method == "POST" && name == "client_suspend" && hasArgument)
                return Answer(200, out status, "message", "suspended");
            return Answer(404, out status, "error", "not_found");
        }

        private static JObject Answer(int code, out int status, string field, string value)
        {
            status = code;
            return new JObject { [field] = value };
        }

        /// <summary>
        /// A sign-in payload is standard base64 of UTF-8 "email|machine|unixSeconds".
        /// </summary>
        private static bool IsSignInPayload(string encoded)
        {
            string decoded;
            try
            {
                decoded = StrictUtf8.GetString(Convert.FromBase64String(encoded));
            }
            catch (Exception)
            {
                return false;
            }
            string[] fields = decoded.Split('|');
            return fields.Length == 3
                && fields[0].Trim().Length > 0 && fields[0].Contains("@")
                && fields[1].Trim().Length > 0
                && long.TryParse(fields[2], out long seconds) && seconds >= 0;
        }

        private static string ReadToken(string requestBody)
        {
            try
            {
                JToken token = JsonConvert.DeserializeObject<JObject>(requestBody)?["token"];
                return token?.Type == JTokenType.String ? (string)token : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
