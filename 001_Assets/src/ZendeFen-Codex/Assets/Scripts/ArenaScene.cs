using UnityEngine;

// Scene 0 of the build: the one hand-placed object that the Unity scene held. The player loads it by its entry in the
// build's scene list (stubs/Player/player-settings.json); SceneManager.LoadScene(0) creates it again.
public static class ArenaScene
{
    public static void Load() => new GameObject("ArenaPrototype").AddComponent<ArenaPrototype>();
}
