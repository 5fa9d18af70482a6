/*
 * Plays the guide's hit and defeat reactions from one sheet of two rows and four columns. Row 0
 * holds the hit frames and row 1 the defeat frames. Each frame carries its own ground-contact
 * pivot so the feet stay planted as the drawing changes. PortBrisatoReactionView uses TryDefeat to
 * build and drive a self-updating defeat animation placed by its ground point.
 */
using UnityEngine;
using UnityEngine.UI;
namespace AlbeTec
{
    public static class PortBrisatoReactionFrames
    {
        public const string ResourcePath = "Redesign/brisato-reaction-sheet";
        /// <summary>
        /// Both durations are in seconds: 0.48 for a hit and 0.96 for a defeat.
        /// </summary>
        public const float HitDuration = 480/1000f, DefeatDuration = 960/1000f;
        /// <summary>
        /// Used to size the cell so that a given standing height fills this share of it. For
        /// example, 125 / 0.8229989 gives a cell of about 151.9.
        /// </summary>
        public const float StandingFraction = .8229989f;
        /// <summary>
        /// These are ground-contact points, one per cell, indexed as row × 4 + column. They are
        /// turned into pivot fractions by dividing by 443.5.
        /// </summary>
        static readonly Vector2[] Contacts = {
            new (281,427), new (280,423), new (219,432), new (230,434),
            new (249,384), new (187,383), new (210,396), new (223,398)
        };
        /// <summary>
        /// attempted makes the load run at most once, so a missing sheet is not looked up again on
        /// every call.
        /// </summary>
        static Texture2D atlas; static bool attempted;
        /// <summary>
        /// Uv maps row 0 to the upper half of the texture and row 1 to the lower half. When facing
        /// left, it starts at the cell's right edge with a negative width to mirror the cell.
        /// TopLeft mirrors the pivot's x the same way, so the contact point stays on the ground
        /// point.
        /// </summary>
        public struct Frame { public Texture2D texture; public int row, column; public Vector2 groundPivot; public Rect Uv(bool left = false) => new Rect((column+(left?1:0))*.25f, (1-row)*.5f, left?-.25f:.25f, .5f); public Vector2 TopLeft(Vector2 ground, Vector2 size, bool left = false) => new Vector2(ground.x - size.x*(left?1-groundPivot.x:groundPivot.x), ground.y - size.y*groundPivot.y); public void Apply(RawImage image, bool left = false) { image.texture = texture; image.uvRect = Uv(left); } }
        public static bool TryHit(float age, out Frame frame)
        {
            frame = default;
            if (age < 0 || age >= HitDuration) return false;
            // Columns change at 0.08, 0.18 and 0.34 s. For example, age 0.2 picks column 2, and
            // ages from 0.34 up to 0.48 hold column 3.
            int column = age < .08f ? 0 : age < .18f ? 1 : age < .34f ? 2 : 3;
            return TryFrame(0, column, out frame);
        }
        /// <summary>
        /// Each column lasts a quarter of 0.96 s, which is 0.24 s, so age 0.5 gives column 2. Later
        /// ages stay on column 3, so this only fails when the sheet is missing.
        /// </summary>
        public static bool TryDefeat(float age, out Frame frame) => TryFrame(1, Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, age)/(DefeatDuration/4)), 0, 3), out frame);
        static bool TryFrame(int row, int column, out Frame frame)
        {
            if (!attempted) { atlas = Resources.Load<Texture2D>(ResourcePath); attempted = true; }
            frame = default;
            if (!atlas) return false;
            frame = new Frame { texture = atlas, row = row, column = column, groundPivot = Contacts[row * 4 + column] / 443.5f };
            return true;
        }
    }

    public sealed class PortBrisatoReactionView : MonoBehaviour
    {
        RawImage picture; RectTransform rect; Vector2 ground, size; float started;
        public static PortBrisatoReactionView PlayDefeat(Transform parent, Vector2 groundPoint, float standingHeight = 125)
        {
            // Probing frame 0 first means nothing is created when the parent is missing or the
            // sheet did not load. Callers then get null.
            if (!parent || !PortBrisatoReactionFrames.TryDefeat(0, out _)) return null;
            var gameObject = new GameObject("Brisato defeat animation", typeof(RectTransform), typeof(RawImage));
            var reaction = gameObject.AddComponent<PortBrisatoReactionView>();
            // Anchor and pivot are both set to the top-left, so the negated top-left y in Draw
            // measures downward from the parent's top.
            reaction.rect = gameObject.GetComponent<RectTransform>(); reaction.rect.SetParent(parent, false); reaction.rect.anchorMin = reaction.rect.anchorMax = new Vector2(0, 1); reaction.rect.pivot = new Vector2(0, 1);
            reaction.picture = gameObject.GetComponent<RawImage>(); reaction.picture.raycastTarget = false;
            // Standing heights below 1 are raised to 1 before sizing. Drawing at age 0 right away
            // means the first visible frame is already placed.
            reaction.ground = groundPoint; reaction.size = Vector2.one * Mathf.Max(1, standingHeight) / PortBrisatoReactionFrames.StandingFraction; reaction.started = Time.unscaledTime; reaction.Draw(0); return reaction;
        }
        /// <summary>
        /// Nothing here removes the object, so after 0.96 s it keeps redrawing the last defeat
        /// pose.
        /// </summary>
        void Update() => Draw(Time.unscaledTime - started);
        void Draw(float age)
        {
            if (!picture || !PortBrisatoReactionFrames.TryDefeat(age, out var frame)) return;
            frame.Apply(picture);
            Vector2 topLeft = frame.TopLeft(ground, size);
            rect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y); rect.sizeDelta = size;
        }
    }
}
