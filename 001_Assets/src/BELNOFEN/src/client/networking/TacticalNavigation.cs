/*
 * Builds a walking graph over a fixed grid of the desert by casting rays down each grid column,
 * keeping floor hits where a standing capsule fits, then linking neighbouring nodes whose slope
 * and capsule sweep allow a step. Route snaps both ends to nearby nodes and runs an A* search over
 * that graph with a binary min-heap. SafePoint and EscapePoint reuse the same nearest-node lookup.
 * Build must run before any lookup, because points and edges start empty and cells holds null
 * lists until then.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Collision-safe walkable points and static routes through the desert.</summary>
public class TacticalNavigation {
    const float Step = 2f, Radius = .9f, Height = 4.5f;
    /// <summary>
    /// At Step 2 these counts span x from -120 to 120 and z from -90 to 90, matching the offsets
    /// used in Build and Nearest.
    /// </summary>
    const int SizeX = 121, SizeZ = 91;
    DesertBuilding[] buildings = new DesertBuilding[0];
    readonly List<Vector3> points = new List<Vector3>();
    /// <summary>
    /// Each grid column keeps indices into points, and can hold several when floors are stacked.
    /// </summary>
    readonly List<int>[] cells = new List<int>[SizeX * SizeZ];
    /// <summary>
    /// Indexed by point index: the linking loop visits cells and their nodes in the same order the
    /// points were added.
    /// </summary>
    readonly List<int[]> edges = new List<int[]>();
    public int WalkableCount => points.Count;
    int Cell(int x, int z)=>z*SizeX+x;
    bool Clear(Vector3 feet){
        // The body capsule, not its sliding pivot, must be outside every civil building.
        return !DesertSpawnSafety.Blocked(feet,Radius,buildings,.08f)&&!Physics.CheckCapsule(feet+Vector3.up*(Radius+.03f),
            feet+Vector3.up*(Height-.9f),Radius,1,QueryTriggerInteraction.Ignore);
    }
    public void Build(){
        buildings=Object.FindObjectsByType<DesertBuilding>();
        points.Clear();edges.Clear();for(int c=0;c<cells.Length;c++)cells[c]=new List<int>();
        for(int z=0;z<SizeZ;z++)for(int x=0;x<SizeX;x++){
            // Rays start at height 80 and reach down to -30 on layer mask 1; sorting puts the
            // highest hit first.
            RaycastHit[] hits=Physics.RaycastAll(new Vector3(x*Step-120,80,z*Step-90),Vector3.down,110f,1,
                QueryTriggerInteraction.Ignore);System.Array.Sort(hits,(a,b)=>b.point.y.CompareTo(a.point.y));
            // A normal with y below cos 38° marks a surface steeper than 38 degrees; the point is
            // lifted .08 so the capsule test clears the ground.
            foreach(var h in hits){if(h.normal.y<Mathf.Cos(38f*Mathf.Deg2Rad))continue;Vector3 p=h.point+Vector3.up*.08f;if(!Clear(p))continue;
                // Hits within .25 in height in the same column count as one floor.
                bool duplicate=false;foreach(int other in cells[Cell(x,z)])if(Mathf.Abs(points[other].y-p.y)<.25f)duplicate=true;
                if(!duplicate){cells[Cell(x,z)].Add(points.Count);points.Add(p);}
            }
        }
        for(int z=0;z<SizeZ;z++)for(int x=0;x<SizeX;x++)foreach(int node in cells[Cell(x,z)]){
            List<int> near=new List<int>();
            for(int oz=-1;oz<=1;oz++)for(int ox=-1;ox<=1;ox++){
                // Only the eight surrounding columns are linked, skipping those off the grid.
                if(ox==0&&oz==0)continue;int nx=x+ox,nz=z+oz;if(nx<0||nz<0||nx>=SizeX||nz>=SizeZ)continue;
                foreach(int other in cells[Cell(nx,nz)]){if(!StepAllowed(node,other))continue;
                    // Diagonal cuts around a wall corner are forbidden by requiring both touching side cells.
                    if(ox!=0&&oz!=0&&!(CornerAllowed(node,other,cells[Cell(nx,z)])&&CornerAllowed(node,other,cells[Cell(x,nz)])))continue;near.Add(other);
                }
            }
            edges.Add(near.ToArray());
        }
    }
    public static bool TravelClear(Vector3 from,Vector3 to){
        Vector3 d=to-from;float range=d.magnitude;if(range<.01f)return true;
        foreach(RaycastHit hit in Physics.CapsuleCastAll(from+Vector3.up*(Radius+.04f),from+Vector3.up*(Height-.9f),
            Radius,d/range,range,1,QueryTriggerInteraction.Ignore)){
            bool floor=hit.normal.y>=Mathf.Cos(38f*Mathf.Deg2Rad);
            if(!floor)return false;
        }
        return true;
    }
    public static bool CanAdvance(Vector3 from,Vector3 to){
        // Rejects moves over 6 units flat (36 is 6 squared) or over .5 in height.
        Vector3 d=to-from,horizontal=d;horizontal.y=0;if(horizontal.sqrMagnitude>36f||Mathf.Abs(d.y)>.5f||!TravelClear(from,to))return false;
        // One sample per half unit: 2.3 units flat gives ceil(4.6) = 5 samples, six stations with
        // both ends.
        int samples=Mathf.Max(1,Mathf.CeilToInt(horizontal.magnitude/.5f));
        for(int i=0;i<=samples;i++){
            Vector3 station=Vector3.Lerp(from,to,i/(float)samples)+Vector3.up*.55f;
            // Each ray starts .55 above the path and travels 1.05, so floor must lie within .5
            // below it and be no steeper than 38 degrees.
            if(!Physics.Raycast(station,Vector3.down,out RaycastHit floor,1.05f,1,
                QueryTriggerInteraction.Ignore)||floor.normal.y<Mathf.Cos(38f*Mathf.Deg2Rad))return false;
        }
        return true;
    }
    bool StepAllowed(int a,int b){
        Vector3 d=points[a]-points[b];Vector2 flat=new Vector2(d.x,d.z);
        // Rise may not exceed run times tan 38° plus .08: for a 2-unit flat step that is about
        // 1.64.
        return Mathf.Abs(d.y)<=flat.magnitude*Mathf.Tan(38f*Mathf.Deg2Rad)+.08f&&
            TravelClear(points[a],points[b]);
    }
    /// <summary>
    /// A diagonal is allowed only when some node in the side column links to both ends.
    /// </summary>
    bool CornerAllowed(int a,int b,List<int> corner){foreach(int c in corner)if(StepAllowed(a,c)&&StepAllowed(c,b))return true;return false;}
    int Nearest(Vector3 p,bool reachable=false){
        // Snaps the point to its grid column, clamped onto the grid.
        int ox=Mathf.Clamp(Mathf.RoundToInt((p.x+120)/Step),0,SizeX-1),oz=Mathf.Clamp(Mathf.RoundToInt((p.z+90)/Step),0,SizeZ-1);
        int best=-1;float bestSqr=float.MaxValue;
        for(int ring=0;ring<10;ring++){
            for(int z=-ring;z<=ring;z++)for(int x=-ring;x<=ring;x++){
                // Past ring 0, only the border of the square is scanned.
                if(ring>0&&Mathf.Abs(x)!=ring&&Mathf.Abs(z)!=ring)continue;int nx=ox+x,nz=oz+z;
                if(nx<0||nz<0||nx>=SizeX||nz>=SizeZ)continue;
                foreach(int candidate in cells[Cell(nx,nz)]){float sqr=(points[candidate]-p).sqrMagnitude;
                    if(sqr<bestSqr&&(!reachable||TravelClear(p,points[candidate]))){bestSqr=sqr;best=candidate;}}
            }
            // Nodes in later rings lie at least about ring*Step-1.5 away, so a closer best can
            // stop the search; ring 2 accepts under 2.5. After ten rings the result can be -1.
            if(best>=0&&bestSqr<Mathf.Pow(Mathf.Max(.1f,ring*Step-1.5f),2))return best;
        }
        return best;
    }
    /// <summary>Closest mathematically walkable standing station to a clicked 3D point.</summary>
    public Vector3 SafePoint(Vector3 p){int node=Nearest(p);return node>=0?points[node]:p;}
    /// <summary>
    /// Cost is the search priority, path cost plus straight-line distance to the goal.
    /// </summary>
    struct Pending{public int Id;public float Cost;public Pending(int id,float cost){Id=id;Cost=cost;}}
    /// <summary>
    /// Sift-up: parents with higher cost move down until the new value's slot is found.
    /// </summary>
    static void Push(List<Pending> heap,Pending value){
        heap.Add(value);
        int i=heap.Count-1;
        for(;i>0;){
            int parent=(i-1)/2;if(heap[parent].Cost<=value.Cost)break;heap[i]=heap[parent];i=parent;
        }
        heap[i]=value;
    }
    /// <summary>
    /// Expects a non-empty heap; moves the last entry into the gap left by the root and sifts it
    /// down.
    /// </summary>
    static int Pop(List<Pending> heap){
        int result=heap[0].Id;Pending last=heap[heap.Count-1];heap.RemoveAt(heap.Count-1);
        if(heap.Count==0)return result;
        int index=0;while(index*2+1<heap.Count){
            int child=index*2+1;if(child+1<heap.Count&&heap[child+1].Cost<heap[child].Cost)child++;
            if(heap[child].Cost>=last.Cost)break;heap[index]=heap[child];index=child;
        }
        heap[index]=last;return result;
    }
    public List<Vector3> Route(Vector3 from,Vector3 to){
        // The start must be reachable in a straight sweep from the caller; the goal only needs to
        // be nearest.
        List<Vector3> route=new List<Vector3>();int start=Nearest(from,true),goal=Nearest(to);if(start<0||goal<0)return route;
        float[] cost=new float[points.Count];int[] parent=new int[points.Count];bool[] closed=new bool[points.Count];
        for(int i=0;i<cost.Length;i++){cost[i]=float.PositiveInfinity;parent[i]=-1;}cost[start]=0;
        var open=new List<Pending>();Push(open,new Pending(start,0));bool found=false;
        while(open.Count>0){
            // A node can sit in the heap more than once; older copies are skipped once it is
            // closed.
            int current=Pop(open);if(closed[current])continue;closed[current]=true;if(current==goal){found=true;break;}
            foreach(int n in edges[current]){if(closed[n])continue;float next=cost[current]+Vector3.Distance(points[current],points[n]);
                if(next>=cost[n])continue;cost[n]=next;parent[n]=current;Push(open,new Pending(n,next+Vector3.Distance(points[n],points[goal])));}
        }
        if(!found)return route;
        // Follows parent links back from goal to start, then reverses.
        for(int n=goal;n!=start;n=parent[n])route.Add(points[n]);route.Add(points[start]);route.Reverse();
        // The exact target is added only within 3 units of the goal node and when a capsule fits
        // there.
        if(Vector3.Distance(points[goal],to)<3f && Clear(to) && TravelClear(points[goal],to))route.Add(to);return route;
    }
    public Vector3 EscapePoint(Vector3 from,Vector3 destination,int attempt){
        Vector3 escape=from,away=destination-from;away.y=0;if(away.sqrMagnitude<.01f)away=Vector3.forward;
        // Sides are tried before backward and forward angles; odd attempts mirror every angle.
        float[] angles={90,-90,135,-135,180,45,-45};
        foreach(float angle in angles){
            Vector3 candidate=SafePoint(from+Quaternion.Euler(0,(attempt%2==0?1:-1)*angle,0)*away.normalized*3f);
            Vector3 move=candidate-from;move.y=0;
            // The candidate must move between 1 and 6 units flat.
            if(move.sqrMagnitude>1f&&move.sqrMagnitude<36f&&Clear(candidate)&&TravelClear(from,candidate)){
                // The first usable candidate is kept in case none leads on to the destination;
                // with none at all, from is returned.
                if(escape==from)escape=candidate;
                // Never drag the responder into the wall to take another lateral step.
                if(Route(candidate,destination).Count>0)return candidate;
            }
        }
        return escape;
    }
}
