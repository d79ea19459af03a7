/*
 * Holds y-cruncher stress settings and the static checks on them: the eight canonical test names,
 * AVX capability reporting and matching, command id and log line filters, and settings validation.
 * Normalize maps N63 and VT3 to their canonical names before names are compared, so both spellings
 * are accepted. IsValid checks ranges and duplicates on its own, while SupportsSettings matches
 * AVX choices against a capability list such as the one AvxCapabilities builds.
 */
namespace dorvefen.hydra_connect.Contracts;

using System.Text.RegularExpressions;

public sealed record YCruncherSettings(
    IReadOnlyList<string> Tests,
    IReadOnlyList<int> CoreIds,
    bool Smt,
    long MemoryBytes,
    int SecondsPerTest,
    int SecondsTotal,
    IReadOnlyList<string>? AvxDisabledTests = null);

public sealed record YCruncherLogicalProcessor(ushort Group, byte Number)
{
    /// <summary>
    /// The Windows CPU set a run is pinned to for this processor; 0 when it could not be mapped.
    /// </summary>
    public ushort CpuSetId { get; init; }
}

public sealed record YCruncherAvxCapability(
    string Test,
    string Mode);

public static class YCruncherTests
{
    public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[]
    {
        "BKT", "BBP", "SFTv4", "SNT", "SVT", "FFTv4", "NTT63", "VSTv3"
    });

    /// <summary>
    /// BKT is always reported off, and when avxAvailable is false every test is off. Otherwise the
    /// other seven tests are optional.
    /// </summary>
    public static IReadOnlyList<YCruncherAvxCapability> AvxCapabilities(bool avxAvailable)
        => All.Select(test => new YCruncherAvxCapability(
            test,
            test == "BKT" || !avxAvailable ? "off" : "optional")).ToArray();

    /// <summary>
    /// Eight entries, each a known test with mode off, on or optional, and no repeated test, means
    /// every test is listed exactly once.
    /// </summary>
    public static bool ValidCapabilities(
        IReadOnlyList<YCruncherAvxCapability>? capabilities)
        => capabilities is { Count: 8 } &&
           capabilities.All(c => c is not null && All.Contains(c.Test) &&
               c.Mode is "off" or "on" or "optional") &&
           capabilities.Select(c => c.Test).Distinct().Count() == 8;

    /// <summary>
    /// Settings without AvxDisabledTests always pass. Otherwise each requested test needs a
    /// matching capability: optional accepts either choice, off requires the test to be listed as
    /// AVX-disabled, and on requires that it is not. For example, with BKT off, Tests [BKT] passes
    /// only if AvxDisabledTests contains BKT.
    /// </summary>
    public static bool SupportsSettings(
        YCruncherSettings settings,
        IReadOnlyList<YCruncherAvxCapability> capabilities)
        => settings.AvxDisabledTests is null ||
           (ValidCapabilities(capabilities) &&
            settings.Tests.All(test => capabilities.Any(c => c.Test == Normalize(test) &&
                (c.Mode == "optional" || (c.Mode == "off") ==
                  settings.AvxDisabledTests.Select(Normalize).Contains(Normalize(test))))));

    public static string Normalize(string value)
        => value switch
        {
            "N63" => "NTT63",
            "VT3" => "VSTv3",
            _ => value
        };

    /// <summary>
    /// Only lowercase hex is accepted, so a 32-character id with uppercase letters fails.
    /// </summary>
    public static bool IsCommandId(string? value)
        => value is { Length: 32 } && value.All(c =>
            c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// A line must be 1 to 240 printable ASCII characters and either equal a fixed status string or
    /// fully match the pattern. For example, "SNT: PASS - 1.25 * 10^9 bits / sec" matches. The
    /// pattern names only canonical tests, not N63 or VT3.
    /// </summary>
    public static bool IsSafeLogLine(string? line)
        => line is { Length: >= 1 and <= 240 } && !line.Any(c => c is < ' ' or > '~') &&
            (line is "Y-CRUNCHER START REQUESTED" or "Y-CRUNCHER MEMORY_PRESSURE" or
                "Y-CRUNCHER CLIENT_STOPPING" or "Y-CRUNCHER RUNNING" or
                "Y-CRUNCHER STOPPED" or "Y-CRUNCHER FAILED" or "COMPUTATION ERROR" or
                "Y-CRUNCHER COMPLETED" or "Y-CRUNCHER TIME_LIMIT" or
                "Y-CRUNCHER LEASE_EXPIRED" or "Y-CRUNCHER MONITOR_FAILED" or
                "Y-CRUNCHER PROCESS_FAILED" or "Y-CRUNCHER COMPUTATION_ERROR" ||
            Regex.IsMatch(
                line,
                "^(?:(?:BKT|BBP|SFTv4|SNT|SVT|FFTv4|NTT63|VSTv3): AVX (?:ON|OFF)|" +
                "COMPUTATION ERROR ON LOGICAL CORE: [0-9]{1,4}|" +
                "PROCESS EXIT CODE: [0-9]{1,10}|COMPLETED PASSES: [0-9]{1,9}|" +
                "(?:BKT|BBP|SFTv4|SNT|SVT|FFTv4|NTT63|VSTv3): " +
                "PASS - [0-9.]+ \\* 10\\^[0-9]{1,2} (?:bits|terms) / sec)$",
                RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(20)));

    public static bool IsValid(YCruncherSettings? value)
    {
        // Because duplicates are counted after Normalize, N63 together with NTT63 fails.
        // MemoryBytes must lie between 2^28 and 2^50 bytes.
        if (value is null || value.Tests is not { Count: >= 1 and <= 8 } ||
            !value.Tests.All(t => t is not null && All.Contains(Normalize(t),
                StringComparer.Ordinal)) ||
            value.Tests.Select(Normalize).Distinct(StringComparer.Ordinal).Count() !=
                value.Tests.Count ||
            value.CoreIds is not { Count: >= 1 and <= 1024 } ||
            !value.CoreIds.All(id => id is >= 0 and < 1024) ||
            value.CoreIds.Distinct().Count() != value.CoreIds.Count ||
            value.MemoryBytes is < 268_435_456 or > 1_125_899_906_842_624 ||
            value.SecondsPerTest is < 5 or > 3600 ||
            value.SecondsTotal is not (0 or >= 60 and <= 86400))
            return false;

        // When AvxDisabledTests is present, it must be a duplicate-free subset of Tests, compared
        // after Normalize.
        return value.AvxDisabledTests is null ||
            (value.AvxDisabledTests.Count <= 8 &&
             value.AvxDisabledTests.All(t => t is not null && value.Tests
                .Select(Normalize).Contains(Normalize(t), StringComparer.Ordinal)) &&
             value.AvxDisabledTests.Select(Normalize).Distinct(StringComparer.Ordinal)
                 .Count() == value.AvxDisabledTests.Count);
    }
}
