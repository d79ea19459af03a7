/*
 * Round-trips the agent settings through a password-protected recovery bundle. A wrong password
 * must make Import throw InvalidDataException, and so must a bundle with a single bit changed.
 */
using dorvefen.hydra_connect.Agent.Configuration;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Configuration;

public sealed class RecoveryBundleTests
{
    [Fact]
    public void ImportsWhatWasExportedAndRefusesAWrongPasswordOrAChangedByte()
    {
        var settings = new AgentSettings("https://hydra-connect.example", "Nick", "Ab12Cd", "secret",
            DeviceIdentity.CreateAccessToken(), "", "https://hydra-connect.example/v/Ab12Cd", true, true,
            null, true, "", true, false);

        byte[] bundle = RecoveryBundle.Export(settings, "correct horse");

        Assert.Equal(settings, RecoveryBundle.Import(bundle, "correct horse"));
        Assert.True(settings.HasValidAccessToken);
        Assert.Throws<InvalidDataException>(() => RecoveryBundle.Import(bundle, "wrong horse"));
        // Flipping the lowest bit of the last byte checks that a change at the very end of the
        // bundle is caught.
        bundle[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => RecoveryBundle.Import(bundle, "correct horse"));
    }
}
