/*
 * Normalizes the HYDRA APP PACK folder the user chose: surrounding white space and quotes are
 * trimmed, the path is made full and its trailing separator dropped. Only an existing folder that
 * is not a reparse point is accepted; TryNormalizeExisting reports the same rule without throwing.
 */
namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class HydraAppPackFolder
{
    public static string NormalizeExisting(string path) =>
        TryNormalizeExisting(path, out var normalized)
            ? normalized
            : throw new DirectoryNotFoundException("The APP PACK folder does not exist or cannot be used.");

    public static bool TryNormalizeExisting(string? path, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"')));
            if (!Directory.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                return false;
            normalized = full;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or
            NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
