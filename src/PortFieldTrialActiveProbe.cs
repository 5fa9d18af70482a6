/*
 * Runs a diagnostic bot through two arms, "read" and then "break", each on a new isolated profile,
 * and writes the results to a JSON summary. Run is a coroutine that builds one Session per arm,
 * calls Begin once, yields one frame before each Step until Done, calls Finish when the arm has no
 * error, and always calls Dispose. Session holds all per-arm state: a Stopwatch wall clock, the
 * current Hunt, a live boss reference and cooldown expiries. Its handlers for the game's Notice,
 * CreatureEvent and CombatEvent and the journal's Changed event fill the Arm counters and event
 * log. Combat advances only through a reflected private CombatTick call made in Step, so the
 * caller must keep the game component disabled and timeScale at 1 for the whole run.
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
    /// <summary>Bounded, clearly non-replay, non-acceptance diagnostic for the two field-trial notes and an active skill-enabled bot.</summary>
    public static class PortFieldTrialActiveProbe
    {
        /// <summary>
        /// Wall-clock budget in seconds, read from Session's Stopwatch. Step ends the arm once Wall
        /// reaches it, and ShopAtHub stops buying at the same point.
        /// </summary>
        const float Budget = 180f;
        /// <summary>
        /// Absolute tolerance Finish uses when it compares maxHealth, toolDamage, attackSpeed and
        /// projectileSpeed before and after the reload. For example, 10.00005 against 10.0 passes,
        /// and 10.0002 against 10.0 fails.
        /// </summary>
        const float ReloadStatTolerance = 0.0001f;
        /// <summary>
        /// Checked only in the hub branch of Step, before a new hunt starts. The eighth hunt
        /// therefore still runs until it ends or the budget runs out.
        /// </summary>
        const int HuntLimit = 8;
        /// <summary>
        /// Used to reach PortGame's private instance members by reflection: CombatTick, the random
        /// field, SpawnBoss and DamageEnemy.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Top-level JsonUtility document. The fixed text fields describe the run, and arms gets
        /// one entry per arm that was started, so a full run holds two.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public string utc, unityVersion, output;
            public bool completed; public int version = 2;
            public string policyId = "cheapest-listed-speed-cap1-v2";
            public string comparison = "Build44 report v1 baseline: same seeds 7102/7101, Stage1 fixture, shop list/order/strict cheapest-price tie rule, movement/skill policies and 180 wall seconds / 8 hunts. Only purchase-policy change: attackSpeed and projectileSpeed are excluded once their native level is at least 1. Render/frame pacing is not replay-deterministic.";
            public string error = "";
            public string purpose = "Two isolated active bot arms, read/break, after an explicit Stage1 native boss-kill/1HP fixture including its rewards. Thereafter native Stage2 HP, spawns, movement, loot, XP and boss. No injected resources, skill unlocks, teleport, target HP changes or clock changes. Candidate and trial failure do not end a hunt. Not fresh earned progression, human play, natural balance acceptance or proof that both notes are achievable by this bot.";
            public string clockPolicy = "One CombatTick(min(Time.deltaTime,0.1)) per actual yielded frame; the caller's PortApp.Update owns journal.Tick, with no second helper tick. timeScale must remain 1. Stopwatch wall time and summed Core time are separate. Synchronous captures, saves and hub delays consume wall time. Native skill cooldown uses Time.realtimeSinceStartup; no cooldown writes. 180 wall seconds and at most 8 hunts per arm, plus bounded settlement/reload overhead. Disabled Core.Update means its periodic autosave is absent; native start/purchase/death/victory/exit saves and the final checkpoint remain active.";
            public string policy = "Sword1 to10 via nine original zero-cost BuyNode calls. Further affordable listed purchases use the same cheapest-legal choice, except attackSpeed and projectileSpeed are bought only from level0 to1; level-gated public UnlockSkill only in hub. No achievement claims, allies, class selection, prestige, offline claim or excavation. Eight-direction position-aware steering every frame; instantaneous exact-position knowledge is a bot advantage. Freeze and other unlocked skills use native public APIs; zero unlocked/cast skills is a valid result, not a skill-time proof.";
            public string purchaseEvidence = "Each accepted BuyNode logs its immediate native derived stats before/after. observedStatChanged covers only maxHealth, toolDamage, attackSpeed, projectileSpeed, coinMultiplier and maxMovementClicks. It is not measured DPS/survival or a complete benefit/unlock audit; no production stats are written by this logging. Observational work consumes measured wall time, with no extra Save, ApplyUpgrades or Tick call.";
            public string reloadEvidence = "Final checkpoint reload compares every distinct actually purchased ID/level exactly, plus maxHealth/toolDamage/attackSpeed/projectileSpeed with absolute tolerance 0.0001, alongside the existing Level/Sword/Coins/XP/Chronicle checks. This is a diagnostic gate, not a requirement to win or acquire a note.";
            public string tracePolicy = "Field phase changes observed synchronously via journal.Changed, and native creature/combat events, with wall/Core stamps. Samples, population and movement distances are post-tick. Movement changes count only changed normalized directions sent to the native hold API; same-direction polls are excluded. Skill casts require the native ChronicleSkill event, not merely target arming.";
            public List<Arm> arms = new List<Arm>();
        }

        /// <summary>
        /// Results for one arm. Counters are filled by Step, Buy, CastSkills and the Session event
        /// handlers, and the reload flags are filled by Finish.
        /// </summary>
        [Serializable]
        public sealed class Arm
        {
            public string choice, profile; public int seed, hunts;
            public int deaths, nativeBossKills, bossVictories, candidates, trialFailures;
            public int movementStarts, directionChanges, acceptedSkillCasts, zeroCostPurchases, paidPurchases;
            public int nativeSaveFailures, clockSamples, clockMismatches, clampedFrames, peakPopulation;
            /// <summary>
            /// startedFresh and seedApplied are set in Begin. checkpointSaved, reloadMatched and
            /// finished are set only by a Finish that returns normally.
            /// </summary>
            public bool startedFresh, seedApplied, checkpointSaved, reloadMatched;
            public bool noteBeforeReload, noteAfterReload, stage2BeforeReload, stage2AfterReload, finished;
            public bool purchasedLevelsReloadMatched, derivedStatsReloadMatched;
            /// <summary>
            /// Only Finish or Fail assigns wallSeconds. preparationWallSeconds covers the Stage1
            /// fixture, which runs before the main Stopwatch starts. captureWallSeconds is
            /// contained in wall time, not added to it.
            /// </summary>
            public float wallSeconds, coreSeconds, preparationWallSeconds, captureWallSeconds;
            public float maxFrameWallGap, maxRawFrameDelta, maxCooldownError;
            /// <summary>
            /// Snapshots taken at fixed points: fresh right after the first StartJourney,
            /// afterFixture after the Stage1 victory commit, final after the checkpoint save, and
            /// reloaded after the second StartJourney.
            /// </summary>
            public Snapshot fresh, afterFixture, final, reloaded;
            public string outcome = "", error = "", skillEvidence = "", cooldownEvidence = "", finalStatus = "";
            public float reloadStatTolerance = ReloadStatTolerance;
            /// <summary>
            /// -1 means the event never happened. Each value is written only the first time its
            /// event occurs.
            /// </summary>
            public float firstCandidateWall = -1f, firstNaturalVictoryWall = -1f;
            public List<Hunt> battles = new List<Hunt>();
            public List<Stamp> events = new List<Stamp>();
            public List<Purchase> purchases = new List<Purchase>();
            public List<PurchasedLevel> purchasedLevelReload = new List<PurchasedLevel>();
            public List<Skill> skills = new List<Skill>();
            public List<Snapshot> samples = new List<Snapshot>();
            public List<string> unlockedSkills = new List<string>();
        }
        /// <summary>
        /// Point-in-time copy of player state plus ownership of this arm's note. Step adds one
        /// every five wall seconds, and the fixed arm points also use it.
        /// </summary>
        [Serializable] public sealed class Snapshot
        {
            public float wall, core, health, maxHealth, toolDamage, attackSpeed, projectileSpeed;
            public int level, stage, sword, population;
            public double coins, xp, requiredXp, bossTokens;
            public bool note, inCombat;
        }
        /// <summary>
        /// One per StartHunt. The candidate, boss and target flags are set by the Changed, Creature
        /// and Combat handlers, and EndHunt cross-checks them against the committed note.
        /// </summary>
        [Serializable] public sealed class Hunt
        {
            public int number, startLevel, endLevel, kills, peakPopulation;
            public float startWall, endWall, coreSeconds, endHealth, targetMaxHealth, bossMaxHealth;
            public bool targetSeen, candidate, bossSpawned, bossKilled, bossVictory, committedNote;
            /// <summary>
            /// Stays -1 until a boss reference exists. After that, each post-tick Step overwrites
            /// it, and so does EndHunt.
            /// </summary>
            public float bossEndHealth = -1f;
            public string outcome = "", trialFailure = "", bossHealthObservation = "not seen";
        }
        [Serializable] public sealed class Stamp
        {
            public string eventName, detail; public int hunt; public float wall, core;
        }
        /// <summary>
        /// Derived stats captured immediately before and after a single BuyNode call.
        /// </summary>
        [Serializable] public sealed class Purchase
        {
            public string id; public float wall; public int beforeLevel, afterLevel;
            public double price, beforeCoins, afterCoins;
            public float beforeMaxHealth, afterMaxHealth, beforeToolDamage, afterToolDamage;
            public float beforeAttackSpeed, afterAttackSpeed, beforeProjectileSpeed, afterProjectileSpeed;
            public float beforeCoinMultiplier, afterCoinMultiplier;
            public int beforeMaxMovementClicks, afterMaxMovementClicks;
            public bool observedStatChanged;
        }

        /// <summary>
        /// One row per UseSkill attempt, including attempts that do not produce a native
        /// ChronicleSkill event.
        /// </summary>
        [Serializable] public sealed class Skill
        {
            public string id; public int hunt; public float wall, core, nativeRealtime, beforeCooldown, afterCooldown;
            public bool armed, targetAccepted, acceptedNativeCast;
        }

        /// <summary>
        /// One row per distinct purchased id, comparing its level before and after the reload.
        /// </summary>
        [Serializable] public sealed class PurchasedLevel
        {
            public string id; public int beforeReload, afterReload; public bool matched;
        }

        /// <summary>
        /// Candidates for hub purchases. ShopAtHub uses a strict less-than on cost, so on a price
        /// tie the entry earlier in this array is bought.
        /// </summary>
        static readonly string[] Shop = {"maxHealth1", "attackSpeed", "damageBoost1", "coinMultiplier", "projectileSpeed", "maxHealth2", "damageBoost2", "bow", "dagger", "hammer", "movementClicks1"};

        /// <summary>
        /// Each arm must finish with no error before the next one runs. The summary is rewritten
        /// after every arm and again in the finally block. The method throws at the end unless both
        /// arms pass every gate.
        /// </summary>
        public static IEnumerator Run(PortGame game, PortLegacyJourney journal, string output, Action<string> capture = null)
        {
            // The journal must be the same instance the game holds as LegacyJourney, so the
            // journal's events and state match the combat being ticked.
            if (game == null || journal == null || !ReferenceEquals(game.LegacyJourney, journal)) throw new InvalidOperationException("Active diagnostic requires the caller's bound isolated game/journal.");
            // The game component must be disabled because Step drives combat itself. If the
            // component were enabled, its own Update would advance the game as well.
            if (game.enabled || !Mathf.Approximately(UnityEngine.Time.timeScale, 1f)) throw new InvalidOperationException("Active diagnostic requires disabled automatic Core Update and timeScale=1.");
            Directory.CreateDirectory(output);
            string summary = Path.Combine(output, "field-trial-active-summary.json");
            // An existing summary stops the run before any profile or game state is touched.
            if (File.Exists(summary)) throw new IOException("Refusing to overwrite an existing active diagnostic summary.");
            Report report = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = UnityEngine.Application.unityVersion, output = Path.GetFullPath(output) };
            // Holds the live Session so the finally block can record and dispose it if control
            // leaves the loop mid-arm.
            Session active = null;
            try
            {
                string[] choices = {"read", "break"};
                for (int a = 0; a < choices.Length; a++)
                {
                    string choice = choices[a];
                    // The read arm uses seed 7102 and the break arm uses 7101. Each arm's profile
                    // file lives in the output directory, and Begin refuses a path that already
                    // exists.
                    Arm arm = new Arm { choice = choice, seed = choice == "read" ? 7102 : 7101, profile = Path.Combine(report.output, "active-" + choice + ".profile.json") };
                    report.arms.Add(arm);
                    active = new Session(game, journal, arm, capture);
                    // A failed Begin goes through Fail, which sets Done, so the frame loop below
                    // is skipped.
                    try { active.Begin(); }
                    catch (Exception e) { active.Fail(e); }
                    // Yielding before each Step gives every Step a new frame, so Time.deltaTime
                    // and realtimeSinceStartup reflect that frame. An exception in Step ends the
                    // arm through Fail.
                    while (!active.Done) { yield return null; try { active.Step(); } catch (Exception e) { active.Fail(e); } }
                    // Finish is skipped for an arm with an error, so such an arm stays unfinished.
                    // The finally block runs Dispose even when Finish throws.
                    try { if (string.IsNullOrEmpty(arm.error)) active.Finish(); }
                    catch (Exception e) { active.Fail(e); }
                    finally { active.Dispose(); active = null; }
                    // Writing after every arm keeps the results of completed arms on disk if a
                    // later arm stops the run.
                    File.WriteAllText(summary, UnityEngine.JsonUtility.ToJson(report, true));
                    UnityEngine.Debug.Log("PORT_FIELD_TRIAL_ACTIVE_ARM: " + choice + " outcome=" + arm.outcome +
                                          " candidates=" + arm.candidates + " naturalBossWins=" + arm.bossVictories +
                                          " noteReload=" + arm.noteAfterReload + " wall=" + arm.wallSeconds +
                                          " core=" + arm.coreSeconds + " error=" + arm.error);
                    // An error stops the loop, so a failing read arm leaves only one arm in the
                    // report and completed ends up false.
                    if (!string.IsNullOrEmpty(arm.error)) break;
                }
                // A run is complete only with two arms. Each must be finished, error-free, free of
                // native save failures and cooldown mismatches, have a saved checkpoint, and pass
                // the reload comparison.
                report.completed = report.arms.Count == 2;
                foreach (Arm arm in report.arms) if (!arm.finished || !string.IsNullOrEmpty(arm.error) ||
                    arm.nativeSaveFailures != 0 || arm.clockMismatches != 0 || !arm.checkpointSaved || !arm.reloadMatched) report.completed = false;
            }
            finally
            {
                // An arm still live here gets an interruption error before Dispose unsubscribes
                // its handlers. The summary written next therefore shows that error.
                if (active != null) { active.Fail(new InvalidOperationException("Diagnostic coroutine interrupted.")); active.Dispose(); }
                File.WriteAllText(summary, UnityEngine.JsonUtility.ToJson(report, true));
            }
            // Thrown only after the summary is written, so the file on disk holds the failing
            // state the message points to.
            if (!report.completed) throw new InvalidOperationException("Active diagnostic incomplete; inspect " + summary);
            UnityEngine.Debug.Log("PORT_FIELD_TRIAL_ACTIVE_DIAGNOSTIC_COMPLETED: two bounded real-time bot arms executed; natural wins are results, not an acceptance requirement. " + summary);
        }

        /// <summary>
        /// All state for one arm. The Stopwatch, event subscriptions and hunt fields are per
        /// instance, and Dispose ends the instance's use.
        /// </summary>
        sealed class Session : IDisposable
        {
            readonly PortGame game; readonly PortLegacyJourney journal; readonly Arm arm; readonly Action<string> capture;
            readonly Stopwatch timer = new Stopwatch();
            /// <summary>
            /// Looked up once when the Session is created. Begin throws if the lookup found
            /// nothing.
            /// </summary>
            readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private);
            /// <summary>
            /// One argument array, reused for every frame's CombatTick invoke.
            /// </summary>
            readonly object[] tickArgs = new object[1];
            /// <summary>
            /// Maps a skill id to the realtimeSinceStartup value at which its cooldown should reach
            /// zero. CastSkills fills it, WatchCooldowns compares against it, and it is cleared at
            /// the start and end of each hunt.
            /// </summary>
            readonly Dictionary<string, float> watchedUntil = new Dictionary<string, float>();
            /// <summary>
            /// active stays false until the fixture is over, so the fixture's boss kill and victory
            /// are never counted. finishing silences Changed while Finish exits and reloads.
            /// </summary>
            Hunt battle; PortEnemy currentBoss; UnityEngine.Vector2 lastDirection; bool active, finishing;
            /// <summary>
            /// Wall time stays zero during Begin's preparation, because the timer starts only after
            /// the fixture.
            /// </summary>
            float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }
            string Note { get { return arm.choice == "read" ? "pachy_read" : "pachy_break"; } }
            /// <summary>
            /// nextSampleWall starts at 0, so the first Step takes a sample at once. nextHubWall
            /// sets a one-second hub pause after each hunt, and nextWatchWall limits cooldown
            /// checks to one every 0.25 s.
            /// </summary>
            bool candidateCapturePending; float previousFrameRealtime; float nextHubWall; float nextSampleWall; float nextWatchWall;
            string previousPhase = "";
            public bool Done { get; private set; }

            public Session(PortGame game, PortLegacyJourney journal, Arm arm, Action<string> capture) { this.game = game; this.journal = journal; this.arm = arm; this.capture = capture; }

            /// <summary>
            /// Begin checks preconditions and starts a new profile, seeds the RNG, then runs the
            /// Stage1 fixture with a one-HP boss. Only after that does it start the clock and
            /// subscribe the handlers. It then buys the free sword levels, configures the Stage2
            /// trial and starts the first hunt.
            /// </summary>
            public void Begin()
            {
                if (tick == null) throw new MissingMethodException("CombatTick");
                if (game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active || journal.HasPendingVictory)
                    throw new InvalidOperationException("Caller must provide an idle isolated game with no pending transaction.");
                // The profile and its .bak and .chronicle.json companions must be absent, so
                // StartJourney creates new progress. startedFresh checks that right afterwards.
                if (File.Exists(arm.profile) || File.Exists(arm.profile + ".bak") || File.Exists(arm.profile + ".chronicle.json"))
                    throw new IOException("Active arm must use a new isolated profile.");
                var preparation = Stopwatch.StartNew();
                // Notice is subscribed, and the save path set, before StartJourney, so a save
                // failure during profile creation is counted and lands in this arm's file.
                game.Notice += Notice;
                game.SavePathOverride = arm.profile;
                // These canvas dimensions are the bounds Steer uses for its 35-unit edge penalty.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                if (!game.StartJourney()) throw new IOException("Fresh Journey start failed.");
                journal.Load();
                arm.fresh = Snap();
                arm.startedFresh = game.IsJourney && game.ProfileSavePath == arm.profile && game.State.playerLevel == 1 &&
                    game.State.coins == 0 && game.State.bossTokens == 0 && game.State.prestigePoints == 0 &&
                    game.State.maxStageUnlocked == 1 && game.Level("sword") == 1 && journal.CompletedStages == 0;
                if (!arm.startedFresh) throw new InvalidOperationException("New profile contains unexpected progress.");

                // Replaces PortGame's private random with one seeded per arm. ReferenceEquals
                // confirms the field now holds exactly that instance.
                FieldInfo randomField = typeof(PortGame).GetField("random", Private);
                System.Random next = new System.Random(arm.seed);
                if (randomField == null) throw new MissingFieldException("PortGame.random");
                randomField.SetValue(game, next);
                arm.seedApplied = ReferenceEquals(randomField.GetValue(game), next);
                if (!arm.seedApplied) throw new InvalidOperationException("Seed assignment failed.");
                // Fixture: start Stage1 combat, spawn the boss through the private SpawnBoss, and
                // set its health to 1. Two damage through the private DamageEnemy then kills it,
                // so the native kill, rewards and pending victory all follow. The victory must
                // then commit as stage 1.
                if (!game.StartCombat()) throw new InvalidOperationException("Unlock fixture start failed.");
                Invoke("SpawnBoss");
                PortEnemy boss = game.State.enemies.Find(e => e.isBoss);
                if (boss == null) throw new InvalidOperationException("Unlock fixture boss absent.");
                boss.health = boss.maxHealth = 1f;
                Invoke("DamageEnemy", boss, 2f, boss.x, boss.y, false);
                if (!journal.HasCompletedStage(1) || !journal.TryCommitPendingVictory()) throw new IOException("Unlock fixture not committed.");
                arm.afterFixture = Snap();
                arm.preparationWallSeconds = (float)preparation.Elapsed.TotalSeconds;
                // The clock and event handlers start only here, so fixture time and fixture events
                // are excluded from the arm's counts.
                timer.Start();
                active = true;
                game.CreatureEvent += Creature; game.CombatEvent += Combat; journal.Changed += Changed;
                Record("FixtureBoundary", "Stage1 HP fixture ended. Following native hunts have no HP/spawn/position/currency writes.");
                // Nine purchases starting from the sword level 1 confirmed above. requireFree
                // makes any nonzero price throw, which ends the arm.
                for (int i = 1; i < 10; i++) Buy("sword", true);
                // Any native configuration call that returns false aborts the arm. The trial
                // choice is this arm's "read" or "break".
                if (!game.SelectStage(2) || !game.SetBiome("amberSavanna") || !game.SetExpedition("stampede") || !journal.SelectFieldTrial(arm.choice))
                    throw new InvalidOperationException("Native trial configuration failed.");
                // The first shop visit and hunt happen inside Begin, so the first Step already
                // finds the game in combat.
                ShopAtHub(); StartHunt(); Capture("arm-start");
                // Baseline for maxFrameWallGap. Without it, the first gap would be measured from
                // zero.
                previousFrameRealtime = UnityEngine.Time.realtimeSinceStartup;
            }

            /// <summary>
            /// Runs once per yielded frame. Inside a hunt it steers, casts skills and ticks.
            /// Between hunts it waits for a pending victory to commit, then shops and starts the
            /// next hunt after the hub delay, until the budget or the hunt limit ends the arm.
            /// </summary>
            public void Step()
            {
                // Rechecked every frame. Re-enabling the component or changing timeScale mid-arm
                // would let something other than this loop drive the game clock.
                if (game.enabled || !Mathf.Approximately(UnityEngine.Time.timeScale, 1f)) throw new InvalidOperationException("Diagnostic clock ownership changed.");
                float realtime = UnityEngine.Time.realtimeSinceStartup;
                // Measured between Steps in real time, so the gap includes captures, saves and hub
                // work done in the previous Step.
                arm.maxFrameWallGap = Mathf.Max(arm.maxFrameWallGap, realtime - previousFrameRealtime);
                previousFrameRealtime = realtime;
                arm.maxRawFrameDelta = Mathf.Max(arm.maxRawFrameDelta, UnityEngine.Time.deltaTime);
                // A frame longer than 0.1 s is counted here and ticked as 0.1, so Core time falls
                // behind wall time. For example, a 0.25 s frame adds 0.1 to coreSeconds and 1 to
                // clampedFrames.
                if (UnityEngine.Time.deltaTime > .1f) arm.clampedFrames++;
                // The budget check comes first. A hunt still running is left to Finish, which
                // exits it.
                if (Wall >= Budget) { arm.outcome = "real-time budget"; Done = true; return; }
                if (game.State.inCombat)
                {
                    // Steering and casting happen before the tick. A skill can end combat, so
                    // inCombat is checked again before ticking.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        // Mathf.Min caps dt at 0.1. A negative or non-finite value throws, which
                        // ends the arm through Fail.
                        float dt = Mathf.Min(UnityEngine.Time.deltaTime, .1f);
                        if (dt < 0f || float.IsNaN(dt) || float.IsInfinity(dt)) throw new InvalidOperationException("Invalid frame delta.");
                        arm.coreSeconds += dt;
                        if (battle != null) battle.coreSeconds += dt;
                        // The only place combat time advances, through the private CombatTick with
                        // this frame's capped delta.
                        tickArgs[0] = dt; tick.Invoke(game, tickArgs);
                    }
                    WatchCooldowns();
                    arm.peakPopulation = Math.Max(arm.peakPopulation, game.State.enemies.Count);
                    if (battle != null)
                    {
                        battle.peakPopulation = Math.Max(battle.peakPopulation, game.State.enemies.Count);
                        // Reads the boss's health after the tick. The Creature handler keeps the
                        // live reference, so this reflects the current frame.
                        if (currentBoss != null) { battle.bossEndHealth = currentBoss.health; battle.bossHealthObservation = "post-tick live reference"; }
                    }
                    // The candidate screenshot is taken here, outside the Changed handler that set
                    // the flag, and after the tick that produced it.
                    if (candidateCapturePending) { candidateCapturePending = false; Capture("hunt-" + arm.hunts + "-candidate"); }
                    // Combat ended during this frame, by death, boss victory or exit, so the hunt
                    // is finalised now.
                    if (!game.State.inCombat) EndHunt();
                }
                else if (journal.HasPendingVictory) { if (!string.IsNullOrEmpty(journal.SaveProblem)) throw new IOException(journal.SaveProblem); }
                else if (Wall >= nextHubWall)
                {
                    // Reached only when out of combat, with no pending victory and after the hub
                    // delay. The hunt limit therefore cannot cut a hunt short.
                    if (arm.hunts >= HuntLimit) { arm.outcome = "eight-hunt bound"; Done = true; return; }
                    ShopAtHub(); StartHunt();
                }
                // Samples continue in the hub as well as in combat, on a five-second wall cadence.
                if (Wall >= nextSampleWall) { arm.samples.Add(Snap()); nextSampleWall = Wall + 5f; }
                if (float.IsNaN(game.State.currentHealth) || float.IsInfinity(game.State.currentHealth)) throw new InvalidOperationException("Non-finite health.");
                if (!string.IsNullOrEmpty(journal.SaveProblem)) throw new IOException(journal.SaveProblem);
            }

            /// <summary>
            /// Hunt numbers are 1-based through ++arm.hunts. Per-hunt steering, boss and cooldown
            /// state is reset before the native start.
            /// </summary>
            void StartHunt()
            {
                battle = new Hunt { number = ++arm.hunts, startWall = Wall, startLevel = game.State.playerLevel };
                arm.battles.Add(battle);
                currentBoss = null; watchedUntil.Clear(); lastDirection = UnityEngine.Vector2.zero; previousPhase = "";
                // Stage 2 is selected again for every hunt. All three checks must hold, or the arm
                // ends.
                if (!game.SelectStage(2) || !game.StartCombat() || !game.State.inCombat) throw new InvalidOperationException("Native Stage2 hunt failed to start.");
                Record("HuntStarted", "native Stage2 / Stampede / AmberSavanna / standard Chronicle");
            }

            /// <summary>
            /// Records the end state and commits any pending native victory. It then enforces that
            /// the note is committed exactly when the same hunt had a candidate, a boss kill and a
            /// boss victory.
            /// </summary>
            void EndHunt()
            {
                // Guards against a second call after battle was cleared, for example from Finish
                // after Step already ended the hunt.
                if (battle == null) return;
                battle.endWall = Wall; battle.endLevel = game.State.playerLevel; battle.endHealth = game.State.currentHealth; battle.kills = game.State.combatKills;
                if (currentBoss != null) { battle.bossEndHealth = currentBoss.health; battle.bossHealthObservation = "native terminal live reference"; }
                // An outcome already set by the Combat handler is kept. Otherwise the outcome
                // comes from the death flag and then the boss-defeated flag.
                if (string.IsNullOrEmpty(battle.outcome)) battle.outcome = game.State.isDead ? "Death" : game.State.bossDefeated ? "BossVictory" : "hunt ended";
                if (!journal.TryCommitPendingVictory()) throw new IOException("Native victory remains pending: " + journal.SaveProblem);
                // The first committed note ends the arm below, so a later hunt never sees a note
                // committed in an earlier one.
                battle.committedNote = journal.HasFieldNote(Note);
                if (battle.bossVictory && battle.bossKilled && battle.candidate && !battle.committedNote) throw new InvalidOperationException("Candidate plus same native boss victory did not commit note.");
                if (battle.committedNote && (!battle.bossVictory || !battle.bossKilled || !battle.candidate)) throw new InvalidOperationException("Unexpected note without same-hunt native candidate/boss evidence.");
                watchedUntil.Clear();
                if (battle.committedNote) { arm.outcome = "native candidate + boss + committed note"; Done = true; }
                // Starts the one-second hub pause that Step waits for before shopping again.
                battle = null; nextHubWall = Wall + 1f;
            }

            /// <summary>
            /// Makes up to 12 purchases per visit. Each round buys the cheapest visible item CanBuy
            /// allows, with attackSpeed and projectileSpeed skipped once they reach level 1. For
            /// example, if maxHealth1 and coinMultiplier both cost 10, maxHealth1 is chosen because
            /// it comes first. Afterwards it unlocks every skill the player's level allows.
            /// </summary>
            void ShopAtHub()
            {
                if (game.State.inCombat) throw new InvalidOperationException("Shop policy attempted during combat.");
                for (int guard = 0; guard < 12 && Wall < Budget; guard++)
                {
                    string affordable = null; double best = double.PositiveInfinity;
                    foreach (string id in Shop)
                    {
                        // Once attackSpeed or projectileSpeed reaches level 1, that item is never
                        // chosen again, whatever its price.
                        if ((id == "attackSpeed" || id == "projectileSpeed") && game.Level(id) >= 1) continue;
                        if (game.IsVisible(id) && game.CanBuy(id) && game.Cost(id) < best) { affordable = id; best = game.Cost(id); }
                    }
                    if (affordable == null) break;
                    Buy(affordable, false);
                }
                // Unlocks happen only here in the hub. Each successful unlock is logged with the
                // player level at that moment.
                foreach (PortDef skill in PortCatalog.Skills)
                    if (!game.IsSkillUnlocked(skill.id) && game.State.playerLevel >= skill.unlockLevel && game.UnlockSkill(skill.id))
                    { arm.unlockedSkills.Add(skill.id); Record("NativeSkillUnlocked", skill.id + " at level " + game.State.playerLevel); }
            }

            /// <summary>
            /// Captures price, coins and six derived stats, then calls BuyNode and captures them
            /// again. A rejected purchase throws instead of being skipped.
            /// </summary>
            void Buy(string id, bool requireFree)
            {
                var purchase = new Purchase { id = id, wall = Wall, beforeLevel = game.Level(id), price = game.Cost(id), beforeCoins = game.State.coins,
                    beforeMaxHealth = game.State.maxHealth, beforeToolDamage = game.State.toolDamage, beforeAttackSpeed = game.State.attackSpeed,
                    beforeProjectileSpeed = game.State.projectileSpeed, beforeCoinMultiplier = game.State.coinMultiplier,
                    beforeMaxMovementClicks = game.State.maxMovementClicks };
                // Applies only to the sword setup. Hub purchases pass false, so any price is
                // accepted there.
                if (requireFree && purchase.price != 0) throw new InvalidOperationException("Original Sword cost was not zero.");
                if (!game.CanBuy(id) || !game.BuyNode(id)) throw new InvalidOperationException("Policy purchase rejected: " + id);
                purchase.afterLevel = game.Level(id); purchase.afterCoins = game.State.coins;
                // The Purchase is added before its after-stats are filled. The list holds the same
                // object, so those fields still show up in the report.
                arm.purchases.Add(purchase);
                purchase.afterMaxHealth = game.State.maxHealth; purchase.afterToolDamage = game.State.toolDamage;
                purchase.afterAttackSpeed = game.State.attackSpeed; purchase.afterProjectileSpeed = game.State.projectileSpeed;
                purchase.afterCoinMultiplier = game.State.coinMultiplier; purchase.afterMaxMovementClicks = game.State.maxMovementClicks;
                // Exact float comparison: any change in one of the six listed stats sets the flag.
                // Other effects of the purchase are not observed.
                purchase.observedStatChanged = purchase.beforeMaxHealth != purchase.afterMaxHealth ||
                    purchase.beforeToolDamage != purchase.afterToolDamage || purchase.beforeAttackSpeed != purchase.afterAttackSpeed ||
                    purchase.beforeProjectileSpeed != purchase.afterProjectileSpeed || purchase.beforeCoinMultiplier != purchase.afterCoinMultiplier ||
                    purchase.beforeMaxMovementClicks != purchase.afterMaxMovementClicks;
                // Counted by the price read before the purchase.
                if (purchase.price == 0) arm.zeroCostPurchases++; else arm.paidPurchases++;
            }

            /// <summary>
            /// Scores eight compass directions at points 35 units out from the hero and holds the
            /// best one through the native keyboard API. Each score adds clearance from the other
            /// enemies, penalties for nearing the canvas edge or overlapping the target, and either
            /// a preferred distance to the target or, when evading, a reward for sideways offset
            /// from its aim.
            /// </summary>
            void Steer()
            {
                UnityEngine.Vector2 hero = new UnityEngine.Vector2(game.State.player.x, game.State.player.y);
                PortEnemy target = journal.FieldTrialTarget;
                // The field-trial target is chased only while it is alive, still in the enemy
                // list, and the trial is neither Failed nor Secured.
                bool trialTarget = target != null && target.health > 0f && game.State.enemies.Contains(target) &&
                    journal.FieldTrialPhase != PortFieldTrialPhase.Failed && journal.FieldTrialPhase != PortFieldTrialPhase.Secured;
                // Otherwise the live boss is the target, then the nearest living enemy. The result
                // can be null when no enemy is alive.
                if (!trialTarget) target = currentBoss != null && currentBoss.health > 0f ? currentBoss : NearestEnemy(hero);
                // Evasion applies only to the read arm, and only during the target's Windup or
                // Evading phase.
                bool evade = trialTarget && arm.choice == "read" &&
                    (journal.FieldTrialPhase == PortFieldTrialPhase.Windup || journal.FieldTrialPhase == PortFieldTrialPhase.Evading);
                // Directions are compared with a strict greater-than, so on equal scores the lower
                // index wins, starting from angle 0 (right).
                float bestScore = float.NegativeInfinity; UnityEngine.Vector2 bestDir = UnityEngine.Vector2.right;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    UnityEngine.Vector2 dir = new UnityEngine.Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    UnityEngine.Vector2 p = hero + dir * 35f;
                    // Starts at 300, so with no other enemies the clearance term is min(80, 300) ×
                    // 1.3 = 104 for every direction.
                    float enemyClearance = 300f;
                    foreach (PortEnemy e in game.State.enemies)
                    {
                        if (ReferenceEquals(e, target)) continue;
                        UnityEngine.Vector2 v = new UnityEngine.Vector2(e.x, e.y);
                        enemyClearance = Mathf.Min(enemyClearance, UnityEngine.Vector2.Distance(p, v) - e.radius - game.State.player.radius);
                    }
                    // Clearance is capped at 80 before the 1.3 weight. Beyond 80 units, extra
                    // distance from other enemies adds nothing.
                    float score = Mathf.Min(80f, enemyClearance) * 1.3f;
                    // A sample point within 35 units of any canvas edge loses 1000, which
                    // outweighs the other terms.
                    if (p.x < 35f || p.y < 35f || p.x > game.OriginalCanvasWidth - 35f || p.y > game.OriginalCanvasHeight - 35f) score -= 1000f;
                    if (target != null)
                    {
                        UnityEngine.Vector2 tp = new UnityEngine.Vector2(target.x, target.y);
                        float dist = UnityEngine.Vector2.Distance(p, tp);
                        // When evading, the reward is the offset perpendicular to the target's aim
                        // vector, times 2. Otherwise the penalty is the distance from a preferred
                        // range: 130 for the read arm before DefeatTarget, radii + 25 for a boss,
                        // 80 otherwise.
                        if (evade) score += Mathf.Abs(UnityEngine.Vector2.Dot(p - tp, new UnityEngine.Vector2(-target.behaviorAimY, target.behaviorAimX))) * 2f;
                        else score -= Mathf.Abs(dist - (trialTarget && arm.choice == "read" && journal.FieldTrialPhase != PortFieldTrialPhase.DefeatTarget
                            ? 130f : target.isBoss ? target.radius + game.State.player.radius + 25f : 80f));
                        // A point within both radii plus 8 of the target loses 500, which keeps
                        // the hero out of contact.
                        if (dist < target.radius + game.State.player.radius + 8f) score -= 500f;
                    }
                    if (score > bestScore) { bestScore = score; bestDir = dir; }
                }
                // While already moving, the direction is updated every frame but counted as a
                // change only when it differs from the last one. Otherwise a new move starts and
                // is counted if the native call accepts it.
                if (game.KeyboardMoving)
                {
                    if ((bestDir.normalized - lastDirection).sqrMagnitude > .000001f) arm.directionChanges++;
                    game.UpdateKeyboardMove(bestDir);
                }
                else if (game.BeginKeyboardMove(bestDir)) arm.movementStarts++;
                lastDirection = bestDir.normalized;
            }

            /// <summary>
            /// Compares squared distances. Enemies with zero or negative health are skipped, and
            /// null is returned when none qualify.
            /// </summary>
            PortEnemy NearestEnemy(UnityEngine.Vector2 hero)
            {
                PortEnemy result = null; float best = float.PositiveInfinity;
                foreach (PortEnemy e in game.State.enemies)
                {
                    float d = (new UnityEngine.Vector2(e.x, e.y) - hero).sqrMagnitude;
                    if (e.health > 0f && d < best) { result = e; best = d; }
                }
                return result;
            }

            /// <summary>
            /// Tries skills in a fixed priority order, each only when unlocked and off cooldown.
            /// Heal needs health at or below 60% of max and invincible at or below 40%. With max
            /// 100, health 55 allows heal only and 35 allows both. Freeze needs at least 8 enemies.
            /// </summary>
            void CastSkills()
            {
                UnityEngine.Vector2 hero = new UnityEngine.Vector2(game.State.player.x, game.State.player.y);
                PortEnemy threat = currentBoss != null && currentBoss.health > 0f ? currentBoss : NearestEnemy(hero);
                // True while a read-arm trial is running and has not reached DefeatTarget, Secured
                // or Failed. During that time damage skills are held back.
                bool trialThreat = arm.choice == "read" && journal.FieldTrialActive && journal.FieldTrialPhase != PortFieldTrialPhase.DefeatTarget &&
                    journal.FieldTrialPhase != PortFieldTrialPhase.Secured && journal.FieldTrialPhase != PortFieldTrialPhase.Failed;
                string[] order = {"healSkill", "freezeSkill", "focusShot", "shockwave", "voidBlast", "chainLightning", "meteor", "deathMark", "invincible"};
                for (int i = 0; i < order.Length && game.State.inCombat; i++)
                {
                    string id = order[i];
                    if (!game.IsSkillUnlocked(id) || game.SkillCooldownRemaining(id) > .001f) continue;
                    if (id == "healSkill" && game.State.currentHealth > game.State.maxHealth * .6f) continue;
                    // In a read trial, freeze is allowed only while waiting for the target.
                    if (id == "freezeSkill" && (game.State.enemies.Count < 8 || (trialThreat && journal.FieldTrialPhase != PortFieldTrialPhase.WaitingForTarget))) continue;
                    if (id == "invincible" && game.State.currentHealth > game.State.maxHealth * .4f) continue;
                    bool needsTarget = id == "focusShot" || id == "meteor" || id == "deathMark";
                    // Damage skills need a threat and no read trial in progress. That also
                    // guarantees threat is non-null for the targeted skills below.
                    if (id != "healSkill" && id != "freezeSkill" && id != "invincible" && (trialThreat || threat == null)) continue;
                    var cast = new Skill { id = id, hunt = arm.hunts, wall = Wall, core = arm.coreSeconds,
                        nativeRealtime = UnityEngine.Time.realtimeSinceStartup, beforeCooldown = game.SkillCooldownRemaining(id) };
                    // A native cast is detected when the Combat handler raises acceptedSkillCasts
                    // during UseSkill or CanvasClick. Arming alone does not count.
                    int beforeCasts = arm.acceptedSkillCasts;
                    cast.armed = game.UseSkill(id);
                    // Targeted skills are only armed by UseSkill. A canvas click at the threat's
                    // position supplies their target.
                    if (cast.armed && needsTarget) cast.targetAccepted = game.CanvasClick(threat.x, threat.y);
                    cast.acceptedNativeCast = arm.acceptedSkillCasts > beforeCasts;
                    cast.afterCooldown = game.SkillCooldownRemaining(id);
                    arm.skills.Add(cast);
                    // Expected cooldown is the catalog cooldown times the expedition's
                    // skillCooldown factor. For example, 10 × 0.8 = 8: a reported 7.9 passes the
                    // 0.05 limit, but 7.9 against 8.0 with a limit breach of 0.1 would not, and
                    // 7.9 against 8.1 counts as a mismatch.
                    if (cast.acceptedNativeCast && game.State.inCombat)
                    {
                        float expected = PortCatalog.Find(id).cooldown * game.ActiveExpedition.skillCooldown;
                        float delta = Mathf.Abs(expected - cast.afterCooldown);
                        arm.maxCooldownError = Mathf.Max(arm.maxCooldownError, delta); if (delta > .05f) arm.clockMismatches++;
                        // Stores the expected expiry in realtime, the clock the report says native
                        // cooldowns use.
                        watchedUntil[id] = UnityEngine.Time.realtimeSinceStartup + cast.afterCooldown;
                    }
                }
            }

            /// <summary>
            /// At most every 0.25 wall seconds, compares each watched skill's expected remaining
            /// time (floored at zero) with what the game reports. Entries stay until the hunt ends,
            /// so already expired skills keep adding 0-against-reported samples.
            /// </summary>
            void WatchCooldowns()
            {
                if (!game.State.inCombat || Wall < nextWatchWall) return;
                nextWatchWall = Wall + .25f;
                foreach (KeyValuePair<string, float> o in watchedUntil)
                {
                    float native = Mathf.Max(0f, o.Value - UnityEngine.Time.realtimeSinceStartup);
                    float visible = game.SkillCooldownRemaining(o.Key), delta = Mathf.Abs(native - visible);
                    arm.clockSamples++; arm.maxCooldownError = Mathf.Max(arm.maxCooldownError, delta);
                    if (delta > .05f) arm.clockMismatches++;
                }
            }

            /// <summary>
            /// Runs synchronously whenever the journal changes. It logs each phase transition,
            /// marks the first Secured in a hunt as a candidate, and keeps the first Failed status.
            /// </summary>
            void Changed()
            {
                // Ignored before the fixture ends and during Finish, so neither the fixture nor
                // the reload adds trial events.
                if (!active || finishing) return;
                string phase = journal.FieldTrialPhase.ToString();
                if (phase != previousPhase) { previousPhase = phase; Record("TrialPhase", phase + ": " + journal.FieldTrialStatus); }
                if (battle == null) return;
                if (journal.FieldTrialPhase == PortFieldTrialPhase.Secured && !battle.candidate)
                {
                    battle.candidate = true; arm.candidates++; candidateCapturePending = true;
                    if (arm.firstCandidateWall < 0f) arm.firstCandidateWall = Wall;
                }
                // Only the first failure in a hunt is stored and counted.
                if (journal.FieldTrialPhase == PortFieldTrialPhase.Failed && battle.trialFailure == "") { battle.trialFailure = journal.FieldTrialStatus; arm.trialFailures++; }
            }

            /// <summary>
            /// killed is false for a spawn and true for a kill. The boss reference is kept either
            /// way so Step can read its health after each tick.
            /// </summary>
            void Creature(PortEnemy enemy, bool killed)
            {
                if (!active || battle == null || enemy == null) return;
                if (enemy.isBoss)
                {
                    currentBoss = enemy;
                    if (killed) { battle.bossKilled = true; arm.nativeBossKills++; Record("NativeBossKilled", enemy.name); }
                    else { battle.bossSpawned = true; battle.bossMaxHealth = enemy.maxHealth; Record("NativeBossSpawn", enemy.name + "; HP=" + enemy.maxHealth); }
                }
                // The trial target is recognised by reference to the journal's current target when
                // it spawns.
                if (!killed && ReferenceEquals(enemy, journal.FieldTrialTarget)) { battle.targetSeen = true; battle.targetMaxHealth = enemy.maxHealth; Record("NativeTrialTarget", "HP=" + enemy.maxHealth); }
            }

            /// <summary>
            /// A ChronicleSkill event counts as an accepted cast even between hunts. Only the four
            /// listed ids are logged, and only the terminal three set the hunt outcome.
            /// </summary>
            void Combat(string id)
            {
                if (!active) return;
                if (id == "ChronicleSkill") arm.acceptedSkillCasts++;
                if (id != "BossVictory" && id != "Death" && id != "Exit" && id != "ChronicleSkill") return;
                Record("Native" + id, "");
                if (battle == null) return;
                if (id == "BossVictory") { battle.bossVictory = true; battle.outcome = id; arm.bossVictories++; if (arm.firstNaturalVictoryWall < 0f) arm.firstNaturalVictoryWall = Wall; }
                else if (id == "Death") { arm.deaths++; battle.outcome = id; }
                else if (id == "Exit") battle.outcome = id;
            }

            /// <summary>
            /// Only notices starting with the exact prefix "Save failed: " count as native save
            /// failures.
            /// </summary>
            void Notice(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) { arm.nativeSaveFailures++; Record("NativeSaveFailure", text); }
            }
            /// <summary>
            /// Each event is stamped with the current hunt number and both the wall and Core
            /// clocks.
            /// </summary>
            void Record(string name, string detail) { arm.events.Add(new Stamp { eventName = name, detail = detail, hunt = arm.hunts, wall = Wall, core = arm.coreSeconds }); }
            Snapshot Snap()
            {
                return new Snapshot { wall = Wall, core = arm.coreSeconds, health = game.State.currentHealth, maxHealth = game.State.maxHealth,
                    toolDamage = game.State.toolDamage, attackSpeed = game.State.attackSpeed, projectileSpeed = game.State.projectileSpeed,
                    level = game.State.playerLevel, stage = game.State.currentStageLevel, sword = game.Level("sword"),
                    population = game.State.enemies.Count, coins = game.State.coins, xp = game.State.currentXP,
                    requiredXp = game.State.requiredXP, bossTokens = game.State.bossTokens, note = journal.HasFieldNote(Note), inCombat = game.State.inCombat };
            }
            /// <summary>
            /// The time spent in the capture callback is added to captureWallSeconds but stays part
            /// of Wall.
            /// </summary>
            void Capture(string suffix)
            {
                if (capture == null) return; float start = Wall; capture("active-" + arm.choice + "-" + suffix + ".png"); arm.captureWallSeconds += Wall - start;
            }

            /// <summary>
            /// Order matters. It captures a final screenshot, exits and finalises any open hunt,
            /// commits a pending victory and saves. It then records pre-reload values, reloads
            /// profile and journal, and compares purchased levels, four stats and progress.
            /// </summary>
            public void Finish()
            {
                finishing = true;
                arm.finalStatus = journal.FieldTrialStatus;
                Capture("final");
                if (game.State.inCombat)
                {
                    // ExitCombat raises the native Exit event, so EndHunt records the hunt with
                    // outcome Exit.
                    Record("BudgetExit", "Unfinished candidate is discarded by native ExitCombat."); game.ExitCombat(); EndHunt();
                }
                if (!journal.TryCommitPendingVictory()) throw new IOException("Final pending victory failed: " + journal.SaveProblem);
                arm.checkpointSaved = game.TrySave();
                if (!arm.checkpointSaved || !string.IsNullOrEmpty(journal.SaveProblem)) throw new IOException("Final native checkpoint failed.");
                arm.final = Snap();
                arm.noteBeforeReload = journal.HasFieldNote(Note); arm.stage2BeforeReload = journal.HasCompletedStage(2);
                // Collects each distinct purchased id once and stores its current level before the
                // reload.
                foreach (Purchase purchase in arm.purchases)
                {
                    bool found = false;
                    foreach (PurchasedLevel level in arm.purchasedLevelReload) if (level.id == purchase.id) { found = true; break; }
                    if (!found) arm.purchasedLevelReload.Add(new PurchasedLevel { id = purchase.id, beforeReload = game.Level(purchase.id) });
                }
                int beforeLevel = game.State.playerLevel, beforeSword = game.Level("sword"); double beforeCoins = game.State.coins, beforeXp = game.State.currentXP;
                // Calls StartJourney again on the same save path, which now holds the saved
                // checkpoint. The journal is then reloaded to match.
                if (!game.StartJourney()) throw new IOException("Native profile reload failed.");
                journal.Load();
                arm.noteAfterReload = journal.HasFieldNote(Note); arm.stage2AfterReload = journal.HasCompletedStage(2);
                arm.reloaded = Snap();
                arm.purchasedLevelsReloadMatched = true;
                foreach (PurchasedLevel level in arm.purchasedLevelReload)
                {
                    level.afterReload = game.Level(level.id);
                    level.matched = level.beforeReload == level.afterReload;
                    if (!level.matched) arm.purchasedLevelsReloadMatched = false;
                }
                // Compares each of the four float stats within the absolute tolerance, using the
                // final and reloaded snapshots.
                arm.derivedStatsReloadMatched = Mathf.Abs(arm.final.maxHealth - arm.reloaded.maxHealth) <= ReloadStatTolerance &&
                    Mathf.Abs(arm.final.toolDamage - arm.reloaded.toolDamage) <= ReloadStatTolerance &&
                    Mathf.Abs(arm.final.attackSpeed - arm.reloaded.attackSpeed) <= ReloadStatTolerance &&
                    Mathf.Abs(arm.final.projectileSpeed - arm.reloaded.projectileSpeed) <= ReloadStatTolerance;
                // Coins and XP are compared as exact doubles. Note and Stage2 status must match
                // their pre-reload values, not be present.
                arm.reloadMatched = journal.ProgressionAvailable && string.IsNullOrEmpty(journal.SaveProblem) && journal.HasCompletedStage(1) &&
                    arm.noteBeforeReload == arm.noteAfterReload && arm.stage2BeforeReload == arm.stage2AfterReload &&
                    game.State.playerLevel == beforeLevel && game.Level("sword") == beforeSword && game.State.coins == beforeCoins && game.State.currentXP == beforeXp &&
                    arm.purchasedLevelsReloadMatched && arm.derivedStatsReloadMatched;
                if (!arm.reloadMatched) throw new InvalidOperationException("Native profile/Chronicle reload changed checkpoint or rights.");
                arm.skillEvidence = arm.acceptedSkillCasts > 0 ? "Actual native accepted skill casts recorded." : "No accepted skill cast; this arm does not establish skill usability/cooldown behavior.";
                arm.cooldownEvidence = arm.clockSamples > 0 ? "Native realtime cooldown samples compared to actual realtime; no synthetic clock or cooldown writes." : "No cooldown decay samples; no cooldown-time validation claim.";
                // Recorded last, so wallSeconds includes the time Finish spent on saving and
                // reloading.
                arm.wallSeconds = Wall; arm.finished = true;
            }

            /// <summary>
            /// A TargetInvocationException from a reflected call is replaced by its inner
            /// exception, so the recorded error names the real failure. Setting Done stops the
            /// frame loop.
            /// </summary>
            public void Fail(Exception e)
            {
                Exception real = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                arm.error = real.GetType().Name + ": " + real.Message; arm.outcome = "diagnostic error"; arm.wallSeconds = Wall; Done = true;
            }

            /// <summary>
            /// Runs after every arm. It stops handler updates, unsubscribes all four events, ends
            /// any held keyboard move and stops the clock.
            /// </summary>
            public void Dispose()
            {
                active = false;
                game.Notice -= Notice; game.CreatureEvent -= Creature; game.CombatEvent -= Combat; journal.Changed -= Changed;
                game.EndKeyboardMove(); timer.Stop();
            }
            /// <summary>
            /// Looks up a private PortGame method by name on each call and invokes it on this game
            /// with the given arguments.
            /// </summary>
            object Invoke(string name, params object[] args) { return typeof(PortGame).GetMethod(name, Private).Invoke(game, args); }
        }
    }
}
