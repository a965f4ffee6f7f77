/// <summary>
/// Shared mech enums and an interface for weapons reloaded manually by side.
/// </summary>
public enum GraphicsTier { Low, Medium, High, Ultra }

public interface IManualReloadWeapon
{
    bool ManualReload(int side);
}

public enum MechStatusKind { Healing, Frozen, Arc, StarBreaker, Overheat }
