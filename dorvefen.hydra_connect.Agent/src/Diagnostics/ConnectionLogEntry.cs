/*
 * One line of the connection diagnostics log: everything logged about one connection event.
 */
namespace dorvefen.hydra_connect.Agent.Diagnostics;

/// <summary>
/// The nullable members hold details an event may not have.
/// </summary>
public sealed record ConnectionLogEntry(
    int SchemaVersion,
    DateTimeOffset TimestampUtc,
    string Component,
    string Channel,
    string AgentVersion,
    string CorrelationSource,
    string ShortId,
    string Phase,
    string Result,
    string? CorrelationId,
    string Transport,
    string ServerOrigin,
    string FaultDomain,
    string? FailureCode,
    long? DurationMs,
    int? HttpStatus,
    int? NativeErrorCode,
    int? WebSocketCloseStatus,
    bool AbnormalClose,
    string? ExceptionType,
    long? RetryDelayMs,
    int RepeatCount);
