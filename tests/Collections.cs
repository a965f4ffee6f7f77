using Xunit;

// Tests that start the game server stand-in (its battle exchange has the fixed port 8766) or the Cortana stand-in (fixed
// port 18766) run one after another.
[CollectionDefinition("GameServer")]
public class GameServerCollection { }

static class SignedInRun
{
    // "Continuar con Google" on the hangar's sign-in gate, tried again while the start is slow.
    public const string SignIn =
        "8 click Continuar con Google\n11 click Continuar con Google\n14 click Continuar con Google\n17 click Continuar con Google\n20 click Continuar con Google\n22 click Continuar con Google\n";

    // The game server stand-in, checked to be up: it ends at once when another server holds its battle port 8766.
    // (folder is no longer used: GameServerProcess keeps the sign-in accounts in a folder of its own.)
    public static GameServerProcess Server(string folder = null)
    {
        var server = new GameServerProcess();
        // Failing here gives the server's own output as the reason instead of a later, vaguer
        // failure.
        Assert.True(server.Running, "the game server stand-in ended (port 8766 taken?): " + server.Output);
        return server;
    }
}
