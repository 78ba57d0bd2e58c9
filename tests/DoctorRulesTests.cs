/*
 * Doctor rules that decide without touching the system: which repair plans the elevated side
 * accepts, how browser extension policies are read, compared, built and validated, and how a
 * run's checks turn into its outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static DorroLix.DoctorBrowserQuiet;

namespace DorroLix {
    /// <summary>
    /// Checks the rules DoctorRepair.Validate applies to repair plans. It is handed the plan and
    /// the id the caller expects, and it refuses a plan by throwing IOException.
    /// </summary>
    public class RepairPlanTests {
        /// <summary>
        /// Sixty-four lowercase hex characters. The "csp-bad-hash" case passes the same text
        /// upper-cased and expects a refusal, so the hash format check is case-sensitive.
        /// </summary>
        const string Hash = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
        /// <summary>
        /// Each call gets a new 32-digit hyphen-free Guid as its id, a fixed owner SID and the
        /// current UTC time. That makes each plan valid until a test changes one field.
        /// </summary>
        static DoctorRepairPlan Plan(params string[] actions) {
            return new DoctorRepairPlan { Id = Guid.NewGuid().ToString("N"), OwnerSid = "S-1-5-21-1-2-3-1001", CreatedUtc = DateTime.UtcNow, Actions = actions };
        }
        /// <summary>
        /// A configure plan carries the ChromeUpdate source and no restore data. A removal plan
        /// carries no source but sets BrowserHadOriginal with a JSON restore entry. The refusal
        /// cases show that each of these fields must stay with its own action.
        /// </summary>
        static DoctorRepairPlan Policy(string action) {
            var plan = Plan(action); plan.BrowserKind = "chrome"; plan.BrowserPolicyHash = Hash;
            if (action == "configure-browser-policy") plan.BrowserSource = ChromeUpdate; else { plan.BrowserHadOriginal = true; plan.BrowserRestoreEntry = "{\"a\":1}"; }
            return plan;
        }

        [Fact]
        public void WellFormedPlansPassIncludingAfterTheRequestFileRoundTrip() {
            // A plan 19 minutes old still passes. The "stale" case refuses one 21 minutes old, so
            // the age limit lies between the two.
            var plan = Plan("recover-card", "install-usbip"); plan.CreatedUtc = DateTime.UtcNow.AddMinutes(-19);
            // The round trip through JsonFile must hand CreatedUtc back as a Utc-kind value,
            // because Validate refuses a Local-kind time (see "local-kind").
            var read = JsonFile.Decode<DoctorRepairPlan>(JsonFile.Encode(plan));
            Assert.Equal(DateTimeKind.Utc, read.CreatedUtc.Kind);
            DoctorRepair.Validate(read, plan.Id);
            // install-csp and install-cades may share a plan that carries a CspHash. install-csp
            // paired with upgrade-csp is refused by "csp-both".
            var csp = Plan("install-csp", "install-cades"); csp.CspHash = Hash;
            foreach (var valid in new[] { csp, Policy("configure-browser-policy"), Policy("remove-browser-policy"), Plan("remove-usbip-driver") }) DoctorRepair.Validate(valid, valid.Id);
        }

        [Theory]
        [InlineData("id-format")]
        [InlineData("id-differs")]
        [InlineData("no-actions")]
        [InlineData("duplicate")]
        [InlineData("unknown")]
        [InlineData("stale")]
        [InlineData("future")]
        [InlineData("local-kind")]
        [InlineData("owner")]
        [InlineData("policy-combined")]
        [InlineData("policy-csp-hash")]
        [InlineData("policy-restore-data")]
        [InlineData("policy-source")]
        [InlineData("removal-source")]
        [InlineData("removal-original")]
        [InlineData("stray-browser-data")]
        [InlineData("driver-combined")]
        [InlineData("csp-both")]
        [InlineData("csp-no-hash")]
        [InlineData("csp-bad-hash")]
        public void PlanBreakingARuleIsRefused(string rule) {
            // The starting plan is chosen by the rule's prefix. Rules starting with "policy" begin
            // from a valid configure plan, rules starting with "removal" from a valid removal
            // plan, and all others from a plain recover-card plan. That way each case breaks
            // exactly one rule.
            var plan = rule.StartsWith("policy") ? Policy("configure-browser-policy") : rule.StartsWith("removal") ? Policy("remove-browser-policy") : Plan("recover-card");
            // The expected id is captured before the switch. Only "id-format" and "id-differs"
            // change plan.Id or id, so every other case still passes matching ids.
            string id = plan.Id;
            switch (rule) {
                // The first character is dropped and '/' is appended to both the plan id and the
                // expected id. They still agree, so only the id's format can cause the refusal.
                case "id-format": id = plan.Id = plan.Id.Substring(1) + "/"; break;
                // The id here is well-formed but is not the plan's own id.
                case "id-differs": id = Guid.NewGuid().ToString("N"); break;
                case "no-actions": plan.Actions = new string[0]; break;
                case "duplicate": plan.Actions = new[] { "recover-card", "recover-card" }; break;
                case "unknown": plan.Actions = new[] { "format-disk" }; break;
                // Twenty-one minutes old is past the freshness limit; 19 minutes passed in the
                // round-trip test.
                case "stale": plan.CreatedUtc = DateTime.UtcNow.AddMinutes(-21); break;
                // A creation time two minutes in the future is refused as well.
                case "future": plan.CreatedUtc = DateTime.UtcNow.AddMinutes(2); break;
                // The clock value is the current UTC time, but it is marked Local, and the kind
                // alone causes the refusal.
                case "local-kind": plan.CreatedUtc = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Local); break;
                // Swapping in a SID other than the one Plan sets is refused.
                case "owner": plan.OwnerSid = "S-1-5-18"; break;
                // A browser policy action may not share a plan with any other action.
                case "policy-combined": plan.Actions = new[] { "configure-browser-policy", "recover-card" }; break;
                // A CSP hash is refused on a plan that has no CSP action.
                case "policy-csp-hash": plan.CspHash = Hash; break;
                // Restore data is refused on a configure plan.
                case "policy-restore-data": plan.BrowserRestoreEntry = "{}"; break;
                // A configure plan must name ChromeUpdate as its source, not any other URL.
                case "policy-source": plan.BrowserSource = "https://example.invalid/crx"; break;
                // A removal plan may not carry a source at all.
                case "removal-source": plan.BrowserSource = ChromeUpdate; break;
                // The restore entry of a removal plan must parse as JSON.
                case "removal-original": plan.BrowserRestoreEntry = "{not json"; break;
                // Browser fields are refused on a plan that has no browser action.
                case "stray-browser-data": plan.BrowserKind = "chrome"; break;
                // Driver removal, like browser policy, must stand alone in a plan.
                case "driver-combined": plan.Actions = new[] { "remove-usbip-driver", "recover-card" }; break;
                case "csp-both": plan.Actions = new[] { "install-csp", "upgrade-csp" }; plan.CspHash = Hash; break;
                // upgrade-csp without a CspHash is refused.
                case "csp-no-hash": plan.Actions = new[] { "upgrade-csp" }; break;
                case "csp-bad-hash": plan.Actions = new[] { "install-csp" }; plan.CspHash = Hash.ToUpperInvariant(); break;
            }
            // Every broken rule must be reported the same way, as an IOException from Validate.
            Assert.Throws<IOException>(() => DoctorRepair.Validate(plan, id));
        }
    }

    /// <summary>
    /// Calls the static helpers of DoctorBrowserQuiet, which the using static directive brings into
    /// scope. They read, compare, build and validate extension policy maps and browser snapshots.
    /// </summary>
    public class BrowserPolicyTests {
        const string C = "pfhgbfnnjiafkhfdkmpiflachepdcjod", F = "ru.cryptopro.nmcades@cryptopro.ru";
        const string FirefoxPublic = "https://www.cryptopro.ru/sites/default/files/products/cades/extensions/firefox_cryptopro_extension_latest.xpi";
        /// <summary>
        /// A forced-install entry for the ChromeUpdate source, in the single-quote form that Json
        /// converts.
        /// </summary>
        static readonly string Forced = "{'installation_mode':'force_installed','update_url':'" + ChromeUpdate + "'}";
        /// <summary>Policy JSON written with single quotes; C and F stand for the two extension ids.</summary>
        static Dictionary<string, object> Json(string text) { return WireJson.Decode(text.Replace('\'', '"').Replace("\"C\"", "\"" + C + "\"").Replace("\"F\"", "\"" + F + "\"")); }
        /// <summary>
        /// Builds a browser snapshot with a kind, a code string and one extension entry. The
        /// defaults are code 0x00000000, extension C and enabled. The readiness tests change one of
        /// these at a time.
        /// </summary>
        static Dictionary<string, object> Snapshot(string kind, string code = "0x00000000", string id = C, bool enabled = true) {
            return Json("{'kind':'" + kind + "','code':'" + code + "','extensions':[{'id':'" + id + "','enabled':" + (enabled ? "true" : "false") + "}]}");
        }
        /// <summary>
        /// Every refusal in these helpers is expected as an IOException.
        /// </summary>
        static void Refused(Action action) { Assert.Throws<IOException>(action); }

        [Fact]
        public void PolicyValueDecodesOnlyKnownShapesAndBlocksByWildcardOrId() {
            // A null or blank policy value decodes to an empty map rather than being refused.
            Assert.Empty(DecodePolicy(null));
            Assert.Empty(DecodePolicy(" "));
            // A string array decodes the same as the text its elements make when joined. Here the
            // two pieces together form the C entry.
            Assert.True(SamePolicy(Json("{'C':" + Forced + "}"), DecodePolicy(new[] { "{\"" + C + "\":", Forced.Replace('\'', '"') + "}" })));
            // Any other value type, such as an int, is refused, and so is text that is not JSON.
            Refused(() => DecodePolicy(42));
            Refused(() => DecodePolicy("{not json"));

            // A wildcard entry set to blocked, or the extension's own entry set to removed, both
            // count as blocked.
            Assert.True(Blocked(Json("{'*':{'installation_mode':'blocked'}}"), C));
            Assert.True(Blocked(Json("{'C':{'installation_mode':'removed'}}"), C));
            // Blocking a different id does not block C when the wildcard allows installs.
            Assert.False(Blocked(Json("{'*':{'installation_mode':'allowed'},'other':{'installation_mode':'blocked'}}"), C));
            // A wildcard value that is not a map is refused rather than guessed at.
            Refused(() => Blocked(Json("{'*':'blocked'}"), C));
        }

        [Fact]
        public void ForcedEntryIsBuiltOnlyFromTheOfficialSourceWithoutTouchingOthers() {
            var before = Json("{'other':{'installation_mode':'allowed'},'C':{'toolbar_pin':'force_pinned'}}");
            // The forced entry is merged into the map. The "other" entry and the existing
            // toolbar_pin key of C's entry survive, and installation_mode and update_url are
            // added.
            var after = ForcePolicy(before, C, ChromeUpdate);
            Assert.True(SamePolicy(after, Json("{'other':{'installation_mode':'allowed'},'C':{'toolbar_pin':'force_pinned','installation_mode':'force_installed','update_url':'" + ChromeUpdate + "'}}")));
            // The input map is left unchanged: ForcePolicy writes into a new structure.
            Assert.False(((Dictionary<string, object>)before[C]).ContainsKey("installation_mode"));
            // Only ChromeUpdate is accepted as the source. ForcePolicy also refuses an id other
            // than C, a wildcard block, and an existing C entry that points to a different update
            // URL.
            Refused(() => ForcePolicy(before, C, "https://example.invalid/crx"));
            Refused(() => ForcePolicy(before, "other", ChromeUpdate));
            Refused(() => ForcePolicy(Json("{'*':{'installation_mode':'blocked'}}"), C, ChromeUpdate));
            Refused(() => ForcePolicy(Json("{'C':{'update_url':'https://example.invalid/crx'}}"), C, ChromeUpdate));

            // An existing entry pointing at the public package has its install_url replaced with
            // the local file URL.
            var firefox = BuildPolicy("firefox", Json("{'F':{'install_url':'" + FirefoxPublic + "'}}"), "file:///C:/p/x.xpi");
            Assert.Equal("file:///C:/p/x.xpi", ((Dictionary<string, object>)firefox[F])["install_url"]);
            // An entry that points elsewhere, or one that is blocked, is refused instead of being
            // overwritten.
            Refused(() => BuildPolicy("firefox", Json("{'F':{'install_url':'https://example.invalid/x.xpi'}}"), "file:///C:/p/x.xpi"));
            Refused(() => BuildPolicy("firefox", Json("{'F':{'installation_mode':'blocked'}}"), "file:///C:/p/x.xpi"));
        }

        [Fact]
        public void PoliciesCompareStructurallyAndRestoreOnlyOwnWrites() {
            // Key order is ignored and 1 equals 1.0. Array order, value type (the string "1"
            // against the number 1), null against an empty map, and extra keys all make two
            // policies differ.
            Assert.True(SamePolicy(Json("{'a':1,'b':{'c':[1,'x']}}"), Json("{'b':{'c':[1.0,'x']},'a':1}")));
            Assert.False(SamePolicy(Json("{'c':[1,2]}"), Json("{'c':[2,1]}")));
            Assert.False(SamePolicy(Json("{'a':'1'}"), Json("{'a':1}")));
            Assert.False(SamePolicy(null, new Dictionary<string, object>()));
            Assert.False(SamePolicy(Json("{'a':1}"), Json("{'a':1,'b':2}")));
            // The hash ignores key order at every nesting level, so two maps that compare equal
            // also hash equal.
            Assert.Equal(PolicyHash(Json("{'b':1,'a':{'y':2,'x':3}}")), PolicyHash(Json("{'a':{'x':3,'y':2},'b':1}")));
            Assert.NotEqual(PolicyHash(Json("{'a':1}")), PolicyHash(Json("{'a':2}")));

            // The current map holds exactly what was written under C, plus an unrelated "other"
            // entry that must survive any restore.
            var written = Json(Forced); var original = Json("{'installation_mode':'allowed'}");
            var current = new Dictionary<string, object> { { C, Json(Forced) }, { "other", 1 } };
            Dictionary<string, object> restored;
            // When an original existed, the original object itself is put back under C and the
            // call returns true.
            Assert.True(RestoreEntry(current, C, true, original, written, out restored));
            Assert.Same(original, restored[C]);
            // Without an original, C's entry is removed, leaving only "other".
            Assert.True(RestoreEntry(current, C, false, null, written, out restored));
            Assert.Equal(new[] { "other" }, restored.Keys);
            // If C no longer holds what was written, nothing is restored, the call returns false
            // and restored is null. Someone else's later change is left in place.
            Assert.False(RestoreEntry(new Dictionary<string, object> { { C, original } }, C, false, null, written, out restored));
            Assert.Null(restored);
            // An absent entry also returns false.
            Assert.False(RestoreEntry(new Dictionary<string, object>(), C, false, null, written, out restored));
            // Restoring an id other than C is refused, and so is an original that is not a map.
            Refused(() => RestoreEntry(current, "other", false, null, written, out restored));
            Refused(() => RestoreEntry(current, C, true, "not a map", written, out restored));
        }

        [Fact]
        public void HelperRequestsCarryOnlyKnownKindsHashesAndSources() {
            // Sixty-four lowercase hex characters, the one hash shape accepted.
            string hash = new string('a', 64);
            // The "gost" kind is accepted with ChromeUpdate; "opera" is not a known kind.
            ValidatePolicyRequest("gost", hash, ChromeUpdate);
            // The only firefox source accepted is a local file URL under public-packages whose
            // file name carries DoctorFirefox.Package.Sha256.
            string package = "file:///C:/Users/u/AppData/Local/DorroLixBridge/components/public-packages/firefox-extension-" + DoctorFirefox.Package.Sha256 + ".xpi";
            ValidatePolicyRequest("firefox", hash, package);
            Refused(() => ValidatePolicyRequest("opera", hash, ChromeUpdate));
            // Upper-case hex and a null hash are both refused.
            Refused(() => ValidatePolicyRequest("chrome", hash.ToUpperInvariant(), ChromeUpdate));
            Refused(() => ValidatePolicyRequest("chrome", null, ChromeUpdate));
            // For the other kinds the source must be exactly ChromeUpdate; even an appended query
            // is refused.
            Refused(() => ValidatePolicyRequest("edge", hash, ChromeUpdate + "?x"));
            // Firefox refuses the update URL and the public download. It also refuses a
            // server-share form of the path, a query, a changed file name and a "../" segment.
            foreach (var source in new[] { ChromeUpdate, FirefoxPublic, package.Replace("///C:", "//server/share"), package + "?x", package.Replace(".xpi", "-other.xpi"), package.Replace("public-packages/", "public-packages/../") })
                Refused(() => ValidatePolicyRequest("firefox", hash, source));

            // Restore text is required when an original existed and forbidden when none did.
            ValidateRemovalRequest("yandex", hash, true, "{\"installation_mode\":\"allowed\"}");
            ValidateRemovalRequest("yandex", hash, false, null);
            Refused(() => ValidateRemovalRequest("opera", hash, false, null));
            // Empty text is refused. So is text of 8198 characters: 8190 x's inside the 8
            // characters of {"a":""}. Text that is not JSON is refused too.
            Refused(() => ValidateRemovalRequest("chrome", hash, true, ""));
            Refused(() => ValidateRemovalRequest("chrome", hash, true, "{\"a\":\"" + new string('x', 8190) + "\"}"));
            Refused(() => ValidateRemovalRequest("chrome", hash, true, "{broken"));
            Refused(() => ValidateRemovalRequest("chrome", hash, false, "{}"));
        }

        [Fact]
        public void ObservedStateFollowsReadinessBlocksAuthorityAndDeployment() {
            // A snapshot is ready only when its kind matches, the entry is the kind's own
            // extension id, it is enabled and the code is all zeros. The id that is wrong for
            // chrome is accepted for yandex.
            Assert.True(Ready(Snapshot("chrome"), "chrome"));
            Assert.True(Ready(Snapshot("yandex", id: "epebfcehmdedogndhlcacafjaacknbcm"), "yandex"));
            Assert.False(Ready(Snapshot("chrome", id: "epebfcehmdedogndhlcacafjaacknbcm"), "chrome"));
            Assert.False(Ready(Snapshot("chrome", enabled: false), "chrome"));
            Assert.False(Ready(Snapshot("chrome", "0x8010002E"), "chrome"));
            Assert.False(Ready(Snapshot("edge"), "chrome"));

            // Chrome's support does not depend on the domain, so that hook must not be asked.
            Func<bool> noDomain = () => { throw new InvalidOperationException("domain queried"); };
            // This throws if called, proving that snapshot-only cases never read policy sources.
            Func<IEnumerable<PolicySource>> noSources = () => { throw new InvalidOperationException("sources read"); };
            // Observes a disabled chrome snapshot with the given sources and a domain hook that
            // throws. It returns only the state.
            Func<PolicySource[], object> state = sources => Observe(Snapshot("chrome", enabled: false), () => sources, noDomain, f => false)["state"];
            var user = new PolicySource { Settings = Json("{'C':" + Forced + "}") };
            // A forcelist line pairs the extension id and its update URL with ';'.
            var list = new PolicySource { ForcedSources = new[] { C + ";" + ChromeUpdate } };
            // A ready snapshot, or a non-zero code on a disabled extension, is decided without
            // reading any source.
            Assert.Equal("ready", Observe(Snapshot("chrome"), noSources, noDomain)["state"]);
            Assert.Equal("unconfigured", Observe(Snapshot("chrome", "0x8010002E", enabled: false), noSources, noDomain)["state"]);
            // For edge without the domain condition the state is "unsupported", even with a
            // forcing entry. With the domain condition it is "pending" for reason
            // browser-policy-application.
            Assert.Equal("unsupported", Observe(Snapshot("edge", enabled: false), () => new[] { user }, () => false)["state"]);
            // With no source the state is "unconfigured". A forcing entry or a forcelist line
            // gives "pending". A machine wildcard block or a user block of C gives "blocked".
            Assert.Equal("unconfigured", state(new PolicySource[0]));
            Assert.Equal("pending", state(new[] { user }));
            Assert.Equal("pending", state(new[] { list }));
            Assert.Equal("blocked", state(new[] { user, new PolicySource { Machine = true, BlockedIds = new[] { "*" } } }));
            Assert.Equal("blocked", state(new[] { user, new PolicySource { BlockedIds = new[] { C } } }));
            // A machine-level settings map without C's entry overrides the user's forcing entry
            // and yields "unconfigured".
            Assert.Equal("unconfigured", state(new[] { user, new PolicySource { Machine = true, Settings = Json("{'other':{'installation_mode':'allowed'}}") } }));
            // A C entry that is a string rather than a map yields "unreadable".
            Assert.Equal("unreadable", state(new[] { new PolicySource { Settings = Json("{'C':'forced'}") } }));
            var pending = Observe(Snapshot("edge", enabled: false), () => new[] { user }, () => true);
            Assert.Equal(new object[] { "pending", "browser-policy-application" }, new[] { pending["state"], pending["reason"] });

            // An entry for the extension decides by itself, even against a matching forcelist line.
            Assert.False(RecognizedDeployment(new PolicySource { Settings = Json("{'C':{'installation_mode':'force_installed','update_url':'https://example.invalid/crx'}}"), ForcedSources = list.ForcedSources }, "chrome", f => true));
            Assert.True(RecognizedDeployment(new PolicySource { Settings = Json("{'F':{'installation_mode':'force_installed','install_url':'" + FirefoxPublic + "'}}") }, "firefox", f => false));
            // Forcelist lines do not count for firefox.
            Assert.False(RecognizedDeployment(list, "firefox", f => true));
        }

        [Fact]
        public void QuietRunConfiguresOnlySupportedBrowsersAndClaimsSuccessOnlyAfterRereading() {
            // Collects the kinds passed to the configure callback, in call order.
            var configured = new List<string>();
            // The lambda's observe argument re-reads the snapshot after configuring. Its bool is
            // what the domain hook returns.
            Func<Dictionary<string, object>, Func<Dictionary<string, object>>, bool, DoctorRepairResult> run = (snapshot, observe, domain) =>
                Run(snapshot, null, observe, () => domain, (kind, progress) => configured.Add(kind));
            Func<DoctorRepairResult, object[]> shape = result => new object[] { result.Success, result.Pending, result.PendingReason };

            // An unknown kind is reported unavailable, not pending.
            Assert.Equal(new object[] { false, false, "browser-policy-unavailable" }, shape(run(Json("{'kind':'bogus'}"), null, true)));
            // An already ready snapshot succeeds without configuring anything.
            Assert.True(run(Snapshot("chrome"), null, false).Success);
            // edge and yandex without the domain condition need consent, and opera is unavailable.
            // None of these four runs configures anything.
            Assert.Equal(new object[] { false, false, "browser-consent-required" }, shape(run(Snapshot("edge", enabled: false), null, false)));
            Assert.Equal("browser-consent-required", run(Snapshot("yandex", enabled: false), null, false).PendingReason);
            Assert.Equal("browser-policy-unavailable", run(Snapshot("opera", enabled: false), null, true).PendingReason);
            Assert.Empty(configured);

            // After configuring, the re-read snapshot is ready, so the run succeeds and reports
            // install-browser-extension as done.
            var done = run(Snapshot("chrome", enabled: false), () => Snapshot("chrome"), false);
            Assert.Equal(new object[] { true, false, null }, shape(done));
            Assert.Equal(new[] { "install-browser-extension" }, done.Done);
            // If the re-read is still not ready, the run is pending rather than successful.
            Assert.Equal(new object[] { false, true, "browser-policy-application" }, shape(run(Snapshot("edge", enabled: false), () => Snapshot("edge", enabled: false), true)));
            Assert.Equal(new[] { "chrome", "edge" }, configured);
            // An IOException from the configure callback reaches the caller.
            Refused(() => Run(Snapshot("gost", enabled: false), null, () => Snapshot("gost"), () => false, (kind, progress) => { throw new IOException("blocked"); }));
        }
    }

    public class RunOutcomeTests {
        /// <summary>
        /// The id is passed twice and the fourth argument is empty. The optional repair marks a
        /// check as one a repair can act on.
        /// </summary>
        static DoctorCheck Check(string id, string state, string repair = null) { return new DoctorCheck(id, id, state, "", repair); }
        /// <summary>
        /// Builds a report with the given connection flag and checks.
        /// </summary>
        static DoctorReport Report(bool connected, params DoctorCheck[] checks) { var report = new DoctorReport { Connected = connected }; report.Checks.AddRange(checks); return report; }

        /// <summary>
        /// Drives the diagnostics window's run through its own hooks (CheckOverride, RestartOverride
        /// and the repair delegate) and reads the outcome it saves in latest-run.json.
        /// </summary>
        [Theory]
        [InlineData("ready-connected", "components-ready")]
        [InlineData("ready-unplugged", "token-not-checked")]
        [InlineData("repaired", "components-ready")]
        [InlineData("unverified", "incomplete")]
        [InlineData("connection-lost", "incomplete")]
        [InlineData("reboot", "reboot-required")]
        [InlineData("boot-unknown", "incomplete")]
        [InlineData("browser-pending", "browser-pending")]
        [InlineData("browser-restricted", "browser-restricted")]
        [InlineData("failed", "failed")]
        public void RunEndsWithTheOutcomeItsReportsCallFor(string scenario, string outcome) {
            // checks counts report calls, so the first call can describe the state before repair.
            // plugged feeds the form's presence hook.
            int checks = 0; bool plugged = scenario != "ready-unplugged";
            // Only "reboot" asks for a reboot. The browser scenarios replace the fix with a
            // pending result or with a consent refusal.
            var fix = new DoctorRepairResult { Success = true, Reboot = scenario == "reboot" };
            if (scenario == "browser-pending") fix = new DoctorRepairResult { Pending = true, PendingReason = "browser-policy-application" };
            if (scenario == "browser-restricted") fix = new DoctorRepairResult { PendingReason = "browser-consent-required" };
            // "failed" throws on every check. The browser scenarios always report the extension
            // warning. The ready and boot-unknown scenarios report certificates as ok, or as a
            // warning when unplugged. The remaining scenarios report a driver error first and ok
            // afterwards; "unverified" keeps the error.
            Func<bool, DoctorReport> report = connected => {
                bool first = checks++ == 0;
                if (scenario == "failed") throw new IOException("сбой проверки");
                if (scenario.StartsWith("browser")) {
                    var browser = Report(connected, Check("extension", "warning", "install-browser-extension"));
                    // Only "browser-pending" leaves the quiet-deployment evidence with its reason.
                    if (scenario == "browser-pending") browser.Evidence["quietDeployment"] = new Dictionary<string, object> { { "reason", "browser-policy-application" } };
                    return browser;
                }
                if (scenario.StartsWith("ready") || scenario == "boot-unknown") return Report(connected, Check("certificates", plugged ? "ok" : "warning"));
                return Report(connected, first || scenario == "unverified" ? Check("driver", "error", "install-usbip") : Check("driver", "ok"));
            };
            using (var folder = new TempFolder()) {
                // The repair delegate flips plugged for "connection-lost", so the re-check runs
                // disconnected.
                var form = new DoctorForm(folder.Path, () => plugged, (actions, csp, progress) => {
                    if (scenario == "connection-lost") plugged = false;
                    return Task.FromResult(fix);
                }) {
                    // Checks run on the thread pool through the override. The restart override
                    // reports a pending, boot-unknown state only for "boot-unknown".
                    CheckOverride = (connected, row, cancel) => Task.Run(() => report(connected)),
                    RestartOverride = () => new DoctorRestartState { Pending = scenario == "boot-unknown", BootUnknown = scenario == "boot-unknown" }
                };
                // Run is what Shown starts; started without a synchronization context its
                // continuations stay off the message loop, and Status and AddRow skip the unshown
                // window. The wait blocks on purpose: the form must be disposed on this thread.
                var context = SynchronizationContext.Current;
                try {
                    // With no context set, Run's continuations do not try to return to a message
                    // loop.
                    SynchronizationContext.SetSynchronizationContext(null);
#pragma warning disable xUnit1031
                    // Run is private and is invoked by reflection. The run must finish within 30
                    // seconds, or the assertion fails.
                    using (form) Assert.True(((Task)typeof(DoctorForm).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null)).Wait(30000));
#pragma warning restore xUnit1031
                } finally { SynchronizationContext.SetSynchronizationContext(context); }
                // The outcome is read back from the file the run saved under diagnostics.
                var saved = WireJson.Decode(File.ReadAllText(Path.Combine(folder.Path, "diagnostics", "latest-run.json")));
                Assert.Equal(outcome, saved["Outcome"]);
                if (scenario == "failed") Assert.StartsWith("сбой проверки", (string)saved["Message"]);
                // The single repair step of "unverified" must be neither successful nor verified.
                if (scenario == "unverified") { var step = DoctorData.Rows(saved, "Steps").Single(); Assert.False(DoctorData.Flag(step, "Success") || DoctorData.Flag(step, "Verified")); }
            }
        }

        /// <summary>Branches of the outcome rules that the runs above do not reach.</summary>
        [Fact]
        public void AttentionRestrictionVerificationAndReasonRules() {
            // A null report counts as incomplete. A disconnected report is incomplete if any check
            // carries a repair, even an ok one, or if it has a csp warning. A connected report is
            // incomplete on a certificates warning but not on a driver warning.
            Assert.True(DoctorRunReport.Incomplete(null));
            Assert.True(DoctorRunReport.Incomplete(Report(false, Check("driver", "ok", "install-usbip"))));
            Assert.True(DoctorRunReport.Incomplete(Report(false, Check("csp", "warning"))));
            Assert.True(DoctorRunReport.Incomplete(Report(true, Check("certificates", "warning"))));
            Assert.False(DoctorRunReport.Incomplete(Report(true, Check("driver", "warning"))));
            // Two disconnected reports give no connection failure.
            Assert.Null(DoctorRunReport.ConnectionFailure(Report(false), Report(false)));

            var quiet = Report(false, Check("extension", "warning"), Check("card", "warning"));
            quiet.Evidence["quietDeployment"] = new Dictionary<string, object> { { "reason", "browser-policy-application" } };
            // The quiet-deployment reason marks a disconnected report as browser-pending. The same
            // report once connected is not.
            Assert.True(DoctorRunReport.BrowserPending(quiet));
            quiet.Connected = true;
            Assert.False(DoctorRunReport.BrowserPending(quiet));
            var refused = new DoctorRunStep { PendingReason = "browser-policy-blocked", Pending = true };
            // A blocked-policy step still pending does not count as restricted; once no longer
            // pending it does.
            Assert.False(DoctorRunReport.BrowserRestricted(Report(false, Check("extension", "warning")), new[] { refused }));
            refused.Pending = false;
            Assert.True(DoctorRunReport.BrowserRestricted(Report(false, Check("extension", "warning")), new[] { refused }));

            var target = new[] { Check("driver", "error", "install-usbip") };
            // A repair is unverified if the re-check still offers the repair, even with state ok.
            // It is also unverified if the target check is missing from the re-check, or if there
            // was nothing to verify.
            Assert.False(DoctorRunReport.VerifyRepair(target, Report(false, Check("driver", "ok", "install-usbip"))));
            Assert.False(DoctorRunReport.VerifyRepair(target, Report(false, Check("card", "ok"))));
            Assert.False(DoctorRunReport.VerifyRepair(new DoctorCheck[0], Report(false)));

            // Win32 error 1223, a cancelled request, maps to a fixed message.
            Assert.Equal("Запрос администратора Windows отменён.", DoctorRunReport.Reason(new Win32Exception(1223)));
            // Other exceptions are reported by type name and hex HResult. Their own message is
            // left out.
            Assert.Equal("Сбой операции: InvalidOperationException (0x80131509).", DoctorRunReport.Reason(new InvalidOperationException("secret detail")));
        }
    }
}
