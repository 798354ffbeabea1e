using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalteTro.NativePeerIdentity;

/// <summary>
/// Win32 calls of the host, the broker and the sandbox.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Every import that sets the last error is checked with Marshal.GetLastWin32Error right after
    /// its call; a managed call in between could overwrite the code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(SafeFileHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetExitCodeProcess(SafeFileHandle process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeFileHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(SafeFileHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returned);

    /// <summary>
    /// Frees the SIDs returned by the two AppContainer calls below. No last error is kept.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern IntPtr FreeSid(IntPtr sid);

    /// <summary>
    /// Both userenv calls return an HRESULT instead of setting the last error, so their int result
    /// is the only status to check.
    /// </summary>
    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    public static extern int CreateAppContainerProfile(string name, string displayName, string description, IntPtr capabilities, uint capabilityCount, out IntPtr sid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    public static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetInformationJobObject(SafeFileHandle job, int informationClass, ref JobExtendedLimitInformation information, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeFileHandle process);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(SafeFileHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint ResumeThread(SafeFileHandle thread);

    /// <summary>
    /// Called first with a zero list to learn the size in bytes; that call fails by design and only
    /// fills size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    public static extern void DeleteProcThreadAttributeList(IntPtr list);

    /// <summary>
    /// The command line is a mutable StringBuilder because CreateProcessW may write into the buffer
    /// it is given.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcess(string? application, System.Text.StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, string environment, string currentDirectory, ref StartupInfoEx startup, out ProcessInformation information);

    /// <summary>
    /// Returns its status directly, zero for trusted, and sets no last error.
    /// </summary>
    [DllImport("wintrust.dll")]
    public static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, int signer, bool counterSigner, int counterSignerIndex);

    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, int certificate);

    /// <summary>
    /// Size must hold Marshal.SizeOf of this struct. FilePath points to unmanaged UTF-16 text that
    /// must stay allocated until the verify call returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinTrustFileInfo
    {
        public int Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Field order and widths follow WINTRUST_DATA. StateData from a verify action stays open until
    /// a close action is passed back with it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Layout of SECURITY_CAPABILITIES. Reserved stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SecurityCapabilities
    {
        public IntPtr AppContainerSid;
        public IntPtr Capabilities;
        public uint CapabilityCount;
        public uint Reserved;
    }

    /// <summary>
    /// STARTUPINFO followed by the attribute list pointer. Size must cover the whole struct when
    /// the extended startup flag is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StartupInfoEx
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public IntPtr Reserved2, StandardInput, StandardOutput, StandardError;
        public IntPtr AttributeList;
    }

    /// <summary>
    /// Process and Thread are raw handles that belong to the caller after CreateProcess and must be
    /// wrapped or closed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public uint ProcessId, ThreadId;
    }

    /// <summary>
    /// JOBOBJECT_BASIC_LIMIT_INFORMATION, then IO_COUNTERS, then the memory fields. SIZE_T fields
    /// are UIntPtr so the layout holds on 32 and 64 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JobExtendedLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadTransfers, WriteTransfers, OtherTransfers;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }
}

/// <summary>
/// Reads the facts of an access token that the owner and peer checks need.
/// </summary>
internal static class TokenInformation
{
    /// <summary>
    /// Values of TOKEN_INFORMATION_CLASS passed to GetTokenInformation.
    /// </summary>
    private const int TokenIsAppContainer = 29;
    private const int TokenAppContainerSid = 31;

    /// <summary>
    /// The class returns a DWORD, and any non-zero value means an AppContainer token.
    /// </summary>
    public static bool IsAppContainer(SafeAccessTokenHandle token) => Query(token, TokenIsAppContainer, Marshal.ReadInt32) != 0;

    /// <summary>
    /// The package SID of an AppContainer token (TOKEN_APPCONTAINER_INFORMATION starts with its pointer).
    /// </summary>
    public static string AppContainerSid(SafeAccessTokenHandle token) => Query(token, TokenAppContainerSid, information =>
    {
        var sid = Marshal.ReadIntPtr(information);
        if (sid == IntPtr.Zero) throw new System.Security.SecurityException("Token has no AppContainer SID");
        return new System.Security.Principal.SecurityIdentifier(sid).Value;
    });

    private static T Query<T>(SafeAccessTokenHandle token, int informationClass, Func<IntPtr, T> read)
    {
        // This call only reports the required length. Its failure is expected and ignored.
        Native.GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out var length);
        // Keeps the buffer at least pointer-sized, so the reader stays inside it even if the probe
        // left length at 0. On 64 bits that is 8 bytes.
        length = Math.Max(length, IntPtr.Size);
        var information = Marshal.AllocHGlobal(length);
        try
        {
            if (!Native.GetTokenInformation(token, informationClass, information, length, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The buffer is freed once read returns, so read must return a copy of the data, never
            // a pointer into it. AppContainerSid returns the SID as a string for this reason.
            return read(information);
        }
        finally { Marshal.FreeHGlobal(information); }
    }
}
