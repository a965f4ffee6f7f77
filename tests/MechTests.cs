using System.IO;
using Xunit;

// Mech bodies and abilities (G10): the game's own roster checks, run from the player's start in the QA build.
public class MechTests
{
    static string Check(string flag)
    {
        string report = Path.Combine(Directory.CreateTempSubdirectory("lanratix-mech-").FullName, "report.txt");
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 300 }, flag, report);
        Assert.True(File.Exists(report), run.Output);
        Assert.Equal(0, run.ExitCode);
        return File.ReadAllText(report);
    }

    [Fact]
    public void EveryRosterMechUsesItsAbility() => Assert.StartsWith("PASS", Check("-lanratix-qa-roster509"));

    [Fact]
    public void EveryRosterMechFallsAndLandsAtEachFrameRate() => Assert.StartsWith("PASS", Check("-lanratix-fall202"));
}
