using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Comprueba la geometría del selector del taller sin necesidad de capturar pantalla. Con esta opción de
/// línea de comandos la aplicación calcula el layout, escribe el informe y sale.
/// </summary>
public sealed class HangarSelector015Check : MonoBehaviour
{
	[RuntimeInitializeOnLoadMethod]
	static void Boot()
	{
		// Unlike the capture checks, this one also runs in the editor whenever the flag and a path
		// are present.
		string[] a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-selector015");
		if(i<0||i+1>=a.Length)return;
		bool passed;string text=Run(out passed);
		System.IO.File.WriteAllText(a[i+1],text);
		Application.Quit(passed?0:1);
	}

	public static string Run(out bool ok)
	{
		StringBuilder report=new StringBuilder();
		int checks=0;
		var errors=new List<string>();
		void Check(bool condition,string label)
		{
			checks++;
			if(!condition)errors.Add(label);
		}

		// Set when the old centred matrix would miss the bottom anchor, which proves the anchor
		// checks can fail.
		bool legacyMismatchVisible=false;
		// Viewports desde el mínimo hasta ultrawide; cada uno se combina con 1 a 5 tarjetas, con y sin
		// la fila de botones Tesla.
		var viewports=new Vector2[]
		{
			new Vector2(1100,650),new Vector2(1280,720),new Vector2(1366,768),new Vector2(1920,1080),
			new Vector2(2560,1080),new Vector2(3440,1440),new Vector2(1024,768),new Vector2(800,450),
			new Vector2(640,300),new Vector2(1100,400),new Vector2(600,1000)
		};
		foreach(Vector2 viewport in viewports)
		{
			// Escala de referencia 1100×650 limitada por el lado más estrecho.
			float scale=Mathf.Min(viewport.x/1100,viewport.y/650);
			float width=viewport.x/scale,height=viewport.y/scale;
			for(int count=1;count<=5;count++)
			{
				foreach(bool fiveSlots in new[]{false,true})
				{
					string label=viewport.x+"x"+viewport.y+" n="+count+(fiveSlots?" 5slots":"");
					var frame=HangarSelectorLayout.Frame(width,height,count,out var cards);
					var matrix=HangarSelectorLayout.Anchor(width,height,HangarSelectorLayout.BottomLocal(frame,fiveSlots));
					var drawn=HangarSelectorLayout.Map(matrix,HangarSelectorLayout.LocalUnion(frame,width,fiveSlots));
					// La pantalla está anclada abajo: el borde inferior coincide con el margen y no debe
					// abrirse un hueco decorativo cuando la selección tiene una fila extra de recursos.
					Check(Mathf.Abs(height-drawn.yMax-HangarSelectorLayout.BottomMargin)<.01f,"Borde inferior no anclado "+label+" hueco "+(height-drawn.yMax));
					Check(drawn.yMin>=0&&drawn.xMin>=0&&drawn.xMax<=width+.01f&&drawn.yMax*scale<=viewport.y+.01f,"Conjunto fuera del viewport "+label+" "+drawn);
					Check(Mathf.Abs(drawn.center.x-width/2)<.01f,"No centrado horizontalmente "+label);
					Check((height-drawn.yMax)*scale>=3||viewport.y<200,"Margen inferior menor de 3 px "+label);
					// El panel y las áreas de clic de las tarjetas usan la misma matriz que el contenido pintado.
					var panel=HangarSelectorLayout.Map(matrix,frame);
					Check(panel.yMax<=drawn.yMax+.01f&&panel.yMin>=drawn.yMin,"Panel fuera del conjunto "+label);
					foreach(Rect c in cards)
					{
						var area=HangarSelectorLayout.Map(matrix,c);
						Check(area.yMin>=0&&area.yMax<=height&&area.xMin>=0&&area.xMax<=width,"Area de clic fuera "+label);
					}
					// Scale 0.5 must keep the panel at half the frame height: 230 becomes 115.
					Check(Mathf.Abs(panel.height-frame.height*.5f)<.01f,"Tamano compacto aprobado alterado "+label);
					// Comparación con la matriz anterior centrada: en algún caso debe apartarse del margen inferior.
					var legacy=HangarSelectorLayout.LegacyCentred(frame);
					var oldDrawn=HangarSelectorLayout.Map(legacy,HangarSelectorLayout.LocalUnion(frame,width,fiveSlots));
					// A gap over 20 units counts as visibly detached from the bottom margin.
					if(Mathf.Abs(height-oldDrawn.yMax-HangarSelectorLayout.BottomMargin)>20)legacyMismatchVisible=true;
				}
			}
		}
		// If no case flags the legacy matrix, the other checks would pass for both layouts and
		// prove nothing.
		Check(legacyMismatchVisible,"INSENSITIVE: la prueba no distingue la matriz anterior centrada");
		ok=errors.Count==0;
		report.AppendLine(ok?"PASS":"FAIL");
		report.AppendLine("Comprobaciones: "+checks);
		foreach(string e in errors)report.AppendLine(e);
		return report.ToString();
	}
}

