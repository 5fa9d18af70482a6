/*
 * Plays a looping result effect of small UI shapes scattered over the panel. Start picks a random
 * origin, speed, spin, color and size for each shape, and Update moves each one from its origin
 * using unscaled time. Movement wraps within the panel height, sways sideways and spins.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    // A small, client-only victory or defeat cue.
    public sealed class PortResultParticles : MonoBehaviour
    {
        // Confetti for victory, red/orange rain for defeat.
        public bool victory;

        /// <summary>
        /// Parallel arrays, all indexed by particle number.
        /// </summary>
        private RectTransform[] particles;
        private Vector2[] origins;
        private float[] speeds;
        private float[] spins;
        private float began;

        private void Start()
        {
            // Unscaled time keeps the effect moving when Time.timeScale is zero.
            began = Time.unscaledTime;
            Rect panel = ((RectTransform)transform).rect;
            int count = victory ? 100 : 45;
            particles = new RectTransform[count];
            origins = new Vector2[count];
            speeds = new float[count];
            spins = new float[count];
            for (int i = 0; i < count; i++)
            {
                float x = Random.Range(0f, panel.width);
                // Starting heights spread over one panel height, so the particles don't move in a
                // single row.
                float y = Random.Range(-panel.height, 0f);
                origins[i] = new Vector2(x, y);
                // The int overload of Random.Range excludes the maximum, giving speeds 100 to 239
                // and spins −130 to 129.
                speeds[i] = Random.Range(100, 240);
                spins[i] = Random.Range(-130, 130);
                Color color = victory ? Color.HSVToRGB(Random.value, .8f, 1) : new Color(1, .08f, 0, .6f);
                float width = victory ? Random.Range(5, 11) : Random.Range(3, 7);
                PortShape shape = PortWidgets.Shape(transform, "Particle " + i, x, -y, width, victory ? width * .5f : width, color, color, victory ? 0 : 4);
                particles[i] = shape.rectTransform;
            }
        }
        private void Update()
        {
            if (particles == null) return;
            Rect panel = ((RectTransform)transform).rect;
            float age = Time.unscaledTime - began;
            for (int i = 0; i < particles.Length; i++)
            {
                // Offsets wrap modulo panel height; with height 400, origin y −100, speed 200 and
                // age 1, the offset is 300, giving −300 for victory and −100 otherwise.
                float y = victory
                    ? -Mathf.Repeat(-origins[i].y + speeds[i] * age, panel.height)
                    : -(panel.height - Mathf.Repeat(-origins[i].y + speeds[i] * age, panel.height));
                // Sideways sway of ±20, phase shifted by index so neighbours don't move together.
                particles[i].anchoredPosition = new Vector2(origins[i].x + Mathf.Sin(age * 2 + i) * 20, y);
                particles[i].localRotation = Quaternion.Euler(0, 0, spins[i] * age);
            }
        }
    }
}
