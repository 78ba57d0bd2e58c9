/*
 * Plain data holders for working with a browser's accessibility tree: a node type carrying each
 * element's properties plus callbacks to act on or reread it, and a record of one attempt's
 * process and progress flags.
 *
 * Works out whether a browser's signing extension is ready, blocked, pending or unconfigured, and
 * when needed force-installs it by writing that browser's per-user ExtensionSettings policy. The
 * read side (Observe, Configure, Sources) scans the policy keys in both hives and both registry
 * views, decoding the ExtensionSettings JSON and the block and force lists. The write side is a
 * handshake. SetOwnedPolicy saves a receipt of the original and written entry, then hands a plan
 * to the elevated helper. The plan carries the kind, the hash of the policy as it was before the
 * change, and the source. The helper runs ApplyPolicyElevated, which refuses to write if the
 * owner's policy no longer hashes to that value. RemoveOwned replays the receipts through
 * RemovePolicyElevated, restoring only entries that still equal what was written, and ReceiptGuard
 * serialises all receipt access per user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DorroLix
{
    internal sealed class BrowserAccessibleNode
    {
        public int Role;
        public int State;
        public string Name="";
        public string Value="";
        public string Description="";
        public string DefaultAction="";
        public Action Invoke;
        public Action Focus;
        public Action<string> SetValue;
        public Func<int> ReadState;
        public Func<string> ReadValue;
        /// <summary>
        /// Read-only reference, so a node's children list is never replaced, only filled.
        /// </summary>
        public readonly List<BrowserAccessibleNode> Children=new List<BrowserAccessibleNode>();
    }
    /// <summary>
    /// Holds one attempt's process ID and start value together with flags marking what was
    /// requested or confirmed.
    /// </summary>
    internal sealed class BrowserAccessibilityAttempt
    {
        internal int Pid;
        internal long Started;
        public bool Requested;
        public bool Confirmed;
        public bool NavigationRequested;
    }
    /// <summary>
    /// Every change path re-checks its inputs here rather than trusting the caller: kind, target
    /// ID, source, hash and block state are validated both before the helper is asked and again
    /// inside the helper.
    /// </summary>
    internal static class DoctorBrowserQuiet {
        /// <summary>
        /// The only update source accepted for non-firefox kinds; ForcePolicy, RecognizedDeployment
        /// and ValidatePolicyRequest all compare against it by exact string equality.
        /// </summary>
        internal const string ChromeUpdate = "https://clients2.google.com/service/update2/crx";
        /// <summary>
        /// NetGetJoinInformation returns 0 on success and reports the join type through status; the
        /// buffer it allocates must be released with NetApiBufferFree.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);
        [System.Runtime.InteropServices.DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        /// <summary>
        /// True only on Windows NT when the join query succeeds and status is 3, the domain-joined
        /// value; the name buffer is freed in finally whatever the result.
        /// </summary>
        private static bool DomainJoined() {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            IntPtr buffer = IntPtr.Zero;
            try { int status; return NetGetJoinInformation(null, out buffer, out status) == 0 && status == 3; }
            finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
        }
        /// <summary>
        /// chrome, gost and firefox are always allowed; edge and yandex only on a domain-joined
        /// machine. Example: ("edge", false) gives false, so Run reports that consent is required
        /// instead of writing anything.
        /// </summary>
        internal static bool PolicySupported(string kind, bool domain) { return kind == "chrome" || kind == "gost" || kind == "firefox" || (domain && (kind == "edge" || kind == "yandex")); }
        /// <summary>
        /// Maps a Chromium-family kind to its policy subkey; firefox is deliberately absent and
        /// throws, so code that must handle firefox goes through RegistryPolicyPath instead.
        /// </summary>
        internal static string PolicyPath(string kind) {
            switch (kind) {
                case "chrome": return "Software\\Policies\\Google\\Chrome";
                case "gost": return "Software\\Policies\\Chromium";
                case "edge": return "Software\\Policies\\Microsoft\\Edge";
                case "yandex": return "Software\\Policies\\YandexBrowser";
                default: throw new System.IO.IOException("Для этого браузера нет подтверждённого пути тихой настройки политики.");
            }
        }
        internal static bool Ready(System.Collections.Generic.Dictionary<string, object> snapshot, string kind) {
            // The snapshot must describe the same kind and carry code "0x00000000"; any other
            // code, a null snapshot or an unknown kind means not ready.
            if (!DoctorBrowserCatalog.Valid(kind) || snapshot == null || DoctorData.Text(snapshot, "kind") != kind || DoctorData.Text(snapshot, "code") != "0x00000000") return false;
            // Ready means at least one enabled extension row with the target ID; yandex and opera
            // also accept a second extension ID.
            return System.Linq.Enumerable.Any(DoctorData.Rows(snapshot, "extensions"), row => DoctorData.Flag(row, "enabled") && (DoctorData.Text(row, "id") == (kind == "firefox" ? "ru.cryptopro.nmcades@cryptopro.ru" : "pfhgbfnnjiafkhfdkmpiflachepdcjod") || ((kind == "yandex" || kind == "opera") && DoctorData.Text(row, "id") == "epebfcehmdedogndhlcacafjaacknbcm")));
        }
        /// <summary>
        /// Accepts null, a string, or a string array (as a multi-string registry value reads back),
        /// joining array lines with newlines; every other value type is refused rather than guessed
        /// at.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> DecodePolicy(object value) {
            var text = value is string[] ? string.Join("\n", (string[])value) : value as string;
            if (value != null && text == null) throw new System.IO.IOException("Формат политики расширений не распознан. Существующие политики не изменены.");
            // A missing or blank value decodes to an empty map, so callers treat "no
            // ExtensionSettings" and "{}" alike.
            if (string.IsNullOrWhiteSpace(text)) return new System.Collections.Generic.Dictionary<string, object>();
            // Any decode failure becomes an IOException, so a corrupt policy stops the operation
            // before anything is written.
            try { return WireJson.Decode(text); } catch { throw new System.IO.IOException("Политика расширений содержит некорректный JSON. Существующая политика не изменена."); }
        }
        internal static bool Blocked(System.Collections.Generic.Dictionary<string, object> policy, string id) {
            // Both the "*" wildcard entry and the target ID's own entry can block; either one with
            // mode blocked or removed is enough.
            foreach (string key in new string[] { "*", id }) {
                object raw; if (!policy.TryGetValue(key, out raw)) continue;
                // An entry that is not a JSON object throws rather than being skipped, so an
                // unreadable organisational rule is never treated as permission.
                var settings = raw as System.Collections.Generic.Dictionary<string, object>; if (settings == null) throw new System.IO.IOException("Формат существующей политики расширений не распознан.");
                if (System.Linq.Enumerable.Contains(new string[] { "blocked", "removed" }, DoctorData.Text(settings, "installation_mode"))) return true;
            }
            return false;
        }
        internal static System.Collections.Generic.Dictionary<string, object> ForcePolicy(System.Collections.Generic.Dictionary<string, object> policy, string id, string update) {
            // Only the fixed Chromium extension ID with ChromeUpdate is ever force-installed; any
            // other pair throws before the policy is inspected.
            if (id != "pfhgbfnnjiafkhfdkmpiflachepdcjod" || update != ChromeUpdate) throw new System.IO.IOException("Не подтверждён официальный источник расширения КриптоПро.");
            if (Blocked(policy, id)) throw new System.IO.IOException("Расширение запрещено политикой организации. Ограничение не изменено.");
            // Copies the top-level map and the target entry so the caller's "before" map is never
            // modified; other entries are shared, not copied.
            var result = new System.Collections.Generic.Dictionary<string, object>(policy);
            object rawCurrent;
            var current = policy.TryGetValue(id, out rawCurrent) ? new System.Collections.Generic.Dictionary<string, object>((System.Collections.Generic.Dictionary<string, object>)rawCurrent) : new System.Collections.Generic.Dictionary<string, object>();
            string existing = DoctorData.Text(current, "update_url");
            // An existing update_url equal to ChromeUpdate, or a blank one, is accepted; a
            // different source set by someone else stops the change.
            if (!string.IsNullOrWhiteSpace(existing) && existing != update) throw new System.IO.IOException("Организация задала другой источник расширения. Существующая политика не изменена.");
            // Only installation_mode and update_url are set; any other keys already in the target
            // entry are carried over unchanged.
            current["installation_mode"] = "force_installed"; current["update_url"] = update; result[id] = current; return result;
        }
        private static string[] PolicyList(Microsoft.Win32.RegistryKey key, string name) {
            // Reads at most the first 4096 value names of a list subkey and keeps only string
            // values; a missing subkey yields an empty list.
            using (var list = key.OpenSubKey(name)) return list == null ? new string[0] : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(list.GetValueNames(), 4096), entry => list.GetValue(entry) as string), value => value != null));
        }
        private static System.Collections.Generic.IEnumerable<PolicySource> Sources(string kind) {
            // Firefox policy lives under its own path; PolicyPath throws for any kind it does not
            // know, before anything is yielded.
            string path = kind == "firefox" ? "Software\\Policies\\Mozilla\\Firefox" : PolicyPath(kind);
            // Order is CurrentUser then LocalMachine, 64-bit view before 32-bit, and one source is
            // yielded per existing key, so the same data may appear twice when both views map to
            // one key. The iterator is lazy: decode errors surface while the caller enumerates,
            // which Observe does inside its try.
            foreach (Microsoft.Win32.RegistryHive hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
                foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) using (var registry = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (var key = registry.OpenSubKey(path)) { if (key != null) yield return new PolicySource { Machine = hive == Microsoft.Win32.RegistryHive.LocalMachine, Settings = DecodePolicy(key.GetValue("ExtensionSettings")), BlockedIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(PolicyList(key, "ExtensionInstallBlocklist"), PolicyList(key, "ExtensionInstallBlacklist"))), ForcedSources = PolicyList(key, "ExtensionInstallForcelist") }; }
        }
        internal static bool RecognizedDeployment(PolicySource source, string kind, Func<string, bool> exists) {
            string id = kind == "firefox" ? "ru.cryptopro.nmcades@cryptopro.ru" : "pfhgbfnnjiafkhfdkmpiflachepdcjod";
            object raw;
            // An ExtensionSettings entry for the ID decides the outcome by itself; the forcelist
            // is consulted only when no such entry exists.
            if (source.Settings.TryGetValue(id, out raw)) {
                var settings = raw as System.Collections.Generic.Dictionary<string, object>;
                if (settings == null || DoctorData.Text(settings, "installation_mode") != "force_installed") return false;
                // For Chromium kinds the entry must be force_installed from exactly ChromeUpdate.
                if (kind != "firefox") return DoctorData.Text(settings, "update_url") == ChromeUpdate;
                string source_url = DoctorData.Text(settings, "install_url");
                // For firefox, either the fixed public package URL or the locally cached package
                // counts.
                if (source_url == "https://www.cryptopro.ru/sites/default/files/products/cades/extensions/firefox_cryptopro_extension_latest.xpi") return true;
                string file = DoctorPackages.CacheFile(DoctorFirefox.Package, ".xpi");
                // The cached package counts only if its file URI matches case-insensitively and
                // the file exists, checked through the injectable exists callback.
                return string.Equals(source_url, new Uri(file).AbsoluteUri, StringComparison.OrdinalIgnoreCase) && exists(file);
            }
            // Forcelist entries take the "id;url" form. Example: the Chromium ID followed by ";"
            // and ChromeUpdate matches; firefox never uses this list.
            return kind != "firefox" && System.Linq.Enumerable.Contains(source.ForcedSources, id + ";" + ChromeUpdate);
        }
        /// <summary>
        /// The sources, domain and exists hooks default to the registry, the join check and
        /// File.Exists, and can be replaced with substitutes. The resulting state is one of
        /// unconfigured, ready, unsupported, blocked, pending or unreadable.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> Observe(System.Collections.Generic.Dictionary<string, object> snapshot, Func<System.Collections.Generic.IEnumerable<PolicySource>> sources = null, Func<bool> domain = null, Func<string, bool> exists = null) {
            string kind = DoctorData.Text(snapshot, "kind"); var result = new System.Collections.Generic.Dictionary<string, object> { { "kind", kind }, { "state", "unconfigured" } };
            if (Ready(snapshot, kind)) { result["state"] = "ready"; return result; }
            // A snapshot with an unknown kind or a non-zero code stays "unconfigured" without any
            // registry reads.
            if (!DoctorBrowserCatalog.Valid(kind) || DoctorData.Text(snapshot, "code") != "0x00000000") return result;
            // The join query runs only for edge and yandex, the only kinds whose support depends
            // on it.
            bool joined = kind == "edge" || kind == "yandex" ? (domain ?? DomainJoined)() : false;
            if (!PolicySupported(kind, joined)) { result["state"] = "unsupported"; return result; }
            try {
                var found = System.Linq.Enumerable.ToArray((sources ?? (() => Sources(kind)))());
                string id = kind == "firefox" ? "ru.cryptopro.nmcades@cryptopro.ru" : "pfhgbfnnjiafkhfdkmpiflachepdcjod";
                // A block in any hive or view wins over everything else, including a recognised
                // deployment in another source.
                if (System.Linq.Enumerable.Any(found, source => Blocked(source.Settings, id) || System.Linq.Enumerable.Contains(source.BlockedIds, "*") || System.Linq.Enumerable.Contains(source.BlockedIds, id))) { result["state"] = "blocked"; return result; }
                // Machine sources with a non-empty settings map take precedence: when any exist,
                // only they are checked. Example: HKCU holds the forced entry but HKLM holds
                // unrelated settings without it, so the state stays "unconfigured".
                var authoritative = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(found, source => source.Machine && source.Settings.Count > 0));
                // "pending" means a recognised force-install exists but the browser has not yet
                // reported the extension as enabled.
                if (System.Linq.Enumerable.Any(authoritative.Length > 0 ? authoritative : found, source => RecognizedDeployment(source, kind, exists ?? File.Exists))) { result["state"] = "pending"; result["reason"] = "browser-policy-application"; }
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is ArgumentException || error is InvalidOperationException || error is FormatException) { result["state"] = "unreadable"; }
            return result;
        }
        /// <summary>
        /// Recomputed on every access under the current user's local application data, so the
        /// elevated helper, running as another account, never resolves this path.
        /// </summary>
        internal static string ReceiptPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge", "browser-policy-receipts.json"); } }
        private static string TargetId(string kind) { return kind == "firefox" ? "ru.cryptopro.nmcades@cryptopro.ru" : "pfhgbfnnjiafkhfdkmpiflachepdcjod"; }
        private static string RegistryPolicyPath(string kind) { return kind == "firefox" ? "Software\\Policies\\Mozilla\\Firefox" : PolicyPath(kind); }
        internal static bool SamePolicy(object left, object right) {
            // Null equals only null; a null compared with an empty map is unequal.
            if (left == null || right == null) return left == null && right == null;
            var leftMap = left as System.Collections.Generic.Dictionary<string, object>; var rightMap = right as System.Collections.Generic.Dictionary<string, object>;
            // Maps compare by count and by each key's value recursively, so key order does not
            // matter.
            if (leftMap != null || rightMap != null) return leftMap != null && rightMap != null && leftMap.Count == rightMap.Count && System.Linq.Enumerable.All(leftMap, item => rightMap.ContainsKey(item.Key) && SamePolicy(item.Value, rightMap[item.Key]));
            // Strings and bools use Equals before the enumerable branch, so a string is never
            // compared character by character.
            if (left is string || right is string || left is bool || right is bool) return object.Equals(left, right);
            var leftList = left as System.Collections.IEnumerable; var rightList = right as System.Collections.IEnumerable;
            // Other enumerables compare in order, element by element, through PolicyEquality.
            if (leftList != null || rightList != null) return leftList != null && rightList != null && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Cast<object>(leftList), System.Linq.Enumerable.Cast<object>(rightList), new PolicyEquality());
            // Remaining scalars compare as invariant decimals. Example: int 1 and double 1.0 are
            // equal; if conversion throws, plain Equals decides.
            try { return Convert.ToDecimal(left, System.Globalization.CultureInfo.InvariantCulture) == Convert.ToDecimal(right, System.Globalization.CultureInfo.InvariantCulture); } catch { return object.Equals(left, right); }
        }
        internal static bool RestoreEntry(System.Collections.Generic.Dictionary<string, object> policy, string id, bool hadOriginal, object original, object written, out System.Collections.Generic.Dictionary<string, object> restored) {
            if (id != "pfhgbfnnjiafkhfdkmpiflachepdcjod" && id != "ru.cryptopro.nmcades@cryptopro.ru") throw new System.IO.IOException("Недопустимый ID квитанции настройки браузера.");
            // Returns false with restored null when the entry is gone or differs from what was
            // written; callers count that as "preserved" and leave someone else's change alone.
            restored = null; object current; if (!policy.TryGetValue(id, out current) || !SamePolicy(current, written)) return false;
            // Shape checks run only after a match: the written value must be a map, and the
            // original must be a map whenever hadOriginal is set.
            if (!(written is System.Collections.Generic.Dictionary<string, object>) || (hadOriginal && !(original is System.Collections.Generic.Dictionary<string, object>))) throw new System.IO.IOException("Повреждена квитанция настройки браузера.");
            // Restores on a copy: the original entry goes back, or the key is removed when there
            // was none; every other entry is kept.
            restored = new System.Collections.Generic.Dictionary<string, object>(policy); if (hadOriginal) restored[id] = original; else restored.Remove(id); return true;
        }
        private static System.Collections.Generic.Dictionary<string, object> Receipts() {
            // Refuses links on the receipt path; a missing file yields a fresh, unsaved wrapper
            // bound to the current user's SID.
            DoctorPackages.RejectLinks(ReceiptPath); if (!File.Exists(ReceiptPath)) return new System.Collections.Generic.Dictionary<string, object> { { "schema", 1 }, { "ownerSid", System.Security.Principal.WindowsIdentity.GetCurrent().User.Value }, { "entries", new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>() } };
            // Files larger than 131072 bytes are rejected before reading.
            if (new FileInfo(ReceiptPath).Length > 131072) throw new System.IO.IOException("Квитанция настройки браузера слишком большая. Политики не изменены.");
            var result = WireJson.Decode(File.ReadAllText(ReceiptPath)); var rows = DoctorData.Rows(result, "entries");
            // Schema must be 1 and the owner SID must be the current user's; more than six rows is
            // refused.
            if (DoctorData.Number(result, "schema") != 1 || DoctorData.Text(result, "ownerSid") != System.Security.Principal.WindowsIdentity.GetCurrent().User.Value || rows.Count > 6) throw new System.IO.IOException("Квитанция настроек принадлежит другому пользователю или имеет неверный формат.");
            object rawEntries; if (!result.TryGetValue("entries", out rawEntries) || !(rawEntries is System.Collections.IEnumerable) || rawEntries is string) throw new System.IO.IOException("Квитанция содержит неверный список политик.");
            var entries = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)rawEntries));
            // Every entry must be a map, with at most one entry per kind, so each kind has one
            // unambiguous receipt.
            if (entries.Length > 6 || System.Linq.Enumerable.Any(entries, item => !(item is System.Collections.Generic.Dictionary<string, object>)) || System.Linq.Enumerable.Any(System.Linq.Enumerable.GroupBy(DoctorData.Rows(result, "entries"), item => DoctorData.Text(item, "kind")), group => System.Linq.Enumerable.Count(group) != 1)) throw new System.IO.IOException("Квитанция содержит неоднозначные политики.");
            // Each entry must name one of the five kinds with that kind's target ID and a map as
            // "written". "original" must be present, a map when hadOriginal is true and null when
            // false.
            foreach (var entry in DoctorData.Rows(result, "entries")) { string kind = DoctorData.Text(entry, "kind"); if (!System.Linq.Enumerable.Contains(new[] { "chrome", "gost", "firefox", "edge", "yandex" }, kind) || DoctorData.Text(entry, "id") != TargetId(kind)) throw new System.IO.IOException("Квитанция содержит неизвестную настройку браузера."); object written, hadOriginal, original; if (!entry.TryGetValue("written", out written) || !(written is System.Collections.Generic.Dictionary<string, object>) || !entry.TryGetValue("hadOriginal", out hadOriginal) || !(hadOriginal is bool) || !entry.TryGetValue("original", out original) || ((bool)hadOriginal && !(original is System.Collections.Generic.Dictionary<string, object>)) || (!(bool)hadOriginal && original != null)) throw new System.IO.IOException("Квитанция содержит неизвестную запись политики."); }
            return result;
        }
        /// <summary>
        /// Link checks run before and after creating the directory. The directory is restricted
        /// before the atomic write and the file after it, and both restrictions happen only on
        /// Windows NT.
        /// </summary>
        private static void SaveReceipts(System.Collections.Generic.Dictionary<string, object> value) { DoctorPackages.RejectLinks(ReceiptPath); Directory.CreateDirectory(Path.GetDirectoryName(ReceiptPath)); DoctorPackages.RejectLinks(ReceiptPath); if (Environment.OSVersion.Platform == PlatformID.Win32NT) PrivateFiles.Restrict(Path.GetDirectoryName(ReceiptPath), true); JsonFile.AtomicWrite(ReceiptPath, System.Text.Encoding.UTF8.GetBytes(WireJson.Encode(value))); if (Environment.OSVersion.Platform == PlatformID.Win32NT) PrivateFiles.Restrict(ReceiptPath, false); }
        /// <summary>
        /// Maps become ordinally sorted dictionaries and lists become arrays, recursively, so the
        /// encoding does not depend on insertion order. Example: {"b":1,"a":2} and {"a":2,"b":1}
        /// give the same hash.
        /// </summary>
        private static object Canonical(object value) { var map = value as System.Collections.Generic.Dictionary<string, object>; if (map != null) return new System.Collections.Generic.SortedDictionary<string, object>(System.Linq.Enumerable.ToDictionary(map, item => item.Key, item => Canonical(item.Value)), StringComparer.Ordinal); var list = value as System.Collections.IEnumerable; return list != null && !(value is string) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>(list), Canonical)) : value; }
        /// <summary>
        /// This hash is the handshake token: the helper writes only while the owner's current
        /// policy still hashes to the value computed here before the change.
        /// </summary>
        internal static string PolicyHash(System.Collections.Generic.Dictionary<string, object> policy) { return WireJson.Hash(System.Text.Encoding.UTF8.GetBytes(WireJson.Encode(Canonical(policy)))); }
        internal static void ValidatePolicyRequest(string kind, string expectedHash, string source) {
            // The hash must be exactly 64 lowercase hex characters and the kind one of the five; a
            // null hash fails the pattern.
            if (!System.Linq.Enumerable.Contains(new[] { "chrome", "gost", "firefox", "edge", "yandex" }, kind) || !System.Text.RegularExpressions.Regex.IsMatch(expectedHash ?? "", "^[a-f0-9]{64}$")) throw new System.IO.IOException("Неверный тип или состояние политики браузера.");
            if (kind != "firefox") {
                // Chromium kinds allow only ChromeUpdate as the source.
                if (source != ChromeUpdate) throw new System.IO.IOException("Источник расширения браузера не разрешён.");
            } else {
                // The expected file name embeds the package's Sha256, so only the prepared package
                // file name is accepted.
                Uri uri; string expectedName = "firefox-extension-" + DoctorFirefox.Package.Sha256 + ".xpi";
                // The firefox source must be an absolute local file URI on a drive letter, at most
                // 4096 characters, with no control characters, host, user info, query or fragment.
                // Its AbsoluteUri must equal the input, so only canonical text passes, and the
                // last segment must be the expected file name.
                if (string.IsNullOrEmpty(source) || source.Length > 4096 || System.Linq.Enumerable.Any(source, character => char.IsControl(character)) || !Uri.TryCreate(source, UriKind.Absolute, out uri) || !uri.IsFile || uri.IsUnc || uri.Host != "" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || uri.AbsoluteUri != source || !System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "^/?[A-Za-z]:/") || System.Linq.Enumerable.Last(uri.Segments) != expectedName) throw new System.IO.IOException("Разрешён только подготовленный локальный пакет расширения Firefox.");
            }
        }
        internal static void ValidateRemovalRequest(string kind, string expectedHash, bool hadOriginal, string original) {
            if (!System.Linq.Enumerable.Contains(new[] { "chrome", "gost", "firefox", "edge", "yandex" }, kind) || !System.Text.RegularExpressions.Regex.IsMatch(expectedHash ?? "", "^[a-f0-9]{64}$")) throw new System.IO.IOException("Неверный запрос удаления собственной политики браузера.");
            // With hadOriginal, the original must be non-empty JSON of at most 8192 characters
            // that decodes; without it, the original must be null.
            if (hadOriginal) { if (string.IsNullOrEmpty(original) || original.Length > 8192) throw new System.IO.IOException("Исходная запись политики не прошла проверку размера."); DecodePolicy(original); }
            else if (original != null) throw new System.IO.IOException("Посторонняя запись при удалении собственной политики браузера.");
        }
        internal static System.Collections.Generic.Dictionary<string, object> BuildPolicy(string kind, System.Collections.Generic.Dictionary<string, object> before, string source) {
            // Chromium kinds reuse ForcePolicy, which fixes both the ID and the source.
            if (kind != "firefox") return ForcePolicy(before, "pfhgbfnnjiafkhfdkmpiflachepdcjod", source);
            // Firefox mirrors ForcePolicy using install_url; a block on the firefox ID stops it
            // first.
            if (Blocked(before, "ru.cryptopro.nmcades@cryptopro.ru")) throw new System.IO.IOException("Расширение Firefox запрещено политикой организации.");
            var result = new System.Collections.Generic.Dictionary<string, object>(before); object rawCurrent; var current = before.TryGetValue("ru.cryptopro.nmcades@cryptopro.ru", out rawCurrent) ? new System.Collections.Generic.Dictionary<string, object>((System.Collections.Generic.Dictionary<string, object>)rawCurrent) : new System.Collections.Generic.Dictionary<string, object>();
            // An existing install_url is accepted if it equals the requested source or the fixed
            // public URL; either way it is replaced with the requested source.
            string existing = DoctorData.Text(current, "install_url"); if (!string.IsNullOrWhiteSpace(existing) && existing != source && existing != "https://www.cryptopro.ru/sites/default/files/products/cades/extensions/firefox_cryptopro_extension_latest.xpi") throw new System.IO.IOException("Организация задала другой источник расширения Firefox. Политика не изменена.");
            current["installation_mode"] = "force_installed"; current["install_url"] = source; result["ru.cryptopro.nmcades@cryptopro.ru"] = current; return result;
        }
        /// <summary>
        /// Runs unelevated and owns the whole configure handshake: validate, recheck the current
        /// value, save a receipt, let the helper write, then read back.
        /// </summary>
        internal static void SetOwnedPolicy(string kind, System.Collections.Generic.Dictionary<string, object> before, System.Collections.Generic.Dictionary<string, object> after) {
            var elevation = DoctorElevation.Active;
            if (elevation == null) throw new System.IO.IOException("Для записи защищённой политики браузера нужна диагностика с подтверждением администратора Windows. Политика не записана.");
            // For firefox the source comes from the requested "after" map, so that map must
            // already contain the firefox entry.
            string source = kind == "firefox" ? DoctorData.Text((System.Collections.Generic.Dictionary<string, object>)after["ru.cryptopro.nmcades@cryptopro.ru"], "install_url") : ChromeUpdate;
            string hash = PolicyHash(before); ValidatePolicyRequest(kind, hash, source);
            // Rebuilds "after" from "before" and compares, so a caller cannot pass extra changes
            // through to the helper.
            if (!SamePolicy(after, BuildPolicy(kind, before, source))) throw new System.IO.IOException("Запрошены посторонние изменения политики браузера.");
            using (new ReceiptGuard()) {
                // Aborts if the per-user value no longer equals "before", which protects changes
                // made by others since it was read.
                using (var currentUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPolicyPath(kind)))
                    if (!SamePolicy(before, DecodePolicy(currentUser == null ? null : currentUser.GetValue("ExtensionSettings")))) throw new System.IO.IOException("Политика браузера изменилась во время настройки. Чужие изменения сохранены.");
                // The receipt is saved before the helper writes. If the write then fails, the
                // receipt's "written" value does not match the registry, and RemoveOwned later
                // counts that kind as preserved.
                RecordPolicy(kind, before, after); DoctorRepairPlan plan = null;
                // The plan carries the kind, the pre-change hash and the source; it is always
                // cleaned up in finally, even when the helper fails.
                try { plan = DoctorRepair.Prepare(new[] { "configure-browser-policy" }, null, null, CancellationToken.None, kind, hash, source);
                    var result = elevation.ApplyAsync(plan).GetAwaiter().GetResult(); if (!result.Success) throw new System.IO.IOException(result.Message ?? "Помощник не записал политику браузера."); }
                finally { DoctorRepair.Cleanup(plan); }
                // Success is confirmed only by re-reading the per-user value and finding it equal
                // to "after".
                using (var current = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPolicyPath(kind))) if (!SamePolicy(after, DecodePolicy(current == null ? null : current.GetValue("ExtensionSettings")))) throw new System.IO.IOException("Повторное чтение не подтвердило защищённую политику браузера.");
            }
        }
        /// <summary>
        /// Builds a path under HKEY_USERS as "SID\policy path" after the SID passes
        /// DoctorRepair.ValidOwner.
        /// </summary>
        internal static string OwnerRegistryPolicyPath(string ownerSid, string kind) { if (!DoctorRepair.ValidOwner(ownerSid)) throw new System.IO.IOException("Недопустимый владелец защищённой политики."); return ownerSid + "\\" + RegistryPolicyPath(kind); }
        /// <summary>
        /// Compared case-insensitively because the same local file can produce file URIs that
        /// differ only in letter case.
        /// </summary>
        internal static bool MatchesOwnerFirefoxSource(string source, string expected) { return string.Equals(source, expected, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The helper runs as another account, so it finds the owner's package through the owner's
        /// profile directory in the machine's ProfileList.
        /// </summary>
        private static string FirefoxSourceForOwner(string ownerSid) {
            if (!DoctorRepair.ValidOwner(ownerSid)) throw new System.IO.IOException("Не определён владелец локального пакета Firefox.");
            using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (var profile = machine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList\" + ownerSid)) {
                // The profile path must start with a drive letter, contain no CR, LF, NUL or '%',
                // and already be a full path, so no environment expansion or relative segment is
                // followed.
                var root = profile == null ? null : profile.GetValue("ProfileImagePath") as string; if (string.IsNullOrWhiteSpace(root) || !System.Text.RegularExpressions.Regex.IsMatch(root, @"^[A-Za-z]:\\") || root.IndexOfAny(new[] { '\r', '\n', '\0', '%' }) >= 0 || Path.GetFullPath(root) != root) throw new System.IO.IOException("Локальный профиль владельца Firefox не подтверждён.");
                // Produces the same URI form that ValidatePolicyRequest checks on the caller's
                // side.
                return new Uri(Path.Combine(root, "AppData\\Local\\DorroLixBridge\\components\\public-packages", "firefox-extension-" + DoctorFirefox.Package.Sha256 + ".xpi")).AbsoluteUri;
            }
        }
        internal static void ApplyPolicyElevated(DoctorRepairPlan plan) {
            // Exactly one action is accepted, either configure or remove; any other list is
            // refused.
            if (plan == null || plan.Actions == null || (!plan.Actions.SequenceEqual(new[] { "configure-browser-policy" }) && !plan.Actions.SequenceEqual(new[] { "remove-browser-policy" }))) throw new System.IO.IOException("Недопустимое действие защищённого модуля браузера.");
            if (plan.Actions.SequenceEqual(new[] { "remove-browser-policy" })) { RemovePolicyElevated(plan); return; }
            // The helper re-runs validation and the domain check itself instead of trusting the
            // plan's originator.
            ValidatePolicyRequest(plan.BrowserKind, plan.BrowserPolicyHash, plan.BrowserSource); if (!PolicySupported(plan.BrowserKind, DomainJoined())) throw new System.IO.IOException("Этот компьютер не поддерживает выбранную тихую политику браузера.");
            // For firefox, the requested source must be the package inside the owner's own
            // profile.
            if (plan.BrowserKind == "firefox" && !MatchesOwnerFirefoxSource(plan.BrowserSource, FirefoxSourceForOwner(plan.OwnerSid))) throw new System.IO.IOException("Пакет Firefox не принадлежит подтверждённому локальному профилю владельца.");
            string path = RegistryPolicyPath(plan.BrowserKind), id = TargetId(plan.BrowserKind);
            // Scans the owner's HKEY_USERS key and HKLM in both views. Any block throws. Configure
            // returns before requesting the helper when machine policy is a recognised deployment,
            // so any non-empty machine settings here means something appeared since, and the
            // helper stops.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
                foreach (bool machine in new[] { false, true })
            using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(machine ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.Users, view))
            using (var key = hive.OpenSubKey(machine ? path : OwnerRegistryPolicyPath(plan.OwnerSid, plan.BrowserKind))) { if (key == null) continue; var policy = DecodePolicy(key.GetValue("ExtensionSettings")); if (Blocked(policy, id) || System.Linq.Enumerable.Any(System.Linq.Enumerable.Concat(PolicyList(key, "ExtensionInstallBlocklist"), PolicyList(key, "ExtensionInstallBlacklist")), entry => entry == "*" || entry == id)) throw new System.IO.IOException("Организация запретила это расширение. Ограничение не изменено."); if (machine && policy.Count > 0) throw new System.IO.IOException("Во время настройки появилась политика компьютера. Она не изменена."); }
            // Writes only to the owner's key in the 64-bit view; CreateSubKey creates the key when
            // it is missing.
            using (var users = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, Microsoft.Win32.RegistryView.Registry64))
            using (var key = users.CreateSubKey(OwnerRegistryPolicyPath(plan.OwnerSid, plan.BrowserKind))) {
                // The hash is checked before building "after" and again just before writing, which
                // narrows the window for a concurrent change.
                var before = DecodePolicy(key.GetValue("ExtensionSettings")); if (PolicyHash(before) != plan.BrowserPolicyHash) throw new System.IO.IOException("Политика владельца изменилась до применения. Чужие изменения сохранены.");
                var after = BuildPolicy(plan.BrowserKind, before, plan.BrowserSource); if (PolicyHash(DecodePolicy(key.GetValue("ExtensionSettings"))) != plan.BrowserPolicyHash) throw new System.IO.IOException("Политика владельца изменилась перед записью. Чужие изменения сохранены.");
                // Firefox gets a one-line multi-string and the other kinds a plain string;
                // DecodePolicy reads both forms.
                if (plan.BrowserKind == "firefox") key.SetValue("ExtensionSettings", new[] { WireJson.Encode(after) }, Microsoft.Win32.RegistryValueKind.MultiString); else key.SetValue("ExtensionSettings", WireJson.Encode(after), Microsoft.Win32.RegistryValueKind.String);
                // Reads the value back and requires structural equality with what was written.
                if (!SamePolicy(after, DecodePolicy(key.GetValue("ExtensionSettings")))) throw new System.IO.IOException("Защищённая политика не прошла повторную проверку.");
            }
        }
        /// <summary>
        /// Helper side of removal: the owner's current policy must still hash to the plan value,
        /// and the target entry must still look like this program's own force-install.
        /// </summary>
        private static void RemovePolicyElevated(DoctorRepairPlan plan) {
            ValidateRemovalRequest(plan.BrowserKind, plan.BrowserPolicyHash, plan.BrowserHadOriginal, plan.BrowserRestoreEntry);
            string path = RegistryPolicyPath(plan.BrowserKind), id = TargetId(plan.BrowserKind);
            using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, Microsoft.Win32.RegistryView.Registry64))
            using (var key = hive.OpenSubKey(OwnerRegistryPolicyPath(plan.OwnerSid, plan.BrowserKind), true)) {
                // A missing key means the state has moved on since the plan was made, so nothing
                // is created.
                if (key == null) throw new System.IO.IOException("Политика владельца изменилась перед удалением.");
                var current = DecodePolicy(key.GetValue("ExtensionSettings")); if (PolicyHash(current) != plan.BrowserPolicyHash) throw new System.IO.IOException("Политика владельца изменилась перед удалением. Чужие изменения сохранены.");
                object rawValue; if (!current.TryGetValue(id, out rawValue) || !(rawValue is System.Collections.Generic.Dictionary<string, object>)) throw new System.IO.IOException("Собственная запись политики больше не найдена.");
                // An entry counts as owned only if it is force_installed and its source is
                // ChromeUpdate or, for firefox, the owner's local package; anything else is left
                // in place.
                var settings = (System.Collections.Generic.Dictionary<string, object>)rawValue; string owner_source = plan.BrowserKind == "firefox" ? FirefoxSourceForOwner(plan.OwnerSid) : ChromeUpdate; string source = DoctorData.Text(settings, plan.BrowserKind == "firefox" ? "install_url" : "update_url"); bool owned_source = plan.BrowserKind == "firefox" ? MatchesOwnerFirefoxSource(source, owner_source) : source == owner_source; if (DoctorData.Text(settings, "installation_mode") != "force_installed" || !owned_source) throw new System.IO.IOException("Текущая запись не является собственной политикой DorroLix. Она сохранена.");
                // Passes the current entry itself as the written value, so this step builds the
                // restored map with the original put back or the entry removed.
                object original = plan.BrowserHadOriginal ? DecodePolicy(plan.BrowserRestoreEntry) : null; System.Collections.Generic.Dictionary<string, object> restored; if (!RestoreEntry(current, id, plan.BrowserHadOriginal, original, rawValue, out restored)) throw new System.IO.IOException("Целевая запись изменилась перед восстановлением.");
                // Re-hashes just before writing so a change made in between is preserved.
                if (PolicyHash(DecodePolicy(key.GetValue("ExtensionSettings"))) != plan.BrowserPolicyHash) throw new System.IO.IOException("Политика владельца изменилась перед записью. Чужие изменения сохранены.");
                // An empty result deletes the value (no error if it is already gone); otherwise it
                // is written in the same value kind that configuration uses.
                if (restored.Count == 0) key.DeleteValue("ExtensionSettings", false); else if (plan.BrowserKind == "firefox") key.SetValue("ExtensionSettings", new[] { WireJson.Encode(restored) }, Microsoft.Win32.RegistryValueKind.MultiString); else key.SetValue("ExtensionSettings", WireJson.Encode(restored), Microsoft.Win32.RegistryValueKind.String);
                if (!SamePolicy(restored, DecodePolicy(key.GetValue("ExtensionSettings")))) throw new System.IO.IOException("Восстановление собственной политики не прошло повторную проверку.");
            }
        }
        private static void RecordPolicy(string kind, System.Collections.Generic.Dictionary<string, object> before, System.Collections.Generic.Dictionary<string, object> after) {
            // Keeps one receipt per kind. If "before" already holds exactly what an earlier
            // receipt wrote, that receipt's original is kept. Example: the first run had no entry,
            // so hadOriginal is false; a second run sees its own entry and still records false, so
            // removal deletes the entry instead of restoring this program's own earlier write.
            if (!System.Linq.Enumerable.Contains(new[] { "chrome", "gost", "firefox", "edge", "yandex" }, kind)) throw new System.IO.IOException("Неизвестная политика браузера."); string id = TargetId(kind); object original; bool had = before.TryGetValue(id, out original); object written; if (!after.TryGetValue(id, out written) || !(written is System.Collections.Generic.Dictionary<string, object>)) throw new System.IO.IOException("Не подготовлена целевая политика расширения."); var wrapper = Receipts(); var entries = System.Linq.Enumerable.ToList(DoctorData.Rows(wrapper, "entries")); var old = System.Linq.Enumerable.FirstOrDefault(entries, item => DoctorData.Text(item, "kind") == kind); if (old != null) { object oldWritten; if (had && old.TryGetValue("written", out oldWritten) && SamePolicy(original, oldWritten)) { had = DoctorData.Flag(old, "hadOriginal"); old.TryGetValue("original", out original); } entries.Remove(old); } entries.Add(new System.Collections.Generic.Dictionary<string, object> { { "kind", kind }, { "id", id }, { "hadOriginal", had }, { "original", had ? original : null }, { "written", written } }); wrapper["entries"] = entries; SaveReceipts(wrapper);
        }
        /// <summary>
        /// Holds the per-user receipt mutex for the whole removal, so configuration cannot rewrite
        /// receipts midway.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> RemoveOwned() {
            using (new ReceiptGuard()) {
                return RemoveOwnedCore();
            }
        }

        private static System.Collections.Generic.Dictionary<string, object> RemoveOwnedCore() {
            // Starts all four counters at zero and returns them unchanged when no receipt file
            // exists.
            var result = new System.Collections.Generic.Dictionary<string, object> { { "removed", 0 }, { "restored", 0 }, { "preserved", 0 }, { "failed", 0 } }; if (!File.Exists(ReceiptPath)) return result; var wrapper = Receipts(); var errors = new System.Collections.Generic.List<string>();
            // Each kind is handled independently; an error is recorded under its kind and the loop
            // moves on.
            foreach (var entry in DoctorData.Rows(wrapper, "entries")) { string kind = DoctorData.Text(entry, "kind"); try { using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)) using (var key = hive.OpenSubKey(RegistryPolicyPath(kind))) {
                // A missing key, or an entry that no longer equals what was written, counts as
                // preserved and is not touched.
                if (key == null) { result["preserved"] = (int)result["preserved"] + 1; continue; } var policy = DecodePolicy(key.GetValue("ExtensionSettings")); object original; entry.TryGetValue("original", out original); object written; entry.TryGetValue("written", out written); System.Collections.Generic.Dictionary<string, object> restored; bool had = DoctorData.Flag(entry, "hadOriginal"); if (!RestoreEntry(policy, TargetId(kind), had, original, written, out restored)) { result["preserved"] = (int)result["preserved"] + 1; continue; }
                // A missing elevation throws inside the per-kind try, so it is recorded as an
                // error rather than aborting the loop. After the helper runs, the re-read must
                // show the original restored or, when there was none, the entry absent.
                var elevation = DoctorElevation.Active; if (elevation == null) throw new System.IO.IOException("Для удаления защищённой политики нужно одно подтверждение администратора Windows."); DoctorRepairPlan plan = null; try { plan = DoctorRepair.Prepare(new[] { "remove-browser-policy" }, null, null, CancellationToken.None, kind, PolicyHash(policy), null, had, had ? WireJson.Encode(original) : null); var applied = elevation.ApplyAsync(plan).GetAwaiter().GetResult(); if (!applied.Success) throw new System.IO.IOException(applied.Message ?? "Помощник не восстановил собственную политику."); } finally { DoctorRepair.Cleanup(plan); } var read = DecodePolicy(key.GetValue("ExtensionSettings")); object currentAfter; if (!(had ? read.TryGetValue(TargetId(kind), out currentAfter) && SamePolicy(currentAfter, original) : !read.ContainsKey(TargetId(kind)))) throw new System.IO.IOException("Повторное чтение не подтвердило удаление собственной политики."); string counter = had ? "restored" : "removed"; result[counter] = (int)result[counter] + 1;
            } } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is ArgumentException || error is InvalidOperationException) { errors.Add(kind + ": " + error.GetType().Name); } }
            // The diagnostic summary is written whenever a receipt existed, including after
            // failures, next to the receipt file and with the same link checks.
            result["failed"] = errors.Count; result["errors"] = errors; string diagnostic = Path.Combine(Path.GetDirectoryName(ReceiptPath), "diagnostics", "browser-policy-removal.json"); DoctorPackages.RejectLinks(diagnostic); Directory.CreateDirectory(Path.GetDirectoryName(diagnostic)); DoctorPackages.RejectLinks(diagnostic); JsonFile.AtomicWrite(diagnostic, System.Text.Encoding.UTF8.GetBytes(WireJson.Encode(result))); if (Environment.OSVersion.Platform == PlatformID.Win32NT) PrivateFiles.Restrict(diagnostic, false);
            // On any error the receipt is kept so removal can be retried; only full success
            // reaches the delete.
            if (errors.Count > 0) throw new System.IO.IOException("Не удалось полностью восстановить собственные политики браузера. Квитанция сохранена; удаление данных следует повторить после исправления ошибки.");
            // Deleting the receipt also drops the entries counted as preserved.
            DoctorPackages.RejectLinks(ReceiptPath); File.Delete(ReceiptPath); return result;
        }
        /// <summary>
        /// One policy location as read by Sources: Machine is true for HKLM, BlockedIds merges both
        /// block-list names, and ForcedSources holds "id;url" forcelist entries.
        /// </summary>
        internal sealed class PolicySource {
            internal bool Machine;
            internal System.Collections.Generic.Dictionary<string, object> Settings = new System.Collections.Generic.Dictionary<string, object>();
            internal string[] BlockedIds = new string[0];
            internal string[] ForcedSources = new string[0];
        }
        /// <summary>
        /// The constant hash code makes every value collide, so equality rests entirely on
        /// SamePolicy; SequenceEqual calls only Equals.
        /// </summary>
        private sealed class PolicyEquality : System.Collections.Generic.IEqualityComparer<object> { public bool Equals(object a, object b) { return DoctorBrowserQuiet.SamePolicy(a, b); } public int GetHashCode(object value) { return 0; } }
        private static void Configure(string kind, Action<string> progress) {
            // Firefox configuration is delegated elsewhere.
            if (kind == "firefox") { DoctorFirefox.ConfigurePolicy(progress); return; }
            string path = PolicyPath(kind), id = "pfhgbfnnjiafkhfdkmpiflachepdcjod"; bool existingProtectedPreserved = false;
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view)) using (var policy = root.OpenSubKey(path)) {
                // Kinds are checked across both hives and both views; keys that do not exist are
                // skipped.
                if (policy == null) continue;
                var current = DecodePolicy(policy.GetValue("ExtensionSettings"));
                if (Blocked(current, id)) throw new System.IO.IOException("Расширение запрещено политикой организации. Ограничение не изменено.");
                // Any block list value equal to "*" or the target ID stops configuration; unlike
                // PolicyList, this read has no 4096-name cap.
                using (var blocked = policy.OpenSubKey("ExtensionInstallBlocklist")) if (blocked != null && System.Linq.Enumerable.Any(blocked.GetValueNames(), name => System.Linq.Enumerable.Contains(new[] { "*", id }, blocked.GetValue(name) as string))) throw new System.IO.IOException("Организация запретила установку расширения. Список запретов не изменён.");
                using (var blocked = policy.OpenSubKey("ExtensionInstallBlacklist")) if (blocked != null && System.Linq.Enumerable.Any(blocked.GetValueNames(), name => System.Linq.Enumerable.Contains(new[] { "*", id }, blocked.GetValue(name) as string))) throw new System.IO.IOException("Организация запретила установку расширения. Список запретов не изменён.");
                // Non-empty machine settings are either a recognised deployment, which is left as
                // is, or an organisation's policy, which stops configuration.
                if (hive == Microsoft.Win32.RegistryHive.LocalMachine && current.Count > 0) {
                    if (RecognizedDeployment(new PolicySource { Settings = current }, kind, File.Exists)) { existingProtectedPreserved = true; continue; }
                    throw new System.IO.IOException("Расширениями управляет политика компьютера. Изменение должен выполнить администратор организации; политика компьютера не изменена.");
                }
            }
            // A recognised machine deployment means nothing is written per user.
            if (existingProtectedPreserved) return;
            // Reads the per-user value through the default view to build "before" and "after" for
            // the receipt and helper handshake.
            using (var peruser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path)) { var before = DecodePolicy(peruser == null ? null : peruser.GetValue("ExtensionSettings")); var after = ForcePolicy(before, id, ChromeUpdate); SetOwnedPolicy(kind, before, after); }
        }
        /// <summary>
        /// Pending reports a prepared change whose readiness is not yet confirmed; Unavailable
        /// reports that nothing was changed.
        /// </summary>
        private static DoctorRepairResult Pending(string reason, string message) { return new DoctorRepairResult { Pending = true, PendingReason = reason, Message = message }; }
        private static DoctorRepairResult Unavailable(string reason, string message) { return new DoctorRepairResult { Pending = false, Success = false, PendingReason = reason, Message = message }; }
        /// <summary>
        /// Checks, in order, a valid kind, current readiness and platform support, then configures
        /// and re-observes. The configure, observe and domain hooks can be replaced, and exceptions
        /// from configuration propagate to the caller.
        /// </summary>
        internal static DoctorRepairResult Run(System.Collections.Generic.Dictionary<string, object> snapshot, Action<string> progress = null, Func<System.Collections.Generic.Dictionary<string, object>> observe = null, Func<bool> domain = null, Action<string, Action<string>> configure = null) {
            string kind = DoctorData.Text(snapshot, "kind"); string name = DoctorBrowserCatalog.Name(kind);
            if (!DoctorBrowserCatalog.Valid(kind)) return Unavailable("browser-policy-unavailable", "Браузер не определён. Тихая настройка расширения не выполнялась; окна браузера не открывались.");
            if (Ready(snapshot, kind)) return new DoctorRepairResult { Success = true, Message = name + ": официальное расширение уже включено. Окна браузера не открывались." };
            // The join state is queried for every kind here, unlike in Observe.
            bool joined = (domain ?? DomainJoined)();
            if (!PolicySupported(kind, joined)) {
                if (kind == "edge") return Unavailable("browser-consent-required", "Microsoft Edge на этом компьютере не подключён к домену Active Directory. Автоматическое включение расширения КриптоПро из Chrome Web Store здесь ограничено браузером. Нативный плагин устанавливается тихо; подтверждение расширения выполняется при обычном использовании браузера. Окна не открывались.");
                if (kind == "yandex") return Unavailable("browser-consent-required", "Обычный Яндекс Браузер запрещает принудительную установку расширений без подтверждения пользователя. Для тихой установки нужна управляемая корпоративная версия. Нативный плагин устанавливается тихо; готовность расширения пока не подтверждена. Окна не открывались.");
                return Unavailable("browser-policy-unavailable", name + ": поддерживаемый способ полностью тихого включения расширения не подтверждён. Готовность браузера не заявлена; окна и защищённые настройки профиля не изменялись.");
            }
            if (progress != null) progress("Подготавливаю официальную политику расширения без открытия браузера…");
            (configure ?? Configure)(kind, progress);
            // Success is claimed only when a fresh snapshot reports the extension enabled;
            // otherwise the result is pending until the browser applies the policy.
            if (Ready((observe ?? DoctorBrowser.Snapshot)(), kind)) return new DoctorRepairResult { Success = true, Message = name + ": повторное чтение подтвердило включение официального расширения. Окна браузера не открывались.", Done = { "install-browser-extension" } };
            return Pending("browser-policy-application", name + ": тихая настройка подготовлена. Установка и включение будут проверены после применения политики при обычном запуске браузера; сейчас готовность ещё не подтверждена. Браузер не запускался и не перезапускался.");
        }
        private sealed class ReceiptGuard : IDisposable {
            private readonly Mutex mutex;
            internal ReceiptGuard() {
                // The name is scoped to the local session and the user's SID, so each user's
                // receipt operations serialise separately.
                mutex = new Mutex(false, "Local\\DorroLixBrowserPolicyReceipt-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value);
                bool owned = false;
                // Waits up to 15 seconds; an abandoned mutex still grants ownership, so a crashed
                // earlier holder does not block further work.
                try { owned = mutex.WaitOne(15000); } catch (AbandonedMutexException) { owned = true; }
                // On timeout the handle is disposed before throwing, so no unowned mutex leaks.
                if (!owned) { mutex.Dispose(); throw new System.IO.IOException("Другая операция изменяет квитанцию браузера. Повторите после её завершения."); }
            }
            /// <summary>
            /// ReleaseMutex must run on the thread that acquired it; callers keep the guarded work
            /// synchronous for that reason.
            /// </summary>
            public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
        }
    }
}
