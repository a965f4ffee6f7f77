using UnityEngine;

/// <summary>Garage UI helpers: draws the shared popup frame as a stretched nine-slice.</summary>
public static class MechMenuAppearance
{
    static Texture2D frame;

    public static void Frame(Rect r)
    {
        // Loaded once and cached. If it is missing, nothing is drawn.
        if (frame == null) frame = Resources.Load<Texture2D>("UI/ApprovedPopupFrame");
        if (frame == null) return;
        // Corners preserve their silhouette while the monitor center remains visible.
        float capX = Mathf.Min(110f, r.width * .2f), capY = Mathf.Min(30f, r.height * .15f);
        // Source cut lines sit at 22%/78% across and 23%/77% down.
        float[] px = { 0f, frame.width * .22f, frame.width * .78f, frame.width };
        float[] py = { 0f, frame.height * .23f, frame.height * .77f, frame.height };
        float[] sx = { r.x, r.x + capX, r.xMax - capX, r.xMax };
        float[] sy = { r.y, r.y + capY, r.yMax - capY, r.yMax };
        // Overlap adjacent pieces by about one screen pixel. Texcoords are recalculated per quad,
        // so the shared edge samples identical color/alpha and rounding cracks disappear.
        float gx=1.01f / Mathf.Max(.01f,GUI.matrix.MultiplyVector(Vector3.right).magnitude), gy=1.01f / Mathf.Max(.01f,GUI.matrix.MultiplyVector(Vector3.up).magnitude);
        for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
        {
            // Only inner edges are pushed out. The outer border stays on the rect.
            float l=sx[column]-(column>0?gx:0), rr=sx[column+1]+(column<2?gx:0), t=sy[row]-(row>0?gy:0), b=sy[row+1]+(row<2?gy:0);
            float tu=(px[column+1]-px[column])/(sx[column+1]-sx[column]), tv=(py[row+1]-py[row])/(sy[row+1]-sy[row]);
            // UVs are extended at the same texel-per-unit rate, so the overlap shows continuing
            // texture rather than stretching.
            float u0=(px[column]+(l-sx[column])*tu)/frame.width, u1=(px[column+1]+(rr-sx[column+1])*tu)/frame.width, v0=(py[row]+(t-sy[row])*tv)/frame.height, v1=(py[row+1]+(b-sy[row+1])*tv)/frame.height;
            // V is flipped because texture rows run bottom-up while GUI y runs down.
            GUI.DrawTextureWithTexCoords(new Rect(l,t,rr-l,b-t), frame, new Rect(u0, 1-v1, u1-u0, v1-v0), true);
        }
    }
}
