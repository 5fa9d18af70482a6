// Part of the stand-in for Unity's UI package, not Unity: text layout with ONE fixed metrics model, the same on every
// machine. Every character advances half its font size; a line is 1.15 times the largest font size on it, and further
// lines step by that times lineSpacing. Wrapping breaks at spaces (a word wider than the line breaks between letters);
// best fit takes the largest size from resizeTextMaxSize down to resizeTextMinSize whose layout fits the extents.
// Layout is in pixels: unit sizes times settings.scaleFactor.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct TextGenerationSettings : IEquatable<TextGenerationSettings>
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;

        public bool Equals(TextGenerationSettings other)
        {
            return font == other.font && color == other.color && fontSize == other.fontSize && lineSpacing == other.lineSpacing
                && richText == other.richText && scaleFactor == other.scaleFactor && fontStyle == other.fontStyle
                && textAnchor == other.textAnchor && alignByGeometry == other.alignByGeometry
                && resizeTextForBestFit == other.resizeTextForBestFit && resizeTextMinSize == other.resizeTextMinSize
                && resizeTextMaxSize == other.resizeTextMaxSize && updateBounds == other.updateBounds
                && verticalOverflow == other.verticalOverflow && horizontalOverflow == other.horizontalOverflow
                && generationExtents == other.generationExtents && pivot == other.pivot && generateOutOfBounds == other.generateOutOfBounds;
        }

        public override bool Equals(object obj) { return obj is TextGenerationSettings && Equals((TextGenerationSettings)obj); }

        public override int GetHashCode() { return fontSize ^ (int)textAnchor ^ generationExtents.GetHashCode(); }
    }

    public sealed class TextGenerator
    {
        public const float AdvancePerSize = 0.5f;
        public const float LineHeightPerSize = 1.15f;

        private struct Glyph { public char c; public float size; }

        private sealed class Line
        {
            public readonly List<Glyph> glyphs = new List<Glyph>();
            public float width;
            public float maxSize;
        }

        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private string m_LastString;
        private TextGenerationSettings m_LastSettings;
        private bool m_HasGenerated;
        private int m_LineCount;
        private int m_FontSizeUsedForBestFit;
        private Rect m_Extents;

        public TextGenerator() { }

        public IList<UIVertex> verts { get { return m_Verts; } }

        public int lineCount { get { return m_LineCount; } }

        public int fontSizeUsedForBestFit { get { return m_FontSizeUsedForBestFit; } }

        public Rect rectExtents { get { return m_Extents; } }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            if (str == null) str = string.Empty;
            if (m_HasGenerated && str == m_LastString && settings.Equals(m_LastSettings)) return true;
            m_LastString = str;
            m_LastSettings = settings;
            m_HasGenerated = true;
            Generate(str, settings);
            // This stub returns true on every call, where Unity's result reports whether
            // generation succeeded.
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.updateBounds = true;
            Populate(str, settings);
            return rectExtents.width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.updateBounds = true;
            Populate(str, settings);
            return rectExtents.height;
        }

        // The characters to draw, with rich-text tags (b, i, color, size, material) taken out; a size tag sets the size.
        private static List<Glyph> Parse(string str, float size, float scale, bool richText)
        {
            List<Glyph> glyphs = new List<Glyph>(str.Length);
            Stack<float> sizes = new Stack<float>();
            float current = size;
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (richText && c == '<')
                {
                    int close = str.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = str.Substring(i + 1, close - i - 1);
                        bool closing = tag.StartsWith("/", StringComparison.Ordinal);
                        string name = (closing ? tag.Substring(1) : tag).Split('=')[0].Trim().ToLowerInvariant();
                        // A quad tag is stripped and nothing is drawn for it, whereas Unity leaves
                        // an image quad in its place.
                        if (name == "b" || name == "i" || name == "color" || name == "size" || name == "material" || name == "quad")
                        {
                            if (name == "size")
                            {
                                if (closing) current = sizes.Count > 0 ? sizes.Pop() : size;
                                else
                                {
                                    int eq = tag.IndexOf('=');
                                    float value;
                                    sizes.Push(current);
                                    if (eq >= 0 && float.TryParse(tag.Substring(eq + 1).Trim().Trim('"'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                                        current = value * scale;
                                }
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                glyphs.Add(new Glyph { c = c, size = current });
            }
            return glyphs;
        }

        private static float Advance(Glyph g) { return g.c == '\n' ? 0f : g.size * AdvancePerSize; }

        private static List<Line> Layout(List<Glyph> glyphs, float baseSize, bool wrap, float maxWidth)
        {
            List<Line> lines = new List<Line>();
            Line line = new Line();
            int i = 0;
            while (i < glyphs.Count)
            {
                Glyph g = glyphs[i];
                if (g.c == '\n') { lines.Add(line); line = new Line(); i++; continue; }
                if (!wrap || g.c == ' ')
                {
                    line.glyphs.Add(g); line.width += Advance(g); i++;
                    continue;
                }
                // A word: the run of characters up to the next space or newline.
                int end = i;
                float wordWidth = 0f;
                while (end < glyphs.Count && glyphs[end].c != ' ' && glyphs[end].c != '\n') { wordWidth += Advance(glyphs[end]); end++; }
                if (line.glyphs.Count > 0 && line.width + wordWidth > maxWidth + 0.001f)
                {
                    // The word goes to a new line; spaces at the break are dropped.
                    while (line.glyphs.Count > 0 && line.glyphs[line.glyphs.Count - 1].c == ' ') { line.width -= Advance(line.glyphs[line.glyphs.Count - 1]); line.glyphs.RemoveAt(line.glyphs.Count - 1); }
                    lines.Add(line); line = new Line();
                }
                for (int k = i; k < end; k++)
                {
                    Glyph w = glyphs[k];
                    if (line.glyphs.Count > 0 && line.width + Advance(w) > maxWidth + 0.001f && wordWidth > maxWidth + 0.001f)
                    {
                        lines.Add(line); line = new Line();
                    }
                    line.glyphs.Add(w); line.width += Advance(w);
                }
                i = end;
                // Spaces after a word that would start the next line are skipped.
                if (wrap)
                {
                    int j = i;
                    float spaces = 0f;
                    while (j < glyphs.Count && glyphs[j].c == ' ') { spaces += Advance(glyphs[j]); j++; }
                    if (j > i && line.width + spaces > maxWidth + 0.001f && j < glyphs.Count && glyphs[j].c != '\n') { lines.Add(line); line = new Line(); i = j; }
                }
            }
            lines.Add(line);
            foreach (Line l in lines)
            {
                l.maxSize = baseSize;
                bool any = false;
                foreach (Glyph g in l.glyphs) { if (!any || g.size > l.maxSize) l.maxSize = g.size; any = true; }
            }
            return lines;
        }

        private static float BlockHeight(List<Line> lines, int count, float lineSpacing)
        {
            float h = 0f;
            for (int i = 0; i < count; i++) h += lines[i].maxSize * LineHeightPerSize * (i == 0 ? 1f : lineSpacing);
            return h;
        }

        private static float MaxWidth(List<Line> lines, int count)
        {
            float w = 0f;
            for (int i = 0; i < count; i++) w = Mathf.Max(w, lines[i].width);
            return w;
        }

        private void Generate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            if (settings.font == null)
            {
                // Without a font nothing is generated, as in Unity.
                m_LineCount = 0; m_FontSizeUsedForBestFit = 0; m_Extents = new Rect(0f, 0f, 0f, 0f);
                return;
            }
            float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            Vector2 extents = new Vector2(settings.generationExtents.x * scale, settings.generationExtents.y * scale);
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap;
            float lineSpacing = settings.lineSpacing;

            int unitSize = settings.fontSize;
            if (settings.resizeTextForBestFit && extents.x > 0f && extents.y > 0f)
            {
                unitSize = settings.resizeTextMinSize;
                for (int size = settings.resizeTextMaxSize; size >= settings.resizeTextMinSize; size--)
                {
                    List<Line> trial = Layout(Parse(str, size * scale, scale, settings.richText), size * scale, wrap, extents.x);
                    bool wordsFit = !wrap || MaxWidth(trial, trial.Count) <= extents.x + 0.001f;
                    if (wordsFit && BlockHeight(trial, trial.Count, lineSpacing) <= extents.y + 0.001f) { unitSize = size; break; }
                }
            }
            float pixelSize = unitSize * scale;
            m_FontSizeUsedForBestFit = Mathf.FloorToInt(pixelSize);

            List<Glyph> glyphs = Parse(str, pixelSize, scale, settings.richText);
            List<Line> lines = Layout(glyphs, pixelSize, wrap, extents.x);
            int kept = lines.Count;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate)
            {
                kept = 0;
                while (kept < lines.Count && BlockHeight(lines, kept + 1, lineSpacing) <= extents.y + 0.001f) kept++;
            }
            if (glyphs.Count == 0) kept = 0;
            m_LineCount = kept;

            float blockWidth = MaxWidth(lines, kept);
            float blockHeight = BlockHeight(lines, kept, lineSpacing);
            // This stub never reads alignByGeometry or fontStyle, whereas Unity aligns by glyph
            // geometry and draws with bold and italic faces.
            int anchor = (int)settings.textAnchor;
            float column = (anchor % 3) * 0.5f;
            float row = (anchor / 3) * 0.5f;
            float left = -settings.pivot.x * extents.x;
            float top = (1f - settings.pivot.y) * extents.y;
            float blockTop = top - (extents.y - blockHeight) * row;

            float y = blockTop;
            // Every quad takes settings.color, so a color tag changes nothing here, while in Unity
            // it tints the characters it wraps.
            Color32 color = settings.color;
            for (int i = 0; i < kept; i++)
            {
                Line line = lines[i];
                float lineHeight = line.maxSize * LineHeightPerSize;
                float step = lineHeight * (i == 0 ? 1f : lineSpacing);
                float lineTop = y - (step - lineHeight);
                float x = left + (extents.x - line.width) * column;
                foreach (Glyph g in line.glyphs)
                {
                    float advance = Advance(g);
                    if (!char.IsWhiteSpace(g.c))
                    {
                        // The glyph box is the character's advance wide and its size high, centred in the line.
                        float glyphTop = lineTop - (lineHeight - g.size) * 0.5f;
                        AddQuad(x, glyphTop - g.size, x + advance, glyphTop, color);
                    }
                    x += advance;
                }
                y -= step;
            }
            float blockLeft = left + (extents.x - blockWidth) * column;
            m_Extents = new Rect(blockLeft, blockTop - blockHeight, blockWidth, blockHeight);
        }

        private void AddQuad(float x0, float y0, float x1, float y1, Color32 color)
        {
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            // Each quad's uv0 spans 0 to 1 in this stub, while Unity's uv0 point into the font's
            // glyph atlas texture.
            v.position = new Vector3(x0, y1, 0f); v.uv0 = new Vector4(0f, 1f, 0f, 0f); m_Verts.Add(v);
            v.position = new Vector3(x1, y1, 0f); v.uv0 = new Vector4(1f, 1f, 0f, 0f); m_Verts.Add(v);
            v.position = new Vector3(x1, y0, 0f); v.uv0 = new Vector4(1f, 0f, 0f, 0f); m_Verts.Add(v);
            v.position = new Vector3(x0, y0, 0f); v.uv0 = new Vector4(0f, 0f, 0f, 0f); m_Verts.Add(v);
        }
    }
}
