/*
 * Draws an animated biome backdrop and computes per-actor display poses from sampled combat state.
 * The atmosphere graphic seeds 42 particles once, picks colours and drift by biome name, and
 * redraws at a capped rate, with every vertex position derived from the stored redraw time. The
 * motion class keeps one pooled track per actor object. Each frame BeginFrame must run first to
 * advance time and recycle tracks not sampled recently; then Sample is called per actor, comparing
 * position, health and contact timer with the previous sample and returning a pose of offsets,
 * scale, rotation and flash. Attack starts the same lunge from outside the sampling path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>Ambient drifting particles and light shafts, tinted per biome.</summary>
    public sealed class PortBiomeAtmosphere191 : UnityEngine.UI.MaskableGraphic
    {
        struct Drift
        {
            public Vector2 origin;
            public float phase;
            public float size;
            public float pace;
        }

        /// <summary>
        /// Particle origins are normalised to the 0 to 1 range of the rect, so the layout follows
        /// any resize.
        /// </summary>
        readonly Drift[] particles = new Drift[42];
        Color tint;
        Color light;
        Vector2 motion;
        float stretch;
        float lastFrame;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
            // A fixed seed gives the same particle layout, sizes and paces on every run; sizes
            // fall in 1 to 3.6 and paces in 0.65 to 1.5.
            System.Random random = new System.Random(0x3193);
            for (int i = 0; i < particles.Length; i++)
                particles[i] = new Drift
                {
                    origin = new Vector2((float)random.NextDouble(), (float)random.NextDouble()),
                    phase = (float)random.NextDouble() * Mathf.PI * 2f,
                    size = 1f + (float)random.NextDouble() * 2.6f,
                    pace = 0.65f + (float)random.NextDouble() * 0.85f
                };
            // "jungle" has no case of its own, so it takes the default branch.
            SetBiome("jungle");
        }

        public void SetBiome(string biome)
        {
            // Names not listed, including null, use the default palette. Light shafts appear later
            // only for stretch at least 1.05 and vertical drift at most 0.005, which holds for the
            // default and amberSavanna but not for fossilCavern, emberCoast or starMarsh;
            // frostHollows qualifies because its drift is negative.
            switch (biome)
            {
                case "amberSavanna": Set(new Color(1f, .75f, .39f), new Vector2(.029f, .004f), 2.6f, .075f); break;
                case "frostHollows": Set(new Color(.77f, .96f, 1f), new Vector2(.014f, -.043f), 1.15f, .055f); break;
                case "fossilCavern": Set(new Color(.49f, .9f, .8f), new Vector2(.005f, .012f), .85f, .05f); break;
                case "emberCoast": Set(new Color(1f, .53f, .24f), new Vector2(.014f, .059f), 1.4f, .08f); break;
                case "starMarsh": Set(new Color(.72f, .67f, 1f), new Vector2(-.008f, .017f), .8f, .065f); break;
                default: Set(new Color(.96f, .87f, .43f), new Vector2(.008f, -.016f), 1.1f, .09f); break;
            }
            SetVerticesDirty();
        }

        void Set(Color color, Vector2 speed, float aspect, float lightAlpha)
        {
            tint = color;
            // The shaft colour keeps the biome hue with its own low alpha, while particles get
            // their alpha per vertex.
            light = new Color(color.r, color.g, color.b, lightAlpha);
            motion = speed;
            stretch = aspect;
        }

        void Update()
        {
            float concrete = Time.unscaledTime;
            // Unscaled time keeps the drift running when the time scale is zero, and the 0.042
            // second gate limits mesh rebuilds to about 24 per second.
            if (concrete < lastFrame + .042f) return;
            lastFrame = concrete;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vertices)
        {
            vertices.Clear();
            Rect r = rectTransform.rect;
            if (r.width < 1f || r.height < 1f) return;
            // Positions come from the last accepted redraw time rather than the current time, so a
            // rebuild triggered elsewhere reproduces the same frame.
            float time = lastFrame;
            Vector2 origin = r.min, size = r.size;
            if (stretch >= 1.05f && motion.y <= .005f)
            {
                AddLight(vertices, origin, size, .16f + .035f * Mathf.Sin(time * .27f));
                AddLight(vertices, origin, size, .73f + .036f * Mathf.Cos(time * .2f));
            }

            foreach (Drift item in particles)
            {
                float phase = item.phase + time * .75f;
                // Drift plus a small sine wobble is wrapped into 0 to 1, so particles leaving one
                // edge re-enter at the opposite one.
                float x = Mathf.Repeat(item.origin.x + time * motion.x * item.pace + Mathf.Sin(phase) * .009f, 1f);
                float y = Mathf.Repeat(item.origin.y + time * motion.y * item.pace + Mathf.Cos(phase) * .008f, 1f);
                // Alpha fades within 5 percent of any edge: x = 0.02 gives 0.02 × 20 = 0.4, hiding
                // the jump when a particle wraps.
                float edge = Mathf.Clamp01(Mathf.Min(x, 1f - x, y, 1f - y) * 20f);
                Vector2 center = origin + Vector2.Scale(size, new Vector2(x, y));
                // Peak alpha swings between 0.05 and 0.37 with the particle phase before the edge
                // fade is applied.
                Color color = tint; color.a = edge * (.21f + .16f * Mathf.Sin(phase));
                int at = vertices.currentVertCount;
                vertices.AddVert(center, color, Vector2.zero);
                // Only the centre is opaque; the four tips are transparent, giving a soft diamond
                // whose horizontal reach is widened by stretch.
                color.a = 0f;
                vertices.AddVert(center + Vector2.right * item.size * stretch, color, Vector2.zero);
                vertices.AddVert(center + Vector2.up * item.size, color, Vector2.zero);
                vertices.AddVert(center + Vector2.left * item.size * stretch, color, Vector2.zero);
                vertices.AddVert(center + Vector2.down * item.size, color, Vector2.zero);
                // Four fan triangles from the centre; the modulo wraps the last one back to the
                // first tip.
                for (int i = 0; i < 4; i++) vertices.AddTriangle(at, at + 1 + i, at + 1 + (i + 1) % 4);
            }
        }

        void AddLight(UnityEngine.UI.VertexHelper vertices, Vector2 origin, Vector2 size, float position)
        {
            Color faded = light; faded.a = 0;
            // Each shaft starts on the top edge at the given fraction of the width and slants down
            // and left by 26 percent of the width and 80 percent of the height.
            Vector2 nearRight = origin + new Vector2(size.x * position, size.y);
            Vector2 far = nearRight - new Vector2(size.x * .26f, size.y * .8f);
            Vector2 height = Vector2.right * size.x * .11f;
            int at = vertices.currentVertCount;
            vertices.AddVert(nearRight, light, Vector2.zero);
            // The near end spans about 12 percent of the width and the far end 22 percent; only
            // the apex carries the light alpha, so the shaft fades outward.
            vertices.AddVert(nearRight + height * .55f, faded, Vector2.zero);
            vertices.AddVert(far + height, faded, Vector2.zero);
            vertices.AddVert(far - height, faded, Vector2.zero);
            vertices.AddVert(nearRight - height * .55f, faded, Vector2.zero);
            for (int i = 1; i < 4; i++) vertices.AddTriangle(at, at + i, at + i + 1);
        }
    }

    /// <summary>Per-actor readability motion.  Combat state is sampled; it never drives gameplay.</summary>
    public sealed class PortCombatMotion
    {
        /// <summary>
        /// At most 512 actors are tracked; once full, new actors receive a neutral pose.
        /// </summary>
        const int Capacity = 512;
        float time;
        float delta;
        int frame;

        sealed class Track
        {
            public Vector2 previous;
            public Vector2 velocity;
            public Vector2 hitDirection;
            public Vector2 attackDirection;
            public float health;
            public float born;
            public float hitAt;
            public float attackAt;
            public float moveAt;
            public float facing;
            public float distance;
            public float contactTimer;
            public int frame;
        }

        public struct Pose
        {
            public Vector2 offset;
            public Vector2 scale;
            public Vector2 attackDirection;
            public float rotation;
            public float flash;
            public float facing;
            public float lift;
            public float spawn;
            public float attackAge;
            public float hitAge;
            public bool moving;
        }

        readonly Dictionary<object, Track> tracks = new Dictionary<object, Track>(Capacity);
        readonly Stack<Track> spare = new Stack<Track>(Capacity);
        readonly List<object> stale = new List<object>(Capacity);

        public PortCombatMotion()
        {
            // Pre-fills the pool with 96 tracks so early spawns need no allocation.
            for (int i = 0; i < 96; i++) spare.Push(new Track());
        }

        public void Clear()
        {
            foreach (KeyValuePair<object, Track> entry in tracks) spare.Push(entry.Value);
            tracks.Clear(); stale.Clear(); time = 0f; frame = 0;
        }

        public void BeginFrame(float seconds)
        {
            // Clamping keeps the velocity division away from zero and treats a long stall as 0.1
            // seconds.
            delta = Mathf.Clamp(seconds, .0001f, .1f); time += delta; frame++;
            stale.Clear();
            // Tracks not sampled during the last two frames are recycled: at frame 10 a track last
            // seen at frame 7 goes, one seen at frame 8 stays. Keys are collected first because
            // the dictionary cannot be modified while it is enumerated.
            foreach (KeyValuePair<object, Track> entry in tracks)
                if (entry.Value.frame < frame - 2) stale.Add(entry.Key);
            for (int i = 0; i < stale.Count; i++)
            {
                spare.Push(tracks[stale[i]]);
                tracks.Remove(stale[i]);
            }
        }

        public Pose Sample(object actor, Vector2 position, float health, Vector2 threat, float radius,
            float actualContactTimer = -1f)
        {
            // Neutral pose returned for a null actor or when the track limit is reached; ages of
            // -1 mean no attack or hit has happened.
            Pose pose = new Pose { scale = Vector2.one, facing = 1f, spawn = 1f, attackAge = -1f, hitAge = -1f };
            if (actor == null) return pose;
            Track state = EnsureTrack(actor, position, health);
            if (state == null) return pose;
            state.frame = frame;

            // A rising contact timer starts an attack pose towards the threat.
            if (actualContactTimer >= 0f)
            {
                // Only a rise of more than 0.001 starts an attack, so a timer that holds or resets
                // does not retrigger; the default -1 skips this block.
                if (actualContactTimer > state.contactTimer + .001f)
                {
                    state.attackAt = time;
                    state.attackDirection = (threat - position).sqrMagnitude > .01f
                        ? (threat - position).normalized : new Vector2(state.facing, 0f);
                }
                state.contactTimer = actualContactTimer;
            }

            Vector2 displacement = position - state.previous;
            // A jump over 160 units is treated as a teleport and contributes no velocity, walk
            // distance or lean.
            if (displacement.sqrMagnitude > 160f * 160f) displacement = Vector2.zero;
            Vector2 velocity = displacement / delta;
            // Moving means above 5 units per second; moveAt is set only when the smoothed velocity
            // was still below that, marking a start from rest.
            bool moving = velocity.sqrMagnitude > 5f * 5f;
            pose.moving = moving;
            if (moving && state.velocity.sqrMagnitude < 5f * 5f) state.moveAt = time;
            // Exponential smoothing independent of frame rate: at delta 0.016 the factor is 1 −
            // e^(−0.288), about 0.25.
            state.velocity = Vector2.Lerp(state.velocity, velocity, 1f - Mathf.Exp(-18f * delta));
            // The 8 unit per second threshold keeps facing from flipping on small jitter.
            if (Mathf.Abs(state.velocity.x) > 8f) state.facing = Mathf.Sign(state.velocity.x);
            if (health < state.health - .001f)
            {
                state.hitAt = time;
                // Recoil points from the threat towards the actor; when they coincide it falls
                // back to the opposite of facing.
                state.hitDirection = position - threat;
                if (state.hitDirection.sqrMagnitude < .01f)
                    state.hitDirection = new Vector2(-state.facing, 0f);
                state.hitDirection.Normalize();
            }
            state.health = health;
            state.previous = position;
            // Each step adds at most 12 units to the walk distance, limiting the stride cycle on
            // large moves.
            state.distance += Mathf.Min(displacement.magnitude, 12f);

            float age = time - state.born;
            // Spawn pop: scale grows from 0.46 to 1.07 over 0.15 seconds, then settles to 1 by
            // 0.28 seconds; Ease clamps, so later ages stay at 1.
            float grow = age < .15f ? Mathf.Lerp(.46f, 1.07f, Ease(age / .15f)) :
                Mathf.Lerp(1.07f, 1f, Ease((age - .15f) / .13f));
            pose.scale = Vector2.one * grow;
            pose.spawn = Mathf.Clamp01(age / .18f);
            pose.facing = state.facing;

            float speed = Mathf.Clamp01(state.velocity.magnitude / 95f);
            // The stride cycle goes 0 to 1 and back every 20 units walked; lift peaks at 1.7 ×
            // speed, where speed reaches 1 at 95 units per second.
            float cycle = Mathf.PingPong(state.distance / 10f, 1f);
            pose.lift = moving ? Mathf.Sin(cycle * Mathf.PI) * 1.7f * speed : 0f;
            float start = time - state.moveAt;
            // For 0.12 seconds after starting to move, the pose is pushed up to 2.2 units against
            // the direction of travel.
            float burst = start < .12f ? Mathf.Sin(start / .12f * Mathf.PI) : 0f;
            pose.offset -= state.velocity.normalized * (burst * 2.2f);
            pose.rotation = -state.facing * speed * 3.5f;

            float attack = time - state.attackAt;
            pose.attackAge = state.attackAt >= 0f ? attack : -1f;
            pose.attackDirection = state.attackDirection;
            if (attack >= 0f && attack < .28f)
            {
                // Attack curve over 0.28 seconds: wind back to −2.5 by 0.055, lunge to +5 by 0.11,
                // then return to 0.
                float pull = attack < .055f ? -2.5f * Ease(attack / .055f) :
                    attack < .11f ? Mathf.Lerp(-2.5f, 5f, Ease((attack - .055f) / .055f)) :
                    Mathf.Lerp(5f, 0f, Ease((attack - .11f) / .17f));
                pose.offset += state.attackDirection * pull;
                pose.rotation -= state.attackDirection.x * pull * .9f;
                // At the peak pull of 5 the sprite widens by 0.04 and flattens by 0.03.
                pose.scale += new Vector2(pull * .008f, -pull * .006f);
            }

            float hit = time - state.hitAt;
            pose.hitAge = state.hitAt >= 0f ? hit : -1f;
            if (hit >= 0f && hit < .22f)
            {
                // Kick rises linearly over 0.025 seconds and eases back to 0 by 0.22; displacement
                // is capped at 7, so radius 20 gives 4 units.
                float kick = hit < .025f ? hit / .025f : 1f - Ease((hit - .025f) / .195f);
                pose.offset += state.hitDirection * (Mathf.Min(7f, radius * .2f) * kick);
                pose.rotation += state.hitDirection.x * kick * 7f;
                pose.scale += new Vector2(.055f, -.055f) * kick;
                // Flash falls from 1 to 0 over the first 0.12 seconds of a hit.
                pose.flash = 1f - Mathf.Clamp01(hit / .12f);
            }
            // Stride lift is applied last, after attack and hit offsets.
            pose.offset.y -= pose.lift;
            return pose;
        }

        public void Attack(object actor, Vector2 direction)
        {
            Track state;
            if (actor == null || !tracks.TryGetValue(actor, out state)) return;
            // A new attack is ignored while the previous 0.28 second lunge is still playing.
            if (time - state.attackAt < .29f) return;
            state.attackAt = time;
            state.attackDirection = direction.sqrMagnitude > .01f ? direction.normalized : new Vector2(state.facing, 0f);
        }

        public void Attack(object actor, Vector2 position, Vector2 direction)
        {
            // Creates a track when needed so an attack can start before the actor is first
            // sampled; the track starts with health 1.
            if (actor == null || EnsureTrack(actor, position, 1f) == null) return;
            Attack(actor, direction);
        }

        Track EnsureTrack(object actor, Vector2 position, float health)
        {
            Track t;
            if (tracks.TryGetValue(actor, out t)) return t;
            if (tracks.Count >= Capacity) return null;
            t = spare.Count > 0 ? spare.Pop() : new Track();
            t.previous = position; t.velocity = Vector2.zero; t.health = health; t.born = time;
            // Timestamps of −100 put new tracks outside every attack, hit and move window, while
            // born = time starts the spawn animation.
            t.hitAt = t.attackAt = t.moveAt = -100f; t.facing = 1f; t.distance = 0f;
            t.contactTimer = 0f;
            t.hitDirection = t.attackDirection = Vector2.zero; t.frame = frame;
            tracks.Add(actor, t);
            return t;
        }

        public static float BossPulse(float seconds)
        {
            const float interval = 1.8f, cue = .22f;
            // Pulse repeats every 1.8 seconds as a sine hump over the first 22 percent; at 2.0
            // seconds the stage is 0.111, giving nearly 1.
            float stage = Mathf.Repeat(seconds, interval) / interval;
            return stage < cue ? Mathf.Sin(stage / cue * Mathf.PI) : 0f;
        }

        static float Ease(float value)
        {
            float x = Mathf.Clamp01(value);
            // Smoothstep: zero slope at both ends, with input clamped to 0 to 1.
            return x * x * (3f - 2f * x);
        }
    }
}
