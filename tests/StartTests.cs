namespace LootEmpire.Tests;

/// <summary>The start (examples/Play): today the beta has ended, so it shows that dialog and OK quits with 0.</summary>
public class StartTests
{
    [Fact]
    public void StartShowsBetaEndedAndOkQuitsWithZero()
    {
        var userDir = Directory.CreateTempSubdirectory("loot-start-").FullName;
        var previous = Godot.StandIn.UserDirectory;
        try
        {
            Godot.StandIn.UserDirectory = userDir;
            var output = new StringWriter();
            var code = Play.Program.Run(new StringReader("press OK\n"), output, []);
            var printed = output.ToString();
            Assert.Contains("Dialog \"Loot Empire — Beta ended\"", printed);
            Assert.Contains("This beta was valid through 30 November 2026 and can no longer be played. Thank you for playing Loot Empire!", printed);
            Assert.DoesNotContain("Closing the game's window.", printed); // OK quit it, not the end of input
            Assert.Equal(0, code);
        }
        finally
        {
            Godot.StandIn.UserDirectory = previous;
            Directory.Delete(userDir, true);
        }
    }
}
