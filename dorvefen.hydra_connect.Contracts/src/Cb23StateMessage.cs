/*
 * Snapshot of a run's state, with optional run details, a score, a code, log lines and a sequence
 * number. Create fills in the fixed type and protocol tag and every constructor field. The two
 * core scores sit outside the constructor, so Create always leaves them null.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record Cb23StateMessage(
    string Type,
    string Protocol,
    bool Available,
    string State,
    string? RunId,
    string? TestKind,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? CompletedUtc,
    double? Score,
    string? Code,
    long Sequence,
    IReadOnlyList<string>? LogLines)
{
    /// <summary>
    /// To set this after Create, use a with expression, for example Create(...) with {
    /// MultiCoreScore = 1200 }.
    /// </summary>
    public double? MultiCoreScore { get; init; }

    public double? SingleCoreScore { get; init; }

    public static Cb23StateMessage Create(
        bool available,
        string state,
        string? runId,
        string? testKind,
        DateTimeOffset? startedUtc,
        DateTimeOffset? completedUtc,
        double? score,
        string? code,
        long sequence,
        IReadOnlyList<string>? logLines) =>
        new(
            Type: "cb23_state",
            Protocol: Contracts.Protocol.Version,
            Available: available,
            State: state,
            RunId: runId,
            TestKind: testKind,
            StartedUtc: startedUtc,
            CompletedUtc: completedUtc,
            Score: score,
            Code: code,
            Sequence: sequence,
            LogLines: logLines);
}
