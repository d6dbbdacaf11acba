using System.Runtime.InteropServices;

namespace PelroTec.Operator.Servis;

/// <summary>advapi32 servis yöneticisi bildirimleri (Installer ve Product).</summary>
internal static class Win32
{
    public const uint SC_MANAGER_CONNECT = 0x0001;
    public const uint SCM_ALL_ACCESS = 0xF003F;
    public const uint SERVICE_QUERY_STATUS = 0x0004;
    public const uint SERVICE_ALL_ACCESS = 0xF01FF;
    public const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
    public const uint SERVICE_AUTO_START = 2;
    public const uint SERVICE_ERROR_NORMAL = 1;
    public const uint SERVICE_CONFIG_DESCRIPTION = 1;
    public const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;
    public const uint SERVICE_CONTROL_STOP = 1;
    public const uint SERVICE_STOPPED = 1;
    public const int SC_ACTION_RESTART = 1;
    /// <summary>
    /// Returned while a service with the same name is still pending deletion, which keeps the name
    /// occupied until the last handle to it is closed.
    /// </summary>
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceDescription { public string Description; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ScAction { public int Type; public uint Delay; }

    /// <summary>
    /// Actions points to an unmanaged array of ActionCount ScAction entries that the caller
    /// allocates and frees. ResetPeriod is in seconds, and each ScAction.Delay is in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceFailureActions
    {
        public uint ResetPeriod;
        public string? RebootMsg;
        public string? Command;
        public uint ActionCount;
        public nint Actions;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        /// <summary>
        /// Field order matches the native SERVICE_STATUS, seven 32-bit values. Reordering them
        /// breaks QueryServiceStatus, ControlService and SetServiceStatus.
        /// </summary>
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenService(nint scm, string name, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateService(nint scm, string name, string displayName, uint access, uint type,
        uint start, uint errorControl, string binaryPath, string? loadOrderGroup, nint tagId,
        string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig(nint svc, uint type, uint start, uint errorControl,
        string binaryPath, string? loadOrderGroup, nint tagId, string? dependencies, string? account,
        string? password, string displayName);

    /// <summary>
    /// Both wrappers bind the same ChangeServiceConfig2W entry point, so the level must match the
    /// struct passed: SERVICE_CONFIG_DESCRIPTION with ServiceDescription, and
    /// SERVICE_CONFIG_FAILURE_ACTIONS with ServiceFailureActions.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    public static extern bool ChangeServiceConfig2Description(nint svc, uint level, ref ServiceDescription info);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    public static extern bool ChangeServiceConfig2Failure(nint svc, uint level, ref ServiceFailureActions info);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatus(nint svc, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(nint svc, uint control, ref ServiceStatus status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartService(nint svc, int argc, string[]? argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DeleteService(nint svc);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(nint handle);

    // ---- servis sürecinin kendisi (ServiceRunner) ----

    public const int SERVICE_RUNNING = 4, SERVICE_STOP_PENDING = 3, SERVICE_ACCEPT_STOP = 1, SERVICE_ACCEPT_SHUTDOWN = 4;
    public const int SERVICE_CONTROL_SHUTDOWN = 5, SERVICE_CONTROL_INTERROGATE = 4, ERROR_CALL_NOT_IMPLEMENTED = 120;
    /// <summary>
    /// NO_SESSION is the value WTSGetActiveConsoleSessionId returns when no session is attached to
    /// the console.
    /// </summary>
    public const uint WAIT_OBJECT_0 = 0, NO_SESSION = 0xFFFFFFFF;

    public delegate void ServiceMainProc(int argc, nint argv);
    public delegate int HandlerEx(int control, int eventType, nint eventData, nint context);

    /// <summary>
    /// The table passed to StartServiceCtrlDispatcher must end with an entry whose Name and Proc
    /// are both null. The Proc delegate must stay referenced for as long as the service runs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceTableEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? Name;
        public ServiceMainProc? Proc;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StartupInfo
    {
        /// <summary>
        /// cb must be set to the size of this struct before it is passed to CreateProcessAsUser.
        /// </summary>
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Both handles belong to the caller and must be closed with CloseHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// Blocks the calling thread until every service in the table has stopped.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartServiceCtrlDispatcher(ServiceTableEntry[] table);

    /// <summary>
    /// The handler is called from native code and must stay referenced as long as the registration
    /// lives. Controls it does not handle should return ERROR_CALL_NOT_IMPLEMENTED.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint RegisterServiceCtrlHandlerEx(string name, HandlerEx handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(nint handle, ref ServiceStatus status);

    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    /// <summary>
    /// Succeeds only when called from a service running as LocalSystem.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint session, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonation, int type, out nint duplicate);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(nint token, int infoClass, ref uint info, int length);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUser(nint token, string? application, string commandLine, nint processAttributes,
        nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref StartupInfo startup,
        out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);
}

/// <summary>Kabuğun kısayol nesnesi (CLSID_ShellLink); Installer IShellLinkW olarak kullanır.</summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
