// TEMPORARY skeleton (issue 3): replace with real classes, then delete this file.
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;
namespace DorroLix {
static class JsonFile { public static byte[] Encode(object v) => throw new NotImplementedException(); public static T Decode<T>(byte[] b) => throw new NotImplementedException(); public static void AtomicWrite(string p, byte[] b) => throw new NotImplementedException(); }
static class PrivateFiles { public static void Restrict(string p, bool d) => throw new NotImplementedException(); }
static class Theme {
 public static readonly Color Ink, Muted, Accent, Pale, Border, Background, Danger;
 public static Font Font(float s, FontStyle st = FontStyle.Regular) => throw new NotImplementedException();
 public static Label Label(string t, Rectangle r, float s, Color? c = null, FontStyle st = FontStyle.Regular) => throw new NotImplementedException();
 public static void Dialog(Form f, string t, Size s) => throw new NotImplementedException();
 public static void BeginLayout(Form f, Size s) => throw new NotImplementedException();
 public static void EndLayout(Form f) => throw new NotImplementedException();
 public static GraphicsPath Rounded(RectangleF r, float radius) => throw new NotImplementedException();
 public static void Shield(Graphics g, Rectangle r, Color c) => throw new NotImplementedException();
}
static class PinCipher { public static bool ValidPin(string p) => throw new NotImplementedException(); public static bool Equal(byte[] a, byte[] b) => throw new NotImplementedException();
 public static byte[] Protect(byte[] plain, string pin) => throw new NotImplementedException(); public static byte[] Unprotect(byte[] data, string pin) => throw new NotImplementedException(); }
static class DoctorData {
 public static string Text(Dictionary<string, object> m, string k, string f = null) => throw new NotImplementedException();
 public static bool Flag(Dictionary<string, object> m, string k) => throw new NotImplementedException();
 public static List<Dictionary<string, object>> Rows(Dictionary<string, object> m, string k) => throw new NotImplementedException();
 public static long Number(Dictionary<string, object> m, string k) => throw new NotImplementedException();
 public static bool CardPresent(uint s) => throw new NotImplementedException();
 public static bool CardMuted(uint s) => throw new NotImplementedException();
 public static string ContainerHash(string n) => throw new NotImplementedException();
}
static class DoctorJournal { public static void Write(string d, string s, string m, bool ok) => throw new NotImplementedException(); }
sealed class KnownHostPins { public static KnownHostPins Read(string path, string alias) => throw new NotImplementedException(); public bool Matches(byte[] k) => throw new NotImplementedException(); }
}