/// <summary>Matemática del layout del selector, aislada para poder probarla sin interfaz.</summary>
public static class HangarSelectorLayout
{
	public const float Scale=.5f;
	public const float BottomMargin=8;
	public const float CountdownAbove=78;
	public const float HintBelow=30;
	public const float TeslaButtonsBelow=73;

	/// <summary>
	/// Local bottom edge: frame bottom plus the hint row (30) or the Tesla button row (73).
	/// </summary>
	public static float BottomLocal(Rect frame,bool fiveSlots){return frame.yMax+(fiveSlots?TeslaButtonsBelow:HintBelow);}
	public static Matrix4x4 Anchor(float w,float h,float bottomLocal)
	{
		var pivot=new Vector3(w/2,bottomLocal,0);
		// Scales by 0.5 about (w/2, bottomLocal) so that point stays fixed, then shifts it to
		// h−BottomMargin. With the hint row, bottomLocal is h−60, so the shift is 52 down.
		return Matrix4x4.Translate(new Vector3(0,h-BottomMargin-bottomLocal,0))*Matrix4x4.TRS(pivot,Quaternion.identity,Vector3.one*Scale)*Matrix4x4.Translate(-pivot);
	}
	public static Matrix4x4 LegacyCentred(Rect frame)
	{
		var pivot=frame.center;
		return Matrix4x4.TRS(pivot,Quaternion.identity,Vector3.one*Scale)*Matrix4x4.Translate(-pivot);
	}
	public static Rect Map(Matrix4x4 m,Rect r)
	{
		// Mapping only two corners is enough because the matrix has no rotation.
		var a=m.MultiplyPoint3x4(new Vector3(r.xMin,r.yMin,0));var b=m.MultiplyPoint3x4(new Vector3(r.xMax,r.yMax,0));
		return Rect.MinMaxRect(Mathf.Min(a.x,b.x),Mathf.Min(a.y,b.y),Mathf.Max(a.x,b.x),Mathf.Max(a.y,b.y));
	}
	public static Rect Frame(float w,float h,int count,out Rect[] cards)
	{
		// Cards are at most 160 wide with 16 gaps and 100 of side margin. With w=1100 and 5 cards,
		// (1000/5)−16 = 184 is capped to 160, total 864, frame 904. There is no lower bound, so a
		// very narrow w gives negative widths.
		float cw=Mathf.Min(160,(w-100)/Mathf.Max(1,count)-16);
		float total=count*cw+Mathf.Max(0,count-1)*16;
		// The frame is 230 tall and starts 320 above the bottom; cards start 16 inside and are 198
		// tall, leaving 16 below.
		var frame=new Rect(w/2-total/2-20,h-320,total+40,230);
		cards=new Rect[count];
		for(int i=0;i<count;i++)cards[i]=new Rect(w/2-total/2+i*(cw+16),frame.y+16,cw,198);
		return frame;
	}
	public static Rect LocalUnion(Rect frame,float w,bool five)
	{
		// The union is at least 620 wide around the centre, even when the frame is narrower.
		float left=Mathf.Min(frame.xMin,w/2-310),right=Mathf.Max(frame.xMax,w/2+310);
		if(five){left=Mathf.Min(left,w/2-270);right=Mathf.Max(right,w/2+270);}
		// The top includes the countdown 78 above the frame.
		return Rect.MinMaxRect(left,frame.y-CountdownAbove,right,BottomLocal(frame,five));
	}
}

