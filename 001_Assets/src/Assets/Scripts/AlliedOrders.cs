// Nombres de las órdenes aliadas con que las comprobaciones leen el plan y el chat de equipo.
public static class AlliedIntent
{
    public const CoopIntent None = CoopIntent.None;
}

public static class AlliedCommand
{
    // Canal del aviso "Apunta a un enemigo vivo..." con que la orden 5 pide fijar un objetivo.
    public const int FocusTarget = 0;
}
