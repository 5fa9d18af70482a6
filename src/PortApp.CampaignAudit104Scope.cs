// Campaign104HostSession, the closure that Campaign104HostRoutine (PortApp.CampaignAudit103Host.cs/PortApp.CampaignAudit104Host.cs), the CampaignAudit104 host iterator,
// keeps its run state in: the host fields it swaps, the notice observer, the source and access
// checks of the restoration, and Run, the isolated earned101 continuation that runs
// PortCampaignAudit104Probe.Run (the steps of Campaign104Proof in PortApp.CampaignAudit104Run.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Closure that Run and OnNotice share: fields hold the saved host state, the isolated
        /// fixture and its services, and capture bookkeeping.
        /// </summary>
        private sealed class Campaign104HostSession
        {
            public Campaign104HostProof proof;
            public PortApp app;
            public string output;
            public string summaryPath;
            public PortGame original;
            public string oldScreen;
            public GameObject oldSelection;
            public EventSystem es;
            public GraphicRaycaster ray;
            public StandaloneInputModule module;
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture batch;
            /// <summary>
            /// In-flight capture coroutines: the diag action raises it and each coroutine's
            /// completion callback lowers it; Run waits for it to reach zero.
            /// </summary>
            public int pending;
            /// <summary>
            /// True only while PortCampaignAudit104Probe.Run is being yielded; during that window
            /// OnNotice records save failures but does not archive them itself.
            /// </summary>
            public bool diagnosticOwnsFailure;
            /// <summary>
            /// Realtime baseline subtracted from Time.realtimeSinceStartup to give each receipt's
            /// wall time.
            /// </summary>
            public float hostStarted;
            public Action<string> notices;

            /// <summary>
            /// Records every notice as a receipt; the first save failure outside the diagnostic
            /// run is archived while the notice is still inside the native call.
            /// </summary>
            internal void OnNotice(string text)
            {
                // Any exception while recording is caught and stored in noticeObserverError
                // instead of reaching the caller of Notice; Run's integrity check later requires
                // that error to be empty.
                try
                {
                    proof.lastNotice = text;
                    // The receipt is added before the save-failure test, so non-failure notices
                    // are receipts too; stage is 0 while no fixture exists.
                    var receipt = new PortCampaignAudit104Probe.NoticeReceipt {
                        timing = "Inside synchronous Notice callback before native API return/caller rollback", frame = Time.frameCount, stage = fixture == null ? 0 : fixture.State.currentStageLevel,
                        wall = Time.realtimeSinceStartup - hostStarted, nativeRealtime = Time.realtimeSinceStartup, operation = proof.currentOperation, message = text };
                    proof.notices.Add(receipt);
                    if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    {
                        proof.saveFailures++;
                        proof.lastSaveFailureNotice = text;
                        // State and stats snapshots are attached only when a fixture exists; a
                        // failure before the fixture is built is counted without them.
                        if (fixture != null)
                        {
                            receipt.stateJson = JsonUtility.ToJson(fixture.State);
                            receipt.statsJson = JsonUtility.ToJson(fixture.State.achievementStats);
                            // Only the first save failure outside the diagnostic is archived,
                            // because failureEvidence stays set once filled.
                            if (!diagnosticOwnsFailure && proof.failureEvidence == null)
                                proof.failureEvidence = PortCampaignAudit104Probe.ArchiveFailure(fixture, output,
                                    proof.currentOperation, text,
                                    "Host before/after diagnostic; services may not yet be constructed",
                                    "Inside synchronous Notice callback before native API return/caller rollback");
                        }
                    }
                } catch (Exception exception) { proof.noticeObserverError = exception.ToString(); }
            }

            internal bool SourceFileUnchanged(Campaign104Source file)
            {
                return File.Exists(Path.Combine(proof.sourceDirectory, file.name)) && ProgressionSha256(Path.Combine(proof.sourceDirectory, file.name)) == file.sha256;
            }

            internal bool MatchesPreviousAccess(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool previous;
                return app.previousAccess81.TryGetValue(entry.Key, out previous) && previous == entry.Value;
            }

            internal IEnumerator Run()
            {
                // The run only starts from the Welcome screen with no overlay, no selection, live
                // event system and raycaster, no onboarding lease and normal time scale.
                Campaign104Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline"); 
                Campaign104Require(Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "native startup reference canvas");
                // Each normal save is hashed before anything changes, so guardedSaves can later
                // show they were not touched.
                foreach (string path in Campaign104NormalSavePaths())
                    proof.guardedSaves.Add(new Campaign104SaveGuard { path = path, sha256 = ProgressionSha256(path) });
                // Disables the original game and the host, then marks input isolated, so only the
                // diagnostic drives the game.
                original.enabled = false; app.enabled = false; app.isolatedPolicyInput = true;
                // Each null check guards only its own disable; a missing desktop input or input
                // module is simply left alone.
                if (app.desktopInput != null) app.desktopInput.enabled = false; if (module != null) module.enabled = false;
                es.enabled = true; ray.enabled = false;
                proof.inputIsolated = !app.enabled && !original.enabled && app.isolatedPolicyInput && es.enabled && !ray.enabled && (module == null || !module.enabled) && (app.desktopInput == null || !app.desktopInput.enabled);
                // After the isolation check, one frame passes and canvases are rebuilt before the
                // layout is measured.
                Campaign104Require(proof.inputIsolated, "single-owner diagnostic/physical input isolation"); yield return null; Canvas.ForceUpdateCanvases();
                // Both the host canvas size and the real screen must be 1600 by 900.
                proof.referenceLayoutReady = Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f && Screen.width == 1600 && Screen.height == 900;
                Campaign104Require(proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
                string[] args = Environment.GetCommandLineArgs(); int sourceArg = Array.IndexOf(args, "-portCampaignSource");
                // The value after -portCampaignSource is used when the flag exists and has a
                // following argument; otherwise the source is the PortRuntime101Campaign900 folder
                // beside output, e.g. runs/out gives runs/PortRuntime101Campaign900.
                proof.sourceDirectory = Path.GetFullPath(sourceArg >= 0 && sourceArg + 1 < args.Length ? args[sourceArg + 1] : Path.Combine(Path.GetDirectoryName(output), "PortRuntime101Campaign900"));
                // The source must exist and must not be the output folder; the comparison ignores
                // trailing separators and case.
                Campaign104Require(Directory.Exists(proof.sourceDirectory) && !string.Equals(output.TrimEnd('\\', '/'), proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned101 source directory");
                string[] profiles = Directory.GetFiles(proof.sourceDirectory, "campaign101-*.profile.json", SearchOption.TopDirectoryOnly);
                Campaign104Require(profiles.Length == 1, "one exact earned101 source profile prefix");
                // The single profile's file name becomes the prefix that defines its family.
                proof.sourceProfile = profiles[0]; string prefix = Path.GetFileName(proof.sourceProfile);
                // An ordinal sort gives the family a fixed order regardless of file system listing
                // order.
                string [] family = Directory.GetFiles(proof.sourceDirectory, prefix + "*", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.Ordinal).ToArray();
                string[] expectedSuffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" };
                // The family must be exactly six files, the profile plus its five sidecar
                // suffixes; any extra or missing file fails.
                Campaign104Require(family.Length == 6 && expectedSuffixes.All(suffix => family.Contains(proof.sourceProfile + suffix)), "exact six existing earned101 family files, no substituted sidecars");
                string earnedSummaryPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-summary.json");
                string priorProofPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-proof.json");
                // Summary and prior proof come first, then the six family files, giving eight
                // recorded sources.
                foreach (string source in new[] { earnedSummaryPath, priorProofPath }.Concat(family))
                {
                    Campaign104Require(File.Exists(source), "source exists"); proof.sources.Add(new Campaign104Source { name = Path.GetFileName(source), sha256 = ProgressionSha256(source) });
                }
                var prior = JsonUtility.FromJson<PortCampaignAudit101Probe.Report>(File.ReadAllText(earnedSummaryPath)); var priorProof = JsonUtility.FromJson<Campaign104PriorProof>(File.ReadAllText(priorProofPath));
                // Masks encode cleared stages as bits: (1 << 10) - 1 = 1023 means stages 1 to 10
                // at the start and (1 << 15) - 1 = 32767 means stages 1 to 15 at the end.
                Campaign104Require(prior != null && priorProof != null && prior.completed && prior.sourceBaselineMatched && prior.goalReached && !prior.budgetLimited && prior.version == 101 && prior.initialStageMask == (1 << 10) - 1 && prior.finalStageMask == (1 << 15) - 1 && prior.stageMask == (1 << 15) - 1 && prior.stageVictories == 5 && prior.newVictoryReceipts.Count == 5 && prior.initialVictoryReceipts.Count == 10 &&
                    prior.newVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && prior.newVictoryReceipts.Distinct().Count() == 5 &&
                    prior.reloadMatched && prior.chronicleReloadMatched && prior.journalReloadMatched && prior.excavationReloadMatched && prior.fieldTrailReloadMatched && prior.stageRightsMatched && prior.frameOwnershipMatched && prior.frontierOrderMatched && prior.nativeVictoryReceiptsMatched && prior.zeroCostPurchases == 0 && prior.cooldownMismatches == 0 && prior.saveFailures == 0 &&
                    priorProof.completed && priorProof.restored && priorProof.existingSavesUnchanged && priorProof.objectsDestroyed && priorProof.copyMatched && priorProof.earnedBaselineMatched && priorProof.sourceUnchanged && priorProof.accessCacheRestored && Path.GetFileName(priorProof.profile) == prefix && Path.GetFileName(prior.profile) == prefix, "actual101 completed earned/native-five-victory/five-service/source/restore evidence");
                var reloaded = JsonUtility.FromJson<PortState>(prior.reloadedStateJson);
                var sourceChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(proof.sourceProfile + ".chronicle.json"));
                // Each stage 11 to 15 needs exactly one victorious record with boss spawned and
                // killed, its bit set in endMask (stage 11 tests 1 << 10 = 1024) and a receipt
                // among the new ones; the chronicle must list the ten initial then the five new
                // receipts, all distinct.
                Campaign104Require(prior.stages.Count(s => s.victory) == 5 && Enumerable.Range(11, 5).All(stage => prior.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & (1 << (stage - 1))) != 0 && prior.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1) && reloaded.playerLevel == 13 && reloaded.maxStageUnlocked == 16 && Math.Abs(reloaded.coins - 17080.5) < 0.001 && reloaded.bossTokens == 188 && sourceChronicle.clearedStageMask == (1 << 15) - 1 && sourceChronicle.victories == 15 && sourceChronicle.victoryReceipts.SequenceEqual(prior.initialVictoryReceipts.Concat(prior.newVictoryReceipts)) && sourceChronicle.victoryReceipts.Distinct().Count() == 15 && prior.journalAfterReload.Count == 20 && priorProof.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(family.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "five legitimate native11..15 runs/GUIDs and exact earned101 six-file family");
                // A fresh GUID gives the copy a name no earlier run used.
                proof.profile = Path.Combine(output, "campaign104-" + Guid.NewGuid().ToString("N") + ".profile.json");
                proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").Length == 0;
                Campaign104Require(proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
                // Each source is rehashed just before use, so a change since the first hash fails
                // the run.
                foreach (var source in proof.sources)
                {
                    string sourcePath = Path.Combine(proof.sourceDirectory, source.name);
                    source.beforeCopySha256 = ProgressionSha256(sourcePath);
                    Campaign104Require(source.beforeCopySha256 == source.sha256, "source hash immediately before copy/read");
                    // Only family files are copied: the prefix is replaced by the new profile
                    // path, so a .journal.json sidecar lands at profile + ".journal.json". Copy is
                    // called with overwrite false.
                    if (source.name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        string destination = proof.profile + source.name.Substring(prefix.Length);
                        File.Copy(sourcePath, destination, false);
                        source.copiedSha256 = ProgressionSha256(destination);
                        Campaign104Require(source.copiedSha256 == source.sha256, "exact byte copy before native load");
                    }
                }
                // Summary and proof are hashed but not copied, so eight sources yield six matching
                // copies.
                proof.copyMatched = proof.sources.Count == 8 && proof.sources.Count(s => s.copiedSha256 == s.sha256) == 6; Campaign104Require(proof.copyMatched, "eight protected sources/six matching copies");
                // The fixture stays disabled and saves to the copied profile, never to the source.
                holder = new GameObject("Isolated earned101 campaign continuation104"); fixture = holder.AddComponent<PortGame>(); fixture.enabled = false; fixture.SavePathOverride = proof.profile;
                // Notices are subscribed before StartJourney, so save failures during the initial
                // start are counted.
                fixture.Notice += notices;
                proof.currentOperation = "Host.StartJourney/initial";
                Campaign104Require(fixture.StartJourney(), "native StartJourney on byte-identical earned101 copy");
                legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy; journal = new PortFieldJournal(fixture); dig = new PortExcavation(fixture); trail = new PortFieldTrail(fixture, dig);
                // Each load is labelled in currentOperation so receipts name it; only after all
                // four loads do the fixture and services replace the host's fields.
                proof.currentOperation = "Host.Chronicle.Load/initial"; legacy.Load(); proof.currentOperation = "Host.Journal.Load/initial"; journal.Load(); proof.currentOperation = "Host.Dig.Load/initial"; dig.Load(); proof.currentOperation = "Host.FieldTrail.Load/initial"; trail.Load(); app.game = fixture; app.legacyJourney = legacy; app.fieldJournal = journal; app.excavation = dig; app.fieldTrail = trail;
                // The loaded state is compared after normalization with the prior reloaded state,
                // and all fifteen stages must be completed in the chronicle.
                proof.earnedBaselineMatched = PortCampaignAudit104Probe.NormalizeState(JsonUtility.ToJson(fixture.State)) == PortCampaignAudit104Probe.NormalizeState(prior.reloadedStateJson) && legacy.CompletedStages == 15 && legacy.TotalVictories == 15 && Enumerable.Range(1, 15).All(stage => legacy.HasCompletedStage(stage));
                Campaign104Require(proof.earnedBaselineMatched, "native loaded copy matches exact101 reloaded earned state/receipts");
                // Journal rows are compared by serializing both lists, so order and every field
                // must match.
                proof.sourceJournalMatched = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && !journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() }) == JsonUtility.ToJson(new PortJournalSave { records = prior.journalAfterReload });
                Campaign104Require(proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact20 ordered source rows");
                // Excavation must start Fresh with no excavation file or backup beside the copy.
                proof.excavationSourceFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.None && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
                Campaign104Require(proof.excavationSourceFresh, "native Dig102 Fresh; no Board fixture or sourcefile");
                app.ShowScreen("skillTree"); yield return null;
                batch = new PortQaFrameCapture(output, 8, 30f);
                var save = new Action(() => app.Campaign104SyncScreen(proof));
                // Each milestone request is counted, marked pending and handed to a capture
                // coroutine whose callback lowers pending.
                var diag = new Action<string>(name =>
                {
                    proof.milestoneRequests++;
                    pending++;
                    app.StartCoroutine(app.Campaign104CaptureRequested(output, name, fixture, legacy, batch, proof, () => pending--));
                });
                // Failure archiving is handed to the diagnostic for the duration of its run and
                // taken back right after.
                proof.currentOperation = "Host.DiagnosticRun (precise native operation in summary)"; diagnosticOwnsFailure = true;
                yield return PortCampaignAudit104Probe.Run(fixture, legacy, journal, dig, trail, output, diag, save);
                diagnosticOwnsFailure = false; proof.currentOperation = "Host.DiagnosticResult";
                // The diagnostic's report is read from summaryPath once the run returns.
                var report = JsonUtility.FromJson<PortCampaignAudit104Probe.Report>(File.ReadAllText(summaryPath));
                // Integrity is required regardless of goal; the host's own save failure count and
                // observer error are part of it.
                Campaign104Require(report != null && report.completed && report.sourceBaselineMatched && report.eventOffSelected && report.noOfflineClaim && report.offlineOfferPreservedDuringCampaign && report.earnedStateReloadMatched && report.offlineClaimCalls == 0 && report.offlineClaimActions == 0 && report.checkpointSaved && report.reloadMatched && report.chronicleReloadMatched && report.journalReloadMatched && report.journalInitialReady && report.journalCheckpointReady && report.journalReloadReady && report.journalSourceRowsPreserved && report.journalCheckpointRecordsMatched && report.journalOrderedReloadMatched && report.journalBytesReloadMatched && report.rightsReloadMatched && report.excavationReloadMatched && report.fieldTrailReloadMatched && report.excavationInitialFresh && report.excavationCheckpointFresh && report.excavationReloadFresh && report.apexRightReloadMatched && report.apexActivationCalls == 0 && report.apexPreconditionsObserved && report.profileCheckpointMatchesMemory && report.profileReloadMatchesMemory && report.stageRightsMatched && report.zeroCostPurchases == 0 && report.cooldownMismatches == 0 && report.saveFailures == 0 && proof.saveFailures == 0 && string.IsNullOrEmpty(proof.noticeObserverError), "campaign diagnostic integrity, with goal separately reported");
                proof.goalReached = report.goalReached; proof.budgetLimited = report.budgetLimited; proof.outcome = report.outcome;
                // && binds tighter than ||: the check passes on the full goal set, or on a
                // budget-limited run that did not reach the goal.
                Campaign104Require(report.goalReached && report.stageMask == (1 << 20) - 1 && report.stageVictories == 5 && report.newVictoryReceipts.Count == 5 && report.starMarshRightPreserved && report.frenzyRightPreserved && report.apexRightEarned && report.apexRightReloadMatched || report.budgetLimited && !report.goalReached, "honest goal-reached or budget-limited outcome");
                // Outstanding captures get at most five seconds of real time to finish.
                float captureDeadline = Time.realtimeSinceStartup + 5f;
                while (pending > 0 && Time.realtimeSinceStartup < captureDeadline) yield return null;
                Campaign104Require(pending == 0, "milestone coroutine drainage"); proof.captureRequested = batch.Requested;
                // Every milestone request must end as a written frame or a skipped milestone,
                // within the eight-frame batch cap.
                Campaign104Require(report.captures.Count == proof.milestoneRequests && proof.milestoneRequests == proof.frames.Count + proof.skippedMilestones.Count && batch.Requested == proof.frames.Count && batch.Requested <= 8 && string.IsNullOrEmpty(proof.captureError), "opportunistic actual capture accounting");
                // The batch is flushed only when at least one frame was requested.
                if (batch.Requested > 0)
                {
                    yield return batch.Flush();
                    proof.captureWritten = batch.Written; Campaign104Require(batch.Succeeded && batch.Requested == batch.Written, "all requested actual images written");
                }
                // Excavation is checked again after the diagnostic, so any Board write during the
                // campaign fails the run.
                proof.excavationFinalFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.None && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
                Campaign104Require(proof.excavationFinalFresh, "Dig102 Fresh through final reload with no Board write");
                // The copy family must be exactly six files and all must lie inside the output
                // folder.
                proof.profileFiles = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").ToList(); proof.journalNativeBackupMaintained = File.Exists(proof.profile + ".journal.json.bak"); proof.profileScope = proof.profileFiles.Count == 6 && proof.profileFiles.All(path => Path.GetFullPath(path).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)); Campaign104Require(proof.profileScope, "only isolated profile family belongs to diagnostic");
                // Completed is set only after every requirement above has passed.
                proof.completed = true;
            }
        }
    }
}
