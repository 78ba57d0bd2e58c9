/*
 * Keeps a support chat dialog for the current Windows user: ChatClient opens or resumes a dialog,
 * polls for new messages and sends text, while ChatStorage saves the dialog id, token, last seen
 * message id and unsent messages to an encrypted file after every change. Each outgoing message
 * gets a request id and stays pending until the send call returns or a response echoes that id.
 * All access to the state goes under one lock, and network posts run outside it.
 */
namespace DorroLix;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Reflection;

/// <summary>
/// An unsent message; Id goes out as request_id and stays the same on every retry of this message.
/// </summary>
[DataContract] sealed class ChatPending {
  [DataMember] public string Id;
  [DataMember] public string Text;
}

[DataContract] sealed class ChatState {
  [DataMember] public int Schema = 1;
  [DataMember] public string ClientId;
  [DataMember] public string DialogId;
  [DataMember] public string Token;
  [DataMember] public long LastId;
  [DataMember] public List<ChatPending> Pending = new List<ChatPending>();
}

/// <summary>
/// Reads and writes the chat state as support-chat.dat in the given directory, encrypted by default
/// with Windows DPAPI for the current user unless other transforms are passed.
/// </summary>
sealed class ChatStorage {
  readonly string path;
  readonly Func<byte[], byte[]> protect;
  readonly Func<byte[], byte[]> unprotect;
  public ChatStorage(string directory, Func<byte[], byte[]> protect = null,
      Func<byte[], byte[]> unprotect = null) {
    path = Path.Combine(directory, "support-chat.dat");
    this.protect = protect ?? (data => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    this.unprotect = unprotect ?? (data => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
  }
  /// <summary>
  /// A missing file, or one for another client id, another schema or more than 50 pending messages,
  /// yields a fresh empty state; a read, decryption or parse failure throws IOException instead and
  /// leaves the file as it is.
  /// </summary>
  public ChatState Load(string clientId) {
    if (!File.Exists(path)) return new ChatState { ClientId = clientId };
    try {
      var json = unprotect(File.ReadAllBytes(path));
      try {
        var state = JsonFile.Decode<ChatState>(json);
        if (state.Schema == 1 && state.ClientId == clientId && state.Pending != null &&
            state.Pending.Count <= 50)
          return state;
      } finally {
        Array.Clear(json, 0, json.Length);
      }
    } catch {
      throw new IOException("Не удалось прочитать сохранённый чат этого пользователя Windows. Данные чата не изменены.");
    }
    return new ChatState { ClientId = clientId };
  }
  /// <summary>
  /// The plaintext JSON is zeroed after writing, even if the write fails; on Windows NT the file is
  /// restricted through PrivateFiles after each write.
  /// </summary>
  public void Save(ChatState state) {
    var json = JsonFile.Encode(state);
    try {
      JsonFile.AtomicWrite(path, protect(json));
      if (Environment.OSVersion.Platform == PlatformID.Win32NT) PrivateFiles.Restrict(path, false);
    } finally {
      Array.Clear(json, 0, json.Length);
    }
  }
}

// Client side of the authenticated sequential support chat. The dialog state
// is kept in a file protected for the current Windows user.
sealed class ChatClient {
  readonly ChatStorage storage;
  readonly Func<string, object, int, CancellationToken, Dictionary<string, object>> post;
  ChatState state;
  /// <summary>
  /// Guards state; posts run outside it so a long poll does not block Send or the properties.
  /// </summary>
  readonly object gate = new object();
  public ChatClient(string directory, string clientId, SubscriptionApi api = null,
      ChatStorage store = null,
      Func<string, object, int, CancellationToken, Dictionary<string, object>> sender = null) {
    storage = store ?? new ChatStorage(directory);
    state = storage.Load(clientId);
    var transport = api ?? new SubscriptionApi();
    post = sender ?? ((path, body, timeout, cancel) => transport.Post(path, body, timeout, cancel));
  }
  public string DialogId { get { lock (gate) return state.DialogId; } }
  public string Token { get { lock (gate) return state.Token; } }
  public int PendingCount { get { lock (gate) return state.Pending.Count; } }
  public bool HasDialog { get { lock (gate) return !String.IsNullOrEmpty(state.DialogId) && !String.IsNullOrEmpty(state.Token); } }
  internal static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> value, string key) {
    object raw;
    if (!value.TryGetValue(key, out raw) || !(raw is IEnumerable)) return Enumerable.Empty<Dictionary<string, object>>();
    // JavaScriptSerializer materialises object collections as object[], so
    // the rows are filtered by type.
    return ((IEnumerable)raw).OfType<Dictionary<string, object>>();
  }
  /// <summary>
  /// after carries LastId so the server can return only newer messages; wait is how long the server
  /// may hold the request.
  /// </summary>
  object Request(int wait = 0) { lock (gate) return new { dialog_id = state.DialogId, token = state.Token, after = state.LastId, wait = wait }; }
  /// <summary>
  /// Tries to resume the saved dialog first; a 403 or 404 reply falls back to a new dialog opened
  /// with the proof from authorize, and any other failure propagates.
  /// </summary>
  public async Task<Dictionary<string, object>> Open(Func<Task<object>> authorize, CancellationToken cancel) {
    var version = typeof(ChatClient).Assembly.GetName().Version.ToString(3);
    Dictionary<string, object> response = null;
    if (HasDialog) {
      try {
        var resume = new { dialog_id = DialogId, token = Token };
        response = await Task.Run(() => post("/api/chat/open",
            new { resume = resume, version = version, timezone = DeviceTime.Zone() }, 30000, cancel), cancel);
      } catch (IOException ex) {
        var status = ex.Data.Contains("httpStatus") ? (int)ex.Data["httpStatus"] : 0;
        if (status != 403 && status != 404) throw;
      }
    }
    if (response == null) {
      var proof = await authorize();
      cancel.ThrowIfCancellationRequested();
      response = await Task.Run(() => post("/api/chat/open", new { proof = proof,
        version = version,
        timezone = DeviceTime.Zone() }, 30000, cancel), cancel);
    }
    lock (gate) {
      var dialog = WireJson.Text(response, "dialog_id");
      var token = WireJson.Text(response, "token");
      // Dialog ids must be 24 lowercase hex characters and tokens at least 30 characters,
      // otherwise nothing is stored.
      if (!System.Text.RegularExpressions.Regex.IsMatch(dialog ?? "", "^[a-f0-9]{24}$") || (token ?? "").Length < 30)
        throw new IOException("Некорректный ответ чата поддержки.");
      // Pending messages belong to the old dialog and are dropped when the server hands out
      // another one; LastId restarts at 0 and Accept raises it from the response.
      if (state.DialogId != null && state.DialogId != dialog) state.Pending.Clear();
      state.DialogId = dialog; state.Token = token; state.LastId = 0;
      Accept(response);
      storage.Save(state);
    }
    return response;
  }
  /// <summary>
  /// Runs under gate. LastId only grows: stored 42 and last_id 40 keeps 42. Pending messages whose
  /// request_id appears in the returned messages count as delivered.
  /// </summary>
  void Accept(Dictionary<string, object> response) {
    object last;
    if (response.TryGetValue("last_id", out last)) state.LastId = Math.Max(state.LastId, Convert.ToInt64(last));
    var seen = new HashSet<string>(Rows(response, "messages").Select(m => WireJson.Text(m, "request_id")).Where(s => s != null));
    state.Pending.RemoveAll(p => seen.Contains(p.Id));
  }
  public Dictionary<string, object> Poll(CancellationToken cancel) {
    // The server may wait up to 20 seconds before answering.
    var response = post("/api/chat/poll", Request(20), 30000, cancel);
    cancel.ThrowIfCancellationRequested();
    lock (gate) { Accept(response); storage.Save(state); }
    return response;
  }
  /// <summary>
  /// An identical pending text reuses its entry and id, so retrying a message adds no duplicate;
  /// the cap of 50 matches the limit Load accepts.
  /// </summary>
  public void Send(string text, CancellationToken cancel) {
    text = (text ?? "").Trim();
    if (text.Length == 0 || text.Length > 2000) throw new IOException("Введите сообщение длиной от 1 до 2000 символов.");
    ChatPending pending;
    string dialog, token;
    lock (gate) {
      pending = state.Pending.FirstOrDefault(p => p.Text == text);
      if (pending == null) {
        if (state.Pending.Count >= 50) throw new IOException("Слишком много неотправленных сообщений. Дождитесь восстановления связи.");
        pending = new ChatPending { Id = Guid.NewGuid().ToString("N"), Text = text };
        state.Pending.Add(pending);
      }
      dialog = state.DialogId; token = state.Token;
      // Saved before the send, so a message with an unknown outcome survives a terminated process.
      storage.Save(state);
    }
    // Without an open dialog the message still stays saved as pending for a later retry.
    if (dialog == null || token == null) throw new IOException("Сначала откройте чат поддержки.");
    post("/api/chat/send", new { dialog_id = dialog, token = token, text = pending.Text,
      request_id = pending.Id, timezone = DeviceTime.Zone() }, 30000, cancel);
    // Removed only after post returns without throwing; on failure it stays pending.
    lock (gate) { state.Pending.RemoveAll(p => p.Id == pending.Id); storage.Save(state); }
  }
  public void RetryPending(CancellationToken cancel) {
    // Texts are copied under the lock, and each Send finds its existing entry by text, so ids stay
    // the same.
    string[] texts; lock (gate) texts = state.Pending.Select(p => p.Text).ToArray();
    foreach (var text in texts) { cancel.ThrowIfCancellationRequested(); Send(text, cancel); }
  }
  public void Human(CancellationToken cancel) { post("/api/chat/human", Request(0), 30000, cancel); }
}
