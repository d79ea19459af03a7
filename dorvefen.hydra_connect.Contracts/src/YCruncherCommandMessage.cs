/*
 * Defines the messages that command a remote stress run and report its outcome. Create stamps the
 * fixed type and protocol strings that IsValid later requires, so the two methods must change
 * together.
 */
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Contracts;

public sealed record YCruncherCore(int Id, string Label, IReadOnlyList<YCruncherLogicalProcessor> Processors)
{
    /// <summary>
    /// Threads a run starts on this core: its processor count, capped at 2 on SMT cores.
    /// </summary>
    public int RecommendedThreads { get; init; }
}
public sealed record YCruncherCommandMessage(string Type, string Protocol, string CommandId, string Action, string? RunId, YCruncherSettings? Settings)
{
    public static YCruncherCommandMessage Create(string commandId, string action, string? runId = null, YCruncherSettings? settings = null) => new("ycruncher_command", Contracts.Protocol.Version, commandId, action, runId, settings);
    /// <summary>
    /// A start needs settings and no run id, while stop or renew need a run id that passes the
    /// command-id check and no settings. Because &amp;&amp; binds tighter than ||, each action's
    /// conditions are grouped on their own.
    /// </summary>
    public bool IsValid() => Type == "ycruncher_command" && Protocol == Contracts.Protocol.Version && YCruncherTests.IsCommandId(CommandId) && (Action == "start" && RunId is null && YCruncherTests.IsValid(Settings) || Action is "stop" or "renew" && YCruncherTests.IsCommandId(RunId) && Settings is null);
}
public sealed record YCruncherResultMessage(string Type, string Protocol, string CommandId, bool Success, string Code, string? RunId)
{
    /// <summary>
    /// The result carries its own type string, and runId stays null unless it is passed.
    /// </summary>
    public static YCruncherResultMessage Create(string id, bool success, string code, string? runId = null) => new("ycruncher_command_result", Contracts.Protocol.Version, id, success, code, runId);
}
