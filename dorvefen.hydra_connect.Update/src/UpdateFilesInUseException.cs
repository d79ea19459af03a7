/*
 * Reports, as an IOException, that other applications hold client files, carrying at most three
 * pattern-checked names and a message built from BlockedMessage.
 */
namespace dorvefen.hydra_connect.Update;

/// <summary>Non-destructive package-replacement pre-check; current installed files are untouched.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class UpdateFilesInUseException : IOException
{
    /// <summary>Sanitized executable names only; never full process command lines.</summary>
    public IReadOnlyList<string> BlockingApplications { get; }

    /// <summary>
    /// The same take-three, sanitize and de-duplicate steps as BlockedMessage, so the listed names
    /// match the count in the message.
    /// </summary>
    internal UpdateFilesInUseException(IEnumerable<string> applications)
        : base("Close applications using HYDRA Connect files before installing the update. "
            + UpdateFileAccess.BlockedMessage(applications)
            + ". The current installation is unchanged. Do not disable antivirus or anti-cheat protection.")
        => BlockingApplications = applications.Take(3).Select(UpdateFileAccess.SafeApplicationName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
