/*
 * Maps roster ids and boss stages to sprite-sheet keys and turns sheet cells into drawable frames.
 * Each sheet is a texture and a JSON metadata asset at the same resource path, loaded once and
 * kept only if all 20 cells pass validation. TryFrame converts a cell into a UV rect, foot pivot
 * and width ratio. TryPose and TryDefeat pick the row and column from animation state: row 0 idle,
 * 1 moving, 2 attack, 3 hit and 4 defeat. PortRosterDefeatView redraws a defeat frame on a
 * RawImage each frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    // Immutable art definitions.
    public static class PortRosterAnimationFrames
    {
        public const string Tweak = "ally-crazymen", Kael = "ally-thunder", Elara = "ally-crazybitch", Alissa = "ally-yumi", Mira = "ally-yumii";
        public const string Apex = "boss-00", Ember = "boss-01", Inferno = "creature-inferno-triceratops", Smilodon = "creature-smilodon", Mammoth = "creature-frost-mammoth", Bloodfang = "creature-bloodfang-warlord", Brachiosaurus = "creature-brachiosaurus", Pterodactyl = "creature-pterodactyl", ThornTherizinosaurus = "creature-thorn-therizinosaurus";
        /// <summary>
        /// Sheets are 4 columns by 5 rows, 20 cells in all; the metadata must state exactly this
        /// layout.
        /// </summary>
        public const int Columns = 4, Rows = 5;
        /// <summary>
        /// Attack and hit show four columns at 0.1 s each; the defeat time is four columns at 6 per
        /// second.
        /// </summary>
        public const float AttackDuration = .4f, HitDuration = .4f, DefeatDuration = 2f / 3f;

        /// <summary>
        /// Only keys listed here can resolve; TryFrame fails for any other key.
        /// </summary>
        private static readonly Sheet[] sheets = new[]
        {
            new Sheet { key = Tweak }, new Sheet { key = Kael }, new Sheet { key = Elara }, new Sheet { key = Alissa },
            new Sheet { key = Apex }, new Sheet { key = Ember }, new Sheet { key = Inferno }, new Sheet { key = Smilodon },
            new Sheet { key = Mammoth }, new Sheet { key = Bloodfang }, new Sheet { key = Brachiosaurus }, new Sheet { key = Pterodactyl },
            new Sheet { key = Mira }, new Sheet { key = ThornTherizinosaurus }
        };

        [Serializable]
        private sealed class PixelRect
        {
            public float x, y, width, height;
        }

        [Serializable]
        private sealed class Metadata
        {
            public int columns, rows;
            public Vector2[] footPixels;
            public PixelRect[] rectPixels;
            public float occupiedWidthPixels;
        }

        /// <summary>
        /// Unknown ids return null, which TryFrame rejects; several ally ids map to boss or
        /// creature sheets.
        /// </summary>
        public static string AllyKey(string id)
        {
            switch (id) {
                case "crazymen": return Tweak;
                case "thunder": return Kael;
                case "nessie": return Ember;
                case "crazybitch": return Elara;
                case "yumi": return Alissa;
                case "blaze": return Inferno;
                case "ripper": return Smilodon;
                case "frost": return Mammoth;
                case "shadow": return Bloodfang;
                case "titan": return Brachiosaurus;
                case "crow": return Pterodactyl;
                case "yumii": return Mira;
                default: return null;
            }
        }

        public static string BossKey(int sourceStage)
        {
            // Stages outside 1 to 25 give null, as does any boss slot not listed below.
            if (sourceStage < 1 || sourceStage > 25) return null;
            switch (PortDinoFrames.BossSlot(sourceStage))
            {
                case 14: return Brachiosaurus;
                case 13: return Smilodon;
                case 9: return ThornTherizinosaurus;
                case 7: return Bloodfang;
                case 6: return Kael;
                case 5: return Mammoth;
                case 2: return Inferno;
                case 1: return Ember;
                case 0: return Apex;
                default: return null;
            }
        }

        public static void Warmup()
        {
            foreach (Sheet sheet in sheets) Load(sheet);
        }

        /// <summary>
        /// attempted is set first, so a sheet that fails to load or validate is never retried and
        /// TryFrame keeps returning false for it.
        /// </summary>
        private static void Load(Sheet sheet)
        {
            if (sheet.attempted) return;
            sheet.attempted = true;
            string resource = "Redesign/Animations/" + sheet.key;
            Texture2D texture = Resources.Load<Texture2D>(resource);
            TextAsset metadataAsset = Resources.Load<TextAsset>(resource);
            if (texture == null || metadataAsset == null) return;
            Metadata metadata;
            try { metadata = JsonUtility.FromJson<Metadata>(metadataAsset.text); }
            catch (Exception) { return; }
            // Rejects metadata with the wrong layout, a foot point count other than 20, or an
            // occupied width that is not positive and finite.
            if (metadata == null || metadata.columns != Columns || metadata.rows != Rows || metadata.footPixels == null || metadata.footPixels.Length != Columns*Rows || !Finite(metadata.occupiedWidthPixels) || metadata.occupiedWidthPixels <= 0f) return;

            float fallbackWidth = texture.width / (float)Columns;
            float fallbackHeight = texture.height / (float)Rows;
            // Explicit rects are optional but must cover all 20 cells; without them each cell is
            // an equal grid slot.
            if (metadata.rectPixels != null && metadata.rectPixels.Length != Columns*Rows) return;
            for (int i = 0; i < Columns*Rows; i++) {
                // For a 1024×1280 texture each grid cell is 256×256, so cell 5 (column 1, row 1)
                // starts at (256, 256).
                Rect cell = metadata.rectPixels == null
                    ? new Rect((i % Columns) * fallbackWidth, (i / Columns) * fallbackHeight, fallbackWidth, fallbackHeight)
                    : ToRect(metadata.rectPixels[i]);
                // A null rect entry becomes a zero-size Rect and fails here; edges may exceed the
                // texture by up to 0.01 pixel.
                if (!Finite(cell.x) || !Finite(cell.y) || !Finite(cell.width) || !Finite(cell.height) || cell.width <= 0f || cell.height <= 0f ||
                    cell.x < 0f || cell.y < 0f || cell.xMax > texture.width + .01f || cell.yMax > texture.height + .01f) return;
                Vector2 foot = metadata.footPixels[i];
                // Foot points are pixel offsets inside their cell.
                if (!Finite(foot.x) || !Finite(foot.y) || foot.x < 0f || foot.x > cell.width || foot.y < 0f || foot.y > cell.height) return;
            }
            // Assigned only after every cell passes, so a partly valid sheet is never used.
            sheet.texture = texture; sheet.metadata = metadata;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static Rect ToRect(PixelRect value)
        {
            return value == null ? default(Rect) : new Rect(value.x, value.y, value.width, value.height);
        }

        public static bool TryFrame(string key, int row, int column, out PortDinoFrames.Frame frame)
        {
            frame = default(PortDinoFrames.Frame);
            if (key == null) return false;
            Sheet sheet = null;
            for (int i = 0; i < sheets.Length; i++) if (sheets[i].key == key) { sheet = sheets[i]; break; }
            if (sheet == null) return false;
            Load(sheet);
            if (sheet.texture == null) return false;
            // Clamping makes out-of-range indices, including negative columns from TryPose, land
            // on edge cells.
            row = Mathf.Clamp(row, 0, Rows - 1);
            column = Mathf.Clamp(column, 0, Columns - 1);
            float cellWidth = sheet.texture.width / (float)Columns;
            float cellHeight = sheet.texture.height / (float)Rows;
            Rect cell = sheet.metadata.rectPixels == null ? new Rect(column*cellWidth, row*cellHeight, cellWidth, cellHeight) : ToRect(sheet.metadata.rectPixels[row*Columns + column]);
            Vector2 foot = sheet.metadata.footPixels[row*Columns + column];
            // Metadata y counts down from the top, while UV v counts up from the bottom. A
            // 256-high cell at y 256 in a 1280-high texture gives v = 1 − 512/1280 = 0.6 with
            // height 0.2; the foot y is flipped the same way.
            frame = new PortDinoFrames.Frame {
                texture = sheet.texture, row = row, column = column,
                uv = new Rect(cell.x / sheet.texture.width, 1f - cell.yMax / sheet.texture.height, cell.width / sheet.texture.width, cell.height / sheet.texture.height),
                footPivot = new Vector2(foot.x / cell.width, 1f - foot.y / cell.height), cellAspect = cell.height / cell.width,
                occupiedWidth = sheet.metadata.occupiedWidthPixels / cell.width
            };
            return true;
        }

        public static bool TryPose(string key, PortCombatMotion.Pose pose, float clock, float phase, bool mayReact, out PortDinoFrames.Frame frame)
        {
            int row, column;
            // A hit takes precedence when mayReact is set, then an attack, then the idle or move
            // loop. A hit at age 0.25 shows column 2; a Pterodactyl attack uses 0.07 s columns
            // within 0.28 s, so age 0.15 shows column 2. An idle loop at clock plus phase 0.55
            // gives floor(3.3) % 4 = 3.
            if (mayReact && pose.hitAge >= 0f && pose.hitAge < HitDuration) { row = 3; column = Mathf.Min(3, (int)(pose.hitAge * 10)); }
            else if (pose.attackAge >= 0f && pose.attackAge < (key == Pterodactyl ? .28f : AttackDuration)) { row = 2; column = Mathf.Min(3, (int)(pose.attackAge / (key == Pterodactyl ? .07f : .1f))); }
            else { row = pose.moving ? 1 : 0; column = Mathf.FloorToInt((clock + phase) * (pose.moving ? 10 : 6)) % Columns; }
            return TryFrame(key, row, column, out frame);
        }
        public static bool TryDefeat(string key, float age, out PortDinoFrames.Frame frame)
        {
            // Six columns per second on row 4, clamped so column 3 holds from age 0.5 onward;
            // negative ages show column 0.
            return TryFrame(key, 4, Mathf.Clamp((int)(Mathf.Max(0f, age) * 6), 0, Columns-1), out frame);
        }
        /// <summary>
        /// A mutable cache entry; texture stays null when loading or validation failed.
        /// </summary>
        private sealed class Sheet { public string key; public bool attempted; public Texture2D texture; public Metadata metadata; }
    }

    // A one-shot cosmetic defeat view.
    public sealed class PortRosterDefeatView : MonoBehaviour
    {
        private RawImage picture;
        private RectTransform rect;
        private Vector2 ground;
        private float width, started;
        private string key;
        public string Identity { get { return key; } }
        public int CurrentColumn { get; private set; }
        /// <summary>
        /// Returns null when parent is null or the first defeat frame is unavailable. The view is
        /// anchored and pivoted at the parent's top-left.
        /// </summary>
        public static PortRosterDefeatView PlayDefeat(Transform parent, Vector2 groundPoint, float visibleWidth = 150f, string identity = PortRosterAnimationFrames.Apex)
        {
            PortDinoFrames.Frame firstFrame;
            if (parent == null || !PortRosterAnimationFrames.TryDefeat(identity, 0f, out firstFrame)) return null;
            GameObject go = new GameObject("Roster cosmetic defeat", typeof(RectTransform), typeof(RawImage));
            PortRosterDefeatView view = go.AddComponent<PortRosterDefeatView>();
            view.rect = go.GetComponent<RectTransform>(); view.rect.SetParent(parent, false);
            view.rect.anchorMin = view.rect.anchorMax = new Vector2(0, 1); view.rect.pivot = new Vector2(0, 1);
            view.picture = go.GetComponent<RawImage>(); view.picture.raycastTarget = false;
            // Drawing at age 0 right away shows the first frame before the next Update.
            view.ground = groundPoint; view.width = visibleWidth; view.key = identity; view.started = Time.unscaledTime; view.Draw(0f);
            return view;
        }
        private void Update() { Draw(Time.unscaledTime - started); }
        private void Draw(float age)
        {
            PortDinoFrames.Frame frame;
            // If the frame lookup fails, the previous image and layout stay.
            if (!PortRosterAnimationFrames.TryDefeat(key, age, out frame)) return;
            CurrentColumn = frame.column;
            Vector2 size = frame.Size(width);
            Vector2 top = frame.TopLeft(ground, size, false);
            rect.sizeDelta = size;
            // The y from TopLeft is negated for the top-left anchor and pivot set in PlayDefeat.
            rect.anchoredPosition = new Vector2(top.x, -top.y);
            picture.texture = frame.texture; picture.uvRect = frame.uv; picture.color = Color.white;
        }
    }
}
