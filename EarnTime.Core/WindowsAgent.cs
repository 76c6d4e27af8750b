using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace EarnTime.Core;

// Windows adapters: the only place that touches the platform APIs.

[SupportedOSPlatform("windows")]
public sealed class WindowsSessionMonitor : ISessionMonitor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        /// <summary>
        /// Size must be set to the struct size before GetLastInputInfo is called.
        /// </summary>
        public uint Size;
        public uint TicksOfLastInput;
    }

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetTickCount();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server, uint sessionId, int infoClass,
        out IntPtr buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WTSGetActiveConsoleSessionId();

    private const int WtsUserName = 5; // WTS_INFO_CLASS.WTSUserName
    private const int WtsSessionInfoEx = 25; // WTS_INFO_CLASS.WTSSessionInfoEx
    private const int WtsSessionStateLock = 0; // WTS_SESSIONSTATE_LOCK

    public bool IsScreenLocked
    {
        get
        {
            // No active console session, no user name on it, or a locked workstation counts as locked.
            uint session = WTSGetActiveConsoleSessionId();
            // uint.MaxValue means no session is attached to the console.
            if (session == uint.MaxValue) return true;

            string? user = QuerySessionString(session, WtsUserName);
            // A failed query also returns null here and so counts as locked. The user name stays
            // on a locked workstation, so its session flags tell the lock apart.
            return string.IsNullOrEmpty(user) || QuerySessionFlags(session) == WtsSessionStateLock;
        }
    }

    public TimeSpan IdleTime
    {
        get
        {
            var info = new LastInputInfo
            {
                Size = (uint)Marshal.SizeOf<LastInputInfo>(),
            };
            // If the query fails, idle reads as zero and the user counts as active.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // Both are 32-bit tick counters, and unsigned subtraction wraps, so rollover still
            // gives the right gap: now 5, last input uint.MaxValue - 4, gives 10 ms.
            return TimeSpan.FromMilliseconds(GetTickCount() - info.TicksOfLastInput);
        }
    }

    public string? CurrentUser
    {
        get
        {
            uint session = WTSGetActiveConsoleSessionId();
            return session == uint.MaxValue ? null : QuerySessionString(session, WtsUserName);
        }
    }

    private static string? QuerySessionString(uint sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(
                IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out _))
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            // The buffer comes from WTSQuerySessionInformation and must be freed even if the
            // string conversion throws.
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>The session's lock flags, or null when the query fails.</summary>
    private static int? QuerySessionFlags(uint sessionId)
    {
        if (!WTSQuerySessionInformation(
                IntPtr.Zero, sessionId, WtsSessionInfoEx, out IntPtr buffer, out _))
        {
            return null;
        }
        try
        {
            // WTSINFOEXW holds Level, then the 8-aligned WTSINFOEX_LEVEL1_W, whose SessionId and
            // SessionState come before SessionFlags: 16 bytes in.
            return Marshal.ReadInt32(buffer, 16);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }
}

/// <summary>Resolves the right monitor for the platform at hand.</summary>
public static class SessionMonitor
{
    /// <summary>
    /// Off Windows the monitor never reports locked or idle, so all sampled time counts as active.
    /// </summary>
    public static ISessionMonitor ForCurrentPlatform() =>
        OperatingSystem.IsWindows() ? new WindowsSessionMonitor() : new UnsupportedSessionMonitor();
}

/// <summary>Placeholder for platforms we do not enforce on yet.</summary>
public sealed class UnsupportedSessionMonitor : ISessionMonitor
{
    public bool IsScreenLocked => false;
    public TimeSpan IdleTime => TimeSpan.Zero;
    public string? CurrentUser => Environment.UserName;
}

[SupportedOSPlatform("windows")]
public sealed class WindowsStateProtector : IStateProtector
{
    /// <summary>
    /// Changing this entropy makes all previously protected state unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "EarnTime.Agent.v1"u8.ToArray();

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.LocalMachine);
}

public static class StateProtector
{
    public static IStateProtector ForCurrentPlatform() =>
        OperatingSystem.IsWindows() ? new WindowsStateProtector() : new PassthroughProtector();

    /// <summary>
    /// This must match the platform check in ForCurrentPlatform.
    /// </summary>
    public static bool IsProtectedOnThisPlatform => OperatingSystem.IsWindows();
}
