/*
 * AuthTokenContract pairs a claims token with an untrusted one. VerifiedDnsNamesContract holds
 * names, hashes and an expiry, and its lists default to empty.
 */
using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens.Contracts
{
    public class AuthTokenContract
    {
        public string? ClaimsToken { get; set; }
        public string? UntrustedClaimsToken { get; set; }
    }

    public class VerifiedDnsNamesContract
    {
        public DateTime Expiration { get; set; }
        public List<string> Names { get; set; } = [];
        public List<string> Hashes { get; set; } = [];
    }
}
