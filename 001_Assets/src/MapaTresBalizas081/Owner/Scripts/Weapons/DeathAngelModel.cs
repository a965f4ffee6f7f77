using UnityEngine;

/// <summary>Assembles the "Ángel Espectro R7" model: the body, a muzzle and eight visible missile
/// points at each of the two hip sockets, and the ability component.</summary>
public static class DeathAngelModel
{
    /// <summary>
    /// Always returns true.
    /// </summary>
    public static bool Build(Transform root)
    {
        // The model faces +Z with its soles at Y=-2.25; sink it so they sit at the ground.
        var visual = new GameObject("DeathAngel visual");
        visual.transform.SetParent(root, false);
        visual.transform.localPosition = Vector3.down * 2.25f;
        var body = AngelEspectroR7Model.InstantiateBody(visual.transform);
        visual.AddComponent<HoverMotion>().StabilizeAimPitch = true;
        AngelBackTurbine.Build(visual.transform, body.GetComponentInChildren<MeshFilter>(true));
        // Interim three-limb pose.
        visual.AddComponent<JalvaTecPose>();

        // A muzzle and eight visible missiles at each hip socket.
        for (int side = 0; side < 2; side++)
        {
            string hip = side == 0 ? "izquierda" : "derecha";
            var mouth = new GameObject("Boca " + hip).transform;
            mouth.SetParent(root, false);
            // The muzzle shares port 0 with the first missile.
            mouth.localPosition = AngelEspectroR7Model.Socket(side) + AngelEspectroR7Model.Port(side, 0);
            for (int missile = 0; missile < 8; missile++)
            {
                var magazine = new GameObject("Misil visible " + hip + " " + missile).transform;
                // Parented to root rather than the sunk visual, so the socket offsets are measured
                // from root and are unaffected by the 2.25 drop.
                magazine.SetParent(root, false);
                magazine.localPosition = AngelEspectroR7Model.Socket(side) + AngelEspectroR7Model.Port(side, missile);
            }
        }

        // Guarded so that a second Build on the same root does not add a second ability.
        if (root.GetComponent<DeathAngelAbility>() == null) root.gameObject.AddComponent<DeathAngelAbility>();
        return true;
    }
}
