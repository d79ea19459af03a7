/*
 * Checks HydraLogSource and HydraLogSanitizer. The first test builds a temporary root holding a
 * nested log, an extensionless file and an image, plus one file beside the root. It checks
 * listing, tail reads and refusal of a path that climbs out of the root, then deletes all of it in
 * finally. The second checks that only the given non-empty secrets are replaced.
 */
using dorvefen.hydra_connect.Agent.Hydra;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Hydra;

public sealed class HydraLogSourceTests
{
    [Fact]
    public void ListsAndTailsFilesUnderItsRootOnly()
    {
        var root = Directory.CreateTempSubdirectory("hydra-logs-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "2025_05_01.txt"), "one\ntwo\nthree\nfour");
            File.WriteAllText(Path.Combine(root, "sub", "detail.log"), "x");
            File.WriteAllText(Path.Combine(root, "phoenix12"), "marker");
            File.WriteAllText(Path.Combine(root, "image.png"), "binary");
            // Written in the root's parent, so the traversal check below has a real file that it
            // must still refuse.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(root)!, "outside.txt"), "secret");
            IHydraLogSource logs = new HydraLogSource(root);

            // Only the .txt and .log files are listed, with forward-slash paths relative to the
            // root; the png, the extensionless file and the parent's file are left out.
            Assert.Equal(["2025_05_01.txt", "sub/detail.log"], logs.List().Select(file => file.Path).Order());
            var tail = logs.Read("2025_05_01.txt", 2);
            // Asking for 2 tail lines of a four-line file returns the last two, reports 2 returned
            // and marks the result truncated.
            Assert.Equal(("three\nfour", 2, true), (tail.Content, tail.ReturnedLines, tail.Truncated));
            Assert.Equal("one\ntwo\nthree\nfour", logs.Read("2025_05_01.txt").Content);
            Assert.Throws<ArgumentException>(() => logs.Read("../outside.txt"));
            Assert.False(new HydraLogSource().IsAvailable);
        }
        finally
        {
            Directory.Delete(root, true);
            File.Delete(Path.Combine(Path.GetDirectoryName(root)!, "outside.txt"));
        }
    }

    [Fact]
    public void SanitizerRemovesTheGivenSecrets()
    {
        const string text = "token=abc123 viewer=https://view/x other=abc";
        Assert.Equal("token=[redacted] viewer=[redacted] other=abc",
            HydraLogSanitizer.Sanitize(text, "abc123", null, "", "https://view/x"));
        // With no secrets, the very same string instance comes back, not a copy.
        Assert.Same(text, HydraLogSanitizer.Sanitize(text));
    }
}
