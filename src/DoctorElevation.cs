/*
 * Runs repair plans with administrator rights by launching a second, elevated copy of this program
 * and talking to it over a named pipe. StartAsync creates a pipe that only the current user,
 * Administrators and LocalSystem may open, and copies the executable into a per-session workspace.
 * It then starts that copy with "runas" and accepts it only if the connected client is exactly
 * that process and it sends "ready". The elevated copy runs Serve, which re-checks the owner
 * process by id, start time, Windows session and user SID before and during its loop. The pipe
 * carries only short length-prefixed strings: plan ids, "ready", "done" and "close". Plans and
 * results travel as JSON files in a bucket keyed by plan id and SID; Dispose ends the session and
 * removes the workspace once the helper has exited.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;

namespace DorroLix {
    internal sealed class DoctorElevation : IDisposable {
        /// <summary>
        /// The one running session. It is set only after the full handshake succeeds and cleared by
        /// Dispose, and while it is set StartAsync refuses to start another.
        /// </summary>
        internal static DoctorElevation Active;
        private readonly NamedPipeServerStream pipe;
        private readonly string sessionId;
        private readonly string ownerSid;
        private string workspace;
        private FileStream executable;
        private Process helper;
        private bool disposed;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint process);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint process);
        [DllImport("advapi32.dll")]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr value);
        private DoctorElevation(NamedPipeServerStream stream, string id, string sid) { pipe = stream; sessionId = id; ownerSid = sid; }
        /// <summary>
        /// Accepts only 32 hex digits with no dashes (Guid "N" format), so ids used in the pipe
        /// name and bucket paths contain no separators or other punctuation.
        /// </summary>
        internal static bool ValidPlanId(string id) { Guid value; return id != null && Guid.TryParseExact(id, "N", out value); }
        private static string PipeName(string id) { if (!ValidPlanId(id)) throw new IOException("Некорректный сеанс диагностики."); return "DorroLix.Doctor." + id; }
        /// <summary>
        /// File.Copy without overwrite throws if the file already exists. The stream is opened with
        /// FileShare.Read, so no one can open the copy for writing while this handle is held; it
        /// stays open until Cleanup.
        /// </summary>
        internal static FileStream StageExecutable(string root) { string path = Path.Combine(root, "DorroLixRepair.exe"); File.Copy(typeof(Program).Assembly.Location, path, false); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        internal static Task<DoctorElevation> StartAsync(IntPtr ownerWindow = default(IntPtr)) { return Task.Run(delegate {
                if (Active != null) throw new IOException("Диагностика уже выполняется.");
                string id = Guid.NewGuid().ToString("N"); string sid = WindowsIdentity.GetCurrent().User.Value;
                // Turns off inheritance and drops inherited rules, so only the three allow rules
                // added below apply to the pipe.
                PipeSecurity security = new PipeSecurity(); security.SetAccessRuleProtection(true, false);
                foreach (SecurityIdentifier value in new[] { new SecurityIdentifier(sid), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                    security.AddAccessRule(new PipeAccessRule(value, PipeAccessRights.FullControl, AccessControlType.Allow));
                // One server instance at most, so no second pipe with this name can be created
                // while this one exists.
                DoctorElevation session = new DoctorElevation(new NamedPipeServerStream(PipeName(id), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security), id, sid);
                try {
                    session.workspace = DoctorRepair.PrepareWorkspace(id);
                    session.executable = StageExecutable(session.workspace);
                    // Listening starts before the helper is launched, so the helper finds the
                    // server ready as soon as it tries to connect.
                    IAsyncResult connected = session.pipe.BeginWaitForConnection(null, null);
                    // The helper receives the session id, this process's id, its UTC start ticks
                    // and the user SID; Serve uses exactly these values to recognise this process.
                    // If the elevation prompt is cancelled, Process.Start throws and the catch
                    // below disposes the session.
                    using (Process current = Process.GetCurrentProcess())
                        session.helper = Process.Start(new ProcessStartInfo(session.executable.Name, "--doctor-session " + id + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " " + sid) {
                            UseShellExecute = true, Verb = "runas", WorkingDirectory = session.workspace, ErrorDialogParentHandle = ownerWindow
                        });
                    if (!connected.AsyncWaitHandle.WaitOne(30000)) throw new IOException("Помощник диагностики не установил соединение.");
                    session.pipe.EndWaitForConnection(connected);
                    uint peer;
                    // The client's process id must equal the launched helper's id, so any other
                    // process that connected first is rejected.
                    if (!GetNamedPipeClientProcessId(session.pipe.SafePipeHandle.DangerousGetHandle(), out peer) || (int)peer != session.helper.Id)
                        throw new IOException("Не подтверждён помощник диагностики.");
                    if (Read(session.pipe) != "ready") throw new IOException("Помощник диагностики не готов.");
                    Active = session; return session;
                } catch { session.Dispose(); throw; }
            }); }
        internal Task<DoctorRepairResult> ApplyAsync(DoctorRepairPlan plan) {
            return Task.Run(delegate {
                if (disposed || !pipe.IsConnected) throw new IOException("Сеанс системного восстановления закрыт.");
                DoctorRepair.Validate(plan, plan.Id);
                // The plan must name this very process (id plus exact start ticks) and user, the
                // same values handed to the helper at launch.
                using (Process current = Process.GetCurrentProcess()) if (!PlanOwnerMatches(plan, current.Id, current.StartTime.ToUniversalTime().Ticks, WindowsIdentity.GetCurrent().User.Value)) throw new IOException("План создан другим клиентом.");
                // Request/reply: send the plan id, expect "done", then read result.json from the
                // plan's bucket, capped at 64 KiB before decoding.
                Write(pipe, plan.Id);
                if (Read(pipe) != "done") throw new IOException("Помощник не подтвердил завершение операции.");
                string path = Path.Combine(DoctorRepair.Bucket(plan.Id, plan.OwnerSid), "result.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 65536) throw new IOException("Помощник не вернул результат восстановления.");
                return JsonFile.Decode<DoctorRepairResult>(File.ReadAllBytes(path));
            });
        }
        /// <summary>
        /// Frame is a 4-byte length in the machine's byte order followed by UTF-8 bytes. For
        /// example, "ready" is sent as 05 00 00 00 and then five bytes on a little-endian machine.
        /// The 256-byte cap matches Read.
        /// </summary>
        private static void Write(Stream stream, string text) {
            byte[] value = Encoding.UTF8.GetBytes(text);
            if (value.Length > 256) throw new IOException("Недопустимый ответ диагностики.");
            byte[] size = BitConverter.GetBytes(value.Length);
            stream.Write(size, 0, 4); stream.Write(value, 0, value.Length); stream.Flush();
        }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a zero return means the
        /// peer closed, reported as EndOfStreamException.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count) { byte[] result = new byte[count]; int read = 0; while (read < count) { int next = stream.Read(result, read, count - read); if (next == 0) throw new EndOfStreamException(); read += next; } return result; }
        /// <summary>
        /// Rejects lengths outside 1..256 before allocating, so a corrupt prefix cannot force a
        /// large buffer.
        /// </summary>
        private static string Read(Stream stream) { int size = BitConverter.ToInt32(ReadBytes(stream, 4), 0); if (size < 1 || size > 256) throw new IOException("Некорректный ответ диагностики."); return Encoding.UTF8.GetString(ReadBytes(stream, size)); }
        /// <summary>
        /// The exact start-time match rejects a later process that reused the same id. The owner
        /// must also be in the caller's Windows session and its token user must equal sid.
        /// </summary>
        private static bool OwnerMatches(Process process, long started, string sid) { if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != started || process.SessionId != Process.GetCurrentProcess().SessionId) return false; IntPtr raw; if (!OpenProcessToken(process.Handle, 8, out raw)) return false; try { using (WindowsIdentity token = new WindowsIdentity(raw)) return token.User.Value == sid; } finally { CloseHandle(raw); } }
        /// <summary>
        /// Compares only the plan's recorded owner fields with the given values; ids 0 to 4 are
        /// refused, and 0 and 4 belong to Windows system processes.
        /// </summary>
        internal static bool PlanOwnerMatches(DoctorRepairPlan plan, int ownerId, long started, string sid) { return plan != null && ownerId > 4 && DoctorRepair.ValidOwner(sid) && plan.OwnerSid == sid && plan.OwnerProcessId == ownerId && plan.OwnerProcessStarted == started; }
        internal static bool BoundOwner(DoctorRepairPlan plan) {
            if (plan == null || plan.OwnerProcessId < 5 || !DoctorRepair.ValidOwner(plan.OwnerSid)) return false;
            // GetProcessById throws when no such process exists, and any exception here yields
            // false.
            try { using (Process process = Process.GetProcessById(plan.OwnerProcessId)) return OwnerMatches(process, plan.OwnerProcessStarted, plan.OwnerSid); }
            catch { return false; }
        }
        /// <summary>
        /// Runs in the elevated helper. It returns 0 when the owner sends "close" or exits, and 2
        /// on any failed check or exception.
        /// </summary>
        internal static int Serve(string id, int ownerId, long started, string sid) {
            if (!ValidPlanId(id) || !DoctorRepair.ValidOwner(sid) || ownerId < 5 || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 2;
            try {
                using (Process owner = Process.GetProcessById(ownerId))
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName(id), PipeDirection.InOut, PipeOptions.Asynchronous)) {
                    // The owner is verified before connecting, and the pipe's server process must
                    // then be that same owner.
                    if (!OwnerMatches(owner, started, sid)) return 2;
                    client.Connect(15000); uint peer;
                    if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out peer) || (int)peer != ownerId) return 2;
                    Write(client, "ready");
                    while (OwnerMatches(owner, started, sid)) {
                        // Reading on a separate task lets the loop check every second whether the
                        // owner has exited; if it has, the pending read is abandoned and the
                        // helper ends with 0.
                        Task<string> command = Task.Run(delegate { return Read(client); });
                        while (!command.Wait(1000)) if (owner.HasExited) return 0;
                        string requested = command.Result;
                        if (requested == "close") return 0;
                        if (!ValidPlanId(requested)) return 2;
                        string path = Path.Combine(DoctorRepair.Bucket(requested, sid), "request.json");
                        // The plan is re-read from disk, capped at 16 KiB, and must again name
                        // this owner before RunElevated runs. Any throw skips "done", so the
                        // client's Read ends with a closed pipe.
                        if (!File.Exists(path) || new FileInfo(path).Length > 16384) return 2;
                        DoctorRepairPlan plan = JsonFile.Decode<DoctorRepairPlan>(File.ReadAllBytes(path));
                        DoctorRepair.Validate(plan, requested);
                        if (!PlanOwnerMatches(plan, ownerId, started, sid) || !OwnerMatches(owner, started, sid)) return 2;
                        DoctorRepair.RunElevated(requested, sid, true); Write(client, "done");
                    }
                }
                return 0;
            } catch { return 2; }
        }

        public void Dispose() {
            // Safe to call more than once. Active is cleared only if it still points at this
            // session.
            if (disposed) return; disposed = true; if (ReferenceEquals(Active, this)) Active = null;
            // "close" makes Serve return 0 so the helper can exit before the workspace is removed.
            try { if (pipe.IsConnected) Write(pipe, "close"); } catch { }
            pipe.Dispose();
            if (helper == null) { Cleanup(); return; }
            bool exited = false;
            try { exited = helper.WaitForExit(2000); } catch { }
            if (exited) { helper.Dispose(); Cleanup(); return; }
            // If the helper is still running after two seconds, cleanup waits for it in the
            // background so the workspace is not deleted while the helper uses it.
            Task.Run(delegate { try { helper.WaitForExit(); Cleanup(); } catch { } finally { helper.Dispose(); } });
        }

        /// <summary>
        /// The executable handle is released first, because the open handle does not share delete
        /// access and would keep the copy from being removed.
        /// </summary>
        private void Cleanup() { if (executable != null) { executable.Dispose(); executable = null; } if (workspace != null) { DoctorRepair.CleanupWorkspace(sessionId, ownerSid); workspace = null; } }
    }
}
