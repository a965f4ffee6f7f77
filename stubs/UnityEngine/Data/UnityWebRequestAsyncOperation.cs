// Stand-in for Unity's UnityWebRequestAsyncOperation: the AsyncOperation a coroutine yields on until the request is done.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        /// <summary>
        /// In Unity webRequest is public; here it is internal.
        /// </summary>
        internal UnityWebRequest webRequest { get; }
    }
}
