/*
 * File storage helpers. JsonFile encodes and decodes [DataContract] types as UTF-8 JSON and
 * replaces a file atomically through a ".tmp" sibling. PrivateFiles gives a file or folder a
 * protected ACL that only the current user, Administrators and SYSTEM can use.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DorroLix {
    static class JsonFile {
        /// <summary>
        /// A DateTime is written as "\/Date(ms)\/"; a UTC value carries no offset and is read back
        /// with Kind Utc, which DoctorRepair.Validate requires of DoctorRepairPlan.CreatedUtc.
        /// </summary>
        static DataContractJsonSerializer Serializer(Type type) { return new DataContractJsonSerializer(type); }
        /// <summary>
        /// Returns a fresh array the caller may clear; the stream's own buffer is zeroed here.
        /// </summary>
        public static byte[] Encode(object value) {
            using (var stream = new MemoryStream()) { Serializer(value.GetType()).WriteObject(stream, value); var result = stream.ToArray(); Array.Clear(stream.GetBuffer(), 0, (int)stream.Length); return result; }
        }
        /// <summary>
        /// Malformed JSON throws SerializationException.
        /// </summary>
        public static T Decode<T>(byte[] json) { using (var stream = new MemoryStream(json, false)) return (T)Serializer(typeof(T)).ReadObject(stream); }
        /// <summary>
        /// Writes path + ".tmp", flushes it to disk, then replaces the existing file (which keeps
        /// that file's ACL) or moves the new one into place. The temporary file is deleted on
        /// failure. The parent folder must exist, and no ACL is set here.
        /// </summary>
        public static void AtomicWrite(string path, byte[] bytes) {
            string temp = path + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } catch { try { File.Delete(temp); } catch { } throw; }
        }
    }
    static class PrivateFiles {
        /// <summary>
        /// Replaces the ACL with a protected one, as DoctorRepair.PrepareWorkspace does: inherited
        /// rules are dropped, the owner becomes the current user, and the current user,
        /// Administrators and LocalSystem get full control, inherited by subfolders and files when
        /// directory is true. Throws on failure. A system without Windows ACLs leaves the file as it
        /// is, as the callers that check the platform first do themselves.
        /// </summary>
        public static void Restrict(string path, bool directory) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            FileSystemSecurity security = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            security.SetAccessRuleProtection(true, false); var user = WindowsIdentity.GetCurrent().User; security.SetOwner(user);
            var inherit = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            foreach (var id in new[] { user, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                security.AddAccessRule(new FileSystemAccessRule(id, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (directory) Directory.SetAccessControl(path, (DirectorySecurity)security); else File.SetAccessControl(path, (FileSecurity)security);
        }
    }
}
