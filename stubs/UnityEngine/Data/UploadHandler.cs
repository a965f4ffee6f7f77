// Stand-in for Unity's UploadHandler and UploadHandlerRaw: the body a UnityWebRequest sends.
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal UploadHandler() { }

        internal byte[] data { get; set; }
        internal string contentType { get; set; } = "application/octet-stream";

        /// <summary>
        /// This does nothing here; Unity's Dispose frees the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
