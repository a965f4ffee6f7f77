using System.IO;
using UnityEngine;
using Xunit;

// Mech bodies and abilities (G10): the game's own roster checks, run from the player's start in the QA build.
public class MechTests
{
    /// <summary>
    /// Runs the QA build with one check flag. The report path follows the flag as its argument.
    /// </summary>
    static string Check(string flag)
    {
        // A fresh folder per check, so a report from an earlier run cannot count.
        string report = Path.Combine(Directory.CreateTempSubdirectory("lanratix-mech-").FullName, "report.txt");
        // QuitAfter 300 lets the roster check run up to 300 s. Run waits 300 s beyond that before
        // killing it.
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { QaBuild = true, QuitAfter = 300 }, flag, report);
        // Checked before the exit code so that a failure shows the player's output.
        Assert.True(File.Exists(report), run.Output);
        Assert.Equal(0, run.ExitCode);
        return File.ReadAllText(report);
    }

    [Fact]
    public void EveryRosterMechUsesItsAbility() => Assert.StartsWith("PASS", Check("-lanratix-qa-roster509"));

    [Fact]
    public void EveryRosterMechFallsAndLandsAtEachFrameRate() => Assert.StartsWith("PASS", Check("-lanratix-fall202"));
}

// A weapon's damage rule in this process, on the engine as the player runs it (G10): what a Bastion pulse reaches.
[Collection("GameServer")]
public class WeaponRuleTests
{
    /// <summary>
    /// Builds a 3.7 m capsule centred 1.85 m up, so its base rests at `at`.
    /// </summary>
    static PracticeTarget Mech(string name, int team, Vector3 at)
    {
        var body = new GameObject(name);
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.height = 3.7f; capsule.radius = .9f; capsule.center = Vector3.up * 1.85f;
        var mech = body.AddComponent<PracticeTarget>();
        mech.Initialize(new PilotState { Name = name, Team = team, Profile = new HangarProfile(), Spawn = at });
        Assert.True(mech.Deploy(MechRoster.Depredador), name + " was not deployed");
        // The position is applied after Deploy, so it is the last one set.
        mech.transform.position = at;
        return mech;
    }

    [Fact]
    public void ABastionPulsesSplashStopsAtAShieldOfTheTeamItStruck()
    {
        PlayerRun.SetUpResources();
        // Far from any map: the Bastion's owner, an enemy in the pulse's path, and its ally 2.8 m behind it behind their own
        // team's barrier (a wall the pulse's wave cannot pass to reach that ally directly).
        var far = new Vector3(5000, 0, 5000);
        // Along z: muzzle at 1, struck at 10, barrier at 11.3, behind at 12.8. The barrier stands
        // 1.5 m past the struck mech.
        PracticeTarget owner = Mech("Bastión", 0, far), struck = Mech("Alcanzado", 1, far + new Vector3(0, 0, 10)),
            behind = Mech("Tras su escudo", 1, far + new Vector3(0, 0, 12.8f));
        GameObject barrier = GameObject.CreatePrimitive(PrimitiveType.Cube);
        barrier.transform.position = far + new Vector3(0, 1.85f, 11.3f);
        barrier.transform.localScale = new Vector3(6, 5, .2f);
        // Configured with 1, the same number as the team of struck and behind.
        barrier.AddComponent<BarrierShield>().Configure(1);
        var muzzle = new GameObject("Boca del Bastión").transform;
        muzzle.position = far + new Vector3(0, 1.85f, 1);
        // Colliders placed this frame must be synced before the pulse queries physics.
        Physics.SyncTransforms();
        try
        {
            Bastion.Fire(muzzle, owner, Bastion.Spec(Bastion.StandardEnergy, 1, false));
            HangarTests.Frames(3, () => false);   // 3 s of frames: the wave's 40 m
            Assert.True(struck.HP < struck.MaxHP, "the pulse did not reach the enemy in its path");
            Assert.True(behind.HP == behind.MaxHP, "the splash passed the struck team's own barrier: " + behind.HP + "/" + behind.MaxHP);
        }
        finally
        {
            // Destroys everything so that later tests in this process see no leftover bodies.
            // barrier.transform is used because a GameObject is not a Component.
            foreach (Component part in new Component[] { owner, struck, behind, barrier.transform, muzzle }) UnityEngine.Object.DestroyImmediate(part.gameObject);
        }
    }
}
