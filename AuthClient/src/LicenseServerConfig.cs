/*
 * Chooses the license server base URL: a non-blank environment variable overrides the built-in
 * production address, and that override is trimmed of surrounding whitespace and trailing slashes.
 */
using System;

namespace AuthClient
{
    public static class LicenseServerConfig
    {
        public const string ProductionBaseUrl = "https://license-server.example";
        public const string LocalDevelopmentBaseUrl = "http://127.0.0.1:8000";
        private const string BaseUrlEnvironmentVariable = "AIM_LICENSE_BASE_URL";

        public static string GetBaseUrl()
        {
            var configuredBaseUrl = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(configuredBaseUrl))
            {
                return ProductionBaseUrl;
            }

            return configuredBaseUrl.Trim().TrimEnd('/');
        }
    }
}
