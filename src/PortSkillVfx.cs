/*
 * Turns skill casts, enemy damage, defeats and meteor strikes into short-lived visual bursts and
 * draws them through a PortCombatView. Before and After bracket a cast attempt: Before snapshots
 * cooldown, event serial and target positions, and After decides whether the cast took effect
 * before queuing bursts. Observe runs once per frame ahead of drawing. It expires bursts, finds
 * health drops and casts that bypassed Before/After, tracks meteors, and reserves part of a shared
 * draw-command budget for hit feedback. DrawGround, DrawForeground and DrawEffect then spend that
 * budget, so calling Observe first each frame keeps the counters and the reservation current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public sealed class PortSkillVfx
    {
        public const string NatureResource = "Redesign/vfx-nature";
        public const string PrimalResource = "Redesign/vfx-primal";
        /// <summary>
        /// Index order matters: cooldowns holds one entry per id at the same index, and Observe
        /// walks this array to spot casts.
        /// </summary>
        public static readonly string[] SkillIds =
        {
            "freezeSkill", "focusShot", "echoGuard", "healSkill", "shockwave", "voidBlast",
            "meteor", "chainLightning", "invincible", "deathMark", "warriorwhirlwind",
            "meteorStorm", "perfectShot"
        };
        private static readonly Color Ice = new Color(0.42f, 0.93f, 1.0f);
        private static readonly Color Amber = new Color(1.0f, 0.72f, 0.26f);
        private static readonly Color Teal = new Color(0.30f, 1.0f, 0.78f);
        private static readonly Color Bone = new Color(1.0f, 0.94f, 0.75f);
        /// <summary>
        /// Four anchors per atlas style, one per animation column, in the order returned by Style
        /// (0 through 5); Atlas reads entry style * 4 + column.
        /// </summary>
        private static readonly Vector2[] AtlasAnchors =
        {
            new Vector2(195, 252), new Vector2(177, 255), new Vector2(178, 269), new Vector2(175, 266), // Freeze
            new Vector2(191, 256), new Vector2(180, 286), new Vector2(178, 289), new Vector2(185, 287), // Heal
            new Vector2(195, 210), new Vector2(190, 215), new Vector2(181, 217), new Vector2(185, 219), // Shockwave
            new Vector2(183, 214), new Vector2(181, 215), new Vector2(180, 209), new Vector2(181, 211), // Void
            new Vector2(184, 290), new Vector2(180, 290), new Vector2(180, 290), new Vector2(181, 290), // Meteor
            new Vector2(185, 181), new Vector2(180, 180), new Vector2(180, 180), new Vector2(180, 180)  // Chain
        };
        /// <summary>
        /// One visual event; start is in unscaled time, so bursts keep animating while game time is
        /// paused or scaled.
        /// </summary>
        private struct Burst { public string kind; public Vector2 position, from; public float radius, start, duration, strength; }
        /// <summary>
        /// Fixed pool size; when full, Add may evict an older feedback burst instead of growing.
        /// </summary>
        private const int MaxBursts = 96;
        /// <summary>
        /// Total line, disc, ring and atlas commands allowed between two Observe calls; TakeCommand
        /// enforces it.
        /// </summary>
        private const int CommandBudget = 320;
        /// <summary>
        /// Chain Lightning keeps only the nearest 48 enemies, sorted by distance, in targets.
        /// </summary>
        private const int ChainSnapshotCapacity = 48;
        /// <summary>
        /// Loaded once on first AtlasFrame call; atlasAttempted stops repeat loads even when a
        /// texture was not found.
        /// </summary>
        private static Texture2D nature, primal;
        private static bool atlasAttempted;
        private readonly Burst[] bursts = new Burst[MaxBursts];
        /// <summary>
        /// targets is filled by Before for the cast in progress; lastTargets is copied from it only
        /// when a cast succeeds, so readers see the last confirmed cast.
        /// </summary>
        private readonly Vector2[] targets = new Vector2[80], lastTargets = new Vector2[80];
        private readonly float[] cooldowns = new float[SkillIds.Length];
        /// <summary>
        /// Meteor effects seen as pending in earlier frames; when one leaves state.explosions,
        /// Observe turns it into an impact burst.
        /// </summary>
        private readonly List<PortEffect> pending = new List<PortEffect>(16);
        private readonly List<PortEffect> finished = new List<PortEffect>(16);
        /// <summary>
        /// Last seen health per enemy, used to detect damage between frames; entries are dropped on
        /// defeat or when the enemy leaves state.enemies.
        /// </summary>
        private readonly Dictionary<PortEnemy, float> health = new Dictionary<PortEnemy, float>(64);
        private readonly List<PortEnemy> retired = new List<PortEnemy>(64);
        /// <summary>
        /// feedbackStage is 1 while a contact-phase feedback burst draws and 2 during recovery;
        /// TakeCommand uses it to sort commands into contactCommands or recoveryCommands.
        /// </summary>
        private int count, feedbackStage, contactCommands, recoveryCommands, drawnCommands;
/// <summary>
/// suppressedCommands counts draw calls refused by the budget; reservedCommands is the share held
/// back for feedback until DrawForeground starts.
/// </summary>
private int suppressedCommands, droppedBursts, reservedCommands;
        /// <summary>
        /// Seconds after a burst starts during which feedback draws its sharp contact look; later
        /// it switches to the fading recovery look.
        /// </summary>
        private const float ContactWindow = 0.065f;
        /// <summary>
        /// Set from the size of the latest health drop: 1 plus up to 0.25; stays at its last value
        /// until Clear.
        /// </summary>
        private float contactEmphasis;
        public int CastCount { get; private set; }
        public int ContactCount { get; private set; }
        public int DefeatCount { get; private set; }
        public Vector2 LastCastDirection { get; private set; }
        public string LastSkillId { get; private set; }
        private int targetCount, lastTargetCount;
        public int LastSnapshotTargetCount { get { return lastTargetCount; } }
        public Vector2 LastSnapshotNearest { get { return lastTargetCount > 0 ? lastTargets[0] : Vector2.zero; } }
        /// <summary>
        /// Valid indexes run from 0 to LastSnapshotTargetCount - 1; anything else throws instead of
        /// returning stale data.
        /// </summary>
        public Vector2 LastSnapshotTargetAt(int index)
        {
            if (index < 0 || index >= lastTargetCount) throw new ArgumentOutOfRangeException("index");
            return lastTargets[index];
        }
        public int DrawnCommands { get { return drawnCommands; } }
        public PortCombatFeedbackSnapshot FeedbackSnapshot
        {
            get
            {
                // contact and recovery count live feedback bursts by phase; burstLimit counts
                // those still inside their beam or bolt window.
                int contact = 0, recovery = 0, burstLimit = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!IsFeedback(bursts[i].kind)) continue;
                    float age = Time.unscaledTime - bursts[i].start;
                    if (age < ContactWindow) contact++;
                    else if (age < bursts[i].duration) recovery++;
                    // The 0.1 s and 0.14 s limits match the windows in which DrawFeedback draws
                    // the Focus Shot beam and the Chain Lightning bolt.
                    if (age >= 0f && (bursts[i].kind == "focusShot" && age < 0.1f ||
                        bursts[i].kind == "chainLightning" && age < 0.14f)) burstLimit++;
                }
                return new PortCombatFeedbackSnapshot(
drawnCommands, contactCommands, recoveryCommands,
contact, recovery, burstLimit, suppressedCommands, droppedBursts, contactEmphasis);
            }
        }
        private PortGame game;
        private string beforeId;
        private float beforeCooldown;
        private Vector2 origin, target;
        private ulong acceptedSerial, beforeSerial;

        public void Setup(PortGame source)
        {
            // Handlers are rewired only when the game instance changes, so calling Setup again
            // with the same game does not subscribe twice.
            if (game != source)
            {
                if (game != null) { game.CreatureEvent -= CreatureChanged; game.CombatEvent -= CombatChanged; }
                game = source; beforeId = null;
                if (game != null) { game.CreatureEvent += CreatureChanged; game.CombatEvent += CombatChanged; }
            }
            // Cooldowns are resampled on every Setup; otherwise the first Observe would see
            // running cooldowns as new casts and queue bursts for them.
            for (int i = 0; i < SkillIds.Length; i++) cooldowns[i] = game != null ? game.SkillCooldownRemaining(SkillIds[i]) : 0f;
        }

        /// <summary>
        /// Unsubscribes both handlers so the game no longer holds this object through its events.
        /// </summary>
        public void Dispose()
        {
            if (game != null)
            {
                game.CreatureEvent -= CreatureChanged;
                game.CombatEvent -= CombatChanged;
            }
            game = null;
            beforeId = null;
        }

        public void Clear()
        {
            // Empties all bursts, snapshots and tracking; the game subscription stays in place.
            count = targetCount = lastTargetCount = 0; pending.Clear(); finished.Clear(); health.Clear(); retired.Clear(); beforeId = null;
            drawnCommands = contactCommands = recoveryCommands = suppressedCommands = reservedCommands = feedbackStage = 0;
            contactEmphasis = 0f;
        }

        private void CombatChanged(string key)
        {
            // Each "ChronicleSkill" event raises the serial; After compares it with the value
            // saved in Before to confirm a cast.
            if (key == "ChronicleSkill") acceptedSerial++;
        }

        private void CreatureChanged(PortEnemy enemy, bool defeated)
        {
            // Only defeats during combat produce a burst; other creature changes are ignored.
            if (!defeated || enemy == null || game == null || !game.State.inCombat) return;
            PortPlayer player = game.State.player;
            // The player position is stored as from, so DrawForeground throws the debris away from
            // the player. Radius is clamped, e.g. radius 60 becomes 42.
            Add("creatureDefeat", new Vector2(enemy.x, enemy.y), new Vector2(player.x, player.y),
                Mathf.Clamp(enemy.radius, 16f, 42f), 0.58f, 0f);
            // Forgetting the enemy here stops Observe from treating its final health change as a
            // hit.
            health.Remove(enemy);
            DefeatCount++;
        }

        /// <summary>
        /// Must be called just before the game runs the cast, with the same id later passed to
        /// After; clicked is an optional aim point.
        /// </summary>
        public void Before(string id, PortState state, Vector2? clicked = null)
        {
            if (game == null || state == null || string.IsNullOrEmpty(id)) return;
            beforeId = id; beforeCooldown = game.SkillCooldownRemaining(id); beforeSerial = acceptedSerial;
            // With no click the target defaults to the player, which gives LastCastDirection zero
            // length for self-centered skills.
            origin = new Vector2(state.player.x, state.player.y); target = clicked ?? origin; targetCount = 0;
            foreach (PortEnemy enemy in state.enemies)
            {
                Vector2 position = new Vector2(enemy.x, enemy.y);
                if (clicked.HasValue)
                {
                    // A click inside an enemy's radius snaps the target to that enemy's center;
                    // the first match in list order wins.
                    if ((position - target).sqrMagnitude <= enemy.radius * enemy.radius) { target = position; break; }
                }
                else if (id == "chainLightning")
                {
                    // Full list and not closer than the current farthest: the enemy cannot enter
                    // the nearest-48 list, so it is skipped.
                    float distance = (position - origin).sqrMagnitude; if (targetCount == ChainSnapshotCapacity && distance >= (targets[targetCount - 1] - origin).sqrMagnitude) continue;
                    // Insertion sort by squared distance; when full, the scan starts at the last
                    // slot, so the farthest entry is overwritten by the shift.
                    int inserted = Mathf.Min(targetCount, ChainSnapshotCapacity - 1);
                    while (inserted > 0 && distance < (targets[inserted - 1] - origin).sqrMagnitude) { targets[inserted] = targets[inserted - 1]; inserted--; }
                    // Example: distances 4, 9 held and a new 6 arrives; 9 shifts to slot 2, 6 goes
                    // into slot 1, count becomes 3.
                    targets[inserted] = position; if (targetCount < ChainSnapshotCapacity) targetCount++;
                }
                else if (targetCount < targets.Length) targets[targetCount++] = position;
            }
        }

        /// <summary>
        /// Does nothing unless Before ran for the same id; beforeId is cleared on exit so each
        /// Before is used at most once.
        /// </summary>
        public void After(string id, PortState state)
        {
            if (game == null || beforeId != id) return;
            float after = game.SkillCooldownRemaining(id);
            // A cast counts as accepted when a "ChronicleSkill" event fired in between or the
            // cooldown rose by more than 0.1 s; e.g. 0 before and 8 after.
            if (acceptedSerial > beforeSerial || after > beforeCooldown + 0.1f)
            {
                // Storing the new cooldown keeps Observe from seeing the same rise again and
                // casting the bursts twice.
                int index = Array.IndexOf(SkillIds, id); if (index >= 0) cooldowns[index] = after;
                Successful(id, state);
            }
            beforeId = null;
        }

        private void Successful(string id, PortState state)
        {
            CastCount++; LastSkillId = id; LastCastDirection = target - origin;
            int level = Mathf.Max(1, game.Level(id));
            // Chain Lightning hits 5 + level targets at most: level 2 with 10 enemies in the
            // snapshot gives 7. Void Blast keeps all snapshot targets; other skills keep none.
            lastTargetCount = id == "chainLightning" ? Mathf.Min(5 + level, targetCount) :
                              id == "voidBlast" ? targetCount : 0;
            for (int i = 0; i < lastTargetCount; i++) lastTargets[i] = targets[i];
            // Single-target skills report just the aimed point, which replaces whatever the copy
            // above left.
            if (id == "focusShot" || id == "deathMark") { lastTargets[0] = target; lastTargetCount = 1; }
            switch (id)
            {
                case "freezeSkill": Add(id, origin, origin, 82f, 0.64f); break;
                case "healSkill": Add(id, origin, origin, 66f, 0.82f); break;
                // Radius grows with level: level 3 gives 200 + 45 = 245.
                case "shockwave": Add(id, origin, origin, 200 + level * 15, 0.62f); break;
                case "voidBlast":
                    Add(id, origin, origin, 110f, 0.68f);
                    // One small contact burst per snapshot enemy, on top of the central Void Blast
                    // burst.
                    for (int i = 0; i < targetCount; i++) Add("roarContact", targets[i], origin, 30f, 0.48f);
                    break;
                case "chainLightning":
                    // Each chain burst starts at its enemy and points back to the player;
                    // DrawFeedback draws the bolt between the two.
                    for (int i = 0; i < Mathf.Min(5 + level, targetCount); i++)
                        Add(id, targets[i], origin, 32f, 0.30f);
                    break;
                case "focusShot": case "deathMark":
                    Add(id, target, origin, id == "focusShot" ? 28 : 40, id == "focusShot" ? 0.32f : 0.34f); break;
                case "echoGuard": case "invincible": Add(id, origin, origin, 52f, 0.44f); break;
            }
        }

        /// <summary>
        /// Feedback and defeat bursts may evict an older burst when the pool is full; any other
        /// kind is dropped.
        /// </summary>
        private void Add(string kind, Vector2 at, Vector2 from, float radius, float duration, float strength = 0f)
        {
            int slot = count;
            if (count >= MaxBursts)
            {
                // Only a feedback burst can take a slot: it picks the oldest feedback burst
                // already past its contact window, or the oldest defeat burst.
                slot = -1; float oldest = Time.unscaledTime;
                if (IsFeedback(kind)) for (int i = 0; i < count; i++)
                    if ((IsFeedback(bursts[i].kind) && Time.unscaledTime - bursts[i].start >= ContactWindow ||
                        bursts[i].kind == "creatureDefeat") && bursts[i].start <= oldest) { oldest = bursts[i].start; slot = i; }
                // droppedBursts counts every call made while full, including ones that reused a
                // slot; with no slot found the new burst is lost.
                droppedBursts++; if (slot < 0) return;
            }
            else count++;
            bursts[slot] = new Burst
            { kind = kind, position = at, from = from, radius = radius,
              start = Time.unscaledTime, duration = duration, strength = strength };
        }

        public void Observe(PortState state)
        {
            // Per-frame counters restart here, so DrawnCommands and FeedbackSnapshot describe the
            // frame drawn after this call.
            drawnCommands = contactCommands = recoveryCommands = suppressedCommands = feedbackStage = 0;
            for (int i = count - 1; i >= 0; i--)
                if (Time.unscaledTime - bursts[i].start >= bursts[i].duration) bursts[i] = bursts[--count];
            // Removal is deferred to a second loop because the dictionary cannot change while it
            // is being enumerated.
            retired.Clear(); foreach (var pair in health) if (!state.enemies.Contains(pair.Key)) retired.Add(pair.Key);
            foreach (var enemy in retired) health.Remove(enemy);
            foreach (PortEnemy enemy in state.enemies)
            {
                float previous;
                // A drop only counts for an enemy seen in an earlier frame; new enemies are
                // recorded without a burst.
                if (health.TryGetValue(enemy, out previous) && enemy.health < previous - 0.001f)
                {
                    // Damage as a share of max health, times 4, clamped: 10 damage on 100 max
                    // gives 0.4; 25 or more gives 1.
                    float fraction = Mathf.Clamp01((previous - enemy.health) / Mathf.Max(1f, enemy.maxHealth) * 4f);
                    contactEmphasis = 1f + fraction * 0.25f;
                    Add("healthContact", new Vector2(enemy.x, enemy.y), Vector2.zero, Mathf.Clamp(enemy.radius * 0.65f, 10f, 24f), 0.24f, fraction); ContactCount++;
                }
                // New enemies stop being tracked once 512 are known; already tracked ones keep
                // updating.
                if (health.Count < 512 || health.ContainsKey(enemy)) health[enemy] = enemy.health;
            }
            if (game != null)
            {
                for (int i = 0; i < SkillIds.Length; i++)
                {
                    float current = game.SkillCooldownRemaining(SkillIds[i]);
                    if (current > cooldowns[i] + 0.1f)
                    {
                        string id = SkillIds[i];
                        // A cooldown rise here means a cast that skipped Before/After. Targeted
                        // skills are left out because no target snapshot exists for them.
                        if (id != "focusShot" && id != "deathMark" && id != "chainLightning" && id != "voidBlast")
                        {
                            // Self-centered casts are placed on the player with no targets before
                            // reusing the normal cast path.
                            origin = new Vector2(state.player.x, state.player.y); target = origin; targetCount = 0;
                            Successful(id, state);
                        }
                    }
                    cooldowns[i] = current;
                }
            }
            finished.Clear();
            foreach (PortEffect old in pending)
                if (!state.explosions.Contains(old))
                {
                    // A meteor that vanished with little life left counts as a landing; removals
                    // with more life left, or outside combat, are dropped without an impact.
                    if (old.life <= 0.08f && state.inCombat)
                        Add("meteorImpact", new Vector2(old.x, old.y), Vector2.zero, old.radius, 0.66f);
                    finished.Add(old);
                }
            // Removed in a second pass because pending is being enumerated above.
            foreach (PortEffect old in finished) pending.Remove(old);
            foreach (PortEffect effect in state.explosions)
                if (effect.kind == "meteorPending" && !pending.Contains(effect) && pending.Count < 32)
                    pending.Add(effect);
            int active = 0; for (int i = 0; i < count; i++) if (IsFeedback(bursts[i].kind)) active++;
            // Eight commands per live feedback burst, capped at 64, are held back from DrawGround
            // so later hit feedback is not starved.
            reservedCommands = Mathf.Min(64, active * 8);
        }

        public void DrawGround(PortCombatView view, PortState state)
        {
            for (int i = 0; i < count; i++)
            {
                // t runs 0 to 1 over the burst's life; fade runs the other way.
                Burst burst = bursts[i]; float t = Mathf.Clamp01((Time.unscaledTime - burst.start) / burst.duration); float fade = 1f - t;
                int style = Style(burst.kind);
                // Style 2, 4 and 5 fall through to Amber; -1 also gets Amber but is never drawn
                // below.
                Color color = style == 0 ? Ice : style == 1 ? Teal : style == 3 ? new Color(0.7f, 0.64f, 1f) : Amber;
                // Chain Lightning has an atlas style but is drawn by DrawFeedback instead, so it
                // is skipped here.
                if (style >= 0 && burst.kind != "chainLightning")
                {
                    // Alpha is fade * 2 capped at 1, so the sprite stays fully opaque for the
                    // first half of its life.
                    Atlas(view, style, t, burst.position, burst.radius * 2f, new Color(1f, 1f, 1f, Mathf.Min(1f, fade * 2f)));
                    if (burst.kind == "shockwave" || burst.kind == "meteorImpact")
                    {
                        // The ring grows by the square root of t, so it expands fast at first: at
                        // t = 0.25 it is at 0.12 + 0.88 * 0.5 = 0.56 of the radius.
                        Ring(view, burst.position, burst.radius * Mathf.Lerp(0.12f, 1f, Mathf.Sqrt(t)), Alpha(Amber, fade * 0.72f), 3f);
                        Shards(view, burst.position, burst.radius, t, color, 10);
                    }
                    else if (burst.kind == "healSkill")
                    {
                        Ring(view, burst.position + new Vector2(0, 20), 36f + 8f * t, Alpha(Teal, fade * 0.7f), 2f);
                        for (int motes = 0; motes < 7; motes++)
                        {
                            // Motes are spread by a fixed 2.399 rad step and rise 70 units over
                            // the burst.
                            float a = motes * 2.399f;
                            Vector2 p = burst.position + new Vector2(Mathf.Cos(a) * 35f, 25f - t * 70f - motes * 3);
                            Diamond(view, p, 2f + fade * 3f, Alpha(Bone, fade));
                        }
                    }
                    else if (burst.kind == "freezeSkill") Shards(view, burst.position, 65f, t, Ice, 8);
                }
            }
            foreach (PortEnemy enemy in state.enemies)
            {
                // Full strength while at least 0.25 s of freeze remains, fading linearly below
                // that.
                if (enemy.freezeTimer <= 0f) continue; float chill = Mathf.Clamp01(enemy.freezeTimer / 0.25f);
                Vector2 p = new Vector2(enemy.x, enemy.y + enemy.radius * 0.6f);
                Ring(view, p, enemy.radius * 0.9f, Alpha(Ice, 0.5f * chill), 2f);
                for (int i = 0; i < 3; i++)
                {
                    Vector2 mote = p + new Vector2((i - 1) * enemy.radius * 0.65f, -enemy.radius * 0.15f);
                    Line(view, mote + new Vector2(-2, 4), mote + new Vector2(2, -5), 2f, Alpha(Ice, 0.65f * chill));
                }
            }
        }

        public void DrawForeground(PortCombatView view, PortState state)
        {
            // Drops the reservation so feedback drawn next can use the whole remaining budget.
            reservedCommands = 0;
            // Pass 0 draws bursts in their contact window and pass 1 those in recovery, so contact
            // visuals get the budget first.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < count; i++)
                    if (IsFeedback(bursts[i].kind) && (Time.unscaledTime - bursts[i].start < ContactWindow) == (pass == 0))
                        DrawFeedback(view, bursts[i]);
            // Resets the stage so the player and burst commands below are not counted as feedback.
            feedbackStage = 0;
            Vector2 p = new Vector2(state.player.x, state.player.y);
            if (state.invincibleTimer > 0)
            {
                // Both shields draw at full strength until their timer falls below 0.3 s, then
                // fade out.
                float recovery = Mathf.Clamp01(state.invincibleTimer / 0.30f);
                float shimmer = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);
                Ring(view, p, 44f, Alpha(Amber, 0.62f * recovery), 3f);
                for (int i = 0; i < 6; i++) Diamond(view, p + Polar(i * Mathf.PI / 3f + Time.unscaledTime * 0.4f, 44f), 3f + 2f * shimmer, Alpha(Bone, 0.85f * recovery));
            }
            if (state.echoGuardTimer > 0 && state.echoGuardCharges > 0)
            {
                float recovery = Mathf.Clamp01(state.echoGuardTimer / 0.30f);
                Ring(view, p, 39f, Alpha(Teal, 0.24f * recovery), 2f);
                // At most 8 charge markers, spaced evenly around the ring and slowly rotating.
                for (int i = 0; i < Mathf.Min(state.echoGuardCharges, 8); i++)
                {
                    float a = -Mathf.PI / 2f + i * Mathf.PI * 2f / Mathf.Min(state.echoGuardCharges, 8) + Time.unscaledTime * 0.5f;
                    Vector2 echo = p + Polar(a, 39f); Diamond(view, echo, 7f, Alpha(Teal, 0.9f * recovery)); Diamond(view, echo, 3f, Alpha(Bone, 0.8f * recovery));
                }
            }
            if (!string.IsNullOrEmpty(state.activeSkill))
            {
                Color telegraph = state.activeSkill == "meteor" ? Amber : state.activeSkill == "deathMark" ? new Color(1f, 0.4f, 0.32f) : Ice;
                float pulse = 0.5f + 0.25f * Mathf.Sin(Time.unscaledTime * 7f);
                Ring(view, p, 34f, Alpha(telegraph, pulse), 2f); Diamond(view, p + new Vector2(0, -48f), 5f, Alpha(telegraph, 0.9f));
            }
            for (int i = 0; i < count; i++)
            {
                Burst burst = bursts[i]; float t = Mathf.Clamp01((Time.unscaledTime - burst.start) / burst.duration); float fade = 1f - t;
                if (burst.kind == "roarContact")
                {
                    Ring(view, burst.position, burst.radius * (0.4f + t * 0.6f), Alpha(new Color(0.8f, 0.65f, 1f), fade * 0.6f), 2f);
                    Shards(view, burst.position, burst.radius, t, Amber, 4);
                }
                else if (burst.kind == "echoGuard" || burst.kind == "invincible")
                {
                    Shards(view, burst.position, 52f, t, burst.kind == "echoGuard" ? Teal : Amber, 8);
                }
                else if (burst.kind == "creatureDefeat")
                {
                    // Debris flies along the line from the player to the enemy; when the two
                    // coincide the direction falls back to the right.
                    Vector2 forward = (burst.position - burst.from).normalized;
                    if (forward.sqrMagnitude < 0.01f) forward = Vector2.right;
                    Vector2 side = new Vector2(-forward.y, forward.x);
                    for (int sample = 0; sample < 7; sample++)
                    {
                        Vector2 offset = forward * (18f + (sample % 3) * 10f) + side * ((sample - 3) * 9f);
                        // Pieces move out with t and follow a small arc: y offset -32t + 40t²
                        // rises first, then falls.
                        Vector2 start = burst.position + offset * t + new Vector2(0f, -32f * t + 40f * t * t);
                        Vector2 end = offset.normalized * (2f + 3f * fade);
                        Line(view, start - end, start, sample % 2 == 0 ? 3f : 2f,
                            Alpha(sample % 2 == 0 ? Amber : Bone, fade * 0.85f));
                    }
                }
            }
        }
        /// <summary>
        /// Feedback kinds are the ones drawn by DrawFeedback, that get the reserved budget and that
        /// may evict others in Add.
        /// </summary>
        private static bool IsFeedback(string kind)
        {
            return kind == "healthContact" || kind == "focusShot" || kind == "chainLightning" || kind == "deathMark";
        }

        private void DrawFeedback(PortCombatView view, Burst burst)
        {
            float age = Time.unscaledTime - burst.start;
            // Negative age is refused as well as an expired one.
            if (age < 0f || age >= burst.duration) return;
            bool contact = age < ContactWindow;
            feedbackStage = contact ? 1 : 2;
            // Recovery goes 0 to 1 after the contact window. A 0.24 s health contact at age 0.1525
            // gives (0.1525 - 0.065) / 0.175 = 0.5; inside the window it clamps to 0.
            float recovery = Mathf.Clamp01((age - ContactWindow) / (burst.duration - ContactWindow));
            float fade = 1f - recovery;
            // healthContact bursts have from at zero, so this direction depends on world position;
            // their branch does not use it.
            Vector2 along = (burst.position - burst.from).normalized;
            Vector2 across = new Vector2(-along.y, along.x);
            if (burst.kind == "healthContact")
            {
                // Stronger hits draw larger: strength 1 scales the marks by 1.25.
                float scale = 1f + burst.strength * 0.25f;
                if (contact)
                {
                    Diamond(view, burst.position, 6f * scale, Alpha(Bone, 0.95f));
                    Disc(view, burst.position, 2.5f * scale, Alpha(Color.white, 0.85f));
                }
                else
                    for (int i = 0; i < 4; i++)
                    {
                        float angle = i * Mathf.PI / 2f + 0.35f;
                        Vector2 p = burst.position + Polar(angle, (7f + recovery * burst.radius * 0.7f) * scale);
                        Line(view, p - Polar(angle, 5f * fade + 2f), p, 2f, Alpha(Bone, fade * 0.8f));
                    }
            }
            else if (burst.kind == "focusShot")
            {
                if (age < 0.10f)
                {
                    // The beam shrinks to nothing over 0.1 s, independent of the contact/recovery
                    // split.
                    float sunlight = 1f - age / 0.10f;
                    Line(view, burst.from, burst.position, 5f, Alpha(Ice, sunlight * 0.26f));
                    Line(view, burst.from, burst.position, 2f, Alpha(Bone, sunlight * 0.9f));
                }
                if (contact)
                {
                    Disc(view, burst.position, 4f, Alpha(Bone, 0.95f));
                    Line(view, burst.position - across * 12f, burst.position + across * 12f, 3f, Alpha(Ice, 0.95f));
                    Line(view, burst.position - along * 9f, burst.position + along * 9f, 2f, Alpha(Bone, 0.9f));
                }
                else
                {
                    Vector2 anchor = burst.position + along * (recovery * 6f);
                    Line(view, anchor - along * (12f + 10f * fade) + across * 5f,
                        anchor + across * (5f + recovery * 5f), 2f, Alpha(Ice, fade * 0.85f));
                    Line(view, anchor - along * (8f + 8f * fade) - across * 5f,
                        anchor - across * (5f + recovery * 5f), 2f, Alpha(Bone, fade * 0.8f));
                    Ring(view, burst.position, 9f + recovery * 13f, Alpha(Ice, fade * 0.45f), 2f);
                }
            }
            else if (burst.kind == "chainLightning")
            {
                // The atlas phase is raw age over duration; AtlasFrame clamps the column, so no
                // clamp is needed here.
                Atlas(view, 5, age / burst.duration, burst.position, burst.radius * 1.6f,
                    Alpha(Color.white, fade * 0.55f));
                // Passing the start time fixes the bolt's zigzag for the whole burst, so it does
                // not flicker frame to frame.
                if (age < 0.14f) Bolt(view, burst.from, burst.position, 1f - age / 0.14f, burst.start);
                if (contact)
                {
                    Disc(view, burst.position, 4f, Alpha(Bone, 0.95f));
                    Ring(view, burst.position, 11f, Alpha(Teal, 0.9f), 3f);
                }
                else
                {
                    Vector2 anchor = burst.position + along * (recovery * 5f);
                    for (int side = -1; side <= 1; side++)
                    {
                        Vector2 start = anchor - along * (7f + fade * 8f);
                        Vector2 end = anchor + across * (side * (9f + recovery * 8f));
                        Line(view, start, end, 2f, Alpha(Teal, fade * 0.8f));
                    }
                    Ring(view, burst.position, 10f + recovery * 16f, Alpha(Teal, fade * 0.38f), 2f);
                }
            }
            else
            {
                // Used by "deathMark", the only remaining feedback kind: a cross that widens
                // during recovery.
                Color warning = new Color(1f, 0.32f, 0.25f);
                float arm = contact ? 13f : 13f + recovery * 12f;
                Line(view, burst.position - new Vector2(arm, arm) * 0.65f,
                    burst.position + new Vector2(arm, arm) * 0.65f, contact ? 4f : 2f,
                    Alpha(warning, fade * 0.95f));
                Line(view, burst.position + new Vector2(-arm, arm) * 0.65f,
                    burst.position + new Vector2(arm, -arm) * 0.65f, contact ? 4f : 2f,
                    Alpha(warning, fade * 0.95f));
                if (contact) Disc(view, burst.position, 3f, Alpha(Bone, 0.9f));
                else Ring(view, burst.position, arm + 5f, Alpha(warning, fade * 0.4f), 2f);
            }
            // Resets so later commands are not counted as feedback.
            feedbackStage = 0;
        }

        /// <summary>
        /// Returns true when it handled this effect kind, including an explosion skipped as a
        /// duplicate; false tells the caller the kind is not drawn here.
        /// </summary>
        public bool DrawEffect(PortCombatView view, PortEffect fx)
        {
            // Runs 1 - life / duration, clamped; a zero or negative duration gives 0.
            float remainingFraction = fx.duration > 0 ? Mathf.Clamp01(1f - fx.life / fx.duration) : 0f;
            Vector2 p = new Vector2(fx.x, fx.y);
            if (fx.kind == "meteorPending")
            {
                Ring(view, p, fx.radius, Alpha(Amber, 0.5f), 2f);
                Ring(view, p, fx.radius * 0.78f, Alpha(Amber, 0.15f + 0.2f * remainingFraction), 1f);
                for (int i = 0; i < 6; i++) Diamond(view, p + Polar(i * Mathf.PI / 3f, fx.radius), 4f, Alpha(Bone, 0.6f));
                // The falling rock stays still until the value passes 0.35, then moves in: at
                // 0.675 descend is 0.5 and the rock sits (45, -105) from the target.
                float descend = Mathf.Clamp01((remainingFraction - 0.35f) / 0.65f);
                Vector2 rock = p + new Vector2(90f, -210f) * (1f - descend);
                Line(view, rock + new Vector2(25f, -58f), rock, 8f, Alpha(Amber, 0.18f + 0.3f * descend));
                Disc(view, rock, 5f + 9f * descend, Alpha(Amber, 0.7f)); Disc(view, rock, 3f + 4f * descend, Alpha(Bone, 0.9f));
                return true;
            }
            if (fx.kind == "firefield")
            {
                // Fades in while life is under 0.35, full strength after.
                float appear = Mathf.Clamp01(fx.life / 0.35f);
                Ring(view, p, fx.radius, Alpha(Amber, 0.28f * appear), 2f);
                Atlas(view, 4, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), p, fx.radius * 1.65f, Alpha(Color.white, 0.46f * appear));
                for (int i = 0; i < 6; i++)
                {
                    float phase = Mathf.Repeat(Time.unscaledTime * 0.9f + i * 0.17f, 1f);
                    Vector2 ember = p + Polar(i * 2.399f, fx.radius * 0.65f) + new Vector2(0f, -phase * 24f);
                    Diamond(view, ember, 2f + 4f * (1f - phase), Alpha(Amber, (1f - phase) * appear * 0.7f));
                }
                return true;
            }
            if (fx.kind == "whirlwindCast" || fx.kind == "barrageCast")
            {
                Color color = fx.kind == "whirlwindCast" ? Amber : Ice;
                float intensity = Mathf.Clamp01(fx.life / 0.30f); float endRadius = Mathf.Min(fx.radius, fx.kind == "whirlwindCast" ? 90f : 52f);
                for (int i = 0; i < 5; i++)
                {
                    float angle = Time.unscaledTime * (fx.kind == "whirlwindCast" ? 10f : 5f) + i * Mathf.PI * 2f / 5f;
                    Vector2 position = p + Polar(angle, endRadius), trail = p + Polar(angle - 0.55f, endRadius * 0.85f);
                    Line(view, trail, position, 4f, Alpha(color, 0.65f * intensity));
                    Diamond(view, position, 4f, Alpha(Bone, 0.8f * intensity));
                }
                return true;
            }
            if (fx.kind == "explosion")
            {
                // An explosion matching a shockwave or meteor impact burst within 2 units in
                // position and radius is already drawn by DrawGround, so it is not drawn twice.
                for (int i = 0; i < count; i++)
                    if ((bursts[i].kind == "shockwave" || bursts[i].kind == "meteorImpact") &&
                        (bursts[i].position - p).sqrMagnitude < 4f && Mathf.Abs(bursts[i].radius - fx.radius) < 2f)
                        return true;
                Atlas(view, 2, remainingFraction, p, fx.radius * 2f, Alpha(Color.white, (1f - remainingFraction) * 0.7f));
                Ring(view, p, fx.radius * Mathf.Lerp(0.25f, 1f, Mathf.Sqrt(remainingFraction)), Alpha(Amber, (1f - remainingFraction) * 0.6f), 3f);
                Shards(view, p, fx.radius, remainingFraction, Amber, 7); return true;
            }
            return false;
        }

        /// <summary>
        /// Atlas style per burst kind; -1 means no atlas sprite.
        /// </summary>
        public static int Style(string id)
        {
            switch (id)
            {
                case "freezeSkill": return 0; case "healSkill": return 1; case "shockwave": return 2;
                case "voidBlast": return 3; case "meteorImpact": return 4; case "chainLightning": return 5;
                default: return -1;
            }
        }

        public static bool AtlasFrame(int style, float phase, out Texture2D texture, out Rect uv)
        {
            // Loaded only on the first call; a failed load leaves a null texture, and the method
            // returns false from then on.
            if (!atlasAttempted) { nature = Resources.Load<Texture2D>(NatureResource); primal = Resources.Load<Texture2D>(PrimalResource); atlasAttempted = true; }
            // Styles 0-2 come from the first atlas and 3-5 from the second, each using three rows.
            texture = style < 3 ? nature : primal; int row = style % 3;
            int column = Mathf.Clamp(Mathf.FloorToInt(phase * 4f), 0, 3);
            // Rows are counted from the top, but UV origin is the bottom, hence 2 - row. Style 4
            // at phase 0.6 gives row 1, column 2, so uv (0.5, 1/3, 0.25, 1/3).
            uv = new Rect(column * 0.25f, (2 - row) / 3f, 0.25f, 1f / 3f);
            return texture != null;
        }

        private void Atlas(PortCombatView view, int style, float phase, Vector2 p, float diameter, Color color)
        {
            // The budget is charged only when a texture exists, so a missing atlas costs no
            // command.
            Texture2D texture; Rect uv; if (!AtlasFrame(style, phase, out texture, out uv) || !TakeCommand()) return;
            int column = Mathf.Clamp(Mathf.FloorToInt(phase * 4f), 0, 3);
            // The anchor, scaled by 1/362, marks a point in the frame; the position passed to the
            // view is shifted by the anchor's offset from the frame center, times the diameter.
            Vector2 anchor = AtlasAnchors[style * 4 + column] / 362f;
            view.VfxAtlas(texture, uv, p + (Vector2.one * 0.5f - anchor) * diameter, diameter, color);
        }

        private void Shards(PortCombatView view, Vector2 p, float radius, float t, Color color, int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                // Shards advance by a fixed 2.399 rad step and move out by the square root of t,
                // from 0.2 to 0.95 of the radius.
                float angle = i * 2.399f, distance = radius * (0.2f + 0.75f * Mathf.Sqrt(t));
                Vector2 from = p + Polar(angle, distance);
                Line(view, from - Polar(angle, 3f + 7f * (1f - t)), from, 2f, Alpha(color, (1f - t) * 0.8f));
            }
        }

        private void Bolt(PortCombatView view, Vector2 start, Vector2 end, float fade, float clock)
        {
            // Six segments, each drawn twice: a wide faint pass under a thin bright one.
            Vector2 delta = end - start; Vector2 side = new Vector2(-delta.y, delta.x).normalized;
            Vector2 previous = start;
            for (int i = 1; i <= 6; i++)
            {
                float f = i / 6f;
                // The last point gets no sideways offset, so the bolt always ends exactly on the
                // target.
                Vector2 point = Vector2.Lerp(start, end, f) + (i == 6 ? Vector2.zero :
                    side * Mathf.Sin(i * 7.3f + Mathf.Floor(clock * 24f)) * 9f);
                Line(view, previous, point, 6f, Alpha(Ice, fade * 0.2f));
                Line(view, previous, point, 2f, Alpha(Bone, fade));
                previous = point;
            }
        }

        private void Diamond(PortCombatView view, Vector2 p, float r, Color c)
        {
            // Four lines; width is 0.55 of height.
            Vector2 up = p + Vector2.up * r, right = p + Vector2.right * r * 0.55f, down = p - Vector2.up * r, left = p - Vector2.right * r * 0.55f;
            Line(view, up, right, 2f, c); Line(view, right, down, 2f, c); Line(view, down, left, 2f, c); Line(view, left, up, 2f, c);
        }

        private bool TakeCommand()
        {
            // Limit is the budget minus the current reservation: with 64 reserved, 256 commands
            // remain; refusals are counted.
            if (drawnCommands >= CommandBudget - reservedCommands) { suppressedCommands++; return false; }
            drawnCommands++;
            if (feedbackStage == 1) contactCommands++;
            else if (feedbackStage == 2) recoveryCommands++;
            return true;
        }
        private void Line(PortCombatView v, Vector2 a, Vector2 b, float w, Color c) { if (TakeCommand()) v.VfxLine(a, b, w, c); }
        private void Disc(PortCombatView v, Vector2 p, float r, Color c) { if (TakeCommand()) v.VfxDisc(p, r, c); }
        private void Ring(PortCombatView v, Vector2 p, float r, Color c, float w) { if (TakeCommand()) v.VfxRing(p, r, c, w); }
        private static Vector2 Polar(float a, float r) { return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r; }
        private static Color Alpha(Color c, float a) { c.a = Mathf.Clamp01(a); return c; }
    }
}
