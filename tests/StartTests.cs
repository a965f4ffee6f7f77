using System.IO;
using Xunit;

// Q-solo, Q-pooling and Q-shared: the game from the player's start (G1, the start to the sign-in gate, is HangarTests' G2 run).
public class StartTests
{
    [Fact]
    public void TheQaSoloBattleMovesTheMechAndTheBots()
    {
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 200 }, "-lanratix-qa-solo");
        // Passing the player's output as the message puts its log in the failure report whenever
        // the exit code is nonzero.
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("QA INDIVIDUAL: PASS", run.Output);
    }

    [Fact]
    public void TheQaPoolingCheckReusesRocketsAndImpactEffects()
    {
        // Impact effects are built only with a graphics device (the player has one unless -nographics).
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 120 }, "-lanratix-qa-pooling");
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("POOL QA PASS", run.Output);
    }
}

// Q-shared: a shared-battle test pilot (-lanratix-qa-pilot) queues a solo battle; on a server with a battle worker it is
// the worker's guest, and its QA options act on the state the worker publishes.
[Collection("GameServer")]
public class QaSharedBattleTests
{
    [Fact]
    public void ATestPilotDrivesItsBattleOnTheWorkerAndSeesItsAmmoAndAbility()
    {
        using GameServerProcess server = SignedInRun.Server();
        // A fresh temp directory for each run keeps an earlier run's shot.png from satisfying the
        // File.Exists check below.
        string shot = Path.Combine(Directory.CreateTempSubdirectory("lanratix-qa-shared-").FullName, "shot.png");
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 120, Input = SignedInRun.SignIn },
            "-lanratix-qa-pilot", "Uno", "-lanratix-qa-server", server.Address, "-lanratix-qa-queued-solo",
            "-lanratix-qa-drive-guest", "-lanratix-qa-hud", "-lanratix-qa-screenshot", shot);
        Assert.True(run.ExitCode == 0, run.Output);
        // This is checked in the server's output, not the player's, because the server logs that
        // the queued battle went to a battle worker.
        Assert.Contains("en trabajador", server.Output);
        // It fired on the worker and reloads; the screenshot waits for its ability, active in the worker's state.
        Assert.Matches(@"\[QA-HUD\] ammo=\d+ reload=[1-9]", run.Output);
        Assert.True(File.Exists(shot), run.Output);
    }
}
