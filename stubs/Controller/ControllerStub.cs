// The controller stand-in. The real controller is a sign-in and device-management server that can't be had
// here; this plain ASP.NET Core app answers each endpoint that ControllerFetcher calls, from appsettings.json.
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Cryptography;

namespace Shared.Stubs.Controller
{
    public record Provider(Guid Id, string Name, string? OtpType);

    public record User(string Name, string Password, string Otp);

    public record Session(User User, Guid ProviderId, List<string> Claims);

    public class ControllerSettings
    {
        public List<Provider> Providers { get; set; } = [];
        public List<User> Users { get; set; } = [];
        public Dictionary<string, string> Scripts { get; set; } = [];
        /// <summary>
        /// The fixed part of every authentication response.
        /// </summary>
        public AuthenticationResponseContract Response { get; set; } = new();
        /// <summary>
        /// An old controller has no POST form of the OTP initialization, so a POST there answers 405.
        /// </summary>
        public bool OldController { get; set; }
        public bool NotAcceptable { get; set; }
        public string LogsPath { get; set; } = "logs";
    }

    public static class ControllerStub
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args, Action<ControllerSettings>? configure = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var settings = builder.Configuration.Get<ControllerSettings>() ?? new();
            configure?.Invoke(settings);
            var app = builder.Build();
            var sessions = new ConcurrentDictionary<string, Session>();
            var radiusStates = new ConcurrentDictionary<string, string>();
            var cookies = new ConcurrentDictionary<string, string>();
            var ca = NewCa("Controller CA");
            var nextCa = NewCa("Controller next CA");

            AuthTokenContract? Bearer(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                try
                {
                    return header.StartsWith("Bearer ") ? JsonSerializer.Deserialize<AuthTokenContract>(Convert.FromBase64String(header[7..])) : null;
                }
                catch (Exception ex) when (ex is FormatException || ex is JsonException)
                {
                    return null;
                }
            }

            Session Authenticated(HttpRequest request) =>
                Bearer(request)?.ClaimsToken is { } token && sessions.TryGetValue(token, out var session)
                    ? session : throw new UnauthorizedAccessException("Unknown claims token");

            User SignIn(HttpRequest request, LoginContract login)
            {
                if (request.Headers.Authorization.Count > 0)
                {
                    Authenticated(request);
                }
                return settings.Providers.Any(p => p.Id == login.ProviderId)
                    && settings.Users.FirstOrDefault(u => u.Name == login.UserName && u.Password == login.Password) is { } user
                    ? user : throw new UnauthorizedAccessException("Wrong provider, user name or password");
            }

            void CheckOtp(User user, string? otp, string? state)
            {
                if (otp != user.Otp || (!string.IsNullOrEmpty(state) && !radiusStates.TryRemove(new(state, user.Name))))
                {
                    throw new UnauthorizedAccessException("Wrong OTP");
                }
            }

            string Jwt(Dictionary<string, string> claims) => TokenParser.CreateDeviceClaimsToken(new DeviceClaimsToken { Claims = claims });

            AuthenticationResponseContract Issue(Session session, string? onBoardingCookie = null)
            {
                var response = JsonSerializer.Deserialize<AuthenticationResponseContract>(JsonSerializer.Serialize(settings.Response))!;
                response.ClaimsToken = Jwt(new()
                {
                    ["user"] = session.User.Name,
                    ["provider"] = session.ProviderId.ToString(),
                    ["claims"] = string.Join(",", session.Claims),
                    ["id"] = Guid.NewGuid().ToString(),
                });
                sessions[response.ClaimsToken] = session;
                response.OnBoardingCookie = onBoardingCookie;
                response.DeviceScriptChecksums = settings.Scripts
                    .Select(s => new DeviceScriptChecksumContract { Name = s.Key, Checksum = Crypto.ComputeSha256Hash(s.Value) }).ToList();
                return response;
            }

            Session Earn(Session session, string? claimSuffix) =>
                claimSuffix == null ? session : session with { Claims = [.. session.Claims, claimSuffix] };

