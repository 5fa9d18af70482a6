/*
 * Runs a bounded, scripted continuation of a saved journey through the stage 16 to 20 frontier and
 * records what the native game code does, then checks that a save and reload reproduce it. Run
 * builds a Report and a Session. It calls Begin once, Step once per yielded frame until Done, then
 * Finish and Reload, the last two only while no error is recorded. Session owns the combat clock
 * by invoking the non-public CombatTick through reflection, plays with a sixteen-direction
 * steering bot and skill casts, and spends in the hub between stages. Every failed check throws
 * through Require into Fail, and the Report is always written as JSON at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// Static entry point; all mutable state lives in one Session and its Report, so concurrent
    /// runs would need separate instances of both.
    /// </summary>
    public static class PortCampaignAudit103Probe
    {
        /// <summary>
        /// Wall-clock limit in stopwatch seconds; Step ends the session cleanly as budget-limited
        /// once Wall reaches it, and Finish and Reload still run afterwards.
        /// </summary>
        const float Budget = 600f;
        /// <summary>
        /// Used only to find the non-public instance CombatTick on PortGame.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Order matters: HubPolicy scans these arrays in this order and keeps the first entry on a
        /// tie, because it replaces the best candidate only on a strictly greater value.
        /// </summary>
        static readonly PortDef[][] ShopGroups = new[] { PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.ClassWeapons, PortCatalog.ClassSkills };
        /// <summary>
        /// One transaction. Receipt fills the before-values and context, and Complete fills the
        /// after-values and appends it to Report.actions, so a receipt only reaches the report
        /// after Complete.
        /// </summary>
        [Serializable] public sealed class ActionReceipt { public string kind, id, detail; public int frame, stage, level, beforeLevel, afterLevel, stageMask; public float wall, core, healthBefore, healthAfter; public double cost, coinsBefore, coinsAfter, tokensBefore, tokensAfter, prestigeBefore, prestigeAfter; public bool eligible, accepted; }
        /// <summary>
        /// One hunt attempt, created by StartStage and closed by EndStage; victory, death and boss
        /// flags are set from native events by Combat and Creature while it is the current run.
        /// </summary>
        [Serializable] public sealed class StageRun { public int stage, startLevel, endLevel, kills, startMask, endMask; public float startWall, endWall, coreSeconds, endHealth; public bool eventAttempt, victory, death, bossSpawned, bossKilled; public string outcome, storedVictoryReceipt; }
        /// <summary>
        /// Appended once per Step, after the frame's work, so each field reflects the state at the
        /// end of that frame.
        /// </summary>
        [Serializable] public sealed class FrameReceipt { public int frame, stage, mask, eventProgress, livingEnemies; public float wall, dt, health, x, y, eventSeconds, apexCharge, apexRemaining; public bool eventMarker, eventComplete, coreTick, inCombatAfter, apexUnlocked, canApex, apexActive; }
        /// <summary>
        /// Serialized by OfflineOffer so pending offline offers can be compared as exact JSON
        /// strings.
        /// </summary>
        [Serializable] public sealed class OfflineOfferReceipt { public float seconds; public int kills; public double coins, xp, crystals, dark, runes, souls, orbs; }
        [Serializable] public sealed class EventReceipt { public int frame, stage, stageMask, beforeProgress, afterProgress, hitSignals; public float wall, core, x, y, targetX, targetY, secondsBefore, healthBeforeCoreTick, healthAfterCoreTick, maximumHealth, expectedCappedHeal, observedNetHealth; public bool completed, capped; public string healthMeasurement; }
        /// <summary>
        /// Snapshot of Apex state taken by ObserveApex at named points; Reload requires every
        /// snapshot to show no charge, no remaining time and no readiness.
        /// </summary>
        [Serializable] public sealed class ApexObservation { public string name; public int frame, stage; public float wall, charge, remaining; public bool unlocked, inCombat, canActivate, active; }
        /// <summary>
        /// Serialized with JsonUtility, so only public fields are written; the progress file and
        /// the final summary are both this whole object.
        /// </summary>
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// lastCoreFrame and lastServiceFrame start at -1 so the per-frame duplicate guards
            /// cannot trip on the first frame, because Time.frameCount is never negative.
            /// </summary>
            public int version = 103, initialStageMask, finalStageMask, frames, coreTicks, chronicleTicks, lastCoreFrame = -1, lastServiceFrame = -1, clampedFrames;
            public int stageMask, highestStageEntered, stageVictories, deaths, zeroCostPurchases, paidPurchases, failedPurchases, achievementClaims, allyBuys;
            public int classSelections, acceptedSkillCasts, immediateRepeatRejections, cooldownMismatches, cooldownSampleCount, activeCooldownSamples, validCooldownSamples, saveFailures;
            public int eventAttempts, offlineClaimCalls, offlineClaimActions;
            public float budgetSeconds = Budget, wallSeconds, coreSeconds, maxFrameWallGap, maxRawFrameDelta;
            public string utc, unityVersion, profile, output, outcome = "", error = "";
            /// <summary>
            /// These policy strings are stored verbatim into the report; what they describe is
            /// enforced by the Require calls and checks in Session, not by the text.
            /// </summary>
            public string policy = "Continuation of the verified earned101 Level13/stageMask32767 family, preserving its nine free sword purchases (already10). Lowest uncompleted frontier16 through20 only, retrying the same frontier after death. Native claims, class, skills, allies and live-tree purchases only; positive live-damage/defense utility per coin prefers useful available combat upgrades over raw cheapest, with exact native prices and deltas recorded. No prestige reset, old-stage farms, offline claims or optional events. Native SetEncounterEvent(off) explicitly preserves the source off selection.";
            public string fixturePolicy = "No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. The earned101 six-file profile family is copied byte-for-byte into an isolated new path; source files remain read-only. Arena1104x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.";
            public string clockPolicy = "Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal100/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most600 stopwatch wall seconds plus bounded settlement/reload/capture drainage.";
            public string cooldownOraclePolicy = "Expected remaining time is anchored to the native observed post-cast cooldown, then compared against real wall-time decay and native echoGuard charge reductions. This tests accepted casts, immediate-repeat rejection and observed remaining-time consistency; it is not an independent catalog-duration oracle.";
            /// <summary>
            /// Stays "no-samples" unless SampleCooldowns takes at least one sample; then it becomes
            /// active or expired-only depending on whether any sample had time left.
            /// </summary>
            public string cooldownCoverage = "no-samples";
            public string biomePolicy = "Standard Jungle throughout, standard expedition and Chronicle mode, native optional event off. Already earned StarMarsh13 and frenzy15 remain available. New Stage20 Apex right is observed without an extra hunt. Neither special mode nor biome is selected.";
            public string reloadComparisonPolicy = "Raw final/reloaded State JSON and initial/final/reloaded pending-offer JSON are retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.";
            public string offlineClaimOraclePolicy = "This diagnostic contains zero calls to ClaimOffline and no OfflineClaim actions. The pending offer must stay unchanged throughout the active campaign segment. Native StartJourney invokes CalculateOffline, so after reload pending-offer identity is observational only: recalculation or clearing is not a claim. noOfflineClaim requires segment preservation, zero recorded claim calls/actions, and exact normalized final/reloaded earned-state equality, including actual coins, XP, materials, level, achievements and rights; only documented pending offers, save timestamp and transient battleArmor are omitted. Raw offer JSON remains available for independent inspection.";
            /// <summary>
            /// Flags default to false except sourceCopied; Begin, Finish and Reload set the rest,
            /// and Reload folds most of them into completed.
            /// </summary>
            public bool sourceCopied = true, completed, sourceBaselineMatched, eventOffSelected, noOfflineClaim, offlineOfferPreservedDuringCampaign, offlineOfferIdentityAfterReload, earnedStateReloadMatched, goalReached, budgetLimited, checkpointSaved;
            public bool reloadMatched, chronicleReloadMatched, journalReloadMatched, excavationReloadMatched, fieldTrailReloadMatched, stageRightsMatched, frameOwnershipMatched, frontierOrderMatched, nativeVictoryReceiptsMatched;
            public bool eventUnlocked, eventSelected, eventCompleted, speedCapsPreserved, starMarshRightPreserved, frenzyRightPreserved, rightsReloadMatched;
            public string apexPolicy = "Strict16..20 only. Native ChargeApex requires LegacyJourney.ApexUnlocked, earned only after stored Stage20; native CanApex additionally requires active combat, charge100 and not already active. Native hunt exit clears charge/remaining. Thus this pass observes newly earned unlock and actual readiness/charge without extra hunts, forced charge or an unready activation. No Apex activation/expiry behavior claim.";
            public string skillCoveragePolicy = "Actual accepted IDs only, compared with all13 native skill/ultimate IDs; missing IDs remain uncovered. No class switching for coverage. A cast that ends combat has no immediate-repeat requirement.";
            /// <summary>
            /// Filled in Reload from the accepted casts, so both lists stay empty if Reload never
            /// runs.
            /// </summary>
            public List<string> skillIdsActuallyAccepted = new List<string>(), skillIdsNotAccepted = new List<string>();
            public bool journalInitialReady, journalCheckpointReady, journalReloadReady, journalSourceRowsPreserved, journalOrderedReloadMatched, journalBytesReloadMatched, journalCheckpointRecordsMatched, excavationInitialFresh, excavationCheckpointFresh, excavationReloadFresh, apexRightEarned, apexRightReloadMatched, apexPreconditionsObserved;
            public bool profileCheckpointMatchesMemory, profileReloadMatchesMemory;
            public string finalProfileFileJson, reloadedProfileFileJson;
            public int apexActivationCalls, initialJournalRows;
            public string initialJournalJson, finalJournalJson, reloadedJournalJson, initialJournalSha256, finalJournalSha256, reloadedJournalSha256;
            public double initialPendingOfflineCoins, initialPendingOfflineXP;
            public List<string> initialVictoryReceipts = new List<string>(), newVictoryReceipts = new List<string>(), unlockedBiomes = new List<string>(), captures = new List<string>(), recruitedIds = new List<string>(), newJournalIds = new List<string>();
            public List<PortCreatureRecord> initialJournal = new List<PortCreatureRecord>(), journalBeforeReload = new List<PortCreatureRecord>(), journalAfterReload = new List<PortCreatureRecord>();
            public string selectedClass, initialStateJson, finalStateJson, reloadedStateJson, initialChronicleJson, finalChronicleJson, reloadedChronicleJson, initialOfflineOfferJson, finalOfflineOfferJson, reloadedOfflineOfferJson;
            public int initialSwordLevel;
            public bool periodicCoreAutosave;
            public List<ActionReceipt> actions = new List<ActionReceipt>();
            public List<StageRun> stages = new List<StageRun>();
            public List<FrameReceipt> frameReceipts = new List<FrameReceipt>();
            public List<EventReceipt> eventReceipts = new List<EventReceipt>();
            public List<ApexObservation> apexObservations = new List<ApexObservation>();
            public List<PortFreshJourneyProbe.SkillCast> skills = new List<PortFreshJourneyProbe.SkillCast>();
            public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples = new List<PortFreshJourneyProbe.CooldownSample>();
            public List<PortFreshJourneyProbe.Stamp> events = new List<PortFreshJourneyProbe.Stamp>();
        }
        /// <summary>
        /// Exposes the same normalization Reload uses, so outside code can compare state JSON while
        /// ignoring timestamps, pending offline offers and battleArmor.
        /// </summary>
        public static string NormalizeState(string json) => Session.Normalize(json);
        /// <summary>
        /// Holds the services, the report and the per-run tracking state. Every method throws
        /// through Require on a broken rule, and the caller turns that into Fail.
        /// </summary>
        sealed class Session : IDisposable
        {
            /// <summary>
            /// r is the report every method writes into; summary is the JSON path, and capture and
            /// refresh are optional callbacks, both checked for null before use.
            /// </summary>
            readonly PortGame game; readonly PortLegacyJourney legacy; readonly PortFieldJournal journal; readonly PortExcavation dig; readonly PortFieldTrail trail; readonly Report r; readonly string summary; readonly Action<string> capture; readonly Action refresh;
            /// <summary>
            /// Started in Begin and stopped in Dispose; Wall reads it, so all wall deadlines are
            /// relative to Begin rather than to Unity time.
            /// </summary>
            readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// tick is resolved once and checked for null in Begin; tickArgs is a single reused
            /// argument array whose element is overwritten with the frame's delta before each
            /// invoke.
            /// </summary>
            readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private); readonly object[] tickArgs = { 0f };
            /// <summary>
            /// due maps a skill id to the realtime at which its cooldown should end, and castAt to
            /// the realtime of the cast. EchoGuard reductions lower due, and EndStage clears both
            /// so no prediction outlives a hunt.
            /// </summary>
            readonly Dictionary<string, float> due = new Dictionary<string, float>(), castAt = new Dictionary<string, float>();
            /// <summary>
            /// previouslyCast marks recasts across the whole session. knownBiomes is seeded in
            /// Begin so EndStage reports only biomes that became accessible during the run.
            /// </summary>
            readonly HashSet<string> previouslyCast = new HashSet<string>(), knownBiomes = new HashSet<string>();
            /// <summary>
            /// run is null outside a hunt, boss holds the last boss reported by Creature, and
            /// active gates the event handlers. nextHub, nextReport and nextCooldown are Wall
            /// deadlines in seconds.
            /// </summary>
            PortCampaignAudit103Probe.StageRun run; PortEnemy boss; bool active; float priorRealtime, nextHub, nextReport, nextCooldown; int hitSignals;
            /// <summary>
            /// Done is the loop exit flag for Run; it is set by the budget check, by reaching the
            /// goal and by Fail.
            /// </summary>
            public bool Done { get; private set; } float Wall => (float)timer.Elapsed.TotalSeconds;
            public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, Report r, string summary, Action<string> capture, Action refresh) { this.game = game; this.legacy = legacy; this.journal = journal; this.dig = dig; this.trail = trail; this.r = r; this.summary = summary; this.capture = capture; this.refresh = refresh; }
            /// <summary>
            /// Records the baseline, checks that the profile matches the expected earned state,
            /// selects the optional event as off and only then subscribes the handlers. Events
            /// raised during this setup, including the event selection, are therefore not counted.
            /// </summary>
            public void Begin()
            {
                // Raw state JSON and the sword level are kept for the report; the sword level must
                // still be 10 at completion.
                var s = game.State; r.initialStateJson = JsonUtility.ToJson(s); r.initialStageMask = Mask(); r.initialSwordLevel = game.Level("sword");
                // The chronicle is read from disk, not from memory, so the receipts are the stored
                // ones; later victory checks diff against this list.
                r.initialChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); var fullChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(r.initialChronicleJson); r.initialVictoryReceipts = new List<string>(fullChronicle.victoryReceipts);
                // 32767 is bits 0 to 14 set, which is what Mask returns when stages 1 to 15 are
                // completed and no others; the receipt checks need fifteen distinct 32-hex-digit
                // GUIDs.
                r.sourceBaselineMatched = game.IsJourney && !game.JourneyIntroPending && s.journeyIntroVersion == 2 && s.playerLevel == 13 && s.maxStageUnlocked == 16
                    && Mask() == 32767 && legacy.CompletedStages == 15 && legacy.TotalVictories == 15 && r.initialVictoryReceipts.Count == 15 && r.initialVictoryReceipts.Distinct().Count() == 15 && Math.Abs(s.coins - 17080.5) < .001 && s.bossTokens == 188 && r.initialVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && game.Level("sword") == 10;
                // Besides the baseline, a missing CombatTick or a profile already in combat, in a
                // pending choice or in auto combat stops the run here.
                Require(r.sourceBaselineMatched && tick != null && !s.inCombat && !s.pendingCombatChoice && !s.autoCombat.active, "verified earned101 baseline");
                // Captures the journal as copied records, raw file text and a SHA-256 of the file
                // bytes, which Finish and Reload compare against.
                r.initialJournal = CopyJournal(); r.initialJournalRows = r.initialJournal.Count; r.initialJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.initialJournalSha256 = JournalHash();
                r.journalInitialReady = JournalReady(); Require(r.journalInitialReady && r.initialJournalRows == 20, "native Journal100 Ready/clean twenty-row earned101 collection");
                // The biome and mode rights must already exist, and Apex must not be unlocked yet,
                // so a later unlock can be credited to the Stage 20 win.
                r.starMarshRightPreserved = game.CanAccessBiome("starMarsh"); r.frenzyRightPreserved = legacy.IsModeUnlocked("frenzy"); Require(r.starMarshRightPreserved && r.frenzyRightPreserved && !legacy.ApexUnlocked, "earned13/15 rights retained, Stage20 Apex absent at earned101 baseline");
                // Requires the excavation to be untouched and without any save file; the same
                // check is repeated at checkpoint and after reload.
                r.excavationInitialFresh = DigFresh(); Require(r.excavationInitialFresh, "native Dig102 Fresh with no Board file/fixture");
                ObserveApex("initial-earned101");
                // The pending offer is frozen as JSON here; Finish requires the same string, so
                // any claim or recalculation during play fails the run.
                r.initialPendingOfflineCoins = s.pendingOfflineCoins; r.initialPendingOfflineXP = s.pendingOfflineXP; r.initialOfflineOfferJson = OfflineOffer(s);
                // Fixes the arena size that Steer uses for its edge margin.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                // The selection is recorded as an action receipt like any purchase, with the
                // native return value as accepted.
                var d = Receipt("EncounterSelection", "off"); d.eligible = true; d.detail = "native off selection; earned101 optional event stays off"; d.accepted = game.SetEncounterEvent("off"); Complete(d);
                r.eventOffSelected = d.accepted && game.SelectedEncounterEventId == "off"; Require(r.eventOffSelected, "native explicit optional-event off selection");
                // Seeds the set with every biome already accessible so none of them is reported as
                // newly unlocked.
                foreach (var p in PortBiomes.Profiles) if (game.CanAccessBiome(p.id)) knownBiomes.Add(p.id);
                // nextHub = 1 makes the first hub pass and stage start wait until one wall second
                // has passed.
                game.CombatEvent += Combat; game.CreatureEvent += Creature; game.Notice += Notice; active = true; timer.Start(); priorRealtime = Time.realtimeSinceStartup; nextHub = 1;
            }
            /// <summary>
            /// One service pass per rendered frame. Ticks the services, runs combat or the hub,
            /// then records a frame receipt and health checks. Run calls it only after a yield, so
            /// it never shares a frame with Begin.
            /// </summary>
            public void Step()
            {
                // Checked first, so the final frame does no partial work; this exit sets no error,
                // so Finish and Reload still run.
                if (Wall >= Budget) { r.outcome = "budget-limited"; r.budgetLimited = true; Done = true; return; }
                // The game's own Update must be off and time unscaled, otherwise combat would
                // advance twice or at a different rate than the reflected tick.
                Require(!game.enabled && Mathf.Approximately(Time.timeScale, 1), "clock ownership");
                // Two calls in the same frame would double-tick every service, so the second one
                // throws.
                Require(r.lastServiceFrame != Time.frameCount, "one service pass per rendered frame");
                // maxFrameWallGap measures real time between calls, and maxRawFrameDelta keeps the
                // unclamped Unity delta for the report.
                r.lastServiceFrame = Time.frameCount; r.frames++; float realNow = Time.realtimeSinceStartup; r.maxFrameWallGap = Mathf.Max(r.maxFrameWallGap, realNow - priorRealtime); priorRealtime = realNow; r.maxRawFrameDelta = Mathf.Max(r.maxRawFrameDelta, Time.deltaTime);
                // The clamp bounds one tick: a 0.25 s frame counts as clamped and advances combat
                // and the trail by only 0.1 s.
                if (Time.deltaTime > .1f) r.clampedFrames++;
                float dt = Mathf.Min(Time.deltaTime, .1f); Require(dt > 0 && !float.IsNaN(dt) && !float.IsInfinity(dt), "actual bounded delta");
                // The chronicle gets the unclamped unscaled delta while the trail gets the clamped
                // one; chronicleTicks counts passes and must equal frames in Reload.
                legacy.Tick(Time.unscaledDeltaTime); journal.Tick(); trail.Tick(dt); r.chronicleTicks++;
                // In combat the bot steers, casts and ticks; out of combat a pending victory is
                // committed first, and only when none is pending and nextHub has passed does the
                // hub policy run and a new stage start.
                if (game.State.inCombat)
                {
                    // Movement and casts happen before the tick; a cast can end combat, so the
                    // tick is guarded by a fresh combat check.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        // A second core tick in one frame throws; lastCoreFrame is also read by
                        // the frame receipt to mark this frame as ticked.
                        Require(r.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame"); r.lastCoreFrame = Time.frameCount; r.coreTicks++;
                        // The charge count and whether the guard outlasts this delta are read
                        // before the tick, so only charges spent during this tick are counted as
                        // drained.
                        int before = game.State.echoGuardCharges; bool echo = game.State.echoGuardTimer > dt; tickArgs[0] = dt; tick.Invoke(game, tickArgs); r.coreSeconds += dt;
                        if (run != null) run.coreSeconds += dt;
                        int drained = echo ? Math.Max(0, before - game.State.echoGuardCharges) : 0;
                        // Each drained charge lowers every predicted due time by 1 + 0.1 × max(1,
                        // level). At level 3, two charges take 2 × 1.3 = 2.6 s off; at level 0 one
                        // charge still counts 1.1 s.
                        if (drained > 0) { float reduction = drained * (1 + .1f * Math.Max(1, game.Level("echoGuard"))); foreach (var k in due.Keys.ToArray()) due[k] -= reduction; Stamp("EchoGuardReduction", reduction.ToString("0.000")); }
                    }
                    // Re-checked after the tick: if combat ended this frame, EndStage closes the
                    // run, otherwise cooldowns are sampled.
                    if (game.State.inCombat)
                    {
                        SampleCooldowns();
                        // Capture keeps names unique, so this screenshot is taken once, on the
                        // first stage 16 frame with at least one second of combat.
                        if (game.State.currentStageLevel == 16 && game.State.combatTimer >= 1)
                            Capture("103-00-stage16-combat.png");
                    }
                    else
                        EndStage();
                }
                else if (legacy.HasPendingVictory) Require(legacy.TryCommitPendingVictory(), "pending victory commit");
                else if (Wall >= nextHub) { HubPolicy(); StartStage(); }
                // Recomputed every frame; either speed upgrade above level 1 stops the run.
                r.stageMask = Mask(); r.speedCapsPreserved = game.Level("attackSpeed") <= 1 && game.Level("projectileSpeed") <= 1; Require(r.speedCapsPreserved, "shop speed caps");
                // Frame receipts let Reload prove one receipt per frame, one core tick per ticked
                // frame, and that Apex never charged.
                r.frameReceipts.Add(new FrameReceipt { apexCharge = game.ApexCharge, apexRemaining = game.ApexRemaining, apexUnlocked = legacy.ApexUnlocked, canApex = game.CanApex, apexActive = game.ApexActive, coreTick = r.lastCoreFrame == Time.frameCount, inCombatAfter = game.State.inCombat, frame = Time.frameCount, wall = Wall, dt = dt, stage = game.State.currentStageLevel, mask = r.stageMask, eventProgress = game.EncounterProgress, livingEnemies = game.State.enemies.Count(e => e.health > 0), health = game.State.currentHealth, x = game.State.player.x, y = game.State.player.y, eventSeconds = game.EncounterSecondsLeft, eventMarker = game.EncounterMarkerActive, eventComplete = game.EncounterCompleted });
                refresh?.Invoke();
                // nextReport starts at 0, so the first Step writes a progress summary, then one
                // roughly every 30 wall seconds.
                if (Wall >= nextReport) { nextReport = Wall + 30; r.wallSeconds = Wall; File.WriteAllText(summary, JsonUtility.ToJson(r, true)); Debug.Log("PORT_CAMPAIGN_AUDIT103_PROGRESS: wall=" + Wall.ToString("0") + " stage=" + game.State.currentStageLevel + " mask=" + r.stageMask + " wins=" + r.stageVictories + " event=" + game.EncounterProgress); }
                // Any recorded save failure, a chronicle save problem, or a journal that can no
                // longer observe or save ends the session on this frame.
                Require(r.saveFailures == 0 && string.IsNullOrEmpty(legacy.SaveProblem) && journal.StorageState == PortJournalStorageState.Ready && journal.CanObserve && journal.CanSave, "native save/Chronicle/Journal100 health");
            }
            /// <summary>
            /// Out-of-combat spending. Claims achievements, picks a class if none is set, buys shop
            /// items by the highest utility per coin, recruits allies and unlocks level-gated
            /// skills, claiming again between groups.
            /// </summary>
            void HubPolicy()
            {
                // ClaimReady runs between each group of transactions, so anything that has become
                // claimable is taken before the next group spends.
                Require(!game.State.inCombat, "hub-only transactions"); ClaimReady();
                // The sword must stay at the baseline level 10; a change from any source ends the
                // run.
                Require(game.Level("sword") == 10, "preserve source native sword10; no repeated free funding"); ClaimReady();
                // Only when the Classes feature is available and no class is set; warrior is
                // always the choice, so CastSkills' ultimate is warriorwhirlwind after this.
                if (game.Access(PortJourneyFeature.Classes).Available && string.IsNullOrEmpty(game.State.currentClass))
                { var d = Receipt("Class", "warrior"); d.eligible = true; d.accepted = game.SelectClass("warrior"); Complete(d); Require(d.accepted, "native available class selection"); r.classSelections++; }
                // Each loop buys one item; 96 caps the purchases per hub pass, and the loop ends
                // sooner when nothing qualifies.
                for (int guard = 0; guard < 96; guard++)
                {
                    // bestValue starts at 0, so only items with positive utility per coin can be
                    // chosen.
                    PortDef best = null; double bestValue = 0;
                    foreach (var group in ShopGroups) foreach (var d in group)
                    {
                        // Ids containing Spawn or Shiny, or starting with movementClicks, are
                        // never bought.
                        if (d.id.Contains("Spawn") || d.id.Contains("Shiny") || d.id.StartsWith("movementClicks", StringComparison.OrdinalIgnoreCase)) continue;
                        if ((d.id == "attackSpeed" || d.id == "projectileSpeed") && game.Level(d.id) >= 1) continue;
                        // Value is utility divided by at least 1: a weapon with baseDamage 40 at
                        // cost 200 scores 0.2, and one costing 0.5 scores 40.
                        double cost = game.Cost(d.id), value = CombatUtility(d) / Math.Max(1, cost);
                        // Free items are excluded by cost > 0; visibility, unlock and
                        // affordability are all required, and CanBuy is evaluated last.
                        if (cost > 0 && value > bestValue && game.IsVisible(d.id) && game.IsUnlocked(d.id) && game.CanBuy(d.id)) { best = d; bestValue = value; }
                    }
                    // Buy throws if the native purchase is refused, so a selected item that cannot
                    // be bought ends the session.
                    if (best == null) break; Buy(best.id);
                }
                ClaimReady();
                // Only unowned allies that CanBuy allows; each must rise one level, cost exactly
                // its bossTokenCost in tokens and its baseCost in prestige, and leave coins
                // unchanged.
                foreach (var d in PortCatalog.Allies) if (game.Level(d.id) == 0 && game.CanBuy(d.id))
                    { var a = Receipt("Ally", d.id); a.eligible = true; a.cost = game.Cost(d.id); a.accepted = game.BuyAlly(d.id); Complete(a); Require(a.accepted && a.afterLevel == a.beforeLevel + 1 && Math.Abs(a.tokensBefore - a.tokensAfter - d.bossTokenCost) < .001 && Math.Abs(a.prestigeBefore - a.prestigeAfter - d.baseCost) < .001 && Math.Abs(a.coinsBefore - a.coinsAfter) < .001, "native eligible ally purchase/currency delta " + d.id); r.allyBuys++; }
                ClaimReady();
                // Unlocks every skill whose unlockLevel the player has reached and that is not yet
                // unlocked, only when the Skills feature is available; a refusal throws.
                if (game.Access(PortJourneyFeature.Skills).Available) foreach (var d in PortCatalog.Skills) if (game.State.playerLevel >= d.unlockLevel && !game.IsSkillUnlocked(d.id))
                    { var a = Receipt("SkillUnlock", d.id); a.eligible = true; a.accepted = game.UnlockSkill(d.id); Complete(a); Require(a.accepted, "native level-gated skill unlock"); }
                Require(game.SelectedEncounterEventId == "off", "optional event remains off");
            }
            /// <summary>
            /// Scoring heuristic for HubPolicy, not a native value. For example, maxHealth with
            /// effect 50 scores 6. critChance with toolDamage 20 and critMultiplier 1.5 scores
            /// effect × 20, because max(1, 0.5) is 1.
            /// </summary>
            double CombatUtility(PortDef d)
            {
                // Weapons are checked first, so a weapon whose id matches a later rule still
                // scores its baseDamage.
                if (d.category == "weapon") return d.baseDamage;
                if (d.id.StartsWith("damageBoost", StringComparison.OrdinalIgnoreCase)) return d.effect * game.State.toolDamage;
                if (d.id.StartsWith("maxHealth", StringComparison.OrdinalIgnoreCase)) return d.effect * .12;
                if (d.id.StartsWith("critChance", StringComparison.OrdinalIgnoreCase)) return d.effect * game.State.toolDamage * Math.Max(1f, game.State.critMultiplier - 1);
                if (d.id.StartsWith("critDamage", StringComparison.OrdinalIgnoreCase)) return d.effect * game.State.toolDamage * game.State.critChance;
                // Fixed scores for three ids; prefix rules above take precedence over these.
                if (d.id == "ironSkin") return 18; if (d.id == "battleHardened") return 30; if (d.id == "warriorwhirlwind") return 45;
                if (d.id == "cleaveMastery" || d.id == "advancedCleave") return game.State.toolDamage * .25; if (d.id == "crushingBlows") return game.State.toolDamage * .15;
                if (d.id == "heavySwing" || d.id == "lastStand") return game.State.toolDamage * .08;
                if (d.id.StartsWith("chainDamage", StringComparison.OrdinalIgnoreCase) || d.id.StartsWith("pierceChance", StringComparison.OrdinalIgnoreCase) || d.id.StartsWith("explosion", StringComparison.OrdinalIgnoreCase)) return game.State.toolDamage * d.effect * .5;
                // Economy upgrades score 8 × effect, independent of current damage.
                if (d.id.StartsWith("xpBoost", StringComparison.OrdinalIgnoreCase) || d.id.StartsWith("coinMultiplier", StringComparison.OrdinalIgnoreCase)) return 8 * d.effect;
                if (d.id == "attackSpeed" || d.id == "projectileSpeed") return 2;
                // Anything unmatched scores 1, so it can still be bought when nothing scores
                // higher per coin.
                return 1;
            }
            /// <summary>
            /// The local receipt is named r and shadows the report field, which is why the counter
            /// uses this.r; each achievement needs level 0 and progress at or above its
            /// unlockLevel, and a refused claim throws.
            /// </summary>
            void ClaimReady() { foreach (var d in PortCatalog.Achievements) if (game.Level(d.id) == 0 && game.AchievementProgress(d.id) >= d.unlockLevel)
                    { var r = Receipt("Achievement", d.id); r.eligible = true; r.detail = "progress=" + game.AchievementProgress(d.id) + " threshold=" + d.unlockLevel; r.accepted = game.ClaimAchievement(d.id); Complete(r); Require(r.accepted, "native eligible achievement claim"); this.r.achievementClaims++; } }
            /// <summary>
            /// Records the selection reason and native price, then requires exactly one level
            /// gained and coins reduced by exactly the recorded cost.
            /// </summary>
            void Buy(string id)
            {
                // The detail string stores the same utility and per-coin value HubPolicy used to
                // choose the item.
                var action = Receipt("Purchase", id); action.eligible = game.CanBuy(id); action.cost = game.Cost(id); action.detail = "native combat utility=" + CombatUtility(PortCatalog.Find(id)).ToString("0.000") + " per coin=" + (CombatUtility(PortCatalog.Find(id)) / Math.Max(1, action.cost)).ToString("0.000000");
                // BuyNode is not called when CanBuy is false. A refusal increments failedPurchases
                // and throws, and completion requires that counter to stay zero.
                action.accepted = action.eligible && game.BuyNode(id); Complete(action); if (!action.accepted) { r.failedPurchases++; throw new InvalidOperationException("Campaign103 selected purchase rejected " + id); }
                // A 0.001 tolerance absorbs floating error in coins; any larger gap between the
                // coin drop and the price fails.
                Require(action.afterLevel == action.beforeLevel + 1 && Math.Abs(action.coinsBefore - action.coinsAfter - action.cost) < .001, "native purchase level/currency delta");
                // Zero-cost purchases are counted separately, and completion requires none.
                if (action.cost == 0) r.zeroCostPurchases++; else r.paidPurchases++;
            }
            /// <summary>
            /// Captures context and before-values. beforeLevel uses Level(id) for every kind,
            /// including non-upgrade ids such as the event selection.
            /// </summary>
            PortCampaignAudit103Probe.ActionReceipt Receipt(string kind, string id)
            { return new PortCampaignAudit103Probe.ActionReceipt { kind = kind, id = id, frame = Time.frameCount, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, level = game.State.playerLevel, stageMask = Mask(), beforeLevel = game.Level(id), coinsBefore = game.State.coins, tokensBefore = game.State.bossTokens, prestigeBefore = game.State.prestigePoints, healthBefore = game.State.currentHealth }; }
            /// <summary>
            /// Reads the after-values with the same getters as Receipt, so each delta check
            /// compares like with like.
            /// </summary>
            void Complete(PortCampaignAudit103Probe.ActionReceipt a)
            { a.afterLevel = game.Level(a.id); a.coinsAfter = game.State.coins; a.tokensAfter = game.State.bossTokens; a.prestigeAfter = game.State.prestigePoints; a.healthAfter = game.State.currentHealth; r.actions.Add(a); }
            /// <summary>
            /// Starts the lowest uncompleted stage from 16 to 20 in standard mode, jungle biome and
            /// standard expedition, taking the first offered buff if a choice is pending.
            /// </summary>
            void StartStage()
            {
                // With 16 and 17 completed the scan stops at 18; a lost stage stays uncompleted,
                // so the next hub retries it.
                int stage = 16; while (stage <= 20 && legacy.HasCompletedStage(stage)) stage++;
                // Stage 21 means 16 to 20 are all completed: the goal is reached without entering
                // combat.
                if (stage == 21) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; return; }
                Require(stage >= 16 && stage <= 20 && !legacy.HasCompletedStage(stage), "only new lowest uncompleted frontier16..20");
                Require(stage <= game.State.maxStageUnlocked, "frontier is natively unlocked");
                // The calls run in order and stop at the first false one, so a later setting is
                // never applied after a refused earlier one; any refusal throws.
                Require(legacy.SelectMode("standard") && game.SetBiome("jungle") && game.SetExpedition("standard") && game.SelectStage(stage) && game.StartCombat(), "native frontier selection/start");
                // Always the first offered buff, with no scoring.
                if (game.State.pendingCombatChoice) Require(game.ChooseCombatBuff(game.BuffChoiceIds[0]), "native offered buff");
                Require(game.State.inCombat, "native combat entered");
                // A new run per attempt; boss is reset so Steer and CastSkills never target an
                // enemy from an earlier hunt.
                run = new StageRun { stage = stage, startLevel = game.State.playerLevel, startWall = Wall, startMask = Mask(), eventAttempt = false }; r.stages.Add(run); boss = null; r.highestStageEntered = Math.Max(r.highestStageEntered, stage);
                ObserveApex("stage-started-" + stage);
                Stamp("StageStarted", "stage=" + stage + " event=off"); refresh?.Invoke();
            }
            /// <summary>
            /// Closes the current run once combat has ended, settles the chronicle, verifies a
            /// victory against the stored receipts, and decides whether the goal is reached.
            /// </summary>
            void EndStage()
            {
                // Outcome precedence is victory, then death, then NativeExit for any other end,
                // such as the exit in Finish.
                if (run == null) return; run.endWall = Wall; run.endLevel = game.State.playerLevel; run.endHealth = game.State.currentHealth; run.kills = game.State.combatKills; run.outcome = run.victory ? "BossVictory" : (run.death ? "Death" : "NativeExit");
                // The pending victory is committed before the mask is read, so endMask includes a
                // stage won in this run.
                Require(legacy.TryCommitPendingVictory(), "native stage settlement"); run.endMask = Mask();
                if (run.victory)
                {
                    Require(run.bossSpawned && run.bossKilled && legacy.HasCompletedStage(run.stage), "native boss kill and stored distinct-stage receipt");
                    // New receipts are the stored ones minus the initial and already-credited
                    // ones: with 15 initial and none credited yet, the first win must leave
                    // exactly one extra GUID.
                    var after = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(game.ProfileSavePath + ".chronicle.json"));
                    string[] added = after.victoryReceipts.Except(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)).ToArray();
                    Require(added.Length == 1 && Guid.TryParseExact(added[0], "N", out _), "exactly one new stored native GUID victory receipt"); run.storedVictoryReceipt = added[0]; r.newVictoryReceipts.Add(added[0]);
                }
                // Clearing the predictions stops cooldown samples from spanning hunts;
                // nextCooldown = Wall lets the next hunt sample on its first combat frame.
                due.Clear(); castAt.Clear(); nextCooldown = Wall; Stamp("StageEnded", run.outcome + " mask=" + run.endMask); refresh?.Invoke();
                ObserveApex("stage-ended-" + run.stage);
                if (run.victory && run.stage == 18) Capture("103-01-stage18-earned.png");
                if (run.victory && run.stage == 20)
                {
                    // Apex must be unlocked once a stored Stage 20 victory exists; nothing charges
                    // or activates it.
                    r.apexRightEarned = legacy.ApexUnlocked; Require(r.apexRightEarned, "native stored Stage20 opens Apex"); Stamp("NativeApex20Right", "unlocked after stored native Stage20; charging requires an already unlocked active hunt, so no activation in strict16..20 continuation"); Capture("103-02-stage20-earned.png");
                }
                // HashSet.Add returns true only for a new id, so each biome is reported once.
                foreach (var p in PortBiomes.Profiles) if (game.CanAccessBiome(p.id) && knownBiomes.Add(p.id)) { r.unlockedBiomes.Add(p.id); Stamp("NativeMapUnlocked", p.id); }
                // 0xFFFFF is bits 0 to 19, that is stages 1 to 20 all completed; bits for stages
                // 21 to 25 are ignored here.
                if ((Mask() & 0xFFFFF) == 0xFFFFF) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; }
                // The next hub pass waits one more wall second after a stage ends.
                run = null; boss = null; nextHub = Wall + 1;
            }
            /// <summary>
            /// Picks one of sixteen directions 22.5 degrees apart by scoring a point 24 units
            /// ahead, then holds that direction with synthetic keyboard movement.
            /// </summary>
            void Steer()
            {
                // eventMove is true only while an encounter marker is active and not completed;
                // with the optional event off it is expected to stay false.
                var hero = new Vector2(game.State.player.x, game.State.player.y); bool eventMove = game.EncounterMarkerActive && !game.EncounterCompleted; Vector2 target = game.EncounterTarget;
                // A living boss is always preferred; otherwise the nearest living enemy by squared
                // distance, or null when none remain.
                var enemy = boss != null && boss.health > 0 ? boss : game.State.enemies.Where(e => e.health > 0).OrderBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
                float best = float.NegativeInfinity; Vector2 dir = Vector2.right;
                for (int i = 0; i < 16; i++)
                {
                    float angle = i * Mathf.PI / 8; var d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); var candidate = hero + d * 24;
                    // Clearance is the smallest edge-to-edge distance from the candidate to any
                    // living enemy, starting from 300; a negative value means the candidate
                    // overlaps one.
                    float wall = 300; foreach (var e in game.State.enemies) if (e.health > 0) wall = Mathf.Min(wall, Vector2.Distance(candidate, new Vector2(e.x, e.y)) - e.radius - game.State.player.radius);
                    // Clearance counts at most 80 and is weighted 1.3 in combat but only 0.45 when
                    // heading for an event marker.
                    float score = Mathf.Min(80, wall) * (eventMove ? .45f : 1.3f);
                    // Points within 35 units of an arena edge lose 1000, which outweighs any other
                    // term.
                    if (candidate.x < 35 || candidate.y < 35 || candidate.x > game.OriginalCanvasWidth - 35 || candidate.y > game.OriginalCanvasHeight - 35) score -= 1000;
                    // Toward a marker, each unit of distance costs 2.5 and overlap costs 120 more.
                    // Against an enemy, the score falls by the gap from a preferred distance,
                    // combined radii + 25 for a boss and 80 otherwise, so a normal enemy 100 away
                    // costs 20; within combined radii + 8 it costs 500.
                    if (eventMove) { score -= Vector2.Distance(candidate, target) * 2.5f; if (wall < 0) score -= 120; }
                    else if (enemy != null) { float d2 = Vector2.Distance(candidate, new Vector2(enemy.x, enemy.y)); score -= Mathf.Abs(d2 - (enemy.isBoss ? enemy.radius + game.State.player.radius + 25 : 80)); if (d2 < enemy.radius + game.State.player.radius + 8) score -= 500; }
                    // best starts at negative infinity, so the first candidate is always taken,
                    // and later ones replace it only when strictly higher.
                    if (score > best) { best = score; dir = d; }
                }
                // A held move is updated in place; only a new hold is stamped, with whether the
                // game accepted it.
                if (game.KeyboardMoving) game.UpdateKeyboardMove(dir);
                else { bool moved = game.BeginKeyboardMove(dir); Stamp("KeyboardHold", moved ? "accepted" : "rejected; no charge or native condition"); }
            }
            /// <summary>
            /// Casts every unlocked skill that is off cooldown, then the class ultimate, and stops
            /// as soon as a cast ends combat.
            /// </summary>
            void CastSkills()
            {
                if (!game.State.inCombat) return;
                // Targets the boss if alive, else the first living enemy in list order, not the
                // nearest; with no living enemy nothing is cast.
                var enemy = boss != null && boss.health > 0 ? boss : game.State.enemies.FirstOrDefault(e => e.health > 0); if (enemy == null) return;
                foreach (var d in PortCatalog.Skills) if (game.IsSkillUnlocked(d.id) && game.SkillCooldownRemaining(d.id) <= .001f)
                {
                    // The heal is held back while health is at least 75% of maximum.
                    if (d.id == "healSkill" && game.State.currentHealth >= game.State.maxHealth * .75f) continue;
                    Cast(d.id, enemy); if (!game.State.inCombat) break;
                }
                // Any class other than warrior or mage, including none, maps to perfectShot.
                string ultimate = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : "perfectShot";
                // The ultimate needs level above 0 in the shop tree rather than a skill unlock.
                if (game.State.inCombat && game.Level(ultimate) > 0 && game.SkillCooldownRemaining(ultimate) <= .001f) Cast(ultimate, enemy);
            }
            /// <summary>
            /// Casts one skill, records the cast, and when the native counter shows it was
            /// accepted, registers its cooldown and requires an immediate second use to be refused.
            /// </summary>
            void Cast(string id, PortEnemy enemy)
            {
                var c = new PortFreshJourneyProbe.SkillCast { id = id, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel, wall = Wall, nativeRealtime = Time.realtimeSinceStartup, cooldownBefore = game.SkillCooldownRemaining(id), recast = previouslyCast.Contains(id) };
                // Acceptance is read from acceptedSkillCasts, which the Combat handler raises on
                // ChronicleSkill during UseSkill. Three targeted skills also need a canvas click
                // on the enemy, only after UseSkill succeeds.
                int before = r.acceptedSkillCasts; c.useAccepted = game.UseSkill(id); if (c.useAccepted && (id == "focusShot" || id == "meteor" || id == "deathMark")) c.targetAccepted = game.CanvasClick(enemy.x, enemy.y);
                c.nativeCastAccepted = r.acceptedSkillCasts > before; c.cooldownAfter = game.SkillCooldownRemaining(id); r.skills.Add(c);
                // Only casts that left a positive cooldown with combat still running are tracked;
                // a cast that ended combat needs no repeat check.
                if (c.nativeCastAccepted && c.cooldownAfter > 0 && game.State.inCombat)
                {
                    // The prediction is anchored to the native post-cast value: a cooldown of 12.4
                    // s cast at realtime 100 is due at 112.4.
                    float realNow = Time.realtimeSinceStartup; due[id] = realNow + c.cooldownAfter; castAt[id] = realNow; previouslyCast.Add(id); int repeatCount = r.acceptedSkillCasts;
                    // A repeat counts as rejected only if UseSkill returns false and the counter
                    // did not move; otherwise the whole session fails.
                    c.immediateRepeatRejected = !game.UseSkill(id) && r.acceptedSkillCasts == repeatCount;
                    if (c.immediateRepeatRejected) r.immediateRepeatRejections++; else throw new InvalidOperationException("Campaign103 immediate cooldown repeat accepted");
                }
            }
            /// <summary>
            /// At most one sampling pass per 0.25 wall seconds, comparing each tracked cooldown
            /// with its prediction.
            /// </summary>
            void SampleCooldowns()
            {
                if (Wall < nextCooldown) return; nextCooldown = Wall + .25f;
                foreach (var p in due)
                {
                    // Expected time never goes below zero. Due 110.0 at now 104.5 expects 5.5; an
                    // actual 5.52 gives error 0.02, within the 0.05 tolerance.
                    float realNow = Time.realtimeSinceStartup; float actual = game.SkillCooldownRemaining(p.Key); float expected = Mathf.Max(0, p.Value - realNow); float error = Mathf.Abs(actual - expected);
                    r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample { id = p.Key, wall = Wall, nativeRealtime = realNow, castRealtime = castAt[p.Key], dueRealtime = p.Value, actualRemaining = actual, expectedRemaining = expected, error = error });
                    // A sample is active if either value is positive; entries stay in due after
                    // expiry and keep producing zero-versus-zero samples until the hunt ends.
                    r.cooldownSampleCount++; if (expected > 0 || actual > 0) r.activeCooldownSamples++;
                    if (error > .05f) r.cooldownMismatches++; else r.validCooldownSamples++;
                    r.cooldownCoverage = r.activeCooldownSamples > 0 ? "active-cooldowns-observed" : "expired-only-samples";
                }
            }
            /// <summary>
            /// Ignored unless active and the enemy is a boss; the boss is stored as the steering
            /// target even when no run is open.
            /// </summary>
            void Creature(PortEnemy e, bool killed) { if (!active || e == null || !e.isBoss) return; boss = e; if (run != null) { run.bossSpawned = true; if (killed) run.bossKilled = true; } Stamp(killed ? "NativeBossKilled" : "NativeBossSpawn", e.name + " hp=" + e.health); }
            /// <summary>
            /// Counts native combat signals: ChronicleSkill is the cast counter Cast reads, and
            /// BossVictory and Death update totals and the open run.
            /// </summary>
            void Combat(string id)
            {
                if (!active) return; if (id == "ChronicleSkill") r.acceptedSkillCasts++; if (id == "Hit") hitSignals++;
                if (id == "BossVictory") { r.stageVictories++; if (run != null) run.victory = true; } if (id == "Death") { r.deaths++; if (run != null) run.death = true; }
                if (id == "BossVictory" || id == "Death") Stamp(id, "native event only");
            }
            /// <summary>
            /// Counts save failures by message prefix; Step then stops the run on the next health
            /// check.
            /// </summary>
            void Notice(string text) { if (text != null && text.StartsWith("Save failed: ", StringComparison.OrdinalIgnoreCase)) r.saveFailures++; }
            /// <summary>
            /// Bit s-1 is set for each completed stage from 1 to 25, so stages 1 to 3 alone give 7.
            /// </summary>
            int Mask() { int m = 0; for (int s = 1; s <= 25; s++) if (legacy.HasCompletedStage(s)) m |= 1 << (s - 1); return m; }
            /// <summary>
            /// Skipped without a callback or when the name was already taken; an eighth distinct
            /// capture is the last allowed, and the view is refreshed before capturing.
            /// </summary>
            void Capture(string name) { if (capture == null || r.captures.Contains(name)) return; Require(r.captures.Count < 8, "capture cap"); refresh?.Invoke(); capture(name); r.captures.Add(name); }
            /// <summary>
            /// Timeline entry with wall time, core seconds, stage and player level at the moment of
            /// the call.
            /// </summary>
            void Stamp(string name, string detail) { r.events.Add(new PortFreshJourneyProbe.Stamp { name = name, detail = detail, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel }); }
            /// <summary>
            /// Settles any open hunt, commits the chronicle, journal and profile, then snapshots
            /// everything that Reload compares against. The saves come before the snapshots, so the
            /// snapshots describe what is on disk.
            /// </summary>
            public void Finish()
            {
                // Reached in combat only after a budget stop; the exit goes through EndStage so
                // the run is closed and settled like any other.
                if (game.State.inCombat) { Stamp("NativeDiagnosticExit", r.outcome); Require(game.ExitCombat(), "native bounded exit"); EndStage(); }
                // The chronicle settles before the journal saves, and both before the profile
                // checkpoint.
                Require(legacy.TryCommitPendingVictory(), "final Chronicle settlement"); Require(journal.TrySave(), "native final Journal100 checkpoint"); r.journalCheckpointReady = JournalReady();
                Require(r.journalCheckpointReady, "Journal100 Ready/Primary/CanSave/no dirty after checkpoint");
                r.excavationCheckpointFresh = DigFresh();
                Require(r.excavationCheckpointFresh, "Dig102 remains legitimate Fresh with no Board writes");
                ObserveApex("final-checkpoint");
                r.checkpointSaved = game.TrySave(); Require(r.checkpointSaved, "final native checkpoint");
                // Round-trips the saved file through PortState and compares it with the in-memory
                // state serialized the same way, so field-level drift between disk and memory
                // fails.
                r.finalProfileFileJson = File.ReadAllText(game.ProfileSavePath); r.profileCheckpointMatchesMemory = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(r.finalProfileFileJson)) == JsonUtility.ToJson(game.State); Require(r.profileCheckpointMatchesMemory, "actual checkpoint Profile bytes realize complete current RAM before reload");
                r.stageMask = Mask(); r.stageRightsMatched = true;
                // Every stage from 1 to 25 must be completed exactly when it was in the initial
                // mask or some run won it, so no stage is gained or lost any other way.
                for (int s = 1; s <= 25; s++) if (legacy.HasCompletedStage(s) != ((r.initialStageMask & (1 << (s - 1))) != 0 || r.stages.Any(x => x.stage == s && x.victory))) r.stageRightsMatched = false;
                r.finalStageMask = r.stageMask; r.finalChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); Capture("103-03-final-hub.png");
                // Compared with the offer frozen in Begin; any change during play fails the run
                // here.
                r.finalOfflineOfferJson = OfflineOffer(game.State); r.offlineOfferPreservedDuringCampaign = r.initialOfflineOfferJson == r.finalOfflineOfferJson; Require(r.offlineOfferPreservedDuringCampaign, "native pending offline offer unchanged during campaign segment");
                r.finalStateJson = JsonUtility.ToJson(game.State); r.selectedClass = game.State.currentClass;
                // Keeps every ally with level above zero, including allies owned before this run.
                r.recruitedIds = game.State.allyUpgrades.Where(a => a.level > 0).Select(a => a.id).ToList();
                // The copied in-memory records, serialized, must equal the records read back from
                // the journal file before any reload happens.
                r.journalBeforeReload = CopyJournal(); r.finalJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.finalJournalSha256 = JournalHash(); r.journalCheckpointRecordsMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload }) == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(r.finalJournalJson)); Require(r.journalCheckpointRecordsMatched, "public ordered journal values already match disk before native reload");
                // New ids are the rows after the original twenty. The original rows must keep
                // their order and ids, and their encounter and defeat counters must not have
                // decreased.
                r.newJournalIds = r.journalBeforeReload.Skip(r.initialJournalRows).Select(a => a.id).ToList(); r.journalSourceRowsPreserved = r.journalBeforeReload.Count >= r.initialJournalRows && r.initialJournal.Select(a => a.id).SequenceEqual(r.journalBeforeReload.Take(r.initialJournalRows).Select(a => a.id)) && r.initialJournal.All(a => r.journalBeforeReload.Any(b => b.id == a.id && b.encounters >= a.encounters && b.defeats >= a.defeats)); Require(r.journalSourceRowsPreserved, "all twenty ordered earned101 source rows preserved with native monotonic counters");
            }
            /// <summary>
            /// Reloads every service from disk through native journey entry and compares the result
            /// with the snapshots from Finish, then computes the completion verdict.
            /// </summary>
            public void Reload()
            {
                // Re-checked so a failed checkpoint cannot be masked by a Load that rebuilds the
                // journal.
                Require(r.journalCheckpointReady && JournalReady(), "Journal100 checkpoint already committed/Ready/Primary/clean before native reload; Load cannot conceal failed checkpoint");
                // Signatures are taken before StartJourney and before each service reloads, so the
                // comparisons measure what the reload changed.
                string chron = ChronicleSignature(), before = JsonUtility.ToJson(dig.State), trailBefore = TrailSignature(); Require(game.StartJourney(), "native final profile reload"); legacy.Load(); journal.Load(); dig.Load(); trail.Load(); r.reloadedStateJson = JsonUtility.ToJson(game.State); r.reloadedProfileFileJson = File.ReadAllText(game.ProfileSavePath); r.profileReloadMatchesMemory = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(r.reloadedProfileFileJson)) == r.reloadedStateJson; Require(r.profileReloadMatchesMemory, "actual reloaded Profile bytes realize complete current RAM");
                r.reloadedOfflineOfferJson = OfflineOffer(game.State);
                // Native journey entry recalculates and may clear an unclaimed pending offer. Since this
                // diagnostic has no ClaimOffline pathway, final identity is observational, not a claim oracle.
                r.offlineOfferIdentityAfterReload = r.finalOfflineOfferJson == r.reloadedOfflineOfferJson;
                r.reloadedChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); Capture("103-04-reload-hub.png");
                r.journalAfterReload = CopyJournal(); r.reloadedJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.reloadedJournalSha256 = JournalHash(); r.journalReloadReady = JournalReady();
                // Needs the same in-memory signature, no pending victory and identical chronicle
                // file text.
                r.chronicleReloadMatched = chron == ChronicleSignature() && !legacy.HasPendingVictory && r.finalChronicleJson == r.reloadedChronicleJson;
                r.excavationReloadMatched = before == JsonUtility.ToJson(dig.State);
                r.fieldTrailReloadMatched = trailBefore == TrailSignature();
                r.journalOrderedReloadMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload }) == JsonUtility.ToJson(new PortJournalSave { records = r.journalAfterReload });
                r.journalBytesReloadMatched = r.finalJournalSha256 == r.reloadedJournalSha256;
                // The journal counts as matched only if it is Ready and every record, byte-hash
                // and source-row check passes.
                r.journalReloadMatched = r.journalReloadReady && r.journalCheckpointRecordsMatched && r.journalOrderedReloadMatched && r.journalBytesReloadMatched && r.journalSourceRowsPreserved;
                r.excavationReloadFresh = DigFresh();
                r.apexRightReloadMatched = legacy.ApexUnlocked == r.apexRightEarned;
                r.rightsReloadMatched = game.CanAccessBiome("starMarsh") == r.starMarshRightPreserved && legacy.IsModeUnlocked("frenzy") == r.frenzyRightPreserved && r.apexRightReloadMatched;
                ObserveApex("reloaded");
                // Distinct accepted ids, sorted ordinally so the lists are stable between runs.
                r.skillIdsActuallyAccepted = r.skills.Where(c => c.nativeCastAccepted).Select(c => c.id).Distinct().OrderBy(id => id, StringComparer.Ordinal).ToList();
                // Catalog skills plus the three ultimates, minus the accepted ones; these are
                // reported only and do not affect completion.
                r.skillIdsNotAccepted = PortCatalog.Skills.Select(d => d.id).Concat(new[] { "warriorwhirlwind", "meteorStorm", "perfectShot" }).Distinct().Except(r.skillIdsActuallyAccepted).OrderBy(id => id, StringComparer.Ordinal).ToList();
                // Normalize zeroes save time, battleArmor and pending offline fields on both
                // sides, so only earned values are compared.
                r.earnedStateReloadMatched = Normalize(r.finalStateJson) == Normalize(r.reloadedStateJson);
                r.offlineClaimActions = r.actions.Count(a => string.Equals(a.kind, "OfflineClaim", StringComparison.OrdinalIgnoreCase) || string.Equals(a.id, "ClaimOffline", StringComparison.OrdinalIgnoreCase));
                // offlineClaimCalls is never incremented in this code, so this reduces to offer
                // preservation, no claim-like receipts and matching earned state.
                r.noOfflineClaim = r.offlineOfferPreservedDuringCampaign && r.offlineClaimCalls == 0 && r.offlineClaimActions == 0 && r.earnedStateReloadMatched;
                r.reloadMatched = r.earnedStateReloadMatched && r.chronicleReloadMatched && r.excavationReloadMatched && r.fieldTrailReloadMatched && r.journalReloadMatched;
                // Requires one receipt per Step with no repeated frame, one chronicle tick per
                // frame, and core-tick receipts matching the core tick count.
                r.frameOwnershipMatched = r.frameReceipts.Count == r.frames && r.frames == r.chronicleTicks && r.frameReceipts.Select(f => f.frame).Distinct().Count() == r.frames && r.frameReceipts.Count(f => f.coreTick) == r.coreTicks;
                int expectedStage = 16; r.frontierOrderMatched = true;
                // expectedStage moves on only after a victory, so a death is followed by the same
                // stage: 16 lost, 16 won, 17 passes; 16 won then 18 does not.
                foreach (var s in r.stages) { if (s.stage != expectedStage || s.stage < 16 || s.stage > 20) r.frontierOrderMatched = false; if (s.victory) expectedStage++; }
                // Stored receipts must be the initial list followed by the new ones in order, and
                // the victory total must be the baseline 15 plus this run's wins.
                var finalChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(r.reloadedChronicleJson); r.nativeVictoryReceiptsMatched = finalChronicle.victoryReceipts.SequenceEqual(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)) && finalChronicle.victories == 15 + r.stageVictories && r.stages.Count(s => s.victory) == r.stageVictories && r.stages.Where(s => s.victory).All(s => s.bossSpawned && s.bossKilled && !string.IsNullOrEmpty(s.storedVictoryReceipt)) && r.skills.Count(s => s.nativeCastAccepted) == r.acceptedSkillCasts;
                // Every frame receipt and every snapshot must show Apex neither ready nor active,
                // with zero charge and zero remaining.
                r.apexPreconditionsObserved = r.apexActivationCalls == 0 && r.frameReceipts.All(f => !f.canApex && !f.apexActive && f.apexCharge == 0 && f.apexRemaining == 0) && r.apexObservations.All(a => !a.canActivate && !a.active && a.charge == 0 && a.remaining == 0);
                r.wallSeconds = Wall;
                // Ending by goal additionally needs accepted casts, active cooldown samples and
                // the Apex right; ending by budget does not, but the session must have ended by
                // one of the two.
                r.completed = r.profileCheckpointMatchesMemory && r.profileReloadMatchesMemory && r.apexPreconditionsObserved && r.excavationInitialFresh && r.excavationCheckpointFresh && r.excavationReloadFresh && r.rightsReloadMatched && r.journalInitialReady && r.journalCheckpointReady
                    && r.frameOwnershipMatched && r.frontierOrderMatched && r.nativeVictoryReceiptsMatched
                    && (!r.goalReached || (r.acceptedSkillCasts > 0 && r.activeCooldownSamples > 0 && r.apexRightEarned)) && r.sourceBaselineMatched && r.eventOffSelected && r.noOfflineClaim && r.zeroCostPurchases == 0 && game.Level("sword") == 10
                    && r.newVictoryReceipts.Count == r.stageVictories && r.newVictoryReceipts.Distinct().Count() == r.newVictoryReceipts.Count
                    && r.failedPurchases == 0 && r.saveFailures == 0 && r.cooldownMismatches == 0 && r.stageRightsMatched && r.checkpointSaved && r.reloadMatched
                    && r.speedCapsPreserved && (r.goalReached || r.budgetLimited);
                Require(r.completed, "campaign continuation integrity (goal remains separate from valid budget termination)");
            }
            /// <summary>
            /// Fresh means the default view with saving and board changes allowed, no trail use, no
            /// pending sync, no run id, and neither excavation file nor its backup on disk.
            /// </summary>
            bool DigFresh() => dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == PortDigViewSource.Default && dig.CanSave && dig.CanMutateBoard && !dig.CanUseForTrail && !dig.HasPendingSync && string.IsNullOrEmpty(dig.State.runId) && !File.Exists(game.ProfileSavePath + ".excavation.json") && !File.Exists(game.ProfileSavePath + ".excavation.json.bak");
            void ObserveApex(string name) { r.apexObservations.Add(new ApexObservation { name = name, frame = Time.frameCount, stage = game.State.currentStageLevel, wall = Wall, unlocked = legacy.ApexUnlocked, inCombat = game.State.inCombat, canActivate = game.CanApex, active = game.ApexActive, charge = game.ApexCharge, remaining = game.ApexRemaining }); }
            /// <summary>
            /// Uppercase hex SHA-256 of the journal file bytes, with dashes removed.
            /// </summary>
            string JournalHash() { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(game.ProfileSavePath + ".journal.json"))).Replace("-", ""); }
            bool JournalReady() => journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            /// <summary>
            /// Joins the completion mask and chronicle totals and selections into one string, so
            /// one equality covers all of them.
            /// </summary>
            string ChronicleSignature() => Mask() + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic;
            string TrailSignature() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HintRow + "|" + trail.HintBoardId + "|" + trail.HintReceipt;
            /// <summary>
            /// Builds new record objects with three fields, so later journal updates do not alter a
            /// stored snapshot.
            /// </summary>
            List<PortCreatureRecord> CopyJournal() => journal.Records.Select(a => new PortCreatureRecord { id = a.id, encounters = a.encounters, defeats = a.defeats }).ToList();
            static string OfflineOffer(PortState s) => JsonUtility.ToJson(new OfflineOfferReceipt { seconds = s.pendingOfflineSeconds, kills = s.pendingOfflineKills, coins = s.pendingOfflineCoins, xp = s.pendingOfflineXP, crystals = s.pendingCrystalShards, dark = s.pendingDarkEssence, runes = s.pendingAncientRunes, souls = s.pendingSoulFragments, orbs = s.pendingDivineOrbs });
            /// <summary>
            /// Zeroes the fields excluded from the earned-state comparison and re-serializes; every
            /// other field must match exactly.
            /// </summary>
            internal static string Normalize(string json) { var s = JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks = 0; s.battleArmor = 0; s.pendingOfflineSeconds = 0; s.pendingOfflineCoins = s.pendingOfflineXP = 0; s.pendingOfflineKills = 0; s.pendingCrystalShards = s.pendingDarkEssence = s.pendingAncientRunes = s.pendingSoulFragments = s.pendingDivineOrbs = 0; return JsonUtility.ToJson(s); }
            /// <summary>
            /// Exceptions from the reflected CombatTick arrive wrapped in
            /// TargetInvocationException, so the inner one is reported; Done is set so Run leaves
            /// its loop.
            /// </summary>
            public void Fail(Exception e) { var x = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e; r.error = x.GetType().Name + ": " + x.Message; r.outcome = "diagnostic-error"; r.wallSeconds = Wall; Done = true; }
            /// <summary>
            /// Unhooks the handlers and releases any held keyboard move; active = false also mutes
            /// handlers that could still fire.
            /// </summary>
            public void Dispose() { active = false; game.CombatEvent -= Combat; game.CreatureEvent -= Creature; game.Notice -= Notice; game.EndKeyboardMove(); timer.Stop(); }
            /// <summary>
            /// Single failure path: every broken rule becomes an InvalidOperationException whose
            /// message names the rule.
            /// </summary>
            static void Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("Campaign103: " + why); }
        }
        /// <summary>
        /// Coroutine driver. Requires a disabled game with its own chronicle bound, refuses to
        /// overwrite a summary, and runs the session phases with yields between them.
        /// </summary>
        public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, string output, Action<string> capture, Action refreshView)
        {
            // game.enabled must be false because Step requires a disabled Core; the chronicle
            // passed in must be the game's own instance.
            if (game == null || legacy == null || journal == null || dig == null || trail == null || game.enabled || game.LegacyJourney != legacy) throw new InvalidOperationException("Campaign103 requires disabled isolated Core and five bound services.");
            // An existing summary is never overwritten; a new output folder is needed for each
            // run.
            string summary = Path.Combine(output, "campaign-audit103-summary.json"); if (File.Exists(summary)) throw new IOException("Campaign103 summary overwrite refused.");
            var r = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = Application.unityVersion, profile = game.ProfileSavePath, output = Path.GetFullPath(output) }; var session = new Session(game, legacy, journal, dig, trail, r, summary, capture, refreshView);
            try
            {
                // A failure in Begin sets Done, so the loop never steps and Finish and Reload are
                // skipped because an error is set.
                try { session.Begin(); } catch (Exception e) { session.Fail(e); }
                // The yield comes before each Step, so Step runs on a new frame each time, and any
                // exception ends the loop through Fail.
                while (!session.Done) { yield return null; try { session.Step(); } catch (Exception e) { session.Fail(e); } }
                // Waits for the end of the current frame and one more frame before checkpointing,
                // so the last step's frame completes first.
                yield return new WaitForEndOfFrame(); yield return null;
                if (string.IsNullOrEmpty(r.error)) try { session.Finish(); } catch (Exception e) { session.Fail(e); }
                yield return new WaitForEndOfFrame(); yield return null;
                if (string.IsNullOrEmpty(r.error)) try { session.Reload(); } catch (Exception e) { session.Fail(e); }
            }
            finally { session.Dispose(); File.WriteAllText(summary, JsonUtility.ToJson(r, true)); }
            // Thrown after the finally block, so the summary already exists when the coroutine
            // reports failure.
            if (!r.completed) throw new InvalidOperationException("Campaign103 diagnostic failed: " + r.error);
            Debug.Log("PORT_CAMPAIGN_AUDIT103_DIAGNOSTIC: outcome=" + r.outcome + " mask=" + r.stageMask + " wins=" + r.stageVictories + " wall=" + r.wallSeconds);
        }
    }
}
