// Stand-in for the game engine's (UnityEngine's) immediate-mode GUI: events, styles and the
// controls the mod draws. A control answers an event at its place on the screen, window and
// scroll offsets included; what the last Repaint drew is kept in GUI.Drawn for the host to show.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Used }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only the font style from the other style, whereas Unity's copy constructor copies
        /// all of the style's settings, including text colour and background.
        /// </summary>
        public GUIStyle(GUIStyle other) => fontStyle = other.fontStyle;
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle box { get; } = new();
    }

    /// <summary>A control drawn in the last Repaint, at its place on the screen.</summary>
    public sealed class DrawnControl
    {
        public string kind, text, value;
        public Rect rect;
        /// <summary>False where a window or scroll view clips it away.</summary>
        public bool visible;
    }

    public static class GUI
    {
        public static readonly List<DrawnControl> Drawn = new();
        internal static Vector2 pressedAt;
        private static Vector2 _origin;
        private static Rect _clip = new(0f, 0f, Screen.width, Screen.height);
        private static readonly Stack<(Vector2, Rect)> Spaces = new();

        public static GUISkin skin { get; } = new();

        private static Event Current => Event.current;
        private static Rect OnScreen(Rect r) => new(r.x + _origin.x, r.y + _origin.y, r.width, r.height);
        private static bool Hit(Rect r, Vector2 point) => OnScreen(r).Contains(point) && _clip.Contains(point);

        private static void Record(string kind, Rect r, string text, string value = null)
        {
            if (Current.type != EventType.Repaint) return;
            Rect s = OnScreen(r);
            bool visible = _clip.Contains(new Vector2(s.x + s.width / 2f, s.y + s.height / 2f));
            Drawn.Add(new DrawnControl { kind = kind, text = text, value = value, rect = s, visible = visible });
        }

        /// <summary>A click: pressed and released on the same control.</summary>
        private static bool Clicked(Rect r)
        {
            if (Current.type != EventType.MouseUp || !Hit(r, Current.mousePosition) || !Hit(r, pressedAt)) return false;
            Current.Use();
            return true;
        }

        private static void Enter(Rect screen, Vector2 origin)
        {
            Spaces.Push((_origin, _clip));
            _origin = origin;
            float x = Math.Max(screen.x, _clip.x), y = Math.Max(screen.y, _clip.y);
            _clip = new Rect(x, y, Math.Max(0f, Math.Min(screen.x + screen.width, _clip.x + _clip.width) - x),
                Math.Max(0f, Math.Min(screen.y + screen.height, _clip.y + _clip.height) - y));
        }

        private static void Leave() => (_origin, _clip) = Spaces.Pop();

        public static void Label(Rect position, string text) => Record("label", position, text);
        /// <summary>
        /// The style argument is ignored, so a styled label is recorded just like a plain one;
        /// Unity draws the text with the given style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        /// <summary>
        /// Has an empty body, so a box is never drawn or added to GUI.Drawn, unlike Unity, which
        /// draws a box with its text.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) { }

        public static bool Button(Rect position, string text)
        {
            Record("button", position, text);
            return Clicked(position);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("toggle", position, text, value ? "on" : "off");
            return Clicked(position) ? !value : value;
        }

        /// <summary>A press on the slider, or a drag that began on it, sets the value under the pointer.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("slider", position, null, FormattableString.Invariant($"{value:0.###} ({leftValue:0.###} to {rightValue:0.###})"));
            bool press = Current.type == EventType.MouseDown && Hit(position, Current.mousePosition);
            if (!press && !(Current.type == EventType.MouseDrag && Hit(position, pressedAt))) return value;
            Rect s = OnScreen(position);
            Current.Use();
            return leftValue + (rightValue - leftValue) * Mathf.Clamp01((Current.mousePosition.x - s.x) / s.width);
        }

        public delegate void WindowFunction(int id);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Rect s = OnScreen(clientRect);
            Record("window", clientRect, text);
            Enter(s, s.position);
            try { func(id); } finally { Leave(); }
            return clientRect;
        }

        /// <summary>The wheel over the view scrolls it, within the content's height.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            if (Current.type == EventType.ScrollWheel && Hit(position, Current.mousePosition))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + Current.delta.y, 0f, Math.Max(0f, viewRect.height - position.height));
                Current.Use();
            }
            Rect s = OnScreen(position);
            Enter(s, s.position - scrollPosition + viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => Leave();
    }
}
