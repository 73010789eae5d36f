// Stand-in for the Unity engine (not Unity's code): the immediate-mode GUI. Labels drawn in
// OnGUI are collected as text for the console player's screen.
namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin skinField;

        public static GUISkin skin
        {
            get
            {
                if (skinField == null) skinField = new GUISkin();
                return skinField;
            }
        }

        /// <summary>
        /// Position and style are ignored here, unlike Unity, which draws the text inside that
        /// rectangle with that style; only the text reaches Engine.GuiLabel.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Engine.GuiLabel(text);
        }
    }

    public class GUISkin : Object
    {
        private readonly GUIStyle labelStyle = new GUIStyle();

        internal GUISkin()
        {
        }

        public GUIStyle label
        {
            get { return labelStyle; }
        }
    }

    public class GUIStyle
    {
        private readonly GUIStyleState normalState = new GUIStyleState();

        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            richText = other.richText;
            alignment = other.alignment;
            normalState.textColor = other.normalState.textColor;
        }

        public int fontSize { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }

        public GUIStyleState normal
        {
            get { return normalState; }
        }
    }

    public class GUIStyleState
    {
        internal GUIStyleState()
        {
        }

        public Color textColor { get; set; } = Color.black;
    }
}
