// Stand-in for Unity's VideoPlayer (UnityEngine.Video): keeps its settings; Prepare checks that the url's file exists (else
// errorReceived) and reads the clip's length and frame rate from an MP4 header when it has one; while playing, its clock
// advances with Time each frame, frame follows it and loopPointReached is raised at the end. Nothing is decoded or drawn.
using System;
using System.IO;

namespace UnityEngine.Video
{
    /// <summary>
    /// Each of these enums holds only the values named here, while Unity's define more:
    /// VideoAudioOutputMode also has AudioSource, Direct and APIOnly; VideoRenderMode has
    /// CameraFarPlane, CameraNearPlane, MaterialOverride and APIOnly; VideoSource has VideoClip;
    /// and VideoTimeUpdateMode has DSPTime and GameTime.
    /// </summary>
    public enum VideoAudioOutputMode { None = 0 }

    public enum VideoRenderMode { RenderTexture = 2 }

    public enum VideoSource { Url = 1 }

    public enum VideoTimeUpdateMode { UnscaledGameTime = 2 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        // Used when the file is there but holds no readable MP4 header (e.g. a blank placeholder).
        const double DefaultLength = 10.0, DefaultFrameRate = 30.0;

        string m_url = "";
        VideoSource m_source;                                   // Unity's default, VideoClip (0)
        VideoRenderMode m_renderMode;                           // Unity's default, CameraFarPlane (0)
        VideoAudioOutputMode m_audioOutputMode = (VideoAudioOutputMode)1;   // Unity's default, Direct (1)
        VideoTimeUpdateMode m_timeUpdateMode = (VideoTimeUpdateMode)1;      // Unity's default, GameTime (1)
        RenderTexture m_targetTexture;
        bool m_isLooping;
        bool m_playOnAwake = true;
        bool m_skipOnDrop = true;
        bool m_waitForFirstFrame = true;

        bool m_prepared, m_playing;
        double m_time, m_length = DefaultLength, m_frameRate = DefaultFrameRate;

        public string url { get => m_url; set { if (value != m_url) { m_url = value ?? ""; Unprepare(); } } }
        public VideoSource source { get => m_source; set => m_source = value; }
        public VideoRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public VideoAudioOutputMode audioOutputMode { get => m_audioOutputMode; set => m_audioOutputMode = value; }
        public VideoTimeUpdateMode timeUpdateMode { get => m_timeUpdateMode; set => m_timeUpdateMode = value; }
        public RenderTexture targetTexture { get => m_targetTexture; set => m_targetTexture = value; }
        public bool isLooping { get => m_isLooping; set => m_isLooping = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool skipOnDrop { get => m_skipOnDrop; set => m_skipOnDrop = value; }
        public bool waitForFirstFrame { get => m_waitForFirstFrame; set => m_waitForFirstFrame = value; }

        public bool isPrepared => m_prepared;
        public bool isPlaying => m_playing;

        // The current frame, -1 before the video is prepared; setting it seeks.
        public long frame
        {
            get => m_prepared ? (long)Math.Floor(m_time * m_frameRate + 1e-6) : -1;
            set
            {
                if (!m_prepared) return;
                m_time = Math.Max(0, Math.Min(m_length, value / m_frameRate));
            }
        }

        /// <summary>
        /// Preparing finishes inside this call, so isPrepared is already true on return when it
        /// succeeds. Unity's Prepare is asynchronous and reports the end through prepareCompleted,
        /// an event this stub does not declare.
        /// </summary>
        public void Prepare()
        {
            if (m_prepared) return;
            if (m_source != VideoSource.Url || string.IsNullOrEmpty(m_url))
            {
                errorReceived?.Invoke(this, "VideoPlayer has no url to play");
                return;
            }
            string path = m_url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(m_url).LocalPath : m_url;
            if (!File.Exists(path))
            {
                errorReceived?.Invoke(this, "Cannot read file " + m_url);
                return;
            }
            m_length = DefaultLength;
            m_frameRate = DefaultFrameRate;
            try
            {
                if (Mp4Header.Read(File.ReadAllBytes(path), out double length, out double frameRate))
                {
                    if (length > 0) m_length = length;
                    if (frameRate > 0) m_frameRate = frameRate;
                }
            }
            catch (IOException e)
            {
                errorReceived?.Invoke(this, "Cannot read file " + m_url + ": " + e.Message);
                return;
            }
            m_time = 0;
            m_prepared = true;
        }

        public void Play()
        {
            if (!m_prepared) Prepare();
            if (!m_prepared) return;
            m_playing = true;
        }

        public void Pause()
        {
            if (!m_prepared) Prepare();
            m_playing = false;
        }

        public void Stop()
        {
            Unprepare();
        }

        void Unprepare()
        {
            m_playing = false;
            m_prepared = false;
            m_time = 0;
        }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            m_playing = false;
            m_prepared = false;
            m_time = 0;
            MediaTicker.Add(this);
            if (m_playOnAwake && !string.IsNullOrEmpty(m_url) && isActiveAndEnabled) Play();
        }

