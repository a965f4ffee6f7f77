/*
 * Runs only when the game starts with the mount-pictures flag followed by a folder path. It waits
 * two seconds and then renders front and angled portraits for three weapon pairings on the arena's
 * player loadout, writing six PNGs. It reaches the loadout's private aim pivot and catalog roots
 * through reflection. It writes result.txt with a note or the exception text, then quits with exit
 * code 0 or 1.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>Etapas 182.1-.3: seis retratos reales en preparación del hangar.</summary>
public sealed class Mount182Pictures : MonoBehaviour
{
    private string folder;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        // The flag needs a following argument, which becomes the output folder; without one no
        // object is created.
        int index = System.Array.IndexOf(args, "-lanratix-mount182-pictures");
        if (index >= 0 && index + 1 < args.Length)
            new GameObject("Mount visual proof").AddComponent<Mount182Pictures>().folder = args[index + 1];
    }

    private IEnumerator Start()
    {
        // Real-time wait, so the delay holds even if time scale is zero, giving the scene time to
        // set up its arena and loadout.
        yield return new WaitForSecondsRealtime(2);
        Directory.CreateDirectory(folder);
        try
        {
            ArenaPrototype arena = FindAnyObjectByType<ArenaPrototype>();
            PlayerMechLoadout loadout = arena.Loadout;
            Transform body = loadout.transform;
            HangarProfile profile = new HangarProfile();
            body.GetComponent<PracticeTarget>().Pilot.Profile = profile;
            // Private members are read by name, so renaming aimPivot or CatalogRoots makes these
            // calls return null and the catch writes the failure.
            Transform aim = (Transform)typeof(PlayerMechLoadout)
                .GetField("aimPivot", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(loadout);
            MethodInfo roots = typeof(PlayerMechLoadout).GetMethod("CatalogRoots",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Each tuple holds a mount id and, for the left and right weapons, a family and an
            // energy value; two renders each give six files.
            foreach ((int id, ArmoryFamily left, int leftE, ArmoryFamily right, int rightE) in
                new[] { (7, ArmoryFamily.Shotgun, 8, ArmoryFamily.Nemesis, 6), (1, ArmoryFamily.Legion, 6, ArmoryFamily.Legion, 6),
                    (1, ArmoryFamily.Nemesis, 6, ArmoryFamily.Shotgun, 8) })
            {
        // Selects mount 0 and sets a fixed body yaw and rotated aim before previewing the weapons,
        // then selects the target id, so every pairing starts from the same pose.
        loadout.Select(0); body.rotation = Quaternion.Euler(0, 37, 0);
        aim.localRotation = Quaternion.Euler(18, 90, 0);
        profile.PreviewSide(id, 0, new ArmoryEntry { Family = left, Energy = leftE });
        profile.PreviewSide(id, 1, new ArmoryEntry { Family = right, Energy = rightE });
        loadout.Select(id);
        Transform[] display = (Transform[])roots.Invoke(loadout, new object[] { id });
        // The pose holds only inside the using block; both renders must happen before it is
        // disposed.
        using (new PodiumPose(body, aim, id, display[0], false))
        {
            foreach (bool front in new[] { true, false })
            {
                Texture2D portrait = MechPortrait.RenderEquipment(
                    body, loadout.PortraitRoots(id), null, 1f, null, false, front, false, false);
                // Names files like "7-Shotgun-Nemesis-front.png" from id, family names and view.
                File.WriteAllBytes(Path.Combine(folder, id + "-" + left + "-" + right +
                    (front ? "-front" : "-angle") + ".png"), portrait.EncodeToPNG());
                // Each rendered texture is destroyed once encoded, so the loop does not keep them.
                Destroy(portrait);
            }
        }
            }
            File.WriteAllText(Path.Combine(folder, "result.txt"),
                "Rendered six neutral portrait proofs after rotated battle aim; visual inspection required.");
            Application.Quit(0);
        }
        catch (System.Exception error)
        {
            File.WriteAllText(Path.Combine(folder, "result.txt"), error.ToString());
            Application.Quit(1);
        }
    }
}
