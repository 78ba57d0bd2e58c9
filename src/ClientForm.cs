/*
 * The tray client. ClientForm keeps a tray icon and a small window with the connection glyph, a
 * status line, the token choice and one action button that pairs the device while there is no
 * binding and otherwise connects or disconnects. Pairing claims a code or imports a pairing secret
 * file, and the device secret is stored encrypted under the app PIN. Connecting unlocks that
 * secret, takes a licence, reads the server's token list over SSH, starts the loopback transport
 * and attaches the token with the local USB/IP tool; the licence is renewed every session lease.
 * The settings menu, shared by the gear button and the tray icon, opens diagnostics, support, the
 * subscription and the update check, and holds the option toggles. Options, binding, device
 * secret and licence cache live in %LOCALAPPDATA%\DorroLixBridge; profile.json, known_hosts and a
 * bundled USB/IP tool live in the install folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorroLix {
    /// <summary>
    /// The Transport members ClientForm uses; the usbip tool helpers stay static on Transport.
    /// </summary>
    interface ITokenTransport {
        int ActiveConnections { get; }
        string LastError { get; }
        Task<string> StatusAsync();
        void Start();
        void Stop();
        void PauseUsb();
        void ResumeUsb();
    }

    /// <summary>
    /// Everything runs on the UI thread between awaits; only network, SSH and tool calls go to the
    /// pool. busy covers pairing, connecting and disconnecting, so they never overlap.
    /// </summary>
    internal sealed class ClientForm : Form {
        readonly string directory, data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge");
        readonly SubscriptionApi api = new SubscriptionApi();
        readonly NotifyIcon tray = new NotifyIcon { Text = "Ключер", Icon = SystemIcons.Application };
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        readonly TokenGlyph glyph = new TokenGlyph { Bounds = new Rectangle(24, 22, 56, 56) };
        readonly Label status = Theme.Label("", new Rectangle(96, 56, 260, 52), 10f, Theme.Muted);
        readonly TextBox code = new TextBox { AccessibleName = "Код привязки" };
        readonly ComboBox tokens = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "ЭЦП" };
        readonly ActionButton action = new ActionButton { Bounds = new Rectangle(24, 166, 332, 46) };
        readonly LinkLabel import = new LinkLabel { Text = "Выбрать файл привязки…", LinkColor = Theme.Accent };
        readonly PinWindowButton pin = new PinWindowButton { Bounds = new Rectangle(292, 20, 32, 32), Pinned = false };
        readonly SettingsButton settings = new SettingsButton { Bounds = new Rectangle(328, 20, 32, 32) };
        readonly System.Windows.Forms.Timer pairing = new System.Windows.Forms.Timer { Interval = 10000 }, renewal = new System.Windows.Forms.Timer(), watch = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly RegisteredWaitHandle openWait, idleWait;
        readonly ClientOptions options;
        TokenBinding binding;
        ITokenTransport transport;
        /// <summary>
        /// The API signer of the current connection, kept for licence renewals.
        /// </summary>
        IDeviceSigner signer;
        string tool, busid;
        /// <summary>
        /// The USB/IP port of the attached token; 0 while nothing is attached.
        /// </summary>
        int port;
        bool busy, exiting, sessionActive;
        string OptionsPath { get { return Path.Combine(data, "options.json"); } }
        string SecretPath { get { return Path.Combine(data, "device-secret.dat"); } }
        string LicencePath { get { return Path.Combine(data, "license.cache"); } }

        public ClientForm(string directory, EventWaitHandle open, EventWaitHandle exitIfIdle) {
            this.directory = directory;
            ControlServer.InitializeTls();
            Directory.CreateDirectory(data);
            options = File.Exists(OptionsPath) ? JsonFile.Decode<ClientOptions>(File.ReadAllBytes(OptionsPath)) : new ClientOptions();
            binding = TokenBinding.Read(data);
            Theme.Dialog(this, "Ключер", new Size(380, 262));
            Controls.Add(glyph); Controls.Add(Theme.Label("Ключер", new Rectangle(96, 22, 190, 30), 15f, null, FontStyle.Bold)); Controls.Add(status);
            code.SetBounds(24, 118, 332, 32); code.Font = Theme.Font(14f);
            tokens.SetBounds(24, 120, 332, 30); tokens.Font = Theme.Font(12f);
            import.SetBounds(24, 226, 332, 22);
            Controls.AddRange(new Control[] { pin, settings, code, tokens, action, import });
            menu.Items.Add("Диагностика и восстановление…", null, delegate { Diagnostics(); });
            menu.Items.Add("Поддержка…", null, delegate { Support(); });
            menu.Items.Add("Подписка…", null, delegate { Subscription(); });
            menu.Items.Add("Проверить обновления", null, async delegate { await CheckUpdates(false); });
            menu.Items.Add(new ToolStripSeparator());
            Toggle("Обновлять автоматически", options.AutoUpdates, value => options.AutoUpdates = value);
            Toggle("Не скрывать окно после подключения", options.KeepWindowOpen, value => options.KeepWindowOpen = value);
            Toggle("Разрешить удалённую диагностику", options.AllowRemoteDiagnostics, value => options.AllowRemoteDiagnostics = value);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выход", null, async delegate { await Exit(); });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
            settings.Click += delegate { menu.Show(settings, new Point(0, settings.Height)); };
            pin.Click += delegate { pin.Pinned = !pin.Pinned; TopMost = pin.Pinned; };
            action.Click += async delegate { if (busy) return; if (binding == null) await Pair(); else if (transport != null) await Disconnect(null); else await Connect(); };
            import.LinkClicked += async delegate { await Import(); };
            // A pick is remembered at once, so the next connect finds it through Remembered.
            tokens.SelectionChangeCommitted += delegate { TokenChoice choice = tokens.SelectedItem as TokenChoice; if (choice != null) { options.SelectedTokenSlot = choice.Slot; options.SelectedTokenName = choice.Name; SaveOptions(); } };
            // Closing the window only hides it; Exit sets exiting before the message loop ends.
            FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing && !exiting) { e.Cancel = true; Hide(); } };
            pairing.Tick += async delegate { await RefreshPairing(); };
            renewal.Tick += async delegate { await Renew(); };
            watch.Tick += delegate { Watch(); };
            Shown += async delegate { await RefreshPairing(); if (options.AutoUpdates) await CheckUpdates(true); };
            FillTokens(); Say(null); View();
            Theme.EndLayout(this);
            tray.Visible = true;
            Show();
            // The events are signalled by a second start; the handle exists after Show, so the
            // callbacks can marshal to the UI thread.
            openWait = ThreadPool.RegisterWaitForSingleObject(open, delegate { Post(ShowWindow); }, null, -1, false);
            idleWait = ThreadPool.RegisterWaitForSingleObject(exitIfIdle, delegate { Post(async () => { if (transport == null && !busy) await Exit(); }); }, null, -1, false);
        }

        void Post(Action work) { try { BeginInvoke(work); } catch (InvalidOperationException) { } }
        void ShowWindow() { Show(); Activate(); }
        void Toggle(string text, bool value, Action<bool> set) {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { Checked = value, CheckOnClick = true };
            item.CheckedChanged += delegate { set(item.Checked); SaveOptions(); };
            menu.Items.Add(item);
        }
        /// <summary>
        /// Writes atomically, then restricts the file to the current user, as TokenBinding.Save does.
        /// </summary>
        static void Store(string path, byte[] bytes) { JsonFile.AtomicWrite(path, bytes); PrivateFiles.Restrict(path, false); }
        void SaveOptions() { Store(OptionsPath, JsonFile.Encode(options)); }
        void SaveBinding() { binding.Save(data); }
        void FillTokens() {
            tokens.Items.Clear();
            foreach (TokenChoice choice in options.KnownTokens) { tokens.Items.Add(choice); if (choice.Slot == options.SelectedTokenSlot && choice.Name == options.SelectedTokenName) tokens.SelectedItem = choice; }
        }
        void View() {
            bool paired = binding != null, connected = transport != null;
            code.Visible = import.Visible = !paired; tokens.Visible = paired; tokens.Enabled = !busy && !connected;
            action.Text = !paired ? "Привязать устройство" : connected ? "Отключить" : "Подключить";
            // Connecting waits until the server has confirmed the pairing.
            action.Enabled = !busy && (!paired || connected || binding.PairingState == "active");
            glyph.Connected = connected && port > 0; glyph.Invalidate();
            tray.Text = glyph.Connected ? "Ключер · ЭЦП подключена" : "Ключер";
        }
        /// <summary>
        /// A null text shows the sentence for the current pairing and connection state. Errors also
        /// go to a tray balloon while the window is hidden.
        /// </summary>
        void Say(string text, bool error = false) {
            status.ForeColor = error ? Theme.Danger : Theme.Muted;
            status.Text = text ?? (binding == null ? "Введите код привязки из Ключер Сервер или выберите файл привязки."
                : binding.PairingState == "pending" ? "Привязка ждёт подтверждения на сервере…"
                : binding.PairingState == "revoked" ? "Привязка этого устройства отозвана на сервере."
                : binding.PairingState == "unavailable" ? "Привязка недоступна: сервер не принимает это устройство."
                : transport != null ? "ЭЦП подключена." : "Готово к подключению.");
            if (error && !Visible) tray.ShowBalloonTip(5000, "Ключер", status.Text, ToolTipIcon.Warning);
        }
        bool Paired() {
            if (binding != null) return true;
            ShowWindow(); Say("Сначала привяжите это устройство.", true); return false;
        }
        /// <summary>
        /// A modal window of this form is already open, for example when the tray menu is used
        /// while diagnostics run; it is brought forward instead of opening a second one.
        /// </summary>
        bool Occupied() {
            Form open = OwnedForms.FirstOrDefault(f => f.Visible);
            if (open == null) return false;
            open.Activate(); return true;
        }

        string SetupPin() { using (PinDialog dialog = new PinDialog(true)) return dialog.ShowDialog() == DialogResult.OK ? dialog.PinValue : null; }
        /// <summary>
        /// Asks for the app PIN and returns the device secret it unlocks, or null when cancelled. A
        /// wrong PIN is refused inside the dialog. For a Windows Hello binding the dialog may offer
        /// Hello instead: then hello is true and no secret is returned, and the Hello prompt itself
        /// appears when DeferredHelloSigner first signs.
        /// </summary>
        PairingSecret Unlock(string title, bool offerHello, out bool hello) {
            byte[] stored = File.ReadAllBytes(SecretPath);
            PairingSecret secret = null;
            Func<IntPtr, Task<bool>> viaHello = null;
            if (offerHello && binding.AuthMethod == "hello") viaHello = window => Task.FromResult(true);
            using (PinDialog dialog = new PinDialog(false, value => (secret = PairingSecret.Decode(PinCipher.Unprotect(stored, value))) == null ? "Неверный PIN." : null, title, viaHello)) {
                bool confirmed = dialog.ShowDialog() == DialogResult.OK;
                hello = confirmed && dialog.PinValue == null;
                return confirmed && !hello ? secret : null;
            }
        }
        /// <summary>
        /// API calls sign with Windows Hello for a hello binding and with the device seed otherwise.
        /// </summary>
        IDeviceSigner Signer(PairingSecret secret) { return binding.AuthMethod == "hello" ? (IDeviceSigner)new DeferredHelloSigner(binding) : new PinSigner(secret.Seed); }

        async Task Pair() {
            string token = code.Text.Trim();
            if (token.Length == 0) { Say("Введите код привязки.", true); return; }
            // The PIN is set before claiming, so a cancelled dialog does not spend the code.
            string secretPin = SetupPin();
            if (secretPin == null) return;
            byte[] seed = DeviceIdentity.NewSeed();
            try { await Busy("Привязываем устройство…", async () => { Bind(new PairingSecret { Binding = await Task.Run(() => api.Claim(token, Environment.MachineName, seed)), Seed = seed }, secretPin); code.Clear(); }); }
            finally { Array.Clear(seed, 0, seed.Length); }
        }
        async Task Import() {
            if (busy) return;
            PairingSecret secret;
            using (OpenFileDialog chooser = new OpenFileDialog { Title = "Файл привязки Ключер", CheckFileExists = true }) {
                if (chooser.ShowDialog(this) != DialogResult.OK) return;
                try { secret = PairingSecret.Decode(File.ReadAllBytes(chooser.FileName)); } catch (Exception ex) { Say(ex.Message, true); return; }
            }
            if (secret == null) { Say("Это не файл привязки Ключер.", true); return; }
            string secretPin = SetupPin();
            try { if (secretPin != null) await Busy("Сохраняем привязку…", () => { Bind(secret, secretPin); return Task.CompletedTask; }); }
            finally { Array.Clear(secret.Seed, 0, secret.Seed.Length); }
        }
        /// <summary>
        /// Stores the device secret (the encoded binding and seed) encrypted under the PIN, then
        /// the binding itself, and starts asking for the pairing state.
        /// </summary>
        void Bind(PairingSecret secret, string secretPin) {
            byte[] plain = secret.Encode();
            try { Store(SecretPath, PinCipher.Protect(plain, secretPin)); } finally { Array.Clear(plain, 0, plain.Length); }
            binding = secret.Binding; SaveBinding();
            Post(async () => await RefreshPairing());
        }
        async Task Busy(string text, Func<Task> work) {
            busy = true; Say(text); View();
            try { await work(); Say(null); } catch (Exception ex) { Say(ex.Message, true); } finally { busy = false; View(); }
        }
        /// <summary>
        /// While the binding is pending, asks the service again every 10 seconds and saves the new
        /// state; the timer stays off during a request, so requests never overlap.
        /// </summary>
        async Task RefreshPairing() {
            pairing.Stop();
            if (binding == null || binding.PairingState != "pending") return;
            try { binding.PairingState = await Task.Run(() => api.PairingStatus(binding)); SaveBinding(); Say(null); }
            catch (Exception ex) { Say(ex.Message, true); }
            if (binding.PairingState == "pending") pairing.Start();
            View();
        }

        async Task Connect() {
            PairingSecret secret;
            bool hello;
            try { secret = Unlock(null, false, out hello); } catch (Exception ex) { Say(ex.Message, true); return; }
            if (secret == null) return;
            busy = true; Say("Подключаем ЭЦП…"); View();
            try {
                signer = Signer(secret);
                Dictionary<string, object> licence = await Task.Run(() => api.LicenseCached(binding, signer, LicencePath));
                long? until = SubscriptionApi.SubscriptionNotice((string)licence["_token"], binding, ControlServer.PublicKey, ControlServer.Issuer);
                // The report is a courtesy to support; its failure does not stop the connection.
                if (options.AllowRemoteDiagnostics) await Task.Run(() => { try { api.Report(binding, signer, WireJson.Decode(SupportSummary.Build(data))); } catch (Exception) { } });
                Profile profile = JsonFile.Decode<Profile>(File.ReadAllBytes(Path.Combine(directory, "profile.json")));
                byte[] key = OpenSshKey(secret.Seed);
                try { transport = new Transport(directory, profile.Host, profile.SshPort, profile.User, profile.HostKeyAlias, key); } finally { Array.Clear(key, 0, key.Length); }
                TokenCatalog catalog = TokenCatalog.Parse(WireJson.Decode(await transport.StatusAsync()));
                options.KnownTokens = catalog.Choices; SaveOptions(); FillTokens();
                TokenChoice choice = TokenCatalog.Remembered(catalog.Choices, options.SelectedTokenSlot, options.SelectedTokenName);
                if (choice == null) throw new IOException("Выберите ЭЦП в списке и нажмите «Подключить» ещё раз.");
                options.SelectedTokenSlot = choice.Slot; options.SelectedTokenName = choice.Name; SaveOptions(); FillTokens();
                State state = JsonFile.Decode<State>(Encoding.UTF8.GetBytes(catalog.StateFor(choice.Slot)));
                if (state.Maintenance) throw new IOException("ЭЦП «" + choice + "» на обслуживании. Повторите позже.");
                if (!string.IsNullOrWhiteSpace(state.Error)) throw new IOException(state.Error);
                if (!state.RemoteUse) throw new IOException("Удалённое подключение ЭЦП «" + choice + "» выключено на Ключер Сервер.");
                // The bus id goes onto the tool's command line, so only the usbip form is accepted.
                if (!Regex.IsMatch(state.Busid ?? "", "^[0-9]+-[0-9]+(\\.[0-9]+)*$")) throw new IOException("Сервер не указал USB-порт ЭЦП.");
                busid = state.Busid;
                transport.Start();
                await Attach();
                renewal.Interval = Convert.ToInt32(licence["max_session_seconds"]) * 1000; renewal.Start();
                sessionActive = false; watch.Start();
                Say("ЭЦП «" + choice + "» подключена." + (until == null ? "" : " Подписка до " + DateTimeOffset.FromUnixTimeSeconds(until.Value).ToLocalTime().ToString("dd.MM.yyyy") + "."));
                if (!options.KeepWindowOpen) Hide();
            } catch (Exception ex) {
                if (transport != null) transport.Stop();
                transport = null;
                if (signer != null) ((IDisposable)signer).Dispose();
                signer = null;
                Say(ex.Message, true);
            } finally { Array.Clear(secret.Seed, 0, secret.Seed.Length); busy = false; View(); }
        }
        /// <summary>
        /// Attaches State.Busid through the loopback listener and keeps the port the tool reports.
        /// </summary>
        async Task Attach() {
            tool = DoctorProbe.UsbipTool();
            if (tool == null) throw new IOException("Не найден USB/IP. Установите его через диагностику в настройках.");
            CommandResult result = await Transport.RunToolAsync(tool, "--tcp-port " + Transport.LocalPort + " attach -r 127.0.0.1 -b " + busid);
            Match number = Regex.Match(result.Output + "\n" + result.Error, "port\\s+([0-9]+)", RegexOptions.IgnoreCase);
            if (result.ExitCode != 0 || !number.Success || !int.TryParse(number.Groups[1].Value, out port) || port < 1) { port = 0; throw new IOException("USB/IP не подключил ЭЦП. " + (result.Error + " " + result.Output).Trim()); }
            View();
        }
        async Task Detach() {
            if (port < 1) return;
            CommandResult result = await Transport.DetachUsbAsync(tool, port);
            if (result.ExitCode != 0) throw new IOException("USB/IP не отключил ЭЦП. " + (result.Error + " " + result.Output).Trim());
            port = 0; View();
        }
        /// <summary>
        /// Detaches the attached port, then stops the transport even when the detach failed. A
        /// message marks an involuntary end and is shown as an error.
        /// </summary>
        async Task Disconnect(string message) {
            if (transport == null || busy) return;
            renewal.Stop(); watch.Stop(); busy = true; Say("Отключаем ЭЦП…"); View();
            string problem = null;
            try { await Detach(); } catch (Exception ex) { problem = ex.Message; }
            transport.Stop(); transport = null; port = 0;
            ((IDisposable)signer).Dispose(); signer = null;
            busy = false; Say(problem ?? message ?? "ЭЦП отключена.", problem != null || message != null); View();
        }
        /// <summary>
        /// Renews the licence every max_session_seconds; a failed renewal detaches the token.
        /// </summary>
        async Task Renew() {
            renewal.Stop();
            if (transport == null) return;
            try {
                Dictionary<string, object> licence = await Task.Run(() => api.LicenseCached(binding, signer, LicencePath));
                renewal.Interval = Convert.ToInt32(licence["max_session_seconds"]) * 1000;
                if (transport != null) renewal.Start();
            } catch (Exception ex) { await Disconnect("Разрешение не продлено, ЭЦП отключена. " + ex.Message); }
        }
        /// <summary>
        /// Shows Transport.LastError when a USB session that was running has ended with an error.
        /// </summary>
        void Watch() {
            if (transport == null) return;
            bool active = transport.ActiveConnections > 0;
            if (sessionActive && !active && transport.LastError.Length > 0) Say(transport.LastError, true);
            sessionActive = active;
        }

        /// <summary>
        /// The openssh-key-v1 text that SSH.NET's PrivateKeyFile reads, for the ed25519 key of the
        /// seed; BouncyCastle encodes the key blob. The caller clears the result.
        /// </summary>
        internal static byte[] OpenSshKey(byte[] seed) {
            byte[] blob = Org.BouncyCastle.Crypto.Utilities.OpenSshPrivateKeyUtilities.EncodePrivateKey(new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(seed, 0));
            try { return Encoding.ASCII.GetBytes("-----BEGIN OPENSSH PRIVATE KEY-----\n" + Convert.ToBase64String(blob, Base64FormattingOptions.InsertLineBreaks) + "\n-----END OPENSSH PRIVATE KEY-----\n"); }
            finally { Array.Clear(blob, 0, blob.Length); }
        }

        void Diagnostics() {
            if (Occupied()) return;
            ShowWindow();
            using (DoctorForm form = new DoctorForm(data, () => transport != null && port > 0, Repair)) form.ShowDialog(this);
        }
        /// <summary>
        /// The doctor's repair delegate, after Program.RunDoctor: browser extension actions run
        /// here; certificates are installed by a worker that gets this process as owner, while the
        /// token stays attached; other system repairs run with the USB session paused and the token
        /// detached, and it is attached again when DoctorRepair.CanResume allows, else
        /// disconnected. Hung-card recovery keeps the link open, since it checks this process owns
        /// the import.
        /// </summary>
        async Task<DoctorRepairResult> Repair(IEnumerable<string> actions, string csp, Action<string> progress) {
            if (actions.SequenceEqual(new[] { "install-browser-extension" }) || actions.SequenceEqual(new[] { "activate-browser-extension" }))
                return await Task.Run(() => DoctorBrowser.Install(progress));
            if (actions.SequenceEqual(new[] { "install-certificates" })) {
                Dictionary<string, object> installed = await Task.Run(() => new WorkplaceDoctor(data).Probe("install-certificates", 120, CancellationToken.None));
                bool done = DoctorData.Text(installed, "code") == "0x00000000";
                return new DoctorRepairResult { Success = done, Message = done ? "Сертификаты ЭЦП установлены." : DoctorData.Text(installed, "detail", "Не удалось установить сертификаты ЭЦП."), Done = done ? new List<string> { "install-certificates" } : new List<string>() };
            }
            bool paused = transport != null && !actions.Contains("recover-hung-card");
            DateTime started = DateTime.UtcNow;
            DoctorRepairResult result = null;
            DoctorRepairPlan plan = null;
            try {
                if (paused) { transport.PauseUsb(); await Detach(); }
                plan = await Task.Run(() => DoctorRepair.Prepare(actions, csp, progress, CancellationToken.None));
                return result = await DoctorRepair.ApplyAsync(plan, progress);
            } finally {
                DoctorRepair.Cleanup(plan);
                if (paused && transport != null) {
                    bool resumed = DoctorRepair.CanResume(started, DateTime.UtcNow, result != null && result.Reboot);
                    if (resumed) try { transport.ResumeUsb(); await Attach(); } catch (Exception ex) { resumed = false; Say(ex.Message, true); }
                    if (!resumed) await Disconnect(result != null && result.Reboot ? "ЭЦП отключена: после восстановления нужна перезагрузка Windows." : "ЭЦП отключена на время восстановления. Подключите её снова.");
                }
            }
        }
        void Support() {
            if (Occupied() || !Paired()) return;
            ShowWindow();
            using (SupportChatForm form = new SupportChatForm(data, binding.ClientId, ChatProof)) form.ShowDialog(this);
        }
        /// <summary>
        /// The chat's proof for a new dialog, signed after a PIN prompt (or Windows Hello).
        /// </summary>
        async Task<object> ChatProof() {
            bool hello;
            PairingSecret secret = Unlock("Поддержка Ключер", true, out hello);
            if (secret == null && !hello) throw new IOException("Для чата поддержки подтвердите вход PIN приложения.");
            IDeviceSigner proof = hello ? new DeferredHelloSigner(binding) : Signer(secret);
            try { return await Task.Run(() => api.SupportChatProof(binding, proof)); }
            finally { ((IDisposable)proof).Dispose(); if (secret != null) Array.Clear(secret.Seed, 0, secret.Seed.Length); }
        }
        void Subscription() {
            if (Occupied() || !Paired()) return;
            ShowWindow();
            using (SubscriptionForm form = new SubscriptionForm(owner => new ClientBilling(api, binding).Follow((SubscriptionForm)owner))) form.ShowDialog(this);
        }
        /// <summary>
        /// A quiet check (at start) reports nothing unless an update is ready; the installer runs
        /// only when the user agrees, and the client then exits so the installer can replace it.
        /// </summary>
        async Task CheckUpdates(bool quiet) {
            try {
                DownloadedUpdate update = await ClientUpdater.CheckAsync(data);
                if (update == null) { if (!quiet) MessageBox.Show(this, "Установлена последняя версия Ключер.", "Обновление Ключер", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show(this, "Загружена версия " + update.Release.Version + ". Установить её сейчас? Подпись будет отключена на время установки.", "Обновление Ключер", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                await Disconnect(null);
                ClientUpdater.Launch(update);
                await Exit();
            } catch (Exception ex) { if (!quiet) MessageBox.Show(this, "Не удалось проверить обновления. " + ex.Message, "Обновление Ключер", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        async Task Exit() {
            await Disconnect(null);
            exiting = true; tray.Visible = false;
            Application.ExitThread();
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (openWait != null) openWait.Unregister(null);
                if (idleWait != null) idleWait.Unregister(null);
                pairing.Dispose(); renewal.Dispose(); watch.Dispose(); tray.Dispose(); menu.Dispose();
                if (transport != null) transport.Stop();
                if (signer != null) ((IDisposable)signer).Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
