/*
 * Runs an isolated campaign diagnostic as a Unity coroutine. It checks a clean 1600x900 Welcome
 * baseline, records hashes of the normal saves and hands input to the diagnostic alone. It then
 * verifies a prior earned source directory, copies that source's five-file profile family byte for
 * byte under a fresh GUID name in the output directory, and loads the copy into a disabled
 * PortGame fixture with its chronicle, journal, excavation and field-trail services. Next it runs
 * the 101 probe, checks the summary report and waits for milestone captures before flushing them.
 * Each step reads and writes the shared session and its proof record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Campaign101Session
        {
            internal sealed partial class Campaign101Routine : IEnumerator<object>, IEnumerator, IDisposable
            {
                /// <summary>
                /// Each resume runs one step chosen by state. Step 0 checks the baseline and
                /// isolates input. Step 1 checks, copies and loads the source. Step 2 yields the
                /// probe. Step 3 checks the report and falls through to the capture drain. Step 4
                /// repeats the drain check. Step 5 follows the flush. Any other state ends the
                /// routine.
                /// </summary>
                bool IEnumerator.MoveNext()
                {
                    // Set only after the capture flush has finished, so the drain and flush block
                    // is skipped and control goes straight to the final profile-scope checks.
                    var flushed = false;
                    switch (this.state)
                    {
                        default:
                            return false;
                        case 0:
                            // Each step clears state before doing its work. If the step never
                            // reaches its next assignment, later MoveNext calls hit the default
                            // branch and return false.
                            this.state = -1;
                            // The helper gets the session so HasFile can build full paths from
                            // proof.sourceProfile.
                            this.earnedSource = new AlbeTec.PortApp.Campaign101SourceFamily();
                            this.earnedSource.session = this.session;
                            // The baseline needs the Welcome screen, no overlay, no selected
                            // object, an EventSystem and a raycaster, no onboarding lease and an
                            // unscaled clock.
                            AlbeTec.PortApp.Campaign101Require(this.session.oldScreen == "welcome" && this.session.app.overlay == null && this.session.oldSelection == null && this.session.es != null && this.session.ray != null && this.session.app.onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
                            AlbeTec.PortApp.Campaign101Require(Mathf.Abs(this.session.app.Width - 1600f) < 1f && Mathf.Abs(this.session.app.Height - 900f) < 1f, "native startup reference canvas");
                            // Hashes every normal save before anything runs, so that later
                            // Campaign101SaveCheck.IsUnchanged calls have a path and SHA-256 to
                            // compare against.
                            foreach (var p in AlbeTec.PortApp.Campaign101NormalSavePaths())
                            {
                                this.session.proof.guardedSaves.Add(new AlbeTec.PortApp.Campaign101SaveGuard
                                {
                                    path = p,
                                    sha256 = AlbeTec.PortApp.ProgressionSha256(p)
                                });
                            }
                            // Turning off the original game and the app keeps their own updates
                            // from acting on input during the run.
                            this.session.original.enabled = false;
                            this.session.app.enabled = false;
                            this.session.app.isolatedPolicyInput = true;
                            if (this.session.app.desktopInput != null)
                                this.session.app.desktopInput.enabled = false;
                            if (this.session.module != null)
                                this.session.module.enabled = false;
                            // The EventSystem stays on while the raycaster is off, so physical
                            // pointer clicks cannot reach the UI.
                            this.session.es.enabled = true;
                            this.session.ray.enabled = false;
                            // Recomputes every flag after the assignments. A missing input module
                            // or missing desktop input counts as isolated.
                            this.session.proof.inputIsolated = !this.session.app.enabled && !this.session.original.enabled && this.session.app.isolatedPolicyInput && this.session.es.enabled && !this.session.ray.enabled && (this.session.module == null || !this.session.module.enabled) && (this.session.app.desktopInput == null || !this.session.app.desktopInput.enabled);
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.inputIsolated, "single-owner diagnostic/physical input isolation");
                            // Yielding null waits one frame, so the next layout check sees the
                            // changes made above.
                            this.current = null;
                            this.state = 1;
                            return true;
                        case 1:
                            this.state = -1;
                            // Forcing a canvas update first makes Width and Height reflect the
                            // current frame. The check below also requires the real screen size,
                            // not just the canvas size.
                            UnityEngine.Canvas.ForceUpdateCanvases();
                            this.session.proof.referenceLayoutReady = Mathf.Abs(this.session.app.Width - 1600f) < 1f && Mathf.Abs(this.session.app.Height - 900f) < 1f && (Screen.width == 1600) && (Screen.height == 900);
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
                            var arguments101 = Environment.GetCommandLineArgs();
                            // The argument after "-portCampaignSource" is used when the flag is
                            // present and is not the last argument. Otherwise the fallback is a
                            // sibling of the output: output "runs/a101" gives
                            // "runs/PortRuntime98Campaign900".
                            var sourceArgument = Array.IndexOf(arguments101, "-portCampaignSource");
                            this.session.proof.sourceDirectory = Path.GetFullPath(sourceArgument >= 0 && sourceArgument + 1 < arguments101.Length ? arguments101[sourceArgument + 1] : Path.Combine(Path.GetDirectoryName(this.session.output), "PortRuntime98Campaign900"));
                            // Trailing separators are trimmed and case is ignored, so "out/" and
                            // "OUT" count as the same directory and are rejected as a source.
                            AlbeTec.PortApp.Campaign101Require(Directory.Exists(this.session.proof.sourceDirectory) && !string.Equals(this.session.output.TrimEnd('\\', '/'), this.session.proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned98 source directory");
                            var sourceProfiles = Directory.GetFiles(this.session.proof.sourceDirectory, "campaign98-*.profile.json", SearchOption.TopDirectoryOnly);
                            // Zero matches or several matches both fail, so only one profile can
                            // be the source.
                            AlbeTec.PortApp.Campaign101Require(sourceProfiles.Length == 1, "one exact earned98 source profile prefix");
                            this.session.proof.sourceProfile = sourceProfiles[0];
                            var sourceProfileName = Path.GetFileName(this.session.proof.sourceProfile);
                            // Every top-level file that starts with the profile name, in ordinal
                            // order, so the later comparison with the prior proof's file list does
                            // not depend on directory listing order.
                            this.earnedSource.family = Directory.GetFiles(this.session.proof.sourceDirectory, sourceProfileName + "*", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.Ordinal).ToArray();
                            string[]
                            suffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json" };
                            // The count of five plus the presence of each suffix means no file is
                            // missing and no extra sidecar shares the prefix. The empty suffix is
                            // the profile file itself.
                            AlbeTec.PortApp.Campaign101Require(this.earnedSource.family.Length == 5 && suffixes.All(this.earnedSource.HasFile), "exact five existing earned98 family files, no substituted sidecars");
                            var sourceSummary101 = Path.Combine(this.session.proof.sourceDirectory, "campaign-audit98-summary.json");
                            var sourceProof101 = Path.Combine(this.session.proof.sourceDirectory, "campaign-audit98-proof.json");
                            // Seven protected sources in total: the prior summary, the prior proof
                            // and the five family files, each hashed now.
                            foreach (var sourcePath101 in new[]
                            {
                                sourceSummary101,
                                sourceProof101
                            }.Concat(this.earnedSource.family))
                            {
                                AlbeTec.PortApp.Campaign101Require(File.Exists(sourcePath101), "source exists");
                                this.session.proof.sources.Add(new AlbeTec.PortApp.Campaign101Source
                                {
                                    name = Path.GetFileName(sourcePath101),
                                    sha256 = AlbeTec.PortApp.ProgressionSha256(sourcePath101)
                                });
                            }
                            // The prior summary and prior proof are parsed from the files just
                            // hashed.
                            this.earnedSource.prior = JsonUtility.FromJson<AlbeTec.PortCampaignAudit98Probe.Report>(File.ReadAllText(sourceSummary101));
                            var priorProof101 = JsonUtility.FromJson<AlbeTec.PortApp.Campaign101PriorProof>(File.ReadAllText(sourceProof101));
                            // Stage mask 15 covers stages 1 to 4 and 1023 covers stages 1 to 10,
                            // so the prior run must show exactly six new, distinct, "N"-format
                            // GUID receipts on top of four initial ones. It must also show every
                            // reload match, zero bad counts, full restore evidence, and both
                            // reports naming this profile.
                            AlbeTec.PortApp.Campaign101Require(this.earnedSource.prior != null && priorProof101 != null && this.earnedSource.prior.completed && this.earnedSource.prior.sourceBaselineMatched && this.earnedSource.prior.goalReached && !this.earnedSource.prior.budgetLimited && this.earnedSource.prior.initialStageMask == 15 && this.earnedSource.prior.finalStageMask == 1023 && this.earnedSource.prior.stageMask == 1023 && this.earnedSource.prior.stageVictories == 6 && this.earnedSource.prior.newVictoryReceipts.Count == 6 && this.earnedSource.prior.initialVictoryReceipts.Count == 4 && this.earnedSource.prior.newVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && this.earnedSource.prior.newVictoryReceipts.Distinct().Count() == 6 && this.earnedSource.prior.reloadMatched && this.earnedSource.prior.chronicleReloadMatched && this.earnedSource.prior.journalReloadMatched && this.earnedSource.prior.excavationReloadMatched && this.earnedSource.prior.fieldTrailReloadMatched && this.earnedSource.prior.stageRightsMatched && this.earnedSource.prior.frameOwnershipMatched && this.earnedSource.prior.frontierOrderMatched && this.earnedSource.prior.nativeVictoryReceiptsMatched && this.earnedSource.prior.zeroCostPurchases == 0 && this.earnedSource.prior.cooldownMismatches == 0 && this.earnedSource.prior.saveFailures == 0 && priorProof101.completed && priorProof101.restored && priorProof101.existingSavesUnchanged && priorProof101.objectsDestroyed && priorProof101.copyMatched && priorProof101.earnedBaselineMatched && priorProof101.sourceUnchanged && priorProof101.accessCacheRestored && Path.GetFileName(priorProof101.profile) == sourceProfileName && Path.GetFileName(this.earnedSource.prior.profile) == sourceProfileName, "actual98 completed earned/native-six-victory/five-service/source/restore evidence");
                            var priorState = JsonUtility.FromJson<PortState>(this.earnedSource.prior.reloadedStateJson);
                            var priorChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(this.session.proof.sourceProfile + ".chronicle.json"));
                            // Range(5, 6) is stages 5 to 10, and each needs exactly one qualifying
                            // stage row. The chronicle receipts must equal the initial receipts
                            // followed by the new ones, in that order, with all ten distinct. The
                            // prior proof's file names must equal the family's names after
                            // sorting.
                            AlbeTec.PortApp.Campaign101Require(this.earnedSource.prior.stages.Count(s => s.victory) == 6 && Enumerable.Range(5, 6).All(this.earnedSource.StageQualifies) && priorState.playerLevel == 12 && priorState.maxStageUnlocked == 11 && priorChronicle.clearedStageMask == 1023 && priorChronicle.victories == 10 && priorChronicle.victoryReceipts.SequenceEqual(this.earnedSource.prior.initialVictoryReceipts.Concat(this.earnedSource.prior.newVictoryReceipts)) && priorChronicle.victoryReceipts.Distinct().Count() == 10 && this.earnedSource.prior.journalAfterReload.Count == 15 && priorProof101.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(this.earnedSource.family.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "six legitimate native5..10 runs/GUIDs and exact earned98 five-file family");
                            // A fresh GUID name keeps the copy from overwriting or mixing with any
                            // earlier run's files.
                            this.session.proof.profile = Path.Combine(this.session.output, "campaign101-" + Guid.NewGuid().ToString("N") + ".profile.json");
                            this.session.proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(this.session.output, Path.GetFileName(this.session.proof.profile) + "*").Length == 0;
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
                            // Each source is rehashed just before use, so a change since the first
                            // hash is caught. Only names that start with the profile name are
                            // family files, and only those are copied.
                            foreach (var source in this.session.proof.sources)
                            {
                                var sourcePath = Path.Combine(this.session.proof.sourceDirectory, source.name);
                                source.beforeCopySha256 = AlbeTec.PortApp.ProgressionSha256(sourcePath);
                                AlbeTec.PortApp.Campaign101Require(source.beforeCopySha256 == source.sha256, "source hash immediately before copy/read");
                                if (source.name.StartsWith(sourceProfileName, StringComparison.Ordinal))
                                {
                                    // The suffix is carried over to the new name:
                                    // "campaign98-x.profile.json.chronicle.json" becomes the new
                                    // profile path plus ".chronicle.json". The copy call does not
                                    // overwrite.
                                    var destination = this.session.proof.profile + source.name.Substring(sourceProfileName.Length);
                                    File.Copy(sourcePath, destination, false);
                                    source.copiedSha256 = AlbeTec.PortApp.ProgressionSha256(destination);
                                    AlbeTec.PortApp.Campaign101Require(source.copiedSha256 == source.sha256, "exact byte copy before native load");
                                }
                            }
                            // The summary and proof are hashed but never copied, so of the seven
                            // sources only the five family entries are expected to carry a
                            // matching copy hash.
                            this.session.proof.copyMatched = this.session.proof.sources.Count == 7 && this.session.proof.sources.Count(s => s.copiedSha256 == s.sha256) == 5;
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.copyMatched, "seven protected sources/five matching copies");
                            this.session.holder = new GameObject("Isolated earned98 campaign continuation101");
                            this.session.fixture = this.session.holder.AddComponent<AlbeTec.PortGame>();
                            // The fixture component is disabled, so Unity does not call its
                            // Update. SavePathOverride points all saving and loading at the copied
                            // family.
                            this.session.fixture.enabled = false;
                            this.session.fixture.SavePathOverride = this.session.proof.profile;
                            this.session.fixture.Notice += this.session.notices;
                            AlbeTec.PortApp.Campaign101Require(this.session.fixture.StartJourney(), "native StartJourney on byte-identical earned98 copy");
                            // The chronicle is attached to the fixture before any Load call. The
                            // trail is built with the excavation, so the excavation must exist
                            // first.
                            this.session.legacy = new PortLegacyJourney(this.session.fixture, null);
                            this.session.fixture.LegacyJourney = this.session.legacy;
                            this.session.journal = new PortFieldJournal(this.session.fixture);
                            this.session.dig = new PortExcavation(this.session.fixture);
                            this.session.trail = new PortFieldTrail(this.session.fixture, this.session.dig);
                            this.session.legacy.Load();
                            this.session.journal.Load();
                            this.session.dig.Load();
                            this.session.trail.Load();
                            // Points the app's screens at the fixture and its services instead of
                            // the normal game.
                            this.session.app.game = this.session.fixture;
                            this.session.app.legacyJourney = this.session.legacy;
                            this.session.app.fieldJournal = this.session.journal;
                            this.session.app.excavation = this.session.dig;
                            this.session.app.fieldTrail = this.session.trail;
                            // Both states are normalized before comparison. The chronicle must
                            // report ten completed stages, ten victories and each of stages 1 to
                            // 10 completed.
                            this.session.proof.earnedBaselineMatched = AlbeTec.PortCampaignAudit101Probe.NormalizeState(JsonUtility.ToJson(this.session.fixture.State)) == AlbeTec.PortCampaignAudit101Probe.NormalizeState(this.earnedSource.prior.reloadedStateJson) && (this.session.legacy.CompletedStages == 10) && (this.session.legacy.TotalVictories == 10) && Enumerable.Range(1, 10).All(stage => this.session.legacy.HasCompletedStage(stage));
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.earnedBaselineMatched, "native loaded copy matches exact98 reloaded earned state/receipts");
                            // Serializing both record lists compares the journal rows in order as
                            // well as by content. The journal must also be ready, primary,
                            // saveable and free of unsaved observations.
                            this.session.proof.sourceJournalMatched = this.session.journal.StorageState == PortJournalStorageState.Ready && this.session.journal.ViewSource == PortJournalViewSource.Primary && this.session.journal.HasCurrentProfileData && this.session.journal.CanSave && !this.session.journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave { records = this.session.journal.Records.ToList() }) == JsonUtility.ToJson(new PortJournalSave { records = this.earnedSource.prior.journalAfterReload });
                            AlbeTec.PortApp.Campaign101Require(this.session.proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact15 ordered source rows");
                            // The probe starts from the skill tree screen.
                            this.session.app.ShowScreen("skillTree");
                            this.current = null;
                            this.state = 2;
                            return true;
                        case 2:
                            this.state = -1;
                            // The capture batch writes into the output directory and holds at most
                            // eight frames, the same limit the accounting check after the drain
                            // applies.
                            this.session.batch = new AlbeTec.PortQaFrameCapture(this.session.output, 8, 30f);
                            // The probe drives captures and screen syncing through these session
                            // callbacks rather than calling the app directly.
                            Action<string> notices = this.session.RequestCapture;
                            Action captureHook = this.session.SyncScreen;
                            // Yielding the probe's enumerator makes Unity run it to completion
                            // before this routine resumes at state 3.
                            this.current = AlbeTec.PortCampaignAudit101Probe.Run(this.session.fixture, this.session.legacy, this.session.journal, this.session.dig, this.session.trail, this.session.output, notices, captureHook);
                            this.state = 3;
                            return true;
                        case 3:
                            this.state = -1;
                            // Results come back through the summary file at summaryPath, not
                            // through a return value.
                            this.report = JsonUtility.FromJson<AlbeTec.PortCampaignAudit101Probe.Report>(File.ReadAllText(this.session.summaryPath));
                            // Integrity is checked separately from the goal. It requires every
                            // probe flag, zero offline-claim calls and actions, zero bad counts,
                            // and zero save failures counted by this session.
                            AlbeTec.PortApp.Campaign101Require(this.report != null && this.report.completed && this.report.sourceBaselineMatched && this.report.eventOffSelected && this.report.noOfflineClaim && this.report.offlineOfferPreservedDuringCampaign && this.report.earnedStateReloadMatched && (this.report.offlineClaimCalls == 0) && (this.report.offlineClaimActions == 0) && this.report.checkpointSaved && this.report.reloadMatched && this.report.chronicleReloadMatched && this.report.journalReloadMatched && this.report.journalInitialReady && this.report.journalCheckpointReady && this.report.journalReloadReady && this.report.journalSourceRowsPreserved && this.report.journalCheckpointRecordsMatched && this.report.journalOrderedReloadMatched && this.report.journalBytesReloadMatched && this.report.rightsReloadMatched && this.report.excavationReloadMatched && this.report.fieldTrailReloadMatched && this.report.stageRightsMatched && (this.report.zeroCostPurchases == 0) && (this.report.cooldownMismatches == 0) && (this.report.saveFailures == 0) && (this.session.proof.saveFailures == 0), "campaign diagnostic integrity, with goal separately reported");
                            this.session.proof.goalReached = this.report.goalReached;
                            this.session.proof.budgetLimited = this.report.budgetLimited;
                            this.session.proof.outcome = this.report.outcome;
                            // && binds tighter than ||. The check passes on the full goal (mask
                            // 32767, meaning stages 1 to 15, five victories, five receipts and
                            // both rights earned) or on a budget-limited run that did not reach
                            // the goal.
                            AlbeTec.PortApp.Campaign101Require(this.report.goalReached && (this.report.stageMask == 32767) && (this.report.stageVictories == 5) && (this.report.newVictoryReceipts.Count == 5) && this.report.starMarshRightEarned && this.report.frenzyRightEarned || this.report.budgetLimited && !this.report.goalReached, "honest goal-reached or budget-limited outcome");
                            // Real time is used, so the five-second drain window does not depend
                            // on Time.timeScale.
                            this.drainDeadline = Time.realtimeSinceStartup + 5f;
                            break;
                        // Only re-enters the drain check below.
                        case 4:
                            this.state = -1;
                            break;
                        case 5:
                            this.state = -1;
                            // Reached after the flush enumerator has finished. Every requested
                            // image must have been written.
                            this.session.proof.captureWritten = this.session.batch.Written;
                            AlbeTec.PortApp.Campaign101Require(this.session.batch.Succeeded && (this.session.batch.Requested == this.session.batch.Written), "all requested actual images written");
                            flushed = true;
                            break;
                    }

                    if (!flushed)
                    {
                        // While captures are pending and the deadline has not passed, the routine
                        // yields one frame and comes back through state 4.
                        if (this.session.pending > 0 && Time.realtimeSinceStartup < this.drainDeadline)
                        {
                            this.current = null;
                            this.state = 4;
                            return true;
                        }
                        // Once the deadline passes, any capture still pending fails the run.
                        AlbeTec.PortApp.Campaign101Require(this.session.pending == 0, "milestone coroutine drainage");
                        this.session.proof.captureRequested = this.session.batch.Requested;
                        // Every milestone request must end as either a frame or a skipped
                        // milestone. The batch must hold exactly the frames, no more than eight,
                        // and no capture error may be recorded.
                        AlbeTec.PortApp.Campaign101Require((this.report.captures.Count == this.session.proof.milestoneRequests) && (this.session.proof.milestoneRequests == this.session.proof.frames.Count + this.session.proof.skippedMilestones.Count) && (this.session.batch.Requested == this.session.proof.frames.Count) && (this.session.batch.Requested <= 8) && string.IsNullOrEmpty(this.session.proof.captureError), "opportunistic actual capture accounting");
                        // When nothing was requested, no flush is yielded and the routine goes
                        // straight to the final checks.
                        if (this.session.batch.Requested > 0)
                        {
                            this.current = this.session.batch.Flush();
                            this.state = 5;
                            return true;
                        }
                    }

                    this.session.proof.profileFiles = Directory.GetFiles(this.session.output, Path.GetFileName(this.session.proof.profile) + "*").ToList();
                    // The journal backup is recorded but not required.
                    this.session.proof.journalNativeBackupCreated = File.Exists(this.session.proof.profile + ".journal.json.bak");
                    // Adding the separator to the prefix rejects sibling directories such as
                    // "out101b" for output "out101". At least the five copied files must be
                    // present.
                    this.session.proof.profileScope = this.session.proof.profileFiles.Count >= 5 && this.session.proof.profileFiles.All(path => Path.GetFullPath(path).StartsWith(this.session.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                    AlbeTec.PortApp.Campaign101Require(this.session.proof.profileScope, "only isolated profile family belongs to diagnostic");
                    // Completion is set only after every check in every step has passed.
                    this.session.proof.completed = true;
                    return false;
                }

                /// <summary>
                /// Returns the value yielded by the last MoveNext, either null for a one-frame wait
                /// or a nested enumerator.
                /// </summary>
                object IEnumerator<object>.Current
                {
                    [DebuggerHidden]
                    get
                    {
                        return this.current;
                    }
                }

                [DebuggerHidden]
                void IEnumerator.Reset()
                {
                    // The routine holds one-way progress in its state field and cannot be
                    // restarted.
                    throw new NotSupportedException();
                }

                object IEnumerator.Current
                {
                    [DebuggerHidden]
                    get
                    {
                        return this.current;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the earned source's file list and prior report, so list predicates such as All and
        /// Count can use HasFile and StageQualifies as method groups.
        /// </summary>
        private sealed class Campaign101SourceFamily
        {
            public string[] family;
            public AlbeTec.PortCampaignAudit98Probe.Report prior;
            public AlbeTec.PortApp.Campaign101Session session;
            public Campaign101SourceFamily()
            {
            }

            internal bool HasFile(string suffix)
            {
                // Matches full paths, so the suffix must be appended to the exact source profile
                // path returned by the directory listing.
                return this.family.Contains(this.session.proof.sourceProfile + suffix);
            }

            internal bool StageQualifies(int stage)
            {
                // Exactly one row must be a victory with the boss spawned and killed, with the
                // stage's own bit set in endMask and a receipt among the new receipts. For stage 7
                // the bit is 1 << 6, which is 64.
                return this.prior.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & (1 << (stage - 1))) != 0 && this.prior.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1;
            }
        }

        /// <summary>
        /// Compares the current save list and hashes against the guards recorded before the run.
        /// </summary>
        private sealed class Campaign101SaveCheck
        {
            public List<string> now;
            public Campaign101SaveCheck()
            {
            }

            internal bool IsUnchanged(AlbeTec.PortApp.Campaign101SaveGuard file)
            {
                // A guarded save passes only if it is still listed in now and its hash is
                // unchanged. A deleted or modified save fails.
                return this.now.Contains(file.path) && AlbeTec.PortApp.ProgressionSha256(file.path) == file.sha256;
            }
        }

        private sealed partial class Campaign103Session
        {
            /// <summary>
            /// Shared state for the 103 run, playing the same role as the 101 session: isolation
            /// handles, the fixture and its services, the capture batch and the proof record.
            /// </summary>
            public AlbeTec.PortApp.Campaign103HostProof proof;
            public string oldScreen;
            public AlbeTec.PortApp host;
            public GameObject oldSelection;
            public UnityEngine.EventSystems.EventSystem es;
            public UnityEngine.UI.GraphicRaycaster ray;
            public AlbeTec.PortGame original;
            public UnityEngine.EventSystems.StandaloneInputModule module;
            public string output;
            public GameObject holder;
            public AlbeTec.PortGame fixture;
            public Action<string> notices;
            public AlbeTec.PortLegacyJourney legacy;
            public AlbeTec.PortFieldJournal journal;
            public AlbeTec.PortExcavation dig;
            public AlbeTec.PortFieldTrail trail;
            public AlbeTec.PortQaFrameCapture batch;
            /// <summary>
            /// Captures started but not yet finished. It rises in RequestCapture and falls in
            /// FinishCapture.
            /// </summary>
            public int pending;
            public string summaryPath;
            /// <summary>
            /// Cached callback, so every capture coroutine receives the same FinishCapture
            /// delegate.
            /// </summary>
            public Action captureDone;
            public Campaign103Session()
            {
            }

            internal void OnNotice(string text)
            {
                // Only notices that begin exactly with "Save failed: " are counted. Null notices
                // are ignored.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    this.proof.saveFailures += 1;
            }

            internal IEnumerator RunCrusade()
            {
                // The routine starts at state 0 and gets the session before the caller starts
                // enumerating it.
                AlbeTec.PortApp.Campaign103Session.Campaign103CrusadeRoutine xu = new AlbeTec.PortApp.Campaign103Session.Campaign103CrusadeRoutine(0);
                xu.session = this;
                return xu;
            }

            internal bool HasCompletedStage(int stage)
            {
                return this.legacy.HasCompletedStage(stage);
            }

            /// <summary>
            /// Forwards to the host's screen sync with this run's proof.
            /// </summary>
            internal void SyncScreen()
            {
                this.host.Campaign103SyncScreen(this.proof);
            }

            internal void RequestCapture(string name)
            {
                // Requests already in the batch and captures still pending both count toward the
                // cap. With five requested and two pending the next request passes. With three
                // pending, the total reaches eight and the request fails.
                AlbeTec.PortApp.Campaign103Require(this.batch.Requested + this.pending < 8, "eight milestone capture cap");
                // Milestone requests are counted before the capture starts.
                this.proof.milestoneRequests += 1;
                this.pending++;
                // The capture runs as a separate host coroutine, and pending is decremented when
                // it calls back.
                this.host.StartCoroutine(this.host.Campaign103CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.captureDone ?? (this.captureDone = this.FinishCapture)));
            }

            internal void FinishCapture()
            {
                this.pending--;
            }

            internal bool IsInOutput(string path)
            {
                // The separator is added so a sibling directory whose name starts with the
                // output's name does not count as inside it.
                return Path.GetFullPath(path).StartsWith(this.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }

            internal bool SourceUnchanged(AlbeTec.PortApp.Campaign103Source file)
            {
                // The source must still exist under its recorded name with the same hash.
                return File.Exists(Path.Combine(this.proof.sourceDirectory, file.name)) && AlbeTec.PortApp.ProgressionSha256(Path.Combine(this.proof.sourceDirectory, file.name)) == file.sha256;
            }

            internal bool AccessUnchanged(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool a;
                // The feature must be present in the saved access map with the same value. A
                // missing key counts as changed.
                return this.host.previousAccess81.TryGetValue(entry.Key, out a) && a == entry.Value;
            }

            internal sealed partial class Campaign103CrusadeRoutine : IEnumerator<object>, IEnumerator, IDisposable
            {
                /// <summary>
                /// State of the crusade routine. The starting value comes from the constructor and
                /// selects its first step.
                /// </summary>
                private int state;
                /// <summary>
                /// Value returned by Current after each step.
                /// </summary>
                private object current;
                public AlbeTec.PortApp.Campaign103Session session;
                private AlbeTec.PortApp.gb jms;
                /// <summary>
                /// The parsed 103 probe report.
                /// </summary>
                private AlbeTec.PortCampaignAudit103Probe.Report report;
                private float jmu;

                [DebuggerHidden]
                public Campaign103CrusadeRoutine(int a)
                {
                    // RunCrusade passes 0 here, so enumeration starts at the first step.
                    this.state = a;
                }

                /// <summary>
                /// Nothing is released here.
                /// </summary>
                [DebuggerHidden]
                void IDisposable.Dispose()
                {
                }
            }
        }
    }
}
