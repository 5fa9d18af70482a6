/*
 * Runs a bounded, automated campaign continuation as a Unity coroutine and writes everything it
 * observes into one Report. Run checks the bound services and then drives a Session through a
 * fixed order: Begin once, Step once per yielded frame until Done, then Finish and Reload on later
 * frames. While Step runs, PortGame stays disabled and its private CombatTick is invoked through
 * reflection, so the session alone advances combat time. Hub purchases, stage starts, steering and
 * skill casts go through the game's public methods, and each result is checked against expected
 * deltas. Any failed requirement throws; the throw is turned into Fail, which records the error
 * and ends the loop.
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
    public static class PortCampaignAudit101Probe
    {
        /// <summary>
        /// Stopwatch wall-second limit, checked at the top of every Step; reaching it ends the
        /// session with outcome "budget-limited", which counts as a valid end and not as an error.
        /// </summary>
        private const float Budget = 720f;
        /// <summary>
        /// Used only to look up the non-public instance CombatTick method; if the lookup finds
        /// nothing, tick is null and the baseline Require in Begin fails.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// HubPolicy scans these groups in this order; because a candidate replaces the current
        /// choice only on a strictly greater per-coin score, ties keep the first candidate met.
        /// </summary>
        private static readonly PortDef[][] ShopGroups = { PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.ClassWeapons, PortCatalog.ClassSkills };

        /// <summary>
        /// One hub transaction. Receipt fills the identity and "before" fields, and Complete fills
        /// the "after" fields once the native call has run, so checks such as coinsBefore -
        /// coinsAfter == cost can be made on a single record.
        /// </summary>
        [Serializable] public sealed class ActionReceipt { public string kind; public string id; public string detail; public int frame; public int stage; public int level; public int beforeLevel; public int afterLevel; public int stageMask; public float wall; public float core; public float healthBefore; public float healthAfter; public double cost; public double coinsBefore; public double coinsAfter; public double tokensBefore; public double tokensAfter; public double prestigeBefore; public double prestigeAfter; public bool eligible; public bool accepted; }
        /// <summary>
        /// One attempt at a frontier stage, opened by StartStage and closed by EndStage. The
        /// victory and death flags come from the Combat handler, and bossSpawned and bossKilled
        /// come from the Creature handler.
        /// </summary>
        [Serializable] public sealed class StageRun { public int stage; public int startLevel; public int endLevel; public int kills; public int startMask; public int endMask; public float startWall; public float endWall; public float coreSeconds; public float endHealth; public bool eventAttempt; public bool victory; public bool death; public bool bossSpawned; public bool bossKilled; public string outcome; public string storedVictoryReceipt; }
        /// <summary>
        /// One record per Step that gets past the guards. coreTick is true only when that same
        /// frame ran CombatTick, which lets Reload check frame ownership by counting.
        /// </summary>
        [Serializable] public sealed class FrameReceipt { public int frame; public int stage; public int mask; public int eventProgress; public int livingEnemies; public float wall; public float dt; public float health; public float x; public float y; public float eventSeconds; public bool eventMarker; public bool eventComplete; public bool coreTick; public bool inCombatAfter; }
        /// <summary>
        /// Snapshot of the pending offline rewards, serialized to JSON so that comparing two
        /// strings answers whether the offer is identical.
        /// </summary>
        [Serializable] public sealed class OfflineOfferReceipt { public float seconds; public int kills; public double coins; public double xp; public double crystals; public double dark; public double runes; public double souls; public double orbs; }
        [Serializable] public sealed class EventReceipt { public int frame; public int stage; public int stageMask; public int beforeProgress; public int afterProgress; public int hitSignals; public float wall; public float core; public float x; public float y; public float targetX; public float targetY; public float secondsBefore; public float healthBeforeCoreTick; public float healthAfterCoreTick; public float maximumHealth; public float expectedCappedHeal; public float observedNetHealth; public bool completed; public bool capped; public string healthMeasurement; }
        /// <summary>
        /// The single mutable result shared by Session and Run; it is serialized with JsonUtility,
        /// so only its public fields and the Serializable nested types reach the summary file.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public int version = 101;
            public int initialStageMask;
            public int finalStageMask;
            public int frames;
            public int coreTicks;
            public int chronicleTicks;
            public int clampedFrames;
            /// <summary>
            /// Starts at -1 so the first frame can never match it and trip the one-tick-per-frame
            /// guard.
            /// </summary>
            public int lastCoreFrame = -1;
            /// <summary>
            /// Starts at -1 for the same reason, here for the once-per-frame service-pass guard in
            /// Step.
            /// </summary>
            public int lastServiceFrame = -1;
            /// <summary>
            /// Bit s-1 is set when stage s is completed, for stages 1 to 25; for example, 1023 has
            /// bits 0 to 9 set, which means stages 1 to 10.
            /// </summary>
            public int stageMask;
            public int highestStageEntered;
            public int stageVictories;
            public int deaths;
            public int zeroCostPurchases;
            public int paidPurchases;
            public int failedPurchases;
            public int achievementClaims;
            public int allyBuys;
            public int classSelections;
            public int acceptedSkillCasts;
            public int immediateRepeatRejections;
            /// <summary>
            /// Counts cooldown samples whose error exceeds 0.05 s; completion requires zero.
            /// </summary>
            public int cooldownMismatches;
            public int cooldownSampleCount;
            public int activeCooldownSamples;
            public int validCooldownSamples;
            public int saveFailures;
            public int eventAttempts;
            public int offlineClaimCalls;
            public int offlineClaimActions;
            public float wallSeconds;
            public float coreSeconds;
            public float maxFrameWallGap;
            public float maxRawFrameDelta;
            /// <summary>
            /// Holds the same number as the Budget constant but is set separately, so changing
            /// Budget does not change what the report states.
            /// </summary>
            public float budgetSeconds = 720f;
            public string utc;
            public string unityVersion;
            public string profile;
            public string output;
            /// <summary>
            /// Ends as "budget-limited", "goal-reached" or "diagnostic-error"; it stays empty only
            /// if none of those paths ran.
            /// </summary>
            public string outcome = "";
            /// <summary>
            /// Empty means no failure so far; Run runs Finish and Reload only while this is still
            /// empty.
            /// </summary>
            public string error = "";
            public string initialStateJson;
            public string initialChronicleJson;
            public string finalChronicleJson;
            public string reloadedChronicleJson;
            public string finalStateJson;
            public string reloadedStateJson;
            public string selectedClass;
            public string initialOfflineOfferJson;
            public string finalOfflineOfferJson;
            public string reloadedOfflineOfferJson;
            /// <summary>
            /// Overwritten on every sample: it becomes "active-cooldowns-observed" once any sample
            /// saw a nonzero remaining time, and "expired-only-samples" otherwise.
            /// </summary>
            public string cooldownCoverage = "no-samples";
            /// <summary>
            /// This policy text and the ones below are copied into the summary as is; no code reads
            /// them, so changing behavior means changing Session, not these strings.
            /// </summary>
            public string policy = "Continuation of the verified earned98 Level12/stageMask1023 family, preserving its nine free sword purchases (already10). Lowest uncompleted frontier11 through15 only, retrying the same frontier after death. Native claims, class, skills, allies and live-tree purchases only; positive live-damage/defense utility per coin prefers useful available combat upgrades over raw cheapest, with exact native prices and deltas recorded. No prestige reset, old-stage farms, offline claims or optional events. Native SetEncounterEvent(off) explicitly preserves the source off selection.";
            public string fixturePolicy = "No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. The earned98 profile family is copied byte-for-byte into an isolated new path; source files remain read-only. Arena1104x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.";
            public string clockPolicy = "Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal100/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most720 stopwatch wall seconds plus bounded settlement/reload/capture drainage.";
            public string cooldownOraclePolicy = "Expected remaining time is anchored to the native observed post-cast cooldown, then compared against real wall-time decay and native echoGuard charge reductions. This tests accepted casts, immediate-repeat rejection and observed remaining-time consistency; it is not an independent catalog-duration oracle.";
            public string biomePolicy = "Standard Jungle throughout, standard expedition and Chronicle mode, native optional event off. Earned StarMarsh13 and frenzy15 availability is observed without selecting either special mode or biome.";
            public string reloadComparisonPolicy = "Raw final/reloaded State JSON and initial/final/reloaded pending-offer JSON are retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.";
            public string offlineClaimOraclePolicy = "This diagnostic contains zero calls to ClaimOffline and no OfflineClaim actions. The pending offer must stay unchanged throughout the active campaign segment. Native StartJourney invokes CalculateOffline, so after reload pending-offer identity is observational only: recalculation or clearing is not a claim. noOfflineClaim requires segment preservation, zero recorded claim calls/actions, and exact normalized final/reloaded earned-state equality, including actual coins, XP, materials, level, achievements and rights; only documented pending offers, save timestamp and transient battleArmor are omitted. Raw offer JSON remains available for independent inspection.";
            public bool sourceCopied = true;
            public bool periodicCoreAutosave;
            public bool completed;
            public bool sourceBaselineMatched;
            public bool eventOffSelected;
            public bool noOfflineClaim;
            public bool offlineOfferPreservedDuringCampaign;
            public bool offlineOfferIdentityAfterReload;
            public bool earnedStateReloadMatched;
            public bool goalReached;
            public bool budgetLimited;
            public bool checkpointSaved;
            public bool reloadMatched;
            public bool chronicleReloadMatched;
            public bool journalReloadMatched;
            public bool excavationReloadMatched;
            public bool fieldTrailReloadMatched;
            public bool stageRightsMatched;
            public bool frameOwnershipMatched;
            public bool frontierOrderMatched;
            public bool nativeVictoryReceiptsMatched;
            public bool eventUnlocked;
            public bool eventSelected;
            public bool eventCompleted;
            public bool speedCapsPreserved;
            public bool starMarshRightEarned;
            public bool frenzyRightEarned;
            public bool rightsReloadMatched;
            public bool journalInitialReady;
            public bool journalCheckpointReady;
            public bool journalReloadReady;
            public bool journalSourceRowsPreserved;
            public bool journalOrderedReloadMatched;
            public bool journalBytesReloadMatched;
            public bool journalCheckpointRecordsMatched;
            /// <summary>
            /// Row count captured by Begin, which requires it to be 15; Finish uses it to split the
            /// source rows from rows added during the run.
            /// </summary>
            public int initialJournalRows;
            public string initialJournalJson;
            public string finalJournalJson;
            public string reloadedJournalJson;
            public string initialJournalSha256;
            public string finalJournalSha256;
            public string reloadedJournalSha256;
            public double initialPendingOfflineCoins;
            public double initialPendingOfflineXP;
            public int initialSwordLevel;
            /// <summary>
            /// Holds copies made by CopyJournal, so later changes to the live journal records do
            /// not alter this baseline.
            /// </summary>
            public List<PortCreatureRecord> initialJournal = new List<PortCreatureRecord>();
            public List<string> newJournalIds = new List<string>();
            public List<string> initialVictoryReceipts = new List<string>();
            /// <summary>
            /// Receipt GUIDs appended by EndStage in victory order; Reload expects the reloaded
            /// Chronicle list to equal the initial list followed by this one.
            /// </summary>
            public List<string> newVictoryReceipts = new List<string>();
            public List<string> unlockedBiomes = new List<string>();
            public List<ActionReceipt> actions = new List<ActionReceipt>();
            public List<StageRun> stages = new List<StageRun>();
            public List<FrameReceipt> frameReceipts = new List<FrameReceipt>();
            public List<EventReceipt> eventReceipts = new List<EventReceipt>();
            public List<PortFreshJourneyProbe.SkillCast> skills = new List<PortFreshJourneyProbe.SkillCast>();
            public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples = new List<PortFreshJourneyProbe.CooldownSample>();
            public List<PortFreshJourneyProbe.Stamp> events = new List<PortFreshJourneyProbe.Stamp>();
            public List<string> captures = new List<string>();
            public List<string> recruitedIds = new List<string>();
            public List<PortCreatureRecord> journalBeforeReload = new List<PortCreatureRecord>();
            public List<PortCreatureRecord> journalAfterReload = new List<PortCreatureRecord>();
        }

        /// <summary>
        /// Holds the per-run state behind Run. Begin must run first, because it starts the
        /// stopwatch and sets active; Step, Finish and Reload then read and write the shared Report
        /// r, and Dispose unsubscribes the three game event handlers.
        /// </summary>
        private sealed class Session : IDisposable
        {
            private readonly PortGame game;
            private readonly PortLegacyJourney legacy;
            private readonly PortFieldJournal journal;
            private readonly PortExcavation dig;
            private readonly PortFieldTrail trail;
            private readonly Report r;
            private readonly string summary;
            private readonly Action<string> capture;
            private readonly Action refresh;
            /// <summary>
            /// A reflective Invoke wraps any exception thrown inside CombatTick in a
            /// TargetInvocationException; Fail unwraps it so the report shows the real cause.
            /// </summary>
            private readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private);
            private readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// One argument array reused on every frame; Step writes the clamped delta into slot 0
            /// just before each Invoke.
            /// </summary>
            private readonly object[] tickArgs = new object[1];
            /// <summary>
            /// Maps a skill id to the realtimeSinceStartup at which its cooldown should end. Echo
            /// guard credits lower these values, and EndStage clears the map at each stage
            /// boundary.
            /// </summary>
            private readonly Dictionary<string, float> due = new Dictionary<string, float>();
            /// <summary>
            /// Cast time for each tracked skill, written together with due so that every key
            /// SampleCooldowns reads in due also exists here.
            /// </summary>
            private readonly Dictionary<string, float> castAt = new Dictionary<string, float>();
            /// <summary>
            /// Skill ids that have had an accepted cast; Cast uses it to flag later casts of the
            /// same skill as recasts.
            /// </summary>
            private readonly HashSet<string> previouslyCast = new HashSet<string>();
            /// <summary>
            /// Filled in Begin with biomes that are already accessible, so EndStage reports only
            /// biomes opened during the run (HashSet.Add returns false for known ones).
            /// </summary>
            private readonly HashSet<string> knownBiomes = new HashSet<string>();
            /// <summary>
            /// The stage attempt in progress; null while in the hub, which makes a second EndStage
            /// call return at once.
            /// </summary>
            private StageRun run;
            /// <summary>
            /// The most recent boss reported by the Creature handler; it is reset at each stage
            /// start and end, and Steer and CastSkills prefer it while it is alive.
            /// </summary>
            private PortEnemy boss;
            /// <summary>
            /// Event handlers ignore everything until Begin sets this and after Dispose clears it.
            /// </summary>
            private bool active;
            private float priorRealtime;
            /// <summary>
            /// Wall time before which no hub pass or stage start may run; Begin sets it to 1 s and
            /// EndStage sets it to one second after each stage ends.
            /// </summary>
            private float nextHub;
            /// <summary>
            /// Starts at 0, so the first Step writes a progress summary; each write pushes it 30 s
            /// ahead.
            /// </summary>
            private float nextReport;
            /// <summary>
            /// Throttles SampleCooldowns to one pass every 0.25 wall seconds; EndStage resets it so
            /// sampling can resume at once in the next stage.
            /// </summary>
            private float nextCooldown;
            /// <summary>
            /// Counts native "Hit" combat events; the count stays on the session and is not written
            /// to the report.
            /// </summary>
            private int hitSignals;

            public bool Done { get; private set; }
            /// <summary>
            /// Stopwatch seconds since Begin started the timer, used for every budget, hub and
            /// report deadline.
            /// </summary>
            private float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }

            public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, Report r, string summary, Action<string> capture, Action refresh)
            {
                this.game = game; this.legacy = legacy; this.journal = journal; this.dig = dig; this.trail = trail; this.r = r; this.summary = summary; this.capture = capture; this.refresh = refresh;
            }

            /// <summary>
            /// Records the starting profile, requires it to match fixed baseline values, turns the
            /// optional event off and only then subscribes the handlers and starts the clock. If
            /// any Require fails here, Run calls Fail and no Step runs.
            /// </summary>
            public void Begin()
            {
                var state = game.State;
                r.initialStateJson = JsonUtility.ToJson(state);
                r.initialStageMask = Mask();
                r.initialSwordLevel = game.Level("sword");
                // The Chronicle side file lives next to the profile save path; if it is missing,
                // the read throws and Run records that as the failure.
                r.initialChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json");
                var pending = JsonUtility.FromJson<PortLegacyJourneySave>(r.initialChronicleJson);
                r.initialVictoryReceipts = new List<string>(pending.victoryReceipts);
                // The baseline requires player level 12, maxStageUnlocked 11, stage mask 1023
                // (stages 1 to 10), ten victories and ten distinct receipts, each parsing as a
                // 32-hex-digit "N"-format GUID, and sword level 10.
                r.sourceBaselineMatched = game.IsJourney && !game.JourneyIntroPending && state.journeyIntroVersion == 2 && state.playerLevel == 12 && state.maxStageUnlocked == 11 && Mask() == 1023 && legacy.CompletedStages == 10 && legacy.TotalVictories == 10 && r.initialVictoryReceipts.Count == 10 && r.initialVictoryReceipts.Distinct().Count() == 10 && r.initialVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && game.Level("sword") == 10;
                // tick must resolve, and the game must be in the hub with no pending combat choice
                // and no auto combat, because Step assumes it owns combat from the first frame on.
                Require(r.sourceBaselineMatched && tick != null && !state.inCombat && !state.pendingCombatChoice && !state.autoCombat.active, "verified earned98 baseline");
                r.initialJournal = CopyJournal(); r.initialJournalRows = r.initialJournal.Count; r.initialJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.initialJournalSha256 = JournalHash(); r.journalInitialReady = JournalReady(); Require(r.journalInitialReady && r.initialJournalRows == 15, "native Journal100 Ready/clean fifteen-row earned98 collection");
                // Because these rights are absent at the start, EndStage can attribute any later
                // StarMarsh or frenzy access to stage 13 or 15 victories won in this run.
                Require(!game.CanAccessBiome("starMarsh") && !legacy.IsModeUnlocked("frenzy"), "new13/15 rights absent at earned98 baseline");
                // The pending offer snapshotted here must equal the snapshot taken in Finish; a
                // claim or change during the campaign would make them differ.
                r.initialPendingOfflineCoins = state.pendingOfflineCoins; r.initialPendingOfflineXP = state.pendingOfflineXP; r.initialOfflineOfferJson = OfflineOffer(state);
                // Fixed arena size; Steer uses these values to apply its 35-unit edge margin.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                // The selection goes through the native setter and is recorded as an action; it
                // must be accepted and must read back as "off".
                var eventReceipt = Receipt("EncounterSelection", "off"); eventReceipt.eligible = true; eventReceipt.detail = "native off selection; earned98 optional event stays off"; eventReceipt.accepted = game.SetEncounterEvent("off"); Complete(eventReceipt); r.eventOffSelected = eventReceipt.accepted && game.SelectedEncounterEventId == "off"; Require(r.eventOffSelected, "native explicit optional-event off selection");
                foreach (var biome in PortBiomes.Profiles) if (game.CanAccessBiome(biome.id)) knownBiomes.Add(biome.id);
                // priorRealtime starts here so the first frame gap is measured from Begin; nextHub
                // = 1 holds off the first hub pass until one stopwatch second has passed.
                game.CombatEvent += Combat; game.CreatureEvent += Creature; game.Notice += Notice; active = true; timer.Start(); priorRealtime = Time.realtimeSinceStartup; nextHub = 1f;
            }

            /// <summary>
            /// Runs once per yielded frame: it ticks the services, then either advances combat,
            /// settles a pending victory, or (once nextHub has passed) runs the hub and starts the
            /// next stage, and finally records a frame receipt and checks save health.
            /// </summary>
            public void Step()
            {
                // Checked before any work, so once the budget is reached no further ticks happen
                // and Finish takes over.
                if (Wall >= Budget) { r.outcome = "budget-limited"; r.budgetLimited = true; Done = true; return; }
                // PortGame must stay disabled and timeScale must stay 1; otherwise something else
                // could also advance the game clock.
                Require(!game.enabled && Mathf.Approximately(Time.timeScale, 1f), "clock ownership");
                // Throws if Step runs twice in one rendered frame; Run yields between calls to
                // prevent that.
                Require(r.lastServiceFrame != Time.frameCount, "one service pass per rendered frame"); r.lastServiceFrame = Time.frameCount;
                // The combat delta is Time.deltaTime capped at 0.1: a 0.25 s hitch ticks only 0.1
                // and adds one to clampedFrames, while maxRawFrameDelta keeps the raw 0.25.
                r.frames++; float frameWall = Time.realtimeSinceStartup; r.maxFrameWallGap = Mathf.Max(r.maxFrameWallGap, frameWall - priorRealtime); priorRealtime = frameWall; r.maxRawFrameDelta = Mathf.Max(r.maxRawFrameDelta, Time.deltaTime); if (Time.deltaTime > .1f) r.clampedFrames++; float delta = Mathf.Min(Time.deltaTime, .1f); Require(delta > 0f && !float.IsNaN(delta) && !float.IsInfinity(delta), "actual bounded delta");
                // The services tick on every frame, in combat or not, and before combat; legacy
                // gets the unclamped unscaled delta, while trail gets the clamped one.
                legacy.Tick(Time.unscaledDeltaTime); journal.Tick(); trail.Tick(delta); r.chronicleTicks++;
                if (game.State.inCombat)
                {
                    // Steering and casting come before the tick, and a cast can end combat, so
                    // inCombat is checked again before ticking.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        Require(r.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame"); r.lastCoreFrame = Time.frameCount; r.coreTicks++;
                        // Charges count as consumed only if echoGuardTimer exceeded this frame's
                        // delta before the tick; otherwise consumed is 0 even if the charge count
                        // drops.
                        int beforeCharges = game.State.echoGuardCharges; bool guard = game.State.echoGuardTimer > delta; tickArgs[0] = delta; tick.Invoke(game, tickArgs); r.coreSeconds += delta; if (run != null) run.coreSeconds += delta; int consumed = guard ? Math.Max(0, beforeCharges - game.State.echoGuardCharges) : 0;
                        // Credit per consumed charge is 1 + 0.1 × max(1, level): with 2 charges
                        // consumed at echoGuard level 3 that is 2 × 1.3 = 2.6 s, taken off every
                        // expected due time.
                        if (consumed > 0) { float credit = consumed * (1f + .1f * Math.Max(1, game.Level("echoGuard"))); foreach (var key in due.Keys.ToArray()) due[key] -= credit; Stamp("EchoGuardReduction", credit.ToString("0.000")); }
                    }
                    // While combat continues, cooldowns are sampled, and the stage 11 screenshot
                    // is taken once combatTimer reaches 1 s (Capture skips names already taken).
                    // Once combat has ended, EndStage settles the attempt. In the hub, a pending
                    // victory is committed before any hub pass may run.
                    if (game.State.inCombat) { SampleCooldowns(); if (game.State.currentStageLevel == 11 && game.State.combatTimer >= 1f) Capture("101-00-stage11-combat.png"); } else EndStage();
                }
                else if (legacy.HasPendingVictory) Require(legacy.TryCommitPendingVictory(), "pending victory commit");
                else if (Wall >= nextHub) { HubPolicy(); StartStage(); }
                // Attack speed and projectile speed must each stay at level 1 or lower; HubPolicy
                // skips them at 1, and this check runs on every frame.
                r.stageMask = Mask(); r.speedCapsPreserved = game.Level("attackSpeed") <= 1 && game.Level("projectileSpeed") <= 1; Require(r.speedCapsPreserved, "shop speed caps");
                // coreTick is derived from lastCoreFrame, so it is true only on frames where the
                // combat branch ran CombatTick.
                r.frameReceipts.Add(new FrameReceipt{frame=Time.frameCount,wall=Wall,dt=delta,stage=game.State.currentStageLevel,mask=r.stageMask,eventProgress=game.EncounterProgress,livingEnemies=game.State.enemies.Count(e=>e.health>0f),health=game.State.currentHealth,x=game.State.player.x,y=game.State.player.y,eventSeconds=game.EncounterSecondsLeft,eventMarker=game.EncounterMarkerActive,eventComplete=game.EncounterCompleted,coreTick=r.lastCoreFrame==Time.frameCount,inCombatAfter=game.State.inCombat}); refresh?.Invoke();
                // Every 30 wall seconds the whole report is rewritten to the summary path, so a
                // partial result survives an interrupted run.
                if (Wall >= nextReport) { nextReport = Wall + 30f; r.wallSeconds = Wall; File.WriteAllText(summary, JsonUtility.ToJson(r, true)); Debug.Log("PORT_CAMPAIGN_AUDIT101_PROGRESS: wall=" + Wall.ToString("0") + " stage=" + game.State.currentStageLevel + " mask=" + r.stageMask + " wins=" + r.stageVictories + " event=" + game.EncounterProgress); }
                // Runs on every frame: a "Save failed" notice, a Chronicle save problem or any
                // loss of journal readiness ends the session through Fail.
                Require(r.saveFailures == 0 && string.IsNullOrEmpty(legacy.SaveProblem) && journal.StorageState == PortJournalStorageState.Ready && journal.CanObserve && journal.CanSave, "native save/Chronicle/Journal100 health");
            }

            /// <summary>
            /// Runs between stages only: claims achievements, selects a class once, buys combat
            /// upgrades greedily, recruits allies, unlocks level-gated skills, and finally requires
            /// the optional event to still be off.
            /// </summary>
            private void HubPolicy()
            {
                // Sword must stay at the source level 10; a purchase that raised it would fail
                // here on the next hub pass.
                Require(!game.State.inCombat, "hub-only transactions"); ClaimReady(); Require(game.Level("sword") == 10, "preserve source native sword10; no repeated free funding");
                ClaimReady();
                // The local r is the action receipt and hides the Report field, which is why the
                // class counter is reached through this.r.
                if (game.Access(PortJourneyFeature.Classes).Available && string.IsNullOrEmpty(game.State.currentClass)) { var r = Receipt("Class", "warrior"); r.eligible = true; r.accepted = game.SelectClass("warrior"); Complete(r); Require(r.accepted, "native available class selection"); this.r.classSelections++; }
                // Caps one hub pass at 96 purchases; each round rescans all candidates because
                // costs and state change after every purchase.
                for (int guard = 0; guard < 96; guard++)
                {
                    PortDef choice = null; double selectedPerCoin = 0d;
                    foreach (var group in ShopGroups)
                        foreach (var candidate in group)
                        {
                            // Ids containing "Spawn" or "Shiny" and those starting with
                            // "movementClicks" are never candidates.
                            if (candidate.id.Contains("Spawn") || candidate.id.Contains("Shiny") || candidate.id.StartsWith("movementClicks", StringComparison.Ordinal)) continue;
                            // Enforces the speed cap before purchase, matching the per-frame check
                            // in Step.
                            if ((candidate.id=="attackSpeed"||candidate.id=="projectileSpeed") && game.Level(candidate.id) >= 1) continue;
                            double cost=game.Cost(candidate.id);
                            // Utility per coin, with the cost floored at 1; for example, a weapon
                            // with baseDamage 12 costing 300 scores 0.04.
                            double perCoin=CombatUtility(candidate)/Math.Max(1d,cost);
                            // cost > 0 keeps free nodes out, which keeps zeroCostPurchases at the
                            // 0 that completion requires; a candidate must also be visible,
                            // unlocked and buyable.
                            if (cost>0d&&perCoin>selectedPerCoin&&game.IsVisible(candidate.id)&&game.IsUnlocked(candidate.id)&&game.CanBuy(candidate.id))
                            { choice = candidate; selectedPerCoin = perCoin; }
                        }
                    // With no affordable positive-cost candidate the loop ends; otherwise Buy
                    // throws on any rejection, so a wrong pick stops the whole session.
                    if (choice == null) break; Buy(choice.id);
                }
                ClaimReady();
                // Recruits each unowned buyable ally once per pass; the native purchase must raise
                // its level by 1, spend exactly bossTokenCost tokens and baseCost prestige points,
                // and leave coins unchanged (all within 0.001).
                foreach (var ally in PortCatalog.Allies) if (game.Level(ally.id)==0&&game.CanBuy(ally.id)) { var before=Receipt("Ally",ally.id); before.eligible=true; before.cost=game.Cost(ally.id); before.accepted=game.BuyAlly(ally.id); Complete(before); Require(before.accepted && before.afterLevel==before.beforeLevel+1 && Math.Abs(before.tokensBefore-before.tokensAfter-ally.bossTokenCost)<0.001 && Math.Abs(before.prestigeBefore-before.prestigeAfter-ally.baseCost)<.001 && Math.Abs(before.coinsBefore-before.coinsAfter)<.001, "native eligible ally purchase/currency delta "+ally.id); r.allyBuys++; }
                ClaimReady();
                // Unlocks every skill whose unlockLevel the player has reached and that is not yet
                // unlocked, only once the Skills feature is available.
                if (game.Access(PortJourneyFeature.Skills).Available) foreach (var skill in PortCatalog.Skills) if (game.State.playerLevel>=skill.unlockLevel && !game.IsSkillUnlocked(skill.id)) { var before=Receipt("SkillUnlock",skill.id); before.eligible=true; before.accepted=game.UnlockSkill(skill.id); Complete(before); Require(before.accepted, "native level-gated skill unlock"); }
                Require(game.SelectedEncounterEventId == "off", "optional event remains off");
            }
            /// <summary>
            /// Rough combat value used only to rank purchases. Weapons score their baseDamage,
            /// percentage nodes scale with current toolDamage, several named nodes have fixed
            /// values, and anything not matched scores 1.
            /// </summary>
            private double CombatUtility(PortDef d)
            {
                if (d.category=="weapon") return d.baseDamage;
                // For example, toolDamage 40 with effect 0.1 gives 4.
                if (d.id.StartsWith("damageBoost", StringComparison.Ordinal)) return game.State.toolDamage*d.effect;
                if (d.id.StartsWith("maxHealth", StringComparison.Ordinal)) return d.effect*.12;
                // Crit chance is weighted by the extra multiplier, floored at 1: with toolDamage
                // 40, effect 0.05 and critMultiplier 1.5, the factor is max(1, 0.5) = 1, which
                // gives 2.
                if (d.id.StartsWith("critChance", StringComparison.Ordinal)) return game.State.toolDamage*d.effect*Math.Max(1f,game.State.critMultiplier-1f);
                // Crit damage is weighted by the current critChance, so it scores 0 while
                // critChance is 0.
                if (d.id.StartsWith("critDamage", StringComparison.Ordinal)) return game.State.toolDamage*d.effect*game.State.critChance;
                if (d.id=="ironSkin") return 18; if (d.id=="battleHardened") return 30; if (d.id=="warriorwhirlwind") return 45;
                if (d.id=="cleaveMastery"||d.id=="advancedCleave") return game.State.toolDamage*.25; if (d.id=="crushingBlows") return game.State.toolDamage*.15; if (d.id=="heavySwing") return game.State.toolDamage*.08; if (d.id=="lastStand") return game.State.toolDamage*.08;
                // Proc-style nodes get half the damage weighting: toolDamage 40 × effect 0.2 × 0.5
                // = 4.
                if (d.id.StartsWith("chainDamage", StringComparison.Ordinal)||d.id.StartsWith("pierceChance", StringComparison.Ordinal)||d.id.StartsWith("explosion", StringComparison.Ordinal)) return game.State.toolDamage*d.effect*.5;
                if (d.id.StartsWith("xpBoost", StringComparison.Ordinal)||d.id.StartsWith("coinMultiplier", StringComparison.Ordinal)) return 8*d.effect;
                if (d.id=="attackSpeed"||d.id=="projectileSpeed") return 2;
                return 1d;
            }
            /// <summary>
            /// Claims every achievement still at level 0 whose progress has reached its unlockLevel
            /// threshold; a native rejection of an eligible claim is treated as fatal.
            /// </summary>
            private void ClaimReady()
            {
                foreach (var a in PortCatalog.Achievements) if (game.Level(a.id)==0 && game.AchievementProgress(a.id)>=a.unlockLevel)
                    { var r = Receipt("Achievement", a.id); r.eligible=true; r.detail="progress="+game.AchievementProgress(a.id)+" threshold="+a.unlockLevel; r.accepted=game.ClaimAchievement(a.id); Complete(r); Require(r.accepted, "native eligible achievement claim"); this.r.achievementClaims++; }
            }
            /// <summary>
            /// Buys one node through BuyNode, recording its cost and the utility figures used to
            /// pick it. A rejection counts as a failed purchase and throws; an accepted purchase
            /// must raise the level by exactly 1 and spend exactly the quoted cost.
            /// </summary>
            private void Buy(string id)
            {
                var a=Receipt("Purchase",id); a.eligible=game.CanBuy(id); a.cost=game.Cost(id); a.detail="native combat utility="+CombatUtility(PortCatalog.Find(id)).ToString("0.000")+" per coin="+(CombatUtility(PortCatalog.Find(id))/Math.Max(1d,a.cost)).ToString("0.000000"); a.accepted=a.eligible&&game.BuyNode(id); Complete(a);
                // failedPurchases is incremented before the throw, so the summary written in Run's
                // finally shows the count.
                if (!a.accepted) { r.failedPurchases++; throw new InvalidOperationException("Campaign101 selected purchase rejected "+id);}
                Require(a.afterLevel==a.beforeLevel+1&&Math.Abs(a.coinsBefore-a.coinsAfter-a.cost)<.001, "native purchase level/currency delta");
                // Completion requires zeroCostPurchases to be 0, so a free purchase here fails the
                // run later even though it succeeded.
                if (a.cost==0) r.zeroCostPurchases++; else r.paidPurchases++;
            }
            /// <summary>
            /// The before-level is read with the receipt's own id, so it is meaningful only for ids
            /// that game.Level knows.
            /// </summary>
            private ActionReceipt Receipt(string kind,string id){return new ActionReceipt{kind=kind,id=id,frame=Time.frameCount,wall=Wall,core=r.coreSeconds,stage=game.State.currentStageLevel,level=game.State.playerLevel,stageMask=Mask(),beforeLevel=game.Level(id),coinsBefore=game.State.coins,tokensBefore=game.State.bossTokens,prestigeBefore=game.State.prestigePoints,healthBefore=game.State.currentHealth}; }
            /// <summary>
            /// Must be called after the native action, because it reads the after values from live
            /// state and appends the receipt to the report.
            /// </summary>
            private void Complete(ActionReceipt a){a.afterLevel=game.Level(a.id);a.coinsAfter=game.State.coins;a.tokensAfter=game.State.bossTokens;a.prestigeAfter=game.State.prestigePoints;a.healthAfter=game.State.currentHealth;r.actions.Add(a);}
            /// <summary>
            /// Starts the lowest uncompleted stage from 11 to 15. For example, if 11 and 12 are
            /// completed, stage becomes 13; a stage that was lost is tried again on the next pass,
            /// because it is still uncompleted.
            /// </summary>
            private void StartStage()
            {
                int stage=11; while(stage<=15&&legacy.HasCompletedStage(stage))stage++;
                // stage reaches 16 only when stages 11 to 15 are all completed, which ends the
                // session as goal-reached.
                if(stage==16){r.goalReached=true;r.outcome="goal-reached";Done=true;return;}
                Require(stage>=11&&stage<=15&&!legacy.HasCompletedStage(stage),"only new lowest uncompleted frontier11..15"); Require(stage<=game.State.maxStageUnlocked,"frontier is natively unlocked");
                // Mode, biome, expedition, stage and start are chained with &&, so the first
                // rejected call stops the rest and fails the Require.
                Require(legacy.SelectMode("standard")&&game.SetBiome("jungle")&&game.SetExpedition("standard")&&game.SelectStage(stage)&&game.StartCombat(),"native frontier selection/start");
                // If the game offers a buff choice, the first offered id is always taken; combat
                // must then be active.
                if(game.State.pendingCombatChoice) Require(game.ChooseCombatBuff(game.BuffChoiceIds[0]),"native offered buff"); Require(game.State.inCombat,"native combat entered");
                // boss is cleared so a boss left over from the previous attempt is not treated as
                // this stage's target.
                run=new StageRun{stage=stage,startLevel=game.State.playerLevel,startWall=Wall,startMask=Mask(),eventAttempt=false}; r.stages.Add(run); boss=null; r.highestStageEntered=Math.Max(r.highestStageEntered,stage); Stamp("StageStarted","stage="+stage+" event=off"); refresh?.Invoke();
            }
            /// <summary>
            /// Closes the current StageRun: derives its outcome, commits the native settlement and,
            /// on victory, proves that exactly one new GUID receipt was stored. It also records the
            /// rights and biomes that stage 13 or 15 opened, and resets the cooldown tracking.
            /// </summary>
            private void EndStage()
            {
                // Outcome precedence is victory, then death, then NativeExit; NativeExit covers
                // combat that ended without either event, for example an exit forced by Finish.
                if(run==null)return; run.endWall=Wall;run.endLevel=game.State.playerLevel;run.endHealth=game.State.currentHealth;run.kills=game.State.combatKills;run.outcome=run.victory?"BossVictory":run.death?"Death":"NativeExit";
                // Settlement is committed before the mask and the receipt file are read, so both
                // reflect this attempt.
                Require(legacy.TryCommitPendingVictory(),"native stage settlement"); run.endMask=Mask();
                if(run.victory)
                {
                    Require(run.bossSpawned && run.bossKilled && legacy.HasCompletedStage(run.stage), "native boss kill and stored distinct-stage receipt");
                    var storedReceipts = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(game.ProfileSavePath + ".chronicle.json")).victoryReceipts;
                    // New receipts are those on disk that are in neither the initial list nor the
                    // ones already attributed to earlier victories in this run.
                    var added = storedReceipts.Except(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)).ToArray();
                    Require(added.Length == 1 && Guid.TryParseExact(added[0], "N", out _), "exactly one new stored native GUID victory receipt");
                    run.storedVictoryReceipt = added[0]; r.newVictoryReceipts.Add(added[0]);
                }
                // The cooldown oracle stops at each hunt boundary: clearing due and castAt means
                // no sample compares against a cast from a previous stage.
                due.Clear();castAt.Clear();nextCooldown=Wall;Stamp("StageEnded",run.outcome+" mask="+run.endMask);refresh?.Invoke();
                if(run.victory&&run.stage==13){r.starMarshRightEarned=game.CanAccessBiome("starMarsh")&&game.Access(PortJourneyFeature.StarMarsh).Available;Require(r.starMarshRightEarned,"native stored Stage13 opens StarMarsh");Stamp("NativeStarMarsh13Right","available after stored native Stage13 victory");Capture("101-01-stage13-earned.png");}
                if(run.victory&&run.stage==15){r.frenzyRightEarned=legacy.IsModeUnlocked("frenzy");Require(r.frenzyRightEarned,"native stored Stage15 opens frenzy");Stamp("NativeFrenzy15Right","available after stored native Stage15 victory; mode remains standard");Capture("101-02-stage15-earned.png");}
                foreach(var biome in PortBiomes.Profiles)if(game.CanAccessBiome(biome.id)&&knownBiomes.Add(biome.id)){r.unlockedBiomes.Add(biome.id);Stamp("NativeMapUnlocked",biome.id);}
                // 32767 sets bits 0 to 14, meaning stages 1 to 15 are all completed; this also
                // ends the session as goal-reached.
                if((Mask()&32767)==32767){r.goalReached=true;r.outcome="goal-reached";Done=true;}
                // The next hub pass waits one wall second after the stage ends.
                run=null;boss=null;nextHub=Wall+1f;
            }
            /// <summary>
            /// Picks one of 16 directions 22.5° apart by scoring a point 24 units ahead in each
            /// direction, then feeds the winner to the native keyboard move.
            /// </summary>
            private void Steer()
            {
                // wonPosition is true while an encounter marker is active and not completed; in
                // that case scoring pulls toward EncounterTarget instead of an enemy.
                Vector2 hero=new Vector2(game.State.player.x,game.State.player.y); bool wonPosition=game.EncounterMarkerActive&&!game.EncounterCompleted; Vector2 target=game.EncounterTarget;
                // Targets the tracked boss while it lives; otherwise the living enemy nearest the
                // hero, or null when none is alive.
                PortEnemy selectedBoss=boss!=null&&boss.health>0f?boss:game.State.enemies.Where(e=>e.health>0f).OrderBy(e=>(new Vector2(e.x,e.y)-hero).sqrMagnitude).FirstOrDefault();
                float best=float.NegativeInfinity; Vector2 move=Vector2.right;
                // Clearance is the smallest edge-to-edge gap to any living enemy (300 if none),
                // and it adds at most 80 × 1.3 to the score (× 0.45 in encounter mode). A point
                // within 35 units of the arena edge loses 1000. In encounter mode the score loses
                // 2.5 per unit of distance to the target, and 120 more when it overlaps an enemy.
                // Otherwise it loses the distance from a preferred ring: the summed radii + 25 for
                // a boss, or 80 for others. A point closer than the summed radii + 8 loses 500.
                for(int i=0;i<16;i++){float angle=i*Mathf.PI/8f;Vector2 unit=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));Vector2 position=hero+unit*24f;float clearance=300f;foreach(var e in game.State.enemies)if(e.health>0f)clearance=Mathf.Min(clearance,Vector2.Distance(position,new Vector2(e.x,e.y))-e.radius-game.State.player.radius);float score=Mathf.Min(80f,clearance)*(wonPosition?.45f:1.3f);if(position.x<35||position.y<35||position.x>game.OriginalCanvasWidth-35||position.y>game.OriginalCanvasHeight-35)score-=1000;if(wonPosition){score-=Vector2.Distance(position,target)*2.5f;if(clearance<0f)score-=120;}else if(selectedBoss!=null){float distance=Vector2.Distance(position,new Vector2(selectedBoss.x,selectedBoss.y));score-=Mathf.Abs(distance-(selectedBoss.isBoss?selectedBoss.radius+game.State.player.radius+25f:80f));if(distance<selectedBoss.radius+game.State.player.radius+8f)score-=500;}if(score>best){best=score;move=unit;}}
                // An existing hold only gets its direction updated; starting a new hold is stamped
                // whether the native call accepts it or not.
                if(game.KeyboardMoving)game.UpdateKeyboardMove(move);else{bool begun=game.BeginKeyboardMove(move);Stamp("KeyboardHold",begun?"accepted":"rejected; no charge or native condition");}
            }
            /// <summary>
            /// Casts every unlocked skill whose cooldown is ready (within 0.001 s), then the
            /// class's ceiling skill if it is owned and ready, stopping as soon as combat ends.
            /// </summary>
            private void CastSkills()
            {
                // Targets the live boss, otherwise the first living enemy in list order, which is
                // not the nearest; with no living enemy nothing is cast.
                if(!game.State.inCombat)return;PortEnemy enemy=boss!=null&&boss.health>0f?boss:game.State.enemies.FirstOrDefault(e=>e.health>0f);if(enemy==null)return;
                // healSkill is held back while health is at or above 75% of maximum, for example
                // at 90 of 120.
                foreach(var skill in PortCatalog.Skills)if(game.IsSkillUnlocked(skill.id)&&game.SkillCooldownRemaining(skill.id)<=.001f&&!(skill.id=="healSkill"&&game.State.currentHealth>=game.State.maxHealth*.75f)){Cast(skill.id,enemy);if(!game.State.inCombat)break;}
                // Any class other than warrior or mage, including none, maps to perfectShot.
                string ceiling=game.State.currentClass=="warrior"?"warriorwhirlwind":game.State.currentClass=="mage"?"meteorStorm":"perfectShot";
                if(game.State.inCombat&&game.Level(ceiling)>0&&game.SkillCooldownRemaining(ceiling)<=.001f)Cast(ceiling,enemy);
            }
            /// <summary>
            /// Casts one skill and records the result. A cast counts as accepted only if the
            /// ChronicleSkill event raised acceptedSkillCasts during UseSkill; focusShot, meteor
            /// and deathMark then also need a canvas click on the target enemy.
            /// </summary>
            private void Cast(string id,PortEnemy enemy)
            {
                var receipt=new PortFreshJourneyProbe.SkillCast{id=id,stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel,wall=Wall,nativeRealtime=Time.realtimeSinceStartup,cooldownBefore=game.SkillCooldownRemaining(id),recast=previouslyCast.Contains(id)};int before=r.acceptedSkillCasts;receipt.useAccepted=game.UseSkill(id);if(receipt.useAccepted&&(id=="focusShot"||id=="meteor"||id=="deathMark"))receipt.targetAccepted=game.CanvasClick(enemy.x,enemy.y);receipt.nativeCastAccepted=r.acceptedSkillCasts>before;receipt.cooldownAfter=game.SkillCooldownRemaining(id);r.skills.Add(receipt);
                // For an accepted cast that left a positive cooldown, the due time becomes now +
                // cooldownAfter and an immediate second UseSkill must be refused; if it is
                // accepted, the session throws.
                if(receipt.nativeCastAccepted&&receipt.cooldownAfter>0f&&game.State.inCombat){float now=Time.realtimeSinceStartup;due[id]=now+receipt.cooldownAfter;castAt[id]=now;previouslyCast.Add(id);int repeatBefore=r.acceptedSkillCasts;receipt.immediateRepeatRejected=!game.UseSkill(id)&&r.acceptedSkillCasts==repeatBefore;if(receipt.immediateRepeatRejected)r.immediateRepeatRejections++;else throw new InvalidOperationException("Campaign101 immediate cooldown repeat accepted");}
            }
            /// <summary>
            /// Every 0.25 wall seconds, compares each tracked cooldown's native remaining time with
            /// max(0, due - now). For example, due 10.0 at now 8.5 expects 1.5; an actual 1.52
            /// gives error 0.02, which is valid, while an error above 0.05 counts as a mismatch.
            /// </summary>
            private void SampleCooldowns()
            {
                if(Wall<nextCooldown)return;nextCooldown=Wall+.25f;foreach(var item in due){float native=Time.realtimeSinceStartup,actual=game.SkillCooldownRemaining(item.Key),expected=Mathf.Max(0f,item.Value-native),error=Mathf.Abs(actual-expected);r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample{id=item.Key,wall=Wall,nativeRealtime=native,castRealtime=castAt[item.Key],dueRealtime=item.Value,actualRemaining=actual,expectedRemaining=expected,error=error});r.cooldownSampleCount++;if(expected>0f||actual>0f)r.activeCooldownSamples++;if(error>.05f)r.cooldownMismatches++;else r.validCooldownSamples++;r.cooldownCoverage=r.activeCooldownSamples>0?"active-cooldowns-observed":"expired-only-samples";}
            }
            /// <summary>
            /// Handles boss creatures only: remembers the boss as the steering and casting target
            /// and marks the current run as having seen it spawn or die.
            /// </summary>
            private void Creature(PortEnemy e,bool killed){if(!active||e==null||!e.isBoss)return;boss=e;if(run!=null){run.bossSpawned=true;if(killed)run.bossKilled=true;}Stamp(killed?"NativeBossKilled":"NativeBossSpawn",e.name+" hp="+e.health);}
            /// <summary>
            /// Counts native combat signals: ChronicleSkill feeds cast acceptance, BossVictory and
            /// Death set the current run's flags, and only those two are stamped.
            /// </summary>
            private void Combat(string id){if(!active)return;if(id=="ChronicleSkill")r.acceptedSkillCasts++;if(id=="Hit")hitSignals++;if(id=="BossVictory"){r.stageVictories++;if(run!=null)run.victory=true;}if(id=="Death"){r.deaths++;if(run!=null)run.death=true;}if(id=="BossVictory"||id=="Death")Stamp(id,"native event only");}
            /// <summary>
            /// Only notices starting exactly with "Save failed: " count, and Step fails on the next
            /// frame once the count is nonzero.
            /// </summary>
            private void Notice(string text){if(text!=null&&text.StartsWith("Save failed: ",StringComparison.Ordinal))r.saveFailures++;}
            /// <summary>
            /// Builds the completion bitmask for stages 1 to 25: stages 1, 2 and 11 completed give
            /// 1 + 2 + 1024 = 1027.
            /// </summary>
            private int Mask(){int mask=0;for(int stage=1;stage<=25;stage++)if(legacy.HasCompletedStage(stage))mask|=1<<stage-1;return mask;}
            /// <summary>
            /// Takes each named screenshot at most once and at most 8 in total, refreshing the view
            /// first so the image shows the current state.
            /// </summary>
            private void Capture(string name)
            {
                if(capture==null||r.captures.Contains(name))return;Require(r.captures.Count<8,"capture cap");refresh?.Invoke();capture(name);r.captures.Add(name);
            }
            private void Stamp(string name,string detail){r.events.Add(new PortFreshJourneyProbe.Stamp{name=name,detail=detail,wall=Wall,core=r.coreSeconds,stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel});}
            /// <summary>
            /// Settles everything for the checkpoint: leaves combat if the budget ended mid-stage,
            /// commits the Chronicle, saves the journal and game, and then snapshots state, the
            /// offline offer and the journal for Reload to compare.
            /// </summary>
            public void Finish()
            {
                // EndStage must follow ExitCombat, because Step will not run again to close the
                // run.
                if(game.State.inCombat){Stamp("NativeDiagnosticExit",r.outcome);Require(game.ExitCombat(),"native bounded exit");EndStage();}
                // Stage rights hold only if, for every stage from 1 to 25, completion equals
                // "completed at start, or won in a recorded StageRun".
                Require(legacy.TryCommitPendingVictory(),"final Chronicle settlement"); Require(journal.TrySave(), "native final Journal100 checkpoint"); r.journalCheckpointReady = JournalReady(); Require(r.journalCheckpointReady, "Journal100 Ready/CanSave/no dirty after checkpoint"); r.checkpointSaved = game.TrySave(); Require(r.checkpointSaved,"final native checkpoint"); r.stageMask = Mask(); r.stageRightsMatched = true; for (int s = 1; s <= 25; s++) if (legacy.HasCompletedStage(s) != ((r.initialStageMask & (1 << s - 1)) != 0 || r.stages.Any(a => a.stage == s && a.victory))) r.stageRightsMatched = false;
                r.finalStageMask = r.stageMask;r.finalChronicleJson = File.ReadAllText(game.ProfileSavePath+".chronicle.json");Capture("101-03-final-hub.png");
                // Any change to the pending offline offer between Begin and here fails the run.
                r.finalOfflineOfferJson=OfflineOffer(game.State);r.offlineOfferPreservedDuringCampaign=r.initialOfflineOfferJson==r.finalOfflineOfferJson;Require(r.offlineOfferPreservedDuringCampaign,"native pending offline offer unchanged during campaign segment");
                r.finalStateJson=JsonUtility.ToJson(game.State);r.selectedClass=game.State.currentClass;r.recruitedIds=game.State.allyUpgrades.Where(a=>a.level>0).Select(a=>a.id).ToList();
                r.journalBeforeReload = CopyJournal();
                r.finalJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json");
                r.finalJournalSha256 = JournalHash();
                // Compares the in-memory journal copy with the saved file after both pass through
                // the same JSON serializer, so the comparison ignores formatting and sees only
                // values and order.
                r.journalCheckpointRecordsMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload }) == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(r.finalJournalJson));
                Require(r.journalCheckpointRecordsMatched, "public ordered journal values already match disk before native reload");
                // Rows past the initial count are treated as new, which relies on new creatures
                // being appended after the source rows.
                r.newJournalIds = r.journalBeforeReload.Skip(r.initialJournalRows).Select(a => a.id).ToList();
                // The source ids must keep their order at the front of the journal, and no source
                // row's encounters or defeats may decrease.
                r.journalSourceRowsPreserved = r.journalBeforeReload.Count >= r.initialJournalRows && r.initialJournal.Select(a => a.id).SequenceEqual(r.journalBeforeReload.Take(r.initialJournalRows).Select(a => a.id)) && r.initialJournal.All(a => r.journalBeforeReload.Any(b => b.id == a.id && b.encounters >= a.encounters && b.defeats >= a.defeats));
                Require(r.journalSourceRowsPreserved, "all fifteen ordered earned98 source rows preserved with native monotonic counters");
            }
            /// <summary>
            /// Takes signatures of Chronicle, excavation and trail state, reloads the profile
            /// natively, and then compares each subsystem and the normalized game state with their
            /// pre-reload values before deciding overall completion.
            /// </summary>
            public void Reload()
            {
                // StartJourney recalculates offline offers, so offer identity after the reload is
                // only recorded, while earned-state equality compares Normalize output. Frame
                // ownership requires one receipt per frame, one service pass per frame, distinct
                // frame numbers, and exactly coreTicks receipts marked coreTick.
                Require(r.journalCheckpointReady && JournalReady(), "Journal100 checkpoint already committed/Ready/Primary/clean before native reload; Load cannot conceal failed checkpoint"); var chronicle=ChronicleSignature(); var digSignature=JsonUtility.ToJson(dig.State); var trailSignature=TrailSignature();Require(game.StartJourney(),"native final profile reload");legacy.Load();journal.Load();dig.Load();trail.Load();r.reloadedStateJson=JsonUtility.ToJson(game.State);r.reloadedOfflineOfferJson=OfflineOffer(game.State);r.offlineOfferIdentityAfterReload=r.finalOfflineOfferJson==r.reloadedOfflineOfferJson;r.reloadedChronicleJson=File.ReadAllText(game.ProfileSavePath+".chronicle.json");Capture("101-04-reload-hub.png");r.journalAfterReload = CopyJournal();r.reloadedJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json");r.reloadedJournalSha256 = JournalHash();r.journalReloadReady = JournalReady(); r.chronicleReloadMatched=chronicle==ChronicleSignature()&&!legacy.HasPendingVictory&&r.finalChronicleJson==r.reloadedChronicleJson;r.excavationReloadMatched=digSignature==JsonUtility.ToJson(dig.State);r.fieldTrailReloadMatched=trailSignature==TrailSignature();r.journalOrderedReloadMatched=JsonUtility.ToJson(new PortJournalSave{records=r.journalBeforeReload})==JsonUtility.ToJson(new PortJournalSave{records=r.journalAfterReload});r.journalBytesReloadMatched=r.finalJournalSha256==r.reloadedJournalSha256;r.journalReloadMatched=r.journalReloadReady&&r.journalCheckpointRecordsMatched&&r.journalOrderedReloadMatched&&r.journalBytesReloadMatched&&r.journalSourceRowsPreserved;r.rightsReloadMatched=game.CanAccessBiome("starMarsh")==r.starMarshRightEarned&&legacy.IsModeUnlocked("frenzy")==r.frenzyRightEarned;r.earnedStateReloadMatched=Normalize(r.finalStateJson)==Normalize(r.reloadedStateJson);r.offlineClaimActions=r.actions.Count(a=>string.Equals(a.kind,"OfflineClaim",StringComparison.OrdinalIgnoreCase)||string.Equals(a.id,"ClaimOffline",StringComparison.OrdinalIgnoreCase));r.noOfflineClaim=r.offlineOfferPreservedDuringCampaign&&r.offlineClaimCalls==0&&r.offlineClaimActions==0&&r.earnedStateReloadMatched;r.reloadMatched=r.earnedStateReloadMatched&&r.chronicleReloadMatched&&r.excavationReloadMatched&&r.fieldTrailReloadMatched&&r.journalReloadMatched;r.frameOwnershipMatched=r.frameReceipts.Count==r.frames&&r.frames==r.chronicleTicks&&r.frameReceipts.Select(f=>f.frame).Distinct().Count()==r.frames&&r.frameReceipts.Count(f=>f.coreTick)==r.coreTicks;
                // Expects attempts in frontier order, retrying a stage until it is won: 11
                // (death), 11 (victory), 12 passes, while 11 followed by 12 without a victory
                // fails.
                int expectedStage=11;r.frontierOrderMatched=true;foreach(var stage in r.stages){if(stage.stage!=expectedStage||stage.stage<11||stage.stage>15)r.frontierOrderMatched=false;if(stage.victory)expectedStage++;}
                // The reloaded receipts must be the initial list followed by the new ones, in that
                // order, and the stored victory count must equal 10 plus this run's wins.
                var reloaded=JsonUtility.FromJson<PortLegacyJourneySave>(r.reloadedChronicleJson);r.nativeVictoryReceiptsMatched=reloaded.victoryReceipts.SequenceEqual(r.initialVictoryReceipts.Concat(r.newVictoryReceipts))&&reloaded.victories==10+r.stageVictories&&r.stages.Count(s=>s.victory)==r.stageVictories&&r.stages.Where(s=>s.victory).All(s=>s.bossSpawned&&s.bossKilled&&!string.IsNullOrEmpty(s.storedVictoryReceipt))&&r.skills.Count(s=>s.nativeCastAccepted)==r.acceptedSkillCasts;r.wallSeconds=Wall;
                // A budget-limited run can still complete. Only a run that reached the goal must
                // also show accepted casts, active cooldown samples and both earned rights.
                r.completed=r.rightsReloadMatched&&r.journalInitialReady&&r.journalCheckpointReady&&r.frameOwnershipMatched&&r.frontierOrderMatched&&r.nativeVictoryReceiptsMatched&&(!r.goalReached||(r.acceptedSkillCasts>0&&r.activeCooldownSamples>0&&r.starMarshRightEarned&&r.frenzyRightEarned))&&r.sourceBaselineMatched&&r.eventOffSelected&&r.noOfflineClaim&&r.zeroCostPurchases==0&&game.Level("sword")==10&&r.newVictoryReceipts.Count==r.stageVictories&&r.newVictoryReceipts.Distinct().Count()==r.newVictoryReceipts.Count&&r.failedPurchases==0&&r.saveFailures==0&&r.cooldownMismatches==0&&r.stageRightsMatched&&r.checkpointSaved&&r.reloadMatched&&r.speedCapsPreserved&&(r.goalReached||r.budgetLimited);Require(r.completed,"campaign continuation integrity (goal remains separate from valid budget termination)");
            }
            /// <summary>
            /// Hex SHA-256 of the journal file's raw bytes, uppercase and without separators, so
            /// any byte change, including whitespace, changes it.
            /// </summary>
            private string JournalHash()
            {
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(game.ProfileSavePath + ".journal.json"))).Replace("-", "");
            }
            /// <summary>
            /// Ready means primary storage, data for the current profile, saving and observing
            /// allowed, and no unsaved observations pending.
            /// </summary>
            private bool JournalReady()
            {
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }
            /// <summary>
            /// A compact string of the Chronicle totals and selections; equal strings before and
            /// after the reload stand for an unchanged Chronicle.
            /// </summary>
            private string ChronicleSignature(){return Mask()+"|"+legacy.TotalVictories+"|"+legacy.TotalKills+"|"+legacy.TotalSkillCasts+"|"+legacy.SelectedMode+"|"+legacy.SelectedCosmetic;}
            private string TrailSignature(){return trail.OptIn+"|"+trail.HasHint+"|"+trail.HintRow+"|"+trail.HintBoardId+"|"+trail.HintReceipt;}
            /// <summary>
            /// Copies only id, encounters and defeats into new objects, so snapshots stay fixed
            /// while the live journal changes.
            /// </summary>
            private List<PortCreatureRecord> CopyJournal() { return journal.Records.Select(a => new PortCreatureRecord { id = a.id, encounters = a.encounters, defeats = a.defeats }).ToList(); }
            private static string OfflineOffer(PortState s){return JsonUtility.ToJson(new OfflineOfferReceipt{seconds=s.pendingOfflineSeconds,kills=s.pendingOfflineKills,coins=s.pendingOfflineCoins,xp=s.pendingOfflineXP,crystals=s.pendingCrystalShards,dark=s.pendingDarkEssence,runes=s.pendingAncientRunes,souls=s.pendingSoulFragments,orbs=s.pendingDivineOrbs});}
            /// <summary>
            /// Zeroes the save timestamp, the transient battleArmor and every pending offline
            /// field, then reserializes, so two states compare equal when only these differ.
            /// </summary>
            internal static string Normalize(string json){var state=JsonUtility.FromJson<PortState>(json);state.lastSaveTimeUtcTicks=0L;state.battleArmor=0f;
            state.pendingOfflineSeconds=0f;state.pendingOfflineCoins=0d;state.pendingOfflineXP=0d;state.pendingOfflineKills=0;state.pendingCrystalShards=state.pendingDarkEssence=state.pendingAncientRunes=state.pendingSoulFragments=state.pendingDivineOrbs=0d;return JsonUtility.ToJson(state);}
            /// <summary>
            /// Unwraps the reflective wrapper around CombatTick exceptions, records the type and
            /// message, and sets Done so the Step loop stops.
            /// </summary>
            public void Fail(Exception e){Exception inner=e is TargetInvocationException&&e.InnerException!=null?e.InnerException:e;r.error=inner.GetType().Name+": "+inner.Message;r.outcome="diagnostic-error";r.wallSeconds=Wall;Done=true;}
            /// <summary>
            /// active is cleared first so that no handler records anything during teardown; the
            /// keyboard hold is released and the stopwatch stops.
            /// </summary>
            public void Dispose(){active=false;game.CombatEvent-=Combat;game.CreatureEvent-=Creature;game.Notice-=Notice;game.EndKeyboardMove();timer.Stop();}
            /// <summary>
            /// All checks go through here, and the failure message is prefixed "Campaign101: ".
            /// </summary>
            private static void Require(bool yes,string why){if(!yes)throw new InvalidOperationException("Campaign101: "+why);}
        }

        /// <summary>
        /// Coroutine entry point: it rejects an enabled game or mismatched services, refuses to
        /// overwrite an existing summary, and runs Begin, the Step loop, Finish and Reload on
        /// separate frames. It always writes the summary and throws afterward if the report is not
        /// completed.
        /// </summary>
        public static IEnumerator Run(PortGame game,PortLegacyJourney legacy,PortFieldJournal journal,PortExcavation dig,PortFieldTrail trail,string output,Action<string> capture,Action refreshView)
        {
            // game.LegacyJourney must be the same legacy instance passed in; otherwise the session
            // would settle and read a different Chronicle from the one the game writes.
            if(game==null||legacy==null||journal==null||dig==null||trail==null||game.enabled||!ReferenceEquals(game.LegacyJourney,legacy))throw new InvalidOperationException("Campaign101 requires disabled isolated Core and five bound services.");
            // An existing summary file stops the run before any state is touched, so a previous
            // result is never overwritten.
            string diagnostic=Path.Combine(output,"campaign-audit101-summary.json");if(File.Exists(diagnostic))throw new IOException("Campaign101 summary overwrite refused.");
            var report=new Report{utc=DateTime.UtcNow.ToString("O"),unityVersion=Application.unityVersion,profile=game.ProfileSavePath,output=Path.GetFullPath(output)};var session=new Session(game,legacy,journal,dig,trail,report,diagnostic,capture,refreshView);
            // The finally block disposes the session and writes the summary whether the steps
            // succeeded or threw.
            try
            {
                try{session.Begin();}catch(Exception e){session.Fail(e);}
                // The yield comes before each Step, so every Step runs on its own frame, which the
                // per-frame guards require.
                while(!session.Done){yield return null;try{session.Step();}catch(Exception e){session.Fail(e);}}
                // Waiting for the end of frame and then one more frame moves Finish onto a fresh
                // frame, after the last Step's rendering.
                yield return new WaitForEndOfFrame();yield return null;if(string.IsNullOrEmpty(report.error))try{session.Finish();}catch(Exception e){session.Fail(e);}
                yield return new WaitForEndOfFrame();yield return null;if(string.IsNullOrEmpty(report.error))try{session.Reload();}catch(Exception e){session.Fail(e);}
            }
            finally{session.Dispose();File.WriteAllText(diagnostic,JsonUtility.ToJson(report,true));}
            // Runs after the summary is written, so a failed run still leaves its full report on
            // disk.
            if(!report.completed)throw new InvalidOperationException("Campaign101 diagnostic failed: "+report.error);
            Debug.Log("PORT_CAMPAIGN_AUDIT101_DIAGNOSTIC: outcome="+report.outcome+" mask="+report.stageMask+" wins="+report.stageVictories+" wall="+report.wallSeconds);
        }
        /// <summary>
        /// Public access to the same normalization Reload uses, so outside code can compare saved
        /// states in the same way.
        /// </summary>
        public static string NormalizeState(string json){return Session.Normalize(json);}
    }
}
