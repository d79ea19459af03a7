/*
 * Finds the benchmark executable in a fixed subfolder of the app-pack root and reports whether it
 * can be used, with a status code. The file's path, version, signer and reparse-point state are
 * checked in Validate. The outcome is cached under a key built from the root, the executable's
 * size and its last-write time. Replacing or touching the executable changes the key and forces a
 * fresh check on the next call.
 */
using System.ComponentModel;
using System.Diagnostics;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal sealed class Cb23Installation
{
    /// <summary>
    /// The lock guards only the two cache fields. Validation itself runs unlocked, so concurrent
    /// callers may validate in parallel, and the last one to finish is stored.
    /// </summary>
    private readonly object _sync = new();
    private string? _cachedKey;
    private Cb23InstallationResult? _cachedResult;

    /// <summary>
    /// The feature switch and the root check run on every call and are never cached.
    /// </summary>
    public Cb23InstallationResult Resolve(string? appPackPath, bool forceValidation = false)
    {
        if (!AgentBuild.Cb23ControlEnabled)
        {
            return Cb23InstallationResult.Unavailable("feature_disabled");
        }

        if (!HydraAppPackFolder.TryNormalizeExisting(appPackPath, out var root))
        {
            return Cb23InstallationResult.Unavailable("app_pack_not_configured");
        }

        var directory = Path.Combine(root, "Cinebench R23");
        var executable = Path.Combine(directory, "Cinebench.exe");
        // A value of -1 marks a missing or unreadable file, giving a key like "C:\Pack|-1|-1".
        // That key is distinct from any real file's key.
        long executableLength = -1;
        long executableTicks = -1;
        try
        {
            if (File.Exists(executable))
            {
                var info = new FileInfo(executable);
                executableLength = info.Length;
                executableTicks = info.LastWriteTimeUtc.Ticks;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Validation below reports the precise availability state.
        }
        var cacheKey = $"{root}|{executableLength}|{executableTicks}";

        lock (_sync)
        {
            // The comparison ignores case, matching Windows path semantics. forceValidation skips
            // the cache but still refreshes it afterwards.
            if (!forceValidation &&
                string.Equals(cacheKey, _cachedKey, StringComparison.OrdinalIgnoreCase) &&
                _cachedResult is not null)
            {
                return _cachedResult;
            }
        }

        var result = Validate(root, directory, executable);
        // Failures are cached too, so a broken install is not re-examined until the key changes or
        // validation is forced.
        lock (_sync)
        {
            _cachedKey = cacheKey;
            _cachedResult = result;
        }
        return result;
    }

    private static Cb23InstallationResult Validate(string root, string directory, string executable)
    {
        try
        {
            // The trailing separator stops a sibling such as "C:\PackOld" from passing as inside
            // "C:\Pack".
            var rootPrefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
            var fullExecutable = Path.GetFullPath(executable);
            if (!fullExecutable.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(directory) || !File.Exists(fullExecutable))
            {
                return Cb23InstallationResult.Unavailable("cb23_not_found");
            }
            // Only the root, the subfolder and the executable are tested for reparse points, and
            // any one of them rejects the install.
            if (IsReparsePoint(root) || IsReparsePoint(directory) || IsReparsePoint(fullExecutable))
            {
                return Cb23InstallationResult.Unavailable("cb23_path_unsafe");
            }
            // Both the product name and major version 23 must match before the costlier signature
            // check runs.
            var version = FileVersionInfo.GetVersionInfo(fullExecutable);
            if (!string.Equals(version.ProductName, "Cinebench", StringComparison.OrdinalIgnoreCase) ||
                version.ProductMajorPart is not 23)
            {
                return Cb23InstallationResult.Unavailable("cb23_identity_invalid");
            }
            if (!AuthenticodeTrust.IsValidMaxonFile(fullExecutable))
            {
                return Cb23InstallationResult.Unavailable("cb23_signature_invalid");
            }
            return new Cb23InstallationResult(true, fullExecutable, "ready");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
            NotSupportedException or Win32Exception)
        {
            // Every listed filesystem or Win32 failure collapses into one status code, instead of
            // propagating to the caller.
            return Cb23InstallationResult.Unavailable("cb23_validation_failed");
        }
    }

    /// <summary>
    /// This throws if the path vanished between checks, and Validate's catch handles that.
    /// </summary>
    private static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
