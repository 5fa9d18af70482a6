/*
 * Renders the combat arena every frame as a pool of reusable UI atoms on a Unity canvas, and turns
 * left clicks on it into arena-space coordinates. LateUpdate reads the current state through
 * providers set in Initialize, resets the pool counter `used`, and draws ground layers, shadows,
 * enemies, projectiles, effects, allies, the player, foreground skill effects, captions and damage
 * numbers in a fixed order so later items appear on top. Events from the PortGame passed to
 * SetupSkillObserver (weapon releases and impacts, boss defeats, ally attacks, combat lifecycle)
 * are buffered in small lists and ring arrays and consumed by later draws. Every primitive goes
 * through Next, which reuses or creates an atom, and atoms beyond `used` are hidden at the end of
 * each frame. Several Peak and count properties record how many draw commands a feature used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// A MonoBehaviour that also receives pointer clicks; nothing is drawn until Initialize has
    /// created `content`, because LateUpdate returns early while it is null.
    /// </summary>
    public sealed class PortCombatView : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Seconds of apex time left as last drawn, clamped to 0..12, and 0 after a reset.
        /// </summary>
        public float ApexVisualRemaining { get; private set; }
        /// <summary>
        /// Commands spent on the apex visuals this frame; ApexRing and ApexStroke stop adding once
        /// it reaches ApexCommandLimit.
        /// </summary>
        public int ApexDrawCommands { get; private set; }
        public string ApexVisualPhase { get; private set; } = "inactive";
        /// <summary>
        /// Counts inactive-to-active edges seen by DrawApexPresentation; the next counter counts
        /// active-to-inactive edges.
        /// </summary>
        public int ApexVisualActivations { get; private set; }
        public int ApexVisualExpiries { get; private set; }
        /// <summary>
        /// Gate for loot interaction; while it is null or returns false, hovering collects nothing
        /// and clicks are never consumed by loot.
        /// </summary>
        internal System.Func<bool> LootInputAllowed;
        /// <summary>
        /// Mouse position in buffer coordinates while it is over the viewport and loot exists,
        /// otherwise null; DrawGroundLoot192 rings any loot within 40 units of it.
        /// </summary>
        Vector2? lootPointer192;
        /// <summary>
        /// Hover can collect loot before the click arrives, so these three fields remember the last
        /// hover pickup (place, state, expiry) for 0.3 s so that a click near it is still treated
        /// as a loot click.
        /// </summary>
        Vector2 recentPickup199;
        PortState pickupState199;
        float pickupUntil199;

        /// <summary>
        /// Returns true when a click at buffer point `at` belongs to loot and must not reach the
        /// normal click action. Checks run in order: the input gate and matching state, then the
        /// fossil signal, then the pickup memory, then an actual collect attempt.
        /// </summary>
        bool ConsumesLootClick199(Vector2 at, PortState state)
        {
            if (LootInputAllowed == null || !LootInputAllowed()
                || rosterEventSource == null || rosterEventSource.State != state) return false;
            // 625 is 25 squared, the radius the fossil signal ring is drawn with, so clicks on the
            // signal are left to the game rather than taken as loot clicks.
            if (rosterEventSource.FossilSignalActive196
                && (rosterEventSource.FossilSignalPosition196 - at).sqrMagnitude <= 625f) return false;
            // Computed before collecting, because the collect call below may change the loot list;
            // a click within 14 units of a pickup made during the last 0.3 s in the same state
            // counts as already collected.
            bool alreadyCollected = pickupState199 == state && Time.unscaledTime < pickupUntil199
                && (recentPickup199 - at).sqrMagnitude <= 14f * 14f;
            // Collection is still attempted even when the pickup memory matches, so a second item
            // under the cursor can be picked up by the same click.
            int collected = rosterEventSource.CollectGroundLoot(at.x, at.y);
            // Clearing the pickup state makes the memory usable by one click only.
            if (collected > 0 || alreadyCollected) { pickupState199 = null; return true; }
            return false;
        }

        /// <summary>
        /// Runs each frame after the ground layers are drawn: it converts the mouse into buffer
        /// coordinates, stores it for the hover ring and collects loot under the cursor on hover. A
        /// successful hover pickup is remembered for 0.3 s for ConsumesLootClick199.
        /// </summary>
        void UpdateLootPointer192(PortState state)
        {
            // Cleared first so every early exit below leaves no hover ring.
            lootPointer192 = null;
            if (LootInputAllowed == null || !LootInputAllowed()
                || rosterEventSource == null || rosterEventSource.State != state) { pickupState199 = null; return; }
            if (rosterEventSource.GroundLoot.Count == 0) return;
            // Passing a null camera is what Unity expects for a screen-space overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                viewport, Input.mousePosition, null, out Vector2 local) || !viewport.rect.Contains(local)) return;
            Rect r = viewport.rect;
            // Local rect coordinates grow upward while buffer y grows downward, hence yMax minus
            // local.y. Example: a rect with xMin -400 and width 800 over a 1536-wide buffer maps
            // local.x 0 to 768.
            Vector2 at = new Vector2((local.x - r.xMin) / r.width * bufferSize.x,
                (r.yMax - local.y) / r.height * bufferSize.y);
            lootPointer192 = at;
            if (rosterEventSource.CollectGroundLoot(at.x, at.y) > 0)
            {
                recentPickup199 = at;
                pickupState199 = state;
                // Unscaled time keeps the 0.3 s window running even when the game's time scale is
                // paused or slowed.
                pickupUntil199 = Time.unscaledTime + 0.3f;
            }
        }

        /// <summary>
        /// The five material ids whose display names TranslateLootLabel192 looks for at the end of
        /// a loot label.
        /// </summary>
        static readonly string[] LootMaterials192 = {
            "crystalShards", "darkEssence", "ancientRunes", "soulFragments", "divineOrbs"
        };
        /// <summary>
        /// Replaces a trailing English material name with its translation and keeps the prefix; the
        /// first material whose name matches wins, and a label with no match is returned unchanged.
        /// The match is ordinal, so case and culture are not ignored.
        /// </summary>
        static string TranslateLootLabel192(string label)
        {
            foreach (string material in LootMaterials192)
            {
                string english = PortLootTree192.Name(material);
                if (label.EndsWith(english, StringComparison.Ordinal))
                    return label.Substring(0, label.Length - english.Length) + PortLocalization142.Translate(english);
            }
            return label;
        }
        /// <summary>
        /// Draws each ground loot item of the current state: a drop animation over the first 0.34 s
        /// of combat time (burst ring and four rays), then a shadow, tinted halo, bobbing amber
        /// disc and material glyph. Example: at age 0.5 the burst ring has radius 19 and alpha
        /// 0.41.
        /// </summary>
        void DrawGroundLoot192(PortState state)
        {
            if (rosterEventSource == null || rosterEventSource.State != state) return;
            foreach (PortGroundLoot loot in rosterEventSource.GroundLoot)
            {
                Vector2 p = loot.Position;
                Color tint = PortApp.LootColor192(loot.Material);
                // Age is measured in combat time, so the drop burst freezes with the combat timer
                // while the bob below uses unscaled time.
                float age = Mathf.Clamp01(Mathf.Max(0f, state.combatTimer - loot.DroppedAt) / .34f);
                // Buffer y grows downward, so the negative sine lifts the item up to 22 units at
                // mid-drop; the 2-unit bob keeps running afterwards, phased by x so neighbours do
                // not move together.
                float air = -22f * Mathf.Sin(age * Mathf.PI) + Mathf.Sin(Time.unscaledTime * 5f + p.x * .04f) * 2f;
                if (age < 1f)
                {
                    Ring(p.x, p.y, 8f + age * 22f, A192(tint, (1f - age) * .82f), 2f);
                    for (int ray = 0; ray < 4; ray++)
                    {
                        // 1.57 is about a quarter turn, giving four rays; adding x * 0.021 rotates
                        // each item's rays differently.
                        Vector2 d = Direction192(ray * 1.57f + p.x * .021f);
                        Vector2 a = p + d * (8f + age * 27f);
                        Stroke192(a, a - d * 5f, 2f, A192(tint, (1f - age) * .8f));
                    }
                }
                Shadow(p.x, p.y + 8f, 15f, .35f);
                Disc(p.x, p.y, 19f, new Color(tint.r, tint.g, tint.b, .16f));
                Disc(p.x - 6f, p.y + air, 6f, PortWidgets.Amber);
                // Unknown material ids fall through to the same glyph as crystalShards.
                Label(loot.Material == "crystalShards" ? "◆" : loot.Material == "darkEssence" ? "●"
                    : loot.Material == "ancientRunes" ? "◇" : loot.Material == "soulFragments" ? "✦" : "◆",
                    p.x + 6f, p.y + air, 21f, tint, true);
                // The hover ring uses a 40-unit radius, larger than the 14-unit click memory
                // radius.
                if (lootPointer192.HasValue && (lootPointer192.Value - p).sqrMagnitude <= 40f * 40f)
                    Ring(p.x, p.y, 17f, new Color(tint.r, tint.g, tint.b, .66f), 1.5f);
            }
        }

        /// <summary>
        /// Shared palette for the 192 and 193 drawing code; A192 derives translucent variants of
        /// these.
        /// </summary>
        static readonly Color Bone192 = new Color(1f, .93f, .78f);
        static readonly Color Ink192 = new Color(.18f, .12f, .08f);
        static readonly Color Amber192 = new Color(1f, .65f, .23f);
        static readonly Color Ice192 = new Color(.42f, .89f, 1f);
        static readonly Color Arcane192 = new Color(.76f, .5f, 1f);

        /// <summary>
        /// Unit vector for an angle in radians; with buffer y pointing down, increasing angles turn
        /// clockwise on screen.
        /// </summary>
        static Vector2 Direction192(float radians) { return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)); }
        static Color A192(Color color, float alpha) { return new Color(color.r, color.g, color.b, alpha); }
        void Stroke192(Vector2 a, Vector2 b, float width, Color color) { Stroke(a.x, a.y, b.x, b.y, width, color); }

        /// <summary>
        /// Draws a weapon-specific projectile and returns true, or returns false so Projectile
        /// falls back to its generic look. It also returns false for a near-zero direction or when
        /// more than 1600 atoms are already used this frame.
        /// </summary>
        bool DrawStyledProjectile192(PortProjectile shot, Vector2 direction, Color nativeColor, Vector2 visualOffset)
        {
            if (direction.sqrMagnitude < .001f || used > 1600) return false;
            Vector2 p = new Vector2(shot.x, shot.y) + visualOffset;
            // Perpendicular to the flight direction, used for crossbars and widths.
            Vector2 side = new Vector2(-direction.y, direction.x);
            switch (shot.weaponId)
            {
                case "sword": case "spear":
                    DrawShaft192(p, direction, side, shot.weaponId == "sword" ? 49f : 58f, shot.weaponId == "sword" ? Amber192 : new Color(1f, .36f, .21f), true);
                    // As life falls from 100 to 91 the trailing slash fades from 1 to 0 and its
                    // ghost point moves back by (100 - life) * 6. Example: life 95.5 gives arc 0.5
                    // and a ghost 27 units behind the tip.
                    if (shot.weaponId == "sword" && shot.life > 91f)
                    {
                        float arc = Mathf.Clamp01((shot.life - 91f) / 9f);
                        Vector2 before = p - direction * (100f - shot.life) * 6f;
                        Ring(before.x, before.y, 12f + 8f * (1f - arc), A192(Amber192, .6f * arc), 2f);
                        Stroke192(before - side * 12f, before + side * 10f, 2f, A192(Bone192, .7f * arc));
                    }
                    return true;
                case "bow": case "crossbow": case "hunterBow": case "perfectShot":
                    // Shaft lengths: 74 for perfectShot, 37 for crossbow, 32 for the other bows.
                    DrawShaft192(p, direction, side, shot.weaponId == "perfectShot" ? 74f : (shot.weaponId == "crossbow" ? 37f : 32f), shot.weaponId == "perfectShot" ? Ice192 : new Color(.68f, .9f, .5f), false);
                    return true;
                case "wand": case "staff": case "arcaneStaff":
                    DrawComet192(p, direction, side, shot.weaponId == "wand" ? Ice192 : Arcane192, shot.weaponId == "arcaneStaff" ? 10f : 7f); return true;
                case "dagger": case "hammer": case "battleAxe": case "shuriken": case "celestial": case "warriorwhirlwind":
                    DrawThrownMetal192(p, direction, side, shot); return true;
                default:
                    // Unlisted weapon ids still get a comet when the shot is an ally shot, tinted
                    // 25% toward ice blue; any other shot returns false for the generic path.
                    if (shot.special == "ally") { DrawComet192(p, direction, side, Color.Lerp(nativeColor, Ice192, .25f), 5f); return true; }
                    return false;
            }
        }

        /// <summary>
        /// Draws an arrow or spear whose tip sits at the shot position, building backward along
        /// -direction: faint trail, dark outline, lighter core to the barb, two bone edges forming
        /// the point, an accent crossbar, two feather ticks and two rear fletching strokes. `spear`
        /// only moves the barb from 11 to 16 units behind the tip.
        /// </summary>
        void DrawShaft192(Vector2 tip, Vector2 direction, Vector2 side, float length, Color accent, bool spear)
        {
            Vector2 rear = tip - direction * length, barb = tip - direction * (spear ? 16f : 11f);
            Stroke192(rear - direction * 20f, rear + direction * 5f, 3f, A192(accent, .25f));
            Stroke192(rear, tip, 6f, Ink192); Stroke192(rear, barb, 2.5f, new Color(.84f, .56f, .29f));
            Stroke192(barb - side * 5f, tip, 3.5f, Bone192); Stroke192(barb + side * 5f, tip, 3.5f, Bone192);
            Stroke192(barb - side * 5f, barb + side * 5f, 2f, accent);
            for (int feather = 0; feather < 2; feather++)
            { Vector2 anchor = barb - direction * (5 + feather * 4); Stroke192(anchor - side * 3f, anchor + side * 3f, 1.4f, feather == 0 ? accent : Bone192); }
            Stroke192(rear + side * 4f, rear + direction * 11f, 2f, accent); Stroke192(rear - side * 4f, rear + direction * 11f, 2f, accent);
        }

        /// <summary>
        /// Draws a magic bolt: a tail 6 radii long, a halo at 1.6 radii, the core and an offset
        /// highlight, plus a spark two radii behind that swings sideways by up to one radius at 15
        /// rad/s.
        /// </summary>
        void DrawComet192(Vector2 tip, Vector2 direction, Vector2 side, Color color, float radius)
        {
            Stroke192(tip - direction * (radius * 6f), tip - direction * 4f, radius * .8f, A192(color, .3f));
            Disc(tip.x, tip.y, radius * 1.6f, A192(color, .2f)); Disc(tip.x, tip.y, radius, color); Disc(tip.x - 1f, tip.y - 1f, radius * .45f, Bone192);
            float wave = Mathf.Sin(Time.unscaledTime * 15f + tip.x * .019f) * radius;
            Vector2 spark = tip - direction * (radius * 2f) + side * wave;
            Disc(spark.x, spark.y, 2.2f, A192(color, .82f));
        }

        /// <summary>
        /// Draws thrown weapons in three styles: whirl weapons are two crossing blade strokes and
        /// return early; heavy weapons and stars spin, with their direction derived from unscaled
        /// time and the shot's life; everything else is a straight blade along the flight
        /// direction.
        /// </summary>
        void DrawThrownMetal192(Vector2 position, Vector2 direction, Vector2 side, PortProjectile shot)
        {
            bool heavy = shot.weaponId == "hammer" || shot.weaponId == "battleAxe";
            bool star = shot.weaponId == "shuriken";
            bool whirl = shot.weaponId == "celestial" || shot.weaponId == "warriorwhirlwind";
            Color color = heavy ? Amber192 : star ? Ice192 : new Color(1f, .81f, .42f);
            Stroke192(position - direction * (heavy ? 42f : 29f), position, heavy ? 7f : 3f, A192(color, .32f));
            if (whirl)
            {
                Stroke192(position - direction * 16f + side * 14f, position + direction * 11f, 6f, A192(color, .84f));
                Stroke192(position + direction * 11f, position - direction * 16f - side * 14f, 4f, A192(Bone192, .93f));
                return;
            }
            // Heavy weapons spin at 10 rad/s, other spinning weapons at 21; `across` is the spin's
            // perpendicular.
            Vector2 spin = Direction192(Time.unscaledTime * (heavy ? 10f : 21f) + shot.life * .04f), across = new Vector2(-spin.y, spin.x);
            if (heavy)
            {
                Stroke192(position - spin * 18f, position + spin * 6f, 4f, Ink192);
                Stroke192(position + spin * 4f - across * 10f, position + spin * 4f + across * 10f, 9f, Bone192);
                Stroke192(position + spin * 3f - across * 11f, position + spin * 3f + across * 11f, 3f, color);
            }
            else if (star)
            {
                Stroke192(position - spin * 10f, position + spin * 10f, 3f, Bone192);
                Stroke192(position - across * 10f, position + across * 10f, 3f, color);
            }
            else
            {
                Stroke192(position - direction * 13f, position + direction * 9f, 5f, Ink192);
                Stroke192(position - direction * 6f, position + direction * 9f, 3f, Bone192);
                Stroke192(position - direction * 9f + side * 4f, position - direction * 9f - side * 4f, 2f, color);
            }
        }

        /// <summary>
        /// Draws short contact bursts for entries of the list it is given (LateUpdate passes
        /// state.damageNumbers), newest first, at most 24 per frame, and only when the source uses
        /// ground loot. Loot entries become a spark flying toward the top edge; damage and crit
        /// entries become a 0.19 s ray burst.
        /// </summary>
        void DrawCombatContact192(List<PortEffect> effects)
        {
            if (rosterEventSource == null || !rosterEventSource.UsesGroundLoot) return;
            // This loop declares its own `used`, which hides the pool counter inside the loop, so
            // the cap of 24 counts bursts drawn here and not atoms.
            for (int i = effects.Count - 1, used = 0; i >= 0 && used < 24; i--)
            {
                PortEffect effect = effects[i];
                // Age is duration minus remaining life, so it grows from 0 as life runs down.
                float age = effect.duration - effect.life;
                Vector2 p = new Vector2(effect.x, effect.y);
                if (effect.kind == "loot")
                {
                    if (age > .46f) continue;
                    float t = Mathf.Clamp01(age / .43f);
                    // The spark's target is 55.2% across the top edge of the buffer.
                    Vector2 end = new Vector2(bufferSize.x * .552f, 0f);
                    // The squared t makes the spark start slowly and speed up; the sine lifts it
                    // up to 56 units mid-flight. Example: t 0.5 puts it 25% of the way along,
                    // raised by 56.
                    Vector2 a = Vector2.LerpUnclamped(p, end, t * t) + Vector2.up * Mathf.Sin(t * Mathf.PI) * -56f;
                    Vector2 d = (end - p).normalized;
                    Stroke192(a - d * 18f, a, 4f, A192(Amber192, (1f - t) * .65f));
                    Disc(a.x, a.y, 5f, A192(Bone192, (1f - t) * .96f));
                    Ring(p.x, p.y, 10f + t * 22f, A192(Amber192, (1f - t) * .65f), 2f);
                    used++;
                    continue;
                }
                if (effect.kind != "damage" && effect.kind != "crit") continue;
                if (age > .19f) continue;
                bool crit = effect.kind == "crit";
                float progress = Mathf.Clamp01(age / .19f), fade = 1f - progress;
                Color color = crit ? Amber192 : Bone192;
                int rays = crit ? 7 : 4;
                // Burst radius grows from 55% to 155% of its base. Example: a crit grows from 12.1
                // to 34.1 units.
                float radius = (crit ? 22f : 14f) * (.55f + progress);
                if (crit) Ring(p.x, p.y, radius, A192(color, fade * .72f), 2f);
                for (int j = 0; j < rays; j++)
                {
                    Vector2 d = Direction192(j * Mathf.PI * 2f / rays + p.x * .055f);
                    Stroke192(p + d * (radius * .62f), p + d * (radius + 5f), crit ? 3f : 2f, A192(color, fade * .85f));
                }
                used++;
            }
        }
        /// <summary>
        /// Largest number of atoms one frame spent on the generic encounter marker.
        /// </summary>
        public int PeakEncounterDrawCommands81 { get; private set; }
        public System.Func<PortGame> EncounterSource81;
        /// <summary>
        /// Draws the active encounter event chosen by the string in ActiveEncounterEvent: nothing
        /// for "off", the frost window, the pressure vent, or the generic three-step marker. The
        /// vent counter is zeroed first so it reads 0 on frames that draw no vent.
        /// </summary>
        void DrawEncounterGround81(PortState state)
        {
            PressureVentDrawCommands92 = 0;
            PortGame game = EncounterSource81?.Invoke();
            if (game == null || game.ActiveEncounterEvent == "off") return;
            if (game.ActiveEncounterEvent == "frostWindow126")
            { DrawFrostWindow126(game); return; }
            if (game.ActiveEncounterEvent == "pressureVent")
            { DrawPressureVentGround92(game); return; }
            int before = used;
            Color gold = new Color(1f, .78f, .36f, .92f), green = new Color(.42f, .9f, .77f, .85f);
            // Generic marker: dark disc, gold ring, pulsing outer ring, three progress pips, guide
            // dots from the player and a progress/time label.
            if (game.EncounterMarkerActive)
            {
                var t = game.EncounterTarget;
                float pulse = (Mathf.Sin(Time.unscaledTime * 4f) + 1f) * .5f;
                Disc(t.x, t.y, 32f, new Color(.035f, .07f, .055f, .85f));
                Ring(t.x, t.y, 28f, gold, 2.2f);
                Ring(t.x, t.y, 33f + pulse * 4f, new Color(1f, .75f, .28f, .25f), 1.2f);
                for (int i = 0; i < 3; i++)
                {
                    // The first pip sits straight above the target because -π/2 points up in
                    // buffer space; the others follow at 120° steps.
                    float angle = -Mathf.PI * .5f + i * Mathf.PI * 2f / 3f;
                    float x = t.x + Mathf.Cos(angle) * 13f, y = t.y + Mathf.Sin(angle) * 13f;
                    // Pips with an index below EncounterProgress are drawn green as done.
                    Disc(x, y, 3f, i < game.EncounterProgress ? green : gold);
                }
                var start = new Vector2(state.player.x, state.player.y);
                var delta = t - start;
                // Guide dots appear only when the target is more than 85 units away, placed 46, 59
                // and 72 units from the player toward it.
                if (delta.magnitude > 85f)
                    for (int i = 0; i < 3; i++)
                    {
                        var center = start + delta.normalized * (46f + i * 13f);
                        Disc(center.x, center.y, 2f, new Color(1f, .82f, .48f, .65f - i * .14f));
                    }
                // EncounterProgress + 1 is added as numbers before the string starts, so progress
                // 1 with 7.2 seconds left reads "2 / 3 · 8 s".
                Label(game.EncounterProgress + 1 + " / 3 · " + Mathf.CeilToInt(game.EncounterSecondsLeft) + " s",
                    t.x, t.y + 46f, 12f, gold, true);
            }
            // A negative pulse age means no pulse; otherwise an 0.8 s burst at the player: a ring
            // expanding from 24 to 160, eight rays moving outward, and a label rising 20 units
            // while fading.
            float age = game.EncounterPulseAge;
            if (age >= 0f && age < .8f)
            {
                float p = age / .8f;
                float x = state.player.x, y = state.player.y;
                Ring(x, y, 24f + p * 136f, new Color(.45f, 1f, .79f, (1f - p) * .7f), 2f);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f;
                    float inner = 25f + p * 105f;
                    Stroke(x + Mathf.Cos(a) * inner, y + Mathf.Sin(a) * inner,
                        x + Mathf.Cos(a) * (inner + 9f), y + Mathf.Sin(a) * (inner + 9f),
                        2f, new Color(1f, .84f, .45f, (1f - p) * .8f));
                }
                Label("PFAD VOLLENDET", x, y - 48f - p * 20f, 13f, new Color(.68f, 1f, .86f, 1f - p), true);
            }
            // Only the generic path reaches this point, because the frost and vent branches return
            // earlier.
            PeakEncounterDrawCommands81 = Mathf.Max(PeakEncounterDrawCommands81, used - before);
        }

        /// <summary>
        /// Read-only views onto the skill effect component's feedback and target snapshot.
        /// </summary>
        public PortCombatFeedbackSnapshot FeedbackSnapshot => skillVfx.FeedbackSnapshot;
        public int FeedbackContactCommands => skillVfx.FeedbackSnapshot.ContactCommands;
        public int FeedbackRecoveryCommands => skillVfx.FeedbackSnapshot.RecoveryCommands;
        public int LastSnapshotTargetCount => skillVfx.LastSnapshotTargetCount;
        public Vector2 LastSnapshotNearest => skillVfx.LastSnapshotNearest;
        public Vector2 LastSnapshotTargetAt(int index) => skillVfx.LastSnapshotTargetAt(index);
        public int PeakFieldTrailDrawCommands { get; private set; }
        int trailCommands;
        PortFieldTrailRenderState drawnTrail;
        PortFieldTrailPhase previousTrailPhase;
        /// <summary>
        /// Starts 10 s in the past so no pickup flash plays before the first pickup.
        /// </summary>
        float trailPickupTime = -10f;
        public System.Func<PortFieldTrailRenderState> FieldTrailState;
        /// <summary>
        /// Reads the field trail snapshot, starts a 0.65 s pickup flash on the Visible-to-Secured
        /// transition, and draws the marker while the trail is Visible. It stores drawnTrail and
        /// trailCommands for DrawFieldTrailCaption, which must run later in the same frame.
        /// </summary>
        void DrawFieldTrailGround(PortState state)
        {
            trailCommands = 0;
            // A missing provider gives a default snapshot, whose phase is the enum's default
            // value.
            drawnTrail = FieldTrailState == null ? new PortFieldTrailRenderState() : FieldTrailState();
            // Only a direct Visible-to-Secured change starts the flash; reaching Secured from any
            // other phase does not.
            if (drawnTrail.phase == PortFieldTrailPhase.Secured
                && previousTrailPhase == PortFieldTrailPhase.Visible)
                trailPickupTime = Time.unscaledTime;
            // Remembered after the check so the next frame compares against this frame's phase.
            previousTrailPhase = drawnTrail.phase;
            float pickup = Time.unscaledTime - trailPickupTime;
            if (pickup < .65f)
            {
                int before = used;
                // Example: 0.325 s after pickup, age is 0.5, so the ring has radius 35 and alpha
                // 0.4, and six sparks sit 28.5 units out, drifting 4.5 units upward.
                float age = pickup / .65f;
                Ring(drawnTrail.x, drawnTrail.y, 18f + age * 34f,
                    new Color(.98f, .79f, .4f, (1f - age) * .8f), 2f);
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI / 3f;
                    float distance = 15f + age * 27f;
                    float x = drawnTrail.x + Mathf.Cos(angle) * distance;
                    float y = drawnTrail.y + Mathf.Sin(angle) * distance - age * 9f;
                    Stroke(x, y, x + Mathf.Cos(angle) * 5f, y + Mathf.Sin(angle) * 5f, 2f,
                        new Color(1f, .87f, .56f, (1f - age) * .85f));
                }
                trailCommands = used - before;
            }
            if (drawnTrail.phase != PortFieldTrailPhase.Visible) return;
            int visibleBefore = used;
            float x2 = drawnTrail.x, y2 = drawnTrail.y;
            float pulse = (Mathf.Sin(Time.unscaledTime * 3.1f) + 1f) * .5f;
            Color gold = new Color(.98f, .77f, .39f, .64f + pulse * .18f);
            Shadow(x2, y2 + 9f, 24f, .28f);
            Disc(x2, y2, drawnTrail.radius + 5f, new Color(.13f, .12f, .07f, .82f));
            Disc(x2, y2, drawnTrail.radius, new Color(.43f, .3f, .11f, .4f));
            Ring(x2, y2, drawnTrail.radius + 2f, gold, 2f);
            Ring(x2, y2, drawnTrail.radius + 7f + pulse * 3f,
                new Color(.96f, .73f, .32f, .1f + .1f * pulse), 1f);
            Vector2 p = new Vector2(state.player.x, state.player.y);
            Vector2 trail = new Vector2(x2, y2);
            // Guide dots at 20%, 40% and 60% of the way from the player appear only while the
            // player is more than 8 units outside the trail's radius.
            if (Vector2.Distance(p, trail) > drawnTrail.radius + 8f)
                for (int i = 1; i <= 3; i++)
                {
                    Vector2 a = Vector2.Lerp(p, trail, i * .2f);
                    Disc(a.x, a.y, 2f, new Color(.98f, .8f, .42f, .34f));
                }
            Label("🦴", x2, y2, 26f, Color.white);
            for (int i = 0; i < 3; i++)
            {
                // Three motes rise 16 units per cycle of about 2.86 s (1 / 0.35), a third of a
                // cycle apart, fading as they rise.
                float t = Mathf.Repeat(Time.unscaledTime * .35f + i / 3f, 1f);
                float angle = i * 2.094f + Time.unscaledTime * .18f;
                Disc(x2 + Mathf.Cos(angle) * 18f, y2 - 8f - t * 16f, 1.2f,
                    new Color(1f, .85f, .53f, (1f - t) * .6f));
            }
            // Added to any flash commands so the total covers both ground parts.
            trailCommands += used - visibleBefore;
        }
        /// <summary>
        /// Draws the trail caption on top of the scene and records the peak for the whole trail
        /// feature; it relies on drawnTrail and trailCommands set by DrawFieldTrailGround this
        /// frame.
        /// </summary>
        void DrawFieldTrailCaption()
        {
            int before = used;
            if (drawnTrail.phase == PortFieldTrailPhase.Visible)
            {
                // The 118-wide box stays inside the buffer; Max keeps the clamp range valid when
                // the buffer is narrower than 118.
                float x = Mathf.Clamp(drawnTrail.x, 59f, Mathf.Max(59f, bufferSize.x - 59f));
                float y = drawnTrail.y + drawnTrail.radius + 15f;
                // The caption moves above the marker when below would sit within 18 units of the
                // bottom. Example: height 800, trail y 770 and radius 20 give 805, so y becomes
                // 730.
                if (y > bufferSize.y - 18f) y = drawnTrail.y - drawnTrail.radius - 20f;
                y = Mathf.Clamp(y, 18f, Mathf.Max(18f, bufferSize.y - 18f));
                Box(x - 59f, y - 10f, 118f, 22f, new Color(.045f, .07f, .052f, .9f));
                Label("FELDSPUR", x, y, 13f, new Color(1f, .86f, .58f), true);
            }
            else if (Time.unscaledTime - trailPickupTime < .65f)
            {
                float alpha = 1f - (Time.unscaledTime - trailPickupTime) / .65f;
                Label("SPUR GESICHERT", Mathf.Clamp(drawnTrail.x, 100f, Mathf.Max(100f, bufferSize.x - 100f)),
                    Mathf.Clamp(drawnTrail.y - 40f, 18f, Mathf.Max(18f, bufferSize.y - 18f)),
                    13f, new Color(1f, .86f, .58f, alpha), true);
            }
            trailCommands += used - before;
            PeakFieldTrailDrawCommands = Mathf.Max(PeakFieldTrailDrawCommands, trailCommands);
        }
        public int PeakFieldTrialDrawCommands { get; private set; }
        public bool FieldTrialMarkerDrawn { get; private set; }
        public System.Func<PortLegacyJourney> FieldTrialProvider;
        int fieldTrialCommands;
        PortEnemy drawnFieldTrial;
        /// <summary>
        /// Marks the current field trial target when the journey has the trial active, combat is
        /// on, and the target is alive and still in the enemy list. Each call first clears the
        /// previous frame's marker, so the caption draws nothing unless this call succeeds.
        /// </summary>
        void DrawFieldTrialGround(PortState state)
        {
            fieldTrialCommands = 0; drawnFieldTrial = null; FieldTrialMarkerDrawn = false;
            PortLegacyJourney journey = FieldTrialProvider == null ? null : FieldTrialProvider();
            PortEnemy target = journey == null ? null : journey.FieldTrialTarget;
            if (journey == null || !journey.FieldTrialActive || !state.inCombat
                || target == null || target.health <= 0 || !state.enemies.Contains(target)) return;
            drawnFieldTrial = target;
            int before = used;
            Color gold = new Color(.98f, .76f, .37f, .65f);
            // Rings and side ticks are placed 21 units below the target's center.
            Ring(target.x, target.y + 21f, 20f, gold, 1.4f);
            Ring(target.x, target.y + 21f, 24f, new Color(gold.r, gold.g, gold.b, .21f), 1f);
            Stroke(target.x - 31f, target.y + 21f, target.x - 27f, target.y + 21f, 1.5f, gold);
            Stroke(target.x + 27f, target.y + 21f, target.x + 31f, target.y + 21f, 1.5f, gold);
            fieldTrialCommands = used - before;
            FieldTrialMarkerDrawn = true;
        }
        /// <summary>
        /// Caption for the target found by DrawFieldTrialGround this frame; it adds its atoms to
        /// that count before updating the peak.
        /// </summary>
        void DrawFieldTrialCaption(PortState state)
        {
            if (drawnFieldTrial == null) return;
            int before = used;
            // Keeps the 144-wide box inside the buffer, 58 units above the target.
            float x = Mathf.Clamp(drawnFieldTrial.x, 76f, Mathf.Max(76f, bufferSize.x - 76f));
            float y = Mathf.Clamp(drawnFieldTrial.y - 58f, 15f, Mathf.Max(15f, bufferSize.y - 15f));
            Box(x - 72f, y - 10f, 144f, 21f, new Color(.045f, .065f, .05f, .94f));
            Label("PRÜFUNGSZIEL", x, y, 12f, new Color(1f, .83f, .49f), true);
            fieldTrialCommands += used - before;
            PeakFieldTrialDrawCommands = Mathf.Max(PeakFieldTrialDrawCommands, fieldTrialCommands);
        }

        /// <summary>
        /// Draws the fossil signal when the source belongs to this state and the signal is active:
        /// a 25-unit ring (brighter when armed), four inward ticks on the diagonals, a glyph and a
        /// countdown.
        /// </summary>
        void DrawFossilSignal196(PortState state)
        {
            if (rosterEventSource == null || rosterEventSource.State != state
                || !rosterEventSource.FossilSignalActive196) return;
            Vector2 center = rosterEventSource.FossilSignalPosition196;
            float remaining = rosterEventSource.FossilSignalRemaining196;
            float radius = 25f;
            Color gold = new Color(.37f, .96f, .77f);
            Disc(center.x, center.y, radius + 3f, A192(gold, .13f));
            Ring(center.x, center.y, radius,
                A192(gold, rosterEventSource.FossilSignalArmed196 ? .96f : .69f), 2f);
            for (int i = 0; i < 4; i++)
            {
                Vector2 outside = center + Direction192(i * Mathf.PI * .5f + Mathf.PI * .25f)
                    * (radius + 6f);
                Stroke192(outside, Vector2.Lerp(outside, center, .21f), 2f, gold);
            }
            Label("◇", center.x, center.y, 35f, gold, true);
            // The countdown rounds up, so 0.2 s left still shows "1s".
            Label(Mathf.CeilToInt(remaining) + "s", center.x, center.y + 32f, 16f, gold, true);
            // The prompt shows while 12 - remaining is under 4, that is while more than 8 s
            // remain, or whenever the signal is armed. Example: 9.5 s left gives 2.5, so the click
            // prompt appears.
            if (12f - remaining < 4f || rosterEventSource.FossilSignalArmed196)
                Label(PortLocalization142.Translate(rosterEventSource.FossilSignalArmed196
                    ? "Fossil trace" : "Click the fossil trace"),
                    center.x, center.y - 35f, 18f, Color.white, true);
        }

        public int PeakFrostDrawCommands126 { get; private set; }
        /// <summary>
        /// Counts living enemies that are not boss, elite or charmed and whose centers lie inside
        /// the frost window, compared in squared distance; returns 0 for a null source or an
        /// inactive window.
        /// </summary>
        internal static int CountFrostTargets135(PortGame source, PortFrostWindowSnapshot126 f)
        {
            if (source == null || f.Phase == PortFrostWindowPhase126.Inactive) return 0;
            int count = 0;
            foreach (PortEnemy enemy in source.State.enemies)
                if (enemy != null && enemy.health > 0f && !enemy.isBoss && !enemy.isElite
                    && !enemy.isCharmed && (new Vector2(enemy.x, enemy.y) - f.Center).sqrMagnitude
                    <= f.Radius * f.Radius)
                    count++;
            return count;
        }
        /// <summary>
        /// Draws the frost window: unless Spent, the current zone with eight ticks, a status label
        /// and a status line, plus a preview ring of the next window while window A is showing. A
        /// pulse ring and an affected-count label play for 1.2 s after a pulse, even once Spent.
        /// </summary>
        void DrawFrostWindow126(PortGame source)
        {
            PortFrostWindowSnapshot126 f = source.FrostWindow126;
            if (f.Phase == PortFrostWindowPhase126.Inactive) return;
            int before = used;
            if (f.Phase != PortFrostWindowPhase126.Spent)
            {
                Vector2 c = f.Center;
                Vector2 nc = f.NextCenter;
                bool warning = f.Phase == PortFrostWindowPhase126.Warning;
                // Suspended takes priority over Armed for the color: grey, then amber, then cyan.
                Color col = f.Suspended ? new Color(.6f, .65f, .65f, .65f)
                    : f.Armed ? new Color(1f, .8f, .35f, .95f) : new Color(.55f, .95f, 1f, .95f);
                Disc(c.x, c.y, f.Radius, new Color(.12f, .45f, .55f, .18f));
                Ring(c.x, c.y, f.Radius, col, warning ? 3f : 1.4f);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f, ax = Mathf.Cos(a), ay = Mathf.Sin(a);
                    Stroke(c.x + ax * (f.Radius - 9f), c.y + ay * (f.Radius - 9f),
                        c.x + ax * (f.Radius + 5f), c.y + ay * (f.Radius + 5f), 2f, col);
                }
                // Window index 0 is labelled A and every other index B.
                string letter = f.WindowIndex == 0 ? "A" : "B";
                Label(letter + " · " + (f.Suspended ? "PAUSE" : !warning ? "BALD"
                    : Mathf.CeilToInt(f.Seconds) + " s"), c.x, c.y - f.Radius - 20f, 16f, col, true);
                // The player counts as outside only when the whole body is clear: center distance
                // above zone radius plus player radius. Example: radius 90 and player radius 20
                // require more than 110.
                float hr = f.Radius + source.State.player.radius;
                bool outside = (new Vector2(source.State.player.x, source.State.player.y)
                    - c).sqrMagnitude > hr * hr;
                // In the warning phase: not armed asks to lure enemies in; armed with the player
                // inside asks them to leave; armed and outside shows the target count or a waiting
                // message when it is zero.
                if (warning)
                    Label(f.Armed ? (outside
                        ? (CountFrostTargets135(source, f) > 0
                            ? CountFrostTargets135(source, f) + " ZIELE · BEREIT"
                            : "LEER · WARTEN") : "GANZ HERAUS!")
                        : "HINEINLOCKEN", c.x, c.y + f.Radius + 20f, 14f, col, true);
                if (f.WindowIndex == 0)
                {
                    Ring(nc.x, nc.y, f.Radius, new Color(.55f, .8f, .9f, .32f), 1f);
                    Label("B · DANACH", nc.x, nc.y - f.Radius - 20f, 14f,
                        new Color(.6f, .85f, .95f, .8f), true);
                }
            }
            // Uses LastPulseCenter rather than the current center, so the feedback stays where the
            // pulse happened.
            if (f.PulseAge >= 0f && f.PulseAge < 1.2f)
            {
                Vector2 c = f.LastPulseCenter;
                float t = f.PulseAge / 1.2f;
                Ring(c.x, c.y, f.Radius + 12f * t, new Color(.65f, 1f, 1f, 1f - t), 3f);
                Label(f.LastAffected + " ERFASST", c.x, c.y, 17f,
                    new Color(.8f, 1f, 1f, 1f - t), true);
            }
            PeakFrostDrawCommands126 = Mathf.Max(PeakFrostDrawCommands126, used - before);
        }

        /// <summary>
        /// Draws guardian hazard zones for the current state: a telegraph phase with a banner and a
        /// countdown bar, and an impact phase that flashes red and fades. Lanes become capsules,
        /// rings become thick annuli, and every other shape becomes a filled disc.
        /// </summary>
        void DrawGuardian203(PortState state)
        {
            if (rosterEventSource == null || rosterEventSource.State != state) return;
            var zones = rosterEventSource.GuardianZones203; if (zones.Count == 0) return;
            bool impact = rosterEventSource.GuardianImpact203;
            float countdown = rosterEventSource.GuardianCountdown203;
            // Telegraph: pulse grows from 0 to 1 as the countdown falls from 2.6 s; impact: it
            // fades from 1 to 0 over the last 0.38 s. Example: a 1.3 s telegraph countdown gives
            // 0.5.
            float pulse = impact ? Mathf.Clamp01(countdown / .38f)
                : 1f - Mathf.Clamp01(countdown / 2.6f);
            Color warning = impact ? new Color(1f, .31f, .16f, .72f * pulse)
                : new Color(1f, .82f, .4f, .9f);
            Color hazard = impact ? new Color(1f, .42f, .21f, .56f * pulse)
                : new Color(.94f, .37f, .13f, .16f + pulse * .09f);
            foreach (var z in zones)
            {
                Vector2 a = z.Start; float r = z.Outer;
                if (z.Shape == PortDangerShape.Lane)
                {
                    // `side` is the lane's perpendicular scaled to the outer radius; the edge
                    // lines run at plus and minus that offset and the hazard fill is one stroke 2r
                    // wide.
                    Vector2 d = z.End - a, side = new Vector2(-d.y, d.x).normalized * r;
                    Vector2 a0 = a - side, b = z.End - side;
                    Stroke(a0.x, a0.y, b.x, b.y, r * 2f, hazard);
                    Stroke(a0.x, a0.y, b.x, b.y, 3f, warning);
                    a0 = a + side; b = z.End + side;
                    Stroke(a0.x, a0.y, b.x, b.y, 3f, warning);
                    Disc(a.x, a.y, r, hazard); Disc(z.End.x, z.End.y, r, hazard);
                    Ring(a.x, a.y, r, warning, 2f); Ring(z.End.x, z.End.y, r, warning, 2f);
                }
                else if (z.Shape == PortDangerShape.Ring)
                {
                    // The annulus is a ring whose line width is the gap between the outer and
                    // inner radius.
                    Ring(a.x, a.y, r, hazard, r - z.Inner);
                    Ring(a.x, a.y, z.Inner + 2f, warning, 2f); Ring(a.x, a.y, r, warning, 3f);
                }
                else { Disc(a.x, a.y, r, hazard); Ring(a.x, a.y, r, warning, 3f); }
            }
            if (!impact)
            {
                // The banner is at most 320 wide or 55% of the buffer, centered; its bar fills
                // with pulse as impact nears.
                float w = Mathf.Min(320f, bufferSize.x * .55f), x = (bufferSize.x - w) * .5f;
                Box(x, 12f, w, 38f, new Color(.055f, .065f, .06f, .93f));
                Box(x, 47f, w * pulse, 3f, warning);
                // InvariantCulture keeps a dot as the decimal mark whatever the system locale.
                Label(PortLocalization142.Translate("Dodge the marked ground") + "  ·  "
                    + countdown.ToString("0.0", CultureInfo.InvariantCulture) + " s",
                    bufferSize.x * .5f, 29f, 16f, warning, true);
            }
        }
        public int PressureVentDrawCommands92 { get; private set; }
        public int PeakPressureVentDrawCommands92 { get; private set; }

        /// <summary>
        /// Draws the pressure vent in every phase except Inactive, Waiting and Spent: a 64-unit
        /// zone, three stones, steam while charging or protecting, a charge bar while charging, and
        /// two labels. Its count is stored per frame and as a peak.
        /// </summary>
        void DrawPressureVentGround92(PortGame source)
        {
            PressureVentDrawCommands92 = 0;
            PortPressureVentSnapshot v = source.PressureVent;
            if (v.Phase == PortPressureVentPhase.Inactive
                || v.Phase == PortPressureVentPhase.Waiting
                || v.Phase == PortPressureVentPhase.Spent) return;
            int before = used;
            float x = v.Center.x;
            float y = v.Center.y;
            float radius = 64f;
            bool charging = v.Phase == PortPressureVentPhase.Charging;
            // Protection is shown only when the phase is Protected, the player is in range and
            // time remains.
            bool protectedNow = v.Phase == PortPressureVentPhase.Protected
                && v.InRange && v.Seconds > 0f;
            Color gold = new Color(1f, .76f, .36f, .9f);
            Color green = new Color(.44f, .95f, .85f, .9f);
            Color iron = new Color(.25f, .27f, .25f, .96f);
            // Accent: green while protected or when the full window was hit, gold for the small
            // window, grey otherwise.
            Color accent = protectedNow || v.FullWindow ? green
                : v.SmallWindow ? gold : new Color(.65f, .68f, .65f, .8f);
            Disc(x, y, radius, new Color(.025f, .04f, .035f, .18f));
            Ring(x, y, radius, accent, protectedNow ? 2.4f : 1.5f);
            Disc(x - 13f, y + 6f, 14f, iron);
            Disc(x + 12f, y + 4f, 13f, iron);
            Disc(x, y - 7f, 15f, new Color(.32f, .34f, .3f, .96f));
            Ring(x, y, 10f, accent, 2f);
            if (charging || protectedNow)
                for (int i = 0; i < 3; i++)
                {
                    float py = x - 9f + i * 9f;
                    Stroke(py, y - 14f, py + 3f, y - 28f - i * 2f,
                        2f, new Color(accent.r, accent.g, accent.b, .65f));
                }
            if (charging)
            {
                float left = x - 44f, top = y - 47f;
                Box(left, top, 88f, 6f, new Color(.05f, .07f, .06f, .9f));
                // The bar maps 2.6 s onto 88 units: grey for 0 to 0.8 s (about 27 units), gold for
                // 0.8 to 1.8 s (about 34), green for the rest (about 27).
                Box(left, top, 88f * .8f / 2.6f, 6f, new Color(.46f, .48f, .44f, .8f));
                Box(left + 88f * .8f / 2.6f, top, 88f * 1f / 2.6f, 6f, gold);
                Box(left + 88f * 1.8f / 2.6f, top, 88f - 88f * 1.8f / 2.6f, 6f, green);
                // The white ticker marks the charge time on the same scale, and an extra ring
                // appears from 2.2 s on.
                float ticker = left + 88f * Mathf.Clamp01(v.ChargeSeconds / 2.6f);
                Stroke(ticker, top - 4f, ticker, top + 10f, 2f, Color.white);
                if (v.ChargeSeconds >= 2.6f - .4f)
                    Ring(x, y, radius + 4f, new Color(1f, .86f, .57f, .9f), 1.5f);
            }
            Label("GLUTVENTIL", x, y + radius + 19f, 15f, accent, true);
            // Picks the status line in order: protected countdown, charging with full, small or no
            // window, recovering countdown, and the charge prompt for any other phase.
            string line = protectedNow ? v.Seconds.ToString("0.0") + " s · KONTAKTSCHUTZ"
                : charging ? v.FullWindow ? "✓ VOLL · G"
                : v.SmallWindow ? "G · 1 s / warten" : "DRUCK BAUT SICH AUF"
                : v.Phase == PortPressureVentPhase.Recovering
                ? "NEU BEREIT: " + v.Seconds.ToString("0.0") + " s" : "G · AUFLADEN";
            Label(line, x, y + radius + 38f, 15f, accent, true);
            PressureVentDrawCommands92 = used - before;
            PeakPressureVentDrawCommands92 = Mathf.Max(
                PeakPressureVentDrawCommands92, PressureVentDrawCommands92);
        }

        /// <summary>
        /// The body texture is loaded once; bodyLoaded193 stops the load from being retried every
        /// frame even when it returned null.
        /// </summary>
        Texture2D weaponBody193;
        bool bodyLoaded193;
        /// <summary>
        /// Drawn size of the weapon body sprite and the height unit used for foot offsets and
        /// shadows across the class.
        /// </summary>
        const float BodyPixels193 = 100f;
        /// <summary>
        /// Seconds a released projectile takes to glide from the weapon's muzzle to its true path.
        /// </summary>
        const float ReleaseBlend193 = .16f;
        readonly System.Collections.Generic.List<WeaponDeparture193> weaponDepartures193 = new System.Collections.Generic.List<WeaponDeparture193>(8);
        struct WeaponDeparture193 { internal PortProjectile Shot; internal Vector2 Offset; internal float ReleasedAt; }

        /// <summary>
        /// Foot and shoulder pixel positions for each of the four body cells, read as cells 627
        /// pixels wide and scaled by 100/627; pose.Body picks the entry.
        /// </summary>
        static readonly Vector2[] Feet193 = {
            new Vector2(350f, 585f), new Vector2(325f, 585f), new Vector2(334f, 585f), new Vector2(329f, 585f)
        };
        static readonly Vector2[] Shoulders193 = {
            new Vector2(281f, 273f), new Vector2(250f, 335f), new Vector2(304f, 309f), new Vector2(283f, 251f)
        };
        static readonly Color Hide193 = new Color(.4f, .24f, .15f);
        static readonly Color Skin193 = new Color(.82f, .54f, .35f);
        static readonly Color Wood193 = new Color(.65f, .38f, .2f);
        static readonly Color Flint193 = new Color(.56f, .61f, .64f);
        static readonly Color Leaf193 = new Color(.57f, .84f, .43f);

        /// <summary>
        /// Finds the departure stored for this exact shot and returns how far it is still drawn
        /// from its true position; the offset eases to zero with smoothstep over 0.16 s. Example:
        /// 0.08 s after release, blend and smoothstep are both 0.5, so half the offset remains.
        /// Returns false once the blend ends or when no departure was stored.
        /// </summary>
        internal bool TryWeaponDeparture193(PortProjectile shot, out Vector2 offset)
        {
            foreach (WeaponDeparture193 departure in weaponDepartures193)
                if (ReferenceEquals(departure.Shot, shot))
                {
                    float blend = Mathf.Clamp01((Time.unscaledTime - departure.ReleasedAt) / ReleaseBlend193);
                    offset = departure.Offset * (1f - Mathf.SmoothStep(0f, 1f, blend));
                    return blend < 1f;
                }
            offset = Vector2.zero; return false;
        }

        readonly PortWeaponAnimation193 weaponAnimation193 = new PortWeaponAnimation193();
        internal PortWeaponAnimation193.Sample WeaponPose193 { get; private set; }
        internal float WeaponBodyFacing193 { get; private set; }

        /// <summary>
        /// Event handler for weapon releases. When the animation accepts the release and has a
        /// prop, it prunes expired departures, computes the muzzle from the hand, axis and muzzle
        /// length, and stores the gap between the muzzle and the shot's spawn so Projectile draws
        /// the shot leaving the weapon.
        /// </summary>
        void ObserveWeaponRelease193(PortOrbital orbital, PortProjectile shot)
        {
            float now = Time.unscaledTime;
            if (rosterEventSource == null || !weaponAnimation193.Release(rosterEventSource, orbital, shot, now)) return;
            var pose = weaponAnimation193.Read(rosterEventSource, rosterEventSource.State, now);
            if (pose.Clip.Shape == PortWeaponAnimation193.Prop.None) return;
            for (int i = weaponDepartures193.Count - 1; i >= 0; i--)
                if (now - weaponDepartures193[i].ReleasedAt >= ReleaseBlend193) weaponDepartures193.RemoveAt(i);
            var player = rosterEventSource.State.player;
            // WeaponBodyFacing193 is 0 when no body was drawn this frame, so facing right is
            // assumed.
            float face = WeaponFacing193(pose, WeaponBodyFacing193 == 0f ? 1f : WeaponBodyFacing193);
            Vector2 muzzle = WeaponHand193(new Vector2(player.x, player.y + BodyPixels193 * .25f), pose, face)
                + WeaponAxis193(pose, face) * MuzzleLength193(pose.Clip.Shape);
            weaponDepartures193.Add(new WeaponDeparture193 { Shot = shot, Offset = muzzle - new Vector2(shot.x, shot.y), ReleasedAt = now });
        }

        /// <summary>
        /// Faces along the aim's x sign unless the aim is within 0.06 of vertical, where the
        /// fallback avoids flipping on tiny sideways jitter.
        /// </summary>
        static float WeaponFacing193(PortWeaponAnimation193.Sample pose, float fallback)
        {
            return Mathf.Abs(pose.Aim.x) > .06f ? Mathf.Sign(pose.Aim.x) : fallback;
        }

        /// <summary>
        /// Places the hand from the grip offset, mirrored for facing, then raises or lowers it with
        /// the aim by 44% of the forward reach; a hand at negative x gets no lift. Example: grip
        /// (10, -30) and aim.y -0.5 move y by -2.2.
        /// </summary>
        static Vector2 WeaponHand193(Vector2 foot, PortWeaponAnimation193.Sample pose, float face)
        {
            Vector2 hand = foot + Vector2.Scale(pose.Grip.Hand, new Vector2(face, 1f));
            hand.y += pose.Aim.y * Mathf.Max(0f, pose.Grip.Hand.x) * .44f;
            return hand;
        }

        /// <summary>
        /// The weapon axis is the aim angle plus the grip's tilt, mirrored so the tilt turns the
        /// same way on both sides.
        /// </summary>
        static Vector2 WeaponAxis193(PortWeaponAnimation193.Sample pose, float face)
        {
            return Direction192(Mathf.Atan2(pose.Aim.y, pose.Aim.x) + face * pose.Grip.Angle * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Distance along the weapon axis from the hand to where a shot appears for each prop;
        /// other props use 9.
        /// </summary>
        static float MuzzleLength193(PortWeaponAnimation193.Prop shape)
        {
            switch (shape)
            {
                case PortWeaponAnimation193.Prop.Staff: case PortWeaponAnimation193.Prop.ArcaneStaff: return 38f;
                case PortWeaponAnimation193.Prop.Wand: return 25f;
                case PortWeaponAnimation193.Prop.Crossbow: return 26f;
                case PortWeaponAnimation193.Prop.Bow: case PortWeaponAnimation193.Prop.HunterBow: return 17f;
                case PortWeaponAnimation193.Prop.DragonSpear: case PortWeaponAnimation193.Prop.Blade: return 46f;
                case PortWeaponAnimation193.Prop.Hammer: case PortWeaponAnimation193.Prop.Axe: return 28f;
                default: return 9f;
            }
        }

        /// <summary>
        /// Draws the player with the posed weapon rig and returns false when no pose phase is
        /// active or the body texture is missing, so the caller falls back to ActorPicture. Order:
        /// legs via DrawWeaponBoots204, the cropped body from a 2×2 sheet, arms, held weapon, rank
        /// marks, the release flash, and the hand last so the fist covers the grip.
        /// </summary>
        bool DrawBrisatoWeapon193(PortState state, PortCombatMotion.Pose motionPose)
        {
            // WeaponBodyFacing193 is cleared before any early return, so ObserveWeaponRelease193
            // sees 0 and uses its fallback when no body was drawn.
            float now = Time.unscaledTime; WeaponPose193 = weaponAnimation193.Read(rosterEventSource, state, now); WeaponBodyFacing193 = 0f;
            if (WeaponPose193.Phase == PortWeaponAnimation193.Phase.None) return false;
            if (!bodyLoaded193) { weaponBody193 = Resources.Load<Texture2D>("Redesign/brisato-weapon-body193"); bodyLoaded193 = true; }
            if (weaponBody193 == null) return false;
            var pose = WeaponPose193;
            float face = WeaponFacing193(pose, motionPose.facing); WeaponBodyFacing193 = face;
            const float body = BodyPixels193 / 627f; int body4 = pose.Body;
            // Cell UVs: body 0 is u 0, v 0.5; 1 is 0.5, 0.5; 2 is 0, 0; 3 is 0.5, 0.
            float u0 = (body4 % 2) * .5f, v0 = body4 < 2 ? .5f : 0f;
            Vector2 foot = new Vector2(state.player.x, state.player.y + BodyPixels193 * .25f) + motionPose.offset + Vector2.up * motionPose.lift;
            // Chooses the top-left corner so the cell's foot pixel lands on `foot`, measuring from
            // the cell's right edge when mirrored. Example: body 0 facing right gives foot minus
            // about (55.8, 93.3).
            Vector2 feet = Feet193[body4], anchor = foot - new Vector2((face > 0f ? feet.x : 627f - feet.x) * body, feet.y * body);
            float visible = DrawWeaponBoots204(foot, face, motionPose) ? Mathf.Clamp01((foot.y - 26f - anchor.y) / BodyPixels193) : 1f;
            Atom actor = Next(anchor.x, anchor.y, BodyPixels193, BodyPixels193 * visible);
            actor.picture.enabled = true; actor.picture.texture = weaponBody193;
            // A negative UV width mirrors the cell when facing left, starting from its right half;
            // the v offset trims the bottom in step with the cropped height.
            actor.picture.uvRect = new Rect(u0 + (face > 0f ? 0f : .5f), v0 + (1f - visible) * .5f, face * .5f, .5f * visible);
            // Damage flash tints the body up to 70% toward red.
            actor.picture.color = Color.Lerp(Color.white, new Color(1f, .53f, .42f), motionPose.flash * .7f);
            actor.picture.rectTransform.localRotation = Quaternion.identity;
            Vector2 shoulder = foot + Vector2.Scale(Shoulders193[body4] - feet, new Vector2(face, 1f)) * body;
            Vector2 hand = WeaponHand193(foot, pose, face), axis = WeaponAxis193(pose, face), side = new Vector2(-axis.y, axis.x);
            // Two-handed props get a thinner back arm at 82% brightness from an offset shoulder to
            // a point behind the hand; for bows that point pulls back from 8 to 30 units during
            // windup.
            if (pose.Clip.Shape == PortWeaponAnimation193.Prop.Bow || pose.Clip.Shape == PortWeaponAnimation193.Prop.HunterBow || pose.Clip.Shape == PortWeaponAnimation193.Prop.Crossbow || pose.Clip.Shape == PortWeaponAnimation193.Prop.Hammer || pose.Clip.Shape == PortWeaponAnimation193.Prop.Axe || pose.Clip.Shape == PortWeaponAnimation193.Prop.DragonSpear)
            {
                Vector2 far = pose.Clip.Shape == PortWeaponAnimation193.Prop.Bow || pose.Clip.Shape == PortWeaponAnimation193.Prop.HunterBow ? hand - axis * (pose.Phase == PortWeaponAnimation193.Phase.Windup ? Mathf.Lerp(8f, 30f, pose.Progress) : pose.Phase == PortWeaponAnimation193.Phase.Release ? 23f : 13f) : hand - axis * (pose.Clip.Shape == PortWeaponAnimation193.Prop.Crossbow ? 14f : 17f);
                DrawWeaponArm193(shoulder + new Vector2(face * 15f, -2f), far, face, 5f, .82f);
            }
            DrawWeaponArm193(shoulder, hand, face, 7f, 1f);
            DrawHeldWeapon193(pose, hand, axis, side);
            DrawWeaponRank204(pose, hand, axis, side);
            // During release, melee props draw a slash arc of 39 or 48 units and every prop gets a
            // muzzle ring that widens and fades with progress.
            if (pose.Phase == PortWeaponAnimation193.Phase.Release)
            {
                Color color = WeaponColor193(pose.Clip.Shape); float fade = (1f - pose.Progress) * .75f;
                if (pose.Clip.Shape == PortWeaponAnimation193.Prop.Blade || pose.Clip.Shape == PortWeaponAnimation193.Prop.DragonSpear
                    || pose.Clip.Shape == PortWeaponAnimation193.Prop.Hammer || pose.Clip.Shape == PortWeaponAnimation193.Prop.Axe)
                {
                    float arc = pose.Clip.Shape == PortWeaponAnimation193.Prop.DragonSpear ? 39f : 48f;
                    Vector2 start = Direction192(Mathf.Atan2(axis.y, axis.x) - face * .5f);
                    Stroke192(hand + start * arc, hand + axis * arc, 4f, A192(color, fade));
                }
                Vector2 muzzle = hand + axis * (pose.Clip.Shape == PortWeaponAnimation193.Prop.None ? 8f : MuzzleLength193(pose.Clip.Shape));
                Ring(muzzle.x, muzzle.y, 6f + pose.Progress * 13f, A192(color, fade * .73f), 2f);
            }
            Disc(hand.x, hand.y, 5.2f, Ink192); Disc(hand.x + face * .7f, hand.y - .5f, 3.9f, Skin193);
            return true;
        }

        /// <summary>
        /// Shifts a stroke sideways by half its width along the perpendicular (direction.y,
        /// -direction.x) before drawing; all rig limbs, weapon parts and impact sparks use this.
        /// </summary>
        void GripStroke193(Vector2 a, Vector2 b, float width, Color color)
        {
            Vector2 direction = (b - a).normalized; Vector2 offset = new Vector2(direction.y, -direction.x) * (width * .5f);
            Stroke192(a + offset, b + offset, width, color);
        }

        /// <summary>
        /// Draws an arm with a bent elbow at 52% of the way to the hand, pushed back 4 units
        /// against the facing and 5 down: dark outlines first, then a skin upper arm, hide forearm
        /// and a wood strip. `light` scales the colors, and Unity's Color-times-float also scales
        /// alpha.
        /// </summary>
        void DrawWeaponArm193(Vector2 shoulder, Vector2 hand, float facing, float width, float light)
        {
            Vector2 elbow = Vector2.Lerp(shoulder, hand, .52f) + new Vector2(-facing * 4f, 5f);
            GripStroke193(shoulder, elbow, width + 3f, Ink192); Disc(elbow.x, elbow.y, (width + 4f) * .49f, Ink192);
            GripStroke193(elbow, hand, width + 2f, Ink192); GripStroke193(shoulder, elbow, width, Skin193 * light);
            GripStroke193(elbow, hand, width - 1f, Hide193 * light); GripStroke193(Vector2.Lerp(elbow, hand, .35f), hand, width * .31f, Wood193 * light);
        }

        /// <summary>
        /// Accent color per prop; props not listed use amber.
        /// </summary>
        static Color WeaponColor193(PortWeaponAnimation193.Prop prop)
        {
            if (prop == PortWeaponAnimation193.Prop.Bow || prop == PortWeaponAnimation193.Prop.HunterBow) return Leaf193;
            if (prop == PortWeaponAnimation193.Prop.Wand || prop == PortWeaponAnimation193.Prop.Stars) return Ice192;
            if (prop == PortWeaponAnimation193.Prop.Staff || prop == PortWeaponAnimation193.Prop.ArcaneStaff) return Arcane192;
            if (prop == PortWeaponAnimation193.Prop.DragonSpear || prop == PortWeaponAnimation193.Prop.Axe) return new Color(1f, .46f, .25f);
            return Amber192;
        }

        /// <summary>
        /// Draws the held weapon in weapon space: W maps (along, across) to canvas points, P draws
        /// a stroke between two such points, ShaftP a handle with two bone bands, ShaftT a
        /// triangular point and S an outlined orb. Thrown props (starter spear, dagger, stars) draw
        /// only in Ready or Windup, so they vanish from the hand after release.
        /// </summary>
        void DrawHeldWeapon193(PortWeaponAnimation193.Sample pose, Vector2 hand, Vector2 axis, Vector2 side)
        {
            Color accent = WeaponColor193(pose.Clip.Shape);
            Vector2 W(float along, float across = 0f) => hand + axis * along + side * across;
            void P(float x1, float y1, float x2, float y2, float width, Color color) => GripStroke193(W(x1, y1), W(x2, y2), width, color);
            void ShaftP(float back, float front, float width)
            {
                P(-back, 0f, front, 0f, width + 3f, Ink192); P(-back, 0f, front, 0f, width, Wood193);
                P(-8f, -2f, -8f, 2f, 2f, Bone192); P(6f, -2f, 6f, 2f, 2f, Bone192);
            }
            void ShaftT(float at, float length, float flare)
            {
                P(at, -flare, at + length, 0f, 4f, Bone192); P(at, flare, at + length, 0f, 4f, Flint193);
                P(at, -flare, at, flare, 2f, accent);
            }
            void S(float sx, float sy, float r, Color color)
            {
                Vector2 c = W(sx, sy);
                Disc(c.x, c.y, r + 2f, Ink192); Disc(c.x, c.y, r, color); Disc(c.x - 1f, c.y - 1f, r * .42f, Bone192);
            }
            switch (pose.Clip.Shape)
            {
                case PortWeaponAnimation193.Prop.StarterSpear:
                    if (pose.Phase != PortWeaponAnimation193.Phase.Ready && pose.Phase != PortWeaponAnimation193.Phase.Windup) return;
                    ShaftP(30f, 26f, 4f); ShaftT(25f, 15f, 5f); return;
                case PortWeaponAnimation193.Prop.Dagger:
                    if (pose.Phase != PortWeaponAnimation193.Phase.Ready && pose.Phase != PortWeaponAnimation193.Phase.Windup) return;
                    ShaftP(9f, 11f, 4f); P(9f, -5f, 9f, 5f, 3f, accent); ShaftT(11f, 14f, 4f); return;
                case PortWeaponAnimation193.Prop.Bow: case PortWeaponAnimation193.Prop.HunterBow:
                    float half = pose.Clip.Shape == PortWeaponAnimation193.Prop.HunterBow ? 25f : 19f;
                    P(-10f, -half, 3f, -half * .55f, 5f, Ink192); P(3f, -half * .55f, 4f, 0f, 5f, Wood193); P(4f, 0f, 3f, half * .55f, 5f, Wood193); P(3f, half * .55f, -10f, half, 5f, Ink192);
                    P(-11f, -half, 3f, -half * .55f, 2f, accent); P(3f, half * .55f, -11f, half, 2f, accent);
                    // The bowstring's middle pulls from -10 to -30 units during windup, when an
                    // arrow is also nocked from the string to 17 units ahead.
                    float draw = pose.Phase == PortWeaponAnimation193.Phase.Windup ? Mathf.Lerp(-10f, -30f, pose.Progress) : -10f;
                    P(-10f, -half, draw, 0f, 1.5f, Bone192); P(draw, 0f, -10f, half, 1.5f, Bone192);
                    if (pose.Phase == PortWeaponAnimation193.Phase.Windup) { P(draw, 0f, 17f, 0f, 2f, Bone192); ShaftT(15f, 6f, 2f); }
                    return;
                case PortWeaponAnimation193.Prop.Staff:
                    ShaftP(26f, 37f, 5f); P(23f, 0f, 37f, -8f, 4f, Wood193); P(23f, 0f, 37f, 8f, 4f, Wood193); S(37f, -8f, 4f, accent); S(38f, 0f, 6f, accent); S(37f, 8f, 4f, accent); return;
                case PortWeaponAnimation193.Prop.Wand: ShaftP(10f, 20f, 3f); ShaftT(16f, 10f, 5f); S(19f, 0f, 4f, accent); return;
                case PortWeaponAnimation193.Prop.Hammer:
                    ShaftP(26f, 28f, 5f); P(28f, -14f, 28f, 14f, 18f, Ink192); P(28f, -12f, 28f, 12f, 13f, Flint193); P(32f, -13f, 32f, 13f, 3f, Bone192); P(23f, -10f, 23f, 10f, 2f, accent); return;
                case PortWeaponAnimation193.Prop.Crossbow:
                    ShaftP(20f, 26f, 7f); P(16f, -15f, 21f, 0f, 5f, Wood193); P(21f, 0f, 16f, 15f, 5f, Wood193); P(16f, -15f, 2f, 0f, 1.5f, Bone192); P(2f, 0f, 16f, 15f, 1.5f, Bone192);
                    if (pose.Phase == PortWeaponAnimation193.Phase.Windup) { P(2f, 0f, 30f, 0f, 2f, Bone192); return; } break;
                case PortWeaponAnimation193.Prop.DragonSpear: ShaftP(31f, 33f, 4f); ShaftT(31f, 16f, 7f); P(22f, -5f, 36f, -6f, 3f, accent); P(22f, 5f, 36f, 6f, 3f, accent); return;
                case PortWeaponAnimation193.Prop.Stars:
                    if (pose.Phase != PortWeaponAnimation193.Phase.Ready && pose.Phase != PortWeaponAnimation193.Phase.Windup) return;
                    for (int i = 0; i < 3; i++) { float x = 6f + i * 7f, y = -7f + i * 7f; P(x - 5f, y, x + 5f, y, 3f, Bone192); P(x, y - 5f, x, y + 5f, 3f, accent); } return;
                case PortWeaponAnimation193.Prop.Blade:
                    ShaftP(12f, 13f, 5f); P(10f, -8f, 10f, 8f, 4f, accent); P(16f, -5f, 32f, -10f, 9f, Ink192); P(32f, -10f, 47f, -2f, 9f, Ink192); P(16f, -4f, 32f, -8f, 6f, Bone192); P(32f, -8f, 47f, -2f, 5f, accent); return;
                case PortWeaponAnimation193.Prop.Axe:
                    ShaftP(29f, 28f, 5f); P(25f, -10f, 22f, 12f, 12f, Ink192); P(22f, 12f, 32f, 17f, 9f, Flint193); P(32f, 17f, 40f, 7f, 8f, Bone192); P(36f, 8f, 27f, -7f, 6f, Flint193); return;
                case PortWeaponAnimation193.Prop.ArcaneStaff:
                    ShaftP(29f, 35f, 5f); P(23f, 0f, 30f, -8f, 3f, accent); P(23f, 0f, 30f, 8f, 3f, accent); S(38f, 0f, 9f, accent); Vector2 core = W(38f, 0f); Ring(core.x, core.y, 12f, A192(accent, .65f), 2f); break;
            }
        }

        internal int WeaponContactsDrawn204 { get; private set; }
        internal int OrbitingWeaponsDrawn204 { get; private set; }
        /// <summary>
        /// -1 means no walking leg frame was drawn this frame; otherwise it holds the hero frame
        /// column used.
        /// </summary>
        internal int WeaponWalkFrame204 { get; private set; } = -1;
        /// <summary>
        /// Impact records kept for at most 24 contacts; the oldest is dropped when full.
        /// </summary>
        readonly System.Collections.Generic.List<WeaponContact204> weaponContacts204 = new System.Collections.Generic.List<WeaponContact204>(24);
        struct WeaponContact204 { internal PortState Owner; internal string Path, Weapon; internal Vector2 Position, Direction; internal float Started, Damage, CombatTime; }
        bool DrawWeaponBoots204(Vector2 foot, float facing, PortCombatMotion.Pose pose)
        {
            WeaponWalkFrame204 = -1;
            if (!pose.moving || !heroFrames.Select(true, -1f, Time.unscaledTime)) return false;
            bool flip = facing < 0f;
            Vector2 drawn = Vector2.Scale(Vector2.one * BodyPixels193, heroFrames.DrawnCellRatio);
            Vector2 topLeft = heroFrames.TopLeftForFoot(foot, drawn, flip);
            float visible = Mathf.Clamp01((foot.y - 26f - topLeft.y) / drawn.y);
            Atom actor = Next(topLeft.x, topLeft.y + drawn.y * visible, drawn.x, drawn.y * (1f - visible));
            actor.picture.enabled = true; heroFrames.ApplySelected(actor.picture, flip);
            Rect uv = actor.picture.uvRect; uv.height *= 1f - visible; actor.picture.uvRect = uv;
            actor.picture.color = Color.Lerp(Color.white, new Color(1f, .53f, .42f), pose.flash * .7f);
            WeaponWalkFrame204 = heroFrames.CurrentColumn;
            return true;
        }

        /// <summary>
        /// Records a weapon impact for weapons with an animation clip, with the owner state,
        /// profile path and combat time so DrawWeaponImpacts204 can drop contacts that belong to
        /// another run.
        /// </summary>
        void ObserveWeaponImpact204(PortProjectile shot, Vector2 point, float damage)
        {
            if (rosterEventSource == null || !PortWeaponAnimation193.Clips.ContainsKey(shot.weaponId)) return;
            if (weaponContacts204.Count == 24) weaponContacts204.RemoveAt(0);
            weaponContacts204.Add(new WeaponContact204 { Owner = rosterEventSource.State, Path = rosterEventSource.ProfileSavePath,
                Weapon = shot.weaponId, Position = point, Direction = new Vector2(shot.vx, shot.vy).normalized,
                Started = Time.unscaledTime, Damage = damage, CombatTime = rosterEventSource.State.combatTimer });
        }

        /// <summary>
        /// Draws rank marks along the handle behind the hand: one per level, 1 to 10, 2.3 units
        /// apart, alternating bone and accent, plus a gem from rank 5. Because &amp;&amp; binds
        /// tighter than ||, it returns when there is no source, or when a sword, dagger or shuriken
        /// is outside Ready and Windup.
        /// </summary>
        void DrawWeaponRank204(PortWeaponAnimation193.Sample pose, Vector2 hand, Vector2 axis, Vector2 side)
        {
            if (rosterEventSource == null || (pose.Id == "sword" || pose.Id == "dagger" || pose.Id == "shuriken")
                && pose.Phase != PortWeaponAnimation193.Phase.Ready && pose.Phase != PortWeaponAnimation193.Phase.Windup) return;
            int rank = Mathf.Clamp(rosterEventSource.Level(pose.Id), 1, 10);
            for (int i = 0; i < rank; i++)
            {
                Vector2 mark = hand - axis * (4f + i * 2.3f);
                GripStroke193(mark - side * 2.6f, mark + side * 2.6f, 1.25f, i % 2 == 0 ? Bone192 : WeaponColor193(pose.Clip.Shape));
            }
            if (rank >= 5)
            {
                Vector2 gem = hand - axis * 9f + side * 6f; GripStroke193(hand - axis * 9f, gem, 1.4f, Hide193);
                Disc(gem.x, gem.y, 3.5f, Ink192); Disc(gem.x, gem.y, 2.2f, WeaponColor193(pose.Clip.Shape));
            }
        }

        /// <summary>
        /// Draws and expires weapon impacts newest first. A contact is removed when combat has
        /// ended, the state object or profile path changed, the combat timer went back below its
        /// start, or it is older than 0.28 s; above 2000 atoms it is kept but not drawn.
        /// </summary>
        void DrawWeaponImpacts204(PortState state)
        {
            WeaponContactsDrawn204 = 0;
            for (int i = weaponContacts204.Count - 1; i >= 0; i--)
            {
                WeaponContact204 contact = weaponContacts204[i]; float age = Time.unscaledTime - contact.Started;
                if (!state.inCombat || rosterEventSource == null || !ReferenceEquals(contact.Owner, state)
                    || contact.Path != rosterEventSource.ProfileSavePath || state.combatTimer < contact.CombatTime || age > .28f)
                { weaponContacts204.RemoveAt(i); continue; }
                if (used > 2000) continue;
                WeaponContactsDrawn204++; float a = 1f - age / .28f;
                // Burst size grows 48 units per second and adds the square root of damage, up to
                // 9. Example: damage 49 at age 0.1 gives 9 + 4.8 + 7 = 20.8.
                float scale = 9f + age * 48f + Mathf.Clamp(Mathf.Sqrt(contact.Damage), 0f, 9f);
                Vector2 p = contact.Position, dir = contact.Direction, side = new Vector2(-dir.y, dir.x);
                Color color = WeaponColor193(PortWeaponAnimation193.Clips[contact.Weapon].Shape);
                bool heavy = contact.Weapon == "hammer" || contact.Weapon == "battleAxe";
                bool spell = contact.Weapon == "wand" || contact.Weapon == "staff" || contact.Weapon == "arcaneStaff";
                int sparks = heavy ? 7 : contact.Weapon == "shuriken" ? 5 : 3;
                if (spell) { Ring(p.x, p.y, scale, A192(color, a * .7f), 1.6f); Ring(p.x, p.y, scale * .55f, A192(Bone192, a * .4f), 1f); }
                for (int j = 0; j < sparks; j++)
                {
                    // Non-heavy sparks fan around the hit direction 0.52 rad apart; heavy weapons
                    // spread theirs evenly around a full circle.
                    float spread = (j - (sparks - 1) * .5f) * .52f;
                    Vector2 d = heavy ? Direction192(j * Mathf.PI * 2f / sparks + .2f) : dir * Mathf.Cos(spread) + side * Mathf.Sin(spread);
                    Vector2 a2 = p + d * scale * .48f, b2 = p + d * scale;
                    if (heavy) { Disc(b2.x, b2.y, 2.4f * a, A192(Hide193, a)); GripStroke193(a2, b2, 2f, A192(Bone192, a * .72f)); }
                    else GripStroke193(a2, b2, 1.4f + a, A192(color, a));
                }
                if (age < .08f) Disc(p.x, p.y, 3.5f, A192(Bone192, a * .9f));
            }
        }
        public int RosterDefeatEventCount { get; private set; }
        public int RosterAllyAttackSignals { get; private set; }
        public string LastDefeatedRosterKey { get; private set; }
        struct RosterDefeat
        { public string key, id; public Vector2 position; public float radius, facing, started; }
        struct AllyShot { public PortAlly ally; public Vector2 position, direction; }
        /// <summary>
        /// Ring buffer of eight boss defeat animations; nextRosterDefeat is the slot to overwrite
        /// next.
        /// </summary>
        readonly RosterDefeat[] rosterDefeats = new RosterDefeat[8];
        readonly List<AllyShot> pendingAllyShots = new List<AllyShot>(32);
        int nextRosterDefeat;

        void ClearRosterDefeats()
        { Array.Clear(rosterDefeats, 0, rosterDefeats.Length); nextRosterDefeat = 0; }
        /// <summary>
        /// Counts an attack signal for allies with a roster animation and queues the shot for
        /// LateUpdate, which plays the attack at the start of the next frame; the queue stops
        /// growing at 128.
        /// </summary>
        void ObserveAllyFire(PortAlly ally, PortProjectile shot)
        {
            if (ally == null || shot == null) return;
            if (PortRosterAnimationFrames.AllyKey(ally.id) != null) RosterAllyAttackSignals++;
            if (pendingAllyShots.Count < 128) pendingAllyShots.Add(new AllyShot
            { ally = ally, position = new Vector2(shot.x, shot.y), direction = new Vector2(shot.vx, shot.vy) });
        }
        /// <summary>
        /// Melee variant: the attack starts at the ally and points toward the target.
        /// </summary>
        void ObserveAllyContact(PortAlly ally, float targetX, float targetY)
        {
            if (ally == null) return; if (PortRosterAnimationFrames.AllyKey(ally.id) != null) RosterAllyAttackSignals++;
            if (pendingAllyShots.Count < 128) pendingAllyShots.Add(new AllyShot
            { ally = ally, position = new Vector2(ally.x, ally.y), direction = new Vector2(targetX - ally.x, targetY - ally.y) });
        }
        /// <summary>
        /// Starts a defeat animation only for a defeated boss whose roster key has a defeat clip,
        /// skipping a boss id that is still in a slot. LastDefeatedRosterKey is cleared first, so
        /// it stays null when the boss has no animation.
        /// </summary>
        void ObserveRosterDefeat(PortEnemy enemy, bool defeated)
        {
            if (!defeated || enemy == null || !enemy.isBoss) return;
            string key = PortRosterAnimationFrames.BossKey(enemy.imageIndex + 1);
            LastDefeatedRosterKey = null;
            if (key == null || !PortRosterAnimationFrames.TryDefeat(key, 0f, out _)) return;
            for (int i = 0; i < rosterDefeats.Length; i++) if (rosterDefeats[i].id == enemy.id) return;
            var state = stateProvider?.Invoke();
            rosterDefeats[nextRosterDefeat] = new RosterDefeat { key = key, id = enemy.id,
                position = new Vector2(enemy.x, enemy.y), radius = enemy.radius,
                facing = state != null && state.player.x < enemy.x ? -1f : 1f, started = Time.unscaledTime };
            nextRosterDefeat = (nextRosterDefeat + 1) % rosterDefeats.Length;
            RosterDefeatEventCount++; LastDefeatedRosterKey = key;
        }
        /// <summary>
        /// Plays each stored defeat for 11/12 s, then clears the slot; the picture fades out over
        /// the last 0.25 s. Example: at age 0.8 the fade is about 0.47.
        /// </summary>
        void DrawRosterDefeats()
        {
            for (int i = 0; i < rosterDefeats.Length; i++)
            {
                var defeat = rosterDefeats[i]; if (defeat.key == null) continue;
                float age = Time.unscaledTime - defeat.started;
                if (age > 11f / 12f) { rosterDefeats[i] = default; continue; }
                if (!PortRosterAnimationFrames.TryDefeat(defeat.key, age, out var frame)) continue;
                var pose = new PortCombatMotion.Pose { scale = Vector2.one, facing = defeat.facing, attackAge = -1f, hitAge = -1f };
                float fade = 1f - Mathf.Clamp01((age - 2f / 3f) / .25f);
                AtlasPicture(frame, defeat.position.x, defeat.position.y, defeat.radius, pose, new Color(1f, 1f, 1f, fade), 1f, false);
            }
        }

        /// <summary>
        /// Drops buffered weapon, defeat, ally and aura state so a re-enabled view does not replay
        /// stale events.
        /// </summary>
        void OnDisable()
        {
            weaponAnimation193.Reset();
            weaponDepartures193.Clear();
            WeaponPose193 = default;
            ClearRosterDefeats(); pendingAllyShots.Clear();
            ResetChronicleAura();
        }

        /// <summary>
        /// Combat start, exit, death and boss victory reset the chronicle aura and apex visuals.
        /// </summary>
        void ObserveApexCombatLifecycle(string key)
        {
            if (key == "Start" || key == "Exit" || key == "Death" || key == "BossVictory")
                ResetChronicleAura();
        }

        void ResetApexPresentation()
        { apexVisualSource = null; apexVisualState = null; apexWasActive = false;
          apexFadeAge = -1f; ApexVisualPhase = "inactive"; ApexVisualRemaining = 0f;
          ApexDrawCommands = 0; }

        /// <summary>
        /// Draws the apex ring at the player's feet for journey combat only, and resets when the
        /// source or state object changes. It detects activation and expiry edges to count them and
        /// start a 0.32 s fade; otherwise it shows a faint ready ring when apex is available. Phase
        /// names are published in ApexVisualPhase.
        /// </summary>
        void DrawApexPresentation(PortGame source, PortState state, Vector2 foot)
        {
            ApexDrawCommands = 0;
            if (source == null || source.State != state || !state.inCombat || !source.IsJourney)
            { ResetApexPresentation(); return; }
            if (apexVisualSource != source || !ReferenceEquals(apexVisualState, state))
            { ResetApexPresentation(); apexVisualSource = source; apexVisualState = state; }
            bool active = source.ApexActive;
            float remaining = active ? Mathf.Clamp(source.ApexRemaining, 0f, 12f) : 0f;
            ApexVisualRemaining = remaining;
            if (active && !apexWasActive) { ApexVisualActivations++; apexFadeAge = -1f; }
            if (!active && apexWasActive) { ApexVisualExpiries++; apexFadeAge = 0f; }
            apexWasActive = active;
            Color gold = new Color(1f, .77f, .31f, .38f);
            if (active)
            {
                // Age is counted as 12 minus remaining; `ending` grows from 0 to 1 over the last 2
                // s and shrinks the ring from 43 to 31.
                float age = 12f - remaining, ending = Mathf.Clamp01((2f - remaining) / 2f);
                ApexVisualPhase = age < .35f ? "launch" : remaining <= 2f ? "ending" : "sustain";
                float radius = Mathf.Lerp(43f, 31f, ending), lift = Mathf.Sin(age * 6f) * 1.5f;
                ApexRing(foot, radius, gold, 1.4f);
                ApexRing(foot, radius - 5f + lift, new Color(1f, .9f, .63f, .2f), 1f);
                // One tick per remaining second, rounded up, at 30° steps from the top. Example:
                // 7.3 s left draws 8 ticks.
                int marks = Mathf.CeilToInt(12f * remaining / 12f);
                for (int i = 0; i < marks; i++)
                {
                    float angle = -Mathf.PI * .5f + i * Mathf.PI * 2f / 12f;
                    Vector2 normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    ApexStroke(foot + normal * (radius + 3f), foot + normal * (radius + 7f), new Color(1f, .86f, .5f, .7f), 1.8f);
                }
                // Four orbiting spokes, or six during the last 2 s.
                int trailing = remaining <= 2f ? 6 : 4;
                for (int i = 0; i < trailing; i++)
                {
                    float angle = age * .65f + i * Mathf.PI * 2f / trailing;
                    Vector2 normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    ApexStroke(foot + normal * (radius - 1f), foot + normal * (radius + 7f - ending * 4f), gold, 1.4f);
                }
                // The first 0.35 s adds two expanding launch rings; that frame reaches exactly 20
                // commands (2 rings, 12 ticks, 4 spokes, 2 launch rings), the command limit.
                if (age < .35f)
                {
                    float arrival = age / .35f;
                    ApexRing(foot, 20f + arrival * 48f, new Color(1f, .82f, .44f, (1f - arrival) * .42f), 2f - arrival);
                    ApexRing(foot, 17f + arrival * 35f, new Color(.91f, .91f, .69f, (1f - arrival) * .26f), 1.1f);
                }
            }
            else if (apexFadeAge >= 0f && apexFadeAge < .32f)
            {
                ApexVisualPhase = "fade";
                float gone = apexFadeAge / .32f;
                ApexRing(foot, 31f + gone * 16f, new Color(1f, .77f, .31f, (1f - gone) * .24f), 1.1f);
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI / 3f;
                    Vector2 normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    ApexStroke(foot + normal * (29f + gone * 8f), foot + normal * (34f + gone * 6f), new Color(1f, .84f, .5f, (1f - gone) * .35f), 1.2f);
                }
                // The fade advances only while it is drawn, by at most 0.1 s per frame so a long
                // frame cannot skip it.
                apexFadeAge += Mathf.Min(Time.unscaledDeltaTime, .1f);
            }
            else
            {
                apexFadeAge = -1f;
                ApexVisualPhase = source.CanApex ? "ready" : "inactive";
                if (source.CanApex)
                {
                    ApexRing(foot, 31f, new Color(1f, .82f, .42f, .23f), 1f);
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        Vector2 normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        ApexStroke(foot + normal * 34f, foot + normal * 37f, new Color(1f, .87f, .51f, .45f), 1.4f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a ring that counts toward ApexCommandLimit and is dropped once the limit is
        /// reached; ApexStroke does the same for strokes.
        /// </summary>
        void ApexRing(Vector2 point, float radius, Color tint, float width)
        {
            if (ApexDrawCommands >= ApexCommandLimit) return;
            Ring(point.x, point.y, radius, tint, width);
            ApexDrawCommands++;
        }

        void ApexStroke(Vector2 a, Vector2 b, Color tint, float width)
        {
            if (ApexDrawCommands >= ApexCommandLimit) return;
            Stroke(a.x, a.y, b.x, b.y, width, tint);
            ApexDrawCommands++;
        }
        public int PeakSkillVfxDrawCommands { get; private set; }
        /// <summary>
        /// Empties the footprint ring buffer and resets the apex visuals; a time of 0 marks an
        /// empty slot.
        /// </summary>
        void ResetChronicleAura()
        {
            Array.Clear(chronicleStepTimes, 0, chronicleStepTimes.Length);
            nextChronicleStep = 0;
            lastChronicleStepAt = 0f; lastChronicleFoot = Vector2.zero;
            ResetApexPresentation();
        }
        /// <summary>
        /// For journey combat, draws the selected cosmetic's aura: a breathing ring, orbiting
        /// emblems (3 for ember up to 8 for unlisted ids) and footprints that fade over 0.8 s, then
        /// the apex visuals. The "natural" cosmetic and missing cosmetics draw no aura but still
        /// reach the apex call.
        /// </summary>
        void DrawChronicleAura(PortState state)
        {
            var source = rosterEventSource;
            if (source == null || source.State != state || !state.inCombat || !source.IsJourney)
            { ResetApexPresentation(); return; }
            var journey = source.LegacyJourney;
            if (journey == null) { ResetApexPresentation(); return; }
            var cosmetic = PortLegacyJourney.GetCosmetic(journey.SelectedCosmetic);
            float now = Time.unscaledTime;
            Vector2 foot = new Vector2(state.player.x, state.player.y + BodyPixels193 * 0.25f);
            if (cosmetic != null && cosmetic.id != "natural")
            {
                Color aura = cosmetic.tint; aura.a = .38f;
                int emblems = cosmetic.id == "ember" ? 3 : cosmetic.id == "amber" ? 4
                    : cosmetic.id == "storm" ? 5 : cosmetic.id == "bone" ? 6
                    : cosmetic.id == "apex" ? 7 : 8;
                Ring(foot.x, foot.y, 28f + Mathf.Sin(now * 2f) * 1.5f, aura, 1.2f);
                for (int i = 0; i < emblems; i++)
                {
                    float angle = now * .35f + i * Mathf.PI * 2f / emblems;
                    Vector2 p = foot + new Vector2(Mathf.Cos(angle) * 31f, Mathf.Sin(angle) * 15f);
                    Stroke(p.x - 2f, p.y - 2f, p.x + 2f, p.y + 2f, 1.7f, aura);
                }
                // A footprint is stored when the foot moved more than 6 units (36 squared) and
                // more than 0.07 s passed, overwriting the oldest of 12 slots.
                if ((foot - lastChronicleFoot).sqrMagnitude > 36f && now - lastChronicleStepAt > .07f)
                {
                    chronicleSteps[nextChronicleStep] = foot; chronicleStepTimes[nextChronicleStep] = now;
                    nextChronicleStep = (nextChronicleStep + 1) % 12; lastChronicleFoot = foot; lastChronicleStepAt = now;
                }
                for (int i = 0; i < 12; i++)
                {
                    float life = now - chronicleStepTimes[i];
                    if (chronicleStepTimes[i] <= 0f || life > .8f) continue;
                    aura.a = (1f - life / .8f) * .3f;
                    Disc(chronicleSteps[i].x, chronicleSteps[i].y, 3f, aura);
                }
            }
            DrawApexPresentation(source, state, foot);
        }

        /// <summary>
        /// The game this view listens to; set only through SetupSkillObserver so handlers are moved
        /// with it.
        /// </summary>
        PortGame rosterEventSource;
        /// <summary>
        /// Stores the providers and font, hooks up the first PortGame found and warms roster
        /// frames. Building the canvas content, background and texture cache happens once; later
        /// calls only replace the providers and the observed game.
        /// </summary>
        public void Initialize(Func<PortState> state, Func<Vector2> canvasSize, Action<float, float> onClick, Font textFont = null)
        {
            stateProvider = state; sizeProvider = canvasSize; pointerAction = onClick;
            font = textFont != null ? textFont : PortWidgets.regular;
            // Falls back to Unity's built-in runtime font when neither the given nor the shared
            // font exists.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            viewport = (RectTransform)transform;
            SetupSkillObserver(FindAnyObjectByType<PortGame>());
            PortRosterAnimationFrames.Warmup();
            if (content != null) return;
            if (GetComponent<RectMask2D>() == null) gameObject.AddComponent<RectMask2D>();
            content = PortWidgets.Rect(transform, "OriginalCanvasCoordinates", 0f, 0f, 1f, 1f);
            RectTransform back = PortWidgets.Fill(content, "OriginalEightThemeBackground");
            background = back.gameObject.AddComponent<PortCombatBackground>();
            background.raycastTarget = true;
            Load("playerImage"); Load("arrowImage");
            foreach (string type in new[] { "zombie", "soldier", "tank", "chaser" })
            { Load(type + "Image"); Load("shiny" + char.ToUpperInvariant(type[0]) + type.Substring(1) + "Image"); }
            for (int i = 1; i <= 25; i++) Load("bossImage" + i.ToString("00"));
        }

        /// <summary>
        /// Loads textures from Resources/Original once per id; null results are cached too, so a
        /// missing texture is not searched again. Point filtering keeps pixel art sharp.
        /// </summary>
        Texture2D Load(string id)
        {
            if (textures.TryGetValue(id, out Texture2D texture)) return texture;
            texture = Resources.Load<Texture2D>("Original/" + id);
            if (texture != null) texture.filterMode = FilterMode.Point;
            textures[id] = texture;
            return texture;
        }

        /// <summary>
        /// Per-frame render. It sizes the buffer (1536×800 when no size provider), scales content
        /// to the viewport, resets state on combat entry, replays queued ally attacks, then draws
        /// every layer in order from `used` = 0 and hides leftover pool atoms. Draw order decides
        /// what appears on top.
        /// </summary>
        void LateUpdate()
        {
            if (stateProvider == null || content == null) return;
            var state = stateProvider();
            if (state == null) return;
            Vector2 size = sizeProvider != null ? sizeProvider() : new Vector2(1536f, 800f);
            size.x = Mathf.Max(1f, size.x); size.y = Mathf.Max(1f, size.y);
            bufferSize = size; content.sizeDelta = size;
            // The content works in buffer units and is scaled to the viewport. Example: a 768×400
            // viewport over a 1536×800 buffer gives a scale of 0.5.
            content.localScale = new Vector3(viewport.rect.width / size.x, viewport.rect.height / size.y, 1f);
            // Clamped to 0..7, matching the eight rows of decoration glyphs and sizes.
            int state_theme = Mathf.Clamp(state.backgroundTheme, 0, 7);
            if (theme != state_theme || (!wasInCombat && state.inCombat)) CreateDecorations(state_theme);
            // Entering combat clears motion, frames, shot tracking, skill effects, defeats and
            // aura so nothing carries over from the previous fight.
            if (!wasInCombat && state.inCombat) { motion.Clear(); heroFrames.Reset(); previousShots.Clear(); currentShots.Clear(); skillVfx.Clear(); ClearRosterDefeats(); ResetChronicleAura(); }
            theme = state_theme;
            wasInCombat = state.inCombat;
            motion.BeginFrame(Time.unscaledDeltaTime);
            for (int i = 0; i < pendingAllyShots.Count; i++)
            { var shot = pendingAllyShots[i]; motion.Attack(shot.ally, shot.position, shot.direction); }
            pendingAllyShots.Clear();
            background.theme = theme; background.SetBiome(state.activeBiome);
            // Resets the pool index; every draw call below takes atoms from the start again.
            used = 0;
            selectedTargetId = SelectedTargetId?.Invoke();
            foreach (var piece in decorations)
                Label(piece.glyph, piece.x * size.x, piece.y * size.y, piece.size,
                    new Color(1f, 1f, 1f, piece.alpha), rotation: piece.rotation);
            skillVfx.Observe(state);
            if (animatedCastCount != skillVfx.CastCount)
            {
                motion.Attack(state.player, skillVfx.LastCastDirection);
                animatedCastCount = skillVfx.CastCount;
            }
            skillVfx.DrawGround(this, state);
            DrawFieldTrailGround(state);
            DrawEncounterGround81(state);
            DrawFieldTrialGround(state);
            DrawFossilSignal196(state);
            DrawGroundLoot192(state);
            DrawGuardian203(state);
            UpdateLootPointer192(state);
            // Enemy shadows stop once 400 atoms are in use, so large crowds cannot use up the
            // budget before the enemies themselves.
            foreach (var enemy in state.enemies) if (used < 400) Shadow(enemy.x, enemy.y + enemy.radius * .72f, enemy.radius * .65f, .19f);
            foreach (var enemy in state.charmedZombies) if (used < 400) Shadow(enemy.x, enemy.y + enemy.radius * .72f, enemy.radius * .65f, .19f);
            foreach (var ally in state.allies) Shadow(ally.x, ally.y + BodyPixels193 * .16f, 15f, .17f);
            Shadow(state.player.x, state.player.y + BodyPixels193 * .25f, 22f, .27f);
            DrawChronicleAura(state);
            // Regular enemies first, then charmed ones, then bosses, so bosses draw over the rest.
            foreach (var enemy in state.enemies) if (!enemy.isBoss) Enemy(enemy, state);
            foreach (var enemy in state.charmedZombies) Enemy(enemy, state, true);
            foreach (var enemy in state.enemies) if (enemy.isBoss) Enemy(enemy, state);
            DrawRosterDefeats();
            currentShots.Clear();
            foreach (var shot in state.projectiles)
            {
                if (currentShots.Count < 512) currentShots.Add(shot);
                // A shot not seen last frame is new and triggers the player's attack motion,
                // except ally shots and weapons whose release is animated by the weapon pose rig.
                if (shot.special != "ally" && !previousShots.Contains(shot) && (rosterEventSource == null
                    || !rosterEventSource.UsesWeaponPoses193 || !PortWeaponAnimation193.Clips.ContainsKey(shot.weaponId)))
                    motion.Attack(state.player, new Vector2(shot.vx, shot.vy));
                Projectile(shot);
            }
            // Swapping the two sets reuses them instead of allocating a new set each frame; the
            // tracked set is capped at 512 shots.
            var old = previousShots; previousShots = currentShots; currentShots = old;
            foreach (var effect in state.explosions) if (used < 2150) Effect(effect);
            foreach (var tower in state.towers) Tower(tower);
            Allies(state);
            OrbitingWeaponsDrawn204 = 0;
            // Orbiting weapons are drawn as discs only when the source does not use weapon poses.
            foreach (var orbital in state.orbitals)
                if (rosterEventSource == null || !rosterEventSource.UsesWeaponPoses193)
                {
                    OrbitingWeaponsDrawn204++;
                    float x = state.player.x + Mathf.Cos(orbital.angle) * orbital.distance;
                    float y = state.player.y + Mathf.Sin(orbital.angle) * orbital.distance;
                    Color tint = Parse(orbital.color, Color.white);
                    float r = orbital.radius > 0f ? orbital.radius : 12f;
                    Disc(x, y, r + 5f, new Color(tint.r, tint.g, tint.b, .15f));
                    Disc(x, y, r, tint); Label(orbital.icon, x, y, 20f, Color.white);
                    Ring(state.player.x, state.player.y, orbital.distance, new Color(1, 1, 1, .1f), 1f);
                }
            var player = state.player;
            // The dashed path and target ring show only while the player is more than one step
            // (its speed) from the target.
            if (Vector2.Distance(new Vector2(player.x, player.y), new Vector2(player.targetX, player.targetY)) > player.speed)
            { DashedLine(player.x, player.y, player.targetX, player.targetY, new Color(1, 1, 1, .5f), 2f, 5f, 5f); Ring(player.targetX, player.targetY, 10f, new Color(1f, .843f, 0f, .5f), 2f); }
            // The player looks at the nearest enemy, or to the right when there are none.
            Vector2 p = new Vector2(player.x, player.y), look = p + Vector2.right; float distance = float.MaxValue;
            foreach (var enemy in state.enemies)
            { Vector2 candidate = new Vector2(enemy.x, enemy.y); float d = (candidate - p).sqrMagnitude; if (d < distance) { distance = d; look = candidate; } }
            var pose = motion.Sample(player, p, state.currentHealth, look, 35f, -1f);
            // Fallback chain: the weapon body sprite, then the hero image or frames, then a plain
            // "Brisato" text label.
            if (!DrawBrisatoWeapon193(state, pose) && !ActorPicture("playerImage", player.x, player.y, 70f, 70f, pose)) Label("Brisato", player.x + pose.offset.x, player.y + pose.offset.y, 24f, Color.white, true, pose.rotation);
            skillVfx.DrawForeground(this, state);
            PeakSkillVfxDrawCommands = Mathf.Max(PeakSkillVfxDrawCommands, skillVfx.DrawnCommands);
            DrawFieldTrailCaption();
            DrawFieldTrialCaption(state);
            DrawCombatContact192(state.damageNumbers);
            DrawWeaponImpacts204(state);
            foreach (var number in state.damageNumbers)
            {
                float ratio = number.duration > 0f ? Mathf.Clamp01(number.life / number.duration) : Mathf.Clamp01(number.life);
                Color color = Parse(number.color, Color.white); color.a *= ratio;
                var label = number.kind == "loot" ? TranslateLootLabel192(number.text) : number.text;
                Vector2 labelAt = number.kind == "loot"
                    ? new Vector2(Mathf.Clamp(number.x, 138f, bufferSize.x - 138f),
                        Mathf.Max(22f, number.y - 25f - (.85f - number.life) * 16f))
                    : new Vector2(number.x, number.y);
                Label(label, labelAt.x, labelAt.y, number.kind == "crit" ? 24 : 18, color, true);
            }
            // Hides atoms left over from busier frames; they stay pooled for reuse.
            for (int i = used; i < pool.Count; i++) if (pool[i].root.gameObject.activeSelf) pool[i].root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Maps a left click into buffer coordinates and ignores clicks outside the buffer. With no
        /// active skill, loot may absorb the click; with a skill, the skill effects are told before
        /// and after the click action so they can compare state.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || pointerAction == null || viewport == null || bufferSize.x <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, e.position, e.pressEventCamera, out Vector2 local)) return;
            Rect r = viewport.rect;
            // Same mapping as UpdateLootPointer192, using the event camera so it also works on
            // camera-space canvases.
            float x = (local.x - r.xMin) / r.width * bufferSize.x, y = (r.yMax - local.y) / r.height * bufferSize.y;
            if (x < 0f || x > bufferSize.x || y < 0f || y > bufferSize.y) return;
            var state = stateProvider();
            string activeSkill = state.activeSkill;
            if (string.IsNullOrEmpty(activeSkill) && ConsumesLootClick199(new Vector2(x, y), state)) return;
            if (!string.IsNullOrEmpty(activeSkill)) skillVfx.Before(activeSkill, state, new Vector2(x, y));
            pointerAction(x, y);
            if (!string.IsNullOrEmpty(activeSkill)) skillVfx.After(activeSkill, state);
        }

        /// <summary>
        /// Always passes the source to the skill effects, but when it is the same game as before it
        /// returns without touching the rest. For a new game it resets buffered visuals, removes
        /// every handler from the old game before switching, then adds them to the new one; a null
        /// source leaves nothing subscribed.
        /// </summary>
        public void SetupSkillObserver(PortGame source)
        {
            skillVfx.Setup(source);
            if (rosterEventSource == source) return;
            ResetChronicleAura();
            pendingAllyShots.Clear();
            weaponAnimation193.Reset(); weaponDepartures193.Clear();
            if (rosterEventSource != null) rosterEventSource.WeaponReleased193 -= ObserveWeaponRelease193;
            if (rosterEventSource != null) rosterEventSource.WeaponImpact204 -= ObserveWeaponImpact204;
            if (rosterEventSource != null) rosterEventSource.CreatureEvent -= ObserveRosterDefeat;
            if (rosterEventSource != null) rosterEventSource.AllyFired -= ObserveAllyFire;
            if (rosterEventSource != null) rosterEventSource.AllyContact -= ObserveAllyContact;
            if (rosterEventSource != null) rosterEventSource.CombatEvent -= ObserveApexCombatLifecycle;
            rosterEventSource = source;
            if (source != null) { source.WeaponReleased193 += ObserveWeaponRelease193; source.WeaponImpact204 += ObserveWeaponImpact204; source.CreatureEvent += ObserveRosterDefeat; source.AllyFired += ObserveAllyFire; source.AllyContact += ObserveAllyContact; source.CombatEvent += ObserveApexCombatLifecycle; }
        }
        public void BeforeSkill(string id) => skillVfx.Before(id, stateProvider?.Invoke(), null);
        public void AfterSkill(string id) => skillVfx.After(id, stateProvider?.Invoke());
        public void BeforeTargetSkill(string id, Vector2 point) => skillVfx.Before(id, stateProvider?.Invoke(), point);
        public int SkillVfxCastCount => skillVfx.CastCount;
        public int ContactVfxCount => skillVfx.ContactCount;
        public int DefeatVfxCount => skillVfx.DefeatCount;
        public int SkillVfxDrawCommands => skillVfx.DrawnCommands;
        public string LastVfxSkill => skillVfx.LastSkillId;
        public void ClearSkillVfx() => skillVfx.Clear();
        /// <summary>
        /// Removes the handlers so the game does not keep calling into a destroyed view.
        /// </summary>
        void OnDestroy()
        {
            skillVfx.Dispose();
            if (rosterEventSource != null) rosterEventSource.WeaponReleased193 -= ObserveWeaponRelease193;
            if (rosterEventSource != null) rosterEventSource.WeaponImpact204 -= ObserveWeaponImpact204;
            if (rosterEventSource != null) rosterEventSource.CreatureEvent -= ObserveRosterDefeat;
            if (rosterEventSource != null) rosterEventSource.AllyFired -= ObserveAllyFire;
            if (rosterEventSource != null) rosterEventSource.AllyContact -= ObserveAllyContact;
            if (rosterEventSource != null) rosterEventSource.CombatEvent -= ObserveApexCombatLifecycle;
        }

        Func<PortState> stateProvider;
        Func<Vector2> sizeProvider;
        Action<float, float> pointerAction;
        /// <summary>
        /// viewport is this object's RectTransform in screen layout; content holds every atom in
        /// buffer units.
        /// </summary>
        RectTransform viewport, content;
        PortCombatBackground background;
        Font font;
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        readonly List<Atom> pool = new List<Atom>();
        readonly List<Decoration> decorations = new List<Decoration>();
        readonly PortCombatMotion motion = new PortCombatMotion();
        readonly PortActorFrames heroFrames = new PortActorFrames();
        readonly PortDinoFrames dinoFrames = new PortDinoFrames();
        readonly PortSkillVfx skillVfx = new PortSkillVfx();
        /// <summary>
        /// Projectiles seen last frame and this frame, compared to spot newly fired shots.
        /// </summary>
        HashSet<PortProjectile> previousShots = new HashSet<PortProjectile>();
        HashSet<PortProjectile> currentShots = new HashSet<PortProjectile>();
        /// <summary>
        /// theme starts at -1 so the first frame always builds decorations; `used` counts pool
        /// atoms taken this frame.
        /// </summary>
        int theme = -1, used, animatedCastCount;
        bool wasInCombat;
        float apexFadeAge = -1f;
        PortGame apexVisualSource;
        PortState apexVisualState;
        bool apexWasActive;
        string selectedTargetId;
        public Func<string> SelectedTargetId;
        Vector2 bufferSize;
        readonly System.Random random = new System.Random();
        readonly Vector2[] chronicleSteps = new Vector2[12];
        readonly float[] chronicleStepTimes = new float[12];
        Vector2 lastChronicleFoot; int nextChronicleStep; float lastChronicleStepAt;
        /// <summary>
        /// Most commands the apex visuals may issue per frame; the launch frame needs exactly this
        /// many.
        /// </summary>
        public const int ApexCommandLimit = 20;

        /// <summary>
        /// One pooled draw slot: a root transform with a primitive, a picture and a label child;
        /// Next disables all three and each draw call enables the one it uses.
        /// </summary>
        sealed class Atom
        {
            public RectTransform root;
            public RawImage picture;
            public Text label;
            public PortCombatPrimitive shape;
        }

        /// <summary>
        /// Built once; 0.15 * 100 rounds to 15, giving "PANZER 15%".
        /// </summary>
        static readonly string ArmorBadgeText = "PANZER " + Mathf.RoundToInt(.15f * 100f) + "%";

        /// <summary>
        /// Four decoration glyphs per theme for eight themes; DecorationSizes holds the matching
        /// font sizes at the same indices.
        /// </summary>
        static readonly string[][] DecorationGlyphs = {
            new[] { "🪨", "⚫", "🟤", "⬛" }, new[] { "🌿", "🪨", "🟢", "🦴" },
            new[] { "🪨", "⚫", "🦴", "⬛" }, new[] { "🪵", "🪨", "🟤", "🍂" },
            new[] { "🪨", "⬛", "🔲", "⚫" }, new[] { "🌿", "🍃", "🪨", "🌱" },
            new[] { "⬛", "🪨", "⚫", "🦴" }, new[] { "🪨", "🌿", "🟤", "🦴" }
        };
        static readonly int[,] DecorationSizes = {
            {25,15,20,18}, {28,22,16,30}, {24,18,20,16}, {28,22,18,20},
            {24,18,22,16}, {26,22,20,18}, {26,22,18,20}, {24,22,18,32}
        };
        struct Decoration { public float x, y, size, alpha, rotation; public string glyph; }

        /// <summary>
        /// Rebuilds scattered decoration glyphs for a theme, but leaves none when the jungle arena
        /// texture can be loaded. It places 15 to 29 pieces at random buffer fractions with alpha
        /// 0.3 to 0.7, and randomly rotates only the bone glyph.
        /// </summary>
        void CreateDecorations(int index)
        {
            decorations.Clear();
            if (Resources.Load<Texture2D>("Redesign/arena-jungle") != null) return;
            int count = 15 + random.Next(15);
            for (int i = 0; i < count; i++)
            {
                int type = random.Next(4);
                string glyph = DecorationGlyphs[index][type];
                decorations.Add(new Decoration
                {
                    x = (float)random.NextDouble(), y = (float)random.NextDouble(),
                    size = DecorationSizes[index, type], alpha = .3f + (float)random.NextDouble() * .4f,
                    glyph = glyph, rotation = glyph == "🦴" ? (float)random.NextDouble() * 360f : 0f
                });
            }
        }

        /// <summary>
        /// Draws one enemy or charmed ally: culls those more than 100 units off-buffer, picks who
        /// it faces, applies variant behavior poses and warnings, selection ring and name, boss
        /// aura, picture with fallbacks, and a health bar. Charmed enemies face the nearest hostile
        /// instead of the player.
        /// </summary>
        void Enemy(PortEnemy enemy, PortState state, bool friendly = false)
        {
            float x = enemy.x, y = enemy.y, r = enemy.radius;
            if (x < -100 || x > bufferSize.x + 100 || y < -100 || y > bufferSize.y + 100) return;
            Vector2 player = new Vector2(state.player.x, state.player.y);
            if (friendly)
            {
                float best = float.MaxValue;
                foreach (var target in state.enemies)
                {
                    Vector2 point = new Vector2(target.x, target.y);
                    float d = (point - new Vector2(x, y)).sqrMagnitude;
                    if (d < best) { best = d; player = point; }
                }
            }
            float phase = PortDinoFrames.Phase(enemy.id);
            // Counts as touching when centers are within both radii plus 4 units.
            bool aware = (player - new Vector2(x, y)).sqrMagnitude < ((r + state.player.radius + 4f) * (r + state.player.radius + 4f));
            // Plain idle enemies in contact play an attack for a 0.07 s slice of every 0.85 s,
            // offset per id so they do not strike together.
            if (!enemy.isBoss && string.IsNullOrEmpty(enemy.variant) && aware
                && Mathf.Repeat(Time.unscaledTime + phase, .85f) < .07f)
                motion.Attack(enemy, player - new Vector2(x, y));
            var motionPose = motion.Sample(enemy, new Vector2(x, y), enemy.health, player, r,
                enemy.isBoss ? enemy.contactTimer : -1f);
            if (!string.IsNullOrEmpty(enemy.variant) && !friendly)
            {
                bool frozen = enemy.freezeTimer > 0f;
                if (enemy.variant == "pteranodon") motionPose.lift -= 18f;
                if (enemy.behaviorPhase == 1 && !frozen)
                {
                    // During windup the body squashes up to 8% wider and 10% shorter, and the
                    // warning line shows the rush's travel distance from speed, factor and
                    // duration.
                    float charge = Mathf.Clamp01(enemy.behaviorClock / PortBiomes.Windup(enemy.variant));
                    motionPose.scale = new Vector2(1f + .08f * charge, 1f - .1f * charge);
                    motionPose.facing = enemy.behaviorAimX < 0 ? -1f : 1f;
                    float distance = PortBiomes.RushSpeed(enemy.variant) * enemy.behaviorSpeedFactor * 60f * PortBiomes.RushDuration(enemy.variant);
                    float tx = x + enemy.behaviorAimX * distance, ty = y + enemy.behaviorAimY * distance;
                    OutlinedWarningLine(x, y, tx, ty);
                    OutlinedWarningRing(x, y, r + 5f, charge);
                }
                if (enemy.behaviorPhase == 2 && !frozen)
                { motionPose.attackAge = .1f; motionPose.facing = enemy.behaviorAimX < 0 ? -1f : 1f; }
                if (enemy.behaviorPhase == 3) { motionPose.moving = false; motionPose.scale = new Vector2(1f, .94f); }
                if (enemy.variant == "ankylosaur")
                {
                    // Above 0.71 the contact timer drives a short attack pose, attackAge 0 to
                    // 0.29.
                    if (enemy.contactTimer > .71f && !frozen) motionPose.attackAge = 1f - enemy.contactTimer;
                    Ring(x, y + r * .72f, r * .8f, new Color(.95f, .69f, .27f, .5f), 2f); ArmorBadge(x, y + r + 17f);
                }
            }
            if (!friendly && !string.IsNullOrEmpty(selectedTargetId) && enemy.id == selectedTargetId)
            {
                Ring(x, y + r * .65f, r * 1.05f, new Color(.43f, 1f, .83f, .85f), 2f);
                if (!enemy.isBoss)
                    Label(!string.IsNullOrEmpty(enemy.name) ? enemy.name
                        : enemy.type == "soldier" ? "Dilophosaurus" : enemy.type == "tank" ? "Triceratops"
                        : enemy.type == "chaser" ? "Smilodon" : "Featherclaw", Mathf.Clamp(x, 82f, Mathf.Max(82f, bufferSize.x - 82f)),
                        Mathf.Max(15f, y - r - 23f), 14f, new Color(.65f, 1f, .89f), true);
            }
            // Idle enemies face the player, or the nearest hostile when charmed; an ankylosaur
            // always does when hostile.
            if (!motionPose.moving && (string.IsNullOrEmpty(enemy.variant) || enemy.behaviorPhase == 0))
                motionPose.facing = player.x < x ? -1f : 1f;
            if (!friendly && enemy.variant == "ankylosaur") motionPose.facing = player.x < x ? -1f : 1f;
            Color color = enemy.isShiny ? new Color(1f, .843f, 0f) : enemy.isElite ? new Color(.54f, .17f, .89f)
                : new Color(.18f, .8f, .44f);
            string image;
            if (enemy.isBoss)
            {
                // Boss images are numbered 01 to 25, so indexes outside that range reuse the
                // nearest end.
                image = "bossImage" + Mathf.Clamp(enemy.imageIndex + 1, 1, 25).ToString("00");
                // Guardian-pattern bosses skip the aura because DrawGuardian203 shows their danger
                // zones.
                bool guardian = rosterEventSource != null
                    && rosterEventSource.HasGuardianPattern203(enemy);
                if (!guardian)
                {
                    float pulse = PortCombatMotion.BossPulse(Time.unscaledTime);
                    float aura = enemy.auraRadius > 0f ? enemy.auraRadius
                        : 120f + state.currentStageLevel * 20f;
                    Disc(x, y, aura, new Color(.906f, .298f, .235f, .025f + pulse * .015f));
                    Ring(x, y, aura, new Color(1f, .4f, .22f, .18f), 2f, true);
                    // The inner pulse ring uses the larger of r + 18 and 1.7r, capped at the aura.
                    // Example: r 40 gives 68.
                    float ring = Mathf.Min(aura, Mathf.Max(r + 18f, r * 1.7f));
                    Ring(x, y, ring * (1f + pulse * .04f), new Color(1f, .45f, .22f, .1f + pulse * .14f), 2f);
                }
            }
            else
            {
                string kind = enemy.type == "soldier" || enemy.type == "tank" || enemy.type == "chaser" ? enemy.type : "zombie";
                image = enemy.isShiny ? "shiny" + char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "Image" : kind + "Image";
            }
            if (enemy.isShiny || (enemy.isBoss && enemy.health < enemy.maxHealth * .5f)) Disc(x, y, r + 8f, new Color(color.r, color.g, color.b, .12f));
            bool handled = enemy.isBoss
                ? BossPicture(enemy.imageIndex + 1, x, y, r, motionPose)
                : DinoPicture(string.IsNullOrEmpty(enemy.variant) ? enemy.type : enemy.variant, x, y, r,
                    motionPose, phase, friendly ? new Color(.75f, 1f, .83f)
                    : enemy.isShiny ? new Color(1f, .85f, .43f) : enemy.isElite ? new Color(.92f, .8f, 1f) : Color.white);
            if (friendly) Ring(x, y + r * .72f, r * .72f, new Color(.35f, 1f, .64f, .38f), 1f);
            // When no animated frame is available, the static image is tried, and then a colored
            // disc with an emoji.
            if (!handled && !ActorPicture(image, x, y, r * 2, r * 2, motionPose))
            {
                Disc(x, y, r, color);
                Label(enemy.isBoss ? "🦖" : enemy.type == "soldier" ? "🦎" : enemy.type == "tank" ? "🦕" : enemy.type == "chaser" ? "🦷" : "🪶", x, y,
                    enemy.isElite ? 35 : enemy.type == "tank" ? 40 : 25, Color.white);
            }
            float ratio = enemy.maxHealth > 0 ? Mathf.Clamp01(enemy.health / enemy.maxHealth) : 0f;
            if (enemy.isBoss)
            {
                float barY = y - r;
                // This boss key gets its bar raised by 0.6r but never above y 67, keeping it on
                // screen.
                if (PortRosterAnimationFrames.BossKey(enemy.imageIndex + 1) == "creature-thorn-therizinosaurus")
                    barY = Mathf.Max(67f, barY - r * .6f);
                Box(x - r * 1.5f, barY - 25f, r * 3f, 12f, new Color(.204f, .286f, .369f));
                Box(x - r * 1.5f, barY - 25f, r * 3f * ratio, 12f, new Color(.906f, .298f, .235f));
                Box(x - r * 1.5f - 1, barY - 26f, r * 3f + 2, 2f, Color.white);
                Box(x - r * 1.5f - 1, barY - 14f, r * 3f + 2, 2f, Color.white);
                Box(x - r * 1.5f - 1, barY - 25f, 2f, 12f, Color.white);
                Box(x + r * 1.5f - 1, barY - 25f, 2f, 12f, Color.white);
                string bossName = string.IsNullOrEmpty(enemy.name) ? "Apex" : enemy.name;
                string bossLabel = ratio < .3f ? "ENRAGED · " + bossName : bossName;
                // Long names get smaller text, 450 / length clamped to 12..18. Example: 30
                // characters give 15; the half width keeps the label inside the buffer.
                float bossSize = Mathf.Clamp(450f / bossLabel.Length, 12f, 18f);
                float bossHalf = bossLabel.Length * bossSize * .5f;
                float bossX = Mathf.Clamp(x, bossHalf, Mathf.Max(bossHalf, bufferSize.x - bossHalf));
                Label(bossLabel, bossX, barY - 45f,
                    bossSize, ratio < .3f ? Color.red : Color.white, true);
            }
            else if (ratio < 1f && ratio > 0f)
            {
                if (!enemy.isShiny) color = enemy.type == "soldier" ? new Color(.204f, .596f, .859f)
                    : enemy.type == "tank" ? new Color(.902f, .494f, .133f) : enemy.type == "chaser" ? new Color(.906f, .298f, .235f)
                    : new Color(.18f, .8f, .44f);
                Box(x - r, y - r - 8f, r * 2f * ratio, 4f, color);
            }
        }

        /// <summary>
        /// Draws a projectile: the weapon-styled look when the source uses ground loot (offset by
        /// any departure glide), otherwise a fading trail plus a special case or the default disc
        /// and icon.
        /// </summary>
        void Projectile(PortProjectile p)
        {
            // Nearly transparent colors are replaced so the trail stays visible.
            Color c = Parse(p.color, new Color(1f, .76f, .35f)); if (c.a < .1f) c = new Color(1f, .83f, .52f);
            Vector2 direction = new Vector2(p.vx, p.vy).normalized;
            if (rosterEventSource != null && rosterEventSource.UsesGroundLoot
                && DrawStyledProjectile192(p, direction, c,
                    TryWeaponDeparture193(p, out Vector2 departure) ? departure : Vector2.zero)) return;
            float length = Mathf.Clamp(new Vector2(p.vx, p.vy).magnitude * 2.5f, 9f, 32f);
            // Two trail segments are drawn only while fewer than 1800 atoms are used. Example:
            // length 20 gives a far segment 16 to 9 units behind and a near one 8 to 1.
            for (int step = used < 1800 ? 2 : 0; step > 0; step--)
            {
                float distance = length * step * .4f;
                Stroke(p.x - direction.x * distance, p.y - direction.y * distance,
                    p.x - direction.x * (distance - length * .35f), p.y - direction.y * (distance - length * .35f),
                    Mathf.Max(1f, p.radius * (step == 1 ? .8f : .4f)),
                    new Color(c.r, c.g, c.b, step == 1 ? .46f : .18f));
            }
            if (p.weaponId == "warriorwhirlwind")
            {
                Vector2 tip = new Vector2(p.x, p.y), side = new Vector2(-direction.y, direction.x);
                Stroke(tip.x - direction.x * 18f, tip.y - direction.y * 18f, tip.x, tip.y, 5f,
                    new Color(1f, .64f, .2f, .55f));
                Stroke(tip.x - side.x * 7f, tip.y - side.y * 7f, tip.x + side.x * 7f, tip.y + side.y * 7f,
                    3f, new Color(1f, .94f, .75f, .95f));
                return;
            }
            if (p.weaponId == "perfectShot")
            {
                Stroke(p.x - direction.x * 30f, p.y - direction.y * 30f, p.x, p.y, 3f,
                    new Color(.4f, .95f, 1f, .65f));
                Stroke(p.x - direction.x * 12f, p.y - direction.y * 12f, p.x, p.y, 1.5f,
                    new Color(1f, .98f, .85f, .95f));
            }
            // Transparent piercing shots with no icon use the arrow image, rotated to the
            // velocity.
            if (p.color == "transparent" && p.special == "pierce" && string.IsNullOrEmpty(p.icon)
                && Picture("arrowImage", p.x, p.y, 40f, 20f, -Mathf.Atan2(p.vy, p.vx) * Mathf.Rad2Deg)) return;
            if (p.special == "whirlwind") { Label("🌪\uFE0F", p.x, p.y, Mathf.Max(16f, p.radius * 2f), Color.white); return; }
            Color color = Parse(p.color, new Color(1f, .843f, 0f));
            Disc(p.x, p.y, Mathf.Max(1f, p.radius), color);
            if (p.special == "ally" && PortRosterSprites.TryAlly(p.weaponId, out _))
            { Disc(p.x, p.y, Mathf.Max(1f, p.radius * .35f), new Color(1f, .96f, .8f, .85f)); return; }
            if (!string.IsNullOrEmpty(p.icon)) Label(p.icon, p.x, p.y, 16f, Color.white);
        }

        /// <summary>
        /// Draws an explosion or field effect unless the skill effects already handled it. Fields
        /// keep full radius; other effects flare from 24% to full with the square root of progress.
        /// Example: progress 0.25 gives a radius of 0.62 times the full value.
        /// </summary>
        void Effect(PortEffect effect)
        {
            if (skillVfx.DrawEffect(this, effect)) return;
            // A zero duration counts as full life, so such effects show at full strength.
            float ratio = effect.duration > 0f ? Mathf.Clamp01(effect.life / effect.duration) : 1f, progress = 1f - ratio;
            Color color = Parse(effect.color, new Color(1f, .4f, 0f));
            bool persistentField = effect.kind == "firefield" || effect.kind == "meteorPending";
            float flare = Mathf.Lerp(.24f, 1f, Mathf.Sqrt(progress));
            float radius = effect.radius * (persistentField ? 1f : flare);
            Disc(effect.x, effect.y, radius, new Color(color.r, color.g, color.b, ratio * (persistentField ? .14f : .1f)));
            if (progress < .22f) Disc(effect.x, effect.y, Mathf.Min(14f, radius * .35f), new Color(1f, .95f, .75f, (1f - progress / .22f) * .8f));
            Ring(effect.x, effect.y, radius, new Color(color.r, color.g, color.b, ratio * .65f), Mathf.Lerp(3f, 1f, progress));
            if (!persistentField)
                for (int i = 0; i < 5; i++)
                {
                    float angle = i * Mathf.PI * 2f / 5f + .3f;
                    Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    float far = radius * (1.08f + progress * .15f);
                    Stroke(effect.x + direction.x * radius * .85f, effect.y + direction.y * radius * .85f,
                        effect.x + direction.x * far, effect.y + direction.y * far, 2f, new Color(1f, .83f, .4f, ratio * .6f));
                }
            if (!string.IsNullOrEmpty(effect.text)) Label(effect.text, effect.x, effect.y, 24f, new Color(1, 1, 1, ratio));
        }

        /// <summary>
        /// Draws a tower, its dashed range ring and, while it is reloading, a bar that fills as the
        /// timer runs down.
        /// </summary>
        void Tower(PortTower tower)
        {
            Color color = Parse(tower.color, new Color(1f, .843f, 0f)); Ring(tower.x, tower.y, tower.range, new Color(color.r, color.g, color.b, .2f), 2f, true);
            Disc(tower.x, tower.y, 24f, new Color(color.r, color.g, color.b, .14f)); Disc(tower.x, tower.y, 20f, color);
            Label(tower.icon, tower.x, tower.y, 24f, Color.white);
            if (tower.cooldown > 0f && tower.timer > 0f) { Box(tower.x - 20f, tower.y + 25f, 40f, 4f, new Color(0, 0, 0, .5f)); Box(tower.x - 20f, tower.y + 25f, 40f * Mathf.Clamp01(1f - tower.timer / tower.cooldown), 4f, Color.green); }
        }

        /// <summary>
        /// Draws each ally, trying the roster animation, then a roster sprite, then a dinosaur
        /// frame, then an emoji label; during the first 0.4 s of an attack the ally faces the
        /// attack direction.
        /// </summary>
        void Allies(PortState state)
        {
            foreach (var ally in state.allies)
            {
                var pose = motion.Sample(ally, new Vector2(ally.x, ally.y), 1f,
                    new Vector2(state.player.x, state.player.y), 18f, -1f);
                string rosterKey = PortRosterAnimationFrames.AllyKey(ally.id);
                if (pose.attackAge >= 0f && pose.attackAge < .4f
                    && Mathf.Abs(pose.attackDirection.x) > .01f) pose.facing = Mathf.Sign(pose.attackDirection.x);
                if (PortRosterAnimationFrames.TryPose(rosterKey, pose, Time.unscaledTime,
                    PortDinoFrames.Phase(ally.id), false, out var rosterFrame))
                    AtlasPicture(rosterFrame, ally.x, ally.y, 32f, pose, Color.white);
                else if (PortRosterSprites.TryAlly(ally.id, out var frame))
                    AtlasPicture(frame, ally.x, ally.y, 22f, pose, Color.white);
                else if (PortDinoFrames.TryAllyType(ally.id, out string frameType)
                    && DinoPicture(frameType, ally.x, ally.y, 18f, pose,
                    PortDinoFrames.Phase(ally.id),
                    ally.id == "blaze" ? new Color(1f, .72f, .5f) : new Color(.84f, 1f, .9f))) continue;
                else Label(ally.emoji, ally.x + pose.offset.x, ally.y + pose.offset.y,
                    BodyPixels193 * .28f * pose.scale.y, Color.white, rotation: pose.rotation);
            }
        }

        /// <summary>
        /// Tries a variant frame before the generic type frame; pteranodons are drawn 30% larger,
        /// which also gives them AtlasPicture's outline copy.
        /// </summary>
        bool DinoPicture(string type, float x, float y, float radius, PortCombatMotion.Pose pose, float phase, Color tint)
        {
            if (!dinoFrames.TryVariant(type, pose.moving, pose.attackAge, Time.unscaledTime, phase, out var frame)
                && !dinoFrames.TryGet(type, pose.moving, pose.attackAge, Time.unscaledTime, phase, out frame))
                return false;
            return AtlasPicture(frame, x, y, radius, pose, tint, type == "pteranodon" ? 1.3f : 1f);
        }

        /// <summary>
        /// Prefers the roster animation for the boss stage, then a static boss frame; that one
        /// roster key rotates around its feet.
        /// </summary>
        bool BossPicture(int sourceStage, float x, float y, float radius, PortCombatMotion.Pose pose)
        {
            string rosterKey = PortRosterAnimationFrames.BossKey(sourceStage);
            if (PortRosterAnimationFrames.TryPose(rosterKey, pose, Time.unscaledTime, 0f, true, out var rosterFrame))
                return AtlasPicture(rosterFrame, x, y, radius, pose, Color.white,
                    1f, rosterKey == "creature-thorn-therizinosaurus");
            if (!dinoFrames.TryBoss(sourceStage, out var frame)) return false;
            return AtlasPicture(frame, x, y, radius, pose, Color.white);
        }

        /// <summary>
        /// Places an atlas frame so its paw point sits 0.72 radii below the center, mirrored when
        /// facing left. lockFootRotation keeps the foot fixed while the atom rotates about its
        /// center; artScale above 1 adds a darkened copy 1.25 units larger on each side behind it
        /// as an outline.
        /// </summary>
        bool AtlasPicture(PortDinoFrames.Frame frame, float x, float y, float radius, PortCombatMotion.Pose pose, Color tint, float artScale = 1f, bool lockFootRotation = false)
        {
            bool left = pose.facing < 0f;
            Vector2 drawn = Vector2.Scale(frame.Size(radius * 2f * artScale), pose.scale);
            Vector2 paw = new Vector2(x + pose.offset.x, y + radius * .72f + pose.offset.y + pose.lift);
            Vector2 topLeft = frame.TopLeft(paw, drawn, left);
            if (lockFootRotation)
            {
                // Keep the foot contact fixed while the body rotates about the paws.
                float pivotX = left ? 1f - frame.footPivot.x : frame.footPivot.x;
                Vector3 authored = new Vector3((pivotX - .5f) * drawn.x, (frame.footPivot.y - .5f) * drawn.y, 0f);
                Vector3 posed = Quaternion.Euler(0, 0, pose.rotation) * authored;
                // Buffer y points down while rotation works in canvas space, hence the sign flip
                // on y.
                topLeft += new Vector2(authored.x - posed.x, posed.y - authored.y);
            }
            if (artScale > 1f)
            {
                Atom shadow = Next(topLeft.x - 1.25f, topLeft.y - 1.25f, drawn.x + 2.5f, drawn.y + 2.5f);
                shadow.picture.enabled = true; shadow.picture.texture = frame.texture; shadow.picture.uvRect = frame.Uv(left);
                shadow.picture.color = new Color(.025f, .021f, .018f, .8f);
                shadow.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, pose.rotation);
            }
            Atom atom = Next(topLeft.x, topLeft.y, drawn.x, drawn.y);
            atom.picture.enabled = true; atom.picture.texture = frame.texture; atom.picture.uvRect = frame.Uv(left);
            atom.picture.color = Color.Lerp(tint, new Color(1f, .42f, .34f), pose.flash * .8f);
            atom.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, pose.rotation);
            return true;
        }

        /// <summary>
        /// Draws an actor picture. The player first tries the hit reaction frames, then the hero
        /// animation frames; anything else uses the static texture, mirrored by a negative UV
        /// width, with two flash strokes while flashing.
        /// </summary>
        bool ActorPicture(string id, float x, float y, float w, float h, PortCombatMotion.Pose pose)
        {
            if (id == "playerImage" && PortBrisatoReactionFrames.TryHit(pose.hitAge, out var reaction))
            {
                bool left = pose.facing < 0f;
                const float body = 88.94839f;
                Vector2 drawn = Vector2.Scale(Vector2.one * body, pose.scale);
                Vector2 paw = new Vector2(x + pose.offset.x, y + BodyPixels193 * .25f + pose.offset.y + pose.lift);
                Vector2 topLeft = reaction.TopLeft(paw, drawn, left);
                Atom atom = Next(topLeft.x, topLeft.y, drawn.x, drawn.y);
                atom.picture.enabled = true; reaction.Apply(atom.picture, left);
                atom.picture.color = Color.Lerp(Color.white, new Color(1f, .42f, .34f), pose.flash * .5f);
                atom.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, pose.rotation);
                return true;
            }
            if (id == "playerImage" && heroFrames.Select(pose.moving, pose.attackAge, Time.unscaledTime))
            {
                bool left = pose.facing < 0f;
                Vector2 source = Vector2.one * BodyPixels193;
                Vector2 drawn = Vector2.Scale(new Vector2(source.x * pose.scale.x, source.y * pose.scale.y), heroFrames.DrawnCellRatio);
                Vector2 paw = new Vector2(x + pose.offset.x, y + BodyPixels193 * .25f + pose.offset.y + pose.lift);
                Vector2 topLeft = heroFrames.TopLeftForFoot(paw, drawn, left);
                Atom atom = Next(topLeft.x, topLeft.y, drawn.x, drawn.y);
                atom.picture.enabled = true; heroFrames.ApplySelected(atom.picture, left);
                atom.picture.color = Color.Lerp(Color.white, new Color(1f, .42f, .34f), pose.flash * .8f);
                atom.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, pose.rotation);
                return true;
            }
            Texture2D texture = Load(id); if (texture == null) return false;
            w *= pose.scale.x; h *= pose.scale.y; x += pose.offset.x; y += pose.offset.y;
            Atom picture = Next(x - w / 2f, y - h / 2f, w, h);
            picture.picture.enabled = true; picture.picture.texture = texture;
            picture.picture.color = Color.Lerp(Color.white, new Color(1f, .42f, .34f), pose.flash * .8f);
            picture.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, pose.rotation);
            picture.picture.uvRect = new Rect(pose.facing < 0 ? 1 : 0, 0, pose.facing < 0 ? -1 : 1, 1);
            if (pose.flash > .1f)
            {
                float alpha = pose.flash * .7f;
                Stroke(x - w * .22f, y - h * .18f, x - w * .32f, y - h * .3f, 2f, new Color(1f, .94f, .8f, alpha));
                Stroke(x + w * .22f, y - h * .18f, x + w * .32f, y - h * .3f, 2f, new Color(1f, .94f, .8f, alpha));
            }
            return true;
        }

        /// <summary>
        /// A flattened ellipse 0.48 radii tall, centered just below the given point.
        /// </summary>
        void Shadow(float x, float y, float radius, float alpha)
        {
            Atom shadow = Next(x - radius, y - radius * .24f, radius * 2f, radius * .48f);
            shadow.shape.enabled = true; shadow.shape.Configure(3, new Color(.025f, .025f, .035f, alpha));
        }

        /// <summary>
        /// Draws a line as a rotated rectangle of the given width; near-zero lengths draw nothing,
        /// and the angle is negated because buffer y points down.
        /// </summary>
        void Stroke(float x, float y, float tx, float ty, float width, Color color)
        {
            Vector2 direction = new Vector2(tx - x, ty - y);
            if (direction.sqrMagnitude < .01f) return;
            Atom atom = Next(x, y, direction.magnitude, width);
            atom.root.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
            atom.shape.enabled = true; atom.shape.Configure(0, color);
        }

        /// <summary>
        /// Returns the next pool atom, creating one with its three children when all are in use. It
        /// resets position (y negated into canvas space), size and rotation, and disables every
        /// child; the caller enables the one it needs.
        /// </summary>
        Atom Next(float x, float y, float width, float height)
        {
            Atom atom;
            if (used == pool.Count)
            {
                atom = new Atom(); atom.root = PortWidgets.Rect(content, "DrawCommand" + used, 0f, 0f, 1f, 1f);
                atom.shape = PortWidgets.Fill(atom.root, "Primitive").gameObject.AddComponent<PortCombatPrimitive>(); atom.shape.raycastTarget = false;
                atom.picture = PortWidgets.Fill(atom.root, "OriginalImage").gameObject.AddComponent<RawImage>(); atom.picture.raycastTarget = false;
                atom.picture.rectTransform.pivot = new Vector2(.5f, .5f);
                atom.label = PortWidgets.Fill(atom.root, "Glyph").gameObject.AddComponent<Text>(); atom.label.font = font;
                atom.label.alignment = TextAnchor.MiddleCenter; atom.label.horizontalOverflow = HorizontalWrapMode.Overflow; atom.label.verticalOverflow = VerticalWrapMode.Overflow; atom.label.raycastTarget = false;
                atom.label.rectTransform.pivot = new Vector2(.5f, .5f);
                pool.Add(atom);
            }
            else atom = pool[used];
            used++; atom.root.gameObject.SetActive(true);
            atom.root.anchoredPosition = new Vector2(x, -y); atom.root.sizeDelta = new Vector2(width, height);
            atom.root.localRotation = Quaternion.identity; atom.shape.enabled = atom.picture.enabled = atom.label.enabled = false;
            PortEmojiGlyph.RefreshExisting(atom.label);
            return atom;
        }

        bool Picture(string id, float x, float y, float w, float h, float rotation = 0f)
        {
            Texture2D texture = Load(id); if (texture == null) return false;
            Atom picture = Next(x - w / 2f, y - h / 2f, w, h);
            picture.picture.enabled = true; picture.picture.texture = texture; picture.picture.color = Color.white;
            picture.picture.uvRect = new Rect(0f, 0f, 1f, 1f);
            picture.picture.rectTransform.localRotation = Quaternion.Euler(0, 0, rotation);
            return true;
        }

        /// <summary>
        /// Sizes the label box from an estimate of max(2 × size, length × size) by 2 × size,
        /// centered on the point; empty text draws nothing.
        /// </summary>
        void Label(string text, float x, float y, float size, Color color, bool bold = false, float rotation = 0f)
        {
            if (string.IsNullOrEmpty(text)) return;
            float width = Mathf.Max(size * 2f, text.Length * size);
            Atom atom = Next(x - width / 2f, y - size, width, size * 2f);
            atom.label.enabled = true; atom.label.text = text; atom.label.fontSize = Mathf.RoundToInt(size); atom.label.color = color;
            atom.label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            atom.label.rectTransform.localRotation = Quaternion.Euler(0, 0, rotation);
            PortEmojiGlyph.Attach(atom.label);
        }

        /// <summary>
        /// Draws the armor badge clamped 2 units inside the buffer: a tan border box, then a dark
        /// backing atom that also carries the text.
        /// </summary>
        void ArmorBadge(float x, float y)
        {
            float left = Mathf.Clamp(x - 42f, 2f, Mathf.Max(2f, bufferSize.x - 84f - 2f));
            float top = Mathf.Clamp(y - 10f, 2f, Mathf.Max(2f, bufferSize.y - 20f - 2f));
            Box(left, top, 84f, 20f, new Color(.65f, .48f, .27f, .9f));
            Atom backing = Next(left + 1f, top + 1f, 82f, 18f);
            backing.shape.enabled = true; backing.shape.Configure(0, new Color(.075f, .065f, .05f, .96f));
            backing.label.enabled = true; backing.label.text = ArmorBadgeText; backing.label.fontSize = 12;
            backing.label.color = new Color(1f, .94f, .8f); backing.label.fontStyle = FontStyle.Bold;
            backing.label.rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Box, Disc and Ring skip non-positive sizes and select the primitive kind by the number
        /// passed to Configure.
        /// </summary>
        void Box(float x, float y, float w, float h, Color color)
        { if (w <= 0 || h <= 0) return; Atom atom = Next(x, y, w, h); atom.shape.enabled = true; atom.shape.Configure(0, color); }
        void Disc(float x, float y, float radius, Color color)
        { if (radius <= 0) return; Atom atom = Next(x - radius, y - radius, radius * 2f, radius * 2f); atom.shape.enabled = true; atom.shape.Configure(1, color); }
        void Ring(float x, float y, float radius, Color color, float width, bool dashed = false)
        { if (radius <= 0) return; Atom atom = Next(x - radius, y - radius, radius * 2f, radius * 2f); atom.shape.enabled = true; atom.shape.Configure(2, color, width, dashed); }
        /// <summary>
        /// Entry points the skill effect component calls to draw into this view's pool.
        /// </summary>
        internal void VfxLine(Vector2 a, Vector2 b, float width, Color tint) => Stroke(a.x, a.y, b.x, b.y, width, tint);
        internal void VfxDisc(Vector2 p, float radius, Color tint) => Disc(p.x, p.y, radius, tint);
        internal void VfxRing(Vector2 p, float radius, Color tint, float width) =>
            Ring(p.x, p.y, radius, tint, width);

        internal void VfxAtlas(Texture2D texture, Rect uv, Vector2 p, float diameter, Color tint)
        {
            if (diameter <= 0f) return;
            Atom atom = Next(p.x - diameter * .5f, p.y - diameter * .5f, diameter, diameter);
            atom.picture.enabled = true; atom.picture.texture = texture; atom.picture.uvRect = uv;
            atom.picture.color = tint; atom.picture.rectTransform.localRotation = Quaternion.identity;
        }
        /// <summary>
        /// Splits a line into dash-length segments every dash + gap. Example: length 23, dash 5 and
        /// gap 5 give segments at 0, 10 and 20, the last only 3 long.
        /// </summary>
        void DashedLine(float x, float y, float tx, float ty, Color color, float width, float dash, float gap)
        {
            Vector2 origin = new Vector2(x, y), vector = new Vector2(tx - x, ty - y); float length = vector.magnitude; if (length < .01f) return;
            Vector2 unit = vector / length;
            for (float distance = 0f; distance < length; distance += dash + gap)
            { Vector2 start = origin + unit * distance; float segment = Mathf.Min(dash, length - distance); Atom atom = Next(start.x, start.y, segment, width); atom.root.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg); atom.shape.enabled = true; atom.shape.Configure(0, color); }
        }
        /// <summary>
        /// A 7-wide outlined warning stroke toward the rush target; zero length draws nothing.
        /// </summary>
        void OutlinedWarningLine(float x, float y, float tx, float ty)
        {
            float dx = tx - x, dy = ty - y, length = Mathf.Sqrt(dx * dx + dy * dy);
            if (length < 0.01f) return; Atom atom = Next(x, y, length, 7f);
            atom.root.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
            atom.shape.enabled = true; atom.shape.ConfigureOutlinedWarningLine(new Color(.035f, .05f, .045f, .85f), new Color(1f, .94f, .73f, .96f), 9f, 5f, 3f);
        }
        /// <summary>
        /// The outline's inner alpha rises from 0.7 to 1 as preparation goes from 0 to 1.
        /// </summary>
        void OutlinedWarningRing(float x, float y, float radius, float preparation)
        {
            if (radius <= 0) return; Atom atom = Next(x - radius, y - radius, radius * 2f, radius * 2f);
            atom.shape.enabled = true; atom.shape.ConfigureOutlinedWarningRing(new Color(.035f, .05f, .045f, .88f), new Color(1f, .94f, .73f, .7f + .3f * preparation), 7f, 3f);
        }
        /// <summary>
        /// Returns the fallback for null, empty or unparsable HTML color strings.
        /// </summary>
        static Color Parse(string html, Color fallback)
        { return string.IsNullOrEmpty(html) || !ColorUtility.TryParseHtmlString(html, out Color color) ? fallback : color; }
    }
}
