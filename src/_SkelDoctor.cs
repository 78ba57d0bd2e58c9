// TEMPORARY skeleton (issue 4): replace with real classes, then delete this file.
using System; using System.Collections.Generic; using System.Threading; using System.Threading.Tasks;
namespace DorroLix {
sealed class WorkplaceDoctor {
 public WorkplaceDoctor(string directory) {}
 public bool AutoClearStaleErrors { get; set; }
 public Task<DoctorReport> CheckAsync(bool connected, Action<DoctorCheck> onRow, CancellationToken cancel) => throw new NotImplementedException();
 public Dictionary<string, object> Probe(string stage, int timeoutSeconds, CancellationToken cancel) => throw new NotImplementedException();
 public static void PrepareWorkDirectory() => throw new NotImplementedException();
 public static string WorkPath(string id) => throw new NotImplementedException();
}
static class DoctorCertificates {
 public sealed class ProviderReference { public string Container, Provider; public uint Type, Flags, ParameterCount, KeySpec; }
 public sealed class PublicProof { public bool Verified; public string Reason, ErrorCode; }
 public static PublicProof ProvePublicCertificate(byte[] raw, ProviderReference p, string reader, object extra) => throw new NotImplementedException();
 public static Dictionary<string, object> Install(int ownerProcess) => throw new NotImplementedException();
}
sealed class DoctorPackage { public DoctorPackage(string a, string b, string c, long d, string e, string f, string g) {} public string Sha256, Thumbprint, Arguments; public long Length; }
static class DoctorPackages {
 public static string InstalledCspVersion() => throw new NotImplementedException();
 public static void PrefetchCades(Action<string> progress, CancellationToken cancel) => throw new NotImplementedException();
 public static string CachedCspInstaller(string v) => throw new NotImplementedException();
 public static DoctorPackage Find(string action) => throw new NotImplementedException();
 public static void Download(DoctorPackage p, string dest, Action<string> progress, CancellationToken cancel) => throw new NotImplementedException();
 public static void CheckSignature(string path, string thumbprint, bool flag) => throw new NotImplementedException();
 public static void CheckHash(string path, string sha256, long length) => throw new NotImplementedException();
 public static string Hash(string path) => throw new NotImplementedException();
 public static bool SuitableCsp(string path, string v) => throw new NotImplementedException();
 public static string PublicAsset(DoctorPackage p, string ext, Action<string> progress, CancellationToken cancel) => throw new NotImplementedException();
 public static string CacheFile(DoctorPackage p, string ext) => throw new NotImplementedException();
 public static void CopyVerifiedAsset(string s, string d, DoctorPackage p) => throw new NotImplementedException();
 public static void RejectLinks(string path) => throw new NotImplementedException();
}
static class DoctorDialogs { public static int Count() => throw new NotImplementedException(); public static int Clear() => throw new NotImplementedException(); }
static class DoctorDriverRemoval { public static DoctorRepairResult Run() => throw new NotImplementedException(); }
}
