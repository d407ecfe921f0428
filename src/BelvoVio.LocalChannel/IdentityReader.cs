/*
 * Checks which process sits behind a local named pipe, and gathers identity facts about Windows
 * processes and access tokens. WindowsServiceIdentity asks the Service Control Manager for the pid
 * of a running service whose configured binary path equals an expected string, then compares that
 * pid with the pipe's server pid. WindowsIdentityReader reads a token's user, groups, restricted
 * SIDs, integrity level, elevation type, app-container flag and session into TokenFacts. It also
 * reads a process's creation time, image path and command line into ProcessFacts. Most reader
 * failures throw ChannelRefusedException, while the service check returns a short reason string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace BelvoVio.LocalChannel;
[SupportedOSPlatform("windows")]
public static class WindowsServiceIdentity {
[DllImport("advapi32.dll",CharSet=CharSet.Unicode)] static extern IntPtr OpenSCManagerW(string m,string d,uint a);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode)] static extern IntPtr OpenServiceW(IntPtr m,string s,uint a);
[DllImport("advapi32.dll")] static extern bool QueryServiceStatusEx(IntPtr h,int level,out ServiceStatus s,int i,out int n);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode)] static extern bool QueryServiceConfigW(IntPtr h,IntPtr p,uint s,out uint n);
[DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr h);
[DllImport("kernel32.dll")] static extern bool GetNamedPipeServerProcessId(SafePipeHandle p,out uint pid);
/// <summary>
/// Mismatch returns null when the pipe's server pid equals the service's current pid. Otherwise it
/// returns a reason: "serverPid" when the server pid can't be read or is 0, "scmPidMismatch" when
/// both pids are known but differ, or the stage label that Running left in why when it returned 0.
/// </summary>
public static bool Matches(SafePipeHandle pipe,string service,string expectedBinary)=>Mismatch(pipe,service,expectedBinary)==null;internal static string Mismatch(SafePipeHandle pipe,string service,string expectedBinary){uint e;if(!GetNamedPipeServerProcessId(pipe,out e)||e==0)return "serverPid";string why;var d=Running(service,expectedBinary,out why);if(d!=0)return d==e?null:"scmPidMismatch";return why;}
public static uint Running(string service,string expectedBinary){string why;return Running(service,expectedBinary,out why);}
/// <summary>
/// Running opens the SCM for connect and the service for query-config plus query-status (5). It
/// returns the pid only when the state is running (4), the pid is nonzero and the whole configured
/// binary path equals expectedBinary ignoring case, so any quotes or arguments must match too;
/// every other case returns 0. why is set before each step, so a differing path leaves
/// "scm:commandLine". The config needs two calls, and the first only reports a byte count, which
/// must lie in 1..65536.
/// </summary>
internal static uint Running(string service,string expectedBinary,out string why){why="scm:open";var m=OpenSCManagerW(null,null,1);if(m==IntPtr.Zero)return 0;try{why="scm:service";var s=OpenServiceW(m,service,5);if(s==IntPtr.Zero)return 0;try{why="scm:status";ServiceStatus st;int l;var stateQuery=new{Ok=QueryServiceStatusEx(s,0,out st,Marshal.SizeOf<ServiceStatus>(),out l),Size=l};if(!stateQuery.Ok)return 0;why="scm:notRunning";if(st.State!=4||st.Pid==0)return 0;why="scm:config";uint commandLineBytes;var sz=new{Ok=QueryServiceConfigW(s,IntPtr.Zero,0,out commandLineBytes),Size=commandLineBytes};if(sz.Size<1||sz.Size>65536)return 0;IntPtr buf=Marshal.AllocHGlobal((int)sz.Size);try{uint n;if(!QueryServiceConfigW(s,buf,sz.Size,out n))return 0;var cfg=Marshal.PtrToStructure<ServiceConfig>(buf);why="scm:commandLine";return string.Equals(Marshal.PtrToStringUni(cfg.Binary),expectedBinary,StringComparison.OrdinalIgnoreCase)?st.Pid:0u;}finally{Marshal.FreeHGlobal(buf);}}finally{CloseServiceHandle(s);}}finally{CloseServiceHandle(m);}}
/// <summary>
/// Mirrors QUERY_SERVICE_CONFIGW; its string fields point into the same allocated buffer, so Binary
/// is read before that buffer is freed.
/// </summary>
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct ServiceConfig{public uint Type;public uint Start,Error;public IntPtr Binary,Group;public uint Tag;public IntPtr Dependencies,Account,Display;}
/// <summary>
/// Mirrors SERVICE_STATUS_PROCESS as filled at level 0; only State and Pid are checked.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct ServiceStatus{public uint Type,State,Accepted,Win32Exit,ServiceExit,Checkpoint,WaitHint,Pid,Flags;}
}
[SupportedOSPlatform("windows")]
public static class WindowsIdentityReader {
[DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int kind,ref ProcessIdInformation buffer,int length,out int returned);
[DllImport("ntdll.dll",EntryPoint="NtQuerySystemInformation")] static extern int NtQuerySystemInformationBuffer(int kind,IntPtr buffer,int length,out int returned);
[DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern uint QueryDosDeviceW(string name,StringBuilder target,int length);
[DllImport("advapi32.dll",SetLastError=true)] static extern bool GetTokenInformation(SafeAccessTokenHandle token,int kind,IntPtr buffer,int length,out int returned);
[DllImport("advapi32.dll")] static extern bool IsTokenRestricted(SafeAccessTokenHandle token);
[DllImport("advapi32.dll",SetLastError=true)] static extern bool OpenProcessToken(SafeProcessHandle process,uint access,out SafeAccessTokenHandle token);
[DllImport("kernel32.dll",SetLastError=true)] static extern SafeProcessHandle OpenProcess(uint access,bool inherit,uint pid);
[DllImport("kernel32.dll",SetLastError=true)] static extern bool GetProcessTimes(SafeProcessHandle process,out long created,out long exit,out long kernel,out long user);
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageNameW(SafeProcessHandle process,uint flags,StringBuilder image,ref uint length);
[DllImport("kernel32.dll")] static extern uint WaitForSingleObject(SafeProcessHandle process,uint milliseconds);
[DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(SafeProcessHandle process,int kind,IntPtr buffer,int length,out int returned);
[StructLayout(LayoutKind.Sequential)] struct SidAttributes{public IntPtr Sid;public uint Attributes;}
/// <summary>
/// Token classes read: 1 user, 2 groups, 11 restricted SIDs, 25 integrity level, 18 elevation type,
/// 29 app container, 12 session id. The integrity level keeps only the last sub-authority, so
/// S-1-16-12288 yields 12288.
/// </summary>
public static TokenFacts ReadToken(SafeAccessTokenHandle token) { var at=Read(token,1,p=>Sid(Marshal.ReadIntPtr(p))); var g=Groups(token,2); var r=Groups(token,11); var rid=Read(token,25,p=>{ string[] parts=Sid(Marshal.ReadIntPtr(p)).Split('-'); return int.Parse(parts[parts.Length-1],CultureInfo.InvariantCulture); }); return new TokenFacts(at,g,rid,Read(token,18,Marshal.ReadInt32),IsTokenRestricted(token),r.Count>0,Read(token,29,Marshal.ReadInt32)!=0,Read(token,12,Marshal.ReadInt32),r); }
/// <summary>
/// TOKEN_GROUPS holds a 32-bit count, then SID_AND_ATTRIBUTES entries aligned to pointer size,
/// hence offset 8 on 64-bit and 4 on 32-bit. A count outside 0..4096 is refused, and a repeated SID
/// makes Dictionary.Add throw.
/// </summary>
static Dictionary<string,uint> Groups(SafeAccessTokenHandle token,int kind) => Read(token,kind,p=>{ int count=Marshal.ReadInt32(p);if(count<0||count>4096)throw new ChannelRefusedException("refused"); var r=new Dictionary<string,uint>(StringComparer.Ordinal); var offset=IntPtr.Size==8?8:4; var size=Marshal.SizeOf<SidAttributes>(); for(int i=0;i<count;i++){var item=Marshal.PtrToStructure<SidAttributes>(p+offset+i*size); r.Add(Sid(item.Sid),item.Attributes);} return r; });
static string Sid(IntPtr p)=>new SecurityIdentifier(p).Value;
/// <summary>
/// The first call passes no buffer and only reports the needed length, which must fall in 1..1 MiB.
/// The delegate runs before the buffer is freed, so anything pointing into it, such as SIDs, must
/// be copied out (here as strings) inside the delegate.
/// </summary>
static T Read<T>(SafeAccessTokenHandle token,int kind,Func<IntPtr,T> read){int length;GetTokenInformation(token,kind,IntPtr.Zero,0,out length);if(length<1||length>1048576)throw new ChannelRefusedException("refused");IntPtr data=Marshal.AllocHGlobal(length);try{if(!GetTokenInformation(token,kind,data,length,out _))throw new ChannelRefusedException("refused");return read(data);}finally{Marshal.FreeHGlobal(data);}}
public static ProcessFacts Process(uint pid) {
  // 0x00101000 combines PROCESS_QUERY_LIMITED_INFORMATION with SYNCHRONIZE, which lets
  // WaitForSingleObject test whether the process is alive.
  using(var h=OpenProcess(0x00101000,false,pid)) {
    long created,exit,kernel,user;uint size=32768;var path=new StringBuilder((int)size);// QueryFullProcessImageNameW requires a caller-supplied writable length.
    // A zero-timeout wait returning 258 (WAIT_TIMEOUT) means the process is still running, and an
    // exited process refuses. The checks short-circuit, so an invalid handle is never passed on.
    // Token access 8 is TOKEN_QUERY.
    if(h.IsInvalid||WaitForSingleObject(h,0)!=258||!GetProcessTimes(h,out created,out exit,out kernel,out user)||!QueryFullProcessImageNameW(h,0,path,ref size)||!OpenProcessToken(h,8,out var t))throw new ChannelRefusedException("refused");
    using(t)return new ProcessFacts(pid,created,path.ToString(),CommandLine(h),ReadToken(t),true);
}
}
/// <summary>
/// Builds ProcessFacts without opening the process. Creation time and path come from system-wide
/// queries, the command line is empty, and the token is the caller's.
/// </summary>
public static ProcessFacts PipeProcess(uint pid, TokenFacts token) {
  var k=KernelProcess(pid);
  return new ProcessFacts(pid, k.created, k.path, "", token, true);
}

public static (long created, string path) KernelProcess(uint pid) {
  int entrySize=Marshal.SizeOf<ProcessIdInformation>();
  IntPtr requestBuffer=Marshal.AllocHGlobal(65536);
  try {
    // Class 88 takes the pid and a caller-owned UNICODE_STRING of 65534 bytes, and fills in the
    // image's NT device path. The result is refused if the length is 0 or over capacity, or if the
    // Buffer pointer changed.
    var nameInfo=new ProcessIdInformation{ProcessId=(IntPtr)pid,ImageName=new UnicodeString{MaximumLength=65534,Buffer=requestBuffer}};
    int got; if(NtQuerySystemInformation(88,ref nameInfo,entrySize,out got)!=0 || nameInfo.ImageName.Length==0 || nameInfo.ImageName.Length>65534 || nameInfo.ImageName.Buffer!=requestBuffer) throw new ChannelRefusedException("refused");
    string ntPath=Marshal.PtrToStringUni(requestBuffer,nameInfo.ImageName.Length/2); StringBuilder devices=new StringBuilder(32768); string path=null;
    // For example, if C: reports \Device\HarddiskVolume3, then \Device\HarddiskVolume3\App\x.exe
    // becomes C:\App\x.exe. The appended backslash keeps Volume3 from matching Volume30, and a
    // path under no lettered volume is refused.
    for(char letter='A';letter<='Z';letter++){ char letterValue=letter; string device=new string(letterValue,1)+":"; if(QueryDosDeviceW(device,devices,devices.Capacity)!=0){ string target=devices.ToString(); if(ntPath.StartsWith(target+"\\",StringComparison.OrdinalIgnoreCase)){ char resolvedLetter=letter; path=new string(resolvedLetter,1)+":"+ntPath.Substring(target.Length); break; } } }
    if(path==null) throw new ChannelRefusedException("refused");
    // Class 5 returns the whole process table, whose size isn't known in advance. The buffer
    // doubles from 64 KiB to 16 MiB, with each one freed before the next try, and running out of
    // sizes refuses.
    for(int size=65536;size<=16777216;size*=2) { IntPtr buffer=Marshal.AllocHGlobal(size); try { int rc=NtQuerySystemInformationBuffer(5,buffer,size,out got); // STATUS_INFO_LENGTH_MISMATCH is expected while the table changes size.
        if(rc==unchecked((int)0xC0000004)) continue; if(rc!=0) throw new ChannelRefusedException("refused");
        // Each step follows the entry's next offset, which must be at least one entry long and no
        // larger than the remaining buffer, so every read stays in bounds and the walk always
        // moves forward. A pid missing from the table refuses.
        int at=0; while(at<=size-Marshal.SizeOf<SystemProcess>()) { var item=Marshal.PtrToStructure<SystemProcess>(buffer+at); if(item.ProcessId==(IntPtr)pid) return (item.CreateTime,path); if(item.Next==0) break; if(item.Next<(uint)Marshal.SizeOf<SystemProcess>() || item.Next>(uint)(size-at)) throw new ChannelRefusedException("refused"); at+=(int)item.Next; }
        throw new ChannelRefusedException("refused");
      } finally { Marshal.FreeHGlobal(buffer); }
    } throw new ChannelRefusedException("refused");
  } finally { Marshal.FreeHGlobal(requestBuffer); }
}


/// <summary>
/// Leading fields of SYSTEM_PROCESS_INFORMATION up to the process id; the walk relies on Next being
/// the first field.
/// </summary>
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct SystemProcess { public uint Next,Threads; public long PrivateWorkingSet; public uint HardFaults,ThreadHighWatermark; public ulong CycleTime; public long CreateTime,UserTime,KernelTime; public UnicodeString ImageName; public int Priority; public IntPtr ProcessId; }
/// <summary>
/// Length and MaximumLength count bytes, so the character count is Length/2.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct UnicodeString { public ushort Length,MaximumLength; public IntPtr Buffer; }
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct ProcessIdInformation { public IntPtr ProcessId; public UnicodeString ImageName; }
static string CommandLine(SafeProcessHandle process){
  // Class 60 returns a UNICODE_STRING header followed by its text in one buffer, and this first
  // call only reports the size. The lower bound of 16 is the header size on 64-bit.
  int needed; NtQueryInformationProcess(process,60,IntPtr.Zero,0,out needed);
  if(needed<16 || needed>131072) throw new ChannelRefusedException("refused");
  IntPtr buffer=Marshal.AllocHGlobal(needed); try { int got; if(NtQueryInformationProcess(process,60,buffer,needed,out got)!=0) throw new ChannelRefusedException("refused");
    var value=Marshal.PtrToStructure<UnicodeString>(buffer);
    // The text must lie inside the allocated block and have an even byte length; for example,
    // Length 40 reads 20 characters.
    if(value.Length%2!=0 || value.Buffer.ToInt64()<buffer.ToInt64() || value.Buffer.ToInt64()+value.Length>buffer.ToInt64()+needed) throw new ChannelRefusedException("refused");
    return Marshal.PtrToStringUni(value.Buffer,value.Length/2) ?? throw new ChannelRefusedException("refused");
  } finally { Marshal.FreeHGlobal(buffer); }
}
}
