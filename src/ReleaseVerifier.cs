/*
 * Parses a signed release manifest and checks a downloaded file against it. Read verifies an RSA
 * SHA-256 signature over the raw body bytes before reading any field. It then enforces type,
 * architecture, version and hash formats, a size range, a URL built from the version and, when
 * present, 524288-byte chunk hashes. VerifyFile compares a file's length and full SHA-256 with the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SKDesk.Setup
{
    /// <summary>
    /// Fields from a verified manifest; Chunks stays null when the manifest has no chunk list.
    /// </summary>
    public sealed class Release
    {
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
        public string[] Chunks;
    }

    public static class ReleaseVerifier
    {
        /// <summary>
        /// envelope is JSON with base64 body and signature fields; keyXml is the public key in RSA
        /// XML form.
        /// </summary>
        public static Release Read(string envelope, string keyXml)
        {
            if (envelope == null || envelope.Length > 65536) throw new InvalidDataException("安装清单过大");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
            Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(envelope);
            byte[] body = Convert.FromBase64String((string)message["body"]);
            byte[] signature = Convert.FromBase64String((string)message["signature"]);
            CspParameters csp = new CspParameters { ProviderType = 24 };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
            {
                // PersistKeyInCsp false keeps the imported key out of the machine's key store.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(keyXml);
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("安装清单签名无效，请重新从官网下载");
            }
            Dictionary<string, object> value =
                serializer.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(body));
            Release release = new Release { Version = (string)value["version"], Url = (string)value["url"],
                Sha256 = (string)value["sha256"], Size = Convert.ToInt64(value["size"]) };
            // Size must lie between 1024 bytes and 512L << 20 = 536870912 bytes, and the URL must
            // be exactly the one derived from the version.
            if ((string)value["type"] != "skdesk-installer" || (string)value["arch"] != "x64" ||
                !Regex.IsMatch(release.Version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") ||
                !Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$") || release.Size < 1024 ||
                release.Size > 512L << 20 || release.Url !=
                "https://downloads.example/downloads/SKDesk-" + release.Version + "-x64-portable.exe")
                throw new InvalidDataException("安装清单内容无效");
            // Chunk hashes are optional; when present, their count follows the same round-up rule
            // DownloadPlan.Read uses.
            if (value.ContainsKey("chunks"))
            {
                if (!value.ContainsKey("chunkSize") || Convert.ToInt32(value["chunkSize"]) != 524288)
                    throw new InvalidDataException("安装包分块大小无效");
                release.Chunks = serializer.ConvertToType<string[]>(value["chunks"]);
                if (release.Chunks.Length != (release.Size + 524287L) / 524288L)
                    throw new InvalidDataException("安装包分块数量无效");
                foreach (string item in release.Chunks) if (!Regex.IsMatch(item ?? "", "^[a-f0-9]{64}$"))
                    throw new InvalidDataException("安装包分块校验值无效");
            }
            return release;
        }

        /// <summary>
        /// Checks length first so a file of the wrong size is never hashed; lowercase hex matches
        /// the form the manifest hash is required to have.
        /// </summary>
        public static bool VerifyFile(string filename, Release release)
        {
            if (!File.Exists(filename) || new FileInfo(filename).Length != release.Size) return false;
            using (FileStream input = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input))
                .Replace("-", "").ToLowerInvariant() == release.Sha256;
        }
    }
}
