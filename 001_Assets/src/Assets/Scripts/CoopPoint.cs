/// <summary>
/// Holds an immutable ground-plane point (X, Z) and gives the straight-line Euclidean distance
/// between two points.
/// </summary>
public readonly struct CoopPoint {
    public readonly float X;
    public readonly float Z;
    public CoopPoint(float x, float z) { X = x; Z = z; }
    public static float Distance(CoopPoint a, CoopPoint b) {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }
}
