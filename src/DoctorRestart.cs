/*
 * Asks the user whether to restart Windows, runs shutdown.exe, and keeps a small JSON marker under
 * the data directory recording that a restart is pending and which boot wrote it. DoctorResume
 * hashes the registry boot counter with the machine GUID into a boot identifier. Pending reads the
 * marker and deletes it once a different boot is seen, Require writes it, and Schedule pairs
 * either call with a RunOnce entry that relaunches the program with --doctor-resume.
 * DoctorRunReport collects a run's before and after checks and its steps, judges what still needs
 * attention, and saves itself as JSON and HTML, keeping the newest twenty runs.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DorroLix
{
    static class DoctorRestart
    {
        /// <summary>
        /// Builds a modal dialog and returns true only when the user presses the restart button,
        /// whose DialogResult is Yes; closing the window or choosing Later yields false.
        /// </summary>
        internal static bool Confirm(IWin32Window owner)
        {
            // The form sizes itself around its 20-pixel padding and is centred on the owner when
            // one is given, otherwise on the screen.
            using (var form = new Form { Text = "Перезагрузка Windows", Font = Theme.Font(10f, FontStyle.Regular), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                Padding = new Padding(20) })
            {
                var layout = new FlowLayoutPanel { Location = new Point(form.Padding.Left, form.Padding.Top), AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                form.Controls.Add(layout);
                // A MaximumSize of 440 by 0 wraps the text at 440 pixels while leaving the height
                // unlimited.
                layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(440, 0),
                    Text = "Чтобы установленные компоненты ЭЦП заработали, нужна перезагрузка Windows.\n\nСохраните открытые документы. После входа в Windows диагностика продолжится автоматически.", Margin = new Padding(0, 0, 0, 18) });
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty };
                layout.Controls.Add(buttons);
                var restart = new Button { AutoSize = true, Text = "Перезагрузить сейчас", DialogResult = DialogResult.Yes, FlatStyle = FlatStyle.System, Padding = new Padding(10, 5, 10, 5) };
                var later = new Button { AutoSize = true, Text = "Позже", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System, Padding = new Padding(10, 5, 10, 5) };
                buttons.Controls.Add(restart);
                buttons.Controls.Add(later);
                // Enter and Escape both map to Later, and Later takes focus when the dialog
                // appears, so only an explicit click on the restart button restarts Windows.
                form.AcceptButton = later;
                form.CancelButton = later;
                form.Shown += delegate { later.Focus(); };
                return form.ShowDialog(owner) == DialogResult.Yes;
            }
        }
        /// <summary>
        /// Resolves shutdown.exe from the System folder rather than the search path, with /r to
        /// restart, /t 0 for no delay and a /d reason code, and runs it hidden without the shell.
        /// </summary>
        internal static ProcessStartInfo Command()
        {
            return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"), "/r /t 0 /d p:4:2")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        }
        /// <summary>
        /// Runs shutdown.exe on a pool thread and faults the returned task with an IOException when
        /// the process does not start, does not exit within 15 seconds, or exits with a non-zero
        /// code; success only means Windows accepted the request.
        /// </summary>
        internal static Task RequestAsync()
        {
            return Task.Run(() =>
            {
                using (var process = Process.Start(Command()))
                {
                    if (process == null)
                    {
                        throw new IOException("Windows не запустила перезагрузку.");
                    }
                    // On timeout the request is not sent again, as the message tells the user, and
                    // the process object is still disposed by the using block.
                    if (!process.WaitForExit(15000))
                    {
                        throw new IOException("Windows пока не подтвердила запрос перезагрузки. Повторный запрос автоматически не отправляется.");
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new IOException("Windows отклонила запрос перезагрузки (код " +
                            process.ExitCode + "). Можно перезагрузить компьютер через меню «Пуск».");
                    }
                }
            });
        }
    }

    /// <summary>
    /// Result of reading or writing the restart marker; a default instance means no restart is
    /// pending.
    /// </summary>
    sealed class DoctorRestartState
    {
        internal bool Pending;
        /// <summary>
        /// Set while a restart is pending but either the marker's boot or the current boot could
        /// not be identified, so the code cannot tell whether a restart has already happened.
        /// </summary>
        internal bool BootUnknown;
        /// <summary>
        /// Lowercase D-form GUID of the boot that wrote the marker, or null when unknown.
        /// </summary>
        internal string BootId;
        /// <summary>
        /// Three-part program version stored in the marker.
        /// </summary>
        internal string Version;
    }

    static class DoctorResume
    {
        /// <summary>
        /// Reads BootId as a DWORD and MachineGuid as a string from HKLM and hashes them into a
        /// per-boot identifier. Returns null off Windows NT, when a key is missing or a value has
        /// the wrong kind, or when registry access throws one of the listed exceptions.
        /// </summary>
        internal static string BootIdentifier()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { return null; }
            try
            {
                // The 64-bit view is opened explicitly, so a 32-bit process reads the real
                // SOFTWARE key instead of its WOW64-redirected copy.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var boot = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
                using (var software = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // GetValueKind throws IOException for a value that does not exist, and the
                    // catch below turns that into null.
                    if (boot == null || software == null || boot.GetValueKind("BootId") != RegistryValueKind.DWord || software.GetValueKind("MachineGuid") != RegistryValueKind.String) { return null; }
                    return BootIdentifier(boot.GetValue("BootId"), software.GetValue("MachineGuid"));
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is ArgumentException || error is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null unless the counter is an int and the GUID parses in D form and is not
        /// empty. It hashes a versioned text made of a prefix, the GUID and the counter, one per
        /// line, with SHA-256 and keeps the first 16 digest bytes as a GUID, so the same machine
        /// and boot always give the same identifier.
        /// </summary>
        internal static string BootIdentifier(object successfulBootCounter, object installationGuid)
        {
            Guid machine;
            if (!(successfulBootCounter is int) || !(installationGuid is string) || !Guid.TryParseExact((string)installationGuid, "D", out machine) || machine == Guid.Empty) { return null; }
            // The registry DWORD arrives as a signed int, and reinterpreting it as uint keeps
            // large counters positive, e.g. -1 becomes 4294967295, so the text matches the
            // unsigned registry value.
            uint boot = unchecked((uint)(int)successfulBootCounter);
            // The GUID is rewritten in lowercase D form and the counter in invariant digits, so
            // casing and culture never change the hash input.
            var source = "DorroLix.SuccessfulBoot.v1\n" + machine.ToString("D") + "\n" + boot.ToString(System.Globalization.CultureInfo.InvariantCulture);
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                var bytes = new byte[16];
                Buffer.BlockCopy(digest, 0, bytes, 0, bytes.Length);
                var result = new Guid(bytes);
                // An all-zero truncated digest becomes null, so Guid.Empty never serves as an
                // identifier; NormalizeBoot rejects it as well.
                return result == Guid.Empty ? null : result.ToString("D");
            }
        }

        /// <summary>
        /// Canonicalises an identifier to lowercase D form and returns null for null, malformed or
        /// empty-GUID input, so differently cased copies of the same boot compare equal.
        /// </summary>
        static string NormalizeBoot(string value)
        {
            Guid boot;
            if (!Guid.TryParseExact(value, "D", out boot) || boot == Guid.Empty) { return null; }
            return boot.ToString("D");
        }
        /// <summary>
        /// Resolves the directory to a full path and places the marker in its diagnostics
        /// subfolder.
        /// </summary>
        internal static string MarkerPath(string directory) { return Path.Combine(Path.GetFullPath(directory), "diagnostics", "pending-reboot.json"); }
        /// <summary>
        /// Returns null when the path or one of its parent folders does not exist; any other error
        /// propagates to the caller.
        /// </summary>
        static FileAttributes? Attributes(string path)
        {
            try { return File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// Returns the marker path after checking that no existing folder from diagnostics up to
        /// the root is a reparse point or a plain file, and that the marker itself is not a
        /// directory or reparse point. With create set, the folder is created and the check runs
        /// again so newly created components are inspected too, and then, on Windows NT only, the
        /// folder is passed to PrivateFiles.Restrict.
        /// </summary>
        static string SafePath(string directory, bool create)
        {
            string path = MarkerPath(directory);
            string folder = Path.GetDirectoryName(path);
            Action check = delegate {
                // Components that do not exist yet are skipped because Attributes returns null,
                // and the walk ends at the root, whose Parent is null.
                for (DirectoryInfo item = new DirectoryInfo(folder); item != null; item = item.Parent)
                {
                    FileAttributes? attributes = Attributes(item.FullName);
                    if (attributes != null)
                    {
                        if ((attributes.Value & FileAttributes.ReparsePoint) != 0) { throw new IOException("Каталог ожидания перезагрузки не должен быть ссылкой."); }
                        if ((attributes.Value & FileAttributes.Directory) == 0) { throw new IOException("Каталог ожидания перезагрузки занят файлом."); }
                    }
                }
                FileAttributes? markerAttributes = Attributes(path);
                if (markerAttributes != null && (markerAttributes.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) { throw new IOException("Файл ожидания перезагрузки не прошёл проверку пути."); }
            };
            check();
            if (create)
            {
                Directory.CreateDirectory(folder);
                check();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) { PrivateFiles.Restrict(folder, true); }
            }
            return path;
        }
        /// <summary>
        /// Uses the identifier of the running boot.
        /// </summary>
        internal static DoctorRestartState Pending(string directory) { return Pending(directory, BootIdentifier()); }
        /// <summary>
        /// Returns an empty state when no marker exists. Otherwise the file must hold 1 to 4096
        /// bytes of valid UTF-8 JSON with exactly the fields Schema, BootId and Version. Any read
        /// or decode failure becomes an IOException and leaves the file in place.
        /// </summary>
        internal static DoctorRestartState Pending(string directory, string currentBoot)
        {
            string path = SafePath(directory, false);
            if (!File.Exists(path)) { return new DoctorRestartState(); }
            Dictionary<string, object> fields;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length <= 0 || stream.Length > 4096) { throw new IOException("Размер записи ожидания перезагрузки неверен."); }
                    // The decoder is created to throw on invalid bytes, so damaged text fails here
                    // instead of being silently replaced.
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                    {
                        fields = WireJson.Decode(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception error)
            {
                throw new IOException("Не удалось прочитать ожидание перезагрузки. Готовность компонентов не подтверждена.", error);
            }
            object schema;
            object value;
            Version parsed;
            string id = DoctorData.Text(fields, "BootId", "");
            string version = DoctorData.Text(fields, "Version", "");
            if (fields == null || fields.Count != 3 || !fields.TryGetValue("Schema", out schema) || !(schema is int) ||
                ((int)schema != 1 && (int)schema != 2) ||
                !fields.TryGetValue("BootId", out value) ||
                (value != null && !(value is string)) || !fields.ContainsKey("Version") ||
                version.Length > 32 || !Version.TryParse(version, out parsed) || parsed.Build < 0 || parsed.Revision >= 0 ||
                (value != null && NormalizeBoot(id) == null))
            { throw new IOException("Запись ожидания перезагрузки повреждена. Она сохранена для диагностики; готовность не подтверждена."); }
            // Both sides are normalised, so the comparison below ignores casing.
            currentBoot = NormalizeBoot(currentBoot);
            id = NormalizeBoot(id);
            // A schema 1 marker's boot is ignored. When the current boot is known, the marker is
            // rewritten as schema 2 stamped with it so a later boot can be told apart; otherwise
            // the restart stays pending with the boot unknown.
            if ((int)schema == 1)
            {
                if (currentBoot == null) { return new DoctorRestartState { Pending = true, BootUnknown = true, Version = version }; }
                WriteMarker(path, currentBoot, version);
                return new DoctorRestartState { Pending = true, BootId = currentBoot, Version = version };
            }
            // A marker written during another boot shows a restart has happened, so the file is
            // deleted and nothing is pending: marker boot A with current boot B gives an empty
            // state. The same boot, or an unknown one on either side, keeps the restart pending.
            if (id != null && currentBoot != null && id != currentBoot) { File.Delete(path); return new DoctorRestartState(); }
            return new DoctorRestartState { Pending = true, BootUnknown = id == null || currentBoot == null, BootId = id, Version = version };
        }
        /// <summary>
        /// Keeps an existing pending marker unchanged, even one with an unknown boot; otherwise
        /// writes a schema 2 marker for the current boot, or null when unknown. Because Pending
        /// runs first, a marker left from an earlier boot is deleted before the new one is written.
        /// </summary>
        internal static DoctorRestartState Require(string directory, string currentBoot)
        {
            var existing = Pending(directory, currentBoot);
            if (existing.Pending) { return existing; }
            currentBoot = NormalizeBoot(currentBoot);
            string path = SafePath(directory, true);
            // Three parts, so the value passes the Version rule that Pending enforces.
            string version = typeof(Program).Assembly.GetName().Version.ToString(3);
            WriteMarker(path, currentBoot, version);
            return new DoctorRestartState { Pending = true, BootUnknown = currentBoot == null, BootId = currentBoot, Version = version };
        }
        /// <summary>
        /// Always writes schema 2 through JsonFile.AtomicWrite and then, on Windows NT only, passes
        /// the file to PrivateFiles.Restrict. Any failure becomes an IOException telling the user
        /// that automatic resume could not be saved.
        /// </summary>
        static void WriteMarker(string path, string boot, string version)
        {
            var fields = new Dictionary<string, object> { { "Schema", 2 }, { "BootId", boot }, { "Version", version } };
            try
            {
                JsonFile.AtomicWrite(path, Encoding.UTF8.GetBytes(WireJson.Encode(fields)));
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) { PrivateFiles.Restrict(path, false); }
            }
            catch (Exception error)
            {
                throw new IOException("Компоненту нужна перезагрузка, но сохранить автоматическое продолжение не удалось. Готовность не подтверждена.", error);
            }
        }
        /// <summary>
        /// Builds the RunOnce command line: the quoted full executable path, then --doctor-resume,
        /// then --browser with its value only when DoctorBrowserCatalog.Valid accepts it. A path
        /// containing a quote, CR, LF or NUL is refused because it could not be quoted as a single
        /// argument.
        /// </summary>
        internal static string Command(string executable, string browser)
        {
            string path = Path.GetFullPath(executable);
            if (path.IndexOf('"') >= 0 || path.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) { throw new IOException("Недопустимый путь диагностики."); }
            return "\"" + path + "\" --doctor-resume" + (DoctorBrowserCatalog.Valid(browser) ? " --browser " + browser : "");
        }
        /// <summary>
        /// Uses the live boot identifier and the real RunOnce entry.
        /// </summary>
        internal static DoctorRestartState Schedule(string directory, bool required)
        {
            return Schedule(directory, required, BootIdentifier(), ConfigureStartup);
        }
        /// <summary>
        /// Reads or writes the marker first, then passes configureStartup whether a restart is
        /// still pending; when the marker step throws, the startup entry is left untouched.
        /// </summary>
        internal static DoctorRestartState Schedule(string directory, bool required, string boot, Action<bool> configureStartup)
        {
            var state = required ? Require(directory, boot) : Pending(directory, boot);
            configureStartup(state.Pending);
            return state;
        }
        /// <summary>
        /// Adds or removes the DorroLixDoctorResume value under the current user's RunOnce key.
        /// Windows deletes RunOnce values when it runs them at sign-in, so Schedule has to run
        /// again after each resume to re-add the entry while a restart is still pending.
        /// DeleteValue with false does not throw when the value is absent.
        /// </summary>
        static void ConfigureStartup(bool pending)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                if (pending) { key.SetValue("DorroLixDoctorResume", Command(typeof(Program).Assembly.Location, DoctorBrowser.SelectedKind), RegistryValueKind.String); }
                else { key.DeleteValue("DorroLixDoctorResume", false); }
            }
        }
    }

    /// <summary>
    /// One repair action within a run; StartedUtc is stamped in round-trip format when the step is
    /// created.
    /// </summary>
    sealed class DoctorRunStep
    {
        public string StartedUtc = DateTime.UtcNow.ToString("o");
        public string Action;
        public string Title;
        public string FinishedUtc;
        public string Message;
        public bool Success;
        public bool Reboot;
        public bool Verified;
        /// <summary>
        /// A pending step is shown as a warning and never counts as a plain success in Html or
        /// BrowserRestricted.
        /// </summary>
        public bool Pending;
        public string VerificationMessage;
        public List<string> Done = new List<string>();
        /// <summary>
        /// Reason code that BrowserRestricted matches against its list of browser policy reasons.
        /// </summary>
        public string PendingReason;
    }

    /// <summary>
    /// One diagnostic run: checks before, steps taken and checks after. Id is a new 32-hex-digit
    /// GUID that also names the saved files.
    /// </summary>
    sealed class DoctorRunReport
    {
        public int Schema = 1;
        public string Id = Guid.NewGuid().ToString("N");
        public string Version = typeof(DoctorRunReport).Assembly.GetName().Version.ToString(3);
        public string StartedUtc = DateTime.UtcNow.ToString("o");
        public string FinishedUtc;
        public string Outcome;
        public string Message;
        public DoctorReport Before;
        public List<DoctorRunStep> Steps = new List<DoctorRunStep>();
        public DoctorReport After;
        /// <summary>
        /// IOException messages are shown as they are, and a Win32Exception with error 1223 is
        /// reported as a cancelled administrator prompt. Anything else shows only the type name and
        /// the HResult as eight hex digits; the uint cast turns a negative HResult into its
        /// unsigned form, e.g. -1 prints as 0xFFFFFFFF.
        /// </summary>
        internal static string Reason(Exception error)
        {
            if (error is IOException) { return error.Message; }
            var win32 = error as Win32Exception;
            return win32 != null && win32.NativeErrorCode == 1223 ? "Запрос администратора Windows отменён."
                : "Сбой операции: " + error.GetType().Name + " (0x" + ((uint)error.HResult).ToString("X8") + ").";
        }
        /// <summary>
        /// Returns an error check only when a connection present in before is gone in after; every
        /// other combination, including a missing report, gives null.
        /// </summary>
        internal static DoctorCheck ConnectionFailure(DoctorReport before, DoctorReport after)
        {
            return before != null && before.Connected && after != null && !after.Connected
                ? new DoctorCheck("connection", "Подключение ЭЦП", "error", "Подключение ЭЦП не восстановлено. Для нового сеанса подключите подпись с PIN приложения; готовность носителя после восстановления не подтверждена.", null)
                : null;
        }
        /// <summary>
        /// A missing report counts as incomplete.
        /// </summary>
        internal static bool Incomplete(DoctorReport report)
        {
            return report == null || report.Checks.Any(delegate (DoctorCheck c) { return NeedsAttention(report, c); });
        }
        /// <summary>
        /// A check needs attention when it is an error, offers a repair, is the csp check in any
        /// state but ok, or, only while a signature is connected, is a non-ok check with one of the
        /// listed ids. A warning on certificates is therefore ignored when nothing is connected.
        /// </summary>
        internal static bool NeedsAttention(DoctorReport report, DoctorCheck check)
        {
            return check.State == "error" || check.Repair != null ||
                (check.Id == "csp" && check.State != "ok") ||
                (report.Connected && check.State != "ok" &&
                new[] { "extension", "card", "containers", "certificates", "network", "service" }.Contains(check.Id));
        }
        /// <summary>
        /// True only when quiet deployment reports the reason browser-policy-application, the
        /// extension check is not ok, and no other check needs attention, i.e. the browser applying
        /// its policy is the only thing left.
        /// </summary>
        internal static bool BrowserPending(DoctorReport report)
        {
            if (report == null) { return false; }
            object item;
            var quiet = report.Evidence.TryGetValue("quietDeployment", out item) ? item as Dictionary<string, object> : null;
            if (quiet == null || DoctorData.Text(quiet, "reason", "") != "browser-policy-application") { return false; }
            if (!report.Checks.Any(delegate (DoctorCheck c) { return c.Id == "extension" && c.State != "ok"; })) { return false; }
            return !report.Checks.Any(delegate (DoctorCheck c) { return c.Id != "extension" && NeedsAttention(report, c); });
        }
        /// <summary>
        /// Requires the same check state as BrowserPending, then returns true when quiet deployment
        /// is unsupported or a step failed, without being pending, for one of the three browser
        /// policy reasons.
        /// </summary>
        internal static bool BrowserRestricted(DoctorReport report, IEnumerable<DoctorRunStep> steps)
        {
            if (report == null || !report.Checks.Any(delegate (DoctorCheck c) { return c.Id == "extension" && c.State != "ok"; }) ||
                report.Checks.Any(delegate (DoctorCheck c) { return c.Id != "extension" && NeedsAttention(report, c); })) { return false; }
            object item;
            var quiet = report.Evidence.TryGetValue("quietDeployment", out item) ? item as Dictionary<string, object> : null;
            if (quiet != null && DoctorData.Text(quiet, "state", "") == "unsupported") { return true; }
            return steps.Any(delegate (DoctorRunStep s) { return !s.Success && !s.Pending && new[] { "browser-consent-required", "browser-policy-unavailable", "browser-policy-blocked" }.Contains(s.PendingReason); });
        }
        /// <summary>
        /// Names the browser from system.browser.kind in the evidence, falling back to unknown. It
        /// chooses the waiting text when pending, otherwise the enable text when the extension
        /// check offers activate-browser-extension, and the install text in all other cases.
        /// </summary>
        internal static string BrowserMessage(DoctorReport report, bool pending)
        {
            object item;
            var system = report != null && report.Evidence.TryGetValue("system", out item) ? item as Dictionary<string, object> : null;
            var browser = system != null && system.TryGetValue("browser", out item) ? item as Dictionary<string, object> : null;
            string name = DoctorBrowserCatalog.Name(browser == null ? "unknown" : DoctorData.Text(browser, "kind", ""));
            string prefix = "Компоненты ЭЦП установлены. Браузер: " + name + ". ";
            if (pending) { return prefix + "Откройте браузер обычным способом и немного подождите: он должен добавить расширение «КриптоПро». Затем повторите диагностику."; }
            var extension = report == null ? null : report.Checks.FirstOrDefault(delegate (DoctorCheck c) { return c.Id == "extension"; });
            bool activation = extension != null && extension.Repair == "activate-browser-extension";
            return prefix + (activation
                ? "Осталось включить расширение «КриптоПро». Откройте меню браузера → «Расширения» или «Дополнения» и включите его."
                : "Осталось установить расширение «КриптоПро» из официального магазина расширений браузера и разрешить его работу.") + " Для этого нужно ваше подтверждение в браузере. После этого повторите диагностику.";
        }
        /// <summary>
        /// Confirms a repair only when after exists, the targets name at least one id, and every
        /// distinct id has an ok check with no repair in after. An empty target list, or a target
        /// id missing from after, gives false.
        /// </summary>
        internal static bool VerifyRepair(IEnumerable<DoctorCheck> targets, DoctorReport after)
        {
            if (after == null) { return false; }
            string[] identifiers = targets.Select(delegate (DoctorCheck c) { return c.Id; }).Distinct().ToArray();
            return identifiers.Length > 0 && identifiers.All(delegate (string id) {
                return after.Checks.Any(delegate (DoctorCheck c) { return c.Id == id && c.State == "ok" && c.Repair == null; }); });
        }
        /// <summary>
        /// Null becomes an empty string before HTML encoding; every report value rendered into the
        /// page passes through this.
        /// </summary>
        static string Escape(string text) { return WebUtility.HtmlEncode(text ?? ""); }
        /// <summary>
        /// Builds a self-contained page with inline styles. FinishedUtc is shown in device time
        /// when it parses and raw otherwise; Save sets it before rendering.
        /// </summary>
        internal string Html()
        {
            var html = new System.Text.StringBuilder("<!doctype html><html lang=ru><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Отчёт диагностики Ключер</title><style>body{font:16px/1.5 system-ui,sans-serif;background:#f3f6fa;color:#172638;max-width:920px;margin:32px auto;padding:24px}article{background:white;border-radius:18px;padding:28px}h1{font-size:28px}table{width:100%;border-collapse:collapse}td,th{text-align:left;border-bottom:1px solid #dde4ed;padding:12px;vertical-align:top}.ok{color:#147d56}.error{color:#b92d3d}.warning{color:#926112}small{color:#546779}p{white-space:pre-wrap}</style><article><h1>Диагностика и восстановление</h1><small>Ключер ");
            DateTimeOffset finished;
            string displayFinished = DateTimeOffset.TryParse(FinishedUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out finished) ? DeviceTime.Format(finished) : FinishedUtc;
            html.Append(Escape(Version)).Append(" · ").Append(Escape(displayFinished)).Append(" · № ").Append(Escape(Id)).Append("</small><p>").Append(Escape(Message)).Append("</p>");
            ChecksHtml(html, "Исходная проверка", Before);
            html.Append("<h2>Выполненные действия</h2><table><tr><th>Действие</th><th>Результат</th></tr>");
            foreach (DoctorRunStep s in Steps)
            {
                // A step is green only when it succeeded and is not pending; a pending step is a
                // warning even if it succeeded.
                bool ok = s.Success && !s.Pending;
                html.Append("<tr><td>").Append(Escape(s.Title)).Append("</td><td class='").Append(s.Pending ? "warning" : ok ? "ok" : "error").Append("'>").Append(Escape(s.Message)).Append("</td></tr>");
            }
            if (Steps.Count == 0) { html.Append("<tr><td colspan=2>Изменения системы не выполнялись.</td></tr>"); }
            html.Append("</table>");
            ChecksHtml(html, "Повторная проверка", After);
            html.Append("<p>Проверка компонентов не подписывает документы и не выполняет вход на сайты. PIN и закрытые ключи в отчёт не записываются.</p></article></html>");
            return html.ToString();
        }
        /// <summary>
        /// A null report renders only the table header, and any state other than ok or error is
        /// styled as a warning.
        /// </summary>
        static void ChecksHtml(System.Text.StringBuilder html, string title, DoctorReport report)
        {
            html.Append("<h2>").Append(Escape(title)).Append("</h2><table><tr><th>Компонент</th><th>Состояние</th></tr>");
            if (report != null)
            {
                foreach (DoctorCheck c in report.Checks)
                {
                    html.Append("<tr><td>").Append(Escape(c.Title)).Append("</td><td class='").Append(c.State == "ok" ? "ok" : c.State == "error" ? "error" : "warning").Append("'>").Append(Escape(c.Message)).Append("</td></tr>");
                }
            }
            html.Append("</table>");
        }
        /// <summary>
        /// Stamps FinishedUtc, writes the run as JSON and HTML named by Id under diagnostics\runs,
        /// copies both to latest-run.json and report.html in diagnostics, and returns the per-run
        /// HTML path. On Windows NT, the folders are passed to PrivateFiles.Restrict before the
        /// writes and the files after them.
        /// </summary>
        internal string Save(string directory)
        {
            FinishedUtc = DateTime.UtcNow.ToString("o");
            string support = Path.Combine(directory, "diagnostics");
            string folder = Path.Combine(support, "runs");
            Directory.CreateDirectory(folder);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) { PrivateFiles.Restrict(support, true); PrivateFiles.Restrict(folder, true); }
            string jsonPath = Path.Combine(folder, Id + ".json");
            string htmlPath = Path.Combine(folder, Id + ".html");
            // Both encodings run after FinishedUtc is fixed, so the per-run files and the latest
            // copies hold the same content.
            JsonFile.AtomicWrite(jsonPath, Encoding.UTF8.GetBytes(WireJson.Encode(this)));
            JsonFile.AtomicWrite(htmlPath, Encoding.UTF8.GetBytes(Html()));
            JsonFile.AtomicWrite(Path.Combine(support, "latest-run.json"), Encoding.UTF8.GetBytes(WireJson.Encode(this)));
            JsonFile.AtomicWrite(Path.Combine(support, "report.html"), Encoding.UTF8.GetBytes(Html()));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                foreach (string path in new[] { jsonPath, htmlPath, Path.Combine(support, "latest-run.json"), Path.Combine(support, "report.html") })
                { PrivateFiles.Restrict(path, false); }
            }
            // Keeps the twenty newest runs by JSON write time. Each older JSON is deleted together
            // with its HTML twin, and a failed deletion is ignored so cleanup never fails the
            // save; with 23 runs, the three oldest are removed.
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles("*.json").OrderByDescending(delegate (FileInfo f) { return f.LastWriteTimeUtc; }).Skip(20))
            {
                try { File.Delete(Path.ChangeExtension(old.FullName, ".html")); old.Delete(); } catch { }
            }
            return htmlPath;
        }
    }
}
