/*
 * Inspects and configures the Firefox signing extension. Profile finds the default profile
 * directory from installs.ini, then from profiles.ini. Snapshot builds a dictionary report from
 * that profile's extensions.json and the native-messaging host registration, and Install passes it
 * to DoctorBrowserQuiet through DoctorBrowser.Observe. ConfigurePolicy checks existing user and
 * machine ExtensionSettings policies and, when none blocks or owns the extension, writes a user
 * policy that force-installs it from a locally downloaded package.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Collections;
using Microsoft.Win32;

namespace DorroLix {
    internal static class DoctorFirefox {
        internal const string Id = "ru.cryptopro.nmcades@cryptopro.ru";
        internal const string Installer = "https://www.cryptopro.ru/sites/default/files/products/cades/extensions/firefox_cryptopro_extension_latest.xpi";

        /// <summary>
        /// Returns the full path of an existing profile directory, or null when neither ini file
        /// yields one.
        /// </summary>
        internal static string Profile(string root) {
            string iniPath = Path.Combine(root, "installs.ini");
            // installs.ini takes priority, and its first Default= entry that resolves to an
            // existing directory wins. Absolute and UNC values are skipped; the rest are resolved
            // against root.
            if (File.Exists(iniPath)) foreach (string rawLine in File.ReadLines(iniPath)) { string line = rawLine.Trim(); if (!line.StartsWith("Default=")) continue; string value = line.Substring(8); if (Path.IsPathRooted(value) || value.StartsWith("\\\\")) continue; string candidate = Path.GetFullPath(Path.Combine(root, value.Replace('/', Path.DirectorySeparatorChar))); if (Directory.Exists(candidate)) return candidate; }
            string path = Path.Combine(root, "profiles.ini");
            if (!File.Exists(path)) return null;
            // State for the section being read; each "[" header flushes the previous section into
            // profiles through add.
            string current = null; bool relative = true; bool preferred = false;
            List<Tuple<string,bool>> profiles = new List<Tuple<string,bool>>();
            // Relative paths are resolved against root. Any result that is not rooted, is UNC, or
            // does not exist is dropped.
            Action add = delegate { if (current == null) return; string target = relative ? Path.GetFullPath(Path.Combine(root, current.Replace('/', Path.DirectorySeparatorChar))) : current; if (!Path.IsPathRooted(target) || target.StartsWith("\\\\") || !Directory.Exists(target)) return; profiles.Add(Tuple.Create(target, preferred)); };
            // The "[end]" sentinel flushes the last section, which has no header after it.
            foreach (string rawLine in File.ReadLines(path).Concat(new[] { "[end]" })) { string line = rawLine.Trim(); if (line.StartsWith("[")) { add(); current = null; relative = true; preferred = false; } else if (line.StartsWith("Path=")) current = line.Substring(5); else if (line == "IsRelative=0") relative = false; else if (line == "Default=1") preferred = true; }
            // OrderByDescending is stable, so a Default=1 profile wins and otherwise the first
            // listed one does. For example, a/ followed by b/ with Default=1 gives b/.
            return profiles.OrderByDescending(delegate(Tuple<string,bool> p) { return p.Item2; }).Select(delegate(Tuple<string,bool> p) { return p.Item1; }).FirstOrDefault();
        }

        internal static Dictionary<string, object> Snapshot() {
            string profile = Profile(DoctorBrowserCatalog.DataRoot("firefox"));
            List<Dictionary<string, object>> extensions = new List<Dictionary<string, object>>();
            bool installed = false, enabled = false;
            // If extensions.json lists the id more than once, the last entry decides. Enabled
            // requires active and neither user- nor app-disabled.
            if (profile != null) foreach (Dictionary<string, object> addon in DoctorData.Rows(DoctorBrowser.Read(Path.Combine(profile, "extensions.json")) ?? new Dictionary<string, object>(), "addons")) if (DoctorData.Text(addon, "id", "") == Id) { installed = true; enabled = DoctorData.Flag(addon, "active") && !DoctorData.Flag(addon, "userDisabled") && !DoctorData.Flag(addon, "appDisabled"); }
            // "registered" simply repeats "installed".
            extensions.Add(new Dictionary<string, object>{{"id",Id},{"installed",installed},{"registered",installed},{"enabled",enabled}});
            // The profile is reported by its directory name, or "Default" when no profile was
            // found.
            return new Dictionary<string, object>{{"kind","firefox"},{"name","Mozilla Firefox"},{"code","0x00000000"},{"profile",profile == null ? "Default" : Path.GetFileName(profile)},{"nativeHostRegistered",NativeHost()},{"extensions",extensions}};
        }

        private static bool NativeHost() {
            // Views are tried in this order, and the first key with a non-empty default value
            // decides the result; a bad path there returns false instead of trying the next view.
            Tuple<RegistryHive,RegistryView>[] views = new[] { Tuple.Create(RegistryHive.CurrentUser,RegistryView.Registry64), Tuple.Create(RegistryHive.LocalMachine,RegistryView.Registry32), Tuple.Create(RegistryHive.LocalMachine,RegistryView.Registry64) };
            foreach (Tuple<RegistryHive,RegistryView> view in views) using (RegistryKey root = RegistryKey.OpenBaseKey(view.Item1, view.Item2))
            using (RegistryKey key = root.OpenSubKey("Software\\Mozilla\\NativeMessagingHosts\\ru.cryptopro.nmcades")) {
                if (key == null) continue;
                object value = key.GetValue("");
                if (value == null || value is string && ((string)value).Length == 0) continue;
                string file = value as string; if (string.IsNullOrWhiteSpace(file) || !Path.IsPathRooted(file) || file.StartsWith("\\\\") || !File.Exists(file)) return false;
                return ValidNativeManifest(DoctorBrowser.Read(file), file, File.Exists);
            }
            return false;
        }
        /// <summary>
        /// Requires the expected host name, stdio type, an existing executable path and the
        /// extension id in allowed_extensions. A relative path is resolved against the manifest's
        /// own directory. The exists check is passed in, so the caller chooses how existence is
        /// tested.
        /// </summary>
        internal static bool ValidNativeManifest(Dictionary<string, object> manifest, string file, Func<string,bool> exists) {
            if (manifest == null || DoctorData.Text(manifest, "name", "") != "ru.cryptopro.nmcades" || DoctorData.Text(manifest, "type", "") != "stdio") return false;
            string hostPath = DoctorData.Text(manifest, "path", "");
            if (string.IsNullOrWhiteSpace(hostPath)) return false;
            if (!Path.IsPathRooted(hostPath)) hostPath = Path.Combine(Path.GetDirectoryName(file), hostPath);
            if (hostPath.StartsWith("\\\\") || !exists(hostPath)) return false;
            object raw;
            // Strings are excluded because a string is itself IEnumerable of characters.
            if (manifest.TryGetValue("allowed_extensions", out raw) && raw is System.Collections.IEnumerable && !(raw is string)) return System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)raw).Any(id => id is string && (string)id == Id);
            return false;
        }
        internal static string AddonPackage(Action<string> progress, System.Threading.CancellationToken cancel) {
            // Converts the path returned by PublicAsset into an absolute URI string, the form
            // written to install_url below.
            return new Uri(DoctorPackages.PublicAsset(Package, ".xpi", progress, cancel)).AbsoluteUri;
        }

        internal static readonly DoctorPackage Package = new DoctorPackage("firefox-extension", "Расширение КриптоПро для Firefox", Installer, 76880L, "3df7ee8c7d655921abce942befc2bfd6e0ddcf9179e6173d72e35083844cc0e7", null, null);
        internal static DoctorRepairResult Install(Action<string> progress) { return DoctorBrowserQuiet.Run(DoctorBrowser.Observe("firefox", Snapshot), progress, null, null, null); }
        internal static void ConfigurePolicy(Action<string> progress) {
            bool machineRecognized = false;
            // Scans all four hive/view combinations of existing Firefox policy before anything is
            // written.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) using (RegistryKey key = root.OpenSubKey(@"Software\Policies\Mozilla\Firefox")) {
                if (key == null) continue; Dictionary<string,object> policy = DoctorBrowserQuiet.DecodePolicy(key.GetValue("ExtensionSettings"));
                // A block found in any existing policy aborts at once and changes nothing.
                if (DoctorBrowserQuiet.Blocked(policy, Id)) throw new IOException("Расширение Firefox заблокировано политикой организации. Ограничение не изменено.");
                // A non-empty machine policy is accepted only if it is recognised as a deployment
                // of this extension; otherwise the method stops and leaves machine policy
                // untouched.
                if (hive == RegistryHive.LocalMachine && policy.Count > 0) {
                    if (DoctorBrowserQuiet.RecognizedDeployment(new DoctorBrowserQuiet.PolicySource{Settings=policy}, "firefox", File.Exists)) { machineRecognized = true; continue; }
                    throw new IOException("Расширениями Firefox управляет политика компьютера. Изменение должен выполнить администратор организации; политика компьютера не изменена.");
                }
            }
            // A recognised machine deployment already covers the extension, so no user policy is
            // written.
            if (machineRecognized) return;
            // The package is downloaded before the registry is touched, so a failed download
            // leaves policy unchanged.
            string xpi = AddonPackage(progress, System.Threading.CancellationToken.None);
            using (RegistryKey current = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Mozilla\Firefox")) {
                Dictionary<string,object> policy = DoctorBrowserQuiet.DecodePolicy(current == null ? null : current.GetValue("ExtensionSettings"));
                if (DoctorBrowserQuiet.Blocked(policy, Id)) throw new IOException("Расширение Firefox запрещено политикой организации. Ограничение не изменено.");
                // The existing entry is copied, so its other keys survive alongside the two values
                // set below.
                object old; Dictionary<string,object> entry = policy.TryGetValue(Id, out old) ? new Dictionary<string,object>((Dictionary<string,object>)old) : new Dictionary<string,object>();
                string source = DoctorData.Text(entry, "install_url", "");
                // An existing install_url is kept only if it already points at this package or at
                // the public installer address; any other source aborts.
                if (!string.IsNullOrWhiteSpace(source) && source != xpi && source != Installer) throw new IOException("Организация задала другой источник расширения Firefox. Существующая политика не изменена.");
                entry["installation_mode"] = "force_installed"; entry["install_url"] = xpi;
                // The old and new dictionaries are both passed, so SetOwnedPolicy receives the
                // policy as read alongside the intended one.
                Dictionary<string,object> next = new Dictionary<string,object>(policy); next[Id] = entry;
                DoctorBrowserQuiet.SetOwnedPolicy("firefox", policy, next);
            }
        }
    }
}
