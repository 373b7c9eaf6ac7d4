/*
 * Checks that ReleaseVerifier.Read accepts a manifest only when it is signed by the test key and
 * every field passes its rule, and that VerifyFile matches a file on disk against a release. Body
 * builds a valid manifest from a 1,200,000-byte payload. Rejected changes one field of it, wraps
 * it in a freshly signed envelope and returns the message of the InvalidDataException. Key is the
 * public half of TestRelease.Rsa, so an envelope signed by any other key fails.
 */
using System.Collections.Generic;
using System.IO;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class ReleaseVerifierTests
    {
        /// <summary>
        /// With 524288-byte chunks, 1,200,000 bytes gives three chunk hashes: two full chunks and
        /// one of 151,424 bytes. This gives the chunk-count and chunk-form rules several entries to
        /// check.
        /// </summary>
        static readonly byte[] Payload = TestRelease.Payload(1200000);
        /// <summary>
        /// ToXmlString(false) exports only the public parameters, so Read can verify signatures but
        /// never receives the private key.
        /// </summary>
        static string Key { get { return TestRelease.Rsa.ToXmlString(false); } }

        /// <summary>
        /// The dictionary is rebuilt on every call, so a field changed by one test never reaches
        /// another.
        /// </summary>
        static Dictionary<string, object> Body()
        {
            Release release = TestRelease.Make(Payload);
            return new Dictionary<string, object> { { "type", "skdesk-installer" }, { "arch", "x64" }, { "version", release.Version },
                { "url", release.Url }, { "sha256", release.Sha256 }, { "size", release.Size }, { "chunkSize", 524288 }, { "chunks", release.Chunks } };
        }

        /// <summary>
        /// Only one field differs from a valid body, and the envelope is re-signed after the
        /// change. Any failure therefore comes from that field's rule, not from the signature.
        /// </summary>
        static string Rejected(string field, object value)
        {
            Dictionary<string, object> body = Body(); body[field] = value;
            return Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Read(TestRelease.Envelope(body), Key)).Message;
        }

        [Fact]
        public void SignedReleaseIsRead()
        {
            Release release = ReleaseVerifier.Read(TestRelease.Envelope(Body()), Key);
            Assert.Equal("2.3.4", release.Version);
            Assert.Equal(1200000, release.Size);
            Assert.Equal(TestRelease.Chunks(Payload), release.Chunks);
        }

        [Fact]
        public void SignatureOfAnotherKeyIsRefused()
        {
            // This new 2048-bit key did not sign the envelope, so the otherwise valid body must
            // fail the signature check.
            string other = new System.Security.Cryptography.RSACryptoServiceProvider(2048).ToXmlString(false);
            Assert.Equal("安装清单签名无效，请重新从官网下载",
                Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Read(TestRelease.Envelope(Body()), other)).Message);
        }

        [Fact]
        public void EachFieldRuleRefusesTheRelease()
        {
            Assert.Equal("安装清单内容无效", Rejected("type", "other"));
            Assert.Equal("安装清单内容无效", Rejected("arch", "x86"));
            Assert.Equal("安装清单内容无效", Rejected("version", "2.3"));
            // The right hash in upper-case hex is refused, so only the lower-case form produced by
            // TestRelease.Hash is accepted.
            Assert.Equal("安装清单内容无效", Rejected("sha256", TestRelease.Hash(Payload).ToUpperInvariant()));
            // Sizes of 1023 and of 512 MiB + 1 are both refused, bracketing the range Read allows.
            Assert.Equal("安装清单内容无效", Rejected("size", 1023));
            Assert.Equal("安装清单内容无效", Rejected("size", (512L << 20) + 1));
            // This URL names version 2.3.5 while the body says 2.3.4, so the URL has to agree with
            // the version field.
            Assert.Equal("安装清单内容无效", Rejected("url", "https://downloads.example/downloads/SKDesk-2.3.5-x64-portable.exe"));
        }

        [Fact]
        public void ChunkListMustFitTheSize()
        {
            // Only a chunkSize of 524288 is shown accepted; 1048576 gets a dedicated message.
            Assert.Equal("安装包分块大小无效", Rejected("chunkSize", 1048576));
            // One hash for a 1,200,000-byte size where three are needed fails the count rule.
            Assert.Equal("安装包分块数量无效", Rejected("chunks", new[] { TestRelease.Hash(Payload) }));
            // Three entries pass the count but are not hashes, and they draw a different message,
            // so count and form are checked separately.
            Assert.Equal("安装包分块校验值无效", Rejected("chunks", new[] { "x", "y", "z" }));
            // Without a chunks field the release is still accepted, with Chunks left null.
            Dictionary<string, object> body = Body(); body.Remove("chunks");
            Assert.Null(ReleaseVerifier.Read(TestRelease.Envelope(body), Key).Chunks);
        }

        [Fact]
        public void OversizedEnvelopeIsRefused()
        {
            // 65537 characters is one over 64 KiB. The size message appears rather than a parse
            // error, so the length check runs before parsing.
            Assert.Equal("安装清单过大", Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Read(new string(' ', 65537), Key)).Message);
        }

        [Fact]
        public void VerifyFileChecksLengthAndHash()
        {
            string file = Path.Combine(TestRelease.Temp(), "client.exe");
            Release release = TestRelease.Make(Payload);
            File.WriteAllBytes(file, Payload);
            Assert.True(ReleaseVerifier.VerifyFile(file, release));
            // Flipping one bit keeps the length, so only the hash comparison can catch it.
            byte[] changed = (byte[])Payload.Clone(); changed[5] ^= 1;
            File.WriteAllBytes(file, changed);
            Assert.False(ReleaseVerifier.VerifyFile(file, release));
            // Ten bytes fails on length against the 1,200,000 the release records.
            File.WriteAllBytes(file, new byte[10]);
            Assert.False(ReleaseVerifier.VerifyFile(file, release));
        }
    }
}
