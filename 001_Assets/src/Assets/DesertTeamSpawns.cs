using UnityEngine;

// Bases de Marte: la explanada sur (entre los edificios 05, 09, 10 y 04) y la norte (entre los
// edificios 17, 19 y el muro norte). Cada batalla sortea qué equipo sale de cada una.
public sealed class DesertTeamSpawns
{
    static readonly Vector2[] Bases = { new Vector2(32f, -66f), new Vector2(-25f, 68f) };
    readonly bool swapped;

    public DesertTeamSpawns(bool swap) { swapped = swap; }

    public bool TryFind(int team, CharacterController robot, DesertRelief relief, DesertBuilding[] buildings, out Vector3 spawn)
    {
        Vector2 centre = Bases[(team == 0) != swapped ? 0 : 1];
        for (float ring = 0f; ring <= 30f; ring += 3f)
        {
            int samples = ring == 0f ? 1 : 16;
            for (int i = 0; i < samples; i++)
            {
                float angle = i * Mathf.PI * 2f / samples;
                if (DesertBeaconSpawn.Fits(centre.x + Mathf.Cos(angle) * ring, centre.y + Mathf.Sin(angle) * ring, robot, relief, buildings, out spawn)) return true;
            }
        }
        spawn = new Vector3(centre.x, relief.Height(centre.x, centre.y) + .08f, centre.y);
        return false;
    }
}
