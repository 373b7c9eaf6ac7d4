/*
 * Shared helpers for the tests: repeatable payloads, their SHA-256 hashes over 512 KiB chunks, a
 * Release that describes a payload, and envelopes signed with a test key. Parallel runs are turned
 * off because tests share the cache root, the real desktop and this key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using SKDesk.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SKDesk.Setup.Tests
{
    /// <summary>A payload, its release and a signing key made by the tests themselves.</summary>
    static class TestRelease
    {
        /// <summary>
        /// A 2048-bit key is generated once per test run, and Envelope signs with it.
        /// </summary>
        public static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048);

        public static string Hash(byte[] bytes)
        {
            // Produces lowercase hex with no separators.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Payload(int size)
        {
            // Seeded with the size, so equal sizes always give equal bytes.
            byte[] bytes = new byte[size]; new Random(size).NextBytes(bytes); return bytes;
        }

        public static string[] Chunks(byte[] payload)
        {
            // Ceiling division: 1000 bytes gives (1000+524287)/524288 = 1 chunk, and 524289 bytes
            // gives 2.
            return Enumerable.Range(0, (payload.Length + 524287) / 524288)
                .Select(i => Hash(payload.Skip(i * 524288).Take(524288).ToArray())).ToArray();
        }

        public static Release Make(byte[] payload, string url = "https://downloads.example/downloads/SKDesk-2.3.4-x64-portable.exe")
        {
            return new Release { Version = "2.3.4", Url = url, Sha256 = Hash(payload), Size = payload.Length, Chunks = Chunks(payload) };
        }

        public static string Envelope(object body)
        {
            // The body is base64 of the UTF-8 JSON, and the RSA SHA-256 signature covers those
            // same bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            return new JavaScriptSerializer().Serialize(new { body = Convert.ToBase64String(bytes),
                signature = Convert.ToBase64String(Rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        public static string Temp()
        {
            // Every call makes a new, uniquely named folder.
            string path = Path.Combine(Path.GetTempPath(), "skdesk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path); return path;
        }
    }
}
