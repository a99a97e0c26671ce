// Stands in for the Unity engine: UI Text and the text generator, with approximate metrics (glyph widths by character class, line height 1.25 x size).
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public FontStyle fontStyle;
        public float scaleFactor;
        public bool richText, resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
    }

    // Sizes in pixels: units times the settings' scale factor.
    public class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float w = 0f;
            foreach (var line in Visible(str, settings).Split('\n')) w = Mathf.Max(w, Width(line, settings));
            return w * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            string s = Visible(str, settings);
            if (s.Length == 0) return 0f;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap;
            int lines = 0;
            foreach (var para in s.Split('\n')) lines += wrap ? Lines(para, settings.generationExtents.x, settings) : 1;
            return lines * settings.fontSize * 1.25f * Scale(settings);
        }

        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0 ? s.scaleFactor : 1f;
        static string Visible(string s, TextGenerationSettings settings) => settings.richText ? Regex.Replace(s ?? "", "</?(b|i|color|size|material|quad)(=[^>]*)?>", "") : s ?? "";

        static float Width(string s, TextGenerationSettings settings)
        {
            float w = 0f;
            foreach (char c in s) w += Advance(c);
            bool bold = settings.fontStyle == FontStyle.Bold || settings.fontStyle == FontStyle.BoldAndItalic;
            return w * settings.fontSize * (bold ? 1.05f : 1f);
        }

        // Advance in ems, by kind of character.
        static float Advance(char c) =>
            c == ' ' ? 0.27f : "iljtfr.,:;!|'".IndexOf(c) >= 0 ? 0.3f : c == 'm' || c == 'w' || c == 'M' || c == 'W' ? 0.8f
            : char.IsUpper(c) ? 0.64f : char.IsDigit(c) ? 0.56f : c >= 0x2E80 ? 1f : 0.52f;

        // Greedy word wrap at width; a word wider than a line breaks between characters.
        static int Lines(string para, float width, TextGenerationSettings settings)
        {
            int lines = 1;
            float x = 0f, space = Width(" ", settings);
            foreach (var word in para.Split(' '))
            {
                float w = Width(word, settings);
                if (x > 0f && x + space + w <= width) { x += space + w; continue; }
                if (x > 0f) { lines++; x = 0f; }
                foreach (char c in word)
                {
                    float a = Width(c.ToString(), settings);
                    if (x > 0f && x + a > width) { lines++; x = 0f; }
                    x += a;
                }
            }
            return lines;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        string _text = "";
        /// <summary>
        /// Setting text only stores it here, whereas Unity's Text also marks its vertices and
        /// layout dirty so that they rebuild.
        /// </summary>
        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public TextGenerator cachedTextGeneratorForLayout { get; } = new TextGenerator();

        public float pixelsPerUnit { get { var c = canvas; return c != null ? c.scaleFactor : 1f; } }
        public float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(_text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(_text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0f))) / pixelsPerUnit;

        /// <summary>
        /// Only these fields are filled here. Unity's GetGenerationSettings also passes the font,
        /// color, alignment, line spacing and best-fit size range, and none of these affect the
        /// sizes this stub's generator returns.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            fontSize = fontSize, fontStyle = fontStyle, scaleFactor = pixelsPerUnit,
            richText = supportRichText, resizeTextForBestFit = resizeTextForBestFit,
            horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow, generationExtents = extents,
        };
    }
}
