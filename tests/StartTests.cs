using Xunit;

public class StartTests
{
    [Fact]
    public void ThePlayerRunsFramesAndEndsWithQuitAfter()
    {
        PlayerRun run = PlayerRun.Start("-quit-after", "1");
        Assert.True(run.ExitCode == 0, run.Output);
    }
}
