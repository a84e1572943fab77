/*
 * Keeps one shared HttpClient and uses it to query the license server for the running plugin
 * version. Every outcome becomes an HttpResult instead of an exception. The base address comes
 * from LicenseServerConfig, and an environment variable can override it. Connectivity failures
 * stay off the console, while other exceptions are printed with their inner-exception chain.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace GarriZo.Rh
{
    public static class HttpHelpers
    {
        /// <summary>
        /// Created once in the static constructor and shared by all callers, so a change to its
        /// timeout or default headers affects every request.
        /// </summary>
        public static readonly HttpClient Client;

        static HttpHelpers()
        {
            // This assignment replaces any protocol set elsewhere, because ServicePointManager
            // settings apply to the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // enforce TLS 1.2

            Client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            Client.DefaultRequestHeaders.UserAgent.ParseAdd("AimRhinoPlugin/1.0");
            Client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            Client.DefaultRequestHeaders.ConnectionClose = true;   // avoids connection pooling
        }

        private static void LogException(Exception ex)
        {
            if (IsConnectivityFailure(ex))
            {
                // User offline / DNS / timeout: do not spam the console.
                return;
            }

            // Prints one line per level of the InnerException chain: depth 0 for the outer
            // exception, depth 1 for its cause, and so on.
            int i = 0;
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                ReleaseConsole.WriteLine($"[HTTP ERROR depth {i}] {e.GetType().Name}: {e.Message}");
                i++;
            }
        }

        /// <summary>
        /// True if any exception in the chain is one of these three types. HttpClient reports its
        /// 15 second timeout as TaskCanceledException, so timeouts are silenced too.
        /// </summary>
        private static bool IsConnectivityFailure(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is HttpRequestException || e is TaskCanceledException || e is TimeoutException)
                    return true;
            }
            return false;
        }

        public static async Task<HttpResult> TestRootAsync()
        {
            string url = LicenseServerConfig.GetBaseUrl() + "/license/" + GarriZoPlugin.Instance.Version;
            try
            {
                HttpResponseMessage resp = await Client.GetAsync(url);

                string content = await resp.Content.ReadAsStringAsync();
                string messageValue = null;
                bool isValid = false;

                if (resp.IsSuccessStatusCode)
                {
                    // only attempt JSON when success and non-empty
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        try
                        {
                            var token = JObject.Parse(content)["message"];
                            messageValue = token?.ToString();
                            // IsValidMessage is set only when the JSON message property equals
                            // Valid, ignoring case. A non-success status leaves Message null and
                            // IsValidMessage false, while Body still holds the response text.
                            isValid = string.Equals(messageValue, "Valid", StringComparison.OrdinalIgnoreCase);
                        }
                        catch (Exception ex)
                        {
                            ReleaseConsole.WriteLine("⚠ JSON parse error: " + ex.Message);
                            // leave messageValue null, but still Success = true
                        }
                    }
                }

                return new HttpResult
                {
                    StatusCode = (int)resp.StatusCode,
                    Body = content,
                    Success = resp.IsSuccessStatusCode,
                    Message = messageValue,
                    IsValidMessage = isValid
                };
            }
            catch (HttpRequestException ex)
            {
                // An HttpRequestException always counts as a connectivity failure, so nothing is
                // printed. The full exception text is still returned in Error.
                LogException(ex);
                return new HttpResult { Success = false, Error = ex.ToString() };
            }
            catch (Exception ex)
            {
                LogException(ex);
                return new HttpResult { Success = false, Error = ex.ToString() };
            }
        }

        public class HttpResult
        {
            public int StatusCode { get; set; }
            public string Body { get; set; }
            public bool Success { get; set; }
            public string Error { get; set; }

            public string Message { get; set; }
            public bool IsValidMessage { get; set; }
        }
    }

    /// <summary>
    /// Endpoints live in this class on purpose — use <see cref="BaseUrlEnvironmentVariable"/> when pointing at staging.
    /// </summary>
    internal static class LicenseServerConfig
    {
        public const string ProductionBaseUrl = "https://license-server.example";
        public const string LocalDevelopmentBaseUrl = "http://127.0.0.1:8000";

        /// <summary>Override for developers only: set before launching Rhino.</summary>
        private const string BaseUrlEnvironmentVariable = "GARRIZO_LICENSE_BASE_URL";

        public static string GetBaseUrl()
        {
            string custom = System.Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(custom))
                return ProductionBaseUrl;
            // Whitespace and trailing slashes are stripped, so appending a path that starts with a
            // slash does not double it. An unset or blank variable gives the production address.
            return custom.Trim().TrimEnd('/');
        }
    }
}
