/*
 * Runs the optional in-combat encounter events (trail route, frost window, pressure vent)
 * alongside biome variants, expedition rules and rewards, chronicle modes and the apex charge. The
 * player picks an event out of combat through SetEncounterEvent, which stores it and rolls back if
 * TrySave fails. At combat start BeginEncounterEvent81 clears every event and starts the selected
 * one. Each frame TickEncounterEvent81 routes to the frost or vent tick while their token is
 * nonzero, otherwise to the trail-route logic. The trail and frost events capture the state object
 * and profile path when they start, and their bound or context property re-checks these on every
 * read, so the next tick clears an event whose run no longer matches. Expedition and chronicle
 * settings are latched into State at combat start, and expedition rewards are paid once by
 * FinalizeExpeditionCombat.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortGame : MonoBehaviour
    {
        /// <summary>
        /// Encounter ids stored in State.selectedEncounterEvent; "off" is also the fallback for
        /// unknown ids and the value the frost window requires for the selected field trial.
        /// </summary>
        public const string EncounterOff = "off";
        public const string EncounterTrailRoute = "trailRoute";
        /// <summary>
        /// Trail-route timings in seconds: 6 before the first marker appears, 9 to reach each
        /// marker, and 5 before a new attempt after a marker times out.
        /// </summary>
        public const float EncounterInitialDelay81 = 6f;
        public const float EncounterMarkerDeadline81 = 9f;
        public const float EncounterRetryDelay81 = 5f;
        /// <summary>
        /// Capture distance to a marker. The heal adds 10% of max health on completion. The freeze
        /// radius both sets which enemies are frozen and insets the marker points from the canvas
        /// edges.
        /// </summary>
        public const float EncounterCaptureRadius81 = 28f;
        public const float EncounterHealFraction81 = .10f;
        public const float EncounterFreezeRadius81 = 160f;
        public const float EncounterFreezeSeconds81 = 1.2f;
        /// <summary>
        /// Snapshot taken when a trail route starts; EncounterBound81 compares it with the live
        /// State, profile path and journey flag, so a run cannot carry over into another state or
        /// profile.
        /// </summary>
        string encounterProfile81;
        PortState encounterState81;
        bool encounterJourney81;
        bool encounterMarker81;
        bool encounterComplete81;
        /// <summary>
        /// Index of the next marker to reach, 0 to 2; it becomes 3 once the route is complete.
        /// </summary>
        int encounterProgress81;
        /// <summary>
        /// Counts recorded player moves; a capture needs it above zero, and only
        /// ClearEncounterEvent81 sets it back to 0.
        /// </summary>
        int encounterMovement81;
        float encounterTimer81;
        /// <summary>
        /// Player position at the start or last capture; a capture needs the player to have moved
        /// at least one unit away from it.
        /// </summary>
        Vector2 encounterMovementOrigin81;

        public const string EncounterFrostWindow126 = "frostWindow126";
        /// <summary>
        /// Frost-window timings: a 6 s delay before the first warning, a 6 s warning per window,
        /// and a 1.2 s freeze per pulse, inside a circle of radius 72.
        /// </summary>
        public const float FrostWindowRadius126 = 72f;
        public const float FrostWindowDelay126 = 6f;
        public const float FrostWindowWarning126 = 6f;
        public const float FrostWindowFreeze126 = 1.2f;
        /// <summary>
        /// Frost-run snapshot; FrostContext126 compares each of these with the live values, and a
        /// mismatch ends the run on the next tick.
        /// </summary>
        PortState frostState126;
        PortLegacyJourney frostLegacy126;
        string frostProfile126;
        /// <summary>
        /// frostSerial126 survives ClearFrostWindow126, so each run gets a new token and a stale
        /// token held by a caller no longer matches.
        /// </summary>
        long frostSerial126;
        long frostToken126;
        int frostStage126;
        int frostWindowIndex126;
        int frostPulses126;
        int frostLastAffected126;
        int frostTotalAffected126;
        float frostWidth126;
        float frostHeight126;
        float frostSeconds126;
        Vector2 frostCenterA126;
        Vector2 frostCenterB126;
        Vector2 frostLastPulseCenter126;
        PortFrostWindowPhase126 frostPhase126;
        bool frostArmed126;
        /// <summary>
        /// Whether the player was outside the circle on the previous tick; arming needs an
        /// outside-to-inside transition.
        /// </summary>
        bool frostPreviousOutside126;
        bool frostSuspended126;

        int chronicleDamageDepth;
        bool inSkillTarget;
        float elapsedTime;
        float timeSinceSpawn;
        Action<PortEnemy, PortVariantStep> fieldTrialStepObserver;
        PortState achievementNoticeState;

        internal const int FirstRecruitStage198 = 3;
        internal const int CampSupplyLimit198 = 120;
        bool keyboardMoving;
        Vector2 keyboardDirection;
        internal const int WeaponPierceTargets201 = 3;
        float autosaveTimer;
        float attackTimer;
        float allyTimer;
        float spawnTimer;
        float bossClock;
        float combatDuration;
        PortState groundLootOwner;
        string groundLootPath;
        public const int JourneyIntroPendingVersion = 1;
        public const int JourneyIntroAcknowledgedVersion = 2;
        float nextJourneySpawn191;
        bool firstJourneySpawn191;

        public const string EncounterPressureVent = "pressureVent";
        public const float PressureVentDelay92 = 6f;
        public const float PressureVentRadius92 = 64f;
        public const float PressureVentSmallAt92 = .8f;
        public const float PressureVentFullAt92 = 1.8f;
        public const float PressureVentOverheatAt92 = 2.6f;
        public const float PressureVentRecovery92 = 4f;
        public const float PressureVentSmallProtection92 = 1f;
        public const float PressureVentFullProtection92 = 2.5f;
        /// <summary>
        /// Pressure-vent run fields; a nonzero ventToken92 makes TickEncounterEvent81 hand the
        /// frame to TickPressureVent92.
        /// </summary>
        PortState ventState92;
        string ventProfile92;
        long ventSerial92;
        long ventToken92;
        int ventRevision92;
        int ventAttempts92;
        PortPressureVentPhase ventPhase92;
        Vector2 ventCenter92;
        float ventSeconds92;
        float ventCharge92;
        bool ventPending92;

        public bool SetBiome(string id)
        {
            return ChangeBiomePreference198(id, true);
        }
        /// <summary>
        /// Derived from the current stage level through BiomeForStage198, not from
        /// State.selectedBiome.
        /// </summary>
        public PortBiomeProfile SelectedBiome => BiomeForStage198(State.currentStageLevel);

        public PortBiomeProfile ActiveBiome => PortBiomes.Get(State.activeBiome);
        /// <summary>
        /// Latches the combat biome: the stored selection while a focus context exists, otherwise
        /// the biome of the current stage.
        /// </summary>
        void BeginBiomeCombat()
        {
            State.activeBiome = focusContext112 != null
                ? State.selectedBiome
                : SelectedBiome.id;
        }
        /// <summary>
        /// In the jungle biome an ankylosaur takes its health divided by 0.85 plus 0.01. For
        /// example, health 85 gives 100.01. Every other case returns the health unchanged.
        /// </summary>
        float ExecutionDamage(PortEnemy enemy)
        {
            return ActiveBiome.id == "jungle" && enemy.variant == "ankylosaur"
                ? enemy.health / .85f + .01f : enemy.health;
        }
        /// <summary>
        /// Gives an ordinary enemy a biome variant. Jungle, elite and boss enemies are skipped.
        /// Without forcePachy, NextDouble() &gt;= variantChance skips the enemy, so a chance of 0.3
        /// converts about 30% of enemies. behaviorSide is -1 or 1, and behaviorClock starts in [0,
        /// 0.7).
        /// </summary>
        void AssignBiomeVariant(PortEnemy enemy, bool forcePachy = false)
        {
            if (ActiveBiome.id == "jungle" || enemy.isElite || enemy.isBoss)
            {
                return;
            }

            if (!forcePachy && random.NextDouble() >= ActiveBiome.variantChance)
            {
                return;
            }

            enemy.variant = forcePachy ? "pachy" : PortBiomes.VariantForRole(enemy.type);
            enemy.name = PortBiomes.VariantName(enemy.variant);
            enemy.behaviorSide = random.Next(2) == 0 ? -1 : 1;
            enemy.behaviorSpeedFactor = ActiveExpedition.enemySpeed;
            enemy.behaviorClock = (float)random.NextDouble() * .7f;
        }

        /// <summary>
        /// Accepts only the three known ids; null State, null and any other stored value read as
        /// "off".
        /// </summary>
        public string SelectedEncounterEventId =>
            State != null && (State.selectedEncounterEvent == EncounterTrailRoute
                || State.selectedEncounterEvent == EncounterPressureVent
                || State.selectedEncounterEvent == EncounterFrostWindow126)
            ? State.selectedEncounterEvent : EncounterOff;

        /// <summary>
        /// Priority is frost window, then pressure vent, then a bound trail route, whose stored id
        /// is trailRoute whenever EncounterBound81 holds.
        /// </summary>
        public string ActiveEncounterEvent => FrostContext126
            ? EncounterFrostWindow126 : VentContext92
                ? EncounterPressureVent
                : (EncounterBound81 ? encounterActive81 : EncounterOff);

        public int EncounterProgress => EncounterBound81 ? encounterProgress81 : 0;

        /// <summary>
        /// Progress reaches 3 on completion, so the index is clamped to 2 to keep the last marker
        /// as the target.
        /// </summary>
        public Vector2 EncounterTarget => EncounterBound81
            ? encounterPoints81[Mathf.Min(encounterProgress81, 2)] : Vector2.zero;

        public bool EncounterMarkerActive => EncounterBound81 && encounterMarker81;

        public float EncounterSecondsLeft => EncounterBound81
            ? Mathf.Max(0f, encounterTimer81) : 0f;

        public bool EncounterCompleted => EncounterBound81 && encounterComplete81;

        /// <summary>
        /// 999 is the "no recent pulse" value; ClearEncounterEvent81 sets it, completion sets it to
        /// 0, and ticks age it back up to 999.
        /// </summary>
        public float EncounterPulseAge => EncounterBound81 ? encounterPulse81 : 999f;

        /// <summary>
        /// True only while the captured run matches the live State object, profile path and journey
        /// flag, and the player is alive in a combat that is still running under manual control.
        /// </summary>
        bool EncounterBound81 => encounterActive81 == EncounterTrailRoute
            && ReferenceEquals(encounterState81, State)
            && encounterProfile81 == ProfileSavePath && encounterJourney81 == IsJourney
            && State.inCombat && !State.isDead && State.currentHealth > 0f
            && !State.bossDefeated && !State.autoCombat.active;

        /// <summary>
        /// Only out of combat, with no pending choice, no auto combat and not on the welcome
        /// screen. Non-off ids need the EncounterEvents feature, the vent also needs a journey with
        /// EmberCoast, and the frost window needs CanSelectFrostWindow126.
        /// </summary>
        public bool SetEncounterEvent(string id)
        {
            if (State == null || (id != EncounterOff && id != EncounterTrailRoute
                && id != EncounterPressureVent && id != EncounterFrostWindow126)
                || State.inCombat || State.pendingCombatChoice
                || State.autoCombat.active || State.screen == "welcome")
            {
                return false;
            }

            if (id != EncounterOff && !Access(PortJourneyFeature.EncounterEvents).Available)
            {
                return false;
            }

            if (id == EncounterPressureVent)
            {
                if (!IsJourney || !Access(PortJourneyFeature.EmberCoast).Available)
                {
                    return false;
                }
            }

            if (id == EncounterFrostWindow126 && !CanSelectFrostWindow126)
            {
                return false;
            }
            var previous = State.selectedEncounterEvent;
            // Re-selecting the current id succeeds without writing the save.
            if (previous == id) { return true; }
            State.selectedEncounterEvent = id;
            if (TrySave()) { return true; }
            // TrySave failed, so the previous selection is restored to keep memory and save file
            // in step.
            State.selectedEncounterEvent = previous;
            return false;
        }

        /// <summary>
        /// Called at combat start. It leaves a running event alone and otherwise clears all three
        /// events before starting the selected one.
        /// </summary>
        internal void BeginEncounterEvent81()
        {
            if (EncounterBound81 || VentContext92 || FrostContext126)
            {
                return;
            }

            ClearEncounterEvent81();
            if (SelectedEncounterEventId == EncounterFrostWindow126)
            {
                BeginFrostWindow126();
                return;
            }
            if (SelectedEncounterEventId == EncounterPressureVent)
            {
                BeginPressureVent92();
                return;
            }
            // The trail route also needs a canvas of at least 224 in each dimension so the inset
            // marker points stay inside it.
            if (State == null || !State.inCombat || State.isDead || State.bossDefeated
                || State.autoCombat.active || State.pendingCombatChoice
                || SelectedEncounterEventId != EncounterTrailRoute
                || !Access(PortJourneyFeature.EncounterEvents).Available
                || OriginalCanvasWidth < 224f || OriginalCanvasHeight < 224f)
            {
                return;
            }

            encounterActive81 = EncounterTrailRoute;
            encounterState81 = State;
            encounterProfile81 = ProfileSavePath;
            encounterJourney81 = IsJourney;
            encounterTimer81 = EncounterInitialDelay81;
            encounterMovementOrigin81 = new Vector2(State.player.x, State.player.y);

            // Numbers the player's quadrant by halves of the canvas: 0 for low x and low y, 1 for
            // high x and low y, 2 for high x and high y, and 3 for low x and high y.
            var start = State.player.y < OriginalCanvasHeight * .5f
                ? (State.player.x < OriginalCanvasWidth * .5f ? 0 : 1)
                : (State.player.x < OriginalCanvasWidth * .5f ? 3 : 2);
            // Markers go into the three other quadrants in order. For example, start 0 gives
            // quadrants 1, 2, 3. Each point is 80 + f*(size-160) with f = 0.22 or 0.78; on an 800
            // wide canvas x is 220.8 or 579.2.
            for (var slot = 0; slot < 3; slot++)
            {
                var quadrant = (start + slot + 1) % 4;
                var horizontal = quadrant is 0 or 3 ? .22f : .78f;
                var vertical = quadrant < 2 ? .22f : .78f;
                encounterPoints81[slot] = new Vector2(
                    80f + horizontal * (OriginalCanvasWidth - EncounterFreezeRadius81),
                    80f + vertical * (OriginalCanvasHeight - EncounterFreezeRadius81));
            }
        }

        /// <summary>
        /// Counts player moves during an unfinished, bound route; TickEncounterEvent81 needs at
        /// least one before it accepts a capture.
        /// </summary>
        internal void RecordEncounterMovement81()
        {
            if (!EncounterBound81 || encounterComplete81 || State.pendingCombatChoice)
            {
                return;
            }

            encounterMovement81++;
        }

        /// <summary>
        /// Per-frame driver. Frost and vent runs take the frame when their token is set; otherwise
        /// an unbound trail route is cleared. A bound route goes through delay, marker and capture
        /// stages with dt capped at 0.25 s.
        /// </summary>
        internal void TickEncounterEvent81(float dt)
        {
            if (frostToken126 != 0)
            {
                TickFrostWindow126(dt);
                return;
            }
            if (ventToken92 != 0)
            {
                TickPressureVent92(dt);
                return;
            }
            if (!EncounterBound81)
            {
                ClearEncounterEvent81();
                return;
            }
            // NaN, infinite or non-positive frame times and a pending combat choice freeze the
            // route without clearing it.
            if (State.pendingCombatChoice || float.IsNaN(dt)
                || float.IsInfinity(dt) || dt <= 0f)
            {
                return;
            }

            dt = Mathf.Min(dt, .25f);
            if (encounterPulse81 < 999f)
            {
                encounterPulse81 = Mathf.Min(999f, encounterPulse81 + dt);
            }
            if (encounterComplete81)
            {
                return;
            }

            // Before the marker shows, the timer is the initial or retry delay; once it runs out
            // the marker appears with a 9 s deadline.
            encounterTimer81 -= dt;
            if (!encounterMarker81)
            {
                if (encounterTimer81 <= 0f)
                {
                    encounterMarker81 = true;
                    encounterTimer81 = EncounterMarkerDeadline81;
                }
                return;
            }
            // The deadline passed: progress falls back to the first marker, and a new attempt
            // begins after the 5 s retry delay from the player's current position.
            if (encounterTimer81 <= 0f)
            {
                encounterProgress81 = 0;
                encounterMarker81 = false;
                encounterTimer81 = EncounterRetryDelay81;
                encounterMovementOrigin81 = new Vector2(State.player.x, State.player.y);
                return;
            }

            var position = new Vector2(State.player.x, State.player.y);
            // A capture needs a recorded move, at least 1 unit of travel since the last origin
            // (squared distance 1), and the player within 28 units of the current marker (squared
            // 784).
            if (encounterMovement81 <= 0
                || (position - encounterMovementOrigin81).sqrMagnitude < 1f
                || (position - encounterPoints81[encounterProgress81]).sqrMagnitude
                    > EncounterCaptureRadius81 * EncounterCaptureRadius81)
            {
                return;
            }

            encounterProgress81++;
            encounterMovementOrigin81 = position;
            if (encounterProgress81 < 3)
            {
                encounterTimer81 = EncounterMarkerDeadline81;
                return;
            }

            // Third marker reached. The route ends, the marker hides and the pulse age restarts at
            // 0 for the completion effect.
            encounterComplete81 = true;
            encounterMarker81 = false;
            encounterTimer81 = 0f;
            encounterPulse81 = 0f;
            // Heals 10% of max health, clamped to [0, max]. For example, max 200 and current 150
            // become 170, and current 195 stops at 200.
            var maximum = Mathf.Max(0f, State.maxHealth);
            State.currentHealth = Mathf.Clamp(State.currentHealth
                + maximum * EncounterHealFraction81, 0f, maximum);
            const float freeze = EncounterFreezeRadius81 * EncounterFreezeRadius81;
            // Living enemies within 160 units that are not bosses, elites or charmed get at least
            // 1.2 s of freeze; a longer existing freeze is kept.
            foreach (var enemy in State.enemies)
            {
                if (enemy == null || enemy.health <= 0f || enemy.isBoss
                    || enemy.isElite || enemy.isCharmed)
                {
                    continue;
                }
                if ((new Vector2(enemy.x, enemy.y) - position).sqrMagnitude
                    <= freeze)
                {
                    enemy.freezeTimer = Mathf.Max(enemy.freezeTimer,
                        EncounterFreezeSeconds81);
                }
            }
        }

        /// <summary>
        /// Resets all three encounter events and every trail-route field to its idle value,
        /// including the 999 pulse age and zeroed marker points.
        /// </summary>
        internal void ClearEncounterEvent81()
        {
            ClearFrostWindow126();
            ClearPressureVent92();
            encounterActive81 = EncounterOff;
            encounterState81 = null;
            encounterProfile81 = null;
            encounterJourney81 = false;
            encounterMarker81 = false;
            encounterComplete81 = false;
            encounterProgress81 = 0;
            encounterMovement81 = 0;
            encounterTimer81 = 0f;
            encounterPulse81 = 999f;
            encounterMovementOrigin81 = Vector2.zero;
            for (var slot = 0; slot < encounterPoints81.Length; slot++)
            {
                encounterPoints81[slot] = Vector2.zero;
            }
        }
        public event Action<PortEnemy, bool> CreatureEvent;
        public PortExpeditionProfile SelectedExpedition => PortExpeditions.Get(State.selectedExpedition);
        public PortExpeditionProfile ActiveExpedition => PortExpeditions.Get(State.activeExpedition);
        public int ExpeditionKillTarget => PortExpeditions.KillTarget(State.currentStageLevel);
        public int ExpeditionSkillTarget => 2;
        /// <summary>
        /// In a fossilTrial combat the movement limit is scaled by the profile's movementCharges,
        /// rounded up, with a floor of 1. For example, 10 clicks at 0.5 give 5 and at 0.05 give 1.
        /// </summary>
        public int ExpeditionMovementLimit => State.inCombat && State.activeExpedition == "fossilTrial"
            ? Mathf.Max(1, Mathf.CeilToInt(State.maxMovementClicks * ActiveExpedition.movementCharges))
            : State.maxMovementClicks;

        /// <summary>
        /// Allowed only out of combat, with no pending choice or auto combat, and for accessible
        /// ids. The selection is reverted if TrySave fails.
        /// </summary>
        public bool SetExpedition(string id)
        {
            if (State.inCombat || State.pendingCombatChoice || State.autoCombat.active || !CanAccessExpedition(id))
                return false;
            var previous = State.selectedExpedition;
            State.selectedExpedition = id;
            if (!TrySave()) { State.selectedExpedition = previous; return false; }
            return true;
        }
        /// <summary>
        /// Latches the id that PortExpeditions.Get returns for the selection and zeroes the
        /// per-combat counters and reward records; non-standard expeditions start with empty skill
        /// cooldowns.
        /// </summary>
        void BeginExpeditionCombat()
        {
            State.activeExpedition = PortExpeditions.Get(State.selectedExpedition).id;
            State.expeditionKills = 0;
            State.expeditionSkillCasts = 0;
            State.expeditionVictory = false;
            State.expeditionRewardGiven = false;
            State.expeditionCoinsAwarded = 0;
            State.expeditionBossTokensAwarded = 0;
            if (State.activeExpedition != "standard") skillCooldowns.Clear();
        }

        void RecordExpeditionKill()
        {
            if (State.inCombat && State.activeExpedition != "standard") State.expeditionKills++;
        }

        /// <summary>
        /// Each skill cast adds 8 apex charge and raises the ChronicleSkill combat event; casts
        /// count toward expedition goals only in a non-standard combat.
        /// </summary>
        void RecordExpeditionSkillCast()
        {
            ChargeApex(8f);
            RaiseCombatEvent("ChronicleSkill");
            if (State.inCombat && State.activeExpedition != "standard") State.expeditionSkillCasts++;
        }
        /// <summary>
        /// Runs once per combat, guarded by expeditionRewardGiven. Standard expeditions only record
        /// the outcome, and non-standard ones clear skill cooldowns and pay only on victory.
        /// </summary>
        void FinalizeExpeditionCombat(bool victory)
        {
            if (State.expeditionRewardGiven)
            {
                return;
            }

            State.expeditionRewardGiven = true;
            State.expeditionVictory = victory;
            if (State.activeExpedition == "standard") return;
            skillCooldowns.Clear();
            if (!victory) return;
            // The reward scales with stage level, at least 1: 50 per level, plus 30 if the kill
            // target was met and 20 for two or more skill casts. Stage 4 with both goals pays
            // 200+120+80 = 400 coins and one boss token.
            var reward = Mathf.Max(1, State.currentStageLevel);
            var coins = 50d * reward;
            if (State.expeditionKills >= PortExpeditions.KillTarget(reward)) coins += 30d * reward;
            if (State.expeditionSkillCasts >= 2) coins += 20d * reward;
            State.coins += coins; State.achievementStats.totalCoinsEarned += coins; State.bossTokens++;
            State.expeditionCoinsAwarded = coins; State.expeditionBossTokensAwarded = 1;

        }


        /// <summary>
        /// Frost-window rights need a journey whose legacy journey supplies access, stage 5 per
        /// HasJourneyStage(5), and the EncounterEvents feature.
        /// </summary>
        bool FrostSelectionRights126 => State != null && IsJourney
            && LegacyJourney != null && LegacyJourney.SuppliesJourneyAccess(this)
            && HasJourneyStage(5)
            && Access(PortJourneyFeature.EncounterEvents).Available;

        /// <summary>
        /// Adds the same out-of-combat conditions that SetEncounterEvent checks, so the selection
        /// can only change between combats.
        /// </summary>
        public bool CanSelectFrostWindow126 => FrostSelectionRights126
            && !State.inCombat && !State.pendingCombatChoice
            && !State.autoCombat.active && State.screen != "welcome";

        /// <summary>
        /// The second center is reported only during the first window, as a preview. Outside a
        /// valid context the snapshot is all zeros with the 999 pulse age and the inactive reason
        /// text.
        /// </summary>
        public PortFrostWindowSnapshot126 FrostWindow126 =>
            FrostContext126
                ? new PortFrostWindowSnapshot126(frostToken126, frostPhase126,
                    frostWindowIndex126, FrostCenter126,
                    frostWindowIndex126 == 0 ? frostCenterB126 : Vector2.zero,
                    frostSeconds126, frostArmed126, frostSuspended126,
                    frostPulses126, frostLastAffected126, frostTotalAffected126,
                    frostLastPulseCenter126, frostPulseAge126, FrostReason126)
                : new PortFrostWindowSnapshot126(0, PortFrostWindowPhase126.Inactive,
                    0, Vector2.zero, Vector2.zero, 0f, false, false, 0, 0, 0,
                    Vector2.zero, 999f, FrostInactiveReason126);

        /// <summary>
        /// Picks one of three texts: not a journey, missing rights, or the list of combat settings
        /// the frost window requires.
        /// </summary>
        string FrostInactiveReason126 => IsJourney
            ? (FrostSelectionRights126
                ? "Frostsenken · normaler Jagdstil · klassische Chronik · Feldprüfung aus · manuelle Jagd"
                : "Gewinne Etappe 5 und sichere den Sieg in deiner Reisechronik.")
            : "Nur auf Nyras Reise";

        /// <summary>
        /// Status text in priority order: suspended, waiting, spent, then armed or not yet armed
        /// during a warning.
        /// </summary>
        string FrostReason126
        {
            get
            {
                if (frostSuspended126) return "Pausiert · die aktuelle Warnzeit beginnt beim Fortsetzen neu";
                if (frostPhase126 == PortFrostWindowPhase126.Waiting) return "Zwei Frostfenster · je einmal hinein und ganz hinaus";
                if (frostPhase126 == PortFrostWindowPhase126.Spent) return "Beide Frostfenster verbraucht";
                return frostArmed126
                    ? "Ganz aus dem Kreis treten · dann Frostimpuls"
                    : "In den Warnkreis treten · dann ganz hinaus";
            }
        }

        Vector2 FrostCenter126 => frostWindowIndex126 == 0
            ? frostCenterA126 : frostCenterB126;

        /// <summary>
        /// Re-validates the whole run on every read: the same State and legacy journey, the same
        /// full profile path (case-insensitive), the same stage, the exact canvas size, live manual
        /// combat, the frostHollows biome and standard modes. Any exception, for example from
        /// Path.GetFullPath, counts as invalid.
        /// </summary>
        bool FrostContext126 { get {
            try
            {
                return frostToken126 != 0L && State != null
                    && ReferenceEquals(frostState126, State) && IsJourney
                    && ReferenceEquals(frostLegacy126, LegacyJourney)
                    && FrostSelectionRights126
                    && string.Equals(frostProfile126, Path.GetFullPath(ProfileSavePath),
                        StringComparison.OrdinalIgnoreCase)
                    && State.currentStageLevel == frostStage126
                    && OriginalCanvasWidth == frostWidth126
                    && OriginalCanvasHeight == frostHeight126
                    && State.inCombat && !State.isDead && State.currentHealth > 0f
                    && !State.bossDefeated && !State.autoCombat.active
                    && !State.pendingCombatChoice
                    && State.selectedEncounterEvent == EncounterFrostWindow126
                    && encounterActive81 == EncounterFrostWindow126
                    && State.selectedBiome == "frostHollows"
                    && State.activeBiome == "frostHollows"
                    && State.selectedExpedition == "standard"
                    && State.activeExpedition == "standard"
                    && ChronicleMode == "standard"
                    && LegacyJourney.SelectedMode == "standard"
                    && !FocusOccupied112
                    && LegacyJourney.SelectedFieldTrial == EncounterOff;
            }
            catch (Exception)
            {
                return false;
            }
        } }

        /// <summary>
        /// Places the two circles at 32% and 68% of the width at half height. Both must fit inside
        /// the canvas and be more than two radii apart, so they cannot overlap. With radius 72 this
        /// needs a width above 400 (0.36*W &gt; 144) and a height of at least 144.
        /// </summary>
        bool FrostGeometry126()
        {
            var width = OriginalCanvasWidth;
            var height = OriginalCanvasHeight;
            const float radius = FrostWindowRadius126;
            if (float.IsNaN(width) || float.IsInfinity(width)
                || float.IsNaN(height) || float.IsInfinity(height)
                || width <= 0f || height <= 0f)
            {
                return false;
            }
            var first = new Vector2(0.32f * width, 0.5f * height);
            var second = new Vector2(0.68f * width, 0.5f * height);
            return first.x >= radius && first.x + radius <= width
                && second.x >= radius && second.x + radius <= width
                && first.y >= radius && first.y + radius <= height
                && second.y >= radius && second.y + radius <= height
                && (second - first).sqrMagnitude > 4f * radius * radius;
        }

        /// <summary>
        /// Clears any stale run first and then starts only if every condition FrostContext126
        /// checks already holds. If the start fails partway, the catch clears the run so no
        /// half-set run is left.
        /// </summary>
        internal void BeginFrostWindow126()
        {
            if (FrostContext126)
            {
                return;
            }
            ClearFrostWindow126();
            try
            {
                if (!FrostSelectionRights126 || State == null || !State.inCombat
                    || State.isDead || !(State.currentHealth > 0f)
                    || State.bossDefeated || State.autoCombat.active
                    || State.pendingCombatChoice
                    || State.selectedEncounterEvent != EncounterFrostWindow126
                    || State.selectedBiome != "frostHollows"
                    || State.activeBiome != "frostHollows"
                    || State.selectedExpedition != "standard"
                    || State.activeExpedition != "standard"
                    || ChronicleMode != "standard"
                    || LegacyJourney.SelectedMode != "standard"
                    || FocusOccupied112
                    || LegacyJourney.SelectedFieldTrial != EncounterOff
                    || !FrostGeometry126())
                {
                    return;
                }

                frostState126 = State;
                frostLegacy126 = LegacyJourney;
                frostProfile126 = Path.GetFullPath(ProfileSavePath);
                frostStage126 = State.currentStageLevel;
                frostWidth126 = OriginalCanvasWidth;
                frostHeight126 = OriginalCanvasHeight;
                frostCenterA126 = new Vector2(0.32f * frostWidth126,
                    0.5f * frostHeight126);
                frostCenterB126 = new Vector2(0.68f * frostWidth126,
                    0.5f * frostHeight126);
                // A new token from the serial; if the increment overflows to zero or below, the
                // serial restarts at 1 so a valid token stays positive.
                frostToken126 = ++frostSerial126;
                if (frostToken126 <= 0L)
                {
                    frostToken126 = frostSerial126 = 1L;
                }
                frostPhase126 = PortFrostWindowPhase126.Waiting;
                frostSeconds126 = FrostWindowDelay126;
                // FrostContext126 requires this id in encounterActive81, so it must be set for the
                // run to count as active.
                encounterActive81 = EncounterFrostWindow126;
            }
            catch (Exception)
            {
                ClearFrostWindow126();
            }
        }

        /// <summary>
        /// Inside means a squared distance at most 72*72 from the current center;
        /// FrostPlayerOutsideZone126 is its exact complement.
        /// </summary>
        bool FrostPlayerInside126()
        {
            const float limit = FrostWindowRadius126;
            return (new Vector2(State.player.x - FrostCenter126.x,
                State.player.y - FrostCenter126.y)).sqrMagnitude <= limit * limit;
        }
        bool FrostPlayerOutsideZone126()
        {
            const float limit = FrostWindowRadius126;
            return (new Vector2(State.player.x - FrostCenter126.x,
                State.player.y - FrostCenter126.y)).sqrMagnitude > limit * limit;
        }
        /// <summary>
        /// Starts a window's 6 s warning disarmed. Recording whether the player is outside now
        /// means a player who starts inside must leave and re-enter to arm it.
        /// </summary>
        void FrostBeginWarning126(int index)
        {
            frostWindowIndex126 = index;
            frostPhase126 = PortFrostWindowPhase126.Warning;
            frostSeconds126 = FrostWindowWarning126;
            frostArmed126 = false;
            frostPreviousOutside126 = FrostPlayerOutsideZone126();
        }
        /// <summary>
        /// Needs a valid context and the caller's current run token; an invalid context clears the
        /// run. Resuming restarts a warning or the initial delay in full, disarmed, while a spent
        /// run stays spent.
        /// </summary>
        public bool SetFrostWindowSuspended126(long expectedRunToken,
            bool suspended)
        {
            if (!FrostContext126)
            {
                ClearFrostWindow126();
                return false;
            }
            if (expectedRunToken == 0L || expectedRunToken != frostToken126)
            {
                return false;
            }
            if (frostSuspended126 == suspended)
            {
                return true;
            }
            frostSuspended126 = suspended;
            if (!suspended)
            {
                if (frostPhase126 == PortFrostWindowPhase126.Warning)
                {
                    FrostBeginWarning126(frostWindowIndex126);
                }
                else if (frostPhase126 == PortFrostWindowPhase126.Waiting)
                {
                    frostSeconds126 = FrostWindowDelay126;
                    frostArmed126 = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Per-frame frost driver with dt capped at 0.25 s. The pulse age keeps aging while
        /// suspended or spent; otherwise the delay counts down to the first warning.
        /// </summary>
        internal void TickFrostWindow126(float dt)
        {
            if (!FrostContext126)
            {
                ClearFrostWindow126();
                return;
            }
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                return;
            }
            dt = Mathf.Min(dt, .25f);
            frostPulseAge126 = Mathf.Min(999f, frostPulseAge126 + dt);
            if (frostSuspended126 || frostPhase126 == PortFrostWindowPhase126.Spent)
            {
                return;
            }
            frostSeconds126 = Mathf.Max(0f, frostSeconds126 - dt);
            if (frostPhase126 == PortFrostWindowPhase126.Waiting)
            {
                if (frostSeconds126 <= 0f)
                {
                    FrostBeginWarning126(0);
                }
                return;
            }
            // Arming happens on the tick the player crosses from outside to inside, and it is
            // checked before the deadline test, so an entry on the final tick still counts.
            var inside = FrostPlayerInside126();
            if (frostPreviousOutside126 && inside)
            {
                frostArmed126 = true;
            }
            frostPreviousOutside126 = FrostPlayerOutsideZone126();
            if (frostSeconds126 > 0f)
            {
                return;
            }
            // At the end of the warning the window pulses; window 0 then hands over to window 1,
            // and window 1 leaves the run spent.
            FrostPulse126();
            if (frostWindowIndex126 == 0)
            {
                FrostBeginWarning126(1);
            }
            else
            {
                frostPhase126 = PortFrostWindowPhase126.Spent;
                frostArmed126 = false;
                frostSeconds126 = 0f;
            }
        }

        /// <summary>
        /// A pulse needs the window armed and the player fully clear of the circle: farther than 72
        /// plus the player's radius, for example 84 for radius 12. frostLastAffected126 is reset
        /// first, so a miss reports 0.
        /// </summary>
        void FrostPulse126()
        {
            frostLastAffected126 = 0;
            const float radiusLimit = FrostWindowRadius126;
            var center = FrostCenter126;
            var player = new Vector2(State.player.x, State.player.y);
            var playerLimit = FrostWindowRadius126 + State.player.radius;
            if (!frostArmed126 || (player - center).sqrMagnitude
                <= playerLimit * playerLimit)
            {
                return;
            }

            foreach (var enemy in State.enemies)
            {
                if (enemy == null || enemy.health <= 0f || enemy.isBoss
                    || enemy.isElite || enemy.isCharmed)
                {
                    continue;
                }
                // Only living enemies within 72 of the center that are not bosses, elites or
                // charmed get the freeze, which keeps any longer existing freeze.
                if ((new Vector2(enemy.x, enemy.y) - center).sqrMagnitude
                    > radiusLimit * radiusLimit)
                {
                    continue;
                }
                enemy.freezeTimer = Mathf.Max(enemy.freezeTimer,
                    FrostWindowFreeze126);
                frostLastAffected126++;
            }
            // Pulse totals, center and age change only when at least one enemy was frozen.
            if (frostLastAffected126 == 0)
            {
                return;
            }

            frostPulses126++;
            frostTotalAffected126 += frostLastAffected126;
            frostLastPulseCenter126 = center;
            frostPulseAge126 = 0f;
        }

        /// <summary>
        /// Resets all frost fields except frostSerial126. encounterActive81 is reset only when it
        /// holds the frost id, so a trail-route id is left in place.
        /// </summary>
        internal void ClearFrostWindow126()
        {
            frostToken126 = 0L;
            frostState126 = null;
            frostLegacy126 = null;
            frostProfile126 = null;
            frostStage126 = 0;
            frostWindowIndex126 = 0;
            frostPulses126 = 0;
            frostLastAffected126 = 0;
            frostTotalAffected126 = 0;
            frostWidth126 = 0f;
            frostHeight126 = 0f;
            frostSeconds126 = 0f;
            frostPulseAge126 = 999f;
            frostCenterA126 = Vector2.zero;
            frostCenterB126 = Vector2.zero;
            frostLastPulseCenter126 = Vector2.zero;
            frostPhase126 = PortFrostWindowPhase126.Inactive;
            frostArmed126 = false;
            frostPreviousOutside126 = false;
            frostSuspended126 = false;
            if (encounterActive81 == EncounterFrostWindow126)
            {
                encounterActive81 = EncounterOff;
            }
        }

        /// <summary>
        /// Calls undo.CaptureWrittenRow, then TrySave; on a failed save undo.Restore runs, and the
        /// result is whether the save succeeded.
        /// </summary>
        bool CommitAchievementClaim162(AchievementClaimUndo162 undo)
        {
            undo.CaptureWrittenRow();
            if (TrySave())
            {
                return true;
            }
            undo.Restore();
            return false;
        }
        /// <summary>
        /// Counts ordinary (non-boss, non-elite) defeats and stops once the counter reaches the
        /// last entry of SpearDefeats197.
        /// </summary>
        void RecordHuntDefeat197(PortEnemy enemy)
        {
            if (!enemy.isBoss && !enemy.isElite && State.journeyHuntDefeats
                < SpearDefeats197[SpearDefeats197.Length - 1])
                State.journeyHuntDefeats++;
        }
        internal int NextSpearDefeats197
        {
            // Sword levels 2 to 6 map to SpearDefeats197[level-2], so level 2 reads index 0 and
            // level 6 reads index 4; any other level gives 0.
            get { var weapon = Level("sword"); return weapon >= 2 && weapon < 7 ? SpearDefeats197[weapon - 2] : 0; }
        }
        internal int TreeMaximum197(PortDef definition)
        {
            // With ground loot, attackSpeed and projectileSpeed are capped at their current level,
            // at least 1; level 0 gives 1 and level 3 gives 3. Every other upgrade uses its
            // maxLevel.
            return UsesGroundLoot && (definition.id == "attackSpeed" ||
                definition.id == "projectileSpeed") ? Math.Max(1, Level(definition.id)) :
                definition.maxLevel;
        }
        internal float JourneyWeaponPower197
        {
            get
            {
                // Without ground loot, or during a focus hunt, weapon power is a neutral 1.
                if (!UsesGroundLoot || FocusHuntActive112)
                {
                    return 1f;
                }
                float bonus = 0f;
                // Each owned damageBoost upgrade adds its effect once, whatever its level. For
                // example, effects 0.1 and 0.15 with a 0.2 loot bonus give 1.25 * 1.2 = 1.5.
                foreach (var d in PortCatalog.NormalUpgrades)
                    if (d.id.StartsWith("damageBoost", StringComparison.Ordinal) && Level(d.id) > 0) bonus += d.effect;
                return (1f + bonus) * (1f + LootUpgradeBonus(PortLootEffect.Damage));
            }
        }
        internal const float FossilSignalRadius196 = 25f;
        /// <summary>
        /// The 12 s duration also sets the meteor mode's boss spawn timer and the apex duration.
        /// </summary>
        internal const float FossilSignalDuration196 = 12f;
        bool fossilOffered196; bool fossilArmed196; string fossilMaterial196; Vector2 fossilPosition196; float fossilUntil196;
        PortEnemy guardian203; int guardianStage203; int guardianBeat203; float guardianClock203; bool guardianImpact203;
        const float ImpactDuration203 = .38f;
        float apexCharge; float apexRemaining;
        public string ChronicleMode => chronicleMode;
        public float ApexCharge => apexCharge;
        public float ApexRemaining => apexRemaining;
        public bool ApexActive => State.inCombat && apexRemaining > 0f;
        /// <summary>
        /// Apex needs a valid focus combat, a journey in manual combat, the apex unlock, full
        /// charge (100) and no apex already running.
        /// </summary>
        public bool CanApex => ValidateFocusCombat112() && IsJourney && State.inCombat && !State.autoCombat.active && LegacyJourney != null && LegacyJourney.ApexUnlocked && apexCharge >= 100f && !ApexActive;
        [NonSerialized] PortGame.FocusContext112 focusContext112;
        [NonSerialized] bool focusQuarantined112;
        [NonSerialized] PortGame.HuntCollector124 huntCollector124;
        [NonSerialized] PortHuntReport124 lastHuntReport124;
        [NonSerialized] PortState lastHuntState124;
        [NonSerialized] string lastHuntProfile124;
        [NonSerialized] bool lastHuntJourney124;
        /// <summary>
        /// Per-mode factor: brood 3, meteor 0.5, and 1 for every other mode.
        /// </summary>
        float ChronicleSpawn
        {
            get
            {
                return chronicleMode == "brood" ? 3f : chronicleMode == "meteor" ? .5f : 1f;
            }
        }
        float ChronicleCooldown { get { return chronicleMode == "frenzy" ? .2f : 1f; } }
        float ChronicleIncoming { get { return chronicleMode == "frenzy" ? 1.75f : 1f; } }
        /// <summary>
        /// Brood doubles the cap up to 80; for example, 30 becomes 60 and 50 becomes 80. Other
        /// modes keep the original.
        /// </summary>
        int ChronicleCap(int original) { return chronicleMode == "brood" ? Mathf.Min(80, original * 2) : original; }
        void BeginChronicleCombat()
        {
            // ClearChronicleCombat also calls ClearEncounterEvent81 and resets the mode to
            // standard, so an encounter started before this call is discarded, and a mode that is
            // not unlocked stays standard.
            ClearChronicleCombat();
            if (IsJourney && LegacyJourney != null && LegacyJourney.IsModeUnlocked(LegacyJourney.SelectedMode)) chronicleMode = LegacyJourney.SelectedMode;
            if (chronicleMode == "meteor") State.bossSpawnTimer = FossilSignalDuration196;
            if (chronicleMode == "frenzy") skillCooldowns.Clear();
        }
        public void ClearChronicleCombat()
        {
            ClearEncounterEvent81();
            if (chronicleMode == "frenzy") skillCooldowns.Clear();
            chronicleMode = "standard"; apexCharge = 0f; apexRemaining = 0f;
        }
        void TickChronicleCombat(float dt)
        {
            apexRemaining = Mathf.Max(0f, apexRemaining - dt);
        }
        /// <summary>
        /// Charge builds only in journey combat with the apex unlocked and no apex active, capped
        /// at 100. Thirteen skill casts at 8 each fill it (96 after twelve).
        /// </summary>
        void ChargeApex(float amount) { if (IsJourney && State.inCombat && LegacyJourney != null && LegacyJourney.ApexUnlocked && !ApexActive) apexCharge = Mathf.Min(100f, apexCharge + amount); }
        /// <summary>
        /// Spends the whole charge for a 12 s apex and adds a radius-100 explosion effect at the
        /// player before the notice.
        /// </summary>
        public bool ActivateApex()
        {
            if (!CanApex) return false;
            apexCharge = 0f; apexRemaining = FossilSignalDuration196;
            State.explosions.Add(new PortEffect { kind = "explosion", x = State.player.x, y = State.player.y, radius = 100f, life = .7f, duration = .7f });
            Notify("APEX-AUSBRUCH · 12 Sekunden · ×12 Schaden · ×4 Waffenfolge"); return true;
        }
    }
}
