/*
 * Declares the blocking client for the controller's API and the sign-in result it returns. Program
 * shows the expected order of calls: Connect first, then GetClaimsToken, whose ClaimsToken every
 * later call takes, then Logout, with Dispose last through IDisposable. AuthenticationData exposes
 * the fields of AuthenticationResponseContract through get-only properties, with the token held as
 * a ClaimsToken.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IControllerFetcher : IDisposable
    {
        void Connect();
        void ResetConnection();
        /// <summary>
        /// Takes the user's password; Program passes the same password it signed in with. The
        /// result is one of the IOtpSeed classes, which callers tell apart by runtime type.
        /// </summary>
        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        /// <summary>
        /// claimsToken and onBoardingCookie may be null; Program passes null for both on a first
        /// sign-in.
        /// </summary>
        AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie);
        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
        /// <summary>
        /// deviceClaimsToken is optional. TokenParser.CreateDeviceClaimsToken can encode its claims
        /// as an unsigned JWT.
        /// </summary>
        AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken);
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
        AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
        string GetCaCertificate();
        string GetNextCaCertificate(ClaimsToken claimsToken);
        /// <summary>
        /// Returns null when no provider matches, which Program checks before signing in.
        /// </summary>
        ProviderNameObject? GetProviderByName(string name);
        ProviderNameObject? GetProviderById(Guid id);
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
        /// <summary>
        /// Asynchronous, unlike the other members, which return their results directly.
        /// </summary>
        Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname);
        void Logout(ClaimsToken claimsToken);
    }

    /// <summary>
    /// The primary constructor stores each list as given, without copying. The caller and this
    /// object therefore share the same lists, and a change made through either shows in both.
    /// </summary>
    public class AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums, string? onBoardingCookie, List<string> dnsServers,
        List<string> dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain,
        string? passwordWarning, int? inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        public ClaimsToken ClaimsToken { get; } = claimsToken;
        public List<OnDemandClaimContract> OnDemandClaims { get; } = onDemandClaims;
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; } = deviceScriptChecksums;
        public string? OnBoardingCookie { get; } = onBoardingCookie;
        public List<string> DnsServers { get; } = dnsServers;
        public List<string> DnsSearchDomains { get; } = dnsSearchDomains;
        public bool BlockLocalDnsRequests { get; } = blockLocalDnsRequests;
        public bool EnforceWindowsNetworkProfileAsDomain { get; } = enforceWindowsNetworkProfileAsDomain;
        public string? PasswordWarning { get; } = passwordWarning;
        public int? InactivityTimeoutMinutes { get; } = inactivityTimeoutMinutes;
        public bool NetworkInactivityTimeoutEnabled { get; } = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// Keys besides the production key that may sign a Verified DNS Names JWT. The project holds none.
    /// </summary>
    public static class LicensePublicKeys
    {
        public static readonly string[] LicenseTestPublicKeys = [];
    }
}