        internal override void Internal_OnDestroy()
        {
            MediaTicker.Remove(this);
            base.Internal_OnDestroy();
        }

        // Run by MediaTicker at the start of each frame, after Time advanced.
        internal void Internal_Tick()
        {
            if (!m_playing || !isActiveAndEnabled) return;
            double dt = m_timeUpdateMode == VideoTimeUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (dt <= 0) return;
            m_time += dt;
            if (m_time < m_length) return;
            if (m_isLooping)
            {
                m_time = m_length > 0 ? m_time % m_length : 0;
            }
            else
            {
                m_time = m_length;
                m_playing = false;
            }
            loopPointReached?.Invoke(this);
        }
    }

    // Reads the movie length (mvhd) and the video track's frame rate (mdhd + stts) from an ISO/MP4 file.
    internal static class Mp4Header
    {
        internal static bool Read(byte[] file, out double length, out double frameRate)
        {
            length = 0; frameRate = 0;
            if (file == null || file.Length < 8) return false;
            bool found = false;
            double lengthOut = 0, rateOut = 0;
            Walk(file, 0, file.Length, (type, body, end) =>
            {
                if (type == "mvhd")
                {
                    if (TimeAndDuration(file, body, end, out double scale, out double duration) && scale > 0)
                    {
                        lengthOut = duration / scale;
                        found = true;
                    }
                }
                else if (type == "trak" && rateOut == 0)
                {
                    double rate = TrackFrameRate(file, body, end);
                    if (rate > 0) rateOut = rate;
                }
            });
            length = lengthOut; frameRate = rateOut;
            return found;
        }

        static double TrackFrameRate(byte[] file, int start, int end)
        {
            string handler = null;
            double scale = 0, duration = 0;
            long samples = 0;
            Walk(file, start, end, (type, body, boxEnd) =>
            {
                if (type == "hdlr" && body + 12 <= boxEnd) handler = System.Text.Encoding.ASCII.GetString(file, body + 8, 4);
                else if (type == "mdhd") TimeAndDuration(file, body, boxEnd, out scale, out duration);
                else if (type == "stts" && body + 8 <= boxEnd)
                {
                    uint count = U32(file, body + 4);
                    for (uint i = 0; i < count && body + 8 + i * 8 + 8 <= boxEnd; i++) samples += U32(file, body + 8 + (int)i * 8);
                }
            });
            if (handler != "vide" || scale <= 0 || duration <= 0 || samples <= 0) return 0;
            return samples / (duration / scale);
        }

        static bool TimeAndDuration(byte[] file, int body, int end, out double scale, out double duration)
        {
            scale = 0; duration = 0;
            if (body + 4 > end) return false;
            if (file[body] == 1)
            {
                if (body + 32 > end) return false;
                scale = U32(file, body + 20);
                duration = (double)U32(file, body + 24) * 4294967296.0 + U32(file, body + 28);
            }
            else
            {
                if (body + 20 > end) return false;
                scale = U32(file, body + 12);
                duration = U32(file, body + 16);
            }
            return true;
        }

        static readonly string[] Containers = { "moov", "trak", "mdia", "minf", "stbl", "edts" };

        // Calls visit(type, bodyStart, boxEnd) for every box, descending into the container boxes.
        static void Walk(byte[] file, int start, int end, Action<string, int, int> visit, int depth = 0)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = U32(file, pos);
                string type = System.Text.Encoding.ASCII.GetString(file, pos + 4, 4);
                int header = 8;
                if (size == 1)
                {
                    if (pos + 16 > end) return;
                    size = (long)((ulong)U32(file, pos + 8) << 32 | U32(file, pos + 12));
                    header = 16;
                }
                else if (size == 0) size = end - pos;
                if (size < header) return;
                int boxEnd = (int)Math.Min(end, pos + size);
                visit(type, pos + header, boxEnd);
                if (depth < 8 && Array.IndexOf(Containers, type) >= 0) Walk(file, pos + header, boxEnd, visit, depth + 1);
                pos = boxEnd;
            }
        }

        static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
    }
}
