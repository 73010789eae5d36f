// Stand-in for the Unity engine and uGUI (not Unity's code): text and its measures. There is no
// real font here: every character is 0.5 x fontSize wide and a line is 1.15 x fontSize tall, with
// rich-text tags left out of the count and lines wrapped at word breaks.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow,
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public struct TextGenerationSettings
    {
        public HorizontalWrapMode horizontalOverflow;
        internal int fontSize;
        internal bool richText;
        internal Vector2 generationExtents;
    }

    public class TextGenerator
    {
        internal const float CharWidth = 0.5f;      // times the font size
        internal const float LineHeight = 1.15f;    // times the font size

        private static readonly Regex Tags = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>");

        private readonly UI.Text owner;
        private int lastLineCount;

        internal TextGenerator(UI.Text owner)
        {
            this.owner = owner;
        }

        /// <summary>Lines of the owner's text as laid out in its rect, else of the last measure.</summary>
        public int lineCount
        {
            get
            {
                if (owner == null) return lastLineCount;
                return Layout(owner.text, owner.GetGenerationSettings(new Vector2(owner.GetPixelAdjustedRect().width, 0f))).Count;
            }
        }

        /// <summary>Width of the widest line.</summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float widest = 0f;
            foreach (string line in Layout(str, settings))
                widest = Math.Max(widest, line.TrimEnd().Length * CharWidth * settings.fontSize);
            return widest;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            return Layout(str, settings).Count * LineHeight * settings.fontSize;
        }

        // The lines str breaks into: at each '\n', and at word breaks past the extent's width when wrapping.
        internal List<string> Layout(string str, TextGenerationSettings settings)
        {
            string text = str ?? "";
            if (settings.richText) text = Tags.Replace(text, "");
            text = text.Replace("\r", "");
            var lines = new List<string>();
            if (text.Length > 0)
            {
                float charWidth = Math.Max(1f, CharWidth * settings.fontSize);
                bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f;
                int maxChars = wrap ? Math.Max(1, (int)Math.Floor(settings.generationExtents.x / charWidth + 1e-4)) : int.MaxValue;
                foreach (string paragraph in text.Split('\n')) Wrap(paragraph, maxChars, lines);
            }
            lastLineCount = lines.Count;
            return lines;
        }

        private static void Wrap(string paragraph, int maxChars, List<string> lines)
        {
            if (paragraph.Length <= maxChars)
            {
                lines.Add(paragraph);
                return;
            }
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string w = word;
                string candidate = line.Length == 0 ? w : line + " " + w;
                if (candidate.Length <= maxChars)
                {
                    line = candidate;
                    continue;
                }
                if (line.Length > 0) lines.Add(line);
                // A word longer than a whole line is cut where the line ends.
                while (w.Length > maxChars)
                {
                    lines.Add(w.Substring(0, maxChars));
                    w = w.Substring(maxChars);
                }
                line = w;
            }
            lines.Add(line);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string textValue = "";
        private int fontSizeValue = 14;
        private TextGenerator generator;
        private TextGenerator layoutGenerator;

        internal Text()
        {
        }

        public virtual string text
        {
            get { return textValue; }
            set
            {
                string v = value ?? "";
                if (v == textValue) return;
                textValue = v;
                SetVerticesDirty();
            }
        }

        public Font font { get; set; }

        public int fontSize
        {
            get { return fontSizeValue; }
            set
            {
                if (value == fontSizeValue) return;
                fontSizeValue = value;
                SetVerticesDirty();
            }
        }

        public FontStyle fontStyle { get; set; }
        public bool supportRichText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>Canvas units are generator pixels here.</summary>
        public float pixelsPerUnit
        {
            get { return 1f; }
        }

        /// <summary>Width of the text on unwrapped lines.</summary>
        public virtual float preferredWidth
        {
            get { return cachedTextGeneratorForLayout.GetPreferredWidth(textValue, GetGenerationSettings(Vector2.zero)); }
        }

        /// <summary>Height of the text, wrapped at the rect's width when horizontalOverflow is Wrap.</summary>
        public virtual float preferredHeight
        {
            get
            {
                var settings = GetGenerationSettings(new Vector2(GetPixelAdjustedRect().width, 0f));
                return cachedTextGeneratorForLayout.GetPreferredHeight(textValue, settings);
            }
        }

        public TextGenerator cachedTextGenerator
        {
            get { return generator ?? (generator = new TextGenerator(this)); }
        }

        public TextGenerator cachedTextGeneratorForLayout
        {
            get { return layoutGenerator ?? (layoutGenerator = new TextGenerator(null)); }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                horizontalOverflow = horizontalOverflow,
                fontSize = fontSizeValue,
                richText = supportRichText,
                generationExtents = extents,
            };
        }
    }
}
