// Stand-in for the engine's immediate-mode GUI (IMGUI) and its EventSystem. GUI keeps what each frame draws,
// with its rect, so the host can print the screen; Button returns true on the frame the host clicks its label.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax => x + width;
        public float yMax => y + height;
        public override string ToString() => "(x:" + x.ToString("0.0") + ", y:" + y.ToString("0.0") + ", width:" + width.ToString("0.0") + ", height:" + height.ToString("0.0") + ")";
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13 };
    }

    /// <summary>Engine side: one thing drawn in a frame. Kind is fill, label or button.</summary>
    public sealed record Drawing(string Kind, Rect Rect, string Text)
    {
        public override string ToString() => Kind.PadRight(6) + " " + Rect + " " + Text;
    }

    public static class GUI
    {
        /// <summary>Engine side: what the current frame has drawn, in order.</summary>
        public static readonly List<Drawing> Drawn = new List<Drawing>();
        /// <summary>Engine side: the host clicks, in this frame, the first button whose label contains this text.</summary>
        public static string Click;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new Drawing("label", position, text));

        public static bool Button(Rect position, string text)
        {
            Drawn.Add(new Drawing("button", position, text));
            if (string.IsNullOrEmpty(Click) || text == null || !text.Contains(Click)) return false;
            Click = null;
            return true;
        }

        /// <summary>Draws the texture over the rect, tinted with the colour, its corners rounded by borderRadius.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            if (image == null) return;
            Drawn.Add(new Drawing("fill", position, color + " radius " + borderRadius));
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Sends mouse and keyboard events to the game's own UI while it is enabled.</summary>
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current => FindObjectOfType<EventSystem>();
    }
}
