/*
 * Builds a short JSON summary for support from the app version, the OS string and, if one exists,
 * the latest diagnostics report, passing on only values from fixed allow-lists.
 */
namespace DorroLix;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class SupportSummary {
  internal static string Build(string directory) {
    var result = new Dictionary<string, object> {
      { "app", "DorroLix" },
      { "version", typeof(SupportSummary).Assembly.GetName().Version.ToString(3) },
      { "os", Environment.OSVersion.VersionString }
    };
    var reportPath = Path.Combine(directory, "diagnostics", "latest-run.json");
    if (File.Exists(reportPath)) {
      // An oversized snapshot is not parsed into the lightweight support
      // summary.
      if (new FileInfo(reportPath).Length > 131072)
        throw new IOException("Отчёт диагностики слишком большой для безопасной сводки.");
      var report = WireJson.Decode(File.ReadAllText(reportPath));
      var outcome = WireJson.Text(report, "Outcome");
      // An outcome not in this list is left out entirely.
      if (new[] { "failed", "incomplete", "cancelled", "reboot-required",
        "browser-pending", "browser-restricted", "components-ready", "token-not-checked" }.Contains(outcome))
        result["outcome"] = outcome;
      object after;
      // Each check keeps only its id and state, each mapped to unknown when not allowed, and only
      // the first 40 checks are kept.
      if (report.TryGetValue("After", out after) && after is Dictionary<string, object>)
        result["checks"] = ChatClient.Rows((Dictionary<string, object>)after, "Checks")
          .Select(check => new { id = SafeId(WireJson.Text(check, "Id")),
            state = SafeState(WireJson.Text(check, "State")) })
          .Take(40).ToArray();
    }
    return WireJson.Encode(result);
  }
  static string SafeId(string value) {
    return new[] { "browser", "browser-host", "browser-runtime", "card", "certificates", "connection", "containers", "csp", "csp-runtime", "device", "driver", "extension", "license", "network", "report-save", "service", "stale-context", "system" }.Contains(value) || (value ?? "").StartsWith("result-", StringComparison.Ordinal) ? value : "unknown";
  }
  static string SafeState(string value) {
    return new[] { "ok", "error", "warning" }.Contains(value) ? value : "unknown";
  }
}
