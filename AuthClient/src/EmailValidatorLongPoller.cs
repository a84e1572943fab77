/*
 * Polls a license server over HTTP GET until an email existence check or a long-poll session
 * request reaches a final answer. Every request goes through SendAsync, which turns network
 * failures and client timeouts into synthetic 503 and 408 responses so they join the ordinary
 * retry path chosen by ShouldRetry. Each loop waits pollInterval between attempts via
 * DelayBeforeRetryAsync, which skips the wait after the last attempt. PollLongPollOutcomeAsync is
 * the core long-poll routine; the other long-poll methods either forward to it or, via
 * PollLongPollStatusAsync, turn each non-completed outcome into an exception. The HttpClient and
 * the normalized base URL are the only state held between calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AuthClient
{
    public class EmailValidatorLongPoller
    {
        /// <summary>
        /// With this default the email check makes up to 120 requests and waits between them 119
        /// times, e.g. just under two minutes of waiting at a one-second interval.
        /// </summary>
        public const int DefaultMaxAttempts = 120;

        /// <summary>
        /// Supplied by the caller and never disposed here, so its lifetime stays with the caller.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        /// <summary>
        /// Read from configuration on every access; the one-argument constructor captures it once.
        /// </summary>
        public static string DefaultBaseUrl => LicenseServerConfig.GetBaseUrl();

        public EmailValidatorLongPoller(HttpClient httpClient)
            : this(httpClient, DefaultBaseUrl)
        {
        }

        public EmailValidatorLongPoller(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Normalized once here, so a blank base URL fails at construction rather than on the
            // first poll.
            _baseUrl = NormalizeBaseUrl(baseUrl);
        }

        public async Task<EmailValidationStatus> PollEmailValidationAsync(string token, TimeSpan pollInterval, CancellationToken cancellationToken)
        {
            return await PollEmailValidationAsync(token, pollInterval, DefaultMaxAttempts, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns as soon as the server reports the email exists or sends an error body; a reply
        /// with exists false just waits and asks again. Exhausting maxAttempts throws
        /// TimeoutException rather than returning a status.
        /// </summary>
        public async Task<EmailValidationStatus> PollEmailValidationAsync(string token, TimeSpan pollInterval, int maxAttempts, CancellationToken cancellationToken)
        {
            ValidatePollingArguments(token, nameof(token), pollInterval, nameof(pollInterval), maxAttempts, nameof(maxAttempts));

            var url = BuildUrl(_baseUrl, "user_exists", token);

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Checked before each request so a cancelled token stops the loop even while
                // responses keep arriving.
                cancellationToken.ThrowIfCancellationRequested();

                using (var response = await SendAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // A failure response may still carry a JSON error; that server error is
                        // passed back unchanged instead of retrying.
                        var errorPayload = await TryReadPayloadAsync<EmailValidationStatus>(response).ConfigureAwait(false);
                        if (errorPayload != null && !string.IsNullOrWhiteSpace(errorPayload.Error))
                        {
                            return errorPayload;
                        }

                        // Retryable codes, including the synthetic 503 and 408 from SendAsync,
                        // wait and retry; continue skips the delay at the loop end, so each
                        // attempt waits only once.
                        if (ShouldRetry(response.StatusCode))
                        {
                            await DelayBeforeRetryAsync(attempt, maxAttempts, pollInterval, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // Any other failure code without an error body, such as 404, stops polling
                        // with a fixed error value instead of throwing.
                        return new EmailValidationStatus
                        {
                            Exists = false,
                            Error = "license_server_unavailable"
                        };
                    }

                    response.EnsureSuccessStatusCode();

                    // An empty body or JSON null throws InvalidOperationException; malformed JSON
                    // throws from the deserializer.
                    var status = await ReadPayloadAsync<EmailValidationStatus>(response, "Email validation response was invalid.").ConfigureAwait(false);
                    if (status.Exists)
                    {
                        return status;
                    }
                }

                // Reached when the email is not known yet; waits before the next attempt unless
                // this was the last one.
                await DelayBeforeRetryAsync(attempt, maxAttempts, pollInterval, cancellationToken).ConfigureAwait(false);
            }

            // Example: maxAttempts 3 with every reply exists false gives three requests, two
            // waits, then this exception.
            throw new TimeoutException("Email validation did not complete before the retry limit was reached.");
        }

        /// <summary>
        /// This overload and the next use the base URL fixed at construction.
        /// </summary>
        public async Task<ClientSessionToken> PollLongPollStatusAsync(
            string pollId,
            TimeSpan pollInterval,
            int maxRetries,
            int maxNotFoundCount,
            CancellationToken cancellationToken)
        {
            return await PollLongPollStatusAsync(_baseUrl, pollId, pollInterval, maxRetries, maxNotFoundCount, cancellationToken).ConfigureAwait(false);
        }

        public async Task<LongPollOutcome> PollLongPollOutcomeAsync(
            string pollId,
            TimeSpan pollInterval,
            int maxRetries,
            int maxNotFoundCount,
            CancellationToken cancellationToken)
        {
            return await PollLongPollOutcomeAsync(_baseUrl, pollId, pollInterval, maxRetries, maxNotFoundCount, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards unchanged to PollLongPollStatusAsync with an explicit base URL.
        /// </summary>
        public async Task<ClientSessionToken> PollLongPullStatusAsync(
            string baseUrl,
            string pollId,
            TimeSpan pollInterval,
            int maxRetries,
            int maxNotFoundCount,
            CancellationToken cancellationToken)
        {
            return await PollLongPollStatusAsync(baseUrl, pollId, pollInterval, maxRetries, maxNotFoundCount, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ClientSessionToken> PollLongPollStatusAsync(
            string baseUrl,
            string pollId,
            TimeSpan pollInterval,
            int maxRetries,
            int maxNotFoundCount,
            CancellationToken cancellationToken)
        {
            // Only Completed returns a value; every other state becomes an exception, and TimedOut
            // falls to the default branch.
            var outcome = await PollLongPollOutcomeAsync(baseUrl, pollId, pollInterval, maxRetries, maxNotFoundCount, cancellationToken).ConfigureAwait(false);

            switch (outcome.State)
            {
                case LongPollOutcomeState.Completed:
                    return outcome.SessionToken;
                case LongPollOutcomeState.Cancelled:
                    throw new OperationCanceledException("Long-poll authentication was cancelled.");
                case LongPollOutcomeState.Expired:
                    throw new TimeoutException("Long-poll confirmation expired.");
                case LongPollOutcomeState.Failed:
                    throw new InvalidOperationException("Long-poll authentication failed.");
                case LongPollOutcomeState.NotFound:
                    throw new InvalidOperationException("Poll ID was not found.");
                default:
                    throw new TimeoutException("Long-poll status did not complete before the retry limit was reached.");
            }
        }

        /// <summary>
        /// Reports how polling ended as a state rather than throwing, except for invalid arguments,
        /// unexpected HTTP codes and unreadable success bodies. The base URL is normalized per call
        /// because it may differ from the stored one.
        /// </summary>
        public async Task<LongPollOutcome> PollLongPollOutcomeAsync(
            string baseUrl,
            string pollId,
            TimeSpan pollInterval,
            int maxRetries,
            int maxNotFoundCount,
            CancellationToken cancellationToken)
        {
            ValidatePollingArguments(pollId, nameof(pollId), pollInterval, nameof(pollInterval), maxRetries, nameof(maxRetries));
            if (maxNotFoundCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxNotFoundCount), "Value must be greater than zero.");
            }

            var url = BuildUrl(NormalizeBaseUrl(baseUrl), "check_longpull_status", pollId);
            // Counts 404 replies and not_found payloads together and is never reset, so the limit
            // applies to the total across attempts, not to consecutive ones.
            var notFoundCount = 0;

            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var response = await SendAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    // 202 means no answer yet; it is handled like a retryable error and does not
                    // use up the not-found allowance.
                    if (response.StatusCode == HttpStatusCode.Accepted || ShouldRetry(response.StatusCode))
                    {
                        await DelayBeforeRetryAsync(attempt, maxRetries, pollInterval, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // 410 Gone ends polling at once as Expired.
                    if (response.StatusCode == HttpStatusCode.Gone)
                    {
                        return new LongPollOutcome
                        {
                            State = LongPollOutcomeState.Expired
                        };
                    }

                    // A 409 body of cancelled or failed ends polling; any other 409 status falls
                    // through to EnsureSuccessStatusCode and throws HttpRequestException.
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        var conflict = await ReadPayloadAsync<LongPollStatusResponse>(response, "Long-poll response was invalid.").ConfigureAwait(false);
                        if (string.Equals(conflict.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                        {
                            return new LongPollOutcome
                            {
                                State = LongPollOutcomeState.Cancelled
                            };
                        }

                        if (string.Equals(conflict.Status, "failed", StringComparison.OrdinalIgnoreCase))
                        {
                            return new LongPollOutcome
                            {
                                State = LongPollOutcomeState.Failed
                            };
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        notFoundCount++;
                        // Example: with maxNotFoundCount 3, the third 404 returns NotFound without
                        // a further wait.
                        if (notFoundCount >= maxNotFoundCount)
                        {
                            return new LongPollOutcome
                            {
                                State = LongPollOutcomeState.NotFound
                            };
                        }

                        await DelayBeforeRetryAsync(attempt, maxRetries, pollInterval, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Remaining failure codes such as 400 or 401 throw here, outside SendAsync's
                    // handling, so they leave the method as HttpRequestException.
                    response.EnsureSuccessStatusCode();

                    var payload = await ReadPayloadAsync<LongPollStatusResponse>(response, "Long-poll response was invalid.").ConfigureAwait(false);

                    if (string.Equals(payload.Status, "completed", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LongPollOutcome
                        {
                            State = LongPollOutcomeState.Completed,
                            SessionToken = new ClientSessionToken
                            {
                                Token = payload.Token,
                                ExpiresAtUtc = ResolveExpiryUtc(payload.ExpiresAt, payload.ServerTime, payload.ExpiresIn)
                            }
                        };
                    }

                    // Shares the counter with 404s but, below the limit, falls through to the
                    // shared delay at the loop end.
                    if (string.Equals(payload.Status, "not_found", StringComparison.OrdinalIgnoreCase))
                    {
                        notFoundCount++;
                        if (notFoundCount >= maxNotFoundCount)
                        {
                            return new LongPollOutcome
                            {
                                State = LongPollOutcomeState.NotFound
                            };
                        }
                    }

                    if (string.Equals(payload.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LongPollOutcome
                        {
                            State = LongPollOutcomeState.Cancelled
                        };
                    }

                    if (string.Equals(payload.Status, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LongPollOutcome
                        {
                            State = LongPollOutcomeState.Failed
                        };
                    }
                }

                // Statuses not matched above, for example a pending value, wait here and poll
                // again.
                await DelayBeforeRetryAsync(attempt, maxRetries, pollInterval, cancellationToken).ConfigureAwait(false);
            }

            // Only reached after maxRetries attempts without a final state.
            return new LongPollOutcome
            {
                State = LongPollOutcomeState.TimedOut
            };
        }

        /// <summary>
        /// Connection errors become 503 and an HttpClient timeout becomes 408, both retryable. The
        /// filter lets a TaskCanceledException caused by the caller's own token propagate, so
        /// cancellation still ends polling.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                return await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
            }
        }

        /// <summary>
        /// Used where a body is required; an empty body or JSON null deserializes to null, which
        /// becomes InvalidOperationException with the given message.
        /// </summary>
        private static async Task<T> ReadPayloadAsync<T>(HttpResponseMessage response, string errorMessage)
        {
            var rawPayload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var payload = JsonConvert.DeserializeObject<T>(rawPayload);
            return payload ?? throw new InvalidOperationException(errorMessage);
        }

        /// <summary>
        /// Best-effort read for failure responses: blank bodies and any read or parse exception
        /// give null, so handling falls back to the status code.
        /// </summary>
        private static async Task<T> TryReadPayloadAsync<T>(HttpResponseMessage response) where T : class
        {
            try
            {
                var rawPayload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(rawPayload))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<T>(rawPayload);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Skips the wait after the final attempt so the result comes back without a needless
        /// delay; cancellation during the wait throws TaskCanceledException.
        /// </summary>
        private static async Task DelayBeforeRetryAsync(int attempt, int maxAttempts, TimeSpan pollInterval, CancellationToken cancellationToken)
        {
            if (attempt < maxAttempts)
            {
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Priority: absolute expires_at; else server_time plus expires_in, anchoring expiry to the
        /// server clock; else local UTC now plus expires_in. Example: server_time 1000 and
        /// expires_in 300 give Unix second 1300 as UTC. A missing expires_in is 0, so in the last
        /// two cases expiry equals the reference time itself.
        /// </summary>
        private static DateTime ResolveExpiryUtc(long? expiresAtUnixSeconds, long? serverTimeUnixSeconds, int expiresInSeconds)
        {
            if (expiresAtUnixSeconds.HasValue)
            {
                return DateTimeOffset.FromUnixTimeSeconds(expiresAtUnixSeconds.Value).UtcDateTime;
            }

            if (serverTimeUnixSeconds.HasValue)
            {
                return DateTimeOffset.FromUnixTimeSeconds(serverTimeUnixSeconds.Value).UtcDateTime.AddSeconds(expiresInSeconds);
            }

            return DateTime.UtcNow.AddSeconds(expiresInSeconds);
        }

        /// <summary>
        /// Shared by both polling loops: the required value must be non-blank, and the interval and
        /// attempt count strictly positive.
        /// </summary>
        private static void ValidatePollingArguments(
            string requiredValue,
            string requiredValueName,
            TimeSpan pollInterval,
            string pollIntervalName,
            int maxAttempts,
            string maxAttemptsName)
        {
            if (string.IsNullOrWhiteSpace(requiredValue))
            {
                throw new ArgumentException("Value is required.", requiredValueName);
            }

            if (pollInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(pollIntervalName, "Value must be greater than zero.");
            }

            if (maxAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException(maxAttemptsName, "Value must be greater than zero.");
            }
        }

        /// <summary>
        /// Trailing slashes are stripped so the separator BuildUrl adds never doubles; a base
        /// ending in '/' loses it.
        /// </summary>
        private static string NormalizeBaseUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Base URL is required.", nameof(baseUrl));
            }

            return baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// 408, 429 and every code of 500 or above count as temporary; all others are left to the
        /// caller's own handling.
        /// </summary>
        private static bool ShouldRetry(HttpStatusCode statusCode)
        {
            switch ((int)statusCode)
            {
                case 408:
                case 429:
                    return true;
                default:
                    return (int)statusCode >= 500;
            }
        }

        /// <summary>
        /// The identifier is percent-escaped so it stays one path segment, e.g. a/b becomes a%2Fb;
        /// route slashes are trimmed to avoid doubled separators.
        /// </summary>
        private static string BuildUrl(string baseUrl, string route, string token)
        {
            return $"{baseUrl}/{route.Trim('/')}/{Uri.EscapeDataString(token)}";
        }
    }
}
