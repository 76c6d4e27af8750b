using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace EarnTime.Core;

/// <summary>
/// Starts a program on the desktop of the user logged in at the console. The agent runs as a
/// service in session 0, whose desktop nobody sees, so a window of its own would stay hidden.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserSessionLauncher
{
    private const uint NoConsoleSession = uint.MaxValue;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved2Data, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CreateProcessAsUser(
        IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Starts <paramref name="path"/> as the console user, on that user's interactive desktop and
    /// with that user's environment. Null when nobody is logged in or the start fails.
    /// </summary>
    public static Process? Start(string path, string arguments)
    {
        uint session = WTSGetActiveConsoleSessionId();
        // The token is only handed out to LocalSystem, and only for a session with a user in it.
        if (session == NoConsoleSession || !WTSQueryUserToken(session, out IntPtr token))
        {
            return null;
        }

        IntPtr environment = IntPtr.Zero;
        try
        {
            // The user's own environment, so the program sees their profile rather than the service's.
            if (!CreateEnvironmentBlock(out environment, token, false))
            {
                return null;
            }

            StartupInfo startup = new() { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // CreateProcessAsUser may write into the command line, so it gets a buffer of its own.
            StringBuilder commandLine = new($"\"{path}\" {arguments}");
            if (!CreateProcessAsUser(token, path, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(path), ref startup, out ProcessInformation started))
            {
                return null;
            }

            CloseHandle(started.Thread);
            try
            {
                // Looked up while its handle is still open, so the id cannot have been reused.
                return Process.GetProcessById(started.ProcessId);
            }
            catch (ArgumentException)
            {
                // It already exited.
                return null;
            }
            finally
            {
                CloseHandle(started.Process);
            }
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
            CloseHandle(token);
        }
    }
}
