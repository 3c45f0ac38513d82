/*
 * Returns the lowercase hex SHA-256 of the text's UTF-8 bytes, always 64 characters long.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography
{
    public static class Crypto
    {
        public static string ComputeSha256Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
