using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

// G15: the hangar's local AI chat (CortanaLocalChat) against the Cortana stand-in, installed by its setup.sh in the test's
// own folder (XDG_DATA_HOME there too); the game starts <root>/Cortana.exe --host itself.
[Collection("GameServer")]
public class CortanaChatTests
{
    [Fact]
    public void TheChatPanelGetsTheLocalServicesAnswerAndKeepsTheHistory()
    {
        // Each run gets its own temporary folder, so the installed service, its data home and the
        // player's data never mix with another run's.
        string folder = Directory.CreateTempSubdirectory("lanratix-g15-").FullName;
        string root = Path.Combine(folder, "cortana"), xdg = Path.Combine(folder, "xdg");
        // The project root comes from assembly metadata on the Player assembly; First throws when
        // no ProjectRoot entry exists, failing the test before anything is installed.
        string project = Assembly.Load("Player").GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProjectRoot").Value;
        var setup = new ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        setup.ArgumentList.Add(Path.Combine(project, "stubs", "Cortana", "setup.sh"));
        setup.ArgumentList.Add(root);
        setup.Environment["XDG_DATA_HOME"] = xdg;
        using (Process installer = Process.Start(setup))
        {
            // Both streams are read to the end before waiting, so the whole installer log is
            // available as the assertion message when setup exits nonzero.
            string log = installer.StandardOutput.ReadToEnd() + installer.StandardError.ReadToEnd();
            installer.WaitForExit();
            Assert.True(installer.ExitCode == 0, log);
        }

        // "Cortana · conversar" is pressed right of its label's centre: "Chat general" lies over the left half of that button.
        const string question = "¿Cuántas balizas tiene Cantera Brasa?";
        PlayerRun run;
        try
        {
            // The input retries sign-in, presses two fixed screen points at seconds 24 and 26,
            // types the question at 27 and sends it at 28; quitting at 38 leaves ten seconds for
            // the reply. The server is disposed as soon as the run returns.
            using (GameServerProcess server = SignedInRun.Server())
                run = PlayerRun.Run(new PlayerRun.Options
                {
                    DataPath = Path.Combine(folder, "data"), ChatServer = server.Address, QuitAfter = 38,
                    Environment = { ["XDG_DATA_HOME"] = xdg },
                    Input = SignedInRun.SignIn + "24 mouse move 450 920\n24.2 mouse down 0\n24.3 mouse up 0\n26 mouse move 530 806\n26.2 mouse down 0\n26.3 mouse up 0\n" +
                            "27 text " + question + "\n28 click Enviar\n",
                });
        }
        finally { KillServiceOf(root); }
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("\"CORTANA · conversación local\"", run.Screens);

        // The file must hold exactly the user question followed by one assistant reply, in that
        // order.
        JsonElement[] history = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.DataPath, "Cortana", "conversacion-local.json")))
            .RootElement.GetProperty("messages").EnumerateArray().ToArray();
        Assert.Equal(new[] { "user", "assistant" }, history.Select(m => m.GetProperty("role").GetString()));
        Assert.Equal(question, history[0].GetProperty("content").GetString());
        string answer = history[1].GetProperty("content").GetString();
        Assert.Contains("\"Cortana: " + answer + "\"", run.Screens);
    }

    // The stand-in the game started from this test's root (it outlives the player), by its id.
    static void KillServiceOf(string root)
    {
        string service = Path.Combine(root, "Cortana.dll");
        foreach (string process in Directory.GetDirectories("/proc"))
        {
            // Only numeric /proc entries are processes; everything else there is skipped.
            if (!int.TryParse(Path.GetFileName(process), out int id)) continue;
            string command;
            // A process can end between the listing and the read, and some cmdline files cannot be
            // read; either way that entry is skipped.
            try { command = File.ReadAllText(Path.Combine(process, "cmdline")); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
            if (!command.Contains(service, StringComparison.Ordinal)) continue;
            // The process can already be gone when it is looked up or killed; those exceptions are
            // swallowed, and the wait for exit is capped at five seconds.
            try { using Process p = Process.GetProcessById(id); p.Kill(); p.WaitForExit(5000); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { }
        }
    }
}
