/*
 * Continues an earned campaign profile in isolation and proves the result, as a coroutine that
 * must run from a clean Welcome screen at the 1600x900 reference size. It hashes the normal saves,
 * gives input to one diagnostic owner, and validates a six-file source profile family plus its
 * summary and proof reports. It then byte-copies the family to a fresh GUID-named profile and
 * loads it into a hidden PortGame with chronicle, journal, excavation and trail. Next it runs the
 * nested probe and checks its report, capture accounting and the output family. Each stage writes
 * into proof and gates the next through Campaign107Require.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour
{
    private sealed partial class Campaign107Session {
        public IEnumerator RunCampaign107()
        {
            PortApp.Campaign107Require(this.oldScreen == "welcome" && this.app.overlay == null && this.oldSelection == null && this.es != null && this.ray != null && this.app.onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
            PortApp.Campaign107Require(Mathf.Abs(this.app.Width - 1600f) < 1f && Mathf.Abs(this.app.Height - 900f) < 1f, "native startup reference canvas");
            // Each normal save path is hashed before anything runs, so a later comparison can show
            // that the audit left them untouched.
            foreach (string item in PortApp.Campaign107NormalSavePaths())
                this.proof.guardedSaves.Add(new Campaign107SaveGuard { path = item, sha256 = PortApp.ProgressionSha256(item) });
            // Turns off the original game, this app and any desktop or standalone input module,
            // and keeps the EventSystem on with the raycaster off, so UI clicks cannot reach the
            // screens while the diagnostic drives them.
            this.original.enabled = false;
            this.app.enabled = false;
            this.app.isolatedPolicyInput = true;
            if (this.app.desktopInput != null)
                this.app.desktopInput.enabled = false;
            if (this.module != null)
                this.module.enabled = false;
            this.es.enabled = true;
            this.ray.enabled = false;
            this.proof.inputIsolated = !this.app.enabled && !this.original.enabled && this.app.isolatedPolicyInput && this.es.enabled && !this.ray.enabled && (this.module == null || !this.module.enabled) && (this.app.desktopInput == null || !this.app.desktopInput.enabled);
            PortApp.Campaign107Require(this.proof.inputIsolated, "single-owner diagnostic/physical input isolation");
            // Waits one frame before forcing a canvas rebuild, so the size checks below read
            // settled layout values rather than those from the frame in which input was switched.
            yield return null;
            Canvas.ForceUpdateCanvases();
            this.proof.referenceLayoutReady = (Mathf.Abs(this.app.Width - 1600f) < 1f && Mathf.Abs(this.app.Height - 900f) < 1f && Screen.width == 1600 && Screen.height == 900);
            PortApp.Campaign107Require(this.proof.referenceLayoutReady, "configured native1600x900 and1107x656 arena");
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            int num2 = Array.IndexOf<string>(commandLineArgs, "-portCampaignSource");
            // The "-portCampaignSource" flag is used only when a value follows it; otherwise the
            // source is the sibling folder "PortRuntime104Campaign900" next to output. For
            // example, args ending in "-portCampaignSource" alone fall back to the sibling path.
            this.proof.sourceDirectory = Path.GetFullPath(num2 >= 0 && num2 + 1 < commandLineArgs.Length ? commandLineArgs[num2 + 1] : Path.Combine(Path.GetDirectoryName(this.output), "PortRuntime104Campaign900"));
            // Trailing slashes are trimmed and case is ignored, so "C:\out\" and "c:\OUT" count as
            // the same directory and are rejected as a source.
            PortApp.Campaign107Require(Directory.Exists(this.proof.sourceDirectory) && !string.Equals(this.output.TrimEnd('\\', '/'), this.proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned104 source directory");
            string[] files = Directory.GetFiles(this.proof.sourceDirectory, "campaign104-*.profile.json");
            PortApp.Campaign107Require(files.Length == 1, "one exact earned104 source profile prefix");
            this.proof.sourceProfile = files[0];
            string fileName = Path.GetFileName(this.proof.sourceProfile);
            // Collects every file whose name starts with the profile name, ordinally sorted.
            // Directory.GetFiles returns full paths, which is why the suffix test below compares
            // against sourceProfile + suffix.
            string[] source104 = Directory.GetFiles(this.proof.sourceDirectory, fileName + "*").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            string[] strArray = new string[] {
            "",
            ".bak",
            ".chronicle.json",
            ".chronicle.json.bak",
            ".journal.json",
            ".journal.json.bak" };
            // Requires exactly six files, one per suffix including the bare profile, so an extra
            // or renamed sidecar fails the count.
            PortApp.Campaign107Require(source104.Length == 6 && strArray.All(suffix => source104.Contains(this.proof.sourceProfile + suffix)), "exact six existing earned104 family files, no substituted sidecars");
            string path = Path.Combine(this.proof.sourceDirectory, "campaign-audit104-summary.json");
            string path2 = Path.Combine(this.proof.sourceDirectory, "campaign-audit104-proof.json");
            // The summary and proof reports go in first, then the six family files, giving the
            // eight sources that the copy check later counts.
            foreach (string str in new string[2] { path, path2 }.Concat(source104))
            {
                PortApp.Campaign107Require(File.Exists(str), "source exists");
                this.proof.sources.Add(new Campaign107Source { name = Path.GetFileName(str), sha256 = PortApp.ProgressionSha256(str) });
            }
            Campaign107PriorProof source107;
            PortCampaignAudit104Probe.Report report = JsonUtility.FromJson<PortCampaignAudit104Probe.Report>(File.ReadAllText(path));
            source107 = JsonUtility.FromJson<Campaign107PriorProof>(File.ReadAllText(path2));
            // Accepts only a completed 104 run that moved the stage mask from 32767, the low
            // fifteen bits, to 1048575, the low twenty bits, with five distinct "N"-format GUID
            // receipts and every reload flag set. The prior proof must name the same profile file.
            PortApp.Campaign107Require(report != null && source107 != null && report.completed && report.sourceBaselineMatched && report.goalReached && !report.budgetLimited && report.version == 104 && report.initialStageMask == 32767 && report.finalStageMask == 1048575 && report.stageMask == 1048575 && report.stageVictories == 5 && report.newVictoryReceipts.Count == 5 && report.initialVictoryReceipts.Count == 15 && report.newVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out Guid _)) && report.newVictoryReceipts.Distinct().Count() == 5 && report.reloadMatched && report.chronicleReloadMatched && report.journalReloadMatched && report.excavationReloadMatched && report.fieldTrailReloadMatched && report.stageRightsMatched && report.frameOwnershipMatched && report.frontierOrderMatched && report.nativeVictoryReceiptsMatched && report.zeroCostPurchases == 0 && report.cooldownMismatches == 0 && report.saveFailures == 0 && source107.completed && source107.restored && source107.existingSavesUnchanged && source107.objectsDestroyed && source107.copyMatched && source107.earnedBaselineMatched && source107.sourceUnchanged && source107.accessCacheRestored && Path.GetFileName(source107.profile) == fileName && Path.GetFileName(report.profile) == fileName, "actual104 completed earned/native-five-victory/five-service/source/restore evidence");
            PortState portState = JsonUtility.FromJson<PortState>(report.reloadedStateJson);
            PortLegacyJourneySave legacyJourneySave = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(this.proof.sourceProfile + ".chronicle.json"));
            // Stages 16..20 must each have exactly one victory row whose end mask holds its own
            // bit. For stage 16 that bit is 1 << 15 = 32768, outside the initial 32767 mask. The
            // chronicle receipts must equal the fifteen initial receipts followed by the five new
            // ones, in order.
            PortApp.Campaign107Require(report.stages.Count(s => s.victory) == 5 && Enumerable.Range(16, 5).All(stage => report.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & 1 << stage - 1) != 0 && report.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1) && portState.playerLevel == 14 && portState.maxStageUnlocked == 21 && Math.Abs(portState.coins - 17818.5) < 0.001 && portState.bossTokens == 308.0 && legacyJourneySave.clearedStageMask == 1048575 && legacyJourneySave.victories == 20 && legacyJourneySave.victoryReceipts.SequenceEqual(report.initialVictoryReceipts.Concat(report.newVictoryReceipts)) && legacyJourneySave.victoryReceipts.Distinct().Count() == 20 && report.journalAfterReload.Count == 25 && source107.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(source104.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "five legitimate native16..20 runs/GUIDs and exact earned104 six-file family");
            this.proof.profile = Path.Combine(this.output, "campaign107-" + Guid.NewGuid().ToString("N") + ".profile.json");
            // Any existing file sharing the new GUID prefix would mix with the copy, so an empty
            // match is required before copying.
            this.proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(this.output, Path.GetFileName(this.proof.profile) + "*").Length == 0;
            PortApp.Campaign107Require(this.proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
            foreach (Campaign107Source campaign107Source in this.proof.sources)
            {
                string path3 = Path.Combine(this.proof.sourceDirectory, campaign107Source.name);
                campaign107Source.beforeCopySha256 = PortApp.ProgressionSha256(path3);
                // Re-hashes each source right before use, so a change between listing and copying
                // is caught.
                PortApp.Campaign107Require(campaign107Source.beforeCopySha256 == campaign107Source.sha256, "source hash immediately before copy/read");
                // Only family files are copied; the summary and proof reports stay uncopied with
                // copiedSha256 unset, which is why the later check expects six matches out of
                // eight.
                if (campaign107Source.name.StartsWith(fileName, StringComparison.Ordinal))
                {
                    // Keeps the source suffix on the new name. For example,
                    // "<source>.journal.json.bak" becomes proof.profile + ".journal.json.bak".
                    string path4 = this.proof.profile + campaign107Source.name.Substring(fileName.Length);
                    // Passing false makes File.Copy throw instead of overwriting an existing
                    // target.
                    File.Copy(path3, path4, false);
                    campaign107Source.copiedSha256 = PortApp.ProgressionSha256(path4);
                    PortApp.Campaign107Require(campaign107Source.copiedSha256 == campaign107Source.sha256, "exact byte copy before native load");
                }
            }
            this.proof.copyMatched = this.proof.sources.Count == 8 && this.proof.sources.Count(s => s.copiedSha256 == s.sha256) == 6;
            PortApp.Campaign107Require(this.proof.copyMatched, "eight protected sources/six matching copies");
            this.holder = new GameObject("Isolated earned104 campaign continuation107");
            this.fixture = this.holder.AddComponent<PortGame>();
            // The fixture stays disabled and is pointed at the copied profile through
            // SavePathOverride before StartJourney, so its loads and saves touch only the copy.
            this.fixture.enabled = false;
            this.fixture.SavePathOverride = this.proof.profile;
            this.fixture.Notice += this.notices;
            // currentOperation names the step in progress, so a failing requirement is recorded
            // against the exact load or run that was underway.
            this.proof.currentOperation = "Host.StartJourney/initial";
            PortApp.Campaign107Require(this.fixture.StartJourney(), "native StartJourney on byte-identical earned104 copy");
            this.legacy = new PortLegacyJourney(this.fixture, null);
            this.fixture.LegacyJourney = this.legacy;
            this.journal = new PortFieldJournal(this.fixture);
            this.dig = new PortExcavation(this.fixture);
            // The trail is built on the excavation instance, so dig must exist before trail is
            // constructed.
            this.trail = new PortFieldTrail(this.fixture, this.dig);
            this.proof.currentOperation = "Host.Chronicle.Load/initial";
            // Loads run in order chronicle, journal, dig and trail, after the legacy journey has
            // been attached to the fixture.
            this.legacy.Load();
            this.proof.currentOperation = "Host.Journal.Load/initial";
            this.journal.Load();
            this.proof.currentOperation = "Host.Dig.Load/initial";
            this.dig.Load();
            this.proof.currentOperation = "Host.FieldTrail.Load/initial";
            this.trail.Load();
            // Points the app's screens at the isolated fixture and subsystems, so the views
            // rendered during the run show the copied profile.
            this.app.game = this.fixture;
            this.app.legacyJourney = this.legacy;
            this.app.fieldJournal = this.journal;
            this.app.excavation = this.dig;
            this.app.fieldTrail = this.trail;
            // Both state strings pass through NormalizeState before comparison, and all twenty
            // stages must be completed in the loaded chronicle.
            this.proof.earnedBaselineMatched = PortCampaignAudit107Probe.NormalizeState(JsonUtility.ToJson(this.fixture.State)) == PortCampaignAudit107Probe.NormalizeState(report.reloadedStateJson) && this.legacy.CompletedStages == 20 && this.legacy.TotalVictories == 20 && Enumerable.Range(1, 20).All(stage => this.legacy.HasCompletedStage(stage));
            PortApp.Campaign107Require(this.proof.earnedBaselineMatched, "native loaded copy matches exact104 reloaded earned state/receipts");
            // Records are serialized inside a PortJournalSave on both sides, so row order matters
            // as much as content.
            this.proof.sourceJournalMatched = this.journal.StorageState == PortJournalStorageState.Ready && this.journal.ViewSource == PortJournalViewSource.Primary && this.journal.HasCurrentProfileData && this.journal.CanSave && !this.journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave()
            {
                records = this.journal.Records.ToList<PortCreatureRecord>()
            }) == JsonUtility.ToJson(new PortJournalSave()
            {
                records = report.journalAfterReload
            });
            PortApp.Campaign107Require(this.proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact25 ordered source rows");
            // Excavation must start Fresh with neither an excavation file nor its backup present
            // for the copy.
            this.proof.excavationSourceFresh = this.dig.StorageState == PortDigStorageState.Fresh && this.dig.CanSave && this.dig.CanMutateBoard && !this.dig.HasPendingSync && !this.dig.CanUseForTrail && this.dig.ViewSource == PortDigViewSource.Fresh && !File.Exists(this.proof.profile + ".excavation.json") && !File.Exists(this.proof.profile + ".excavation.json.bak");
            PortApp.Campaign107Require(this.proof.excavationSourceFresh, "native Dig102 Fresh; no Board fixture or sourcefile");
            this.app.ShowScreen("skillTree");
            yield return null;
            // The capture batch writes into output with a limit of 6, which the accounting check
            // later enforces on Requested.
            this.batch = new PortQaFrameCapture(this.output, 6, 30f);
            this.proof.currentOperation = "Host.DiagnosticRun (precise native operation in summary)";
            // diagnosticOwnsFailure is set only while the nested probe coroutine runs and is
            // cleared once it returns.
            this.diagnosticOwnsFailure = true;
            // The probe is nested with yield return, so this coroutine resumes only after it
            // finishes. It calls StartMilestoneCapture for captures and SyncScreen to refresh the
            // screen.
            yield return PortCampaignAudit107Probe.Run(this.fixture, this.legacy, this.journal, this.dig, this.trail, this.output, new Action<string>(this.StartMilestoneCapture), new Action(this.SyncScreen));
            this.diagnosticOwnsFailure = false;
            this.proof.currentOperation = "Host.DiagnosticResult";
            // The probe's report is read back from summaryPath and checked for integrity,
            // independent of whether the goal was met.
            PortCampaignAudit107Probe.Report campaign107Report = JsonUtility.FromJson<PortCampaignAudit107Probe.Report>(File.ReadAllText(this.summaryPath));
            PortApp.Campaign107Require(campaign107Report != null && campaign107Report.completed && campaign107Report.sourceBaselineMatched && campaign107Report.eventOffSelected && campaign107Report.noOfflineClaim && campaign107Report.offlineOfferPreservedDuringCampaign && campaign107Report.earnedStateReloadMatched && campaign107Report.offlineClaimCalls == 0 && campaign107Report.offlineClaimActions == 0 && campaign107Report.checkpointSaved && campaign107Report.reloadMatched && campaign107Report.chronicleReloadMatched && campaign107Report.journalReloadMatched && campaign107Report.journalInitialReady && campaign107Report.journalCheckpointReady && campaign107Report.journalReloadReady && campaign107Report.journalSourceRowsPreserved && campaign107Report.journalCheckpointRecordsMatched && campaign107Report.journalOrderedReloadMatched && campaign107Report.journalBytesReloadMatched && campaign107Report.rightsReloadMatched && campaign107Report.excavationReloadMatched && campaign107Report.fieldTrailReloadMatched && campaign107Report.excavationInitialFresh && campaign107Report.excavationCheckpointFresh && campaign107Report.excavationReloadFresh && campaign107Report.apexRightReloadMatched && campaign107Report.apexIntegrityMatched && campaign107Report.journalNewBossRowsMatched && campaign107Report.trailInitialUnused && campaign107Report.trailCheckpointUnused && campaign107Report.trailReloadUnused && campaign107Report.profileCheckpointMatchesMemory && campaign107Report.profileReloadMatchesMemory && campaign107Report.stageRightsMatched && campaign107Report.zeroCostPurchases == 0 && campaign107Report.cooldownMismatches == 0 && campaign107Report.saveFailures == 0 && this.proof.saveFailures == 0 && string.IsNullOrEmpty(this.proof.noticeObserverError), "campaign diagnostic integrity, with goal separately reported");
            // The goal, budget and outcome are copied into proof before the outcome check, so they
            // are recorded even when that check rejects them.
            this.proof.goalReached = campaign107Report.goalReached;
            this.proof.budgetLimited = campaign107Report.budgetLimited;
            this.proof.outcome = campaign107Report.outcome;
            // Because && binds tighter than ||, this accepts either a full goal with stage mask
            // 33554431, the low twenty-five bits, and 25 stages, or a run that was budget-limited
            // without reaching the goal.
            PortApp.Campaign107Require(campaign107Report.goalReached && campaign107Report.stageMask == 33554431 && campaign107Report.stageVictories == 5 && campaign107Report.newVictoryReceipts.Count == 5 && campaign107Report.starMarshRightPreserved && campaign107Report.frenzyRightPreserved && campaign107Report.apexRightPreserved && campaign107Report.apexRightReloadMatched && campaign107Report.dawnRightEarned && campaign107Report.dawnRightReloadMatched && campaign107Report.finalCompletedChapters == 5 && campaign107Report.finalCompletedStages == 25 && campaign107Report.finalMaxStageUnlocked == 25 && campaign107Report.finalChapterMask == 31 && campaign107Report.chapterMaskReloadMatched || campaign107Report.budgetLimited && !campaign107Report.goalReached, "honest goal-reached or budget-limited outcome");
            // Waits at most five seconds on the real-time clock, which is unaffected by timeScale,
            // for milestone capture coroutines to bring pending back to zero.
            float waitUntil = Time.realtimeSinceStartup + 5f;
            while (this.pending > 0 && Time.realtimeSinceStartup < waitUntil)
                yield return null;
            PortApp.Campaign107Require(this.pending == 0, "milestone coroutine drainage");
            this.proof.captureRequested = this.batch.Requested;
            // Every milestone request must end up either as a frame or as a skipped entry, and
            // each requested image must correspond to one recorded frame.
            PortApp.Campaign107Require(campaign107Report.captures.Count == this.proof.milestoneRequests && this.proof.milestoneRequests == this.proof.frames.Count + this.proof.skippedMilestones.Count && this.batch.Requested == this.proof.frames.Count && this.batch.Requested <= 6 && string.IsNullOrEmpty(this.proof.captureError), "opportunistic actual capture accounting");
            // Flush runs only when something was requested; with zero requests captureWritten
            // keeps its earlier value.
            if (this.batch.Requested > 0)
            {
                yield return this.batch.Flush();
                this.proof.captureWritten = this.batch.Written;
                PortApp.Campaign107Require(this.batch.Succeeded && this.batch.Requested == this.batch.Written, "all requested actual images written");
            }
            // Excavation must still be Fresh with no excavation files after the whole run, showing
            // that the campaign never wrote the Board.
            this.proof.excavationFinalFresh = this.dig.StorageState == PortDigStorageState.Fresh && this.dig.CanSave && this.dig.CanMutateBoard && !this.dig.HasPendingSync && !this.dig.CanUseForTrail && this.dig.ViewSource == PortDigViewSource.Fresh && !File.Exists(this.proof.profile + ".excavation.json") && !File.Exists(this.proof.profile + ".excavation.json.bak");
            PortApp.Campaign107Require(this.proof.excavationFinalFresh, "Dig102 Fresh through final reload with no Board write");
            this.proof.profileFiles = Directory.GetFiles(this.output, Path.GetFileName(this.proof.profile) + "*").ToList<string>();
            this.proof.journalNativeBackupMaintained = File.Exists(this.proof.profile + ".journal.json.bak");
            // Appending the separator to output stops a sibling folder such as "output2" from
            // passing the prefix test. Exactly six family files are allowed.
            this.proof.profileScope = this.proof.profileFiles.Count == 6 && this.proof.profileFiles.All(file => Path.GetFullPath(file).StartsWith(this.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            PortApp.Campaign107Require(this.proof.profileScope, "only isolated profile family belongs to diagnostic");
            // completed is set only after the last requirement line has run.
            this.proof.completed = true;
        }
    }

    /// <summary>
    /// Holds a snapshot of the paths present after the run. A guarded save counts as unchanged only
    /// if its path is still listed and its hash still matches.
    /// </summary>
    private sealed class Campaign107SaveScope {
        public List<string> now;

        public bool IsUnchanged(PortApp.Campaign107SaveGuard file)
        {
            return this.now.Contains(file.path) && PortApp.ProgressionSha256(file.path) == file.sha256;
        }
    }

    private sealed partial class Campaign98Session {
        /// <summary>
        /// Shared record that the methods below update: save failures, milestone requests and
        /// source data.
        /// </summary>
        public Campaign98HostProof proof;

        public string oldScreen;

        public PortApp host;

        public GameObject oldSelection;

        public EventSystem es;

        public GraphicRaycaster ray;

        public PortGame original;

        public StandaloneInputModule module;

        public string output;

        public GameObject holder;

        public PortGame fixture;

        public Action<string> notices;

        public PortLegacyJourney legacy;

        public PortFieldJournal journal;

        public PortExcavation dig;

        public PortFieldTrail trail;

        public PortQaFrameCapture batch;

        /// <summary>
        /// Counts capture coroutines started but not yet finished; RequestCapture increments it and
        /// FinishCapture decrements it.
        /// </summary>
        public int pending;

        public string summaryPath;

        /// <summary>
        /// Created on the first capture request and reused for every later one, so each capture
        /// coroutine signals completion through the same FinishCapture delegate.
        /// </summary>
        public Action captureDone;

        public void OnNotice(string text)
        {
            // Only notices starting exactly with "Save failed: " are counted; null text is
            // ignored.
            if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                this.proof.saveFailures++;
        }

        public bool HasCompletedStage(int stage)
        {
            return this.legacy.HasCompletedStage(stage);
        }

        public void SyncScreen()
        {
            this.host.Campaign98SyncScreen(this.proof);
        }

        public void RequestCapture(string name)
        {
            // Caps requested plus in-flight captures. For example, 5 requested and 2 pending gives
            // 7, which is allowed, while a request at a total of 8 is refused.
            PortApp.Campaign98Require(this.batch.Requested + this.pending < 8, "eight milestone capture cap");
            // Both counters rise before the coroutine starts, so an in-flight capture is already
            // included in the cap check above.
            this.proof.milestoneRequests++;
            this.pending++;
            this.host.StartCoroutine(this.host.Campaign98CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.captureDone ?? (this.captureDone = new Action(this.FinishCapture))));
        }

        public void FinishCapture()
        {
            this.pending--;
        }

        public bool IsInOutput(string path)
        {
            // Resolves the path to its full form and requires it to lie strictly inside output.
            // The added separator excludes output itself and sibling folders that share its
            // prefix.
            return Path.GetFullPath(path).StartsWith(this.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public bool SourceUnchanged(PortApp.Campaign98Source file)
        {
            // A source that has been deleted fails before any hashing; otherwise its current hash
            // must equal the recorded one.
            return File.Exists(Path.Combine(this.proof.sourceDirectory, file.name)) && PortApp.ProgressionSha256(Path.Combine(this.proof.sourceDirectory, file.name)) == file.sha256;
        }

        public bool AccessUnchanged(KeyValuePair<PortJourneyFeature, bool> entry)
        {
            bool flag;
            // An access entry counts as unchanged only if previousAccess81 has the same feature
            // key with the same value. A missing key counts as changed.
            return this.host.previousAccess81.TryGetValue(entry.Key, out flag) && flag == entry.Value;
        }
    }
}
}
