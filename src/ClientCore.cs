/*
 * Supports device pairing. StreamOperation wraps Task-based stream work in the Begin/End
 * IAsyncResult pattern. WireJson handles size-limited JSON, base64url and SHA-256 hex.
 * DeviceIdentity derives Ed25519 keys from a 32-byte seed and signs or verifies with them.
 * TokenBinding is saved as token-binding.json, and its billing receipt can be wrapped with DPAPI
 * for the current user. PairingSecret joins a binding and its seed behind a fixed ASCII prefix,
 * and on decode checks that the seed's public key matches the binding's PublicKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DorroLix {
    /// <summary>
    /// Adapts a Task to IAsyncResult so a stream's Begin methods can return it. End only accepts an
    /// operation created for the same stream and direction, and only once.
    /// </summary>
    sealed class StreamOperation : IAsyncResult {
        readonly Stream owner;
        readonly Task task;
        readonly bool read, synchronous;
        readonly object state;
        int ended;
        public StreamOperation(Stream stream, Task work, bool reading, AsyncCallback callback, object value) {
            // CompletedSynchronously is fixed here: it is true only when the task had already
            // finished by the time this adapter was built.
            owner = stream; task = work; read = reading; state = value; synchronous = work.IsCompleted;
            // The callback receives this adapter rather than the task, so the caller's End call
            // gets a StreamOperation that passes the checks below.
            if (callback != null) work.ContinueWith(_ => callback(this), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        public object AsyncState { get { return state; } }
        public WaitHandle AsyncWaitHandle { get { return ((IAsyncResult)task).AsyncWaitHandle; } }
        public bool CompletedSynchronously { get { return synchronous; } }
        public bool IsCompleted { get { return task.IsCompleted; } }
        public static Task End(Stream owner, IAsyncResult result, bool reading) {
            if (result == null) throw new ArgumentNullException("result");
            var pending = result as StreamOperation;
            if (pending == null || pending.owner != owner || pending.read != reading) throw new ArgumentException("Неверный результат операции потока.", "result");
            // Interlocked.Exchange makes the once-only rule hold even when two threads call End at
            // the same time. The second call throws.
            if (Interlocked.Exchange(ref pending.ended, 1) != 0) throw new InvalidOperationException("Операция потока уже завершена.");
            return pending.task;
        }
        public static void Validate(byte[] buffer, int offset, int count) {
            if (buffer == null) throw new ArgumentNullException("buffer");
            // Comparing against buffer.Length - count avoids overflowing offset + count. For
            // example, with length 10, offset 8 and count 3, 8 > 7 throws.
            if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException("offset");
        }
    }
    static class WireJson {
        /// <summary>
        /// The serializer rejects input over 128 KiB or nested deeper than 32 levels.
        /// </summary>
        public static string Encode(object value) { return new JavaScriptSerializer { MaxJsonLength = 128 * 1024, RecursionLimit = 32 }.Serialize(value); }
        public static Dictionary<string, object> Decode(string value) { return new JavaScriptSerializer { MaxJsonLength = 128 * 1024, RecursionLimit = 32 }.Deserialize<Dictionary<string, object>>(value); }
        /// <summary>
        /// Returns null both when the key is absent and when its value is not a string, such as a
        /// number.
        /// </summary>
        public static string Text(Dictionary<string, object> value, string key) { object raw; return value.TryGetValue(key, out raw) ? raw as string : null; }
        /// <summary>
        /// Converts base64url to standard base64 and pads it to a multiple of four. A 6-character
        /// input gets two '=' characters, since (6+3)/4*4 = 8.
        /// </summary>
        public static byte[] Bytes(string value) { var text = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '=')); }
        /// <summary>
        /// Produces 64 lowercase hex characters with no separators.
        /// </summary>
        public static string Hash(byte[] value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; the fraction is truncated.
        /// </summary>
        public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
    }
    static class DeviceIdentity {
        public static byte[] NewSeed() {
            var value = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return value;
        }
        /// <summary>
        /// Returns the base64 of the 32-byte public key. PairingSecret.Decode compares this string
        /// with Binding.PublicKey.
        /// </summary>
        public static string Public(byte[] seed) { return Convert.ToBase64String(new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded()); }
        /// <summary>
        /// Signs the UTF-8 bytes of the message and returns the 64-byte signature as base64.
        /// </summary>
        public static string Sign(byte[] seed, string message) {
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
            var bytes = Encoding.UTF8.GetBytes(message);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
        public static void Verify(byte[] publicKey, byte[] message, byte[] proof) {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            // A failed check throws instead of returning false, so callers cannot ignore a bad
            // signature.
            if (!verifier.VerifySignature(proof)) throw new IOException("Подпись разрешения сервиса недействительна.");
        }
    }
    [DataContract] sealed class TokenBinding {
        [DataMember] public int Schema = 1;
        [DataMember] public string ClientId, ServerId, ServerKeyHash, PublicKey, Name, AuthMethod = "pin", CredentialName, PairingStatusToken, PairingState;
        [DataMember] public int TokenSlot;
        [DataMember] public string BillingReceipt;
        /// <summary>
        /// Null or empty receipts are returned unchanged. Others become the "DPAPI:" marker
        /// followed by base64 ciphertext that only the same Windows user can unprotect.
        /// </summary>
        internal static string ProtectBillingReceipt(string receipt) {
            if (string.IsNullOrEmpty(receipt)) return receipt;
            return "DPAPI:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(receipt), null, DataProtectionScope.CurrentUser));
        }
        internal string ReadBillingReceipt() {
            // A value without the marker is returned as stored, so unwrapped receipts still read.
            if (string.IsNullOrEmpty(BillingReceipt) || !BillingReceipt.StartsWith("DPAPI:", StringComparison.Ordinal)) return BillingReceipt;
            // Substring(6) strips the six-character "DPAPI:" marker. If unprotecting fails, for
            // example under another user, the method returns null.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(BillingReceipt.Substring(6)), null, DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { return null; }
        }
        public static string PathIn(string directory) { return Path.Combine(directory, "token-binding.json"); }
        /// <summary>
        /// Returns null when no binding file exists in the directory.
        /// </summary>
        public static TokenBinding Read(string directory) { return File.Exists(PathIn(directory)) ? JsonFile.Decode<TokenBinding>(File.ReadAllBytes(PathIn(directory))) : null; }
        /// <summary>
        /// PrivateFiles.Restrict runs only after the atomic write, so it acts on the final file.
        /// </summary>
        public void Save(string directory) { JsonFile.AtomicWrite(PathIn(directory), JsonFile.Encode(this)); PrivateFiles.Restrict(PathIn(directory), false); }
    }
    [DataContract] sealed class PairingSecret {
        /// <summary>
        /// The 17-byte prefix includes the trailing newline.
        /// </summary>
        static readonly byte[] Prefix = Encoding.ASCII.GetBytes("DORROLIX-PAIR-V1\n");
        [DataMember] public TokenBinding Binding; [DataMember] public byte[] Seed;
        public byte[] Encode() {
            var json = JsonFile.Encode(this); var result = new byte[Prefix.Length + json.Length];
            Buffer.BlockCopy(Prefix, 0, result, 0, Prefix.Length); Buffer.BlockCopy(json, 0, result, Prefix.Length, json.Length); return result;
        }
        public static PairingSecret Decode(byte[] data) {
            // Returns null when the prefix is absent, meaning the data is not a pairing secret. A
            // body that has the prefix but is invalid throws instead.
            if (data.Length < Prefix.Length) return null;
            for (var i = 0; i < Prefix.Length; i++) if (data[i] != Prefix[i]) return null;
            var body = new byte[data.Length - Prefix.Length]; Buffer.BlockCopy(data, Prefix.Length, body, 0, body.Length);
            try {
                var result = JsonFile.Decode<PairingSecret>(body);
                // Rejects a missing seed, a seed that is not 32 bytes, a missing binding, or a
                // public key that does not match.
                if (result.Seed == null || result.Seed.Length != 32 || result.Binding == null || DeviceIdentity.Public(result.Seed) != result.Binding.PublicKey) throw new IOException("Повреждена привязка устройства.");
                return result;
            } finally { Array.Clear(body, 0, body.Length); }
        }
    }
}
