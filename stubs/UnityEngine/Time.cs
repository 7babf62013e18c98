// Stand-in for Unity's Time (UnityEngine); EngineLoop advances it (realtimeSinceStartup counts the driver's time).
namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }
}
