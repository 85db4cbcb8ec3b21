// Stand-in for the Unity engine: the player loop, the input state and the IMGUI recorder that replace Unity's native runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.StandIn
{
    public static class PlayerLoop
    {
        static double s_lastFrame = -1;

        public static void RunFrame()
        {
            double now = Time.Clock.Elapsed.TotalSeconds;
            float dt = (float)(s_lastFrame < 0 ? now : now - s_lastFrame);
            s_lastFrame = now;
            dt = Math.Max(0f, Math.Min(dt, 0.1f));
            Time.unscaledTime = (float)now;
            // deltaTime and fixedDeltaTime both take the clamped frame time, and FixedUpdate runs
            // exactly once per frame, after Update. Unity runs FixedUpdate zero or more times per
            // frame at a fixed step, before Update.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            // No Start message is ever sent, whereas Unity calls Start once on each enabled
            // behaviour before its first Update.
            Phase("Update");
            Phase("FixedUpdate");
            Phase("LateUpdate");
            GuiRecorder.RunPass();
            InputState.EndFrame();
        }

        internal static bool Eligible(MonoBehaviour b)
            => !b.ue_destroyed && b.ue_awoken && b.enabled && b.ue_gameObject != null && b.ue_gameObject.activeInHierarchy;

        static void Phase(string message)
        {
            foreach (var b in MonoBehaviour.Snapshot())
                if (Eligible(b)) Object.SendMessageTo(b, message);
        }
    }

    public static class InputState
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<string, int> s_held = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> s_down = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Press(string name) => Hold(name, 1);
        public static void Hold(string name, int frames)
        {
            if (string.IsNullOrEmpty(name) || frames < 1) return;
            lock (s_lock) { s_held[name] = frames; s_down.Add(name); }
        }
        public static bool IsHeld(string name) { lock (s_lock) return name != null && s_held.ContainsKey(name); }
        public static bool IsDown(string name) { lock (s_lock) return name != null && s_down.Contains(name); }

        public static void EndFrame()
        {
            lock (s_lock)
            {
                s_down.Clear();
                foreach (var key in s_held.Keys.ToArray())
                {
                    int left = s_held[key] - 1;
                    if (left > 0) s_held[key] = left;
                    else s_held.Remove(key);
                }
            }
        }
    }

    public static class GuiRecorder
    {
        public sealed class Control
        {
            public int Index;
            public string Kind, Text, Tooltip, Value;
            public bool HasImage, Enabled;
            public Color Color;
        }

        sealed class Pending
        {
            public int Index;
            public string Kind, Text, Tooltip, Value, Verb;
            public bool Fallback, Seen, SeenEarlier, Done;
        }

        static readonly object s_lock = new object();
        static List<Control> s_current;
        static IReadOnlyList<Control> s_last = new Control[0];
        static readonly List<Pending> s_pending = new List<Pending>();
        static readonly List<Pending> s_incoming = new List<Pending>();

        public static IReadOnlyList<Control> LastPass { get { lock (s_lock) return s_last; } }

        // ---- the pass ----
        internal static void RunPass()
        {
            lock (s_lock) { s_pending.AddRange(s_incoming); s_incoming.Clear(); }
            s_current = new List<Control>();
            GUILayoutUtility.s_nextY = 0f;
            try
            {
                foreach (var b in MonoBehaviour.Snapshot())
                {
                    if (!PlayerLoop.Eligible(b) || Object.FindMessage(b.GetType(), "OnGUI") == null) continue;
                    GUI.enabled = true; GUI.color = Color.white; GUI.changed = false; GUI.skin = null;
                    // Each OnGUI gets a single Repaint event per frame. Unity calls OnGUI for a
                    // Layout and a Repaint event, and again for each input event.
                    Event.current = new Event { type = EventType.Repaint };
                    Object.SendMessageTo(b, "OnGUI");
                }
            }
            finally
            {
                Event.current = null;
                var done = s_current;
                s_current = null;
                lock (s_lock) s_last = done.ToArray();
                foreach (var p in s_pending)
                {
                    if (p.Done) continue;
                    if (p.Seen && !p.Fallback) { p.Fallback = true; p.Seen = p.SeenEarlier = false; continue; }
                    p.Done = true;
                    Console.Out.WriteLine(p.Verb + ": no such control");
                }
                s_pending.RemoveAll(p => p.Done);
            }
        }

        internal static Control Record(string kind, string text, string tooltip, Texture image, string value)
        {
            var c = new Control
            {
                Kind = kind, Text = text ?? "", Tooltip = tooltip ?? "", Value = value ?? "",
                HasImage = image, Enabled = GUI.enabled, Color = GUI.color,
            };
            if (s_current != null) { c.Index = s_current.Count; s_current.Add(c); }
            else c.Index = -1;
            return c;
        }
        internal static Control Record(string kind, GUIContent content) => Record(kind, content?.text, content?.tooltip, content?.image, null);

        // Finds the pending click/set aimed at this control: same index with the same kind, text and tooltip, else the first such control.
        static Pending Take(Control c)
        {
            if (c.Index < 0) return null;
            foreach (var p in s_pending)
            {
                if (p.Done || p.Kind != c.Kind || p.Text != c.Text || p.Tooltip != c.Tooltip) continue;
                p.Seen = true;
                if (!(p.Fallback || c.Index == p.Index || (c.Index > p.Index && !p.SeenEarlier)))
                {
                    if (c.Index < p.Index) p.SeenEarlier = true;
                    continue;
                }
                p.Done = true;
                if (c.Enabled) return p;
                Console.Out.WriteLine(p.Verb + ": control is disabled");
                return null;
            }
            return null;
        }

        internal static bool Button(string text, string tooltip, Texture image)
        {
            var c = Record("button", text, tooltip, image, null);
            // A queued click makes the button return true during this Repaint pass. In Unity,
            // GUI.Button reports a click only while handling a mouse event, not on Repaint.
            if (Take(c) == null) return false;
            GUI.changed = true;
            return true;
        }
        internal static bool Button(GUIContent content) => Button(content?.text, content?.tooltip, content?.image);

        internal static bool Toggle(bool value, string text)
        {
            var c = Record("toggle", text, null, null, null);
            if (Take(c) != null) { value = !value; GUI.changed = true; }
            c.Value = value ? "on" : "off";
            return value;
        }

        internal static string TextField(string text)
        {
            var c = Record("field", null, null, null, null);
            var p = Take(c);
            if (p != null)
            {
                if (p.Value != text) GUI.changed = true;
                text = p.Value;
            }
            c.Value = text ?? "";
            return text;
        }

        internal static float Slider(float value, float left, float right)
        {
            var c = Record("slider", null, null, null, null);
            var p = Take(c);
            if (p != null)
            {
                if (float.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    value = Mathf.Clamp(f, Math.Min(left, right), Math.Max(left, right));
                    GUI.changed = true;
                }
                else Console.Out.WriteLine("set: not a number: " + p.Value);
            }
            c.Value = F2(value) + " (" + F2(left) + ".." + F2(right) + ")";
            return value;
        }

        static string F2(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

        // ---- driver API ----
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var c in LastPass)
            {
                sb.Append('[').Append(c.Index).Append("] ").Append(c.Kind);
                if (c.Text.Length > 0) sb.Append(" \"").Append(OneLine(c.Text)).Append('"');
                if (c.Tooltip.Length > 0) sb.Append(" tip=\"").Append(OneLine(c.Tooltip)).Append('"');
                if (c.HasImage) sb.Append(" img");
                if (c.Value.Length > 0) sb.Append(c.Kind == "field" ? " value=\"" + OneLine(c.Value) + "\"" : " " + c.Value);
                if (!c.Enabled) sb.Append(" disabled");
                if (c.Color.r != 1f || c.Color.g != 1f || c.Color.b != 1f || c.Color.a != 1f)
                    sb.Append(" color=").Append(F2(c.Color.r)).Append(',').Append(F2(c.Color.g)).Append(',').Append(F2(c.Color.b));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        static string OneLine(string s) => s.Replace("\r", "").Replace("\n", "\\n");

        public static bool Click(int index)
        {
            lock (s_lock)
            {
                if (index < 0 || index >= s_last.Count || (s_last[index].Kind != "button" && s_last[index].Kind != "toggle")) return false;
                Queue(s_last[index], "click", null);
                return true;
            }
        }

        public static bool Click(string text)
        {
            string t = (text ?? "").Trim();
            lock (s_lock)
            {
                foreach (var c in s_last)
                    if ((c.Kind == "button" || c.Kind == "toggle") && c.Enabled && (c.Text.Trim() == t || c.Tooltip.Trim() == t))
                    { Queue(c, "click", null); return true; }
                int label = -1;
                for (int i = 0; i < s_last.Count && label < 0; i++) if (s_last[i].Kind == "label" && s_last[i].Text.Trim() == t) label = i;
                for (int i = label - 1; i >= 0; i--)
                    if (s_last[i].Kind == "button") { Queue(s_last[i], "click", null); return true; }
                return false;
            }
        }

        public static bool Set(int index, string value)
        {
            lock (s_lock)
            {
                if (index < 0 || index >= s_last.Count || (s_last[index].Kind != "field" && s_last[index].Kind != "slider")) return false;
                Queue(s_last[index], "set", value ?? "");
                return true;
            }
        }

        public static bool Drawn(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var c in LastPass)
                if (c.Text.IndexOf(text, StringComparison.Ordinal) >= 0 || c.Tooltip.IndexOf(text, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        static void Queue(Control c, string verb, string value)
            => s_incoming.Add(new Pending { Index = c.Index, Kind = c.Kind, Text = c.Text, Tooltip = c.Tooltip, Value = value, Verb = verb });
    }
}
