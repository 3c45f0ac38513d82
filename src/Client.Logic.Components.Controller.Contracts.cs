/*
 * Data shapes exchanged as JSON with the controller. Login and OTP requests go out;
 * authentication, OTP seed, authorization, certificate, provider and script replies come back.
 * AuthenticationResponseContract carries the same fields that AuthenticationData exposes, but
 * holds ClaimsToken as raw text. OtpInitializationResponseContract is one flat shape for every OTP
 * kind, and the fields that are filled match one of the IOtpSeed classes. List properties start
 * empty, so a reply that omits them leaves an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthenticationResponseContract
    {
        public string? ClaimsToken { get; set; }
        public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];
        public List<string> VerifiedDnsNamesJwts { get; set; } = [];
        public string? OnBoardingCookie { get; set; }
        public List<string> DnsServers { get; set; } = [];
        public List<string> DnsSearchDomains { get; set; } = [];
        public bool BlockLocalDnsRequests { get; set; }
        public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
        public string? PasswordWarning { get; set; }
        public int? InactivityTimeoutMinutes { get; set; }
        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }

    public class OnDemandClaimContract
    {
        public string? Command { get; set; }
    }

    public class DeviceScriptChecksumContract
    {
        public string? Name { get; set; }
        public string? Checksum { get; set; }
    }

    public class OtpInitializationResponseContract
    {
        public string? Type { get; set; }
        public string? Secret { get; set; }
        public string? Barcode { get; set; }
        public string? OtpAuthUrl { get; set; }
        public string? InputType { get; set; }
        public string? ResponseMessage { get; set; }
        public string? State { get; set; }
        public int Timeout { get; set; }
        public bool SendPassword { get; set; }
        public string? Challenge { get; set; }
        public bool IsRegistrationFlow { get; set; }
    }

    public class OtpInitializeRequestContract
    {
        public string? UserPassword { get; set; }
        public string? ProviderId { get; set; }
    }

    public class LoginContract
    {
        public Guid ProviderId { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public DeviceInfo? Device { get; set; }
        public string? OnBoardingCookie { get; set; }
        public RadiusOtpContract? Otp { get; set; }
    }

    public class OtpContract
    {
        public string? ClaimSuffix { get; set; }
        public string? Otp { get; set; }
        public Guid ProviderId { get; set; }
    }

    /// <summary>
    /// Adds State to the OTP fields. LoginContract.Otp has this subclass type, so a login can carry
    /// the OTP together with its State.
    /// </summary>
    public class RadiusOtpContract : OtpContract
    {
        public string? State { get; set; }
    }

    public class EnterPasswordContract
    {
        public string? ClaimSuffix { get; set; }
        public string? SamlResponse { get; set; }
        public string? IdToken { get; set; }
        public string? SignedData { get; set; }
        public string? Password { get; set; }
        public string? ProviderId { get; set; }
    }

    public class AuthorizationResponseContract
    {
        /// <summary>
        /// Raw JWT text. TokenParser.ParseAuthorizationData copies it to AuthorizationData.Token
        /// and requires its middle part to be JSON.
        /// </summary>
        public string? AuthorizationToken { get; set; }
    }

    public class PublicKeyContract
    {
        public string? PublicKey { get; set; }
    }

    public class CertificateContract
    {
        public string? Certificate { get; set; }
    }

    /// <summary>
    /// Program reads Id and Name from this reply. A lookup that finds no provider gives null from
    /// IControllerFetcher, and Program turns that null into an ArgumentException.
    /// </summary>
    public class ProviderNameObject
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>
    /// Data lists the returned scripts by name and content. DeviceScriptChecksumContract pairs a
    /// name with a checksum instead of the content.
    /// </summary>
    public class DeviceScriptFilesContract
    {
        public List<DeviceScriptFileContract> Data { get; set; } = [];
    }

    public class DeviceScriptFileContract
    {
        public string? Name { get; set; }
        public string? Content { get; set; }
    }
}
