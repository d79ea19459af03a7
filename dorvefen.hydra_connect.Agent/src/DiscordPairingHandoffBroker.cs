/*
 * Passes the proof carried by the custom-scheme link to the pairing exchange that is waiting for
 * it. The exchange registers a waiter under its pairing id and awaits Proof. TryDeliver parses an
 * incoming link and completes the matching waiter. A waiter is removed on delivery or on Dispose,
 * so one proof completes at most one waiter and the id can be registered again.
 */
using System.Collections.Concurrent;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent;

/// <summary>
/// Hands the one-time proof from the registered association URI to the
/// exchange waiting in the same agent process.
/// </summary>
internal static class DiscordPairingHandoffBroker
{
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> Waiters =
        new(StringComparer.Ordinal);

    public static HandoffWaiter Register(string pairingId)
    {
        // Continuations run asynchronously, so the awaiting exchange does not resume inline on the
        // thread that calls TryDeliver.
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second registration for an id that is still waiting fails instead of replacing the
        // first waiter.
        if (!Waiters.TryAdd(pairingId, source))
        {
            throw new InvalidOperationException("Discord pairing is already active.");
        }

        return new HandoffWaiter(pairingId, source);
    }

    public static bool TryDeliver(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(DevProtocolRegistration.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("discord", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals("/complete", StringComparison.Ordinal))
        {
            return false;
        }

        // Each part is split at its first equals sign, and parts without one are dropped. A
        // repeated key is dropped too, so a link that repeats pairing or proof returns false.
        var query = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(static part => part.Split('=', 2))
            .Where(static part => part.Length == 2)
            .GroupBy(static part => Uri.UnescapeDataString(part[0]), StringComparer.Ordinal)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key,
                static group => Uri.UnescapeDataString(group.Single()[1]), StringComparer.Ordinal);
        // Both values must have their exact lengths. The waiter is removed before it is completed,
        // so a second link for the same pairing returns false.
        if (!query.TryGetValue("pairing", out var pairingId) || pairingId.Length != 22 ||
            !query.TryGetValue("proof", out var proof) || proof.Length != 43 ||
            !Waiters.TryRemove(pairingId, out var waiter)) return false;

        return waiter.TrySetResult(proof);
    }

    internal sealed class HandoffWaiter : IDisposable
    {
        private readonly string _pairingId;
        private readonly TaskCompletionSource<string> _source;

        public HandoffWaiter(string pairingId, TaskCompletionSource<string> source)
        {
            _pairingId = pairingId;
            _source = source;
        }

        public Task<string> Proof => _source.Task;
        public void Dispose()
        {
            // The entry is removed only if it still maps to this source, so a newer waiter under
            // the same id stays in place. Cancelling tells the awaiting exchange that no proof
            // will come.
            if (Waiters.TryRemove(new KeyValuePair<string, TaskCompletionSource<string>>(_pairingId, _source))) _source.TrySetCanceled();
        }
    }
}
