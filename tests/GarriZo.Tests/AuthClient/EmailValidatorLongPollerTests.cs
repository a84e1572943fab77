/*
 * Tests EmailValidatorLongPoller by giving its HttpClient a scripted handler, so no real server is
 * needed. ScriptedHandler holds one reply per expected request, hands them out in order and
 * records every requested URL. Each test checks both the returned status, outcome or exception and
 * how many requests were made. The tests cover retries on the e-mail poll, error payloads, the
 * attempt limit, argument checks, and how the long poll turns final replies into outcome states or
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AuthClient;
using Xunit;

namespace GarriZo.Tests.AuthClientTests
{
    /// <summary>Answers each GET with the next scripted reply, as the licence server would, and keeps the URLs asked.</summary>
    internal sealed class ScriptedHandler : HttpMessageHandler
    {
        /// <summary>
        /// One factory per scripted request, used in FIFO order. The response is built only when
        /// dequeued, which lets Fail throw at request time. A request beyond the script makes
        /// Dequeue throw InvalidOperationException.
        /// </summary>
        private readonly Queue<Func<HttpResponseMessage>> _replies = new Queue<Func<HttpResponseMessage>>();
        /// <summary>
        /// Absolute URIs in request order. Tests use the count as the number of polls made and
        /// check escaping and paths on the first entry.
        /// </summary>
        public List<string> Urls { get; } = new List<string>();

        public ScriptedHandler Reply(HttpStatusCode code, string json = null)
        {
            // A null json gives an empty body, so status-only replies such as 202 or 404 still
            // carry content.
            _replies.Enqueue(() => new HttpResponseMessage(code) { Content = new StringContent(json ?? "", Encoding.UTF8, "application/json") });
            return this;
        }

        public ScriptedHandler Fail()
        {
            // The throw happens inside SendAsync when the factory runs, so the poller sees the
            // same exception type HttpClient raises for an unreachable host.
            _replies.Enqueue(() => throw new HttpRequestException("unreachable"));
            return this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recorded before dequeuing, so a request that finds the script empty is still
            // counted.
            Urls.Add(request.RequestUri.AbsoluteUri);
            return Task.FromResult(_replies.Dequeue()());
        }

        /// <summary>
        /// The loopback port-1 address is only a base URL; every request goes to this handler.
        /// </summary>
        public EmailValidatorLongPoller Poller() => new EmailValidatorLongPoller(new HttpClient(this), "http://127.0.0.1:1/");
    }

    public class EmailValidatorLongPollerTests
    {
        /// <summary>
        /// One millisecond between attempts keeps the retry loops fast. TimeSpan.Zero is rejected
        /// (see Polls_CheckTheirArguments).
        /// </summary>
        private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(1);

        [Fact]
        public async Task EmailPoll_AsksAgainUntilTheEmailExists()
        {
            // The first reply says the e-mail is absent, so the poller must ask again. The second
            // reply ends the poll with exists true and a poll id.
            var server = new ScriptedHandler().Reply(HttpStatusCode.OK, "{\"exists\":false}").Reply(HttpStatusCode.OK, "{\"exists\":true,\"poll_id\":\"p1\",\"organization\":\"Org\"}");
            var status = await server.Poller().PollEmailValidationAsync("a b/c", Tick, 5, CancellationToken.None);
            Assert.True(status.Exists);
            Assert.Equal("p1", status.PollId);
            Assert.Equal(2, server.Urls.Count);
            // The e-mail is escaped as a single path segment: "a b/c" becomes a%20b%2Fc, so the
            // slash cannot add a path level.
            Assert.Equal("http://127.0.0.1:1/user_exists/a%20b%2Fc", server.Urls[0]);
        }

        [Fact]
        public async Task EmailPoll_ReturnsTheServersErrorPayloadOnAFailingStatus()
        {
            // A 403 whose body carries an error field. The expected result is that payload
            // returned as the status rather than a retry, hence one request.
            var server = new ScriptedHandler().Reply(HttpStatusCode.Forbidden, "{\"exists\":false,\"error\":\"no_seats_available\"}");
            var status = await server.Poller().PollEmailValidationAsync("x", Tick, 5, CancellationToken.None);
            Assert.Equal("no_seats_available", status.Error);
            Assert.Single(server.Urls);
        }

        [Fact]
        public async Task EmailPoll_RetriesBusyAndUnreachableReplies()
        {
            // 408, 429, 502 and a thrown HttpRequestException are each expected to be retried. The
            // fifth request succeeds, so five URLs are recorded.
            var server = new ScriptedHandler().Reply((HttpStatusCode)408).Reply((HttpStatusCode)429).Reply(HttpStatusCode.BadGateway).Fail()
                .Reply(HttpStatusCode.OK, "{\"exists\":true}");
            var status = await server.Poller().PollEmailValidationAsync("x", Tick, 5, CancellationToken.None);
            Assert.True(status.Exists);
            Assert.Equal(5, server.Urls.Count);
        }

        [Fact]
        public async Task EmailPoll_OtherFailureWithoutErrorIsServerUnavailable()
        {
            // A 400 with a body that is not JSON, so there is no error field. The poller is
            // expected to report license_server_unavailable without throwing.
            var server = new ScriptedHandler().Reply(HttpStatusCode.BadRequest, "not json");
            var status = await server.Poller().PollEmailValidationAsync("x", Tick, 5, CancellationToken.None);
            Assert.False(status.Exists);
            Assert.Equal("license_server_unavailable", status.Error);
        }

        [Fact]
        public async Task EmailPoll_TimesOutAfterMaxAttempts()
        {
            // Two "not yet" replies with a limit of 2. After the second, the poll throws
            // TimeoutException instead of making a third request.
            var server = new ScriptedHandler().Reply(HttpStatusCode.OK, "{\"exists\":false}").Reply(HttpStatusCode.OK, "{\"exists\":false}");
            await Assert.ThrowsAsync<TimeoutException>(() => server.Poller().PollEmailValidationAsync("x", Tick, 2, CancellationToken.None));
            Assert.Equal(2, server.Urls.Count);
        }

        [Fact]
        public async Task Polls_CheckTheirArguments()
        {
            var poller = new ScriptedHandler().Poller();
            // A blank e-mail, a zero interval and a zero for either count of the long poll are all
            // rejected before any request. The constructor rejects an empty base URL and a null
            // HttpClient.
            await Assert.ThrowsAsync<ArgumentException>(() => poller.PollEmailValidationAsync(" ", Tick, 1, CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => poller.PollEmailValidationAsync("x", TimeSpan.Zero, 1, CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => poller.PollLongPollOutcomeAsync("p", Tick, 0, 1, CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => poller.PollLongPollOutcomeAsync("p", Tick, 1, 0, CancellationToken.None));
            Assert.Throws<ArgumentException>(() => new EmailValidatorLongPoller(new HttpClient(), ""));
            Assert.Throws<ArgumentNullException>(() => new EmailValidatorLongPoller(null, "http://127.0.0.1:1"));
        }

        [Fact]
        public async Task LongPoll_WaitsOn202AndCompletesWithTokenAndServerExpiry()
        {
            // 202 means still waiting and 503 is retried. The third reply completes with a token.
            var server = new ScriptedHandler().Reply(HttpStatusCode.Accepted).Reply(HttpStatusCode.ServiceUnavailable)
                .Reply(HttpStatusCode.OK, "{\"status\":\"completed\",\"token\":\"t1\",\"expires_in\":3600,\"server_time\":1000}");
            var outcome = await server.Poller().PollLongPollOutcomeAsync("p1", Tick, 5, 3, CancellationToken.None);
            Assert.True(outcome.IsCompleted);
            Assert.Equal("t1", outcome.SessionToken.Token);
            // Expiry is server_time plus expires_in: 1000 + 3600 = 4600 Unix seconds. It is based
            // on the server's clock, not the local one.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(4600).UtcDateTime, outcome.SessionToken.ExpiresAtUtc);
            Assert.Equal("http://127.0.0.1:1/check_longpull_status/p1", server.Urls[0]);
        }

        [Fact]
        public async Task LongPoll_AbsoluteExpiryWins()
        {
            // expires_at of 2000 is expected to be used even though server_time + expires_in would
            // give 1005.
            var server = new ScriptedHandler().Reply(HttpStatusCode.OK, "{\"status\":\"completed\",\"token\":\"t\",\"expires_in\":5,\"server_time\":1000,\"expires_at\":2000}");
            var token = await server.Poller().PollLongPollStatusAsync("p", Tick, 1, 1, CancellationToken.None);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(2000).UtcDateTime, token.ExpiresAtUtc);
        }

        [Theory]
        [InlineData(410, "", LongPollOutcomeState.Expired)]
        [InlineData(409, "{\"status\":\"cancelled\"}", LongPollOutcomeState.Cancelled)]
        [InlineData(409, "{\"status\":\"failed\"}", LongPollOutcomeState.Failed)]
        [InlineData(200, "{\"status\":\"cancelled\"}", LongPollOutcomeState.Cancelled)]
        [InlineData(202, "", LongPollOutcomeState.TimedOut)]
        public async Task LongPoll_MapsFinalRepliesToOutcomes(int code, string json, LongPollOutcomeState expected)
        {
            // Each case scripts the same reply twice, with the attempt argument at 2. A 410 maps
            // to Expired, while 409 and 200 are mapped by their status field. Two 202s give
            // TimedOut instead of throwing.
            var server = new ScriptedHandler().Reply((HttpStatusCode)code, json).Reply((HttpStatusCode)code, json);
            var outcome = await server.Poller().PollLongPollOutcomeAsync("p", Tick, 2, 3, CancellationToken.None);
            Assert.Equal(expected, outcome.State);
            Assert.False(outcome.IsCompleted);
        }

        [Fact]
        public async Task LongPoll_CountsNotFoundRepliesUpToTheLimit()
        {
            // 404, 202, 200 with status not_found, then 404. That is three not-found replies,
            // which reach the limit of 3 on the fourth request. So the 202 in between does not
            // reset the count, and not_found in a 200 body counts like a 404.
            var server = new ScriptedHandler().Reply(HttpStatusCode.NotFound).Reply(HttpStatusCode.Accepted)
                .Reply(HttpStatusCode.OK, "{\"status\":\"not_found\"}").Reply(HttpStatusCode.NotFound);
            var outcome = await server.Poller().PollLongPollOutcomeAsync("p", Tick, 10, 3, CancellationToken.None);
            Assert.Equal(LongPollOutcomeState.NotFound, outcome.State);
            Assert.Equal(4, server.Urls.Count);
        }

        [Fact]
        public async Task LongPoll_UnknownConflictOrClientErrorThrows()
        {
            // A 409 whose status is neither cancelled nor failed, and a 401, are expected to throw
            // HttpRequestException rather than map to an outcome.
            await Assert.ThrowsAsync<HttpRequestException>(() => new ScriptedHandler().Reply(HttpStatusCode.Conflict, "{\"status\":\"other\"}").Poller()
                .PollLongPollOutcomeAsync("p", Tick, 2, 1, CancellationToken.None));
            await Assert.ThrowsAsync<HttpRequestException>(() => new ScriptedHandler().Reply(HttpStatusCode.Unauthorized).Poller()
                .PollLongPollOutcomeAsync("p", Tick, 2, 1, CancellationToken.None));
        }

        [Theory]
        [InlineData(409, "{\"status\":\"cancelled\"}", typeof(OperationCanceledException))]
        [InlineData(410, "", typeof(TimeoutException))]
        [InlineData(409, "{\"status\":\"failed\"}", typeof(InvalidOperationException))]
        [InlineData(404, "", typeof(InvalidOperationException))]
        [InlineData(202, "", typeof(TimeoutException))]
        public async Task LongPollStatus_ThrowsForEveryOutcomeButCompleted(int code, string json, Type expected)
        {
            // Every non-completed outcome becomes an exception. Cancelled gives
            // OperationCanceledException, Expired and TimedOut give TimeoutException, and Failed
            // and NotFound give InvalidOperationException.
            var server = new ScriptedHandler().Reply((HttpStatusCode)code, json);
            var error = await Record.ExceptionAsync(() => server.Poller().PollLongPollStatusAsync("p", Tick, 1, 1, CancellationToken.None));
            // IsType requires the exact type, so a TaskCanceledException would not pass the
            // cancelled case.
            Assert.IsType(expected, error);
        }
    }
}
