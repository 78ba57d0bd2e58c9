/*
 * Runs the workstation check behind the diagnostics window. WorkplaceDoctor starts this program
 * as a separate worker for each diagnostic stage (system, card, crypto, browser-runtime and, when
 * asked, clear-errors), so a hung smart-card or COM call can be killed by a timeout without
 * taking the window down. The worker writes its record to a per-user work folder; CheckAsync
 * turns the records into DoctorCheck rows with their repair actions. DoctorDialogs finds and
 * closes leftover smart-card and CryptoPro error dialogs for the clear-errors stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorroLix
{
    internal sealed class WorkplaceDoctor
    {
        /// <summary>
        /// The directory names the caller's data or workspace folder. The checks read no files
        /// from it: every stage record travels through WorkPath, which depends only on the user.
        /// </summary>
        public WorkplaceDoctor(string directory) { }

        /// <summary>
        /// When set, stale smart-card and CryptoPro error dialogs found by the system stage are
        /// closed through the clear-errors stage before the card is probed.
        /// </summary>
        public bool AutoClearStaleErrors { get; set; }

        private static bool Ok(Dictionary<string, object> record) { return DoctorData.Text(record, "code", "") == "0x00000000"; }

        /// <summary>
        /// Short Russian reason for a stage record that did not succeed; the IOException text a
        /// worker copied into detail wins over the exception type name.
        /// </summary>
        private static string Failure(Dictionary<string, object> record)
        {
            string code = DoctorData.Text(record, "code", ""), detail = DoctorData.Text(record, "detail") ?? DoctorData.Text(record, "exceptionType");
            if (code == "timeout") return "проверка не завершилась вовремя";
            if (code == "worker_failed") return "процесс проверки завершился без результата";
            return "код " + code + (detail == null ? "" : " (" + detail + ")");
        }

        public Task<DoctorReport> CheckAsync(bool connected, Action<DoctorCheck> onRow, CancellationToken cancel)
        {
            return Task.Run(() => Check(connected, onRow, cancel), cancel);
        }

        /// <summary>
        /// Token checks (card, containers, certificates) are warnings without a repair while no
        /// token is connected, because nothing could be checked; every other problem is an error,
        /// with the repair action that fixes it where one exists.
        /// </summary>
        private DoctorReport Check(bool connected, Action<DoctorCheck> onRow, CancellationToken cancel)
        {
            DoctorReport report = new DoctorReport { Connected = connected };
            Action<DoctorCheck> emit = delegate(DoctorCheck check) { report.Checks.Add(check); if (onRow != null) onRow(check); };
            Action<string, string, string, string, string> add = delegate(string id, string title, string state, string message, string repair) { emit(new DoctorCheck(id, title, state, message, repair)); };
            // A component that is either present (ok) or missing (error with its install action).
            Action<string, string, bool, string, string, string> present = delegate(string id, string title, bool ok, string yes, string no, string repair) { add(id, title, ok ? "ok" : "error", ok ? yes : no, ok ? null : repair); };
            string tokenState = connected ? "error" : "warning";

            Dictionary<string, object> system = Probe("system", 60, cancel);
            report.Evidence["system"] = system;
            bool systemOk = Ok(system);
            if (!systemOk) add("system", "Компоненты Windows", "error", "Состояние Windows не прочитано: " + Failure(system) + ".", null);
            else
            {
                long service = DoctorData.Number(system, "cardServiceState");
                if (service == 4) add("service", "Служба смарт-карт", "ok", "Служба смарт-карт работает.", null);
                else if (service == 0) add("service", "Служба смарт-карт", "error", "Служба смарт-карт отсутствует в Windows. Требуется восстановление системных компонентов Windows.", null);
                else if (service < 0) add("service", "Служба смарт-карт", "warning", "Состояние службы смарт-карт не прочитано.", null);
                else add("service", "Служба смарт-карт", "error", "Служба смарт-карт не работает (состояние " + service + ").", "recover-card");

                present("driver", "Драйвер USB/IP", DoctorData.Flag(system, "usbipInstalled"), "Драйвер USB/IP и его утилита установлены.", "Драйвер USB/IP для подключения носителя не установлен.", "install-usbip");

                // A Rutoken device with a problem code, or one that did not start, lacks its
                // driver; no Rutoken device at all only matters while a token is connected.
                List<Dictionary<string, object>> tokens = DoctorData.Rows(system, "devices").Where(device => DoctorData.Flag(device, "rutoken")).ToList();
                Dictionary<string, object> broken = tokens.FirstOrDefault(device => DoctorData.Number(device, "problem") != 0 || !DoctorData.Flag(device, "started"));
                if (broken != null) add("device", "Носитель Рутокен", "error", "Носитель виден в Windows, но его драйвер не работает (код проблемы " + DoctorData.Number(broken, "problem") + ").", "install-rutoken");
                else if (tokens.Count > 0) add("device", "Носитель Рутокен", "ok", "Носитель Рутокен виден в Windows.", null);
                else add("device", "Носитель Рутокен", tokenState, connected ? "Подпись подключена, но носитель не виден в Windows." : "Носитель не подключён.", null);

                string version = DoctorData.Text(system, "cryptoProVersion");
                Version parsed = DoctorPackages.ParseVersion(version);
                if (DoctorData.Flag(system, "otherCspInstalled")) add("csp", "КриптоПро CSP", "error", "Установлен другой криптопровайдер (ViPNet CSP). КриптоПро CSP автоматически не устанавливается и не обновляется.", null);
                else if (!DoctorData.Flag(system, "cryptoProInstalled")) add("csp", "КриптоПро CSP", "error", "КриптоПро CSP не установлен.", "install-csp");
                else if (parsed != null && parsed < DoctorPackages.MinimumCsp) add("csp", "КриптоПро CSP", "error", "КриптоПро CSP " + version + " не поддерживает ГОСТ Р 34.10-2012.", "upgrade-csp");
                else add("csp", "КриптоПро CSP", "ok", "КриптоПро CSP установлен" + (version == null ? "." : ", версия " + version + "."), null);

                present("browser", "Браузерный плагин", DoctorData.Flag(system, "browserPluginInstalled"), "КриптоПро ЭЦП Browser plug-in установлен.", "КриптоПро ЭЦП Browser plug-in не установлен.", "install-cades");

                long stale = DoctorData.Number(system, "staleCardDialogs");
                if (stale > 0 && AutoClearStaleErrors)
                {
                    Dictionary<string, object> cleared = Probe("clear-errors", 15, cancel);
                    add("stale-context", "Окна ошибок", Ok(cleared) ? "ok" : "warning", Ok(cleared) ? "Закрыты оставшиеся окна ошибок смарт-карты и КриптоПро: " + DoctorData.Number(cleared, "cleared") + "." : "Оставшиеся окна ошибок не закрыты: " + Failure(cleared) + ".", null);
                }
                else if (stale > 0) add("stale-context", "Окна ошибок", "warning", "Открыты оставшиеся окна ошибок смарт-карты или КриптоПро (" + stale + "). Закройте их перед подписанием.", null);
            }
            Dictionary<string, object> snapshot = (systemOk ? system["browser"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            if (Ok(snapshot)) present("browser-host", "Связь браузера с плагином", DoctorData.Flag(snapshot, "nativeHostRegistered"), "Браузер находит компонент обмена с плагином.", "Компонент обмена браузера с плагином не зарегистрирован.", "install-cades");
            emit(DoctorBrowser.Check(snapshot));
            report.Evidence["quietDeployment"] = DoctorBrowserQuiet.Observe(snapshot, null, null, null);

            Dictionary<string, object> card = Probe("card", 15, cancel);
            report.Evidence["card"] = card;
            string cardCode = DoctorData.Text(card, "code", "");
            // A timeout means the smart-card service hangs; with the token connected only the
            // owner's hung-card recovery may restart it.
            if (cardCode == "timeout") add("card", "Карта в считывателе", "error", "Служба смарт-карт не ответила вовремя: карта могла зависнуть.", connected ? "recover-hung-card" : "recover-card");
            else if (Ok(card) && DoctorData.Flag(card, "busy")) add("card", "Карта в считывателе", "warning", "Карта занята другим приложением. Завершите в нём работу с ЭЦП.", null);
            else if (Ok(card) && DoctorData.Flag(card, "present")) add("card", "Карта в считывателе", "ok", "Карта в считывателе отвечает.", null);
            else if (!connected) add("card", "Карта в считывателе", "warning", cardCode.StartsWith("0x", StringComparison.Ordinal) ? "Носитель не подключён: карта не проверялась." : "Считыватели не опрошены: " + Failure(card) + ".", null);
            else add("card", "Карта в считывателе", "error", Ok(card) ? "Носитель подключён, но карта в считывателе не найдена." : "Карта не отвечает: " + Failure(card) + ".", cardCode.StartsWith("0x", StringComparison.Ordinal) ? "recover-card" : null);

            Dictionary<string, object> crypto = Probe("crypto", 60, cancel);
            report.Evidence["crypto"] = crypto;
            if (!Ok(crypto)) add("containers", "Контейнеры ключей", tokenState, "Контейнеры ключей не прочитаны: " + Failure(crypto) + ".", null);
            else
            {
                long containers = DoctorData.Number(crypto, "containerCount"), valid = DoctorData.Number(crypto, "validGostCertificates"), linked = DoctorData.Number(crypto, "linkedGostCertificates");
                add("containers", "Контейнеры ключей", containers > 0 ? "ok" : tokenState, containers > 0 ? "Найдено контейнеров ключей: " + containers + "." : connected ? "На подключённом носителе не найдено контейнеров ключей КриптоПро." : "Контейнеры ключей не найдены: носитель не подключён.", null);
                if (linked > 0) add("certificates", "Сертификаты", "ok", "Действующих сертификатов ГОСТ, связанных с ключом на носителе: " + linked + ".", null);
                else if (connected && containers > 0) add("certificates", "Сертификаты", "error", "Сертификаты с носителя не установлены в личное хранилище или не связаны с ключом.", "install-certificates");
                else add("certificates", "Сертификаты", "warning", (valid > 0 ? "Действующих сертификатов ГОСТ в хранилище: " + valid + ", " : "Действующие сертификаты ГОСТ не найдены, ") + (connected ? "связь с ключом не подтверждена." : "носитель не подключён."), null);
            }

            // The plug-in's COM object is queried only when the plug-in is installed; it also
            // shows whether the CSP answers for GOST R 34.10-2012.
            if (systemOk && DoctorData.Flag(system, "browserPluginInstalled"))
            {
                Dictionary<string, object> runtime = Probe("browser-runtime", 30, cancel);
                report.Evidence["browserRuntime"] = runtime;
                if (!Ok(runtime)) add("browser-runtime", "Работа плагина", "error", "Браузерный плагин установлен, но не отвечает: " + Failure(runtime) + ".", "install-cades");
                else
                {
                    add("browser-runtime", "Работа плагина", "ok", "Браузерный плагин отвечает, версия " + DoctorData.Text(runtime, "version", "?") + ".", null);
                    if (DoctorData.Text(runtime, "providerCode", "") == "0x00000000") add("csp-runtime", "Работа КриптоПро CSP", "ok", "КриптоПро CSP " + DoctorData.Text(runtime, "cspVersion", "") + " отвечает для ГОСТ Р 34.10-2012.", null);
                    else if (DoctorData.Flag(system, "cryptoProInstalled") && !DoctorData.Flag(system, "otherCspInstalled")) add("csp-runtime", "Работа КриптоПро CSP", "error", "КриптоПро CSP не отвечает для ГОСТ Р 34.10-2012 (код " + DoctorData.Text(runtime, "providerCode", "?") + ").", "upgrade-csp");
                }
            }
            cancel.ThrowIfCancellationRequested();
            return report;
        }

        /// <summary>
        /// Starts this executable as a worker for one stage and returns its record. Never returns
        /// null: "timeout" when the worker had to be killed, "worker_failed" when it left no
        /// readable record, otherwise what the worker wrote, including "probe_failed". Cancelling
        /// kills the worker and throws OperationCanceledException.
        /// </summary>
        public Dictionary<string, object> Probe(string stage, int timeoutSeconds, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            string id = Guid.NewGuid().ToString("N"), path = WorkPath(id), exe = typeof(Program).Assembly.Location;
            string arguments = "--doctor-worker " + stage + " " + id;
            if (stage == "system" && DoctorBrowserCatalog.Valid(DoctorBrowser.SelectedKind)) arguments += " --browser " + DoctorBrowser.SelectedKind;
            if (stage == "reset-card" || stage == "install-certificates") using (Process current = Process.GetCurrentProcess()) arguments += " " + current.Id;
            // Under Mono an .exe is not directly executable, so the runtime itself starts it.
            ProcessStartInfo start;
            if (Type.GetType("Mono.Runtime") != null) using (Process current = Process.GetCurrentProcess()) start = new ProcessStartInfo(current.MainModule.FileName, "\"" + exe + "\" " + arguments);
            else start = new ProcessStartInfo(exe, arguments);
            start.UseShellExecute = false; start.CreateNoWindow = true;
            try
            {
                using (Process worker = Process.Start(start))
                {
                    Stopwatch elapsed = Stopwatch.StartNew();
                    while (!worker.WaitForExit(200))
                    {
                        if (!cancel.IsCancellationRequested && elapsed.Elapsed.TotalSeconds < timeoutSeconds) continue;
                        try { worker.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                        cancel.ThrowIfCancellationRequested();
                        return new Dictionary<string, object> { { "code", "timeout" } };
                    }
                }
                // The record is written atomically before the worker's last step, so a present
                // file is complete even when the worker exited abnormally afterwards.
                Dictionary<string, object> result = File.Exists(path) ? WireJson.Decode(File.ReadAllText(path, Encoding.UTF8)) : null;
                return result ?? new Dictionary<string, object> { { "code", "worker_failed" } };
            }
            catch (Exception error) when (!(error is OperationCanceledException))
            {
                return new Dictionary<string, object> { { "code", "worker_failed" }, { "exceptionType", error.GetType().Name } };
            }
            finally
            {
                try { File.Delete(path); File.Delete(path + ".tmp"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static string WorkDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge", "work"); } }

        /// <summary>
        /// Creates the per-user work folder, refuses a link anywhere on its path and, on Windows
        /// NT, limits it to the current user.
        /// </summary>
        public static void PrepareWorkDirectory()
        {
            string directory = WorkDirectory;
            DoctorPackages.RejectLinks(directory);
            Directory.CreateDirectory(directory);
            DoctorPackages.RejectLinks(directory);
            PrivateFiles.Restrict(directory, true);
        }

        /// <summary>
        /// The same path in the parent and its worker, as it depends only on the user and the id.
        /// Only a 32-digit "N" GUID is accepted, so an id from the command line cannot leave the
        /// folder.
        /// </summary>
        public static string WorkPath(string id)
        {
            Guid parsed;
            if (!Guid.TryParseExact(id, "N", out parsed)) throw new IOException("Некорректный идентификатор проверки.");
            return Path.Combine(WorkDirectory, id + ".json");
        }
    }

    /// <summary>
    /// Leftover dialogs are visible top-level windows of the standard dialog class whose title
    /// names the smart card, Rutoken or CryptoPro CSP.
    /// </summary>
    internal static class DoctorDialogs
    {
        private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int size);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr first, IntPtr second);
        private static readonly string[] Titles = { "КриптоПро", "CryptoPro", "Смарт-карт", "Smart card", "Рутокен", "Rutoken" };

        private static List<IntPtr> Find()
        {
            List<IntPtr> found = new List<IntPtr>();
            EnumWindows(delegate(IntPtr window, IntPtr parameter)
            {
                StringBuilder name = new StringBuilder(256), title = new StringBuilder(512);
                GetClassName(window, name, name.Capacity); GetWindowText(window, title, title.Capacity);
                if (IsWindowVisible(window) && name.ToString() == "#32770" && Titles.Any(text => title.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) found.Add(window);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        internal static int Count() { return Find().Count; }

        /// <summary>
        /// Asks each dialog to close with WM_CLOSE, which a dialog treats as Cancel, and returns how
        /// many accepted the request.
        /// </summary>
        internal static int Clear() { return Find().Count(window => PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero)); }
    }
}
