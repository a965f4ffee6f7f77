/*
 * Presents the Prisma weapon. It picks lateral mount slots, reorients the model, and paints it
 * with one shared armor material. It draws the beam from a muzzle as one wide mist line plus four
 * thin lines that converge on the hit point. Line objects are cached as named children of the
 * muzzle and reused. Each line carries a PrismaBeamFrame that hides it on any frame where Draw did
 * not refresh it, so Draw must run every frame while firing.
 */
using UnityEngine;

public static class PrismaBeam
{
    /// <summary>
    /// Each material is created on first use and then shared by every model or line.
    /// </summary>
    static Material armor, light, mist;
    public static bool LateralMount(int slot) => slot == 2 || slot == 7 || slot == 5 || slot == 11 || slot == 12;
    public static void AlignModel(Transform model)
    {
        Vector3 beam = new Vector3(0.592875f, -0.017196f, 0.805111f);
        // The rightmost factor applies first: the existing rotation, then a 90° turn about Y, then
        // the rotation that carries the fixed direction onto forward.
        model.localRotation = Quaternion.FromToRotation(beam, Vector3.forward) * Quaternion.Euler(0f, 90f, 0f) * model.localRotation;
    }
    public static void Paint(GameObject model)
    {
        if (armor == null)
        {
            armor = new Material(Resources.Load<Shader>("Prisma/PrismaFinish"));
            armor.mainTexture = Resources.Load<Texture2D>("Prisma/PrismaTexture0");
            armor.SetTexture("_RM", Resources.Load<Texture2D>("Prisma/PrismaTexture2"));
        }
        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>()) renderer.sharedMaterial = armor;
    }
    public static void Draw(Transform muzzle, Vector3 point)
    {
        if (muzzle == null) return;
        if (light == null) light = new Material(Shader.Find("Sprites/Default"));
        // The child name is the cache key, so a renamed child would make Draw build another set.
        Transform neblinaA = muzzle.Find("Neblina nanobots Prisma");
        LineRenderer neblina;
        if (neblinaA == null)
        {
            if (mist == null) mist = new Material(Resources.Load<Shader>("Prisma/PrismaMist"));
            GameObject firstMist = new GameObject("Neblina nanobots Prisma");
            firstMist.transform.SetParent(muzzle, false);
            neblina = firstMist.AddComponent<LineRenderer>();
            neblina.sharedMaterial = mist;
            neblina.positionCount = 2;
            neblina.startWidth = 0.65f;
            neblina.endWidth = 0.40f;
            firstMist.AddComponent<PrismaBeamFrame>().Line = neblina;
        }
        else neblina = neblinaA.GetComponent<LineRenderer>();
        neblina.SetPosition(0, muzzle.position);
        neblina.SetPosition(1, point);
        neblina.GetComponent<PrismaBeamFrame>().Refresh();
        for (int i = 0; i < 4; i++)
        {
            string name = "Haz Prisma " + i;
            Transform existing = muzzle.Find(name);
            LineRenderer line = existing == null ? Create(muzzle, name) : existing.GetComponent<LineRenderer>();
            // The angles are 45°, 135°, 225° and 315°. For i = 0 the start sits about 0.138 right
            // and 0.138 up from the muzzle (0.195 × cos 45°).
            float angle = (45 + i * 90) * Mathf.Deg2Rad;
            line.SetPosition(0, muzzle.position + muzzle.right * (0.195f * Mathf.Cos(angle)) + muzzle.up * (0.195f * Mathf.Sin(angle)));
            line.SetPosition(1, point);
            line.GetComponent<PrismaBeamFrame>().Refresh();
        }
    }
    static LineRenderer Create(Transform muzzle, string name)
    {
        GameObject core = new GameObject(name);
        core.transform.SetParent(muzzle, false);
        LineRenderer line = core.AddComponent<LineRenderer>();
        line.sharedMaterial = light;
        line.startColor = new Color(.8f, .25f, 1f); line.endColor = new Color(.95f, .75f, 1f);
        line.startWidth = .05915f; line.endWidth = .03042f; line.positionCount = 2;
        core.AddComponent<PrismaBeamFrame>().Line = line;
        return line;
    }
}
public sealed class PrismaBeamFrame : MonoBehaviour
{
    public LineRenderer Line;
    int frame;
    public void Refresh() { frame = Time.frameCount; Line.enabled = true; }
    void LateUpdate() { Line.enabled = frame == Time.frameCount; }
}
