/*
 * Reports and formats the machine's local time zone, clearing TimeZoneInfo's cache first so a zone
 * change made while the program runs is seen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace DorroLix {
	internal static class DeviceTime {
		internal static Dictionary<string, object> Zone() { TimeZoneInfo.ClearCachedData(); return Zone(TimeZoneInfo.Local, DateTimeOffset.UtcNow); }
		/// <summary>
		/// The offset is taken at the given instant, so it includes daylight saving. fixed_offset
		/// is true only for zones without it.
		/// </summary>
		internal static Dictionary<string, object> Zone(TimeZoneInfo zone, DateTimeOffset instant) { return new Dictionary<string, object> { { "id", zone.Id }, { "offset_minutes", (int)zone.GetUtcOffset(instant).TotalMinutes }, { "fixed_offset", !zone.SupportsDaylightSavingTime } }; }
		/// <summary>
		/// An offset of +420 minutes gives "UTC+07:00", −210 gives "UTC-03:30" and 0 gives plain
		/// "UTC". Both Novosibirsk zone ids get a fixed Russian name; other zones use StandardName.
		/// </summary>
		internal static string Format(DateTimeOffset value) { TimeZoneInfo.ClearCachedData(); TimeZoneInfo zone = TimeZoneInfo.Local; DateTimeOffset local = TimeZoneInfo.ConvertTime(value, zone); int minutes = (int)local.Offset.TotalMinutes; string offset = minutes == 0 ? "UTC" : "UTC" + (minutes > 0 ? "+" : "-") + (Math.Abs(minutes) / 60).ToString("00") + ":" + (Math.Abs(minutes) % 60).ToString("00"); string name = zone.Id == "Novosibirsk Standard Time" || zone.Id == "Asia/Novosibirsk" ? "Новосибирск" : zone.StandardName; return local.ToString("dd.MM.yyyy HH:mm") + " (" + name + ", " + offset + ")"; }
	}
}
