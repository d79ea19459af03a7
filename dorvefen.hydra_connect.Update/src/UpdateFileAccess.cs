/*
 * Asks the Windows Restart Manager which running processes hold a set of file paths, and turns the
 * answer into at most three executable names that match a strict pattern. FindApplications opens a
 * session, registers the paths, sizes and fills the process list, then always ends the session.
 * Each reported process is named by its live process name when its start time still matches, and
 * otherwise by the name Restart Manager gave. Any failure or out-of-range count yields an empty
 * list, so ThrowIfUsedByOtherApplications does not throw. BlockedMessage reduces the names to a
 * fixed UI string.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace dorvefen.hydra_connect.Update;

[SupportedOSPlatform("windows")]
/// <summary>Detects local processes holding files before replacing client files.</summary>
public static partial class UpdateFileAccess
{
    /// <summary>
    /// Caps the paths passed in one registration; FindApplications returns an empty list above this
    /// count instead of querying.
    /// </summary>
    private const int MaximumResources = 256;
    /// <summary>
    /// Caps the process buffer; a larger reported count makes FindApplications return empty rather
    /// than allocate.
    /// </summary>
    private const int MaximumProcesses = 256;

    private struct UniqueProcess
    {
        public uint ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ApplicationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceName;
        public uint ApplicationType;
        public uint Status;
        public uint SessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern uint RmStartSession(out uint handle, uint flags, StringBuilder key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern uint RmRegisterResources(
        uint handle, uint files, string[] paths, uint applications, nint processes, uint services, nint serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern uint RmGetList(
        uint handle, out uint needed, ref uint count, [In, Out] ProcessInfo[]? processes, ref uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern uint RmEndSession(uint handle);

    /// <summary>Throws if a non-updater local process owns any candidate path.</summary>
    public static void ThrowIfUsedByOtherApplications(IReadOnlyList<string> paths)
    {
        var applications = FindApplications(paths);
        // An empty result, including one caused by a failed query, lets the update go ahead.
        if (applications.Count != 0) throw new UpdateFilesInUseException(applications);
    }

    /// <remarks>Returns an empty list when the Restart Manager query cannot complete.</remarks>
    internal static IReadOnlyList<string> FindApplications(IReadOnlyList<string> paths)
    {
        if (paths.Count is 0 or > MaximumResources) return Array.Empty<string>();
        // The "N" format yields 32 hex characters, so a capacity of 33 leaves room for the
        // terminating null in the session key buffer.
        var key = new StringBuilder(Guid.NewGuid().ToString("N"), 33);
        var status = RmStartSession(out var session, 0, key);
        if (status != 0) return Array.Empty<string>();
        try
        {
            // Only files are registered; the application and service arguments are zero.
            if (RmRegisterResources(session, (uint)paths.Count, paths.ToArray(), 0, 0, 0, 0) != 0)
                return Array.Empty<string>();
            uint needed = 0, rebootReasons = 0;
            // The first call passes no buffer to learn the count; a zero status here means no
            // process holds the files.
            status = RmGetList(session, out var reportedNeeded, ref needed, null, ref rebootReasons);
            if (status == 0) return Array.Empty<string>();
            // Only status 234 leads to a retry with a buffer sized from reportedNeeded, at most
            // three times, since the count can grow between calls.
            for (var attempt = 0; status == 234 && attempt < 3; attempt++)
            {
                if (reportedNeeded is > MaximumProcesses or 0) return Array.Empty<string>();
                var processes = new ProcessInfo[(int)reportedNeeded];
                needed = reportedNeeded;
                status = RmGetList(session, out reportedNeeded, ref needed, processes, ref rebootReasons);
                // The updater's own process is left out, then names are de-duplicated ignoring
                // case and sorted so the same set always gives the same first three.
                if (status == 0)
                    return needed > (uint)processes.Length ? Array.Empty<string>() : processes
                        .Take((int)needed).Where(info => info.Process.ProcessId != Environment.ProcessId)
                        .Select(ApplicationName).Select(SafeApplicationName)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
            }
            return Array.Empty<string>();
        }
        finally
        {
            // Runs on every exit after a session started, including the early returns above.
            RmEndSession(session);
        }
    }

    /// <summary>
    /// Starts with a letter or digit, allows up to 59 more letters, digits, spaces, dots,
    /// underscores or hyphens, and must end in ".exe": "Code.exe" passes, "my app!.exe" does not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 ._-]{0,59}\\.exe$", RegexOptions.CultureInvariant)]
    private static partial Regex ApplicationNamePattern();

    private static string? ApplicationName(ProcessInfo info)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(checked((int)info.Process.ProcessId));
            // The low part is cast to uint so a negative int does not sign-extend over the high 32
            // bits.
            var startTime = ((long)info.Process.StartTime.dwHighDateTime << 32) | (uint)info.Process.StartTime.dwLowDateTime;
            // A matching start time shows the process id was not reused by another process since
            // Restart Manager reported it.
            if (process.StartTime.ToUniversalTime().ToFileTimeUtc() == startTime)
                return process.ProcessName + ".exe";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or OverflowException or NotSupportedException)
        {
        }
        return info.ApplicationName;
    }

    /// <summary>Uses only a bounded Windows executable name; unsafe labels become a static fallback.</summary>
    internal static string SafeApplicationName(string? name)
        => name is not null && ApplicationNamePattern().IsMatch(name)
            ? name : "another application";

    /// <summary>Stable non-secret message suitable for UI.</summary>
    public static string BlockedMessage(IEnumerable<string>? applications)
    {
        var safe = (applications ?? [])
            .Take(3).Select(SafeApplicationName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // If any entry failed the pattern, the generic message is used rather than naming only the
        // rest.
        if (safe is not { Length: > 0 } || safe.Contains("another application", StringComparer.Ordinal))
            return "UPDATE BLOCKED · CLOSE APPLICATIONS USING CLIENT FILES";
        // For ["a.exe", "b.exe"] this gives "UPDATE BLOCKED · CLOSE a.exe (+1)".
        return "UPDATE BLOCKED · CLOSE " + safe[0] + (safe.Length > 1 ? $" (+{safe.Length - 1})" : "");
    }
}
