/*
 * Device signers. IDeviceSigner is what signed requests need; PinSigner signs with a secret held
 * in memory, and DeferredHelloSigner reports a stored public key but opens HelloSigner only at the
 * first Sign. HelloSigner signs with the Windows Hello key of the binding through NCrypt.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DorroLix
{
    /// <summary>
    /// A key bound to this device. PublicKey is compared with TokenBinding.PublicKey; Sign signs
    /// the UTF-8 bytes of the exact message and returns base64. Calls may block.
    /// </summary>
    interface IDeviceSigner
    {
        string PublicKey { get; }
        string Sign(string message);
    }

    sealed class PinSigner : IDeviceSigner, IDisposable
    {
        readonly byte[] seed;

        /// <summary>
        /// Copies the secret, so the caller's array and this signer's copy can be cleared
        /// independently; Dispose zeroes only the copy.
        /// </summary>
        public PinSigner(byte[] secret) { seed = (byte[])secret.Clone(); }

        public string PublicKey { get { return DeviceIdentity.Public(seed); } }

        public string Sign(string message) { return DeviceIdentity.Sign(seed, message); }

        public void Dispose() { Array.Clear(seed, 0, seed.Length); }
    }

    sealed class DeferredHelloSigner : IDeviceSigner, IDisposable
    {
        readonly TokenBinding binding;
        readonly Lazy<HelloSigner> signer;

        public DeferredHelloSigner(TokenBinding value)
        {
            binding = value;
            signer = new Lazy<HelloSigner>(delegate { return HelloSigner.Open(binding); });
        }

        public string PublicKey { get { return binding.PublicKey; } }

        public string Sign(string message) { return signer.Value.Sign(message); }

        /// <summary>
        /// Disposes the HelloSigner only when Sign created it, so disposing an unused signer never
        /// opens it.
        /// </summary>
        public void Dispose() { if (signer.IsValueCreated) { signer.Value.Dispose(); } }
    }

    /// <summary>
    /// The Windows Hello (Microsoft Passport) key named by the binding's CredentialName. Its public
    /// key is the base64 RSAPUBLICBLOB and must equal the binding's; Sign is RSA PKCS#1 v1.5 over
    /// SHA-256 and may show the Hello prompt. Every failure is an IOException, so the PIN stays
    /// the way in.
    /// </summary>
    sealed class HelloSigner : IDisposable
    {
        const string Unavailable = "Windows Hello недоступен на этом компьютере. Используйте PIN приложения.";
        IntPtr provider, key;

        public static HelloSigner Open(TokenBinding binding)
        {
            HelloSigner result = new HelloSigner();
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || NCryptOpenStorageProvider(out result.provider, "Microsoft Passport Key Storage Provider", 0) != 0)
                    throw new IOException(Unavailable);
                if (string.IsNullOrEmpty(binding.CredentialName) || NCryptOpenKey(result.provider, out result.key, binding.CredentialName, 0, 0) != 0)
                    throw new IOException("Ключ Windows Hello для этого устройства не найден. Используйте PIN приложения.");
                int size;
                byte[] blob = null;
                if (NCryptExportKey(result.key, IntPtr.Zero, "RSAPUBLICBLOB", IntPtr.Zero, null, 0, out size, 0) != 0 ||
                    NCryptExportKey(result.key, IntPtr.Zero, "RSAPUBLICBLOB", IntPtr.Zero, blob = new byte[size], size, out size, 0) != 0 ||
                    Convert.ToBase64String(blob, 0, size) != binding.PublicKey)
                    throw new IOException("Ключ Windows Hello не соответствует привязке устройства. Используйте PIN приложения.");
                return result;
            }
            catch (Exception ex)
            {
                result.Dispose();
                if (ex is DllNotFoundException || ex is EntryPointNotFoundException) throw new IOException(Unavailable, ex);
                throw;
            }
        }

        public string Sign(string message)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(message));
            Padding padding = new Padding { Algorithm = "SHA256" };
            int size, status = NCryptSignHash(key, ref padding, hash, hash.Length, null, 0, out size, 2);
            byte[] signature = new byte[size];
            if (status == 0) status = NCryptSignHash(key, ref padding, hash, hash.Length, signature, size, out size, 2);
            // NTE_USER_CANCELLED and HRESULT_FROM_WIN32(ERROR_CANCELLED) mean the user closed the prompt.
            if (status == unchecked((int)0x80090036) || status == unchecked((int)0x800704C7)) throw new IOException("Подтверждение Windows Hello отменено.");
            if (status != 0) throw new IOException("Windows Hello не подписал запрос (код 0x" + status.ToString("X8") + "). Используйте PIN приложения.");
            return Convert.ToBase64String(signature, 0, size);
        }

        public void Dispose()
        {
            if (key != IntPtr.Zero) NCryptFreeObject(key);
            if (provider != IntPtr.Zero) NCryptFreeObject(provider);
            key = provider = IntPtr.Zero;
        }

        /// <summary>BCRYPT_PKCS1_PADDING_INFO; flag 2 is BCRYPT_PAD_PKCS1.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Padding { public string Algorithm; }

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        static extern int NCryptOpenStorageProvider(out IntPtr provider, string name, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        static extern int NCryptOpenKey(IntPtr provider, out IntPtr key, string name, int keySpec, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        static extern int NCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameters, byte[] output, int outputSize, out int result, int flags);
        [DllImport("ncrypt.dll")]
        static extern int NCryptSignHash(IntPtr key, ref Padding padding, byte[] hash, int hashSize, byte[] signature, int signatureSize, out int result, int flags);
        [DllImport("ncrypt.dll")]
        static extern int NCryptFreeObject(IntPtr handle);
    }
}
