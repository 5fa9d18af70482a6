/*
 * Builds simple UI shapes as mesh geometry and defines an immutable value that bundles combat
 * feedback counters. The drawing class stores a shape mode and style values through one of three
 * Configure methods, each of which marks the vertices dirty. Unity's UI then calls OnPopulateMesh,
 * which branches on the mode and emits quads, triangle fans or ring segments. Warning shapes are
 * drawn twice: an underlay band first, then a thinner inner band in a second tint.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Immutable bundle of eight counters and one emphasis value, all assigned once in the
    /// constructor in parameter order.
    /// </summary>
    public readonly struct PortCombatFeedbackSnapshot
    {
        public readonly int DrawnCommands, ContactCommands, RecoveryCommands, ActiveContacts, ActiveRecoveries;
        public readonly int ActiveBeams, SuppressedCommands, DroppedBursts;
        public readonly float ContactEmphasis;
        public PortCombatFeedbackSnapshot(int drawn, int contact, int recovery, int activeContact,
            int activeRecovery, int beams, int suppressed, int dropped, float emphasis)
        {
            DrawnCommands = drawn; ContactCommands = contact; RecoveryCommands = recovery;
            ActiveContacts = activeContact; ActiveRecoveries = activeRecovery;
            ActiveBeams = beams; SuppressedCommands = suppressed; DroppedBursts = dropped;
            ContactEmphasis = emphasis;
        }
    }

    /// <summary>Draws rectangles, discs, ellipses, rings and outlined warning lines and rings.</summary>
    public sealed class PortCombatPrimitive : MaskableGraphic
    {
        /// <summary>
        /// kind selects the shape: 0 rectangle, 1 disc, 3 ellipse, 4 outlined warning line, 5
        /// outlined warning ring; any other value falls through to a plain ring of width thickness,
        /// optionally dashed.
        /// </summary>
        int kind; float thickness; bool dashed;
        float innerThickness; float dashLength; float dashGap;
        Color underlayColor; Color innerColor;

        public void Configure(int mode, Color tint, float width = 0f, bool dash = false)
        { kind = mode; color = tint; thickness = width; dashed = dash; SetVerticesDirty(); }
        /// <summary>
        /// The warning shapes take their vertex tints from underlayColor and innerColor, so the
        /// graphic colour is reset to white here.
        /// </summary>
        public void ConfigureOutlinedWarningLine(Color underlay, Color inner, float dash, float gap, float innerWidth)
        { kind = 4; color = Color.white; underlayColor = underlay; innerColor = inner; dashLength = dash; dashGap = gap; innerThickness = innerWidth; SetVerticesDirty(); }
        public void ConfigureOutlinedWarningRing(Color underlay, Color inner, float outerWidth, float innerWidth)
        { kind = 5; color = Color.white; underlayColor = underlay; innerColor = inner; thickness = outerWidth; innerThickness = innerWidth; SetVerticesDirty(); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); Rect r = rectTransform.rect;
            if (kind == 4)
            {
                // A warning line is only drawn for a non-empty rect, a positive dash length and a
                // non-negative gap, so the dash loop always advances.
                if (r.width <= .01f || r.height <= 0f || dashLength <= 0f || dashGap < 0f) return;
                WarningDashes(vh, r, underlayColor, r.yMin);
                // The inner band covers only the top innerThickness of the rect and is emitted
                // after the full-height underlay dashes, sharing their horizontal positions.
                WarningDashes(vh, r, innerColor, r.yMax - innerThickness);
                return;
            }
            if (kind == 5)
            {
                float d = Mathf.Min(r.width, r.height) * .5f;
                if (d <= 0f || thickness <= 0f || innerThickness <= 0f) return;
                // Segment count grows with size but stays between 24 and 120: radius 10 gives 16,
                // clamped to 24; radius 50 gives 80; radius 100 gives 160, clamped to 120.
                int n = Mathf.Clamp(Mathf.CeilToInt(d * 1.6f), 24, 120);
                WarningRing(vh, r.center, d, Mathf.Max(0f, d - thickness), n, underlayColor);
                // Both bands start at the outer edge d and extend inward, so the narrower inner
                // band sits along the rim over the wider underlay.
                WarningRing(vh, r.center, d, Mathf.Max(0f, d - innerThickness), n, innerColor);
                return;
            }
            if (kind == 0)
            {
                vh.AddVert(new Vector2(r.xMin, r.yMin), color, Vector2.zero);
                vh.AddVert(new Vector2(r.xMax, r.yMin), color, Vector2.zero);
                vh.AddVert(new Vector2(r.xMax, r.yMax), color, Vector2.zero);
                vh.AddVert(new Vector2(r.xMin, r.yMax), color, Vector2.zero);
                vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3); return;
            }
            float radius = Mathf.Min(r.width, r.height) * .5f;
            // For all circular kinds the radius fits the shorter rect side, so a 200 by 100 rect
            // yields radius 50 and 80 segments.
            int segments = Mathf.Clamp(Mathf.CeilToInt(radius * 1.6f), 24, 120);
            if (kind == 1 || kind == 3)
            {
                vh.AddVert(r.center, color, Vector2.zero);
                // An ellipse uses the half width and half height as separate axes; a disc uses the
                // fitted radius on both.
                Vector2 axes = kind == 3 ? new Vector2(r.width * .5f, r.height * .5f) :
                    Vector2.one * radius;
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    vh.AddVert(r.center + new Vector2(Mathf.Cos(a) * axes.x, Mathf.Sin(a) * axes.y),
                        color, Vector2.zero);
                    // Vertex 0 is the centre and the loop emits segments + 1 rim vertices, so the
                    // last fan triangle reaches the repeated start angle and closes the shape.
                    if (i > 0) vh.AddTriangle(0, i, i + 1);
                }
                return;
            }
            for (int i = 0; i < segments; i++)
            {
                // With dashing, segments are grouped in threes and every second group is skipped:
                // 0 to 2 drawn, 3 to 5 skipped, 6 to 8 drawn.
                if (dashed && (i / 3) % 2 == 1) continue;
                float a1 = i * Mathf.PI * 2f / segments, a2 = (i + 1) * Mathf.PI * 2f / segments;
                Vector2 be = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)), en = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2));
                int v = vh.currentVertCount;
                vh.AddVert(r.center + be * radius, color, Vector2.zero);
                vh.AddVert(r.center + en * radius, color, Vector2.zero);
                // Inner radius is clamped at zero, so a thickness larger than the radius produces
                // a filled wedge rather than inverted geometry.
                vh.AddVert(r.center + en * Mathf.Max(0f, radius - thickness), color, Vector2.zero);
                vh.AddVert(r.center + be * Mathf.Max(0f, radius - thickness), color, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2); vh.AddTriangle(v, v + 2, v + 3);
            }
        }

        void WarningDashes(VertexHelper vh, Rect r, Color tint, float bottom)
        {
            // Each dash starts dashLength + dashGap after the last and the final one is clipped to
            // the width: width 100, dash 12, gap 6 gives dashes at 0, 18, 36, 54, 72 and 90, the
            // last ending at 100.
            for (float x = 0f; x < r.width;)
            {
                float end = Mathf.Min(r.width, x + dashLength);
                if (end <= x) break;
                AddQuad(vh, new Vector2(r.xMin + x, bottom), new Vector2(r.xMin + end, bottom),
                    new Vector2(r.xMin + end, r.yMax), new Vector2(r.xMin + x, r.yMax), tint);
                x += dashLength + dashGap;
            }
        }

        /// <summary>
        /// Emits one quad per segment between the outer and inner radius; no segments are skipped.
        /// </summary>
        static void WarningRing(VertexHelper vh, Vector2 c, float outer, float inner, int segments, Color tint)
        {
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments, a1 = (i + 1) * Mathf.PI * 2f / segments;
                Vector2 d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                Vector2 d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                AddQuad(vh, c + d0 * outer, c + d1 * outer, c + d1 * inner, c + d0 * inner, tint);
            }
        }

        static void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
        {
            int v = vh.currentVertCount;
            vh.AddVert(a, tint, Vector2.zero);
            vh.AddVert(b, tint, Vector2.zero);
            vh.AddVert(c, tint, Vector2.zero);
            vh.AddVert(d, tint, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
    }
}
