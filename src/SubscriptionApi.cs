/*
 * Talks to the subscription service with JSON POSTs and turns each reply into a dictionary, or
 * each failure into an IOException. Every call resolves the service address on first use and
 * reuses it. It clears the proxy, pins the certificate hash when the host is the publisher's, and
 * aborts the request when the cancellation token fires. Signed operations first request a
 * challenge, check every field of the returned message against the device binding, then sign that
 * exact message. Licences are three-part tokens checked against the trusted key and issuer, and
 * the last good one is cached for transport outages. ClientBilling is the purchase dialog's billing
 * session over this API, authenticated by the binding's billing receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorroLix
{
    internal sealed class SubscriptionApi
    {
        /// <summary>
        /// Null until the first call fills it from ControlServer.ResolveApi; every later call on
        /// this instance reuses the same address.
        /// </summary>
        private Uri address;
        /// <summary>
        /// Base64 public key passed to DeviceIdentity.Verify for every licence this instance
        /// checks; the issuer below must match the licence's iss claim.
        /// </summary>
        private readonly string trustedKey;
        private readonly string trustedIssuer;
        public SubscriptionApi(Uri target = null, string publicKey = null, string issuer = null)
        {
            address = target;
            trustedKey = publicKey ?? "pI63zWrmCYJq8ndh1S5OgBCmSytmVAn7CtXRK9kJ+B0=";
            trustedIssuer = issuer ?? "dorrolix-control-v1";
        }
        /// <summary>
        /// Sends body as JSON and returns the decoded reply. On a WebException it reads the error
        /// body for detail and code and throws an IOException carrying them. Callers read
        /// Data["httpStatus"] and Data["code"] from that exception instead of parsing the message.
        /// </summary>
        public Dictionary<string, object> Post(string path, object body, int timeout = 15000, CancellationToken cancel = default(CancellationToken))
        {
            if (address == null) address = ControlServer.ResolveApi();
            Uri uri = new Uri(address, path);
            // Only HTTPS is allowed, except plain HTTP to a loopback address.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new IOException("Требуется защищённый адрес сервиса.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            // Clearing the proxy makes the request connect directly rather than through the system
            // proxy.
            request.Proxy = null;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.ContentType = "application/json";
            // For publisher hosts the callback replaces default validation for this request, and
            // acceptance rests only on the hash of the certificate's raw bytes equalling the fixed
            // value.
            if (targetIsPublisher(uri))
                request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                    return cert != null && WireJson.Hash(cert.GetRawCertData()) == "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2";
                };
            // ContentLength must be the UTF-8 byte count, not the string length, or non-ASCII
            // bodies would be cut short.
            byte[] bytes = Encoding.UTF8.GetBytes(WireJson.Encode(body));
            request.ContentLength = bytes.Length;
            // Cancelling aborts the in-flight request, which surfaces as a WebException. The catch
            // then turns it back into an OperationCanceledException through
            // ThrowIfCancellationRequested.
            using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
            {
                try
                {
                    // Checked before opening the request stream so an already-cancelled token
                    // sends nothing.
                    cancel.ThrowIfCancellationRequested();
                    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        return WireJson.Decode(ReadLimited(reader));
                }
                catch (WebException ex)
                {
                    // Cancellation is reported as such, not dressed up as a service error.
                    cancel.ThrowIfCancellationRequested();
                    string detail = "Не удалось связаться с сервисом Ключер.";
                    string code = null;
                    // The status is read first, because a disposed response no longer reports it.
                    object status = ex.Response is HttpWebResponse ? (object)(int)((HttpWebResponse)ex.Response).StatusCode : null;
                    // The error body is read under the same size limit; decoding failures are
                    // swallowed so the generic message and a null code survive.
                    if (ex.Response != null) using (ex.Response) using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        try
                        {
                            Dictionary<string, object> data = WireJson.Decode(ReadLimited(reader));
                            detail = WireJson.Text(data, "detail") ?? detail;
                            code = WireJson.Text(data, "code");
                        }
                        catch { }
                    }
                    IOException wrapped = new IOException(detail, ex);
                    // The status is recorded only when the failure carried an HTTP response;
                    // timeouts and connection failures leave it unset.
                    if (status != null) wrapped.Data["httpStatus"] = status;
                    if (code != null) wrapped.Data["code"] = code;
                    throw wrapped;
                }
            }
        }
        /// <summary>
        /// Downloads an invoice with a 30-second limit and no redirects. It accepts only an
        /// application/pdf content type, at most 5 MiB, starting with the PDF signature. Web
        /// failures become one generic IOException, while the IOExceptions raised by these checks
        /// pass through unchanged.
        /// </summary>
        public byte[] InvoicePdf(object body, CancellationToken cancel)
        {
            if (address == null) address = ControlServer.ResolveApi();
            Uri uri = new Uri(address, "/api/client-billing/invoice-pdf");
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new IOException("Требуется защищённый адрес сервиса.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.ContentType = "application/json";
            // Redirects are off, so a 3xx reply fails instead of being followed elsewhere.
            request.AllowAutoRedirect = false;
            if (targetIsPublisher(uri))
                request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                    return cert != null && WireJson.Hash(cert.GetRawCertData()) == "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2";
                };
            byte[] bytes = Encoding.UTF8.GetBytes(WireJson.Encode(body));
            request.ContentLength = bytes.Length;
            using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
            {
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream output = new MemoryStream())
                    {
                        if (!response.ContentType.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)) throw new IOException("Сервис не вернул PDF счёта.");
                        byte[] buffer = new byte[65536];
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // The cap is checked before writing, so the buffer never exceeds
                            // 5,242,880 bytes. For example, 5,200,000 already held plus a
                            // 65,536-byte chunk gives 5,265,536 and throws.
                            if (output.Length + n > 5242880) throw new IOException("Счёт превышает допустимый размер.");
                            output.Write(buffer, 0, n);
                        }
                        byte[] data = output.ToArray();
                        // The payload must begin with the five ASCII bytes of a PDF header;
                        // shorter payloads fail the same check.
                        if (data.Length < 5 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-") throw new IOException("Получен повреждённый PDF счёта.");
                        return data;
                    }
                }
                catch (WebException ex)
                {
                    cancel.ThrowIfCancellationRequested();
                    throw new IOException("Не удалось скачать счёт. Повторите загрузку или проверку оплаты.", ex);
                }
            }
        }
        /// <summary>
        /// True when the port matches ControlServer.Api and the host is either ControlServer.Api's
        /// host or one fixed alternative host; only then is the certificate pinned.
        /// </summary>
        private static bool targetIsPublisher(Uri uri) {
            return (uri.Host == ControlServer.Api.Host || uri.Host == "192.168.0.14") && uri.Port == ControlServer.Api.Port;
        }
        /// <summary>
        /// The buffer is one character larger than the 131072-character limit, so overflow can be
        /// detected. Reading stops once the buffer is full or the stream ends. A reply of exactly
        /// 131072 characters passes, while 131073 throws. The limit counts characters, not bytes.
        /// </summary>
        private static string ReadLimited(StreamReader reader)
        {
            char[] buffer = new char[131073];
            int offset = 0, count;
            while (offset < buffer.Length && (count = reader.Read(buffer, offset, buffer.Length - offset)) > 0) offset += count;
            if (offset > 131072) throw new IOException("Ответ сервиса слишком большой.");
            return new string(buffer, 0, offset);
        }
        /// <summary>
        /// Builds the proof object the support chat attaches: the challenge id and a signature over
        /// the server's challenge message. The signer's key must equal the binding's key.
        /// </summary>
        public object SupportChatProof(TokenBinding binding, IDeviceSigner signer) {
            if (binding == null || signer.PublicKey != binding.PublicKey) throw new IOException("Нужна привязка приложения Ключер.");
            Dictionary<string, object> challenge = Post("/api/devices/challenge",
                new { subject_type="client", subject_id=binding.ClientId, purpose="support_chat" }, 15000, default(CancellationToken));
            string message = WireJson.Text(challenge, "message");
            // The server's message string is decoded only for checking; the signature covers the
            // raw string exactly as received, so no re-encoding can change the signed bytes.
            Dictionary<string, object> decoded = WireJson.Decode(message);
            // Each condition pins the challenge to this operation. Version 1, purpose
            // support_chat, this client and no target are required. The embedded challenge must
            // equal the challenge_id returned alongside it, and the nonce must have at least 32
            // characters.
            if (Convert.ToInt32(decoded["v"]) != 1 || WireJson.Text(decoded, "purpose") != "support_chat" ||
                WireJson.Text(decoded, "subject_type") != "client" || WireJson.Text(decoded, "subject_id") != binding.ClientId ||
                decoded["target_id"] != null || WireJson.Text(decoded, "challenge") != WireJson.Text(challenge, "challenge_id") ||
                (WireJson.Text(decoded, "nonce") ?? "").Length < 32) throw new IOException("Сервис запросил подтверждение другой операции.");
            return new { challenge_id=challenge["challenge_id"], signature=signer.Sign(message) };
        }
        /// <summary>
        /// Uploads a chat attachment. The dialog must be 24 lowercase hex characters and the file
        /// from 1 byte to 10 MiB. The content is hashed first, then streamed in 64 KiB chunks with
        /// cancellation checked between them.
        /// </summary>
        public Dictionary<string, object> UploadChatFile(string dialog, string token, string file, CancellationToken cancel) {
            if (address == null) address = ControlServer.ResolveApi();
            if (!System.Text.RegularExpressions.Regex.IsMatch(dialog ?? "", "^[a-f0-9]{24}$")) throw new IOException("Некорректный диалог.");
            using (FileStream input = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length <= 0 || input.Length > 10485760) throw new IOException("Размер вложения должен быть от 1 байта до 10 МБ.");
                string digest;
                // Hashing reads the stream to its end, so Position is reset; without that the body
                // would be empty while ContentLength still claims the full size.
                using (SHA256 hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                input.Position = 0;
                Uri uri = new Uri(address, "/api/chat/files/" + dialog);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST"; request.Proxy = null; request.Timeout = 60000; request.ReadWriteTimeout = 60000;
                request.ContentType = "application/octet-stream"; request.ContentLength = input.Length;
                request.Headers["X-Client-Token"] = token;
                // The file name is percent-escaped so non-ASCII names fit in a header.
                request.Headers["X-File-Name"] = Uri.EscapeDataString(Path.GetFileName(file));
                // The key comes from the file name and content digest, so resending the same file
                // under the same name produces the same key.
                request.Headers["Idempotency-Key"] = "file-" + WireJson.Hash(Encoding.UTF8.GetBytes(Path.GetFileName(file) + digest));
                if (targetIsPublisher(uri)) request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                    return cert != null && WireJson.Hash(cert.GetRawCertData()) == "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2"; };
                // The registration spans the whole try, so cancelling aborts either the upload or
                // the wait for the reply.
                using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
                try {
                    using (Stream stream = request.GetRequestStream()) {
                        byte[] buffer = new byte[65536]; int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); stream.Write(buffer, 0, n); }
                    }
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        return WireJson.Decode(ReadLimited(reader));
                }
                catch (WebException ex) { cancel.ThrowIfCancellationRequested(); throw new IOException("Файл не передан. Проверьте допустимый тип, размер и связь с поддержкой.", ex); }
            }
        }
        /// <summary>
        /// Downloads an attachment whose id must be 40 lowercase hex characters. The bytes go into
        /// a uniquely named temporary file beside the destination. The destination is only replaced
        /// once the whole body is written, and the finally block removes any leftover temporary
        /// file.
        /// </summary>
        public void DownloadChatFile(string dialog, string token, string attachment, string destination, CancellationToken cancel) {
            if (address == null) address = ControlServer.ResolveApi();
            if (!System.Text.RegularExpressions.Regex.IsMatch(dialog ?? "", "^[a-f0-9]{24}$") ||
                !System.Text.RegularExpressions.Regex.IsMatch(attachment ?? "", "^[a-f0-9]{40}$")) throw new IOException("Некорректное вложение.");
            Uri uri = new Uri(address, "/api/chat/download");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST"; request.Proxy = null; request.Timeout = 60000; request.ReadWriteTimeout = 60000; request.ContentType = "application/json";
            if (targetIsPublisher(uri)) request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                return cert != null && WireJson.Hash(cert.GetRawCertData()) == "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2"; };
            byte[] bytes = Encoding.UTF8.GetBytes(WireJson.Encode(new { dialog_id=dialog, token=token, attachment_id=attachment }));
            request.ContentLength = bytes.Length;
            // The name is the destination plus a 32-hex-digit GUID and ".part". It lives in the
            // same directory, so the final move stays within one volume. CreateNew below throws
            // rather than overwrite an existing file.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
            try {
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream output = File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    long written = 0; byte[] buffer = new byte[65536]; int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); written += n;
                        // The count is updated before writing, so exactly 10,485,760 bytes is
                        // accepted and one more byte throws.
                        if (written > 10485760) throw new IOException("Вложение превышает 10 МБ."); output.Write(buffer, 0, n); }
                }
                // File.Replace needs an existing target, so a new destination is moved into place
                // instead. After either call the temporary file is gone and the finally block has
                // nothing to delete.
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }
        /// <summary>
        /// Reads a newline-delimited JSON stream until the server closes it or the token is
        /// cancelled. Error records throw with their detail, heartbeat records are dropped, and
        /// every other record goes to changed on the calling thread. Each read may wait up to 50
        /// seconds, so the heartbeats keep an idle stream from timing out.
        /// </summary>
        public void BillingEvents(object body, Action<Dictionary<string, object>> changed, CancellationToken cancel) {
            if (address == null) address = ControlServer.ResolveApi();
            Uri uri = new Uri(address, "/api/client-billing/events");
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new IOException("Требуется защищённое соединение.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST"; request.Proxy = null; request.Timeout = 20000; request.ReadWriteTimeout = 50000;
            request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            if (targetIsPublisher(uri)) request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
                return cert != null && WireJson.Hash(cert.GetRawCertData()) == "51526fb70cb55c819b3a6e7dbb5c5e9fa56a677d8a7af98e98b2effc762826f2"; };
            byte[] bytes = Encoding.UTF8.GetBytes(WireJson.Encode(body)); request.ContentLength = bytes.Length;
            using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
            {
                using (Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream()) {
                    byte[] buffer = new byte[4096]; MemoryStream text = new MemoryStream(); int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested();
                        // Byte 10 ends a record. Raw bytes are buffered until then, so a
                        // multi-byte UTF-8 character split across two reads is decoded whole. One
                        // record may hold at most 131072 bytes.
                        for (int i = 0; i < n; i++) if (buffer[i] == 10) {
                            Dictionary<string, object> value = WireJson.Decode(Encoding.UTF8.GetString(text.ToArray())); text.SetLength(0);
                            if (value.ContainsKey("error")) throw new IOException(WireJson.Text(value, "detail"));
                            if (!value.ContainsKey("heartbeat")) changed(value);
                        } else { text.WriteByte(buffer[i]); if (text.Length > 131072) throw new IOException("Слишком большой ответ сервиса."); } }
                }
            }
        }

        /// <summary>
        /// Derives the public key from the seed through DeviceIdentity.Public and claims with it.
        /// </summary>
        public TokenBinding Claim(string token, string name, byte[] seed) { return Claim(token, name, DeviceIdentity.Public(seed)); }
        /// <summary>
        /// Registers this device's public key against a pairing token. The new binding starts
        /// pending, and the billing token is passed through TokenBinding.ProtectBillingReceipt
        /// before being stored.
        /// </summary>
        public TokenBinding Claim(string token, string name, string publicKey)
        {
            Dictionary<string, object> result = Post("/api/pairing/claim", new { token = token, name = name, public_key = publicKey });
            return new TokenBinding {
                ClientId = WireJson.Text(result, "client_id"), ServerId = WireJson.Text(result, "server_id"), ServerKeyHash = WireJson.Text(result, "server_key_hash"),
                PublicKey = publicKey, Name = name, PairingStatusToken = WireJson.Text(result, "pairing_status_token"), PairingState = "pending", BillingReceipt=TokenBinding.ProtectBillingReceipt(WireJson.Text(result, "billing_token"))
            };
        }
        public string PairingStatus(TokenBinding binding)
        {
            // The status token stored at claim time identifies the request; the reply must still
            // match the binding.
            return VerifyPairingStatus(Post("/api/pairing/status", new { token = binding.PairingStatusToken }), binding);
        }
        internal static string VerifyPairingStatus(Dictionary<string, object> result, TokenBinding binding)
        {
            // Client, server and the hash of the UTF-8 public key string must all match, so a
            // status answer for another device is rejected.
            if (WireJson.Text(result, "client_id") != binding.ClientId || WireJson.Text(result, "server_id") != binding.ServerId ||
                WireJson.Text(result, "public_key_hash") != WireJson.Hash(Encoding.UTF8.GetBytes(binding.PublicKey)))
                throw new IOException("Ответ подтверждения относится к другому устройству.");
            string state = WireJson.Text(result, "state");
            // Only these four states are accepted; anything else, including a missing state,
            // throws.
            if (state != "pending" && state != "active" && state != "revoked" && state != "unavailable") throw new IOException("Неизвестный статус подтверждения.");
            return state;
        }
        /// <summary>
        /// Sends device metadata under a signed challenge. The metadata is encoded once, and that
        /// same string is both hashed into target_id and sent as report_json. This lets the server
        /// match the signed digest to the stored report.
        /// </summary>
        public void Report(TokenBinding binding, IDeviceSigner signer, object metadata)
        {
            string canonical = WireJson.Encode(metadata);
            string digest = WireJson.Hash(Encoding.UTF8.GetBytes(canonical));
            Dictionary<string, object> challenge = Post("/api/devices/challenge",
                new { subject_type="client", subject_id=binding.ClientId, purpose="client_report", target_id=digest }, 15000, default(CancellationToken));
            string message = WireJson.Text(challenge, "message");
            Dictionary<string, object> decoded = WireJson.Decode(message);
            // The signer is compared with the binding here, after the challenge request, and the
            // target must equal the digest computed above.
            if (signer.PublicKey != binding.PublicKey || Convert.ToInt32(decoded["v"]) != 1 || WireJson.Text(decoded, "purpose") != "client_report" ||
                WireJson.Text(decoded, "subject_type") != "client" || WireJson.Text(decoded, "subject_id") != binding.ClientId ||
                WireJson.Text(decoded, "target_id") != digest || WireJson.Text(decoded, "challenge") != WireJson.Text(challenge, "challenge_id") ||
                (WireJson.Text(decoded,"nonce") ?? "").Length < 32) throw new IOException("Сервис запросил подтверждение других сведений устройства.");
            // The reply is not read; any failure throws from Post.
            Post("/api/clients/" + binding.ClientId + "/report", new { report_json=canonical, proof=new { challenge_id=challenge["challenge_id"], signature=signer.Sign(message) } }, 15000,default(CancellationToken));
        }
        /// <summary>
        /// Fetches a fresh licence. The binding must be schema 1 and the signer must hold the bound
        /// key. The signed challenge is exchanged for a token, which is verified, and the raw token
        /// is kept under _token so LicenseCached can store it.
        /// </summary>
        public Dictionary<string, object> License(TokenBinding binding, IDeviceSigner signer)
        {
            if (binding.Schema != 1 || signer.PublicKey != binding.PublicKey) throw new IOException("Ключ не соответствует привязке устройства.");
            Dictionary<string, object> challenge = Post("/api/devices/challenge",
                new { subject_type="client", subject_id=binding.ClientId, purpose="license" }, 15000, default(CancellationToken));
            string message = WireJson.Text(challenge, "message");
            Dictionary<string, object> decoded = WireJson.Decode(message);
            if (Convert.ToInt32(decoded["v"]) != 1 || WireJson.Text(decoded, "purpose") != "license" || WireJson.Text(decoded, "subject_type") != "client" ||
                WireJson.Text(decoded, "subject_id") != binding.ClientId || decoded["target_id"] != null || WireJson.Text(decoded, "challenge") != WireJson.Text(challenge, "challenge_id") ||
                (WireJson.Text(decoded, "nonce") ?? "").Length < 32) throw new IOException("Сервис запросил подтверждение другой операции.");
            string token = WireJson.Text(Post("/api/devices/license", new { challenge_id = challenge["challenge_id"], signature = signer.Sign(message) }), "license");
            Dictionary<string, object> claims = VerifyLicense(token, binding, trustedKey, trustedIssuer);
            claims["_token"] = token;
            return claims;
        }
        /// <summary>
        /// A live licence is written atomically to the cache and the file is restricted. On failure
        /// the cached token is used only for transport-level outages and is re-verified with the
        /// same rules, so an expired cache still throws. The result then carries _from_cache.
        /// </summary>
        public Dictionary<string, object> LicenseCached(TokenBinding binding, IDeviceSigner signer, string cache) {
            try { Dictionary<string, object> live = License(binding, signer);
                if (cache != null) { JsonFile.AtomicWrite(cache, Encoding.UTF8.GetBytes((string)live["_token"])); PrivateFiles.Restrict(cache, false); } return live; }
            catch (IOException ex) {
                // The loop walks the whole inner-exception chain and keeps the innermost
                // WebException.
                WebException web = null; for (Exception cursor = ex; cursor != null; cursor = cursor.InnerException) if (cursor is WebException) web = (WebException)cursor;
                // The cache is skipped when the failure is not a WebException at all, such as a
                // rejected live token. It is also skipped when the server answered with an HTTP
                // error or the TLS handshake or trust check failed. Timeouts and connection
                // failures fall through to the cache.
                if (cache == null || !File.Exists(cache) || web == null || web.Status == WebExceptionStatus.ProtocolError || web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure) throw;
                if (signer.PublicKey != binding.PublicKey) throw;
                string token = File.ReadAllText(cache);
                Dictionary<string, object> claims = VerifyLicense(token, binding, trustedKey, trustedIssuer);
                claims["_token"] = token; claims["_from_cache"] = true;
                return claims;
            }
        }
        /// <summary>
        /// Checks a header.payload.signature token. The header must name EdDSA, and the signature
        /// is checked over the ASCII header and payload before the claims are parsed. The claims
        /// must then match this issuer, the client audience, the binding's client, server, server
        /// key hash and public key hash, and schema 1. An optional utcNow replaces the clock for
        /// the time checks.
        /// </summary>
        internal static Dictionary<string, object> VerifyLicense(string token, TokenBinding binding, string publicKey, string issuer, long? utcNow = null)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3) throw new IOException("Некорректное разрешение.");
            if (WireJson.Text(WireJson.Decode(Encoding.UTF8.GetString(WireJson.Bytes(parts[0]))), "alg") != "EdDSA") throw new IOException("Неверный алгоритм разрешения.");
            DeviceIdentity.Verify(Convert.FromBase64String(publicKey), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), WireJson.Bytes(parts[2]));
            Dictionary<string, object> claims = WireJson.Decode(Encoding.UTF8.GetString(WireJson.Bytes(parts[1])));
            long now = utcNow ?? WireJson.Now;
            if (WireJson.Text(claims, "iss") != issuer || WireJson.Text(claims, "aud") != "dorrolix-client" || WireJson.Text(claims, "sub") != binding.ClientId ||
                WireJson.Text(claims, "server_id") != binding.ServerId || WireJson.Text(claims, "server_key_hash") != binding.ServerKeyHash ||
                WireJson.Text(claims, "public_key_hash") != WireJson.Hash(Encoding.UTF8.GetBytes(binding.PublicKey)) || Convert.ToInt32(claims["schema"]) != 1)
                throw new IOException("Разрешение выдано другому устройству или серверу. Проверьте привязку клиента.");
            // A licence lifetime bounds clock-rollback to 24 hours without weakening genuine offline work.
            long expiry = Convert.ToInt64(claims["exp"]), issued = Convert.ToInt64(claims["iat"]), notBefore = Convert.ToInt64(claims["nbf"]);
            // max_session_seconds is the session lease and must be from 1 to 3600 seconds.
            int lease = Convert.ToInt32(claims["max_session_seconds"]);
            // The lifetime may be at most 86401 seconds: with iat 1000, exp 87401 passes and 87402
            // throws. nbf must also come before exp.
            if (expiry <= issued || expiry - issued > 86401 || notBefore >= expiry || lease <= 0 || lease > 3600)
                throw new IOException("Некорректные ограничения разрешения сервиса.");
            // Up to 60 seconds of clock skew is tolerated. With now at 1000, an iat of 1060 passes
            // and 1061 throws.
            if (issued > now + 60 || notBefore > now + 60) throw new IOException("Часы Windows отстают от сервера более чем на минуту. Включите автоматическую настройку даты и времени и синхронизируйте часы.");
            // An expiry equal to now already counts as expired.
            if (expiry <= now) throw new IOException("Срок разрешения истёк. Проверьте дату и время Windows и доступность сервиса Ключер.");
            return claims;
        }
        /// <summary>
        /// Reads subscription_until from a token verified with its own iat as the clock. Signature
        /// and binding are still checked, but the time checks always pass because exp must exceed
        /// iat. Returns null when the claim is absent, and throws when it falls before the
        /// licence's exp.
        /// </summary>
        internal static long? SubscriptionNotice(string token, TokenBinding binding, string publicKey, string issuer) {
            string[] parts=(token??"").Split('.'); if(parts.Length!=3) throw new IOException("Некорректное разрешение.");
            Dictionary<string,object> raw=WireJson.Decode(Encoding.UTF8.GetString(WireJson.Bytes(parts[1])));
            Dictionary<string,object> doc=VerifyLicense(token,binding,publicKey,issuer,Convert.ToInt64(raw["iat"]));
            object value; if(!doc.TryGetValue("subscription_until",out value)) return null;
            long grace=Convert.ToInt64(value); if(grace<Convert.ToInt64(doc["exp"])) throw new IOException("Некорректный срок подписки."); return grace;
        }
    }

    /// <summary>
    /// The billing session SubscriptionForm works through. Calls block, never overlap, and run on
    /// pool threads; each failure is an IOException or OperationCanceledException.
    /// </summary>
    internal interface IClientBilling : IDisposable
    {
        Dictionary<string, object> Status(CancellationToken cancel);
        /// <summary>requestJson is sent verbatim, since it is the invoice's idempotency key.</summary>
        Dictionary<string, object> Invoice(string requestJson, CancellationToken cancel);
        byte[] Pdf(string invoiceId, CancellationToken cancel);
    }

    /// <summary>
    /// Billing over SubscriptionApi. Every body carries client_id and the DPAPI-unwrapped billing
    /// receipt as billing_token; no device key or PIN is involved. Follow streams live statuses to
    /// an open form until Dispose.
    /// </summary>
    internal sealed class ClientBilling : IClientBilling
    {
        private readonly SubscriptionApi api;
        private readonly TokenBinding binding;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public ClientBilling(SubscriptionApi api, TokenBinding binding)
        {
            this.api = api;
            this.binding = binding;
        }

        private string Receipt()
        {
            string receipt = binding.ReadBillingReceipt();
            if (string.IsNullOrEmpty(receipt)) throw new IOException("Нет доступа к оплате для этого устройства. Повторите привязку приложения.");
            return receipt;
        }

        public Dictionary<string, object> Status(CancellationToken cancel)
        {
            return api.Post("/api/client-billing/status", new { client_id = binding.ClientId, billing_token = Receipt() }, 15000, cancel);
        }

        /// <summary>
        /// The request travels as the string field request, so its bytes reach the server
        /// unchanged instead of being encoded a second time.
        /// </summary>
        public Dictionary<string, object> Invoice(string requestJson, CancellationToken cancel)
        {
            return api.Post("/api/client-billing/invoice", new { client_id = binding.ClientId, billing_token = Receipt(), request = requestJson }, 15000, cancel);
        }

        public byte[] Pdf(string invoiceId, CancellationToken cancel)
        {
            return api.InvoicePdf(new { client_id = binding.ClientId, billing_token = Receipt(), invoice_id = invoiceId }, cancel);
        }

        /// <summary>
        /// Starts a background thread that hands each pushed status to form.ApplyLive on the UI
        /// thread. A closed or failed stream is reopened after 10 seconds; Dispose ends it. Returns
        /// this, so a form factory can return the result directly.
        /// </summary>
        public ClientBilling Follow(SubscriptionForm form)
        {
            CancellationToken cancel = stop.Token;
            new Thread(delegate() {
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        api.BillingEvents(new { client_id = binding.ClientId, billing_token = Receipt() }, delegate(Dictionary<string, object> status) {
                            if (!cancel.IsCancellationRequested) form.BeginInvoke(new Action<Dictionary<string, object>>(form.ApplyLive), status);
                        }, cancel);
                    }
                    catch (Exception) { }
                    cancel.WaitHandle.WaitOne(10000);
                }
            }) { IsBackground = true, Name = "DorroLix billing events" }.Start();
            return this;
        }

        /// <summary>Cancels the event stream; a running call ends through its own token.</summary>
        public void Dispose()
        {
            stop.Cancel();
        }
    }
}
