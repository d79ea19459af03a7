/*
 * Finds HYDRA's log folder from the path of its running executable: the Logs folder beside it.
 * Null when no path is known or the folder does not exist.
 */
namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class HydraLogDirectoryResolver
{
    public static string? ResolveFromExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        if (directory is null) return null;
        var logs = Path.Combine(directory, "Logs");
        return Directory.Exists(logs) ? logs : null;
    }
}
