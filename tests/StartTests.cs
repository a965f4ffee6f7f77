using Xunit;

// G1 and Q-solo: the game from the player's start.
public class StartTests
{
    [Fact]
    public void TheNormalBuildStartsToTheSignInGateOfTheHangar()
    {
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QuitAfter = 25 });
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.True(run.NoException, run.Output);
        Assert.Contains("Continuar con Google", run.Screens);
    }

    [Fact]
    public void TheQaSoloBattleMovesTheMechAndTheBots()
    {
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 200 }, "-lanratix-qa-solo");
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("QA INDIVIDUAL: PASS", run.Output);
    }
}
