/*
 * Drives a scripted, time-budgeted continuation campaign against a disabled PortGame and its four
 * bound services (legacy journey, field journal, excavation, field trail). Every native call,
 * notice, log warning, frame, purchase and stage result goes into one serializable Report. Run is
 * a coroutine around a private Session: Begin checks the exact starting profile, then one Step per
 * yielded frame ticks the services and either plays combat (steering, skill casts, one reflected
 * CombatTick) or, in the hub, commits victories, buys upgrades and starts the next frontier stage.
 * After the goal or the budget, Finish settles and checkpoints the saves, Reload restarts the
 * journey and compares disk and memory, and the summary JSON is written in a finally block.
 * Failures pass through Session.Fail, which records the error and archives the save-file bytes
 * through ArchiveFailure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AlbeTec
{
    /// <summary>
    /// Disposable earned101->S104 continuation. No fixtures; normal game RNG; native claims and buying only; optional events and offline claims remain off.
    /// </summary>
    public static class PortCampaignAudit104Probe
    {
        /// <summary>
        /// Wall-clock budget in stopwatch seconds. Step ends the campaign as soon as Wall reaches
        /// it, and Report.budgetSeconds copies it so the summary states the limit it was run under.
        /// </summary>
        private const float Budget = 600f;
        /// <summary>
        /// Binding flags for the reflected lookup of PortGame's non-public instance method
        /// CombatTick in Session.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Candidate groups scanned by HubPolicy's purchase loop, in this order, so on equal scores
        /// a node from an earlier group wins. Allies, skills and achievements are not part of these
        /// groups and are handled by separate hub steps.
        /// </summary>
        private static readonly PortDef[][] ShopGroups = { PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.ClassWeapons, PortCatalog.ClassSkills };

        /// <summary>
        /// One hub action. Receipt fills the identity and "before" fields, the caller runs the
        /// native call, and Complete fills the "after" fields and appends the receipt, so callers
        /// can check level and currency deltas between the two snapshots.
        /// </summary>
        [Serializable] public sealed class ActionReceipt { public string kind, id, detail; public int frame, stage, level, beforeLevel, afterLevel, stageMask; public float wall, core, healthBefore, healthAfter; public double cost, coinsBefore, coinsAfter, tokensBefore, tokensAfter, prestigeBefore, prestigeAfter; public bool eligible, accepted; }
        /// <summary>
        /// One attempt at a stage, created by StartStage. Combat sets victory or death from native
        /// events, Creature sets the boss flags, and EndStage fills the end values, outcome and
        /// stored victory receipt.
        /// </summary>
        [Serializable] public sealed class StageRun { public int stage, startLevel, endLevel, kills, startMask, endMask; public float startWall, endWall, coreSeconds, endHealth; public bool eventAttempt, victory, death, bossSpawned, bossKilled; public string outcome, storedVictoryReceipt; }
        /// <summary>
        /// Per-Step snapshot. Reload requires exactly one per counted frame and uses coreTick to
        /// match the CombatTick count; the apex fields feed the apex-preconditions gate.
        /// </summary>
        [Serializable] public sealed class FrameReceipt { public int frame, stage, mask, eventProgress, livingEnemies; public float wall, dt, health, x, y, eventSeconds; public bool eventMarker, eventComplete, coreTick, inCombatAfter, apexUnlocked, canApex, apexActive; public float apexCharge, apexRemaining; }
        /// <summary>
        /// Pending offline offer as a flat record. OfflineOffer serializes it to JSON so offers at
        /// Begin, Finish and Reload can be compared as plain strings.
        /// </summary>
        [Serializable] public sealed class OfflineOfferReceipt { public float seconds; public int kills; public double coins, xp, crystals, dark, runes, souls, orbs; }
        [Serializable] public sealed class EventReceipt { public int frame, stage, stageMask, beforeProgress, afterProgress, hitSignals; public float wall, core, x, y, targetX, targetY, secondsBefore, healthBeforeCoreTick, healthAfterCoreTick, maximumHealth, expectedCappedHeal, observedNetHealth; public bool completed, capped; public string healthMeasurement; }
        /// <summary>
        /// Apex state captured by ObserveApex at named points (initial, stage start and end,
        /// checkpoint, reload). Reload requires every observation to show no readiness, no
        /// activity, zero charge and zero remaining time.
        /// </summary>
        [Serializable] public sealed class ApexObservation { public string name; public int frame, stage; public float wall, charge, remaining; public bool unlocked, inCombat, canActivate, active; }
        /// <summary>
        /// Recorded inside the synchronous Notice callback. stateJson and statsJson are filled only
        /// for notices that start with "Save failed: ".
        /// </summary>
        [Serializable] public sealed class NoticeReceipt { public int frame, stage; public float wall, core, nativeRealtime; public string operation, message, stateJson, statsJson, timing; }
        /// <summary>
        /// Filled by the Session logger only for Warning, Error and Exception log types, tagged
        /// with the operation running at that moment.
        /// </summary>
        [Serializable] public sealed class RuntimeLogReceipt { public int frame, stage; public float wall; public string operation, message, stack, type; }
        /// <summary>
        /// One per Call. Before-state is taken before the action runs and after-state in a finally
        /// block, so a throwing call still has both snapshots plus its error text.
        /// </summary>
        [Serializable] public sealed class OperationReceipt { public int frame, stage; public float startWall, endWall; public string name, beforeStateJson, afterStateJson, afterStatsJson, error, afterTiming = "After native API returns or throws; caller rollback has completed before serialization."; public bool returned, completed; }
        /// <summary>
        /// One candidate save-family file. status is Read, Missing, ReadFailed or
        /// EnumerationFailed; sha256 and archive are set only for files that were read.
        /// </summary>
        [Serializable] public sealed class FailureArtifact { public string path, suffix, status, archive, sha256, error; public long bytes; }
        /// <summary>
        /// Failure snapshot built by ArchiveFailure: state and stats JSON, the operation and
        /// message, service health text, and the per-file artifacts copied into its directory.
        /// </summary>
        [Serializable] public sealed class FailureEvidence { public string directory, operation, message, stateJson, statsJson, serviceStatus, error, timing; public int frame, stage; public float realtime; public List<FailureArtifact> files = new List<FailureArtifact>(); }
        /// <summary>
        /// The single summary object. Step writes it every 30 wall seconds, and Run writes it again
        /// in its finally block, so an interrupted run still leaves the latest counters and
        /// receipts on disk.
        /// </summary>
        [Serializable] public sealed class Report
        {
            /// <summary>
            /// Counters and stage masks. lastCoreFrame and lastServiceFrame start at -1 so the
            /// first frame passes Step's one-per-frame guards; masks use Mask's bit layout, where
            /// stage n is bit n-1.
            /// </summary>
            public int version = 104, initialStageMask, finalStageMask, frames, coreTicks, chronicleTicks, clampedFrames, stageMask, highestStageEntered,
                stageVictories, deaths, zeroCostPurchases, paidPurchases, failedPurchases, achievementClaims, allyBuys, classSelections,
                acceptedSkillCasts, immediateRepeatRejections, cooldownMismatches, cooldownSampleCount, activeCooldownSamples, validCooldownSamples,
                saveFailures, lastCoreFrame = -1, lastServiceFrame = -1, eventAttempts, offlineClaimCalls, offlineClaimActions;
            /// <summary>
            /// wallSeconds and coreSeconds accumulate separately: wall is stopwatch time, core is
            /// the sum of clamped deltas actually handed to CombatTick.
            /// </summary>
            public float budgetSeconds = Budget, wallSeconds, coreSeconds, maxFrameWallGap, maxRawFrameDelta;
            /// <summary>
            /// outcome and error start empty. Run treats an empty error as success so far and only
            /// then calls Finish and Reload.
            /// </summary>
            public string utc, unityVersion, profile, output, initialStateJson, initialChronicleJson, finalChronicleJson, reloadedChronicleJson,
                finalStateJson, reloadedStateJson, selectedClass, initialOfflineOfferJson, finalOfflineOfferJson, reloadedOfflineOfferJson, outcome = "", error = "",
                cooldownCoverage = "no-samples";
            /// <summary>
            /// Gate flags set during the run. Reload folds most of them into completed, which Run
            /// checks before it reports success.
            /// </summary>
            public bool periodicCoreAutosave, completed, sourceBaselineMatched, eventOffSelected, noOfflineClaim, offlineOfferPreservedDuringCampaign, offlineOfferIdentityAfterReload, earnedStateReloadMatched, goalReached, budgetLimited, checkpointSaved, reloadMatched;
            /// <summary>
            /// The policy strings below are fixed descriptive text serialized into the summary;
            /// nothing in this code reads them back.
            /// </summary>
            public string policy = "Continuation of the verified earned101 Level13/stageMask32767 family, preserving its nine free sword purchases (already10). Lowest uncompleted frontier16 through20 only, retrying the same frontier after death. Native claims, class, skills, allies and live-tree purchases only; positive live-damage/defense utility per coin prefers useful available combat upgrades over raw cheapest, with exact native prices and deltas recorded. No prestige reset, old-stage farms, offline claims or optional events. Native SetEncounterEvent(off) explicitly preserves the source off selection.";
            public string fixturePolicy = "No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. The earned101 six-file profile family is copied byte-for-byte into an isolated new path; source files remain read-only. Arena1104x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.";
            public string clockPolicy = "Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal100/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most600 stopwatch wall seconds plus bounded settlement/reload/capture drainage.";
            public string cooldownOraclePolicy = "Expected remaining time is anchored to the native observed post-cast cooldown, then compared against real wall-time decay and native echoGuard charge reductions. This tests accepted casts, immediate-repeat rejection and observed remaining-time consistency; it is not an independent catalog-duration oracle.";
            public string biomePolicy = "Standard Jungle throughout, standard expedition and Chronicle mode, native optional event off. Already earned StarMarsh13 and frenzy15 remain available. New Stage20 Apex right is observed without an extra hunt. Neither special mode nor biome is selected.";
            public string reloadComparisonPolicy = "Raw final/reloaded State JSON and initial/final/reloaded pending-offer JSON are retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.";
            public string offlineClaimOraclePolicy = "This diagnostic contains zero calls to ClaimOffline and no OfflineClaim actions. The pending offer must stay unchanged throughout the active campaign segment. Native StartJourney invokes CalculateOffline, so after reload pending-offer identity is observational only: recalculation or clearing is not a claim. noOfflineClaim requires segment preservation, zero recorded claim calls/actions, and exact normalized final/reloaded earned-state equality, including actual coins, XP, materials, level, achievements and rights; only documented pending offers, save timestamp and transient battleArmor are omitted. Raw offer JSON remains available for independent inspection.";
            /// <summary>
            /// Reload-stage gate flags, mostly assigned in Finish and Reload and combined into
            /// completed.
            /// </summary>
            public bool sourceCopied = true, chronicleReloadMatched, journalReloadMatched, excavationReloadMatched, fieldTrailReloadMatched, stageRightsMatched, frameOwnershipMatched, frontierOrderMatched, nativeVictoryReceiptsMatched, eventUnlocked, eventSelected, eventCompleted, speedCapsPreserved, starMarshRightPreserved, frenzyRightPreserved, rightsReloadMatched, journalInitialReady, journalCheckpointReady, journalReloadReady, journalSourceRowsPreserved, journalOrderedReloadMatched, journalBytesReloadMatched, journalCheckpointRecordsMatched, excavationInitialFresh, excavationCheckpointFresh, excavationReloadFresh, apexRightEarned, apexRightReloadMatched, apexPreconditionsObserved, profileCheckpointMatchesMemory, profileReloadMatchesMemory;
            public string finalProfileFileJson, reloadedProfileFileJson;
            /// <summary>
            /// Reload's apex-preconditions gate requires this count to be zero.
            /// </summary>
            public int apexActivationCalls;
            /// <summary>
            /// currentOperation is overwritten before each native call or service tick, so log
            /// receipts, notices, operation receipts and failure evidence can name the operation
            /// that was running.
            /// </summary>
            public string currentOperation = "", lastNotice = "", lastSaveFailureNotice = "", noticeObserverError = "";
            /// <summary>
            /// Set once by RecordFailure together with failureEvidence. Later failures do not
            /// overwrite them.
            /// </summary>
            public string failureStateJson, failureStatsJson, failureServiceStatus, failureStateTiming = "";
            public FailureEvidence failureEvidence;
            public List<NoticeReceipt> notices = new List<NoticeReceipt>();
            public List<RuntimeLogReceipt> runtimeLogs = new List<RuntimeLogReceipt>();
            public List<OperationReceipt> operations = new List<OperationReceipt>();
            public string diagnostic104Policy = "103 failed after an actual Stage16 win; its exact IO cause is unknown because the Notice text was not recorded.104 retries the original earned101 family, never the partial103 save. Every Notice and critical native-call operation is recorded. Only a failure triggers read-only byte archives of Primary/Backup/temp and four sidecar families, plus attempted native RAM/stats before disposal. A successful104 does not explain or repair103; all success gates remain strict.";
            public string apexPolicy = "Strict16..20 only. Native ChargeApex requires LegacyJourney.ApexUnlocked, earned only after stored Stage20; native CanApex additionally requires active combat, charge100 and not already active. Native hunt exit clears charge/remaining. Thus this pass observes newly earned unlock and actual readiness/charge without extra hunts, forced charge or an unready activation. No Apex activation/expiry behavior claim.";
            public string skillCoveragePolicy = "Actual accepted IDs only, compared with all13 native skill/ultimate IDs; missing IDs remain uncovered. No class switching for coverage. A cast that ends combat has no immediate-repeat requirement.";
            /// <summary>
            /// Both skill lists are filled in Reload, sorted with ordinal comparison; the second is
            /// the catalog skills plus the three class ultimates minus the accepted IDs.
            /// </summary>
            public List<string> skillIdsActuallyAccepted = new List<string>();
            public List<string> skillIdsNotAccepted = new List<string>();
            public List<ApexObservation> apexObservations = new List<ApexObservation>();
            /// <summary>
            /// Copy of the journal rows at Begin. Finish checks that these rows keep their order
            /// and that their counters did not fall.
            /// </summary>
            public List<PortCreatureRecord> initialJournal = new List<PortCreatureRecord>();
            public List<string> newJournalIds = new List<string>();
            /// <summary>
            /// initialVictoryReceipts comes from the chronicle file at Begin; newVictoryReceipts
            /// gets one entry per won stage in EndStage. Reload requires the reloaded file to list
            /// exactly the first followed by the second.
            /// </summary>
            public List<string> initialVictoryReceipts = new List<string>();
            public List<string> newVictoryReceipts = new List<string>();
            public List<string> unlockedBiomes = new List<string>();
            public List<ActionReceipt> actions = new List<ActionReceipt>();
            public List<StageRun> stages = new List<StageRun>();
            public List<FrameReceipt> frameReceipts = new List<FrameReceipt>();
            public List<EventReceipt> eventReceipts = new List<EventReceipt>();
            /// <summary>
            /// These three lists reuse record types declared on PortFreshJourneyProbe, so both
            /// probes share the same record layout.
            /// </summary>
            public List<PortFreshJourneyProbe.SkillCast> skills = new List<PortFreshJourneyProbe.SkillCast>();
            public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples = new List<PortFreshJourneyProbe.CooldownSample>();
            public List<PortFreshJourneyProbe.Stamp> events = new List<PortFreshJourneyProbe.Stamp>();
            public List<string> captures = new List<string>(), recruitedIds = new List<string>();
            public List<PortCreatureRecord> journalBeforeReload = new List<PortCreatureRecord>(), journalAfterReload = new List<PortCreatureRecord>();
            public int initialJournalRows;
            public string initialJournalJson, finalJournalJson, reloadedJournalJson, initialJournalSha256, finalJournalSha256, reloadedJournalSha256;
            /// <summary>
            /// Captured at Begin from the live state. The offline-offer preservation gate compares
            /// the whole serialized offer rather than these two values.
            /// </summary>
            public double initialPendingOfflineCoins, initialPendingOfflineXP;
            public int initialSwordLevel;
        }

        /// <summary>
        /// Builds failure evidence without changing the profile. State and stats JSON are captured
        /// first, outside the inner try, so they still exist if directory creation or file reads
        /// fail. Errors during archiving end up in e.error instead of being thrown, and the
        /// evidence is returned in either case.
        /// </summary>
        public static FailureEvidence ArchiveFailure(PortGame game, string output, string operation, string message, string serviceStatus, string timing = "After native operation returned/threw, before diagnostic/service disposal")
        {
            var e = new FailureEvidence { timing = timing, operation = operation, message = message, serviceStatus = serviceStatus, frame = Time.frameCount, stage = game.State.currentStageLevel, realtime = Time.realtimeSinceStartup, stateJson = JsonUtility.ToJson(game.State), statsJson = JsonUtility.ToJson(game.State.achievementStats) };
            try
            {
                // A fresh 32-hex-digit GUID directory per failure, so WriteEvidence's CreateNew
                // never meets a file from an earlier archive.
                e.directory = Path.Combine(output, "failure-evidence-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(e.directory);
                WriteEvidence(Path.Combine(e.directory, "attempted-native-state.json"), System.Text.Encoding.UTF8.GetBytes(e.stateJson));
                WriteEvidence(Path.Combine(e.directory, "runtime-achievement-stats.json"), System.Text.Encoding.UTF8.GetBytes(e.statsJson));
                string path = game.ProfileSavePath;
                var names = new List<string>();
                // Five family suffixes times three extensions gives fifteen candidate paths, for
                // example the profile path plus ".journal.json.bak". Files that do not exist are
                // recorded as Missing instead of being skipped.
                foreach (string suffix in new[] { "", ".chronicle.json", ".journal.json", ".excavation.json", ".fieldtrail.json" })
                    foreach (string extension in new[] { "", ".bak", ".tmp" })
                        names.Add(path + suffix + extension);
                // Adds writer temp files next to the profile that match "<profile
                // name>*.write-*.tmp". If the directory cannot be listed, an EnumerationFailed
                // artifact is recorded and the fixed candidates are still read.
                try { names.AddRange(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*.write-*.tmp", SearchOption.TopDirectoryOnly)); }
                catch (Exception enumerationError) { e.files.Add(new FailureArtifact { path = path, status = "EnumerationFailed", error = enumerationError.ToString() }); }
                // Case-insensitive Distinct means a path that appears both in the fixed list and
                // in the enumerated list is read and archived only once.
                foreach (string file in names.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // suffix is what follows the profile path, for example ".chronicle.json.tmp",
                    // or empty for the primary file itself.
                    var f = new FailureArtifact { path = file, suffix = file.Substring(path.Length) };
                    e.files.Add(f);
                    try
                    {
                        byte[] b;
                        // Read-only open that shares ReadWrite and Delete, so another holder of
                        // the file is not blocked while the bytes are copied into memory.
                        using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var bytes = new MemoryStream()) { input.CopyTo(bytes); b = bytes.ToArray(); }
                        f.status = "Read"; f.bytes = b.Length;
                        // Hash is uppercase hex without separators, taken over the exact bytes
                        // that are then archived.
                        using (var sha = SHA256.Create()) f.sha256 = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
                        // The number comes from the artifact count after this entry was added, so
                        // archives are family-01.bin, family-02.bin and so on; missing files still
                        // use up a number.
                        f.archive = Path.Combine(e.directory, "family-" + e.files.Count.ToString("D2") + ".bin");
                        WriteEvidence(f.archive, b);
                    }
                    catch (FileNotFoundException) { f.status = "Missing"; }
                    catch (DirectoryNotFoundException) { f.status = "Missing"; }
                    catch (Exception error) { f.status = "ReadFailed"; f.error = error.ToString(); }
                }
            }
            catch (Exception archiveError) { e.error = archiveError.ToString(); }
            // The JSON report is written only if a directory name was set. A write failure is
            // appended to e.error and does not replace an earlier archiving error.
            if (!string.IsNullOrEmpty(e.directory))
                try { WriteEvidence(Path.Combine(e.directory, "failure-evidence.json"), System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(e, true))); }
                catch (Exception reportError) { e.error = e.error + "\nEvidence report: " + reportError; }
            return e;
        }
        /// <summary>
        /// CreateNew throws if the file already exists, so evidence files are never overwritten.
        /// </summary>
        private static void WriteEvidence(string file, byte[] bytes)
        {
            using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Coroutine entry point. Each yield hands control back to Unity, so the Session runs at
        /// most one Step per rendered frame; the host must keep iterating it to the end so the
        /// finally block writes the summary.
        /// </summary>
        public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, string output, Action<string> capture, Action refreshView)
        {
            // The game must be disabled so its own Update does not also advance combat, and the
            // legacy service passed in must be the same instance the game holds.
            if (game == null || legacy == null || journal == null || dig == null || trail == null || game.enabled || game.LegacyJourney != legacy) throw new InvalidOperationException("Campaign104 requires disabled isolated Core and five bound services.");
            // Refuses to run into an output folder that already has a summary, so an earlier
            // result is never replaced.
            string summary = Path.Combine(output, "campaign-audit104-summary.json"); if (File.Exists(summary)) throw new IOException("Campaign104 summary overwrite refused.");
            var r = new Report { utc = DateTime.UtcNow.ToString("O"), unityVersion = Application.unityVersion, profile = game.ProfileSavePath, output = Path.GetFullPath(output) };
            var session = new Session(game, legacy, journal, dig, trail, r, summary, capture, refreshView);
            try
            {
                // A failing Begin goes to Fail, which sets Done, so the loop below does not step
                // at all and Finish and Reload are skipped because error is set.
                try { session.Begin(); } catch (Exception e) { session.Fail(e); }
                // The yield comes before each Step, so Begin and the first Step run in different
                // frames and each Step gets its own frame for the duplicate-frame guards.
                while (!session.Done) { yield return null; try { session.Step(); } catch (Exception e) { session.Fail(e); } }
                // Waiting for end of frame and one more frame lets the last rendered frame and any
                // captures finish before the checkpoint saves are written.
                yield return new WaitForEndOfFrame();
                yield return null;
                // Finish and Reload each run only while no error has been recorded; an exception
                // in either goes through Fail, which fills error and stops the next phase.
                if (string.IsNullOrEmpty(r.error)) try { session.Finish(); } catch (Exception e) { session.Fail(e); }
                yield return new WaitForEndOfFrame();
                yield return null;
                if (string.IsNullOrEmpty(r.error)) try { session.Reload(); } catch (Exception e) { session.Fail(e); }
            }
            finally { session.Dispose(); File.WriteAllText(summary, JsonUtility.ToJson(r, true)); }
            // Throws after the summary is on disk, so the caller sees the failure and the JSON
            // still holds the details.
            if (!r.completed) throw new InvalidOperationException("Campaign104 diagnostic failed: " + r.error);
            Debug.Log("PORT_CAMPAIGN_AUDIT104_DIAGNOSTIC: outcome=" + r.outcome + " mask=" + r.stageMask + " wins=" + r.stageVictories + " wall=" + r.wallSeconds);
        }

        /// <summary>
        /// Public access to Session.Normalize, which blanks save timestamps, pending offline offers
        /// and battleArmor before State JSON is compared.
        /// </summary>
        public static string NormalizeState(string json) { return Session.Normalize(json); }

        /// <summary>
        /// Holds all run state between frames. Begin runs once, Step once per frame until Done,
        /// then Finish and Reload; Dispose must run last to detach the event, notice and log
        /// handlers it attaches.
        /// </summary>
        private sealed class Session : IDisposable
        {
            private readonly PortGame game; private readonly PortLegacyJourney legacy; private readonly PortFieldJournal journal; private readonly PortExcavation dig; private readonly PortFieldTrail trail;
            /// <summary>
            /// The CombatTick method is looked up once; Begin requires that it was found. tickArgs
            /// is a reused one-element argument array for the reflected call.
            /// </summary>
            private readonly Stopwatch timer = new Stopwatch(); private readonly MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", Private); private readonly object[] tickArgs = new object[1];
            /// <summary>
            /// due maps a skill ID to the realtime when its cooldown should end, castAt to the
            /// realtime of the cast, and previouslyCast marks IDs cast before so later casts are
            /// flagged as recasts. due and castAt are cleared at each stage end.
            /// </summary>
            private readonly Report r; private readonly string summary; private readonly Action<string> capture; private readonly Action refresh; private readonly Dictionary<string, float> due = new Dictionary<string, float>(), castAt = new Dictionary<string, float>(); private readonly HashSet<string> previouslyCast = new HashSet<string>();
            /// <summary>
            /// knownBiomes is seeded at Begin so EndStage reports only biomes that became
            /// accessible later. nextHub, nextReport and nextCooldown are wall-time schedules;
            /// active gates the combat and creature handlers.
            /// </summary>
            private readonly HashSet<string> knownBiomes = new HashSet<string>(); private readonly Application.LogCallback logger; private StageRun run; private PortEnemy boss; private bool active; private float priorRealtime, nextHub, nextReport, nextCooldown; private int hitSignals;
            public bool Done { get; private set; }
            private float Wall { get { return (float)timer.Elapsed.TotalSeconds; } }
            /// <summary>
            /// The logger and Notice handler are attached here, before Begin, so anything Begin's
            /// own calls log or announce is recorded. Dispose removes both.
            /// </summary>
            public Session(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, Report r, string summary, Action<string> capture, Action refresh)
            { this.game = game; this.legacy = legacy; this.journal = journal; this.dig = dig; this.trail = trail; this.r = r; this.summary = summary; this.capture = capture; this.refresh = refresh; logger = (m, s, t) => { if (t == LogType.Warning || t == LogType.Error || t == LogType.Exception) r.runtimeLogs.Add(new RuntimeLogReceipt { frame = Time.frameCount, stage = game.State.currentStageLevel, wall = Wall, operation = r.currentOperation, message = m, stack = s, type = t.ToString() }); }; Application.logMessageReceived += logger; game.Notice += Notice; }
            /// <summary>
            /// Checks the exact earned starting profile and service states, snapshots them for
            /// later comparison, and selects the optional event off. Any mismatch throws through
            /// Require, and Run turns that into a failed report.
            /// </summary>
            public void Begin()
            {
                var s = game.State; r.initialStateJson = JsonUtility.ToJson(s); r.initialStageMask = Mask(); r.initialSwordLevel = game.Level("sword");
                r.initialChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); var c = JsonUtility.FromJson<PortLegacyJourneySave>(r.initialChronicleJson);
                // Baseline requires exact values: level 13, stage 16 unlocked, mask 32767 (bits 0
                // to 14, stages 1 to 15 completed under Mask), 15 victories with 15 distinct
                // receipts in 32-hex-digit GUID form, the exact coin and token amounts, and sword
                // level 10.
                r.initialVictoryReceipts = new List<string>(c.victoryReceipts); r.sourceBaselineMatched = game.IsJourney && !game.JourneyIntroPending && s.journeyIntroVersion == 2 && s.playerLevel == 13 && s.maxStageUnlocked == 16 && Mask() == 32767 && legacy.CompletedStages == 15 && legacy.TotalVictories == 15 && r.initialVictoryReceipts.Count == 15 && r.initialVictoryReceipts.Distinct().Count() == 15 && Math.Abs(s.coins - 17080.5) < 0.001 && s.bossTokens == 188 && r.initialVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && game.Level("sword") == 10; Require(r.sourceBaselineMatched && tick != null && !s.inCombat && !s.pendingCombatChoice && !s.autoCombat.active, "verified earned101 baseline");
                // The journal is recorded three ways (copied records, raw file text and SHA-256 of
                // the file bytes), and Finish and Reload compare against these.
                r.initialJournal = CopyJournal(); r.initialJournalRows = r.initialJournal.Count; r.initialJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.initialJournalSha256 = JournalHash(); r.journalInitialReady = JournalReady();
                Require(r.journalInitialReady && r.initialJournalRows == 20, "native Journal100 Ready/clean twenty-row earned101 collection");
                // Stage-20 Apex must still be locked at the start, so apexRightEarned later can
                // only come from a stage won in this run.
                r.starMarshRightPreserved = game.CanAccessBiome("starMarsh"); r.frenzyRightPreserved = legacy.IsModeUnlocked("frenzy"); Require(r.starMarshRightPreserved && r.frenzyRightPreserved && !legacy.ApexUnlocked, "earned13/15 rights retained, Stage20 Apex absent at earned101 baseline");
                r.excavationInitialFresh = DigFresh(); Require(r.excavationInitialFresh, "native Dig102 Fresh with no Board file/fixture");
                ObserveApex("initial-earned101");
                // Offline offer snapshot; Finish requires the serialized offer to be identical at
                // the end of the campaign.
                r.initialPendingOfflineCoins = s.pendingOfflineCoins; r.initialPendingOfflineXP = s.pendingOfflineXP; r.initialOfflineOfferJson = OfflineOffer(s);
                // Sets the arena size that Steer's 35-unit border penalty is measured against.
                game.OriginalCanvasWidth = 1104f; game.OriginalCanvasHeight = 656f;
                // The off selection goes through Call so it is logged like every other native
                // transaction, and it must both return true and leave SelectedEncounterEventId at
                // "off".
                var eventOff = Receipt("EncounterSelection", "off"); eventOff.eligible = true; eventOff.detail = "native off selection; earned101 optional event stays off"; eventOff.accepted = Call("SetEncounterEvent(off)", () => game.SetEncounterEvent("off")); Complete(eventOff);
                r.eventOffSelected = eventOff.accepted && game.SelectedEncounterEventId == "off"; Require(r.eventOffSelected, "native explicit optional-event off selection");
                foreach (var b in PortBiomes.Profiles) if (game.CanAccessBiome(b.id)) knownBiomes.Add(b.id);
                // Event handlers are attached only now, and active is set at the same time, so no
                // combat or creature event before the baseline is counted. nextHub of 1 makes the
                // first hub pass wait one wall second.
                game.CombatEvent += Combat; game.CreatureEvent += Creature; active = true; timer.Start(); priorRealtime = Time.realtimeSinceStartup; nextHub = 1f;
            }
            /// <summary>
            /// One frame of work. Services are ticked every frame; in combat the bot steers, casts
            /// and ticks combat once; out of combat a pending victory is committed first, and only
            /// after that can the hub buy and start the next stage.
            /// </summary>
            public void Step()
            {
                // Budget end is a normal termination: outcome becomes budget-limited and Finish
                // later exits any ongoing combat.
                if (Wall >= Budget) { r.outcome = "budget-limited"; r.budgetLimited = true; Done = true; return; }
                // The game must stay disabled with unit time scale, and the frame-count guard
                // throws if Step runs twice in one rendered frame.
                Require(!game.enabled && Mathf.Approximately(Time.timeScale, 1f), "clock ownership"); Require(r.lastServiceFrame != Time.frameCount, "one service pass per rendered frame"); r.lastServiceFrame = Time.frameCount; r.frames++;
                // Records the largest real gap between Steps and the largest raw delta; frames
                // with delta above 0.1 are counted as clamped.
                float real = Time.realtimeSinceStartup; r.maxFrameWallGap = Mathf.Max(r.maxFrameWallGap, real - priorRealtime); priorRealtime = real; r.maxRawFrameDelta = Mathf.Max(r.maxRawFrameDelta, Time.deltaTime); if (Time.deltaTime > .1f) r.clampedFrames++;
                // The delta handed to the field trail and to CombatTick is capped at 0.1 seconds,
                // so a 0.25-second frame advances combat by 0.1.
                float dt = Mathf.Min(Time.deltaTime, .1f); Require(dt > 0 && !float.IsNaN(dt) && !float.IsInfinity(dt), "actual bounded delta");
                // The legacy journey gets the unscaled delta, while the field trail gets the
                // clamped delta. chronicleTicks counts these service passes and must equal frames
                // at Reload.
                r.currentOperation = "Chronicle.Tick"; legacy.Tick(Time.unscaledDeltaTime); r.currentOperation = "Journal.Tick"; journal.Tick(); r.currentOperation = "FieldTrail.Tick"; trail.Tick(dt); r.chronicleTicks++;
                if (game.State.inCombat)
                {
                    // Steering and casting happen before the combat tick, and a cast can end
                    // combat, so combat is checked again before ticking.
                    Steer(); CastSkills();
                    if (game.State.inCombat)
                    {
                        // echoGuard charges and whether its timer exceeds this frame's delta are
                        // sampled before the tick, so any charges used during the tick can be
                        // measured afterwards.
                        Require(r.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame"); r.lastCoreFrame = Time.frameCount; r.coreTicks++; int c = game.State.echoGuardCharges; bool had = game.State.echoGuardTimer > dt;
                        // Invokes the private CombatTick once with the clamped delta; a save
                        // failure or notice-handler error raised during the tick fails the run
                        // here.
                        r.currentOperation = "CombatTick"; tickArgs[0] = dt; tick.Invoke(game, tickArgs); Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError), "CombatTick returned; " + Health());
                        // Charges are counted as spent only if the echoGuard timer was above this
                        // frame's delta before the tick, and a rise in charges counts as zero
                        // spent.
                        r.coreSeconds += dt; if (run != null) run.coreSeconds += dt; int after = had ? Math.Max(0, c - game.State.echoGuardCharges) : 0;
                        // Each spent charge shortens every tracked cooldown by 1 + 0.1 × max(1,
                        // echoGuard level); for example two charges at level 3 move each due time
                        // 2.6 seconds earlier.
                        if (after > 0) { float reduce = after * (1f + .1f * Math.Max(1, game.Level("echoGuard"))); foreach (string id in due.Keys.ToArray()) due[id] -= reduce; Stamp("EchoGuardReduction", reduce.ToString("0.000")); }
                    }
                    // While combat goes on, cooldowns are sampled and a single stage-16 screenshot
                    // is taken after one second of combat; once combat has ended this frame, the
                    // stage is finalized.
                    if (game.State.inCombat) { SampleCooldowns(); if (game.State.currentStageLevel == 16 && game.State.combatTimer >= 1f) Capture("104-00-stage16-combat.png"); }
                    else EndStage();
                }
                else if (legacy.HasPendingVictory) Require(Call("Chronicle.TryCommitPendingVictory", () => legacy.TryCommitPendingVictory()), "pending victory commit");
                else if (Wall >= nextHub) { HubPolicy(); StartStage(); }
                r.stageMask = Mask();
                // attackSpeed and projectileSpeed must never pass level 1; the purchase loop skips
                // them once they reach level 1.
                r.speedCapsPreserved = game.Level("attackSpeed") <= 1 && game.Level("projectileSpeed") <= 1;
                Require(r.speedCapsPreserved, "shop speed caps");
                r.frameReceipts.Add(new FrameReceipt { frame = Time.frameCount, wall = Wall, dt = dt, stage = game.State.currentStageLevel, mask = r.stageMask, eventProgress = game.EncounterProgress, livingEnemies = game.State.enemies.Count(e => e.health > 0f), health = game.State.currentHealth, x = game.State.player.x, y = game.State.player.y, eventSeconds = game.EncounterSecondsLeft, eventMarker = game.EncounterMarkerActive, eventComplete = game.EncounterCompleted, coreTick = r.lastCoreFrame == Time.frameCount, inCombatAfter = game.State.inCombat, apexCharge = game.ApexCharge, apexRemaining = game.ApexRemaining, apexUnlocked = legacy.ApexUnlocked, canApex = game.CanApex, apexActive = game.ApexActive });
                refresh?.Invoke();
                // nextReport starts at zero, so the first Step writes a summary, and then one
                // follows every 30 wall seconds together with a progress log line.
                if (Wall >= nextReport) { nextReport = Wall + 30f; r.wallSeconds = Wall; File.WriteAllText(summary, JsonUtility.ToJson(r, true)); Debug.Log("PORT_CAMPAIGN_AUDIT104_PROGRESS: wall=" + Wall.ToString("0") + " stage=" + game.State.currentStageLevel + " mask=" + r.stageMask + " wins=" + r.stageVictories + " event=" + game.EncounterProgress); }
                // End-of-frame health gate: no save failures or notice-handler errors, no legacy
                // save problem, and the journal Ready and able to observe and save.
                Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError) && string.IsNullOrEmpty(legacy.SaveProblem) && journal.StorageState == PortJournalStorageState.Ready && journal.CanObserve && journal.CanSave, "native save/Chronicle/Journal100 health; " + Health());
            }
            /// <summary>
            /// Hub transactions in fixed order: achievement claims, sword check, class choice,
            /// utility-ranked purchases, allies, skill unlocks. Claims are repeated between steps
            /// so any achievement that an earlier step makes claimable is claimed in the same pass.
            /// </summary>
            private void HubPolicy()
            {
                Require(!game.State.inCombat, "hub-only transactions");
                ClaimReady();
                // Sword level must stay at its baseline 10; the purchase loop may not raise it.
                Require(game.Level("sword") == 10, "preserve source native sword10; no repeated free funding");
                ClaimReady();
                // The class is selected only once, the first time the Classes feature is available
                // and no class is set, and it is always warrior.
                if (game.Access(PortJourneyFeature.Classes).Available && string.IsNullOrEmpty(game.State.currentClass))
                { var selection = Receipt("Class", "warrior"); selection.eligible = true; selection.accepted = Call("SelectClass(warrior)", () => game.SelectClass("warrior")); Complete(selection); Require(selection.accepted, "native available class selection"); r.classSelections++; }
                // Live tree only. Positive-value utility per coin beats blind cheapest buying; exact prices, levels and deltas are receipts.
                for (int safety = 0; safety < 96; safety++)
                {
                    // bestScore starts at zero, so only nodes with a positive ratio can be chosen;
                    // a later node must score strictly higher to replace the best, so ties keep
                    // the earlier one.
                    PortDef best = null; double bestScore = 0;
                    foreach (var group in ShopGroups) foreach (var d in group)
                    {
                        // Spawn, Shiny and movementClicks nodes are never bought, and the two
                        // speed nodes are skipped once they reach level 1.
                        if (d.id.Contains("Spawn") || d.id.Contains("Shiny") || d.id.StartsWith("movementClicks", StringComparison.Ordinal) || ((d.id == "attackSpeed" || d.id == "projectileSpeed") && game.Level(d.id) >= 1)) continue;
                        // Ratio is utility divided by max(1, cost); for example a weapon with
                        // baseDamage 12 costing 300 scores 0.04.
                        double cost = game.Cost(d.id); double ratio = CombatUtility(d) / Math.Max(1, cost);
                        // Cost must be positive, so free nodes are never bought, and the node must
                        // be visible, unlocked and natively buyable.
                        if (cost > 0 && ratio > bestScore && game.IsVisible(d.id) && game.IsUnlocked(d.id) && game.CanBuy(d.id)) { best = d; bestScore = ratio; }
                    }
                    if (best == null) break; Buy(best.id);
                }
                ClaimReady();
                // Each ally is bought at most once, from level 0. The check requires tokens to
                // drop by bossTokenCost, prestige points by baseCost, and coins to stay the same.
                foreach (var a in PortCatalog.Allies) if (game.Level(a.id) == 0 && game.CanBuy(a.id))
                    { var receipt = Receipt("Ally", a.id); receipt.eligible = true; receipt.cost = game.Cost(a.id); receipt.accepted = Call("BuyAlly(" + a.id + ")", () => game.BuyAlly(a.id)); Complete(receipt); Require(receipt.accepted && receipt.afterLevel == receipt.beforeLevel + 1 && Math.Abs(receipt.tokensBefore - receipt.tokensAfter - a.bossTokenCost) < .001 && Math.Abs(receipt.prestigeBefore - receipt.prestigeAfter - a.baseCost) < .001 && Math.Abs(receipt.coinsBefore - receipt.coinsAfter) < .001, "native eligible ally purchase/currency delta " + a.id); r.allyBuys++; }
                ClaimReady();
                // Skills whose level requirement is met are unlocked directly through UnlockSkill,
                // outside Call, but each unlock must return true.
                if (game.Access(PortJourneyFeature.Skills).Available) foreach (var k in PortCatalog.Skills) if (game.State.playerLevel >= k.unlockLevel && !game.IsSkillUnlocked(k.id)) { var receipt = Receipt("SkillUnlock", k.id); receipt.eligible = true; receipt.accepted = game.UnlockSkill(k.id); Complete(receipt); Require(receipt.accepted, "native level-gated skill unlock"); }
                Require(game.SelectedEncounterEventId == "off", "optional event remains off");
            }
            /// <summary>
            /// Heuristic combat value of one level of a node, scaled by current stats where they
            /// apply. For example critChance with toolDamage 50, effect 0.05 and critMultiplier 2.5
            /// gives 50 × 0.05 × 1.5 = 3.75. Nodes not listed get 1.
            /// </summary>
            private double CombatUtility(PortDef d)
            {
                if (d.category == "weapon") return d.baseDamage;
                if (d.id.StartsWith("damageBoost", StringComparison.Ordinal)) return game.State.toolDamage * d.effect;
                if (d.id.StartsWith("maxHealth", StringComparison.Ordinal)) return d.effect * .12;
                // The crit multiplier term is floored at 1, so critChance still scores toolDamage
                // × effect when the multiplier is 2 or below.
                if (d.id.StartsWith("critChance", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * Math.Max(1f, game.State.critMultiplier - 1f);
                if (d.id.StartsWith("critDamage", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * game.State.critChance;
                if (d.id == "ironSkin") return 18; if (d.id == "battleHardened") return 30; if (d.id == "warriorwhirlwind") return 45;
                if (d.id == "cleaveMastery" || d.id == "advancedCleave") return game.State.toolDamage * .25; if (d.id == "crushingBlows") return game.State.toolDamage * .15; if (d.id == "heavySwing") return game.State.toolDamage * .08; if (d.id == "lastStand") return game.State.toolDamage * .08; if (d.id.StartsWith("chainDamage", StringComparison.Ordinal) || d.id.StartsWith("pierceChance", StringComparison.Ordinal) || d.id.StartsWith("explosion", StringComparison.Ordinal)) return game.State.toolDamage * d.effect * .5;
                // Economy nodes get 8 × effect; the speed nodes get a flat 2 and are further
                // limited by the level-1 cap in the purchase loop.
                if (d.id.StartsWith("xpBoost", StringComparison.Ordinal) || d.id.StartsWith("coinMultiplier", StringComparison.Ordinal)) return 8 * d.effect; if (d.id == "attackSpeed" || d.id == "projectileSpeed") return 2; return 1;
            }
            /// <summary>
            /// Claims every unclaimed achievement whose progress has reached its unlockLevel
            /// threshold; each claim must be accepted, and the detail text keeps progress and
            /// threshold.
            /// </summary>
            private void ClaimReady()
            {
                foreach (var d in PortCatalog.Achievements) if (game.Level(d.id) == 0 && game.AchievementProgress(d.id) >= d.unlockLevel)
                    { var receipt = Receipt("Achievement", d.id); receipt.eligible = true; receipt.detail = "progress=" + game.AchievementProgress(d.id) + " threshold=" + d.unlockLevel; receipt.accepted = Call("ClaimAchievement(" + d.id + ")", () => game.ClaimAchievement(d.id)); Complete(receipt); Require(receipt.accepted, "native eligible achievement claim"); r.achievementClaims++; }
            }
            /// <summary>
            /// Buys one node through Call. A rejected purchase counts as failed and throws; an
            /// accepted one must raise the level by exactly one and lower coins by exactly the
            /// listed cost.
            /// </summary>
            private void Buy(string id)
            {
                // Eligibility and cost are read before the call; BuyNode is not attempted at all
                // if CanBuy is false.
                var receipt = Receipt("Purchase", id); receipt.eligible = game.CanBuy(id); receipt.cost = game.Cost(id); receipt.detail = "native combat utility=" + CombatUtility(PortCatalog.Find(id)).ToString("0.000") + " per coin=" + (CombatUtility(PortCatalog.Find(id)) / Math.Max(1d, receipt.cost)).ToString("0.000000"); receipt.accepted = receipt.eligible && Call("BuyNode(" + id + ")", () => game.BuyNode(id)); Complete(receipt);
                if (!receipt.accepted) { r.failedPurchases++; throw new InvalidOperationException("Campaign104 selected purchase rejected " + id); }
                Require(receipt.afterLevel == receipt.beforeLevel + 1 && Math.Abs(receipt.coinsBefore - receipt.coinsAfter - receipt.cost) < .001, "native purchase level/currency delta");
                if (receipt.cost == 0) r.zeroCostPurchases++; else r.paidPurchases++;
            }
            /// <summary>
            /// Snapshots the "before" side; beforeLevel is whatever Level returns for the given ID,
            /// including for kinds such as Class or EncounterSelection.
            /// </summary>
            private ActionReceipt Receipt(string kind, string id) { return new ActionReceipt { kind = kind, id = id, frame = Time.frameCount, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, level = game.State.playerLevel, stageMask = Mask(), beforeLevel = game.Level(id), coinsBefore = game.State.coins, tokensBefore = game.State.bossTokens, prestigeBefore = game.State.prestigePoints, healthBefore = game.State.currentHealth }; }
            private void Complete(ActionReceipt a) { a.afterLevel = game.Level(a.id); a.coinsAfter = game.State.coins; a.tokensAfter = game.State.bossTokens; a.prestigeAfter = game.State.prestigePoints; a.healthAfter = game.State.currentHealth; r.actions.Add(a); }
            /// <summary>
            /// Starts the lowest stage from 16 to 20 that has no completed record yet, so a lost
            /// stage is retried before any later one.
            /// </summary>
            private void StartStage()
            {
                // For example, with 16 and 17 completed the loop stops at 18; if all five are
                // completed it stops at 21.
                int stage = 16; for (; stage <= 20 && legacy.HasCompletedStage(stage); stage++) { }
                if (stage == 21) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; return; }
                Require(stage >= 16 && stage <= 20 && !legacy.HasCompletedStage(stage), "only new lowest uncompleted frontier16..20"); Require(stage <= game.State.maxStageUnlocked, "frontier is natively unlocked");
                // Mode, biome, expedition, stage and start are called in this order; && stops at
                // the first false result and Require then fails the run.
                Require(Call("Chronicle.SelectMode(standard)", () => legacy.SelectMode("standard")) && Call("SetBiome(Jungle)", () => game.SetBiome("jungle")) && Call("SetExpedition(standard)", () => game.SetExpedition("standard")) && Call("SelectStage(" + stage + ")", () => game.SelectStage(stage)) && Call("StartCombat(" + stage + ")", () => game.StartCombat()), "native frontier selection/start");
                // If the game offers a buff choice, the first offered ID is chosen.
                if (game.State.pendingCombatChoice) Require(Call("ChooseCombatBuff(" + game.BuffChoiceIds[0] + ")", () => game.ChooseCombatBuff(game.BuffChoiceIds[0])), "native offered buff");
                // The StageRun opens only after combat is confirmed, and the tracked boss is reset
                // so a boss from an earlier stage is not targeted.
                Require(game.State.inCombat, "native combat entered"); run = new StageRun { stage = stage, startLevel = game.State.playerLevel, startWall = Wall, startMask = Mask(), eventAttempt = false }; r.stages.Add(run); boss = null; r.highestStageEntered = Math.Max(r.highestStageEntered, stage); ObserveApex("stage-started-" + stage); Stamp("StageStarted", "stage=" + stage + " event=off"); refresh?.Invoke();
            }
            /// <summary>
            /// Finalizes the open StageRun once combat has ended: sets the outcome, commits the
            /// native settlement, checks the stored victory receipt, resets cooldown tracking and
            /// schedules the next hub pass.
            /// </summary>
            private void EndStage()
            {
                // Victory wins over death when both native events arrived; with neither, the
                // outcome is NativeExit.
                if (run == null) return; run.endWall = Wall; run.endLevel = game.State.playerLevel; run.endHealth = game.State.currentHealth; run.kills = game.State.combatKills; run.outcome = run.victory ? "BossVictory" : run.death ? "Death" : "NativeExit";
                Require(Call("Chronicle.StageSettlement", () => legacy.TryCommitPendingVictory()), "native stage settlement"); run.endMask = Mask();
                if (run.victory)
                {
                    Require(run.bossSpawned && run.bossKilled && legacy.HasCompletedStage(run.stage), "native boss kill and stored distinct-stage receipt");
                    // Source equality is asserted at Begin. Use a native set comparison, not same-capacity List.All.
                    string[] added = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(game.ProfileSavePath + ".chronicle.json")).victoryReceipts.Except(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)).ToArray();
                    Require(added.Length == 1 && Guid.TryParseExact(added[0], "N", out _), "exactly one new stored native GUID victory receipt"); run.storedVictoryReceipt = added[0]; r.newVictoryReceipts.Add(added[0]);
                }
                // Cooldown tracking ends at the hunt boundary: expected due times are dropped and
                // sampling restarts at once in the next hunt.
                due.Clear(); castAt.Clear(); nextCooldown = Wall;
                Stamp("StageEnded", run.outcome + " mask=" + run.endMask); refresh?.Invoke(); ObserveApex("stage-ended-" + run.stage);
                if (run.victory && run.stage == 18) Capture("104-01-stage18-earned.png");
                // Winning stage 20 must unlock Apex in the legacy journey. This run only records
                // it and never charges or activates it.
                if (run.victory && run.stage == 20) { r.apexRightEarned = legacy.ApexUnlocked; Require(r.apexRightEarned, "native stored Stage20 opens Apex"); Stamp("NativeApex20Right", "unlocked after stored native Stage20; charging requires an already unlocked active hunt, so no activation in strict16..20 continuation"); Capture("104-02-stage20-earned.png"); }
                // HashSet.Add returns true only the first time, so each newly accessible biome is
                // reported once.
                foreach (var b in PortBiomes.Profiles) if (game.CanAccessBiome(b.id) && knownBiomes.Add(b.id)) { r.unlockedBiomes.Add(b.id); Stamp("NativeMapUnlocked", b.id); }
                // 1048575 has the low twenty bits set, meaning stages 1 through 20 are completed
                // under Mask's layout.
                if ((Mask() & 1048575) == 1048575) { r.goalReached = true; r.outcome = "goal-reached"; Done = true; }
                run = null; boss = null; nextHub = Wall + 1f;
            }
            /// <summary>
            /// Picks one of sixteen directions 22.5 degrees apart by scoring a point 24 units ahead
            /// of the hero, then moves through the native keyboard-move API.
            /// </summary>
            private void Steer()
            {
                r.currentOperation = "Steer/native KeyboardMove";
                var hero = new Vector2(game.State.player.x, game.State.player.y); bool marker = game.EncounterMarkerActive && !game.EncounterCompleted; Vector2 target = game.EncounterTarget;
                // A living boss is always the target; otherwise the nearest living enemy by
                // squared distance.
                PortEnemy enemy = boss != null && boss.health > 0f ? boss : game.State.enemies.Where(e => e.health > 0f).OrderBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
                float bestScore = float.NegativeInfinity; Vector2 bestDir = Vector2.right;
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); Vector2 p = hero + d * 24f;
                    // Clearance is the smallest edge-to-edge gap from the probe point to any
                    // living enemy, capped at 300; a negative value means overlap.
                    float clear = 300f; foreach (var e in game.State.enemies) if (e.health > 0) clear = Mathf.Min(clear, Vector2.Distance(p, new Vector2(e.x, e.y)) - e.radius - game.State.player.radius);
                    // Clearance counts less while an encounter marker is active (0.45 against
                    // 1.3), and points within 35 units of the arena edge lose 1000.
                    float score = Mathf.Min(80f, clear) * (marker ? .45f : 1.3f); if (p.x < 35 || p.y < 35 || p.x > game.OriginalCanvasWidth - 35 || p.y > game.OriginalCanvasHeight - 35) score -= 1000;
                    // With a marker, distance to the target dominates and overlapping an enemy
                    // costs 120 more.
                    if (marker) { score -= Vector2.Distance(p, target) * 2.5f; if (clear < 0f) score -= 120f; }
                    else if (enemy != null) { float ideal = enemy.isBoss ? enemy.radius + game.State.player.radius + 25f : 80f; float distance = Vector2.Distance(p, new Vector2(enemy.x, enemy.y)); score -= Mathf.Abs(distance - ideal); if (distance < enemy.radius + game.State.player.radius + 8f) score -= 500; }
                    if (score > bestScore) { bestScore = score; bestDir = d; }
                }
                // Real native keyboard API, not a synthetic PointerDown/Move sequence or a direct position mutation.
                if (game.KeyboardMoving) game.UpdateKeyboardMove(bestDir); else { bool accepted = game.BeginKeyboardMove(bestDir); Stamp("KeyboardHold", accepted ? "accepted" : "rejected; no charge or native condition"); }
            }
            /// <summary>
            /// Casts every unlocked skill that is off cooldown against the boss or the first living
            /// enemy, then the class ultimate. The heal skill is held while health is at 75% of
            /// maximum or above.
            /// </summary>
            private void CastSkills()
            {
                if (!game.State.inCombat) return; var enemy = boss != null && boss.health > 0 ? boss : game.State.enemies.FirstOrDefault(e => e.health > 0); if (enemy == null) return;
                foreach (var def in PortCatalog.Skills) if (game.IsSkillUnlocked(def.id) && game.SkillCooldownRemaining(def.id) <= .001f && !(def.id == "healSkill" && game.State.currentHealth >= game.State.maxHealth * .75f)) { Cast(def.id, enemy); if (!game.State.inCombat) break; }
                // The ultimate ID follows the class; any class other than warrior or mage maps to
                // perfectShot.
                string ult = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : "perfectShot";
                if (game.State.inCombat && game.Level(ult) > 0 && game.SkillCooldownRemaining(ult) <= .001f) Cast(ult, enemy);
            }
            /// <summary>
            /// Casts one skill and records it. Acceptance is judged by the ChronicleSkill event
            /// count going up, not only by UseSkill's return value.
            /// </summary>
            private void Cast(string id, PortEnemy enemy)
            {
                var rec = new PortFreshJourneyProbe.SkillCast { id = id, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel, wall = Wall, nativeRealtime = Time.realtimeSinceStartup, cooldownBefore = game.SkillCooldownRemaining(id), recast = previouslyCast.Contains(id) };
                int before = r.acceptedSkillCasts; r.currentOperation = "UseSkill(" + id + ")"; rec.useAccepted = game.UseSkill(id);
                // These three skills also need a canvas click on the target enemy's position after
                // UseSkill accepts.
                if (rec.useAccepted && (id == "focusShot" || id == "meteor" || id == "deathMark")) rec.targetAccepted = game.CanvasClick(enemy.x, enemy.y);
                rec.nativeCastAccepted = r.acceptedSkillCasts > before; rec.cooldownAfter = game.SkillCooldownRemaining(id); r.skills.Add(rec);
                // Only an accepted cast with a positive cooldown during combat is tracked. An
                // immediate second UseSkill must be rejected with no new accepted cast, otherwise
                // the run throws. A cast that ended combat has no repeat check.
                if (rec.nativeCastAccepted && rec.cooldownAfter > 0f && game.State.inCombat)
                {
                    // Expected expiry is anchored to the cooldown the game reports right after the
                    // cast, measured from real time.
                    float now = Time.realtimeSinceStartup; due[id] = now + rec.cooldownAfter; castAt[id] = now; previouslyCast.Add(id);
                    int before2 = r.acceptedSkillCasts; rec.immediateRepeatRejected = !game.UseSkill(id) && r.acceptedSkillCasts == before2; if (rec.immediateRepeatRejected) r.immediateRepeatRejections++; else throw new InvalidOperationException("Campaign104 immediate cooldown repeat accepted");
                }
            }
            /// <summary>
            /// Every 0.25 wall seconds, compares each tracked cooldown with max(0, due − now). For
            /// example due 10.0 and now 8.0 expects 2.0, and a reported 2.07 is an error of 0.07,
            /// above the 0.05 tolerance, so it counts as a mismatch.
            /// </summary>
            private void SampleCooldowns()
            {
                if (Wall < nextCooldown) return; nextCooldown = Wall + .25f;
                foreach (var item in due)
                {
                    float real = Time.realtimeSinceStartup; float actual = game.SkillCooldownRemaining(item.Key); float expected = Mathf.Max(0, item.Value - real); float err = Mathf.Abs(actual - expected);
                    r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample { id = item.Key, wall = Wall, nativeRealtime = real, castRealtime = castAt[item.Key], dueRealtime = item.Value, actualRemaining = actual, expectedRemaining = expected, error = err });
                    // A sample is active when either expected or actual time is positive; coverage
                    // is labeled active-cooldowns-observed once any active sample exists.
                    r.cooldownSampleCount++; if (expected > 0 || actual > 0) r.activeCooldownSamples++; if (err > .05f) r.cooldownMismatches++; else r.validCooldownSamples++; r.cooldownCoverage = r.activeCooldownSamples > 0 ? "active-cooldowns-observed" : "expired-only-samples";
                }
            }
            /// <summary>
            /// Only boss creatures are tracked. A spawn event makes it the steering and casting
            /// target, and a killed event marks the open run's boss as killed.
            /// </summary>
            private void Creature(PortEnemy e, bool killed) { if (!active || e == null || !e.isBoss) return; boss = e; if (run != null) { run.bossSpawned = true; if (killed) run.bossKilled = true; } Stamp(killed ? "NativeBossKilled" : "NativeBossSpawn", e.name + " hp=" + e.health); }
            private void Combat(string id)
            {
                // ChronicleSkill events are the count Cast compares against; all handlers ignore
                // events while active is false.
                if (!active) return; if (id == "ChronicleSkill") r.acceptedSkillCasts++; if (id == "Hit") hitSignals++;
                if (id == "BossVictory") { r.stageVictories++; if (run != null) run.victory = true; } if (id == "Death") { r.deaths++; if (run != null) run.death = true; }
                if (id == "BossVictory" || id == "Death") Stamp(id, "native event only");
            }
            /// <summary>
            /// One-line service health text added to Require messages and failure records.
            /// </summary>
            private string Health() { return "saveFailures=" + r.saveFailures + " operation=" + r.currentOperation + " lastNotice=" + r.lastNotice + " lastSaveFailure=" + r.lastSaveFailureNotice + " legacy.SaveProblem=" + legacy.SaveProblem + " journal=" + journal.StorageState + "/" + journal.ViewSource + " problem=" + journal.ProblemCode + " CanSave=" + journal.CanSave + " CanObserve=" + journal.CanObserve + " dirty=" + journal.HasUnsavedObservations + " noticeObserverError=" + r.noticeObserverError + " dig=" + dig.StorageState + "/" + dig.ProblemCode; }
            /// <summary>
            /// Runs synchronously inside the native call that raised it, so state captured here may
            /// be tentative. Exceptions are stored in noticeObserverError instead of escaping into
            /// the native caller, and Call and Step fail the run when it is set.
            /// </summary>
            private void Notice(string text)
            {
                try {
                    r.lastNotice = text;
                    r.notices.Add(new NoticeReceipt { timing = "Inside synchronous Notice callback BEFORE originating native API returns; tentative values may precede caller rollback.", frame = Time.frameCount, stage = game.State.currentStageLevel, wall = Wall, core = r.coreSeconds, nativeRealtime = Time.realtimeSinceStartup, operation = r.currentOperation, message = text });
                    // A save-failure notice increments saveFailures, adds state to the just-added
                    // receipt and triggers failure archiving from inside the callback.
                    if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    {
                        r.saveFailures++; r.lastSaveFailureNotice = text;
                        var n = r.notices[r.notices.Count - 1]; n.stateJson = JsonUtility.ToJson(game.State); n.statsJson = JsonUtility.ToJson(game.State.achievementStats);
                        RecordFailure(text, "Inside synchronous Notice callback BEFORE originating native API returns; tentative values may precede caller rollback.");
                    }
                } catch (Exception error) { r.noticeObserverError = error.ToString(); }
            }
            /// <summary>
            /// Only the first failure is archived; later ones keep the evidence captured closest to
            /// the original problem.
            /// </summary>
            private void RecordFailure(string message, string timing = "After originating native operation returned/threw; before diagnostic/service disposal")
            {
                if (r.failureEvidence != null) return;
                r.failureStateTiming = timing;
                r.failureStateJson = JsonUtility.ToJson(game.State); r.failureStatsJson = JsonUtility.ToJson(game.State.achievementStats); r.failureServiceStatus = Health();
                r.failureEvidence = ArchiveFailure(game, r.output, r.currentOperation, message, r.failureServiceStatus, timing);
            }
            /// <summary>
            /// Runs one native call with receipts. The Require after the action turns a save
            /// failure or notice error raised during the call into an exception even when the call
            /// returned true.
            /// </summary>
            private bool Call(string name, Func<bool> action)
            {
                r.currentOperation = name;
                var op = new OperationReceipt { name = name, frame = Time.frameCount, stage = game.State.currentStageLevel, startWall = Wall, beforeStateJson = JsonUtility.ToJson(game.State) };
                r.operations.Add(op);
                try {
                    op.returned = action(); op.completed = true; Require(r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError), "native API returned; " + Health());
                    return op.returned;
                } catch (Exception e) { op.error = e.ToString(); throw; }
                finally { op.endWall = Wall; op.afterStateJson = JsonUtility.ToJson(game.State); op.afterStatsJson = JsonUtility.ToJson(game.State.achievementStats); }
            }
            /// <summary>
            /// Bit i-1 is set when stage i is completed, for stages 1 to 25; for example stages 1,
            /// 2 and 3 give 7.
            /// </summary>
            private int Mask() { int m = 0; for (int i = 1; i <= 25; i++) if (legacy.HasCompletedStage(i)) m |= 1 << (i - 1); return m; }
            /// <summary>
            /// Each screenshot name is taken at most once, with at most eight per run; the view is
            /// refreshed before capturing.
            /// </summary>
            private void Capture(string name) { if (capture == null || r.captures.Contains(name)) return; Require(r.captures.Count < 8, "capture cap"); refresh?.Invoke(); capture(name); r.captures.Add(name); }
            private void Stamp(string name, string detail) { r.events.Add(new PortFreshJourneyProbe.Stamp { name = name, detail = detail, wall = Wall, core = r.coreSeconds, stage = game.State.currentStageLevel, playerLevel = game.State.playerLevel }); }
            /// <summary>
            /// Ends any ongoing hunt, settles the chronicle, checkpoints the journal and profile,
            /// and checks that the saved files match memory before Reload.
            /// </summary>
            public void Finish()
            {
                // Only a budget stop can leave combat active here; the native exit is followed by
                // the same EndStage bookkeeping a normal end uses.
                if (game.State.inCombat) { Stamp("NativeDiagnosticExit", r.outcome); Require(Call("ExitCombat/budget", () => game.ExitCombat()), "native bounded exit"); EndStage(); }
                Require(Call("Chronicle.FinalSettlement", () => legacy.TryCommitPendingVictory()), "final Chronicle settlement");
                Require(Call("Journal.TrySave/checkpoint", () => journal.TrySave()), "native final Journal100 checkpoint");
                r.journalCheckpointReady = JournalReady(); Require(r.journalCheckpointReady, "Journal100 Ready/Primary/CanSave/no dirty after checkpoint");
                r.excavationCheckpointFresh = DigFresh(); Require(r.excavationCheckpointFresh, "Dig102 remains legitimate Fresh with no Board writes");
                ObserveApex("final-checkpoint");
                r.checkpointSaved = Call("Profile.TrySave/checkpoint", () => game.TrySave()); Require(r.checkpointSaved, "final native checkpoint");
                r.finalProfileFileJson = File.ReadAllText(game.ProfileSavePath);
                // The profile file is parsed and serialized again, so the check compares field
                // values through the same serializer rather than raw bytes.
                r.profileCheckpointMatchesMemory = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(r.finalProfileFileJson)) == JsonUtility.ToJson(game.State);
                Require(r.profileCheckpointMatchesMemory, "actual checkpoint Profile bytes realize complete current RAM before reload");
                // Each stage from 1 to 25 must be completed exactly when it was in the initial
                // mask or a recorded run won it.
                r.stageMask = Mask(); r.stageRightsMatched = true; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage) != ((r.initialStageMask & (1 << (stage - 1))) != 0 || r.stages.Any(s => s.stage == stage && s.victory))) r.stageRightsMatched = false;
                r.finalStageMask = r.stageMask; r.finalChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); Capture("104-03-final-hub.png"); r.finalOfflineOfferJson = OfflineOffer(game.State); r.offlineOfferPreservedDuringCampaign = r.initialOfflineOfferJson == r.finalOfflineOfferJson; Require(r.offlineOfferPreservedDuringCampaign, "native pending offline offer unchanged during campaign segment"); r.finalStateJson = JsonUtility.ToJson(game.State); r.selectedClass = game.State.currentClass;
                // Source journal rows must keep their order as a prefix of the final rows, with
                // encounter and defeat counts that did not drop; rows after them are listed as new
                // IDs.
                r.recruitedIds = game.State.allyUpgrades.Where(a => a.level > 0).Select(a => a.id).ToList(); r.journalBeforeReload = CopyJournal(); r.finalJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.finalJournalSha256 = JournalHash(); r.journalCheckpointRecordsMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload }) == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(r.finalJournalJson)); Require(r.journalCheckpointRecordsMatched, "public ordered journal values already match disk before native reload"); r.newJournalIds = r.journalBeforeReload.Skip(r.initialJournalRows).Select(x => x.id).ToList(); r.journalSourceRowsPreserved = r.journalBeforeReload.Count >= r.initialJournalRows && r.initialJournal.Select(x => x.id).SequenceEqual(r.journalBeforeReload.Take(r.initialJournalRows).Select(x => x.id)) && r.initialJournal.All(a => r.journalBeforeReload.Any(b => b.id == a.id && b.encounters >= a.encounters && b.defeats >= a.defeats)); Require(r.journalSourceRowsPreserved, "all twenty ordered earned101 source rows preserved with native monotonic counters");
            }
            /// <summary>
            /// Restarts the journey from disk and reloads the four services, then compares
            /// signatures, files and normalized state with the values captured in Finish.
            /// </summary>
            public void Reload()
            {
                Require(r.journalCheckpointReady && JournalReady(), "Journal100 checkpoint already committed/Ready/Primary/clean before native reload; Load cannot conceal failed checkpoint");
                // Signatures are taken before StartJourney so reload differences are measured
                // against the checkpointed memory state.
                string chron = ChronicleSignature(), dig2 = JsonUtility.ToJson(dig.State), trailSig = TrailSignature();
                Require(Call("StartJourney/reload", () => game.StartJourney()), "native final profile reload");
                // Services are reloaded after StartJourney in the order legacy, journal, dig,
                // trail, each stamped as the current operation.
                r.currentOperation = "Chronicle.Load/reload"; legacy.Load(); r.currentOperation = "Journal.Load/reload"; journal.Load(); r.currentOperation = "Dig.Load/reload"; dig.Load(); r.currentOperation = "FieldTrail.Load/reload"; trail.Load();
                r.reloadedStateJson = JsonUtility.ToJson(game.State);
                r.reloadedProfileFileJson = File.ReadAllText(game.ProfileSavePath);
                r.profileReloadMatchesMemory = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(r.reloadedProfileFileJson)) == r.reloadedStateJson;
                Require(r.profileReloadMatchesMemory, "actual reloaded Profile bytes realize complete current RAM");
                // Offer identity after reload is recorded only; it is not part of any gate.
                r.reloadedOfflineOfferJson = OfflineOffer(game.State); r.offlineOfferIdentityAfterReload = r.finalOfflineOfferJson == r.reloadedOfflineOfferJson;
                r.reloadedChronicleJson = File.ReadAllText(game.ProfileSavePath + ".chronicle.json"); Capture("104-04-reload-hub.png");
                r.journalAfterReload = CopyJournal(); r.reloadedJournalJson = File.ReadAllText(game.ProfileSavePath + ".journal.json"); r.reloadedJournalSha256 = JournalHash(); r.journalReloadReady = JournalReady();
                r.chronicleReloadMatched = chron == ChronicleSignature() && !legacy.HasPendingVictory && r.finalChronicleJson == r.reloadedChronicleJson;
                r.excavationReloadMatched = dig2 == JsonUtility.ToJson(dig.State); r.fieldTrailReloadMatched = trailSig == TrailSignature();
                r.journalOrderedReloadMatched = JsonUtility.ToJson(new PortJournalSave { records = r.journalBeforeReload }) == JsonUtility.ToJson(new PortJournalSave { records = r.journalAfterReload });
                r.journalBytesReloadMatched = r.finalJournalSha256 == r.reloadedJournalSha256;
                r.journalReloadMatched = r.journalReloadReady && r.journalCheckpointRecordsMatched && r.journalOrderedReloadMatched && r.journalBytesReloadMatched && r.journalSourceRowsPreserved;
                r.excavationReloadFresh = DigFresh(); r.apexRightReloadMatched = legacy.ApexUnlocked == r.apexRightEarned; r.rightsReloadMatched = game.CanAccessBiome("starMarsh") == r.starMarshRightPreserved && legacy.IsModeUnlocked("frenzy") == r.frenzyRightPreserved && r.apexRightReloadMatched; ObserveApex("reloaded");
                // Distinct accepted skill IDs come from casts that raised the ChronicleSkill
                // count, not from UseSkill return values.
                r.skillIdsActuallyAccepted = r.skills.Where(c => c.nativeCastAccepted).Select(c => c.id).Distinct().OrderBy(id => id, StringComparer.Ordinal).ToList();
                r.skillIdsNotAccepted = PortCatalog.Skills.Select(d => d.id).Concat(new[] { "warriorwhirlwind", "meteorStorm", "perfectShot" }).Distinct().Except(r.skillIdsActuallyAccepted).OrderBy(id => id, StringComparer.Ordinal).ToList();
                // Compares normalized final and reloaded State JSON, so save time, battleArmor and
                // pending offline values cannot cause a mismatch.
                r.earnedStateReloadMatched = Normalize(r.finalStateJson) == Normalize(r.reloadedStateJson);
                r.offlineClaimActions = r.actions.Count(a => string.Equals(a.kind, "OfflineClaim", StringComparison.OrdinalIgnoreCase) || string.Equals(a.id, "ClaimOffline", StringComparison.OrdinalIgnoreCase));
                // No-claim gate: offer unchanged during the campaign, zero claim calls or
                // claim-like actions, and equal normalized earned state.
                r.noOfflineClaim = r.offlineOfferPreservedDuringCampaign && r.offlineClaimCalls == 0 && r.offlineClaimActions == 0 && r.earnedStateReloadMatched;
                r.reloadMatched = r.earnedStateReloadMatched && r.chronicleReloadMatched && r.excavationReloadMatched && r.fieldTrailReloadMatched && r.journalReloadMatched;
                // Frame receipts, service ticks and distinct frame numbers must all equal the
                // frame count, and receipts marked coreTick must equal the number of combat ticks.
                r.frameOwnershipMatched = r.frameReceipts.Count == r.frames && r.frames == r.chronicleTicks && r.frameReceipts.Select(f => f.frame).Distinct().Count() == r.frames && r.frameReceipts.Count(f => f.coreTick) == r.coreTicks;
                // Each run must be the expected stage, which moves up only after a win; for
                // example 16 lost, 16 won, 17 passes, but 16 followed directly by 17 after a loss
                // fails.
                int expected = 16; r.frontierOrderMatched = true; foreach (var s in r.stages) { if (s.stage != expected || s.stage < 16 || s.stage > 20) r.frontierOrderMatched = false; if (s.victory) expected++; }
                var reloadedCommitted = JsonUtility.FromJson<PortLegacyJourneySave>(r.reloadedChronicleJson);
                // Reloaded receipts must equal the initial ones followed by the new ones in order,
                // with 15 plus this run's wins as the victory total.
                r.nativeVictoryReceiptsMatched = reloadedCommitted.victoryReceipts.SequenceEqual(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)) && reloadedCommitted.victories == 15 + r.stageVictories && r.stages.Count(s => s.victory) == r.stageVictories && r.stages.Where(s => s.victory).All(s => s.bossSpawned && s.bossKilled && !string.IsNullOrEmpty(s.storedVictoryReceipt)) && r.skills.Count(s => s.nativeCastAccepted) == r.acceptedSkillCasts;
                r.apexPreconditionsObserved = r.apexActivationCalls == 0 && r.frameReceipts.All(f => !f.canApex && !f.apexActive && f.apexCharge == 0 && f.apexRemaining == 0) && r.apexObservations.All(a => !a.canActivate && !a.active && a.charge == 0 && a.remaining == 0);
                r.wallSeconds = Wall;
                // Budget termination counts as valid; skill, cooldown and Apex evidence are
                // required only when the goal was reached.
                r.completed = r.profileCheckpointMatchesMemory && r.profileReloadMatchesMemory && r.apexPreconditionsObserved && r.excavationInitialFresh && r.excavationCheckpointFresh && r.excavationReloadFresh && r.rightsReloadMatched && r.journalInitialReady && r.journalCheckpointReady && r.frameOwnershipMatched && r.frontierOrderMatched && r.nativeVictoryReceiptsMatched
                    && (!r.goalReached || (r.acceptedSkillCasts > 0 && r.activeCooldownSamples > 0 && r.apexRightEarned))
                    && r.sourceBaselineMatched && r.eventOffSelected && r.noOfflineClaim && r.zeroCostPurchases == 0 && game.Level("sword") == 10 && r.newVictoryReceipts.Count == r.stageVictories && r.newVictoryReceipts.Distinct().Count() == r.newVictoryReceipts.Count
                    && r.failedPurchases == 0 && r.saveFailures == 0 && string.IsNullOrEmpty(r.noticeObserverError) && r.cooldownMismatches == 0 && r.stageRightsMatched && r.checkpointSaved && r.reloadMatched && r.speedCapsPreserved
                    && (r.goalReached || r.budgetLimited);
                Require(r.completed, "campaign continuation integrity (goal remains separate from valid budget termination)");
            }
            /// <summary>
            /// The excavation service must still be in its fresh state with no run ID and no
            /// excavation save file or backup on disk.
            /// </summary>
            private bool DigFresh()
            {
                return dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == PortDigViewSource.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.CanUseForTrail && !dig.HasPendingSync && string.IsNullOrEmpty(dig.State.runId) && !File.Exists(game.ProfileSavePath + ".excavation.json") && !File.Exists(game.ProfileSavePath + ".excavation.json.bak");
            }
            private void ObserveApex(string name) { r.apexObservations.Add(new ApexObservation { name = name, frame = Time.frameCount, stage = game.State.currentStageLevel, wall = Wall, unlocked = legacy.ApexUnlocked, inCombat = game.State.inCombat, canActivate = game.CanApex, active = game.ApexActive, charge = game.ApexCharge, remaining = game.ApexRemaining }); }
            /// <summary>
            /// Uppercase hex SHA-256 of the current journal file bytes.
            /// </summary>
            private string JournalHash() { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(game.ProfileSavePath + ".journal.json"))).Replace("-", ""); }
            private bool JournalReady() { return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations; }
            /// <summary>
            /// Chronicle identity used across reload: stage mask, totals, selected mode and
            /// cosmetic joined with bars.
            /// </summary>
            private string ChronicleSignature() { return Mask() + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic; }
            private string TrailSignature() { return trail.OptIn + "|" + trail.HasHint + "|" + trail.HintRow + "|" + trail.HintBoardId + "|" + trail.HintReceipt; }
            /// <summary>
            /// Copies only id, encounters and defeats, which is all the journal comparisons use.
            /// </summary>
            private List<PortCreatureRecord> CopyJournal() { return journal.Records.Select(a => new PortCreatureRecord { id = a.id, encounters = a.encounters, defeats = a.defeats }).ToList(); }
            private static string OfflineOffer(PortState s) { return JsonUtility.ToJson(new OfflineOfferReceipt { seconds = s.pendingOfflineSeconds, kills = s.pendingOfflineKills, coins = s.pendingOfflineCoins, xp = s.pendingOfflineXP, crystals = s.pendingCrystalShards, dark = s.pendingDarkEssence, runes = s.pendingAncientRunes, souls = s.pendingSoulFragments, orbs = s.pendingDivineOrbs }); }
            /// <summary>
            /// Blanks the save timestamp, battleArmor and every pending offline field before
            /// serializing again.
            /// </summary>
            internal static string Normalize(string json)
            {
                var s = JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks = 0; s.battleArmor = 0; s.pendingOfflineSeconds = 0; s.pendingOfflineCoins = 0; s.pendingOfflineXP = 0; s.pendingOfflineKills = 0; s.pendingCrystalShards = s.pendingDarkEssence = s.pendingAncientRunes = s.pendingSoulFragments = s.pendingDivineOrbs = 0; return JsonUtility.ToJson(s);
            }
            /// <summary>
            /// Reflected CombatTick failures arrive wrapped in TargetInvocationException, so the
            /// inner exception is reported. Failure evidence is archived and Done is set.
            /// </summary>
            public void Fail(Exception e) { var x = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; r.error = x.GetType().Name + ": " + x.Message + "; " + Health(); RecordFailure(r.error, "After originating native operation returned/threw; before diagnostic/service disposal"); r.outcome = "diagnostic-error"; r.wallSeconds = Wall; Done = true; }
            /// <summary>
            /// Undoes every subscription from the constructor and Begin and stops keyboard
            /// movement; clearing active first means late events are ignored.
            /// </summary>
            public void Dispose() { Application.logMessageReceived -= logger; active = false; game.CombatEvent -= Combat; game.CreatureEvent -= Creature; game.Notice -= Notice; game.EndKeyboardMove(); timer.Stop(); }
            /// <summary>
            /// Every integrity check throws with a Campaign104 prefix, and Run's catch turns that
            /// into Fail.
            /// </summary>
            private static void Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("Campaign104: " + why); }
        }
    }
}
