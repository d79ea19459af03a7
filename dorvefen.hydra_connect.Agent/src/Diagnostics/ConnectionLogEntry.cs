/*
 * Declares the record type that holds everything logged about one connection attempt.
 */
namespace dorvefen.hydra_connect.Agent.Diagnostics;

/// <summary>
/// As a positional record it compares all fields by value, and its nullable members hold details an
/// attempt may not have.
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
