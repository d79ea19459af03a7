/*
 * Removes the given secrets (settings tokens, the viewer link) from log text before it leaves the
 * machine. Null or empty secrets are skipped; text without any of them comes back unchanged.
 */
namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class HydraLogSanitizer
{
    public const string Redacted = "[redacted]";

    public static string Sanitize(string text, params string?[] secrets)
    {
        foreach (var secret in secrets)
        {
            if (!string.IsNullOrEmpty(secret))
                text = text.Replace(secret, Redacted, StringComparison.Ordinal);
        }
        return text;
    }
}
