/*
 * Maps a string key to a cell of one of three atlas textures loaded from Resources, returning the
 * texture and the cell's normalized UV rectangle. The resource atlas is checked first, then a
 * fixed set of five keys for the dino atlas, then the action atlas, so a key found in more than
 * one place resolves to the earliest. The atlases are loaded lazily on the first lookup and only
 * once, even if loading returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public static class PortIcons
    {
        static Texture2D actions;
        static Texture2D resources;
        static Texture2D dinos;
        static bool loaded;
        /// <summary>
        /// Several keys share an index and so draw the same cell; indices run left to right, top to
        /// bottom, on a 4 by 3 grid.
        /// </summary>
        static readonly Dictionary<string, int> ResourceKeys = new Dictionary<string, int>(System.StringComparer.Ordinal) { { "1f4b0", 0 }, { "1fa99", 0 }, { "1f451", 1 }, { "1f48e", 2 }, { "1f311", 3 }, { "1f4dc", 4 }, { "1f47b", 5 }, { "2728", 6 }, { "2b50", 7 }, { "1f31f", 7 }, { "1f333", 9 }, { "1f3c6", 10 }, { "1f9ed", 11 }, { "1f5fa", 11 } };
        /// <summary>
        /// Same scheme as ResourceKeys, but on an 8 by 4 grid.
        /// </summary>
        static readonly Dictionary<string, int> ActionKeys = new Dictionary<string, int>(System.StringComparer.Ordinal) { { "1f6e1", 0 }, { "2764", 1 }, { "26a1", 2 }, { "2694", 3 }, { "1f5e1", 3 }, { "1f3f9", 4 }, { "1f680", 5 }, { "1f52b", 5 }, { "1fa93", 6 }, { "1f528", 7 }, { "1f6e0", 7 }, { "1f531", 8 }, { "1fa84", 9 }, { "1f52a", 10 }, { "1fab6", 11 }, { "1f4a5", 12 }, { "1f4a3", 12 }, { "2744", 13 }, { "1fa9e", 14 }, { "1f480", 15 }, { "2620", 15 }, { "1f525", 16 }, { "1f30c", 17 }, { "2601", 18 }, { "1f4d6", 19 }, { "1f4e6", 20 }, { "1f3c3", 21 }, { "1f9b6", 21 }, { "1f985", 22 }, { "1fabd", 22 }, { "1f517", 23 }, { "1f409", 24 }, { "1f9b4", 25 }, { "1f9b7", 25 }, { "1f338", 26 }, { "1f33f", 26 }, { "1f43a", 27 }, { "2699", 28 }, { "1fa96", 28 }, { "1f300", 30 }, { "1f3af", 30 }, { "1f441", 30 }, { "1f4aa", 25 }, { "1fa78", 31 }, { "1f608", 25 }, { "1f624", 25 }, { "1f32a", 30 }, { "1f319", 17 }, { "1f31a", 17 }, { "1f40d", 18 }, { "1f9ea", 18 }, { "1f4a8", 21 }, { "1f9e0", 19 }, { "1f4da", 19 }, { "1f9bf", 0 }, { "1f3b2", 19 }, { "1f4ab", 17 }, { "2604", 16 } };
        public static bool TryGlyph(string key, out Texture2D texture, out Rect uv)
        {
            // loaded is set first, so a missing texture is never retried; a null atlas just skips
            // its branch below.
            if (!loaded) { loaded = true; actions = Resources.Load<Texture2D>("Redesign/action-icons"); resources = Resources.Load<Texture2D>("Redesign/icon-atlas"); dinos = Resources.Load<Texture2D>("Redesign/dino-atlas-final"); }
            // On failure the caller gets a null texture and the full 0..1 rectangle.
            texture = null; uv = new Rect(0, 0, 1, 1); if (key == null) return false; int index;
            if (resources != null && ResourceKeys.TryGetValue(key, out index)) { texture = resources; uv = Cell(index, 4, 3); return true; }
            // Each of these keys takes the first column of one row: c=2 gives index 8, which is
            // column 0, row 2 from the top, so uv = (0, 0.25, 0.25, 0.25).
            if (dinos != null && (key == "1f9df" || key == "1f69c" || key == "1f479" || key == "1f996" || key == "1f98e")) { int c = key == "1f69c" ? 2 : key == "1f479" ? 3 : key == "1f98e" ? 1 : 0; texture = dinos; uv = Cell(c * 4, 4, 4); return true; }
            // Cells 15 and 23 are shifted down by a fixed UV offset without changing their size.
            if (actions != null && ActionKeys.TryGetValue(key, out index)) { texture = actions; uv = Cell(index, 8, 4); if (index == 15 || index == 23) uv.y -= 0.009019165f; return true; }
            return false;
        }
        /// <summary>
        /// Rows are flipped because UV y grows upward: index 5 on a 4 by 3 grid is column 1, row 1
        /// from the top, giving (0.25, 0.333, 0.25, 0.333); an index past columns*rows yields a
        /// rectangle outside 0..1.
        /// </summary>
        static Rect Cell(int index, int columns, int rows) { return new Rect(index % columns / (float)columns, (rows - 1 - index / columns) / (float)rows, 1f / columns, 1f / rows); }
    }
}
