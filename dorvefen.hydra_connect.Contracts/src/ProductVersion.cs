/*
 * Normalizes version strings to a three-part Major.Minor.Build form so package versions and
 * displayed versions compare alike; IsAtLeast parses both sides with TryParse and returns false if
 * either one fails to parse.
 */
namespace dorvefen.hydra_connect.Contracts;

/// <summary>Parses package versions and UI display versions in one protocol semantics.</summary>
public static class ProductVersion
{
    /// <summary>This binary's version in the same normalized numeric form as the diagnostic UI.</summary>
    public static string Current { get; } = Format(
        typeof(ProductVersion).Assembly.GetName().Version ?? new(0, 0, 0));

    public static bool TryParse(string? value, out Version version)
    {
        version = new(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Drops a leading v, then any build metadata after '+' and any prerelease tag after '-',
        // so "v1.4.2-beta+abc" becomes 1.4.2.
        string core = value.Trim().TrimStart('v', 'V').Split('+', 2)[0].Split('-', 2)[0];
        if (!Version.TryParse(core, out Version? parsed)) return false;

        // The revision is discarded and a missing build becomes 0, so "1.4" yields 1.4.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        return true;
    }

    public static bool IsAtLeast(string? actual, string minimum) =>
        TryParse(actual, out Version? actualVersion) && TryParse(minimum, out Version? minimumVersion) &&
        actualVersion >= minimumVersion;

    private static string Format(Version version) =>
        $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
}
