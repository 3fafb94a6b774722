// Stand-in for Unity's IMGUI and player loop: each frame runs every live, enabled MonoBehaviour's
// Update and LateUpdate, then OnGUI once per key pressed (a KeyDown event) and once for the
// Repaint. GUI records what one Repaint drew: each label's text, screen rect (groups applied)
// and colour, and each filled rectangle, so the example can print the screen.
using System.Reflection;

namespace UnityEngine
{
    public enum EventType { KeyDown, Repaint, Used }

    public enum KeyCode { None, Escape, F, UpArrow, DownArrow, PageUp, PageDown, Home, End }

    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public enum TextClipping { Clip }

    public enum FontStyle { Normal, Bold }

    public sealed class Event
    {
        public static Event current { get; private set; }

        public EventType type { get; private set; }
        public KeyCode keyCode { get; private set; }

        public void Use() => type = EventType.Used;

        internal static void Begin(EventType type, KeyCode key = KeyCode.None) => current = new Event { type = type, keyCode = key };
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;

        internal string text { get; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            clipping = other.clipping;
            fontStyle = other.fontStyle;
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        internal GUIStyle() { }

        public int fontSize { get; set; } = 13;
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; private set; } = new();

        // A plain width estimate: wide (CJK) characters take the font size, others a little over half.
        public Vector2 CalcSize(GUIContent content) =>
            new(content.text.Sum(c => c >= 0x2E80 ? fontSize : fontSize * 0.55f), fontSize * 1.3f);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        internal readonly record struct Drawn(string Text, Rect Rect, Color Color);

        private static readonly Stack<Vector2> groups = new();

        // What the last Repaint drew, in draw order: labels carry text, filled rects carry none.
        internal static List<Drawn> LastRepaint { get; private set; } = new();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new();

        /// <summary>
        /// Unity clips whatever is drawn inside a group to the group's rect; here groups only shift
        /// the origin, so a recorded rect can extend past its group.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
            var origin = groups.Count == 0 ? Vector2.zero : groups.Peek();
            groups.Push(origin + new Vector2(position.x, position.y));
        }

        public static void EndGroup() => groups.Pop();

        /// <summary>
        /// Only the style's text colour is recorded, while Unity also multiplies text by GUI.color;
        /// GUI.depth is stored but never used to order behaviours.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(text, position, style.normal.textColor);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content.text, style);

        /// <summary>
        /// The image is ignored and only the GUI.color tint is recorded, whereas Unity draws the
        /// texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Record(null, position, color);

        private static void Record(string text, Rect position, Color tint)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var origin = groups.Count == 0 ? Vector2.zero : groups.Peek();
            LastRepaint.Add(new(text, new Rect(position.x + origin.x, position.y + origin.y, position.width, position.height), tint));
        }

        internal static void BeginRepaint()
        {
            LastRepaint = new();
            groups.Clear();
        }
    }

    // Runs the frames as Unity's player loop does.
    internal static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static void Add(MonoBehaviour behaviour)
        {
            if (ReferenceEquals(behaviour.Instance, behaviour) && !behaviours.Contains(behaviour)) behaviours.Add(behaviour);
        }

        /// <summary>
        /// Unity also sends a Layout event before each KeyDown and Repaint, and calls Awake,
        /// OnEnable and Start; here OnGUI sees only KeyDown and Repaint, and only Update,
        /// LateUpdate and OnGUI are ever sent.
        /// </summary>
        internal static void Frame(IEnumerable<KeyCode> keys)
        {
            Time.frameCount++;
            Send("Update");
            Send("LateUpdate");
            foreach (var key in keys)
            {
                Event.Begin(EventType.KeyDown, key);
                Send("OnGUI");
            }
            GUI.BeginRepaint();
            Event.Begin(EventType.Repaint);
            Send("OnGUI");
        }

        // Exceptions are printed and the loop goes on, as Unity logs them.
        private static void Send(string message)
        {
            behaviours.RemoveAll(b => b.Destroyed);
            foreach (var behaviour in behaviours.ToArray())
            {
                if (behaviour.Destroyed || !behaviour.isActiveAndEnabled) continue;
                var method = Message(behaviour.GetType(), message);
                try { method?.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"{behaviour.GetType().Name}.{message}: {e.InnerException}"); }
            }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return messages[(type, name)] = method;
        }
    }
}
