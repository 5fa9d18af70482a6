// PortApp members that PortApp.BuildChoice160.cs, PortApp.CampaignAudit98.cs and PortApp.Early179Diagnostic.cs call and that were defined nowhere:
// the campaign audit 98 entry SmokeRun selects, the steps and notice observer Campaign98Routine
// drives its Campaign98Session session with, and the owned-file filter of the build choice 160 proof.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Forwards the directory to Campaign98Routine and yields its enumerator, so Unity runs
        /// that routine as a nested coroutine and this probe finishes only when the routine does.
        /// </summary>
        private IEnumerator RunCampaignAudit98Probe(string directory)
        {
            yield return Campaign98Routine(directory);
        }

        /// <summary>
        /// Static relay that hands a notice text to the given session's OnNotice, so notices go to
        /// the session passed in rather than to any state on this app.
        /// </summary>
        private static void Campaign98Notice(Campaign98Session run, string message)
        {
            run.OnNotice(message);
        }

        /// <summary>
        /// Continues a byte-identical copy of the earned91 profile family under this output with the
        /// campaign 98 diagnostic: the seven sources (summary, proof and the five family files) are
        /// hashed, the family is copied, a disabled fixture with its four services loads the copy,
        /// and PortCampaignAudit98Probe runs it; its summary decides the outcome.
        /// </summary>
        private IEnumerator Campaign98Steps(Campaign98Session run)
        {
            Campaign98Require(run.oldScreen == "welcome" && overlay == null && run.oldSelection == null && run.es != null && run.ray != null && onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
            Campaign98Require(Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f, "native startup reference canvas");
            // Records a guard hash for each normal save path before anything is disabled or
            // loaded, so the session holds the state of existing saves from before the diagnostic
            // touched anything.
            foreach (string path in Campaign98NormalSavePaths()) run.proof.guardedSaves.Add(new Campaign98SaveGuard { path = path, sha256 = ProgressionSha256(path) });
            // Disabling this MonoBehaviour stops its Update, but in Unity the running coroutine
            // continues because only deactivating the GameObject stops it.
            run.original.enabled = false; enabled = false; isolatedPolicyInput = true;
            if (desktopInput != null) desktopInput.enabled = false;
            if (run.module != null) run.module.enabled = false;
            run.es.enabled = true; run.ray.enabled = false;
            // Re-reads every toggle set above instead of trusting the assignments, so the flag is
            // true only if each input owner actually ended up in the intended state.
            run.proof.inputIsolated = !enabled && !run.original.enabled && isolatedPolicyInput && run.es.enabled && !run.ray.enabled && (run.module == null || !run.module.enabled) && (desktopInput == null || !desktopInput.enabled);
            Campaign98Require(run.proof.inputIsolated, "single-owner diagnostic/physical input isolation");
            // Waits one frame after the toggles, then forces a canvas rebuild so the layout check
            // below reads current sizes.
            yield return null;
            Canvas.ForceUpdateCanvases();
            // Unlike the earlier check, this also requires the real Screen to be exactly 1600 by
            // 900, not only the configured Width and Height.
            run.proof.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f && Screen.width == 1600 && Screen.height == 900;
            Campaign98Require(run.proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
            string[] arguments = Environment.GetCommandLineArgs();
            int sourceArgument = Array.IndexOf(arguments, "-portCampaignSource");
            // The source directory is the argument right after the flag, so the flag must be
            // present and must not be the last argument.
            Campaign98Require(sourceArgument >= 0 && sourceArgument + 1 < arguments.Length, "earned91 source directory given by -portCampaignSource");
            run.proof.sourceDirectory = Path.GetFullPath(arguments[sourceArgument + 1]);
            // Trailing slashes are trimmed and case is ignored, so "out/" and "OUT" count as the
            // same directory and cannot serve as both source and output.
            Campaign98Require(Directory.Exists(run.proof.sourceDirectory) && !string.Equals(run.output.TrimEnd('\\', '/'), run.proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned91 source directory");
            string[] profiles = Directory.GetFiles(run.proof.sourceDirectory, "fresh91-*.profile.json", SearchOption.TopDirectoryOnly);
            Campaign98Require(profiles.Length == 1, "one exact earned91 source profile prefix");
            run.proof.sourceProfile = profiles[0];
            string profileName = Path.GetFileName(run.proof.sourceProfile);
            // The pattern matches every top-level file whose name starts with the profile name,
            // and ordinal sorting keeps the order independent of culture.
            string[] family = Directory.GetFiles(run.proof.sourceDirectory, profileName + "*", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.Ordinal).ToArray();
            string[] suffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json" };
            // Because the list holds distinct paths, a count of five plus all five suffixes
            // present means exactly these files: for "fresh91-a.profile.json" they are that name
            // and that name with ".bak", ".chronicle.json", ".chronicle.json.bak" and
            // ".journal.json".
            Campaign98Require(family.Length == 5 && suffixes.All(suffix => family.Contains(run.proof.sourceProfile + suffix)), "exact five existing earned91 family files, no substituted sidecars");
            string sourceSummary = Path.Combine(run.proof.sourceDirectory, "fresh-progression91-summary.json");
            string sourceProof = Path.Combine(run.proof.sourceDirectory, "fresh-progression91-proof.json");
            // Seven sources in all: the summary and proof files first, then the five family files,
            // each hashed once here as its reference value.
            foreach (string path in new[] { sourceSummary, sourceProof }.Concat(family))
            {
                Campaign98Require(File.Exists(path), "source exists");
                run.proof.sources.Add(new Campaign98Source { name = Path.GetFileName(path), sha256 = ProgressionSha256(path) });
            }
            var prior = JsonUtility.FromJson<PortFreshProgression91Probe.Report>(File.ReadAllText(sourceSummary));
            var priorProof = JsonUtility.FromJson<Campaign98PriorProof>(File.ReadAllText(sourceProof));
            // "stageMask & 15 == 15" needs the low four bits set. The prior run must show nine
            // zero-cost purchases. The sorted file names in the prior proof must equal the sorted
            // names of the family found on disk.
            Campaign98Require(prior != null && priorProof != null && prior.completed && prior.startedFresh && prior.goalReached && !prior.budgetLimited && (prior.stageMask & 15) == 15 && prior.checkpointSaved && prior.reloadMatched && prior.chronicleReloadMatched && prior.journalReloadMatched && prior.excavationReloadMatched && prior.fieldTrailReloadMatched && prior.stageRightsMatched && prior.zeroCostPurchases == 9 && prior.cooldownMismatches == 0 && prior.saveFailures == 0 && priorProof.completed && priorProof.restored && priorProof.existingSavesUnchanged && priorProof.objectsDestroyed && Path.GetFileName(priorProof.profile) == profileName && Path.GetFileName(prior.profile) == profileName && priorProof.profileFiles.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).SequenceEqual(family.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal)), "actual91 completed earned/nine-free-sword/five-service/restore evidence and exact five-file family");
            // The "N" format gives 32 hex digits without hyphens, so each run names its own copy
            // family.
            run.proof.profile = Path.Combine(run.output, "campaign98-" + Guid.NewGuid().ToString("N") + ".profile.json");
            // Checks that no file in the output already starts with the new profile name, because
            // the copy must not overlap existing files.
            run.proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(run.output, Path.GetFileName(run.proof.profile) + "*").Length == 0;
            Campaign98Require(run.proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
            foreach (Campaign98Source source in run.proof.sources)
            {
                string path = Path.Combine(run.proof.sourceDirectory, source.name);
                source.beforeCopySha256 = ProgressionSha256(path);
                Campaign98Require(source.beforeCopySha256 == source.sha256, "source hash immediately before copy/read");
                // The summary and proof files do not start with the profile name, so they are only
                // re-hashed here and never copied.
                if (!source.name.StartsWith(profileName, StringComparison.Ordinal)) continue;
                // Keeps the source's suffix after the profile name: "fresh91-a.profile.json.bak"
                // becomes "campaign98-<guid>.profile.json.bak".
                string copy = run.proof.profile + source.name.Substring(profileName.Length);
                // With overwrite set to false, File.Copy throws if the target already exists
                // instead of replacing it.
                File.Copy(path, copy, false);
                source.copiedSha256 = ProgressionSha256(copy);
                Campaign98Require(source.copiedSha256 == source.sha256, "exact byte copy before native load");
            }
            // Seven sources are two reports plus five family files, and only the five family files
            // receive copies whose hashes can match.
            run.proof.copyMatched = run.proof.sources.Count == 7 && run.proof.sources.Count(source => source.copiedSha256 == source.sha256) == 5;
            Campaign98Require(run.proof.copyMatched, "seven protected sources/five matching copies");
            run.holder = new GameObject("Isolated earned91 campaign continuation98");
            run.fixture = run.holder.AddComponent<PortGame>();
            // The fixture is disabled so its own Update does not run, and its save path is pointed
            // at the copy so loads and saves stay off the source files.
            run.fixture.enabled = false;
            run.fixture.SavePathOverride = run.proof.profile;
            // Subscribes the session's notice handler so fixture notices reach the session during
            // the run.
            run.fixture.Notice += run.notices;
            Campaign98Require(run.fixture.StartJourney(), "native StartJourney on byte-identical earned91 copy");
            run.legacy = new PortLegacyJourney(run.fixture, null);
            run.fixture.LegacyJourney = run.legacy;
            run.journal = new PortFieldJournal(run.fixture);
            run.dig = new PortExcavation(run.fixture);
            run.trail = new PortFieldTrail(run.fixture, run.dig);
            // Each service is created on the fixture and then loaded from the copied files, with
            // the field trail sharing the same excavation instance.
            run.legacy.Load(); run.journal.Load(); run.dig.Load(); run.trail.Load();
            // Points this app's own service fields at the isolated fixture, so the screens shown
            // next work on the copy.
            game = run.fixture; legacyJourney = run.legacy; fieldJournal = run.journal; excavation = run.dig; fieldTrail = run.trail;
            // Both state JSON strings are normalized before comparison. The loaded legacy journey
            // must also report four completed stages, four victories and stages 1 through 4 each
            // marked complete.
            run.proof.earnedBaselineMatched = PortCampaignAudit98Probe.NormalizeState(JsonUtility.ToJson(run.fixture.State)) == PortCampaignAudit98Probe.NormalizeState(prior.reloadedStateJson) && run.legacy.CompletedStages == 4 && run.legacy.TotalVictories == 4 && Enumerable.Range(1, 4).All(run.HasCompletedStage);
            Campaign98Require(run.proof.earnedBaselineMatched, "native loaded copy matches exact91 reloaded earned state/receipts");
            ShowScreen("skillTree");
            yield return null;
            // Allows at most eight captures in the batch, which the accounting check below
            // enforces.
            run.batch = new PortQaFrameCapture(run.output, 8, 30f);
            // The probe receives the session's capture and screen-sync callbacks, so milestones it
            // hits can request frames and change screens through this app.
            yield return PortCampaignAudit98Probe.Run(run.fixture, run.legacy, run.journal, run.dig, run.trail, run.output, run.RequestCapture, run.SyncScreen);
            var report = JsonUtility.FromJson<PortCampaignAudit98Probe.Report>(File.ReadAllText(run.summaryPath));
            // Unlike the prior run, which required nine zero-cost purchases, this continuation
            // must report none. The session's own save failures must also be zero.
            Campaign98Require(report != null && report.completed && report.sourceBaselineMatched && report.eventOffSelected && report.noOfflineClaim && report.offlineOfferPreservedDuringCampaign && report.earnedStateReloadMatched && report.offlineClaimCalls == 0 && report.offlineClaimActions == 0 && report.checkpointSaved && report.reloadMatched && report.chronicleReloadMatched && report.journalReloadMatched && report.excavationReloadMatched && report.fieldTrailReloadMatched && report.stageRightsMatched && report.frameOwnershipMatched && report.frontierOrderMatched && report.nativeVictoryReceiptsMatched && report.zeroCostPurchases == 0 && report.cooldownMismatches == 0 && report.saveFailures == 0 && run.proof.saveFailures == 0, "campaign diagnostic integrity, with goal separately reported");
            run.proof.goalReached = report.goalReached; run.proof.budgetLimited = report.budgetLimited; run.proof.outcome = report.outcome;
            // "&&" binds tighter than "||": either the goal is reached with all ten low mask bits
            // (1023), six stage victories and six new receipts, or the run is budget-limited
            // without reaching the goal.
            Campaign98Require(report.goalReached && report.stageMask == 1023 && report.stageVictories == 6 && report.newVictoryReceipts.Count == 6 || report.budgetLimited && !report.goalReached, "honest goal-reached or budget-limited outcome");
            // Gives pending milestone coroutines at most five seconds of real time, unaffected by
            // timeScale, to finish.
            float deadline = Time.realtimeSinceStartup + 5f;
            while (run.pending > 0 && Time.realtimeSinceStartup < deadline) yield return null;
            Campaign98Require(run.pending == 0, "milestone coroutine drainage");
            run.proof.captureRequested = run.batch.Requested;
            // Each milestone request must end as either a written frame or a skipped milestone,
            // the probe's capture list must match the request count, and frames requested must
            // stay within the batch limit of eight.
            Campaign98Require(report.captures.Count == run.proof.milestoneRequests && run.proof.milestoneRequests == run.proof.frames.Count + run.proof.skippedMilestones.Count && run.batch.Requested == run.proof.frames.Count && run.batch.Requested <= 8 && string.IsNullOrEmpty(run.proof.captureError), "opportunistic actual capture accounting");
            // Flushes only when something was requested, so a run without captures writes no
            // images.
            if (run.batch.Requested > 0)
            {
                yield return run.batch.Flush();
                run.proof.captureWritten = run.batch.Written;
                Campaign98Require(run.batch.Succeeded && run.batch.Requested == run.batch.Written, "all requested actual images written");
            }
            run.proof.profileFiles = Directory.GetFiles(run.output, Path.GetFileName(run.proof.profile) + "*").ToList();
            // The copy family must still be exactly five files, all inside the output directory,
            // after the probe's saves.
            run.proof.profileScope = run.proof.profileFiles.Count == 5 && run.proof.profileFiles.All(run.IsInOutput);
            Campaign98Require(run.proof.profileScope, "only isolated profile family belongs to diagnostic");
            run.proof.completed = true;
        }

        /// <summary>
        /// The build choice 160 run owns the files of its own profile family in the output, the
        /// ones named after "build160-".
        /// </summary>
        private static bool IsBuild160OwnedFile(string path)
        {
            // Only the file name is tested, and the ordinal comparison is case-sensitive:
            // "out/build160-a.profile.json" matches, "Build160-a.profile.json" does not.
            return Path.GetFileName(path).StartsWith("build160-", StringComparison.Ordinal);
        }
    }
}
