/*
 * Builds a keyring of production signing keys, keyed by key id, together with the channel and
 * environment names. The keyring is built once and shared through Keys; IsConfigured reports
 * whether it holds any key.
 */
namespace dorvefen.hydra_connect.Update;

public static class UpdateTrust
{
    public const string Channel = "production";
    public const string Environment = "Production";
    public const string CurrentKeyId = "prod-2026-01";

    private const string CurrentPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEirXKKZrPDc64j+WK3Kr1quWbgqF8gVIgUXnYPjB0xn8bhJ11s1VZlLJIpPk83bqN6KtK+19NddEeyhWbuyofkw==";

    public const string NextKeyId = "prod-2027-01";

    private const string NextPublicKey =
        "";

    // true once a production public key is compiled in.
    public static bool IsConfigured => Keys.Count > 0;

    private static IReadOnlyDictionary<string, string> BuildKeyring()
    {
        // Ordinal comparison makes key id lookups exact and case-sensitive.
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // An empty key constant is skipped, so IsConfigured is false only when both constants are
        // empty.
        if (!string.IsNullOrEmpty(CurrentPublicKey))
            keys.Add(CurrentKeyId, CurrentPublicKey);
        if (!string.IsNullOrEmpty(NextPublicKey))
            keys.Add(NextKeyId, NextPublicKey);
        return keys;
    }

    /// <summary>
    /// Filled once during static initialization and exposed through the read-only interface.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Keys { get; } = BuildKeyring();
}
