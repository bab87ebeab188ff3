// Stand-in for the Unity engine's Application, Screen, Debug and scene management: plain values and a log
// that the host or a test can read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        /// <summary>
        /// This and productName are fixed; Unity takes them from the player settings.
        /// </summary>
        public static string version => "0.0.0";
        public static string productName => "Stand-in";
        /// <summary>
        /// Always Linux, unlike Unity, which reports the platform it is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-data");
        public static string dataPath => AppContext.BaseDirectory;
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        /// <summary>
        /// Only raises quitting; unlike Unity, the process keeps running.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
        public static void OpenURL(string url) { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public static class Debug
    {
        /// <summary>Every line logged, for a host or test to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception e) => Write("Exception", e);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        private static void Write(string level, object message)
        {
            string line = "[" + level + "] " + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName ?? "";
        public bool IsValid() => sceneName != null;
        public bool isLoaded => sceneName != null;
        public static bool operator ==(Scene a, Scene b) => a.sceneName == b.sceneName;
        public static bool operator !=(Scene a, Scene b) => a.sceneName != b.sceneName;
        public bool Equals(Scene other) => this == other;
        public override bool Equals(object other) => other is Scene s && this == s;
        public override int GetHashCode() => (sceneName ?? "").GetHashCode();
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active = new Scene("main");
        public static Scene GetActiveScene() => active;
        /// <summary>Makes <paramref name="name"/> the active scene, as loading a scene would, and tells the listeners.</summary>
        public static void LoadScene(string name)
        {
            // Switches at once and destroys nothing, unlike Unity, which loads the scene on the
            // next frame and in Single mode destroys objects not kept with DontDestroyOnLoad.
            active = new Scene(name);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneValue = scene;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
    }
}
