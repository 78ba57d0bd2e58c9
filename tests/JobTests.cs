/*
 * The jobs of the design, one test each, run through the program's own classes as the program
 * joins them, against the stand-ins that tests/run.sh starts (stubs/.run/env): pairing, connecting
 * up to the licence refusal, the transport behind the licence, disconnecting, the token choice,
 * the support chat, the subscription, the update check, the menu windows after a message box, a
 * dialog button's mouse click, the doctor's check, and the worker and removal modes as child
 * processes. The tray client runs on one long-lived UI thread, where a timer answers its PIN dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DorroLix {
    /// <summary>
    /// Several facts below Clean or rewrite the shared Data folder and the token list file, and
    /// xUnit runs the facts of one class one at a time, so within this class they do not race over
    /// those files.
    /// </summary>
    public class JobTests {
        /// <summary>
        /// Pin and WrongPin are the only PINs fed to the client's dialogs; Refusal is the exact
        /// status text the connect test expects once the licence step says no.
        /// </summary>
        const string Pin = "246810", WrongPin = "135790", Refusal = "Стенд не выдаёт разрешения: ключ издателя здесь недоступен.";
        /// <summary>
        /// Exe is this build's own assembly: child processes start it, and ExeDir serves as the
        /// install folder from which ClientForm and Transport read profile.json.
        /// </summary>
        static readonly string Exe = typeof(Program).Assembly.Location, ExeDir = Path.GetDirectoryName(Exe);
        /// <summary>
        /// The same folder the client uses for its binding, secret, options and licence cache, so
        /// the tests read and write the client's real files.
        /// </summary>
        static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge");

        // ---- the stand-ins and the client's data folder ----

        /// <summary>A test-only call of the control stand-in.</summary>
        static Dictionary<string, object> Stub(string path, object body) {
            // With Proxy set to null the call goes straight to the control API, and UTF-8 keeps
            // Cyrillic text in request and response bodies intact.
            using (var web = new WebClient { Proxy = null, Encoding = Encoding.UTF8 }) {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The path is resolved against the base address from DORROLIX_CONTROL_API, and a
                // leading slash replaces any path the base carries; a non-success status makes
                // WebClient throw instead of returning a body.
                return WireJson.Decode(web.UploadString(new Uri(new Uri(Environment.GetEnvironmentVariable("DORROLIX_CONTROL_API")), path), WireJson.Encode(body)));
            }
        }
        /// <summary>A device claimed with a fresh code; the claim also lets its key into the token server.</summary>
        static TokenBinding Claim(out byte[] seed) {
            // Each call makes a new seed and a never-used code, because a code cannot be claimed
            // twice (the pairing test asserts the second claim throws).
            seed = DeviceIdentity.NewSeed();
            return new SubscriptionApi().Claim("job-" + Guid.NewGuid().ToString("N"), "jobtests", seed);
        }
        /// <summary>An approved device stored in the client's data folder as ClientForm.Bind stores it.</summary>
        static TokenBinding Paired() {
            byte[] seed;
            TokenBinding binding = Claim(out seed);
            // Approval happens on the server side only; the binding object still holds its
            // claim-time state until it is asked again.
            Stub("/stub/approve", new { client_id = binding.ClientId });
            // Re-reading the pairing state stores the approved state rather than the pending one,
            // so a restarted client treats the device as ready.
            binding.PairingState = new SubscriptionApi().PairingStatus(binding);
            // Clearing first keeps options, a licence cache or an old secret from an earlier test
            // out of this one.
            Clean();
            // The seed and binding are encrypted under Pin, so any dialog the client opens to
            // unlock them must be answered with Pin.
            File.WriteAllBytes(Path.Combine(Data, "device-secret.dat"), PinCipher.Protect(new PairingSecret { Binding = binding, Seed = seed }.Encode(), Pin));
            binding.Save(Data);
            return binding;
        }
        static void Clean() {
            // The folder must exist before the deletes: File.Delete ignores a missing file but
            // throws when its folder is missing.
            Directory.CreateDirectory(Data);
            foreach (string name in new[] { "options.json", "token-binding.json", "device-secret.dat", "license.cache" }) File.Delete(Path.Combine(Data, name));
        }

        // ---- the tray client on a UI thread ----

        static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        /// <summary>
        /// Only private instance methods declared on the object's own type are found; the method
        /// must take no arguments and return a Task, which the caller then awaits.
        /// </summary>
        static Task Call(object owner, string name) { return (Task)owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null); }
        /// <summary>
        /// Each test gets a client over the install folder with two new, unsignalled auto-reset
        /// events of its own.
        /// </summary>
        static ClientForm Client() { return new ClientForm(ExeDir, new EventWaitHandle(false, EventResetMode.AutoReset), new EventWaitHandle(false, EventResetMode.AutoReset)); }

        /// <summary>
        /// Routes continuations to the pump control's thread through BeginInvoke and Invoke, so
        /// code after an await inside OnUi resumes on the UI thread.
        /// </summary>
        sealed class UiContext : SynchronizationContext {
            readonly Control pump;
            public UiContext(Control control) { pump = control; }
            public override void Post(SendOrPostCallback work, object state) { pump.BeginInvoke(work, state); }
            public override void Send(SendOrPostCallback work, object state) { pump.Invoke(work, state); }
            /// <summary>
            /// Handing back the same instance means any copy still marshals to the one pump
            /// control.
            /// </summary>
            public override SynchronizationContext CreateCopy() { return this; }
        }
        /// <summary>
        /// Mono posts every WindowsFormsSynchronizationContext to the thread that first made one, so
        /// the client tests share one UI thread that never ends, with a context of its own that new
        /// controls must not replace (AutoInstall off while a test runs).
        /// </summary>
        static readonly Lazy<Control> Pump = new Lazy<Control>(() => {
            // The Lazy body runs once, on the first OnUi call; every later test reuses the thread
            // and control made here.
            Control pump = null;
            using (var ready = new ManualResetEventSlim()) {
                var thread = new Thread(() => {
                    // Reading Handle forces the window handle to be created on this thread, which
                    // BeginInvoke from the test threads needs.
                    pump = new Control(); pump.CreateControl(); IntPtr handle = pump.Handle;
                    // The thread's own context, which Mono restores after each message it runs.
                    SynchronizationContext.SetSynchronizationContext(new UiContext(pump));
                    // The creator is released before the message loop starts, and Application.Run
                    // then keeps the thread serving BeginInvoke messages for the life of the
                    // process.
                    ready.Set(); Application.Run();
                }) { IsBackground = true, Name = "JobTests UI" };
                // Windows Forms expects its UI thread in a single-threaded apartment; being a
                // background thread, it does not keep the test process alive.
                thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
            }
            return pump;
        });
        /// <summary>
        /// Runs an async body on the shared UI thread and blocks the calling test thread until that
        /// body ends or three minutes pass.
        /// </summary>
        static void OnUi(Func<Task> body) {
            var done = new TaskCompletionSource<bool>();
            Pump.Value.BeginInvoke(new Action(async () => {
                // The previous AutoInstall value is kept so it can be restored in the finally
                // clause once the body ends.
                bool auto = WindowsFormsSynchronizationContext.AutoInstall;
                // With AutoInstall off, a control created inside the body does not swap in a
                // WindowsFormsSynchronizationContext over UiContext.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // The async lambda runs as an Action, so any failure is routed into done;
                // otherwise it would escape the lambda and never reach the test.
                try { await body(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); }
                finally { WindowsFormsSynchronizationContext.AutoInstall = auto; }
            }));
            // WaitAny returns 0 only when done completed; on a timeout it returns -1 and the
            // assertion fails with the message.
            Assert.True(Task.WaitAny(new Task[] { done.Task }, TimeSpan.FromMinutes(3)) == 0, "The client did not finish within 3 minutes.");
            // GetResult rethrows the body's own exception unwrapped, so an assertion failure
            // inside the UI body shows as itself.
            done.Task.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Answers each PIN dialog the client opens with the next PIN (in both fields of a setup
        /// dialog) and keeps the dialog's answer: OK, or the error it shows.
        /// </summary>
        sealed class PinAnswers : IDisposable {
            /// <summary>
            /// A Forms timer ticks on the thread that owns it, here the UI thread, and it keeps
            /// ticking inside a dialog's modal loop, so it can fill in the dialog while ShowDialog
            /// is still waiting.
            /// </summary>
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            public readonly List<string> Said = new List<string>();
            public PinAnswers(params string[] pins) {
                var queue = new Queue<string>(pins);
                timer.Tick += delegate {
                    // Only a visible PinDialog is answered; when none is open, the tick does
                    // nothing and the timer tries again 100 ms later.
                    PinDialog dialog = Application.OpenForms.OfType<PinDialog>().FirstOrDefault(form => form.Visible);
                    // Once the PINs run out, further dialogs stay open, and the test then ends on
                    // OnUi's three-minute limit.
                    if (dialog == null || queue.Count == 0) return;
                    string pin = queue.Dequeue();
                    Field<TextBox>(dialog, "pin").Text = pin; Field<TextBox>(dialog, "repeat").Text = pin;
                    // PerformClick runs the submit handler at once, so DialogResult and the error
                    // label can be read right after it.
                    Field<ActionButton>(dialog, "submit").PerformClick();
                    // For example, answers WrongPin then Pin record "Неверный PIN." and then "OK",
                    // which is what the connect test asserts.
                    Said.Add(dialog.DialogResult == DialogResult.OK ? "OK" : Field<Label>(dialog, "error").Text);
                };
                timer.Start();
            }
            public void Dispose() { timer.Dispose(); }
        }

        // ---- the transport behind the licence ----

        /// <summary>The Transport ClientForm.Connect builds from the install folder's profile and the device seed.</summary>
        static Transport Open(byte[] seed) {
            // Host, SSH port, user and host key alias all come from the install folder's
            // profile.json.
            Profile profile = JsonFile.Decode<Profile>(File.ReadAllBytes(Path.Combine(ExeDir, "profile.json")));
            // The SSH key bytes are derived from the device seed.
            byte[] key = ClientForm.OpenSshKey(seed);
            // The key bytes are zeroed whether or not the Transport constructor throws.
            try { return new Transport(ExeDir, profile.Host, profile.SshPort, profile.User, profile.HostKeyAlias, key); } finally { Array.Clear(key, 0, key.Length); }
        }
        /// <summary>
        /// Asks the server for its token status over the transport and parses the JSON into a
        /// catalog.
        /// </summary>
        static async Task<TokenCatalog> Catalog(Transport transport) { return TokenCatalog.Parse(WireJson.Decode(await transport.StatusAsync())); }
        /// <summary>
        /// The catalog keeps each slot's state as JSON text, which is decoded here into a State.
        /// </summary>
        static State StateOf(TokenCatalog catalog, TokenChoice choice) { return JsonFile.Decode<State>(Encoding.UTF8.GetBytes(catalog.StateFor(choice.Slot))); }
        /// <summary>The usbip.exe on PATH, the last place DoctorProbe.UsbipTool looks.</summary>
        static string Tool { get { return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "usbip.exe")).First(File.Exists); } }
        /// <summary>Connect's steps after the licence: the only token's state, Start, and the tool's attach; returns the port.</summary>
        static async Task<int> Attach(Transport transport) {
            TokenCatalog catalog = await Catalog(transport);
            // Slot 0 with no name picks a token only when the catalog holds a single one; with two
            // tokens, the token-choice test shows it returns null.
            State state = StateOf(catalog, TokenCatalog.Remembered(catalog.Choices, 0, null));
            // The token must allow remote use, be out of maintenance and report no error before
            // the attach.
            Assert.True(state.RemoteUse && !state.Maintenance && string.IsNullOrEmpty(state.Error));
            // Start comes first, because the attach command connects to Transport.LocalPort on
            // loopback.
            transport.Start();
            CommandResult result = await Transport.RunToolAsync(Tool, "--tcp-port " + Transport.LocalPort + " attach -r 127.0.0.1 -b " + state.Busid);
            // The port number may appear on stdout or stderr, so both are searched without regard
            // to case; text such as "port 3" yields 3.
            Match number = Regex.Match(result.Output + "\n" + result.Error, "port\\s+([0-9]+)", RegexOptions.IgnoreCase);
            Assert.True(result.ExitCode == 0 && number.Success, result.Error + result.Output);
            return int.Parse(number.Groups[1].Value);
        }
        /// <summary>
        /// Reads the list stored under key as a sequence of objects; a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        static IEnumerable<object> Items(Dictionary<string, object> value, string key) { return ((System.Collections.IEnumerable)value[key]).Cast<object>(); }
        static async Task WaitFor(Func<bool> condition, string what, int seconds = 30) {
            // The condition is checked before each 100 ms pause, so a condition that already holds
            // returns at once; past the limit the test fails, naming what it waited for.
            for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(100))
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting for " + what + ".");
        }

        /// <summary>Runs the built exe under mono, as WorkplaceDoctor.Probe starts its workers.</summary>
        static CommandResult Run(params string[] args) {
            // The child runs under the same runtime executable as the test process.
            string runtime; using (Process current = Process.GetCurrentProcess()) runtime = current.MainModule.FileName;
            // The exe path is quoted, but the arguments are joined with plain spaces, so each
            // argument must be free of spaces.
            var start = new ProcessStartInfo(runtime, "\"" + Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start)) {
                // Both streams are read before waiting, so a child that fills a pipe buffer cannot
                // block on it.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                // A child still running after two minutes is killed, and the test fails with the
                // arguments it was given.
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                // The parameterless WaitForExit also waits for the redirected streams to reach
                // their end, so the output read next is complete.
                process.WaitForExit();
                return new CommandResult { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }

        // ---- 1. tray client ----

        [Fact]
        public void PairingWithACodeWaitsForApprovalAndSurvivesARestart() {
            // No binding or secret may exist, so the client starts unpaired and Pair takes the
            // claim path.
            Clean();
            string code = "job-" + Guid.NewGuid().ToString("N");
            OnUi(async () => {
                TokenBinding bound;
                // One PIN is queued, for the dialog that sets the PIN protecting the new secret.
                using (ClientForm client = Client()) using (var answers = new PinAnswers(Pin)) {
                    Field<TextBox>(client, "code").Text = code;
                    // Pair is called directly instead of through a button click, and awaited to
                    // its end.
                    await Call(client, "Pair");
                    Assert.Equal(new[] { "OK" }, answers.Said);
                    bound = TokenBinding.Read(Data);
                    // The server has not approved yet, so the stored binding is still pending.
                    Assert.Equal("pending", bound.PairingState);
                    PairingSecret secret = PairingSecret.Decode(PinCipher.Unprotect(File.ReadAllBytes(Path.Combine(Data, "device-secret.dat")), Pin));
                    // The decrypted secret must name the same client id, and its seed must derive
                    // the same public key as the stored binding.
                    Assert.Equal(new[] { bound.ClientId, bound.PublicKey }, new[] { secret.Binding.ClientId, DeviceIdentity.Public(secret.Seed) });
                    // A wrong PIN makes decoding give null rather than throw.
                    Assert.Null(PairingSecret.Decode(PinCipher.Unprotect(File.ReadAllBytes(Path.Combine(Data, "device-secret.dat")), WrongPin)));
                    // The client asks again while pending; the code is spent.
                    await WaitFor(() => Field<System.Windows.Forms.Timer>(client, "pairing").Enabled, "the pending pairing poll");
                    Assert.Equal("Привязка ждёт подтверждения на сервере…", Field<Label>(client, "status").Text);
                    Assert.False(Field<ActionButton>(client, "action").Enabled);
                    // The same code claimed again with another seed is rejected with an
                    // IOException.
                    Assert.Throws<IOException>(() => new SubscriptionApi().Claim(code, "again", DeviceIdentity.NewSeed()));
                    Stub("/stub/approve", new { client_id = bound.ClientId });
                    // RefreshPairing is called directly rather than waiting for the pairing
                    // timer's next tick.
                    await Call(client, "RefreshPairing");
                    Assert.Equal("active", TokenBinding.Read(Data).PairingState);
                }
                // A new form reads only the files in Data, which makes this a restart check.
                using (ClientForm restarted = Client()) {
                    Assert.Equal(bound.ClientId, Field<TokenBinding>(restarted, "binding").ClientId);
                    ActionButton action = Field<ActionButton>(restarted, "action");
                    Assert.Equal(new object[] { "Подключить", true }, new object[] { action.Text, action.Enabled });
                    Assert.Equal("Готово к подключению.", Field<Label>(restarted, "status").Text);
                }
            });
        }

        [Fact]
        public void ConnectRefusesAWrongPinThenStopsAtTheLicenceRefusal() {
            // The approved device and a secret under Pin are written before the client starts.
            Paired();
            OnUi(async () => {
                // The first answer is wrong and the second is right, so the dialog must reject one
                // PIN before accepting the next.
                using (ClientForm client = Client()) using (var answers = new PinAnswers(WrongPin, Pin)) {
                    await Call(client, "Connect");
                    Assert.Equal(new[] { "Неверный PIN.", "OK" }, answers.Said);
                    Assert.Equal(Refusal, Field<Label>(client, "status").Text);
                    // Once the licence is refused, no transport or signer is left on the client,
                    // no licence cache is written, and the button offers Connect again.
                    Assert.Null(Field<ITokenTransport>(client, "transport"));
                    Assert.Null(Field<IDeviceSigner>(client, "signer"));
                    Assert.False(File.Exists(Path.Combine(Data, "license.cache")));
                    Assert.Equal("Подключить", Field<ActionButton>(client, "action").Text);
                }
            });
        }

        [Fact]
        public async Task TransportCarriesTheTokensAttachThroughTheLoopbackListener() {
            // Only the seed is needed here: the transport logs in with its key, and no client form
            // or stored binding is involved.
            byte[] seed; Claim(out seed);
            Transport transport = Open(seed);
            try {
                int port = await Attach(transport);
                Assert.Equal(1, transport.ActiveConnections);
                Assert.Equal("", transport.LastError);
                // The usbip port listing must show the attach routed to busid 1-1 through the
                // loopback listener's port.
                Assert.Contains("-> usbip://127.0.0.1:" + Transport.LocalPort + "/1-1", (await Transport.RunToolAsync(Tool, "port")).Output);
            } finally { transport.Stop(); await Transport.RunToolAsync(Tool, "detach -p all"); }
        }

        [Fact]
        public async Task DisconnectDetachesThePortAndStopsTheTransport() {
            byte[] seed; Claim(out seed);
            Transport transport = Open(seed);
            try {
                int port = await Attach(transport);
                // The port number Attach parsed is the one detached.
                Assert.Equal(0, (await Transport.DetachUsbAsync(Tool, port)).ExitCode);
                transport.Stop();
                CommandResult listing = await Transport.RunToolAsync(Tool, "port");
                Assert.Equal(new object[] { 0, "" }, new object[] { listing.ExitCode, listing.Error });
                // Port numbers are listed with two digits, so port 3 would show as "Port 03:".
                Assert.DoesNotContain("Port " + port.ToString("00") + ":", listing.Output);
                // The session closes some time after the detach, so the count is polled rather
                // than read once.
                await WaitFor(() => transport.ActiveConnections == 0, "the USB session to end");
            } finally { transport.Stop(); await Transport.RunToolAsync(Tool, "detach -p all"); }
        }

        [Fact]
        public void TokenPickedInTheClientIsTheOneTheNextConnectFinds() {
            // The token list file's content is saved so that finally can restore it for the other
            // tests.
            string file = Environment.GetEnvironmentVariable("DORROLIX_STUB_TOKENS"), original = File.ReadAllText(file);
            Clean();
            byte[] seed; Claim(out seed);
            Transport transport = Open(seed);
            try {
                // Builds one token's JSON; slot n gets busid "1-n", so slot 2 gets "1-2", which
                // the last assertion expects.
                Func<int, string, string> token = (slot, name) => "{\"slot\": " + slot + ", \"name\": \"" + name + "\", \"state\": {\"remote_use\": true, \"automatic_uses\": 0, \"manual_until\": null, \"error\": null, \"usb_busid\": \"1-" + slot + "\", \"maintenance\": false}}";
                File.WriteAllText(file, "{\"tokens\": [" + token(1, "Альфа") + ", " + token(2, "Бета") + "]}");
                OnUi(async () => {
                    TokenCatalog catalog = await Catalog(transport);
                    // Of two tokens none is taken until the user picks one.
                    Assert.Null(TokenCatalog.Remembered(catalog.Choices, 0, null));
                    // Known tokens are written to options so the client can list both without
                    // connecting, with update checks off.
                    File.WriteAllBytes(Path.Combine(Data, "options.json"), JsonFile.Encode(new ClientOptions { AutoUpdates = false, KnownTokens = catalog.Choices }));
                    using (ClientForm client = Client()) {
                        ComboBox tokens = Field<ComboBox>(client, "tokens");
                        Assert.Equal(new[] { "Альфа", "Бета" }, tokens.Items.Cast<TokenChoice>().Select(choice => choice.Name));
                        // Setting SelectedIndex in code does not raise SelectionChangeCommitted,
                        // which Windows Forms raises only for a user's pick, so the protected
                        // handler is invoked to stand for that pick.
                        tokens.SelectedIndex = 1;
                        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tokens, new object[] { EventArgs.Empty });
                    }
                    // The options are read after the client is disposed, so the check is on what
                    // was saved to disk.
                    ClientOptions options = JsonFile.Decode<ClientOptions>(File.ReadAllBytes(Path.Combine(Data, "options.json")));
                    TokenChoice picked = TokenCatalog.Remembered(catalog.Choices, options.SelectedTokenSlot, options.SelectedTokenName);
                    Assert.Equal(2, picked.Slot);
                    Assert.Equal("1-2", StateOf(catalog, picked).Busid);
                });
            } finally { transport.Stop(); File.WriteAllText(file, original); }
        }

        [Fact]
        public void SupportChatOpensWithTheDevicesProofSendsPollsAndCarriesFiles() {
            // A paired device with a secret under Pin is needed, because the chat proof unlocks
            // it.
            TokenBinding binding = Paired();
            // A fresh temporary folder holds this test's chat state and files, and finally deletes
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "jobtests-chat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                OnUi(async () => {
                    var api = new SubscriptionApi();
                    var chat = new ChatClient(folder, binding.ClientId, api);
                    using (ClientForm client = Client()) using (var answers = new PinAnswers(Pin)) {
                        // Binding the private ChatProof as a delegate lets the chat client ask the
                        // form for the device proof, which opens one PIN dialog.
                        var proof = (Func<Task<object>>)typeof(ClientForm).GetMethod("ChatProof", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(Func<Task<object>>), client);
                        Dictionary<string, object> opened = await chat.Open(proof, CancellationToken.None);
                        Assert.Equal(new[] { "OK" }, answers.Said);
                        // A new dialog opens holding a single message, from the bot.
                        Assert.Equal("bot", WireJson.Text(ChatClient.Rows(opened, "messages").Single(), "role"));
                    }
                    // Send and Poll are synchronous network calls, so they run on the thread pool
                    // while the UI thread stays free for timers.
                    await Task.Run(() => chat.Send("Не подключается ЭЦП", CancellationToken.None));
                    Assert.Equal(0, chat.PendingCount);
                    Stub("/stub/reply", new { dialog_id = chat.DialogId, text = "Проверим, минуту." });
                    Dictionary<string, object> polled = await Task.Run(() => chat.Poll(CancellationToken.None));
                    // After the send and the posted reply, a poll returns the client message and
                    // then the operator's answer, in that order.
                    Assert.Equal(new[] { "client:Не подключается ЭЦП", "operator:Проверим, минуту." }, ChatClient.Rows(polled, "messages").Select(m => WireJson.Text(m, "role") + ":" + WireJson.Text(m, "text")));
                    string file = Path.Combine(folder, "отчёт.txt"), copy = Path.Combine(folder, "copy.txt");
                    File.WriteAllText(file, "журнал подключения");
                    // The upload and download round-trip a file with a Cyrillic name and content
                    // through the dialog's token.
                    Dictionary<string, object> sent = await Task.Run(() => api.UploadChatFile(chat.DialogId, chat.Token, file, CancellationToken.None));
                    var attachment = (Dictionary<string, object>)sent["attachment"];
                    Assert.Equal("отчёт.txt", WireJson.Text(attachment, "filename"));
                    await Task.Run(() => api.DownloadChatFile(chat.DialogId, chat.Token, WireJson.Text(attachment, "id"), copy, CancellationToken.None));
                    Assert.Equal("журнал подключения", File.ReadAllText(copy));
                    // The saved dialog resumes without a new proof.
                    Assert.Equal(chat.DialogId, WireJson.Text(await new ChatClient(folder, binding.ClientId, api).Open(() => { throw new InvalidOperationException("proof asked again"); }, CancellationToken.None), "dialog_id"));
                    // A retry that fails while the window's session runs leaves it polling the open dialog.
                    bool refuse = false;
                    // This chat client passes every post to the API, except that once refuse is
                    // set, opening a dialog fails with an IOException.
                    var flaky = new ChatClient(folder, binding.ClientId, api, null, (path, body, timeout, cancel) => {
                        if (refuse && path == "/api/chat/open") throw new IOException("down");
                        return api.Post(path, body, timeout, cancel);
                    });
                    // The proof callback throws, so the window can work only from the dialog
                    // already saved in the folder.
                    using (var form = new SupportChatForm(folder, binding.ClientId, () => { throw new InvalidOperationException("proof asked again"); }, flaky)) {
                        form.Show();
                        HashSet<long> shown = Field<HashSet<long>>(form, "shown");
                        // The window is treated as open once it is ready and has shown at least
                        // one message.
                        await WaitFor(() => Field<bool>(form, "ready") && shown.Count > 0, "the chat window to open");
                        refuse = true;
                        await Call(form, "Open");
                        // The count is taken after the failed retry, so only a reply that arrives
                        // later can raise it.
                        int seen = shown.Count;
                        Stub("/stub/reply", new { dialog_id = chat.DialogId, text = "Связь восстановлена." });
                        // A new reply must appear within 10 seconds, which shows polling went on
                        // after the failed open.
                        await WaitFor(() => shown.Count > seen, "the reply after a failed retry", 10);
                        form.Close();
                    }
                });
            } finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void SubscriptionIssuesOneInvoiceGivesItsPdfAndShowsThePaymentLive() {
            byte[] seed;
            // A claimed but not yet approved device is enough for billing.
            TokenBinding binding = Claim(out seed);
            var api = new SubscriptionApi();
            OnUi(async () => {
                ClientBilling billing = null;
                // The form builds its billing session itself, and the lambda keeps that session so
                // the test can call Status and Pdf directly.
                using (var form = new SubscriptionForm(owner => billing = new ClientBilling(api, binding).Follow((SubscriptionForm)owner), false)) {
                    form.Show();
                    await form.RefreshPayment();
                    Assert.Equal("Подписка не оплачена. Выставьте счёт и оплатите его.", form.Result.Text);
                    Assert.Equal(new[] { "1 месяц", "3 месяца", "12 месяцев" }, form.Plans.Items.Cast<BillingPlan>().Select(plan => plan.Name));
                    // The events stream opened with the session; give it time to connect before the invoice.
                    await Task.Delay(1500);
                    // One client's plan is invoiced at 1 090 ₽, per the assertion below.
                    form.Clients.Value = 1;
                    await form.Issue();
                    Assert.StartsWith("Счёт № ", form.InvoiceInfo.Text);
                    // The formatted amount may use a no-break space as its group separator, so it
                    // is replaced before comparing.
                    Assert.EndsWith(" · 1 090 ₽ · ожидает оплаты", form.InvoiceInfo.Text.Replace('\u00a0', ' '));
                    // The events stream brings the new invoice; a second issue is the same request.
                    await WaitFor(() => Items(form.LastStatus, "invoices").Count() == 1, "the live status with the invoice");
                    string shown = form.InvoiceInfo.Text;
                    // A second Issue must leave the shown invoice unchanged, and the status must
                    // still list exactly one invoice.
                    await form.Issue();
                    Dictionary<string, object> status = await Task.Run(() => billing.Status(CancellationToken.None));
                    var invoice = (Dictionary<string, object>)Items(status, "invoices").Single();
                    Assert.Equal(shown, form.InvoiceInfo.Text);
                    byte[] pdf = await Task.Run(() => billing.Pdf(WireJson.Text(invoice, "id"), CancellationToken.None));
                    // A PDF file begins with the bytes "%PDF-".
                    Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
                    Stub("/stub/pay", new { invoice_id = WireJson.Text(invoice, "id") });
                    // The payment made on the server side reaches the form through the live
                    // events, with no refresh called by the test.
                    await WaitFor(() => form.Result.Text.StartsWith("Подписка оплачена до "), "the live payment");
                    Assert.EndsWith("оплачен", form.InvoiceInfo.Text);
                }
            });
        }

        [Fact]
        public async Task UpdateWithABadSignatureIsRefusedAndNothingIsDownloaded() {
            // The feed folder comes from the environment, and the updater works in a fresh
            // temporary folder.
            string feed = Environment.GetEnvironmentVariable("DORROLIX_STUB_FEED_DIR"), folder = Path.Combine(Path.GetTempPath(), "jobtests-update-" + Guid.NewGuid().ToString("N"));
            // 4096 bytes cycling through 0 to 255, whose hash and length go into the release
            // record.
            byte[] installer = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            // The SHA-256 is written as lowercase hex, two characters per byte.
            string hash; using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(installer).Select(b => b.ToString("x2")));
            byte[] payload = JsonFile.Encode(new UpdateRelease { Version = "99.0.0", Installer = "DorroLixSetup-99.0.0.exe", Sha256 = hash, Length = installer.Length });
            // A signature of the key's length (3072 bits) that the key did not make.
            byte[] signature = new byte[384]; new Random(8).NextBytes(signature); signature[0] = 0;
            File.WriteAllBytes(Path.Combine(feed, "DorroLixSetup-99.0.0.exe"), installer);
            // The manifest carries the payload and signature as base64, next to the installer
            // file.
            File.WriteAllBytes(Path.Combine(feed, UpdateServer.ManifestName), JsonFile.Encode(new UpdateEnvelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) }));
            try {
                InvalidDataException refused = await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdater.CheckAsync(folder));
                Assert.Equal("Подпись обновления не прошла проверку.", refused.Message);
                // No updates folder exists after the refusal, so nothing was downloaded.
                Assert.False(Directory.Exists(Path.Combine(folder, "updates")));
            } finally {
                // Both files are removed so later update checks see the feed as it was.
                File.Delete(Path.Combine(feed, UpdateServer.ManifestName)); File.Delete(Path.Combine(feed, "DorroLixSetup-99.0.0.exe"));
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MenuWindowsOpenAfterAClosedMessageBoxButNotOverAnOpenWindow() {
            // The body is synchronous and returns a completed task; OnUi is used only to run it on
            // the UI thread.
            OnUi(() => {
                using (ClientForm client = Client()) using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                    var occupied = (Func<bool>)typeof(ClientForm).GetMethod("Occupied", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(Func<bool>), client);
                    // Each tick closes every visible form the client owns, which is how the
                    // message box below is dismissed.
                    timer.Tick += delegate { foreach (Form box in client.OwnedForms.Where(form => form.Visible)) box.Close(); };
                    timer.Start();
                    // MessageBox.Show blocks in its modal loop, and the timer ticks inside that
                    // loop until the box is closed.
                    MessageBox.Show(client, "Установлена последняя версия Ключер.", "Обновление Ключер");
                    timer.Stop();
                    Assert.False(occupied());
                    // A visible window owned by the client makes Occupied true; disposing it ends
                    // the check.
                    using (var open = new Form()) { open.Show(client); Assert.True(occupied()); }
                }
                return Task.FromResult(true);
            });
        }

        [Fact]
        public void AMouseClickOnAButtonWithADialogResultClosesItsModalForm() {
            OnUi(() => {
                using (var form = new Form()) using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                    // The click point (20,20) lies inside the button's 160 by 40 bounds.
                    var button = new ActionButton { Text = "Продолжить", DialogResult = DialogResult.OK, Bounds = new System.Drawing.Rectangle(10, 10, 160, 40) };
                    form.Controls.Add(button);
                    // The left button's down and up messages, as a mouse click delivers them; a form still open after that is closed.
                    MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                    int ticks = 0;
                    timer.Tick += delegate {
                        // On the first tick, the down message carries 1 in wParam to mark the left
                        // button held, and lParam packs y in the high word and x in the low word,
                        // here 20 and 20.
                        if (++ticks == 1) foreach (int message in new[] { 0x201, 0x202 }) wndProc.Invoke(button, new object[] { Message.Create(button.Handle, message, (IntPtr)(message == 0x201 ? 1 : 0), (IntPtr)(20 << 16 | 20)) });
                        else if (ticks > 10) form.Close();
                    };
                    timer.Start();
                    // If the click does not close the form, the close after ten ticks does,
                    // leaving Cancel, so the test fails without hanging.
                    Assert.Equal(DialogResult.OK, form.ShowDialog());
                }
                return Task.FromResult(true);
            });
        }

        // ---- 2.-5. doctor, worker and removal modes ----

        [Fact]
        public async Task DoctorCheckRunsEveryStageInAWorkerAndReportsEachRow() {
            var rows = new List<DoctorCheck>();
            var doctor = new WorkplaceDoctor(Data);
            // Rows may be reported from other threads, so adding to the list is locked.
            DoctorReport report = await doctor.CheckAsync(false, row => { lock (rows) rows.Add(row); }, CancellationToken.None);
            // Every row reported during the check must match the report's checks, in the same
            // order.
            Assert.Equal(report.Checks, rows);
            Assert.False(report.Connected);
            // The evidence holds these four stages in this order.
            Assert.Equal(new[] { "system", "quietDeployment", "card", "crypto" }, report.Evidence.Keys);
            foreach (string stage in new[] { "system", "card", "crypto" })
                Assert.Equal("probe_failed", DoctorData.Text((Dictionary<string, object>)report.Evidence[stage], "code"));
            DoctorCheck system = report.Checks.First();
            Assert.Equal(new[] { "system", "error" }, new[] { system.Id, system.State });
            Assert.Contains("probe_failed", system.Message);
            // Without a connected token the token checks are warnings, never repairs.
            Assert.All(report.Checks.Where(check => check.Id == "card" || check.Id == "containers"), check => Assert.True(check.State == "warning" && check.Repair == null, check.Id));
            // A stage the worker does not know still comes back as a failed record, never success.
            Assert.NotEqual("0x00000000", DoctorData.Text(doctor.Probe("no-such-stage", 60, CancellationToken.None), "code"));
            // No worker record files are left behind in the work folder after the check.
            Assert.Empty(Directory.GetFiles(Path.Combine(Data, "work"), "*.json"));
        }

        [Fact]
        public void WorkerWritesItsRecordAndRefusesMalformedCalls() {
            string id = Guid.NewGuid().ToString("N"), path = WorkplaceDoctor.WorkPath(id);
            try {
                // The worker exits 0 even when its probe fails; the failure is carried in the
                // record it writes.
                Assert.Equal(0, Run("--doctor-worker", "system", id).ExitCode);
                Dictionary<string, object> record = WireJson.Decode(File.ReadAllText(path));
                Assert.Equal(new[] { "probe_failed", "PlatformNotSupportedException" }, new[] { DoctorData.Text(record, "code"), DoctorData.Text(record, "exceptionType") });
                File.Delete(path);
                // An unknown browser argument gives exit code 2, and no record is written.
                Assert.Equal(2, Run("--doctor-worker", "system", id, "--browser", "no-such-browser").ExitCode);
                Assert.False(File.Exists(path));
                // An id that is not a GUID never names a file, inside the work folder or out of it.
                string escape = Path.Combine(Data, "escaped");
                // A path-like id makes the worker exit nonzero, with no file written under the
                // escaped name or its temporary twin.
                Assert.NotEqual(0, Run("--doctor-worker", "system", "../escaped").ExitCode);
                Assert.False(File.Exists(escape + ".json") || File.Exists(escape + ".json.tmp"));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void RemovalModesExitWithUsageNothingToDoOrFailure() {
            // The test starts only when no browser-quiet receipt exists, so policy removal has
            // nothing to undo.
            Assert.False(File.Exists(DoctorBrowserQuiet.ReceiptPath));
            // Asking for two removal modes at once is a usage error, exit code 2.
            Assert.Equal(2, Run("--uninstall-components", "--remove-everything").ExitCode);
            CommandResult policy = Run("--doctor-remove-browser-policy");
            // Policy removal with nothing to remove exits 0 and writes nothing to either stream.
            Assert.Equal(new object[] { 0, "" }, new object[] { policy.ExitCode, policy.Output + policy.Error });
            CommandResult driver = Run("--uninstall-components", "--remove-driver");
            Assert.Equal(1, driver.ExitCode);
            // A failed driver removal exits 1 and explains itself on stderr.
            Assert.StartsWith("Удаление компонентов Ключер не завершено: ", driver.Error);
        }
    }
}
