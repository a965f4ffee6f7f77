/// <summary>Un mech lleva armas guiadas (Gemelas, Némesis o Forja) si alguna de sus dos posiciones es guiada.</summary>
public static class WeaponGuidancePolicy
{
    public static bool Equipped(HangarProfile profile, int slot)
    {
        if (profile == null || slot < 0) return false;
        for (int side = 0; side < 2; side++)
            if (profile.SideWeapon(slot, side)?.Category == ArmoryCategory.Guided) return true;
        return false;
    }
}
