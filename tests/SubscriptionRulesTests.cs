/*
 * Limits of a service licence, of its cached copy and of a pairing status answer. Licences are
 * signed here with a throwaway Ed25519 key that is passed to the checks as the trusted key, so
 * the built-in key is never involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace DorroLix {
    public class LicenseRulesTests {
        /// <summary>
        /// A fixed clock, passed to VerifyLicense through Verify, so every time claim below is set
        /// relative to it and the results do not depend on when the tests run.
        /// </summary>
        const long Now = 1700000000;
        const string Issuer = "test-issuer";
        /// <summary>
        /// Key signs the tokens that should pass; Other is a second random key whose signatures
        /// must be refused even though the token is well formed.
        /// </summary>
        static readonly Ed25519PrivateKeyParameters Key = new Ed25519PrivateKeyParameters(new SecureRandom()), Other = new Ed25519PrivateKeyParameters(new SecureRandom());
        /// <summary>
        /// The trusted key is the raw Ed25519 public key of Key in standard Base64, so only tokens
        /// signed by Key can verify.
        /// </summary>
        static readonly string TrustedKey = Convert.ToBase64String(Key.GeneratePublicKey().GetEncoded());
        /// <summary>
        /// Matches the default claims: sub c1, server_id s1, server_key_hash skh, and a
        /// public_key_hash computed from "device-key".
        /// </summary>
        static readonly TokenBinding Binding = new TokenBinding { ClientId = "c1", ServerId = "s1", ServerKeyHash = "skh", PublicKey = "device-key" };

        /// <summary>
        /// Base64url without padding, the encoding used for each of the three dot-separated token
        /// segments.
        /// </summary>
        static string Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// With the default now, iat and nbf are 1699999900 and exp is 1700086301, so the token
        /// lives 86401 seconds from issue and is valid at Now; the ClaimOutsideLimitsIsRefused
        /// cases change one of these values at a time.
        /// </summary>
        static Dictionary<string, object> Claims(long now = Now, string device = "device-key") {
            return new Dictionary<string, object> {
                { "iss", Issuer }, { "aud", "dorrolix-client" }, { "sub", "c1" }, { "server_id", "s1" }, { "server_key_hash", "skh" },
                { "public_key_hash", WireJson.Hash(Encoding.UTF8.GetBytes(device)) }, { "schema", 1 }, { "iat", now - 100 }, { "nbf", now - 100 }, { "exp", now - 100 + 86401 }, { "max_session_seconds", 3600 } };
        }
        /// <summary>
        /// The header always names the given alg, but the signature is always a real Ed25519
        /// signature over the ASCII "header.payload" text, so a refusal of alg "none" can only come
        /// from the header check.
        /// </summary>
        static string Token(Dictionary<string, object> claims, Ed25519PrivateKeyParameters key = null, string alg = "EdDSA") {
            string head = Url(Encoding.UTF8.GetBytes("{\"alg\":\"" + alg + "\",\"typ\":\"JWT\"}")) + "." + Url(Encoding.UTF8.GetBytes(WireJson.Encode(claims)));
            var signer = new Ed25519Signer(); signer.Init(true, key ?? Key);
            var bytes = Encoding.ASCII.GetBytes(head); signer.BlockUpdate(bytes, 0, bytes.Length);
            return head + "." + Url(signer.GenerateSignature());
        }
        static Dictionary<string, object> Verify(string token, TokenBinding binding = null) { return SubscriptionApi.VerifyLicense(token, binding ?? Binding, TrustedKey, Issuer, Now); }

        [Fact]
        public void SignedTokenWithinLimitsPassesOthersAreRefusedBeforeClaims() {
            Assert.Equal("c1", Verify(Token(Claims()))["sub"]);
            // Sits exactly on the accepted edges: iat and nbf 60 seconds ahead of the clock, a
            // one-second lifetime and the smallest session length; the cases at 61 seconds and at
            // 0 seconds show the limits just past them.
            var edge = Claims(); edge["iat"] = edge["nbf"] = Now + 60; edge["exp"] = Now + 61; edge["max_session_seconds"] = 1;
            Assert.Equal(1, Verify(Token(edge))["max_session_seconds"]);

            string valid = Token(Claims());
            // Dropping the last dot and signature leaves two segments, which is refused as
            // malformed before any signature work.
            Assert.Contains("Некорректное", Assert.Throws<IOException>(() => Verify(valid.Substring(0, valid.LastIndexOf('.')))).Message);
            Assert.Contains("алгоритм", Assert.Throws<IOException>(() => Verify(Token(Claims(), null, "none"))).Message);
            Assert.Contains("Подпись", Assert.Throws<IOException>(() => Verify(Token(Claims(), Other))).Message);
            var forged = Claims(); forged["sub"] = "c2";
            // Keeps the original header and signature but swaps in a payload with sub c2, and
            // binds to c2 so that the claim checks would accept it; only the signature check can
            // reject it.
            string swapped = valid.Split('.')[0] + "." + Url(Encoding.UTF8.GetBytes(WireJson.Encode(forged))) + "." + valid.Split('.')[2];
            Assert.Contains("Подпись", Assert.Throws<IOException>(() => Verify(swapped, new TokenBinding { ClientId = "c2", ServerId = "s1", ServerKeyHash = "skh", PublicKey = "device-key" })).Message);
        }

        /// <summary>Numbers for iat, nbf and exp are offsets from Now.</summary>
        [Theory]
        [InlineData("iss", "dorrolix-control-v1", "другому устройству")]
        [InlineData("aud", "dorrolix-server", "другому устройству")]
        [InlineData("sub", "c2", "другому устройству")]
        [InlineData("server_id", "s2", "другому устройству")]
        [InlineData("server_key_hash", "other", "другому устройству")]
        [InlineData("public_key_hash", "00", "другому устройству")]
        [InlineData("schema", 2, "другому устройству")]
        [InlineData("exp", 86302, "ограничения")]
        [InlineData("exp", -100, "ограничения")]
        [InlineData("nbf", 86301, "ограничения")]
        [InlineData("max_session_seconds", 0, "ограничения")]
        [InlineData("max_session_seconds", 3601, "ограничения")]
        [InlineData("iat", 61, "Часы")]
        [InlineData("nbf", 61, "Часы")]
        [InlineData("exp", 0, "истёк")]
        public void ClaimOutsideLimitsIsRefused(string claim, object value, string message) {
            var claims = Claims();
            // Time claims are given as offsets from Now; Convert.ToInt64 widens the int inline
            // values. For example, exp 0 gives exp equal to Now, which counts as expired, while
            // exp -100 equals iat and nbf and fails the limits check instead.
            claims[claim] = claim == "iat" || claim == "nbf" || claim == "exp" ? Now + Convert.ToInt64(value) : value;
            Assert.Contains(message, Assert.Throws<IOException>(() => Verify(Token(claims))).Message);
        }

        [Fact]
        public void SubscriptionNoticeIgnoresExpiryButNotSignatureOrOrder() {
            // A token that expired long ago; SubscriptionNotice takes no clock, and these calls
            // show that it still reads the claims without rejecting the token for expiry.
            var old = Claims(); old["iat"] = old["nbf"] = 1000L; old["exp"] = 2000L;
            Assert.Null(SubscriptionApi.SubscriptionNotice(Token(old), Binding, TrustedKey, Issuer));
            old["subscription_until"] = 2000L;
            Assert.Equal(2000L, SubscriptionApi.SubscriptionNotice(Token(old), Binding, TrustedKey, Issuer));
            Assert.Throws<IOException>(() => SubscriptionApi.SubscriptionNotice(Token(old, Other), Binding, TrustedKey, Issuer));
            // A subscription_until of 1999 is earlier than exp 2000, and that order is refused.
            old["subscription_until"] = 1999L;
            Assert.Contains("срок подписки", Assert.Throws<IOException>(() => SubscriptionApi.SubscriptionNotice(Token(old), Binding, TrustedKey, Issuer)).Message);
        }

        /// <summary>
        /// Binds port 0 to get a free port from the OS, then releases it, so nothing listens at the
        /// returned address and requests fail at the transport level.
        /// </summary>
        static string Loopback() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return "http://127.0.0.1:" + port + "/"; }

        /// <summary>The last good licence stands in only when the service cannot be reached; a refusal from the service is final.</summary>
        [Fact]
        public void CachedLicenceServesOnlyTransportOutages() {
            // The pin signer's public key becomes both the binding key and the device key hashed
            // into cached tokens, so cached licences match the binding.
            using (var signer = new PinSigner(Enumerable.Repeat((byte)3, 32).ToArray()))
            using (var folder = new TempFolder()) {
                var binding = new TokenBinding { ClientId = "c1", ServerId = "s1", ServerKeyHash = "skh", PublicKey = signer.PublicKey };
                string cache = Path.Combine(folder.Path, "licence.jwt");
                // Uses the real clock because LicenseCached does: iat and nbf end up 10 seconds in
                // the past, and only exp varies between the cases.
                Func<long, string> cached = exp => { var claims = Claims(WireJson.Now + 90, signer.PublicKey); claims["exp"] = exp; return Token(claims); };
                var unreachable = new SubscriptionApi(new Uri(Loopback()), TrustedKey, Issuer);
                // With no cache file and no service, the transport failure is not absorbed.
                Assert.Throws<IOException>(() => unreachable.LicenseCached(binding, signer, cache));
                File.WriteAllText(cache, cached(WireJson.Now + 3600));
                var licence = unreachable.LicenseCached(binding, signer, cache);
                // A valid cache read during an outage is returned with _from_cache set and its
                // claims intact.
                Assert.Equal(new object[] { true, 3600 }, new[] { licence["_from_cache"], licence["max_session_seconds"] });
                File.WriteAllText(cache, cached(WireJson.Now - 1));
                // Being offline does not extend a licence: a cached token one second past exp is
                // refused as expired.
                Assert.Contains("истёк", Assert.Throws<IOException>(() => unreachable.LicenseCached(binding, signer, cache)).Message);

                // Restores a valid cache so that the refusal below can only come from the
                // service's answer.
                File.WriteAllText(cache, cached(WireJson.Now + 3600));
                string address = Loopback();
                using (var service = new HttpListener()) {
                    service.Prefixes.Add(address);
                    service.Start();
                    // Answers the single request with a 403 JSON refusal whose detail and code
                    // should reach the caller.
                    service.BeginGetContext(result => {
                        var response = service.EndGetContext(result).Response;
                        byte[] body = Encoding.UTF8.GetBytes("{\"detail\":\"Устройство отозвано.\",\"code\":\"revoked\"}");
                        response.StatusCode = 403; response.ContentType = "application/json"; response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length); response.Close();
                    }, null);
                    var refused = Assert.Throws<IOException>(() => new SubscriptionApi(new Uri(address), TrustedKey, Issuer).LicenseCached(binding, signer, cache));
                    // The service's detail becomes the exception message, and the status and code
                    // are carried in Data, instead of the valid cached licence being used.
                    Assert.Equal(new object[] { "Устройство отозвано.", 403, "revoked" }, new[] { refused.Message, refused.Data["httpStatus"], refused.Data["code"] });
                }
            }
        }
    }

    public class PairingStatusTests {
        [Fact]
        public void StatusMustNameThisDeviceAndAKnownState() {
            // No ServerKeyHash is set; the checked fields are client_id, server_id and
            // public_key_hash.
            var binding = new TokenBinding { ClientId = "c1", ServerId = "s1", PublicKey = "device-key" };
            string own = WireJson.Hash(Encoding.UTF8.GetBytes("device-key"));
            Func<string, string, string, string, Dictionary<string, object>> answer = (client, server, hash, state) => {
                var result = new Dictionary<string, object> { { "client_id", client }, { "server_id", server }, { "public_key_hash", hash } };
                if (state != null) result["state"] = state;
                return result;
            };
            // Each of the four known states passes and is returned unchanged.
            foreach (var state in new[] { "pending", "active", "revoked", "unavailable" })
                Assert.Equal(state, SubscriptionApi.VerifyPairingStatus(answer("c1", "s1", own, state), binding));
            // An unknown state and a missing state key are both refused.
            foreach (var state in new[] { "approved", null })
                Assert.Contains("Неизвестный", Assert.Throws<IOException>(() => SubscriptionApi.VerifyPairingStatus(answer("c1", "s1", own, state), binding)).Message);
            // Each answer differs from the binding in exactly one field: client, server or key
            // hash.
            foreach (var foreign in new[] { answer("c2", "s1", own, "active"), answer("c1", "s2", own, "active"), answer("c1", "s1", WireJson.Hash(Encoding.UTF8.GetBytes("other-key")), "active") })
                Assert.Contains("другому устройству", Assert.Throws<IOException>(() => SubscriptionApi.VerifyPairingStatus(foreign, binding)).Message);
        }
    }
}
