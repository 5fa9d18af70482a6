/*
 * Runs a diagnostic that continues a byte-exact copy of an earned campaign profile from an earlier
 * audit through the native campaign probe, then checks the probe's reported integrity, its
 * screenshot accounting and that the copy's files stayed in the output directory. The coroutine
 * first freezes normal input and confirms the 1600x900 layout. It then validates the earlier
 * audit's report, proof and six-file profile family by hash and content, copies the family under a
 * fresh GUID name, and loads it into a disabled PortGame fixture with its own journey, journal,
 * excavation and trail services. The probe runs while milestone captures are requested through a
 * shared pending counter, and the result is read back from the summary file. Results accumulate on
 * the passed proof object, whose completed flag is set last.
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
        /// <summary>Continues a byte-exact copy of the earned101 campaign profile through the native campaign probe, then checks its reported integrity, capture accounting and isolated profile family.</summary>
        private System.Collections.IEnumerator Campaign103Crusade(Campaign103HostProof proof, string output, string summaryPath, string oldScreen, GameObject oldSelection, EventSystem es, GraphicRaycaster ray, PortGame original, StandaloneInputModule module, Action<string> notices)
        {
            // The run may only start from the Welcome screen with no overlay, no selected UI
            // object, no onboarding lease and time running at normal speed.
            Campaign103Require(oldScreen == "welcome" && overlay == null && oldSelection == null && es != null && ray != null && onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
            Campaign103Require(Mathf.Abs(Width - 1600f) < 1 && Mathf.Abs(Height - 900f) < 1, "native startup reference canvas");
            // Records a hash of each normal save path on the proof before anything is touched, so
            // those saves can be compared with later hashes.
            var protectedNames = Campaign103NormalSavePaths();
            foreach (var p in protectedNames) proof.guardedSaves.Add(new Campaign103SaveGuard { path = p, sha256 = ProgressionSha256(p) });
            // Disables the original game, this component, desktop input, the input module and the
            // raycaster, but keeps the EventSystem enabled.
            original.enabled = false; enabled = false; isolatedPolicyInput = true; if (desktopInput != null) desktopInput.enabled = false; if (module != null) module.enabled = false; es.enabled = true; ray.enabled = false;
            // Recomputed from the live component states rather than assumed from the assignments
            // above; a null module or desktopInput counts as isolated.
            proof.inputIsolated = !enabled && !original.enabled && isolatedPolicyInput && es.enabled && !ray.enabled && (module == null || !module.enabled) && (desktopInput == null || !desktopInput.enabled);
            Campaign103Require(proof.inputIsolated, "single-owner diagnostic/physical input isolation");
            // Waits one frame and forces a canvas update so the layout check below sees the
            // settled screen, not just the configured canvas size.
            yield return null;
            Canvas.ForceUpdateCanvases();
            proof.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1 && Mathf.Abs(Height - 900f) < 1 && Screen.width == 1600 && Screen.height == 900;
            Campaign103Require(proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
            // Uses the value after -portCampaignSource when the argument is present and followed
            // by a value; otherwise the source is a sibling of the output directory, e.g. output
            // runs/out103 gives runs/PortRuntime101Campaign900.
            var argv = Environment.GetCommandLineArgs(); int sourceArg = Array.IndexOf(argv, "-portCampaignSource"); proof.sourceDirectory = Path.GetFullPath(sourceArg >= 0 && sourceArg + 1 < argv.Length ? argv[sourceArg + 1] : Path.Combine(Path.GetDirectoryName(output), "PortRuntime101Campaign900"));
            // The comparison trims trailing slashes and ignores case, so output and source written
            // as "a/b/" and "A/B" count as the same directory and are rejected.
            Campaign103Require(Directory.Exists(proof.sourceDirectory) && !string.Equals(output.TrimEnd('\\', '/'), proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned101 source directory");
            var candidates = Directory.GetFiles(proof.sourceDirectory, "campaign101-*.profile.json", SearchOption.TopDirectoryOnly);
            // More than one matching profile, or none, fails here, so the source profile is never
            // picked by chance.
            Campaign103Require(candidates.Length == 1, "one exact earned101 source profile prefix");
            proof.sourceProfile = candidates[0]; var sourceName = Path.GetFileName(proof.sourceProfile);
            // The prefix match also returns the profile itself, which is why the empty suffix is
            // among the six required below.
            var family = Directory.GetFiles(proof.sourceDirectory, sourceName + "*").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            // Requires exactly six files and each expected suffix, so an extra or missing sidecar
            // fails.
            Campaign103Require(family.Length == 6 && new[] { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" }.All(suffix => family.Contains(proof.sourceProfile + suffix)), "exact six existing earned101 family files, no substituted sidecars");
            var priorSummaryPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-summary.json"); var proofPath = Path.Combine(proof.sourceDirectory, "campaign-audit101-proof.json");
            // Eight sources are hashed: the two audit101 report files plus the six family files.
            // Each is hashed again just before copying.
            foreach (var file in new[] { priorSummaryPath, proofPath }.Concat(family)) { Campaign103Require(File.Exists(file), "source exists"); proof.sources.Add(new Campaign103Source { name = Path.GetFileName(file), sha256 = ProgressionSha256(file) }); }
            var prior = JsonUtility.FromJson<PortCampaignAudit101Probe.Report>(File.ReadAllText(priorSummaryPath));
            var priorProof = JsonUtility.FromJson<Campaign103PriorProof>(File.ReadAllText(proofPath));
            // True when exactly one victorious stage record with a spawned and killed boss has
            // this stage's bit in its end mask and a receipt from the new list; for stage 12 the
            // bit is 1 << 11 = 0x800.
            bool sourceResearchMask(int stage) { return prior.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & (1 << (stage - 1))) != 0 && prior.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1; }
            // Per the bit rule above, 0x3ff covers stages 1 to 10 and 0x7fff stages 1 to 15, so
            // the earlier run must have added exactly stages 11 to 15 with five distinct 32-digit
            // GUID receipts.
            Campaign103Require(prior != null && priorProof != null && prior.completed && prior.sourceBaselineMatched && prior.goalReached && !prior.budgetLimited && prior.version == 101 && prior.initialStageMask == 0x3ff && prior.finalStageMask == 0x7fff && prior.stageMask == 0x7fff && prior.stageVictories == 5 && prior.newVictoryReceipts.Count == 5 && prior.initialVictoryReceipts.Count == 10 && prior.newVictoryReceipts.All(id => System.Guid.TryParseExact(id, "N", out _)) && prior.newVictoryReceipts.Distinct().Count() == 5 && prior.reloadMatched && prior.chronicleReloadMatched && prior.journalReloadMatched && prior.excavationReloadMatched && prior.fieldTrailReloadMatched && prior.stageRightsMatched && prior.frameOwnershipMatched && prior.frontierOrderMatched && prior.nativeVictoryReceiptsMatched && prior.zeroCostPurchases == 0 && prior.cooldownMismatches == 0 && prior.saveFailures == 0 && priorProof.completed && priorProof.restored && priorProof.existingSavesUnchanged && priorProof.objectsDestroyed && priorProof.copyMatched && priorProof.earnedBaselineMatched && priorProof.sourceUnchanged && priorProof.accessCacheRestored && Path.GetFileName(priorProof.profile) == sourceName && Path.GetFileName(prior.profile) == sourceName, "actual101 completed earned/native-five-victory/five-service/source/restore evidence");
            var earnedState = JsonUtility.FromJson<PortState>(prior.reloadedStateJson); var earnedLegacy = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(proof.sourceProfile + ".chronicle.json"));
            // Coins must lie within .001 of 17080.5 and boss tokens must equal 188. The
            // chronicle's receipts must be the initial ten followed by the five new ones in that
            // order.
            Campaign103Require(prior.stages.Count(s => s.victory) == 5 && Enumerable.Range(11, 5).All(sourceResearchMask) && earnedState.playerLevel == 13 && earnedState.maxStageUnlocked == 16 && Math.Abs(earnedState.coins - 17030 - 50.5) < .001 && earnedState.bossTokens == 180 + 8 && earnedLegacy.clearedStageMask == 0x7fff && earnedLegacy.victories == 15 && earnedLegacy.victoryReceipts.SequenceEqual(prior.initialVictoryReceipts.Concat(prior.newVictoryReceipts)) && earnedLegacy.victoryReceipts.Distinct().Count() == 15 && prior.journalAfterReload.Count == 20 && family.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(priorProof.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "five legitimate native11..15 runs/GUIDs and exact earned101 six-file family");
            // The GUID name gives a new family, and the check confirms no file with that prefix is
            // already in the output directory.
            proof.profile = Path.Combine(output, "campaign103-" + Guid.NewGuid().ToString("N") + ".profile.json"); proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").Length == 0; Campaign103Require(proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
            foreach (var s in proof.sources)
            {
                var sourcePath = Path.Combine(proof.sourceDirectory, s.name); s.beforeCopySha256 = ProgressionSha256(sourcePath); Campaign103Require(s.beforeCopySha256 == s.sha256, "source hash immediately before copy/read");
                // Only family files are copied; the two report files are only hashed.
                if (s.name.StartsWith(sourceName, StringComparison.Ordinal))
                {
                    // Keeps each file's suffix on the new profile name. With overwrite false,
                    // File.Copy throws if the target already exists.
                    var copyPath = proof.profile + s.name.Substring(sourceName.Length); File.Copy(sourcePath, copyPath, false);
                    s.copiedSha256 = ProgressionSha256(copyPath); Campaign103Require(s.copiedSha256 == s.sha256, "exact byte copy before native load");
                }
            }
            // Eight sources with six matching copies means every family file was copied byte-exact
            // and the two report files were not copied.
            proof.copyMatched = proof.sources.Count == 8 && proof.sources.Count(s => s.copiedSha256 == s.sha256) == 6; Campaign103Require(proof.copyMatched, "eight protected sources/six matching copies");
            // The fixture stays disabled and gets its save path before StartJourney, so the native
            // load reads the copy, not a normal save.
            var holder = new GameObject("Isolated earned101 campaign continuation103"); var fixture = holder.AddComponent<PortGame>(); fixture.enabled = false; fixture.SavePathOverride = proof.profile;
            fixture.Notice += notices;
            Campaign103Require(fixture.StartJourney(), "native StartJourney on byte-identical earned101 copy");
            // The legacy journey is attached to the fixture before any service loads.
            var legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy;
            var journal = new PortFieldJournal(fixture); var dig = new PortExcavation(fixture); var trail = new PortFieldTrail(fixture, dig);
            // Points this app's own service fields at the fixture's instances so screens shown
            // later read the isolated copy.
            legacy.Load(); journal.Load(); dig.Load(); trail.Load(); game = fixture; legacyJourney = legacy; fieldJournal = journal; excavation = dig; fieldTrail = trail;
            // Compares normalized state JSON rather than raw JSON, and also requires all fifteen
            // stages completed with fifteen victories.
            proof.earnedBaselineMatched = PortCampaignAudit103Probe.NormalizeState(JsonUtility.ToJson(fixture.State)) == PortCampaignAudit103Probe.NormalizeState(prior.reloadedStateJson) && legacy.CompletedStages == 15 && legacy.TotalVictories == 15 && Enumerable.Range(1, 15).All(stage => legacy.HasCompletedStage(stage));
            Campaign103Require(proof.earnedBaselineMatched, "native loaded copy matches exact101 reloaded earned state/receipts");
            // Serializes both record lists through the same save type, so row order and every
            // field must match the earlier reload.
            proof.sourceJournalMatched = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && !journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() }) == JsonUtility.ToJson(new PortJournalSave { records = prior.journalAfterReload });
            Campaign103Require(proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact20 ordered source rows");
            // The copy has no excavation files, so Dig must load as Fresh and no such file may
            // exist next to the copy.
            proof.excavationSourceFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.Fresh && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
            Campaign103Require(proof.excavationSourceFresh, "native Dig102 Fresh; no Board fixture or sourcefile");
            // Shows the skill tree screen and waits one frame before the probe starts.
            ShowScreen("skillTree"); yield return null;
            var batch = new PortQaFrameCapture(output, 8, 30f); int pending = 0;
            Action<string> request = name =>
            {
                // Counting pending coroutines as well as batch.Requested keeps the cap at eight
                // even while earlier captures have not yet registered with the batch.
                Campaign103Require(batch.Requested + pending < 8, "eight milestone capture cap"); proof.milestoneRequests++;
                pending++;
                // Each capture runs as its own coroutine and decrements pending through the
                // callback when it ends.
                StartCoroutine(Campaign103CaptureRequested(output, name, fixture, legacy, batch, proof, () => pending--));
            };
            Action refresh = () => Campaign103SyncScreen(proof);
            // Unity runs the returned enumerator as a nested coroutine, so this method resumes
            // only after the probe finishes.
            yield return PortCampaignAudit103Probe.Run(fixture, legacy, journal, dig, trail, output, request, refresh);
            // The report is read back from the summary file, so the checks below apply to what was
            // written to disk.
            var reloaded = JsonUtility.FromJson<PortCampaignAudit103Probe.Report>(File.ReadAllText(summaryPath));
            Campaign103Require(reloaded != null && reloaded.completed && reloaded.sourceBaselineMatched && reloaded.eventOffSelected && reloaded.noOfflineClaim && reloaded.offlineOfferPreservedDuringCampaign && reloaded.earnedStateReloadMatched && reloaded.offlineClaimCalls == 0 && reloaded.offlineClaimActions == 0 && reloaded.checkpointSaved && reloaded.reloadMatched && reloaded.chronicleReloadMatched && reloaded.journalReloadMatched && reloaded.journalInitialReady && reloaded.journalCheckpointReady && reloaded.journalReloadReady && reloaded.journalSourceRowsPreserved && reloaded.journalCheckpointRecordsMatched && reloaded.journalOrderedReloadMatched && reloaded.journalBytesReloadMatched && reloaded.rightsReloadMatched && reloaded.excavationReloadMatched && reloaded.fieldTrailReloadMatched && reloaded.excavationInitialFresh && reloaded.excavationCheckpointFresh && reloaded.excavationReloadFresh && reloaded.apexRightReloadMatched && reloaded.apexActivationCalls == 0 && reloaded.apexPreconditionsObserved && reloaded.profileCheckpointMatchesMemory && reloaded.profileReloadMatchesMemory && reloaded.stageRightsMatched && reloaded.zeroCostPurchases == 0 && reloaded.cooldownMismatches == 0 && reloaded.saveFailures == 0 && proof.saveFailures == 0, "campaign diagnostic integrity, with goal separately reported");
            proof.goalReached = reloaded.goalReached; proof.budgetLimited = reloaded.budgetLimited; proof.outcome = reloaded.outcome;
            // Because && binds tighter than ||, this passes either when every goal condition
            // holds, including all twenty stage bits in 0xfffff, or when the run was
            // budget-limited without reaching the goal.
            Campaign103Require(reloaded.goalReached && reloaded.stageMask == 0xfffff && reloaded.stageVictories == 5 && reloaded.newVictoryReceipts.Count == 5 && reloaded.starMarshRightPreserved && reloaded.frenzyRightPreserved && reloaded.apexRightEarned && reloaded.apexRightReloadMatched || reloaded.budgetLimited && !reloaded.goalReached, "honest goal-reached or budget-limited outcome");
            // Waits up to five seconds of real time, which time scale does not affect, for
            // outstanding capture coroutines to finish.
            var drainDeadline = Time.realtimeSinceStartup + 5f; while (pending > 0 && Time.realtimeSinceStartup < drainDeadline) yield return null; Campaign103Require(pending == 0, "milestone coroutine drainage");
            proof.captureRequested = batch.Requested;
            // Every milestone request must end either as a frame or as a skipped milestone, and
            // the batch must hold exactly the frames recorded.
            Campaign103Require(reloaded.captures.Count == proof.milestoneRequests && proof.milestoneRequests == proof.frames.Count + proof.skippedMilestones.Count && batch.Requested == proof.frames.Count && batch.Requested <= 8 && string.IsNullOrEmpty(proof.captureError), "opportunistic actual capture accounting");
            // The batch is flushed only when at least one image was requested.
            if (batch.Requested > 0)
            {
                yield return batch.Flush();
                proof.captureWritten = batch.Written;
                Campaign103Require(batch.Succeeded && batch.Requested == batch.Written, "all requested actual images written");
            }
            // Repeats the earlier Fresh check after the probe, so any write of an excavation file
            // during the run fails here.
            proof.excavationFinalFresh = dig.StorageState == PortDigStorageState.Fresh && dig.CanSave && dig.CanMutateBoard && !dig.HasPendingSync && !dig.CanUseForTrail && dig.ViewSource == PortDigViewSource.Fresh && !File.Exists(proof.profile + ".excavation.json") && !File.Exists(proof.profile + ".excavation.json.bak");
            Campaign103Require(proof.excavationFinalFresh, "Dig102 Fresh through final reload with no Board write");
            proof.profileFiles = Directory.GetFiles(output, Path.GetFileName(proof.profile) + "*").ToList(); proof.journalNativeBackupMaintained = File.Exists(proof.profile + ".journal.json.bak");
            // Appending the separator before the prefix test rejects a sibling directory whose
            // name merely starts with the output path.
            proof.profileScope = proof.profileFiles.Count == 6 && proof.profileFiles.All(path =>
            {
                return Path.GetFullPath(path).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }); Campaign103Require(proof.profileScope, "only isolated profile family belongs to diagnostic"); proof.completed = true;
        }
    }
}
