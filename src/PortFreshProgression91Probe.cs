/*
 * Runs a fresh Journey profile through early progression as a frame-driven coroutine and records
 * what happens into a Report that is written to JSON. The game component stays disabled, so each
 * rendered frame the Session does the ticking itself. It advances three services, invokes the
 * non-public CombatTick through reflection during combat, and between stages runs a fixed hub
 * shopping and claiming policy before starting the lowest unfinished stage. Run calls Begin once,
 * then Step once per yielded frame until Done, then Finish, and always Dispose. Any broken rule
 * throws from Require, and Fail turns it into the report's error and outcome. At the end Finish
 * saves, reloads every service and compares the state before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using StringComparison = System.StringComparison;

namespace AlbeTec
{
    public static class PortFreshProgression91Probe
    {
        /// <summary>
        /// Finds the non-public instance CombatTick method that Step invokes by reflection.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Wall-clock limit in stopwatch seconds, checked at the top of each Step.
        /// Report.budgetSeconds holds the same 600 as a separate value, so changing one leaves the
        /// other as it was.
        /// </summary>
        const float Budget = 600f;
        /// <summary>
        /// HubPolicy scans these four arrays in this order. An item replaces the current pick only
        /// if it is strictly cheaper, so on equal cost the earlier group and item win.
        /// </summary>
        static readonly PortDef[][] ShopGroups = { PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.ClassWeapons, PortCatalog.ClassSkills };

        /// <summary>
        /// Records one hub transaction. Receipt fills the before fields and Complete fills the
        /// after fields and appends it. Only Buy sets cost, and only ClaimReady sets detail.
        /// </summary>
        [Serializable] public sealed class ActionReceipt { public string kind, id, detail; public int frame, stage, level, beforeLevel, afterLevel, stageMask; public float wall, core, healthBefore, healthAfter; public double cost, coinsBefore, coinsAfter, tokensBefore, tokensAfter, prestigeBefore, prestigeAfter; public bool eligible, accepted; }
        /// <summary>
        /// Created by StartStage. The Combat handler sets victory and death, Creature sets the boss
        /// flags, and EndStage closes the run and derives outcome from them.
        /// </summary>
        [Serializable] public sealed class StageRun { public int stage, startLevel, endLevel, kills, startMask, endMask; public float startWall, endWall, coreSeconds, endHealth; public bool eventAttempt, victory, death, bossSpawned, bossKilled; public string outcome; }
        /// <summary>
        /// Step appends one of these for every frame that passes its early checks, in hub and in
        /// combat alike.
        /// </summary>
        [Serializable] public sealed class FrameReceipt { public int frame, stage, mask, eventProgress, livingEnemies; public float wall, dt, health, x, y, eventSeconds; public bool eventMarker, eventComplete; }
        /// <summary>
        /// Added only for a core tick in which encounter progress changed or the encounter became
        /// complete. The heal fields are filled only on completion.
        /// </summary>
        [Serializable] public sealed class EventReceipt { public int frame, stage, stageMask, beforeProgress, afterProgress, hitSignals; public float wall, core, x, y, targetX, targetY, secondsBefore, healthBeforeCoreTick, healthAfterCoreTick, maximumHealth, expectedCappedHeal, observedNetHealth; public bool completed, capped; public string healthMeasurement; }
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// lastCoreFrame and lastServiceFrame start at -1 so the first real Time.frameCount
            /// never matches them. After that they catch a second pass within the same frame.
            /// </summary>
            public int version = 1, frames, coreTicks, chronicleTicks, clampedFrames, lastCoreFrame = -1, lastServiceFrame = -1;
            public int stageMask, highestStageEntered, stageVictories, deaths, zeroCostPurchases, paidPurchases, failedPurchases;
            public int achievementClaims, allyBuys, classSelections, acceptedSkillCasts, immediateRepeatRejections, cooldownMismatches, cooldownSampleCount, activeCooldownSamples, validCooldownSamples, saveFailures, eventAttempts;
            /// <summary>
            /// maxFrameWallGap is the realtime between consecutive Steps. maxRawFrameDelta is the
            /// unclamped Time.deltaTime, before the 0.1 s cap.
            /// </summary>
            public float budgetSeconds = 600f, wallSeconds, coreSeconds, maxFrameWallGap, maxRawFrameDelta;
            /// <summary>
            /// outcome and error start as empty strings. Run treats an empty error as "no failure
            /// so far" when it decides whether to call Finish.
            /// </summary>
            public string utc, unityVersion, profile, output, outcome = "", error = "", freshStateJson, finalStateJson, reloadedStateJson, selectedClass;
            /// <summary>
            /// Stays "no-samples" until SampleCooldowns records at least one sample. After that it
            /// reflects whether any sample saw a non-zero cooldown.
            /// </summary>
            public string cooldownCoverage = "no-samples";
            /// <summary>
            /// The four policy strings are descriptive text serialized with the report. No code
            /// reads them, so they do not change when the behaviour below changes.
            /// </summary>
            public string policy = "Truly new Level1/zero-coin/intro1 Journey, native intro acknowledgement, nine legal free sword improvements, cheapest affordable non-spawn/non-shiny/non-offline live-tree purchases (attackSpeed/projectileSpeed capped at1), actual eligible claims/allies. Lowest uncompleted native Stage1 through4, retrying its current frontier after death. After stored Stage4 rights, replay Stage4 with native Funkenpfad opt-in and follow its three live markers. No indefinite Stage1 farming, prestige reset, or artificial profile rights.";
            public string fixturePolicy = "No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. No existing profile is copied or imported. Arena1104x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.";
            public string clockPolicy = "Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most600 stopwatch wall seconds plus bounded settlement/reload/capture drainage.";
            public string reloadComparisonPolicy = "Raw final/reloaded State JSON is retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.";
            /// <summary>
            /// completed is the integrity verdict computed in Finish. goalReached is set only when
            /// the Stage 4 event finishes, and a budget stop can still be completed.
            /// </summary>
            public bool noExistingSource = true, periodicCoreAutosave, startedFresh, introAcknowledged, completed, goalReached, budgetLimited, checkpointSaved, reloadMatched;
            public bool chronicleReloadMatched, journalReloadMatched, excavationReloadMatched, fieldTrailReloadMatched, stageRightsMatched;
            public bool eventUnlocked, eventSelected, eventCompleted, speedCapsPreserved;
            public List<ActionReceipt> actions = new List<ActionReceipt>();
            public List<StageRun> stages = new List<StageRun>();
            /// <summary>
            /// Gets one entry per active frame. At 60 fps for 600 s that is about 36,000 entries,
            /// all serialized again by every periodic summary write.
            /// </summary>
            public List<FrameReceipt> frameReceipts = new List<FrameReceipt>();
            public List<EventReceipt> eventReceipts = new List<EventReceipt>();
            public List<PortFreshJourneyProbe.SkillCast> skills = new List<PortFreshJourneyProbe.SkillCast>();
            public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples = new List<PortFreshJourneyProbe.CooldownSample>();
            public List<PortFreshJourneyProbe.Stamp> events = new List<PortFreshJourneyProbe.Stamp>();
            public List<string> captures = new List<string>();
            public List<string> recruitedIds = new List<string>();
            /// <summary>
            /// Filled only in Finish by CopyJournal, before and after the reload, for the
            /// per-creature comparison.
            /// </summary>
            public List<PortCreatureRecord> journalBeforeReload = new List<PortCreatureRecord>(), journalAfterReload = new List<PortCreatureRecord>();
        }

        /// <summary>
        /// Holds all per-run state for one Run. Begin, Step and Finish all signal a broken rule by
        /// throwing, and Run routes every such exception to Fail.
        /// </summary>
        sealed class Session : IDisposable
        {
            readonly PortGame game;
            readonly PortLegacyJourney legacy;
            readonly PortFieldJournal journal;
            readonly PortExcavation dig;
            readonly PortFieldTrail trail;
            readonly Report r;
            readonly string summary;
            readonly Action<string> capture;
            readonly Action refresh;
            readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// Begin requires this to be non-null. tickArgs is reused for every invocation, so only
            /// slot 0 changes per frame.
            /// </summary>
            readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private);
            readonly object[] tickArgs = new object[1];
            /// <summary>
            /// due maps a skill id to the realtime at which its cooldown should end, and castAt
            /// holds the realtime of the cast. EndStage clears both, and echo-guard reductions
            /// subtract from every due entry.
            /// </summary>
            readonly Dictionary<string, float> due = new Dictionary<string, float>(), castAt = new Dictionary<string, float>();
            /// <summary>
            /// Never cleared, so a SkillCast's recast flag means the skill was cast earlier
            /// anywhere in the run, not just in this stage.
            /// </summary>
            readonly HashSet<string> previouslyCast = new HashSet<string>();
            /// <summary>
            /// boss is set by Creature when a boss spawns or dies and reset by StartStage and
            /// EndStage. Steer and CastSkills prefer it while its health is above zero.
            /// </summary>
            StageRun run; PortEnemy boss;
            /// <summary>
            /// Set true at the end of Begin's subscription step and false first thing in Dispose.
            /// Handlers ignore events outside that window.
            /// </summary>
            bool active;
            /// <summary>
            /// nextHub and nextReport start at 0, so the first eligible Step enters the hub at once
            /// and also writes a summary. nextCooldown throttles cooldown sampling to every 0.25
            /// wall seconds.
            /// </summary>
            float priorRealtime, nextHub, nextReport, nextCooldown;
            /// <summary>
            /// Counts "Hit" combat events. Step compares it before and after a core tick to
            /// attribute hits to that tick.
            /// </summary>
            int hitSignals;
            public bool Done { get; private set; }
            /// <summary>
            /// Stopwatch time since Begin started the timer, independent of Time.timeScale.
            /// </summary>
            float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }

            public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, Report r, string summary, Action<string> capture, Action refresh)
            {
                this.game = game; this.legacy = legacy; this.journal = journal; this.dig = dig; this.trail = trail; this.r = r; this.summary = summary; this.capture = capture; this.refresh = refresh;
            }

            /// <summary>
            /// Takes the fresh JSON snapshot before anything is changed, verifies the profile is
            /// untouched, and acknowledges the intro. Only then does it subscribe to events and
            /// start the clock.
            /// </summary>
            public void Begin()
            {
                PortState s = game.State;
                r.freshStateJson = JsonUtility.ToJson(s);
                // Freshness needs every listed currency at zero, player and stage level 1, no
                // stored stage completions, empty skill, ally and achievement lists, sword at
                // level 1 and a pending version-1 intro.
                r.startedFresh = game.IsJourney && game.JourneyIntroPending && s.journeyIntroVersion == 1 && s.playerLevel == 1 && s.coins == 0 && s.bossTokens == 0 && s.prestigePoints == 0 && s.crystalShards == 0 && s.darkEssence == 0 && s.ancientRunes == 0 && s.soulFragments == 0 && s.divineOrbs == 0 && s.currentStageLevel == 1 && s.maxStageUnlocked == 1 && Mask() == 0 && s.unlockedSkills.Count == 0 && s.allyUpgrades.Count == 0 && s.claimedAchievements.Count == 0 && game.Level("sword") == 1;
                Require(r.startedFresh && tick != null && !s.inCombat && !s.pendingCombatChoice && !s.autoCombat.active, "genuinely fresh Journey state");
                // The arena size is set explicitly. Steer uses these two values for its 35-unit
                // edge penalty.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                // The native acknowledgement must both succeed and move journeyIntroVersion from 1
                // to 2.
                r.introAcknowledged = game.TryAcknowledgeJourneyIntro() && s.journeyIntroVersion == 2;
                Require(r.introAcknowledged, "native profile intro acknowledgement");
                // Subscribing after the freshness checks means a failed Begin records no events.
                // Dispose still removes the handlers, which is harmless for delegates never added.
                game.CombatEvent += Combat; game.CreatureEvent += Creature; game.Notice += Notice; active = true;
                // The timer starts here, so Wall and the budget exclude setup. priorRealtime is
                // seeded so the first Step's gap is measured from this moment.
                timer.Start(); priorRealtime = Time.realtimeSinceStartup;
                Capture("91-00-fresh-hub.png");
            }

            /// <summary>
            /// One service pass per yielded frame. It ticks the services, then either runs a combat
            /// frame or handles the hub, then writes the frame receipt and, every 30 s, the
            /// summary.
            /// </summary>
            public void Step()
            {
                // Checked before anything else. Once Wall reaches 600 the Step does no work, and
                // Done ends Run's loop.
                if (Wall >= Budget) { r.outcome = "budget-limited"; r.budgetLimited = true; Done = true; return; }
                // The game component must stay disabled so its own Update does not tick as well,
                // and timeScale must be 1 so deltaTime is real time.
                Require(!game.enabled && Mathf.Approximately(Time.timeScale, 1f), "clock ownership");
                // Run yields once per loop iteration. A second Step with the same frameCount would
                // mean a second driver, so it throws.
                Require(r.lastServiceFrame != Time.frameCount, "one service pass per rendered frame");
                r.lastServiceFrame = Time.frameCount; r.frames++;
                float now = Time.realtimeSinceStartup; r.maxFrameWallGap = Mathf.Max(r.maxFrameWallGap, now - priorRealtime); priorRealtime = now;
                r.maxRawFrameDelta = Mathf.Max(r.maxRawFrameDelta, Time.deltaTime);
                // For example, a 0.25 s hitch counts as one clamped frame and feeds CombatTick
                // only 0.1 s, so coreSeconds falls behind wall time.
                if (Time.deltaTime > .1f) r.clampedFrames++;
                float dt = Mathf.Min(Time.deltaTime, .1f); Require(dt > 0 && !float.IsNaN(dt) && !float.IsInfinity(dt), "actual bounded delta");
                // The three services tick every Step, in hub as well as combat. legacy gets the
                // unscaled, unclamped delta, trail gets the clamped dt, and journal takes none.
                legacy.Tick(Time.unscaledDeltaTime); journal.Tick(); trail.Tick(dt);
                r.chronicleTicks++;
                if (game.State.inCombat)
                {
                    // Steering and casting happen before the tick. A cast can end combat, so
                    // inCombat is checked again before ticking.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        Require(r.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame");
                        r.lastCoreFrame = Time.frameCount; r.coreTicks++;
                        // Snapshots taken before the tick feed the event receipt and the
                        // echo-guard check below.
                        int before = game.EncounterProgress; int beforeHits = hitSignals; bool wasComplete = game.EncounterCompleted; bool hadMarker = game.EncounterMarkerActive;
                        // echoWasActive needs a timer longer than this tick's dt, so a guard that
                        // would run out during the tick is not credited.
                        Vector2 beforeTarget = game.EncounterTarget; float beforeSeconds = game.EncounterSecondsLeft; float healthBefore = game.State.currentHealth; float maximumHealth = game.State.maxHealth; int echoBefore = game.State.echoGuardCharges; bool echoWasActive = game.State.echoGuardTimer > dt;
                        tickArgs[0] = dt; tick.Invoke(game, tickArgs); r.coreSeconds += dt; if (run != null) run.coreSeconds += dt;
                        // Only charges lost while the guard was active count as consumed, and a
                        // rise in charges is floored at zero.
                        int echoConsumed = echoWasActive ? Math.Max(0, echoBefore - game.State.echoGuardCharges) : 0;
                        if (echoConsumed > 0)
                        {
                            // Each consumed charge shortens expected cooldowns by 1 + 0.1 × max(1,
                            // level). For example, level 3 with one charge gives 1.3 s, and level
                            // 0 is treated as level 1, giving 1.1 s.
                            float multiplier = echoConsumed * (1f + .10f * Math.Max(1, game.Level("echoGuard")));
                            // The keys are copied to an array because assigning into the
                            // dictionary while enumerating its Keys throws.
                            foreach (string key in due.Keys.ToArray()) due[key] -= multiplier;
                            Stamp("EchoGuardReduction", multiplier.ToString("0.000"));
                        }
                        // A receipt is written when progress moved or the encounter just became
                        // complete. Ticks with no change leave no EventReceipt.
                        if (game.EncounterProgress != before || (!wasComplete && game.EncounterCompleted))
                        {
                            EventReceipt changed = new EventReceipt { frame = Time.frameCount, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, stageMask = Mask(), beforeProgress = before, afterProgress = game.EncounterProgress, x = game.State.player.x, y = game.State.player.y, targetX = beforeTarget.x, targetY = beforeTarget.y, secondsBefore = beforeSeconds, healthBeforeCoreTick = healthBefore, healthAfterCoreTick = game.State.currentHealth, maximumHealth = maximumHealth, completed = game.EncounterCompleted, hitSignals = hitSignals - beforeHits };
                            if (changed.completed) {
                                // Expected heal is 10% of maximum health, capped at the maximum.
                                // For example, with max 200 and health 190 it is min(200, 210) −
                                // 190 = 10 and capped; from 100 it is 20 and not capped.
                                changed.expectedCappedHeal = Mathf.Min(maximumHealth, healthBefore + maximumHealth * .10f) - healthBefore;
                                changed.observedNetHealth = changed.healthAfterCoreTick - healthBefore;
                                changed.capped = healthBefore + maximumHealth * .10f >= maximumHealth;
                                changed.healthMeasurement = changed.hitSignals == 0 ? "whole native Core tick; no Hit events; healing may be capped at max HP" : "whole native Core tick net HP; actual enemy Hit events may reduce observed healing";
                                r.eventCompleted = true;
                            }
                            r.eventReceipts.Add(changed);
                        }
                        // Capture ignores names already taken, so only the first frame with a live
                        // marker produces the image.
                        if (game.EncounterMarkerActive) Capture("91-04-event-first-marker.png");
                        // The goal needs the encounter complete at progress 3, stages 1–4 stored
                        // (mask bits 0–3, so & 15 == 15), and combat still running. Finish then
                        // performs the native exit.
                        if (game.EncounterCompleted && game.EncounterProgress == 3 && (Mask() & 15) == 15 && game.State.inCombat) { r.eventCompleted = true; r.goalReached = true; r.outcome = "goal-reached"; Capture("91-05-event-complete.png"); Done = true; }
                    }
                    // The same tick may complete a stage; settle it at its exact boundary.
                    if (game.State.inCombat) { SampleCooldowns(); if (game.State.currentStageLevel == 1 && game.State.combatTimer >= 1f) Capture("91-01-first-hunt.png"); }
                    else EndStage();
                }
                else if (legacy.HasPendingVictory) Require(legacy.TryCommitPendingVictory(), "pending victory commit");
                else if (Wall >= nextHub) { HubPolicy(); StartStage(); }
                // Recomputed every frame so the frame receipt and the report carry the live
                // stored-stage mask.
                r.stageMask = Mask();
                // attackSpeed and projectileSpeed must each stay at level 1 or below. HubPolicy
                // skips them once they reach 1, and this check throws if either goes past it.
                r.speedCapsPreserved = game.Level("attackSpeed") <= 1 && !(game.Level("projectileSpeed") > 1);
                Require(r.speedCapsPreserved, "shop speed caps");
                // Only enemies with health above zero count as living.
                r.frameReceipts.Add(new FrameReceipt { frame = Time.frameCount, wall = Wall, dt = dt, stage = game.State.currentStageLevel, mask = r.stageMask, eventProgress = game.EncounterProgress, livingEnemies = game.State.enemies.Count(e => e.health > 0), health = game.State.currentHealth, x = game.State.player.x, y = game.State.player.y, eventSeconds = game.EncounterSecondsLeft, eventMarker = game.EncounterMarkerActive, eventComplete = game.EncounterCompleted });
                refresh?.Invoke();
                // Rewrites the same summary file every 30 wall seconds while the run is in
                // progress. Run refuses only a summary that already exists before the run starts.
                if (Wall >= nextReport) { 
                    nextReport = Wall + 30f; r.wallSeconds = Wall; 
                    File.WriteAllText(summary, JsonUtility.ToJson(r, true)); 
                    Debug.Log("PORT_FRESH_PROGRESSION91_PROGRESS: wall=" + Wall.ToString("0") + " stage=" + game.State.currentStageLevel + " mask=" + r.stageMask + " wins=" + r.stageVictories + " event=" + game.EncounterProgress); 
                }
                // Notice counts "Save failed: " notices. Any such count, or any non-empty
                // SaveProblem, ends the run as an error.
                Require(r.saveFailures == 0 && string.IsNullOrEmpty(legacy.SaveProblem), "native save/Chronicle health");
            }

            /// <summary>
            /// One hub visit, always in this order: claims, free swords, class, cheapest paid
            /// upgrades, allies, skill unlocks, event opt-in. Claims are retried between steps
            /// because each purchase can satisfy new achievement thresholds.
            /// </summary>
            void HubPolicy()
            {
                Require(!game.State.inCombat, "hub-only transactions");
                ClaimReady();
                // Raises sword from 1 to 10, and each step must cost 0. That gives exactly nine
                // zero-cost purchases, which Finish requires, because the paid loop below never
                // picks a zero-cost item.
                while (game.Level("sword") < 10) { Require(game.Cost("sword") == 0, "nine native free sword prices"); Buy("sword"); }
                ClaimReady();
                if (game.Access(PortJourneyFeature.Classes).Available && string.IsNullOrEmpty(game.State.currentClass))
                {
                    // Warrior is chosen once, when classes become available and no class is set.
                    // CastSkills relies on this to pick the warrior scaling skill.
                    var a = Receipt("Class", "warrior"); a.eligible = true; a.accepted = game.SelectClass("warrior"); Complete(a); Require(a.accepted, "native available class selection"); r.classSelections++;
                }
                // Caps the number of paid purchases per hub visit at 96. Each pass buys the single
                // cheapest eligible item and then rescans with the new prices.
                for (int guard = 0; guard < 96; guard++)
                {
                    PortDef chosen = null; double best = double.PositiveInfinity;
                    foreach (PortDef[] group in ShopGroups) foreach (PortDef shopItem in group)
                    {
                        // Items whose id contains "Spawn" or "Shiny", or starts with
                        // "movementClicks", are never bought.
                        if (shopItem.id.Contains("Spawn") || shopItem.id.Contains("Shiny") || shopItem.id.StartsWith("movementClicks", StringComparison.Ordinal)) continue;
                        if ((shopItem.id == "attackSpeed" || shopItem.id == "projectileSpeed") && game.Level(shopItem.id) >= 1) continue;
                        double c = game.Cost(shopItem.id);
                        // A cost of zero or below is never picked. Among the rest, the item must
                        // be visible, unlocked and buyable, and only a strictly lower cost
                        // replaces the current pick.
                        if (c > 0 && c < best && game.IsVisible(shopItem.id) && game.IsUnlocked(shopItem.id) && game.CanBuy(shopItem.id)) { chosen = shopItem; best = c; }
                    }
                    if (chosen == null) break; Buy(chosen.id);
                }
                ClaimReady();
                // Each ally is bought once, while its level is 0 and CanBuy allows it. A rejection
                // throws.
                foreach (PortDef a in PortCatalog.Allies) if (game.Level(a.id) == 0 && game.CanBuy(a.id)) { var receipt = Receipt("Ally", a.id); receipt.eligible = true; receipt.accepted = game.BuyAlly(a.id); Complete(receipt); Require(receipt.accepted, "native eligible ally purchase " + a.id); r.allyBuys++; }
                ClaimReady();
                // Once skills are available, every catalog skill at or below the player level that
                // is still locked is unlocked, and each unlock must be accepted.
                if (game.Access(PortJourneyFeature.Skills).Available) foreach (PortDef skill in PortCatalog.Skills) if (game.State.playerLevel >= skill.unlockLevel && !game.IsSkillUnlocked(skill.id)) { var receipt = Receipt("SkillUnlock", skill.id); receipt.eligible = true; receipt.accepted = game.UnlockSkill(skill.id); Complete(receipt); Require(receipt.accepted, "native level-gated skill unlock"); }
                r.eventUnlocked = game.Access(PortJourneyFeature.EncounterEvents).Available;
                // The event is opted into once per run. eventSelected stops later hub visits from
                // selecting it again.
                if (r.eventUnlocked && !r.eventSelected) { var a = Receipt("EncounterSelection", "trailRoute"); a.eligible = true; a.accepted = game.SetEncounterEvent("trailRoute"); Complete(a); Require(a.accepted, "earned event opt-in"); r.eventSelected = true; }
            }

            /// <summary>
            /// Claims every achievement still at level 0 whose progress reaches its unlockLevel,
            /// which serves as the threshold here. A rejected claim throws.
            /// </summary>
            void ClaimReady()
            {
                foreach (var a in PortCatalog.Achievements)
                    if (game.Level(a.id) == 0 && game.AchievementProgress(a.id) >= a.unlockLevel)
                    { var receipt = Receipt("Achievement", a.id); receipt.eligible = true; receipt.detail = "progress=" + game.AchievementProgress(a.id) + " threshold=" + a.unlockLevel; receipt.accepted = game.ClaimAchievement(a.id); Complete(receipt); Require(receipt.accepted, "native eligible achievement claim"); r.achievementClaims++; }
            }

            /// <summary>
            /// CanBuy is checked first, so a failed purchase counts in failedPurchases and then
            /// throws. An accepted purchase must raise the level by exactly 1 and lower coins by
            /// exactly the cost; for example, cost 15 from 40 coins must leave 25, within 0.001.
            /// </summary>
            void Buy(string id)
            {
                ActionReceipt receipt = Receipt("Purchase", id);
                receipt.eligible = game.CanBuy(id); receipt.cost = game.Cost(id);
                receipt.accepted = receipt.eligible && game.BuyNode(id);
                Complete(receipt);
                if (!receipt.accepted) { r.failedPurchases++; throw new InvalidOperationException("Fresh91 selected purchase rejected " + id); }
                Require(receipt.afterLevel == receipt.beforeLevel + 1 && Math.Abs(receipt.coinsBefore - receipt.coinsAfter - receipt.cost) < .001, "native purchase level/currency delta");
                if (receipt.cost == 0) r.zeroCostPurchases++; else r.paidPurchases++;
            }

            /// <summary>
            /// Captures the before values. The level read uses the receipt id, so class,
            /// achievement and event receipts record whatever Level returns for those ids.
            /// </summary>
            ActionReceipt Receipt(string kind, string id)
            {
                return new ActionReceipt { kind = kind, id = id, frame = Time.frameCount, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, level = game.State.playerLevel, stageMask = Mask(), beforeLevel = game.Level(id), coinsBefore = game.State.coins, tokensBefore = game.State.bossTokens, prestigeBefore = game.State.prestigePoints, healthBefore = game.State.currentHealth };
            }
            /// <summary>
            /// Captures the after values and appends the receipt. Every receipt is appended here,
            /// including rejected ones.
            /// </summary>
            void Complete(ActionReceipt a)
            {
                a.afterLevel = game.Level(a.id); a.coinsAfter = game.State.coins; a.tokensAfter = game.State.bossTokens; a.prestigeAfter = game.State.prestigePoints; a.healthAfter = game.State.currentHealth; r.actions.Add(a);
            }

            /// <summary>
            /// Picks the frontier as the lowest of stages 1–4 without a stored completion. For
            /// example, with 1 and 2 done it starts 3, and after a death the same stage comes back.
            /// If all four are done, stage becomes 5 and is turned into a Stage 4 event replay.
            /// </summary>
            void StartStage()
            {
                int stage = 1; while (stage <= 4 && legacy.HasCompletedStage(stage)) stage++; bool event4 = stage == 5; if (event4) stage = 4; Require(stage <= game.State.maxStageUnlocked, "frontier is natively unlocked");
                // The calls short-circuit, so the first native rejection stops the chain and
                // throws.
                Require(legacy.SelectMode("standard") && game.SetBiome("jungle") && game.SetExpedition("standard") && game.SelectStage(stage) && game.StartCombat(), "native frontier selection/start");
                // When the start offers a buff choice, the first offered id is taken.
                if (game.State.pendingCombatChoice) Require(game.ChooseCombatBuff(game.BuffChoiceIds[0]), "native offered buff");
                Require(game.State.inCombat, "native combat entered");
                run = new StageRun { stage = stage, startLevel = game.State.playerLevel, startWall = Wall, startMask = Mask(), eventAttempt = event4 }; r.stages.Add(run); boss = null; r.highestStageEntered = Math.Max(r.highestStageEntered, stage); if (event4) r.eventAttempts++;
                Stamp("StageStarted", "stage=" + stage + " eventAttempt=" + event4);
                refresh?.Invoke();
            }
            /// <summary>
            /// Runs when combat has ended or on a diagnostic exit, and does nothing without an open
            /// run. It settles the pending victory and checks that a victory was stored. It then
            /// drops cooldown expectations, because tracking ends at the hunt boundary, and delays
            /// the next hub by one wall second.
            /// </summary>
            void EndStage()
            {
                if (run == null) return; run.endWall = Wall; run.endLevel = game.State.playerLevel; run.endHealth = game.State.currentHealth; run.kills = game.State.combatKills; run.outcome = run.victory ? "BossVictory" : run.death ? "Death" : "NativeExit";
                Require(legacy.TryCommitPendingVictory(), "native stage settlement"); run.endMask = Mask(); if (run.victory) Require(legacy.HasCompletedStage(run.stage), "victory has stored distinct-stage receipt");
                due.Clear(); castAt.Clear(); nextCooldown = Wall; Stamp("StageEnded", run.outcome + " mask=" + run.endMask); refresh?.Invoke();
                if (run.victory && run.stage == 1) Capture("91-02-stage1-earned.png");
                if (run.victory && run.stage == 3) Capture("91-03-stage3-earned.png");
                run = null; boss = null; nextHub = Wall + 1f;
            }

            /// <summary>
            /// Scores 16 directions 22.5° apart, each 24 units ahead of the hero, and holds the
            /// best one. Clearance is distance to the nearest living enemy minus both radii, capped
            /// at 80 in the score and weighted 0.45 while heading to a marker, 1.3 otherwise.
            /// </summary>
            void Steer()
            {
                Vector2 hero = new Vector2(game.State.player.x, game.State.player.y);
                bool markerTravel = game.EncounterMarkerActive && !game.EncounterCompleted;
                Vector2 anchor = game.EncounterTarget;
                PortEnemy nearest = boss != null && boss.health > 0 ? boss : game.State.enemies.Where(e => e.health > 0).OrderBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
                float bestScore = float.NegativeInfinity; Vector2 direction = Vector2.right;
                for (int candidate = 0; candidate < 16; candidate++)
                {
                    float a = candidate * Mathf.PI / 8f; Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); Vector2 p = hero + u * 24f; float clearance = 300f; foreach (PortEnemy o in game.State.enemies) if (o.health > 0) clearance = Mathf.Min(clearance, Vector2.Distance(p, new Vector2(o.x, o.y)) - o.radius - game.State.player.radius);
                    float score = Mathf.Min(80f, clearance) * (markerTravel ? .45f : 1.3f);
                    // Points within 35 units of the arena edge lose 1000, which outweighs any
                    // other term.
                    if (p.x < 35 || p.y < 35 || p.x > game.OriginalCanvasWidth - 35 || p.y > game.OriginalCanvasHeight - 35) score -= 1000;
                    // During marker travel, the score drops by 2.5 per unit of distance to the
                    // target and by 120 when overlapping an enemy. Otherwise it aims to stay 80
                    // units from the target enemy, or at contact plus 25 for a boss, with −500 for
                    // getting too close. For example, clearance 50 and distance 100 gives 65 − 20
                    // = 45.
                    if (markerTravel) { score -= Vector2.Distance(p, anchor) * 2.5f; if (clearance < 0) score -= 120; }
                    else if (nearest != null) { float d = Vector2.Distance(p, new Vector2(nearest.x, nearest.y)); score -= Mathf.Abs(d - (nearest.isBoss ? nearest.radius + game.State.player.radius + 25 : 80)); if (d < nearest.radius + game.State.player.radius + 8) score -= 500; }
                    if (score > bestScore) { bestScore = score; direction = u; }
                }
                // An ongoing hold is redirected. A new hold is requested only when none is active,
                // and every such attempt is stamped with its result.
                if (game.KeyboardMoving) game.UpdateKeyboardMove(direction);
                else { bool ok = game.BeginKeyboardMove(direction); Stamp("KeyboardHold", ok ? "accepted" : "rejected; no charge or native condition"); }
            }

            /// <summary>
            /// Targets the live boss, otherwise the first living enemy, and does nothing if there
            /// is none. Each unlocked skill that is ready is cast, except healSkill while health is
            /// at or above 75% of maximum.
            /// </summary>
            void CastSkills()
            {
                if (!game.State.inCombat) return;
                PortEnemy enemy = boss != null && boss.health > 0 ? boss : game.State.enemies.FirstOrDefault(e => e.health > 0); if (enemy == null) return;
                foreach (PortDef skill in PortCatalog.Skills)
                    if (game.IsSkillUnlocked(skill.id) && game.SkillCooldownRemaining(skill.id) <= .001f && !(skill.id == "healSkill" && game.State.currentHealth >= game.State.maxHealth * .75f)) { Cast(skill.id, enemy); if (!game.State.inCombat) break; }
                // The scaling skill follows the class: warrior, mage, or anything else. It is cast
                // only if owned and ready.
                string scaling = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : "perfectShot";
                if (game.State.inCombat && game.Level(scaling) > 0 && game.SkillCooldownRemaining(scaling) <= .001f) Cast(scaling, enemy);
            }
            /// <summary>
            /// Acceptance is judged by whether a ChronicleSkill event raised acceptedSkillCasts,
            /// not only by UseSkill's return value. Skills aimed at a target also click the enemy's
            /// position.
            /// </summary>
            void Cast(string id, PortEnemy enemy)
            {
                var cast = new PortFreshJourneyProbe.SkillCast { id = id, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel, wall = Wall, nativeRealtime = Time.realtimeSinceStartup, cooldownBefore = game.SkillCooldownRemaining(id), recast = previouslyCast.Contains(id) };
                int before = r.acceptedSkillCasts; cast.useAccepted = game.UseSkill(id); if (cast.useAccepted && (id == "focusShot" || id == "meteor" || id == "deathMark")) cast.targetAccepted = game.CanvasClick(enemy.x, enemy.y); cast.nativeCastAccepted = r.acceptedSkillCasts > before; cast.cooldownAfter = game.SkillCooldownRemaining(id); r.skills.Add(cast);
                // After an accepted cast with a cooldown, it records when the cooldown is due and
                // tries to cast again at once. That second try must be refused; if it is accepted,
                // the run throws.
                if (cast.nativeCastAccepted && cast.cooldownAfter > 0 && game.State.inCombat) { float now = Time.realtimeSinceStartup; due[id] = now + cast.cooldownAfter; castAt[id] = now; previouslyCast.Add(id); int rejectedBefore = r.acceptedSkillCasts; cast.immediateRepeatRejected = !game.UseSkill(id) && r.acceptedSkillCasts == rejectedBefore; if (cast.immediateRepeatRejected) r.immediateRepeatRejections++; else throw new InvalidOperationException("Fresh91 immediate cooldown repeat accepted"); }
            }

            /// <summary>
            /// At most every 0.25 wall seconds, compares each tracked skill's native remaining time
            /// with due minus now. For example, due 100.0 at now 98.7 expects 1.3; an actual 1.32
            /// is an error of 0.02, valid under the 0.05 limit.
            /// </summary>
            void SampleCooldowns()
            {
                if (Wall < nextCooldown) return; nextCooldown = Wall + .25f;
                foreach (KeyValuePair<string, float> value in due)
                {
                    float now = Time.realtimeSinceStartup, actual = game.SkillCooldownRemaining(value.Key), expected = Mathf.Max(0, value.Value - now), error = Mathf.Abs(actual - expected);
                    r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample { id = value.Key, wall = Wall, nativeRealtime = now, castRealtime = castAt[value.Key], dueRealtime = value.Value, actualRemaining = actual, expectedRemaining = expected, error = error });
                    r.cooldownSampleCount++; if (expected > 0 || actual > 0) r.activeCooldownSamples++; if (error > .05f) r.cooldownMismatches++; else r.validCooldownSamples++;
                    r.cooldownCoverage = r.activeCooldownSamples > 0 ? "active-cooldowns-observed" : "expired-only-samples";
                }
            }
            /// <summary>
            /// Only boss events count. A spawn records the boss for targeting, and a kill also
            /// marks the run.
            /// </summary>
            void Creature(PortEnemy e, bool killed)
            {
                if (!active || e == null || !e.isBoss) return; boss = e; if (run != null) { run.bossSpawned = true; if (killed) run.bossKilled = true; } Stamp(killed ? "NativeBossKilled" : "NativeBossSpawn", e.name + " hp=" + e.health);
            }
            /// <summary>
            /// Counts native combat signals. Victory and death are taken only from these events,
            /// never inferred from state.
            /// </summary>
            void Combat(string id)
            {
                if (!active) return;
                if (id == "ChronicleSkill") r.acceptedSkillCasts++;
                if (id == "Hit") hitSignals++;
                if (id == "BossVictory") { r.stageVictories++; if (run != null) run.victory = true; }
                if (id == "Death") { r.deaths++; if (run != null) run.death = true; }
                if (id == "BossVictory" || id == "Death") Stamp(id, "native event only");
            }
            void Notice(string text) { if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) r.saveFailures++; }
            /// <summary>
            /// Bit (stage − 1) is set for each stored completion among stages 1–25. For example,
            /// stages 1 and 3 give 1 + 4 = 5.
            /// </summary>
            int Mask() { int m = 0; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage)) m |= 1 << (stage - 1); return m; }
            /// <summary>
            /// Repeated names are ignored, and at most six distinct captures are allowed before a
            /// seventh throws. The view is refreshed first so the image shows the current state.
            /// </summary>
            void Capture(string name) { if (capture == null || r.captures.Contains(name)) return; Require(r.captures.Count < 6, "capture cap"); refresh?.Invoke(); capture(name); r.captures.Add(name); }
            void Stamp(string name, string detail) { r.events.Add(new PortFreshJourneyProbe.Stamp { name = name, detail = detail, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel }); }

            /// <summary>
            /// Leaves combat natively if still inside, settles, saves and then checks that stored
            /// stage rights match recorded victories. After that it snapshots everything, reloads
            /// the profile and every service, and compares the two sides.
            /// </summary>
            public void Finish()
            {
                if (game.State.inCombat) { Stamp("NativeDiagnosticExit", r.outcome); Require(game.ExitCombat(), "native bounded exit"); EndStage(); }
                Require(legacy.TryCommitPendingVictory(), "final Chronicle settlement");
                journal.Save(); r.checkpointSaved = game.TrySave(); Require(r.checkpointSaved, "final native checkpoint");
                // Fails if any of stages 1–25 is stored without a recorded victory run, or the
                // other way round.
                r.stageMask = Mask(); r.stageRightsMatched = true; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage) != r.stages.Any(s => s.stage == stage && s.victory)) r.stageRightsMatched = false;
                r.finalStateJson = JsonUtility.ToJson(game.State); r.selectedClass = game.State.currentClass; r.recruitedIds = game.State.allyUpgrades.Where(a => a.level > 0).Select(a => a.id).ToList(); r.journalBeforeReload = CopyJournal(); string chronicleBefore = ChronicleSignature(), digBefore = JsonUtility.ToJson(dig.State), trailBefore = TrailSignature();
                // StartJourney reloads the profile, and each service then reloads from its own
                // storage.
                Require(game.StartJourney(), "native final profile reload"); legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                r.reloadedStateJson = JsonUtility.ToJson(game.State); r.journalAfterReload = CopyJournal();
                r.chronicleReloadMatched = chronicleBefore == ChronicleSignature() && !legacy.HasPendingVictory; r.excavationReloadMatched = digBefore == JsonUtility.ToJson(dig.State); r.fieldTrailReloadMatched = trailBefore == TrailSignature();
                // The journal matches if both sides have the same count and every earlier record
                // has a reloaded record with the same id, encounters and defeats.
                r.journalReloadMatched = r.journalBeforeReload.Count == r.journalAfterReload.Count && r.journalBeforeReload.All(a => r.journalAfterReload.Any(b => a.id == b.id && a.encounters == b.encounters && a.defeats == b.defeats));
                r.reloadMatched = Normalize(r.finalStateJson) == Normalize(r.reloadedStateJson) && r.chronicleReloadMatched && r.excavationReloadMatched && r.fieldTrailReloadMatched && r.journalReloadMatched;
                // Zero-cost purchases must be exactly nine. Either reaching the goal or hitting
                // the budget is an acceptable ending.
                r.wallSeconds = Wall; r.completed = r.startedFresh && r.introAcknowledged && r.zeroCostPurchases == 9 && r.failedPurchases == 0 && r.saveFailures == 0 && r.cooldownMismatches == 0 && r.stageRightsMatched && r.checkpointSaved && r.reloadMatched && r.speedCapsPreserved && (r.goalReached || r.budgetLimited);
                Require(r.completed, "fresh progression integrity (goal remains separate from valid budget termination)");
            }
            string ChronicleSignature() { return Mask() + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic; }
            string TrailSignature() { return trail.OptIn + "|" + trail.HasHint + "|" + trail.HintRow + "|" + trail.HintBoardId + "|" + trail.HintReceipt; }
            List<PortCreatureRecord> CopyJournal() { return journal.Records.Select(a => new PortCreatureRecord { id = a.id, encounters = a.encounters, defeats = a.defeats }).ToList(); }
            /// <summary>
            /// Works on a deserialized copy with the excluded fields zeroed. The raw JSON kept in
            /// the report is not changed.
            /// </summary>
            static string Normalize(string json)
            {
                // Native profile writes stamp a fresh UTC reference and ApplyUpgrades
                // recalculates unclaimed offline compensation. Compare retained values
                // separately while the two full raw JSON strings remain receipts.
                PortState copy = JsonUtility.FromJson<PortState>(json);
                copy.lastSaveTimeUtcTicks = 0; copy.battleArmor = 0;
                copy.pendingOfflineSeconds = 0; copy.pendingOfflineCoins = 0; copy.pendingOfflineXP = 0; copy.pendingOfflineKills = 0;
                copy.pendingCrystalShards = copy.pendingDarkEssence = copy.pendingAncientRunes = copy.pendingSoulFragments = copy.pendingDivineOrbs = 0;
                return JsonUtility.ToJson(copy);
            }
            /// <summary>
            /// Unwraps a TargetInvocationException from the reflected CombatTick so the report
            /// names the real exception. It sets Done so Run's loop stops.
            /// </summary>
            public void Fail(Exception e) { Exception x = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; r.error = x.GetType().Name + ": " + x.Message; r.outcome = "diagnostic-error"; r.wallSeconds = Wall; Done = true; }
            /// <summary>
            /// Turns the handlers off before unsubscribing and releases any keyboard hold. Run
            /// calls it in a finally block, even after a failure.
            /// </summary>
            public void Dispose() { active = false; game.CombatEvent -= Combat; game.CreatureEvent -= Creature; game.Notice -= Notice; game.EndKeyboardMove(); timer.Stop(); }
            /// <summary>
            /// Every broken rule becomes an InvalidOperationException prefixed "Fresh91: ".
            /// </summary>
            static void Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("Fresh91: " + why); }
        }

        /// <summary>
        /// Requires a disabled game with the given legacy bound to it, and refuses to overwrite an
        /// existing summary. The report is always written in finally, and the method throws
        /// afterwards if the run did not complete.
        /// </summary>
        public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, string output, Action<string> capture, Action refreshView)
        {
            if (game == null || legacy == null || journal == null || dig == null || trail == null || game.enabled || game.LegacyJourney != legacy) throw new InvalidOperationException("Fresh91 requires disabled isolated Core and five bound services.");
            string summary = Path.Combine(output, "fresh-progression91-summary.json"); if (File.Exists(summary)) throw new IOException("Fresh91 summary overwrite refused.");
            var r = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = Application.unityVersion, profile = game.ProfileSavePath, output = Path.GetFullPath(output) };
            var session = new Session(game, legacy, journal, dig, trail, r, summary, capture, refreshView);
            try
            {
                try { session.Begin(); } catch (Exception e) { session.Fail(e); }
                // Yields before each Step, so the first Step runs on the frame after Begin.
                // Exceptions are caught per Step and recorded through Fail.
                while (!session.Done) { yield return null; try { session.Step(); } catch (Exception e) { session.Fail(e); } }
                // Waits for the end of the frame so Finish's save and reload start after the last
                // frame has rendered.
                yield return new WaitForEndOfFrame();
                // Finish runs only when no error has been recorded yet.
                if (string.IsNullOrEmpty(r.error)) { try { session.Finish(); } catch (Exception e) { session.Fail(e); } }
            }
            finally { session.Dispose(); File.WriteAllText(summary, JsonUtility.ToJson(r, true)); }
            // Thrown only after the finally block has written the summary, so a failed run still
            // leaves its report on disk.
            if (!r.completed) throw new InvalidOperationException("Fresh91 diagnostic failed: " + r.error);
            Debug.Log("PORT_FRESH_PROGRESSION91_DIAGNOSTIC: outcome=" + r.outcome + " mask=" + r.stageMask + " event=" + r.eventCompleted + " wall=" + r.wallSeconds);
        }
    }
}
