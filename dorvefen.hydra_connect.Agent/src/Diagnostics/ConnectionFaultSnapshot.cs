/*
 * Latest fault entry, whether it is still active, and when that state last changed.
 */
namespace dorvefen.hydra_connect.Agent.Diagnostics;

public sealed record ConnectionFaultSnapshot(
    ConnectionLogEntry Entry,
    bool IsActive,
    DateTimeOffset StateChangedUtc);
