/*
 * Builds sprite frames for dinosaurs from three 4×4 texture atlases, each loaded on first use: a
 * main atlas picked by unit type, a variety atlas picked by variant name, and a boss atlas whose
 * rows have uneven heights. Each Try method chooses a row and column, reads a foot point from a
 * table indexed row*4+column, and returns a Frame with its UV rect, foot pivot and scale data.
 * Callers then use Size, TopLeft and Uv to draw the sprite so its foot lands on a given point,
 * mirrored if needed.
 */
using UnityEngine;

namespace AlbeTec
{
    // Atlas row order: 0 humidraptor, 1 soldier, 2 tank, 3 chaser.
    // Columns are idle, run A, run B and shared attack-wind-up pose.
    public sealed class PortDinoFrames
    {
        public const string ResourcePath = "Redesign/dino-atlas-final";
        public const string BossResourcePath = "Redesign/boss-atlas";
        public const string VarietyResourcePath = "Redesign/dino-variety";
        /// <summary>
        /// Foot points are in cell pixels; dividing by these turns them into fractions of a cell.
        /// </summary>
        const float CellWidth = 362f, CellHeight = 271.5f;
        // Order: ankylosaur, pachycephalosaurus, raptor, pteranodon.
        static readonly Vector2[] VarietyFeet = {
            new Vector2(168,286), new Vector2(147.5f,284), new Vector2(154,287), new Vector2(141,288),
            new Vector2(155,291), new Vector2(122.5f,291), new Vector2(156,289), new Vector2(137,285),
            new Vector2(159,263), new Vector2(138.5f,262), new Vector2(186.5f,260), new Vector2(98,266),
            new Vector2(180,167), new Vector2(186,161), new Vector2(176,130), new Vector2(165,159)};
        static readonly float[] VarietyWidths = {.71770334f, .67942584f, .72727275f, .7368421f};
        static readonly Vector2[] Feet = {
            new Vector2(205,249), new Vector2(208.5f,247), new Vector2(203.5f,248), new Vector2(162.5f,248),
            new Vector2(181.5f,242.5f), new Vector2(190,240.5f), new Vector2(176.5f,241.5f), new Vector2(177,240.5f),
            new Vector2(175,218), new Vector2(169,218), new Vector2(163.5f,218), new Vector2(198,218),
            new Vector2(178,178.5f), new Vector2(184.5f,180.5f), new Vector2(196,182.5f), new Vector2(184.5f,174.5f)};
        static readonly float[] NeutralWidths = {208f, 201f, 245f, 210f};
        static readonly float[] BossBands = {0,300,550,780,1086};
        static readonly Vector2[] BossFeet = {
            new Vector2(191.5f,273), new Vector2(186,271), new Vector2(156.5f,272), new Vector2(152,276),
            new Vector2(172,218), new Vector2(167.5f,224), new Vector2(168,225), new Vector2(141,224),
            new Vector2(185,198), new Vector2(193.5f,207), new Vector2(132,194), new Vector2(158,200),
            new Vector2(197,203), new Vector2(176.5f,201), new Vector2(165.5f,207), new Vector2(182.5f,203)};
        static readonly float[] BossWidths = {219,209,225,230,226,225,186,204,257,211,235,234,205,197,211,233};
        public struct Frame { public Texture2D texture; public Rect uv; public Vector2 footPivot;
            public float cellAspect, occupiedWidth; public int row, column;
            /// <summary>
            /// Scales the whole cell so that its occupied part spans visibleWidth; occupiedWidth .5
            /// with visibleWidth 100 gives width 200 and height 200*cellAspect. The .1 floor guards
            /// against dividing by zero.
            /// </summary>
            public Vector2 Size(float visibleWidth)
            { var width = visibleWidth / Mathf.Max(.1f, occupiedWidth); return new Vector2(width, width * cellAspect); }
            /// <summary>
            /// Puts the foot pivot on foot, mirroring it to 1-x when flipped; the vertical offset
            /// is the share of the height above the foot, so y grows downward here.
            /// </summary>
            public Vector2 TopLeft(Vector2 foot, Vector2 size, bool flip)
            { return new Vector2(foot.x - size.x * (flip ? 1 - footPivot.x : footPivot.x),
                foot.y - size.y * (1 - footPivot.y)); }
            /// <summary>
            /// Starting at xMax with a negative width samples the same cell mirrored horizontally.
            /// </summary>
            public Rect Uv(bool flip) { return flip ? new Rect(uv.xMax, uv.y, -uv.width, uv.height) : uv; } }
        Texture2D atlas, bossAtlas, varietyAtlas;
        /// <summary>
        /// Each flag limits its Resources.Load to one try; a missing asset stays null and later
        /// calls just return false.
        /// </summary>
        bool attempted, bossAttempted, varietyAttempted;

