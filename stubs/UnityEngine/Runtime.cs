// Stand-in for Unity's runtime services (Time, Screen, Application) and the runner's frame stepping (UnityEngine.StandIn).
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    // The runner's handle on the stand-in engine: step frames here, drive GUI (Imgui.cs), input (Input.cs),
    // rendering callbacks (Rendering.cs) and the active scene (Scenes.cs).
    public static partial class StandIn
    {
        // Advances the clocks by dt seconds and clears this-frame input flags (key/button presses, mouse delta, wheel).
        public static void StepFrame(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            EndInputFrame();
        }
        static partial void EndInputFrame();
    }
}
