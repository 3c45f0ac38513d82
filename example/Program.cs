/*
 * Runs one sign-in session against a controller and prints each result: connect, find the identity
 * provider by name, sign in, initialize an OTP seed with the same password, authorize with the OS
 * platform as the device claim, print the CA certificate, then log out. Every call after sign-in
 * reuses the claims token that GetClaimsToken returned. Any exception inside the try prints its
 * type and message to standard error and returns exit code 1. Success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.IdentityProviders;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Extensions;

namespace Shared.Example
{
    /// <summary>
    /// Usage: Example &lt;controller URL&gt; &lt;provider&gt; &lt;user&gt; &lt;password&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // args[0] is both the REST base URL and, through Uri.Host, the host name. This line
            // and Connect run outside the try, so a missing argument or a bad URL here escapes
            // unhandled instead of returning 1.
            using var controller = new ControllerFetcher(new RestFetcher(args[0]), new Uri(args[0]).Host);
            controller.Connect();
            try
            {
                var provider = controller.GetProviderByName(args[1]) ?? throw new ArgumentException($"No identity provider named {args[1]}");
                Console.WriteLine($"Provider: {provider.Name} {provider.Id}");
                var identity = new IdentityProvider { Id = provider.Id, UserName = args[2], Password = args[3] };
                var data = controller.GetClaimsToken(identity, new DeviceInfo { DeviceId = "example", HostName = Environment.MachineName }, null, null);
                Console.WriteLine($"Signed in: {data.ClaimsToken.Token}; DNS servers {data.DnsServers.ToArrayString()}, scripts {data.DeviceScriptChecksums.Count}");
                var seed = controller.InitializeOtpSeed(data.ClaimsToken, provider.Id, args[3]);
                Console.WriteLine($"OTP seed: {seed.GetType().Name} {JsonSerializer.Serialize<object>(seed)}");
                var device = new DeviceClaimsToken { Claims = new Dictionary<string, string> { ["os"] = Environment.OSVersion.Platform.ToString() } };
                Console.WriteLine($"Authorization: {controller.Authorize(data.ClaimsToken, device).Payload}");
                Console.WriteLine($"CA certificate:\n{controller.GetCaCertificate()}");
                controller.Logout(data.ClaimsToken);
                Console.WriteLine("Logged out");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
                return 1;
            }
        }
    }
}
