/*
 * Runs a ControllerFetcher, layered on a RestFetcher, against a controller stub that each test
 * starts on an OS-chosen loopback port. The tests cover sign-in, refresh, authorization payloads,
 * OTP seed types, onboarding cookies, certificate signing, provider lookup, script and log
 * transfer, logout and version rejection. Start builds the stub with optional settings changes and
 * adds middleware that logs each request into _requests. It then starts the stub, records it in
 * _controllers and returns a fetcher that is already connected. Dispose stops every stub this test
 * instance started.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Stubs.Controller;
using Xunit;

namespace Shared.Tests
{
    /// <summary>
    /// ControllerFetcher over RestFetcher against the controller stand-in, started on a free loopback port.
    /// </summary>
    public class ControllerFetcherTests : IDisposable
    {
        /// <summary>
        /// One device record is shared by every call that needs one, and no test changes it.
        /// </summary>
        private static readonly DeviceInfo Device = new() { DeviceId = "device", HostName = "host" };
        /// <summary>
        /// Holds every stub this instance started, including the four that the script-claims test
        /// starts, so Dispose can stop them all.
        /// </summary>
        private readonly List<WebApplication> _controllers = [];
        /// <summary>
        /// Holds "METHOD path" strings in arrival order, filled by the middleware in Start and read
        /// by the OTP fallback test.
        /// </summary>
        private readonly List<string> _requests = [];

        // The providers of the stand-in's appsettings.json: 1 Secret, 2 RadiusChallenge, 3 Push, 4 Fido2, 5 none.
        private static Guid Provider(int number) => Guid.Parse($"0b7e3a4e-5a1c-4f0e-9d1a-1f4c2b6a7e0{number}");

        /// <summary>
        /// Builds credentials for user alice against the numbered provider, and the default
        /// "secret" is the password the stub accepts, since "wrong" fails below.
        /// </summary>
        private static IdentityProvider Alice(int provider, string password = "secret") =>
            new() { Id = Provider(provider), UserName = "alice", Password = password };

        /// <summary>
        /// The remedy always targets provider 2 with claim suffix "otp"; a null state gives a plain
        /// OTP, and a non-null one carries a RADIUS challenge state.
        /// </summary>
        private static OtpRequestInformation Otp(string otp, string? state = null) =>
            new() { Otp = otp, State = state, RemedyProperties = new() { ClaimSuffix = "otp", ProviderId = Provider(2) } };

        /// <summary>
        /// Signs in by password with no earlier claims token and no onboarding cookie, keeping only
        /// the token.
        /// </summary>
        private static ClaimsToken SignIn(ControllerFetcher controller, int provider = 1) =>
            controller.GetClaimsToken(Alice(provider), Device, null, null).ClaimsToken;

        private ControllerFetcher Start(Action<ControllerSettings>? configure = null)
        {
            // Port 0 lets the OS pick a free port, and app.Urls reports the real address only
            // after StartAsync, so the fetcher is built after the start.
            var app = ControllerStub.Create(["--urls", "http://127.0.0.1:0"], configure);
            // Logs each request as "METHOD path" before passing it on, letting a test count the
            // HTTP calls the fetcher made.
            app.Use((context, next) =>
            {
                _requests.Add($"{context.Request.Method} {context.Request.Path}");
                return next(context);
            });
            // Blocks until the server listens, because Start is synchronous and Connect needs a
            // live endpoint.
            app.StartAsync().GetAwaiter().GetResult();
            _controllers.Add(app);
            var controller = new ControllerFetcher(new RestFetcher(app.Urls.First()), "127.0.0.1");
            controller.Connect();
            return controller;
        }

        /// <summary>
        /// Disposes each stub synchronously, because the IDisposable contract has no async path.
        /// </summary>
        public void Dispose() => _controllers.ForEach(app => app.DisposeAsync().AsTask().GetAwaiter().GetResult());

        [Fact]
        public void ConnectionResetsAndDisposes()
        {
            var controller = Start();
            // Resetting leaves the fetcher usable, since the next call still returns a PEM
            // certificate, while after Dispose the same call throws.
            controller.ResetConnection();
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", controller.GetCaCertificate());
            controller.Dispose();
            Assert.Throws<ObjectDisposedException>(() => controller.GetCaCertificate());
        }

        [Fact]
        public void SignInSendsTheClaimsTokenOnlyWhenOneIsGiven()
        {
            var controller = Start();
            var data = controller.GetClaimsToken(Alice(1), Device, null, null);
            // DNS servers and inactivity timeout come from the stub's configuration in the sign-in
            // response.
            Assert.Equal(["10.0.0.53"], data.DnsServers);
            Assert.Equal(30, data.InactivityTimeoutMinutes);
            Assert.Contains("\"user\":\"alice\"", controller.Authorize(data.ClaimsToken, null).Payload);
            // A claims token the stub never issued makes sign-in fail with an HttpException.
            Assert.Throws<HttpException>(() => controller.GetClaimsToken(Alice(1), Device, new ClaimsToken { Token = "not.issued.here" }, null));
        }

        [Fact]
        public void ScriptsAndRunScriptClaimsAreDroppedUnlessAVerifiedDnsNamesJwtVouches()
        {
            // The JWT is signed with a fresh key the stub cannot know, so its signature cannot
            // verify.
            using var otherKey = RSA.Create();
            var signed = Base64Url.EncodeToString("{\"alg\":\"RS256\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
                new VerifiedDnsNamesContract { Expiration = DateTime.UtcNow.AddDays(1), Names = ["127.0.0.1"] }));
            // The RS256 signature is over the ASCII of "header.payload" with PKCS#1 padding and is
            // base64url-encoded as the third part.
            signed += "." + Base64Url.EncodeToString(otherKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The loop tries no JWT, an unverifiable JWT and a malformed one, and each time
            // checksums are empty and only checkFirewall remains.
            foreach (var jwts in new List<string>[] { [], [signed], ["malformed"] })
            {
                var data = Start(settings => settings.Response.VerifiedDnsNamesJwts = jwts).GetClaimsToken(Alice(1), Device, null, null);
                Assert.Empty(data.DeviceScriptChecksums);
                Assert.Equal(["checkFirewall"], data.OnDemandClaims.Select(claim => claim.Command));
            }
            // With no scripts configured, runScript stays in the list, ahead of checkFirewall.
            var withoutScripts = Start(settings => settings.Scripts.Clear()).GetClaimsToken(Alice(1), Device, null, null);
            Assert.Equal(["runScript", "checkFirewall"], withoutScripts.OnDemandClaims.Select(claim => claim.Command));
        }

        [Fact]
        public void RefreshGivesANewTokenForTheSameUser()
        {
            var controller = Start();
            var token = SignIn(controller);
            var refreshed = controller.RefreshClaimsToken(token);
            // Refreshing yields a different token string whose payload still names alice.
            Assert.NotEqual(token.Token, refreshed.Token);
            Assert.Contains("\"user\":\"alice\"", controller.Authorize(refreshed, null).Payload);
        }

        [Fact]
        public void AuthorizeCarriesTheDeviceClaimsWhenGiven()
        {
            var controller = Start();
            var token = SignIn(controller);
            var device = new DeviceClaimsToken { Claims = new() { ["os"] = "linux" } };
            // The payload is compared as an exact string, so device claims come first, then user,
            // and claims stays empty while no suffix was added.
            Assert.Equal("{\"os\":\"linux\",\"user\":\"alice\",\"claims\":\"\"}", controller.Authorize(token, device).Payload);
            Assert.Equal("{\"user\":\"alice\",\"claims\":\"\"}", controller.Authorize(token, null).Payload);
        }

        [Fact]
        public void OtpSeedFollowsTheProvidersOtpType()
        {
            var controller = Start();
            var token = SignIn(controller);
            // Each provider's OTP type picks the seed class: 1 is a TOTP secret whose otpauth URL
            // embeds it, 2 is RADIUS with state, 3 is push, 4 is FIDO2 and 5 is a numeric NoSeed.
            var secret = Assert.IsType<SecretOtp>(controller.InitializeOtpSeed(token, Provider(1), "secret"));
            Assert.Equal($"otpauth://totp/alice?secret={secret.Secret}", secret.OtpAuthUrl);
            Assert.NotNull(Assert.IsType<RadiusChallenge>(controller.InitializeOtpSeed(token, Provider(2), "secret")).State);
            Assert.True(Assert.IsType<PushOtp>(controller.InitializeOtpSeed(token, Provider(3), "secret")).SendPassword);
            Assert.NotNull(Assert.IsType<FIDO2Otp>(controller.InitializeOtpSeed(token, Provider(4), "secret")).Challenge);
            Assert.Equal("Numeric", Assert.IsType<NoSeed>(controller.InitializeOtpSeed(token, Provider(5), "secret")).InputType);
        }

        [Fact]
        public void OtpSeedFallsBackToGetOnceAndRemembersIt()
        {
            // Under OldController the first seed call posts, fails over to GET, and the second
            // call goes straight to GET, giving POST, GET, GET.
            var controller = Start(settings => settings.OldController = true);
            var token = SignIn(controller);
            Assert.IsType<SecretOtp>(controller.InitializeOtpSeed(token, Provider(1), "secret"));
            Assert.IsType<SecretOtp>(controller.InitializeOtpSeed(token, Provider(1), "secret"));
            Assert.Equal(["POST", "GET", "GET"], _requests.Where(r => r.EndsWith("/otp/initialize/")).Select(r => r.Split(' ')[0]));
        }

        [Fact]
        public void OnBoardingGivesACookieThatALaterSignInCarries()
        {
            var controller = Start();
            // Onboarding uses provider 2's RADIUS challenge, and its state feeds OnBoardWithOtp.
            var radius = Assert.IsType<RadiusChallenge>(controller.InitializeOnBoardingOtpSeed(Alice(2), Device));
            var cookie = controller.OnBoardWithOtp(Alice(2), null, Device, "123456", radius.State!, 0).OnBoardingCookie;
            Assert.NotNull(cookie);
            // A sign-in carrying the onboarding cookie gets the same cookie back, while an unknown
            // cookie fails.
            Assert.Equal(cookie, controller.GetClaimsToken(Alice(2), Device, null, cookie).OnBoardingCookie);
            Assert.Throws<HttpException>(() => controller.GetClaimsToken(Alice(2), Device, null, "unknown"));
        }

        [Fact]
        public void OtpSignInAddsTheClaimSuffixPlainAndRadius()
        {
            var controller = Start();
            var token = SignIn(controller, 2);
            var state = Assert.IsType<RadiusChallenge>(controller.InitializeOtpSeed(token, Provider(2), "secret")).State;
            // Each OTP step appends the "otp" suffix, and the plain step starts from the token the
            // RADIUS step returned, so the claims read "otp,otp".
            var radius = controller.GetOtpAuthenticationClaimsToken(token, Otp("123456", state));
            var plain = controller.GetOtpAuthenticationClaimsToken(radius, Otp("123456"));
            Assert.Contains("\"claims\":\"otp,otp\"", controller.Authorize(plain, null).Payload);
        }

        [Fact]
        public void EnterPasswordAddsTheClaimSuffix()
        {
            var controller = Start();
            var info = new EnterPasswordInfo { Password = "secret", RemedyProperties = new() { ClaimSuffix = "password" } };
            var token = controller.GetEnterPasswordClaimsToken(SignIn(controller), info);
            Assert.Contains("\"claims\":\"password\"", controller.Authorize(token, null).Payload);
        }

        [Fact]
        public void AWrongPasswordOrOtpOrASpentRadiusStateFails()
        {
            var controller = Start();
            Assert.Throws<HttpException>(() => controller.GetClaimsToken(Alice(2, "wrong"), Device, null, null));
            var token = SignIn(controller, 2);
            Assert.Throws<HttpException>(() => controller.GetEnterPasswordClaimsToken(token, new EnterPasswordInfo { Password = "wrong" }));
            var state = Assert.IsType<RadiusChallenge>(controller.InitializeOtpSeed(token, Provider(2), "secret")).State;
            // A wrong OTP fails without using up the state, because the correct OTP with the same
            // state then succeeds.
            Assert.Throws<HttpException>(() => controller.GetOtpAuthenticationClaimsToken(token, Otp("000000", state)));
            controller.GetOtpAuthenticationClaimsToken(token, Otp("123456", state));
            // Once a RADIUS state has succeeded, reusing it fails.
            Assert.Throws<HttpException>(() => controller.GetOtpAuthenticationClaimsToken(token, Otp("123456", state)));
        }

        [Fact]
        public void CertificatesAreSignedByTheCa()
        {
            var controller = Start();
            var token = SignIn(controller);
            using var key = RSA.Create();
            // The client sends only a public key PEM, and the returned certificate must name the
            // CA as issuer and carry that exact key.
            var certificate = X509Certificate2.CreateFromPem(controller.SignVpnCertificate(token, key.ExportSubjectPublicKeyInfoPem()));
            var ca = X509Certificate2.CreateFromPem(controller.GetCaCertificate());
            Assert.Equal(ca.Subject, certificate.Issuer);
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), certificate.PublicKey.ExportSubjectPublicKeyInfo());
            // The next CA certificate is a different certificate from the current one.
            Assert.NotEqual(ca.Thumbprint, X509Certificate2.CreateFromPem(controller.GetNextCaCertificate(token)).Thumbprint);
        }

        [Fact]
        public void ProvidersAreFoundByNameAndIdAndUnknownOnesGiveNull()
        {
            var controller = Start();
            Assert.Equal(Provider(1), controller.GetProviderByName("corp")?.Id);
            Assert.Equal("corp", controller.GetProviderById(Provider(1))?.Name);
            Assert.Null(controller.GetProviderByName("unknown"));
            Assert.Null(controller.GetProviderById(Guid.Empty));
            // Nothing answers on port 1, and lookup by id then gives null while lookup by name
            // throws IOException.
            using var unreachable = new ControllerFetcher(new RestFetcher("http://127.0.0.1:1"), "127.0.0.1");
            unreachable.Connect();
            Assert.Null(unreachable.GetProviderById(Provider(1)));
            Assert.Throws<IOException>(() => unreachable.GetProviderByName("corp"));
        }

        [Fact]
        public void ScriptsDownloadByName()
        {
            var controller = Start();
            // Unknown script names are skipped, so two names give a single script.
            var script = Assert.Single(controller.DownloadScripts(SignIn(controller), ["setup.sh", "unknown"]));
            Assert.Equal("echo set up\n", script.Content);
        }

        [Fact]
        public async Task LogsUploadUnderTheirId()
        {
            var controller = Start();
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "log line");
            var id = Guid.NewGuid().ToString();
            // A fresh Guid names the upload, and the stub stores it under logs/<id> in the app's
            // base directory.
            await controller.UploadLogsAsync(SignIn(controller), path, id, "127.0.0.1");
            Assert.Equal("log line", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", id)));
        }

        [Fact]
        public void LogoutEndsTheClaimsToken()
        {
            var controller = Start();
            var token = SignIn(controller);
            controller.Logout(token);
            // After logout the same token can no longer be refreshed.
            Assert.Throws<HttpException>(() => controller.RefreshClaimsToken(token));
        }

        [Fact]
        public void NotAcceptableEndsInTheVersionExceptionWithTheError()
        {
            // With NotAcceptable set, even the CA certificate fetch throws the version exception,
            // and its Error carries the server's message.
            var controller = Start(settings => settings.NotAcceptable = true);
            var exception = Assert.Throws<ControllerApiVersionIncompatibleException>(() => controller.GetCaCertificate());
            Assert.Equal("This client's API version is not supported", exception.Error?.Message);
        }
    }
}
