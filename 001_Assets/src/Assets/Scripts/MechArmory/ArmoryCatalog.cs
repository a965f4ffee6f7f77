/// <summary>
/// Catalogo de armas: 10 armas en 5 categorias.
/// </summary>
public enum ArmoryFamily
{
    // misiles
    StarBreaker, Gemelas, RocketLuncher,
    // escopetas
    Shotgun,
    // automaticas
    Legion, Nemesis, Forja,
    // energia
    Prisma, Bastion, Arco
}

/// <summary>
/// All and Guided have no matching group in ArmoryFamily, so categories do not map one to one onto
/// those groups.
/// </summary>
public enum ArmoryCategory { All, Missiles, Guided, Shotguns, Automatic, Energy }