        public bool TryGet(string type, bool moving, float attackAge, float clock,
            float phase, out Frame frame)
        {
            if (!attempted) { atlas = Resources.Load<Texture2D>(ResourcePath); attempted = true; }
            frame = default(Frame); if (atlas == null) return false;
            int row = type == "soldier" ? 1 : type == "tank" ? 2 : type == "chaser" ? 3 : 0;
            // A non-negative attackAge below .29 means an attack: the wind-up column shows from
            // .055 to .19, idle otherwise. A moving unit alternates columns 1 and 2 eight times
            // per clock unit; clock+phase .3 gives floor(2.4)=2, &1 is 0, so column 1.
            int column = attackAge >= 0 && attackAge < .29f ? (attackAge >= .055f && attackAge < .19f ? 3 : 0)
                : (moving ? 1 + (Mathf.FloorToInt((clock + phase) * 8) & 1) : 0);
            var foot = Feet[row * 4 + column];
            // UV v runs bottom-up, so row 0 sits at v .75; the pivot y is flipped because the
            // tables measure y from the top.
            frame = new Frame { texture = atlas, row = row, column = column,
                uv = new Rect(column * .25f, (3 - row) * .25f, .25f, .25f),
                footPivot = new Vector2(foot.x / CellWidth, 1 - foot.y / CellHeight),
                cellAspect = atlas.height / (float)atlas.width,
                occupiedWidth = NeutralWidths[row] / CellWidth }; return true;
        }

        public bool TryVariantPortrait(string variant, out Frame frame)
        { return TryVariant(variant, false, -1, 0, 0, out frame); }
        public bool TryVariant(string variant, bool moving, float attackAge, float clock,
            float phase, out Frame frame)
        {
            frame = default(Frame);
            // Unknown variants return false before the variety atlas is loaded.
            int row = variant == "ankylosaur" ? 0 : variant == "pachy" ? 1 : variant == "raptor" ? 2 :
                variant == "pteranodon" ? 3 : -1;
            if (row < 0) return false;
            if (!varietyAttempted) { varietyAtlas = Resources.Load<Texture2D>(VarietyResourcePath); varietyAttempted = true; }
            if (varietyAtlas == null) return false;
            // Here the whole attack window shows column 3.
            int column = attackAge >= 0 && attackAge < .29f ? 3
                : (moving ? 1 + (Mathf.FloorToInt((clock + phase) * 8) & 1) : 0);
            var foot = VarietyFeet[row * 4 + column] / 313.5f;
            frame = new Frame { texture = varietyAtlas, row = row, column = column,
                uv = new Rect(column * .25f, (3 - row) * .25f, .25f, .25f),
                footPivot = new Vector2(foot.x, 1 - foot.y),
                cellAspect = varietyAtlas.height / (float)varietyAtlas.width,
                occupiedWidth = VarietyWidths[row] }; return true;
        }
        /// <summary>
        /// Only ripper and blaze map to main-atlas types; any other id gives null and false.
        /// </summary>
        public static bool TryAllyType(string id, out string type)
        { type = id == "ripper" ? "chaser" : id == "blaze" ? "tank" : null; return type != null; }

        public bool TryBoss(int stage, out Frame frame)
        {
            if (!bossAttempted) { bossAtlas = Resources.Load<Texture2D>(BossResourcePath); bossAttempted = true; }
            frame = default(Frame); if (bossAtlas == null) return false;
            int slot = BossSlot(stage), row = slot / 4, column = slot % 4;
            // BossBands holds row edges in atlas pixels out of 1086; row 1 spans 300 to 550, so
            // its UV rect starts at v 1-550/1086 with height 250/1086.
            float y = BossBands[row], height = BossBands[row + 1] - y;
            var foot = BossFeet[slot];
            frame = new Frame { texture = bossAtlas, row = row, column = column,
                uv = new Rect(column * .25f, 1 - (y + height) / 1086f, .25f, height / 1086f),
                footPivot = new Vector2(foot.x / CellWidth, 1 - foot.y / height),
                cellAspect = height / CellWidth, occupiedWidth = BossWidths[slot] / CellWidth };
            return true;
        }
        public static int BossSlot(int stage)
        {
            // Stage 25 maps to slot 0 and other stages wrap every 15, so stage 16 also gives slot
            // 0 and the result stays within 0..14.
            int index = Mathf.Clamp(stage, 1, 25) - 1;
            return index == 24 ? 0 : index % 15;
        }
        public static float Phase(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            // 32-bit FNV-1a over the id's chars, reduced mod 997 to a phase in 0..996/997; null or
            // empty ids get 0.
            uint hash = 2166136261;
            for (int index = 0; index < id.Length; index++) hash = (hash ^ id[index]) * 16777619;
            return (hash % 997) / 997f;
        }
    }
}
