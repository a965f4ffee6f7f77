/*
 * Event sink that always reports disconnected and rejects every submitted event.
 */
namespace LanneFen.Cortana
{
    public sealed class NoServerSink : IServerEventSink
    {
        public bool Connected { get { return false; } }
        public bool Submit(ServerEvent e) { return false; }
    }
}
