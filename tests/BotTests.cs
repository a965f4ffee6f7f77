/*
 * Two independent checks. The first runs the player through PlayerRun as a QA build, with the
 * orders switch and a fresh report path. It passes only if that report exists, begins with PASS
 * and the run exits with 0. The second drives BattleExperience directly, calling Observe and Cost
 * at given times.
 */
using System.IO;
using Xunit;

// Bots and team AI (G10): the team orders check from the player's start, and the battle experience the planner
// learns from.
public class BotTests
{
    [Fact]
    public void TeamOrdersReachTheAllyTheyNameInTheOrdersCheck()
    {
        string report = Path.Combine(Directory.CreateTempSubdirectory("lanratix-orders-").FullName, "orders210.txt");
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 400 }, "-lanratix-orders210", report);
        // The run's output is the failure message, so a missing report shows what the player
        // printed.
        Assert.True(File.Exists(report), run.Output);
        Assert.StartsWith("PASS", File.ReadAllText(report));
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void TheExperienceWeighsRecentFailuresAgainstSuccessesAndForgets()
    {
        var experience = new BattleExperience();
        Assert.Equal(0f, experience.Cost(LearnedTactic.Beacon, 1, 0f));
        experience.Observe(LearnedTactic.Beacon, 1, false, 0f);
        experience.Observe(LearnedTactic.Beacon, 1, false, 1f);
        // After two Beacon failures in context 1, at times 0 and 1, its cost at time 2 must be
        // positive and at most 12, while untried Cover stays at 0.
        float failing = experience.Cost(LearnedTactic.Beacon, 1, 2f);
        Assert.True(failing > 0f && failing <= 12f, failing.ToString());
        Assert.Equal(0f, experience.Cost(LearnedTactic.Cover, 1, 2f));
        experience.Observe(LearnedTactic.Cover, 1, true, 2f);
        // One success makes a cost negative, and by time 200 the old Beacon failures no longer
        // count.
        Assert.True(experience.Cost(LearnedTactic.Cover, 1, 3f) < 0f);
        Assert.Equal(0f, experience.Cost(LearnedTactic.Beacon, 1, 200f));
        // Observing MaxEntries plus ten distinct contexts must leave exactly MaxEntries entries.
        for (int context = 0; context < BattleExperience.MaxEntries + 10; context++)
            experience.Observe(LearnedTactic.Cover, 100 + context, false, 10f + context);
        Assert.Equal(BattleExperience.MaxEntries, experience.EntryCount);
    }
}
