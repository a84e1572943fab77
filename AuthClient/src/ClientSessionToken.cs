/*
 * Session token plus UTC expiry; expired once current UTC time reaches ExpiresAtUtc.
 */
using System;

namespace AuthClient
{
    public sealed class ClientSessionToken
    {
        public string Token { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc;
    }
}
