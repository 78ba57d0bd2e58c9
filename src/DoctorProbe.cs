/*
 * Runs one named diagnostic stage and records its result for the caller. Run picks the stage,
 * turns any exception into a probe_failed record, and writes the dictionary as JSON to the work
 * path for the given id. SystemState finds the crypto provider, browser plugin, USB-sharing tool
 * and a second provider through files and registry keys. CardState walks the smart-card readers.
 * CryptoState lists provider containers and checks GOST certificates against the single selected
 * reader. ResetCard runs CardState before and after a reconnect, and acts only when its caller
 * passes the ownership checks and the card is mute but not busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace DorroLix
{
    internal static class DoctorProbe
    {
        /// <summary>
        /// The uint cast stops negative HRESULTs from gaining a minus sign, so -2146435072 becomes
        /// 0x80100000.
        /// </summary>
        private static string Code(int value)
        {
            return "0x" + ((uint)value).ToString("X8");
        }

        /// <summary>
        /// Returns 2 for an unknown stage without writing any file. Otherwise it always returns 0,
        /// even when the stage threw, because the failure is carried inside the written JSON.
        /// </summary>
        public static int Run(string stage, string id, int ownerProcess = 0)
        {
            // The work directory is prepared before the stage runs, so a result file can be
            // written however the stage ends.
            WorkplaceDoctor.PrepareWorkDirectory(); string path = WorkplaceDoctor.WorkPath(id); Dictionary<string, object> result;
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException();
                switch (stage)
                {
                    case "browser-runtime": result = BrowserRuntime(); break;
                    case "install-certificates": result = DoctorCertificates.Install(ownerProcess); break;
                    case "reset-card": result = ResetCard(ownerProcess); break;
                    case "system": result = SystemState(); break;
                    case "card": result = CardState(); break;
                    case "crypto": result = CryptoState(); break;
                    case "clear-errors":
                        result = new Dictionary<string, object> { { "code", "0x00000000" }, { "cleared", DoctorDialogs.Clear() } };
                        break;
                    default: return 2;
                }
            }
            catch (Exception ex)
            {
                // Only IOException messages are copied into detail, and the stages throw
                // IOException with user-facing text for refusals. Any other exception reports just
                // its type name.
                result = new Dictionary<string, object> { { "code", "probe_failed" }, { "exceptionType", ex.GetType().Name }, { "detail", ex is IOException ? ex.Message : null } };
            }
            // The same write and restriction happen for success and failure records alike.
            JsonFile.AtomicWrite(path, Encoding.UTF8.GetBytes(WireJson.Encode(result)));
            PrivateFiles.Restrict(path, false);
            return 0;
        }

        internal static bool RegistryExists(string path)
        {
            // OpenSubKey yields null for a missing key, which gives false; an opened key is
            // disposed at once because only its existence matters.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path)) return key != null;
        }

        internal static Dictionary<string, object> SystemState()
        {
            // Either flag turns true on a single hit, so one file under either Program Files root,
            // or one native-messaging key in either registry view, is enough.
            bool csp = false, plugin = false;
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                // An empty root is skipped so that Path.Combine never turns it into a relative
                // path.
                if (string.IsNullOrEmpty(root)) continue;
                if (File.Exists(Path.Combine(root, @"Crypto Pro\CSP\csptest.exe"))) csp = true;
                if (File.Exists(Path.Combine(root, @"Crypto Pro\CAdES Browser Plug-in\nmcades.exe")) || File.Exists(Path.Combine(root, @"Crypto Pro\CAdES Browser Plug-in\npCryptoProPlugin.dll"))) plugin = true;
            }
            foreach (string host in new[] { @"SOFTWARE\Google\Chrome\NativeMessagingHosts\ru.cryptopro.nmcades", @"SOFTWARE\WOW6432Node\Google\Chrome\NativeMessagingHosts\ru.cryptopro.nmcades" })
            {
                if (RegistryExists(host)) plugin = true;
            }
            string cspVersion = DoctorPackages.InstalledCspVersion();
            // A detected installed version also counts as the provider being present, even when
            // csptest.exe was not found.
            csp |= cspVersion != null;
            List<Dictionary<string, object>> devices = DoctorNative.Devices();
            bool otherCspInstalled = RegistryExists(@"SOFTWARE\InfoTeCS\ViPNet CSP") || RegistryExists(@"SOFTWARE\WOW6432Node\InfoTeCS\ViPNet CSP");
            // usbipInstalled needs both the driver service key and a usbip tool on disk.
            return new Dictionary<string, object> {
                { "code", "0x00000000" }, { "cardServiceState", DoctorNative.ServiceState("SCardSvr") }, { "certificateServiceState", DoctorNative.ServiceState("CertPropSvc") },
                { "otherCspInstalled", otherCspInstalled },
                { "usbipInstalled", RegistryExists(@"SYSTEM\CurrentControlSet\Services\usbip2_ude") && UsbipTool() != null },
                { "cryptoProInstalled", csp }, { "cryptoProVersion", cspVersion }, { "browserPluginInstalled", plugin }, { "devices", devices },
                { "staleCardDialogs", DoctorDialogs.Count() }, { "browser", BrowserState() }
            };
        }
        private static Dictionary<string, object> BrowserState()
        {
            // A browser probe failure never fails the whole system stage; it becomes a read-failed
            // entry instead.
            try { return DoctorBrowser.Snapshot(); }
            catch { return new Dictionary<string, object> { { "code", "read-failed" }, { "name", "Браузер по умолчанию" } }; }
        }

        /// <summary>
        /// A failure before the provider query propagates to Run as probe_failed. A failure of the
        /// provider query itself only sets providerCode.
        /// </summary>
        private static Dictionary<string, object> BrowserRuntime()
        {
            object about = null;
            object version = null;
            try
            {
                Type type = Type.GetTypeFromProgID("CAdESCOM.About", false);
                if (type == null) throw new IOException("COM-компонент браузерного плагина КриптоПро не зарегистрирован.");
                about = Activator.CreateInstance(type);
                Dictionary<string, object> result = new Dictionary<string, object> { { "code", "0x00000000" }, { "version", Convert.ToString(type.InvokeMember("Version", BindingFlags.GetProperty, null, about, null)) } };
                try
                {
                    version = type.InvokeMember("CSPVersion", BindingFlags.InvokeMethod, null, about, new object[] { "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", 80 });
                    // Reads each numeric version part by late-bound property access on the COM
                    // object returned by CSPVersion.
                    Func<string, int> property = delegate(string name) { return Convert.ToInt32(version.GetType().InvokeMember(name, BindingFlags.GetProperty, null, version, null)); };
                    result["cspVersion"] = new Version(property("MajorVersion"), property("MinorVersion"), property("BuildVersion")).ToString();
                    result["providerCode"] = "0x00000000";
                }
                catch (Exception ex) { result["providerCode"] = Code(ex.GetBaseException().HResult); }
                return result;
            }
            finally
            {
                // Both COM objects are released in finally, so they are freed on success and on
                // every failure path.
                if (version != null && Marshal.IsComObject(version)) Marshal.FinalReleaseComObject(version);
                if (about != null && Marshal.IsComObject(about)) Marshal.FinalReleaseComObject(about);
            }
        }

        /// <summary>
        /// Checks, in order, a bundled tool next to this assembly, then usbip.exe under two folder
        /// names in either Program Files root, then each PATH entry, returning the first hit or null.
        /// </summary>
        internal static string UsbipTool()
        {
            string bundled = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "driver", "EdoUsb.exe");
            if (File.Exists(bundled)) return bundled;
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                foreach (string folder in new[] { "USBip", "USBip-win2" })
                    if (!string.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, folder, "usbip.exe"))) return Path.Combine(root, folder, "usbip.exe");
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // A malformed PATH entry can make Path.Combine throw, so each entry is tried on
                // its own and its error is ignored.
                try { if (File.Exists(Path.Combine(folder, "usbip.exe"))) return Path.Combine(folder, "usbip.exe"); } catch { }
            }
            return null;
        }

        internal static Dictionary<string, object> CardState()
        {
            // Each later step overwrites code. present and busy default to false, so an early
            // return still yields a complete record.
            IntPtr context; int rc = DoctorNative.SCardEstablishContext(2u, IntPtr.Zero, IntPtr.Zero, out context);
            Dictionary<string, object> result = new Dictionary<string, object> { { "code", Code(rc) }, { "present", false }, { "busy", false } };
            if (rc != 0) return result;
            try
            {
                // The first call passes no buffer and only asks for the size of the reader
                // multi-string. A size over 32768 characters is refused before any buffer is
                // allocated.
                uint size = 0; rc = DoctorNative.SCardListReaders(context, null, null, ref size);
                result["code"] = Code(rc); if (rc != 0 || size == 0 || size > 32768) return result;
                char[] buffer = new char[(int)size]; rc = DoctorNative.SCardListReaders(context, null, buffer, ref size); result["code"] = Code(rc); if (rc != 0) return result;
                List<Dictionary<string, object>> readers = new List<Dictionary<string, object>>(); bool present = false, busy = false; int lastFailure = 0;
                // Names are NUL-separated. RemoveEmptyEntries drops the terminators, and at most
                // 32 readers are examined.
                foreach (string name in new string(buffer).Split(new[] { (char)0 }, StringSplitOptions.RemoveEmptyEntries).Take(32))
                {
                    DoctorNative.ReaderState[] state = new[] { new DoctorNative.ReaderState { Name = name, Atr = new byte[36] } };
                    // A zero timeout makes this an immediate status read. Event-state bits 0x180
                    // count as in use even when the read failed.
                    int listStatus = DoctorNative.SCardGetStatusChange(context, 0, state, 1); uint observed = state[0].EventState;
                    bool readerPresent = listStatus == 0 && DoctorData.CardPresent(observed), mute = listStatus == 0 && DoctorData.CardMuted(observed), inUse = (observed & 0x180u) != 0; busy |= inUse; present |= readerPresent;
                    // A failed trial connect on a later reader overwrites this value, so code ends
                    // up holding the last failure in reader order.
                    if (mute) lastFailure = unchecked((int)0x80100066);
                    // Only a present, idle, responsive card gets a trial connect, which is closed
                    // at once; only a failure is recorded.
                    if (readerPresent && !inUse && !mute)
                    {
                        IntPtr handle; uint protocol; int connect = DoctorNative.SCardConnect(context, name, 2u, 3u, out handle, out protocol);
                        if (connect == 0) DoctorNative.SCardDisconnect(handle, 0); else lastFailure = connect;
                    }
                    readers.Add(new Dictionary<string, object> { { "name", name }, { "present", readerPresent }, { "inUse", inUse }, { "status", Code(listStatus) }, { "atrLength", state[0].AtrSize }, { "eventState", observed }, { "mute", mute } });
                }
                // lastFailure starts at zero, so code becomes 0x00000000 when no reader failed.
                result["readers"] = readers; result["present"] = present; result["busy"] = busy; result["code"] = Code(lastFailure); return result;
            }
            finally { DoctorNative.SCardReleaseContext(context); }
        }

        /// <summary>
        /// Acts only for the caller's own client. The owner must be in this session, run the same
        /// executable, belong to the current user and own the hung USB import. If the card is not
        /// mute, or a reader is busy, it returns the earlier state unchanged.
        /// </summary>
        private static Dictionary<string, object> ResetCard(int owner)
        {
            using (Process ownerProcess = Process.GetProcessById(owner))
                if (ownerProcess.SessionId != Process.GetCurrentProcess().SessionId || !string.Equals(ownerProcess.MainModule.FileName, typeof(Program).Assembly.Location, StringComparison.OrdinalIgnoreCase) || !DoctorRepair.CurrentUserOwns(ownerProcess))
                    throw new IOException("Восстановление карты доступно только из собственного подключённого клиента.");
            if (!DoctorRepair.OwnHungImport(true, DoctorNative.Devices(), DoctorRepair.TcpOwners(), owner)) throw new IOException("Другой носитель или владелец USB: сброс карты запрещён.");
            Dictionary<string, object> before = CardState();
            // For example, code 0x80100066 with busy false goes on to the reset. Any other code,
            // or a busy reader, returns before without touching the card.
            if (DoctorData.Text(before, "code", "") != "0x80100066" || DoctorData.Flag(before, "busy")) return before;
            IntPtr context;
            int rc = DoctorNative.SCardEstablishContext(2u, IntPtr.Zero, IntPtr.Zero, out context);
            if (rc != 0) return new Dictionary<string, object> { { "code", Code(rc) } };
            try
            {
                List<Dictionary<string, object>> readers = DoctorData.Rows(before, "readers");
                // Exactly one reader must be in the snapshot, so the reconnect reaches the same
                // reader that was judged mute.
                if (readers.Count != 1) throw new IOException("Список считывателей изменился.");
                IntPtr handle; uint protocol;
                rc = DoctorNative.SCardConnect(context, DoctorData.Text(readers[0], "name", ""), 3u, 0u, out handle, out protocol);
                if (rc != 0) return new Dictionary<string, object> { { "code", Code(rc) } };
                // Disconnect runs whether or not the reconnect succeeded, so the handle is not
                // left open.
                try { rc = DoctorNative.SCardReconnect(handle, 2u, 3u, 1u, out protocol); }
                finally { DoctorNative.SCardDisconnect(handle, 0); }
                if (rc != 0) return new Dictionary<string, object> { { "code", Code(rc) } };
            }
            finally { DoctorNative.SCardReleaseContext(context); }
            // A fresh CardState shows whether the card answers after the reconnect.
            return CardState();
        }

        private static Dictionary<string, object> CryptoState()
        {
            const uint CryptVerifySilentContext = 0xF0000040;
            HashSet<string> fallback = new HashSet<string>(StringComparer.OrdinalIgnoreCase), apiContainers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> errorCodes = new HashSet<string>();
            // Provider indexes are enumerated until CryptEnumProviders fails, with 128 as an upper
            // bound.
            for (uint providerIndex = 0; providerIndex < 128; providerIndex++)
            {
                uint providerType = 0, nameLength = 0;
                // The first call only gets the name length. A length of zero or over 8192 skips
                // that index instead of ending the loop.
                if (!DoctorNative.CryptEnumProviders(providerIndex, IntPtr.Zero, 0, ref providerType, null, ref nameLength)) break;
                if (nameLength == 0 || nameLength > 8192) continue;
                StringBuilder providerName = new StringBuilder((int)nameLength);
                if (!DoctorNative.CryptEnumProviders(providerIndex, IntPtr.Zero, 0, ref providerType, providerName, ref nameLength) || providerName.ToString().IndexOf("Crypto-Pro", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only providers whose name contains Crypto-Pro and whose type is 75, 80 or 81 are
                // opened.
                if (providerType != 75 && providerType != 80 && providerType != 81) continue;
                IntPtr provider;
                // Opened with no container name; a failure records its Win32 code and moves on to
                // the next index.
                if (!DoctorNative.CryptAcquireContext(out provider, null, providerName.ToString(), providerType, CryptVerifySilentContext)) { errorCodes.Add(Code(Marshal.GetLastWin32Error())); continue; }
                try
                {
                    // flag is 1 only on the first call and is cleared afterwards, so later calls
                    // continue the same enumeration; at most 2048 entries are read.
                    uint flag = 1u;
                    for (int index = 0; index < 2048; index++)
                    {
                        byte[] bytes = new byte[32768]; uint length = (uint)bytes.Length;
                        // Error 259 ends the enumeration without being recorded. Any other error
                        // is recorded and also ends it.
                        if (!DoctorNative.CryptGetProvParam(provider, 2u, bytes, ref length, flag)) { int error = Marshal.GetLastWin32Error(); if (error == 259) break; errorCodes.Add(Code(error)); break; }
                        flag = 0;
                        // A reported length larger than the buffer stops reading instead of
                        // decoding a cut-off name.
                        if (length > bytes.Length) break;
                        string[] apiParts = Encoding.Default.GetString(bytes, 0, (int)length).Split(new[] { (char)0 }, StringSplitOptions.RemoveEmptyEntries);
                        // fallback keeps only the first part of each entry, while apiContainers
                        // keeps every non-blank part, so the two sets can differ in size.
                        if (apiParts.Length != 0) fallback.Add(apiParts[0]);
                        foreach (string part in apiParts) if (!string.IsNullOrWhiteSpace(part)) apiContainers.Add(part);
                    }
                }
                finally { DoctorNative.CryptReleaseContext(provider, 0); }
            }
            // Only hashes of the container names leave this method.
            HashSet<string> apiHashes = new HashSet<string>(apiContainers.Select<string, string>(DoctorData.ContainerHash));
            // The reader is chosen from a CardState taken before the certificate loop, and that
            // choice is compared with a second CardState taken after it.
            int valid = 0, linked = 0; bool hasLicense = false; string readerName = SelectedPublicReader(CardState()); HashSet<string> reportedContainers = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<Dictionary<string, object>> exported = new List<Dictionary<string, object>>();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // Only certificates whose public-key algorithm OID starts with 1.2.643. are
                    // considered.
                    if (!(certificate.PublicKey.Oid.Value ?? "").StartsWith("1.2.643.", StringComparison.Ordinal)) continue;
                    bool current = certificate.NotBefore <= DateTime.Now && certificate.NotAfter > DateTime.Now;
                    DoctorCertificates.ProviderReference provider = DoctorNative.CertificateProvider(certificate);
                    // A proof is attempted only inside the validity window; other certificates get
                    // the reason certificate-not-current.
                    DoctorCertificates.PublicProof proof = current ? DoctorCertificates.ProvePublicCertificate(certificate.RawData, provider, readerName, null)
                        : new DoctorCertificates.PublicProof { Reason = "certificate-not-current" };
                    bool verifies = proof.Verified; if (!string.IsNullOrEmpty(proof.ErrorCode)) errorCodes.Add(proof.ErrorCode);
                    // The key joins provider, type and container, so several certificates for one
                    // container count once.
                    if (verifies) reportedContainers.Add(provider.Provider + "\n" + provider.Type.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + provider.Container);
                    bool hasEmbeddedLicense = certificate.Extensions.Cast<X509Extension>().Any(extension => extension.Oid.Value == "1.2.643.2.2.49.2");
                    // valid counts current certificates; linked counts current ones whose proof
                    // succeeded.
                    if (current) valid++; if (current && verifies) linked++; if (current && hasEmbeddedLicense) hasLicense = true;
                    exported.Add(new Dictionary<string, object> { { "valid", current }, { "notAfter", certificate.NotAfter.ToUniversalTime().ToString("o") }, { "hasPrivateKeyReference", certificate.HasPrivateKey }, { "containerAvailable", verifies }, { "publicCertificateProof", proof.Reason }, { "embeddedLicense", hasEmbeddedLicense } });
                }
            }
            // If no single reader was selected, or the selection changed during the loop, every
            // proof is withdrawn. linked drops to zero and each available container is marked
            // selected-reader-changed.
            if (readerName == null || !string.Equals(readerName, SelectedPublicReader(CardState()), StringComparison.OrdinalIgnoreCase))
            {
                linked = 0; reportedContainers.Clear();
                foreach (Dictionary<string, object> certificate in exported)
                    if (DoctorData.Flag(certificate, "containerAvailable")) { certificate["containerAvailable"] = false; certificate["publicCertificateProof"] = "selected-reader-changed"; }
            }
            // Proven containers are counted here only when the selected reader's name passes the
            // case-insensitive substring check.
            int rutokenCount = readerName != null && readerName.IndexOf("rutoken", StringComparison.OrdinalIgnoreCase) >= 0 ? reportedContainers.Count : 0;
            // containerCount takes the larger of the enumerated first-part count and the
            // proven-container count.
            return new Dictionary<string, object> { { "code", "0x00000000" }, { "containerCount", Math.Max(fallback.Count, reportedContainers.Count) }, { "rutokenContainerCount", rutokenCount }, { "containerHashes", apiHashes.ToArray() }, { "errorCodes", errorCodes.ToArray() }, { "validGostCertificates", valid }, { "linkedGostCertificates", linked }, { "embeddedLicense", hasLicense }, { "certificates", exported } };
        }

        /// <summary>
        /// Returns the one reader to prove certificates against, or null. The card record needs
        /// code 0x00000000 and no busy reader. Exactly one reader must be present, and it must be
        /// neither mute nor in use, with status 0x00000000. Two present readers, for example, give
        /// null.
        /// </summary>
        internal static string SelectedPublicReader(Dictionary<string, object> card)
        {
            if (card == null || DoctorData.Text(card, "code", "") != "0x00000000" || DoctorData.Flag(card, "busy")) return null;
            Dictionary<string, object>[] present = DoctorData.Rows(card, "readers").Where(delegate(Dictionary<string, object> reader) { return DoctorData.Flag(reader, "present"); }).ToArray();
            if (present.Length != 1 || DoctorData.Flag(present[0], "mute") || DoctorData.Flag(present[0], "inUse") || DoctorData.Text(present[0], "status", "") != "0x00000000") return null;
            return DoctorData.Text(present[0], "name", "");
        }
    }
}
