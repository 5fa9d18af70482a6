/*
 * Plays a short tile reveal over 0.58 s of unscaled time. The cover fades and grows, the fossil
 * scales from 0.9 to 1, and the dust sprite steps through atlas frames while fading. Settle snaps
 * the images to rest but is ignored mid-animation; Stop ends playback and settles uncovered.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>Short tile-local reveal animation.</summary>
    public sealed class PortDigRevealFx : MonoBehaviour
    {
        public RawImage cover;
        public RawImage fossil;
        public RawImage dust;

        private float elapsed;
        private bool playing;

        public bool IsPlaying => playing;

        /// <summary>
        /// Does nothing while playing, so a refresh cannot cut an animation short; Stop forces it.
        /// </summary>
        public void Settle(bool covered)
        {
            if (playing) return;
            if (cover != null)
            {
                cover.gameObject.SetActive(covered);
                cover.color = Color.white;
                cover.rectTransform.localScale = Vector3.one;
            }
            if (fossil != null) fossil.rectTransform.localScale = Vector3.one;
            if (dust != null) dust.gameObject.SetActive(false);
        }

        public void Stop()
        {
            playing = false;
            Settle(false);
        }

        public void Play()
        {
            // Requires all three images, because Update uses them without null checks once
            // playing.
            if (cover == null || fossil == null || dust == null) return;
            playing = true;
            elapsed = 0;
            cover.gameObject.SetActive(true);
            cover.color = Color.white;
            fossil.rectTransform.localScale = Vector3.one * .9f;
            dust.gameObject.SetActive(true);
            dust.color = new Color(1f, .86f, .64f, .9f);
        }

        private void Update()
        {
            if (!playing) return;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / 0.58f);
            // Smoothstep easing. At 0.29 s, t and eased are both 0.5, giving cover alpha 0.5 and
            // scale 1.09.
            float eased = t * t * (3f - 2f * t);
            cover.color = new Color(1, 1, 1, 1 - eased);
            cover.rectTransform.localScale = Vector3.one * (1 + .18f * eased);
            fossil.rectTransform.localScale = Vector3.one * (.9f + .1f * eased);
            Texture2D atlas;
            Rect uv;
            // Caps progress below 1, so the frame lookup never receives exactly 1. If the lookup
            // fails, dust keeps its previous texture.
            if (PortSkillVfx.AtlasFrame(5, Mathf.Min(.999f, t), out atlas, out uv)) { dust.texture = atlas; dust.uvRect = uv; }
            dust.rectTransform.localScale = Vector3.one * (.7f + .55f * t);
            dust.color = new Color(1, .86f, .64f, .9f * (1 - t));
            // On the final frame, hides the cover and dust and restores the fossil's scale.
            if (t >= 1)
            {
                playing = false;
                cover.gameObject.SetActive(false);
                dust.gameObject.SetActive(false);
                fossil.rectTransform.localScale = Vector3.one;
            }
        }
    }
}
