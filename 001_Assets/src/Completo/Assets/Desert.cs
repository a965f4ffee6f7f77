/*
 * Grows one purple moss mesh over a building's roof. Create adds this component under the
 * building, copies the building's outline and roof height, then calls Build. Build makes a
 * noise-based color texture and normal map, copies the roof triangles lifted slightly, scatters
 * dome tufts inside the outline, and hangs tapering strands along every outline edge. All geometry
 * goes through Vertex, Triangle and Quad into the shared vertex, uv and triangle lists, which
 * become a single mesh at the end. Textures, material and mesh created here are registered in
 * owned so that OnDestroy frees them.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class DesertPurpleMoss : MonoBehaviour
{
    private Vector2[] outline;
    private float roof;
    /// <summary>
    /// Records a runtime-created asset in owned so OnDestroy destroys it along with this component.
    /// </summary>
    private T Own<T>(T value) where T : Object { owned.Add(value); return value; }
    public static void Create(DesertBuilding building)
    {
        var md = new GameObject("Musgo morado - azotea y bordes colgantes"); md.transform.SetParent(building.transform, false);
        // outline and roof must be assigned before Build, because Build reads both.
        var c = md.AddComponent<DesertPurpleMoss>(); c.outline = building.Outline; c.roof = building.BuildingHeight; c.Build(building);
    }
    private float Noise(float x, float z) => Mathf.PerlinNoise(x*.47f+31, z*.47f+73);
    /// <summary>
    /// Planar UV skewed by height, so hanging strands still vary along the texture; one tile spans
    /// .85 units, so the point (.85,0,0) gets u=1.
    /// </summary>
    private int Vertex(Vector3 p){vertices.Add(p); uv.Add(new Vector2((p.x+p.y*.43f)/.85f,(p.z-p.y*.71f)/.85f)); return vertices.Count-1;}
    /// <summary>
    /// The back face gets three new vertices in reverse order rather than reusing a, b and c. Each
    /// side then keeps its own normal instead of RecalculateNormals averaging the two opposite
    /// faces together.
    /// </summary>
    private void Triangle(int a,int b,int c,bool doubleSided=false){triangles.Add(a);triangles.Add(b);triangles.Add(c);if(doubleSided){int v=vertices.Count;Vertex(vertices[c]);Vertex(vertices[b]);Vertex(vertices[a]);triangles.Add(v);triangles.Add(v+1);triangles.Add(v+2);}}
    /// <summary>
    /// Splits a-b-c-d into two triangles along the a–c diagonal, both double-sided.
    /// </summary>
    private void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d){int v=Vertex(a);Vertex(b);Vertex(c);Vertex(d);Triangle(v,v+1,v+2,true);Triangle(v,v+2,v+3,true);}
    private bool Inside(Vector2 p)
    {
        bool inside=false;
        // Even-odd ray test, with j trailing i so each pass checks the edge from the previous
        // vertex. The straddle check runs first, so the division never sees A.y equal to B.y.
        for(int i=0,j=outline.Length-1;i<outline.Length;j=i++)
        {
            Vector2 A=outline[j],B=outline[i];
            if((A.y>p.y)!=(B.y>p.y)&&p.x<(B.x-A.x)*(p.y-A.y)/(B.y-A.y)+A.x)inside=!inside;
        }
        return inside;
    }
    private void Tuft(Vector3 p,float radius,float height)
    {
        // Apex vertex; the three rings sit at elevations of 30, 60 and 90 degrees, so the last
        // ring lies at p's height with the full radius.
        int top=Vertex(p+Vector3.up*height);
        const int sides=12,rings=3;int firstRow=vertices.Count;
        for(int ring=1;ring<=rings;ring++){float elevation=ring*Mathf.PI/(2*rings);for(int side=0;side<sides;side++){float azimuth=side*Mathf.PI*2/sides;Vertex(p+new Vector3(Mathf.Cos(azimuth)*radius*Mathf.Sin(elevation),height*Mathf.Cos(elevation),Mathf.Sin(azimuth)*radius*Mathf.Sin(elevation)));}}
        // Fan from the apex to the first ring; the dome has no bottom cap.
        for(int side=0;side<sides;side++)Triangle(top,firstRow+(side+1)%sides,firstRow+side,false);
        for(int ring=0;ring<rings-1;ring++)for(int side=0;side<sides;side++){int a=firstRow+ring*sides+side,b=firstRow+ring*sides+(side+1)%sides,c=a+sides,d=b+sides;Triangle(a,b,c,false);Triangle(b,d,c,false);}
    }
    private void Build(DesertBuilding building)
    {
        var color=Own(new Texture2D(256,256,TextureFormat.RGB24,true));
        var normal=Own(new Texture2D(256,256,TextureFormat.RGBA32,true,true));
        var pixels=new Color[65536];var normals=new Color[65536];
        for(int y=0;y<256;y++)for(int x=0;x<256;x++)
        {
            // a gives broad patches, b fine grain, and squaring dark gives sparse dark spots.
            float a=Mathf.PerlinNoise(x*.037f+16,y*.037f+43),b=Mathf.PerlinNoise(x*.61f+71,y*.61f+14),dark=Mathf.Pow(Mathf.PerlinNoise(x*.23f+22,y*.43f+81),2);
            var purple=Color.Lerp(new Color(.12f,.018f,.20f),new Color(.61f,.22f,.76f),Mathf.Clamp01(a*.8f+b*.45f));
            pixels[y*256+x]=purple*(.77f+dark*.6f);
            var n=new Vector3((Mathf.PerlinNoise(x*.47f+3,y*.47f)-.5f)*.70f,(b-.5f)*.70f,1).normalized;
            normals[y*256+x]=new Color(n.x*.5f+.5f,n.y*.5f+.5f,n.z*.5f+.5f,n.x*.5f+.5f);
        }
        color.SetPixels(pixels);color.Apply();normal.SetPixels(normals);normal.Apply();
        color.wrapMode=normal.wrapMode=TextureWrapMode.Repeat;color.anisoLevel=normal.anisoLevel=8;
        var material=Own(new Material(Shader.Find("Standard")));material.name="Musgo violeta organico mate";material.mainTexture=color;material.SetTexture("_BumpMap",normal);material.EnableKeyword("_NORMALMAP");material.SetFloat("_BumpScale",.6f);material.SetFloat("_Glossiness",.08f);material.SetFloat("_Metallic",0);
        // Recubre toda la superficie de la cubierta.
        var roofMesh=building.transform.Find("Cubierta de planta irregular").GetComponent<MeshFilter>().sharedMesh;
        var roofVertices=roofMesh.vertices;var roofTriangles=roofMesh.triangles;
        for(int i=0;i<roofTriangles.Length;i+=3)
        {
            var p0=roofVertices[roofTriangles[i]];var p1=roofVertices[roofTriangles[i+1]];var p2=roofVertices[roofTriangles[i+2]];
            // Any triangle with a vertex below roof height is skipped, which leaves out the walls;
            // the kept ones are raised .055 above the roof.
            if(p0.y<roof-.001f||p1.y<roof-.001f||p2.y<roof-.001f)continue;
            int v=vertices.Count;Vertex(p0+Vector3.up*.055f);Vertex(p1+Vector3.up*.055f);Vertex(p2+Vector3.up*.055f);Triangle(v,v+1,v+2,true);
        }
        // Bounds start at ±1000, so the outline is expected to lie inside that range.
        float minX=1000,maxX=-1000,minZ=1000,maxZ=-1000;
        foreach(var p in outline){minX=Mathf.Min(minX,p.x);maxX=Mathf.Max(maxX,p.x);minZ=Mathf.Min(minZ,p.y);maxZ=Mathf.Max(maxZ,p.y);}
        // Grid step is .43, and each point is jittered by up to ±.18 on both axes.
        for(float x=minX+.22f;x<maxX;x+=.43f)for(float z=minZ+.22f;z<maxZ;z+=.43f)
        {
            var p=new Vector2(x+.36f*(Noise(x+90,z+70)-.5f),z+.36f*(Noise(x+20,z+60)-.5f));
            if(!Inside(p))continue;
            // With n from 0 to 1, radius runs from .25 to .44 and height from .045 to .145.
            float n=Noise(p.x,p.y);Tuft(new Vector3(p.x,roof+.06f,p.y),.25f+n*.19f,.045f+n*.10f);
        }
        for(int e=0;e<outline.Length;e++)
        {
            Vector2 a=outline[e],b=outline[(e+1)%outline.Length];var t=(b-a).normalized;
            // outward is the edge direction turned a quarter turn clockwise; it faces away from
            // the interior only when the outline runs counterclockwise in x,z.
            var outward=new Vector3(t.y,0,-t.x);var lateral=new Vector3(t.x,0,t.y);float length=Vector2.Distance(a,b);
            for(float at=.15f;at<length;at+=.30f)
            {
                var start=a+t*at;float n=Noise(start.x+18,start.y-31);
                // Noise below .24 leaves gaps. Drop grows from about .63 at n=.24 to 2.42 at n=1.
                if(n<.24f)continue;
                float drop=.32f+Mathf.Pow(n,1.35f)*2.1f;
                // Cada filamento baja en tramos y se curva hacia afuera y a los lados.
                var start0=new Vector3(start.x,roof+.10f,start.y)+outward*.075f;
                float width=.15f+n*.17f;
                for(int segment=0;segment<9;segment++)
                {
                    float s0=segment/9f,s1=(segment+1)/9f;
                    // The outward bulge follows sin(s·π), which is zero at both ends and .11 at
                    // mid-length; the lateral sine offset by at makes each strand wave
                    // differently.
                    var bottom0=start0-Vector3.up*(drop*s0)+outward*(Mathf.Sin(s0*Mathf.PI)*.11f)+lateral*(Mathf.Sin(s0*11+at)*.04f);
                    var bottom1=start0-Vector3.up*(drop*s1)+outward*(Mathf.Sin(s1*Mathf.PI)*.11f)+lateral*(Mathf.Sin(s1*11+at)*.04f);
                    // The strip tapers to 20 percent of its width at the tip.
                    float w0=width*(1-s0*.8f),w1=width*(1-s1*.8f);
                    Quad(bottom0-lateral*w0,bottom0+lateral*w0,bottom1+lateral*w1,bottom1-lateral*w1);
                }
            }
        }
        var grass=Own(new Mesh{name="Musgo morado continuo con mechones y caidas irregulares"});
        // 16-bit indices cover at most 65535 vertices, so larger meshes switch to 32-bit.
        if(vertices.Count>65000)grass.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;grass.SetVertices(vertices);grass.SetUVs(0,uv);grass.SetTriangles(triangles,0);grass.RecalculateNormals();grass.RecalculateTangents();grass.RecalculateBounds();
        gameObject.AddComponent<MeshFilter>().sharedMesh=grass;gameObject.AddComponent<MeshRenderer>().sharedMaterial=material;
    }
    private readonly List<Object> owned=new List<Object>();
    private readonly List<Vector3> vertices=new List<Vector3>();private readonly List<Vector2> uv=new List<Vector2>();private readonly List<int> triangles=new List<int>();
    private void OnDestroy(){foreach(var item in owned)if(item!=null)Destroy(item);}
}
