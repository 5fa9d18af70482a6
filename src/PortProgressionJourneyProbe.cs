/*
 * Runs a time-bounded automated play session on an already-loaded Journey profile, but only after
 * proving that the profile's earned progress matches an earlier probe report. It then saves,
 * reloads and checks that every service came back the same. Run is a coroutine. It checks the
 * bound services, builds a Report and a Session, calls Begin once, calls Step once per yielded
 * frame until Done, and then calls Finish. It always writes the summary JSON in its finally block.
 * Session owns the stopwatch, the subscriptions to the game's Notice, CreatureEvent and
 * CombatEvent, and the skill cooldown bookkeeping; those event handlers fill Report counters that
 * Step, EndStage and Finish later read. Combat advances only through PortGame's private
 * CombatTick, invoked with the clamped frame delta, so the game component must stay disabled and
 * the time scale must stay at 1 for the whole session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AlbeTec
{
    /// Continues a verified earned Journey baseline for 660 wall seconds of native combat,
    /// settlement and Apex activation, then checks that the saved profile and services reload intact.
    public static class PortProgressionJourneyProbe
    {
        /// <summary>
        /// Wall-clock limit in stopwatch seconds. Step sets Done as soon as Wall reaches it, before
        /// it ticks combat that frame, and Finish then closes any open stage.
        /// </summary>
        private const float Budget = 660f;
        /// <summary>
        /// Seeds the System.Random that Begin writes into PortGame's private random field; the same
        /// value is stored in Report.seed.
        /// </summary>
        private const int Seed = 7331;
        /// <summary>
        /// Used to look up the non-public instance CombatTick method; Begin spells out the same
        /// flags inline for the random field.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// HubPolicy scans these groups in this order and keeps a candidate only when it is
        /// strictly cheaper, so when costs tie, the item met first in this order is bought.
        /// </summary>
        private static readonly PortDef[][] ShopGroups = { PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.Towers, PortCatalog.TowerUpgrades, PortCatalog.OfflineUpgrades };

        /// <summary>
        /// Serialized with JsonUtility to the summary file every 30 wall seconds and again in Run's
        /// finally block. Every list starts out allocated, so the Session can add to them without
        /// null checks and the JSON always contains them.
        /// </summary>
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// version and seed are fixed values; the seed here always equals the one Begin
            /// applies.
            /// </summary>
            public int version = 3, seed = Seed;
            public string utc, unityVersion, output, profile, error = "", outcome = "";
            /// <summary>
            /// The policy strings are descriptive text for the JSON summary; nothing in the Session
            /// reads them.
            /// </summary>
            public string policy = "Continue copied earned Journey through highest available uncompleted standard stages, then genuinely unlocked meteor/brood/frenzy modes on native selected biome and expedition combinations. Apex charge and activation use native events/UI callback. Exact-position steering is a bot advantage; victories are observations, not integrity requirements.";
            public string fixturePolicy = "No health, enemy, position, currency, token, prestige, boss, unlock, Apex or skill fixture. Copy verified Build65 or Build71 profile and all present sidecars. Explicit arena 1104x656 and RNG seed 7331 only.";
            public string clockPolicy = "One native CombatTick(min(Time.deltaTime,0.1)) per yielded rendered frame, PortApp-owned Chronicle Tick once; 660 stopwatch wall seconds plus bounded settlement/reload. Native real-time cooldowns and echoGuard contact reductions observed. Disabled Core.Update omits periodic autosaves; native transactions/checkpoint still save.";
            /// <summary>
            /// ObserveApex overwrites this on each successful activation with the route that
            /// worked, so it names the most recent route, or "none" if Apex never fired.
            /// </summary>
            public string apexActivationRoute = "none";
            /// <summary>
            /// maxFrameWallGap is the largest realtimeSinceStartup gap between consecutive Steps.
            /// maxRawFrameDelta is the largest Time.deltaTime before the 0.1 s clamp.
            /// </summary>
            public float wallSeconds, coreSeconds, maxFrameWallGap, maxRawFrameDelta, budgetSeconds = Budget;
            /// <summary>
            /// acceptedSkillCasts is raised only by the Combat handler on a "ChronicleSkill" event,
            /// not by the result of UseSkill. cooldownMismatches counts samples whose error exceeds
            /// 0.05 s.
            /// </summary>
            public int frames, clampedFrames, stageVictories, deaths, nativeBossKills, acceptedSkillCasts, zeroCostPurchases, paidPurchases, achievementClaims, allyBuys, saveFailures, cooldownMismatches;
            public bool periodicCoreAutosave, completed, baselineMatched, seedApplied, checkpointSaved, reloadMatched;
            public string sourceKind;
            /// <summary>
            /// Stage masks use bit (stage - 1) for stages 1 to 25; for example, completed stages 1,
            /// 2 and 5 give 1 + 2 + 16 = 19.
            /// </summary>
            public int sourceStageMask, finalStageMask;
            /// <summary>
            /// Per-mode victory masks with the same bit layout, in Modes order: meteor, brood,
            /// frenzy.
            /// </summary>
            public int sourceMeteorMask, sourceBroodMask, sourceFrenzyMask;
            public int finalMeteorMask, finalBroodMask, finalFrenzyMask;
            public int apexActivations, apexExpiries, maxConcurrentEnemies;
            public float maxApexCharge, maxApexRemaining;
            public bool apexUnlockedAtStart, apexUnlockedAtEnd, apexExitCleared;
            /// <summary>
            /// A victory counts as repeated when its stage was already completed at the moment the
            /// run started (StageRun.repeatStage); otherwise it counts as unique.
            /// </summary>
            public int uniqueStageVictories, repeatedStageVictories, highestStageEntered, fallbackRuns;
            public string sourceProfileSha256, sourceChronicleSha256, sourceJournalSha256;
            /// <summary>
            /// Read in Begin straight from the loaded state, before the baseline snapshot and
            /// before any purchase or combat changes it.
            /// </summary>
            public float pendingOfflineSecondsAtLoad;
            public double pendingOfflineCoinsAtLoad, pendingOfflineXpAtLoad;
            public bool effectiveScriptedClassSelection;
            public bool skillsReloadMatched, purchasesReloadMatched, achievementsReloadMatched, alliesReloadMatched;
            public bool journalReloadMatched, chronicleReloadMatched, excavationReloadMatched, fieldTrailReloadMatched;
            /// <summary>
            /// Counts accepted casts for which an immediate second UseSkill was refused and raised
            /// no extra ChronicleSkill event.
            /// </summary>
            public int immediateRepeatRejections;
            /// <summary>
            /// baseline is taken in Begin, final is taken after the checkpoint save, and reloaded
            /// is taken after StartJourney and the service loads.
            /// </summary>
            public Snapshot baseline, final, reloaded;
            /// <summary>
            /// Names already handed to the capture callback; CaptureOnce checks this list so each
            /// file name is requested once per session.
            /// </summary>
            public List<string> captures = new List<string>();
            /// <summary>
            /// One entry per Identity string. PopulationFor creates an entry on first sight, so the
            /// list grows as new enemy kinds appear.
            /// </summary>
            public List<Population> population = new List<Population>();
            public List<ApexChargeEvent> apexChargeEvents = new List<ApexChargeEvent>();
            /// <summary>
            /// Finish replaces this text according to whether any native skill event arrived.
            /// </summary>
            public string skillEvidence = "Zero native casts is a valid diagnostic outcome; it does not prove skill usability or cooldown decay.";
            public List<Purchase> purchases = new List<Purchase>();
            public List<Claim> claims = new List<Claim>();
            public List<AllyBuy> allies = new List<AllyBuy>();
            public List<SkillCast> skills = new List<SkillCast>();
            public List<CooldownSample> cooldownSamples = new List<CooldownSample>();
            public List<StageRun> stages = new List<StageRun>();
            public List<Stamp> events = new List<Stamp>();
            /// <summary>
            /// Value copies of the journal records, taken just before the final save and just after
            /// the reload; SameJournal compares the two lists.
            /// </summary>
            public List<PortCreatureRecord> journalBeforeReload = new List<PortCreatureRecord>();
            public List<PortCreatureRecord> journalAfterReload = new List<PortCreatureRecord>();
        }
        /// <summary>
        /// spawned and defeated come from CreatureEvent. maxConcurrent is the largest per-frame
        /// count of living enemies with this identity.
        /// </summary>
        [Serializable] public sealed class Population { public string id; public int spawned, defeated, maxConcurrent; }
        /// <summary>
        /// before is the last charge ObserveCharge saw and after is the new, higher charge; an
        /// entry is logged only when the charge rises while Apex is inactive.
        /// </summary>
        [Serializable] public sealed class ApexChargeEvent { public string source, mode; public int stage; public float wall, before, after; }
        /// <summary>
        /// A comparable slice of game state. The SameSnapshot overloads and Finish's reloadMatched
        /// compare counts exactly and floats within 0.0001.
        /// </summary>
        [Serializable] public sealed class Snapshot
        {
            public float wall, core, health, maxHealth, toolDamage, attackSpeed, projectileSpeed;
            public string selectedBiome, selectedExpedition;
            public float playerX, playerY;
            public int level, stage, maxStageUnlocked, completedStages, sword, kills, claimedCount;
            public double coins, xp, requiredXp, bossTokens, prestigePoints;
            public bool inCombat, pendingChoice;
            public List<string> unlockedSkills = new List<string>();
            public List<string> claimedAchievements = new List<string>();
            public List<string> purchasedAllies = new List<string>();
            /// <summary>
            /// Each entry is "id:level", so a level change alone makes Same report a difference.
            /// </summary>
            public List<string> purchasedNodes = new List<string>();
        }
        /// <summary>
        /// The before and after fields bracket one BuyNode call so the effect of the purchase on
        /// stats and coins is recorded.
        /// </summary>
        [Serializable] public sealed class Purchase { public string id; public float wall, healthBefore, healthAfter, damageBefore, damageAfter, speedBefore, speedAfter; public int playerLevel, beforeLevel, afterLevel; public double cost, coinsBefore, coinsAfter; }
        [Serializable] public sealed class Claim { public string id; public float wall; public int playerLevel; public double progress, threshold, coinsBefore, coinsAfter, tokensBefore, tokensAfter; }
        [Serializable] public sealed class AllyBuy { public string id; public float wall; public int playerLevel, tokenCost; public double prestigeCost, tokensBefore, tokensAfter, prestigeBefore, prestigeAfter; }
        [Serializable] public sealed class SkillCast
        {
            public string id;
            public int stage, playerLevel;
            public float wall, nativeRealtime, cooldownBefore, cooldownAfter;
            public bool useAccepted, targetAccepted, nativeCastAccepted, recast, immediateRepeatRejected;
        }
        /// <summary>
        /// expectedRemaining is max(0, due - now); error is the absolute difference from the native
        /// remaining value.
        /// </summary>
        [Serializable] public sealed class CooldownSample { public string id; public float wall, nativeRealtime, castRealtime, dueRealtime, expectedRemaining, actualRemaining, error; }
        /// <summary>
        /// One entry per started stage. StartStage creates it and adds it to Report.stages at once;
        /// the event handlers and EndStage fill in the rest.
        /// </summary>
        [Serializable] public sealed class StageRun
        {
            public int stage, startLevel, endLevel, kills;
            public float startWall, endWall, coreSeconds, endHealth, bossHealthAtEnd;
            public string mode, biome, expedition;
            public float maxApexCharge, maxApexRemaining;
            public int maxConcurrentEnemies;
            /// <summary>
            /// repeatStage is set at start from HasCompletedStage. fallback marks a run started one
            /// stage lower after repeated deaths.
            /// </summary>
            public bool bossSpawned, bossKilled, victory, death, repeatStage, fallback;
            /// <summary>
            /// True only for a non-standard victory that the legacy journey confirms through
            /// HasModeVictory after settlement.
            /// </summary>
            public bool modeReceipt;
            public string outcome = "";
        }
        /// <summary>
        /// Timeline entry stamped with wall time, accumulated combat seconds, current stage and
        /// player level.
        /// </summary>
        [Serializable] public sealed class Stamp { public string name, detail; public float wall, core; public int stage, playerLevel; }
        /// <summary>
        /// Describes the earlier verified run this session continues from. Begin accepts kind
        /// "fresh65" with fresh, or "progression71" with prior, together with the stage and mode
        /// masks that must match the live profile.
        /// </summary>
        public sealed class EarnedBaseline
        {
            public string kind;
            public int stageMask, meteorMask, broodMask, frenzyMask;
            public PortFreshJourneyProbe.Report fresh;
            public Report prior;
        }

        /// <summary>
        /// Holds all per-session state. It is created once by Run, driven through Begin, Step and
        /// Finish, and disposed to detach event handlers and stop keyboard movement.
        /// </summary>
        private sealed class Session : IDisposable
        {
            private readonly PortGame game; private readonly PortLegacyJourney legacy; private readonly PortFieldJournal journal; private readonly PortExcavation excavation; private readonly PortFieldTrail trail; private readonly Report report; private readonly string summary;
            private readonly EarnedBaseline earned; private readonly Func<bool> activateApexFromUi; private readonly Action<string> capture;
            /// <summary>
            /// The wall clock for budget, progress and hub timing; started at the end of Begin and
            /// stopped in Dispose.
            /// </summary>
            private readonly Stopwatch timer = new Stopwatch();
            /// <summary>
            /// Resolved once per Session; Begin throws if it is null, so Step can invoke it without
            /// checking.
            /// </summary>
            private readonly MethodInfo combatTick = typeof(PortGame).GetMethod("CombatTick", Private);
            /// <summary>
            /// Reused argument array for each CombatTick invocation, so no new array is allocated
            /// per frame.
            /// </summary>
            private readonly object[] tickArgs = new object[1];
            /// <summary>
            /// due holds the realtimeSinceStartup at which each cast skill's cooldown should end;
            /// castTime holds when it was cast. EchoGuard reductions shift due backwards.
            /// </summary>
            private readonly Dictionary<string, float> due = new Dictionary<string, float>();
            private readonly Dictionary<string, float> castTime = new Dictionary<string, float>();
            /// <summary>
            /// Number of accepted casts per skill id; a key that already exists marks the next cast
            /// as a recast.
            /// </summary>
            private readonly Dictionary<string, int> acceptedById = new Dictionary<string, int>();
            /// <summary>
            /// The StageRun in progress, or null between EndStage and the next StartStage;
            /// ObserveApex and ObservePopulation do nothing while it is null.
            /// </summary>
            private StageRun run;
            /// <summary>
            /// The last boss reported by CreatureEvent in the current run. Steer prefers it while
            /// its health is positive, and EndStage reads its health.
            /// </summary>
            private PortEnemy boss;
            private bool active, capturedLate, capturedApex, capturedApexSustain, capturedApexEnd, capturedApexExpiry, capturedStage25;
            /// <summary>
            /// nextHubWall is the Wall time after which Step may run the hub and start a new stage;
            /// EndStage sets it one second ahead.
            /// </summary>
            private float priorRealtime, nextHubWall, nextProgressWall, nextCooldownWall;
            /// <summary>
            /// fallbackRemaining is the number of one-stage-lower runs still owed. apexUiWaitFrames
            /// counts frames spent waiting for the UI route to activate Apex.
            /// </summary>
            private int consecutiveDeaths, fallbackRemaining, modeIndex, apexUiWaitFrames;
            /// <summary>
            /// modePhase switches StartStage from standard stages to the meteor, brood and frenzy
            /// rotation.
            /// </summary>
            private bool modePhase, apexWasActive, apexExpiryPending;
            /// <summary>
            /// The Apex charge seen at the last kill or skill event, used to decide whether a new
            /// event raised the charge.
            /// </summary>
            private float observedApexCharge;

            public bool Done { get; private set; }
            /// <summary>
            /// Stopwatch seconds as float; all budgets and schedule times in the Session are
            /// measured on this clock.
            /// </summary>
            private float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }
            /// <summary>
            /// Maps a mode index to its source mask in Modes order: 0 meteor, 1 brood, anything
            /// else frenzy.
            /// </summary>
            private int SourceModeMask(int index) { return index == 1 ? earned.broodMask : index == 0 ? earned.meteorMask : earned.frenzyMask; }

            public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation excavation, PortFieldTrail trail,
                Report report, string summary, EarnedBaseline earned, Func<bool> activateApexFromUi, Action<string> capture)
            { this.game = game; this.legacy = legacy; this.journal = journal; this.excavation = excavation; this.trail = trail; this.report = report; this.summary = summary; this.earned = earned; this.activateApexFromUi = activateApexFromUi; this.capture = capture; }

            /// <summary>
            /// Checks the starting conditions, proves the loaded profile equals the earned source,
            /// seeds the RNG, subscribes to events, starts the clock and launches the first stage.
            /// Any failure throws, and Run routes the exception to Fail.
            /// </summary>
            public void Begin()
            {
                if (combatTick == null) throw new MissingMethodException("CombatTick");
                // Any combat, pending buff choice, auto-combat or unsettled victory would make the
                // baseline snapshot differ from the source report's final state.
                if (game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active || legacy.HasPendingVictory)
                    throw new InvalidOperationException("Progression Journey must begin idle.");
                // The stage mask must have at least one bit set and no bit above stage 25; for
                // example, 1 << 25 itself is rejected.
                if (earned == null || (earned.kind != "fresh65" && earned.kind != "progression71") || earned.stageMask < 1 || earned.stageMask >= (1 << 25))
                    throw new InvalidOperationException("Earned source descriptor invalid.");
                report.sourceKind = earned.kind; report.sourceStageMask = earned.stageMask;
                report.sourceMeteorMask = earned.meteorMask; report.sourceBroodMask = earned.broodMask; report.sourceFrenzyMask = earned.frenzyMask;
                // Fixes the arena size; Steer uses these values for its 35-unit edge margin.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                report.pendingOfflineSecondsAtLoad = game.State.pendingOfflineSeconds;
                report.pendingOfflineCoinsAtLoad = game.State.pendingOfflineCoins;
                report.pendingOfflineXpAtLoad = game.State.pendingOfflineXP;
                // Taken before seeding, subscribing or buying anything, so it reflects the profile
                // exactly as loaded.
                report.baseline = Snap();
                // A fresh source is also checked against its purchase log through
                // SameEarnedInventory; a progression source compares purchasedNodes entries (id
                // and level) directly. Both also require the source to be completed and
                // reload-matched and its journal to match.
                bool earnedMatches = earned.kind == "fresh65"
                    ? earned.fresh != null && earned.fresh.completed && earned.fresh.reloadMatched && SameSnapshot(earned.fresh.final, report.baseline) && SameJournal(earned.fresh.journalAfterReload, CopyJournal()) && SameEarnedInventory(earned.fresh)
                    : earned.prior != null && earned.prior.completed && earned.prior.reloadMatched && SameSnapshot(earned.prior.final, report.baseline) && Same(earned.prior.final.purchasedNodes, report.baseline.purchasedNodes) && SameJournal(earned.prior.journalAfterReload, CopyJournal());
                // The profile path must be the one Run recorded in report.profile, so the session
                // works on the profile the summary names.
                report.baselineMatched = game.IsJourney && legacy.ProgressionAvailable && game.ProfileSavePath == report.profile && earnedMatches;
                // Any stage whose completion differs from its mask bit fails the baseline; for
                // example, bit 0 covers stage 1.
                for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage) != ((earned.stageMask & (1 << (stage - 1))) != 0)) report.baselineMatched = false;
                for (int mode = 0; mode < 3; mode++) for (int stage = 1; stage <= 25; stage++)
                    if (legacy.HasModeVictory(Modes[mode], stage) != ((SourceModeMask(mode) & (1 << (stage - 1))) != 0)) report.baselineMatched = false;
                report.apexUnlockedAtStart = legacy.ApexUnlocked;
                // The RNG is replaced by reflection so that every combat roll after this point
                // comes from Seed.
                FieldInfo rng = typeof(PortGame).GetField("random", BindingFlags.Instance | BindingFlags.NonPublic);
                if (rng == null) throw new MissingFieldException("PortGame.random");
                System.Random random = new System.Random(Seed); rng.SetValue(game, random);
                // ReferenceEquals confirms that the game now holds exactly this Random instance.
                report.seedApplied = object.ReferenceEquals(rng.GetValue(game), random);
                if (!report.baselineMatched || !report.seedApplied) throw new InvalidOperationException("Earned baseline/seed proof failed.");
                // Handlers are attached and active is set before the clock starts, so the first
                // stage's spawn and combat events are counted.
                game.Notice += Notice; game.CreatureEvent += Creature; game.CombatEvent += Combat; active = true; timer.Start(); priorRealtime = Time.realtimeSinceStartup;
                // The first stage starts immediately; later stages wait for nextHubWall.
                HubPolicy(); StartStage();
            }

            /// <summary>
            /// Advances one rendered frame: it records frame timing, checks the budget, then
            /// steers, casts and ticks combat, settles or starts stages, writes progress every 30 s
            /// and raises any save problem.
            /// </summary>
            public void Step()
            {
                // If the component were enabled or time were scaled, the game would advance on its
                // own as well as through CombatTick here.
                if (game.enabled || !Mathf.Approximately(Time.timeScale, 1f)) throw new InvalidOperationException("Clock ownership changed.");
                float now = Time.realtimeSinceStartup; report.maxFrameWallGap = Mathf.Max(report.maxFrameWallGap, now - priorRealtime); priorRealtime = now;
                report.maxRawFrameDelta = Mathf.Max(report.maxRawFrameDelta, Time.deltaTime);
                // Only clampedFrames++ is conditional; frames++ runs on every Step that gets this
                // far.
                if (Time.deltaTime > 0.1f) report.clampedFrames++; report.frames++;
                // Checked before any tick, so no combat time is added once the budget is spent.
                if (Wall >= Budget) { report.outcome = "660 wall second bound"; Done = true; return; }
                if (game.State.inCombat)
                {
                    // Steering and casting happen before the tick; a cast can end combat, so the
                    // state is checked again before ticking.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        // A 0.25 s hitch is ticked as 0.1 s, so coreSeconds can fall behind wall
                        // time.
                        float delta = Mathf.Min(Time.deltaTime, 0.1f);
                        if (delta < 0f || float.IsNaN(delta) || float.IsInfinity(delta)) throw new InvalidOperationException("Invalid actual frame delta.");
                        report.coreSeconds += delta; if (run != null) run.coreSeconds += delta;
                        // Charges and the timer are read before the tick; consumed charges count
                        // only when the guard timer outlasts this tick's delta.
                        int beforeGuard = game.State.echoGuardCharges; bool guard = game.State.echoGuardTimer > delta;
                        tickArgs[0] = delta; combatTick.Invoke(game, tickArgs);
                        int charges = guard ? Math.Max(0, beforeGuard - game.State.echoGuardCharges) : 0;
                        if (charges > 0)
                        {
                            // Each consumed charge pulls cooldowns forward by 1 + 0.1 × max(1,
                            // level). For example, 2 charges at level 3 give 2 × 1.3 = 2.6 s.
                            float reduction = charges * (1f + 0.1f * Math.Max(1, game.Level("echoGuard")));
                            // Iterates over a copy of the keys so that writing the values does not
                            // happen while the dictionary is being enumerated.
                            foreach (string id in new List<string>(due.Keys)) due[id] -= reduction;
                            Stamp("EchoGuardCooldownReduction", "charges=" + charges + " seconds=" + reduction);
                        }
                    }
                    ObserveApex(); ObservePopulation();
                    // After a non-standard expedition or frenzy run ends, local cooldown
                    // expectations are dropped, as StartStage also does for those runs.
                    if (!game.State.inCombat && run != null && (run.expedition != "standard" || run.mode == "frenzy")) { due.Clear(); castTime.Clear(); }
                    if (game.State.inCombat) SampleCooldowns();
                    // Combat ended this frame, either by a tick, by a cast, or by victory or
                    // death, so the run is closed now.
                    if (!game.State.inCombat) EndStage();
                }
                else if (legacy.HasPendingVictory)
                {
                    // Outside combat, an unsettled victory is committed before the hub runs; a
                    // failed commit stops the session with the save problem.
                    if (!legacy.TryCommitPendingVictory()) throw new IOException("Pending victory: " + legacy.SaveProblem);
                }
                else if (Wall >= nextHubWall)
                {
                    // Stages above 25 do not exist in the masks, so an unlock beyond 25 is treated
                    // as illegal state.
                    if (game.State.maxStageUnlocked > 25) throw new InvalidOperationException("Illegal stage unlock.");
                    HubPolicy();
                    // Mode rotation begins once stage 25 is completed or after 420 wall seconds,
                    // whichever comes first; it is entered only once.
                    if (!modePhase && (legacy.HasCompletedStage(25) || Wall >= 420f))
                    { modePhase = true; Stamp("ModePhase", legacy.HasCompletedStage(25) ? "native stage25 victory" : "420s constrained time"); }
                    StartStage();
                }
                if (Wall >= nextProgressWall)
                {
                    nextProgressWall = Wall + 30f; report.wallSeconds = Wall;
                    // Writes the partial report so a crash or kill still leaves recent progress on
                    // disk.
                    File.WriteAllText(summary, JsonUtility.ToJson(report, true));
                    UnityEngine.Debug.Log("PORT_PROGRESSION_JOURNEY_PROGRESS: wall=" + report.wallSeconds.ToString("0") + " stage=" + game.State.currentStageLevel + " wins=" + report.stageVictories + " deaths=" + report.deaths + " casts=" + report.acceptedSkillCasts);
                }
                // Any save problem reported by the legacy journey ends the session through Fail.
                if (!string.IsNullOrEmpty(legacy.SaveProblem)) throw new IOException(legacy.SaveProblem);
            }

            /// <summary>
            /// Spends resources between stages: it claims achievements, greedily buys the cheapest
            /// eligible shop item up to 96 times, buys each affordable unowned ally, and unlocks
            /// every skill whose level requirement is met.
            /// </summary>
            private void HubPolicy()
            {
                if (game.State.inCombat) throw new InvalidOperationException("Hub policy during combat.");
                // Claims come first so that their coins or tokens can fund the purchases below.
                ClaimReady();
                // Each pass rescans every group and buys one item, so costs updated by the
                // previous purchase are respected; the loop stops early when nothing is eligible.
                for (int upgradesBought = 0; upgradesBought < 96; upgradesBought++)
                {
                    string candidate = null; double candidateCost = double.PositiveInfinity;
                    foreach (PortDef[] group in ShopGroups) foreach (PortDef d in group)
                    {
                        // Offline upgrades, the movementClicks nodes and ids containing "Shiny" or
                        // "Spawn" are never bought by this policy.
                        string id = d.id; if (d.category == "offline" || id == "movementClicks1" || id == "movementClicks2" || id == "movementClicks3" || id.Contains("Shiny") || id.Contains("Spawn")) continue;
                        // A tower upgrade is skipped until its tower is owned. The prefix "flame"
                        // maps to flameTower, "gas" to gasTower, and anything else to midasTower.
                        if (d.category == "towerUpgrade" && game.Level(id.StartsWith("flame") ? "flameTower" : id.StartsWith("gas") ? "gasTower" : "midasTower") == 0) continue;
                        // attackSpeed and projectileSpeed are bought to level 1 only.
                        if ((id == "attackSpeed" || id == "projectileSpeed") && game.Level(id) >= 1) continue;
                        // Cost must be positive and strictly below the best so far, so free items
                        // are never chosen and ties keep the first one found.
                        if (game.IsVisible(id) && game.IsUnlocked(id) && game.CanBuy(id) && game.Cost(id) > 0 && game.Cost(id) < candidateCost) { candidate = id; candidateCost = game.Cost(id); }
                    }
                    if (candidate == null) break;
                    Buy(candidate, false);
                }
                ClaimReady();
                // Each ally is bought at most once here, and only while its level is 0 and CanBuy
                // allows it.
                foreach (PortDef ally in PortCatalog.Allies) if (game.Level(ally.id) == 0 && game.CanBuy(ally.id))
                {
                    AllyBuy buy = new AllyBuy { id = ally.id, wall = Wall, playerLevel = game.State.playerLevel, tokenCost = ally.bossTokenCost, prestigeCost = ally.baseCost,
                        tokensBefore = game.State.bossTokens, prestigeBefore = game.State.prestigePoints };
                    // CanBuy said yes, so a refusal from BuyAlly is treated as an inconsistency
                    // and stops the session.
                    if (!game.BuyAlly(ally.id)) throw new InvalidOperationException("Affordable ally rejected: " + ally.id);
                    buy.tokensAfter = game.State.bossTokens; buy.prestigeAfter = game.State.prestigePoints; report.allies.Add(buy); report.allyBuys++;
                }
                ClaimReady();
                // Unlocks every catalog skill whose unlockLevel the player has reached, in catalog
                // order.
                foreach (PortDef skill in PortCatalog.Skills) if (game.State.playerLevel >= skill.unlockLevel && !game.IsSkillUnlocked(skill.id))
                {
                    if (!game.UnlockSkill(skill.id)) throw new InvalidOperationException("Legal skill unlock rejected: " + skill.id);
                    Stamp("SkillUnlocked", skill.id + " level=" + game.State.playerLevel);
                }
                if (game.State.currentClass == "PENDING_CLASS_SELECTION") throw new InvalidOperationException("Unexpected pending class state in non-prestige progression Journey.");
            }

            /// <summary>
            /// An achievement is claimable when its level is 0 and its progress has reached the
            /// catalog unlockLevel, which serves as the threshold here.
            /// </summary>
            private void ClaimReady()
            {
                foreach (PortDef achievement in PortCatalog.Achievements) if (game.Level(achievement.id) == 0 && game.AchievementProgress(achievement.id) >= achievement.unlockLevel)
                {
                    Claim claim = new Claim { id = achievement.id, wall = Wall, playerLevel = game.State.playerLevel,
                        progress = game.AchievementProgress(achievement.id), threshold = achievement.unlockLevel, coinsBefore = game.State.coins, tokensBefore = game.State.bossTokens };
                    // Eligibility was just checked, so a rejected claim stops the session.
                    if (!game.ClaimAchievement(achievement.id)) throw new InvalidOperationException("Eligible claim rejected: " + achievement.id);
                    claim.coinsAfter = game.State.coins; claim.tokensAfter = game.State.bossTokens; report.claims.Add(claim); report.achievementClaims++;
                }
            }

            /// <summary>
            /// Buys one level of a node and logs its effect. With requireFree set, a nonzero cost
            /// throws before buying; HubPolicy passes false.
            /// </summary>
            private void Buy(string id, bool requireFree)
            {
                Purchase purchase = new Purchase { id = id, wall = Wall, playerLevel = game.State.playerLevel, beforeLevel = game.Level(id), cost = game.Cost(id), coinsBefore = game.State.coins,
                    healthBefore = game.State.maxHealth, damageBefore = game.State.toolDamage, speedBefore = game.State.attackSpeed };
                if (requireFree && purchase.cost != 0) throw new InvalidOperationException("Sword cost unexpectedly nonzero.");
                // CanBuy is checked again right before BuyNode; either refusal stops the session.
                if (!game.CanBuy(id) || !game.BuyNode(id)) throw new InvalidOperationException("Legal purchase rejected: " + id);
                purchase.afterLevel = game.Level(id); purchase.coinsAfter = game.State.coins;
                purchase.healthAfter = game.State.maxHealth; purchase.damageAfter = game.State.toolDamage; purchase.speedAfter = game.State.attackSpeed;
                // A successful purchase must raise the level by exactly one.
                if (purchase.afterLevel != purchase.beforeLevel + 1) throw new InvalidOperationException("Purchase level did not increase.");
                report.purchases.Add(purchase);
                if (purchase.cost == 0) report.zeroCostPurchases++; else report.paidPurchases++;
            }

            /// <summary>
            /// Selects and starts the next stage. In standard play it picks the highest uncompleted
            /// unlocked stage, or one lower after three deaths in a row. In the mode phase it
            /// rotates mode, biome and expedition together and caps the stage.
            /// </summary>
            private void StartStage()
            {
                int stage = 0; bool fallback = false;
                if (modePhase)
                {
                    int checks = 0;
                    // Advances modeIndex past locked modes; checks stops the search after one full
                    // cycle.
                    while (checks < Modes.Length && !legacy.IsModeUnlocked(Modes[modeIndex % Modes.Length])) { modeIndex++; checks++; }
                    // With no mode unlocked, the session drops back to standard play and restarts
                    // selection; modePhase is false by then, so the recursion goes one level deep.
                    if (checks == Modes.Length) { modePhase = false; Stamp("ModesUnavailable", "no native mode unlocked"); StartStage(); return; }
                    // Modes, Biomes and Expeditions are index-aligned, so one rotor value picks
                    // all three.
                    int rotor = modeIndex % Modes.Length; string mode = Modes[rotor];
                    if (!legacy.IsModeUnlocked(mode) || !legacy.SelectMode(mode) || !game.SetBiome(Biomes[rotor]) || !game.SetExpedition(Expeditions[rotor]))
                        throw new InvalidOperationException("Native mode/biome/expedition selection failed: " + mode);
                    // The cap grows by one every three mode runs: modeIndex 0 to 2 gives 17, and 3
                    // to 5 gives 18. It is also bounded by maxStageUnlocked and HighestStage.
                    stage = Math.Min(game.State.maxStageUnlocked, Math.Min(legacy.HighestStage, 17 + modeIndex / 3));
                    if (stage < 1) throw new InvalidOperationException("No earned stage available for mode.");
                }
                else
                {
                    if (!legacy.SelectMode("standard") || !game.SetBiome("jungle") || !game.SetExpedition("standard")) throw new InvalidOperationException("Native standard selection failed.");
                    // Scans down from min(25, maxStageUnlocked). For example, with 12 unlocked and
                    // stages 1 to 11 completed, stage 12 is picked.
                    for (int unfinished = Math.Min(25, game.State.maxStageUnlocked); unfinished >= 1; unfinished--) if (!legacy.HasCompletedStage(unfinished)) { stage = unfinished; break; }
                    // When every unlocked stage is completed, the highest unlocked one is
                    // replayed.
                    if (stage == 0) stage = Math.Min(25, game.State.maxStageUnlocked);
                    // Fallback applies only above stage 1 and uses up one owed fallback run.
                    fallback = fallbackRemaining > 0 && stage > 1;
                    if (fallback) { stage--; fallbackRemaining--; report.fallbackRuns++; }
                }
                if (!game.SelectStage(stage) || !game.StartCombat()) throw new InvalidOperationException("Native stage start failed: " + stage);
                // When the game offers a buff choice on start, the first offered id is always
                // taken.
                if (game.State.pendingCombatChoice)
                {
                    string[] choices = game.BuffChoiceIds;
                    if (choices == null || choices.Length == 0 || !game.ChooseCombatBuff(choices[0])) throw new InvalidOperationException("Native offered combat buff rejected.");
                }
                if (!game.State.inCombat) throw new InvalidOperationException("Stage did not enter combat.");
                // Cooldown expectations are not carried into non-standard expeditions or frenzy
                // runs.
                if (game.State.activeExpedition != "standard" || game.ChronicleMode == "frenzy") { due.Clear(); castTime.Clear(); }
                apexExpiryPending = false;
                // repeatStage is read before the run can win, so it reflects completion at start.
                run = new StageRun { stage = stage, startLevel = game.State.playerLevel, startWall = Wall, repeatStage = legacy.HasCompletedStage(stage), fallback = fallback,
                    mode = game.ChronicleMode, biome = game.ActiveBiome.id, expedition = game.ActiveExpedition.id };
                // In the mode phase, the combination the game reports as active must equal the one
                // just selected.
                if (modePhase && (run.mode != Modes[modeIndex % Modes.Length] || run.biome != Biomes[modeIndex % Modes.Length] || run.expedition != Expeditions[modeIndex % Modes.Length]))
                    throw new InvalidOperationException("Native selected mode combination not active.");
                // The boss is cleared so a boss from the previous run is not targeted.
                report.highestStageEntered = Math.Max(report.highestStageEntered, stage); report.stages.Add(run); boss = null;
                Stamp("StageStarted", "stage=" + stage);
            }

            /// <summary>
            /// Closes the current run: it records the end state, settles the victory with the
            /// legacy journey, checks the mode receipt, updates win and death streaks, advances the
            /// mode rotation and confirms that Apex state was cleared.
            /// </summary>
            private void EndStage()
            {
                if (run == null) return;
                run.endWall = Wall; run.endLevel = game.State.playerLevel; run.endHealth = game.State.currentHealth;
                // -1 means no boss was seen in this run.
                run.bossHealthAtEnd = boss == null ? -1f : boss.health; run.kills = game.State.combatKills;
                run.outcome = run.victory ? "BossVictory" : run.death ? "Death" : "Ended";
                // Settlement runs before HasModeVictory is read, so the receipt reflects the
                // committed victory.
                if (!legacy.TryCommitPendingVictory()) throw new IOException("Stage settlement: " + legacy.SaveProblem);
                run.modeReceipt = run.victory && run.mode != "standard" && legacy.HasModeVictory(run.mode, run.stage);
                if (run.victory && run.mode != "standard" && !run.modeReceipt) throw new InvalidOperationException("Native mode victory receipt missing.");
                if (run.victory)
                {
                    // A win resets the death streak.
                    if (run.repeatStage) report.repeatedStageVictories++; else report.uniqueStageVictories++;
                    consecutiveDeaths = 0;
                }
                else if (run.death && !run.fallback && ++consecutiveDeaths >= 3) { fallbackRemaining = 1; consecutiveDeaths = 0; }
                // Every finished mode run advances the rotation, whether it was won or lost.
                if (modePhase) modeIndex++;
                // Leaving combat must leave Apex charge, remaining time and the active flag all at
                // zero.
                if (!game.State.inCombat && (game.ApexCharge != 0f || game.ApexRemaining != 0f || game.ApexActive))
                    throw new InvalidOperationException("Apex combat exit did not clear native state.");
                report.apexExitCleared = true; apexWasActive = false; apexExpiryPending = false; observedApexCharge = 0f;
                // A one-second gap is kept before the hub runs and the next stage starts.
                Stamp("StageEnded", run.outcome + " stage=" + run.stage); run = null; boss = null; nextHubWall = Wall + 1f;
            }

            /// <summary>
            /// Picks one of eight compass directions, 45° apart, by scoring a probe point 35 units
            /// away, and feeds it to the keyboard move API.
            /// </summary>
            private void Steer()
            {
                Vector2 p = new Vector2(game.State.player.x, game.State.player.y);
                // A living boss is always targeted first.
                PortEnemy target = boss != null && boss.health > 0 ? boss : null;
                // Otherwise the nearest living enemy by squared distance is targeted.
                if (target == null) { float best = float.PositiveInfinity; foreach (PortEnemy e in game.State.enemies) if (e.health > 0) { float d = (new Vector2(e.x, e.y) - p).sqrMagnitude; if (d < best) { best = d; target = e; } } }
                float bestScore = float.NegativeInfinity; Vector2 bestDir = Vector2.right;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f; Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); Vector2 candidate = p + dir * 35f;
                    float clearance = 300f;
                    // Clearance is the smallest gap between the probe point and any non-target
                    // enemy, after subtracting both radii, starting from 300.
                    foreach (PortEnemy e in game.State.enemies) if (!object.ReferenceEquals(e, target)) clearance = Mathf.Min(clearance, Vector2.Distance(candidate, new Vector2(e.x, e.y)) - e.radius - game.State.player.radius);
                    // Clearance is capped at 80 before weighting, so open space beyond 80 units
                    // adds nothing.
                    float score = Mathf.Min(80f, clearance) * 1.3f;
                    // Probe points within 35 units of an arena edge lose 1000 points.
                    if (candidate.x < 35f || candidate.y < 35f || candidate.x > game.OriginalCanvasWidth - 35f || candidate.y > game.OriginalCanvasHeight - 35f) score -= 1000f;
                    // Distances away from the preferred range cost points: for a boss, contact
                    // distance plus 25; for other enemies, 80. For example, a normal enemy at 100
                    // costs 20. Being closer than the radii plus 8 costs another 500.
                    if (target != null) { float d = Vector2.Distance(candidate, new Vector2(target.x, target.y)); score -= Mathf.Abs(d - (target.isBoss ? target.radius + game.State.player.radius + 25f : 80f)); if (d < target.radius + game.State.player.radius + 8f) score -= 500f; }
                    // Strictly greater scores win, so ties keep the earlier angle; without any
                    // candidate the direction stays right.
                    if (score > bestScore) { bestScore = score; bestDir = dir; }
                }
                // Movement is begun on the first frame and updated afterwards.
                if (game.KeyboardMoving) game.UpdateKeyboardMove(bestDir); else game.BeginKeyboardMove(bestDir);
            }

            /// <summary>
            /// Tries each unlocked skill that is off cooldown, logs each attempt, and for casts the
            /// game accepts, records the due time and checks that an immediate repeat is refused.
            /// </summary>
            private void CastSkills()
            {
                if (!game.State.inCombat) return;
                PortEnemy target = null;
                // Targets the first living enemy in list order, not the nearest one.
                foreach (PortEnemy enemy in game.State.enemies) if (enemy.health > 0) { target = enemy; break; }
                if (target == null) return;
                foreach (PortDef skill in PortCatalog.Skills)
                {
                    string id = skill.id;
                    // Skips locked skills, skills with more than 0.001 s of cooldown left, and
                    // heals at full health.
                    if (!game.IsSkillUnlocked(id) || game.SkillCooldownRemaining(id) > 0.001f || id == "healSkill" && game.State.currentHealth >= game.State.maxHealth) continue;
                    SkillCast cast = new SkillCast { id = id, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel, wall = Wall, nativeRealtime = Time.realtimeSinceStartup,
                        cooldownBefore = game.SkillCooldownRemaining(id), recast = acceptedById.ContainsKey(id) };
                    // If a ChronicleSkill event is raised during the calls below, Combat
                    // increments the counter, and the difference marks the cast as natively
                    // accepted.
                    int before = report.acceptedSkillCasts;
                    cast.useAccepted = game.UseSkill(id);
                    // These three skills are aimed with a canvas click at the target's position
                    // after UseSkill.
                    if (cast.useAccepted && (id == "focusShot" || id == "meteor" || id == "deathMark")) cast.targetAccepted = game.CanvasClick(target.x, target.y);
                    cast.nativeCastAccepted = report.acceptedSkillCasts > before; cast.cooldownAfter = game.SkillCooldownRemaining(id);
                    report.skills.Add(cast);
                    // Only accepted casts that started a cooldown while still in combat enter the
                    // cooldown bookkeeping.
                    if (cast.nativeCastAccepted && cast.cooldownAfter > 0f && game.State.inCombat)
                    {
                        acceptedById[id] = acceptedById.ContainsKey(id) ? acceptedById[id] + 1 : 1;
                        // due = now + cooldownAfter. The immediate SampleOne should therefore show
                        // an error near zero.
                        float now = Time.realtimeSinceStartup; castTime[id] = now; due[id] = now + cast.cooldownAfter; SampleOne(id, now);
                        // A second UseSkill must return false and raise no event; otherwise the
                        // session stops.
                        int guardBefore = report.acceptedSkillCasts; cast.immediateRepeatRejected = !game.UseSkill(id) && report.acceptedSkillCasts == guardBefore;
                        if (!cast.immediateRepeatRejected) throw new InvalidOperationException("Immediate cooldown repeat was accepted: " + id); report.immediateRepeatRejections++;
                    }
                    // A cast that ends combat stops the loop, so no further skills are tried
                    // against a finished stage.
                    if (!game.State.inCombat) break;
                }
            }

            /// <summary>
            /// Samples every tracked cooldown at most once per 0.25 wall seconds.
            /// </summary>
            private void SampleCooldowns()
            {
                if (Wall < nextCooldownWall) return; nextCooldownWall = Wall + 0.25f;
                foreach (KeyValuePair<string, float> pair in due) SampleOne(pair.Key, Time.realtimeSinceStartup);
            }

            /// <summary>
            /// Compares the locally expected remaining cooldown with the native value. For example,
            /// with due 10.0 and now 7.5, expected is 2.5; an actual 2.53 is within the 0.05 s
            /// tolerance.
            /// </summary>
            private void SampleOne(string id, float now)
            {
                float expected = Mathf.Max(0f, due[id] - now), actual = game.SkillCooldownRemaining(id), error = Mathf.Abs(expected - actual);
                report.cooldownSamples.Add(new CooldownSample { id = id, wall = Wall, nativeRealtime = now, castRealtime = castTime[id], dueRealtime = due[id], expectedRemaining = expected, actualRemaining = actual, error = error });
                if (error > 0.05f) report.cooldownMismatches++;
            }

            /// <summary>
            /// Asks the capture callback for a screenshot once per name; it does nothing when no
            /// callback was given.
            /// </summary>
            private void CaptureOnce(string name)
            {
                if (capture == null || report.captures.Contains(name)) return;
                capture(name); report.captures.Add(name); Stamp("UnityCaptureRequested", name);
            }

            /// <summary>
            /// Per-frame Apex tracking: it records peaks, detects native expiry, activates Apex
            /// when eligible (through the UI callback first) and requests the milestone
            /// screenshots.
            /// </summary>
            private void ObserveApex()
            {
                if (run == null || !game.State.inCombat) return;
                float charge = game.ApexCharge, remaining = game.ApexRemaining;
                report.maxApexCharge = Mathf.Max(report.maxApexCharge, charge); report.maxApexRemaining = Mathf.Max(report.maxApexRemaining, remaining);
                run.maxApexCharge = Mathf.Max(run.maxApexCharge, charge); run.maxApexRemaining = Mathf.Max(run.maxApexRemaining, remaining);
                // Expiry means Apex was active on the previous observation and is not now, while
                // combat continues.
                bool nativeExpiry = apexWasActive && !game.ApexActive && game.State.inCombat;
                if (nativeExpiry) { report.apexExpiries++; apexExpiryPending = true; Stamp("NativeApexExpired", "stage=" + run.stage); }
                apexWasActive = game.ApexActive;
                if (game.CanApex)
                {
                    // The UI callback is tried first, so activation normally follows the same path
                    // as a player click.
                    bool routed = activateApexFromUi != null && activateApexFromUi();
                    // When the callback returns false, the session waits up to five frames before
                    // trying the direct fallback; returning early also skips the capture checks
                    // below for that frame.
                    if (!routed && activateApexFromUi != null && ++apexUiWaitFrames <= 5) return;
                    // If neither route works, or Apex is not active afterwards, the session stops.
                    if (!(routed || game.ActivateApex()) || !game.ApexActive) throw new InvalidOperationException("Native Apex activation rejected while eligible.");
                    apexUiWaitFrames = 0;
                    report.apexActivationRoute = routed ? "PortApp Apex button callback" : "native ActivateApex fallback"; report.apexActivations++; apexWasActive = true;
                    // Charge resets to zero on activation, so the next rise is logged from zero.
                    observedApexCharge = 0f; report.maxApexRemaining = Mathf.Max(report.maxApexRemaining, game.ApexRemaining); run.maxApexRemaining = Mathf.Max(run.maxApexRemaining, game.ApexRemaining);
                    Stamp("NativeApexActivated", report.apexActivationRoute + " stage=" + run.stage);
                    if (!capturedApex) { CaptureOnce("progression-apex-active.png"); capturedApex = true; }
                }
                // The sustain screenshot is taken once, when between 5 and 8 seconds of Apex
                // remain.
                if (game.ApexActive && game.ApexRemaining <= 8f && game.ApexRemaining >= 5f && !capturedApexSustain) { CaptureOnce("progression-apex-sustain.png"); capturedApexSustain = true; }
                if (game.ApexActive && game.ApexRemaining <= 1.3f && !capturedApexEnd) { CaptureOnce("progression-apex-ending.png"); capturedApexEnd = true; }
                // The expiry screenshot is taken on the frame after expiry is detected, not on the
                // same frame.
                if (apexExpiryPending && !nativeExpiry && !game.ApexActive && !capturedApexExpiry) { CaptureOnce("progression-apex-expired.png"); capturedApexExpiry = true; apexExpiryPending = false; }
                if (!capturedLate && run.stage >= 18 && run.bossSpawned) { CaptureOnce("progression-late-boss.png"); capturedLate = true; }
                if (!capturedStage25 && run.stage == 25 && run.bossSpawned) { CaptureOnce("progression-stage25-boss.png"); capturedStage25 = true; }
                // One screenshot per non-standard mode, once a boss has spawned or at least eight
                // enemies are present; CaptureOnce removes duplicates by file name.
                if (modePhase && run.mode != "standard" && (run.bossSpawned || game.State.enemies.Count >= 8)) CaptureOnce("progression-mode-" + run.mode + ".png");
            }

            /// <summary>
            /// Bosses are keyed by name, other enemies by variant, or by type when the variant is
            /// empty.
            /// </summary>
            private static string Identity(PortEnemy enemy) { return enemy.isBoss ? "boss:" + enemy.name : string.IsNullOrEmpty(enemy.variant) ? enemy.type : enemy.variant; }
            /// <summary>
            /// Linear search, with a new entry added on a miss, so every later lookup finds the
            /// same object.
            /// </summary>
            private Population PopulationFor(string id) { foreach (Population p in report.population) if (p.id == id) return p; Population created = new Population { id = id }; report.population.Add(created); return created; }
            /// <summary>
            /// Counts the living enemies this frame, in total and per identity, and raises the peak
            /// values.
            /// </summary>
            private void ObservePopulation()
            {
                if (run == null || !game.State.inCombat) return;
                Dictionary<string, int> counts = new Dictionary<string, int>(); int living = 0;
                foreach (PortEnemy enemy in game.State.enemies) if (enemy.health > 0) { living++; string id = Identity(enemy); int current; counts[id] = counts.TryGetValue(id, out current) ? current + 1 : 1; }
                report.maxConcurrentEnemies = Math.Max(report.maxConcurrentEnemies, living); run.maxConcurrentEnemies = Math.Max(run.maxConcurrentEnemies, living);
                foreach (KeyValuePair<string, int> pair in counts) { Population p = PopulationFor(pair.Key); p.maxConcurrent = Math.Max(p.maxConcurrent, pair.Value); }
            }
            /// <summary>
            /// Handles spawn and kill notices: it updates population counts, logs charge gains on
            /// kills, and tracks boss spawn and kill for the current run.
            /// </summary>
            private void Creature(PortEnemy enemy, bool killed)
            {
                // Ignores events after Dispose clears active.
                if (!active || enemy == null) return;
                Population p = PopulationFor(Identity(enemy)); if (killed) p.defeated++; else p.spawned++;
                if (killed) ObserveCharge("native kill:" + Identity(enemy));
                if (run != null && enemy.isBoss)
                {
                    // The boss reference is updated on both spawn and kill, so EndStage can read
                    // its final health.
                    boss = enemy;
                    if (killed) { run.bossKilled = true; report.nativeBossKills++; Stamp("NativeBossKilled", enemy.name); }
                    else { run.bossSpawned = true; Stamp("NativeBossSpawn", enemy.name + " hp=" + enemy.maxHealth); }
                }
            }
            /// <summary>
            /// Maps native combat event ids to report counters and run outcome flags.
            /// </summary>
            private void Combat(string id)
            {
                if (!active) return;
                if (id == "ChronicleSkill") { report.acceptedSkillCasts++; ObserveCharge("native skill"); }
                // The return skips the death check, so a BossVictory event never also counts as a
                // death.
                if (id == "BossVictory") { report.stageVictories++; if (run != null) run.victory = true; Stamp("NativeBossVictory", ""); return; }
                if (id == "Death") { report.deaths++; if (run != null) run.death = true; Stamp("NativeDeath", ""); }
            }
            /// <summary>
            /// Counts game notices that begin with the native "Save failed: " prefix; Finish
            /// requires this count to be zero.
            /// </summary>
            private void Notice(string message) { if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) report.saveFailures++; }
            /// <summary>
            /// Logs a charge gain only when the charge rose while Apex was inactive and a run is
            /// open; the observed value is updated on every call.
            /// </summary>
            private void ObserveCharge(string source)
            {
                float after = game.ApexCharge;
                if (after > observedApexCharge && !game.ApexActive && run != null)
                    report.apexChargeEvents.Add(new ApexChargeEvent { source = source, mode = game.ChronicleMode, stage = run.stage, wall = Wall, before = observedApexCharge, after = after });
                observedApexCharge = after;
            }
            private void Stamp(string name, string detail) { report.events.Add(new Stamp { name = name, detail = detail, wall = Wall, core = report.coreSeconds, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel }); }
            /// <summary>
            /// Builds a Snapshot from game state. Skills, claims and allies are listed by id when
            /// their level is positive; nodes are listed with their levels.
            /// </summary>
            private Snapshot Snap()
            {
                // The kills field is taken from achievementStats.zombieKills, not from per-run
                // combat kills.
                PortState s = game.State; Snapshot v = new Snapshot { wall = Wall, core = report.coreSeconds, health = s.currentHealth, maxHealth = s.maxHealth,
                    toolDamage = s.toolDamage, attackSpeed = s.attackSpeed, projectileSpeed = s.projectileSpeed, level = s.playerLevel, stage = s.currentStageLevel,
                    maxStageUnlocked = s.maxStageUnlocked, completedStages = legacy.CompletedStages, sword = game.Level("sword"), kills = s.achievementStats.zombieKills,
                    claimedCount = s.achievementStats.claimedCount, coins = s.coins, xp = s.currentXP, requiredXp = s.requiredXP, bossTokens = s.bossTokens,
                    prestigePoints = s.prestigePoints, inCombat = s.inCombat, pendingChoice = s.pendingCombatChoice, playerX = s.player.x, playerY = s.player.y,
                    selectedBiome = s.selectedBiome, selectedExpedition = s.selectedExpedition };
                foreach (PortLevel skill in s.unlockedSkills) if (skill.level > 0) v.unlockedSkills.Add(skill.id);
                foreach (PortLevel claim in s.claimedAchievements) if (claim.level > 0) v.claimedAchievements.Add(claim.id);
                foreach (PortLevel ally in s.allyUpgrades) if (ally.level > 0) v.purchasedAllies.Add(ally.id);
                // Normal, weapon and tower upgrades are merged into one list in that order.
                foreach (PortLevel node in s.normalUpgrades) if (node.level > 0) v.purchasedNodes.Add(node.id + ":" + node.level);
                foreach (PortLevel node in s.weaponUpgrades) if (node.level > 0) v.purchasedNodes.Add(node.id + ":" + node.level);
                foreach (PortLevel node in s.towerUpgrades) if (node.level > 0) v.purchasedNodes.Add(node.id + ":" + node.level);
                return v;
            }
            /// <summary>
            /// Compares the owned normal, weapon and tower levels with the last afterLevel logged
            /// per id in the source purchase log; both must have the same number of ids and the
            /// same levels.
            /// </summary>
            private bool SameEarnedInventory(PortFreshJourneyProbe.Report source)
            {
                Dictionary<string, int> sourceLevels = new Dictionary<string, int>();
                foreach (PortFreshJourneyProbe.Purchase p in source.purchases) sourceLevels[p.id] = p.afterLevel;
                Dictionary<string, int> present = new Dictionary<string, int>();
                foreach (PortLevel v in game.State.normalUpgrades) if (v.level > 0) present[v.id] = v.level;
                foreach (PortLevel v in game.State.weaponUpgrades) if (v.level > 0) present[v.id] = v.level;
                foreach (PortLevel v in game.State.towerUpgrades) if (v.level > 0) present[v.id] = v.level;
                if (sourceLevels.Count != present.Count) return false;
                foreach (KeyValuePair<string, int> pair in sourceLevels) { int actual; if (!present.TryGetValue(pair.Key, out actual) || actual != pair.Value) return false; }
                return true;
            }
            /// <summary>
            /// The cross-report comparison leaves out player position, which the same-type overload
            /// below includes.
            /// </summary>
            private static bool SameSnapshot(PortFreshJourneyProbe.Snapshot a, Snapshot b)
            {
                return a.level == b.level && a.stage == b.stage && a.maxStageUnlocked == b.maxStageUnlocked && a.completedStages == b.completedStages && a.sword == b.sword
                    && a.kills == b.kills && a.claimedCount == b.claimedCount && a.coins == b.coins && a.xp == b.xp && a.requiredXp == b.requiredXp && a.bossTokens == b.bossTokens && a.prestigePoints == b.prestigePoints
                    && Mathf.Abs(a.health - b.health) < .0001f && Mathf.Abs(a.maxHealth - b.maxHealth) < .0001f && Mathf.Abs(a.toolDamage - b.toolDamage) < .0001f
                    && Mathf.Abs(a.attackSpeed - b.attackSpeed) < .0001f && Mathf.Abs(a.projectileSpeed - b.projectileSpeed) < .0001f
                    && Same(a.unlockedSkills, b.unlockedSkills) && Same(a.claimedAchievements, b.claimedAchievements) && Same(a.purchasedAllies, b.purchasedAllies);
            }
            /// <summary>
            /// Returns false if either snapshot is null; otherwise it compares counts exactly and
            /// floats within 0.0001.
            /// </summary>
            private static bool SameSnapshot(Snapshot a, Snapshot b)
            {
                return a != null && b != null && a.level == b.level && a.stage == b.stage && a.maxStageUnlocked == b.maxStageUnlocked && a.completedStages == b.completedStages && a.sword == b.sword
                    && a.kills == b.kills && a.claimedCount == b.claimedCount && a.coins == b.coins && a.xp == b.xp && a.requiredXp == b.requiredXp && a.bossTokens == b.bossTokens && a.prestigePoints == b.prestigePoints
                    && Mathf.Abs(a.health - b.health) < .0001f && Mathf.Abs(a.maxHealth - b.maxHealth) < .0001f && Mathf.Abs(a.toolDamage - b.toolDamage) < .0001f
                    && Mathf.Abs(a.attackSpeed - b.attackSpeed) < .0001f && Mathf.Abs(a.projectileSpeed - b.projectileSpeed) < .0001f
                    && Mathf.Abs(a.playerX - b.playerX) < .0001f && Mathf.Abs(a.playerY - b.playerY) < .0001f
                    && Same(a.unlockedSkills, b.unlockedSkills) && Same(a.claimedAchievements, b.claimedAchievements) && Same(a.purchasedAllies, b.purchasedAllies);
            }

            /// <summary>
            /// Closes any open stage, settles and saves, checks final stage and mode rights against
            /// the recorded runs, reloads the profile and services, compares everything with the
            /// pre-reload state, and sets completed only when every check passes.
            /// </summary>
            public void Finish()
            {
                // A stage still running at budget end is exited through the native ExitCombat and
                // closed like any other run.
                if (game.State.inCombat) { Stamp("BudgetExit", "native ExitCombat at bounded end"); if (!game.ExitCombat()) throw new InvalidOperationException("Native budget exit failed."); EndStage(); }
                if (!legacy.TryCommitPendingVictory()) throw new IOException("Final Chronicle settlement: " + legacy.SaveProblem);
                // An explicit save; Core.Update is disabled, so no periodic save happens.
                report.checkpointSaved = game.TrySave();
                if (!report.checkpointSaved || report.saveFailures != 0 || !string.IsNullOrEmpty(legacy.SaveProblem)) throw new IOException("Native checkpoint/save failed.");
                report.final = Snap(); report.apexUnlockedAtEnd = legacy.ApexUnlocked; report.journalBeforeReload = CopyJournal();
                // Chronicle totals, stages and mode rights are captured before reload so the
                // reloaded values can be compared with them.
                int beforeVictories = legacy.TotalVictories, beforeKills = legacy.TotalKills, beforeCasts = legacy.TotalSkillCasts, beforeStage = legacy.HighestStage;
                string beforeMode = legacy.SelectedMode; bool[] beforeStages = new bool[25]; bool[,] beforeModes = new bool[3, 25];
                for (int stage = 1; stage <= 25; stage++) beforeStages[stage - 1] = legacy.HasCompletedStage(stage);
                for (int mode = 0; mode < 3; mode++) for (int stage = 1; stage <= 25; stage++)
                {
                    // A mode victory is expected when the source mask had it or any recorded run
                    // of that mode and stage was won.
                    bool expected = (SourceModeMask(mode) & (1 << (stage - 1))) != 0;
                    foreach (StageRun run in report.stages) if (run.mode == Modes[mode] && run.stage == stage && run.victory) expected = true;
                    beforeModes[mode, stage - 1] = legacy.HasModeVictory(Modes[mode], stage);
                    // The live rights must match that expectation exactly, in both directions.
                    if (beforeModes[mode, stage - 1] != expected) throw new InvalidOperationException("Chronicle mode rights differ from native StageRun victories: " + Modes[mode] + " stage=" + stage);
                    if (beforeModes[mode, stage - 1])
                    {
                        if (mode == 0) report.finalMeteorMask |= (1 << (stage - 1));
                        else if (mode == 1) report.finalBroodMask |= (1 << (stage - 1));
                        else report.finalFrenzyMask |= (1 << (stage - 1));
                    }
                }
                for (int stage = 1; stage <= 25; stage++)
                {
                    // The same rule applies to standard stage completion, using the source stage
                    // mask and any winning run on the stage.
                    bool expected = (earned.stageMask & (1 << (stage - 1))) != 0;
                    foreach (StageRun run in report.stages) if (run.stage == stage && run.victory) expected = true;
                    if (beforeStages[stage - 1] != expected) throw new InvalidOperationException("Chronicle stage rights differ from native StageRun victories: " + stage);
                    if (beforeStages[stage - 1]) report.finalStageMask |= (1 << (stage - 1));
                }
                // Excavation state is compared as serialized JSON; trail opt-in and hint values
                // are copied.
                string excavationBefore = JsonUtility.ToJson(excavation.State); bool trailOpt = trail.OptIn; bool trailHint = trail.HasHint; int trailRow = trail.HintRow;
                // The journal is saved explicitly before the reload so its records are on disk.
                journal.Save();
                if (!game.StartJourney()) throw new IOException("Final profile reload failed.");
                // Each service reloads its own state after the profile restart, before anything is
                // compared.
                legacy.Load(); journal.Load(); excavation.Load(); trail.Load(); report.reloaded = Snap(); report.journalAfterReload = CopyJournal();
                report.journalReloadMatched = SameJournal(report.journalBeforeReload, report.journalAfterReload);
                report.chronicleReloadMatched = legacy.TotalVictories == beforeVictories && legacy.TotalKills == beforeKills && legacy.TotalSkillCasts == beforeCasts && legacy.HighestStage == beforeStage && legacy.SelectedMode == beforeMode && !legacy.HasPendingVictory;
                for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage) != beforeStages[stage - 1]) report.chronicleReloadMatched = false;
                for (int mode = 0; mode < 3; mode++) for (int stage = 1; stage <= 25; stage++) if (legacy.HasModeVictory(Modes[mode], stage) != beforeModes[mode, stage - 1]) report.chronicleReloadMatched = false;
                // Every mode receipt recorded during the session must still be present after the
                // reload.
                foreach (StageRun run in report.stages) if (run.modeReceipt && !legacy.HasModeVictory(run.mode, run.stage)) report.chronicleReloadMatched = false;
                report.excavationReloadMatched = JsonUtility.ToJson(excavation.State) == excavationBefore;
                report.fieldTrailReloadMatched = trail.OptIn == trailOpt && trail.HasHint == trailHint && trail.HintRow == trailRow;
                report.purchasesReloadMatched = true; Dictionary<string, int> finalBuys = new Dictionary<string, int>();
                // Keeps the last afterLevel per id, which is the highest level bought in this
                // session.
                foreach (Purchase p in report.purchases) finalBuys[p.id] = p.afterLevel;
                foreach (KeyValuePair<string, int> p in finalBuys) if (game.Level(p.Key) != p.Value) report.purchasesReloadMatched = false;
                report.achievementsReloadMatched = Same(report.final.claimedAchievements, report.reloaded.claimedAchievements);
                report.alliesReloadMatched = Same(report.final.purchasedAllies, report.reloaded.purchasedAllies);
                report.skillsReloadMatched = Same(report.final.unlockedSkills, report.reloaded.unlockedSkills);
                // reloadMatched combines the field-by-field snapshot comparison, player position,
                // biome, expedition, node list and every per-service flag.
                report.reloadMatched = legacy.ProgressionAvailable && string.IsNullOrEmpty(legacy.SaveProblem) && report.final.level == report.reloaded.level && report.final.stage == report.reloaded.stage
                    && report.final.maxStageUnlocked == report.reloaded.maxStageUnlocked && report.final.completedStages == report.reloaded.completedStages && report.final.sword == report.reloaded.sword
                    && report.final.coins == report.reloaded.coins && report.final.xp == report.reloaded.xp && report.final.requiredXp == report.reloaded.requiredXp && report.final.bossTokens == report.reloaded.bossTokens && report.final.prestigePoints == report.reloaded.prestigePoints
                    && Mathf.Abs(report.final.health - report.reloaded.health) < .0001f && Mathf.Abs(report.final.maxHealth - report.reloaded.maxHealth) < .0001f
                    && Mathf.Abs(report.final.toolDamage - report.reloaded.toolDamage) < .0001f && Mathf.Abs(report.final.attackSpeed - report.reloaded.attackSpeed) < .0001f
                    && Mathf.Abs(report.final.projectileSpeed - report.reloaded.projectileSpeed) < .0001f && Mathf.Abs(report.final.playerX - report.reloaded.playerX) < .0001f && Mathf.Abs(report.final.playerY - report.reloaded.playerY) < .0001f
                    && report.final.selectedBiome == report.reloaded.selectedBiome && report.final.selectedExpedition == report.reloaded.selectedExpedition
                    && Same(report.final.purchasedNodes, report.reloaded.purchasedNodes) && report.purchasesReloadMatched
                    && report.achievementsReloadMatched && report.alliesReloadMatched && report.skillsReloadMatched
                    && report.journalReloadMatched && report.chronicleReloadMatched && report.excavationReloadMatched && report.fieldTrailReloadMatched;
                if (!report.reloadMatched) throw new InvalidOperationException("Progression profile/services reload mismatch.");
                report.skillEvidence = report.acceptedSkillCasts > 0 ? "Native ChronicleSkill events accepted. Individual casts, recasts and realtime cooldown samples are recorded." : "No native skill cast; skill usability and cooldown decay are not established.";
                // completed also requires zero cooldown mismatches and zero save failures.
                report.wallSeconds = Wall; report.completed = report.baselineMatched && report.saveFailures == 0 && report.cooldownMismatches == 0 && report.checkpointSaved && report.reloadMatched;
                if (!report.completed) throw new InvalidOperationException("Progression diagnostic integrity gate failed.");
            }
            /// <summary>
            /// Order-free comparison: equal counts and every value of a found in b.
            /// </summary>
            private static bool Same(List<string> a, List<string> b)
            {
                if (a.Count != b.Count) return false;
                foreach (string value in a) if (!b.Contains(value)) return false;
                return true;
            }
            /// <summary>
            /// Builds new record objects with id, encounters and defeats, so later changes to the
            /// journal's records do not alter the copy.
            /// </summary>
            private List<PortCreatureRecord> CopyJournal()
            {
                List<PortCreatureRecord> copy = new List<PortCreatureRecord>();
                foreach (PortCreatureRecord record in journal.Records) copy.Add(new PortCreatureRecord { id = record.id, encounters = record.encounters, defeats = record.defeats });
                return copy;
            }
            /// <summary>
            /// Matches records by id; equal counts and equal encounter and defeat counts are
            /// required for every entry.
            /// </summary>
            private static bool SameJournal(List<PortCreatureRecord> before, List<PortCreatureRecord> after)
            {
                if (before.Count != after.Count) return false;
                foreach (PortCreatureRecord entry in before)
                {
                    PortCreatureRecord counterpart = after.Find(delegate (PortCreatureRecord candidate) { return candidate.id == entry.id; });
                    if (counterpart == null || counterpart.encounters != entry.encounters || counterpart.defeats != entry.defeats) return false;
                }
                return true;
            }
            /// <summary>
            /// Exceptions from CombatTick arrive wrapped in TargetInvocationException, so the inner
            /// exception is recorded instead. Setting Done ends the Step loop.
            /// </summary>
            public void Fail(Exception e) { Exception root = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; report.error = root.GetType().Name + ": " + root.Message; report.outcome = "diagnostic error"; report.wallSeconds = Wall; Done = true; }
            /// <summary>
            /// Detaches handlers and ends keyboard movement so the game keeps no hooks or held
            /// input after the probe.
            /// </summary>
            public void Dispose() { active = false; game.Notice -= Notice; game.CreatureEvent -= Creature; game.CombatEvent -= Combat; game.EndKeyboardMove(); timer.Stop(); }
        }

        /// <summary>
        /// Index-aligned with Biomes and Expeditions, and in the same order as the mask index used
        /// by SourceModeMask and Finish.
        /// </summary>
        private static readonly string[] Modes = { "meteor", "brood", "frenzy" };
        private static readonly string[] Biomes = { "amberSavanna", "frostHollows", "fossilCavern" };
        private static readonly string[] Expeditions = { "stampede", "amberStorm", "fossilTrial" };

        /// <summary>
        /// Coroutine entry point: the caller yields it each frame. It throws after writing the
        /// summary when the session did not complete.
        /// </summary>
        public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation excavation, PortFieldTrail trail, string output,
            EarnedBaseline earned, Func<bool> activateApexFromUi, Action<string> capture)
        {
            // The game must be disabled, so that only CombatTick advances it, and its
            // LegacyJourney must be the passed instance.
            if (game == null || legacy == null || journal == null || excavation == null || trail == null || game.LegacyJourney != legacy || game.enabled || !Mathf.Approximately(Time.timeScale, 1f))
                throw new InvalidOperationException("Progression probe requires the disabled isolated Core and all bound services.");
            Directory.CreateDirectory(output); string summary = Path.Combine(output, "progression-journey-summary.json");
            // An existing summary is never overwritten, so each session needs a fresh output
            // folder.
            if (File.Exists(summary)) throw new IOException("Refusing to overwrite progression Journey summary.");
            Report report = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = Application.unityVersion, output = Path.GetFullPath(output), profile = game.ProfileSavePath };
            Session session = new Session(game, legacy, journal, excavation, trail, report, summary, earned, activateApexFromUi, capture);
            try
            {
                // A failure in Begin marks Done, so the Step loop is skipped and Finish is not
                // called.
                try { session.Begin(); } catch (Exception e) { session.Fail(e); }
                // The yield comes before Step, so the first tick happens on the next rendered
                // frame after Begin.
                while (!session.Done) { yield return null; try { session.Step(); } catch (Exception e) { session.Fail(e); break; } }
                // Finish runs only when no error was recorded; reaching the budget leaves the
                // error empty.
                if (string.IsNullOrEmpty(report.error)) { try { session.Finish(); } catch (Exception e) { session.Fail(e); } }
            }
            finally { session.Dispose(); File.WriteAllText(summary, JsonUtility.ToJson(report, true)); }
            // An incomplete session surfaces as an exception carrying the recorded error text.
            if (!report.completed) throw new InvalidOperationException("Progression Journey diagnostic incomplete: " + report.error);
            UnityEngine.Debug.Log("PORT_PROGRESSION_JOURNEY_PROBE_OK: stages=" + report.stageVictories + " deaths=" + report.deaths + " casts=" + report.acceptedSkillCasts + " wall=" + report.wallSeconds + " summary=" + summary);
        }
    }
}
