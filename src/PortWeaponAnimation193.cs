/*
 * Drives the animated visuals for an upgrade tree and for weapon poses. PortTreeMotion turns a
 * node's level, maximum, unlock and affordability into colours and a status word, and pulses its
 * halo and emblem. PortTreeBranch colours the connector between two nodes and runs a glint along
 * its route. PortWeaponAnimation193 picks which orbital's weapon is posed next and turns elapsed
 * clock time into a pose Sample: Release records a shot, and Read yields the pose for the current
 * moment. PortWeaponGlyph204 draws small weapon icons as coloured quads in a UI mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Animation uses unscaled time, so the halo and emblem keep pulsing even when Time.timeScale
    /// is zero.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PortTreeMotion : MonoBehaviour
    {
        public PortShape halo, disc;
        public Text caption, stateLabel;
        public RectTransform emblem;
        /// <summary>
        /// The last* fields cache the previous SetState arguments so repeated identical calls do no
        /// work; initialized makes sure the first call always applies, even when its arguments
        /// equal the default zeros.
        /// </summary>
        bool ready, hovered, owned, complete, initialized, lastUnlocked, lastCanBuy;
        int lastLevel, lastMaximum;
        float phase;
        /// <summary>
        /// Remembers which Text had its alignByGeometry changed, and that label's original value,
        /// so it can be restored if stateLabel is swapped.
        /// </summary>
        Text alignedStateLabel179;
        bool originalStateAlign179;

        public void SetState(int level, int maximum, bool unlocked, bool canBuy)
        {
            // Returns early only after at least one full apply, and only when all four inputs are
            // unchanged.
            if (initialized && level == lastLevel && maximum == lastMaximum
                && unlocked == lastUnlocked && canBuy == lastCanBuy) return;
            initialized = true;
            lastLevel = level; lastMaximum = maximum;
            lastUnlocked = unlocked; lastCanBuy = canBuy;
            ready = canBuy;
            owned = level > 0;
            // With maximum 0, a level-0 node counts as complete, because 0 >= 0.
            complete = level >= maximum;
            // Priority is complete, then ready, then owned, then unlocked, then locked; for
            // example, level 3 of 3 with canBuy true still gets Amber.
            Color accent = complete ? PortWidgets.Amber
                : (ready ? PortWidgets.TealLight : owned ? new Color(.31f,.70f,.59f)
                : unlocked ? new Color(.29f,.47f,.44f) : new Color(.25f,.34f,.33f));
            disc.color = complete ? new Color(.28f,.20f,.09f,.97f)
                : (ready ? new Color(.09f,.30f,.27f,.98f) : owned ? new Color(.09f,.24f,.21f,.95f)
                : new Color(.07f,.12f,.12f,.92f));
            disc.borderColor = accent;
            disc.SetVerticesDirty();
            caption.color = complete ? new Color(1f,.85f,.56f) : ready ? Color.white
                : (owned ? new Color(.80f,.94f,.86f) : new Color(.60f,.70f,.67f));
            // Any state change resets the label to its non-free form, so a previous FREE stays
            // cleared until ShowFreeCost179 is called again.
            UpdateStateLabel179(false);
            UpdateHalo();
        }
        public void ShowFreeCost179(bool free)
        {
            // Ignored before the first SetState, since ready and complete are not yet known.
            if (!initialized || stateLabel == null) return;
            UpdateStateLabel179(free);
        }
        void UpdateStateLabel179(bool free)
        {
            // FREE is shown only when the node is purchasable, not yet maxed, and the caller flags
            // it free.
            bool gift = ready && !complete && free;
            // When a different Text is assigned, the old label gets its original alignByGeometry
            // back and the new label's value is captured.
            if (!ReferenceEquals(alignedStateLabel179, stateLabel))
            {
                if (alignedStateLabel179 != null) alignedStateLabel179.alignByGeometry = originalStateAlign179;
                alignedStateLabel179 = stateLabel;
                originalStateAlign179 = stateLabel.alignByGeometry;
            }
            // A gift forces geometry alignment on; otherwise the label's original setting is
            // restored.
            stateLabel.alignByGeometry = gift || originalStateAlign179;
            stateLabel.text = complete ? "MASTERED" : ready ? (gift ? "FREE" : "READY") : owned ? "OWNED"
                : (lastUnlocked ? "CHECK COST" : "LOCKED");
            stateLabel.color = complete || gift ? PortWidgets.Amber : ready ? PortWidgets.TealLight
                : owned ? new Color(.56f,.79f,.68f) : new Color(.48f,.59f,.56f);
        }
        /// <summary>
        /// Redraws immediately so the hover shows even on a frame where Update returns early.
        /// </summary>
        public void SetHover(bool value) { hovered = value; UpdateHalo(); }
        void Update()
        {
            if (halo == null) return;
            phase += Time.unscaledDeltaTime;
            UpdateHalo();
            if (emblem != null)
            {
                // Amplitude is 2.5% at 2.2 rad/s, a period of about 2.86 seconds; nodes that are
                // not ready snap back to scale 1.
                float pulse = ready ? .025f * Mathf.Sin(phase * 2.2f) : 0f;
                emblem.localScale = Vector3.one * (1f + pulse);
            }
        }
        void UpdateHalo()
        {
            if (halo == null) return;
            // pulse runs from 0 to 1, so a ready halo's alpha swings between .18 and .34; hovering
            // overrides it with .52.
            float pulse = ready ? (.5f + .5f * Mathf.Sin(phase * 2.2f)) : 0f;
            float alpha = hovered ? .52f : (ready ? .18f + .16f * pulse : complete ? .15f : owned ? .10f : .035f);
            Color c = complete ? PortWidgets.Amber : PortWidgets.TealLight;
            // The fill uses 14% of the border alpha, e.g. .52 × .14 ≈ .073 while hovered.
            halo.color = new Color(c.r,c.g,c.b,alpha * .14f);
            halo.borderColor = new Color(c.r,c.g,c.b,alpha);
            // Hovering scales the halo to 1.08; a ready node breathes between 1 and 1.025.
            halo.rectTransform.localScale = Vector3.one * (1f + (hovered ? .08f : ready ? .025f * pulse : 0f));
            halo.SetVerticesDirty();
        }
        /// <summary>
        /// Only hover and scales are reset here; colours are refreshed by the next UpdateHalo.
        /// </summary>
        void OnDisable()
        {
            hovered = false;
            if (emblem != null) emblem.localScale = Vector3.one;
            if (halo != null) halo.rectTransform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Colours a connector between fromId and toId, either as a single track or as a multi-segment
    /// route, and moves a glint along it while the target can be bought or a purchase plays.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PortTreeBranch : MonoBehaviour
    {
        public PortShape track, glint;
        public string fromId, toId;
        /// <summary>
        /// Per-segment lengths and their total are computed once in SetRoute so Update can walk the
        /// route by distance.
        /// </summary>
        PortShape[] routeTracks;
        Vector2[] routePoints;
        float[] routeLengths;
        float routeLength;
        bool ready, purchaseRun;
        float phase, purchaseTime;

        public void SetRoute(Vector2[] points, PortShape[] segments)
        {
            // Bad input is ignored and any earlier route is kept; there must be one segment per
            // consecutive point pair, e.g. 3 points and 2 segments.
            if (points == null || segments == null || points.Length < 2 || segments.Length != points.Length - 1) return;
            routePoints = points; routeTracks = segments;
            routeLengths = new float[segments.Length]; routeLength = 0f;
            for (int i = 0; i < segments.Length; i++) { routeLengths[i] = Vector2.Distance(points[i], points[i+1]); routeLength += routeLengths[i]; }
            // A centred pivot makes the glint's position its midpoint and rotates it about its
            // middle.
            glint.rectTransform.pivot = new Vector2(.5f, .5f);
        }

        public void SetState(int fromLevel, int toLevel, bool unlocked, bool canBuy)
        {
            // A branch is ready only when the target is affordable and the source node is owned.
            ready = canBuy && fromLevel > 0;
            Color color = toLevel > 0 ? PortWidgets.Amber
                : (ready ? PortWidgets.TealLight : unlocked ? new Color(.30f,.55f,.49f) : new Color(.19f,.34f,.32f));
            // A loot upgrade overrides the state colour for the track and the glint; in that case
            // only the alpha still reflects state.
            PortLootUpgrade loot = PortLootTree192.Find(toId);
            if (loot != null) { color = PortApp.LootColor192(loot.Material); glint.color = color; glint.bottomColor = color; }
            // Alpha is .88 when ready, .70 once the target is owned, and .42 otherwise.
            Color fill = new Color(color.r,color.g,color.b,ready ? .88f : toLevel > 0 ? .70f : .42f);
            // Once a route is set, its segments are recoloured and the single track is left
            // untouched.
            if (routeTracks != null)
            {
                foreach (PortShape segment in routeTracks)
                {
                    segment.color = fill;
                    segment.bottomColor = fill;
                    segment.SetVerticesDirty();
                }
            }
            else
            {
                track.color = fill;
                track.bottomColor = fill;
                track.SetVerticesDirty();
            }
            glint.gameObject.SetActive(ready || purchaseRun);
        }
        /// <summary>
        /// Restarts the one-shot run from the beginning even if one is already playing.
        /// </summary>
        public void PlayPurchase()
        {
            purchaseRun = true; purchaseTime = 0f;
            glint.gameObject.SetActive(true);
        }
        void Update()
        {
            if ((!ready && !purchaseRun) || glint == null) return;
            const float travel = .52f;
            // The looping sweep advances .48 cycles per second, about 2.08 seconds per pass; a
            // purchase run ignores it and uses its own timer.
            phase = Mathf.Repeat(phase + Time.unscaledDeltaTime * .48f, 1f);
            float t = phase;
            if (purchaseRun)
            {
                purchaseTime += Time.unscaledDeltaTime;
                // A purchase run crosses the whole route in .52 seconds.
                t = Mathf.Clamp01(purchaseTime / travel);
                // When the run ends, the glint stays visible only if the branch is still ready.
                if (t >= 1f) { purchaseRun = false; glint.gameObject.SetActive(ready); }
            }
            if (routePoints != null)
            {
                // Walks the segments, subtracting lengths until the target distance falls inside
                // one; the last segment takes any remainder. Example: lengths 30 and 50, t = .5
                // gives target 40, which becomes 10 into segment two, a lerp of 10/50 = .2.
                float target = routeLength * t;
                for (int i = 0; i < routeLengths.Length; i++)
                {
                    float length = routeLengths[i];
                    if (target > length && i < routeLengths.Length - 1) target -= length;
                    else
                    {
                        Vector2 p = Vector2.Lerp(routePoints[i], routePoints[i+1], length > 0 ? target / length : 0);
                        // Route y values increase in the opposite direction to anchoredPosition,
                        // so y is negated here and in the rotation angle.
                        glint.rectTransform.anchoredPosition = new Vector2(p.x, -p.y);
                        Vector2 d = routePoints[i+1] - routePoints[i];
                        glint.transform.localRotation = Quaternion.Euler(0f,0f,-Mathf.Atan2(d.y,d.x) * Mathf.Rad2Deg);
                        return;
                    }
                }
                return;
            }
            // Without a route, the glint slides horizontally from x = 5 to the rect width minus 9,
            // but never short of 5.
            float width = Mathf.Max(5f, ((RectTransform)transform).rect.width - 9f);
            glint.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(5f, width, t), 0f);
        }
    }

    /// <summary>
    /// Sequences weapon poses for one PortState: orbitals take turns in list order through a
    /// wrapping slot, and each release plays Hold and then Recover before the next orbital is
    /// posed.
    /// </summary>
    internal sealed class PortWeaponAnimation193
    {
        internal enum Phase { None, Windup, Release, Recovery, Ready }
        internal enum Prop
        { StarterSpear, Dagger, Bow, Staff, Wand, Hammer, Crossbow, DragonSpear, Stars, Blade, Axe, ArcaneStaff, HunterBow, None }
        /// <summary>
        /// Hand offset and angle of a pose; Between eases t with SmoothStep, so t = .25 blends
        /// .15625 of the way, while .5 stays .5.
        /// </summary>
        internal readonly struct Grip
        {
            internal readonly Vector2 Hand;
            internal readonly float Angle;
            internal Grip(float x, float y, float angle) { Hand = new Vector2(x, y); Angle = angle; }
            internal static Grip Between(Grip a, Grip b, float t)
            {
                t = Mathf.SmoothStep(0f, 1f, t);
                return new Grip(Mathf.Lerp(a.Hand.x, b.Hand.x, t), Mathf.Lerp(a.Hand.y, b.Hand.y, t),
                    Mathf.Lerp(a.Angle, b.Angle, t));
            }
        }
        /// <summary>
        /// Windup, Hold and Recover are in the same seconds as the clock passed to Release and
        /// Read; LoadBody and StrikeBody become the Sample's Body during windup and strike.
        /// </summary>
        internal sealed class Clip
        {
            internal readonly Prop Shape;
            internal readonly int LoadBody, StrikeBody;
            internal readonly float Windup, Hold, Recover;
            internal readonly Grip Load, Strike, Follow;
            internal Clip(Prop shape, int loadBody, int strikeBody, float windup, float hold, float recover,
                Grip load, Grip strike, Grip follow)
            {
                Shape = shape; LoadBody = loadBody; StrikeBody = strikeBody;
                Windup = windup; Hold = hold; Recover = recover;
                Load = load; Strike = strike; Follow = follow;
            }
        }
        /// <summary>
        /// default(Sample) has a null Id and Phase.None, and is what Read returns when nothing
        /// should be posed.
        /// </summary>
        internal readonly struct Sample
        {
            internal readonly string Id;
            internal readonly Clip Clip;
            internal readonly Phase Phase;
            internal readonly Grip Grip;
            internal readonly Vector2 Aim, Origin;
            internal readonly int Body;
            internal readonly float Progress;
            internal Sample(string id, Clip clip, Phase phase, Grip grip, Vector2 aim, Vector2 origin,
                int body, float progress)
            {
                Id = id; Clip = clip; Phase = phase; Grip = grip; Aim = aim;
                Origin = origin; Body = body; Progress = progress;
            }
        }
        /// <summary>
        /// Weapon ids missing from this table get no poses: Release returns false and Read returns
        /// default for them.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, Clip> Clips = new Dictionary<string, Clip>
        {
            ["sword"] = new Clip(Prop.StarterSpear, 1, 2, .250f, .095f, .170f,
                new Grip(-12,-48,-30), new Grip(17,-37,0), new Grip(13,-32,0)),
            ["dagger"] = new Clip(Prop.Dagger, 1, 2, .170f, .080f, .140f,
                new Grip(-15,-26,142), new Grip(28,-40,5), new Grip(14,-31,52)),
            ["bow"] = new Clip(Prop.Bow, 0, 3, .310f, .120f, .130f,
                new Grip(23,-49,2), new Grip(29,-51,0), new Grip(20,-36,28)),
            ["staff"] = new Clip(Prop.Staff, 3, 2, .270f, .110f, .170f,
                new Grip(-10,-55,-118), new Grip(23,-45,-26), new Grip(21,-23,33)),
            ["wand"] = new Clip(Prop.Wand, 0, 0, .170f, .092f, .140f,
                new Grip(13,-57,-91), new Grip(26,-57,-6), new Grip(17,-48,28)),
            ["hammer"] = new Clip(Prop.Hammer, 3, 2, .350f, .121f, .220f,
                new Grip(-13,-64,-126), new Grip(26,-26,24), new Grip(17,-25,71)),
            ["crossbow"] = new Clip(Prop.Crossbow, 1, 1, .280f, .104f, .180f,
                new Grip(12,-34,23), new Grip(23,-42,0), new Grip(10,-43,-18)),
            ["spear"] = new Clip(Prop.DragonSpear, 3, 2, .290f, .096f, .180f,
                new Grip(-17,-42,-66), new Grip(31,-44,3), new Grip(14,-29,57)),
            ["shuriken"] = new Clip(Prop.Stars, 1, 2, .210f, .090f, .160f,
                new Grip(-11,-48,147), new Grip(32,-50,-13), new Grip(23,-35,74)),
            ["celestial"] = new Clip(Prop.Blade, 3, 2, .340f, .145f, .200f,
                new Grip(-13,-52,-162), new Grip(27,-47,-16), new Grip(16,-26,85)),
            ["battleAxe"] = new Clip(Prop.Axe, 3, 2, .360f, .128f, .220f,
                new Grip(-21,-59,179), new Grip(29,-42,-18), new Grip(12,-25,-69)),
            ["arcaneStaff"] = new Clip(Prop.ArcaneStaff, 1, 3, .330f, .133f, .190f,
                new Grip(9,-32,94), new Grip(22,-60,-46), new Grip(13,-37,-87)),
            ["hunterBow"] = new Clip(Prop.HunterBow, 1, 2, .320f, .125f, .150f,
                new Grip(21,-36,-29), new Grip(38,-46,-4), new Grip(22,-36,15))
        };

        PortState owner;
        PortOrbital next;
        int slot;
        string released;
        float firedAt;
        Vector2 aim, origin;

        internal void Reset()
        {
            owner = null; next = null; slot = 0; released = null;
        }
        /// <summary>
        /// Wraps slot modulo the orbital count so a shrinking list cannot index out of range; e.g.
        /// slot 5 with 3 orbitals becomes 2.
        /// </summary>
        PortOrbital Next(PortState state)
        {
            if (state.orbitals.Count == 0) return null;
            slot %= state.orbitals.Count;
            return state.orbitals[slot];
        }
        void Bind(PortState state)
        {
            // Switching to a different state discards the previous sequence.
            if (ReferenceEquals(owner, state)) return;
            Reset();
            owner = state;
        }
        internal bool Release(PortGame game, PortOrbital orbital, PortProjectile shot, float clock)
        {
            if (!game.UsesWeaponPoses193 || !Clips.ContainsKey(orbital.weaponId)) return false;
            Bind(game.State);
            // While the previous release is still holding or recovering, other shots are refused;
            // a repeat call for the same weapon at the very same clock still returns true.
            if (released != null && clock < firedAt + Clips[released].Hold + Clips[released].Recover)
                return released == orbital.weaponId && firedAt == clock;
            // Only the orbital whose turn it is may start a pose, using the one cached by Read or
            // computed fresh.
            if ((next ?? Next(owner)) != orbital) return false;
            released = orbital.weaponId;
            firedAt = clock;
            // Stores the shot's direction and position for the pose, advances to the next orbital,
            // and clears next so Read recomputes it.
            aim = new Vector2(shot.vx, shot.vy).normalized;
            origin = new Vector2(shot.x, shot.y);
            slot++;
            next = null;
            return true;
        }
        internal Sample Read(PortGame game, PortState state, float clock)
        {
            // A missing game, a state that is not the game's current one, or poses switched off
            // clears the sequence.
            if (game == null || !ReferenceEquals(state, game.State) || !game.UsesWeaponPoses193)
            { Reset(); return default; }
            Bind(state);
            if (released != null)
            {
                Clip clip = Clips[released];
                float elapsed = Mathf.Max(0f, clock - firedAt);
                // During Hold the Strike grip is held still, with progress running from 0 to 1.
                if (elapsed <= clip.Hold) return new Sample(released, clip, Phase.Release,
                    clip.Strike, aim, origin, clip.StrikeBody, elapsed / clip.Hold);
                // Example, sword: hold .095 and recover .170, so elapsed .2 gives (.2 − .095) /
                // .17 ≈ .62, still under .65, so StrikeBody is kept.
                float recovery = (elapsed - clip.Hold) / clip.Recover;
                if (recovery < 1f) return new Sample(released, clip, Phase.Recovery,
                    Grip.Between(clip.Strike, clip.Follow, recovery), aim, origin,
                    recovery < .65f ? clip.StrikeBody : 0, recovery);
                // Recovery is finished, so control falls through to posing the next orbital.
                released = null;
            }
            // Cached so Release can check the orbital it was given against it.
            next = Next(state);
            if (next == null || !Clips.TryGetValue(next.weaponId, out Clip held)) return default;
            float seconds = game.SecondsToWeaponRelease193;
            bool needsAim = game.TryWeaponAim193(next, out Vector2 target);
            // With no aim target, the last shot direction is reused, or straight right if there
            // has been none yet.
            if (!needsAim) target = aim.sqrMagnitude > .001f ? aim : Vector2.right;
            // Stays in the neutral Ready grip until release is within the clip's Windup time, or
            // whenever there is no target.
            if (seconds > held.Windup || !needsAim)
                return new Sample(next.weaponId, held, Phase.Ready, new Grip(12, -36, 22), target,
                    default, 0, 0);
            // Example, hammer: windup .35 with .14 seconds left gives progress 1 − .4 = .6, which
            // is past .27, so LoadBody is used.
            float progress = Mathf.Clamp01(1f - seconds / held.Windup);
            Grip ready = new Grip(12f, -36f, 0f);
            return new Sample(next.weaponId, held, Phase.Windup,
                Grip.Between(ready, held.Load, progress), target, default,
                progress < .27f ? 0 : held.LoadBody, progress);
        }
    }

    /// <summary>
    /// Icons are drawn on a 64×64 design grid with y running down, stretched to the rect; it never
    /// takes raycasts.
    /// </summary>
    public sealed class PortWeaponGlyph204 : MaskableGraphic
    {
        static readonly Color Ink = new Color(.12f,.10f,.07f);
        static readonly Color Bone = new Color(.96f,.87f,.67f);
        static readonly Color Wood = new Color(.63f,.34f,.18f);
        static readonly Color Amber = new Color(1.00f,.64f,.22f);
        public string WeaponId;
        VertexHelper mesh;
        Rect bounds;
        protected override void Awake() { base.Awake(); raycastTarget = false; }
        /// <summary>
        /// For a rect from (−32,−32) sized 64×64, Point(0,0) maps to (−32, 32), the top-left
        /// corner.
        /// </summary>
        Vector2 Point(float x, float y) => new Vector2(
            bounds.xMin + x * bounds.width / 64f, bounds.yMax - y * bounds.height / 64f);
        void Line(float ax, float ay, float bx, float by, float thickness, Color tint)
        {
            Vector2 a = Point(ax, ay), b = Point(bx, by);
            // The offset is perpendicular to the segment and half the thickness on each side, so
            // thickness is measured in design-grid units of the rect's width.
            Vector2 offset = new Vector2(b.y - a.y, a.x - b.x).normalized * thickness * bounds.width / 128f;
            // The index is captured before adding vertices so both triangles refer to this quad's
            // four corners.
            int first = mesh.currentVertCount;
            mesh.AddVert(a - offset, tint, Vector2.zero);
            mesh.AddVert(b - offset, tint, Vector2.zero);
            mesh.AddVert(b + offset, tint, Vector2.zero);
            mesh.AddVert(a + offset, tint, Vector2.zero);
            mesh.AddTriangle(first, first + 1, first + 2);
            mesh.AddTriangle(first, first + 2, first + 3);
        }
        void Rod(float ax, float ay, float bx, float by, float thickness, Color tint)
        {
            // The ink pass is 3 units wider and drawn first, so the tint covers its middle and
            // leaves a 1.5-unit outline on each side.
            Line(ax, ay, bx, by, thickness + 3, Ink);
            Line(ax, ay, bx, by, thickness, tint);
        }
        void Gem(float x, float y, float radius, Color tint)
        {
            Rod(x - radius, y, x, y - radius, 3, tint);
            Rod(x, y - radius, x + radius, y, 3, tint);
            Rod(x + radius, y, x, y + radius, 3, tint);
            Rod(x, y + radius, x - radius, y, 3, tint);
            // Adds a small bone highlight across the gem's upper-left edge.
            Line(x - radius * .4f, y, x, y - radius * .5f, 2, Bone);
        }
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            // The helper and rect are stored in fields for the drawing methods; a zero-width rect
            // or empty id leaves the mesh empty.
            helper.Clear();
            mesh = helper;
            bounds = rectTransform.rect;
            if (bounds.width <= 0 || string.IsNullOrEmpty(WeaponId)) return;
            switch (WeaponId)
            {
                // Any id without its own case, such as sword or spear, draws this icon.
                default:
                    Rod(12, 57, 45, 16, 4, Wood); Rod(32, 20, 54, 8, 7, Bone);
                    Rod(54, 8, 43, 30, 5, Bone); Line(31, 28, 42, 35, 2, Amber);
                    break;
                case "dagger":
                    for (int i=0;i<3;i++) { Rod(16+i*12,45,23+i*11,13+i*3,4,Bone);
                        Rod(23+i*11,13+i*3,29+i*10,28,3,Bone); }
                    Rod(15,45,49,49,8,Wood); Line(18,41,45,45,2,Amber);
                    break;
                case "bow": case "hunterBow":
                    Rod(18,8,38,18,4,Wood); Rod(38,18,44,33,4,Wood);
                    Rod(44,33,37,48,4,Wood); Rod(37,48,18,57,4,Wood);
                    Line(18,8,22,33,1.5f,Bone); Line(22,33,18,57,1.5f,Bone);
                    Rod(10,34,52,30,2,Bone); Rod(45,26,54,30,3,Bone); Rod(54,30,46,35,3,Bone);
                    for (int i=0;i<3;i++) Line(38,28+i*3,46,28+i*3,2,Amber);
                    break;
                case "staff": case "wand": case "arcaneStaff":
                    Rod(15,56,40,20,5,Wood); Rod(30,26,29,11,4,Wood); Rod(47,30,55,14,4,Wood);
                    // The wand gets a cyan gem, while staff and arcaneStaff share a violet one.
                    Gem(43,15,9,WeaponId=="wand" ? new Color(.38f,.86f,.88f) : new Color(.73f,.51f,.86f));
                    Rod(21,42,28,47,2,Bone); Rod(24,37,31,42,2,Amber);
                    break;
                case "hammer": case "battleAxe":
                    // The hammer head is drawn thicker than the axe head, 14 units against 10.
                    Rod(14,56,40,17,6,Wood); Rod(25,13,53,31,WeaponId=="hammer"?14:10,Bone);
                    Rod(24,13,39,8,4,Amber); Line(28,17,50,30,2,Wood);
                    Rod(19,44,28,49,2,Bone); Rod(23,38,32,43,2,Bone);
                    break;
                case "crossbow":
                    Rod(12,54,49,14,8,Wood); Rod(17,9,47,43,5,Bone);
                    Line(17,9,20,43,1.5f,Amber); Line(20,43,47,43,1.5f,Amber);
                    Rod(26,43,50,12,2,Bone); Rod(43,15,51,10,3,Bone);
                    break;
                case "celestial":
                    Rod(15,53,43,14,9,Bone); Rod(43,14,52,29,6,Amber); Rod(16,51,9,58,6,Wood); Rod(10,43,26,56,4,Amber);
                    break;
                case "shuriken":
                    // Three stars, each 15 units right and 7 units down from the previous one.
                    for (int i=0;i<3;i++) { float x=17+i*15, y=24+i*7;
                        Rod(x-9,y-8,x+9,y+8,4,Bone); Rod(x-8,y+9,x+8,y-9,4,Bone); Gem(x,y,3,Amber); }
                    break;
            }
        }
    }
}
