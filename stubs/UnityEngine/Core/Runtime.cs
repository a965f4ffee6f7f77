// Stand-in for Unity's Time, Application, Debug, Screen, Cursor, SystemInfo and the script attributes.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastReal;
        static float scale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => scale;
            set => scale = Mathf.Max(0f, value);
        }

        internal static void Advance()
        {
            double now = realtimeSinceStartupAsDouble;
            float real = frameCount == 0 ? 0.02f : (float)Math.Min(now - lastReal, 1.0 / 3.0);
            lastReal = now;
            frameCount++;
            unscaledDeltaTime = real;
            unscaledTime += real;
            deltaTime = real * scale;
            time += deltaTime;
        }

        internal static void EndFrame() { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static string CompanyName = "DefaultCompany";
        internal static string ProductName = "Lanratix";
        internal static string PersistentPath = Path.Combine(Path.GetTempPath(), "Lanratix");
        internal static string DataPathValue = Directory.GetCurrentDirectory();
        internal static string StreamingPath = Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");
        internal static string VersionValue = "1.0";
        internal static bool BatchMode;

        public static string companyName => CompanyName;
        public static string persistentDataPath => PersistentPath;
        public static string dataPath => DataPathValue;
        public static string streamingAssetsPath => StreamingPath;
        public static string version => VersionValue;
        /// <summary>
        /// A fixed string in this stub; Unity reports the version of the engine that runs the
        /// player.
        /// </summary>
        public static string unityVersion => "6000.7.0f1";
        public static bool isBatchMode => BatchMode;
        public static bool isEditor => false;
        /// <summary>
        /// Always true here, whereas Unity's isFocused follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            Engine.ExitCode = exitCode;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) return;
            try
            {
                handler(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("[Exception] in logMessageReceived: " + e);
            }
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object gate = new object();

        static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                Console.Out.WriteLine(prefix + message);
                if (type == LogType.Exception) Console.Out.WriteLine(stackTrace);
                Console.Out.Flush();
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        /// <summary>
        /// Log and LogWarning hand logMessageReceived an empty stack trace in this stub, while
        /// Unity by default passes the caller's stack trace for these log types as well.
        /// </summary>
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);

        internal static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    }

    public static class Screen
    {
        internal static int Width = 1920, Height = 1080;
        public static int width => Width;
        public static int height => Height;
        /// <summary>
        /// Always the whole screen here; Unity narrows the safe area on devices with notches or
        /// rounded corners.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, Width, Height);
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        // A player has a graphics device (the renderer here draws nothing); the player sets Null for -nographics.
        internal static Rendering.GraphicsDeviceType GraphicsDevice = Rendering.GraphicsDeviceType.Vulkan;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => GraphicsDevice;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    /// <summary>
    /// Unity's enum also has AfterAssembliesLoaded, BeforeSplashScreen and SubsystemRegistration;
    /// this stub offers only the two scene load points.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        /// <summary>
        /// Only one required type can be given here, and m_Type1 is never set; Unity's attribute
        /// also has constructors that take two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }
}
