/*
 * Finds a reachable control server and pins TLS to it by comparing the SHA-256 of the server
 * certificate's raw bytes, via WireJson.Hash, with CertificateSha256. ResolveApi probes /health on
 * each base address in turn, with the pin set on each request. InitializeTls sets TLS 1.2
 * process-wide and installs a global callback that applies the same pin to the two known hosts and
 * normal chain validation to all others; it must run before other requests rely on it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DorroLix {
	internal static class ControlServer {
		public const string CertificateSha256 = "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2";
		public const string PublicKey = "pI63zWrmCYJq8ndh1S5OgBCmSytmVAn7CtXRK9kJ+B0=";
		public const string Issuer = "dorrolix-control-v1";
		public static Uri Api { get { return new Uri(Environment.GetEnvironmentVariable("DORROLIX_CONTROL_API") ?? "https://203.0.113.10:18531/"); } }
		public static Uri ResolveApi() {
			WebException lastFailure = null;
			foreach (Uri candidate in new Uri[] { Api, new Uri(Environment.GetEnvironmentVariable("DORROLIX_CONTROL_API") ?? "https://192.168.0.14:18531/") }) {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(candidate, "/health"));
				request.Proxy = null;
				request.Timeout = 2500;
				request.ReadWriteTimeout = 2500;
				// The pin ignores chain errors, so a self-issued certificate passes only if its
				// hash matches exactly.
				request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors) { return cert != null && WireJson.Hash(cert.GetRawCertData()) == CertificateSha256; };
				try { using (request.GetResponse()) { return candidate; } }
				catch (WebException err) { lastFailure = err; if (err.Status == WebExceptionStatus.TrustFailure || err.Status == WebExceptionStatus.SecureChannelFailure || err.Status == WebExceptionStatus.ProtocolError) { throw; } }
			}
			throw new IOException("Сервис Ключер недоступен. Проверьте соединение с интернетом.", lastFailure);
		}
		public static void InitializeTls() {
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors) {
				HttpWebRequest request = sender as HttpWebRequest;
				// Senders that are not HttpWebRequest, and all other hosts, fall through to
				// ordinary certificate validation.
				if (request != null && (request.RequestUri.Host == Api.Host || request.RequestUri.Host == "192.168.0.14")) { return certificate != null && WireJson.Hash(certificate.GetRawCertData()) == CertificateSha256; }
				return errors == SslPolicyErrors.None;
			};
		}
	}
}
