/*
 * Runs an isolated campaign continuation diagnostic against a previously earned profile and
 * records the outcome in a proof JSON. The body first checks a clean host baseline and disables
 * the host's update and input handlers. It then validates the prior run's summary, proof and
 * six-file profile family by content and hash, and copies that family under a fresh GUID name. The
 * copy is loaded into a separate PortGame fixture with its own chronicle, journal, excavation and
 * field-trail services, which are swapped into the host while PortCampaignAudit104Probe.Run
 * executes. A finally block restores every host reference, flag and screen, re-hashes the
 * protected files and writes the proof.
 */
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
        /// Coroutine driven by Unity; the body runs inside a hand-written MoveNext loop so its
        /// exceptions are captured into the proof, and restoration runs in a finally block.
        /// </summary>
        IEnumerator Campaign104Proof(string diagnosticOutputDirectory)
        {
            // Normalised to an absolute path so the source-directory comparison and the
            // profile-scope StartsWith check compare like with like.
            string output = Path.GetFullPath(diagnosticOutputDirectory);
            // The probe's report is read back from this path once Run has finished.
            string summaryPath = Path.Combine(output, "campaign-audit104-summary.json");
            string proofPath = Path.Combine(output, "campaign-audit104-proof.json");
            var proof = new Campaign104HostProof();
            // True only while the probe's Run is being awaited; while it is set, neither the
            // notice callback nor the host catch archives failure evidence.
            bool diagnosticOwnsFailure = false;
            // Real-time origin for each notice receipt's wall value.
            float hostStarted = Time.realtimeSinceStartup;
            // Snapshot of every host reference and flag that Campaign104Restore puts back and
            // later compares for restoration.
            var original = game;
            var oldLegacy = legacyJourney; var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail; bool originalEnabled = original.enabled, appEnabled = enabled, oldPolicy = isolatedPolicyInput, oldDesktop = desktopInput != null && desktopInput.enabled;
            var oldScreen = currentScreen; var oldSelection = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            var es = EventSystem.current; var ray = FindObjectOfType<GraphicRaycaster>(); var module = es == null ? null : es.GetComponent<StandaloneInputModule>();
            bool oldEs = es != null && es.enabled, oldRay = ray != null && ray.enabled, oldModule = module != null && module.enabled; string oldSavePath = original.SavePathOverride; PortState oldState = original.State;
            GameObject holder = null; PortGame fixture = null; PortLegacyJourney legacy = null; PortFieldJournal journal = null; PortExcavation dig = null; PortFieldTrail trail = null;
            // Number of capture coroutines started but not yet finished; each increments it on
            // request and decrements it through its completion callback.
            PortQaFrameCapture batch = null; int pending = 0;
            // Notice observer; the whole body sits in try/catch so an observer failure is stored
            // in noticeObserverError, which the integrity gate requires to be empty, instead of
            // escaping into the caller.
            var notices = new Action<string>(text =>
            {
                try
                {
                    proof.lastNotice = text;
                    // Stage reads 0 while the fixture does not yet exist.
                    var receipt = new PortCampaignAudit104Probe.NoticeReceipt {
                        timing = "Inside synchronous Notice callback before native API return/caller rollback", frame = Time.frameCount, stage = fixture == null ? 0 : fixture.State.currentStageLevel,
                        wall = Time.realtimeSinceStartup - hostStarted, nativeRealtime = Time.realtimeSinceStartup, operation = proof.currentOperation, message = text };
                    proof.notices.Add(receipt);
                    // Save failures are recognised by an ordinal prefix match; a null message is
                    // only recorded, never counted.
                    if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    {
                        proof.saveFailures++;
                        proof.lastSaveFailureNotice = text;
                        if (fixture != null)
                        {
                            // State and stats are serialised inside the callback, so they show
                            // memory at the moment of the failure, before the caller returns.
                            receipt.stateJson = JsonUtility.ToJson(fixture.State);
                            receipt.statsJson = JsonUtility.ToJson(fixture.State.achievementStats);
                            // Only the first save failure is archived, and only when the host
                            // rather than the probe run owns the failure.
                            if (!diagnosticOwnsFailure && proof.failureEvidence == null)
                                proof.failureEvidence = PortCampaignAudit104Probe.ArchiveFailure(fixture, output,
                                    proof.currentOperation, text,
                                    "Host before/after diagnostic; services may not yet be constructed",
                                    "Inside synchronous Notice callback before native API return/caller rollback");
                        }
                    }
                } catch (Exception exception) { proof.noticeObserverError = exception.ToString(); }
            });

            // Runs the gates in a fixed order: baseline, input isolation, source validation, copy,
            // native load, probe run, capture accounting, and final file scope.
            IEnumerator Campaign104Body()
            {
                // Baseline requires the Welcome screen with no overlay, no selected object, an
                // event system and raycaster present, no onboarding lease, and a time scale of 1.
                Campaign104Require(oldScreen == "welcome" && overlay == null && oldSelection == null && es != null && ray != null && onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline"); 
                Campaign104Require(Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f, "native startup reference canvas");
                // Every normal save is hashed before anything changes; Campaign104Restore
                // re-hashes the same paths to prove they were left untouched.
                foreach (string path in Campaign104NormalSavePaths())
                    proof.guardedSaves.Add(new Campaign104SaveGuard { path = path, sha256 = ProgressionSha256(path) });
                // Disable only live update/input/module handlers; host prefabs and native components stay alive.
                original.enabled = false; enabled = false; isolatedPolicyInput = true;
                // The event system stays enabled while the raycaster and standalone module are
                // off, so pointer and keyboard input cannot reach the UI.
                if (desktopInput != null) desktopInput.enabled = false; if (module != null) module.enabled = false;
                es.enabled = true; ray.enabled = false;
                // A null module or desktop input counts as isolated.
                proof.inputIsolated = !enabled && !original.enabled && isolatedPolicyInput && es.enabled && !ray.enabled && (module == null || !module.enabled) && (desktopInput == null || !desktopInput.enabled);
                // One frame is yielded and the canvases are forced to update, so the 1600x900
                // check below reads the settled layout.
                Campaign104Require(proof.inputIsolated, "single-owner diagnostic/physical input isolation"); yield return null; Canvas.ForceUpdateCanvases();
                proof.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f && Screen.width == 1600 && Screen.height == 900;
                Campaign104Require(proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
                // The source directory is the argument after -portCampaignSource; without one, it
                // is a PortRuntime101Campaign900 folder that sits beside the output directory.
                string[] args = Environment.GetCommandLineArgs(); int sourceArg = Array.IndexOf(args, "-portCampaignSource");
                proof.sourceDirectory = Path.GetFullPath(sourceArg >= 0 && sourceArg + 1 < args.Length ? args[sourceArg + 1] : Path.Combine(Path.GetDirectoryName(output), "PortRuntime101Campaign900"));
                // Paths are compared case-insensitively with trailing separators trimmed, so the
                // copy can never land in the source directory.
                Campaign104Require(Directory.Exists(proof.sourceDirectory) && !string.Equals(output.TrimEnd('\\', '/'), proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned101 source directory");
                string[] profiles = Directory.GetFiles(proof.sourceDirectory, "campaign101-*.profile.json", SearchOption.TopDirectoryOnly);
                Campaign104Require(profiles.Length == 1, "one exact earned101 source profile prefix");
                proof.sourceProfile = profiles[0]; string prefix = Path.GetFileName(proof.sourceProfile);
                // The family is every top-level file whose name starts with the profile's file
                // name, sorted ordinally.
                string [] family = Directory.GetFiles(proof.sourceDirectory, prefix + "*", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.Ordinal).ToArray();
                string[] expectedSuffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" };
                // Exactly six files, each matching one expected suffix; any extra sidecar, such as
                // an excavation file, fails the gate.
                Campaign104Require(family.Length == 6 && expectedSuffixes.All(suffix => family.Contains(proof.sourceProfile + suffix)), "exact six existing earned101 family files, no substituted sidecars");
                string earnedSummaryPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-summary.json");
                string priorProofPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-proof.json");
                // Eight sources in all: the prior summary, the prior proof, and the six family
                // files. Each is hashed here for later comparison.
                foreach (string source in new[] { earnedSummaryPath, priorProofPath }.Concat(family))
                {
                    Campaign104Require(File.Exists(source), "source exists"); proof.sources.Add(new Campaign104Source { name = Path.GetFileName(source), sha256 = ProgressionSha256(source) });
                }
                var prior = JsonUtility.FromJson<PortCampaignAudit101Probe.Report>(File.ReadAllText(earnedSummaryPath)); var priorProof = JsonUtility.FromJson<Campaign104PriorProof>(File.ReadAllText(priorProofPath));
                // Masks are bit sets of cleared stages: (1 << 10) - 1 = 1023 covers stages 1..10,
                // and (1 << 15) - 1 = 32767 covers 1..15. New receipts must be five distinct
                // 32-hex-digit "N" GUIDs.
                Campaign104Require(prior != null && priorProof != null && prior.completed && prior.sourceBaselineMatched && prior.goalReached && !prior.budgetLimited && prior.version == 101 && prior.initialStageMask == (1 << 10) - 1 && prior.finalStageMask == (1 << 15) - 1 && prior.stageMask == (1 << 15) - 1 && prior.stageVictories == 5 && prior.newVictoryReceipts.Count == 5 && prior.initialVictoryReceipts.Count == 10 &&
                    prior.newVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && prior.newVictoryReceipts.Distinct().Count() == 5 &&
                    prior.reloadMatched && prior.chronicleReloadMatched && prior.journalReloadMatched && prior.excavationReloadMatched && prior.fieldTrailReloadMatched && prior.stageRightsMatched && prior.frameOwnershipMatched && prior.frontierOrderMatched && prior.nativeVictoryReceiptsMatched && prior.zeroCostPurchases == 0 && prior.cooldownMismatches == 0 && prior.saveFailures == 0 &&
                    priorProof.completed && priorProof.restored && priorProof.existingSavesUnchanged && priorProof.objectsDestroyed && priorProof.copyMatched && priorProof.earnedBaselineMatched && priorProof.sourceUnchanged && priorProof.accessCacheRestored && Path.GetFileName(priorProof.profile) == prefix && Path.GetFileName(prior.profile) == prefix, "actual101 completed earned/native-five-victory/five-service/source/restore evidence");
                var reloaded = JsonUtility.FromJson<PortState>(prior.reloadedStateJson);
                var sourceChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(proof.sourceProfile + ".chronicle.json"));
                // Each of stages 11..15 needs exactly one victorious entry with the boss spawned
                // and killed and its own bit set (stage 11 is bit 10, value 1024). Its receipt
                // must be new, and the chronicle must list the 10 initial receipts followed by the
                // 5 new ones.
                Campaign104Require(prior.stages.Count(s => s.victory) == 5 && Enumerable.Range(11, 5).All(stage => prior.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & (1 << (stage - 1))) != 0 && prior.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1) && reloaded.playerLevel == 13 && reloaded.maxStageUnlocked == 16 && Math.Abs(reloaded.coins - 17080.5) < 0.001 && reloaded.bossTokens == 188 && sourceChronicle.clearedStageMask == (1 << 15) - 1 && sourceChronicle.victories == 15 && sourceChronicle.victoryReceipts.SequenceEqual(prior.initialVictoryReceipts.Concat(prior.newVictoryReceipts)) && sourceChronicle.victoryReceipts.Distinct().Count() == 15 && prior.journalAfterReload.Count == 20 && priorProof.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(family.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "five legitimate native11..15 runs/GUIDs and exact earned101 six-file family");
                // A fresh GUID file name keeps the copy family distinct from anything already in
                // the output directory.
                proof.profile = Path.Combine(output, "campaign104-" + Guid.NewGuid().ToString("N") + ".profile.json");
                proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").Length == 0;
                Campaign104Require(proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
                // Each source is re-hashed just before it is read. Only family files are copied,
                // keeping their suffix: a source named prefix + ".bak" becomes profile + ".bak".
                foreach (var source in proof.sources)
                {
                    string sourcePath = Path.Combine(proof.sourceDirectory, source.name);
                    source.beforeCopySha256 = ProgressionSha256(sourcePath);
                    Campaign104Require(source.beforeCopySha256 == source.sha256, "source hash immediately before copy/read");
                    if (source.name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        string destination = proof.profile + source.name.Substring(prefix.Length);
                        // Overwrite is false, so an existing destination makes the copy throw
                        // rather than be replaced.
                        File.Copy(sourcePath, destination, false);
                        source.copiedSha256 = ProgressionSha256(destination);
                        Campaign104Require(source.copiedSha256 == source.sha256, "exact byte copy before native load");
                    }
                }
                // The summary and proof are never copied, so exactly six of the eight sources have
                // a matching copiedSha256.
                proof.copyMatched = proof.sources.Count == 8 && proof.sources.Count(s => s.copiedSha256 == s.sha256) == 6; Campaign104Require(proof.copyMatched, "eight protected sources/six matching copies");
                // The fixture stays disabled, so its own update loop never runs, and it saves only
                // to the copied profile path.
                holder = new GameObject("Isolated earned101 campaign continuation104"); fixture = holder.AddComponent<PortGame>(); fixture.enabled = false; fixture.SavePathOverride = proof.profile;
                // Subscribed before StartJourney so load-time notices are recorded;
                // Campaign104Restore unsubscribes it.
                fixture.Notice += notices;
                proof.currentOperation = "Host.StartJourney/initial";
                // currentOperation is set before each native call so notice receipts and archived
                // evidence name the operation that was running.
                Campaign104Require(fixture.StartJourney(), "native StartJourney on byte-identical earned101 copy");
                // The trail takes the excavation instance. The services are built only after
                // StartJourney and loaded in the order chronicle, journal, excavation, trail, and
                // only then swapped into the host fields.
                legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy; journal = new PortFieldJournal(fixture); dig = new PortExcavation(fixture); trail = new PortFieldTrail(fixture, dig);
                proof.currentOperation = "Host.Chronicle.Load/initial"; legacy.Load(); proof.currentOperation = "Host.Journal.Load/initial"; journal.Load(); proof.currentOperation = "Host.Dig.Load/initial"; dig.Load(); proof.currentOperation = "Host.FieldTrail.Load/initial"; trail.Load(); game = fixture; legacyJourney = legacy; fieldJournal = journal; excavation = dig; fieldTrail = trail;
                // State JSON is normalised on both sides before comparing, and all 15 stages must
                // read as completed in the chronicle.
                proof.earnedBaselineMatched = PortCampaignAudit104Probe.NormalizeState(JsonUtility.ToJson(fixture.State)) == PortCampaignAudit104Probe.NormalizeState(prior.reloadedStateJson) && legacy.CompletedStages == 15 && legacy.TotalVictories == 15 && Enumerable.Range(1, 15).All(stage => legacy.HasCompletedStage(stage));
                Campaign104Require(proof.earnedBaselineMatched, "native loaded copy matches exact101 reloaded earned state/receipts");
                proof.sourceJournalMatched = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && !journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() }) == JsonUtility.ToJson(new PortJournalSave { records = prior.journalAfterReload });
                Campaign104Require(proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact20 ordered source rows");
                // The copied family has no excavation files, so the excavation store must start
                // Fresh and must not create one.
                proof.excavationSourceFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.None && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
                Campaign104Require(proof.excavationSourceFresh, "native Dig102 Fresh; no Board fixture or sourcefile");
                ShowScreen("skillTree"); yield return null;
                // The batch holds at most 8 requested frames, which the accounting gate checks
                // below.
                batch = new PortQaFrameCapture(output, 8, 30f);
                // Passed to the probe as its save hook; it syncs the host screen into the proof.
                var save = new Action(() => Campaign104SyncScreen(proof));
                // Milestone hook; each request is counted and starts a capture coroutine that
                // decrements pending when it finishes.
                var diag = new Action<string>(name =>
                {
                    proof.milestoneRequests++;
                    pending++;
                    StartCoroutine(Campaign104CaptureRequested(output, name, fixture, legacy, batch, proof, () => pending--));
                });
                proof.currentOperation = "Host.DiagnosticRun (precise native operation in summary)"; diagnosticOwnsFailure = true;
                // Unity waits on the yielded probe enumerator before the body resumes.
                yield return PortCampaignAudit104Probe.Run(fixture, legacy, journal, dig, trail, output, diag, save);
                diagnosticOwnsFailure = false; proof.currentOperation = "Host.DiagnosticResult";
                // The probe's outcome is read only from its written summary file.
                var report = JsonUtility.FromJson<PortCampaignAudit104Probe.Report>(File.ReadAllText(summaryPath));
                // Integrity gate, separate from the goal: every reload, journal, excavation and
                // rights check must hold, with zero offline claims, zero apex activations and no
                // save failures on either side.
                Campaign104Require(report != null && report.completed && report.sourceBaselineMatched && report.eventOffSelected && report.noOfflineClaim && report.offlineOfferPreservedDuringCampaign && report.earnedStateReloadMatched && report.offlineClaimCalls == 0 && report.offlineClaimActions == 0 && report.checkpointSaved && report.reloadMatched && report.chronicleReloadMatched && report.journalReloadMatched && report.journalInitialReady && report.journalCheckpointReady && report.journalReloadReady && report.journalSourceRowsPreserved && report.journalCheckpointRecordsMatched && report.journalOrderedReloadMatched && report.journalBytesReloadMatched && report.rightsReloadMatched && report.excavationReloadMatched && report.fieldTrailReloadMatched && report.excavationInitialFresh && report.excavationCheckpointFresh && report.excavationReloadFresh && report.apexRightReloadMatched && report.apexActivationCalls == 0 && report.apexPreconditionsObserved && report.profileCheckpointMatchesMemory && report.profileReloadMatchesMemory && report.stageRightsMatched && report.zeroCostPurchases == 0 && report.cooldownMismatches == 0 && report.saveFailures == 0 && proof.saveFailures == 0 && string.IsNullOrEmpty(proof.noticeObserverError), "campaign diagnostic integrity, with goal separately reported");
                proof.goalReached = report.goalReached; proof.budgetLimited = report.budgetLimited; proof.outcome = report.outcome;
                // && binds tighter than ||, so this passes either on a full goal (stage mask (1 <<
                // 20) - 1, stages 1..20, five new victories and all three rights) or on
                // budget-limited with no goal reached.
                Campaign104Require(report.goalReached && report.stageMask == (1 << 20) - 1 && report.stageVictories == 5 && report.newVictoryReceipts.Count == 5 && report.starMarshRightPreserved && report.frenzyRightPreserved && report.apexRightEarned && report.apexRightReloadMatched || report.budgetLimited && !report.goalReached, "honest goal-reached or budget-limited outcome");
                // Outstanding captures get five seconds of real time to finish before the drainage
                // gate.
                float captureDeadline = Time.realtimeSinceStartup + 5f;
                while (pending > 0 && Time.realtimeSinceStartup < captureDeadline) yield return null;
                Campaign104Require(pending == 0, "milestone coroutine drainage"); proof.captureRequested = batch.Requested;
                // Every milestone request must end as exactly one recorded frame or one skipped
                // milestone, and the frames must equal the batch's requests.
                Campaign104Require(report.captures.Count == proof.milestoneRequests && proof.milestoneRequests == proof.frames.Count + proof.skippedMilestones.Count && batch.Requested == proof.frames.Count && batch.Requested <= 8 && string.IsNullOrEmpty(proof.captureError), "opportunistic actual capture accounting");
                // Flush runs only when a frame was requested, and then every requested image must
                // be written.
                if (batch.Requested > 0)
                {
                    yield return batch.Flush();
                    proof.captureWritten = batch.Written; Campaign104Require(batch.Succeeded && batch.Requested == batch.Written, "all requested actual images written");
                }
                // Re-checked after the run to prove no excavation board file was ever written.
                proof.excavationFinalFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.None && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
                Campaign104Require(proof.excavationFinalFresh, "Dig102 Fresh through final reload with no Board write");
                // The copy family must still be exactly six files, each under the output
                // directory.
                proof.profileFiles = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").ToList(); proof.journalNativeBackupMaintained = File.Exists(proof.profile + ".journal.json.bak"); proof.profileScope = proof.profileFiles.Count == 6 && proof.profileFiles.All(path => Path.GetFullPath(path).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)); Campaign104Require(proof.profileScope, "only isolated profile family belongs to diagnostic");
                // Set only after every gate above has passed.
                proof.completed = true;
            }

            // Puts the host's game, services, screen, input and enabled flags back, releases the
            // fixture and its capture batch, and records each restoration check.
            void Campaign104Restore()
            {
                // Counts are copied out before Dispose so the proof keeps them even when the body
                // stopped early.
                if (batch != null) { proof.captureRequested = batch.Requested; proof.captureWritten = batch.Written; batch.Dispose(); }
                // Combat is exited and the notice hook removed before the services are disposed.
                if (fixture != null) { if (fixture.State.inCombat) fixture.ExitCombat(); fixture.enabled = false; fixture.Notice -= notices; }
                CloseModal(); trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                // Host fields are restored before ShowScreen, so the old screen is rebuilt against
                // the host's own services.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail; ShowScreen(oldScreen);
                original.enabled = originalEnabled; enabled = appEnabled; isolatedPolicyInput = oldPolicy;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                if (ray != null) ray.enabled = oldRay;
                // The selection is restored after re-enabling the event system.
                if (es != null) { es.enabled = oldEs; es.SetSelectedGameObject(oldSelection); }
                // Destroy is deferred by Unity to the end of the frame.
                if (holder != null) Destroy(holder);
                // Compared by reference, so a reassigned host state object fails this check even
                // with equal contents.
                proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                proof.savePathRestored = original.SavePathOverride == oldSavePath;
                proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == originalEnabled && enabled == appEnabled;
                proof.inputRestored = isolatedPolicyInput == oldPolicy && (desktopInput == null || desktopInput.enabled == oldDesktop) && (module == null || module.enabled == oldModule)
                    && (ray == null || ray.enabled == oldRay) && (es == null || es.enabled == oldEs && es.currentSelectedGameObject == oldSelection);
                List<string> saves = Campaign104NormalSavePaths();
                // The set of normal save paths must be the same and each file must keep its
                // pre-run hash.
                proof.existingSavesUnchanged = saves.Count == proof.guardedSaves.Count && proof.guardedSaves.All(g => saves.Contains(g.path) && ProgressionSha256(g.path) == g.sha256);
                // All eight sources must still exist with their original hashes.
                proof.sourceUnchanged = proof.sources.Count == 8 && proof.sources.All(source => File.Exists(Path.Combine(proof.sourceDirectory, source.name)) && ProgressionSha256(Path.Combine(proof.sourceDirectory, source.name)) == source.sha256);
                proof.restored = proof.stateRestored && proof.savePathRestored && proof.servicesRestored && proof.screenRestored && proof.enabledRestored && proof.inputRestored;
            }

            // MoveNext is called by hand because C# forbids yield return inside a try that has a
            // catch; the yield stays outside the inner try but inside the outer try/finally.
            IEnumerator body = Campaign104Body();
            try
            {
                while (true)
                {
                    object current;
                    try
                    {
                        // Normal completion of the body ends the loop.
                        if (!body.MoveNext()) break;
                        current = body.Current;
                    }
                    catch (Exception error)
                    {
                        // Catch the completed diagnostic's exact coroutine exception, but never mask a
                        // genuine Host-boundary failure and never fake campaign completion.
                        proof.error = error.ToString();
                        // Evidence is archived only when the host owns the failure and nothing has
                        // yet been archived; otherwise the error is kept as hostFinalError.
                        if (!diagnosticOwnsFailure && proof.failureEvidence == null)
                            proof.failureEvidence = PortCampaignAudit104Probe.ArchiveFailure(game, diagnosticOutputDirectory,
                                proof.currentOperation, proof.lastSaveFailureNotice ?? proof.lastNotice, error.ToString(), "" + "Host catch before finally");
                        else proof.hostFinalError = error.ToString();
                        // The loop stops at the first error and the finally block still restores
                        // the host and writes the proof.
                        break;
                    }
                    yield return current;
                }
            }
            finally
            {
                // A restore error is appended to proof.error instead of propagating, so the proof
                // file is still written.
                try { Campaign104Restore(); }
                catch (Exception error) { proof.error = (proof.error == null ? "" : proof.error + "; ") + error; }
                // Creates the directory in case the body failed before anything had been written
                // to the output.
                Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
            }
        }
    }
}
