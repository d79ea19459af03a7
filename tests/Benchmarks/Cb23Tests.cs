/*
 * Checks how the Cinebench R23 controller deals with faulty installations and how its score parser
 * reads output. Each kind of installation fault must show up as the same code in two places: the
 * controller's state and the refusal of a start command. The faults are tried in turn: no app
 * pack, a folder without the executable, a file that is not an assembly, and an unsigned assembly
 * that claims to be Cinebench 23.2.0. Each test instance works in its own temporary folder, which
 * Dispose deletes with everything in it.
 */
using System.Reflection;
using System.Reflection.Emit;
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Contracts;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Benchmarks;

public sealed class Cb23Tests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hc-cb23-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task InstallationCodesAreReportedAndRefuseStarts()
    {
        await using var controller = new Cb23Controller();
        // Checks GetState and a StartMultiCore command against the same app pack. A fault reported
        // in the state must also be the reason a start is refused.
        void Expect(string? appPack, string code)
        {
            var state = controller.GetState(appPack);
            Assert.False(state.Available);
            Assert.Equal(Cb23States.Unavailable, state.State);
            Assert.Equal(code, state.Code);
            var result = controller.Execute(Cb23CommandMessage.Create(Guid.NewGuid().ToString("N"), Cb23Actions.StartMultiCore), appPack);
            Assert.False(result.Success);
            Assert.Equal(code, result.Code);
        }

        Expect(null, "app_pack_not_configured");
        Expect(_root, "cb23_not_found");
        // The controller looks for the executable at "Cinebench R23/Cinebench.exe" under the app
        // pack root. A plain text file there gets past "cb23_not_found" and fails the identity
        // check.
        var executable = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "Cinebench R23")).FullName, "Cinebench.exe");
        File.WriteAllText(executable, "not a benchmark");
        Expect(_root, "cb23_identity_invalid");
        // A file naming itself Cinebench 23 still has no valid signer off Windows.
        File.Delete(executable);
        // Builds an empty assembly in memory with product "Cinebench" and informational version
        // "23.2.0", then saves it at the deleted path. This lets the identity check pass, so the
        // expected code comes from the signature step.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("Cinebench"), typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, ["Cinebench"]));
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, ["23.2.0"]));
        assembly.DefineDynamicModule("Cinebench");
        assembly.Save(executable);
        Expect(_root, "cb23_signature_invalid");
    }

    [Fact]
    public void ScoreParserKeepsTheLastValidScoreOfTheRequestedKind()
    {
        // Each kind appears more than once. For single-core, "1500.5 pts" comes first, then
        // "CBCPU1 = 1501", then "CBCPU1 = 0", which is skipped as invalid. For multi-core, "15234
        // pts" is followed by "CB 1480.12". The later valid value wins in each case.
        const string output = "Rendering (Multiple CPU): 15234 pts\nRendering (Single CPU): 1500.5 pts\nCB 1480.12 (0.00)\nCBCPU1 = 1501\nCBCPU1 = 0\n";
        Assert.Equal(1501, Cb23ScoreParser.Parse(output, "single_core"));
        Assert.Equal(1480.12, Cb23ScoreParser.Parse(output, "multi_core"));
        // A comma counts as the decimal separator, so "14000,25" reads as 14000.25.
        Assert.Equal(14000.25, Cb23ScoreParser.Parse("CB 14000,25 (0.00)\r\n", "multi_core"));
        Assert.Null(Cb23ScoreParser.Parse(output, "gpu"));
    }
}
