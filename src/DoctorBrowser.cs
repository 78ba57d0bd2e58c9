/*
 * Reads the default browser's profile data and its registry to judge whether a signing extension
 * and its native messaging host are usable. Snapshot picks a browser kind (a remembered
 * SelectedKind, else the https ProgId), then SnapshotKind reads that kind's profile preference
 * files and builds one row per known extension ID. NativeHost and ValidNativeHost then test the
 * registered host manifest against the enabled IDs. Check turns the snapshot dictionary into a
 * single DoctorCheck. Expected failures while reading are caught by Observe and become an
 * "unreadable" row instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DorroLix
{
    /// <summary>
    /// Stateless apart from SelectedKind; every snapshot rereads files and registry, so results
    /// reflect the moment of the call.
    /// </summary>
    internal static class DoctorBrowser
    {
        internal const string ModernId = "pfhgbfnnjiafkhfdkmpiflachepdcjod";
        internal const string LegacyId = "iifchhfnnmpdbibifmljnfjhpififfog";
        internal const string OperaId = "epebfcehmdedogndhlcacafjaacknbcm";
        /// <summary>
        /// Order matters: SnapshotKind emits extension rows in this order, and ValidNativeHost
        /// accepts an enabled ID only if it appears here.
        /// </summary>
        internal static readonly string[] Ids = new[]{ModernId, LegacyId, OperaId};
        // Present only when the visible selected browser profile was inspected
        // with certainty; null means unknown, never "not installed" or "broken".
        internal static string SelectedKind;
        /// <summary>
        /// Returns null when the parent is null, the key is missing, or the value is not a JSON
        /// object, so lookups can be chained as Child(Child(x,"a"),"b") with no null checks between
        /// them.
        /// </summary>
        static Dictionary<string,object> Child(Dictionary<string,object> value, string key)
        { object child; return value != null && value.TryGetValue(key, out child) ? child as Dictionary<string,object> : null; }

        /// <summary>
        /// A missing file yields null rather than an error, and callers treat that the same as an
        /// absent section. Size and parse failures throw, and Observe converts them into an
        /// unreadable-state row.
        /// </summary>
        internal static Dictionary<string,object> Read(string file)
        {
            if (!File.Exists(file)) return null;
            var info = new FileInfo(file);
            // 32L << 20 is 33,554,432 bytes (32 MiB), the same ceiling given to MaxJsonLength
            // below.
            if (info.Length > 32L << 20) throw new IOException("Слишком большой файл настроек браузера.");
            // Sharing ReadWrite and Delete lets the file be read while a running browser still
            // holds it open or replaces it.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return new JavaScriptSerializer{MaxJsonLength=32<<20,RecursionLimit=128}.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
        }

        /// <summary>
        /// Decides enabled state from a settings entry. For example,
        /// {"state":1,"disable_reasons":[]} gives true, while {"state":1,"disable_reasons":[2]} or
        /// {"state":0} gives false. A null entry (not in either preferences file) is always false.
        /// </summary>
        internal static bool Enabled(Dictionary<string,object> item)
        {
            if (item == null) return false;
            object state; bool known = item.TryGetValue("state", out state) && state != null;
            // A present but non-numeric state fails the conversion and counts as disabled rather
            // than unknown.
            if (known) { try { if (Convert.ToInt32(state) != 1) return false; } catch { return false; } }
            object reasons;
            if (item.TryGetValue("disable_reasons", out reasons) && reasons != null)
            {
                // Disable reasons may be a list (any element disables) or a single number
                // (anything other than 0 disables).
                if (reasons is IEnumerable && !(reasons is string))
                {
                    if (((IEnumerable)reasons).Cast<object>().Any()) return false;
                }
                else
                {
                    try { if (Convert.ToInt32(reasons) != 0) return false; } catch { return false; }
                }
            }
            if (DoctorData.Flag(item, "blacklist") || DoctorData.Flag(item, "blocklisted")) return false;
            // Legacy installation state values vary between Chromium forks;
            // unreadable state with a manifest is diagnostic evidence, not false.
            if (!known) return Child(item, "manifest") != null;
            return true;
        }

        /// <summary>
        /// Maps a ProgId prefix to a kind, case-insensitively. For example, "MSEdgeHTM" gives
        /// "edge", and a null ProgId becomes "" and gives "unknown".
        /// </summary>
        internal static string BrowserKind(string progId, string productName = null)
        {
            string value = progId ?? String.Empty;
            if (value.StartsWith("Yandex", StringComparison.OrdinalIgnoreCase)) return "yandex";
            // Gost registers only its product name in the Chrome launcher ProgId;
            // its unique AppID/DisplayName must be verified before support is granted.
            if (value.StartsWith("Chromium", StringComparison.OrdinalIgnoreCase))
                return String.Equals((productName ?? String.Empty).Trim(), "Chromium-Gost", StringComparison.OrdinalIgnoreCase) ? "gost" : "unknown";
            // A ProgId starting with "Chromium" has already returned above, so only other "Chrome"
            // prefixes reach this test.
            if (value.StartsWith("Chrome", StringComparison.OrdinalIgnoreCase)) return "chrome";
            if (value.StartsWith("Firefox", StringComparison.OrdinalIgnoreCase)) return "firefox";
            if (value.StartsWith("Opera", StringComparison.OrdinalIgnoreCase)) return "opera";
            if (value.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase)) return "edge";
            return "unknown";
        }

        /// <summary>
        /// Only registry access denials are turned into "unknown"; any other exception from the
        /// registry or metadata read propagates to the caller.
        /// </summary>
        internal static string SelectedOrDefaultKind()
        {
            if (DoctorBrowserCatalog.Valid(SelectedKind)) return SelectedKind;
            try {
                const string path = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
                string progId = "";
                // A missing UserChoice key or a non-string ProgId leaves progId empty, which
                // BrowserKind maps to "unknown".
                using (var choice = Registry.CurrentUser.OpenSubKey(path)) if (choice != null) progId = choice.GetValue("ProgId") as string ?? "";
                // Product metadata is read only for "Chromium" ProgIds, since only that branch of
                // BrowserKind uses it.
                string productName = progId.StartsWith("Chromium", StringComparison.OrdinalIgnoreCase) ? DoctorBrowserCatalog.ReadProgramIdMetadata(progId, null, null, null) : null;
                return BrowserKind(progId, productName);
            } catch (UnauthorizedAccessException) { return "unknown"; }
            catch (System.Security.SecurityException) { return "unknown"; }
        }

        // Profile rows and Local-State-dependent paths are read inside the
        // closure. Any concurrent browser/profile writer that makes those stale
        // or unreadable yields AND PRESERVES this value as an unknown row.
        internal static Dictionary<string,object> Observe(string kind, Func<Dictionary<string,object>> read)
        {
            try { return read(); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is ArgumentException || error is InvalidOperationException || error is FormatException)
            {
                // The row keeps the attempted kind and the exception type name, and its code is
                // not "0x00000000", so Check reports a warning instead of claiming the extension
                // is missing.
                return new Dictionary<string,object>{{"kind",kind},{"name",DoctorBrowserCatalog.Name(kind)},{"code","browser-state-unreadable"},{"detail",error.GetType().Name},{"extensions",new List<Dictionary<string,object>>()}};
            }
        }

        internal static Dictionary<string,object> Snapshot()
        {
            // The kind is resolved once, outside the closure, so the fallback row names the same
            // browser the read attempted.
            var snapshotKind = SelectedOrDefaultKind();
            return Observe(snapshotKind, () => SnapshotKind(snapshotKind));
        }

        private static Dictionary<string,object> SnapshotKind(string kind)
        {
            string name = DoctorBrowserCatalog.Name(kind);
            // Firefox extension state cannot be inferred from filesystem
            // presence: profiles/AddonStartup can reflect installation without
            // disabling, quarantine, or policy lock. DoctorFirefox.Snapshot owns
            // this proof; ordinary diagnosis must not report false confidence.
            if (kind == "firefox") return DoctorFirefox.Snapshot();
            // Doubles as the success result: the code below mutates this same dictionary instead
            // of copying it.
            var unsupported = new Dictionary<string,object>{{"kind",kind},{"name",name},{"code","not-supported"},{"extensions",new List<Dictionary<string,object>>()}};
            if (kind == "unknown") return unsupported;
            string root = DoctorBrowserCatalog.DataRoot(kind); string profile = "Default";
            var localState = Child(Read(Path.Combine(root, "Local State")), "profile");
            // Only "Default" or "Profile " plus one to four digits is accepted. For example,
            // "Profile 12" is used, while "Profile 12345" or any other text falls back to
            // "Default", so arbitrary Local State text never becomes part of the path.
            if (localState != null) { string last = DoctorData.Text(localState, "last_used", ""); if (last == "Default" || Regex.IsMatch(last, @"^Profile [0-9]{1,4}$")) profile = last; }
            // When an "opera" root holds its own Preferences file, the root is treated as the
            // profile directory.
            string dir = kind == "opera" && File.Exists(Path.Combine(root, "Preferences")) ? root : Path.Combine(root, profile);
            var result = unsupported;
            result["profile"] = profile;
            // "0x00000000" is the success marker that Check requires before trusting the extension
            // rows.
            result["code"] = "0x00000000";
            var rows = new List<Dictionary<string,object>>();
            // For "yandex" the two preference file names are swapped, so settings are still looked
            // up in the preferred file first.
            var preferred = Read(Path.Combine(dir, kind == "yandex" ? "Preferences" : "Secure Preferences"));
            var fallback = Read(Path.Combine(dir, kind == "yandex" ? "Secure Preferences" : "Preferences"));
            var preferredSettings = Child(Child(preferred,"extensions"),"settings"); var fallbackSettings = Child(Child(fallback,"extensions"),"settings");
            foreach (string id in Ids)
            {
                // A settings entry in the first file wins over the second. An Extensions/<id>
                // directory alone marks a row installed but not registered, and Enabled(null) then
                // reports it disabled.
                var item = Child(preferredSettings,id) ?? Child(fallbackSettings,id); bool disk = Directory.Exists(Path.Combine(dir,"Extensions",id));
                rows.Add(new Dictionary<string,object>{{"id",id},{"installed",item != null || disk},{"registered",item != null},{"enabled",Enabled(item)}});
            }
            result["extensions"] = rows;
            // Only IDs whose rows are enabled are passed on, so the host's allow-list is matched
            // against what the profile is actually running.
            result["nativeHostRegistered"] = NativeHost(kind, rows.Where(row => DoctorData.Flag(row, "enabled")).Select(row => DoctorData.Text(row, "id", "")));
            return result;
        }

        /// <summary>
        /// Lists registry roots in search order. Every kind ends with the Google Chrome root as the
        /// last fallback, and unknown kinds search only that root.
        /// </summary>
        internal static string[] NativeHostRoots(string kind)
        {
            switch (kind) {
                case "edge": return new[]{@"Software\Microsoft\Edge",@"Software\Chromium",@"Software\Google\Chrome"};
                case "gost": return new[]{@"Software\Chromium",@"Software\Google\Chrome"};
                case "yandex": return new[]{@"Software\Yandex\YandexBrowser",@"Software\Google\Chrome"};
                case "opera": return new[]{@"Software\Opera Software",@"Software\Google\Chrome"};
                default: return new[]{@"Software\Google\Chrome"};
            }
        }
        /// <summary>
        /// Searches CurrentUser before LocalMachine, then the 32-bit before the 64-bit view, then
        /// roots in NativeHostRoots order. The first existing host key decides the result, and
        /// later locations are never consulted. False is returned when no key exists at all.
        /// </summary>
        static bool NativeHost(string kind, IEnumerable<string> enabledIds)
        {
            foreach (RegistryHive hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
            foreach (RegistryView view in new[]{RegistryView.Registry32,RegistryView.Registry64})
            foreach (string root in NativeHostRoots(kind)) using (var baseKey = RegistryKey.OpenBaseKey(hive, view)) using (var key = baseKey.OpenSubKey(root + @"\NativeMessagingHosts\ru.cryptopro.nmcades")) {
                if (key == null) continue;
                object value = key.GetValue("");
                if (!(value is string)) return false;
                string file = (string)value;
                // The manifest must be an existing absolute path of at most 65,536 bytes (64 KiB)
                // before it is parsed.
                if (String.IsNullOrWhiteSpace(file) || !Path.IsPathRooted(file) || !File.Exists(file) || new FileInfo(file).Length > 65536) return false;
                try { return ValidNativeHost(Read(file), Path.GetDirectoryName(file), kind, File.Exists, enabledIds); }
                catch (IOException) { return false; }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
            }
            return false;
        }
        // Validate the manifest's live allow-list, not only the upstream
        // known ID. Relative paths are resolved against the manifest directory.
        internal static bool ValidNativeHost(Dictionary<string,object> manifest, string directory, string kind, Func<string,bool> exists)
        { return ValidNativeHost(manifest, directory, kind, exists, null); }
        // A native host may serve several official CryptoPro extensions.
        // With proof of enabled IDs the complete allow-list becomes exact,
        // instead of accepting one valid origin and one unrelated stranger.
        internal static bool ValidNativeHost(Dictionary<string,object> manifest, string directory, string kind, Func<string,bool> exists, IEnumerable<string> enabledIds)
        {
            // Only Chromium-family kinds use this manifest format; "firefox" and "unknown" always
            // fail.
            if (new[]{"chrome","edge","yandex","opera","gost"}.Contains(kind) == false) return false;
            if (manifest == null || DoctorData.Text(manifest,"name","") != "ru.cryptopro.nmcades" || DoctorData.Text(manifest,"type","") != "stdio") return false;
            string path = DoctorData.Text(manifest,"path","");
            if (String.IsNullOrWhiteSpace(path) || path.IndexOfAny(new[]{'\0','\r','\n'}) >= 0) return false;
            // A relative path is resolved against the manifest directory. For example, "host.exe"
            // in directory C:\h becomes C:\h\host.exe, and only then is it passed to the exists
            // probe.
            if (!Path.IsPathRooted(path)) path = Path.Combine(directory, path);
            if (!exists(path)) return false;
            object raw;
            if (!manifest.TryGetValue("allowed_origins",out raw) || !(raw is IEnumerable) || raw is string) return false;
            // Entries in the allow-list that are not strings are silently dropped.
            string[] allowed = ((IEnumerable)raw).OfType<string>().ToArray();
            // When enabled IDs are known, every one of them must be a known ID
            // present in the allow-list.
            string[] claims = (enabledIds ?? Enumerable.Empty<string>()).Distinct().ToArray();
            // Every distinct enabled ID must be a known ID whose origin is allow-listed. For
            // example, enabled {ModernId, LegacyId} against an allow-list holding only the
            // ModernId origin fails.
            if (claims.Length > 0) return claims.All(id => Ids.Contains(id) && allowed.Contains("chrome-extension://"+id+"/"));
            // Unknown state is explicitly non-material. Known upstream origins are
            // advisory; no other origin can prove that our native process is usable.
            return allowed.Any(origin => origin == "chrome-extension://"+ModernId+"/" || ((kind == "yandex" || kind == "opera") && origin == "chrome-extension://"+OperaId+"/"));
        }

        /// <summary>
        /// Builds the report from a snapshot. Any code other than "0x00000000", including an
        /// unreadable or not-supported row, yields a warning with no repair action.
        /// </summary>
        internal static DoctorCheck Check(Dictionary<string,object> snapshot)
        {
            string kind = DoctorData.Text(snapshot,"kind",""), name = DoctorData.Text(snapshot,"name","Браузер");
            if (DoctorData.Text(snapshot,"code","") != "0x00000000") return new DoctorCheck("extension","Расширение браузера","warning",name + ": состояние расширения не удалось проверить. Готовность браузера не подтверждена.",null);
            var rows = DoctorData.Rows(snapshot,"extensions");
            // The "yandex" and "opera" kinds expect OperaId but also accept ModernId, as the next
            // line shows.
            string expected = kind == "firefox" ? "ru.cryptopro.nmcades@cryptopro.ru" : kind == "opera" || kind == "yandex" ? OperaId : ModernId;
            bool expectedEnabled = rows.Any(r => (DoctorData.Text(r,"id","") == expected || ((kind == "yandex" || kind == "opera") && DoctorData.Text(r,"id","") == ModernId)) && DoctorData.Flag(r,"enabled"));
            // This counts every enabled row, including IDs other than the expected one, so any
            // second enabled variant downgrades the result to a warning.
            int enabledCount = rows.Count(r => DoctorData.Flag(r,"enabled"));
            // Gost can expose both of the official CryptoPro initiators when
            // its global CSP configuration enables them.
            bool both = kind == "gost" && enabledCount == 2 && rows.Any(row => DoctorData.Flag(row,"enabled") && DoctorData.Text(row,"id","") == ModernId) && rows.Any(row => DoctorData.Flag(row,"enabled") && DoctorData.Text(row,"id","") == LegacyId);
            // For example, a "chrome" profile with only ModernId enabled gives "ok", and one with
            // ModernId and LegacyId both enabled gives "warning". A "gost" profile with exactly
            // that pair gives "ok".
            if (expectedEnabled) return new DoctorCheck("extension","Расширение браузера",enabledCount>1 && !both?"warning":"ok",name + ": " + (both ? "включены два официальных варианта КриптоПро, которые поставляются производителем браузера. Обмен со страницей сайта отдельно не проверялся." : enabledCount>1 ? "включено несколько вариантов расширения КриптоПро; совместимость с конкретным сайтом не подтверждена." : "расширение КриптоПро установлено и включено в последнем используемом профиле. Обмен со страницей сайта отдельно не проверялся."),null);
            bool installed = rows.Any(r => (DoctorData.Text(r,"id","") == expected || ((kind == "yandex" || kind == "opera") && DoctorData.Text(r,"id","") == ModernId)) && DoctorData.Flag(r,"installed"));
            // The repair action is "activate-browser-extension" when an expected ID is installed
            // but disabled, and "install-browser-extension" otherwise.
            return new DoctorCheck("extension","Расширение браузера","error",name + (installed ? ": расширение КриптоПро установлено, но выключено. Готовность браузера не подтверждена." : ": расширение КриптоПро не установлено."),installed ? "activate-browser-extension" : "install-browser-extension");
        }

        /// <summary>
        /// Takes a fresh snapshot at call time, so the repair acts on the current profile state
        /// rather than an earlier check's result.
        /// </summary>
        internal static DoctorRepairResult Activate(Action<string> progress = null)
        { return DoctorBrowserQuiet.Run(Snapshot(), progress, null, null, null); }

        internal static DoctorRepairResult Install(Action<string> progress = null)
        { return DoctorBrowserQuiet.Run(Snapshot(), progress, null, null, null); }
    }
}
