/*
 * Turns a roster id into a PortDinoFrames.Frame inside one shared atlas texture, describing either
 * the whole cell or a portrait crop around the drawn figure. Ids, Cells, Feet and Bounds are
 * parallel arrays indexed by the id's position. Their pixel values run downward from the atlas or
 * cell top-left, and Lookup flips and normalizes them for Unity's bottom-up UVs. The texture is
 * loaded on the first lookup of a known id.
 */
using System;
using UnityEngine;

namespace AlbeTec
{
    public static class PortRosterSprites
    {
        public const string ResourcePath = "Redesign/ally-atlas";
        private static readonly string[] Ids = { "crazymen", "crazybitch", "yumi", "nessie", "ripper", "blaze", "frost", "thunder", "shadow", "crow", "titan", "yumii" };
        /// <summary>
        /// Atlas pixel rects in three rows of four, matching row = index / 4 and column = index %
        /// 4. Together they span 1448 by 1086, the divisors used in Lookup.
        /// </summary>
        private static readonly Rect[] Cells =
        {
            new Rect(0, 0, 362, 405), new Rect(362, 0, 362, 405), new Rect(724, 0, 362, 405), new Rect(1086, 0, 362, 405),
            new Rect(0, 405, 362, 310), new Rect(362, 405, 362, 310), new Rect(724, 405, 344, 310), new Rect(1068, 405, 380, 310),
            new Rect(0, 715, 388, 371), new Rect(388, 715, 336, 371), new Rect(724, 715, 362, 371), new Rect(1086, 715, 362, 371)
        };
        private static readonly Vector2[] Feet =
        {
            new Vector2(201, 389), new Vector2(169, 388), new Vector2(154.5f, 388), new Vector2(187.5f, 387),
            new Vector2(167.5f, 284), new Vector2(162, 277), new Vector2(117.5f, 292), new Vector2(211.5f, 276),
            new Vector2(173.5f, 294), new Vector2(158, 298), new Vector2(187, 308), new Vector2(190, 306)
        };
        private static readonly Rect[] Bounds =
        {
            new Rect(32, 127, 287, 263), new Rect(54, 105, 296, 284), new Rect(40, 124, 275, 265), new Rect(5, 121, 321, 267),
            new Rect(33, 86, 298, 199), new Rect(10, 27, 333, 251), new Rect(23, 34, 308, 259), new Rect(14, 43, 330, 234),
            new Rect(59, 24, 316, 271), new Rect(10, 27, 320, 272), new Rect(25, 9, 302, 300), new Rect(71, 5, 218, 302)
        };
        private static Texture2D atlas;
        private static bool attempted;
        public static bool TryAlly(string id, out PortDinoFrames.Frame frame) { return Lookup(id, false, out frame); }
        public static bool TryAllyPortrait(string id, out PortDinoFrames.Frame frame) { return Lookup(id, true, out frame); }

        private static bool Lookup(string id, bool portrait, out PortDinoFrames.Frame frame)
        {
            frame = default(PortDinoFrames.Frame);
            var index = Array.IndexOf(Ids, id);
            if (index < 0) return false;
            // Loads at most once: if the load fails, atlas stays null and every later lookup
            // returns false without retrying.
            if (!attempted) { atlas = Resources.Load<Texture2D>(ResourcePath); attempted = true; }
            if (atlas == null) return false;
            var cell = Cells[index]; var feet = Feet[index]; var occupiedWidth = Bounds[index].width;
            if (portrait) {
                // Grows the figure bounds by 3 px per side, clamped to the cell, and moves the
                // feet into crop coordinates. For the first id, bounds (32,127,287,263) become
                // (29,124,293,269) and feet (201,389) become (172,265).
                var crop = Bounds[index]; crop.xMin = Mathf.Max(0, crop.xMin - 3); crop.yMin = Mathf.Max(0, crop.yMin - 3);
                crop.xMax = Mathf.Min(cell.width, crop.xMax + 3); crop.yMax = Mathf.Min(cell.height, crop.yMax + 3);
                cell = new Rect(cell.x + crop.x, cell.y + crop.y, crop.width, crop.height); feet -= crop.position;
            }
            // occupiedWidth always uses the uncropped bounds width. For the first id uncropped, uv
            // ≈ (0, 0.627, 0.25, 0.373), footPivot ≈ (0.555, 0.040), cellAspect ≈ 1.12 and
            // occupiedWidth = 287/362 ≈ 0.79.
            frame = new PortDinoFrames.Frame { texture = atlas, row = index / 4, column = index % 4,
                uv = new Rect(cell.x / 1448, 1 - cell.yMax / 1086, cell.width / 1448, cell.height / 1086),
                footPivot = new Vector2(feet.x / cell.width, 1 - feet.y / cell.height),
                cellAspect = cell.height / cell.width, occupiedWidth = occupiedWidth / cell.width };
            return true;
        }
    }
}
