/*
 * Two IDeviceSigner implementations: PinSigner signs with a secret held in memory, and
 * DeferredHelloSigner reports a stored public key but opens HelloSigner only at the first Sign.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DorroLix
{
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
}
