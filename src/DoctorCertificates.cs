/*
 * Links GOST certificates to the key containers on the selected token. ProvePublicCertificate
 * opens a certificate's container silently, without a PIN, on the one selected reader and
 * compares the container's public key with the certificate's. Install, run by the
 * install-certificates worker for the connected client that owns the token, reads the certificate
 * stored in each container of that reader and adds it to the current user's personal store with
 * a reference to its container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorroLix
{
    internal static class DoctorCertificates
    {
        /// <summary>
        /// The fields of CRYPT_KEY_PROV_INFO without its parameter array.
        /// </summary>
        public sealed class ProviderReference { public string Container, Provider; public uint Type, Flags, ParameterCount, KeySpec; }

        /// <summary>
        /// Reason is a short code for the report; ErrorCode is empty or the Windows error as
        /// 0x%08X.
        /// </summary>
        public sealed class PublicProof { public bool Verified; public string Reason, ErrorCode; }

        private const uint CryptSilent = 0x40, CryptVerifySilentContext = 0xF0000040, X509Asn = 1;
        [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CryptExportPublicKeyInfo(IntPtr provider, uint keySpec, uint encoding, IntPtr info, ref uint size);
        [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CertSetCertificateContextProperty(IntPtr context, uint property, uint flags, IntPtr data);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CryptGetUserKey(IntPtr provider, uint keySpec, out IntPtr key);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CryptGetKeyParam(IntPtr key, uint parameter, byte[] data, ref uint size, uint flags);
        [DllImport("advapi32.dll")] private static extern bool CryptDestroyKey(IntPtr key);
        /// <summary>
        /// Mirrors CERT_PUBLIC_KEY_INFO: the algorithm OID, its parameters and the key bit string.
        /// </summary>
        private struct PublicKeyInfo { public IntPtr Algorithm; public uint ParametersSize; public IntPtr Parameters; public uint KeySize; public IntPtr Key; public uint UnusedBits; }
        /// <summary>
        /// Mirrors CRYPT_KEY_PROV_INFO, with the two names as unmanaged UTF-16 strings.
        /// </summary>
        private struct KeyProviderInfo { public IntPtr Container, Provider; public uint Type, Flags, ParameterCount; public IntPtr Parameters; public uint KeySpec; }

        private static PublicProof Refused(string reason) { return new PublicProof { Reason = reason, ErrorCode = "0x" + ((uint)Marshal.GetLastWin32Error()).ToString("X8") }; }

        /// <summary>
        /// A short container name is bound to the reader; a fully qualified one must already name
        /// it, otherwise null.
        /// </summary>
        private static string OnReader(string container, string reader)
        {
            string prefix = @"\\.\" + reader + @"\";
            if (!container.StartsWith(@"\\.\", StringComparison.Ordinal)) return prefix + container;
            return container.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? container : null;
        }

        /// <summary>
        /// Never asks for a PIN. Verified only when the container opens on the selected reader and
        /// its exported public key equals the certificate's key and algorithm.
        /// </summary>
        public static PublicProof ProvePublicCertificate(byte[] certificateRaw, ProviderReference provider, string readerName, object extra)
        {
            if (provider == null) return new PublicProof { Reason = "no-provider-reference" };
            if (string.IsNullOrEmpty(readerName)) return new PublicProof { Reason = "no-selected-reader" };
            string container = OnReader(provider.Container, readerName);
            if (container == null) return new PublicProof { Reason = "other-reader" };
            IntPtr context;
            if (!DoctorNative.CryptAcquireContext(out context, container, provider.Provider, provider.Type, CryptSilent)) return Refused("container-unavailable");
            try
            {
                uint size = 0;
                if (!CryptExportPublicKeyInfo(context, provider.KeySpec, X509Asn, IntPtr.Zero, ref size)) return Refused("public-key-unavailable");
                if (size < Marshal.SizeOf(typeof(PublicKeyInfo)) || size > 65536) return new PublicProof { Reason = "public-key-unavailable" };
                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    if (!CryptExportPublicKeyInfo(context, provider.KeySpec, X509Asn, buffer, ref size)) return Refused("public-key-unavailable");
                    PublicKeyInfo info = (PublicKeyInfo)Marshal.PtrToStructure(buffer, typeof(PublicKeyInfo));
                    if (info.KeySize > size) return new PublicProof { Reason = "public-key-unavailable" };
                    byte[] key = new byte[info.KeySize];
                    Marshal.Copy(info.Key, key, 0, key.Length);
                    X509Certificate2 certificate = new X509Certificate2(certificateRaw);
                    bool same = Marshal.PtrToStringAnsi(info.Algorithm) == certificate.PublicKey.Oid.Value && key.SequenceEqual(certificate.PublicKey.EncodedKeyValue.RawData);
                    return new PublicProof { Verified = same, Reason = same ? "verified" : "public-key-mismatch" };
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { DoctorNative.CryptReleaseContext(context, 0); }
        }

        /// <summary>
        /// Acts only for the caller's own client: same session, same executable, same user, and
        /// the owner of the single Rutoken USB import. Refusals are IOException with user text.
        /// </summary>
        public static Dictionary<string, object> Install(int ownerProcess)
        {
            const string refusal = "Установка сертификатов доступна только из собственного подключённого клиента.";
            if (ownerProcess < 5) throw new IOException(refusal);
            using (Process owner = Process.GetProcessById(ownerProcess))
                if (owner.SessionId != Process.GetCurrentProcess().SessionId || !string.Equals(owner.MainModule.FileName, typeof(Program).Assembly.Location, StringComparison.OrdinalIgnoreCase) || !DoctorRepair.CurrentUserOwns(owner))
                    throw new IOException(refusal);
            if (!DoctorRepair.OwnSingleImport(DoctorNative.Devices(), DoctorRepair.TcpOwners(), ownerProcess)) throw new IOException("Другой носитель или владелец USB: установка сертификатов запрещена.");
            string reader = DoctorProbe.SelectedPublicReader(DoctorProbe.CardState());
            if (reader == null) throw new IOException("Носитель не определён однозначно или занят. Оставьте подключённым один носитель и повторите.");
            int installed = 0;
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (ProviderReference key in Keys(reader))
                {
                    byte[] raw = StoredCertificate(key);
                    if (raw == null) continue;
                    X509Certificate2 certificate = new X509Certificate2(raw);
                    // Only a current GOST certificate whose key the container really holds is
                    // linked to it.
                    if (!(certificate.PublicKey.Oid.Value ?? "").StartsWith("1.2.643.", StringComparison.Ordinal) || certificate.NotBefore > DateTime.Now || certificate.NotAfter <= DateTime.Now || !ProvePublicCertificate(raw, key, reader, null).Verified) continue;
                    Link(certificate, key);
                    store.Add(certificate);
                    installed++;
                }
            }
            if (installed == 0) throw new IOException("На носителе не найдено действующих сертификатов ГОСТ для установки.");
            return new Dictionary<string, object> { { "code", "0x00000000" }, { "installed", installed } };
        }

        /// <summary>
        /// Lists every key of every container on the reader, through each CryptoPro GOST provider,
        /// with fully qualified container names.
        /// </summary>
        private static List<ProviderReference> Keys(string reader)
        {
            List<ProviderReference> keys = new List<ProviderReference>();
            for (uint index = 0; index < 128; index++)
            {
                uint type = 0, length = 0;
                if (!DoctorNative.CryptEnumProviders(index, IntPtr.Zero, 0, ref type, null, ref length)) break;
                if (length == 0 || length > 8192) continue;
                StringBuilder name = new StringBuilder((int)length);
                if (!DoctorNative.CryptEnumProviders(index, IntPtr.Zero, 0, ref type, name, ref length) || name.ToString().IndexOf("Crypto-Pro", StringComparison.OrdinalIgnoreCase) < 0 || (type != 75 && type != 80 && type != 81)) continue;
                IntPtr provider;
                if (!DoctorNative.CryptAcquireContext(out provider, @"\\.\" + reader + @"\", name.ToString(), type, CryptVerifySilentContext)) continue;
                try
                {
                    // PP_ENUMCONTAINERS with CRYPT_FQCN, CRYPT_FIRST on the first call only.
                    for (uint flag = 0x11; keys.Count < 2048; flag = 0x10)
                    {
                        byte[] bytes = new byte[32768]; uint size = (uint)bytes.Length;
                        if (!DoctorNative.CryptGetProvParam(provider, 2u, bytes, ref size, flag) || size > bytes.Length) break;
                        string container = Encoding.Default.GetString(bytes, 0, (int)size).TrimEnd('\0');
                        foreach (uint spec in new uint[] { 1, 2 }) keys.Add(new ProviderReference { Container = container, Provider = name.ToString(), Type = type, KeySpec = spec });
                    }
                }
                finally { DoctorNative.CryptReleaseContext(provider, 0); }
            }
            return keys;
        }

        /// <summary>
        /// Reads KP_CERTIFICATE from the key, which needs no PIN; null when the container does not
        /// open silently or holds no certificate for this key.
        /// </summary>
        private static byte[] StoredCertificate(ProviderReference key)
        {
            IntPtr context, handle;
            if (!DoctorNative.CryptAcquireContext(out context, key.Container, key.Provider, key.Type, CryptSilent)) return null;
            try
            {
                if (!CryptGetUserKey(context, key.KeySpec, out handle)) return null;
                try
                {
                    uint size = 0;
                    if (!CryptGetKeyParam(handle, 26u, null, ref size, 0) || size == 0 || size > 65536) return null;
                    byte[] raw = new byte[size];
                    return CryptGetKeyParam(handle, 26u, raw, ref size, 0) && size <= raw.Length ? raw.Take((int)size).ToArray() : null;
                }
                finally { CryptDestroyKey(handle); }
            }
            finally { DoctorNative.CryptReleaseContext(context, 0); }
        }

        /// <summary>
        /// Sets CERT_KEY_PROV_INFO_PROP_ID on the certificate context; X509Store.Add copies the
        /// property into the store.
        /// </summary>
        private static void Link(X509Certificate2 certificate, ProviderReference key)
        {
            KeyProviderInfo info = new KeyProviderInfo { Container = Marshal.StringToHGlobalUni(key.Container), Provider = Marshal.StringToHGlobalUni(key.Provider), Type = key.Type, KeySpec = key.KeySpec };
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(KeyProviderInfo)));
            try
            {
                Marshal.StructureToPtr(info, buffer, false);
                if (!CertSetCertificateContextProperty(certificate.Handle, 2u, 0, buffer)) throw new IOException("Не удалось связать сертификат с контейнером ключа (код 0x" + ((uint)Marshal.GetLastWin32Error()).ToString("X8") + ").");
            }
            finally { Marshal.FreeHGlobal(buffer); Marshal.FreeHGlobal(info.Container); Marshal.FreeHGlobal(info.Provider); }
        }
    }
}
