/*
 * Builds, checks and carries out a workstation repair plan across two processes. The user-side
 * process calls Prepare, which validates the requested actions, creates a per-owner workspace
 * under the common application data folder, copies this executable and verified installers into
 * it, and writes request.json. ApplyAsync then either hands the plan to an active elevation
 * session or starts the copied executable elevated, and reads back result.json. The elevated side
 * enters through RunElevated, which re-reads and re-validates the request, rechecks installers and
 * system state, runs the installers and may restart the smart-card service through RecoverCard.
 * Cleanup or CleanupWorkspace deletes the workspace afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorroLix {
 internal static class DoctorRepair {
  /// <summary>
  /// The whitelist both processes share. Validate also uses its length (10) as the upper bound on a
  /// plan's action count, which together with the distinctness check means a plan can hold each
  /// action at most once.
  /// </summary>
  static readonly string[] Allowed=new string[]{"recover-card","install-usbip","install-rutoken","install-csp","upgrade-csp","install-cades","recover-hung-card","configure-browser-policy","remove-browser-policy","remove-usbip-driver"};
  [DllImport("advapi32.dll",SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
  [DllImport("kernel32.dll",SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool CloseHandle(IntPtr value);
  [DllImport("iphlpapi.dll",SetLastError=true)] static extern uint GetExtendedTcpTable(IntPtr table,ref int size,bool order,int family,int kind,uint reserved);
  [DllImport("advapi32.dll",SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool ControlService(IntPtr service,uint control,out ServiceStatus status);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)][return: MarshalAs(UnmanagedType.Bool)]
  static extern bool StartService(IntPtr service,uint count,IntPtr args);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)][return: MarshalAs(UnmanagedType.Bool)]
  static extern bool EnumServicesStatusEx(IntPtr manager,int level,uint type,uint state,IntPtr data,uint size,out uint needed,out uint count,ref uint resume,String group);
  /// <summary>
  /// Field order matches the native SERVICE_STATUS_PROCESS layout (nine 32-bit values, process id
  /// eighth), so Marshal.PtrToStructure can read it inside ServiceEntry.
  /// </summary>
  struct ServiceProcess { public uint Type,State,Controls,Win32Exit,SpecificExit,Checkpoint,WaitHint,Pid,Flags; }
  struct ServiceStatus {
    public uint Type,State,Controls,Win32Exit,SpecificExit,Checkpoint,WaitHint;
  }
  /// <summary>
  /// Matches ENUM_SERVICE_STATUS_PROCESS: two string pointers into the same enumeration buffer, so
  /// names must be read before that buffer is freed.
  /// </summary>
  struct ServiceEntry { public IntPtr Name,DisplayName; public ServiceProcess Status; }
  /// <summary>
  /// Accepts only domain/local-style SIDs (S-1-5-21) or S-1-12-1 SIDs with exactly four further
  /// numeric parts; for example "S-1-5-21-1-2-3-1001" passes, while "S-1-5-18" and a null value
  /// fail.
  /// </summary>
  internal static bool ValidOwner(String sid){return sid!=null && Regex.IsMatch(sid,"^S-1-(5-21|12-1)(-[0-9]{1,10}){4}$");}
  /// <summary>
  /// The id must be 32 hex digits with no dashes ("N" format), so it cannot contain path
  /// separators. The resulting path is CommonApplicationData\DorroLixWorkplace-&lt;owner
  /// SID&gt;\&lt;id&gt;, and the owner defaults to the calling user.
  /// </summary>
  public static String Bucket(String id,String ownerSid=null){ Guid bucket; if(!Guid.TryParseExact(id,"N",out bucket)) throw new IOException("Некорректный запрос восстановления."); String owner=ownerSid??WindowsIdentity.GetCurrent().User.Value; if(!ValidOwner(owner)) throw new IOException("Не определён владелец восстановления."); return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DorroLixWorkplace-"+owner,id); }
  /// <summary>
  /// Walks from the directory up to the drive root and rejects a junction or symlink anywhere on
  /// the chain, so a redirected folder cannot steer elevated file operations elsewhere.
  /// </summary>
  static void NoLinks(String path){ for(DirectoryInfo current=new DirectoryInfo(path);current!=null;current=current.Parent) if((current.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("Каталог восстановления не должен быть ссылкой."); }
  /// <summary>
  /// The directory is created first, then checked for links, then given its ACL; any failure after
  /// creation deletes it again so no half-secured workspace is left behind.
  /// </summary>
  internal static String PrepareWorkspace(String id){ var directory=Bucket(id); Directory.CreateDirectory(directory); NoLinks(directory); try{ var sec=new System.Security.AccessControl.DirectorySecurity();
   // Protection is turned on with inherited rules discarded, so only the three explicit
   // full-control rules below apply: the current user, Administrators and LocalSystem, each
   // inherited by subfolders and files.
   sec.SetAccessRuleProtection(true,false); var user=WindowsIdentity.GetCurrent().User; sec.SetOwner(user);
   foreach(var sid in new[]{user,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)}) sec.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   Directory.SetAccessControl(directory,sec); return directory; }catch{ CleanupWorkspace(id); throw; } }
  /// <summary>
  /// Best effort: every error, including a bad id or a link on the path, is swallowed, so callers
  /// can always invoke it during teardown.
  /// </summary>
  internal static void CleanupWorkspace(String id,String ownerSid=null){ try{var directory=Bucket(id,ownerSid);NoLinks(directory);Directory.Delete(directory,true);}catch{} }
  public static void Validate(DoctorRepairPlan plan,String id){ Guid parsed; if(!Guid.TryParseExact(id,"N",out parsed)) throw new IOException("Недопустимый идентификатор восстановления.");
   // Rejects a plan whose id differs from the requested one, whose action list is empty, too long
   // or repeats an action, or which names anything outside Allowed.
   if(plan==null || plan.Id!=id || plan.Actions==null || plan.Actions.Length==0 || plan.Actions.Length>Allowed.Length || plan.Actions.Distinct().Count()!=plan.Actions.Length || plan.Actions.Any(a=>!Allowed.Contains(a))) throw new IOException("Недопустимый план восстановления.");
   // The plan must be stamped as UTC and must fall within the window from 20 minutes ago to 1
   // minute ahead. A plan created 25 minutes ago is therefore refused as stale, and the extra
   // minute tolerates small clock differences.
   if(plan.CreatedUtc.Kind!=DateTimeKind.Utc || plan.CreatedUtc>DateTime.UtcNow.AddMinutes(1) || plan.CreatedUtc<DateTime.UtcNow.AddMinutes(-20)) throw new IOException("Запрос восстановления устарел.");
   if(!ValidOwner(plan.OwnerSid)) throw new IOException("Не определён владелец запроса.");
   // A browser policy action must be the plan's only action and must carry no CSP hash. Install
   // requests must not carry restore data, and removal requests must not carry a source; the
   // remaining fields are passed to DoctorBrowserQuiet for checking.
   if(plan.Actions.Contains("configure-browser-policy") || plan.Actions.Contains("remove-browser-policy")){ if(plan.Actions.Length!=1 || plan.CspHash!=null) throw new IOException("Настройку браузера нельзя объединять с системными исправлениями."); if(plan.Actions[0]=="configure-browser-policy"){ if(plan.BrowserHadOriginal || plan.BrowserRestoreEntry!=null) throw new IOException("Посторонние данные запроса установки политики."); DoctorBrowserQuiet.ValidatePolicyRequest(plan.BrowserKind,plan.BrowserPolicyHash,plan.BrowserSource); } else { if(plan.BrowserSource!=null) throw new IOException("Посторонний источник при удалении политики."); DoctorBrowserQuiet.ValidateRemovalRequest(plan.BrowserKind,plan.BrowserPolicyHash,plan.BrowserHadOriginal,plan.BrowserRestoreEntry); } }
   else if(plan.BrowserKind!=null || plan.BrowserPolicyHash!=null || plan.BrowserSource!=null || plan.BrowserHadOriginal || plan.BrowserRestoreEntry!=null) throw new IOException("Данные политики не соответствуют действию восстановления.");
   // Driver removal runs alone because RunElevated handles it on a separate path that skips the
   // installer loop and the safety checks for system changes.
   if(plan.Actions.Contains("remove-usbip-driver") && plan.Actions.Length!=1) throw new IOException("Удаление драйвера выполняется отдельным запросом.");
   if(plan.Actions.Contains("install-csp") && plan.Actions.Contains("upgrade-csp")) throw new IOException("Противоречивый план установки CSP.");
   if((plan.Actions.Contains("install-csp")||plan.Actions.Contains("upgrade-csp")) && (plan.CspHash==null || !Regex.IsMatch(plan.CspHash,"^[a-f0-9]{64}$"))) throw new IOException("Не проверен установщик КриптоПро.");
  }
  public static DoctorRepairPlan Prepare(IEnumerable<String> requested,String cspFile,Action<String> progress,CancellationToken cancel,
   String browserKind=null,String browserPolicyHash=null,String browserSource=null,bool browserHadOriginal=false,String browserRestoreEntry=null){
   // Captures the owner SID, process id and process start time, so the elevated side can later
   // confirm that the same client process, not a recycled process id, made the request.
   DoctorRepairPlan plan=new DoctorRepairPlan{Id=Guid.NewGuid().ToString("N"),OwnerSid=WindowsIdentity.GetCurrent().User.Value,
    CreatedUtc=DateTime.UtcNow,Actions=requested.Distinct().ToArray(),OwnerProcessId=Process.GetCurrentProcess().Id,
    OwnerProcessStarted=Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,BrowserKind=browserKind,
    BrowserPolicyHash=browserPolicyHash,BrowserSource=browserSource,BrowserHadOriginal=browserHadOriginal,BrowserRestoreEntry=browserRestoreEntry};
   // The list is de-duplicated first, so repeated requests collapse and only unknown names fail;
   // Validate repeats this check at the end.
   if(plan.Actions.Any(a=>!Allowed.Contains(a))) throw new IOException("Неизвестное исправление.");
   String dir=PrepareWorkspace(plan.Id);
   // The helper runs from a copy inside the protected workspace, and overwrite is false so an
   // existing file there causes failure rather than being replaced.
   try { File.Copy(typeof(Program).Assembly.Location,Path.Combine(dir,"DorroLixRepair.exe"),false);
    // These actions need no installer file, so nothing is staged for them.
    foreach(var action in plan.Actions) { cancel.ThrowIfCancellationRequested(); if(action=="recover-card"||action=="recover-hung-card"||action=="configure-browser-policy"||action=="remove-browser-policy"||action=="remove-usbip-driver") continue;
    var dest=Path.Combine(dir,action+".exe");
    if(action=="install-csp" || action=="upgrade-csp") {
     if(action=="install-csp") DoctorPackages.PrefetchCades(progress,cancel);
     String installed=DoctorData.Text(DoctorProbe.SystemState(),"cryptoProVersion","");
     // An upgrade requires a confirmed installed version, because SuitableCsp compares the
     // candidate against it to prevent a downgrade.
     if(action=="upgrade-csp" && String.IsNullOrWhiteSpace(installed)) throw new IOException("Версию установленного CSP не удалось подтвердить. Автоматическое обновление отложено, чтобы не понизить версию.");
     // Precedence: an explicitly supplied file wins, then a cached installer chosen for the
     // installed version, and only then a fresh download whose signature is checked against the
     // package thumbprint.
     if(String.IsNullOrEmpty(cspFile)) cspFile=DoctorPackages.CachedCspInstaller(installed);
     if(String.IsNullOrEmpty(cspFile)) { DoctorPackage p=DoctorPackages.Find("install-csp"); DoctorPackages.Download(p,dest,progress,cancel); DoctorPackages.CheckSignature(dest,p.Thumbprint,false); }
     else { DoctorPackages.CheckSignature(cspFile,null,true); File.Copy(cspFile,dest,false); }
     if(!DoctorPackages.SuitableCsp(dest,installed)) throw new IOException("Доступный установщик CSP старее установленной версии или не поддерживает нужные алгоритмы. Понижение версии запрещено.");
     // The hash is taken from the staged copy in the workspace, which is the file RunElevated will
     // hash and execute.
     plan.CspHash=DoctorPackages.Hash(dest);
    }
    else { DoctorPackage p=DoctorPackages.Find(action);
     // If a bundled USBip installer sits beside the executable, it is used after its hash and
     // length match the package record; otherwise the installer is downloaded.
     String bundled=Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location),"components","USBip-0.9.8.1-x64.exe");
     if(action=="install-cades") DoctorPackages.CopyVerifiedAsset(DoctorPackages.PublicAsset(p,".exe",progress,cancel),dest,p);
     else if(action=="install-usbip" && File.Exists(bundled)) { DoctorPackages.CheckHash(bundled,p.Sha256,p.Length); File.Copy(bundled,dest,false); }
     else DoctorPackages.Download(p,dest,progress,cancel);
     // Every staged non-CSP installer passes the package thumbprint signature check, whatever its
     // source.
     DoctorPackages.CheckSignature(dest,p.Thumbprint,false); }
    }
    // The plan is validated with its final CspHash before being written, and the 16 KiB limit
    // matches the size RunElevated accepts when reading request.json. On any failure the whole
    // workspace is deleted and the exception rethrown.
    Validate(plan,plan.Id); var bytes=JsonFile.Encode(plan); if(bytes.Length>16*1024) throw new IOException("Запрос восстановления превышает допустимый размер. Политики и данные не изменены."); JsonFile.AtomicWrite(Path.Combine(dir,"request.json"),bytes); return plan;
   }catch{ try{Directory.Delete(dir,true);}catch{} throw; } }
  /// <summary>
  /// These three actions change protected settings, so they may only run through a confirmed owner
  /// session rather than through a bare runas launch.
  /// </summary>
  internal static bool RequiresOwnerSession(DoctorRepairPlan plan){ return plan!=null && plan.Actions!=null && plan.Actions.Any(action=>action=="configure-browser-policy" || action=="remove-browser-policy" || action=="remove-usbip-driver"); }
  /// <summary>
  /// When an elevation session is already active, the plan goes to it and the progress callback is
  /// not used.
  /// </summary>
  public static Task<DoctorRepairResult> ApplyAsync(DoctorRepairPlan plan,Action<String> progress){ var active=DoctorElevation.Active; if(active!=null) return active.ApplyAsync(plan);
   if(RequiresOwnerSession(plan)) throw new IOException("Защищённая операция требует подтверждённого сеанса владельца диагностики. Отдельный запрос администратора не запускался.");
   return Task.Run(()=>{ String dir=Bucket(plan.Id,plan.OwnerSid); NoLinks(dir);
    if(progress!=null) progress("Подтвердите запрос администратора Windows. Выполняется восстановление…");
    // The plan id and owner SID are the only arguments; RunElevated rebuilds the workspace path
    // from them and reads everything else from request.json.
    ProcessStartInfo si=new ProcessStartInfo(Path.Combine(dir,"DorroLixRepair.exe"),"--doctor-repair "+plan.Id+" "+plan.OwnerSid){UseShellExecute=true,Verb="runas",WorkingDirectory=dir};
    // The helper's exit code is ignored; success or failure is read only from result.json, which
    // must exist and stay under 64 KiB.
    using(Process p=Process.Start(si)) { p.WaitForExit(); String f=Path.Combine(dir,"result.json");
     if(!File.Exists(f) || new FileInfo(f).Length>64*1024) throw new IOException("Помощник не вернул результат восстановления.");
     return JsonFile.Decode<DoctorRepairResult>(File.ReadAllBytes(f)); } }); }
  public static void Cleanup(DoctorRepairPlan plan){ if(plan==null)return; try{String dir=Bucket(plan.Id,plan.OwnerSid);NoLinks(dir);Directory.Delete(dir,true);}catch{} }
  public static bool DedicatedServiceHost(int processId,String image,IEnumerable<String> services,String expectedImage){
   // Process ids 0 and 4 are reserved by Windows, so the host must be a real process running the
   // system svchost.exe whose only hosted service is SCardSvr.
   return processId>4 && String.Equals(image,expectedImage,StringComparison.OrdinalIgnoreCase) && services.Count()==1 && services.Single().Equals("SCardSvr",StringComparison.OrdinalIgnoreCase); }
  internal static bool ActivationNeedsReboot(String action,int exitCode){
   // Exit code 3010 is the standard Windows installer code for "reboot required". A successful CSP
   // install also counts, so ActivationNeedsReboot("install-csp", 0) is true, while
   // ("install-cades", 0) is false.
   return exitCode==3010 || (exitCode==0 && action=="install-csp"); }
  internal static bool CanResume(DateTime started,DateTime now,bool reboot){
   // True only with no reboot pending and a start time no later than now and less than an hour
   // earlier; 59 minutes after the start it is true, and at exactly 60 minutes it is false.
   return !reboot && started<=now && now-started<TimeSpan.FromHours(1); }
  static void CheckSafeForSystemChange(DoctorRepairPlan plan){
   // Recovery of a hung card is allowed while the USB link is still open, so it uses
   // CheckHungImport's ownership checks instead of the general checks below.
   if(plan.Actions.SequenceEqual(new[]{"recover-hung-card"})){ CheckHungImport(plan); return; }
   // Any established connection on local port 3241 blocks every other system change until that
   // connection ends.
   if(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c=>c.LocalEndPoint.Port==Transport.LocalPort && c.State==TcpState.Established)) throw new IOException("USB-подключение ещё используется. Системное восстановление отложено.");
   // This only applies while the service is running (state 4). A busy card or probe code
   // 0x8010000B blocks the change. A probe that times out or fails blocks it only when a
   // smart-card reader is present, because then other cards cannot be confirmed idle.
   if(DoctorNative.ServiceState("SCardSvr")==4){ WorkplaceDoctor probe=new WorkplaceDoctor(Path.GetDirectoryName(typeof(Program).Assembly.Location)); var card=probe.Probe("card",8,CancellationToken.None); String probeCode=DoctorData.Text(card,"code",""); if(DoctorData.Flag(card,"busy") || probeCode=="0x8010000B") throw new IOException("Карта используется другим приложением. Завершите работу с ней перед восстановлением."); if(probeCode=="timeout" || probeCode=="worker_failed" || probeCode=="probe_failed") { if(DoctorNative.Devices().Any(d=>DoctorData.Text(d,"class","")=="SmartCardReader")) throw new IOException("Не удалось убедиться, что другие карты свободны. Автоматическое изменение служб отложено; сохраните работу и перезагрузите Windows."); } } }
  internal static bool OwnHungImport(bool hung,IEnumerable<Dictionary<string,object>> devices,IEnumerable<int> owners,int owner){
   return hung && OwnSingleImport(devices,owners,owner); }
  internal static bool OwnSingleImport(IEnumerable<Dictionary<string,object>> devices,IEnumerable<int> owners,int owner){
   var readers=devices.Where(d=>DoctorData.Text(d,"class","")=="SmartCardReader").ToArray(); var owned=owners.Distinct().ToArray();
   // Requires exactly one reader, flagged rutoken, and all port-3241 connection owners to collapse
   // to one process id equal to the plan owner. An empty owner list therefore yields false.
   return owner>4 && readers.Length==1 && DoctorData.Flag(readers[0],"rutoken") && owned.Length==1 && owned[0]==owner; }
  internal static bool CurrentUserOwns(Process process){
   // The constant 8 is TOKEN_QUERY. If the token cannot be opened, the process is treated as not
   // owned.
   const uint tokenQuery=8; IntPtr token; if(!OpenProcessToken(process.Handle,tokenQuery,out token)) return false;
   try{using(WindowsIdentity owner=new WindowsIdentity(token),current=WindowsIdentity.GetCurrent()) return owner.User.Value==current.User.Value;}
   finally{CloseHandle(token);} }
  internal static bool HungServiceState(int state,String code){
   // The service counts as hung when it is stuck stop-pending (3), or running (4) while the card
   // probe timed out.
   return state==3 || (state==4 && code=="timeout"); }
  static void CheckHungImport(DoctorRepairPlan plan){ int state=DoctorNative.ServiceState("SCardSvr");
   if(state!=4 && state!=3) throw new IOException("Состояние службы изменилось. Повторите диагностику.");
   // The owner process must still have the recorded start time and be in this helper's session;
   // this catches a reused process id.
   using(Process owner=Process.GetProcessById(plan.OwnerProcessId)) {
    if(owner.StartTime.ToUniversalTime().Ticks!=plan.OwnerProcessStarted || owner.SessionId!=Process.GetCurrentProcess().SessionId)
     throw new IOException("Сеанс клиента изменился.");
    const uint tokenQuery=8; IntPtr token; if(!OpenProcessToken(owner.Handle,tokenQuery,out token)) throw new IOException("Не удалось проверить владельца клиента.");
    // The client process's token must belong to the SID recorded in the plan.
    try{using(WindowsIdentity actual=new WindowsIdentity(token)) if(actual.User.Value!=plan.OwnerSid) throw new IOException("USB подключён другим пользователем.");}finally{CloseHandle(token);} }
   // The card is not probed when the service is already stop-pending; the empty code still passes
   // HungServiceState because state 3 alone qualifies.
   Dictionary<String,Object> card=state==3 ? null : new WorkplaceDoctor(Path.GetDirectoryName(typeof(Program).Assembly.Location)).Probe("card",8,CancellationToken.None);
   if(!OwnHungImport(HungServiceState(state,card==null ? "" : DoctorData.Text(card,"code","")),DoctorNative.Devices(),TcpOwners(),plan.OwnerProcessId))
    throw new IOException("Нельзя безопасно восстановить службу до отключения USB: карта не зависла, есть другой считыватель или подключение принадлежит другому клиенту."); }
  /// <summary>
  /// The first call only reports the needed buffer size. Arguments 2 and 5 select IPv4 and the
  /// owner-pid table covering all states. Sizes under 4 bytes or over 4 MiB are refused.
  /// </summary>
  internal static List<int> TcpOwners(){ int size=0; GetExtendedTcpTable(IntPtr.Zero,ref size,false,2,5,0);
   if(size<4 || size>4*1024*1024) throw new IOException("Не удалось проверить владельца USB-канала.");
   IntPtr table=Marshal.AllocHGlobal(size); try{ if(GetExtendedTcpTable(table,ref size,false,2,5,0)!=0) throw new IOException("Не удалось проверить USB-канал."); int count=Marshal.ReadInt32(table);
    // The table starts with a 4-byte row count followed by 24-byte rows, so the count may not
    // exceed what the returned size can hold.
    if(count<0 || count>(size-4)/24) throw new IOException("Некорректная таблица USB-канала."); var owners=new List<int>();
    for(int index=0;index<count;index++){ IntPtr row=IntPtr.Add(table,4+index*24); int port=Marshal.ReadInt32(row,8);
     // The local port sits at offset 8 in network byte order, so its two low bytes are swapped;
     // for example 0xA90C becomes 0x0CA9, which is 3241. Row state 5 means established, and the
     // owning process id is at offset 20.
     port=(port&255)<<8 | ((port>>8)&255); if(port==Transport.LocalPort && Marshal.ReadInt32(row)==5) owners.Add(Marshal.ReadInt32(row,20)); }
    return owners; } finally{ Marshal.FreeHGlobal(table); } }
  /// <summary>
  /// Returns 0 on success, 1 when a failure is recorded in result.json, and 2 when result.json
  /// itself could not be written.
  /// </summary>
  public static int RunElevated(String id,String ownerSid,bool authenticatedOwner=false){ String dir=Bucket(id,ownerSid); DoctorRepairResult result=new DoctorRepairResult();
   try{ if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new IOException("Для восстановления требуются права администратора Windows."); NoLinks(dir);
    // The request must be a regular file of at most 16 KiB, matching the limit Prepare enforces
    // when writing it.
    String request=Path.Combine(dir,"request.json"); if(new FileInfo(request).Length>16*1024 || (File.GetAttributes(request)&FileAttributes.ReparsePoint)!=0) throw new IOException("Недопустимый запрос.");
    DoctorRepairPlan plan=JsonFile.Decode<DoctorRepairPlan>(File.ReadAllBytes(request)); Validate(plan,id);
    // The SID passed on the command line must match the one inside the plan; Bucket already used
    // it to pick the directory.
    if(plan.OwnerSid!=ownerSid) throw new IOException("Владелец плана восстановления изменился.");
    // CreateNew fails if apply.lock already exists, and the file is kept after disposal, so a
    // workspace can be applied only once.
    using(new FileStream(Path.Combine(dir,"apply.lock"),FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
     bool policyOnly=plan.Actions.SequenceEqual(new[]{"configure-browser-policy"}) || plan.Actions.SequenceEqual(new[]{"remove-browser-policy"});
     bool removeDriver=plan.Actions.SequenceEqual(new[]{"remove-usbip-driver"});
     // Policy and driver-removal plans also need the caller to be an authenticated owner bound to
     // this plan by DoctorElevation.
     if((policyOnly || removeDriver) && (!authenticatedOwner || !DoctorElevation.BoundOwner(plan)))
      throw new IOException("Не подтверждён исходный процесс владельца защищённой операции.");
     if(policyOnly){ DoctorBrowserQuiet.ApplyPolicyElevated(plan); result.Done.Add(plan.Actions[0]); }
     else CheckSafeForSystemChange(plan);
     // Driver removal copies its trace and reboot flag into the result before its success is
     // checked, so they are reported even when removal fails.
     if(removeDriver){ var driverResult=DoctorDriverRemoval.Run(); result.Trace.AddRange(driverResult.Trace); result.Reboot=driverResult.Reboot; if(!driverResult.Success) throw new IOException(driverResult.Message??"Драйвер не удалён."); result.Done.Add("remove-usbip-driver"); }
     // The filter leaves this loop empty for policy-only and driver-removal plans; card recovery
     // actions have no installer.
     foreach(String action in plan.Actions.Where(a=>!policyOnly && !removeDriver && a!="recover-card" && a!="recover-hung-card")) { String path=Path.Combine(dir,action+".exe");
     if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Установщик не должен быть ссылкой.");
     if(action=="install-csp" || action=="upgrade-csp") { Dictionary<String,Object> state=DoctorProbe.SystemState();
      // System state is read again because time has passed since Prepare. A different CSP, or an
      // installed state that no longer fits install versus upgrade, stops the run.
      if(DoctorData.Flag(state,"otherCspInstalled") || (action=="install-csp" && DoctorData.Flag(state,"cryptoProInstalled")) || (action=="upgrade-csp" && !DoctorData.Flag(state,"cryptoProInstalled"))) throw new IOException("Состав криптопровайдеров изменился. Повторите диагностику перед установкой CSP.");
      if(action=="upgrade-csp" && String.IsNullOrWhiteSpace(DoctorData.Text(state,"cryptoProVersion",""))) throw new IOException("Версия установленного CSP не подтверждена. Обновление отменено.");
      if(!DoctorPackages.SuitableCsp(path,DoctorData.Text(state,"cryptoProVersion",""))) throw new IOException("Установщик CSP не подходит для обновления. Понижение версии запрещено."); }
     // The installer stays open with read-only sharing, so no writer can change it between the
     // hash and signature checks and its launch.
     using(var lockVerify=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
     String arguments;
     // A CSP installer is matched to the hash recorded in the plan, since its source varied. It
     // uses the install-csp arguments, with -reinstall added for upgrades.
     if(action=="install-csp" || action=="upgrade-csp") { DoctorPackages.CheckHash(path,plan.CspHash,0); DoctorPackages.CheckSignature(path,null,true); arguments=DoctorPackages.Find("install-csp").Arguments + (action=="upgrade-csp"?" -reinstall":""); }
     else { DoctorPackage p=DoctorPackages.Find(action); DoctorPackages.CheckHash(path,p.Sha256,p.Length); DoctorPackages.CheckSignature(path,p.Thumbprint,false); arguments=p.Arguments;
      if(action=="install-cades" && DoctorData.Flag(DoctorProbe.SystemState(),"browserPluginInstalled")) arguments+=" -reinstall"; }
     ProcessStartInfo psi=new ProcessStartInfo(path,arguments){UseShellExecute=false,CreateNoWindow=true};
     // Exit codes 0 and 3010 both count as success; any other code aborts the remaining actions.
     using(Process p=Process.Start(psi)) { p.WaitForExit(); if(p.ExitCode!=0 && p.ExitCode!=3010) throw new IOException("Установка компонента завершилась с кодом "+p.ExitCode+". Выполните проверку повторно."); result.Reboot|=ActivationNeedsReboot(action,p.ExitCode); }
     result.Done.Add(action); }
    }
    // Card recovery is skipped when a reboot is pending, and recover-hung-card is reported as
    // recover-card.
    if((plan.Actions.Contains("recover-card") || plan.Actions.Contains("recover-hung-card")) && !result.Reboot) { RecoverCard(result.Trace.Add); result.Done.Add("recover-card"); }
    result.Success=true; result.Message=result.Reboot?"Компоненты установлены. Для завершения нужна перезагрузка Windows; сохраните работу и выберите время перезагрузки в окне диагностики.":"Восстановление завершено. Выполняется повторная диагностика."; }
   }catch(Exception ex){ result.Message=ex is IOException?ex.Message:("Восстановление не завершено: "+ex.GetType().Name+(ex is Win32Exception?" (Windows "+((Win32Exception)ex).NativeErrorCode+")":"")+". Повторите диагностику."); }
   try{ JsonFile.AtomicWrite(Path.Combine(dir,"result.json"),JsonFile.Encode(result)); }catch{ return 2; } return result.Success ? 0 : 1; }
  /// <summary>
  /// Sequence: stop the service if it is running, wait for it to stop, and if it stays stop-pending
  /// kill its dedicated host. Then start the service and wait until it runs. Each step writes a
  /// line to the trace.
  /// </summary>
  static void RecoverCard(Action<String> trace){ WorkplaceDoctor probe=new WorkplaceDoctor(Path.GetDirectoryName(typeof(Program).Assembly.Location));
   int current=DoctorNative.ServiceState("SCardSvr"); if(current==0) throw new IOException("Служба смарт-карт отсутствует. Требуется восстановление системных компонентов Windows.");
   if(current==4 && DoctorData.Flag(probe.Probe("card",8,CancellationToken.None),"busy"))
    throw new IOException("Другой носитель используется приложением. Восстановление службы отложено.");
   // 0x0005 requests connect and enumerate rights on the manager. The service handle gets 0x0004,
   // 0x0010 and 0x0020, which are query status, start and stop.
   IntPtr manager=DoctorNative.OpenSCManager(null,null,0x0005);
   if(manager==IntPtr.Zero) throw new IOException("Не удалось открыть диспетчер служб.");
   try { IntPtr service=DoctorNative.OpenService(manager,"SCardSvr",0x0004|0x0010|0x0020); if(service==IntPtr.Zero) throw new IOException("Нет доступа к управлению службой смарт-карт.");
    try{ trace("initial service state="+current);
     if(current==4) { ServiceStatus stopStatus; const uint serviceControlStop=0x00000001;
      bool accepted=ControlService(service,serviceControlStop,out stopStatus); int stopError=accepted?0:Marshal.GetLastWin32Error();
      trace("stop accepted="+accepted+" win32="+stopError+" returnedState="+stopStatus.State);
      const int serviceNotActive=1062,serviceCannotAcceptControl=1061;
      // "Not active" (1062) and "cannot accept control" (1061) are tolerated, because the waits
      // below decide the outcome.
      if(!accepted && stopError!=serviceNotActive && stopError!=serviceCannotAcceptControl) throw new IOException("Windows отклонила остановку службы смарт-карт (код "+stopError+")."); }
     const int serviceStopped=1,serviceStopPending=3,serviceRunning=4,serviceAlreadyRunning=1056;
     var timer=Stopwatch.StartNew();
     while((current=DoctorNative.ServiceState("SCardSvr"))!=serviceStopped && timer.Elapsed.TotalSeconds<35) Thread.Sleep(200);
     if(current!=serviceStopped) { const int statusInfoLevel=0,serviceRuntimeSize=36;
      // The 36-byte buffer holds SERVICE_STATUS_PROCESS: the state at offset 4 and the process id
      // at offset 28.
      byte[] buffer=new byte[serviceRuntimeSize]; int needed; if(!DoctorNative.QueryServiceStatusEx(service,statusInfoLevel,buffer,buffer.Length,out needed)) throw new IOException("Не удалось прочитать состояние службы (Windows "+Marshal.GetLastWin32Error()+").");
      trace("stop wait state="+BitConverter.ToInt32(buffer,4)+" pid="+BitConverter.ToInt32(buffer,28));
      // Only a service stuck in stop-pending goes on to the host-killing path; any other state
      // aborts.
      if(BitConverter.ToInt32(buffer,4)!=serviceStopPending) throw new IOException("Служба не завершила остановку, состояние Windows: "+BitConverter.ToInt32(buffer,4)+". Повторите диагностику.");
      const int processIdOffset=28;
      int processId=BitConverter.ToInt32(buffer,processIdOffset);
      List<String> hostedServices=HostedServices(manager,processId);
      using(Process hungHost=Process.GetProcessById(processId)) {
       String hostPath=hungHost.MainModule.FileName;
       String systemHost=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"svchost.exe");
       if(!DedicatedServiceHost(processId,hostPath,hostedServices,systemHost))
        throw new IOException("Служба зависла в общем процессе Windows. Общий процесс не завершён; сохраните работу и перезагрузите Windows.");
       // State, process id and the sorted list of hosted services are all re-read just before the
       // kill, so a host that changed since the first check is never terminated.
       if(!DoctorNative.QueryServiceStatusEx(service,statusInfoLevel,buffer,buffer.Length,out needed) ||
        BitConverter.ToInt32(buffer,4)!=serviceStopPending || BitConverter.ToInt32(buffer,processIdOffset)!=processId ||
        !HostedServices(manager,processId).SequenceEqual(hostedServices))
        throw new IOException("Состояние службы изменилось. Повторите проверку.");
       // A host that does not exit within 10 seconds leaves the service unrecoverable without a
       // reboot.
       hungHost.Kill(); if(!hungHost.WaitForExit(10000)) throw new IOException("Windows не завершила зависший процесс службы. Нужна перезагрузка Windows.");
       trace("isolated SCardSvr host terminated pid="+processId.ToString()); }
      timer.Restart();
      while(DoctorNative.ServiceState("SCardSvr")!=serviceStopped && timer.Elapsed.TotalSeconds<10) Thread.Sleep(200); }
     // The service is started only once it is stopped; if it has already restarted, error 1056
     // (already running) is accepted.
     if(DoctorNative.ServiceState("SCardSvr")==serviceStopped) { bool accepted=StartService(service,0,IntPtr.Zero); int startError=accepted?0:Marshal.GetLastWin32Error();
      trace("start accepted="+accepted+" win32="+startError);
      if(!accepted && startError!=serviceAlreadyRunning) throw new IOException("Не удалось запустить службу смарт-карт (Windows "+startError+")."); }
     timer.Restart();
     while(DoctorNative.ServiceState("SCardSvr")!=serviceRunning && timer.Elapsed.TotalSeconds<15) Thread.Sleep(200);
     // The service must reach running within 15 seconds, otherwise the repair reports failure.
     if(DoctorNative.ServiceState("SCardSvr")!=serviceRunning) throw new IOException("Служба смарт-карт не запустилась. Сохраните работу и перезагрузите Windows.");
     trace("service running"); return;
    }
    finally{ DoctorNative.CloseServiceHandle(service); }
   } finally{ DoctorNative.CloseServiceHandle(manager); }
  }
  static List<String> HostedServices(IntPtr manager,int pid){
   const int scmEnumProcess=0,serviceWin32=0x30,serviceStateAll=0x3; uint needed,count,resume=0;
   // The first call passes no buffer in order to learn the required size. A size of 0 or over 4
   // MiB is refused before allocation.
   EnumServicesStatusEx(manager,scmEnumProcess,serviceWin32,serviceStateAll,IntPtr.Zero,0,out needed,out count,ref resume,null);
   if(needed==0 || needed>4*1024*1024) throw new IOException("Не удалось проверить процесс службы.");
   IntPtr buffer=Marshal.AllocHGlobal((int)needed); try {
    // Resume is reset so the second call enumerates from the start into the allocated buffer.
    resume=0; if(!EnumServicesStatusEx(manager,scmEnumProcess,serviceWin32,serviceStateAll,buffer,needed,out needed,out count,ref resume,null)) throw new IOException("Не удалось проверить соседние службы.");
    var result=new List<String>(); int size=Marshal.SizeOf(typeof(ServiceEntry));
    for(int index=0;index<count;index++) { var entry=(ServiceEntry)Marshal.PtrToStructure(IntPtr.Add(buffer,index*size),typeof(ServiceEntry));
     if(entry.Status.Pid==pid) result.Add(Marshal.PtrToStringUni(entry.Name)); }
    // Names are sorted case-insensitively, so two snapshots of the same host compare equal with
    // SequenceEqual.
    result.Sort(StringComparer.OrdinalIgnoreCase); return result; } finally{ Marshal.FreeHGlobal(buffer); } } }
}
