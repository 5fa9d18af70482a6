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
        private sealed partial class fv
        {
            internal sealed partial class xt : IEnumerator<object>, IEnumerator, IDisposable
            {
                bool IEnumerator.MoveNext()
                {
                    var flushed = false;
                    switch (this.jmj)
                    {
                        default:
                            return false;
                        case 0:
                            this.jmj = -1;
                            this.jmm = new AlbeTec.PortApp.fw();
                            this.jmm.dge = this.jml;
                            // The run only starts from an idle Welcome screen, with no overlay,
                            // selection, onboarding lease or altered time scale. This keeps
                            // leftover UI state out of the baseline.
                            AlbeTec.PortApp.Campaign101Require(this.jml.oldScreen == "welcome" && this.jml.dft.overlay == null && this.jml.oldSelection == null && this.jml.es != null && this.jml.ray != null && this.jml.dft.onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
                            AlbeTec.PortApp.Campaign101Require(Mathf.Abs(this.jml.dft.Width - 1600f) < 1f && Mathf.Abs(this.jml.dft.Height - 900f) < 1f, "native startup reference canvas");
                            foreach (var p in AlbeTec.PortApp.Campaign101NormalSavePaths())
                            {
                                // Hashes of the player's normal saves are recorded before anything
                                // runs, so they can be compared afterwards to show they were left
                                // untouched.
                                this.jml.proof.guardedSaves.Add(new AlbeTec.PortApp.Campaign101SaveGuard
                                {
                                    path = p,
                                    sha256 = AlbeTec.PortApp.ProgressionSha256(p)
                                });
                            }
                            // The real game and all physical input paths are disabled, so only the
                            // diagnostic drives the fixture. The EventSystem stays enabled while
                            // the raycaster is turned off.
                            this.jml.original.enabled = false;
                            this.jml.dft.enabled = false;
                            this.jml.dft.isolatedPolicyInput = true;
                            if (this.jml.dft.desktopInput != null)
                                this.jml.dft.desktopInput.enabled = false;
                            if (this.jml.module != null)
                                this.jml.module.enabled = false;
                            this.jml.es.enabled = true;
                            this.jml.ray.enabled = false;
                            // The isolation is re-derived from the live flags instead of assumed.
                            // Any component that failed to disable makes the requirement below
                            // throw.
                            this.jml.proof.inputIsolated = !this.jml.dft.enabled && !this.jml.original.enabled && this.jml.dft.isolatedPolicyInput && this.jml.es.enabled && !this.jml.ray.enabled && (this.jml.module == null || !this.jml.module.enabled) && (this.jml.dft.desktopInput == null || !this.jml.dft.desktopInput.enabled);
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.inputIsolated, "single-owner diagnostic/physical input isolation");
                            this.jmk = null;
                            // Yield one frame so the disabled components and the canvas settle
                            // before the layout is measured.
                            this.jmj = 1;
                            return true;
                        case 1:
                            this.jmj = -1;
                            UnityEngine.Canvas.ForceUpdateCanvases();
                            // Both the canvas reference size and the actual screen must be
                            // 1600x900 within the checked tolerance.
                            this.jml.proof.referenceLayoutReady = Mathf.Abs(this.jml.dft.Width - 1600f) < 1f && Mathf.Abs(this.jml.dft.Height - 900f) < 1f && (Screen.width == 1600) && (Screen.height == 900);
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.referenceLayoutReady, "configured native1600x900 and1104x656 arena");
                            var arguments101 = Environment.GetCommandLineArgs();
                            var sourceArgument = Array.IndexOf(arguments101, "-portCampaignSource");
                            // "-portCampaignSource <dir>" overrides the default. The default is a
                            // sibling folder of the output directory. A flag given without a
                            // following value falls back to the default.
                            this.jml.proof.sourceDirectory = Path.GetFullPath(sourceArgument >= 0 && sourceArgument + 1 < arguments101.Length ? arguments101[sourceArgument + 1] : Path.Combine(Path.GetDirectoryName(this.jml.output), "PortRuntime98Campaign900"));
                            // The source folder must exist and must not be the output folder. The
                            // comparison ignores trailing separators and letter case, so the same
                            // folder written two ways still counts as identical.
                            AlbeTec.PortApp.Campaign101Require(Directory.Exists(this.jml.proof.sourceDirectory) && !string.Equals(this.jml.output.TrimEnd('\\', '/'), this.jml.proof.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct existing earned98 source directory");
                            var sourceProfiles = Directory.GetFiles(this.jml.proof.sourceDirectory, "campaign98-*.profile.json", SearchOption.TopDirectoryOnly);
                            // Exactly one earned98 profile is allowed. With zero or several, there
                            // is no single source to continue from.
                            AlbeTec.PortApp.Campaign101Require(sourceProfiles.Length == 1, "one exact earned98 source profile prefix");
                            this.jml.proof.sourceProfile = sourceProfiles[0];
                            var sourceProfileName = Path.GetFileName(this.jml.proof.sourceProfile);
                            // Sorting the family ordinally makes the list deterministic. It is
                            // compared later against the prior proof's file list, which is sorted
                            // the same way.
                            this.jmm.family = Directory.GetFiles(this.jml.proof.sourceDirectory, sourceProfileName + "*", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.Ordinal).ToArray();
                            string[]
                            suffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json" };
                            // Exactly five files must match the prefix, and each expected suffix
                            // must be present. Any extra or renamed sidecar fails the run.
                            AlbeTec.PortApp.Campaign101Require(this.jmm.family.Length == 5 && suffixes.All(this.jmm.dgf), "exact five existing earned98 family files, no substituted sidecars");
                            var sourceSummary101 = Path.Combine(this.jml.proof.sourceDirectory, "campaign-audit98-summary.json");
                            var sourceProof101 = Path.Combine(this.jml.proof.sourceDirectory, "campaign-audit98-proof.json");
                            foreach (var sourcePath101 in new[]
                            {
                                sourceSummary101,
                                sourceProof101
                            }.Concat(this.jmm.family))
                            {
                                AlbeTec.PortApp.Campaign101Require(File.Exists(sourcePath101), "source exists");
                                this.jml.proof.sources.Add(new AlbeTec.PortApp.Campaign101Source
                                {
                                    name = Path.GetFileName(sourcePath101),
                                    sha256 = AlbeTec.PortApp.ProgressionSha256(sourcePath101)
                                });
                            }
                            this.jmm.prior = JsonUtility.FromJson<AlbeTec.PortCampaignAudit98Probe.Report>(File.ReadAllText(sourceSummary101));
                            var priorProof101 = JsonUtility.FromJson<AlbeTec.PortApp.Campaign101PriorProof>(File.ReadAllText(sourceProof101));
                            // The earned98 run must have completed its goal without hitting a
                            // budget limit. It must also show six new, distinct, N-format GUID
                            // victory receipts on top of four initial ones, all reload and
                            // integrity checks true, and no failures. Its proof must name the same
                            // profile file.
                            AlbeTec.PortApp.Campaign101Require(this.jmm.prior != null && priorProof101 != null && this.jmm.prior.completed && this.jmm.prior.sourceBaselineMatched && this.jmm.prior.goalReached && !this.jmm.prior.budgetLimited && this.jmm.prior.initialStageMask == 15 && this.jmm.prior.finalStageMask == 1023 && this.jmm.prior.stageMask == 1023 && this.jmm.prior.stageVictories == 6 && this.jmm.prior.newVictoryReceipts.Count == 6 && this.jmm.prior.initialVictoryReceipts.Count == 4 && this.jmm.prior.newVictoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)) && this.jmm.prior.newVictoryReceipts.Distinct().Count() == 6 && this.jmm.prior.reloadMatched && this.jmm.prior.chronicleReloadMatched && this.jmm.prior.journalReloadMatched && this.jmm.prior.excavationReloadMatched && this.jmm.prior.fieldTrailReloadMatched && this.jmm.prior.stageRightsMatched && this.jmm.prior.frameOwnershipMatched && this.jmm.prior.frontierOrderMatched && this.jmm.prior.nativeVictoryReceiptsMatched && this.jmm.prior.zeroCostPurchases == 0 && this.jmm.prior.cooldownMismatches == 0 && this.jmm.prior.saveFailures == 0 && priorProof101.completed && priorProof101.restored && priorProof101.existingSavesUnchanged && priorProof101.objectsDestroyed && priorProof101.copyMatched && priorProof101.earnedBaselineMatched && priorProof101.sourceUnchanged && priorProof101.accessCacheRestored && Path.GetFileName(priorProof101.profile) == sourceProfileName && Path.GetFileName(this.jmm.prior.profile) == sourceProfileName, "actual98 completed earned/native-six-victory/five-service/source/restore evidence");
                            var priorState = JsonUtility.FromJson<PortState>(this.jmm.prior.reloadedStateJson);
                            var priorChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(this.jml.proof.sourceProfile + ".chronicle.json"));
                            // The counts must agree: 4 initial + 6 new receipts = 10 chronicle
                            // victories. Stages 5..10 must each have exactly one qualifying run,
                            // and the chronicle receipt order must equal the initial receipts
                            // followed by the new ones.
                            AlbeTec.PortApp.Campaign101Require(this.jmm.prior.stages.Count(s => s.victory) == 6 && Enumerable.Range(5, 6).All(this.jmm.dgg) && priorState.playerLevel == 12 && priorState.maxStageUnlocked == 11 && priorChronicle.clearedStageMask == 1023 && priorChronicle.victories == 10 && priorChronicle.victoryReceipts.SequenceEqual(this.jmm.prior.initialVictoryReceipts.Concat(this.jmm.prior.newVictoryReceipts)) && priorChronicle.victoryReceipts.Distinct().Count() == 10 && this.jmm.prior.journalAfterReload.Count == 15 && priorProof101.profileFiles.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(this.jmm.family.Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal)), "six legitimate native5..10 runs/GUIDs and exact earned98 five-file family");
                            this.jml.proof.profile = Path.Combine(this.jml.output, "campaign101-" + Guid.NewGuid().ToString("N") + ".profile.json");
                            // The new family name includes a fresh GUID. The check confirms that
                            // no file with this prefix exists yet, so the run can never load or
                            // overwrite an earlier run's saves.
                            this.jml.proof.newFamilyAbsentBeforeCopy = Directory.GetFiles(this.jml.output, Path.GetFileName(this.jml.proof.profile) + "*").Length == 0;
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.newFamilyAbsentBeforeCopy, "new unique copy family absent");
                            foreach (var source in this.jml.proof.sources)
                            {
                                var sourcePath = Path.Combine(this.jml.proof.sourceDirectory, source.name);
                                source.beforeCopySha256 = AlbeTec.PortApp.ProgressionSha256(sourcePath);
                                // Each source is re-hashed immediately before it is copied. This
                                // catches any change between the first hash and the copy, so the
                                // copy is known to come from the evidence that was checked.
                                AlbeTec.PortApp.Campaign101Require(source.beforeCopySha256 == source.sha256, "source hash immediately before copy/read");
                                // Only the five family files are copied. The audit summary and
                                // proof are hashed for protection but stay in the source folder.
                                if (source.name.StartsWith(sourceProfileName, StringComparison.Ordinal))
                                {
                                    // The copy keeps each source file's suffix after the earned98
                                    // profile name but takes the new unique campaign101 name.
                                    // Example: "campaign98-x.profile.json.bak" becomes "<new
                                    // profile>.bak".
                                    var destination = this.jml.proof.profile + source.name.Substring(sourceProfileName.Length);
                                    // overwrite is false, so an existing destination makes the
                                    // copy throw. That backs up the absence check made just
                                    // before.
                                    File.Copy(sourcePath, destination, false);
                                    source.copiedSha256 = AlbeTec.PortApp.ProgressionSha256(destination);
                                    AlbeTec.PortApp.Campaign101Require(source.copiedSha256 == source.sha256, "exact byte copy before native load");
                                }
                            }
                            // There are seven sources in total (summary, proof and five family
                            // files), and only the five copied ones carry a matching copied hash.
                            this.jml.proof.copyMatched = this.jml.proof.sources.Count == 7 && this.jml.proof.sources.Count(s => s.copiedSha256 == s.sha256) == 5;
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.copyMatched, "seven protected sources/five matching copies");
                            this.jml.holder = new GameObject("Isolated earned98 campaign continuation101");
                            this.jml.fixture = this.jml.holder.AddComponent<AlbeTec.PortGame>();
                            // The fixture stays disabled and saves only to the isolated copy, so
                            // its own Update never runs and its saves cannot reach normal save
                            // paths.
                            this.jml.fixture.enabled = false;
                            this.jml.fixture.SavePathOverride = this.jml.proof.profile;
                            this.jml.fixture.Notice += this.jml.notices;
                            AlbeTec.PortApp.Campaign101Require(this.jml.fixture.StartJourney(), "native StartJourney on byte-identical earned98 copy");
                            this.jml.legacy = new PortLegacyJourney(this.jml.fixture, null);
                            this.jml.fixture.LegacyJourney = this.jml.legacy;
                            this.jml.journal = new PortFieldJournal(this.jml.fixture);
                            this.jml.dig = new PortExcavation(this.jml.fixture);
                            this.jml.trail = new PortFieldTrail(this.jml.fixture, this.jml.dig);
                            // The sidecar services are loaded only after StartJourney has loaded
                            // the copied profile. The trail is built after dig because it takes
                            // dig as a dependency.
                            this.jml.legacy.Load();
                            this.jml.journal.Load();
                            this.jml.dig.Load();
                            this.jml.trail.Load();
                            this.jml.dft.game = this.jml.fixture;
                            this.jml.dft.legacyJourney = this.jml.legacy;
                            this.jml.dft.fieldJournal = this.jml.journal;
                            this.jml.dft.excavation = this.jml.dig;
                            this.jml.dft.fieldTrail = this.jml.trail;
                            // The loaded copy must equal the earned98 reloaded state after
                            // normalization, with all ten stages completed and ten victories.
                            this.jml.proof.earnedBaselineMatched = AlbeTec.PortCampaignAudit101Probe.NormalizeState(JsonUtility.ToJson(this.jml.fixture.State)) == AlbeTec.PortCampaignAudit101Probe.NormalizeState(this.jmm.prior.reloadedStateJson) && (this.jml.legacy.CompletedStages == 10) && (this.jml.legacy.TotalVictories == 10) && Enumerable.Range(1, 10).All(stage => this.jml.legacy.HasCompletedStage(stage));
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.earnedBaselineMatched, "native loaded copy matches exact98 reloaded earned state/receipts");
                            // The journal must be clean and ready, and its rows must serialize
                            // identically to the 15 rows the earned98 run saw after reload.
                            this.jml.proof.sourceJournalMatched = this.jml.journal.StorageState == PortJournalStorageState.Ready && this.jml.journal.ViewSource == PortJournalViewSource.Primary && this.jml.journal.HasCurrentProfileData && this.jml.journal.CanSave && !this.jml.journal.HasUnsavedObservations && JsonUtility.ToJson(new PortJournalSave { records = this.jml.journal.Records.ToList() }) == JsonUtility.ToJson(new PortJournalSave { records = this.jmm.prior.journalAfterReload });
                            AlbeTec.PortApp.Campaign101Require(this.jml.proof.sourceJournalMatched, "native Journal100 Ready Primary clean exact15 ordered source rows");
                            this.jml.dft.ShowScreen("skillTree");
                            this.jmk = null;
                            this.jmj = 2;
                            return true;
                        case 2:
                            this.jmj = -1;
                            this.jml.batch = new AlbeTec.PortQaFrameCapture(this.jml.output, 8, 30f);
                            Action<string> notices = this.jml.dfz;
                            Action captureHook = this.jml.dfy;
                            this.jmk = AlbeTec.PortCampaignAudit101Probe.Run(this.jml.fixture, this.jml.legacy, this.jml.journal, this.jml.dig, this.jml.trail, this.jml.output, notices, captureHook);
                            this.jmj = 3;
                            return true;
                        case 3:
                            this.jmj = -1;
                            this.jmn = JsonUtility.FromJson<AlbeTec.PortCampaignAudit101Probe.Report>(File.ReadAllText(this.jml.summaryPath));
                            // Integrity must hold whether or not the goal is reached. The goal
                            // itself is checked separately below.
                            AlbeTec.PortApp.Campaign101Require(this.jmn != null && this.jmn.completed && this.jmn.sourceBaselineMatched && this.jmn.eventOffSelected && this.jmn.noOfflineClaim && this.jmn.offlineOfferPreservedDuringCampaign && this.jmn.earnedStateReloadMatched && (this.jmn.offlineClaimCalls == 0) && (this.jmn.offlineClaimActions == 0) && this.jmn.checkpointSaved && this.jmn.reloadMatched && this.jmn.chronicleReloadMatched && this.jmn.journalReloadMatched && this.jmn.journalInitialReady && this.jmn.journalCheckpointReady && this.jmn.journalReloadReady && this.jmn.journalSourceRowsPreserved && this.jmn.journalCheckpointRecordsMatched && this.jmn.journalOrderedReloadMatched && this.jmn.journalBytesReloadMatched && this.jmn.rightsReloadMatched && this.jmn.excavationReloadMatched && this.jmn.fieldTrailReloadMatched && this.jmn.stageRightsMatched && (this.jmn.zeroCostPurchases == 0) && (this.jmn.cooldownMismatches == 0) && (this.jmn.saveFailures == 0) && (this.jml.proof.saveFailures == 0), "campaign diagnostic integrity, with goal separately reported");
                            this.jml.proof.goalReached = this.jmn.goalReached;
                            this.jml.proof.budgetLimited = this.jmn.budgetLimited;
                            this.jml.proof.outcome = this.jmn.outcome;
                            // Either the goal is met with all 15 stage bits set (32767) and five
                            // new victories plus both rights, or the run is honestly reported as
                            // budget-limited with the goal unmet.
                            AlbeTec.PortApp.Campaign101Require(this.jmn.goalReached && (this.jmn.stageMask == 32767) && (this.jmn.stageVictories == 5) && (this.jmn.newVictoryReceipts.Count == 5) && this.jmn.starMarshRightEarned && this.jmn.frenzyRightEarned || this.jmn.budgetLimited && !this.jmn.goalReached, "honest goal-reached or budget-limited outcome");
                            this.jmo = Time.realtimeSinceStartup + 5f;
                            break;
                        case 4:
                            this.jmj = -1;
                            break;
                        case 5:
                            this.jmj = -1;
                            this.jml.proof.captureWritten = this.jml.batch.Written;
                            AlbeTec.PortApp.Campaign101Require(this.jml.batch.Succeeded && (this.jml.batch.Requested == this.jml.batch.Written), "all requested actual images written");
                            flushed = true;
                            break;
                    }

                    // State 5 sets flushed so that a completed flush goes straight to the
                    // profile-scope check and never loops back into draining or flushing a second
                    // time.
                    if (!flushed)
                    {
                        // Keep yielding null once per frame while milestone capture coroutines are
                        // still pending, but only until the five-second real-time deadline set
                        // after the campaign report is read. State 4 re-enters here, so the wait
                        // repeats without re-running any earlier step.
                        if (this.jml.pending > 0 && Time.realtimeSinceStartup < this.jmo)
                        {
                            this.jmk = null;
                            this.jmj = 4;
                            return true;
                        }
                        // Once the wait ends, pending must be zero. If the deadline passed with
                        // captures still outstanding, the run fails here rather than counting
                        // frames that were never written.
                        AlbeTec.PortApp.Campaign101Require(this.jml.pending == 0, "milestone coroutine drainage");
                        this.jml.proof.captureRequested = this.jml.batch.Requested;
                        // Every capture the probe reports must be accounted for as either a
                        // recorded frame or a skipped milestone. The batch holds exactly the
                        // recorded frames, at most eight. Example: 6 requests = 4 frames + 2
                        // skips, so the batch must hold 4.
                        AlbeTec.PortApp.Campaign101Require((this.jmn.captures.Count == this.jml.proof.milestoneRequests) && (this.jml.proof.milestoneRequests == this.jml.proof.frames.Count + this.jml.proof.skippedMilestones.Count) && (this.jml.batch.Requested == this.jml.proof.frames.Count) && (this.jml.batch.Requested <= 8) && string.IsNullOrEmpty(this.jml.proof.captureError), "opportunistic actual capture accounting");
                        // The flush is skipped entirely when no frame was requested. In that case
                        // captureWritten stays unset and the batch success check in state 5 never
                        // runs.
                        if (this.jml.batch.Requested > 0)
                        {
                            this.jmk = this.jml.batch.Flush();
                            this.jmj = 5;
                            return true;
                        }
                    }

                    this.jml.proof.profileFiles = Directory.GetFiles(this.jml.output, Path.GetFileName(this.jml.proof.profile) + "*").ToList();
                    this.jml.proof.journalNativeBackupCreated = File.Exists(this.jml.proof.profile + ".journal.json.bak");
                    // Every file in the new profile family, at least five of them, must resolve to
                    // a path inside the output folder.
                    this.jml.proof.profileScope = this.jml.proof.profileFiles.Count >= 5 && this.jml.proof.profileFiles.All(path => Path.GetFullPath(path).StartsWith(this.jml.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                    AlbeTec.PortApp.Campaign101Require(this.jml.proof.profileScope, "only isolated profile family belongs to diagnostic");
                    this.jml.proof.completed = true;
                    return false;
                }

                object IEnumerator<object>.Current
                {
                    [DebuggerHidden]
                    get
                    {
                        return this.jmk;
                    }
                }

                [DebuggerHidden]
                void IEnumerator.Reset()
                {
                    // Reset always throws, because the state machine cannot be rewound.
                    throw new NotSupportedException();
                }

                object IEnumerator.Current
                {
                    [DebuggerHidden]
                    get
                    {
                        return this.jmk;
                    }
                }
            }
        }

        private sealed class fw
        {
            public string[] family;
            public AlbeTec.PortCampaignAudit98Probe.Report prior;
            public AlbeTec.PortApp.fv dge;
            public fw()
            {
            }

            internal bool dgf(string suffix)
            {
                // Builds the full expected path from the source profile and the suffix, so a file
                // with a near-matching name does not satisfy the check.
                return this.family.Contains(this.dge.proof.sourceProfile + suffix);
            }

            internal bool dgg(int stage)
            {
                // A stage qualifies only if exactly one run for it won, spawned and killed its
                // boss, set its own bit in endMask, and stored one of the new receipts. Example:
                // stage 5 requires bit 1<<4 = 16.
                return this.prior.stages.Count(s => s.stage == stage && s.victory && s.bossSpawned && s.bossKilled && (s.endMask & (1 << (stage - 1))) != 0 && this.prior.newVictoryReceipts.Contains(s.storedVictoryReceipt)) == 1;
            }
        }

        private sealed class fz
        {
            public List<string> now;
            public fz()
            {
            }

            internal bool dgj(AlbeTec.PortApp.Campaign101SaveGuard file)
            {
                // A guarded save passes only if it still exists in the current listing and its
                // hash is unchanged.
                return this.now.Contains(file.path) && AlbeTec.PortApp.ProgressionSha256(file.path) == file.sha256;
            }
        }

        private sealed partial class ga
        {
            public AlbeTec.PortApp.Campaign103HostProof proof;
            public string oldScreen;
            public AlbeTec.PortApp dgk;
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
            public int pending;
            public string summaryPath;
            public Action dgl;
            public ga()
            {
            }

            internal void dgm(string text)
            {
                // Only notices with this exact prefix are counted as save failures.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    this.proof.saveFailures += 1;
            }

            internal IEnumerator dgn()
            {
                AlbeTec.PortApp.ga.xu xu = new AlbeTec.PortApp.ga.xu(0);
                xu.jmr = this;
                return xu;
            }

            internal bool dgo(int stage)
            {
                return this.legacy.HasCompletedStage(stage);
            }

            internal void dgp()
            {
                this.dgk.Campaign103SyncScreen(this.proof);
            }

            internal void dgq(string name)
            {
                // Requested plus still-pending captures must stay below eight before a new one is
                // added, so the batch can never exceed its cap of eight frames.
                AlbeTec.PortApp.Campaign103Require(this.batch.Requested + this.pending < 8, "eight milestone capture cap");
                this.proof.milestoneRequests += 1;
                this.pending++;
                // The completion callback is cached on first use, so every capture shares one
                // delegate that decrements pending.
                this.dgk.StartCoroutine(this.dgk.Campaign103CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.dgl ?? (this.dgl = this.dgr)));
            }

            internal void dgr()
            {
                this.pending--;
            }

            internal bool dgs(string path)
            {
                // The output path must be followed by a separator, so a sibling folder whose name
                // merely starts with the output name does not count as inside it.
                return Path.GetFullPath(path).StartsWith(this.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }

            internal bool dgt(AlbeTec.PortApp.Campaign103Source file)
            {
                return File.Exists(Path.Combine(this.proof.sourceDirectory, file.name)) && AlbeTec.PortApp.ProgressionSha256(Path.Combine(this.proof.sourceDirectory, file.name)) == file.sha256;
            }

            internal bool dgu(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool a;
                // An entry matches only if the feature was present before and its access value is
                // the same.
                return this.dgk.previousAccess81.TryGetValue(entry.Key, out a) && a == entry.Value;
            }

            internal sealed partial class xu : IEnumerator<object>, IEnumerator, IDisposable
            {
                private int jmp;
                private object jmq;
                public AlbeTec.PortApp.ga jmr;
                private AlbeTec.PortApp.gb jms;
                private AlbeTec.PortCampaignAudit103Probe.Report jmt;
                private float jmu;

                [DebuggerHidden]
                public xu(int a)
                {
                    this.jmp = a;
                }

                [DebuggerHidden]
                void IDisposable.Dispose()
                {
                }
            }
        }
    }
}