            OtpInitializationResponseContract Seed(Guid providerId, string userName)
            {
                var type = settings.Providers.FirstOrDefault(p => p.Id == providerId)?.OtpType;
                var seed = new OtpInitializationResponseContract { Type = type, InputType = "Numeric", Timeout = 60 };
                switch (type)
                {
                    case "Secret":
                        seed.Secret = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567", 32);
                        seed.OtpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(userName)}?secret={seed.Secret}";
                        break;
                    case "RadiusChallenge":
                        seed.State = Guid.NewGuid().ToString();
                        seed.ResponseMessage = "Enter the code sent to your phone";
                        radiusStates[seed.State] = userName;
                        break;
                    case "Push":
                        seed.SendPassword = true;
                        break;
                    case "Fido2":
                        seed.Challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
                        seed.IsRegistrationFlow = true;
                        break;
                }
                return seed;
            }

            IResult Found(Provider? provider) => provider == null ? Results.NotFound() : Results.Ok(provider);

            app.Use(async (context, next) =>
            {
                if (settings.NotAcceptable)
                {
                    context.Response.StatusCode = StatusCodes.Status406NotAcceptable;
                    await context.Response.WriteAsJsonAsync(new NotAcceptableRestErrorContract { Message = "This client's API version is not supported" });
                    return;
                }
                try
                {
                    await next(context);
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync(ex.Message);
                }
            });
            app.MapPost("/authentication/", (HttpRequest request, LoginContract login) =>
            {
                var user = SignIn(request, login);
                if (login.OnBoardingCookie != null && !cookies.Contains(new(login.OnBoardingCookie, user.Name)))
                {
                    throw new UnauthorizedAccessException("Unknown on-boarding cookie");
                }
                return Issue(new Session(user, login.ProviderId, []), login.OnBoardingCookie);
            });
            app.MapGet("/authentication/refresh-token", (HttpRequest request) => Issue(Authenticated(request)));
            if (!settings.OldController)
            {
                app.MapPost("/authentication/otp/initialize/", (HttpRequest request, OtpInitializeRequestContract contract) =>
                    Seed(Guid.Parse(contract.ProviderId ?? ""), Authenticated(request).User.Name));
            }
            app.MapGet("/authentication/otp/initialize/", (HttpRequest request, [FromQuery(Name = "provider_id")] Guid providerId) =>
                Seed(providerId, Authenticated(request).User.Name));
            app.MapPost("/authentication/otp/", (HttpRequest request, RadiusOtpContract contract) =>
            {
                var session = Authenticated(request);
                CheckOtp(session.User, contract.Otp, contract.State);
                return Issue(Earn(session, contract.ClaimSuffix));
            });
            app.MapPost("/authentication/on-boarding/otp/initialize/", (HttpRequest request, LoginContract login) =>
                Seed(login.ProviderId, SignIn(request, login).Name));
            app.MapPost("/authentication/on-boarding/otp/", (HttpRequest request, LoginContract login) =>
            {
                var user = SignIn(request, login);
                CheckOtp(user, login.Otp?.Otp, login.Otp?.State);
                var cookie = Guid.NewGuid().ToString();
                cookies[cookie] = user.Name;
                return Issue(new Session(user, login.ProviderId, []), cookie);
            });
            app.MapPost("/authentication/enter-password", (HttpRequest request, EnterPasswordContract contract) =>
            {
                var session = Authenticated(request);
                return contract.Password == session.User.Password
                    ? Issue(Earn(session, contract.ClaimSuffix)) : throw new UnauthorizedAccessException("Wrong password");
            });
            app.MapGet("/authorization/", (HttpRequest request) =>
            {
                var session = Authenticated(request);
                var device = Bearer(request)?.UntrustedClaimsToken?.Split('.');
                var claims = device == null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(Base64Url.DecodeFromChars(device[1]))!;
                claims["user"] = session.User.Name;
                claims["claims"] = string.Join(",", session.Claims);
                return new AuthorizationResponseContract { AuthorizationToken = Jwt(claims) };
            });
            app.MapPost("/authentication/logout/", (HttpRequest request) =>
                sessions.TryRemove(Bearer(request)?.ClaimsToken ?? "", out _) ? Results.Ok() : Results.Unauthorized());
            app.MapPost("/certificate-authority/csr/client/", (HttpRequest request, PublicKeyContract contract) =>
            {
                var session = Authenticated(request);
                using var key = RSA.Create();
                key.ImportFromPem(contract.PublicKey);
                using var certificate = new CertificateRequest($"CN={session.User.Name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .Create(ca, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
                return new CertificateContract { Certificate = certificate.ExportCertificatePem() };
            });
            app.MapGet("/certificate-authority/ca/", () => new CertificateContract { Certificate = ca.ExportCertificatePem() });
            app.MapGet("/certificate-authority/ca/next", (HttpRequest request) =>
            {
                Authenticated(request);
                return new CertificateContract { Certificate = nextCa.ExportCertificatePem() };
            });
            app.MapGet("/identity-providers/{name}", (string name) => Found(settings.Providers.FirstOrDefault(p => p.Name == name)));
            app.MapGet("/identity-providers/by-id/{id}", (Guid id) => Found(settings.Providers.FirstOrDefault(p => p.Id == id)));
            app.MapGet("/device-scripts/download", (HttpRequest request, [FromQuery] string[] name) =>
            {
                Authenticated(request);
                return new DeviceScriptFilesContract
                {
                    Data = name.Where(settings.Scripts.ContainsKey)
                        .Select(n => new DeviceScriptFileContract { Name = n, Content = settings.Scripts[n] }).ToList()
                };
            });
            app.MapPost("/logs/{id}", async (HttpRequest request, string id) =>
            {
                Authenticated(request);
                var folder = Path.Combine(AppContext.BaseDirectory, settings.LogsPath);
                Directory.CreateDirectory(folder);
                await using var file = File.Create(Path.Combine(folder, Path.GetFileName(id)));
                await request.Body.CopyToAsync(file);
            });
            return app;
        }

        private static X509Certificate2 NewCa(string name)
        {
            var request = new CertificateRequest($"CN={name}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }
    }
}
