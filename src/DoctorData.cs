/*
 * DoctorData reads typed values out of the loosely typed dictionaries that probes, reports and
 * JavaScriptSerializer produce, and interprets smart-card state bits. DoctorJournal appends
 * diagnostic events to diagnostics\journal.jsonl, one JSON object per line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorroLix {
    internal static class DoctorData {
        /// <summary>
        /// The string value, or fallback when the map is null, the key is missing or the value is
        /// not a string.
        /// </summary>
        public static string Text(Dictionary<string, object> map, string key, string fallback = null) { object raw; return map != null && map.TryGetValue(key, out raw) && raw is string ? (string)raw : fallback; }
        /// <summary>
        /// True only for a boxed true.
        /// </summary>
        public static bool Flag(Dictionary<string, object> map, string key) { object raw; return map != null && map.TryGetValue(key, out raw) && raw is bool && (bool)raw; }
        /// <summary>
        /// A new list, never null, of the dictionary items of a list, ArrayList or array value, in
        /// order and without copying them; other items and other values are skipped.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(Dictionary<string, object> map, string key) {
            var rows = new List<Dictionary<string, object>>(); object raw;
            if (map != null && map.TryGetValue(key, out raw) && raw is IEnumerable && !(raw is string)) foreach (object item in (IEnumerable)raw) { var row = item as Dictionary<string, object>; if (row != null) rows.Add(row); }
            return rows;
        }
        /// <summary>
        /// A JSON number as long; a missing, non-numeric or out-of-range value gives 0.
        /// </summary>
        public static long Number(Dictionary<string, object> map, string key) {
            object raw; if (map == null || !map.TryGetValue(key, out raw) || !(raw is int || raw is long || raw is decimal || raw is double)) return 0;
            try { return Convert.ToInt64(raw); } catch (OverflowException) { return 0; }
        }
        /// <summary>
        /// SCARD_STATE_PRESENT (0x20).
        /// </summary>
        public static bool CardPresent(uint state) { return (state & 0x20) != 0; }
        /// <summary>
        /// SCARD_STATE_MUTE (0x200): the card does not answer to reset.
        /// </summary>
        public static bool CardMuted(uint state) { return (state & 0x200) != 0; }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 name, so the name itself is not revealed.
        /// </summary>
        public static string ContainerHash(string name) { return WireJson.Hash(Encoding.UTF8.GetBytes(name)); }
    }
    internal static class DoctorJournal {
        /// <summary>
        /// Appends one DoctorJournalEntry stamped with the UTC time. Never throws: callers sit in
        /// catch blocks and event handlers, so a failed write is ignored.
        /// </summary>
        public static void Write(string directory, string stage, string message, bool success) {
            try {
                string folder = Path.Combine(directory, "diagnostics"); Directory.CreateDirectory(folder);
                byte[] line = JsonFile.Encode(new DoctorJournalEntry { Time = DateTime.UtcNow.ToString("o"), Stage = stage, Message = message, Success = success });
                using (var stream = new FileStream(Path.Combine(folder, "journal.jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read)) { stream.Write(line, 0, line.Length); stream.WriteByte((byte)'\n'); }
            } catch { }
        }
    }
}
