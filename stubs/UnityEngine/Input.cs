// Stand-in for the Unity engine: Time, Screen, Input and Event (driven by UnityEngine.StandIn.PlayerLoop and InputState).
using System.Diagnostics;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputState.IsHeld(key.ToString());
        public static bool GetKeyDown(KeyCode key) => InputState.IsDown(key.ToString());
        /// <summary>
        /// Gives only 0 or 1 from whether the named key is held, never the negative or smoothed
        /// values that Unity's input axes return.
        /// </summary>
        public static float GetAxis(string axisName) => InputState.IsHeld(axisName) ? 1f : 0f;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; } = new Vector2(-1000f, -1000f);
        public Vector2 delta { get; set; }
        public bool control { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }
}
