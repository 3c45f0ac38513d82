/*
 * Wraps an injected REST fetcher so callers can talk to a controller by route. Most public methods
 * build a bearer header from a claims token, add a "GET:" or "POST:" marker to the front of a
 * route, and pass the call through Request, which turns a not-acceptable HTTP error into an
 * API-version exception. Authentication responses go through RequestAuthenticationResponse, which
 * drops script-running claims and script checksums unless a signed DNS-names JWT lists this
 * controller's hostname or its SHA-256 hash. OTP initialization records in _oldController when the
 * controller rejects POST, so later calls use the GET route directly. OtpSeedContractExtension
 * turns the initialization response's type string into a seed object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Transport for every request below; this class only forwards Connect, ResetConnection and
        /// Dispose to it and never replaces it.
        /// </summary>
        private IRestFetcher _fetcher;
        /// <summary>
        /// Hostname checked against signed DNS-names JWTs, both as plain text and as a SHA-256
        /// hash.
        /// </summary>
        private string _hostname;

        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run even if the constructor was given a null
            // fetcher.
            _fetcher?.Dispose();
        }

        /// <summary>
        /// Verb markers are joined to a route to form the location string the fetcher receives, for
        /// example "GET:" + "/authorization/" gives "GET:/authorization/".
        /// </summary>
        private const string GET = "GET:";
        private const string POST = "POST:";

        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The {0} slot gets the provider Guid in its default hyphenated form; the POST variant
        /// below sends the provider in the body instead.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";

        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// The {0} slot gets the log id and {1} gets the hostname, both inserted as given without
        /// URL escaping.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// Becomes true once the controller answers the POST OTP initialization with
        /// HttpNotAllowedException. Nothing in this class sets it back to false, so later calls on
        /// this instance stay on the GET route.
        /// </summary>
        private bool _oldController;

        /// <summary>
        /// The header always carries the claims token. The device claims token is added as
        /// UntrustedClaimsToken only when one is given, so Authorize is the only caller here that
        /// can include it.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken = null)
        {
            AuthTokenContract authTokenContract;
            if (deviceClaimsToken != null)
            {
                authTokenContract = new AuthTokenContract()
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken((DeviceClaimsToken)deviceClaimsToken),
                };
            }
            else
            {
                authTokenContract = new AuthTokenContract()
                {
                    ClaimsToken = claimsToken.Token
                };
            }
            var authorizationHeader = new AuthorizationHeader()
            {
                Authorization = CreateAuthorizationBearer(authTokenContract)
            };
            // Only the header length is logged, not its content, which includes the tokens.
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");
            return authorizationHeader;
        }

        /// <summary>
        /// The bearer value is not a JWT. It is the contract serialized to UTF-8 JSON and then
        /// base64-encoded, so the header reads "Bearer " followed by base64 of something like
        /// {"ClaimsToken":...}.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract authTokenContract)
        {
            var authTokenContractBytes = JsonSerializer.SerializeToUtf8Bytes(authTokenContract);
            return "Bearer " + Convert.ToBase64String(authTokenContractBytes);
        }

        /// <summary>
        /// Only HttpNotAcceptableException is translated here, with the error contract parsed from
        /// its body. Every other exception reaches the caller unchanged, which is what lets callers
        /// catch not-allowed, not-found and IO errors themselves.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0)
            where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException ex)
            {
                var error = NotAcceptableRestErrorContract.FromBody(ex.Body);
                throw new ControllerApiVersionIncompatibleException(ex.Message, ex, error);
            }
        }

        public void ResetConnection() => _fetcher.ResetConnection();

        /// <summary>
        /// PEM public key tried first when verifying DNS-names JWTs; if it fails, the test keys are
        /// tried next.
        /// </summary>
        private const string LicensePublicKey = "-----BEGIN PUBLIC KEY-----\n" +
            "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
            "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
            "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
            "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
            "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
            "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
            "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
            "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
            "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
            "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
            "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
            "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Tries the built-in key first. If that throws CryptographicException, each test key in
        /// LicensePublicKeys.LicenseTestPublicKeys is tried in order, and the first success returns
        /// testKeyVerified = true. A FormatException from any attempt is caught by the outer
        /// handler, which stops the remaining attempts. When nothing verifies, the result is (null,
        /// false); exception types other than these two propagate.
        /// </summary>
        private static (VerifiedDnsNamesContract? parsed, bool testKeyVerified) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, LicensePublicKey), false);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    Log.Warn("Failed to verify Verified DNS Names JWT. " + ex.Message + ". Will try with the test keys.");
                    foreach (var key in LicensePublicKeys.LicenseTestPublicKeys)
                    {
                        try
                        {
                            return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, key), true);
                        }
                        catch (System.Security.Cryptography.CryptographicException)
                        {
                            // It's okay, we'll try the next key
                        }
                    }
                    Log.Warn("Failed to verify Verified DNS Names JWT with the test keys as well. " + ex.Message + ". Ignoring it.");
                }
            }
            catch (FormatException ex)
            {
                Log.Warn("Format error on Verified DNS Names JWT. " + ex.Message + ". Ignoring it.");
            }
            return (null, false);
        }

        /// <summary>
        /// Hashes the hostname once, then checks the JWTs in list order and returns true on the
        /// first one that passes. A token is skipped if it has expired, or if it was verified only
        /// by a test key and still has more than 7 days left. For example, a test-key token that
        /// expires in 10 days is ignored, while one that expires in 3 days counts if it names the
        /// host. An empty list returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            var controllerHostnameSha256Hash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerHostnameSha256Hash}");
            foreach (var verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (parsedVerifiedDnsNamesJwt, testKeyVerified) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (parsedVerifiedDnsNamesJwt != null)
                {
                    Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {parsedVerifiedDnsNamesJwt.Expiration}, " +
                                        $"Names: {parsedVerifiedDnsNamesJwt.Names.ToArrayString()}, Hashes: {parsedVerifiedDnsNamesJwt.Hashes.ToArrayString()}");
                    // Compared against UtcNow, so Expiration is assumed to be a UTC time.
                    if (parsedVerifiedDnsNamesJwt.Expiration < DateTime.UtcNow)
                    {
                        Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    }
                    else if (testKeyVerified && (parsedVerifiedDnsNamesJwt.Expiration - DateTime.UtcNow).TotalDays > 7)
                    {
                        Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    }
                    else if (parsedVerifiedDnsNamesJwt.Names.Contains(_hostname))
                    {
                        return true;
                    }
                    else if (parsedVerifiedDnsNamesJwt.Hashes.Contains(controllerHostnameSha256Hash))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Posts the contract and parses the claims token from the response. When the response
        /// lists script checksums, they are kept only if the DNS-names check passes. Otherwise the
        /// checksums are replaced with an empty list and only on-demand claims whose Command is
        /// "runScript" are removed, so other claims stay. When there are no checksums, no JWT check
        /// runs at all.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader? authorizationHeader, string location, int extraTimeout = 0)
        {
            var response = Request<Controller.Contracts.AuthenticationResponseContract, TContract>(POST + location, authenticationContract, authorizationHeader, extraTimeout);
            var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
            var onDemandClaims = response.OnDemandClaims;
            var deviceScriptChecksums = response.DeviceScriptChecksums;
            if (deviceScriptChecksums.Count > 0)
            {
                // A missing JWT list is handled separately from a failed check only so each case
                // logs its own warning; both lead to the same filtering.
                if (response.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<Controller.Contracts.DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
                {
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<Controller.Contracts.DeviceScriptChecksumContract>();
                }
            }
            // Every other response field is copied through unchanged, whether or not the scripts
            // were dropped.
            return new AuthenticationData(claimsToken, onDemandClaims, deviceScriptChecksums,
                response.OnBoardingCookie, response.DnsServers, response.DnsSearchDomains,
                response.BlockLocalDnsRequests, response.EnforceWindowsNetworkProfileAsDomain,
                response.PasswordWarning, response.InactivityTimeoutMinutes, response.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// The first call uses POST, which sends the password and provider id in the body. A
        /// 405-style HttpNotAllowedException marks the controller as old and retries once with GET,
        /// which sends no password. Exceptions other than that one reach the caller.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // Once the flag is set, the POST attempt is skipped, so later calls make one request
            // instead of two.
            if (_oldController)
            {
                // We already know that it is an old controller. We can query it with GET directly.
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                var initializeResponseContract = Request<Controller.Contracts.OtpInitializationResponseContract, object>(POST + UriInitializeOtpSeedPost, new Controller.Contracts.OtpInitializeRequestContract
                {
                    UserPassword = password,
                    ProviderId = providerId.ToString(),
                }, authorizationHeader);
                return initializeResponseContract.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// The GET form carries only the provider id in the query string; the password passed to
        /// InitializeOtpSeed is never sent on this route.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var uri = string.Format(UriInitializeOtpSeedGet, providerId);
            var initializeResponseContract = Request<Controller.Contracts.OtpInitializationResponseContract, object>(GET + uri, null, authorizationHeader);
            return initializeResponseContract.ToSeed();
        }

        /// <summary>
        /// The claims token is optional; without it the request goes out with no Authorization
        /// header. onBoardingCookie is assigned even when it is null, which replaces any value the
        /// provider set on the contract.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;
            AuthorizationHeader? authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader((ClaimsToken)claimsToken);
            }
            return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriAuthentication);
        }

        /// <summary>
        /// Uses GET with only the header. Only the new claims token is taken from the response, so
        /// the script and DNS-name filtering in RequestAuthenticationResponse does not apply here.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            return TokenParser.ParseClaimsToken(Request<Controller.Contracts.AuthenticationResponseContract, AuthTokenContract>(GET + UriAuthenticationRefresh, null, authorizationHeader).ClaimsToken);
        }

        /// <summary>
        /// This is the only call that sends the device claims token, and it asks the fetcher for 5
        /// extra timeout units. ArgumentNullException is logged together with the device claims
        /// token and then rethrown, so callers still see it.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
        {
            var extraTimeout = 5;
            try
            {
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                return TokenParser.ParseAuthorizationData(Request<Controller.Contracts.AuthorizationResponseContract, AuthTokenContract>(GET + UriAuthorization, null, authorizationHeader, extraTimeout));
            }
            catch (ArgumentNullException)
            {
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// Sent without an Authorization header; the provider's login contract is the only body.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            var initializeResponseContract = Request<Controller.Contracts.OtpInitializationResponseContract, Controller.Contracts.LoginContract>(POST + UriInitializeOnBoardingOtpSeed, authenticationContract);
            return initializeResponseContract.ToSeed();
        }

        /// <summary>
        /// Adds the one-time code and the RADIUS state to the provider's login contract. The header
        /// is optional, as in GetClaimsToken, and the caller's extraTimeout is passed through to
        /// the fetcher.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.Otp = new()
            {
                Otp = otp,
                State = onBoardingRadiusState
            };
            AuthorizationHeader? authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader((ClaimsToken)claimsToken);
            }
            return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// A non-empty State selects the RADIUS contract that carries it; an empty or null State
        /// sends a plain OtpContract. info.Timeout becomes the fetcher's extra timeout. Only the
        /// claims token is returned, although the script filtering still runs on the full response.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            Controller.Contracts.OtpContract otpContract;
            if (!string.IsNullOrEmpty(info.State))
            {
                otpContract = new Controller.Contracts.RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                otpContract = new Controller.Contracts.OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                };
            }
            var authenticationData = RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout);
            return authenticationData.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var enterPasswordContract = new Controller.Contracts.EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null,
            };
            var authenticationData = RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword);
            return authenticationData.ClaimsToken;
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var publicKeyContract = new Controller.Contracts.PublicKeyContract
            {
                PublicKey = publicKey
            };
            var certificateResponse = Request<Controller.Contracts.CertificateContract, Controller.Contracts.PublicKeyContract>(POST + UriSignCertificate, publicKeyContract, authorizationHeader);
            // The null-conditional returns null when the fetcher gives back no response object.
            return certificateResponse?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // Sent without a header, so the CA certificate can be fetched before any claims token
            // exists.
            var certificateResponse = Request<Controller.Contracts.CertificateContract, object?>(GET + UriCaCertificate, null);
            return certificateResponse?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var certificateResponse = Request<Controller.Contracts.CertificateContract, object?>(GET + UriNextCaCertificate, null, authorizationHeader);
            return certificateResponse?.Certificate;
        }

        /// <summary>
        /// The name is percent-escaped into the path, for example "My Provider" becomes
        /// "/identity-providers/My%20Provider". A not-found response gives null; any other error
        /// propagates.
        /// </summary>
        public Controller.Contracts.ProviderNameObject? GetProviderByName(string name)
        {
            try
            {
                var uri = UriProviderNames + Uri.EscapeDataString(name);
                return Request<Controller.Contracts.ProviderNameObject, object?>(GET + uri, null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike lookup by name, an IOException here also returns null, so callers cannot tell a
        /// transport failure from an unknown id.
        /// </summary>
        public Controller.Contracts.ProviderNameObject? GetProviderById(Guid id)
        {
            try
            {
                var uri = UriProviderNamesId + Uri.EscapeDataString(id.ToString());
                return Request<Controller.Contracts.ProviderNameObject, object?>(GET + uri, null);
            }
            catch (Exception ex) when (ex is HttpNotFoundException || ex is System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds repeated name parameters. For example, ["a b", "c"] becomes
        /// "?name=a+b&amp;name=c", because WebUtility.UrlEncode turns spaces into '+'. An empty
        /// list still produces "?name=" with an empty value.
        /// </summary>
        public List<Controller.Contracts.DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var location = $"{GET}{UriDeviceScriptsDownload}?name={String.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode))}";
            var result = Request<Controller.Contracts.DeviceScriptFilesContract, object>(location, null, authorizationHeader);
            return result.Data;
        }

        /// <summary>
        /// Calls the fetcher's upload directly instead of going through Request, so an
        /// HttpNotAcceptableException is not turned into the API-version exception here.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");

            var authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // No verb marker is added here, unlike every other location in this class.
            var location = string.Format(UriUploadLogs, id, controllerHostname);
            await _fetcher.UploadAsync(location, filePath, authorizationHeader).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // The response body is thrown away; object is used as the output type only to meet the
            // new() constraint.
            _ = Request<object, object?>(POST + UriLogout, null, authorizationHeader);
        }
    }

    /// <summary>
    /// Chooses the seed type by an exact match on the response's Type string. Any other value,
    /// including null, falls into the default branch and returns NoSeed, which keeps only the input
    /// type. Only the fields each seed type needs are passed on.
    /// </summary>
    static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this Controller.Contracts.OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    {
                        Log.Info("New OTP Secret is received.");
                        return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode,
                            otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                    }
                case "RadiusChallenge":
                    {
                        Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                        return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State,
                            otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
                    }
                case "Push":
                    {
                        Log.Info("Push OTP received.");
                        return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                    }
                case "Fido2":
                    {
                        Log.Info("FIDO2 OTP received.");
                        return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                    }
                default:
                    {
                        Log.Info("OTP seed is already initialized for this user.");
                        return new NoSeed(otpInitializationResponseContract.InputType);
                    }
            }
        }
    }
}
