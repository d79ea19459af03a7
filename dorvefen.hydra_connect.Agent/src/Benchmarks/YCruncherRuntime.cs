/*
 * The controller's access to Windows: memory status, the physical core count, the system's CPU
 * sets (as a native buffer YCruncherTopology reads), the CPU set of each logical processor, and the
 * start of the tool pinned to chosen CPU sets with its output handed on line by line. Every member
 * is virtual so a test can replace it; failed Win32 calls throw Win32Exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal interface IYCruncherProcess : IDisposable
{
    bool HasExited { get; }
    /// <summary>
    /// Waits for the exit and the end of the output, and returns the exit code.
    /// </summary>
    int WaitForExit();
    void Stop();
}

/// <summary>
/// SYSTEM_CPU_SET_INFORMATION entries in native memory, freed by Dispose.
/// </summary>
internal sealed class YCruncherCpuSets : IDisposable
{
    internal YCruncherCpuSets(int length) { Buffer = Marshal.AllocHGlobal(length); Length = length; }
    internal IntPtr Buffer { get; private set; }
    internal int Length { get; }
    public void Dispose() { Marshal.FreeHGlobal(Buffer); Buffer = IntPtr.Zero; }
}

internal class YCruncherRuntime
{
    private const int InsufficientBuffer = 122;

    internal virtual YCruncherMemory ReadMemory() => YCruncherWindows.ReadMemory();

    /// <summary>
    /// Counts the RelationProcessorCore entries GetLogicalProcessorInformationEx returns.
    /// </summary>
    internal virtual uint PhysicalCoreCount()
    {
        uint length = 0;
        if (!GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref length) && Marshal.GetLastWin32Error() != InsufficientBuffer)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(0, buffer, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
            uint count = 0;
            for (var offset = 0; offset + 8 <= length; offset += Marshal.ReadInt32(buffer, offset + 4)) count++;
            return count;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    internal virtual YCruncherCpuSets Topology()
    {
        GetSystemCpuSetInformation(IntPtr.Zero, 0, out var length, IntPtr.Zero, 0);
        if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var sets = new YCruncherCpuSets((int)length);
        if (!GetSystemCpuSetInformation(sets.Buffer, length, out _, IntPtr.Zero, 0))
        {
            var error = Marshal.GetLastWin32Error();
            sets.Dispose();
            throw new Win32Exception(error);
        }
        return sets;
    }

    /// <summary>
    /// Maps (group, number) to the CPU set id of every system CPU set, or of the listed ones only.
    /// </summary>
    internal virtual IReadOnlyDictionary<(ushort Group, byte Number), uint> Correlate(uint[] cpusets)
    {
        using var sets = Topology();
        return YCruncherTopology.Read(sets).Where(p => cpusets.Length == 0 || cpusets.Contains(p.CpuSetId))
            .ToDictionary(p => (p.Group, p.Number), p => (uint)p.CpuSetId);
    }

    /// <summary>
    /// Starts the executable from its own folder with "config &lt;file&gt;" and restricts the
    /// process to the given CPU sets before its output is read.
    /// </summary>
    internal virtual IYCruncherProcess Start(string executable, string configuration, IReadOnlyList<uint> cpuSets, Action<string> output)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        start.ArgumentList.Add("config");
        start.ArgumentList.Add(configuration);
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output(e.Data); };
        process.Start();
        var job = new WindowsProcess(process);
        try
        {
            var ids = cpuSets.ToArray();
            if (!SetProcessDefaultCpuSets(process.SafeHandle, ids, (uint)ids.Length)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // A prompt at the end reads end of input and returns.
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            return job;
        }
        catch
        {
            job.Stop();
            job.Dispose();
            throw;
        }
    }

    private sealed class WindowsProcess(Process process) : IYCruncherProcess
    {
        public bool HasExited => process.HasExited;
        public int WaitForExit() { process.WaitForExit(); return process.ExitCode; }
        public void Stop() => process.Kill(true);
        public void Dispose() => process.Dispose();
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint length);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemCpuSetInformation(IntPtr information, uint length, out uint returnedLength, IntPtr process, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessDefaultCpuSets(SafeProcessHandle process, uint[] cpuSetIds, uint count);
}
