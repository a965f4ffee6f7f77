/*
 * Picks the colour of each arc of the modern sight. Side finds which weapon system the chosen
 * loadout uses and asks whether that side is fitted and ready. ColorFor turns those two answers
 * into the dim Empty colour, the reloading grey, or the family colour.
 */
using UnityEngine;

/// <summary>Color de los arcos de la mira moderna: listo con el color de la familia, gris al recargar.</summary>
public static class WeaponSightState
{
    static readonly Color Reloading = new Color(.30f, .34f, .38f, .9f), Empty = new Color(.16f, .18f, .2f, .35f);

    public static Color ColorFor(bool installed, bool ready, Color readyColor) =>
        !installed ? Empty : ready ? readyColor : Reloading;

    public static Color ReadyColor(ArmoryFamily family)
    {
        switch (family)
        {
            case ArmoryFamily.StarBreaker: return new Color(.72f, .22f, 1f);
            case ArmoryFamily.Gemelas: return new Color(.25f, .75f, 1f);
            case ArmoryFamily.RocketLuncher: return new Color(1f, .48f, .1f);
            case ArmoryFamily.Shotgun: return new Color(1f, .82f, .2f);
            case ArmoryFamily.Legion: return new Color(.15f, .9f, .28f);
            case ArmoryFamily.Nemesis: return new Color(.05f, 1f, .9f);
            case ArmoryFamily.Forja: return new Color(1f, .66f, .08f);
            case ArmoryFamily.Prisma: return new Color(1f, .3f, .75f);
            case ArmoryFamily.Bastion: return new Color(.85f, .9f, 1f);
            default: return new Color(.3f, .55f, 1f);
        }
    }

    /// <summary>Estado de un lado del mecha elegido; <paramref name="legacyReady"/> es el lanzador de prueba del Ángel.</summary>
    public static Color Side(PlayerMechLoadout loadout, int side, bool legacyReady)
    {
        // With no loadout, the arc follows the legacy launcher's readiness in the StarBreaker
        // colour.
        if (loadout == null) return ColorFor(true, legacyReady, ReadyColor(ArmoryFamily.StarBreaker));
        if (loadout.IsAracnido) return loadout.SpiderArms.Readiness(side);
        if (loadout.UsesSides)
        {
            var sides = loadout.Sides; var entry = sides.Entry(side);
            // Ready needs ammo, no reload time left and, for Gemelas, no burst in progress. When
            // there is no entry, ColorFor returns Empty and the black is never used.
            return ColorFor(entry != null, entry != null && sides.Ammo(side) > 0 && sides.ReloadRemaining(side) <= 0 &&
                (entry.Family != ArmoryFamily.Gemelas || !sides.Firing(side)), entry != null ? ReadyColor(entry.Family) : Color.black);
        }
        // Sides at or beyond Copies have no launcher. With one copy, side 1 is shown as Empty.
        if (loadout.UsesRocket)
            return ColorFor(side < loadout.Rocket.Copies, loadout.Rocket.Ammo(side) > 0, ReadyColor(ArmoryFamily.RocketLuncher));
        if (loadout.UsesStorm)
            return ColorFor(side < loadout.Storm.Copies, loadout.Storm.Ammo(side) > 0 && !loadout.Storm.Firing(side),
                ReadyColor(ArmoryFamily.StarBreaker));
        if (loadout.IsOctopus && loadout.Weapons != null)
        {
            // Side 0 reads the left magazine; any other value reads the right one.
            var magazine = side == 0 ? loadout.Weapons.Left : loadout.Weapons.Right;
            return ColorFor(true, magazine.Ammo > 0, ReadyColor(ArmoryFamily.Nemesis));
        }
        // A side counts as fitted only while the component and that side are both enabled.
        if ((loadout.IsGuardian || loadout.TeslaGemelas) && loadout.Gemelas != null)
            return ColorFor(loadout.Gemelas.enabled && loadout.Gemelas.SideEnabled(side), loadout.Gemelas.IsReady(side),
                ReadyColor(ArmoryFamily.Gemelas));
        // The disruptor is ready once its remaining time is zero and that side is not firing. It
        // uses a fixed green rather than a family colour.
        if (loadout.IsTesla && loadout.Disruptor != null)
            return ColorFor(loadout.Disruptor.enabled, loadout.Disruptor.Remaining(side) <= 0 && !loadout.Disruptor.IsFiringSide(side),
                new Color(.15f, 1f, .25f));
        return ColorFor(true, legacyReady, ReadyColor(ArmoryFamily.StarBreaker));
    }
}
