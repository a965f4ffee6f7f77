using System;
using System.Diagnostics;
using System.IO;

// Runs the player (stubs/Player) as its own process, the way the README starts the game, and keeps what it printed.
public sealed class PlayerRun
{
    public int ExitCode;
    public string Output = "";
    public string DataPath;

    public static PlayerRun Start(params string[] args) => StartIn(Directory.CreateTempSubdirectory("lanratix-").FullName, args);

    public static PlayerRun StartIn(string dataPath, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        info.ArgumentList.Add("-persistent-data-path");
        info.ArgumentList.Add(dataPath);
        foreach (string a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info);
        string error = "";
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) error += e.Data + "\n"; };
        process.BeginErrorReadLine();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(600_000)) process.Kill(true);
        process.WaitForExit();
        return new PlayerRun { ExitCode = process.ExitCode, Output = output + error, DataPath = dataPath };
    }
}
