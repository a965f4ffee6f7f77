using UnityEngine;

/// <summary>
/// Mantiene el visual técnico del arnés R7 en el acople físico trasero del
/// Angel. Corre después de la animación y de JalvaTecGait; no agrega
/// parentescos dentro del prefab protegido.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class AngelR7MountFollow : MonoBehaviour
{
    public int Side;
    Transform hull;
    JalvaTecGait gait;

    public void Sync()
    {
        if (hull == null)
        {
            // The lookup happens once and is then cached. It searches the whole root, including
            // inactive objects, and takes the first object with this exact name.
            foreach (var item in transform.root.GetComponentsInChildren<Transform>(true))
                if (item.name == "DeathAngel visual")
                {
                    hull = item;
                    gait = hull.GetComponentInChildren<JalvaTecGait>();
                    break;
                }
        }
        // The gait socket is used when present, otherwise the model's fixed socket in hull space.
        // If no hull is found, the position is left unchanged.
        if (hull != null)
            transform.position = gait != null ? gait.SocketWorld(Side) :
                hull.TransformPoint(AngelEspectroR7Model.Socket(Side));
    }

    void LateUpdate() { Sync(); }
}
