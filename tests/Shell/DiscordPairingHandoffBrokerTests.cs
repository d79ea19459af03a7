/*
 * Registers a waiter for one pairing code, then sends TryDeliver three bad links: one with the
 * wrong scheme, one whose pairing has an extra character, and one whose proof lacks its first
 * character. None of them may complete the waiter. A correct link then completes it with the
 * proof, and a later link is refused.
 */
using dorvefen.hydra_connect.Agent;
using dorvefen.hydra_connect.Agent.Configuration;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Shell;

public sealed class DiscordPairingHandoffBrokerTests
{
    [Fact]
    public void CompletesTheWaitingPairingOnceFromAWellFormedLink()
    {
        const string pairing = "abcdefghijklmnopqrstuv";
        string proof = DeviceIdentity.CreateAccessToken();
        using var waiter = DiscordPairingHandoffBroker.Register(pairing);

        Assert.False(DiscordPairingHandoffBroker.TryDeliver($"https://discord/complete?pairing={pairing}&proof={proof}"));
        Assert.False(DiscordPairingHandoffBroker.TryDeliver($"hydra-connect://discord/complete?pairing={pairing}x&proof={proof}"));
        Assert.False(DiscordPairingHandoffBroker.TryDeliver($"hydra-connect://discord/complete?pairing={pairing}&proof={proof[1..]}"));
        Assert.False(waiter.Proof.IsCompleted);
        Assert.True(DiscordPairingHandoffBroker.TryDeliver($"{DevProtocolRegistration.Scheme}://discord/complete?pairing={pairing}&proof={proof}"));
        Assert.Equal(proof, waiter.Proof.Result);
        // Once the proof has been delivered, a later link for the same pairing returns false.
        Assert.False(DiscordPairingHandoffBroker.TryDeliver($"hydra-connect://discord/complete?pairing={pairing}&proof={proof}"));
    }
}
