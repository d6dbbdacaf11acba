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
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceDescription { public string Description; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ScAction { public int Type; public uint Delay; }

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
}

/// <summary>Kabuğun kısayol nesnesi (CLSID_ShellLink); Installer IShellLinkW olarak kullanır.</summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
