/*
 * The Windows memory status that y-cruncher's memory policy, the system-memory telemetry and the
 * MCP history read: physical total, physical available and commit available, from
 * GlobalMemoryStatusEx. A failed call throws Win32Exception; off Windows the call itself throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal readonly record struct YCruncherMemory(long Total, long Available, long CommitAvailable);

internal static class YCruncherWindows
{
    public static YCruncherMemory ReadMemory()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return new YCruncherMemory(checked((long)status.TotalPhys), checked((long)status.AvailPhys),
            checked((long)status.AvailPageFile));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
