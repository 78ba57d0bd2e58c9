/*
 * Update manifest rules: a manifest signed with a throwaway RSA key (passed as the trusted key)
 * is accepted only when it is intact, well formed and newer; a downloaded file matches only with
 * the signed size and hash; only network failures move on to the next feed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace DorroLix {
    public class UpdateRulesTests {
        /// <summary>
        /// A 2048-bit key that is not kept in the key store after the tests end.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        /// <summary>
        /// Public half only, in XML form, given to UpdateVerifier as the trusted key.
        /// </summary>
        static readonly string Trusted = Key.ToXmlString(false);
        /// <summary>
        /// Lowercase 64-digit hex; the same digits in uppercase are refused in
        /// SignedButMalformedReleaseIsRefused.
        /// </summary>
        const string Hash = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

        /// <summary>
        /// The installer name is built from the version, and the length is a value the verifier
        /// accepts.
        /// </summary>
        static UpdateRelease Release(string version) { return new UpdateRelease { Version = version, Installer = "DorroLixSetup-" + version + ".exe", Sha256 = Hash, Length = 2048 }; }
        /// <summary>Signs the first release and ships the second, so a differing second one carries a bad signature.</summary>
        static byte[] Manifest(UpdateRelease signed, UpdateRelease shipped = null) {
            byte[] payload = JsonFile.Encode(signed);
            // RSA signature with SHA-256 over the exact encoded payload bytes that are later
            // Base64-encoded into the envelope.
            byte[] signature = Key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            return JsonFile.Encode(new UpdateEnvelope { Payload = Convert.ToBase64String(shipped == null ? payload : JsonFile.Encode(shipped)), Signature = Convert.ToBase64String(signature) });
        }

        [Fact]
        public void IntactNewerReleaseIsReturnedOthersAreNot() {
            // 2.10.0 must count as newer than 2.9.0, which a plain text comparison would get wrong
            // ("2.1" sorts before "2.9").
            var release = UpdateVerifier.Verify(Manifest(Release("2.10.0")), new Version(2, 9, 0), Trusted);
            Assert.Equal(new object[] { "2.10.0", "DorroLixSetup-2.10.0.exe", Hash, 2048L }, new object[] { release.Version, release.Installer, release.Sha256, release.Length });
            // Same version as installed yields null rather than an exception.
            Assert.Null(UpdateVerifier.Verify(Manifest(Release("2.9.0")), new Version(2, 9, 0), Trusted));
            // The payload differs from the bytes that were signed, so the verifier throws.
            Assert.Throws<InvalidDataException>(() => UpdateVerifier.Verify(Manifest(Release("2.9.0"), Release("2.10.0")), new Version(2, 9, 0), Trusted));
            // A 65537-byte input of spaces is refused as invalid data.
            Assert.Throws<InvalidDataException>(() => UpdateVerifier.Verify(Enumerable.Repeat((byte)' ', 65537).ToArray(), new Version(2, 9, 0), Trusted));
        }

        [Theory]
        [InlineData("Version", "2.01.0")]
        [InlineData("Version", "2.10")]
        [InlineData("Installer", "DorroLixSetup-2.10.1.exe")]
        [InlineData("Sha256", "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF")]
        [InlineData("Length", "1023")]
        [InlineData("Length", "104857601")]
        public void SignedButMalformedReleaseIsRefused(string field, string value) {
            var release = Release("2.10.0");
            // Keeps the installer name in step with the version so only the version format is
            // being tested, such as a leading zero or a missing third part.
            if (field == "Version") { release.Version = value; release.Installer = "DorroLixSetup-" + value + ".exe"; }
            else if (field == "Installer") release.Installer = value;
            else if (field == "Sha256") release.Sha256 = value;
            else release.Length = long.Parse(value);
            // Installed version 1.0.0 is older than all of these releases, so only the malformed
            // field can cause the refusal.
            Assert.Throws<InvalidDataException>(() => UpdateVerifier.Verify(Manifest(release), new Version(1, 0, 0), Trusted));
        }

        [Fact]
        public void DownloadMatchesOnlyWithSignedSizeAndHash() {
            string path = Path.GetTempFileName();
            try {
                var bytes = Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(path, bytes);
                // Lowercase hex SHA-256 of the file, in the same form as the signed release hash.
                string hash; using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
                Assert.True(UpdateVerifier.Matches(path, new UpdateRelease { Length = 1500, Sha256 = hash }));
                // Same hash but a length off by one byte is enough to fail.
                Assert.False(UpdateVerifier.Matches(path, new UpdateRelease { Length = 1501, Sha256 = hash }));
                // Flipping one bit keeps the length at 1500, so only the hash check can fail.
                bytes[0] ^= 1; File.WriteAllBytes(path, bytes);
                Assert.False(UpdateVerifier.Matches(path, new UpdateRelease { Length = 1500, Sha256 = hash }));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void OnlyNetworkFailuresFallThroughToNextFeed() {
            Assert.True(ClientUpdater.IsNetworkFailure(new WebException("x", WebExceptionStatus.ConnectFailure)));
            // A SocketException nested under an IOException counts as a network failure even
            // though the status is UnknownError.
            Assert.True(ClientUpdater.IsNetworkFailure(new WebException("x", new IOException("x", new SocketException(10054)), WebExceptionStatus.UnknownError, null)));
            // The same shape without a socket error at its root does not count.
            Assert.False(ClientUpdater.IsNetworkFailure(new WebException("x", new IOException("x"), WebExceptionStatus.UnknownError, null)));
            // HTTP error answers and TLS trust failures are final and do not move on to the next
            // feed.
            Assert.False(ClientUpdater.IsNetworkFailure(new WebException("x", WebExceptionStatus.ProtocolError)));
            Assert.False(ClientUpdater.IsNetworkFailure(new WebException("x", WebExceptionStatus.TrustFailure)));
        }
    }
}
