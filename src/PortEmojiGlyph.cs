/*
 * Draws a lone emoji in a UI Text as a texture instead of font glyphs. Each LateUpdate, Refresh
 * looks up a texture for the current text, either an atlas glyph or a per-emoji resource, and
 * shows it on a child RawImage sized and placed by the Text's font size and alignment. While
 * replacing, ModifyMesh clears the Text's vertices so only the picture shows, and the string
 * itself stays unchanged.
 */
namespace AlbeTec
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using UnityEngine;
    using UnityEngine.UI;

    // Adapter-owned presentation of a single Unicode emoji. The original glyph
    // remains the accessible text of the existing UI Text; only its draw is
    // replaced by an original source Unicode-color emoji image.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Text))]
    public sealed class PortEmojiGlyph : BaseMeshEffect
    {
        /// <summary>
        /// Keyed by lowercase hex code points; null values are stored, so a missing resource is
        /// looked up only once per key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private Text source;
        private RawImage picture;
        private bool replacing;
        /// <summary>
        /// Change detector that limits texture lookups to frames where the text differs.
        /// </summary>
        private string lastText;
        private Texture2D currentTexture;
        public bool IsReplacing { get { return replacing; } }
        public Texture2D ReplacementTexture { get { return currentTexture; } }

        /// <summary>
        /// Reuses an existing component rather than adding a second one, then refreshes
        /// immediately.
        /// </summary>
        public static PortEmojiGlyph Attach(Text label)
        {
            if (label == null) return null;
            PortEmojiGlyph glyph = label.GetComponent<PortEmojiGlyph>();
            if (glyph == null) glyph = label.gameObject.AddComponent<PortEmojiGlyph>();
            glyph.Refresh();
            return glyph;
        }

        public static void RefreshExisting(Text label)
        {
            if (label == null) return;
            PortEmojiGlyph glyph = label.GetComponent<PortEmojiGlyph>();
            if (glyph != null) glyph.Refresh();
        }

        /// <summary>
        /// Succeeds only when the text is a single emoji that has an atlas glyph or a resource
        /// named by its key.
        /// </summary>
        public static bool TryGetTexture(string text, out Texture2D texture)
        {
            texture = null;
            string key = KeyForSingleGlyph(text);
            if (key == null) return false;
            Rect uv;
            // An atlas glyph is preferred; otherwise a single emoji image is
            // loaded from resources and cached, including misses.
            if (PortIcons.TryGlyph(key, out texture, out uv)) return true;
            if (!Cache.TryGetValue(key, out texture))
            {
                texture = Resources.Load<Texture2D>("Emoji/" + key);
                if (texture != null)
                {
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                }
                Cache[key] = texture;
            }
            return texture != null;
        }

        /// <summary>
        /// Builds a dash-joined lowercase hex key, for example U+2764 followed by U+FE0F gives
        /// "2764"; returns null for broken surrogates, code points below U+2300, or more than one
        /// primary code point.
        /// </summary>
        private static string KeyForSingleGlyph(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            text = text.Trim();
            if (text.Length == 0) return null;
            StringBuilder key = new StringBuilder();
            int primary = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int code;
                if (char.IsHighSurrogate(text[i]))
                {
                    // A high surrogate without a following low surrogate makes the text unusable
                    // as a key.
                    if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return null;
                    code = char.ConvertToUtf32(text[i], text[++i]);
                }
                else if (char.IsLowSurrogate(text[i])) return null;
                else code = text[i];

                // Variation selectors are skipped; a joiner may only follow a glyph,
                // and exactly one primary emoji code point is accepted.
                if (code == 0xFE0F || code == 0xFE0E) continue;
                if (code == 0x200D)
                {
                    if (key.Length == 0) return null;
                }
                else
                {
                    // Rejects ordinary text such as letters and digits, so only higher code points
                    // can become emoji keys.
                    if (code < 0x2300) return null;
                    primary++;
                    if (primary > 1) return null;
                }
                if (key.Length > 0) key.Append('-');
                key.Append(code.ToString("x"));
            }
            return primary == 1 ? key.ToString() : null;
        }

        protected override void Awake()
        {
            base.Awake();
            source = GetComponent<Text>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Refresh();
        }

        /// <summary>
        /// Marks vertices dirty so the Text mesh is rebuilt and the normal glyphs show again.
        /// </summary>
        protected override void OnDisable()
        {
            replacing = false;
            if (picture != null) picture.enabled = false;
            if (source != null) source.SetVerticesDirty();
            base.OnDisable();
        }

        /// <summary>
        /// Polling catches text changes made by other code; the lookup runs only when the string
        /// changed.
        /// </summary>
        private void LateUpdate() { Refresh(); }

        public void Refresh()
        {
            if (source == null) source = GetComponent<Text>();
            if (source == null) return;
            string text = source.text;
            if (text != lastText)
            {
                lastText = text;
                TryGetTexture(text, out currentTexture);
            }
            bool wouldReplace = isActiveAndEnabled && source.enabled && currentTexture != null;
            // Dirtying vertices only on a state change makes ModifyMesh run again to clear or
            // restore the text mesh.
            if (wouldReplace != replacing)
            {
                replacing = wouldReplace;
                source.SetVerticesDirty();
            }
            if (!wouldReplace)
            {
                if (picture != null) picture.enabled = false;
                return;
            }
            // The child picture is created once and reused; raycasts stay off so the Text's own
            // hit area is unchanged.
            if (picture == null)
            {
                GameObject go = new GameObject("OriginalUnicodeEmoji", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                picture = go.GetComponent<RawImage>();
                picture.transform.SetParent(source.transform, false);
                picture.raycastTarget = false;
                picture.maskable = source.maskable;
                picture.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            }
            picture.enabled = true;
            picture.texture = currentTexture;
            Rect atlasUv;
            Texture2D atlasTexture;
            // Atlas glyphs need their sub-rectangle as UVs; a standalone texture uses the full
            // rect.
            bool atlasGlyph = PortIcons.TryGlyph(KeyForSingleGlyph(text), out atlasTexture, out atlasUv) && atlasTexture == currentTexture;
            picture.uvRect = atlasGlyph ? atlasUv : new Rect(0f, 0f, 1f, 1f);
            picture.color = new Color(1f, 1f, 1f, source.color.a);
            Rect rect = source.rectTransform.rect;
            // With best fit, the size the generator actually chose is used; if that is not
            // positive, the set font size is used.
            float drawSize = source.resizeTextForBestFit
                ? source.cachedTextGenerator.fontSizeUsedForBestFit
                : source.fontSize;
            if (drawSize <= 0f) drawSize = source.fontSize;
            // Atlas glyphs are drawn 1.5 times larger, then clamped to the rect so they never
            // exceed its width or height.
            if (atlasGlyph) drawSize *= 1.5f;
            drawSize = Mathf.Min(drawSize, Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));
            // Reads TextAnchor as a 3-by-3 grid: column is value mod 3, row is value divided by 3;
            // for example, LowerRight (8) gives x 1 and y 0.
            int align = (int)source.alignment;
            float x = (align % 3) * 0.5f;
            float y = 1f - (align / 3) * 0.5f;
            RectTransform rt = picture.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(x, y);
            rt.sizeDelta = new Vector2(drawSize, drawSize);
            // Shifts the picture half its size inward from an edge anchor so it sits inside the
            // rect, as the aligned text would.
            rt.anchoredPosition = new Vector2(
                x == 0f ? drawSize * 0.5f : (x == 1f ? -drawSize * 0.5f : 0f),
                y == 0f ? drawSize * 0.5f : (y == 1f ? -drawSize * 0.5f : 0f));
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // Clears only while replacing; otherwise the Text mesh passes through unchanged.
            if (IsActive() && replacing) vh.Clear();
        }
    }
}
