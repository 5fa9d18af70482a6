/*
 * Picks which cell of a 4×3 actor sprite sheet to show and maps it onto a RawImage. Select
 * advances a small state machine: a one-shot attack cycle on row 2 overrides looping idle or walk
 * rows. It keeps its start times and last input age between calls. ApplySelected then writes the
 * chosen cell's UV rect, and the pivot helpers place the drawn cell so the measured foot pixel
 * lands on a given point.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Shared frame-sheet playback for an actor.
    /// Art is a 1448 pixel wide sheet of 4 columns. Row 0 = idle, row 1 = walk,
    /// row 2 = one whole-body light attack cycle.
    /// </summary>
    public sealed class PortActorFrames
    {
        public const int Columns = 4;
        public const int Rows = 3;
        public const float IdleFps = 7.0f;
        public const float WalkFps = 10.0f;
        public const float AttackFps = 14.0f;
        public const float AttackDuration = 4f / AttackFps;
        public const string ResourcePath = "Redesign/brisato-sheet-final";

        public Vector2 FootPivotOffset { get; set; }
        public Vector2 MeasuredFootPivot
        {
            get
            {
                // FootPixels is laid out row-major, so row 0 column 0 reads (201.5, 341), giving a
                // pivot of about (0.557, 0.058) before the offset.
                Vector2 foot = FootPixels[CurrentRow * Columns + CurrentColumn];
                float left = LeftInset(CurrentRow, CurrentColumn), right = RightExtension(CurrentRow, CurrentColumn);
                // Some attack cells are drawn 20 pixels wider or shifted, so the pivot is
                // normalised against the drawn width, not the plain 362.
                float sourceWidth = 362 + right - left;
                return new Vector2((foot.x - left) / sourceWidth, 1f - foot.y / 362f) + FootPivotOffset;
            }
        }
        public Vector2 FootPivot => MeasuredFootPivot;
        public Vector2 DrawnCellRatio
        {
            get
            {
                // For example, row 2 column 1 gives 382/362, about 1.055.
                float width = 362 + RightExtension(CurrentRow, CurrentColumn) - LeftInset(CurrentRow, CurrentColumn);
                return new Vector2(width / 362f, 1f);
            }
        }

        public int CurrentRow { get; private set; }
        public int CurrentColumn { get; private set; }
        public bool IsAttacking { get { return attacking; } }
        public Vector2 FrameSize
        {
            get
            {
                // Zero when no atlas is set or loaded yet.
                return atlas == null ? Vector2.zero : new Vector2(atlas.width / (float)Columns, atlas.height / (float)Rows);
            }
        }

        public void Reset()
        {
            attacking = false;
            recoveryWasShown = false;
            previousInputAge = -1f;
            loopRow = -1;
            CurrentRow = CurrentColumn = 0;
        }

        public void SetAtlas(Texture2D texture)
        {
            atlas = texture;
            // Marks the load as done so Select will not replace this texture with the resource.
            loadAttempted = true;
            Reset();
        }

        public bool Apply(RawImage image, bool moving, float attackAge, float clock, bool facingLeft = false)
        {
            if (image == null) return false;
            if (!Select(moving, attackAge, clock))
            {
                // On failure the image falls back to the whole texture.
                image.uvRect = new Rect(0, 0, 1, 1);
                return false;
            }
            return ApplySelected(image, facingLeft);
        }

        /// <summary>Updates the shared actor cycle without touching an image, params are [moving, attackAge, clock].</summary>
        public bool Select(bool moving, float attackAge, float clock)
        {
            // The resource is loaded at most once, even if the load returns null.
            if (!loadAttempted)
            {
                atlas = Resources.Load<Texture2D>(ResourcePath);
                loadAttempted = true;
            }
            if (!ValidAtlas(atlas)) return false;

            // A press counts as new only while its age is inside the attack window and has gone
            // down since the last call. A rising age is the same press continuing; -1 means no
            // earlier sample.
            bool newAttackInput = attackAge >= 0 && attackAge < AttackDuration &&
                (previousInputAge < 0 || attackAge + 0.001f < previousInputAge);
            previousInputAge = attackAge;
            if (newAttackInput && !attacking)
            {
                attacking = true;
                recoveryWasShown = false;
                // Backdating by attackAge lines the frames up with the moment of the press.
                attackStart = clock - attackAge;
            }

            if (attacking)
            {
                float elapsed = Mathf.Max(0f, clock - attackStart);
                // The attack ends only once the last column has actually been shown, so a long
                // frame gap cannot skip the recovery pose.
                if (elapsed >= AttackDuration && recoveryWasShown)
                {
                    attacking = false;
                    loopRow = -1;
                }
                else
                {
                    CurrentRow = 2;
                    // AttackDuration is 4/14 s; an elapsed time of 0.15 s gives floor(2.1), so
                    // column 2.
                    CurrentColumn = Mathf.Clamp(Mathf.FloorToInt(elapsed * AttackFps), 0, Columns - 1);
                    if (CurrentColumn == Columns - 1) recoveryWasShown = true;
                }
            }
            if (!attacking)
            {
                int row = moving ? 1 : 0;
                // Switching rows restarts the loop clock so the new cycle begins at column 0.
                if (row != loopRow) { loopRow = row; loopStart = clock; }
                CurrentRow = row;
                // For example, idle after 1.0 s gives floor(7) % 4 = column 3.
                CurrentColumn = Mathf.FloorToInt(Mathf.Max(0f, clock - loopStart) * (moving ? WalkFps : IdleFps)) % Columns;
            }
            return true;
        }

        public bool ApplySelected(RawImage image, bool facingLeft = false)
        {
            if (image == null) return false;
            if (!ValidAtlas(atlas))
            {
                image.uvRect = new Rect(0, 0, 1, 1);
                return false;
            }
            image.texture = atlas;
            image.uvRect = FrameUv(CurrentRow, CurrentColumn, facingLeft);
            return true;
        }
        public Vector2 TopLeftForFoot(Vector2 footPosition, Vector2 drawnCellSize, bool facingLeft = false)
        {
            // Mirroring the frame also mirrors the pivot horizontally; y is measured down from the
            // top edge.
            float pivotX = facingLeft ? 1f - FootPivot.x : FootPivot.x;
            return new Vector2(footPosition.x - drawnCellSize.x * pivotX,
                footPosition.y - drawnCellSize.y * (1f - FootPivot.y));
        }
        public static bool ValidAtlas(Texture2D texture)
        {
            // The texture must have at least one pixel per cell.
            return texture != null && texture.width >= Columns && texture.height >= Rows;
        }

        public static Rect FrameUv(int row, int column, bool facingLeft = false)
        {
            row = Mathf.Clamp(row, 0, Rows - 1); column = Mathf.Clamp(column, 0, Columns - 1);
            float left = LeftInset(row, column), right = RightExtension(row, column);
            // The sheet is 1448 pixels wide, 362 per column; the insets widen or shift the attack
            // cells.
            float width = (362 + right - left) / 1448f, height = 1f / Rows;
            // Row 0 sits at the top of the sheet, but UV y grows upward, hence Rows - 1 - row.
            // Facing left starts at the right edge and uses a negative width to flip the image.
            return new Rect((column + left / 362f) / Columns + (facingLeft ? width : 0), (Rows - 1 - row) * height,
                facingLeft ? -width : width, height);
        }
        private static float LeftInset(int row, int column) { return row == 2 && column >= 2 ? 20 : 0; }
        private static float RightExtension(int row, int column) { return row == 2 && (column == 1 || column == 2) ? 20 : 0; }

        private bool loadAttempted;
        private Texture2D atlas;
        private bool attacking;
        private bool recoveryWasShown;
        private float attackStart;
        private float loopStart;
        private float previousInputAge = -1f;
        private int loopRow = -1;
        // Cells 1 through 12: the main-foot pixel of each frame.
        private static readonly Vector2[] FootPixels =
        {
            new Vector2(201.5f, 341), new Vector2(203, 341), new Vector2(200, 341), new Vector2(200, 341),
            new Vector2(199.5f, 339), new Vector2(196, 337), new Vector2(201.5f, 337), new Vector2(193.5f, 337),
            new Vector2(193, 310), new Vector2(173.5f, 305), new Vector2(155, 306), new Vector2(201.5f, 310)
        };
    }
}
