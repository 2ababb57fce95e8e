// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event), uGUI (UnityEngine.UI,
// UnityEngine.Events) and TextMeshPro (TMPro). It draws no pixels: each IMGUI control adds a line of
// text to the frame's screen (GUILayout.Screen), and the host stands in for the player's mouse by
// queueing a press of a button or toggle by its text, or a slider value, which the next OnGUI pass
// returns. A uGUI Button is "clicked" with onClick.Invoke().
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { Repaint, Layout }

    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool wordWrap;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            // padding is shared with other rather than copied, so changing one style's padding
            // changes both; Unity's copy constructor gives the new style its own offsets.
            font = other.font; fontSize = other.fontSize; padding = other.padding; wordWrap = other.wordWrap;
            alignment = other.alignment; fontStyle = other.fontStyle;
            normal = other.normal.Copy(); onNormal = other.onNormal.Copy(); hover = other.hover.Copy();
        }

        /// <summary>
        /// Each read gives a fresh style, so changes made to it are not kept; Unity returns one
        /// shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(), verticalScrollbar = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        private class Input
        {
            public string Text, After;
            public float? Value;
            public bool Armed;
        }

        private static readonly List<Input> queued = new List<Input>();

        /// <summary>The lines the last OnGUI pass drew.</summary>
        public static readonly List<string> Screen = new List<string>();

        /// <summary>Queues a press of the next button or toggle whose text is text, drawn after a label
        /// containing after (any label when after is null).</summary>
        public static void Press(string text, string after = null) => queued.Add(new Input { Text = Norm(text), After = after, Armed = after == null });

        /// <summary>Queues a value for the next slider drawn after a label containing label.</summary>
        public static void Slide(string label, float value) => queued.Add(new Input { After = label, Value = value });

        /// <summary>Starts a pass: clears the screen. Inputs not taken by the pass are dropped at its end.</summary>
        internal static void BeginPass() => Screen.Clear();
        internal static void EndPass() => queued.Clear();

        private static string Norm(string s) => s.Trim().TrimEnd('*').Trim();

        private static Input Take(string text, bool slider)
        {
            Input hit = queued.Find(i => i.Armed && (slider ? i.Value.HasValue : i.Text == Norm(text)));
            if (hit != null) queued.Remove(hit);
            return hit;
        }

        /// <summary>
        /// These options carry no value, so a width given here never reaches layout; in Unity each
        /// option keeps its kind and value.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        /// <summary>
        /// The window function runs once, within the same pass, and the rect comes back as given;
        /// Unity calls it on each layout and repaint event and returns the rect fitted to the
        /// window's content.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Screen.Add("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Screen.Add(text);
            foreach (Input i in queued) if (i.After != null && text.Contains(i.After)) i.Armed = true;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Screen.Add("[" + text + "]" + (GUI.enabled ? string.Empty : " (off)"));
            return GUI.enabled && Take(text, false) != null;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Screen.Add((value ? "[x]" : "[ ]") + text);
            return GUI.enabled && Take(text, false) != null ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Screen.Add("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + " in " + leftValue.ToString(CultureInfo.InvariantCulture) + ".." + rightValue.ToString(CultureInfo.InvariantCulture) + ">");
            Input i = GUI.enabled ? Take(null, true) : null;
            return i != null ? Mathf.Clamp(i.Value.Value, leftValue, rightValue) : value;
        }

        /// <summary>
        /// The position comes back as passed, so nothing ever scrolls; Unity returns the position
        /// moved by the player's scrolling. The group calls below place nothing.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color highlightedColor, selectedColor;
    }

    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform viewport;
    }

    public class GraphicRaycaster : EventSystems.UIBehaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, TopRight }
    public enum TextWrappingModes { Normal, NoWrap }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = string.Empty;
        public bool enableAutoSizing;
        public float fontSize = 16f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
    }
}
