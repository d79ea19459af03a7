/*
 * Finds the executable of a running HYDRA process. The answer is kept for a few
 * seconds because the log source asks on every access; any failure to read the process list or a
 * process path counts as not running.
 */
using System.Diagnostics;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class HydraInstallationLocator
{
    private const string ProcessName = "HYDRA";
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(5);
    private static Cached? _cached;

    public static string? FindRunningExecutablePath()
    {
        if (_cached is { } cached && Stopwatch.GetElapsedTime(cached.Timestamp) < CacheLifetime)
            return cached.Path;
        string? path = null;
        try
        {
            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                using (process)
                {
                    try
                    {
                        if (path is null)
                            path = process.MainModule?.FileName;
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or
                        System.ComponentModel.Win32Exception or NotSupportedException)
                    {
                    }
                }
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException)
        {
        }
        _cached = new Cached(Stopwatch.GetTimestamp(), path);
        return path;
    }

    private sealed record Cached(long Timestamp, string? Path);
}
