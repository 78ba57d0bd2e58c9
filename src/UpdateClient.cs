/*
 * Checks for a newer client release and downloads it. The code fetches a small manifest from the
 * first reachable feed, verifies its RSA signature and field rules, and downloads the installer
 * only when its version is newer than the running assembly's three-part version. CheckAsync does
 * this on a thread-pool task: it tries each feed in order, passes the manifest bytes to
 * UpdateVerifier.Verify, streams the installer into a fresh file under "updates" and confirms its
 * length and SHA-256 with Matches. Launch checks the same file again before starting it, so a
 * DownloadedUpdate is usable only while its file stays byte-for-byte unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace DorroLix {
	/// <summary>
	/// The signature covers the base64-decoded Payload bytes, not the envelope's JSON text, so the
	/// release fields below are trusted only after that check.
	/// </summary>
	[DataContract] internal sealed class UpdateEnvelope { [DataMember] public string Payload, Signature; }
	/// <summary>
	/// Length is the exact installer size in bytes and Sha256 its lowercase hex digest; Matches
	/// compares a file against both.
	/// </summary>
	[DataContract] internal sealed class UpdateRelease { [DataMember] public string Version, Installer, Sha256; [DataMember] public long Length; }
	internal static class UpdateVerifier {
		const string UpdateKey = "<RSAKeyValue><Modulus>1l3sjyz2/YZ6FWAYEmV5Dpp0Kw72BdfXvx26A77589fRk1N7Fk70jM5WFj/9GTpCx6BnWYiNdss51pLnL8fpgegWYBucu+la9pQTL5eAEG5mAf1OZmhAKJ/sPMuOOd9rJwEo3Hb7yOAcaMxbmj9EGBK0NQ6plKzE/94wiD5eJhUudgD5p6xRMD9g/lDYHqQafvZcTiuz8Lchb+QEUE3c5TnYCY6UPinnht0bKNb061KSTnZQpE4Co10mCIAectLuufpvVPWYnQLw7/5+IxqRPFnaEzHtUjw56DwEuXAdRJ3Z3nSQCRNimX78cHBsXw52BqrdkVh2LUvd3Vd8Y36nQ4qFbpN9NS+5RrstFNd1uCxETbwCzCD9SzCoYb0EUgqNIOhoY2X9NUTbhimmZ/HI5bbmy9GimwjVCZ4/ZdkQn5CEujD9xVQEByuznSHJ++H/DWfkgw9gvyFNaQ0GT11dfrIVAoATGdFLgYwX56btJfKDRhAMg7jlSV1219MRwUnb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		/// <summary>
		/// A non-null publicKey replaces the built-in UpdateKey. The method returns null when the
		/// signed release is not newer than installed, and throws InvalidDataException for an
		/// oversized manifest, a bad signature or bad fields.
		/// </summary>
		public static UpdateRelease Verify(byte[] manifest, Version installed, string publicKey = null) {
			// The 65536-byte cap matches the one in ReadManifest. PersistKeyInCsp = false keeps
			// the imported key from being stored in a key container. The signature is checked
			// before the payload is parsed, so unsigned fields are never read.
			if (manifest.Length > 65536) { throw new InvalidDataException("Слишком большой манифест обновления."); } UpdateEnvelope envelope = JsonFile.Decode<UpdateEnvelope>(manifest); byte[] payload = Convert.FromBase64String(envelope.Payload), signature = Convert.FromBase64String(envelope.Signature); using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey ?? UpdateKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) { throw new InvalidDataException("Подпись обновления не прошла проверку."); } }
			// Version needs three numbers with no leading zeros: "2.10.0" passes, "2.01.0" and
			// "2.1" fail. The installer name must be exactly "DorroLixSetup-2.10.0.exe" for that
			// version, so it holds only digits and dots and resolves as a plain file name against
			// the feed. Length must lie between 1024 and 104857600 bytes. Versions compare
			// numerically, so 2.10.0 beats an installed 2.9.0, and an equal version returns null.
			UpdateRelease release = JsonFile.Decode<UpdateRelease>(payload); if (!Regex.IsMatch(release.Version ?? "", @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$") || release.Installer != "DorroLixSetup-" + release.Version + ".exe" || !Regex.IsMatch(release.Sha256 ?? "", "^[a-f0-9]{64}$") || release.Length < 1024 || release.Length > 104857600) { throw new InvalidDataException("Некорректные параметры обновления."); } Version candidate; if (!Version.TryParse(release.Version, out candidate)) { throw new InvalidDataException("Некорректная версия обновления."); } if (candidate <= installed) { return null; } return release;
		}
		/// <summary>
		/// The size check runs first, so a file of the wrong length is never hashed. BitConverter
		/// gives uppercase "AB-CD-…", which is stripped and lowercased to match the lowercase-only
		/// Sha256.
		/// </summary>
		public static bool Matches(string path, UpdateRelease release) { if (new FileInfo(path).Length != release.Length) { return false; } using (FileStream file = File.OpenRead(path)) using (SHA256 hasher = SHA256.Create()) { return BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "").ToLowerInvariant() == release.Sha256; } }
	}
	internal sealed class DownloadedUpdate { public UpdateRelease Release; public string Path; }
	internal static class ClientUpdater {
		/// <summary>
		/// With no proxy and redirects off, a 3xx response arrives here rather than being followed.
		/// Any status but 200 disposes the response and throws, while 4xx and 5xx already surface
		/// as WebException from GetResponse.
		/// </summary>
		static HttpWebResponse Open(Uri uri) { HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "DorroLix/" + typeof(ClientUpdater).Assembly.GetName().Version.ToString(3); HttpWebResponse response = (HttpWebResponse)request.GetResponse(); if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Сервер обновлений вернул неожиданный ответ."); } return response; }
		public static Task<DownloadedUpdate> CheckAsync(string directory) {
			return Task.Run<DownloadedUpdate>(() => {
				byte[] manifest = null; Uri feed = null; Exception lastFailure = null; foreach (Uri candidate in DorroLix.UpdateServer.Candidates) { try { manifest = ReadManifest(candidate); feed = candidate; break; } catch (WebException failure) { if (!IsNetworkFailure(failure)) { throw; } lastFailure = failure; } } if (feed == null) { throw lastFailure ?? new IOException("OTA-сервер недоступен."); } UpdateRelease release = UpdateVerifier.Verify(manifest, new Version(typeof(ClientUpdater).Assembly.GetName().Version.ToString(3))); if (release == null) { return null; } string updateDirectory = Path.Combine(directory, "updates"); Directory.CreateDirectory(updateDirectory); PrivateFiles.Restrict(updateDirectory, true); string path = Path.Combine(updateDirectory, Guid.NewGuid().ToString("N") + ".exe"); try { using (HttpWebResponse response = Open(new Uri(feed, release.Installer))) using (Stream source = response.GetResponseStream()) using (FileStream destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { long written = 0; int read; byte[] buffer = new byte[65536]; while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { written += read; if (written > release.Length) { throw new InvalidDataException("Размер обновления превышен."); } destination.Write(buffer, 0, read); } } if (!UpdateVerifier.Matches(path, release)) { throw new InvalidDataException("Контрольная сумма обновления не совпала."); } return new DownloadedUpdate { Release = release, Path = path }; } catch { if (File.Exists(path)) { File.Delete(path); } throw; }
			});
		}
		/// <summary>
		/// Connection, DNS, timeout and send/receive statuses count as network failures.
		/// UnknownError counts only if a SocketException appears somewhere in its inner chain;
		/// anything else returns false, so CheckAsync rethrows it.
		/// </summary>
		internal static bool IsNetworkFailure(WebException error) { if (error.Status == WebExceptionStatus.ConnectFailure || error.Status == WebExceptionStatus.Timeout || error.Status == WebExceptionStatus.NameResolutionFailure || error.Status == WebExceptionStatus.ReceiveFailure || error.Status == WebExceptionStatus.SendFailure || error.Status == WebExceptionStatus.ConnectionClosed) { return true; } if (error.Status == WebExceptionStatus.UnknownError) { for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException) { if (inner is System.Net.Sockets.SocketException) { return true; } } } return false; }
		/// <summary>
		/// The size is checked before each write, so exactly 65536 bytes is accepted and one more
		/// byte throws.
		/// </summary>
		static byte[] ReadManifest(Uri feed) { using (HttpWebResponse response = Open(new Uri(feed, "DorroLix-latest.json"))) using (Stream stream = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream()) { byte[] chunk = new byte[4096]; int read; while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + read > 65536) { throw new InvalidDataException("Слишком большой манифест."); } buffer.Write(chunk, 0, read); } return buffer.ToArray(); } }
		public static void Launch(DownloadedUpdate update) {
			// Rehashing here rejects a file that changed between download and launch.
			if (!UpdateVerifier.Matches(update.Path, update.Release)) { throw new InvalidDataException("Файл обновления изменился после загрузки."); }
			// The shell starts the installer with fixed switches and this process's id after
			// /WAITPID=.
			Process.Start(new ProcessStartInfo(update.Path, "/S /UPDATE /WAITPID=" + Process.GetCurrentProcess().Id) { UseShellExecute = true });
		}
	}
}
