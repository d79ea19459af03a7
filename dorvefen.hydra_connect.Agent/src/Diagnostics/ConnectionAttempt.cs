/*
 * Creates the identifiers for one connection attempt: a random correlation ID of 32 lowercase hex
 * characters and an optional short ID.
 */
using System.Security.Cryptography;

namespace dorvefen.hydra_connect.Agent.Diagnostics;

public sealed record ConnectionAttempt(string CorrelationId, string ShortId)
{
    public static ConnectionAttempt Create(string? shortId = null) =>
        new(Guid.NewGuid().ToString("N"), NormalizeShortId(shortId));
    public static bool IsValidCorrelationId(string? value) =>
        value is not null && value.Length == 32 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Only exactly six ASCII letters or digits are kept, so "Ab12Cd" stays while null, "abc" or
    /// "ab-123" become "-".
    /// </summary>
    public static string NormalizeShortId(string? value) =>
        value is { Length: 6 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z') ? value : "-";
    public ConnectionAttempt WithShortId(string? shortId) => this with { ShortId = NormalizeShortId(shortId) };
}
