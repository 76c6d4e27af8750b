using System.Runtime.InteropServices;

namespace EarnTime.Core;

/// <summary>
/// GetLastInputInfo for the calling process's window station.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InteractiveIdleReader
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Ticks;
    }

    public static uint? ReadMilliseconds()
    {
        // GetLastInputInfo refuses anything but the structure's exact size.
        LastInputInfo info = new() { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            return null;
        }

        // Both values come from the same 32-bit millisecond tick counter, so they are compared as
        // uints.
        return SinceInput((uint)Environment.TickCount, info.Ticks);
    }

    /// <summary>
    /// Milliseconds since the last input, computed in unsigned arithmetic so a tick count wrapping past 2^32 while
    /// the machine is still idle cannot produce a negative or enormous duration.
    /// </summary>
    internal static uint SinceInput(uint now, uint lastInput) => unchecked(now - lastInput);
}
