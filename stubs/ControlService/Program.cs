/*
 * STAND-IN for the DorroLix control service, for local runs and tests only (the maker's service
 * cannot be had here). Plain HTTP on 127.0.0.1, all state in memory. It serves every path src/
 * calls: /health, pairing claim and status, device challenges with Ed25519 checks of the client's
 * signatures, the device report, the support chat (open, poll, send, human, file upload and
 * download), client billing (status, invoice, invoice PDF, NDJSON events) and the update feed
 * folder (GET /feed/<file>). Licence requests are always refused: this stand-in holds no vendor
 * key and never issues a licence. Billing stays unpaid until a test calls POST /stub/pay; a
 * pairing stays pending until POST /stub/approve. Each claim appends the device key, with the
 * forced command, to the token server stand-in's authorized_keys.
 * Usage: dotnet ControlService.dll --port N [--feed DIR] [--authorized-keys FILE]
 *        [--forced-command CMD] [--server-key HOSTKEY.pub]
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DorroLix.Stubs;

/// <summary>An HTTP error reply: status plus the JSON body {detail, code}.</summary>
sealed class Fail : Exception {
  public readonly int Status; public readonly string Code;
  public Fail(int status, string code, string detail) : base(detail) { Status = status; Code = code; }
}

sealed class Device {
  public string Id, Name, PublicKey, StatusToken, BillingToken, State = "pending";
  public int ExtraClients, ExtraSignatures;
  public DateTimeOffset? PaidUntil;
  public readonly List<JsonObject> Invoices = new List<JsonObject>();
  public readonly Dictionary<string, string> Requests = new Dictionary<string, string>();
  /// <summary>Raised on every billing change; the events stream sends a status when it moves.</summary>
  public long Version;
}

sealed class Challenge { public string Id, ClientId, Purpose, Target, Message; public DateTimeOffset Expires; public bool Used; }

sealed class Dialog {
  public string Id, Token, ClientId, Status = "bot";
  public readonly List<JsonObject> Messages = new List<JsonObject>();
  public readonly Dictionary<string, (string Name, byte[] Data)> Files = new Dictionary<string, (string, byte[])>();
  public readonly Dictionary<string, JsonObject> Uploads = new Dictionary<string, JsonObject>();
}

static class Program {
  static string feed, authorizedKeys, forcedCommand, serverKeyHash;
  const string ServerId = "stub-token-server";
  /// <summary>One lock for all state; long polls and event streams wait on it for changes.</summary>
  static readonly object gate = new object();
  /// <summary>Replies keep Cyrillic readable instead of \u-escaping it.</summary>
  static readonly JsonSerializerOptions readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
  static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
  static readonly HashSet<string> claimedCodes = new HashSet<string>();
  static readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
  static readonly Dictionary<string, Dialog> dialogs = new Dictionary<string, Dialog>();
  static readonly List<JsonObject> reports = new List<JsonObject>();
  static long nextMessage = 1, nextInvoice = 1001;
  /// <summary>The tariffs: code, name, months, discounted term price, discounted add-on price, discount %.</summary>
  static readonly (string Code, string Name, int Months, long Amount, long Addon, int Discount)[] plans = {
    ("monthly", "1 месяц", 1, 99000, 10000, 0), ("quarterly", "3 месяца", 3, 267300, 27000, 10), ("yearly", "12 месяцев", 12, 950400, 96000, 20) };

  static int Main(string[] args) {
    int port = 0;
    for (int i = 0; i + 1 < args.Length; i += 2) {
      switch (args[i]) {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--feed": feed = args[i + 1]; break;
        case "--authorized-keys": authorizedKeys = args[i + 1]; break;
        case "--forced-command": forcedCommand = args[i + 1]; break;
        case "--server-key": serverKeyHash = Hash(File.ReadAllText(args[i + 1]).Split(' ')[1]); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
      }
    }
    if (port <= 0) { Console.Error.WriteLine("--port is required"); return 2; }
    serverKeyHash ??= Hash("stub-server-key");
    ThreadPool.SetMinThreads(64, 64);
    var listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    Console.WriteLine("control stand-in listening on http://127.0.0.1:" + port + "/");
    while (true) { var context = listener.GetContext(); Task.Run(() => Handle(context)); }
  }

  static void Handle(HttpListenerContext context) {
    var request = context.Request; var response = context.Response;
    string path = request.Url.AbsolutePath; int status = 200;
    try {
      if (request.HttpMethod == "GET" && path == "/health") Reply(response, new JsonObject { ["status"] = "ok" });
      else if (request.HttpMethod == "GET" && path.StartsWith("/feed/")) Feed(response, path.Substring(6));
      else if (request.HttpMethod == "GET" && path == "/stub/reports") { lock (gate) Reply(response, new JsonObject { ["reports"] = new JsonArray(reports.Select(r => (JsonNode)r.DeepClone()).ToArray()) }); }
      else if (request.HttpMethod != "POST") throw new Fail(404, "not_found", "Нет такого адреса.");
      else if (path.StartsWith("/api/chat/files/")) Reply(response, Upload(request, path.Substring(16)));
      else if (path == "/api/chat/download") Download(response, Body(request));
      else if (path == "/api/client-billing/invoice-pdf") Pdf(response, Body(request));
      else if (path == "/api/client-billing/events") Events(response, Body(request));
      else Reply(response, Route(path, Body(request)));
    } catch (Fail fail) {
      status = fail.Status; Reply(response, new JsonObject { ["detail"] = fail.Message, ["code"] = fail.Code }, fail.Status);
    } catch (Exception error) {
      status = 500; try { Reply(response, new JsonObject { ["detail"] = "Ошибка стенда: " + error.Message, ["code"] = "stub_error" }, 500); } catch { }
    }
    Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss") + " " + request.HttpMethod + " " + path + " " + status);
  }

  static JsonObject Route(string path, JsonObject body) {
    Match report = Regex.Match(path, "^/api/clients/([^/]+)/report$");
    if (report.Success) return Report(report.Groups[1].Value, body);
    switch (path) {
      case "/api/pairing/claim": return Claim(body);
      case "/api/pairing/status": return PairingStatus(body);
      case "/api/devices/challenge": return NewChallenge(body);
      case "/api/devices/license": throw new Fail(403, "license_refused", "Стенд не выдаёт разрешения: ключ издателя здесь недоступен.");
      case "/api/chat/open": return ChatOpen(body);
      case "/api/chat/poll": return ChatPoll(body, null);
      case "/api/chat/send": return ChatSend(body);
      case "/api/chat/human": return ChatPoll(body, "waiting_human");
      case "/api/client-billing/status": lock (gate) return Status(Billing(body));
      case "/api/client-billing/invoice": return Invoice(body);
      case "/stub/approve": return Approve(body);
      case "/stub/pay": return Pay(body);
      case "/stub/reply": return OperatorReply(body);
      default: throw new Fail(404, "not_found", "Нет такого адреса.");
    }
  }

  // ---- pairing ----

  static JsonObject Claim(JsonObject body) {
    string code = Text(body, "token"), name = Text(body, "name"), key = Text(body, "public_key");
    if (string.IsNullOrWhiteSpace(code) || code.Length > 200 || string.IsNullOrWhiteSpace(name)) throw new Fail(400, "bad_request", "Укажите код привязки и имя устройства.");
    byte[] raw; try { raw = Convert.FromBase64String(key ?? ""); } catch (FormatException) { raw = null; }
    if (raw == null || raw.Length != 32) throw new Fail(400, "bad_public_key", "Некорректный ключ устройства.");
    var device = new Device { Id = Hex(16), Name = name, PublicKey = key, StatusToken = Token(), BillingToken = Token() };
    lock (gate) {
      if (!claimedCodes.Add(code)) throw new Fail(409, "code_used", "Код привязки уже использован.");
      devices[device.Id] = device;
      if (authorizedKeys != null) File.AppendAllText(authorizedKeys, (forcedCommand == null ? "restrict" : "restrict,command=\"" + forcedCommand + "\"") + " ssh-ed25519 " + Convert.ToBase64String(SshBlob(raw)) + " dorrolix-" + device.Id + "\n");
    }
    return new JsonObject { ["client_id"] = device.Id, ["server_id"] = ServerId, ["server_key_hash"] = serverKeyHash,
      ["pairing_status_token"] = device.StatusToken, ["billing_token"] = device.BillingToken };
  }

  /// <summary>The SSH wire form of an ed25519 public key: string "ssh-ed25519", string key.</summary>
  static byte[] SshBlob(byte[] key) {
    var output = new MemoryStream();
    foreach (byte[] part in new[] { Encoding.ASCII.GetBytes("ssh-ed25519"), key }) {
      output.Write(new[] { (byte)0, (byte)0, (byte)0, (byte)part.Length }); output.Write(part);
    }
    return output.ToArray();
  }

  static JsonObject PairingStatus(JsonObject body) {
    string token = Text(body, "token");
    lock (gate) {
      Device device = devices.Values.FirstOrDefault(d => d.StatusToken == token) ?? throw new Fail(404, "unknown_pairing", "Запрос привязки не найден.");
      return new JsonObject { ["client_id"] = device.Id, ["server_id"] = ServerId, ["public_key_hash"] = Hash(device.PublicKey), ["state"] = device.State };
    }
  }

  /// <summary>Test-only: {client_id} or {token} (the pairing status token), optional state (default active).</summary>
  static JsonObject Approve(JsonObject body) {
    string id = Text(body, "client_id"), token = Text(body, "token"), state = Text(body, "state") ?? "active";
    if (state != "active" && state != "revoked" && state != "unavailable" && state != "pending") throw new Fail(400, "bad_state", "Неизвестное состояние.");
    lock (gate) {
      Device device = devices.Values.FirstOrDefault(d => d.Id == id || d.StatusToken == token) ?? throw new Fail(404, "unknown_pairing", "Запрос привязки не найден.");
      device.State = state;
      return new JsonObject { ["client_id"] = device.Id, ["state"] = device.State };
    }
  }

  // ---- device challenges ----

  static JsonObject NewChallenge(JsonObject body) {
    string subject = Text(body, "subject_id"), purpose = Text(body, "purpose"), target = Text(body, "target_id");
    if (Text(body, "subject_type") != "client") throw new Fail(400, "bad_subject", "Поддерживаются только клиенты.");
    if (purpose != "support_chat" && purpose != "client_report" && purpose != "license") throw new Fail(400, "bad_purpose", "Неизвестная операция.");
    if ((purpose == "client_report") != (target != null) || (target != null && !Regex.IsMatch(target, "^[a-f0-9]{64}$"))) throw new Fail(400, "bad_target", "Некорректный объект подтверждения.");
    var challenge = new Challenge { Id = Hex(16), Purpose = purpose, Target = target, ClientId = subject, Expires = DateTimeOffset.UtcNow.AddMinutes(5) };
    challenge.Message = new JsonObject { ["v"] = 1, ["purpose"] = purpose, ["subject_type"] = "client", ["subject_id"] = subject,
      ["target_id"] = target, ["challenge"] = challenge.Id, ["nonce"] = Token() }.ToJsonString();
    lock (gate) {
      if (!devices.TryGetValue(subject ?? "", out Device device)) throw new Fail(404, "unknown_client", "Устройство не найдено.");
      if (device.State == "revoked") throw new Fail(403, "revoked", "Привязка устройства отозвана.");
      challenges[challenge.Id] = challenge;
    }
    return new JsonObject { ["challenge_id"] = challenge.Id, ["message"] = challenge.Message };
  }

  /// <summary>
  /// Checks a {challenge_id, signature} proof: the challenge must be fresh, unused, for this
  /// purpose (and client and target when given), and the signature must verify over the exact
  /// message string with the bound key. Every challenge is spent by its first use. Call under gate.
  /// </summary>
  static Device Verify(JsonNode proof, string purpose, string clientId, string target) {
    string id = Text(proof as JsonObject, "challenge_id"), signature = Text(proof as JsonObject, "signature");
    if (id == null || !challenges.TryGetValue(id, out Challenge challenge) || challenge.Used || challenge.Expires < DateTimeOffset.UtcNow)
      throw new Fail(403, "bad_challenge", "Подтверждение устарело или уже использовано. Повторите запрос.");
    challenge.Used = true;
    if (challenge.Purpose != purpose || (clientId != null && challenge.ClientId != clientId) || challenge.Target != target)
      throw new Fail(403, "bad_challenge", "Подтверждение выдано для другой операции.");
    Device device = devices[challenge.ClientId];
    bool valid = false;
    try {
      var verifier = new Ed25519Signer();
      verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(device.PublicKey), 0));
      byte[] message = Encoding.UTF8.GetBytes(challenge.Message);
      verifier.BlockUpdate(message, 0, message.Length);
      valid = verifier.VerifySignature(Convert.FromBase64String(signature ?? ""));
    } catch (FormatException) { }
    if (!valid) throw new Fail(403, "bad_signature", "Подпись устройства не прошла проверку.");
    return device;
  }

  static JsonObject Report(string clientId, JsonObject body) {
    string json = Text(body, "report_json") ?? throw new Fail(400, "bad_request", "Нет сведений устройства.");
    lock (gate) {
      Verify(body["proof"], "client_report", clientId, Hash(json));
      reports.Add(new JsonObject { ["client_id"] = clientId, ["report_json"] = json, ["received"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }
    return new JsonObject { ["ok"] = true };
  }

  // ---- support chat ----

  /// <summary>Finds the dialog and checks its token; call under gate.</summary>
  static Dialog FindDialog(string id, string token) {
    if (id == null || !dialogs.TryGetValue(id, out Dialog dialog)) throw new Fail(404, "unknown_dialog", "Диалог не найден.");
    if (token != dialog.Token) throw new Fail(403, "bad_token", "Нет доступа к диалогу.");
    return dialog;
  }

  static JsonObject View(Dialog dialog, long after) {
    var rows = new JsonArray(dialog.Messages.Where(m => (long)m["id"] > after).Select(m => (JsonNode)m.DeepClone()).ToArray());
    return new JsonObject { ["dialog_id"] = dialog.Id, ["last_id"] = dialog.Messages.Count == 0 ? 0 : (long)dialog.Messages[^1]["id"],
      ["status"] = dialog.Status, ["typing"] = false, ["queued"] = false, ["messages"] = rows };
  }

  static JsonObject Add(Dialog dialog, string role, string text, string requestId = null, JsonArray attachments = null) {
    var message = new JsonObject { ["id"] = nextMessage++, ["request_id"] = requestId, ["role"] = role, ["text"] = text,
      ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["attachments"] = attachments ?? new JsonArray() };
    dialog.Messages.Add(message); Monitor.PulseAll(gate);
    return message;
  }

  static JsonObject ChatOpen(JsonObject body) {
    lock (gate) {
      Dialog dialog;
      if (body["resume"] is JsonObject resume) dialog = FindDialog(Text(resume, "dialog_id"), Text(resume, "token"));
      else {
        Device device = Verify(body["proof"], "support_chat", null, null);
        dialog = new Dialog { Id = Hex(12), Token = Token(), ClientId = device.Id };
        dialogs[dialog.Id] = dialog;
        Add(dialog, "bot", "Здравствуйте! Это тестовый стенд поддержки Ключер. Опишите вопрос.");
      }
      JsonObject view = View(dialog, 0); view["token"] = dialog.Token;
      return view;
    }
  }

  /// <summary>Long poll: waits up to wait seconds (at most 25) for messages after the given id.</summary>
  static JsonObject ChatPoll(JsonObject body, string status) {
    long after = Number(body, "after"); int wait = (int)Math.Clamp(Number(body, "wait"), 0, 25);
    DateTime deadline = DateTime.UtcNow.AddSeconds(wait);
    lock (gate) {
      Dialog dialog = FindDialog(Text(body, "dialog_id"), Text(body, "token"));
      if (status != null && dialog.Status != status) { dialog.Status = status; return View(dialog, after); }
      while (!dialog.Messages.Any(m => (long)m["id"] > after) && DateTime.UtcNow < deadline) Monitor.Wait(gate, deadline - DateTime.UtcNow);
      return View(dialog, after);
    }
  }

  static JsonObject ChatSend(JsonObject body) {
    string text = (Text(body, "text") ?? "").Trim(), requestId = Text(body, "request_id");
    if (text.Length == 0 || text.Length > 2000) throw new Fail(400, "bad_text", "Сообщение должно быть от 1 до 2000 символов.");
    lock (gate) {
      Dialog dialog = FindDialog(Text(body, "dialog_id"), Text(body, "token"));
      // A repeated request_id is the same message sent again, so it is not stored twice.
      JsonObject message = dialog.Messages.FirstOrDefault(m => requestId != null && (string)m["request_id"] == requestId) ?? Add(dialog, "client", text, requestId);
      return new JsonObject { ["ok"] = true, ["id"] = (long)message["id"], ["last_id"] = (long)dialog.Messages[^1]["id"] };
    }
  }

  /// <summary>Test-only: {dialog_id, text, role (default operator), status (optional)} adds a support message.</summary>
  static JsonObject OperatorReply(JsonObject body) {
    lock (gate) {
      if (!dialogs.TryGetValue(Text(body, "dialog_id") ?? "", out Dialog dialog)) throw new Fail(404, "unknown_dialog", "Диалог не найден.");
      if (Text(body, "status") != null) dialog.Status = Text(body, "status");
      return new JsonObject { ["id"] = (long)Add(dialog, Text(body, "role") ?? "operator", Text(body, "text") ?? "")["id"] };
    }
  }

  static JsonObject Upload(HttpListenerRequest request, string dialogId) {
    byte[] data = Read(request, 10485760);
    if (data.Length == 0) throw new Fail(400, "empty_file", "Пустой файл.");
    string name = Path.GetFileName(Uri.UnescapeDataString(request.Headers["X-File-Name"] ?? "")), key = request.Headers["Idempotency-Key"];
    if (name.Length == 0) name = "file";
    lock (gate) {
      Dialog dialog = FindDialog(dialogId, request.Headers["X-Client-Token"]);
      if (key != null && dialog.Uploads.TryGetValue(key, out JsonObject earlier)) return (JsonObject)earlier.DeepClone();
      string id = Hex(20);
      dialog.Files[id] = (name, data);
      var attachment = new JsonObject { ["id"] = id, ["filename"] = name, ["size"] = data.Length };
      JsonObject message = Add(dialog, "client", "", null, new JsonArray(attachment.DeepClone()));
      var result = new JsonObject { ["attachment"] = attachment, ["message_id"] = (long)message["id"], ["last_id"] = (long)message["id"] };
      if (key != null) dialog.Uploads[key] = (JsonObject)result.DeepClone();
      return result;
    }
  }

  static void Download(HttpListenerResponse response, JsonObject body) {
    (string Name, byte[] Data) file;
    lock (gate) {
      Dialog dialog = FindDialog(Text(body, "dialog_id"), Text(body, "token"));
      if (!dialog.Files.TryGetValue(Text(body, "attachment_id") ?? "", out file)) throw new Fail(404, "unknown_attachment", "Вложение не найдено.");
    }
    Raw(response, "application/octet-stream", file.Data);
  }

  // ---- client billing ----

  /// <summary>Checks client_id and billing_token; call under gate.</summary>
  static Device Billing(JsonObject body) {
    if (!devices.TryGetValue(Text(body, "client_id") ?? "", out Device device) || Text(body, "billing_token") != device.BillingToken)
      throw new Fail(403, "billing_forbidden", "Нет доступа к оплате для этого устройства.");
    return device;
  }

  static JsonObject Status(Device device) {
    bool paid = device.PaidUntil > DateTimeOffset.UtcNow;
    var status = new JsonObject { ["state"] = paid ? "paid" : "unpaid", ["extra_clients"] = device.ExtraClients, ["extra_signatures"] = device.ExtraSignatures,
      ["plans"] = new JsonArray(plans.Select(p => (JsonNode)new JsonObject { ["code"] = p.Code, ["name"] = p.Name, ["amount_kop"] = p.Amount, ["addon_kop"] = p.Addon, ["discount"] = p.Discount }).ToArray()),
      ["invoices"] = new JsonArray(device.Invoices.Select(i => i.DeepClone()).ToArray()) };
    if (paid) status["paid_until"] = device.PaidUntil.Value.ToString("o");
    return status;
  }

  /// <summary>The request string is the idempotency key: the same request_id with the same bytes returns the same invoice.</summary>
  static JsonObject Invoice(JsonObject body) {
    string raw = Text(body, "request") ?? throw new Fail(400, "bad_request", "Нет условий счёта.");
    JsonObject terms;
    try { terms = JsonNode.Parse(raw) as JsonObject; } catch (Exception) { terms = null; }
    string requestId = Text(terms, "request_id"), code = Text(terms, "plan");
    if (string.IsNullOrEmpty(requestId) || requestId.Length > 100) throw new Fail(400, "bad_request", "Некорректный запрос счёта.");
    long clients = Number(terms, "extra_clients"), signatures = Number(terms, "extra_signatures"), expected = Number(terms, "expected_amount_kop");
    lock (gate) {
      Device device = Billing(body);
      if (device.Requests.TryGetValue(requestId, out string earlier)) {
        if (earlier != raw) throw new Fail(409, "request_conflict", "Этот запрос счёта уже использован с другими условиями.");
        return (JsonObject)device.Invoices.First(i => (string)i["request_id"] == requestId).DeepClone();
      }
      var plan = plans.FirstOrDefault(p => p.Code == code);
      if (plan.Code == null) throw new Fail(400, "unknown_plan", "Тариф не найден.");
      if (clients < 0 || clients > 10000 || signatures < 0 || signatures > 10000) throw new Fail(400, "bad_counts", "Некорректное число устройств.");
      long total = plan.Amount + (clients + signatures) * plan.Addon;
      if (total != expected) throw new Fail(409, "price_changed", "Стоимость изменилась. Проверьте новый итог.");
      var invoice = new JsonObject { ["id"] = Hex(12), ["number"] = nextInvoice++, ["amount_kop"] = total, ["status"] = "issued", ["kind"] = "renewal",
        ["valid_until"] = DateTimeOffset.UtcNow.AddDays(5).ToString("o"), ["plan"] = plan.Code, ["extra_clients"] = clients, ["extra_signatures"] = signatures,
        ["request_id"] = requestId, ["created_at"] = DateTimeOffset.UtcNow.ToString("o") };
      device.Invoices.Add(invoice); device.Requests[requestId] = raw;
      device.Version++; Monitor.PulseAll(gate);
      return (JsonObject)invoice.DeepClone();
    }
  }

  /// <summary>Test-only: {invoice_id} marks the invoice paid and extends the subscription by its term.</summary>
  static JsonObject Pay(JsonObject body) {
    string id = Text(body, "invoice_id");
    lock (gate) {
      foreach (Device device in devices.Values) {
        JsonObject invoice = device.Invoices.FirstOrDefault(i => (string)i["id"] == id);
        if (invoice == null) continue;
        if ((string)invoice["status"] != "paid") {
          invoice["status"] = "paid";
          DateTimeOffset start = device.PaidUntil > DateTimeOffset.UtcNow ? device.PaidUntil.Value : DateTimeOffset.UtcNow;
          device.PaidUntil = start.AddMonths(plans.First(p => p.Code == (string)invoice["plan"]).Months);
          device.ExtraClients = (int)(long)invoice["extra_clients"]; device.ExtraSignatures = (int)(long)invoice["extra_signatures"];
          device.Version++; Monitor.PulseAll(gate);
        }
        return (JsonObject)invoice.DeepClone();
      }
    }
    throw new Fail(404, "unknown_invoice", "Счёт не найден.");
  }

  static void Pdf(HttpListenerResponse response, JsonObject body) {
    JsonObject invoice;
    lock (gate) {
      Device device = Billing(body);
      invoice = device.Invoices.FirstOrDefault(i => (string)i["id"] == Text(body, "invoice_id")) ?? throw new Fail(404, "unknown_invoice", "Счёт не найден.");
      invoice = (JsonObject)invoice.DeepClone();
    }
    long amount = (long)invoice["amount_kop"];
    Raw(response, "application/pdf", InvoicePdf(new[] {
      "DorroLix test invoice No. " + invoice["number"], "Plan: " + invoice["plan"] + ", extra devices: " + invoice["extra_clients"] + ", extra USB tokens: " + invoice["extra_signatures"],
      "Amount: " + amount / 100 + "." + (amount % 100).ToString("00") + " RUB", "Status: " + invoice["status"], "Valid until: " + invoice["valid_until"],
      "Issued by the local stand-in service. Not a payment document." }));
  }

  /// <summary>A one-page PDF with the lines in Helvetica, with a correct cross-reference table.</summary>
  static byte[] InvoicePdf(string[] lines) {
    var content = new StringBuilder("BT /F1 12 Tf 50 790 Td 16 TL\n");
    foreach (string line in lines) content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
    content.Append("ET\n");
    string[] objects = {
      "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
      "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
      "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
      "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "endstream" };
    var pdf = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++) { offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString())); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
    int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
    pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
    foreach (int offset in offsets) pdf.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
    pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
    return Encoding.ASCII.GetBytes(pdf.ToString());
  }

  /// <summary>
  /// NDJSON: a heartbeat at once and every 15 s, and the full status after every billing change,
  /// until the client goes away.
  /// </summary>
  static void Events(HttpListenerResponse response, JsonObject body) {
    Device device; long seen;
    lock (gate) { device = Billing(body); seen = device.Version; }
    response.StatusCode = 200; response.ContentType = "application/x-ndjson"; response.SendChunked = true;
    Stream output = response.OutputStream;
    string line = "{\"heartbeat\":true}";
    try {
      while (true) {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        output.Write(bytes, 0, bytes.Length); output.Flush();
        lock (gate) {
          DateTime deadline = DateTime.UtcNow.AddSeconds(15);
          while (device.Version == seen && DateTime.UtcNow < deadline) Monitor.Wait(gate, deadline - DateTime.UtcNow);
          if (device.Version != seen) { seen = device.Version; line = Status(device).ToJsonString(readable); } else line = "{\"heartbeat\":true}";
        }
      }
    } catch (Exception) { try { response.Abort(); } catch { } }
  }

  // ---- update feed ----

  static void Feed(HttpListenerResponse response, string name) {
    string file = feed == null ? null : Path.Combine(feed, name);
    if (!Regex.IsMatch(name, "^[A-Za-z0-9_-][A-Za-z0-9._-]*$") || file == null || !File.Exists(file)) throw new Fail(404, "not_found", "Файл обновления не найден.");
    Raw(response, name.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
  }

  // ---- plumbing ----

  static JsonObject Body(HttpListenerRequest request) {
    byte[] data = Read(request, 1048576);
    try { return JsonNode.Parse(data) as JsonObject ?? throw new Fail(400, "bad_json", "Ожидался объект JSON."); }
    catch (JsonException) { throw new Fail(400, "bad_json", "Некорректный JSON."); }
  }

  static byte[] Read(HttpListenerRequest request, int limit) {
    var output = new MemoryStream(); var buffer = new byte[65536]; int count;
    while ((count = request.InputStream.Read(buffer, 0, buffer.Length)) > 0) {
      if (output.Length + count > limit) throw new Fail(413, "too_large", "Слишком большой запрос.");
      output.Write(buffer, 0, count);
    }
    return output.ToArray();
  }

  static void Reply(HttpListenerResponse response, JsonObject body, int status = 200) {
    Raw(response, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString(readable)), status);
  }

  static void Raw(HttpListenerResponse response, string type, byte[] data, int status = 200) {
    response.StatusCode = status; response.ContentType = type; response.ContentLength64 = data.Length;
    response.OutputStream.Write(data, 0, data.Length); response.Close();
  }

  static string Text(JsonObject body, string key) {
    return body != null && body.TryGetPropertyValue(key, out JsonNode node) && node is JsonValue value && value.TryGetValue(out string text) ? text : null;
  }

  static long Number(JsonObject body, string key) {
    try { return body != null && body[key] is JsonValue value ? value.GetValue<long>() : 0; }
    catch (Exception) { throw new Fail(400, "bad_number", "Некорректное число: " + key); }
  }

  static string Hash(string text) { return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))); }
  static string Hex(int bytes) { return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes)); }
  /// <summary>43 characters of base64url from 32 random bytes.</summary>
  static string Token() { return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
}
