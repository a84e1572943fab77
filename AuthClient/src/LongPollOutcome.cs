/*
 * Describes how a long poll ended; only Completed carries a session token, and IsCompleted also
 * requires that token to be non-null.
 */
namespace AuthClient
{
    public enum LongPollOutcomeState
    {
        Completed = 0,
        Cancelled = 1,
        Expired = 2,
        Failed = 3,
        NotFound = 4,
        TimedOut = 5
    }

    public sealed class LongPollOutcome
    {
        public LongPollOutcomeState State { get; set; }
        public ClientSessionToken SessionToken { get; set; }
        public bool IsCompleted => State == LongPollOutcomeState.Completed && SessionToken != null;
    }
}
