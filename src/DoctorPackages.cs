/*
 * Describes the installers the repair can use and checks them before they run. DoctorPackage is
 * one installer record; DoctorPackages finds records, downloads and caches public packages, checks
 * their SHA-256, length and Authenticode signer, judges CryptoPro CSP installer versions and reads
 * the installed CSP version. DoctorDriverRemoval removes the USB/IP driver package and its
 * usbip2_ude service for component removal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace DorroLix
{
    /// <summary>
    /// Immutable. Id is the repair action (or asset name) that Find matches and that names the
    /// cache file; an empty Sha256 or a zero Length means the value is not known.
    /// </summary>
    internal sealed class DoctorPackage
    {
        public DoctorPackage(string id, string title, string url, long length, string sha256, string thumbprint, string arguments)
        {
            Id = id; Title = title; Url = url; Length = length; Sha256 = sha256; Thumbprint = thumbprint; Arguments = arguments;
        }
        public string Id { get; }
        public string Title { get; }
        public string Url { get; }
        public long Length { get; }
        public string Sha256 { get; }
        public string Thumbprint { get; }
        public string Arguments { get; }
    }

    internal static class DoctorPackages
    {
        /// <summary>
        /// CryptoPro CSP 4.0 is the first version with GOST R 34.10-2012.
        /// </summary>
        internal static readonly Version MinimumCsp = new Version(4, 0, 0, 0);

        /// <summary>
        /// No download address, hash, length or signer thumbprint is recorded for these vendor
        /// installers, so a download is refused and only a local, signature-checked CSP installer
        /// can be used. The arguments are the vendors' silent-install switches.
        /// </summary>
        private static readonly DoctorPackage[] Packages =
        {
            new DoctorPackage("install-usbip", "USB/IP для Windows", null, 0, null, null, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
            new DoctorPackage("install-rutoken", "Драйверы Рутокен", null, 0, null, null, "/install /quiet /norestart"),
            new DoctorPackage("install-csp", "КриптоПро CSP", null, 0, null, null, "-silent -noreboot -nodlg"),
            new DoctorPackage("install-cades", "КриптоПро ЭЦП Browser plug-in", null, 0, null, null, "-silent -noreboot -nodlg")
        };

        internal static DoctorPackage Find(string action)
        {
            DoctorPackage package = Packages.FirstOrDefault(p => p.Id == action);
            if (package == null) throw new IOException("Неизвестный компонент для установки.");
            return package;
        }

        private static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge"); } }

        /// <summary>
        /// Reads the leading dotted number of a version text ("5.0.12000 KC1" gives 5.0.12000.0),
        /// with missing parts as zero so equal versions compare equal; null when none.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            Match match = Regex.Match(text ?? "", @"^\s*(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?");
            if (!match.Success) return null;
            int[] parts = Enumerable.Range(1, 4).Select(i => match.Groups[i].Success && match.Groups[i].Value.Length <= 9 ? int.Parse(match.Groups[i].Value) : 0).ToArray();
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        /// <summary>
        /// The DisplayVersion of the CryptoPro CSP entry in either view of the uninstall registry,
        /// or null when CSP is not listed.
        /// </summary>
        internal static string InstalledCspVersion()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            string title = entry == null ? null : entry.GetValue("DisplayName") as string, version = entry == null ? null : entry.GetValue("DisplayVersion") as string;
                            if (title != null && !string.IsNullOrWhiteSpace(version) && (title.StartsWith("КриптоПро CSP", StringComparison.OrdinalIgnoreCase) || title.StartsWith("CryptoPro CSP", StringComparison.OrdinalIgnoreCase))) return version.Trim();
                        }
                }
            return null;
        }

        /// <summary>
        /// Best effort: the plug-in installer is cached ahead of the CSP install when that is
        /// possible. A failure only means install-cades downloads it later; cancellation still
        /// propagates.
        /// </summary>
        internal static void PrefetchCades(Action<string> progress, CancellationToken cancel)
        {
            try { PublicAsset(Find("install-cades"), ".exe", progress, cancel); }
            catch (IOException) { }
        }

        /// <summary>
        /// The newest CSPSetup*.exe in the bundled or the per-user components folder that suits the
        /// installed version, or null. The caller checks its signature.
        /// </summary>
        internal static string CachedCspInstaller(string installedVersion)
        {
            return new[] { Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "components"), Path.Combine(DataDirectory, "components") }
                .Where(Directory.Exists).SelectMany(folder => Directory.GetFiles(folder, "CSPSetup*.exe"))
                .Where(file => SuitableCsp(file, installedVersion))
                .OrderByDescending(file => ParseVersion(FileVersionInfo.GetVersionInfo(file).ProductVersion)).FirstOrDefault();
        }

        /// <summary>
        /// False for an installer without GOST R 34.10-2012 support or older than the installed
        /// version; an installed version that cannot be read also gives false.
        /// </summary>
        internal static bool SuitableCsp(string installerPath, string installedVersion)
        {
            Version offered = ParseVersion(FileVersionInfo.GetVersionInfo(installerPath).ProductVersion), installed = ParseVersion(installedVersion);
            return offered != null && offered >= MinimumCsp && (string.IsNullOrWhiteSpace(installedVersion) || (installed != null && offered >= installed));
        }

        /// <summary>
        /// Downloads over HTTPS into a new file and checks the hash and length when the record
        /// has them. A record without an address is refused.
        /// </summary>
        internal static void Download(DoctorPackage p, string destination, Action<string> progress, CancellationToken cancel)
        {
            Uri address;
            if (!Uri.TryCreate(p.Url ?? "", UriKind.Absolute, out address) || address.Scheme != Uri.UriSchemeHttps) throw new IOException("Для компонента «" + p.Title + "» не задан адрес загрузки. Установите его вручную и повторите диагностику.");
            if (progress != null) progress("Загружаю «" + p.Title + "»…");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            try
            {
                using (cancel.Register(request.Abort))
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                }
            }
            catch (WebException error)
            {
                cancel.ThrowIfCancellationRequested();
                throw new IOException("Не удалось загрузить «" + p.Title + "» (" + error.Status + "). Проверьте подключение к интернету.", error);
            }
            if (!string.IsNullOrEmpty(p.Sha256)) CheckHash(destination, p.Sha256, p.Length);
        }

        internal static string Hash(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A missing hash fails, since the file could not be verified; the length is compared only
        /// when it is above zero.
        /// </summary>
        internal static void CheckHash(string path, string sha256, long length)
        {
            if (string.IsNullOrEmpty(sha256)) throw new IOException("Контрольная сумма компонента не задана: файл не может быть проверен.");
            if (length > 0 && new FileInfo(path).Length != length) throw new IOException("Размер файла компонента не совпадает с ожидаемым.");
            if (!string.Equals(Hash(path), sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Контрольная сумма файла компонента не совпадает с ожидаемой.");
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        private struct TrustFile { public uint Size; public IntPtr Path, File, Subject; }
        /// <summary>
        /// Mirrors WINTRUST_DATA; File points at a TrustFile.
        /// </summary>
        private struct TrustData { public uint Size; public IntPtr Policy, Sip; public uint Ui, Revocation, Choice; public IntPtr File; public uint StateAction; public IntPtr State, Url; public uint ProviderFlags, Context; public IntPtr Settings; }

        /// <summary>
        /// WinVerifyTrust must accept the Authenticode signature. A thumbprint pins the signer
        /// certificate; with cryptoPro set the signer must be CRYPTO-PRO.
        /// </summary>
        internal static void CheckSignature(string path, string thumbprint, bool cryptoPro)
        {
            string full = Path.GetFullPath(path);
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            TrustFile file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = Marshal.StringToHGlobalUni(full) };
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            int status;
            try
            {
                Marshal.StructureToPtr(file, fileInfo, false);
                TrustData data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), Ui = 2, Choice = 1, File = fileInfo };
                status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
            finally { Marshal.FreeHGlobal(fileInfo); Marshal.FreeHGlobal(file.Path); }
            if (status != 0) throw new IOException("Цифровая подпись файла «" + Path.GetFileName(full) + "» не подтверждена Windows (код 0x" + ((uint)status).ToString("X8") + ").");
            X509Certificate2 signer;
            try { signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(full)); }
            catch (CryptographicException) { throw new IOException("Не удалось прочитать сертификат подписи файла «" + Path.GetFileName(full) + "»."); }
            if (thumbprint != null && !string.Equals(signer.Thumbprint, thumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) throw new IOException("Файл «" + Path.GetFileName(full) + "» подписан не ожидаемым сертификатом.");
            if (cryptoPro && signer.Subject.IndexOf("CRYPTO-PRO", StringComparison.OrdinalIgnoreCase) < 0 && signer.Subject.IndexOf("КРИПТО-ПРО", StringComparison.OrdinalIgnoreCase) < 0) throw new IOException("Файл «" + Path.GetFileName(full) + "» подписан не компанией КРИПТО-ПРО.");
        }

        /// <summary>
        /// %LOCALAPPDATA%\DorroLixBridge\components\public-packages\&lt;id&gt;-&lt;sha256&gt;&lt;ext&gt;;
        /// a record without a valid hash has no cache file.
        /// </summary>
        internal static string CacheFile(DoctorPackage p, string extension)
        {
            if (p.Sha256 == null || !Regex.IsMatch(p.Sha256, "^[a-f0-9]{64}$")) throw new IOException("Для компонента «" + p.Title + "» не задана контрольная сумма. Загрузка без проверки запрещена.");
            return Path.Combine(DataDirectory, "components", "public-packages", p.Id + "-" + p.Sha256 + extension);
        }

        /// <summary>
        /// Returns the cached copy when its hash still matches; otherwise downloads into a
        /// partial file and moves it into place only after the check.
        /// </summary>
        internal static string PublicAsset(DoctorPackage p, string extension, Action<string> progress, CancellationToken cancel)
        {
            string path = CacheFile(p, extension), partial = path + ".download";
            RejectLinks(path);
            if (File.Exists(path))
            {
                try { CheckHash(path, p.Sha256, p.Length); return path; }
                catch (IOException) { File.Delete(path); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            RejectLinks(partial);
            File.Delete(partial);
            try { Download(p, partial, progress, cancel); File.Move(partial, path); }
            finally { try { File.Delete(partial); } catch (IOException) { } }
            return path;
        }

        /// <summary>
        /// Copies without overwriting and verifies the copy, which is the file that will run.
        /// </summary>
        internal static void CopyVerifiedAsset(string source, string destination, DoctorPackage p)
        {
            File.Copy(source, destination, false);
            CheckHash(destination, p.Sha256, p.Length);
        }

        /// <summary>
        /// Walks from the path up to its root and refuses a junction or symbolic link on any part
        /// that exists; the path itself may not exist yet.
        /// </summary>
        internal static void RejectLinks(string path)
        {
            for (DirectoryInfo item = new DirectoryInfo(Path.GetFullPath(path)); item != null; item = item.Parent)
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(item.FullName); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Путь к данным приложения не должен проходить через ссылку.");
            }
        }
    }

    /// <summary>
    /// Runs in the elevated helper. Failure and a needed reboot come back in the result, never as
    /// an exception.
    /// </summary>
    internal static class DoctorDriverRemoval
    {
        private static int RunCommand(DoctorRepairResult result, string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!process.WaitForExit(120000)) { try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { } throw new IOException("Windows не завершила удаление драйвера USB/IP вовремя."); }
                result.Trace.Add(Path.GetFileName(file) + " " + arguments + " exit=" + process.ExitCode);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Deletes every driver package (oem*.inf) that names usbip2_ude, uninstalling its devices,
        /// then the service. Exit code 3010 and a service marked for deletion (1072) ask for a
        /// reboot; a missing service (1060) is fine.
        /// </summary>
        internal static DoctorRepairResult Run()
        {
            DoctorRepairResult result = new DoctorRepairResult();
            try
            {
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                foreach (string inf in Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "oem*.inf").Where(file => File.ReadAllText(file).IndexOf("usbip2_ude", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    int code = RunCommand(result, Path.Combine(system, "pnputil.exe"), "/delete-driver " + Path.GetFileName(inf) + " /uninstall /force");
                    if (code == 3010) result.Reboot = true;
                    else if (code != 0) throw new IOException("Windows не удалила пакет драйвера USB/IP (код " + code + ").");
                }
                int serviceExit = RunCommand(result, Path.Combine(system, "sc.exe"), "delete usbip2_ude");
                if (serviceExit == 1072) result.Reboot = true;
                else if (serviceExit != 0 && serviceExit != 1060) throw new IOException("Windows не удалила службу драйвера USB/IP (код " + serviceExit + ").");
                result.Success = true;
                result.Message = result.Reboot ? "Драйвер USB/IP удалён. Для завершения нужна перезагрузка Windows." : "Драйвер USB/IP удалён.";
            }
            catch (Exception error)
            {
                result.Message = error is IOException ? error.Message : "Драйвер USB/IP не удалён: " + error.GetType().Name + ".";
            }
            return result;
        }
    }
}
