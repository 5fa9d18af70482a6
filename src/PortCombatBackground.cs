/*
 * Draws a full-rect UI background as a custom mesh that is rebuilt every frame. When an arena
 * texture is loaded it emits one textured quad. Otherwise it builds a vertex-colored gradient grid
 * with two drifting color orbs and overlays 30 particle discs. SetBiome swaps the texture through
 * a per-biome cache and forwards the biome to a child atmosphere component created in Awake. The
 * theme field selects the colors and is clamped to 0–7 first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed class PortCombatBackground : MaskableGraphic
    {
        /// <summary>
        /// Particle positions are fractions of the rect (0–1), not pixels. Velocity becomes pixel
        /// drift only at draw time, so particles follow any resize.
        /// </summary>
        private struct Particle
        {
            public Vector2 position;
            public Vector2 velocity;
            public float radius;
            public float alpha;
        }

        private string biomeId = "jungle";
        /// <summary>
        /// Caches arena textures per resolved biome id. A failed load is stored as null, so later
        /// switches to that biome take the jungle fallback path again.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Texture2D> arenas = new();

        public int theme = 0;
        /// <summary>
        /// RGB base colors on a 0–255 scale, one per theme. Vertex colors divide them by 255, as
        /// they do the orb colors below.
        /// </summary>
        private static readonly Vector3[] Bases = new[]{new Vector3(70,65,60), new Vector3(65,75,60), new Vector3(60,65,70), new Vector3(75,65,55), new Vector3(65,68,70), new Vector3(55,70,60), new Vector3(58,62,65), new Vector3(68,72,62)};
        private static readonly Vector3[] Orbs = new[]{new Vector3(90,85,80), new Vector3(80,95,75), new Vector3(75,85,95), new Vector3(95,85,75), new Vector3(80,85,90), new Vector3(70,90,80), new Vector3(75,80,85), new Vector3(85,92,78)};
        private readonly Particle[] particles = new Particle[30];
        private Texture2D arena;
        private PortBiomeAtmosphere191 atmosphere;
        private bool initialized;

        /// <summary>
        /// Compares the resolved profile id rather than the argument, so any id that resolves to
        /// the current biome does no texture or mesh work.
        /// </summary>
        public void SetBiome(string id){var profile=PortBiomes.Get(id); if(biomeId==profile.id) return; biomeId=profile.id;
            atmosphere?.SetBiome(biomeId);
            if(!arenas.TryGetValue(profile.id,out arena)) { arena=Resources.Load<Texture2D>(profile.backgroundResource); arenas[profile.id]=arena; }
            // A biome with no loadable texture falls back to the jungle arena, so the textured
            // path is taken whenever that resource exists.
            if(arena==null) arena=Resources.Load<Texture2D>("Redesign/arena-jungle");
            SetMaterialDirty(); SetVerticesDirty();}
        /// <summary>
        /// With no arena, a white texture lets the gradient grid's vertex colors show unchanged.
        /// </summary>
        public override Texture mainTexture => arena!=null?arena:Texture2D.whiteTexture;
        protected override void Awake()
        {
            base.Awake();
            // Not put in the cache. A SetBiome call that resolves to "jungle" returns early and
            // keeps this texture.
            arena=Resources.Load<Texture2D>("Redesign/arena-jungle");
            atmosphere = PortWidgets.Fill(transform, "Biome atmosphere").gameObject.AddComponent<PortBiomeAtmosphere191>();
            // The fixed seed gives the same particle layout on every run. Velocity components fall
            // in −0.15..0.15, radius in 0.5–2 and alpha in 0.2–0.5.
            var rng = new System.Random(7137);
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i] = new Particle { position = new Vector2((float)rng.NextDouble(), (float)rng.NextDouble()), velocity = (new Vector2((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f) * .3f), radius = .5f + (float)rng.NextDouble() * 1.5f, alpha = .2f + (float)rng.NextDouble() * .3f };
            }
            initialized = true;
        }
        /// <summary>
        /// Dirty every frame because orb and particle positions are computed from Time.unscaledTime
        /// rather than stored.
        /// </summary>
        private void Update() => SetVerticesDirty();
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            float w = r.width, h = r.height;
            // A zero or negative size leaves the cleared mesh empty.
            if (w <= 0 || h <= 0) return;
            int t = Mathf.Clamp(theme, 0, 7);
            float time = Time.unscaledTime;
            if(arena!=null){
                Color[] tints={new Color(.91f,.91f,.88f),new Color(.91f,1,.92f),new Color(.84f,.91f,1),new Color(1,.88f,.76f),new Color(.9f,.96f,.98f),new Color(.82f,1,.91f),new Color(.83f,.87f,.94f),new Color(1,.97f,.84f)};
                // The per-theme tint applies only to the jungle biome; other biome textures draw
                // untinted.
                var tint=biomeId=="jungle"?tints[t]:Color.white;
                vh.AddVert(new Vector2(r.xMin,r.yMin),tint,new Vector2(0,0));
                vh.AddVert(new Vector2(r.xMax,r.yMin),tint,new Vector2(1,0));
                vh.AddVert(new Vector2(r.xMax,r.yMax),tint,new Vector2(1,1));
                vh.AddVert(new Vector2(r.xMin,r.yMax),tint,new Vector2(0,1));
                // The textured path returns here, so it draws no gradient and no particles.
                vh.AddTriangle(0,1,2); vh.AddTriangle(0,2,3); return;
            }
            // Orb centers swing around 30%/40% and 70%/60% of the rect, by up to 80 and 70 pixels
            // horizontally and 60 vertically.
            Vector2 o1 = new Vector2(w * .3f + Mathf.Sin(time * .4f) * 80f, h * .4f + Mathf.Cos(time * .3f) * 60f);
            Vector2 o2 = new Vector2(w * .7f + Mathf.Sin(time * .5f) * 70f, h * .6f + Mathf.Cos(time * .4f) * 60f);
            // 49 columns by 31 rows of vertices (48×30 cells). A vertex's index is j*49+i, which
            // holds because the helper was cleared first.
            for (int j = 0; j <= 30; j++)
            {
                for (int i = 0; i <= 48; i++)
                {
                    float x = i * w / 48f, y = j * h / 30f;
                    // Projects the point onto the rect's diagonal: 0 at the top-left and 1 at the
                    // bottom-right, since y counts down from the top edge.
                    float dist = Mathf.Clamp01((x * w + y * h) / (w * w + h * h));
                    // The brightness offset is +5 at dist 0, −5 at 0.5 and 0 at 1. For example,
                    // dist 0.25 gives Lerp(5,−5,0.5)=0.
                    var col = Bases[t] + Vector3.one * (dist < .5f ? Mathf.Lerp(5, -5, dist * 2) : Mathf.Lerp(-5, 0, (dist - .5f) * 2));
                    float intensity = t == 1 || t == 5 ? .2f : .15f;
                    // Orb weight falls linearly to zero at 180 pixels. A vertex 90 pixels from o1
                    // under theme 0 takes (1−0.5)×0.15=0.075 of the orb color. The second orb
                    // blends toward a color 10 darker.
                    col = Vector3.Lerp(col, Orbs[t], Mathf.Max(0, 1 - Vector2.Distance(new Vector2(x, y), o1) / 180f) * intensity);
                    col = Vector3.Lerp(col, Orbs[t] - Vector3.one * 10f, Mathf.Max(0, 1 - Vector2.Distance(new Vector2(x, y), o2) / 180f) * intensity);
                    vh.AddVert(new Vector2(r.xMin + x, r.yMax - y), new Color(col.x / 255f, col.y / 255f, col.z / 255f, 1f), Vector2.zero);
                    // Joins each vertex with its left, upper and upper-left neighbours into the
                    // cell's two triangles.
                    if (i > 0 && j > 0) { int idx = j * 49 + i; vh.AddTriangle(idx, idx - 49 - 1, idx - 1); vh.AddTriangle(idx, idx - 49, idx - 49 - 1); }
                }
            }
            // Particles are skipped until Awake has filled the array.
            if (!initialized) return;
            for (int p = 0; p < particles.Length; p++)
            {
                var pt = particles[p];
                // PingPong bounces the drift between 0 and the rect size. For example, fraction
                // 0.5, w 800 and velocity 0.1 at 10 s give 400+60=460.
                float x = Mathf.PingPong(pt.position.x * w + pt.velocity.x * time * 60f, w);
                float y = Mathf.PingPong(pt.position.y * h + pt.velocity.y * time * 60f, h);
                var pos = new Vector2(r.xMin + x, r.yMax - y);
                var c = Orbs[t] + Vector3.one * 10f;
                var color = new Color(c.x / 255, c.y / 255, c.z / 255, pt.alpha);
                // Particle vertices follow the grid, so their indices start from the running
                // vertex count.
                int center = vh.currentVertCount;
                vh.AddVert(pos, color, Vector2.zero);
                // Nine rim vertices at 45° steps. The ninth repeats the first angle, so the eight
                // triangles close the disc.
                for (int k = 0; k <= 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    vh.AddVert(pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * pt.radius, color, Vector2.zero);
                    if (k > 0) vh.AddTriangle(center, center + k, center + k + 1);
                }
            }
        }
    }
}
