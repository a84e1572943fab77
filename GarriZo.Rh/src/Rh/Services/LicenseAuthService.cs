/*
 * Talks to the license server over the shared HttpHelpers.Client to sign a user in by email, keep
 * a session token valid, and end or suspend a seat. Sign-in first sends an encoded email, machine
 * and time string to learn a poll id, stores that id so CancelPendingAuthenticationAsync can abort
 * the wait, and then waits on the long poll for the outcome. GetValidSessionTokenAsync returns a
 * token unchanged until it comes within the renewal buffer of its expiry, then exchanges it
 * through RenewSessionAsync. Network failures and timeouts not caused by the caller's token are
 * turned into a single user-facing message or into a null result, while cancellation by the caller
 * still ends the call with TaskCanceledException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AuthClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarriZo.Rh.Services
{
    /// <summary>
    /// Handles Rhino-side email sign-in, silent token renewal, and sign-out.
    /// </summary>
    sealed class LicenseAuthService
    {
        private const string LicenseServerUnavailableMessage = "The license server is unavailable right now. Please try again.";
        /// <summary>
        /// Read once per process from the environment; unset, non-numeric or non-positive values
        /// give 300 seconds.
        /// </summary>
        private static readonly int RenewalBufferSeconds = ReadPositiveIntEnv("GARRIZO_LICENSE_RENEWAL_BUFFER_SECONDS", 300);
        private readonly EmailValidatorLongPoller _poller;
        /// <summary>
        /// Set only while AuthenticateAsync is waiting on the long poll; it is read and cleared
        /// without the class taking any lock.
        /// </summary>
        private string _activePollId;

        /// <summary>
        /// The server's error code from the last ValidateSessionAsync call, "missing_token" for an
        /// absent token, or null when none was given.
        /// </summary>
        public string LastValidationErrorCode { get; private set; }
        public string LastAuthenticatedOrganization { get; private set; }

        public LicenseAuthService()
        {
            _poller = new EmailValidatorLongPoller(HttpHelpers.Client, LicenseServerConfig.GetBaseUrl());
        }

        /// <summary>
        /// Throws InvalidOperationException with a readable message when the server cannot be
        /// reached or rejects the email, and ArgumentException for a blank email.
        /// </summary>
        public async Task<LongPollOutcome> AuthenticateAsync(
            string email,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            string machineName = Environment.MachineName;
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The email is trimmed but keeps its case, and the three parts are joined with "|"
            // before UTF-8 and Base64 encoding.
            string combined = $"{email.Trim()}|{machineName}|{timestamp}";
            string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combined));

            EmailValidationStatus verifyResult;
            try
            {
                verifyResult = await _poller.PollEmailValidationAsync(
                    encoded,
                    TimeSpan.FromSeconds(4),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException(LicenseServerUnavailableMessage);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException(LicenseServerUnavailableMessage);
            }

            // Without a poll id there is nothing to wait on, so a missing result, a non-existent
            // account and an absent id all fail here through the error mapping.
            if (verifyResult == null || !verifyResult.Exists || string.IsNullOrWhiteSpace(verifyResult.PollId))
                throw new InvalidOperationException(MapEmailValidationError(verifyResult));

            // Set as soon as the email is accepted, before the long poll ends, so it is already
            // filled if that poll later fails.
            LastAuthenticatedOrganization = string.IsNullOrWhiteSpace(verifyResult.Organization)
                ? null
                : verifyResult.Organization.Trim();
            // Published before the long poll starts, so CancelPendingAuthenticationAsync called
            // during the wait finds an id to cancel.
            _activePollId = verifyResult.PollId;

            try
            {
                return await _poller.PollLongPollOutcomeAsync(
                    verifyResult.PollId,
                    TimeSpan.FromSeconds(4),
                    60,
                    1,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException(LicenseServerUnavailableMessage);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException(LicenseServerUnavailableMessage);
            }
            finally
            {
                // Cleared on every exit, including errors and cancellation, so no later cancel
                // call targets a finished poll.
                _activePollId = null;
            }
        }

        /// <summary>
        /// Does nothing when no sign-in is waiting; it copies the id once, so a sign-in ending at
        /// the same moment does not change the id that is posted.
        /// </summary>
        public async Task CancelPendingAuthenticationAsync(
            CancellationToken cancellationToken)
        {
            string pollId = _activePollId;
            if (string.IsNullOrWhiteSpace(pollId))
                return;

            using (var emptyContent = new ByteArrayContent(Array.Empty<byte>()))
            using (var response = await HttpHelpers.Client.PostAsync(
                $"{LicenseServerConfig.GetBaseUrl()}/cancel_longpull/{Uri.EscapeDataString(pollId)}",
                emptyContent,
                cancellationToken).ConfigureAwait(false))
            {
                // Cleared as soon as any response arrives, before its status is checked, so a
                // failed cancel is not retried against the same id.
                _activePollId = null;

                // Success, not found, gone and conflict all count as done; other statuses outside
                // the 2xx range throw HttpRequestException through EnsureSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.NotFound ||
                    response.StatusCode == HttpStatusCode.Gone ||
                    response.StatusCode == HttpStatusCode.Conflict)
                {
                    return;
                }

                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// A null or blank token is a no-op; 200, 400, 401 and 403 all end quietly, so an already
        /// invalid session does not block sign-out.
        /// </summary>
        public async Task SignOutAsync(
            ClientSessionToken sessionToken,
            CancellationToken cancellationToken)
        {
            if (sessionToken == null || string.IsNullOrWhiteSpace(sessionToken.Token))
                return;

            // The token is Base64-encoded and then URL-escaped because it travels as a path
            // segment, where "+" and "/" from Base64 would change the path.
            string encodedToken = Uri.EscapeDataString(
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sessionToken.Token)));

            using (var response = await HttpHelpers.Client.GetAsync(
                $"{LicenseServerConfig.GetBaseUrl()}/client_sign_out/{encodedToken}",
                cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.BadRequest)
                    return;

                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                    return;

                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Works like SignOutAsync but with a POST and an empty body, and it also accepts 404 as
        /// done.
        /// </summary>
        public async Task SuspendSeatAsync(
            ClientSessionToken sessionToken,
            CancellationToken cancellationToken)
        {
            if (sessionToken == null || string.IsNullOrWhiteSpace(sessionToken.Token))
                return;

            string encodedToken = Uri.EscapeDataString(
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sessionToken.Token)));

            using (var emptyContent = new ByteArrayContent(Array.Empty<byte>()))
            using (var response = await HttpHelpers.Client.PostAsync(
                $"{LicenseServerConfig.GetBaseUrl()}/client_suspend/{encodedToken}",
                emptyContent,
                cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.BadRequest ||
                    response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden ||
                    response.StatusCode == HttpStatusCode.NotFound)
                    return;

                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Returns true only for a 200 response, false for a missing token or a 400, 401 or 403
        /// rejection, and null when the server could not give an answer.
        /// </summary>
        public async Task<bool?> ValidateSessionAsync(
            ClientSessionToken sessionToken,
            CancellationToken cancellationToken)
        {
            // Cleared first, so a code from an earlier call never stays with a later result.
            LastValidationErrorCode = null;

            if (sessionToken == null || string.IsNullOrWhiteSpace(sessionToken.Token))
            {
                LastValidationErrorCode = "missing_token";
                return false;
            }

            var request = new { token = sessionToken.Token };
            string json = JsonConvert.SerializeObject(request);

            using (var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"))
            {
                HttpResponseMessage response;
                try
                {
                    response = await HttpHelpers.Client.PostAsync(
                        $"{LicenseServerConfig.GetBaseUrl()}/validate_token",
                        content,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    return null;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                        return true;

                    // For a rejection the "error" field of a JSON body is kept, trimmed, as
                    // LastValidationErrorCode; an empty or unreadable body leaves it null, and the
                    // result is still false.
                    if (response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(body))
                            {
                                var jsonObject = JsonConvert.DeserializeObject<JObject>(body);
                                string errorCode = jsonObject?["error"]?.Value<string>();
                                LastValidationErrorCode = string.IsNullOrWhiteSpace(errorCode)
                                    ? null
                                    : errorCode.Trim();
                            }
                        }
                        catch
                        {
                            // Ignore body parse issues and fall back to generic auth failure reason.
                        }

                        return false;
                    }
                }
            }

            // Reached for any status other than 200, 400, 401 or 403, including other 2xx codes,
            // so these read as "unknown" rather than as a rejected session.
            return null;
        }

        /// <summary>
        /// Prefers the server's absolute expiry, then server time plus the lifetime, then local
        /// time plus the lifetime. With no expires_at and server_time S, an expires_in of 3600
        /// gives S + 3600 seconds, which does not depend on the local clock.
        /// </summary>
        private static DateTime ResolveExpiryUtc(long? expiresAtUnixSeconds, long? serverTimeUnixSeconds, int expiresInSeconds)
        {
            if (expiresAtUnixSeconds.HasValue)
                return DateTimeOffset.FromUnixTimeSeconds(expiresAtUnixSeconds.Value).UtcDateTime;

            if (serverTimeUnixSeconds.HasValue)
                return DateTimeOffset.FromUnixTimeSeconds(serverTimeUnixSeconds.Value)
                    .UtcDateTime.AddSeconds(expiresInSeconds);

            return DateTime.UtcNow.AddSeconds(expiresInSeconds);
        }

        internal static int ReadPositiveIntEnv(string variableName, int defaultValue)
        {
            string raw = Environment.GetEnvironmentVariable(variableName);
            // For example "0", "-5" or "abc" all return defaultValue.
            return int.TryParse(raw, out int value) && value > 0 ? value : defaultValue;
        }

        private static string MapEmailValidationError(EmailValidationStatus result)
        {
            // The code is trimmed and lower-cased, so " No_Seats_Available " matches
            // "no_seats_available"; a null result or blank error becomes an empty code and falls
            // to the default message.
            string code = result != null && !string.IsNullOrWhiteSpace(result.Error)
                ? result.Error.Trim().ToLowerInvariant()
                : string.Empty;

            switch (code)
            {
                case "user_not_found":
                    return "No GarriZo account was found for that email.";
                case "organization_not_found":
                    return "Your GarriZo organization could not be found.";
                case "license_pending":
                    return "Your organization's billing is still pending.";
                case "license_inactive":
                case "no_active_license":
                    return "Your organization does not have an active license.";
                case "no_seats_available":
                    return "No license seats are currently available.";
                case "database_unavailable":
                case "license_server_unavailable":
                    return LicenseServerUnavailableMessage;
                case "email_send_failed":
                    return "We could not send your verification email right now. Please try again.";
                case "local_auto_confirm_failed":
                    return "Local verification failed. Please try again.";
                case "invalid_request":
                case "invalid_token":
                    return "License sign-in request was rejected by the server.";
                default:
                    return "Email was not validated by the license server.";
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null token and InvalidOperationException for a blank
        /// one; otherwise it returns either the same instance or a new renewed token.
        /// </summary>
        public async Task<ClientSessionToken> GetValidSessionTokenAsync(
            ClientSessionToken sessionToken,
            CancellationToken cancellationToken)
        {
            if (sessionToken == null)
                throw new ArgumentNullException(nameof(sessionToken));
            if (string.IsNullOrWhiteSpace(sessionToken.Token))
                throw new InvalidOperationException("Session token is missing.");

            // With the default buffer of 300 seconds, a token expiring 200 seconds from now is
            // renewed, while one expiring in 400 seconds is returned as is.
            if (sessionToken.ExpiresAtUtc > DateTime.UtcNow.AddSeconds(RenewalBufferSeconds))
                return sessionToken;

            return await RenewSessionAsync(sessionToken, cancellationToken).ConfigureAwait(false);
        }

        private async Task<ClientSessionToken> RenewSessionAsync(
            ClientSessionToken sessionToken,
            CancellationToken cancellationToken)
        {
            var payload = new { token = sessionToken.Token };
            string json = JsonConvert.SerializeObject(payload);

            using (var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"))
            using (var response = await HttpHelpers.Client.PostAsync(
                $"{LicenseServerConfig.GetBaseUrl()}/renew_token",
                content,
                cancellationToken).ConfigureAwait(false))
            {
                // These statuses mean the session is finished, so they get their own message,
                // while other failures throw HttpRequestException from the next line.
                if (response.StatusCode == HttpStatusCode.BadRequest ||
                    response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new InvalidOperationException("License session can no longer be renewed.");
                }

                response.EnsureSuccessStatusCode();

                string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var renewResponse = JsonConvert.DeserializeObject<RenewTokenResponse>(responseJson);
                // A body that parses but has no token is treated as a bad response instead of
                // producing a token with an empty value.
                if (renewResponse == null || string.IsNullOrWhiteSpace(renewResponse.Token))
                    throw new InvalidOperationException("License server returned an invalid renewal response.");

                // Only the token and its expiry are set on the new instance; nothing else is
                // copied from the old token.
                return new ClientSessionToken
                {
                    Token = renewResponse.Token,
                    ExpiresAtUtc = ResolveExpiryUtc(
                        renewResponse.ExpiresAt,
                        renewResponse.ServerTime,
                        renewResponse.ExpiresIn)
                };
            }
        }

        /// <summary>
        /// The JSON shape of a renew_token response; ExpiresIn becomes 0 when absent, and then,
        /// with no expires_at or server_time, ResolveExpiryUtc gives the current time, so the next
        /// GetValidSessionTokenAsync call renews again.
        /// </summary>
        private sealed class RenewTokenResponse
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("server_time")]
            public long? ServerTime { get; set; }

            [JsonProperty("expires_at")]
            public long? ExpiresAt { get; set; }
        }
    }
}
