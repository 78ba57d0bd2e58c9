/*
 * Sets up the browser's digital-signing extension by starting a hidden Windows PowerShell host
 * that runs an activation script embedded in this assembly, and then checks the outcome twice. Run
 * picks the extension id from a settings snapshot, finds the browser executable and checks its
 * signature, and passes everything to Bootstrap, which builds the script. The host writes a JSON
 * result to a work file named after a fresh GUID. ReadResult loads that file with size and
 * protocol checks, a diagnostic report is saved, and the work file is deleted. A polling re-read
 * of browser settings must then show the extension enabled. The catalog class supplies kind names,
 * install and data paths, and parsing of registry launch commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
namespace DorroLix {
    /// <summary>
    /// Static helpers; the only state is the imported Win32 call, so Run can be called repeatedly
    /// with independent requests.
    /// </summary>
    internal static class DoctorBrowserAutomation {
        /// <summary>
        /// Run passes the host's process id so its browser window may take the foreground; a
        /// missing entry point or DLL is ignored there.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
        /// <summary>
        /// Only the three listed ids pass, each for certain kinds: the first id for any valid kind
        /// except "firefox", the second only for "yandex" and "opera", the third only for
        /// "firefox". An invalid kind fails before any id is compared.
        /// </summary>
        internal static bool TargetAllowed(string kind,string id){return DoctorBrowserCatalog.Valid(kind)&&(id=="pfhgbfnnjiafkhfdkmpiflachepdcjod"&&kind!="firefox"||(kind=="yandex"||kind=="opera")&&id=="epebfcehmdedogndhlcacafjaacknbcm"||kind=="firefox"&&id=="ru.cryptopro.nmcades@cryptopro.ru");}
        /// <summary>
        /// For "firefox" the id is fixed. Otherwise there are two passes: first for a listed id
        /// whose row has "registered" set, then for one with "installed" set, and within a pass the
        /// earlier id in the list wins. Example: for "opera" with only the second id registered,
        /// the first pass returns it. If nothing matches, the first id comes back unregistered,
        /// which makes Run choose install mode.
        /// </summary>
        internal static string TargetId(Dictionary<string,object> snapshot){string kind=DoctorData.Text(snapshot,"kind","");var rows=DoctorData.Rows(snapshot,"extensions");if(kind=="firefox")return "ru.cryptopro.nmcades@cryptopro.ru";foreach(bool registered in new[]{true,false})foreach(string id in kind=="yandex"||kind=="opera"?(new[]{"pfhgbfnnjiafkhfdkmpiflachepdcjod","epebfcehmdedogndhlcacafjaacknbcm"}):(new[]{"pfhgbfnnjiafkhfdkmpiflachepdcjod"}))if(rows.Any(r=>DoctorData.Text(r,"id","")==id&&DoctorData.Flag(r,registered?"registered":"installed")))return id;return "pfhgbfnnjiafkhfdkmpiflachepdcjod";}
        /// <summary>
        /// Takes the first existing candidate whose version-info company name contains one of the
        /// kind's publisher strings, ignoring case. Kinds not named here fall through to the last
        /// list. An existing file with the wrong publisher is skipped. CheckSignature runs before
        /// the return, with its flag true only for "gost", and if no candidate fits an IOException
        /// follows.
        /// </summary>
        private static string BrowserFile(string kind){foreach(string candidate in DoctorBrowserCatalog.ApplicationCandidates(kind)){if(File.Exists(candidate)){string company=FileVersionInfo.GetVersionInfo(candidate).CompanyName??"";if((kind=="yandex"?new[]{"Yandex"}:kind=="chrome"?new[]{"Google"}:kind=="edge"?new[]{"Microsoft"}:kind=="firefox"?new[]{"Mozilla"}:kind=="opera"?new[]{"Opera"}:new[]{"The Chromium-Gost Authors","Chromium-Gost","CRYPTO-PRO","КРИПТО-ПРО","CryptoPro"}).Any(publisher=>company.IndexOf(publisher,StringComparison.OrdinalIgnoreCase)>=0)){DoctorPackages.CheckSignature(candidate,null,kind=="gost");return candidate;}}}throw new IOException("Не найден подписанный браузер по стандартному пути. Автоматическая настройка браузера отложена.");}
        /// <summary>
        /// Makes a PowerShell single-quoted literal, doubling embedded single quotes so no value
        /// can end the string early; O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string Quote(string value){return "'"+value.Replace("'","''")+"'";}
        /// <summary>
        /// Lists the display names the script accepts for each id; any other id throws, so
        /// Bootstrap also refuses ids outside these three.
        /// </summary>
        internal static string[] ExpectedNames(string id){if(id=="ru.cryptopro.nmcades@cryptopro.ru")return new[] {"CryptoPro Extension for CAdES Browser Plug-in","CryptoPro Extension for CAdES Browser Plugin"};if(id=="pfhgbfnnjiafkhfdkmpiflachepdcjod")return new[] {"Extension for CAdES Browser Plugin","Extension for CAdES Browser Plug-in","CryptoPro Extension for CAdES Browser Plug-in"};if(id=="epebfcehmdedogndhlcacafjaacknbcm")return new[] {"CryptoPro Extension for CAdES Browser Plug-in","КриптоПро ЭЦП"};throw new IOException("Неизвестное официальное расширение браузера.");}
        /// <summary>
        /// The script loads this assembly from disk and reads the embedded activation script as
        /// UTF-8. It runs that text as a script block, passing every string argument through Quote.
        /// The owner pid and start ticks go in as bare numbers, and -Install is set explicitly to
        /// $true or $false. ResultPath is the same work path that ReadResult later opens for this
        /// resultId.
        /// </summary>
        internal static string Bootstrap(string browser,string kind,string id,string profile,string assembly,int ownerPid,long ownerStarted,bool install,string resultId){string workPath=WorkplaceDoctor.WorkPath(resultId);string script="$a=[Reflection.Assembly]::LoadFrom("+Quote(assembly)+");$r=$a.GetManifestResourceStream('DorroLix.DoctorBrowserActivation.ps1');if($null -eq $r){throw 'Missing browser module'};$reader=[IO.StreamReader]::new($r,[Text.Encoding]::UTF8);$body=$reader.ReadToEnd();$reader.Dispose();";script+="& ([ScriptBlock]::Create($body)) -Browser "+Quote(browser)+" -Kind "+Quote(kind)+" -Extension "+Quote(id)+" -Profile "+Quote(profile)+" -AssemblyPath "+Quote(assembly)+" -ExpectedNames @("+string.Join(",",ExpectedNames(id).Select(Quote))+") -OwnerPid "+ownerPid+" -OwnerStarted "+ownerStarted+" -ResultId "+Quote(resultId)+" -ResultPath "+Quote(workPath)+" -Install:"+(install?"$true":"$false");return script;}
        /// <summary>
        /// A result counts only if "schema" is a boxed int equal to 1 and the request id, kind,
        /// extension and profile all match exactly; a schema decoded as another numeric type fails
        /// the int test.
        /// </summary>
        internal static bool ProtocolMatches(Dictionary<string,object> value,string requestId,string kind,string id,string profile){object schema;return value!=null&&value.TryGetValue("schema",out schema)&&schema is int&&(int)schema==1&&DoctorData.Text(value,"request_id","")==requestId&&DoctorData.Text(value,"kind","")==kind&&DoctorData.Text(value,"extension","")==id&&DoctorData.Text(value,"profile","")==profile;}
        /// <summary>
        /// Rejects a missing file or a reparse point, then any length of zero or over 16384 bytes.
        /// The read loops until the buffer is full, because one Read may return less; a zero read
        /// before that means the file is incomplete. Strict UTF-8 throws on invalid bytes, a
        /// leading BOM is trimmed, and any decode failure becomes a single IOException.
        /// </summary>
        internal static Dictionary<string,object> ReadResult(string requestId,string kind,string id,string profile){string path=WorkplaceDoctor.WorkPath(requestId);if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Не найден проверяемый файл результата настройки браузера.");byte[] bytes;using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(stream.Length<=0||stream.Length>16384)throw new IOException("Размер результата настройки браузера не прошёл проверку.");bytes=new byte[(int)stream.Length];for(int offset=0;offset<bytes.Length;){int read=stream.Read(bytes,offset,bytes.Length-offset);if(read<=0)throw new IOException("Файл результата браузера не завершён.");offset+=read;}}Dictionary<string,object> result;try{result=WireJson.Decode(new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF'));}catch{throw new IOException("Файл результата браузера содержит неверные данные.");}if(!ProtocolMatches(result,requestId,kind,id,profile))throw new IOException("Результат настройки браузера относится к другому запросу или расширению.");return result;}
        /// <summary>
        /// Kind, id and a non-"firefox" profile ("Default" or e.g. "Profile 12", up to four digits)
        /// are all validated before anything is launched. The Base64 script may be at most 24000
        /// characters, and the host gets 110 seconds before being killed. The result file and its
        /// .tmp sibling are deleted in finally whatever happened. A verified host result is not
        /// taken as final: for up to 12 seconds, every 400 ms, a fresh snapshot must show the same
        /// kind and profile with the id enabled ("firefox" with "Default" accepts any profile).
        /// Done names install or activate depending on the earlier registered check.
        /// </summary>
        internal static DoctorRepairResult Run(Dictionary<string,object> snapshot,Action<string> progress){string kind=DoctorData.Text(snapshot,"kind","");string id=TargetId(snapshot);if(!TargetAllowed(kind,id))throw new IOException("Браузер не поддерживает автоматическую настройку расширения.");bool install=!DoctorData.Rows(snapshot,"extensions").Any(r=>DoctorData.Text(r,"id","")==id&&DoctorData.Flag(r,"registered"));string file=BrowserFile(kind);string profile=DoctorData.Text(snapshot,"profile","Default");if(kind!="firefox"&&profile!="Default"&&!Regex.IsMatch(profile,"^Profile [0-9]{1,4}$"))throw new IOException("Профиль браузера не прошёл проверку.");string assembly=Path.GetFullPath(typeof(Program).Assembly.Location);if(!File.Exists(assembly))throw new IOException("Не найден проверяемый модуль настройки браузера.");WorkplaceDoctor.PrepareWorkDirectory();string requestId,resultPath;ProcessStartInfo start;requestId=Guid.NewGuid().ToString("N");resultPath=WorkplaceDoctor.WorkPath(requestId);string script;using(Process own=Process.GetCurrentProcess())script=Bootstrap(file,kind,id,profile,assembly,own.Id,own.StartTime.ToUniversalTime().Ticks,install,requestId);if(progress!=null)progress("Настраиваю официальное расширение в отдельном окне браузера. USB и работающие приложения сохраняются…");if(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)).Length>24000)throw new IOException("Путь к приложению слишком длинный для штатного модуля настройки браузера.");start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe"),"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};try{using(Process process=Process.Start(start)){try{AllowSetForegroundWindow(process.Id);}catch(EntryPointNotFoundException){}catch(DllNotFoundException){}using(var stdout=new BoundedCapture(process.StandardOutput))using(var stderr=new BoundedCapture(process.StandardError)){if(!process.WaitForExit(110000)){try{process.Kill();}catch{}throw new IOException("Браузер не завершил автоматическую настройку вовремя. Остальные приложения и подключённый носитель не отключались.");}Dictionary<string,object> result;try{result=ReadResult(requestId,kind,id,profile);}catch(IOException hostError){string diagnostics=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorroLixBridge","diagnostics");try{Directory.CreateDirectory(diagnostics);string report=Path.Combine(diagnostics,"browser-helper-error.json");JsonFile.AtomicWrite(report,Encoding.UTF8.GetBytes(WireJson.Encode(new{exitCode=process.ExitCode,protocolError=hostError.Message,output=stdout.Snapshot(),error=stderr.Snapshot()})));PrivateFiles.Restrict(report,false);}catch{}throw new IOException("Модуль браузера не вернул проверяемый результат (код "+process.ExitCode+"). Техническая причина сохранена в отчёте.");}try{string diagnostics=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorroLixBridge","diagnostics");Directory.CreateDirectory(diagnostics);string report=Path.Combine(diagnostics,"browser-helper-result.json");JsonFile.AtomicWrite(report,Encoding.UTF8.GetBytes(WireJson.Encode(result)));PrivateFiles.Restrict(report,false);}catch{}if(process.ExitCode!=0||DoctorData.Text(result,"status","")!="activated"||DoctorData.Text(result,"extension","")!=id||!DoctorData.Flag(result,"verified"))throw new IOException(DoctorData.Text(result,"message","Браузер не подтвердил включение расширения. Системные настройки защиты сохранены."));}}}finally{try{File.Delete(resultPath);}catch{}try{File.Delete(resultPath+".tmp");}catch{}}var confirm=Stopwatch.StartNew();while(confirm.Elapsed.TotalSeconds<12){var after=kind=="firefox"?DoctorFirefox.Snapshot():DoctorBrowser.Snapshot();if(DoctorData.Text(after,"kind","")==kind&&(DoctorData.Text(after,"profile","Default")==profile||kind=="firefox"&&profile=="Default")&&DoctorData.Rows(after,"extensions").Any(r=>DoctorData.Text(r,"id","")==id&&DoctorData.Flag(r,"enabled")))return new DoctorRepairResult{Success=true,Message="Официальное расширение КриптоПро включено через штатный интерфейс браузера; повторное чтение настроек подтвердило включение. USB не отключался.",Done={install?"install-browser-extension":"activate-browser-extension"}};Thread.Sleep(400);}throw new IOException("Браузер подтвердил включение, но ещё не сохранил его состояние для повторной проверки. Общий успех не подтверждён.");}
        /// <summary>
        /// Drains a redirected stream asynchronously in 512-character chunks from construction on,
        /// so the host is not stalled by an unread pipe. Only the first 4096 characters are kept;
        /// the rest are read and dropped. Append and Snapshot share one lock. Dispose closes the
        /// reader, which ends the pump through the caught exceptions.
        /// </summary>
        internal sealed class BoundedCapture:IDisposable{private readonly TextReader reader;private readonly System.Threading.Tasks.Task pump;private readonly StringBuilder text=new StringBuilder();private readonly object gate=new object();internal BoundedCapture(TextReader source){reader=source;pump=Drain();}private async System.Threading.Tasks.Task Drain(){var buffer=new char[512];try{for(;;){int read=await reader.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false);if(read<=0)return;lock(gate){int capacity=Math.Min(read,4096-text.Length);if(capacity>0)text.Append(buffer,0,capacity);}}}catch(ObjectDisposedException){}catch(IOException){}catch(InvalidOperationException){}}internal string Snapshot(){lock(gate)return text.ToString();}public void Dispose(){try{reader.Dispose();}catch{}}}
    }
    /// <summary>
    /// Lookup and path helpers keyed by the same kind strings the snapshot carries.
    /// </summary>
    internal static class DoctorBrowserCatalog {
        /// <summary>
        /// The only kind strings Valid accepts, compared case-sensitively.
        /// </summary>
        internal static readonly string[] Kinds={"edge","chrome","yandex","firefox","opera","gost"};
        internal static bool Valid(string kind){return Kinds.Contains(kind);}
        /// <summary>
        /// An unknown kind gets a generic default name instead of throwing, unlike the path helpers
        /// below.
        /// </summary>
        internal static string Name(string kind){switch(kind){case "edge":return "Microsoft Edge";case "chrome":return "Google Chrome";case "yandex":return "Яндекс Браузер";case "firefox":return "Mozilla Firefox";case "opera":return "Opera";case "gost":return "Chromium-Gost";default:return "Браузер по умолчанию";}}
        /// <summary>
        /// URL scheme prefix for each kind; every kind not listed, "firefox" and "gost" included,
        /// gets "chrome".
        /// </summary>
        internal static string Scheme(string kind){return kind=="edge"?"edge":kind=="yandex"?"browser":kind=="opera"?"opera":"chrome";}
        /// <summary>
        /// Path relative to an install root, which ApplicationCandidates prefixes; an unknown kind
        /// throws.
        /// </summary>
        internal static string RelativeApplication(string kind){switch(kind){case "edge":return @"Microsoft\Edge\Application\msedge.exe";case "chrome":return @"Google\Chrome\Application\chrome.exe";case "yandex":return @"Yandex\YandexBrowser\Application\browser.exe";case "firefox":return @"Mozilla Firefox\firefox.exe";case "opera":return @"Programs\Opera\opera.exe";case "gost":return @"Chromium-Gost\Application\chrome.exe";}throw new IOException("Неизвестный браузер.");}
        /// <summary>
        /// "firefox" and "opera" use roaming application data and the rest use local. For "gost"
        /// the first of three folders that exists wins, and the Chromium folder is returned even
        /// when none exists.
        /// </summary>
        internal static string DataRoot(string kind){string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);switch(kind){case "edge":return Path.Combine(local,@"Microsoft\Edge\User Data");case "chrome":return Path.Combine(local,@"Google\Chrome\User Data");case "yandex":return Path.Combine(local,@"Yandex\YandexBrowser\User Data");case "firefox":return Path.Combine(roaming,@"Mozilla\Firefox");case "opera":return Path.Combine(roaming,@"Opera Software\Opera Stable");case "gost":string[] candidates={@"Chromium-Gost\User Data",@"Chromium\User Data",@"ChromiumGost\User Data"};foreach(string v in candidates){string p=Path.Combine(local,v);if(Directory.Exists(p))return p;}return Path.Combine(local,@"Chromium\User Data");}throw new IOException("Неизвестный браузер.");}
        /// <summary>
        /// Accepts only a command whose first token is a double-quoted absolute drive path ending
        /// in chrome.exe, followed by the end of the text or a space. Example: "C:\Apps\chrome.exe"
        /// --flag yields C:\Apps\chrome.exe. It refuses control characters, more than 32767
        /// characters, a closing quote before index 4, forbidden characters after the drive, empty
        /// or dot segments, trailing spaces or dots, and reserved device names such as NUL.txt.
        /// </summary>
        internal static bool TryQuotedLocalExecutable(string command,out string executable){executable=null;if(string.IsNullOrWhiteSpace(command)||command.Length>32767||command.Any(Char.IsControl))return false;string text=command.Trim();if(!text.StartsWith("\"",StringComparison.Ordinal))return false;int quote=text.IndexOf('"',1);if(quote<4||quote+1<text.Length&&text[quote+1]!=' ')return false;string value=text.Substring(1,quote-1);if(!Regex.IsMatch(value,@"^[A-Za-z]:\\")||value.Substring(2).IndexOfAny(new[]{':','"','<','>','|','?','*','/'})>=0)return false;string[] parts=value.Substring(3).Split('\\');if(parts.Length==0||parts.Any(part=>part.Length==0||part=="."||part==".."||part.TrimEnd(' ','.')!=part||Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$",RegexOptions.IgnoreCase)))return false;if(!string.Equals(parts[parts.Length-1],"chrome.exe",StringComparison.OrdinalIgnoreCase))return false;executable=value;return true;}
        /// <summary>
        /// Requires a fixed drive and a path already in full form. It then walks each prefix: no
        /// segment may be a reparse point, every segment but the last must be a directory, and the
        /// last must be a file.
        /// </summary>
        private static bool LocalFixedFile(string path){if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return false;if(new DriveInfo(path.Substring(0,3)).DriveType!=DriveType.Fixed||!string.Equals(Path.GetFullPath(path),path,StringComparison.OrdinalIgnoreCase))return false;string current=path.Substring(0,3);string[] parts=path.Substring(3).Split('\\');for(int index=0;index<parts.Length;index++){current=Path.Combine(current,parts[index]);var attributes=File.GetAttributes(current);if((attributes&FileAttributes.ReparsePoint)!=0||((attributes&FileAttributes.Directory)!=0)!=(index<parts.Length-1))return false;}return true;}
        /// <summary>
        /// The progId must begin with Chromium and have at most 120 further allowed characters. The
        /// command comes from the default value of shell\open\command under the 64-bit classes root
        /// unless a delegate supplies it, and the optional local and product delegates replace the
        /// file check and the product-name read. IO, access, security, argument and Win32 errors
        /// give null; anything else propagates.
        /// </summary>
        internal static string ReadProgramIdMetadata(string progId,Func<string,string> command=null,Func<string,bool> local=null,Func<string,string> product=null){if(!Regex.IsMatch(progId??"","^Chromium[A-Za-z0-9_.-]{0,120}$",RegexOptions.IgnoreCase))return null;try{string value;if(command!=null)value=command(progId);else using(var classes=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot,Microsoft.Win32.RegistryView.Registry64))using(var key=classes.OpenSubKey(progId+@"\shell\open\command"))value=key==null?null:key.GetValue("") as string;string path;if(TryQuotedLocalExecutable(value,out path)&&(local??LocalFixedFile)(path))return (product??(p=>FileVersionInfo.GetVersionInfo(p).ProductName))(path);}catch(Exception ex){if(ex is IOException||ex is UnauthorizedAccessException||ex is SecurityException||ex is ArgumentException||ex is Win32Exception)return null;throw;}return null;}
        /// <summary>
        /// Lazily yields paths without checking that they exist, for each nonempty root: local
        /// application data, then program files, then program files x86. BrowserFile tries them in
        /// this order; an invalid kind yields nothing.
        /// </summary>
        internal static IEnumerable<string> ApplicationCandidates(string kind){if(!Valid(kind))yield break;var roots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)};
            foreach(string root in roots.Where(r=>!string.IsNullOrEmpty(r)))
            {
                // For "opera", version-named subfolders come first, newest first (105.0.1 before
                // 99.0); the limit of 64 counts folders before the version filter.
                if(kind=="opera"){foreach(string package in new[]{Path.Combine(root,@"Programs\Opera"),Path.Combine(root,"Opera")}){if(!Directory.Exists(package))continue;foreach(string versioned in Directory.GetDirectories(package).Take(64).Where(path=>{Version ignored;return Version.TryParse(Path.GetFileName(path),out ignored);}).OrderByDescending(path=>new Version(Path.GetFileName(path))))yield return Path.Combine(versioned,"opera.exe");}}
                // The standard relative path comes after any versioned folders and before the
                // extra layouts below.
                yield return Path.Combine(root,RelativeApplication(kind));
                // Alternate install layouts are tried last within each root, first for "opera" and
                // then, on the next line, for "gost".
                if(kind=="opera"){yield return Path.Combine(root,@"Opera\opera.exe");yield return Path.Combine(root,@"Programs\Opera\launcher.exe");yield return Path.Combine(root,@"Opera\launcher.exe");}
                if(kind=="gost"){yield return Path.Combine(root,@"Chromium\Application\chrome.exe");yield return Path.Combine(root,@"Chromium-Gost\chrome.exe");yield return Path.Combine(root,@"ChromiumGost\Application\chrome.exe");}
            }
        }
    }
}
