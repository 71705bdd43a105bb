/*
 * Stand-in for Unity's immediate-mode GUI, written for the add-ons here: nothing is drawn, but
 * each Label and Box records its text in Engine.ScreenText, and each DrawTexture its rect and
 * GUI.color in Engine.ScreenTextures, so the host can print the screen.
 */
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle { alignment = TextAnchor.UpperCenter }, button = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect r, string text) { Record(text); }
        public static void Label(Rect r, string text, GUIStyle style) { Record(text); }
        public static void Box(Rect r, string text) { Record(text); }
        public static void Box(Rect r, string text, GUIStyle style) { Record(text); }
        public static void DrawTexture(Rect r, Texture t) { Engine.ScreenTextures.Add(new System.Collections.Generic.KeyValuePair<Rect, Color>(r, color)); }

        private static void Record(string text) { if (!string.IsNullOrEmpty(text)) Engine.ScreenText.Add(text); }
    }
}
