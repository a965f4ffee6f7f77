namespace LanneFen.Cortana
{
    /// <summary>Evento que Cortana enviaria al servidor del juego (IServerEventSink).</summary>
    public sealed class ServerEvent
    {
    }
}
