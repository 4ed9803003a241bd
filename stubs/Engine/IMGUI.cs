// Stand-in for the engine's immediate-mode GUI (UnityEngine): GUI.Label records what it would
// draw, for the host to print; GUIStyle.CalcSize measures plainly from text length and font size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Layout = 8, Repaint = 7 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = new(0f, 0f, 0f, 1f);
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// Unity's new GUIStyle starts with fontSize 0, meaning the font's own size; this stub
        /// starts at 13.
        /// </summary>
        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public GUIStyleState normal { get; set; } = new();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>Half the font size a character, 1.25 times the font size high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content) => new(
            (content.text ?? "").Length * fontSize * 0.5f + padding.left + padding.right,
            fontSize * 1.25f + padding.top + padding.bottom);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new() { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        /// <summary>What a label drew this frame.</summary>
        public readonly struct DrawnLabel
        {
            public readonly Rect Rect;
            public readonly string Text;
            public readonly Color Color;
            public DrawnLabel(Rect rect, string text, Color color) { Rect = rect; Text = text; Color = color; }
        }

        public static readonly List<DrawnLabel> Drawn = new();
        public static GUISkin skin { get; set; } = new();

        /// <summary>
        /// Records the label on every call whatever Event.current is, where Unity draws only during
        /// Repaint events.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            Drawn.Add(new DrawnLabel(position, content.text, style.normal.textColor));

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
    }
}
