/*
 * Holds one battle's rewards. The totals add base and capture amounts, so XP 50 and CaptureXP 20
 * give TotalXP 70.
 */
using UnityEngine;
public sealed class BattleRewardReceipt
{
    public FerronesBreakdown Ferrones;
    public int XP, BonusXP, Copper, Silver, Gold, Forge, CaptureXP, CaptureForge, CaptureGold, LanratixDaily, LanratixWeekly, LanratixLevels;
    public bool Won, TopThree, Reduced;
    public int TotalGold => Gold + CaptureGold;
    public int TotalXP => XP + CaptureXP;
    public int TotalForge => Forge + CaptureForge;
    /// <summary>
    /// The forge part is appended only when TotalForge is positive.
    /// </summary>
    public string Summary => "+" + TotalXP + " XP · +" + TotalGold + " Lanratixes · +" + Silver + " Pulsos · +" + Copper + " Ferrones" + (TotalForge > 0 ? " · +" + TotalForge + " Núcleos de Forja" : "");
}
