/*
 * Draws the hub backdrop and its animated overlay as UI meshes. PortBackdrop renders one quad that
 * aspect-fills its rect with a landscape texture from Resources. The quad is tinted lighter when
 * welcome is set, or filled flat dark green when no texture loaded. In Awake it adds a
 * PortAtmosphere child. PortAtmosphere rebuilds its mesh about thirty times a second on unscaled
 * time, drawing pulsing firefly discs in the side margins and three faint drifting mist bands.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed class PortBackdrop : MaskableGraphic
    {
        /// <summary>
        /// Only read in OnPopulateMesh, so changing it shows only after the vertices are rebuilt.
        /// </summary>
        public bool welcome;
        Texture2D landscape;
        public override Texture mainTexture { get { return landscape != null ? landscape : Texture2D.whiteTexture; } }
        /// <summary>
        /// A path that fails to load leaves the current texture in place. On success both dirties
        /// are set because the crop UVs depend on the new aspect and mainTexture has changed.
        /// </summary>
        public void UseLandscape(string path)
        {
            var image = Resources.Load<Texture2D>(path);
            if (image == null) return;
            landscape = image; SetVerticesDirty(); SetMaterialDirty();
        }
        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
            landscape = Resources.Load<Texture2D>("Redesign/hub-jungle");
            PortWidgets.Fill(transform, "Canopy atmosphere").gameObject.AddComponent<PortAtmosphere>();
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); var r = rectTransform.rect; if (r.width <= 0 || r.height <= 0) return;
            // Crops the UV rectangle so the texture covers the rect without stretching, centred on
            // the image. For a 2:1 texture in a square frame, image is 2 and frame is 1, so
            // uv.width becomes 0.5 and uv.x 0.25, sampling the middle half. A frame wider than the
            // image trims top and bottom instead.
            var uv = new Rect(0, 0, 1, 1); if (landscape != null)
            {
                var image = (float)landscape.width / landscape.height; var frame = r.width / r.height;
                if (frame > image) { uv.height = image / frame; uv.y = (1 - uv.height) / 2; }
                else { uv.width = frame / image; uv.x = (1 - uv.width) / 2; }
            }
            // Without a texture, mainTexture falls back to white, so this colour alone fills the
            // quad.
            var color = landscape != null ? new Color(welcome ? .92f : .78f, welcome ? .95f : .83f, welcome ? .94f : .84f, 1) : new Color(.025f, .075f, .065f, 1);
            vh.AddVert(new Vector2(r.xMin, r.yMin), color, new Vector2(uv.xMin, uv.yMin)); vh.AddVert(new Vector2(r.xMax, r.yMin), color, new Vector2(uv.xMax, uv.yMin));
            vh.AddVert(new Vector2(r.xMax, r.yMax), color, new Vector2(uv.xMax, uv.yMax)); vh.AddVert(new Vector2(r.xMin, r.yMax), color, new Vector2(uv.xMin, uv.yMax));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }

    public sealed class PortAtmosphere : MaskableGraphic
    {
        Vector3[] lights; float nextRefresh;
        protected override void Awake()
        {
            base.Awake(); raycastTarget = false;
            // A fixed seed gives the same 22 light positions every time. Even indices land in the
            // left 13% of the width and odd ones in the right 13%, all below 82% of the height,
            // with z a random phase of up to about 2π.
            var random = new System.Random(42197);
            lights = new Vector3[22];
            for (var i = 0; i < lights.Length; i++) lights[i] = new Vector3(i % 2 == 0 ? (float)random.NextDouble() * .13f : .87f + (float)random.NextDouble() * .13f,
                (float)random.NextDouble() * .82f, (float)random.NextDouble() * 6.28f);
        }
        /// <summary>
        /// Unscaled time keeps the animation running while the game's time scale is zero.
        /// </summary>
        void Update() { if (Time.unscaledTime < nextRefresh) return; nextRefresh = Time.unscaledTime + .033333335f; SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); var r = rectTransform.rect; var t = Time.unscaledTime;
            if (lights == null) return;
            foreach (var light in lights)
            {
                // Cubing the clipped sine keeps each light dark for half its cycle and only
                // briefly bright, peaking at 0.5 alpha.
                var alpha = Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * .65f + light.z)), 3) * .5f;
                var center = new Vector2(r.xMin + light.x * r.width + Mathf.Sin(t * .18f + light.z) * 7,
                    r.yMin + light.y * r.height + Mathf.Cos(t * .22f + light.z) * 10);
                Disc(vh, center, 5, new Color(.8f, .67f, .29f, alpha * .18f));
                Disc(vh, center, 1.3f, new Color(1, .86f, .48f, alpha));
            }
            for (var b = 0; b < 3; b++)
            {
                // Bands sit at 12%, 20% and 28% of the height, each 70 units tall. Each is two
                // quads sharing the middle row, so alpha ramps from 0 at the edges to 0.025 in the
                // centre.
                var y = r.yMin + r.height * (.12f + b * .08f) + Mathf.Sin(t * .09f + b) * 8;
                var first = vh.currentVertCount;
                var clear = new Color(.34f, .59f, .55f, 0); var faint = new Color(.34f, .59f, .55f, .025f);
                vh.AddVert(new Vector2(r.xMin, y - 35), clear, Vector2.zero); vh.AddVert(new Vector2(r.xMax, y - 35), clear, Vector2.zero);
                vh.AddVert(new Vector2(r.xMax, y), faint, Vector2.zero); vh.AddVert(new Vector2(r.xMin, y), faint, Vector2.zero);
                vh.AddVert(new Vector2(r.xMax, y + 35), clear, Vector2.zero); vh.AddVert(new Vector2(r.xMin, y + 35), clear, Vector2.zero);
                vh.AddTriangle(first, first + 1, first + 2); vh.AddTriangle(first, first + 2, first + 3);
                vh.AddTriangle(first + 3, first + 2, first + 4); vh.AddTriangle(first + 3, first + 4, first + 5);
            }
        }
        static void Disc(VertexHelper vh, Vector2 center, float radius, Color c)
        {
            // Builds a fan of ten triangles from the centre vertex. The eleventh rim vertex
            // repeats the first at 2π to close it, and the rim's zero alpha makes the disc fade
            // outward.
            var first = vh.currentVertCount; vh.AddVert(center, c, Vector2.zero);
            var edge = c; edge.a = 0;
            for (var i = 0; i <= 10; i++) { var a = i * Mathf.PI * 2 / 10; vh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, edge, Vector2.zero); if (i > 0) vh.AddTriangle(first, first + i, first + i + 1); }
        }
    }
}
