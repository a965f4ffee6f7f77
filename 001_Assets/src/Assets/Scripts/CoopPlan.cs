/// <summary>
/// Plain data structs for a planning snapshot of bots, beacons and one fight, with CoopPoint
/// positions and no behaviour of their own.
/// </summary>
public struct PlanBot
{
    public int Id;
    public CoopPoint Pos;
    public float Hp;
    public float Load;
    public float[] ExperienceCosts;
    public bool Free;
    public int BlockedMask;
}

public struct PlanBeacon
{
    public CoopPoint Pos;
    public BeaconRelation Relation;
    public bool Contested;
    public int VisibleEnemies;
}

public struct PlanFight
{
    public bool Exists;
    public CoopPoint Pos;
    public float AllyStrength;
    public float EnemyStrength;
}