/// <summary>Botones de tienda e inventario del taller dibujados con IMGUI.</summary>
public static class HangarShopButton
{
	static Texture2D normal,hover,cart,crate;static Font font;
	static Texture2D Make(bool active)
	{
		Texture2D t=new Texture2D(238,88,TextureFormat.RGBA32,false);t.wrapMode=TextureWrapMode.Clamp;
		Color[] p=new Color[238*88];
		for(int y=0;y<88;y++)for(int x=0;x<238;x++)
		{
			// b counts rows from the top. a bevels the top-left corner over the first 20 rows, and
			// c bevels the bottom-right below row 66.
			float b=87-y,a=Mathf.Max(0,20-b),c=Mathf.Max(a,b-66);
			float d=Mathf.Min(Mathf.Min(x-9-a,221-x-c),Mathf.Min(b-10,72-b));
			// Negative d gives an exponential glow outside the shape; under 2.5 gives the border;
			// the rest is the fill.
			p[y*238+x]=d<0?new Color(.64f,.12f,.95f,Mathf.Exp(d*.27f)*.27f):d<2.5f?new Color(.72f,.25f,1):active?Color.Lerp(new Color(.5f,.035f,.7f),new Color(.14f,.015f,.22f),b/88):new Color(.1f,.085f,.13f);
		}
		t.SetPixels(p);t.Apply(false,true);return t;
	}
	public static bool Draw(Rect r){if(cart==null)cart=Resources.Load<Texture2D>("UI/ShopCart");return Draw(r,"Tienda",cart);}
	public static bool DrawInventory(Rect r){if(crate==null)crate=Resources.Load<Texture2D>("UI/InventoryCrate");return Draw(r,"Inventario",crate);}
	static bool Draw(Rect r,string label,Texture2D icon)
	{
		bool hot=GUI.enabled&&r.Contains(Event.current.mousePosition);if(normal==null){normal=Make(false);hover=Make(true);}
		// The texture overhangs the hit rect: it is designed around a 62-tall button, with k
		// scaling every offset.
		float k=r.height/62;GUI.DrawTexture(new Rect(r.x-9*k,r.y-10*k,238*k,88*k),hot?hover:normal);
		if(icon!=null)GUI.DrawTexture(new Rect(r.x+15*k,r.y+9*k,44*k,44*k),icon,ScaleMode.ScaleToFit,true);
		if(font==null)font=Resources.Load<Font>("UI/MenuFont");
		// The "Inventario" label uses a smaller base size (23 vs 26) so it fits; never below 12.
		GUIStyle s=new GUIStyle(GUI.skin.label){font=font,fontSize=Mathf.Max(12,Mathf.RoundToInt((label=="Inventario"?23:26)*k)),fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft};
		s.normal.textColor=Color.white;GUI.Label(new Rect(r.x+73*k,r.y,r.width-76*k,r.height),label,s);
		// An invisible button over the drawing handles the click.
		return GUI.Button(r,GUIContent.none,GUIStyle.none);
	}
}

/// <summary>Indica si hay una mejora disponible para un mech o sus armas, y el color del aro que le corresponde.</summary>
public static class HangarUpgradeHints
{
	public static readonly Color MechColour=new Color(1,.74f,.08f),WeaponColour=new Color(.12f,.95f,.3f);

	public static bool Mech(HangarProfile p,int id)
	{
		// Mechs not added to the roster, and id 9, go through EquipmentEconomy; the rest go
		// through StarterMechs. Both are checked at the next star level.
		return p!=null&&p.OwnsMech(id)&&!p.MechMaxed(id)&&(!MechRoster.Added(id)||id==9?
			EquipmentEconomy.CanUpgrade(p,p.MechStars(id)+1,0):StarterMechs.CanUpgrade(p,id,p.MechStars(id)+1));
	}
	public static bool Weapon(HangarProfile p,ArmoryEntry e)
	{
		// Rank 0 or less means the weapon is not owned, so no hint is shown.
		if(p==null||e==null||e.Rank(p)<=0||e.Maxed(p))return false;
		return e.IsNemesis?NemesisCatalog.CanUpgrade(p,e.Rank(p)+1):e.Normal?ShotgunCatalog.CanUpgrade(p,e.Rank(p)+1):EquipmentEconomy.CanUpgradeWeapon(p,e.Rank(p)+1,e.Energy);
	}
	public static bool Weapons(HangarProfile p,int id)
	{
		return Weapon(p,p.SideWeapon(id,0))||Weapon(p,p.SideWeapon(id,1));
	}
	public static Color Colour(HangarProfile profile,int id)
	{
		if(profile==null||id<0)return Color.white;
		// A mech upgrade outranks a weapon upgrade, so the ring is yellow before green.
		return Mech(profile,id)?MechColour:Weapons(profile,id)?WeaponColour:Color.white;
	}
}
