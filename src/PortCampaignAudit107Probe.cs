/*
 * Drives a scripted, time-limited continuation of a saved campaign against a disabled PortGame
 * from a Unity coroutine, and records every native action, rendered frame and persistence check in
 * a serializable Report. Run creates the Report and a Session, then calls Begin once, Step once
 * per yielded frame until Done, then Finish and Reload, and writes the summary JSON in a finally
 * block. Step owns the clock: it ticks the Chronicle, Journal and FieldTrail services and invokes
 * the private CombatTick through reflection. Between fights it claims achievements, buys upgrades
 * and allies, unlocks skills and starts the lowest uncompleted stage from 21 to 25. Every check
 * goes through Require, which throws; Fail turns the exception into an error string and archives
 * one FailureEvidence directory. The Combat, Creature and Notice callbacks keep counters that the
 * final gates compare against the recorded receipts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace AlbeTec {
/// <summary>
/// Holds only constants, the receipt types and the entry points. All mutable run state lives in a
/// Session and its Report, so each Run call starts from new objects.
/// </summary>
public static class PortCampaignAudit107Probe {
    /// <summary>
    /// Stopwatch seconds after which Step stops playing. Session.Wall counts only from the moment
    /// Begin starts the timer. Report.budgetSeconds carries the same figure into the summary but is
    /// not read by the checks.
    /// </summary>
    const float Budget = 600f;
    /// <summary>
    /// Used only to look up the non-public instance method CombatTick on PortGame.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// HubPolicy scans these four catalog arrays in this order. A candidate replaces the current
    /// pick only when its utility per coin is strictly higher, so on a tie the entry seen first
    /// wins.
    /// </summary>
    static readonly PortDef[][] ShopGroups = {
        PortCatalog.NormalUpgrades,
        PortCatalog.Weapons,
        PortCatalog.ClassWeapons,
        PortCatalog.ClassSkills
    };
    /// <summary>
    /// One hub transaction. Receipt fills the before-values and the context, and Complete fills the
    /// after-values from live state. Buy and the ally check compare differences such as coinsBefore
    /// minus coinsAfter against the native price.
    /// </summary>
    [Serializable] public sealed class ActionReceipt {
        public string kind, id, detail; public int frame, stage, level, beforeLevel, afterLevel, stageMask;
        public float wall, core, healthBefore, healthAfter;
        public double cost, coinsBefore, coinsAfter, tokensBefore, tokensAfter, prestigeBefore, prestigeAfter;
        public bool eligible, accepted;
    }
    /// <summary>
    /// One attempt at a frontier stage, created by StartStage and closed by EndStage. victory,
    /// death, bossSpawned and bossKilled are set from native Combat and Creature events rather than
    /// by polling state.
    /// </summary>
    [Serializable] public sealed class StageRun {
        public int stage, startLevel, endLevel, kills, startMask, endMask;
        public float startWall, endWall, coreSeconds, endHealth;
        public bool eventAttempt, victory, death, bossSpawned, bossKilled;
        public string outcome, storedVictoryReceipt;
    }
    /// <summary>
    /// Appended by every Step that gets past the budget check. Reload matches their count against
    /// frames and chronicleTicks and requires their frame numbers to be distinct.
    /// </summary>
    [Serializable] public sealed class FrameReceipt {
        public int frame, stage, mask, eventProgress, livingEnemies;
        public float wall, dt, health, x, y, eventSeconds;
        public float apexCharge, apexRemaining;
        public bool eventMarker, eventComplete, coreTick, inCombatAfter;
        public bool apexUnlocked, canApex, apexActive;
    }
    /// <summary>
    /// Holds only the pending offline-offer fields. OfflineOffer serializes it so the offers before
    /// the campaign, after it and after reload can be compared as plain strings.
    /// </summary>
    [Serializable] public sealed class OfflineOfferReceipt {
        public float seconds; public int kills;
        public double coins, xp, crystals, dark, runes, souls, orbs;
    }
    [Serializable] public sealed class EventReceipt {
        public int frame, stage, stageMask, beforeProgress, afterProgress, hitSignals;
        public float wall, core, x, y, targetX, targetY, secondsBefore;
        public float healthBeforeCoreTick, healthAfterCoreTick, maximumHealth;
        public float expectedCappedHeal, observedNetHealth;
        public bool completed, capped;
        public string healthMeasurement;
    }
    /// <summary>
    /// Named snapshot of Apex state. ObserveApex takes one at baseline, stage start and end,
    /// activation, boss spawn or kill, natural expiry, checkpoint and reload.
    /// </summary>
    [Serializable] public sealed class ApexObservation {
        public string name; public int frame, stage;
        public float wall, charge, remaining;
        public bool unlocked, inCombat, canActivate, active;
    }
    /// <summary>
    /// At most one per stage attempt. TryApex creates it and stores it in apexForHunt, and
    /// ObserveApexTick adds each Core dt to integratedCoreDt. Natural expiry or EndStage fills
    /// outcome, and Reload requires outcome to be non-empty.
    /// </summary>
    [Serializable] public sealed class ApexActivation {
        public int frame, stage;
        public float wall, endWall, chargeBefore, chargeAfter, remainingAfter;
        public float integratedCoreDt;
        public bool readyBefore, unlockedBefore, inCombatBefore, activeBefore, accepted, activeAfter;
        public bool bossKilledWhileActive;
        public string outcome = "";
    }
    /// <summary>
    /// Per-tick comparison for an active Apex. expected is remainingAfter minus integratedCoreDt,
    /// floored at zero, or zero once combat has ended. matched means the observed remaining time
    /// lies within 0.001 of expected.
    /// </summary>
    [Serializable] public sealed class ApexTick {
        public int frame, stage;
        public float wall, dt, before, after, expected, fromActivationDt;
        public bool combatEnded, matched;
    }
    /// <summary>
    /// Written inside the Notice callback. stateJson and statsJson are filled only for notices that
    /// begin with "Save failed: ".
    /// </summary>
    [Serializable] public sealed class NoticeReceipt {
        public int frame, stage;
        public float wall, core, nativeRealtime;
        public string operation, message, stateJson, statsJson, timing;
    }
    [Serializable] public sealed class RuntimeLogReceipt {
        public int frame, stage;
        public float wall;
        public string operation, message, stack, type;
    }
    /// <summary>
    /// Call writes one of these around each native operation. The before-state is serialized before
    /// the action runs and the after-state in a finally block, so a call that throws still records
    /// the state seen after it unwound.
    /// </summary>
    [Serializable] public sealed class OperationReceipt {
        public int frame, stage;
        public float startWall, endWall;
        public string name, beforeStateJson, afterStateJson, afterStatsJson;
        public string error, afterTiming = "After native API returns or throws; caller rollback has completed before serialization.";
        public bool returned, completed;
    }
    /// <summary>
    /// One candidate file of the profile family. status is Read, Missing, ReadFailed or
    /// EnumerationFailed. archive, sha256 and bytes are set only when the file was read.
    /// </summary>
    [Serializable] public sealed class FailureArtifact {
        public string path, suffix, status, archive, sha256, error;
        public long bytes;
    }
    /// <summary>
    /// Outcome of ArchiveFailure. directory stays null if the evidence directory could not be named
    /// or created; error collects failures of the archiving itself.
    /// </summary>
    [Serializable] public sealed class FailureEvidence {
        public string directory, operation, message, stateJson, statsJson, serviceStatus, error;
        public string timing;
        public int frame, stage;
        public float realtime;
        public List<FailureArtifact> files = new List<FailureArtifact>();
    }
    // Evidence failure is secondary to the original native exception; preserve both facts.
    public static FailureEvidence ArchiveFailure(PortGame game, string output, string operation,
        string message, string serviceStatus,
        string timing = "After native operation returned/threw, before diagnostic/service disposal") {
        var failure = new FailureEvidence { timing = timing, operation = operation, message = message,
            serviceStatus = serviceStatus, frame = Time.frameCount, stage = game.State.currentStageLevel,
            realtime = Time.realtimeSinceStartup, stateJson = JsonUtility.ToJson(game.State),
            statsJson = JsonUtility.ToJson(game.State.achievementStats) };
        try {
            // The "N" format gives 32 hex digits with no hyphens. Each call gets a new directory,
            // so the CreateNew writes below do not meet files from an earlier archive.
            failure.directory = Path.Combine(output, "failure-evidence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(failure.directory);
            WriteEvidence(Path.Combine(failure.directory, "attempted-native-state.json"), Encoding.UTF8.GetBytes(failure.stateJson));
            WriteEvidence(Path.Combine(failure.directory, "runtime-achievement-stats.json"), Encoding.UTF8.GetBytes(failure.statsJson));
            string profile = game.ProfileSavePath;
            var paths = new List<string>();
            // Five families times three suffixes make fifteen fixed candidate paths; the empty
            // family is the profile file itself. One example is the profile path plus
            // ".journal.json.bak".
            foreach (string family in new[] { "", ".chronicle.json", ".journal.json",
                ".excavation.json", ".fieldtrail.json" })
                foreach (string suffix in new[] { "", ".bak", ".tmp" }) paths.Add(profile + family + suffix);
            try {
                // Also collects in-progress write files named like "<profile file
                // name>*.write-*.tmp" from the profile's own directory only. If this listing
                // fails, it is logged as an EnumerationFailed artifact and the fifteen fixed paths
                // are still archived.
                paths.AddRange(Directory.GetFiles(Path.GetDirectoryName(profile), Path.GetFileName(profile) + "*.write-*.tmp", SearchOption.TopDirectoryOnly));
            } catch (Exception e) {
                failure.files.Add(new FailureArtifact { path = profile, status = "EnumerationFailed", error = e.ToString() });
            }
            // The case-insensitive Distinct keeps a path that was both listed and enumerated from
            // being archived twice.
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase)) {
                // For the fixed paths, suffix is exactly the family and suffix text, for example
                // ".chronicle.json.tmp".
                var file = new FailureArtifact { path = path, suffix = path.Substring(profile.Length) };
                failure.files.Add(file);
                try {
                    byte[] bytes;
                    // The ReadWrite and Delete sharing flags let the copy open a file that the
                    // game may still hold open for writing or deleting.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        using (var copy = new MemoryStream()) {
                            // The file is read once into memory, so the hash, the byte count and
                            // the archived copy all come from the same bytes.
                            stream.CopyTo(copy); bytes = copy.ToArray();
                        }
                    }
                    file.status = "Read"; file.bytes = bytes.Length;
                    // Gives an uppercase hex SHA-256 digest with the dashes from BitConverter
                    // removed.
                    using (var sha = SHA256.Create()) file.sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                    // The number is files.Count taken after this artifact was added, so it equals
                    // the artifact's 1-based position in files. It starts at 02 when an
                    // EnumerationFailed entry came first.
                    file.archive = Path.Combine(failure.directory, "family-" + failure.files.Count.ToString("D2") + ".bin");
                    WriteEvidence(file.archive, bytes);
                } catch (FileNotFoundException) {
                    file.status = "Missing";
                } catch (DirectoryNotFoundException) {
                    file.status = "Missing";
                } catch (Exception e) {
                    file.status = "ReadFailed"; file.error = e.ToString();
                }
            }
        } catch (Exception e) {
            // Catches failures of directory creation or of the first two evidence writes. They are
            // stored instead of rethrown, so the caller's exception stays the one reported.
            failure.error = e.ToString();
        } finally {
            // The summary report is written last so it lists the final status of every artifact.
            // It is skipped only when no directory name was assigned.
            if (!string.IsNullOrEmpty(failure.directory)) {
                try {
                    WriteEvidence(Path.Combine(failure.directory, "failure-evidence.json"),
                        Encoding.UTF8.GetBytes(JsonUtility.ToJson(failure, true)));
                } catch (Exception reportError) { failure.error += "\nEvidence report: " + reportError; }
            }
        }
        return failure;
    }
    /// <summary>
    /// Opens with CreateNew and FileShare.None, so an existing file makes it throw IOException
    /// instead of being overwritten.
    /// </summary>
    static void WriteEvidence(string file, byte[] bytes) {
        using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            stream.Write(bytes, 0, bytes.Length);
    }
    /// <summary>
    /// Public access to Session.Normalize, which blanks the save timestamp, battleArmor and the
    /// pending offline offer before the state is reserialized.
    /// </summary>
    public static string NormalizeState(string json) {
        return Session.Normalize(json);
    }
    /// <summary>
    /// JsonUtility writes every public field, so each counter, flag, list and policy string here
    /// appears both in the progress snapshots and in the final summary. The policy strings are
    /// fixed text copied unchanged into the output.
    /// </summary>
    [Serializable] public sealed class Report {
        public int version = 107;
        public int initialStageMask, finalStageMask, frames, coreTicks, chronicleTicks, clampedFrames;
        /// <summary>
        /// Both frame guards start at -1 so the check on the first frame passes. Step then stores
        /// Time.frameCount in them to catch a second pass or a second tick within one rendered
        /// frame.
        /// </summary>
        public int lastCoreFrame = -1, lastServiceFrame = -1, stageMask;
        public int highestStageEntered, stageVictories, deaths, zeroCostPurchases, paidPurchases, failedPurchases;
        public int achievementClaims, allyBuys, classSelections, acceptedSkillCasts;
        public int immediateRepeatRejections, cooldownMismatches, cooldownSampleCount, activeCooldownSamples, validCooldownSamples, saveFailures;
        public int eventAttempts, offlineClaimCalls, offlineClaimActions;
        public float budgetSeconds = 600f, wallSeconds, coreSeconds, maxFrameWallGap, maxRawFrameDelta;
        public string utc, unityVersion, profile, output, outcome = "", error = "", initialStateJson;
        public string initialChronicleJson, finalChronicleJson, reloadedChronicleJson;
        public string finalStateJson, reloadedStateJson;
        public string initialOfflineOfferJson, finalOfflineOfferJson, reloadedOfflineOfferJson;
        /// <summary>
        /// Starts as "no-samples". SampleCooldowns replaces it on every sample, with
        /// "active-cooldowns-observed" once any sample saw a running cooldown.
        /// </summary>
        public string cooldownCoverage = "no-samples";
        public string selectedClass, policy = "Continuation of the verified earned104 Level14/stageMask1048575 family, preserving its nine free sword purchases (already10). Lowest uncompleted frontier21 through25 only, retrying the same frontier after death. Native claims, class, skills, allies and live-tree purchases only; positive live-damage/defense utility per coin prefers useful available combat upgrades over raw cheapest, with exact native prices and deltas recorded. No prestige reset, old-stage farms, offline claims or optional events. Native SetEncounterEvent(off) explicitly preserves the source off selection.";
        public string fixturePolicy = "No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. The earned104 six-file profile family is copied byte-for-byte into an isolated new path; source files remain read-only. Arena1107x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.";
        public string clockPolicy = "Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal100/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most600 stopwatch wall seconds plus bounded settlement/reload/capture drainage.";
        public string cooldownOraclePolicy = "Expected remaining time is anchored to the native observed post-cast cooldown, then compared against real wall-time decay and native echoGuard charge reductions. This tests accepted casts, immediate-repeat rejection and observed remaining-time consistency; it is not an independent catalog-duration oracle.";
        public string biomePolicy = "Standard Jungle throughout, standard expedition and Chronicle mode, native optional event off. Already earned StarMarsh13 and frenzy15 remain available. Already earned Apex is activated only at actual native readiness; dawn25 right is observed after an actual stored win. Neither special mode nor biome is selected.";
        public string reloadComparisonPolicy = "Raw final/reloaded State JSON and initial/final/reloaded pending-offer JSON are retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.";
        public string offlineClaimOraclePolicy = "This diagnostic contains zero calls to ClaimOffline and no OfflineClaim actions. The pending offer must stay unchanged throughout the active campaign segment. Native StartJourney invokes CalculateOffline, so after reload pending-offer identity is observational only: recalculation or clearing is not a claim. noOfflineClaim requires segment preservation, zero recorded claim calls/actions, and exact normalized final/reloaded earned-state equality, including actual coins, XP, materials, level, achievements and rights; only documented pending offers, save timestamp and transient battleArmor are omitted. Raw offer JSON remains available for independent inspection.";
        public bool periodicCoreAutosave, completed, sourceBaselineMatched, eventOffSelected;
        public bool noOfflineClaim, offlineOfferPreservedDuringCampaign, offlineOfferIdentityAfterReload;
        public bool earnedStateReloadMatched;
        public bool goalReached, budgetLimited, checkpointSaved, reloadMatched;
        public bool chronicleReloadMatched, journalReloadMatched, excavationReloadMatched, fieldTrailReloadMatched;
        public bool stageRightsMatched, frameOwnershipMatched, frontierOrderMatched, nativeVictoryReceiptsMatched;
        public bool eventUnlocked, eventSelected, eventCompleted, speedCapsPreserved;
        public bool starMarshRightPreserved, frenzyRightPreserved, rightsReloadMatched;
        public bool journalInitialReady, journalCheckpointReady, journalReloadReady;
        public bool journalSourceRowsPreserved, journalOrderedReloadMatched, journalBytesReloadMatched, journalCheckpointRecordsMatched;
        public bool excavationInitialFresh, excavationCheckpointFresh, excavationReloadFresh;
        public bool apexRightPreserved, apexRightReloadMatched, apexIntegrityMatched;
        public bool profileCheckpointMatchesMemory, profileReloadMatchesMemory;
        public bool journalNewBossRowsMatched, trailInitialUnused, trailCheckpointUnused, trailReloadUnused;
        public string finalProfileFileJson, reloadedProfileFileJson;
        public int apexActivationCalls, apexAcceptedActivations, apexNaturalExpiries;
        public int initialChapterMask, finalChapterMask, initialCompletedChapters, finalCompletedChapters;
        public int finalCompletedStages, finalMaxStageUnlocked, initialJournalRows;
        public float stage25VictoryWall;
        public bool chapterMaskReloadMatched, dawnRightEarned, dawnRightReloadMatched;
        public string failureStateJson, failureStatsJson, failureServiceStatus;
        public FailureEvidence failureEvidence;
        public string initialJournalJson, finalJournalJson, reloadedJournalJson;
        public string initialJournalSha256, finalJournalSha256, reloadedJournalSha256;
        public double initialPendingOfflineCoins, initialPendingOfflineXP;
        public int initialSwordLevel;
        /// <summary>
        /// apexEndCleanupMatched starts true, and EndStage ANDs each stage's cleanup check into it,
        /// so a single stage that left Apex state behind keeps it false.
        /// </summary>
        public bool sourceCopied = true, apexEndCleanupMatched = true;
        public List<ApexActivation> apexActivations = new List<ApexActivation>();
        public List<ApexTick> apexTicks = new List<ApexTick>();
        public string currentOperation = "", lastNotice = "", lastSaveFailureNotice = "";
        public string noticeObserverError = "";
        public string failureStateTiming = "";
        public List<NoticeReceipt> notices = new List<NoticeReceipt>();
        public List<RuntimeLogReceipt> runtimeLogs = new List<RuntimeLogReceipt>();
        public List<OperationReceipt> operations = new List<OperationReceipt>();
        public string diagnostic107Policy = "Continuation21..25 from exact earned104; never105/106 fixture families.104 Notice/native-operation/failure-only archives and all checkpoint gates remain. Historical103 IO cause remains unknown; this pass neither explains nor repairs it.";
        public string apexPolicy = "Source already earned Stage20 Apex. Once per hunt, activate only when native CanApex is true (Journey, active fight, notAuto, unlocked, charge>=100, inactive). No charge/HP/position/spawn/kill fixtures. Native charge comes from ordinary kills/casts. Before/after receipt requires actual charge0/remaining12/active. Countdown expected from observed accepted-start remaining minus independently summed actual bounded Core dt; hunt-end clear is checked separately from expiry; record natural expiry or native hunt-end/cleanup without waiting an extra hunt. Skill-ending bosskills may terminate Apex before an expiry sample. No physical button/Space or independent performance claim.";
        public string skillCoveragePolicy = "Actual accepted IDs only, compared with all13 native skill/ultimate IDs; missing IDs remain uncovered. No class switching for coverage. A cast that ends combat has no immediate-repeat requirement.";
        public List<string> skillIdsActuallyAccepted = new List<string>(), skillIdsNotAccepted = new List<string>();
        public List<ApexObservation> apexObservations = new List<ApexObservation>();
        public List<PortCreatureRecord> initialJournal = new List<PortCreatureRecord>();
        public List<string> newJournalIds = new List<string>();
        public List<string> initialVictoryReceipts = new List<string>(), newVictoryReceipts = new List<string>();
        public List<string> unlockedBiomes = new List<string>();
        public List<ActionReceipt> actions = new List<ActionReceipt>();
        public List<StageRun> stages = new List<StageRun>();
        public List<FrameReceipt> frameReceipts = new List<FrameReceipt>();
        public List<EventReceipt> eventReceipts = new List<EventReceipt>();
        public List<PortFreshJourneyProbe.SkillCast> skills = new List<PortFreshJourneyProbe.SkillCast>();
        public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples = new List<PortFreshJourneyProbe.CooldownSample>();
        public List<PortFreshJourneyProbe.Stamp> events = new List<PortFreshJourneyProbe.Stamp>();
        public List<string> captures = new List<string>(), recruitedIds = new List<string>();
        public List<PortCreatureRecord> journalBeforeReload = new List<PortCreatureRecord>(), journalAfterReload = new List<PortCreatureRecord>();
    }
    /// <summary>
    /// Holds the run's mutable state from one frame to the next. The constructor subscribes the log
    /// and Notice handlers, Begin adds the Combat and Creature handlers, and Dispose removes all
    /// four. Run must call Begin, then Step until Done, then Finish, Reload and Dispose in that
    /// order.
    /// </summary>
    sealed class Session : IDisposable {
        /// <summary>
        /// Label for notices captured while a native call is still in progress, so their state is
        /// not mistaken for the result after rollback.
        /// </summary>
        const string CallbackTiming = "Inside synchronous Notice callback BEFORE originating native API returns; tentative values may precede caller rollback.";
        readonly PortGame game; readonly PortLegacyJourney legacy;
        readonly PortFieldJournal journal; readonly PortExcavation dig; readonly PortFieldTrail trail;
        readonly Report r; readonly string summary; readonly Action<string> capture; readonly Action refresh;
        readonly Application.LogCallback logger;
        /// <summary>
        /// run is null between stage attempts. apexForHunt is reset when each stage starts, which
        /// limits TryApex to one activation per attempt.
        /// </summary>
        StageRun run; ApexActivation apexForHunt;
        /// <summary>
        /// Set by Creature when a boss spawns or dies, and cleared at stage start and end. Steer
        /// and CastSkills target it while its health is positive.
        /// </summary>
        PortEnemy boss;
        /// <summary>
        /// active is false until Begin finishes and again after Dispose, and the Combat and
        /// Creature handlers ignore events while it is false. The stopwatch starts only in Begin.
        /// </summary>
        bool active; readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// GetMethod returns null if no such private instance method exists. Begin requires it to
        /// be non-null, so Step can invoke it without checking.
        /// </summary>
        readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private);
        /// <summary>
        /// One argument array reused on every tick; Step writes the bounded dt into element 0 just
        /// before Invoke.
        /// </summary>
        readonly object[] tickArgs = new object[1];
        /// <summary>
        /// due maps a skill id to the Time.realtimeSinceStartup value at which its cooldown should
        /// reach zero, and castAt to the realtime of the accepted cast. EndStage clears both.
        /// </summary>
        readonly Dictionary<string, float> due = new Dictionary<string, float>(), castAt = new Dictionary<string, float>();
        /// <summary>
        /// previouslyCast lasts across stages and only marks later casts as recasts. knownBiomes is
        /// seeded in Begin, so EndStage reports only biomes that become accessible during the run.
        /// </summary>
        readonly HashSet<string> previouslyCast = new HashSet<string>(), knownBiomes = new HashSet<string>();
        /// <summary>
        /// nextReport starts at zero, so the first Step writes a progress summary. nextHub starts
        /// at one second, set in Begin, and is pushed one second past the end of each stage.
        /// </summary>
        float priorRealtime, nextHub, nextReport, nextCooldown;
        int hitSignals;
        public bool Done { get; private set; }
        /// <summary>
        /// Zero until Begin starts the stopwatch, so receipts made earlier carry wall 0.
        /// </summary>
        float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }

        public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal,
            PortExcavation dig, PortFieldTrail trail, Report r, string summary, Action<string> capture, Action refresh) {
            this.game = game; this.legacy = legacy; this.journal = journal; this.dig = dig;
            this.trail = trail; this.r = r; this.summary = summary;
            this.capture = capture; this.refresh = refresh;
            // Records only warnings, errors and exceptions, each tagged with r.currentOperation so
            // the summary shows which native step was in progress when the message arrived.
            logger = (message, stack, type) => {
                // Preserve every warning, error and exception, but do not mistake
                // engine informational traffic for a diagnostic failure.
                if (type == LogType.Warning || type == LogType.Error || type == LogType.Exception) {
                    r.runtimeLogs.Add(new RuntimeLogReceipt {
                        frame = Time.frameCount, stage = game.State.currentStageLevel, wall = Wall,
                        operation = r.currentOperation, message = message, stack = stack, type = type.ToString()
                    });
                }
            };
            // Subscribed in the constructor rather than in Begin, so log messages and notices
            // raised during Begin's baseline calls are captured too.
            Application.logMessageReceived += logger;
            game.Notice += Notice;
        }
        /// <summary>
        /// One-time gate before play starts. It records the initial state, the Chronicle receipts,
        /// the journal bytes and the offline offer, and throws unless the profile matches the
        /// expected source exactly. Only after every check passes does it subscribe the combat
        /// handlers and start the stopwatch. If it throws, Run sends the exception to Fail, which
        /// sets Done, so Step never runs.
        /// </summary>
        public void Begin() {
            PortState state = game.State;
            r.initialStateJson = JsonUtility.ToJson(state);
            r.initialStageMask = Mask();
            r.initialSwordLevel = game.Level("sword");
            // Read from the file on disk rather than from the in-memory Chronicle, so the baseline
            // receipts are the stored ones.
            r.initialChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json");
            var chronicle = JsonUtility.FromJson<PortLegacyJourneySave>(r.initialChronicleJson);
            // Kept as a separate list; EndStage and Reload compute new receipts with Except and
            // SequenceEqual against it.
            r.initialVictoryReceipts = new List<string>(chronicle.victoryReceipts);
            // Native sword10 includes the nine campaign104 free purchases. Never
            // repeat that funding step after another refresh/load.
            r.sourceBaselineMatched = game.IsJourney && !game.JourneyIntroPending &&
                state.journeyIntroVersion == 2 && state.playerLevel == 14 &&
                state.maxStageUnlocked == 21 && Mask() == 1048575 &&
                legacy.CompletedStages == 20 && legacy.TotalVictories == 20 &&
                r.initialVictoryReceipts.Count == 20 &&
                r.initialVictoryReceipts.Distinct().Count() == 20 &&
                Math.Abs(state.coins - 17818.5) < 0.001 && state.bossTokens == 308 &&
                r.initialVictoryReceipts.All(id => { Guid unused; return Guid.TryParseExact(id, "N", out unused); }) &&
                game.Level("sword") == 10;
            // The state must also be in the hub: not in combat, with no pending buff choice and no
            // auto-combat running.
            Require(r.sourceBaselineMatched &&
                tick != null && !state.inCombat && !state.pendingCombatChoice && !state.autoCombat.active,
                "verified earned104 baseline");
            // CopyJournal copies only id, encounters and defeats into new objects, so later native
            // updates cannot change this baseline.
            r.initialJournal = CopyJournal();
            r.initialJournalRows = r.initialJournal.Count;
            r.initialJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json");
            // A hash of the file bytes, compared with the hashes taken at checkpoint and after
            // reload.
            r.initialJournalSha256 = JournalHash();
            r.journalInitialReady = JournalReady();
            // Exactly twenty-five rows are required. Finish later expects twenty-five plus only
            // the boss rows added by this run.
            Require(r.journalInitialReady && r.initialJournalRows == 25,
                "native Journal100 Ready/clean twenty-five-row earned104 collection");
            r.starMarshRightPreserved = game.CanAccessBiome("starMarsh");
            r.frenzyRightPreserved = legacy.IsModeUnlocked("frenzy");
            Require(r.starMarshRightPreserved && r.frenzyRightPreserved && legacy.ApexUnlocked,
                "earned13/15 rights retained, Stage20 Apex already earned at source104 baseline");
            r.excavationInitialFresh = DigFresh();
            Require(r.excavationInitialFresh, "native Dig102 Fresh with no Board file/fixture");
            r.trailInitialUnused = TrailUnused();
            Require(r.trailInitialUnused, "Trail105 remains natively unused with no sidecar/Pending");
            r.apexRightPreserved = legacy.ApexUnlocked;
            r.initialCompletedChapters = legacy.CompletedChapters;
            r.initialChapterMask = ChapterMask();
            // dawn must be absent now, so dawnRightEarned after stage 25 shows the right was
            // earned during this run.
            Require(!legacy.IsCosmeticUnlocked("dawn"), "Stage25 dawn right absent in source104");
            ObserveApex("initial-earned104");
            r.initialPendingOfflineCoins = state.pendingOfflineCoins;
            r.initialPendingOfflineXP = state.pendingOfflineXP;
            // Compared as JSON in Finish to show that the pending offer did not change during the
            // campaign.
            r.initialOfflineOfferJson = OfflineOffer(state);
            // The scripted bot uses the original web arena. Select that logical
            // play-area without editing native hit/collision code.
            game.OriginalCanvasWidth = 1107f; game.OriginalCanvasHeight = 656f;
            // The encounter selection goes through Receipt, Call and Complete like a purchase, so
            // it appears among both the actions and the operations.
            var eventReceipt = Receipt("EncounterSelection", "off");
            eventReceipt.eligible = true;
            eventReceipt.detail = "native off selection; earned104 optional event stays off";
            eventReceipt.accepted = Call("SetEncounterEvent(off)", () => game.SetEncounterEvent("off"));
            Complete(eventReceipt);
            // Requires both a true return from the call and the selected id reading back as "off".
            r.eventOffSelected = eventReceipt.accepted && game.SelectedEncounterEventId == "off";
            Require(r.eventOffSelected, "native explicit optional-event off selection");
            foreach (var profile in PortBiomes.Profiles) if (game.CanAccessBiome(profile.id)) knownBiomes.Add(profile.id);
            // Handlers are subscribed, then active is set, then the clock starts; events raised
            // during the baseline checks never reach the counters.
            game.CombatEvent += Combat; game.CreatureEvent += Creature;
            active = true; timer.Start();
            // Seeds the frame-gap measurement, so the first Step measures from Begin rather than
            // from application start.
            priorRealtime = Time.realtimeSinceStartup;
            nextHub = 1f;
        }
        /// <summary>
        /// One pass per yielded frame. Inside a fight it runs Apex, steering, casting and exactly
        /// one CombatTick, and calls EndStage when the fight ends. Outside a fight it commits a
        /// pending victory, or runs the hub and starts the next stage once nextHub has passed.
        /// Every pass that gets past the budget check appends a FrameReceipt and ends with a
        /// storage health check.
        /// </summary>
        public void Step() {
            // When the budget is reached it returns before any service tick or receipt, so that
            // frame adds nothing to frames, chronicleTicks or frameReceipts, and Reload's frame
            // counts still match.
            if (Wall >= Budget) {
                // A bounded no-progress pass must still perform the same native final
                // checkpoint and guarded reload, while goalReached remains false.
                r.outcome = "budget-limited"; r.budgetLimited = true; Done = true; return;
            }
            // With game.enabled false, PortGame's own Update does not run, so this method is the
            // only thing advancing combat. A timeScale of 1 keeps Time.deltaTime equal to real
            // frame time.
            Require(!game.enabled && Mathf.Approximately(Time.timeScale,1f), "clock ownership");
            // Catches a second Step within the same rendered frame, which would double the service
            // ticks.
            Require(r.lastServiceFrame != Time.frameCount, "one service pass per rendered frame");
            r.lastServiceFrame = Time.frameCount;
            r.frames++; float rt = Time.realtimeSinceStartup;
            // Records the largest real-time gap between consecutive Steps, including frames
            // stretched by hitches or captures.
            r.maxFrameWallGap = Mathf.Max(r.maxFrameWallGap, rt - priorRealtime); priorRealtime = rt;
            r.maxRawFrameDelta = Mathf.Max(r.maxRawFrameDelta, Time.deltaTime);
            // Counts frames whose raw delta exceeded the cap. For example, a 0.25-second hitch
            // counts once and advances combat by only 0.1 seconds.
            if (Time.deltaTime > .1f) r.clampedFrames++;
            float dt = Mathf.Min(Time.deltaTime,.1f);
            Require(dt > 0 && !float.IsNaN(dt) && !float.IsInfinity(dt), "actual bounded delta");
            // The Chronicle service receives the unscaled delta; the bounded Core
            // delta drives the trail service and combat.
            r.currentOperation = "Chronicle.Tick"; legacy.Tick(Time.unscaledDeltaTime);
            // chronicleTicks counts whole service passes; Reload requires it to equal frames.
            r.currentOperation = "Journal.Tick"; journal.Tick(); r.currentOperation = "FieldTrail.Tick"; trail.Tick(dt); r.chronicleTicks++;
            // Apex, steering and casts come before the tick, and a cast can end combat, so combat
            // is checked again before the tick is invoked.
            if (game.State.inCombat) {
                TryApex();
                Steer();
                CastSkills();
                if (game.State.inCombat) {
                    // A guard separate from the service-pass guard, so a second CombatTick within
                    // one frame is caught even if the service guard passed.
                    Require(r.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame");
                    r.lastCoreFrame = Time.frameCount; r.coreTicks++;
                    // Taken before the tick: the Apex remaining time, the combat flag, the
                    // echoGuard charges, and whether echoGuardTimer exceeds this frame's dt. Only
                    // when that last test holds are charges lost during the tick counted as
                    // cooldown reductions.
                    float apexBefore = game.ApexRemaining; bool wasCombat = game.State.inCombat;
                    int guards = game.State.echoGuardCharges; bool guarded = game.State.echoGuardTimer > dt;
                    // Exceptions thrown inside CombatTick arrive wrapped in
                    // TargetInvocationException, which Fail unwraps.
                    r.currentOperation = "CombatTick"; tickArgs[0] = dt; tick.Invoke(game, tickArgs);
                    // Save failures and observer errors arrive through the Notice callback during
                    // the tick, so they are checked at once, before any more state changes.
                    Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError), "CombatTick returned; " + Health());
                    r.coreSeconds += dt;
                    if (run != null) run.coreSeconds += dt;
                    ObserveApexTick(apexBefore, dt, wasCombat);
                    // Consumed echoGuard charges shorten every tracked cooldown.
                    int reduction = guarded ? Math.Max(0, guards - game.State.echoGuardCharges) : 0;
                    if (reduction > 0) {
                        float perCharge = reduction * (1f + .10f * Math.Max(1, game.Level("echoGuard")));
                        foreach (string skillId in due.Keys.ToArray()) due[skillId] -= perCharge;
                        Stamp("EchoGuardReduction", perCharge.ToString("0.000"));
                    }
                }
                if (game.State.inCombat) {
                    SampleCooldowns();
                    // Capture skips names it already took, so this fires only on the first
                    // stage-21 frame with at least one second of combat.
                    if (game.State.currentStageLevel == 21 && game.State.combatTimer >= 1f)
                        Capture("107-00-stage21-combat.png");
                } else EndStage();
            } else if (legacy.HasPendingVictory) {
                // A victory left pending outside combat is committed before any hub spending is
                // allowed.
                Require(Call("Chronicle.TryCommitPendingVictory", () => legacy.TryCommitPendingVictory()), "pending victory commit");
            } else if (Wall >= nextHub) {
                HubPolicy(); StartStage();
            }
            r.stageMask = Mask();
            // attackSpeed and projectileSpeed must stay at level 1 or below on every frame, not
            // only after purchases.
            r.speedCapsPreserved = game.Level("attackSpeed") <= 1 && game.Level("projectileSpeed") <= 1;
            Require(r.speedCapsPreserved, "shop speed caps");
            // coreTick is true only when this frame stored its number in lastCoreFrame, meaning
            // CombatTick ran; Reload counts these against coreTicks.
            r.frameReceipts.Add(new FrameReceipt { frame = Time.frameCount, wall = Wall, dt = dt,
                stage = game.State.currentStageLevel, mask = r.stageMask,
                eventProgress = game.EncounterProgress,
                livingEnemies = game.State.enemies.Count(e => e.health > 0f),
                health = game.State.currentHealth, x = game.State.player.x, y = game.State.player.y,
                eventSeconds = game.EncounterSecondsLeft, eventMarker = game.EncounterMarkerActive,
                eventComplete = game.EncounterCompleted,
                apexCharge = game.ApexCharge, apexRemaining = game.ApexRemaining,
                apexUnlocked = legacy.ApexUnlocked, canApex = game.CanApex, apexActive = game.ApexActive,
                coreTick = r.lastCoreFrame == Time.frameCount, inCombatAfter = game.State.inCombat });
            if (refresh != null) refresh();
            // Every 30 wall seconds the summary file is overwritten with the current report; Run
            // overwrites it again with the final report.
            if (Wall >= nextReport) { nextReport = Wall + 30f; r.wallSeconds = Wall;
                File.WriteAllText(summary, JsonUtility.ToJson(r, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT107_PROGRESS: wall=" + Wall.ToString("0") + " stage=" + game.State.currentStageLevel +
                    " mask=" + r.stageMask + " wins=" + r.stageVictories +
                    " event=" + game.EncounterProgress); }
            // Runs after everything else in the frame, so a Chronicle save problem or a Journal100
            // state other than Ready, observable and savable fails the pass even when no call
            // reported it.
            Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError) && string.IsNullOrEmpty(legacy.SaveProblem) && journal.StorageState == PortJournalStorageState.Ready &&
                journal.CanObserve && journal.CanSave, "native save/Chronicle/Journal100 health; " + Health());
        }
        /// <summary>
        /// Runs the hub steps in a fixed order: achievements, sword check, class, combat purchases,
        /// allies, then skill unlocks. ClaimReady runs again between phases, so any achievement
        /// that has reached its threshold is claimed before the next spending step.
        /// </summary>
        void HubPolicy() {
            Require(!game.State.inCombat, "hub-only transactions");
            ClaimReady();
            // Never repeat the source's free sword funding; its level stays 10.
            Require(game.Level("sword") == 10, "preserve source native sword10; no repeated free funding");
            ClaimReady();
            // Warrior is chosen only when the feature is available and no class is set yet, so a
            // profile that already has a class keeps it.
            if (game.Access(PortJourneyFeature.Classes).Available && string.IsNullOrEmpty(game.State.currentClass)) {
                var receipt = Receipt("Class", "warrior");
                receipt.eligible = true;
                receipt.accepted = Call("SelectClass(warrior)", () => game.SelectClass("warrior"));
                Complete(receipt);
                Require(receipt.accepted, "native available class selection"); r.classSelections++;
            }
            // Native upgrades/weapons/class weapons/class skills. Speed caps are
            // excluded before native level checks: attackSpeed/projectileSpeed
            // stay at level1.
            for (int bought = 0; bought < 96; bought++) {
                PortDef selected = null; double bestPerCoin = 0d;
                foreach (PortDef[] group in ShopGroups) foreach (PortDef candidate in group) {
                    // Items whose id contains Spawn or Shiny, or starts with movementClicks, are
                    // never considered.
                    if (candidate.id.Contains("Spawn") || candidate.id.Contains("Shiny") ||
                        candidate.id.StartsWith("movementClicks", StringComparison.Ordinal)) continue;
                    // The speed items are dropped once they reach level 1, before any native price
                    // or eligibility call.
                    if ((candidate.id == "attackSpeed" || candidate.id == "projectileSpeed") &&
                        game.Level(candidate.id) >= 1) continue;
                    // Pick the best combat utility per coin rather than the raw cheapest node.
                    double price = game.Cost(candidate.id);
                    // Dividing by at least 1 keeps prices below one coin from inflating the ratio.
                    // Example: utility 30 at 250 coins gives 0.12 and loses to utility 2 at 10
                    // coins, which gives 0.2.
                    double perCoin = CombatUtility(candidate) / Math.Max(1d, price);
                    // bestPerCoin starts at zero, so free items and items with zero or negative
                    // utility are never picked; the native visibility, unlock and CanBuy checks
                    // must also pass.
                    if (price > 0 && perCoin > bestPerCoin && game.IsVisible(candidate.id) &&
                        game.IsUnlocked(candidate.id) && game.CanBuy(candidate.id)) {
                        selected = candidate; bestPerCoin = perCoin;
                    }
                }
                // The loop ends when nothing qualifies. Buy throws on any rejection, so a visit
                // never skips a failed pick to try the next one.
                if (selected == null) break; Buy(selected.id);
            }
            ClaimReady();
            // Allies require native unlocked normal level1, token cost and prestige.
            foreach (PortDef ally in PortCatalog.Allies) {
                if (game.Level(ally.id) == 0 && game.CanBuy(ally.id)) {
                    var a = Receipt("Ally", ally.id); a.eligible = true; a.cost = game.Cost(ally.id);
                    a.accepted = Call("BuyAlly(" + ally.id + ")", () => game.BuyAlly(ally.id));
                    Complete(a);
                    // The native deltas must match the catalog: boss tokens drop by bossTokenCost,
                    // prestige drops by baseCost, coins stay unchanged and the level rises by one.
                    Require(a.accepted && a.afterLevel == a.beforeLevel + 1 &&
                        Math.Abs((a.tokensBefore - a.tokensAfter) - ally.bossTokenCost) < .001 &&
                        Math.Abs((a.prestigeBefore - a.prestigeAfter) - ally.baseCost) < .001 &&
                        Math.Abs(a.coinsBefore - a.coinsAfter) < .001,
                        "native eligible ally purchase/currency delta " + ally.id);
                    r.allyBuys++;
                }
            }
            ClaimReady();
            // UnlockSkill is called directly rather than through Call, so these unlocks add action
            // receipts but no OperationReceipt.
            if (game.Access(PortJourneyFeature.Skills).Available) {
                foreach (PortDef skill in PortCatalog.Skills) if (game.State.playerLevel >= skill.unlockLevel && !game.IsSkillUnlocked(skill.id)) {
                    var s = Receipt("SkillUnlock", skill.id); s.eligible = true;
                    s.accepted = game.UnlockSkill(skill.id); Complete(s);
                    Require(s.accepted, "native level-gated skill unlock");
                }
            }
            // Checked at the end of each hub visit, so no purchase or claim may have switched the
            // optional event on.
            Require(game.SelectedEncounterEventId == "off", "optional event remains off");
        }

        /// <summary>
        /// Heuristic weight used only to rank candidates. Damage-type items scale with the current
        /// toolDamage and the rest use fixed constants, with 1 for anything unlisted. Example:
        /// critDamage with toolDamage 40, effect 0.2 and critChance 0.25 scores 2.
        /// </summary>
        double CombatUtility(PortDef d) {
            // Useful native utility, not collection completion.
            if (d.category == "weapon") return d.baseDamage;
            if (d.id.StartsWith("damageBoost", StringComparison.Ordinal)) return game.State.toolDamage * d.effect;
            if (d.id.StartsWith("maxHealth", StringComparison.Ordinal)) return d.effect * .12;
            // The multiplier's excess over 1 is floored at 1, so a low critMultiplier still counts
            // crit chance at full toolDamage × effect.
            if (d.id.StartsWith("critChance", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * Math.Max(1f, game.State.critMultiplier - 1f);
            if (d.id.StartsWith("critDamage", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * game.State.critChance;
            if (d.id == "ironSkin") return 18; if (d.id == "battleHardened") return 30; if (d.id == "warriorwhirlwind") return 45;
            if (d.id == "cleaveMastery" || d.id == "advancedCleave") return game.State.toolDamage * .25;
            if (d.id == "crushingBlows") return game.State.toolDamage * .15;
            if (d.id == "heavySwing") return game.State.toolDamage * .08;
            if (d.id == "lastStand") return game.State.toolDamage * .08;
            if (d.id.StartsWith("chainDamage", StringComparison.Ordinal) || d.id.StartsWith("pierceChance", StringComparison.Ordinal) ||
                d.id.StartsWith("explosion", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * .5;
            if (d.id.StartsWith("xpBoost", StringComparison.Ordinal) || d.id.StartsWith("coinMultiplier", StringComparison.Ordinal)) return 8 * d.effect;
            if (d.id == "attackSpeed" || d.id == "projectileSpeed") return 2;
            return 1;
        }
        /// <summary>
        /// Claims every achievement still at level 0 whose native progress has reached its
        /// unlockLevel, which is used as the threshold. A rejected claim throws.
        /// </summary>
        void ClaimReady() {
            foreach (PortDef achievement in PortCatalog.Achievements) {
                if (game.Level(achievement.id) == 0 && game.AchievementProgress(achievement.id) >= achievement.unlockLevel) {
                    var receipt = Receipt("Achievement", achievement.id); receipt.eligible = true;
                    receipt.detail = "progress=" + game.AchievementProgress(achievement.id) + " threshold=" + achievement.unlockLevel;
                    receipt.accepted = Call("ClaimAchievement(" + achievement.id + ")",
                        () => game.ClaimAchievement(achievement.id));
                    Complete(receipt);
                    Require(receipt.accepted, "native eligible achievement claim"); r.achievementClaims++;
                }
            }
        }
        /// <summary>
        /// The price is read before the call, and the call is skipped when CanBuy is false. A
        /// rejection counts a failed purchase and throws. An accepted buy must raise the level by
        /// one and lower coins by exactly the price. Zero-cost buys are counted, and Reload
        /// requires there to be none.
        /// </summary>
        void Buy(string id) {
            var receipt = Receipt("Purchase", id);
            receipt.eligible = game.CanBuy(id); receipt.cost = game.Cost(id);
            receipt.detail = "native combat utility=" + CombatUtility(PortCatalog.Find(id)).ToString("0.000") +
                " per coin=" + (CombatUtility(PortCatalog.Find(id)) / Math.Max(1d, receipt.cost)).ToString("0.000000");
            receipt.accepted = receipt.eligible && Call("BuyNode(" + id + ")", () => game.BuyNode(id));
            Complete(receipt);
            // The native transaction remains the source of every level/currency result.
            if (!receipt.accepted) {
                r.failedPurchases++;
                throw new InvalidOperationException("Campaign107 selected purchase rejected " + id);
            }
            Require(receipt.afterLevel == receipt.beforeLevel + 1 &&
                Math.Abs((receipt.coinsBefore - receipt.coinsAfter) - receipt.cost) < .001,
                "native purchase level/currency delta");
            if (receipt.cost == 0d) r.zeroCostPurchases++; else r.paidPurchases++;
        }
        /// <summary>
        /// Snapshots the context and the before-values from live state; Complete must be called on
        /// the same receipt after the native call.
        /// </summary>
        ActionReceipt Receipt(string kind, string id) {
            return new ActionReceipt { kind = kind, id = id, frame = Time.frameCount, wall = Wall,
                core = r.coreSeconds, stage = game.State.currentStageLevel, level = game.State.playerLevel,
                stageMask = Mask(), beforeLevel = game.Level(id), coinsBefore = game.State.coins,
                tokensBefore = game.State.bossTokens, prestigeBefore = game.State.prestigePoints,
                healthBefore = game.State.currentHealth };
        }
        /// <summary>
        /// Reads the after-values and adds the receipt to actions, so receipts that are never
        /// completed do not appear in the report.
        /// </summary>
        void Complete(ActionReceipt receipt) {
            receipt.afterLevel = game.Level(receipt.id); receipt.coinsAfter = game.State.coins;
            receipt.tokensAfter = game.State.bossTokens; receipt.prestigeAfter = game.State.prestigePoints;
            receipt.healthAfter = game.State.currentHealth; r.actions.Add(receipt);
        }
        /// <summary>
        /// Finds the lowest stage from 21 to 25 that is not completed. Example: with 21 and 22
        /// done, it picks 23. A death leaves the stage uncompleted, so the next hub visit retries
        /// the same stage. When all five are done it sets the goal and returns without starting a
        /// fight.
        /// </summary>
        void StartStage() {
            int stage = 21;
            while (stage <= 25 && legacy.HasCompletedStage(stage)) stage++;
            if (stage == 26) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; return; }
            Require(stage>=21&&stage<=25 && !legacy.HasCompletedStage(stage), "only new lowest uncompleted frontier21..25");
            Require(stage<=game.State.maxStageUnlocked, "frontier is natively unlocked");
            // The && chain runs mode, biome, expedition, stage and start in order; a false return
            // stops the later calls, and Require throws.
            Require(Call("Chronicle.SelectMode(standard)",()=>legacy.SelectMode("standard")) &&
                Call("SetBiome(Jungle)",()=>game.SetBiome("jungle")) &&
                Call("SetExpedition(standard)",()=>game.SetExpedition("standard")) &&
                Call("SelectStage(" + stage + ")",()=>game.SelectStage(stage)) &&
                Call("StartCombat(" + stage + ")",()=>game.StartCombat()),
                "native frontier selection/start");
            // A pending combat buff choice must be resolved; take the first native offer.
            if (game.State.pendingCombatChoice) Require(Call("ChooseCombatBuff(" + game.BuffChoiceIds[0] + ")",
                () => game.ChooseCombatBuff(game.BuffChoiceIds[0])), "native offered buff");
            Require(game.State.inCombat, "native combat entered");
            // eventAttempt is fixed to false because the optional event stays off.
            run = new StageRun { stage = stage, startLevel = game.State.playerLevel, startWall = Wall, startMask = Mask(),
                eventAttempt = false };
            // Clearing boss and apexForHunt here is what allows one Apex activation and a fresh
            // boss target in each attempt.
            r.stages.Add(run); boss = null; apexForHunt = null;
            r.highestStageEntered = Math.Max(r.highestStageEntered, stage);
            ObserveApex("stage-started-" + stage);
            Stamp("StageStarted", "stage=" + stage + " event=off");
            if (refresh != null) refresh();
        }
        /// <summary>
        /// Closes the current attempt. It settles the Chronicle, checks and records exactly one new
        /// stored victory receipt on a win, resets cooldown tracking, closes Apex bookkeeping,
        /// reports new biomes and sets Done once all 25 stages are complete. It returns at once
        /// when no attempt is open.
        /// </summary>
        void EndStage() {
            if (run == null) return; run.endWall = Wall; run.endLevel = game.State.playerLevel;
            run.endHealth = game.State.currentHealth; run.kills = game.State.combatKills;
            // Victory outranks death, and an attempt with neither counts as a native exit.
            run.outcome = run.victory ? "BossVictory" : run.death ? "Death" : "NativeExit";
            Require(Call("Chronicle.StageSettlement",()=>legacy.TryCommitPendingVictory()),"native stage settlement");
            run.endMask = Mask();
            // On a win, the boss must have spawned and been killed, and the stage must be stored
            // as completed.
            if (run.victory) {
                Require(run.bossSpawned && run.bossKilled && legacy.HasCompletedStage(run.stage),
                    "native boss kill and stored distinct-stage receipt");
                var chronicleNow = JsonUtility.FromJson<PortLegacyJourneySave>(
                    File.ReadAllText(game.ProfileSavePath + ".chronicle.json"));
                // The set difference against all receipts known so far must leave exactly one new
                // GUID; this uses the Chronicle file on disk, not memory.
                string[] newReceipts = chronicleNow.victoryReceipts.Except(
                    r.initialVictoryReceipts.Concat(r.newVictoryReceipts)).ToArray();
                Require(newReceipts.Length == 1 && Guid.TryParseExact(newReceipts[0], "N", out _),
                    "exactly one new stored native GUID victory receipt");
                run.storedVictoryReceipt = newReceipts[0];
                r.newVictoryReceipts.Add(newReceipts[0]);
            }
            // Cooldown expectations are cleared at the end of each fight, so samples never span
            // two attempts.
            due.Clear(); castAt.Clear(); nextCooldown = Wall;
            Stamp("StageEnded", run.outcome + " mask=" + run.endMask);
            if (refresh != null) refresh();
            // An Apex still open when combat ends is closed with the native reason instead of a
            // natural expiry.
            if (apexForHunt != null && string.IsNullOrEmpty(apexForHunt.outcome)) {
                apexForHunt.outcome = run.victory ? "combat-ended-by-native-BossVictory" : run.death ? "combat-ended-by-native-Death" : "combat-ended-by-native-Exit";
                apexForHunt.endWall = Wall;
            }
            // After every stage end, Apex must be inactive with zero charge and zero remaining
            // time.
            r.apexEndCleanupMatched = r.apexEndCleanupMatched && !game.ApexActive &&
                game.ApexCharge == 0f && game.ApexRemaining == 0f;
            ObserveApex("stage-ended-" + run.stage);
            if (run.victory && run.stage == 23) Capture("107-02-stage23-earned.png");
            // Stage 25 is the last frontier. Its win must unlock dawn and bring CompletedChapters
            // to 5, and the wall time of that win is recorded.
            if (run.victory && run.stage == 25) {
                r.stage25VictoryWall = Wall;
                r.dawnRightEarned = legacy.IsCosmeticUnlocked("dawn");
                Require(r.dawnRightEarned && legacy.CompletedChapters == 5,
                    "all25 native stage receipts open dawn and all five chapters");
                // The completed-state right is unlocked when the stored victory
                // settles; the reload below records the durable right.
                Stamp("NativeStage25DawnRight", "stored native Stage25 victory and all five chapters; no extra hunt");
                Capture("107-03-stage25-earned.png");
            }
            foreach (PortBiomeProfile profile in PortBiomes.Profiles) {
                // HashSet.Add returns true only the first time, so each newly accessible biome is
                // reported once.
                if (game.CanAccessBiome(profile.id) && knownBiomes.Add(profile.id)) {
                    r.unlockedBiomes.Add(profile.id);
                    Stamp("NativeMapUnlocked", profile.id);
                }
            }
            // (1<<25)-1 sets bits 0 through 24, one per stage, so this holds only when all 25
            // stages are completed.
            if ((Mask() & ((1 << 25) - 1)) == ((1 << 25) - 1)) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; }
            // Pushes the next hub visit one second past the end of this attempt.
            run = null; boss = null; nextHub = Wall + 1f;
        }
        /// <summary>
        /// Picks one of sixteen directions 22.5 degrees apart by scoring a 24-unit step in each:
        /// enemy clearance up to 80 units, heavy penalties within 35 units of the arena edge, and
        /// distance to the marker, or to a preferred range from the target. It then steers the
        /// native keyboard movement that way.
        /// </summary>
        void Steer() {
            r.currentOperation = "Steer/native KeyboardMove";
            Vector2 hero = new Vector2(game.State.player.x, game.State.player.y);
            bool markerNeeded = game.EncounterMarkerActive && !game.EncounterCompleted;
            Vector2 marker = game.EncounterTarget;
            // Target is the living boss when known, otherwise the living enemy nearest to the
            // hero.
            PortEnemy best = boss != null && boss.health > 0f ? boss : game.State.enemies.Where(e => e.health > 0f)
                .OrderBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
            float bestScore = float.NegativeInfinity;
            Vector2 bestDir = Vector2.right;
            // Score sixteen directions by arena bounds, enemy hitbox clearance and
            // distance to the target.
            for (int i=0;i<16;i++){
                float angle = i*Mathf.PI/8f;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 next = hero + direction*24f;
                // Clearance starts at 300 when no enemy is alive. For each enemy it is the
                // distance between centers minus both radii, so a negative value means the step
                // would overlap a hitbox.
                float nearest = 300f;
                foreach (PortEnemy enemy in game.State.enemies) if (enemy.health>0f)
                    nearest = Mathf.Min(nearest, Vector2.Distance(next, new Vector2(enemy.x, enemy.y))-enemy.radius-game.State.player.radius);
                // Clearance counts less (×0.45) while heading for a marker than in normal fighting
                // (×1.3).
                float e = Mathf.Min(80f,nearest)*(markerNeeded ? .45f : 1.3f);
                if (next.x<35||next.y<35||next.x>game.OriginalCanvasWidth-35||next.y>game.OriginalCanvasHeight-35) e-=1000;
                if (markerNeeded) {
                    // Avoid stepping into a local enemy hitbox beside the marker.
                    e -= Vector2.Distance(next,marker)*2.5f;
                    if (nearest<0f) e-=120f;
                }
                else if (best!=null) {
                    float distance=Vector2.Distance(next,new Vector2(best.x,best.y));
                    // Prefers a ring around the target: the boss's radius plus the player's radius
                    // plus 25 units for a boss, and 80 units for any other enemy. Coming closer
                    // than the combined radii plus 8 costs 500.
                    e-=Mathf.Abs(distance-(best.isBoss?best.radius+game.State.player.radius+25f:80f));
                    if (distance<best.radius+game.State.player.radius+8f) e-=500f;
                }
                // Uses strict >, so ties keep the lower index, and angle 0 (facing right) is the
                // default.
                if (e > bestScore) { bestScore=e; bestDir=direction; }
            }
            // An ongoing hold only gets a new direction; a new hold is started and stamped as
            // accepted or rejected.
            if (game.KeyboardMoving) game.UpdateKeyboardMove(bestDir);
            else { bool started=game.BeginKeyboardMove(bestDir); Stamp("KeyboardHold", started ? "accepted" : "rejected; no charge or native condition"); }
        }
        /// <summary>
        /// Activates at most once per attempt, and only when native CanApex is already true, so
        /// charge is never forced. The receipt is added before the call, so a throwing call is
        /// still counted among activation calls.
        /// </summary>
        void TryApex() {
            if (!game.State.inCombat || apexForHunt != null || !game.CanApex) return;
            var receipt = new ApexActivation {
                frame=Time.frameCount,stage=game.State.currentStageLevel,wall=Wall,
                readyBefore=game.CanApex,unlockedBefore=legacy.ApexUnlocked,
                inCombatBefore=game.State.inCombat,activeBefore=game.ApexActive,
                chargeBefore=game.ApexCharge
            };
            r.apexActivations.Add(receipt); r.apexActivationCalls++;
            receipt.accepted=Call("ActivateApex/native-ready",()=>game.ActivateApex());
            receipt.chargeAfter=game.ApexCharge; receipt.remainingAfter=game.ApexRemaining;
            receipt.activeAfter=game.ApexActive;
            // An accepted activation must leave Apex active with zero charge and 12 seconds
            // remaining, within 0.001.
            Require(receipt.accepted && receipt.activeAfter && receipt.chargeAfter==0f &&
                Mathf.Abs(receipt.remainingAfter-12f)<.001f,
                "native-ready Apex accepted with actual12second state");
            r.apexAcceptedActivations++; apexForHunt=receipt;
            ObserveApex("native-Apex-accepted"); Capture("107-01-native-apex-active.png");
        }
        /// <summary>
        /// Runs only when Apex had time remaining before this tick. Example: with remainingAfter 12
        /// and ticks of 0.1, 0.1 and 0.05, integratedCoreDt is 0.25, so expected is 11.75. Once
        /// combat has ended, expected is 0 and native cleanup must have cleared the timer.
        /// </summary>
        void ObserveApexTick(float before,float dt,bool combatBefore) {
            if (before<=0f) return;
            Require(apexForHunt!=null,"active Apex has accepted native activation receipt");
            apexForHunt.integratedCoreDt += dt;
            float expected=game.State.inCombat
                ? Mathf.Max(0f,apexForHunt.remainingAfter-apexForHunt.integratedCoreDt)
                : 0f;
            // Expected remaining time follows the summed bounded Core dt; once
            // combat has ended the native cleanup must have cleared it.
            var receipt=new ApexTick{frame=Time.frameCount,stage=game.State.currentStageLevel,
                wall=Wall,dt=dt,before=before,after=game.ApexRemaining,expected=expected,
                fromActivationDt=apexForHunt.integratedCoreDt,combatEnded=combatBefore && !game.State.inCombat};
            receipt.matched=Mathf.Abs(receipt.after-expected)<.001f;
            r.apexTicks.Add(receipt);
            Require(receipt.matched,
                "observed Apex remaining follows actual bounded Core dt or native end cleanup");
            // A timer that reaches zero while combat continues counts as a natural expiry; this is
            // recorded once because outcome is then set.
            if(apexForHunt!=null && string.IsNullOrEmpty(apexForHunt.outcome) &&
                game.State.inCombat && game.ApexRemaining<=0f){
                apexForHunt.outcome="natural-Core-dt-expiry-during-hunt";apexForHunt.endWall=Wall;
                r.apexNaturalExpiries++;ObserveApex("native-Apex-expired");
            }
        }
        /// <summary>
        /// Target is the living boss, otherwise the first living enemy in list order, not the
        /// nearest one. Each unlocked skill with no cooldown is cast, except the heal while health
        /// is at or above 75 percent. Casting stops as soon as combat ends.
        /// </summary>
        void CastSkills() {
            if (!game.State.inCombat) return;
            PortEnemy target = boss != null && boss.health > 0f ? boss : game.State.enemies.FirstOrDefault(e => e.health > 0f);
            if (target == null) return;
            foreach (PortDef skill in PortCatalog.Skills) {
                if (!game.IsSkillUnlocked(skill.id) || game.SkillCooldownRemaining(skill.id)>.001f) continue;
                if (skill.id == "healSkill" && game.State.currentHealth >= game.State.maxHealth * .75f) continue;
                Cast(skill.id, target);
                if (!game.State.inCombat) break;
            }
            // Any class other than warrior or mage uses perfectShot, and the ultimate is cast only
            // if its level is above zero.
            string ultimate = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : "perfectShot";
            if (game.State.inCombat && game.Level(ultimate)>0 && game.SkillCooldownRemaining(ultimate)<=.001f) Cast(ultimate,target);
        }
        /// <summary>
        /// Attempts one cast and records it. Native acceptance is counted by the ChronicleSkill
        /// Combat event, not by UseSkill's return value. After an accepted cast with a cooldown
        /// still running, the due time is tracked and an immediate second UseSkill must be
        /// rejected, or the method throws.
        /// </summary>
        void Cast(string id, PortEnemy enemy) {
            var receipt = new PortFreshJourneyProbe.SkillCast { id = id, stage = game.State.currentStageLevel,
                playerLevel = game.State.playerLevel, wall = Wall, nativeRealtime = Time.realtimeSinceStartup,
                cooldownBefore = game.SkillCooldownRemaining(id), recast = previouslyCast.Contains(id) };
            int acceptedBefore = r.acceptedSkillCasts;
            r.currentOperation = "UseSkill(" + id + ")";
            receipt.useAccepted = game.UseSkill(id);
            if (receipt.useAccepted) {
                // Targeted skills take the enemy position; the others ignore x/y.
                if (id=="focusShot"||id=="meteor"||id=="deathMark") receipt.targetAccepted=game.CanvasClick(enemy.x,enemy.y);
            }
            // acceptedSkillCasts rises only through the Combat handler, so this is true only if a
            // ChronicleSkill event fired during the calls above.
            receipt.nativeCastAccepted=r.acceptedSkillCasts>acceptedBefore;
            receipt.cooldownAfter = game.SkillCooldownRemaining(id); r.skills.Add(receipt);
            if (receipt.nativeCastAccepted && receipt.cooldownAfter>0 && game.State.inCombat) {
                float rt=Time.realtimeSinceStartup;
                due[id]=rt+receipt.cooldownAfter;castAt[id]=rt;previouslyCast.Add(id);
                // An immediate repeat must be rejected natively.
                int repeatBefore=r.acceptedSkillCasts;
                // The repeat counts as rejected only if UseSkill returns false and no new
                // ChronicleSkill event arrives.
                receipt.immediateRepeatRejected=!game.UseSkill(id) && r.acceptedSkillCasts==repeatBefore;
                if (receipt.immediateRepeatRejected) r.immediateRepeatRejections++;
                else throw new InvalidOperationException("Campaign107 immediate cooldown repeat accepted");
            }
        }
        /// <summary>
        /// At most once every 0.25 wall seconds, compares each tracked cooldown with its expected
        /// remaining time, due minus current realtime floored at zero. An error above 0.05 seconds
        /// counts as a mismatch. Example: due 10.0, now 7.5, native 2.52 gives an error of 0.02,
        /// which is valid.
        /// </summary>
        void SampleCooldowns() {
            if (Wall>=nextCooldown) { nextCooldown=Wall+.25f;
                foreach (KeyValuePair<string,float> item in due) {
                    float rt=Time.realtimeSinceStartup,actual=game.SkillCooldownRemaining(item.Key),
                        expected=Mathf.Max(0f,item.Value-rt),error=Mathf.Abs(actual-expected);
                    r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample{id=item.Key,wall=Wall,
                        nativeRealtime=rt,castRealtime=castAt[item.Key],dueRealtime=item.Value,
                        actualRemaining=actual,expectedRemaining=expected,error=error});
                    r.cooldownSampleCount++;
                    if (expected > 0f || actual > 0f) r.activeCooldownSamples++;
                    if (error>.05f) r.cooldownMismatches++;
                    else r.validCooldownSamples++;
                    r.cooldownCoverage = r.activeCooldownSamples > 0 ? "active-cooldowns-observed" : "expired-only-samples";
                } }
        }
        /// <summary>
        /// Only boss events while active are used. A kill records whether Apex was still active,
        /// and marks the current attempt's boss as spawned and killed.
        /// </summary>
        void Creature(PortEnemy enemy, bool killed) {
            if (!active || enemy==null || !enemy.isBoss) return; boss=enemy;
            if(killed && apexForHunt!=null) apexForHunt.bossKilledWhileActive = game.ApexActive;
            ObserveApex(killed ? "native-boss-killed" : "native-boss-spawned");
            if (run!=null) { run.bossSpawned=true; if(killed) run.bossKilled=true; }
            Stamp(killed ? "NativeBossKilled" : "NativeBossSpawn", enemy.name + " hp=" + enemy.health);
        }
        /// <summary>
        /// ChronicleSkill drives acceptedSkillCasts, which Cast reads around each UseSkill.
        /// BossVictory and Death set the flags that EndStage turns into the stage outcome.
        /// </summary>
        void Combat(string id) {
            if (!active) return;
            if (id == "ChronicleSkill") r.acceptedSkillCasts++;
            if (id=="Hit") hitSignals++; if (id=="BossVictory") { r.stageVictories++; if(run!=null) run.victory=true; }
            if (id=="Death") { r.deaths++; if(run!=null) run.death=true; }
            if (id=="BossVictory"||id=="Death") Stamp(id, "native event only");
        }
        /// <summary>
        /// Status of every service in one string, appended to Require messages and kept as
        /// failureServiceStatus.
        /// </summary>
        string Health() {
            return "saveFailures=" + r.saveFailures + " operation=" + r.currentOperation +
                " lastNotice=" + r.lastNotice + " lastSaveFailure=" + r.lastSaveFailureNotice +
                " legacy.SaveProblem=" + legacy.SaveProblem +
                " journal=" + journal.StorageState + "/" + journal.ViewSource + " problem=" + journal.ProblemCode +
                " CanSave=" + journal.CanSave + " CanObserve=" + journal.CanObserve +
                " dirty=" + journal.HasUnsavedObservations +
                " noticeObserverError=" + r.noticeObserverError +
                " dig=" + dig.StorageState + "/" + dig.ProblemCode;
        }
        /// <summary>
        /// Runs synchronously while the originating native call is still in progress. A
        /// save-failure notice counts the failure and triggers evidence archiving at once. Any
        /// exception here is stored rather than thrown into the native caller, and the checks after
        /// each call fail on it.
        /// </summary>
        void Notice(string text) {
            try {
            r.lastNotice = text;
            // This synchronous callback observes one originating event before the
            // native operation returns. Do not label this tentative state as a
            // final rollback result.
            r.notices.Add(new NoticeReceipt { timing = CallbackTiming, frame = Time.frameCount,
                stage = game.State.currentStageLevel, wall = Wall, core = r.coreSeconds,
                nativeRealtime = Time.realtimeSinceStartup, operation = r.currentOperation,
                message = text });
            if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) {
                r.saveFailures++; r.lastSaveFailureNotice = text;
                var notice = r.notices[r.notices.Count - 1];
                notice.stateJson = JsonUtility.ToJson(game.State);
                notice.statsJson = JsonUtility.ToJson(game.State.achievementStats);
                RecordFailure(text, CallbackTiming);
            }
            } catch (Exception e) { r.noticeObserverError = e.ToString(); }
        }
        /// <summary>
        /// Only the first failure is archived; a later Fail from cleanup or reload returns early,
        /// so the stored evidence stays tied to the first cause.
        /// </summary>
        void RecordFailure(string message, string timing =
            "After originating native operation returned/threw; before diagnostic/service disposal") {
            // The first diagnostic failure is causal. Do not replace it with a
            // later cleanup/reload notice.
            if (r.failureEvidence != null) return;
            r.failureStateTiming = timing;
            r.failureStateJson = JsonUtility.ToJson(game.State);
            r.failureStatsJson = JsonUtility.ToJson(game.State.achievementStats);
            r.failureServiceStatus = Health();
            r.failureEvidence = ArchiveFailure(game, r.output, r.currentOperation,
                message, r.failureServiceStatus, timing);
        }
        /// <summary>
        /// Records an OperationReceipt around a native call and returns its Boolean. A true return
        /// still fails the Require if the call raised a save-failure notice or the observer stored
        /// an error. Exceptions are recorded and rethrown, and the finally block captures the
        /// after-state either way.
        /// </summary>
        bool Call(string name, Func<bool> action) {
            r.currentOperation = name;
            var receipt = new OperationReceipt { name = name, frame = Time.frameCount,
                stage = game.State.currentStageLevel, startWall = Wall,
                beforeStateJson = JsonUtility.ToJson(game.State) };
            r.operations.Add(receipt);
            try {
                receipt.returned = action();
                receipt.completed = true;
                // A successful Boolean is not enough: Chronicle/Journal/Excavation/Trail
                // have independent rights, transactions and save paths.
                Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError),
                    "native API returned; " + Health());
                return receipt.returned;
            } catch (Exception e) { receipt.error = e.ToString(); throw; }
            finally { receipt.endWall = Wall; receipt.afterStateJson = JsonUtility.ToJson(game.State);
                receipt.afterStatsJson = JsonUtility.ToJson(game.State.achievementStats); }
        }
        /// <summary>
        /// Chapter c covers stages 5c+1 to 5c+5, and its bit is set only when all five are
        /// completed. Five complete chapters give 31.
        /// </summary>
        int ChapterMask() {
            int mask = 0;
            for (int chapter = 0; chapter < 5; chapter++)
                if (Enumerable.Range(chapter * 5 + 1, 5).All(stage => legacy.HasCompletedStage(stage))) mask |= 1 << chapter;
            return mask;
        }
        /// <summary>
        /// Stage i sets bit i-1, so stages 1 to 20 give 1048575 and stages 1 to 25 give 33554431.
        /// </summary>
        int Mask() { int mask = 0; for (int i=1;i<=25;i++) if (legacy.HasCompletedStage(i)) mask |= 1<<(i-1); return mask; }
        /// <summary>
        /// A name already captured is ignored before the cap check. At most six distinct captures
        /// are allowed, and the view is refreshed right before each one.
        /// </summary>
        void Capture(string name) {
            if (capture == null || r.captures.Contains(name)) return; Require(r.captures.Count < 6, "capture cap");
            if (refresh != null) refresh(); capture(name); r.captures.Add(name);
        }
        /// <summary>
        /// Timeline entry tagged with wall and Core seconds, stage and player level.
        /// </summary>
        void Stamp(string name, string detail) { r.events.Add(new PortFreshJourneyProbe.Stamp { name = name,
            detail = detail, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel,
            playerLevel = game.State.playerLevel }); }
        /// <summary>
        /// Leaves any fight still running through native ExitCombat, settles the Chronicle, then
        /// checkpoints Journal100 and the profile. It then shows that the saved profile bytes
        /// round-trip to the in-memory state, and checks stage rights, the offline offer and
        /// journal rows before Reload.
        /// </summary>
        public void Finish() {
            if (game.State.inCombat) {
                Stamp("NativeDiagnosticExit", r.outcome);
                Require(Call("ExitCombat/budget",()=>game.ExitCombat()), "native bounded exit");
                EndStage();
            }
            // Settle the latest win, then checkpoint all attempt/purchase state
            // and prove it by reload.
            Require(Call("Chronicle.FinalSettlement",()=>legacy.TryCommitPendingVictory()),
                "final Chronicle settlement");
            Require(Call("Journal.TrySave/checkpoint",()=>journal.TrySave()),
                "native final Journal100 checkpoint");
            r.journalCheckpointReady = JournalReady();
            Require(r.journalCheckpointReady, "Journal100 Ready/Primary/CanSave/no dirty after checkpoint");
            r.excavationCheckpointFresh = DigFresh();
            Require(r.excavationCheckpointFresh, "Dig102 remains legitimate Fresh with no Board writes");
            r.trailCheckpointUnused = TrailUnused();
            Require(r.trailCheckpointUnused, "unused Trail105 at checkpoint");
            ObserveApex("final-checkpoint");
            // checkpointSaved keeps the call's return even though Require then throws when it is
            // false.
            r.checkpointSaved = Call("Profile.TrySave/checkpoint",()=>game.TrySave());
            Require(r.checkpointSaved, "final native checkpoint");
            r.finalProfileFileJson = File.ReadAllText(game.ProfileSavePath);
            // The checkpoint profile bytes must realize the in-memory state before reload.
            r.profileCheckpointMatchesMemory = JsonUtility.ToJson(
                JsonUtility.FromJson<PortState>(r.finalProfileFileJson)) == JsonUtility.ToJson(game.State);
            Require(r.profileCheckpointMatchesMemory,
                "actual checkpoint Profile bytes realize complete current RAM before reload");
            r.stageMask = Mask(); r.stageRightsMatched = true;
            // A stage must be completed exactly when it was in the initial mask or when some
            // recorded attempt of it was a victory.
            for (int stage=1;stage<=25;stage++) {
                if(legacy.HasCompletedStage(stage)!=(((r.initialStageMask&(1<<(stage-1)))!=0) || r.stages.Any(s=>s.stage==stage&&s.victory))) r.stageRightsMatched=false;
            }
            r.finalStageMask = r.stageMask;
            r.finalChapterMask = ChapterMask();
            r.finalChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json");
            Capture("107-04-final-hub.png");
            r.finalOfflineOfferJson = OfflineOffer(game.State);
            // Nothing in this run claims the offer, so the serialized pending offer must be
            // identical at the end of the campaign.
            r.offlineOfferPreservedDuringCampaign =
                r.initialOfflineOfferJson == r.finalOfflineOfferJson;
            Require(r.offlineOfferPreservedDuringCampaign,
                "native pending offline offer unchanged during campaign segment");
            r.finalStateJson = JsonUtility.ToJson(game.State);
            r.selectedClass = game.State.currentClass;
            r.recruitedIds = game.State.allyUpgrades.Where(a => a.level > 0).Select(a => a.id).ToList();
            r.journalBeforeReload = CopyJournal();
            r.finalJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json");
            r.finalJournalSha256 = JournalHash();
            r.journalCheckpointRecordsMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload })
                == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(r.finalJournalJson));
            Require(r.journalCheckpointRecordsMatched,
                "public ordered journal values already match disk before native reload");
            // Rows past the initial twenty-five are the ones appended during this run.
            r.newJournalIds = r.journalBeforeReload.Skip(r.initialJournalRows).Select(a=>a.id).ToList();
            // Only newly observed boss21..25 rows may be appended; every source row
            // must remain preserved with only native counters changed.
            r.journalNewBossRowsMatched = r.newJournalIds.SequenceEqual(r.stages.Where(s=>s.bossSpawned).Select(s=>"boss"+s.stage).Distinct())
                && r.journalBeforeReload.Count==25+r.newJournalIds.Count
                && r.stages.Where(s=>s.bossKilled).All(s=>r.journalBeforeReload.Any(row=>row.id=="boss"+s.stage && row.defeats>0));
            Require(r.journalNewBossRowsMatched,
                "ordered25 source rows plus only natively observed new boss21..25 IDs/counts");
            r.journalSourceRowsPreserved = r.journalBeforeReload.Count >= r.initialJournalRows &&
                r.initialJournal.Select(a=>a.id).SequenceEqual(r.journalBeforeReload.Take(r.initialJournalRows).Select(a=>a.id)) &&
                r.initialJournal.All(a=>r.journalBeforeReload.Any(b=>b.id==a.id&&b.encounters>=a.encounters&&b.defeats>=a.defeats));
            Require(r.journalSourceRowsPreserved,
                "all twenty-five ordered earned104 source rows preserved with native monotonic counters");
        }
        /// <summary>
        /// Starts the journey again from disk through native StartJourney, reloads the four
        /// services, and compares each against what was captured before the reload. It then
        /// computes every integrity flag and throws unless completed holds. Finish must have run
        /// first.
        /// </summary>
        public void Reload() {
            Require(r.journalCheckpointReady && JournalReady(), "Journal100 checkpoint already committed/Ready/Primary/clean before native reload; Load cannot conceal failed checkpoint");
            // Signatures and Dig state are captured before the reload so that only persisted data
            // can reproduce them.
            string chronicle = ChronicleSignature(), dug = JsonUtility.ToJson(dig.State), trailState=TrailSignature();
            Require(Call("StartJourney/reload",()=>game.StartJourney()),
                "native final profile reload");
            r.currentOperation = "Chronicle.Load/reload";
            // Each service is reloaded separately after StartJourney, with currentOperation
            // updated so logs and notices name the step.
            legacy.Load(); r.currentOperation = "Journal.Load/reload"; journal.Load(); r.currentOperation = "Dig.Load/reload"; dig.Load();
            r.currentOperation = "FieldTrail.Load/reload";
            trail.Load();
            r.reloadedStateJson = JsonUtility.ToJson(game.State);
            r.reloadedProfileFileJson = File.ReadAllText(game.ProfileSavePath);
            r.profileReloadMatchesMemory = JsonUtility.ToJson(
                JsonUtility.FromJson<PortState>(r.reloadedProfileFileJson)) == r.reloadedStateJson;
            Require(r.profileReloadMatchesMemory,
                "actual reloaded Profile bytes realize complete current RAM");
            r.reloadedOfflineOfferJson = OfflineOffer(game.State);
            r.offlineOfferIdentityAfterReload =
                r.finalOfflineOfferJson == r.reloadedOfflineOfferJson;
            r.reloadedChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json");
            Capture("107-05-reload-hub.png");
            r.journalAfterReload = CopyJournal();
            r.reloadedJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json");
            r.reloadedJournalSha256 = JournalHash();
            r.journalReloadReady = JournalReady();
            // Chronicle data must match in three ways: the in-memory signature, the absence of any
            // pending victory, and identical file text.
            r.chronicleReloadMatched = chronicle == ChronicleSignature() && !legacy.HasPendingVictory && r.finalChronicleJson == r.reloadedChronicleJson;
            r.excavationReloadMatched = dug == JsonUtility.ToJson(dig.State);
            r.fieldTrailReloadMatched = trailState==TrailSignature();
            r.journalOrderedReloadMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload })
                == JsonUtility.ToJson(new PortJournalSave { records = r.journalAfterReload });
            r.journalBytesReloadMatched = r.finalJournalSha256 == r.reloadedJournalSha256;
            r.journalReloadMatched = r.journalReloadReady && r.journalCheckpointRecordsMatched &&
                r.journalOrderedReloadMatched && r.journalBytesReloadMatched && r.journalSourceRowsPreserved;
            r.excavationReloadFresh = DigFresh();
            r.trailReloadUnused = TrailUnused();
            r.apexRightReloadMatched = legacy.ApexUnlocked == r.apexRightPreserved;
            r.dawnRightReloadMatched = legacy.IsCosmeticUnlocked("dawn") == r.dawnRightEarned;
            r.chapterMaskReloadMatched = r.finalChapterMask == ChapterMask();
            r.finalCompletedChapters=legacy.CompletedChapters; r.finalCompletedStages=legacy.CompletedStages; r.finalMaxStageUnlocked=game.State.maxStageUnlocked;
            r.rightsReloadMatched = r.chapterMaskReloadMatched && r.dawnRightReloadMatched && game.CanAccessBiome("starMarsh") == r.starMarshRightPreserved && legacy.IsModeUnlocked("frenzy") == r.frenzyRightPreserved && r.apexRightReloadMatched;
            ObserveApex("reloaded");
            r.skillIdsActuallyAccepted = r.skills.Where(c=>c.nativeCastAccepted).Select(c=>c.id)
                .Distinct().OrderBy(id=>id,StringComparer.Ordinal).ToList();
            // The expected set is every catalog skill plus the three class ultimates. Any id never
            // accepted stays listed as uncovered.
            r.skillIdsNotAccepted = PortCatalog.Skills.Select(d=>d.id)
                .Concat(new[]{"warriorwhirlwind","meteorStorm","perfectShot"}).Distinct()
                .Except(r.skillIdsActuallyAccepted).OrderBy(id=>id,StringComparer.Ordinal).ToList();
            // Normalize blanks only the save timestamp, battleArmor and the pending-offer fields,
            // so every other earned value must survive the reload unchanged.
            r.earnedStateReloadMatched = Normalize(r.finalStateJson) == Normalize(r.reloadedStateJson);
            r.offlineClaimActions = r.actions.Count(a=>string.Equals(a.kind,"OfflineClaim",StringComparison.Ordinal) ||
                string.Equals(a.id,"ClaimOffline",StringComparison.Ordinal));
            r.noOfflineClaim = r.offlineOfferPreservedDuringCampaign &&
                r.offlineClaimCalls==0 && r.offlineClaimActions==0
                && r.earnedStateReloadMatched;
            r.reloadMatched = r.earnedStateReloadMatched && r.chronicleReloadMatched && r.excavationReloadMatched && r.fieldTrailReloadMatched && r.journalReloadMatched;
            // One receipt per counted frame, one service pass per frame, distinct frame numbers,
            // and receipts marked coreTick matching the number of CombatTick calls.
            r.frameOwnershipMatched = r.frameReceipts.Count==r.frames && r.frames==r.chronicleTicks &&
                r.frameReceipts.Select(f=>f.frame).Distinct().Count()==r.frames &&
                r.frameReceipts.Count(f=>f.coreTick)==r.coreTicks;
            int expectedStage=21;r.frontierOrderMatched=true;
            // The expected stage advances only after a victory. Example: 21 death, 21 win, 22 win
            // passes; 21 win followed by 21 again fails.
            foreach(StageRun s in r.stages){if(s.stage!=expectedStage || s.stage<21 || s.stage>25)r.frontierOrderMatched=false;if(s.victory)expectedStage++;}
            var reloadedChronicle=JsonUtility.FromJson<PortLegacyJourneySave>(r.reloadedChronicleJson);
            // The reloaded receipts must be the initial ones followed by this run's new ones in
            // the same order, with victories equal to 20 plus this run's wins.
            r.nativeVictoryReceiptsMatched=reloadedChronicle.victoryReceipts.SequenceEqual(
                r.initialVictoryReceipts.Concat(r.newVictoryReceipts))
                && reloadedChronicle.victories==20+r.stageVictories
                && r.stages.Count(s=>s.victory)==r.stageVictories
                && r.stages.Where(s=>s.victory).All(s=>s.bossSpawned && s.bossKilled && !string.IsNullOrEmpty(s.storedVictoryReceipt))
                && r.skills.Count(s=>s.nativeCastAccepted)==r.acceptedSkillCasts;
            r.apexIntegrityMatched=r.apexActivationCalls==r.apexAcceptedActivations
                && r.apexActivations.All(a=>a.accepted && a.readyBefore && a.unlockedBefore && a.inCombatBefore
                    && a.chargeBefore>=100 && !a.activeBefore && a.chargeAfter==0 && a.activeAfter
                    && Mathf.Abs(a.remainingAfter-12f)<.001f
                    && !string.IsNullOrEmpty(a.outcome))
                && r.apexTicks.All(t=>t.matched)
                && r.apexEndCleanupMatched;
            r.wallSeconds = Wall;
            // Combines every gate. The full-completion checks (chapters, stages, dawn, casts,
            // cooldown samples) apply only when the goal was reached, while a run limited by the
            // budget may pass without them. Either a reached goal or a budget stop is required.
            r.completed = r.journalNewBossRowsMatched && r.trailInitialUnused &&
                r.trailCheckpointUnused && r.trailReloadUnused &&
                r.profileCheckpointMatchesMemory && r.profileReloadMatchesMemory &&
                r.apexIntegrityMatched &&
                r.excavationInitialFresh && r.excavationCheckpointFresh && r.excavationReloadFresh &&
                r.rightsReloadMatched && r.journalInitialReady && r.journalCheckpointReady &&
                r.frameOwnershipMatched && r.frontierOrderMatched && r.nativeVictoryReceiptsMatched &&
                (!r.goalReached || (r.acceptedSkillCasts>0 && r.activeCooldownSamples>0 && r.apexRightPreserved && r.dawnRightEarned && r.finalCompletedChapters==5 && r.finalCompletedStages==25 && r.finalMaxStageUnlocked==25 && r.finalChapterMask==31)) &&
                r.sourceBaselineMatched && r.eventOffSelected &&
                r.noOfflineClaim && r.zeroCostPurchases == 0 &&
                game.Level("sword")==10 && r.newVictoryReceipts.Count==r.stageVictories &&
                r.newVictoryReceipts.Distinct().Count()==r.newVictoryReceipts.Count &&
                r.failedPurchases == 0 && r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError) && r.cooldownMismatches == 0 && r.stageRightsMatched && r.checkpointSaved &&
                r.reloadMatched && r.speedCapsPreserved && (r.goalReached || r.budgetLimited);
            Require(r.completed, "campaign continuation integrity (goal remains separate from valid budget termination)");
        }
        /// <summary>
        /// Unused means no opt-in, hint or pending victory, no storage problem, and neither the
        /// fieldtrail sidecar nor its backup on disk.
        /// </summary>
        bool TrailUnused() { return !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory &&
            string.IsNullOrEmpty(trail.StorageProblem) && !File.Exists(game.ProfileSavePath + ".fieldtrail.json") &&
            !File.Exists(game.ProfileSavePath + ".fieldtrail.json.bak"); }
        /// <summary>
        /// Fresh means default view, savable and mutable, no trail use or pending sync, an empty
        /// runId, and no excavation file or backup on disk.
        /// </summary>
        bool DigFresh() { return dig.StorageState==PortDigStorageState.Fresh && dig.ViewSource==PortDigViewSource.Default &&
            dig.CanSave && dig.CanMutateBoard && !dig.CanUseForTrail && !dig.HasPendingSync && string.IsNullOrEmpty(dig.State.runId) &&
            !File.Exists(game.ProfileSavePath + ".excavation.json") && !File.Exists(game.ProfileSavePath + ".excavation.json.bak"); }
        void ObserveApex(string name) {
            r.apexObservations.Add(new ApexObservation { name = name, frame = Time.frameCount,
                stage = game.State.currentStageLevel, wall = Wall, unlocked = legacy.ApexUnlocked,
                inCombat = game.State.inCombat, canActivate = game.CanApex,
                active = game.ApexActive, charge = game.ApexCharge, remaining = game.ApexRemaining });
        }
        string JournalHash() { using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(game.ProfileSavePath+".journal.json"))).Replace("-",""); }
        /// <summary>
        /// Ready needs the Primary view, current profile data, save and observe rights, and no
        /// unsaved observations.
        /// </summary>
        bool JournalReady() { return journal.StorageState==PortJournalStorageState.Ready && journal.ViewSource==PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations; }
        // Persisted Chronicle facts only; settlement persistence is proven by reload.
        string ChronicleSignature() { return Mask() + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic; }
        /// <summary>
        /// Hint fields and opt-in, compared as one string before and after reload.
        /// </summary>
        string TrailSignature() { return trail.OptIn + "|" + trail.HasHint + "|" + trail.HintRow + "|" + trail.HintBoardId + "|" + trail.HintReceipt; }
        List<PortCreatureRecord> CopyJournal() { return journal.Records.Select(a=>new PortCreatureRecord{id=a.id,encounters=a.encounters,defeats=a.defeats}).ToList(); }
        /// <summary>
        /// Serializes only the pending-offer fields, so offers compare as strings independently of
        /// the rest of the state.
        /// </summary>
        static string OfflineOffer(PortState state)
        {
            return JsonUtility.ToJson(new OfflineOfferReceipt {
                seconds = state.pendingOfflineSeconds, kills = state.pendingOfflineKills,
                coins = state.pendingOfflineCoins, xp = state.pendingOfflineXP,
                crystals = state.pendingCrystalShards, dark = state.pendingDarkEssence,
                runes = state.pendingAncientRunes, souls = state.pendingSoulFragments,
                orbs = state.pendingDivineOrbs});
        }
        /// <summary>
        /// Operates on parsed copies of the JSON, so the live state is not touched.
        /// </summary>
        internal static string Normalize(string json)
        {
            PortState state = JsonUtility.FromJson<PortState>(json);
            // The save timestamp and pending offers are observational. Native
            // StartJourney -> CalculateOffline recalculates or zeroes the unclaimed offer.
            state.lastSaveTimeUtcTicks = 0L;
            // ApplyUpgrades resets this transient combat counter at profile reload.
            state.battleArmor = 0f;
            // Every pending-offer field is zeroed, so a recalculated or cleared offer after reload
            // does not count as a difference.
            state.pendingOfflineSeconds = 0f; state.pendingOfflineCoins = state.pendingOfflineXP = 0d;
            state.pendingOfflineKills = 0;
            state.pendingCrystalShards = state.pendingDarkEssence = state.pendingAncientRunes = state.pendingSoulFragments = state.pendingDivineOrbs = 0d;
            return JsonUtility.ToJson(state);
        }
        /// <summary>
        /// Unwraps the exception thrown through reflection, builds the error text with current
        /// service health and archives evidence unless an earlier failure already did. Setting Done
        /// stops stepping, and the non-empty error makes Run skip Finish and Reload.
        /// </summary>
        public void Fail(Exception e) {
            Exception actual = e is TargetInvocationException && e.InnerException != null ?
                e.InnerException : e;
            r.error = actual.GetType().Name + ": " + actual.Message + "; " + Health();
            RecordFailure(r.error,
                "After originating native operation returned/threw; before diagnostic/service disposal");
            r.outcome = "diagnostic-error"; r.wallSeconds = Wall; Done = true;
        }
        /// <summary>
        /// Removes all four handlers, clears active so late events are ignored, ends any keyboard
        /// hold and stops the stopwatch.
        /// </summary>
        public void Dispose() {
            Application.logMessageReceived -= logger; active=false; game.CombatEvent-=Combat; game.CreatureEvent-=Creature; game.Notice-=Notice; game.EndKeyboardMove(); timer.Stop(); }
        /// <summary>
        /// Every check in Session throws an InvalidOperationException prefixed "Campaign107: ",
        /// which Run's catch blocks send to Fail.
        /// </summary>
        static void Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("Campaign107: " + why); }
    }

    /// <summary>
    /// Coroutine entry point. It refuses to start unless PortGame is disabled and bound to the
    /// given Chronicle service, or if a summary already exists. It then runs Begin, one Step per
    /// yielded frame, Finish and Reload, with each phase's exception turned into a recorded
    /// failure. The final summary is written in a finally block before a failed run is reported by
    /// throwing.
    /// </summary>
    public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal,
        PortExcavation dig, PortFieldTrail trail, string output, Action<string> capture, Action refreshView) {
        // A disabled PortGame is required so the Session's single CombatTick per frame is the only
        // combat clock.
        if (game == null || legacy == null || journal == null || dig == null || trail == null || game.enabled || game.LegacyJourney != legacy)
            throw new InvalidOperationException("Campaign107 requires disabled isolated Core and five bound services.");
        string summary = Path.Combine(output, "campaign-audit107-summary.json");
        // The summary path must not exist yet, so an earlier run's report is never overwritten.
        if (File.Exists(summary)) throw new IOException("Campaign107 summary overwrite refused.");
        var r = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = Application.unityVersion,
            profile = game.ProfileSavePath, output = Path.GetFullPath(output) };
        var s = new Session(game, legacy, journal, dig, trail, r, summary, capture, refreshView);
        try {
            // A throw from Begin goes to Fail, which sets Done, so the loop below never calls
            // Step.
            try { s.Begin(); } catch (Exception e) { s.Fail(e); }
            // Yields before each Step, so every Step runs on a new rendered frame and the frame
            // guards hold.
            while (!s.Done) { yield return null; try { s.Step(); } catch (Exception e) { s.Fail(e); } }
            // Waits for the end of the frame and one more frame before the final checkpoint.
            yield return new WaitForEndOfFrame();
            yield return null;
            // Finish runs after a budget stop or a reached goal, but not after a recorded error.
            if (string.IsNullOrEmpty(r.error)) {
                try { s.Finish(); } catch (Exception e) { s.Fail(e); }
            }
            yield return new WaitForEndOfFrame();
            yield return null;
            if (string.IsNullOrEmpty(r.error))
            {
                try { s.Reload(); } catch (Exception e) { s.Fail(e); }
            }
        } finally {
            // Dispose runs before the summary is written, so no handler can change the report
            // after this point.
            s.Dispose();
            File.WriteAllText(summary, JsonUtility.ToJson(r, true));
        }
        // The summary has been written by now, so a failed run leaves its full report before the
        // exception reaches the caller.
        if (!r.completed) throw new InvalidOperationException("Campaign107 diagnostic failed: " + r.error);
        Debug.Log("PORT_CAMPAIGN_AUDIT107_DIAGNOSTIC: outcome=" + r.outcome + " mask=" + r.stageMask + " wins=" + r.stageVictories + " wall=" + r.wallSeconds);
    }
}
}
