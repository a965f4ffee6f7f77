/*
 * Decides whether the current target is within range of each equipped weapon side and draws the
 * matching range caption. SideSpec resolves the range spec for a side from the loadout type,
 * returning null when that side has nothing equipped. RangeMask turns the two sides into a bit
 * mask, Caption turns that mask into text, and Draw shows it under the aim point. DrawSide shows
 * the same test as an above-panel label for a single side. Maximum gives one overall range per
 * loadout type.
 */
using UnityEngine;
public static class WeaponRangeHUD
{
    /// <summary>
    /// A spec counts only when confirmed with a positive maximum, and the distance must be finite
    /// and between 0 and that maximum inclusive.
    /// </summary>
    public static bool InRange(WeaponRankSpec spec,float distance)=>spec!=null&&spec.Confirmed&&spec.MaximumRange>0f&&!float.IsNaN(distance)&&!float.IsInfinity(distance)&&distance>=0f&&distance<=spec.MaximumRange;
    public static void DrawSide(Rect panel,Vector3 pilot,PracticeTarget target,PlayerMechLoadout loadout,int side)
    {
        var spec=SideSpec(loadout,side);
        if (spec==null||target==null||!target.IsTargetable) return;
        var own=loadout==null?null:loadout.GetComponent<PracticeTarget>();
        // Targets on the pilot's own team get no label.
        if (own!=null && target.Team==own.Team) return;
        bool near=InRange(spec,Vector3.Distance(pilot,target.transform.position));
        CombatHUD.FitText(new Rect(panel.x-8,panel.y-18,panel.width+16,15),
            near?"EN ALCANCE":"FUERA DE ALCANCE",10,8,near?new Color(.35f,1,.48f):new Color(1,.3f,.22f),TextAnchor.MiddleCenter);
    }
    public static float Maximum(PlayerMechLoadout loadout)
    {
        // The loadout checks run in a fixed order and the first match wins, so a loadout with
        // several flags gets the earliest listed range.
        if (loadout==null) return 160f;
        if (loadout.UsesSides)return loadout.Sides.MaximumRange;
        if (loadout.UsesRocket)return 100f;
        if (loadout.UsesStorm)return loadout.Storm.Spec.MaximumRange;
        if (loadout.IsOctopus) return 50f;
        if ((loadout.IsGuardian || loadout.TeslaGemelas)) return 170f;
        if (loadout.IsTesla) return 91f;
        return 160f;
    }
    /// <summary>
    /// Fixed specs whose optimal and maximum ranges are equal, so both range tests give the same
    /// answer for them.
    /// </summary>
    static readonly WeaponRankSpec Beam=Uniform(50),Pulse=Uniform(30),Radiation=Uniform(91),Rocket=Uniform(100),Fallback=Uniform(160);
    static WeaponRankSpec Uniform(float range){return new WeaponRankSpec{Confirmed=true,OptimalRange=range,MaximumRange=range};}
    public static bool Optimal(WeaponRankSpec spec,float distance)
    {
        if (spec == null || !spec.Confirmed || distance < 0f || float.IsNaN(distance) || float.IsInfinity(distance)) return false;
        float max = spec.MaximumRange;
        // The optimal band ends at the optimal range capped by the maximum, or at the maximum when
        // no optimal range is set. With maximum 100, optimal 60 and minimum 20, distances 20
        // through 60 qualify.
        float best = spec.OptimalRange > 0f ? Mathf.Min(spec.OptimalRange, max) : max;
        return max > 0f && distance >= Mathf.Max(0f, spec.OptimalMinimumRange) && distance <= best;
    }
    public static WeaponRankSpec SideSpec(PlayerMechLoadout loadout,int side)
    {
        if(loadout==null)return Fallback;
        // The spider-arm check comes first, so it takes precedence over every other loadout type.
        if (loadout.IsAracnido)return loadout.SpiderArms.LateralSpec(side);
        if(loadout.UsesSides){return loadout.Sides.Entry(side)==null?null:loadout.Sides.RangeSpec(side);}
        if(loadout.UsesRocket){return side>=loadout.Rocket.Copies?null:Rocket;}
        if(loadout.UsesStorm)return side>=loadout.Storm.Copies?null:loadout.Storm.Spec;
        if(loadout.IsOctopus&&loadout.Weapons!=null){
            return loadout.Weapons.Spec;
        }
        if((loadout.IsGuardian || loadout.TeslaGemelas)&&loadout.Gemelas!=null&&loadout.Gemelas.enabled&&loadout.Gemelas.SideEnabled(side))return WeaponCatalog.Find(loadout.Gemelas.EquippedEnergy,loadout.Gemelas.EquippedStars,loadout.Gemelas.EquippedMaxed);
        if(loadout.IsTesla&&loadout.Disruptor!=null&&loadout.Disruptor.enabled)return Radiation;
        return null;
    }
    // Bit 0 = left side, bit 1 = right side.
    public static int RangeMask(PlayerMechLoadout loadout,float distance)
    {
        int mask=0;
        for (int side=0;side<2;side++)
        {
            var spec=SideSpec(loadout,side);
            // Families "Arco" and "Forja" count as in range anywhere up to their maximum; every
            // other family, and a null spec, must fall inside the optimal band.
            bool in_range=(spec?.Family=="Arco" || spec?.Family=="Forja")?InRange(spec,distance):Optimal(spec,distance);
            if (in_range) mask|=1<<side;
        }
        return mask;
    }
    public static string Caption(int inRange,int equipped)
    {
        if(inRange==0)return"";
        // When every equipped side is in range no side suffix is needed, so a single left weapon
        // in range reads plainly rather than "IZQ.".
        if(inRange==equipped)return"EN ALCANCE";
        if(inRange==1)return"EN ALCANCE · IZQ.";
        if(inRange==2)return"EN ALCANCE · DER.";
        return"EN ALCANCE";
    }
    // The marker sits just below the aim point; friendly targets never receive a label.
    public static void Draw(Vector2 sight, float width, float height, Vector3 pilot, PracticeTarget target, PlayerMechLoadout loadout, float offset = 34f)
    {
        if (target == null || !target.IsTargetable) return;
        var own = loadout == null ? null : loadout.GetComponent<PracticeTarget>();
        if (own != null && target.Team == own.Team) return;
        // Labels are suppressed when no part of the target is visible from the main camera.
        if (Camera.main != null && !TargetVisibility.HasVisiblePoint(Camera.main.transform.position, target, own)) return;
        float distance = Vector3.Distance(pilot, target.transform.position);
        int installed = 0;
        // Bits are set for each side that resolves a spec, in the same layout as RangeMask, so
        // Caption can compare the two masks.
        for (int side = 0; side < 2; side++) if (SideSpec(loadout, side) != null) installed |= 1 << side;
        string text = Caption(RangeMask(loadout, distance), installed);
        if (text.Length == 0) return;
        // A 300 by 22 box centred on the sight's x is clamped to stay inside the screen.
        EnergyHUD.Text(new Rect(Mathf.Clamp(sight.x-150f,0,width-300f),Mathf.Clamp(sight.y+offset,0,height-24f),300,22),
            text,13,new Color(.35f,1,.48f));
    }
}
