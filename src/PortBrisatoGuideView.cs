/*
 * Draws the guide character walking into a warm clearing scene and then standing idle, with a
 * short gesture on request. Initialize builds every layer once, back to front. It also records
 * when the walk started. Update then redraws the character each frame from that one timestamp.
 * PortActorFrames chooses the pose, and Draw places the chosen cell so its foot lands on a moving
 * ground point.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed class PortBrisatoGuideView : MonoBehaviour
    {
        RawImage brisato;
        RectTransform scene;
        /// <summary>
        /// entered is the walk start in unscaled time. gestureAt starts at -10 so no gesture window
        /// is open on the first frames. sceneWidth and sceneHeight keep the size passed to
        /// Initialize for Draw to use.
        /// </summary>
        float entered; readonly PortActorFrames frames = new PortActorFrames(); float gestureAt = -10f, sceneWidth, sceneHeight;
        /// <summary>
        /// The walk lasts 2.25 seconds, so this becomes true once that time has passed since
        /// entered.
        /// </summary>
        public bool Arrived => Time.unscaledTime - entered >= 2.25f;
        public int PoseRow => frames.CurrentRow;
        public int PoseColumn => frames.CurrentColumn;
        public void Initialize(float width, float height, bool walkIn = true)
        {
            scene = (RectTransform)transform; sceneWidth = width; sceneHeight = height;
            // The mask clips the character while it starts at x = -90, outside the left edge.
            gameObject.AddComponent<RectMask2D>();
            var environment = Resources.Load<Texture2D>("Redesign/savanna-rest-background-v1");
            PortWidgets.Picture(scene, "Warm illustrated clearing", environment, 0, 0, width, height);
            // Darkens the lower third, from a fully transparent color to 0.6 alpha.
            PortWidgets.Shape(scene, "Camp vignette shade", 0, height * .67f, width, height * .33f, new Color(.11f, .075f, .035f, 0), new Color(.08f, .055f, .025f, .6f));
            var shelter = Resources.Load<Texture2D>("Redesign/savanna-rest-objects-v1");
            // The shelter art is optional, and all three pieces cut from it are skipped when it
            // fails to load.
            if (shelter)
            {
                // The height keeps a 370:450 ratio to the width, so a 1000-wide scene gives 390 ×
                // about 320.7.
                float shelterWidth = width * .39f, shelterHeight = shelterWidth * 370f / 450f;
                PortWidgets.Picture(scene, "Illustrated shelter supports", shelter, width * .53f + shelterWidth / 30f, height * .19f, shelterWidth * 420f / 450f, shelterHeight).uvRect = new Rect(.7553551f, .5039459f, .2367531f, .4171364f);
                PortWidgets.Picture(scene, "Illustrated shelter", shelter, width * .53f, height * .19f, shelterWidth, shelterHeight).uvRect = new Rect(.4988726f, .5039459f, .25366405f, .4171364f);
                PortWidgets.Picture(scene, "Illustrated stone ring", shelter, width * .62f, height * .64f, width * .22f, width * .22f * 300f / 480f).uvRect = new Rect(.011273957f, .041713655f, .27057496f, .33821872f);
            }
            PortWidgets.Shape(scene, "Guide ground shadow", width * .17f, height * .79f, width * .25f, 13, new Color(.07f, .045f, .025f, .3f), new Color(.07f, .045f, .025f, .3f), 7).raycastTarget = false;
            // The character starts as a 1x1 placeholder because Draw sets its real size. Without a
            // walk-in, entered is moved back by the full walk time so Arrived is already true,
            // which lets the immediate Gesture call take effect.
            brisato = PortWidgets.Picture(scene, "Brisato authored walk then idle", null, 0, 0, 1, 1); entered = Time.unscaledTime - (walkIn ? 0 : 2.25f); Draw(); if (!walkIn) Gesture();
        }
        /// <summary>
        /// Ignored while walking, so a gesture cannot cut into the walk-in.
        /// </summary>
        public void Gesture() { if (Arrived) gestureAt = Time.unscaledTime; }
        void Update() => Draw();
        void Draw()
        {
            if (!brisato) return;
            float age = Mathf.Max(0, Time.unscaledTime - entered); bool walking = age < 2.25f;
            // x moves from -90 to 30% of the width over the walk, then stays there. For example,
            // at 1.125 s in an 800-wide scene it is -90 + (240 + 90) × 0.5 = 75.
            float x = Mathf.Lerp(-90, sceneWidth * .30f, Mathf.Clamp01(age / 2.25f)), gesture = Time.unscaledTime - gestureAt;
            // The gesture time is passed only while idle and within about 0.286 s of the gesture,
            // otherwise -1. If no frame can be selected, the picture keeps its last placement.
            if (!frames.Select(walking, !walking && gesture < .2857143f ? gesture : -1, Time.unscaledTime)) return;
            // The height is 77% of the scene, capped at 245.
            float height = Mathf.Min(sceneHeight * .77f, 245);
            Vector2 size = Vector2.Scale(Vector2.one * height, frames.DrawnCellRatio);
            Vector2 pos = frames.TopLeftForFoot(new Vector2(x, sceneHeight * .82f), size);
            // The y from TopLeftForFoot is negated when written to anchoredPosition. The foot
            // point itself sits at 82% of the scene height.
            brisato.rectTransform.anchoredPosition = new Vector2(pos.x, -pos.y); brisato.rectTransform.sizeDelta = size;
            frames.ApplySelected(brisato);
        }
    }
}
