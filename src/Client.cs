/*
 * Dispatches the process by command-line arguments to component removal, diagnostic,
 * elevated-session and repair modes; with no recognised mode it runs a single-instance tray client
 * guarded by a named mutex. Transport listens on loopback at the USB/IP port and, for each
 * accepted local connection, opens an SSH session with a pinned ed25519 host key and an in-memory
 * private key, runs the remote usbip command and pumps bytes both ways. One lock guards the lists
 * of live sessions, commands and sockets so Stop and PauseUsb can tear down everything in flight.
 * Static helpers run the local usbip tool and decide whether a detach took effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DorroLix {
 public static class Program {
    [STAThread]
    public static void Main(string[] args) { EmbeddedDependencies.Install(); Run(args); }
    /// <summary>
    /// NoInlining keeps Run a separate method, so it is compiled only when called, after Install
    /// has finished.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(string[] args) {
      // Policy-only removal takes no further arguments; anything extra ends with exit code 2, the
      // usage-error code used by every mode here.
      if (args.Length >= 1 && args[0] == "--doctor-remove-browser-policy") {
        if (args.Length != 1) { Environment.ExitCode = 2; return; }
        Environment.ExitCode = RemoveComponents(false, true); return;
      }
      if (args.Length >= 1 && args[0] == "--uninstall-components") {
        string[] options = args.Skip(1).ToArray();
        // One or two options, each distinct and each one of the two known flags; for example a
        // repeated --remove-driver fails the Distinct check and exits with 2.
        if (options.Length < 1 || options.Length > 2 || options.Distinct().Count() != options.Length
            || options.Any(flag => flag != "--remove-driver" && flag != "--remove-browser-policy")) {
          Environment.ExitCode = 2; return;
        }
        Environment.ExitCode = RemoveComponents(options.Contains("--remove-driver"), options.Contains("--remove-browser-policy")); return;
      }
      if (args.Length >= 1 && args[0] == "--doctor-resume") {
        // Resume either stands alone or carries exactly one valid browser pair; any other shape is
        // a usage error.
        if (args.Length == 3 && args[1] == "--browser"
            && DoctorBrowserCatalog.Valid(args[2])) DoctorBrowser.SelectedKind = args[2];
        else if (args.Length != 1) { Environment.ExitCode = 2; return; }
        RunDoctor(true); return;
      }
      if (args.Length == 3 && args[0] == "--doctor-browser") {
        if (!DoctorBrowserCatalog.Valid(args[1]) || args[2] != "--doctor") {
          Environment.ExitCode = 2; return;
        }
        DoctorBrowser.SelectedKind = args[1]; RunDoctor(false); return;
      }
      if (args.Length == 5 && args[0] == "--doctor-worker" && args[3] == "--browser") {
        // The five-argument worker form is accepted only for the system action with a valid
        // browser kind.
        if (!DoctorBrowserCatalog.Valid(args[4]) || args[1] != "system") {
          Environment.ExitCode = 2; return;
        }
        DoctorBrowser.SelectedKind = args[4]; Environment.ExitCode = DoctorProbe.Run(args[1], args[2]); return;
      }
      if (args.Length == 5 && args[0] == "--doctor-session") {
        int ownerId;
        long started;
        // Both the owner id and its start ticks must parse, or the session exits with 2 without
        // starting.
        if (int.TryParse(args[2], out ownerId) && long.TryParse(args[3], out started)) {
          Environment.ExitCode = DoctorElevation.Serve(args[1], ownerId, started, args[4]);
        } else Environment.ExitCode = 2;
        return;
      }
      // This four-argument check has to come before the generic three-argument worker below,
      // because it also validates the owner process id.
      if ((args.Length == 4 && args[0] == "--doctor-worker"
           && (args[1] == "reset-card" || args[1] == "install-certificates"))) {
        int ownerProcess;
        // An owner process id that does not parse or is below 5 returns at once, leaving the exit
        // code unset.
        if (!int.TryParse(args[3], out ownerProcess) || ownerProcess < 5) return;
        Environment.ExitCode = DoctorProbe.Run(args[1], args[2], ownerProcess); return;
      }
      if (args.Length == 3 && args[0] == "--doctor-worker") {
        Environment.ExitCode = DoctorProbe.Run(args[1], args[2]); return;
      }
      if (args.Length == 3 && args[0] == "--doctor-repair") { Environment.ExitCode = DoctorRepair.RunElevated(args[1], args[2]); return; }
      // Doctor mode is also chosen when the executable's file name starts with that prefix, so a
      // renamed copy opens diagnostics directly.
      if ((args.Length == 1 && args[0] == "--doctor")
          || Path.GetFileName(typeof(Program).Assembly.Location).StartsWith("DorroLixDoctor-", StringComparison.OrdinalIgnoreCase)) {
        RunDoctor(); return;
      }
      bool created;
      // The mutex is requested with initial ownership; created is false when another client in
      // this session already holds it.
      using (var mutex = new Mutex(true, "Local\\DorroLixClient", out created)) {
        using (var openNotice = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DorroLixClient.Open")) {
          using (EventWaitHandle exitIfIdle = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DorroLixClient.ExitIfIdle")) {
            // Both named events exist before this check, so a second instance can signal the
            // running one to open and then exit without taking over.
            if (!created) { openNotice.Set(); return; }
            try {
              Application.EnableVisualStyles();
              Application.SetCompatibleTextRenderingDefault(false);
              // Application.Run without a form keeps the message loop alive until the tray form
              // ends it; ReleaseMutex is reached only by the owning first instance.
              using (new ClientForm(Path.GetDirectoryName(typeof(Program).Assembly.Location), openNotice, exitIfIdle)) Application.Run();
            } catch (Exception ex) {
              MessageBox.Show(ex.Message, "Ключер", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally { mutex.ReleaseMutex(); }
          }
        }
      }
    }
    /// <summary>
    /// Treats any established TCP connection whose local port is 3241, the Transport listener port,
    /// as a token still attached; if the connection table cannot be read it reports false.
    /// </summary>
    private static bool ImportedUsb() {
      try {
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
          .Any(c => c.LocalEndPoint.Port == Transport.LocalPort && c.State == TcpState.Established);
      } catch { return false; }
    }
    /// <summary>
    /// Returns 0 on success or when nothing needs removing, 3010 when driver removal asks for a
    /// reboot, and 1 on any failure, with the reason written to standard error.
    /// </summary>
    private static int RemoveComponents(bool driver, bool policies) {
      bool reboot = false;
      try {
        if (ImportedUsb()) throw new IOException("Подпись ещё подключена. Сначала завершите работу и отключите ЭЦП.");
        if (policies) {
          // The receipt path must not be a link and must not be a directory before its existence
          // is trusted as proof that policies were installed.
          DoctorPackages.RejectLinks(DoctorBrowserQuiet.ReceiptPath);
          if (Directory.Exists(DoctorBrowserQuiet.ReceiptPath))
            throw new IOException("Квитанция настройки браузера имеет неверный формат.");
        }
        bool hasPolicies = policies && File.Exists(DoctorBrowserQuiet.ReceiptPath);
        // With nothing to remove, no elevated service is started at all.
        if (!driver && !hasPolicies) return 0;
        // A single elevated service is started and shared by the driver step and the policy step.
        using (var service = DoctorElevation.StartAsync().GetAwaiter().GetResult()) {
          if (driver) {
            DoctorRepairPlan plan = null;
            try {
              plan = DoctorRepair.Prepare(new[] { "remove-usbip-driver" }, null, null, CancellationToken.None);
              var result = service.ApplyAsync(plan).GetAwaiter().GetResult();
              if (!result.Success) throw new IOException(result.Message ?? "Не удалось удалить общий USB/IP.");
              reboot = result.Reboot;
            } finally { DoctorRepair.Cleanup(plan); }
          }
          // The policy removal outcome goes to standard output as JSON.
          if (hasPolicies) Console.WriteLine(WireJson.Encode(DoctorBrowserQuiet.RemoveOwned()));
        }
        return reboot ? 3010 : 0;
      } catch (Exception ex) {
        Console.Error.WriteLine("Удаление компонентов Ключер не завершено: " + ex.Message);
        return 1;
      }
    }
    private static void RunDoctor(bool resumed = false) {
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroLixBridge");
      // Browser extension actions run without elevation; certificate installation is refused here,
      // and system repair is refused while a token is still attached.
      Func<IEnumerable<string>, string, Action<string>, Task<DoctorRepairResult>> run = async (actions, csp, progress) => {
        if (actions.SequenceEqual(new[] { "install-browser-extension" }) ||
            actions.SequenceEqual(new[] { "activate-browser-extension" }))
          return await Task.Run(() => DoctorBrowser.Install(progress));
        if (actions.SequenceEqual(new[] { "install-certificates" }))
          throw new IOException("Установка сертификата выполняется в диагностике подключённого основного клиента.");
        if (ImportedUsb()) throw new IOException("Для системного восстановления подключённого ключа откройте диагностику в настройках основного клиента. Отдельная утилита не управляет его сеансом.");
        DoctorRepairPlan plan = null;
        try {
          plan = await Task.Run(() => DoctorRepair.Prepare(actions, csp, progress, CancellationToken.None));
          return await DoctorRepair.ApplyAsync(plan, progress);
        } finally { DoctorRepair.Cleanup(plan); }
      };
      // The form receives ImportedUsb as a probe, so it can recheck attachment state itself.
      using (var form = new DoctorForm(directory, ImportedUsb, run, resumed)) Application.Run(form);
    }
 }

 public sealed class CommandResult { public int ExitCode; public string Output, Error; }

 public sealed class Transport : ITokenTransport, IDisposable {
    public const int LocalPort = 3241;
    /// <summary>
    /// CompareExchange with equal values is an atomic read; the counter is only ever 0 or 1, as
    /// AcceptLoop admits a single session.
    /// </summary>
    public int ActiveConnections { get { return Interlocked.CompareExchange(ref connections, 0, 0); } }
    public string LastError { get { lock (gate) return lastError; } }
    private readonly List<SshClient> sessions = new List<SshClient>(); private readonly List<SshCommand> commands = new List<SshCommand>(); private readonly List<TcpClient> sockets = new List<TcpClient>(); private readonly object gate = new object();
    private string lastError = ""; private readonly string directory, hostname, username, hostKeyAlias;
    private readonly byte[] key; private readonly int serverPort;
    private TcpListener listener; private volatile bool stopped, paused; private int connections;
    public Transport(string configDirectory, string server, int port, string user, string alias, byte[] sessionKey = null) {
      // Rejects host names that Uri cannot classify and any name starting with a hyphen.
      if (Uri.CheckHostName(server) == UriHostNameType.Unknown || server.StartsWith("-")) throw new ArgumentException("Неверный адрес сервера.");
      if (port < 1 || port > 65535) throw new ArgumentException("Неверный порт сервера.");
      // The user name must start with a lowercase letter or underscore and may end in a dollar
      // sign; for example svc-token passes and Admin fails.
      if (!Regex.IsMatch(user, "^[a-z_][a-z0-9_-]*[$]?$")) throw new ArgumentException("Неверное имя пользователя сервера.");
      if (!Regex.IsMatch(alias, "^[a-zA-Z0-9_-]+$")) throw new ArgumentException("Неверный идентификатор ключа сервера.");
      directory = configDirectory; hostname = server; serverPort = port; username = user; hostKeyAlias = alias;
      // The key is copied so the caller can clear its own buffer; Stop zeroes this copy.
      key = sessionKey == null ? null : (byte[])sessionKey.Clone();
    }
    private SshClient Connect(out PrivateKeyFile identity) {
      // Pins are reread on every connection, so a change to known_hosts applies from the next
      // session.
      KnownHostPins pins = KnownHostPins.Read(Path.Combine(directory, "known_hosts"), hostKeyAlias);
      byte[] keyBytes;
      // The key is copied under the lock because Stop may zero it concurrently; the copy is
      // cleared as soon as the key file has been parsed.
      lock (gate) { if (stopped) throw new IOException("Подключение отменено."); if (key == null) throw new IOException("Сначала введите PIN приложения."); keyBytes = (byte[])key.Clone(); }
      try { using (var keyStream = new MemoryStream(keyBytes, false)) { identity = new PrivateKeyFile(keyStream); } }
      finally { Array.Clear(keyBytes, 0, keyBytes.Length); }
      var info = new ConnectionInfo(hostname, serverPort, username, new PrivateKeyAuthenticationMethod(username, identity)) { Timeout = TimeSpan.FromSeconds(12) };
      // Each algorithm table is narrowed to a fixed set; iterating over a copied key list lets
      // entries be removed without changing the dictionary during enumeration.
      foreach (string name in new List<string>(info.HostKeyAlgorithms.Keys)) if (name != "ssh-ed25519") info.HostKeyAlgorithms.Remove(name);
      foreach (string name in new List<string>(info.KeyExchangeAlgorithms.Keys)) if (name != "curve25519-sha256" && name != "curve25519-sha256@libssh.org") info.KeyExchangeAlgorithms.Remove(name);
      foreach (string name in new List<string>(info.Encryptions.Keys)) if (name != "aes256-ctr" && name != "aes128-ctr") info.Encryptions.Remove(name);
      foreach (string name in new List<string>(info.HmacAlgorithms.Keys)) if (name != "hmac-sha2-256-etm@openssh.com" && name != "hmac-sha2-512-etm@openssh.com") info.HmacAlgorithms.Remove(name);
      var client = new SshClient(info) { KeepAliveInterval = TimeSpan.FromSeconds(15) };
      bool hostMismatch = false;
      // A rejected host key sets the flag, so a failed Connect is reported as a pin mismatch
      // rather than as a generic error.
      client.HostKeyReceived += (sender, args) => { args.CanTrust = pins.Matches(args.HostKey); hostMismatch = !args.CanTrust; };
      // The client is registered before the handshake so that Stop during a slow Connect disposes
      // it; stopped is checked again because Stop may have run since the key was copied.
      lock (gate) {
        if (stopped) { client.Dispose(); identity.Dispose(); throw new IOException("Подключение отменено."); }
        sessions.Add(client);
      }
      try { client.Connect(); return client; }
      catch (Exception ex) { Release(client); identity.Dispose(); if (hostMismatch) throw new IOException("Ключ сервера не совпал с профилем. Подключение заблокировано.", ex); throw; }
    }
    /// <summary>
    /// Uses the same registration rule as sessions, so a command created after Stop is disposed at
    /// once and never runs.
    /// </summary>
    private SshCommand Track(SshCommand command) {
      lock (gate) { if (stopped) { command.Dispose(); throw new IOException("Подключение отменено."); } commands.Add(command); } return command;
    }
    private void ReleaseCommand(SshCommand command) {
      if (command == null) return;
      lock (gate) commands.Remove(command);
      try { command.Dispose(); } catch { }
    }
    private void Release(SshClient client) { lock (gate) sessions.Remove(client); try { client.Dispose(); } catch { } }
    /// <summary>
    /// Reads to end of stream and throws once the running total would pass the limit; with a 16384
    /// limit, 16384 bytes read plus one more 2048-byte chunk gives 18432 and fails. Text is decoded
    /// only after the whole stream has been read.
    /// </summary>
    private static string ReadLimited(Stream stream, int limit) {
      using (var output = new MemoryStream()) { var buffer = new byte[2048]; int count; while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > limit) throw new IOException("Ответ сервера превышает допустимый размер."); output.Write(buffer, 0, count); } return Encoding.UTF8.GetString(output.ToArray()); }
    }
    /// <summary>
    /// Runs the remote status command on its own short-lived session with a 45-second timeout, 64
    /// KiB of output and 16 KiB of error text.
    /// </summary>
    public Task<string> StatusAsync() { return Task.Run(() => {
      PrivateKeyFile identity = null; SshClient client = null; SshCommand command = null;
      try {
        client = Connect(out identity);
        using (command = Track(client.CreateCommand("status"))) { command.CommandTimeout = TimeSpan.FromSeconds(45);
          var execution = command.ExecuteAsync(CancellationToken.None);
          var outputRead = Task.Run(() => ReadLimited(command.OutputStream, 65536));
          var errorRead = Task.Run(() => ReadLimited(command.ExtendedOutputStream, 16384));
          // A failed read, such as an oversized reply, cancels the command so execution does not
          // run on to its timeout.
          CancelOnFault(outputRead, command); CancelOnFault(errorRead, command);
          // When execution fails, a faulted read's exception is rethrown first, since that read is
          // what cancelled the command.
          try { try { execution.GetAwaiter().GetResult(); } catch { if (outputRead.IsFaulted) outputRead.GetAwaiter().GetResult(); if (errorRead.IsFaulted) errorRead.GetAwaiter().GetResult(); throw; }
            string output = outputRead.GetAwaiter().GetResult(); string error = errorRead.GetAwaiter().GetResult();
            // A nonzero exit uses the trimmed error text as the message, or a generic refusal when
            // that text is blank.
            if (command.ExitStatus != 0) throw new IOException(string.IsNullOrWhiteSpace(error) ? "Сервер отклонил запрос состояния." : error.Trim());
            return output;
          } finally { Observe(outputRead); Observe(errorRead); Observe(execution); }
        }
      } finally { ReleaseCommand(command); if (client != null) Release(client); if (identity != null) identity.Dispose(); }
    }); }
    public void Start() {
      // Start may be called only once and never after Stop; the listener binds loopback only, with
      // a backlog of 1.
      lock (gate) { if (stopped || listener != null) throw new InvalidOperationException("Transport already started/stopped"); listener = new TcpListener(IPAddress.Loopback, LocalPort); listener.Start(1); }
      Task.Run(AcceptLoop);
    }
    private void AcceptLoop() {
      while (!stopped) {
        // Stop ends this loop by stopping the listener, which makes AcceptTcpClient throw.
        TcpClient client; try { client = listener.AcceptTcpClient(); } catch { break; }
        if (paused) { client.Close(); continue; } // no new SSH session while USB detaches
        // Moving the counter from 0 to 1 admits exactly one session; any other connection is
        // closed right away.
        if (Interlocked.CompareExchange(ref connections, 1, 0) != 0) { client.Close(); continue; }
        // If Stop ran after the accept, the counter is reset and the loop ends without starting a
        // session.
        lock (gate) { if (stopped) { client.Close(); Interlocked.Exchange(ref connections, 0); break; } sockets.Add(client); }
        Task.Run(() => Carry(client));
      }
    }
    private void Carry(TcpClient socket) {
      PrivateKeyFile identity = null; SshClient client = null; SshCommand command = null;
      Task copyToRemote = null, copyToLocal = null, remoteError = null, execution = null;
      try {
        if (paused) throw new IOException("USB временно отключён для восстановления.");
        socket.NoDelay = true;
        client = Connect(out identity);
        // Paused is checked again after the handshake, because PauseUsb may have run while Connect
        // was in progress.
        if (paused) throw new IOException("USB временно отключён для восстановления.");
        // The one-hour timeout bounds a single attachment session.
        using (command = Track(client.CreateCommand("usbip"))) { command.CommandTimeout = TimeSpan.FromHours(1);
          execution = command.ExecuteAsync(CancellationToken.None);
          using (var remoteInput = command.CreateInputStream()) { var local = socket.GetStream();
            copyToRemote = Pump(local, remoteInput); copyToLocal = Pump(command.OutputStream, local);
            remoteError = Task.Run(() => { string error = ReadLimited(command.ExtendedOutputStream, 16384); if (!string.IsNullOrWhiteSpace(error)) lock (gate) lastError = error.Trim(); });
            // The session ends when either direction closes, the error stream ends or the remote
            // command exits; faults are then rethrown in this array order.
            Task.WaitAny(copyToRemote, copyToLocal, remoteError, execution);
            foreach (Task task in new[] { copyToRemote, copyToLocal, remoteError, execution }) if (task.IsFaulted) task.GetAwaiter().GetResult();
          }
        }
      }
      catch (Exception ex) { if (!stopped) lock (gate) lastError = ex.Message; }
      finally {
        // Closing the socket first ends the local pump; the counter is reset last, so a new
        // connection is admitted only after cleanup has finished.
        socket.Close(); ReleaseCommand(command); if (client != null) Release(client); if (identity != null) identity.Dispose();
        foreach (Task task in new[] { copyToRemote, copyToLocal, remoteError, execution }) Observe(task);
        lock (gate) sockets.Remove(socket); Interlocked.Exchange(ref connections, 0);
      }
    }
    /// <summary>
    /// Runs synchronously only when the read faults, cancelling the remote command and ignoring any
    /// error the cancel raises.
    /// </summary>
    private static void CancelOnFault(Task task, SshCommand command) { task.ContinueWith(failed => { try { command.CancelAsync(false, 0); } catch { } }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously); }
    /// <summary>
    /// Reading Exception marks the fault as observed, so an unawaited failed task is not reported
    /// as unobserved.
    /// </summary>
    private static void Observe(Task task) { if (task != null) task.ContinueWith(done => { var ignored = done.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously); }
    private static async Task Pump(Stream source, Stream target) {
      var buffer = new byte[65536];
      // A zero-byte read means end of stream; each chunk is flushed at once so protocol messages
      // are never held in a buffer.
      while (true) { int count = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false); if (count == 0) return; await target.WriteAsync(buffer, 0, count).ConfigureAwait(false); await target.FlushAsync().ConfigureAwait(false); }
    }

    public static Task<CommandResult> RunToolAsync(string path, string arguments) { return Task.Run(() => {
      using (var process = new Process()) {
        // Both output streams are read asynchronously before waiting, so a child that fills one
        // pipe cannot block; after 45 seconds the process is killed and a timeout thrown.
        process.StartInfo = new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        process.Start();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(45000)) { try { process.Kill(); } catch { } throw new TimeoutException("USB/IP не завершил подключение за 45 секунд."); }
        return new CommandResult { ExitCode = process.ExitCode, Output = stdout.Result, Error = stderr.Result };
      }
    }); }

    // Exactly one read-only success proves that this client owns no usbip
    // attachment: a zero exit without the import header, an unknown/empty
    // header, or any stderr remains unproven and is never reported as success.
    internal static bool ImportAbsent(CommandResult listing, int port) {
      // A nonzero exit, any error text or a port below 1 leaves absence unproven.
      if (listing == null || listing.ExitCode != 0 || port < 1 || !string.IsNullOrWhiteSpace(listing.Error)) return false;
      string text = (listing.Output ?? "").Trim();
      if (text.Length == 0) return false;
      if (!text.StartsWith("Imported USB devices", StringComparison.Ordinal)) return false;
      // A populated header with no port row is a listing we did not fully
      // understand: unproven.
      var ports = Regex.Matches(text, "(?m)^Port\\s+([0-9]+):");
      if (ports.Count == 0) return false;
      foreach (Match match in ports) {
        // Every row must parse to a port of at least 1 that differs from ours; for port 2, a
        // single row Port 03 proves absence, while Port 02 or Port 00 does not.
        int detected; if (!int.TryParse(match.Groups[1].Value, out detected) || detected < 1 || detected == port) return false;
      }
      return true;
    }

    /// <summary>
    /// When detach fails, a fresh read-only listing decides the outcome: proven absence turns into
    /// a synthetic success, otherwise the original failing result is returned.
    /// </summary>
    public static async Task<CommandResult> DetachUsbAsync(string path, int port) {
      if (port < 1) throw new ArgumentException("Не определён USB-порт отключения.");
      var result = await RunToolAsync(path, "detach -p " + port);
      if (result.ExitCode == 0) return result;
      return ImportAbsent(await RunToolAsync(path, "port"), port)
        ? new CommandResult { ExitCode = 0, Output = "USB-порт уже отключён Windows.", Error = "" }
        : result;
    }
    /// <summary>
    /// Sets stopped and stops the listener, snapshots every live object and zeroes the key under
    /// the lock, then closes sockets, cancels commands and disposes sessions outside it; list
    /// entries are removed later by each Carry cleanup.
    /// </summary>
    public void Stop() { SshClient[] allSessions; SshCommand[] allCommands; TcpClient[] allSockets; lock (gate) { stopped = true; if (listener != null) listener.Stop(); allSessions = sessions.ToArray(); allCommands = commands.ToArray(); allSockets = sockets.ToArray(); if (key != null) Array.Clear(key, 0, key.Length); } foreach (TcpClient socket in allSockets) { try { socket.Close(); } catch { } } foreach (SshCommand command in allCommands) { try { command.CancelAsync(false, 0); } catch { } } foreach (SshClient client in allSessions) { try { client.Dispose(); } catch { } } }
    /// <summary>
    /// Applies the same teardown as Stop, but keeps the listener and the key, so ResumeUsb can
    /// allow sessions again; while paused, AcceptLoop closes new connections and Carry aborts.
    /// </summary>
    public void PauseUsb() { SshClient[] allSessions; SshCommand[] allCommands; TcpClient[] allSockets; lock (gate) { if (stopped) throw new IOException("Подключение уже закрыто."); paused = true; allSessions = sessions.ToArray(); allCommands = commands.ToArray(); allSockets = sockets.ToArray(); } foreach (TcpClient socket in allSockets) { try { socket.Close(); } catch { } } foreach (SshCommand command in allCommands) { try { command.CancelAsync(false, 0); } catch { } } foreach (SshClient client in allSessions) { try { client.Dispose(); } catch { } } }
    /// <summary>
    /// Clears the last error so that messages from the paused period are not shown after resuming.
    /// </summary>
    public void ResumeUsb() { lock (gate) { if (stopped) throw new IOException("Подключение уже закрыто."); lastError = ""; paused = false; } }
    public void Dispose() { Stop(); }
 }

 internal static class UpdateServer {
   public static string Address { get { return Environment.GetEnvironmentVariable("DORROLIX_UPDATE_FEED") ?? "http://203.0.113.27:18533/api/ota/download/"; } }
   public const string ManifestName = "DorroLix-latest.json";
   public static Uri Feed { get { return new Uri(Address, UriKind.Absolute); } }
   /// <summary>
   /// Feed comes first and a second fixed address follows as an alternative candidate.
   /// </summary>
   public static Uri[] Candidates { get { return new[] { Feed, new Uri(Environment.GetEnvironmentVariable("DORROLIX_UPDATE_FEED") ?? "http://192.168.0.14:8070/api/ota/download/") }; } }
 }

 /// <summary>
 /// Repair is optional and stays null when a check has no repair action.
 /// </summary>
 internal sealed class DoctorCheck { public string Id, Title, State, Message, Repair; public DoctorCheck(string id, string title, string state, string message, string repair = null) { Id = id; Title = title; State = state; Message = message; Repair = repair; } }
 /// <summary>
 /// Version keeps three components of the assembly version, and Time is the creation moment in UTC
 /// in round-trip format.
 /// </summary>
 internal sealed class DoctorReport { public bool Connected; public int Schema = 1; public string Version = typeof(DoctorReport).Assembly.GetName().Version.ToString(3), Time = DateTimeOffset.UtcNow.ToString("o"); public List<DoctorCheck> Checks = new List<DoctorCheck>(); public Dictionary<string, object> Evidence = new Dictionary<string, object>(); }
}
