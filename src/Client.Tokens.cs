/*
 * Wraps raw JWTs from the controller and encodes the device's claims as one. Most parsing checks
 * only the shape, three dot-separated parts with a base64url JSON middle, and keeps the original
 * text. ParseJwt is the exception: it first verifies an RS256 signature against a PEM key and only
 * then deserializes the payload. Shape errors surface as FormatException.
 */
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public struct ClaimsToken
    {
        /// <summary>
        /// The raw JWT.
        /// </summary>
        public string Token { get; set; }
    }

    public class AuthorizationData
    {
        public string? Token { get; set; }
        /// <summary>
        /// The JSON payload of Token.
        /// </summary>
        public string? Payload { get; set; }
    }

    public static class TokenParser
    {
        /// <summary>
        /// Only validates the shape; the signature is not checked, and the value Payload returns is
        /// discarded. A null token, a wrong part count, bad base64url or a non-JSON payload each
        /// throw FormatException, so the null-forgiving token below is never null.
        /// </summary>
        public static ClaimsToken ParseClaimsToken(string? token)
        {
            Payload(token);
            return new ClaimsToken { Token = token! };
        }

        public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract contract) => new()
        {
            Token = contract.AuthorizationToken,
            Payload = Payload(contract.AuthorizationToken),
        };

        /// <summary>
        /// An unsigned JWT ("alg": "none") whose payload is the device's claims.
        /// </summary>
        public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) =>
            Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8) + "." +
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims)) + ".";

        /// <summary>
        /// Checks the RS256 signature with the PEM public key, then reads the payload as T.
        /// A wrong signature throws CryptographicException, a malformed JWT FormatException.
        /// </summary>
        public static T ParseJwt<T>(string jwt, string publicKeyPem)
        {
            var parts = Parts(jwt);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // The signed input is the ASCII text of the first two parts joined by a dot. The
            // payload is deserialized only after the signature over exactly those bytes matches.
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException("The JWT signature does not match the key");
            }
            try
            {
                // A JSON null payload deserializes to null and is turned into a FormatException,
                // so callers never get null. JsonSerializerOptions.Web reads property names
                // case-insensitively.
                return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(parts[1]), JsonSerializerOptions.Web)
                    ?? throw new FormatException("The JWT payload is null");
            }
            catch (JsonException ex)
            {
                throw new FormatException("The JWT payload is not JSON: " + ex.Message, ex);
            }
        }

        private static string[] Parts(string? jwt)
        {
            // A null JWT becomes an empty array, so it fails the same length check. For example,
            // "a.b" has two parts and throws, while "h.p." has three parts with an empty signature
            // and passes.
            var parts = jwt?.Split('.') ?? [];
            return parts.Length == 3 ? parts : throw new FormatException("A JWT has three parts separated by dots");
        }

        private static string Payload(string? jwt)
        {
            var payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(Parts(jwt)[1]));
            try
            {
                JsonDocument.Parse(payload).Dispose();
                return payload;
            }
            catch (JsonException ex)
            {
                throw new FormatException("The JWT payload is not JSON: " + ex.Message, ex);
            }
        }
    }
}
