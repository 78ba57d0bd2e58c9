/*
 * Reads Windows diagnostics for token signing through Win32 calls, and defines the records for a
 * repair plan and its result. ServiceState opens the service control manager, then the named
 * service, queries its status and closes both handles on every path. CertificateProvider reads a
 * certificate's key-provider property into an unmanaged buffer. It accepts the container and
 * provider names only after ProviderString checks them, and CertificateContainer builds on it.
 * Devices enumerates every present device, reads a few registry properties per device and keeps
 * only token or reader candidates. The two DataContract classes hold only data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics . CodeAnalysis;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DorroLix {
    /// <summary>
    /// With CharSet.Unicode the runtime binds to the wide-character entry points, so every string
    /// crossing these declarations is UTF-16.
    /// </summary>
    internal static class DoctorNative {
        [DllImport("winscard.dll")] internal static extern int SCardEstablishContext(uint scope,IntPtr first,IntPtr second,out IntPtr context);
        [DllImport("winscard.dll", CharSet=CharSet.Unicode)] internal static extern int SCardListReaders(IntPtr context,string groups,[Out] char[] readers,ref uint length);
        [DllImport("winscard.dll", CharSet=CharSet.Unicode)] internal static extern int SCardGetStatusChange(IntPtr context,uint timeout,[In,Out] ReaderState[] states,uint count);
        [DllImport("winscard.dll", CharSet=CharSet.Unicode)] internal static extern int SCardConnect(IntPtr context,string reader,uint share,uint protocols,out IntPtr card,out uint activeProtocol);
        [DllImport("winscard.dll")] internal static extern int SCardReconnect(IntPtr card,uint share,uint protocols,uint initialization,out uint activeProtocol);
        [DllImport("winscard.dll")] internal static extern int SCardDisconnect(IntPtr card,uint disposition);
        [DllImport("winscard.dll")] internal static extern int SCardReleaseContext(IntPtr context);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern bool CryptEnumProviders(uint index,IntPtr reserved,uint flags,ref uint type,StringBuilder name,ref uint count);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern bool CryptAcquireContext(out IntPtr provider,string container,string name,uint type,uint flags);
        [DllImport("advapi32.dll", SetLastError=true)] internal static extern bool CryptGetProvParam(IntPtr provider,uint parameter,byte[] data,ref uint size,uint flags);
        [DllImport("advapi32.dll")] internal static extern bool CryptReleaseContext(IntPtr provider,uint flags);
        [DllImport("crypt32.dll", SetLastError=true)] private static extern bool CertGetCertificateContextProperty(IntPtr context,uint property,IntPtr data,ref uint size);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern IntPtr OpenSCManager(string computer,string database,uint access);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern IntPtr OpenService(IntPtr manager,string name,uint access);
        [DllImport("advapi32.dll", SetLastError=true)] internal static extern bool QueryServiceStatusEx(IntPtr service,int level,byte[] data,int size,out int needed);
        [DllImport("advapi32.dll")] internal static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] private static extern IntPtr SetupDiGetClassDevs(IntPtr guid,string enumerator,IntPtr parent,uint flags);
        [DllImport("setupapi.dll")] private static extern bool SetupDiEnumDeviceInfo(IntPtr list,uint index,ref DeviceInfo device);
        [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstanceId(IntPtr list,ref DeviceInfo device,StringBuilder value,int size,out int required);
        [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr list,ref DeviceInfo device,uint property,out uint type,byte[] value,uint size,out uint required);
        [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr list);
        [DllImport("cfgmgr32.dll")] private static extern int CM_Get_DevNode_Status(out uint status,out uint problem,uint instance,uint flags);

        /// <summary>
        /// Returns the service's current-state code (1 and up) when the query works, 0 when the
        /// service does not exist, and -1 for any other failure, so callers can tell these three
        /// cases apart.
        /// </summary>
        internal static int ServiceState(string name){
            // Asks only for connect access, which is enough to open a service for status queries.
            IntPtr manager=OpenSCManager(null,null,0x0001);
            if(manager==IntPtr.Zero)return -1;
            try{
                IntPtr service=OpenService(manager,name,0x0004);
                // 1060 is ERROR_SERVICE_DOES_NOT_EXIST; any other open failure, such as access
                // denied, gives -1.
                if(service==IntPtr.Zero)return Marshal.GetLastWin32Error()==1060?0:-1;
                try{
                    // 36 bytes is the size of SERVICE_STATUS_PROCESS (nine 32-bit fields), and the
                    // current state is the second field, at byte offset 4.
                    int needed;byte[] data=new byte[36];
                    return QueryServiceStatusEx(service,0,data,data.Length,out needed)?BitConverter.ToInt32(data,4):-1;
                }
                finally{CloseServiceHandle(service);}
            }
            finally{CloseServiceHandle(manager);}
        }
        /// <summary>
        /// The field order and the 36-byte ATR array must match SCARD_READERSTATE exactly, because
        /// SCardGetStatusChange fills an array of these in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        internal struct ReaderState { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public IntPtr UserData; public uint CurrentState; public uint EventState; public uint AtrSize; [MarshalAs(UnmanagedType.ByValArray,SizeConst=36)] public byte[] Atr; }
        /// <summary>
        /// Returns null both when the certificate has no key-provider property and when its strings
        /// fail validation.
        /// </summary>
        internal static string CertificateContainer(X509Certificate2 certificate){
            DoctorCertificates.ProviderReference value=CertificateProvider(certificate);
            return value==null?null:value.Container;
        }
        /// <summary>
        /// Turns a string pointer taken from the property buffer into text. The pointer must fall
        /// inside the buffer and on an even offset. Reading stops at the buffer end, and any
        /// control character or a missing terminator gives null.
        /// </summary>
        private static string ProviderString(IntPtr buffer,uint size,IntPtr text){
            long offset=text.ToInt64()-buffer.ToInt64();
            if(offset<0||offset>=size||(offset&1)!=0)return null;
            StringBuilder value=new StringBuilder();
            // For example, a 100-byte buffer with the text at offset 40 allows at most 30
            // characters. The 8193 cap bounds the loop even for large buffers.
            int count=(int)Math.Min((size-(uint)offset)/2u,8193u);
            for(int i=0;i<count;i++){
                char ch=(char)Marshal.ReadInt16(text,i*2);
                if(ch==0)return value.ToString();
                if(char.IsControl(ch))return null;value.Append(ch);
            }
            return null;
        }
        /// <summary>
        /// Uses the usual two-call pattern: the first call gets the property size, and the second
        /// copies the property. Sizes below the structure size or above 64 KB are refused before
        /// any allocation.
        /// </summary>
        internal static DoctorCertificates.ProviderReference CertificateProvider(X509Certificate2 certificate){
            uint size=0;int minimum=Marshal.SizeOf(typeof(NativeProviderInfo));
            if(!CertGetCertificateContextProperty(certificate.Handle,2,IntPtr.Zero,ref size)||size<minimum||size>65536)return null;
            IntPtr buffer=Marshal.AllocHGlobal((int)size);
            try{
                uint copied=size;
                // The second call may report a size larger than the first. Rejecting that keeps
                // ProviderString from reading past the allocated memory.
                if(!CertGetCertificateContextProperty(certificate.Handle,2,buffer,ref size)||size<minimum||size>copied)return null;
                // The structure's pointer fields point back into this same buffer, which is why
                // each string is checked against buffer and size.
                NativeProviderInfo info=(NativeProviderInfo)Marshal.PtrToStructure(buffer,typeof(NativeProviderInfo));
                string container=ProviderString(buffer,size,info.Container);
                string provider=ProviderString(buffer,size,info.Provider);
                if(container==null||provider==null)return null;
                // Only the Parameters pointer is dropped. All other fields are copied, so the
                // reference stays valid after the buffer is freed.
                return new DoctorCertificates.ProviderReference{Container=container,Provider=provider,Type=info.Type,Flags=info.Flags,ParameterCount=info.ParameterCount,KeySpec=info.KeySpec};
            }
            finally{Marshal.FreeHGlobal(buffer);}
        }
        /// <summary>
        /// Mirrors SP_DEVINFO_DATA. Its Size field must be set before enumeration, as Devices does.
        /// </summary>
        private struct DeviceInfo { public uint Size; public Guid Class; public uint Instance; public IntPtr Reserved; }
        /// <summary>
        /// Mirrors CRYPT_KEY_PROV_INFO. Its field order must stay as is for Marshal.PtrToStructure.
        /// </summary>
        private struct NativeProviderInfo { public IntPtr Container; public IntPtr Provider; public uint Type; public uint Flags; public uint ParameterCount; public IntPtr Parameters; public uint KeySpec; }
        /// <summary>
        /// Gives an empty string on any failure, so callers test Length rather than null. The value
        /// is decoded as UTF-16 with trailing NULs removed.
        /// </summary>
        private static string Property(IntPtr set,ref DeviceInfo device,uint property){
            byte[] data=new byte[4096];uint type,required;
            if(!SetupDiGetDeviceRegistryProperty(set,ref device,property,out type,data,(uint)data.Length,out required))return"";
            // The reported size can exceed the 4096-byte buffer, so it is clipped before decoding.
            return Encoding.Unicode.GetString(data,0,(int)Math.Min(required,(uint)data.Length)).TrimEnd((char)0);
        }
        /// <summary>
        /// Each result entry is a dictionary with name, class, service, problem code, a started
        /// flag and a vendor-match flag. An empty list means no matching device or no device set.
        /// </summary>
        internal static List<Dictionary<string,object>> Devices(){
            List<Dictionary<string,object>> result=new List<Dictionary<string,object>>();
            // 2|4 asks for present devices across all setup classes. A failed call returns
            // INVALID_HANDLE_VALUE, tested as -1.
            IntPtr set=SetupDiGetClassDevs(IntPtr.Zero,null,IntPtr.Zero,2|4);
            if(set==new IntPtr(-1))return result;
            // The 4096 limit bounds the loop. Normally it ends when enumeration reports no more
            // items.
            try{for(uint index=0;index<4096;index++){
                DeviceInfo device=new DeviceInfo{Size=(uint)Marshal.SizeOf(typeof(DeviceInfo))};
                if(!SetupDiEnumDeviceInfo(set,index,ref device))break;
                StringBuilder instance=new StringBuilder(2048);int required;
                // A device whose instance id cannot be read is skipped, not reported with a blank
                // id.
                if(!SetupDiGetDeviceInstanceId(set,ref device,instance,instance.Capacity,out required))continue;
                string name=Property(set,ref device,0x0C);
                // The friendly name is tried first, and the device description fills in when it is
                // empty.
                if(name.Length==0)name=Property(set,ref device,0x00);
                string service=Property(set,ref device,0x04),setupClass=Property(set,ref device,0x07);
                // A device is kept if any one of the three tests matches: the vendor id in its
                // instance path, the smart-card reader setup class, or the named service.
                if(instance.ToString().IndexOf("VID_0A89",StringComparison.OrdinalIgnoreCase)<0
                    && setupClass!="SmartCardReader" && service!="usbip2_ude")continue;
                uint status,problem;CM_Get_DevNode_Status(out status,out problem,device.Instance,0);
                // Bit 0x8 of the node status is DN_STARTED. The same vendor-id test is repeated
                // here to set the last flag.
                result.Add(new Dictionary<string,object>{{"name",name},{"class",setupClass},{"service",service},
                    {"problem",problem},{"started",(status&0x8)!=0},{"rutoken",instance.ToString().IndexOf("VID_0A89",StringComparison.OrdinalIgnoreCase)>=0}});
            }}
            finally{SetupDiDestroyDeviceInfoList(set);}
            return result;
        }
    }
    /// <summary>
    /// Only members marked DataMember are written or read by a DataContract serializer.
    /// </summary>
    [DataContract]
    internal sealed class DoctorRepairPlan {
        [DataMember] public string Id,OwnerSid,CspHash,BrowserKind,BrowserPolicyHash,BrowserSource,BrowserRestoreEntry;
        [DataMember] public bool BrowserHadOriginal;
        [DataMember] public DateTime CreatedUtc;
        [DataMember] public int OwnerProcessId;
        [DataMember] public long OwnerProcessStarted;
        [DataMember] public string[] Actions;
    }
    [DataContract]
    internal sealed class DoctorRepairResult {
        /// <summary>
        /// DataContract deserialization does not run field initializers. Done and Trace can
        /// therefore be null after reading data that lacks them, though they are empty lists on new
        /// instances.
        /// </summary>
        [DataMember] public bool Success,Reboot,Pending;
        [DataMember] public string Message,PendingReason;
        [DataMember] public List<string> Done=new List<string>();
        [DataMember] public List<string> Trace=new List<string>();
    }
}
