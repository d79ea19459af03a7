/*
 * Turns a benchmark run's text output into one positive score for the requested test kind. Several
 * line patterns can each supply a score. All their matches are merged into a single list in
 * document order. Each candidate is range-checked, and the survivor nearest the end of the output
 * is kept.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

// Extracts the headline score from the stdout of a local Cinebench R23 run.
//   single_core -> "Rendering (Single CPU)", multi_core -> "Rendering (Multiple CPU)".
// The per-test lines and the CBCPU1/CBCPUX ranking lines are read, and the final
// "CB <score> (<factor>)" line serves as a fallback. The last valid candidate in the
// output wins. A "," decimal separator is normalized to "." before invariant-culture parsing.
// Returns null when no valid score is found.
internal static partial class Cb23ScoreParser
{
    public static double? Parse(string content, string testKind)
    {
        // Blank or null output returns null before any regex runs.
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        // An unrecognised test kind gets an empty candidate list, so the loop never runs and the
        // result is null.
        IEnumerable<Match> candidateMatches = testKind switch
        {
            "single_core" => SingleCoreScore().Matches(content)
                .Concat<Match>(SingleCoreRanking().Matches(content))
                .Concat<Match>(FinalResult().Matches(content)),
            "multi_core" => MultiCoreScore().Matches(content)
                .Concat<Match>(MultiCoreRanking().Matches(content))
                .Concat<Match>(FinalResult().Matches(content)),
            _ => [],
        };

        double? score = null;
        // Concat groups matches by pattern, so sorting by position is needed. For example,
        // per-test "1500 pts" at index 400 and a final "CB 1480 (…)" line at index 100 sort so
        // that 1500 wins; without the sort, 1480 would win.
        foreach (var match in candidateMatches.OrderBy(candidate => candidate.Index))
        {
            // The patterns accept either separator, so "1234,56" becomes "1234.56" and parses as
            // 1234.56. Values of 0 or less, non-finite values, or values above ten million are
            // skipped, and the earlier valid score is kept.
            if (!double.TryParse(
                    match.Groups["score"].Value.Replace(',', '.'),
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var parsed) ||
                !double.IsFinite(parsed) ||
                parsed is <= 0 or > 10_000_000)
            {
                continue;
            }
            // Each valid candidate overwrites the previous one, so only the last survives.
            score = parsed;
        }
        return score;
    }

    [GeneratedRegex(
        @"Rendering\s*\(\s*Single\s+CPU\s*\)\s*:\s*(?<score>\d+(?:[\.,]\d+)?)\s*pts",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SingleCoreScore();

    [GeneratedRegex(
        @"Rendering\s*\(\s*Multiple\s+CPU\s*\)\s*:\s*(?<score>\d+(?:[\.,]\d+)?)\s*pts",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MultiCoreScore();

    /// <summary>
    /// Multiline mode limits this to whole lines of the form "CBCPU1 = &lt;n&gt;". The trailing \s*
    /// also absorbs a CR before the line end.
    /// </summary>
    [GeneratedRegex(@"(?m)^CBCPU1\s*=\s*(?<score>\d+(?:[\.,]\d+)?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SingleCoreRanking();

    [GeneratedRegex(@"(?m)^CBCPUX\s*=\s*(?<score>\d+(?:[\.,]\d+)?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MultiCoreRanking();

    /// <summary>
    /// The parenthesised factor must be present but is not captured. The pattern uses [ \t] instead
    /// of \s so that a match cannot run onto the next line.
    /// </summary>
    [GeneratedRegex(
        @"(?m)^[ \t]*CB[ \t]+(?<score>\d+(?:[\.,]\d+)?)[ \t]+\([ \t]*\d+(?:[\.,]\d+)?[ \t]*\)[ \t]*\r?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FinalResult();
}
