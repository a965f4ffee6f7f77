// Equipos de una batalla tal como los guarda PilotState.Team: 0 azul (cian), 1 rojo (naranja).
public static class Team
{
    public const int A = 0;
    public const int Cyan = 0, Orange = 1;
}

public static class FactionTeam
{
    public const int Solaris = Team.A;
}
