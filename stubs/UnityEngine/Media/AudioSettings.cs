// Stand-in for Unity's AudioSettings: dspTime is the audio clock, here the real time since startup.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        AudioSettings() { }

        /// <summary>
        /// Unity counts the samples its audio output has processed.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
