/// <summary>
/// BattleMapChoice adds Aleatorio before the twelve BattleMapId names, so each shared name's value
/// is one higher.
/// </summary>
public enum BattleMapChoice
{
    Aleatorio, Marte, Concordia, CanteraBrasa, MinaEspacial, AstilleroOrbital,
    EsteroDelSol, Fundicion, Mesas, Terminal, Pueblo, Eclipse, Jardin
}

public enum BattleMapId
{
    Marte, Concordia, CanteraBrasa, MinaEspacial, AstilleroOrbital,
    EsteroDelSol, Fundicion, Mesas, Terminal, Pueblo, Eclipse, Jardin
}
