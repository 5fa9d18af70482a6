/*
 * Drives an isolated, scripted QA pass over the Excavation board's storage rules, using a private
 * copy of a previously earned profile. It first checks a clean Welcome baseline and disables every
 * normal input path. It then reads the earned summary and proof JSON from a directory named on the
 * command line and copies the five-file profile family under a new unique name in the output
 * folder. A disabled PortGame fixture and its four services load that copy and are wired into the
 * app. Simulated clicks then walk through a normal tile, a denied tile, a future-format primary, a
 * missing backup, a manual repair, a claim with the board save denied, a retry and a full reload.
 * Each step records a flag on p and passes it to Excavation102Require, and the ten screenshots are
 * flushed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Excavation102Session
        {
            /// <summary>
            /// Steps must run in this order, because later checks compare against hashes, JSON
            /// snapshots and files left by earlier steps.
            /// </summary>
            internal IEnumerator RunExcavation102Qa()
            {
                // The run starts only from the Welcome screen with no overlay, with the event
                // system and raycaster present, and with time running at normal speed.
                bool cleanWelcome = oldScreen == "welcome"
                    && app.overlay == null && es != null && ray != null
                    && Time.timeScale == 1f;
                Excavation102Require(cleanWelcome, "clean Welcome baseline");
                // Either accepted resolution is 16:9; the layout check below expects a 1600x900
                // reference Canvas whichever one is used.
                Excavation102Require(p.width == 1600 && p.height == 900
                    || p.width == 1280 && p.height == 720,
                    "supported own QA resolutions");
                // Every input owner is switched off before the flag is computed, and the flag is
                // then rebuilt from the components' real enabled states rather than assumed.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                es.enabled = false; es.sendNavigationEvents = false;
                if (module != null) module.enabled = false;
                ray.enabled = false;
                // Null desktopInput or module counts as isolated; the event system and raycaster
                // were already required non-null at the baseline check.
                p.inputIsolated = !original.enabled && !app.enabled
                    && app.isolatedPolicyInput
                    && (app.desktopInput == null || !app.desktopInput.enabled)
                    && !es.enabled && (module == null || !module.enabled)
                    && !ray.enabled;
                Excavation102Require(p.inputIsolated,
                    "single-owner physical input isolation");
                // Records a SHA-256 for each normal save path before anything is copied or
                // written, so those files have a recorded starting hash.
                foreach (var save in Campaign98NormalSavePaths())
                    p.guardedSaves.Add(new Excavation102Guard {
                        path=save, sha256=ProgressionSha256(save)
                    });

                yield return app.TrialUiReady();
                // A tolerance of under 1 unit on both axes, e.g. 1600.4 by 899.7 passes and 1599
                // does not.
                p.referenceLayoutReady = Mathf.Abs(app.Width - 1600f) < 1f
                    && Mathf.Abs(app.Height - 900f) < 1f;
                Excavation102Require(p.referenceLayoutReady,
                    "1600x900 reference Canvas before native layout");

                var args = Environment.GetCommandLineArgs();
                // The source directory is the argument that follows the -portExcavationSource
                // switch; the switch as the last argument fails the bounds check.
                int sarg = Array.IndexOf(args, "-portExcavationSource");
                Excavation102Require(sarg >= 0 && sarg + 1 < args.Length,
                    "explicit earned98 source argument");
                p.sourceDirectory = Path.GetFullPath(args[sarg + 1]);
                // A source equal to the output folder is refused, so the copy below cannot write
                // into the evidence it reads.
                Excavation102Require(p.sourceDirectory!=output
                    && Directory.Exists(p.sourceDirectory),
                    "distinct existing source directory");
                string summaryPath = Path.Combine(p.sourceDirectory,
                    "campaign-audit98-summary.json");
                string proofPath = Path.Combine(p.sourceDirectory,
                    "campaign-audit98-proof.json");
                var summary =
                    JsonUtility.FromJson<PortCampaignAudit98Probe.Report>(
                        File.ReadAllText(summaryPath));
                var prior = JsonUtility.FromJson<Excavation102Prior>(
                    File.ReadAllText(proofPath));
                // All nine summary conditions and three proof flags must hold at once, including a
                // stage mask of 1023 and six new victory receipts.
                Excavation102Require(
                    summary.completed && summary.goalReached &&
                    !summary.budgetLimited && summary.stageMask == 1023 &&
                    summary.stageVictories == 6 &&
                    summary.newVictoryReceipts.Count == 6 &&
                    summary.saveFailures == 0 && summary.reloadMatched &&
                    prior.completed && prior.restored && prior.sourceUnchanged,
                    "actual earned98 native evidence");
                // Only the file name of the recorded profile is kept, so the profile is looked up
                // inside the given source directory whatever folder the proof recorded.
                string sourceProfile = Path.Combine(p.sourceDirectory,
                    Path.GetFileName(prior.profile));
                string[] familySuffixes = { "", ".bak", ".chronicle.json",
                    ".chronicle.json.bak", ".journal.json" };
                // The pattern matches every top-level file whose name starts with the profile
                // name. Requiring exactly five, each with one of the listed suffixes, means no
                // extra file shares that prefix.
                var family = Directory.GetFiles(p.sourceDirectory,
                    Path.GetFileName(sourceProfile) + "*",
                    SearchOption.TopDirectoryOnly);
                Excavation102Require(family.Length == 5 &&
                    familySuffixes.All(suffix =>
                        File.Exists(sourceProfile + suffix)),
                    "exact five existing earned98 family files");
                // Sources list summary, proof and the five family files, each hashed as read from
                // the source folder.
                foreach (var source in new[] { summaryPath, proofPath }
                    .Concat(family)) p.sources.Add(new Excavation102Source {
                        name=Path.GetFileName(source),
                        sha256=ProgressionSha256(source)
                    });
                // The "N" GUID format gives 32 hex digits without hyphens, so each run gets a new
                // profile name in the output folder.
                p.profile = Path.Combine(output,
                    "excavation102-" + Guid.NewGuid().ToString("N") +
                    ".profile.json");
                // Confirms no file in output already begins with the new name before any copy is
                // made.
                Excavation102Require(Directory.GetFiles(output,
                    Path.GetFileName(p.profile)+"*").Length==0,
                    "new copy family absent");
                // Only family files are copied; the suffix after the source profile name is
                // appended to the new path, e.g. a source ending ".chronicle.json.bak" becomes
                // p.profile plus ".chronicle.json.bak".
                foreach (var source in p.sources)
                    if (source.name.StartsWith(Path.GetFileName(sourceProfile),
                        StringComparison.Ordinal)) {
                        string copied = p.profile + source.name.Substring(
                            Path.GetFileName(sourceProfile).Length);
                        // Overwrite is false, so an existing target makes File.Copy throw instead
                        // of replacing it; each copy is then rehashed and must match its source.
                        File.Copy(Path.Combine(p.sourceDirectory,source.name),
                            copied, false);
                        source.copiedSha256=ProgressionSha256(copied);
                        Excavation102Require(source.copiedSha256==source.sha256,
                            "exact source copy");
                    }
                // Seven sources are summary, proof and five family files; five of them must carry
                // the profile prefix.
                p.copyMatched = p.sources.Count==7 &&
                    p.sources.Count(s => s.name.StartsWith(
                        Path.GetFileName(sourceProfile))) == 5;
                Excavation102Require(p.copyMatched,"source/copy hashes");

                // The fixture is created disabled, and its save path points at the copy, so
                // Journey saves write to the copied family rather than to the normal save paths.
                holder = new GameObject("Own excavation storage QA102");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                Excavation102Require(fixture.StartJourney(),
                    "native copied Journey start");
                // Services are built on the fixture, the trail also taking the excavation service,
                // loaded in this order, then installed on the app so the UI drives these
                // instances.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                app.game = fixture; app.legacyJourney=legacy;
                app.fieldJournal=journal; app.excavation=dig; app.fieldTrail=trail;
                // The loaded state must equal the reloaded state from the earned summary after
                // both pass through the same normalization, with all ten legacy stages complete
                // and the journal Ready.
                p.earnedBaselineMatched = PortCampaignAudit98Probe
                    .NormalizeState(JsonUtility.ToJson(fixture.State)) ==
                    PortCampaignAudit98Probe.NormalizeState(summary.reloadedStateJson)
                    && legacy.CompletedStages == 10 &&
                    journal.StorageState == PortJournalStorageState.Ready;
                Excavation102Require(p.earnedBaselineMatched &&
                    fixture.Access(PortJourneyFeature.Excavation).Available,
                    "native earned State and existing Excavation rights");
                // Snapshot of the profile before any Excavation action; it later proves nothing
                // changed before the claim and builds the expected post-claim profile.
                string originalProfileJson = JsonUtility.ToJson(fixture.State);
                string digPath = p.profile + ".excavation.json";
                string digBackup = digPath + ".bak";
                // The board and its backup live beside the profile with ".excavation.json" and
                // ".bak" suffixes; neither may exist yet and storage must report Fresh.
                Excavation102Require(dig.StorageState==PortDigStorageState.Fresh &&
                    !File.Exists(digPath) && !File.Exists(digBackup),
                    "unused earned98 Excavation family is genuinely Fresh");
                app.ShowScreen("skillTree");
                yield return app.TrialUiReady();

                // The 10 matches the ten Excavation102Capture calls below, and the final check
                // requires exactly ten requested and ten written.
                batch=new PortQaFrameCapture(output,10,30f);
                yield return app.Excavation102Capture(output,
                    "102-00-healthy-hub.png",p,batch);
                // Single throws unless exactly one active button has the text "Excavation", so a
                // missing or duplicated entry stops the run here.
                var begin=app.screenRoot.GetComponentsInChildren<Button>(false)
                    .Single(x=>x.GetComponentInChildren<Text>()!=null &&
                        x.GetComponentInChildren<Text>().text=="Excavation");
                Excavation102Click(begin,es,ray,p);
                yield return app.TrialUiReady();
                Excavation102Click(app.digBegin,es,ray,p);
                yield return app.TrialUiReady();
                // After Begin the board must be active on its first attempt, with storage Ready
                // and the primary file written.
                p.nativeBegin = dig.StorageState==PortDigStorageState.Ready &&
                    dig.State.active && dig.State.attempts==1 &&
                    File.Exists(digPath);
                Excavation102Require(p.nativeBegin,
                    "native Begin committed new Board");
                yield return app.Excavation102Capture(output,
                    "102-01-native-begin.png",p,batch);

                // The primary hash is taken before the tile click so the next check can confirm
                // the save moved the old primary into the backup.
                string digPrimaryBeforeTile=ProgressionSha256(digPath);
                int tileIndex=0;
                int energyBeforeTile=dig.State.energy;
                int foundBeforeTile=dig.State.found;
                Excavation102Click(app.digTiles[tileIndex].button,es,ray,p);
                yield return app.TrialUiReady();
                // Negative cells cost 3 energy and others 1; e.g. energy 10 on a negative cell
                // must become 7, and energy 2 clamps to 0. Found rises by one only for a positive
                // cell.
                int digEnergyCost=dig.State.cells[tileIndex]<0?3:1;
                p.normalTileCommitted=dig.State.revealed[tileIndex] &&
                    dig.State.energy==Math.Max(0,energyBeforeTile-digEnergyCost)
                    && dig.State.found==foundBeforeTile+
                        (dig.State.cells[tileIndex]>0?1:0)
                    && ProgressionSha256(digBackup)==digPrimaryBeforeTile;
                Excavation102Require(p.normalTileCommitted,
                    "ordinary native tile committed exactly once");
                // The wait is in unscaled real time, so it elapses whatever Time.timeScale is,
                // before the capture.
                yield return new WaitForSecondsRealtime(0.65f);
                yield return app.Excavation102Capture(output,
                    "102-02-normal-tile.png",p,batch);

                // Tile 1 is the one to be denied. The board object and its four arrays are kept by
                // reference to prove a failed save neither rebuilds nor replaces them.
                p.rejectedTile=1;
                var failedBoard=dig.State;
                int[] failedCells=failedBoard.cells;
                bool[] failedRevealed=failedBoard.revealed;
                bool[] failedScanned=failedBoard.scanned;
                bool[] failedMarked=failedBoard.marked;
                p.failedBoardJson=JsonUtility.ToJson(failedBoard);
                string digPrimaryBeforeReject=ProgressionSha256(digPath);
                string digBackupBeforeReject=ProgressionSha256(digBackup);
                string tileProfileBeforeReject=ProgressionSha256(p.profile);
                // Holding the primary open with FileShare.Read lets others read it but makes any
                // attempt to open it for writing fail, so the tile save must fail while it is
                // held.
                var heldTmp=new FileStream(digPath,FileMode.Open,FileAccess.Read,
                    FileShare.Read);
                try {
                    Excavation102Click(app.digTiles[p.rejectedTile].button,es,ray,p);
                    // Rollback means the board JSON and the bytes of primary, backup and profile
                    // all equal their pre-click values.
                    p.failedTileExactRollback =
                        JsonUtility.ToJson(dig.State)==p.failedBoardJson &&
                        ProgressionSha256(digPath)==digPrimaryBeforeReject &&
                        ProgressionSha256(digBackup)==digBackupBeforeReject &&
                        ProgressionSha256(p.profile)==tileProfileBeforeReject;
                    p.failedTileReferencesPreserved=ReferenceEquals(dig.State,failedBoard)
                        && dig.State.cells==failedCells
                        && dig.State.revealed==failedRevealed
                        && dig.State.scanned==failedScanned
                        && dig.State.marked==failedMarked;
                    // The denied tile stays hidden and no tile's reveal animation is playing.
                    p.noFailedReveal = !dig.State.revealed[p.rejectedTile] &&
                        app.digTiles.All(x=>!x.reveal.IsPlaying);
                    // The failure must be visible: SaveFailed state, the storage band shown and a
                    // non-empty message.
                    p.failedTileStatusVisible = dig.StorageState==
                        PortDigStorageState.SaveFailed && app.digStorageBand &&
                        app.digStorageMessage!=null &&
                        !string.IsNullOrEmpty(app.digStorageMessage.text);
                    Excavation102Require(p.failedTileExactRollback &&
                        p.failedTileReferencesPreserved && p.noFailedReveal &&
                        p.failedTileStatusVisible,
                        "native denied tile preserves every value/reference/byte and displays failure without reveal");
                    yield return app.TrialUiReady();
                    yield return app.Excavation102Capture(output,
                        "102-03-tile-rejected.png",p,batch,true);
                } finally {
                    // Disposing in finally releases the primary even if a check or capture above
                    // stops the coroutine early.
                    heldTmp.Dispose();
                }
                // Retry after the lock is released must return to Ready without revealing the
                // denied tile or touching either file.
                Excavation102Click(app.digStorageRetry,es,ray,p);
                yield return app.TrialUiReady();
                p.retriedBoardJson=JsonUtility.ToJson(dig.State);
                p.explicitRetryNoAction=dig.StorageState==PortDigStorageState.Ready &&
                    p.retriedBoardJson==p.failedBoardJson &&
                    ProgressionSha256(digPath)==digPrimaryBeforeReject &&
                    ProgressionSha256(digBackup)==digBackupBeforeReject &&
                    !dig.State.revealed[p.rejectedTile];
                Excavation102Require(p.explicitRetryNoAction,
                    "Retry only rechecks storage, never replays denied tile");
                yield return app.Excavation102Capture(output,
                    "102-04-retry-no-action.png",p,batch);
                // A fresh click on the same tile now commits; the new backup must hash equal to
                // the primary as it stood before the denied click.
                Excavation102Click(app.digTiles[p.rejectedTile].button,es,ray,p);
                yield return app.TrialUiReady();
                p.retryTileCommitted=dig.State.revealed[p.rejectedTile] &&
                    ProgressionSha256(digPath)!=digPrimaryBeforeReject;
                p.atomicBackupMatched=ProgressionSha256(digBackup)==
                    digPrimaryBeforeReject;
                Excavation102Require(p.retryTileCommitted &&
                    p.atomicBackupMatched,
                    "new explicit tile click commits once; backup equals previous Primary");
                yield return new WaitForSecondsRealtime(0.65f);
                yield return app.Excavation102Capture(output,
                    "102-05-new-tile-committed.png",p,batch);

                // Builds a complete board for the fixture's brush and stage levels; it becomes
                // both the backup to preview and, later, the repaired primary.
                var corrected=Excavation102CompleteFixture(
                    fixture.State.excavationBrushLevel,
                    fixture.State.currentStageLevel);
                string correctedJson=JsonUtility.ToJson(corrected,true);
                File.WriteAllText(digBackup,correctedJson);
                // Primary is replaced with a version 2 document carrying an unknown field while
                // the backup holds the corrected board; the reload must then report Protected.
                File.WriteAllText(digPath,"{\"version\":2,\"future102\":" +
                    "\"preserve-exactly\"}");
                p.futureBoardHash=ProgressionSha256(digPath);
                string correctedBackupHash=ProgressionSha256(digBackup);
                dig.Load(); app.RefreshExcavationUi();
                yield return app.TrialUiReady();
                p.futureProtected = dig.StorageState==
                    PortDigStorageState.Protected && !dig.CanMutateBoard &&
                    !dig.CanSave && !dig.CanUseForTrail;
                // The view falls back to the backup: same run id, six found, complete and not yet
                // rewarded.
                p.backupPreview = dig.ViewSource==
                    PortDigViewSource.BackupPreview && dig.State.runId==
                        corrected.runId && dig.State.found==6 &&
                        dig.State.complete && !dig.State.rewarded;
                p.protectedActionsBlocked = app.Excavation102ActionsBlocked();
                Excavation102Require(p.futureProtected && p.backupPreview &&
                    p.protectedActionsBlocked,
                    "future2 remains protected; complete unclaimed backup confers no actions");
                // Retry while Protected must leave both files' bytes unchanged and every action
                // blocked.
                Excavation102Click(app.digStorageRetry,es,ray,p);
                yield return app.TrialUiReady();
                p.protectedRetryNoWrite=dig.StorageState==
                    PortDigStorageState.Protected &&
                    ProgressionSha256(digPath)==p.futureBoardHash &&
                    ProgressionSha256(digBackup)==correctedBackupHash &&
                    app.Excavation102ActionsBlocked();
                Excavation102Require(p.protectedRetryNoWrite,
                    "native protected Retry preserves both exact files");
                yield return app.Excavation102Capture(output,
                    "102-06-older-backup-preview.png",p,batch,true);

                // The hold path must resolve inside output, the separator suffix stopping a
                // sibling folder with a longer name from matching, and must not already exist.
                string backupHold=Path.GetFullPath(Path.Combine(output,
                    "own-qa-excavation-backup-held.json"));
                Excavation102Require(backupHold.StartsWith(output +
                    Path.DirectorySeparatorChar.ToString(),
                    StringComparison.OrdinalIgnoreCase) && !File.Exists(backupHold),
                    "own isolated backup hold");
                // With the backup moved away only the future-format primary remains, so the view
                // source must be None and no profile data reported.
                File.Move(digBackup,backupHold);
                Excavation102Click(app.digStorageRetry,es,ray,p);
                yield return app.TrialUiReady();
                p.noDataProtected = dig.StorageState==
                    PortDigStorageState.Protected && dig.ViewSource==
                    PortDigViewSource.None && !dig.HasCurrentProfileData &&
                    ProgressionSha256(digPath)==p.futureBoardHash &&
                    app.Excavation102ActionsBlocked();
                Excavation102Require(p.noDataProtected,
                    "without backup view is unavailable, never a fake fresh 0/6");
                yield return app.Excavation102Capture(output,
                    "102-07-unavailable.png",p,batch,true);

                // Manual repair: the corrected board becomes the primary and the held backup is
                // moved back, after which Retry must accept the board as Ready from Primary.
                File.WriteAllText(digPath,correctedJson);
                File.Move(backupHold,digBackup);
                Excavation102Click(app.digStorageRetry,es,ray,p);
                yield return app.TrialUiReady();
                p.manualRepairAccepted = dig.StorageState==
                    PortDigStorageState.Ready && dig.ViewSource==
                    PortDigViewSource.Primary && dig.State.runId==corrected.runId
                    && dig.State.complete && !dig.State.rewarded &&
                    dig.CanMutateBoard;
                p.profileUnchangedBeforeClaim = PortCampaignAudit98Probe
                    .NormalizeState(originalProfileJson)==
                    PortCampaignAudit98Probe.NormalizeState(
                        JsonUtility.ToJson(fixture.State));
                Excavation102Require(p.manualRepairAccepted &&
                    p.profileUnchangedBeforeClaim,
                    "explicitly corrected own Board accepted without changing earned profile");

                // Pre-claim values are captured; a null receipt list counts as zero receipts.
                p.claimRunId=dig.State.runId;
                p.claimCoinsBefore=fixture.State.coins;
                p.claimRunesBefore=fixture.State.ancientRunes;
                p.claimEarnedBefore=fixture.State.achievementStats.totalCoinsEarned;
                p.claimReward=dig.RewardCoins;
                p.claimReceiptsBefore=fixture.State.claimedExcavations?.Count??0;
                p.claimProfileHashBefore=ProgressionSha256(p.profile);
                p.originalBoardHash=ProgressionSha256(digPath);
                string digBackupOriginalHash=ProgressionSha256(digBackup);
                // Holding the primary again denies only the board write during the claim, while
                // the profile file can still be saved.
                var heldPrimary=new FileStream(digPath,FileMode.Open,
                    FileAccess.Read,FileShare.Read);
                try {
                    Excavation102Click(app.digClaim,es,ray,p);
                    yield return app.TrialUiReady();
                    p.claimCoinsAfter=fixture.State.coins;
                    p.claimRunesAfter=fixture.State.ancientRunes;
                    p.claimEarnedAfter=
                        fixture.State.achievementStats.totalCoinsEarned;
                    p.claimReceiptsAfter=fixture.State.claimedExcavations.Count;
                    p.claimProfileHashAfter=ProgressionSha256(p.profile);
                    var savedProfile=JsonUtility.FromJson<PortState>(
                        File.ReadAllText(p.profile));
                    // The profile must have been rewritten with coins and lifetime earnings up by
                    // the reward, runes up by 1, and exactly one receipt for this run, both in
                    // memory and in the saved JSON.
                    p.claimProfileCommitted= p.claimProfileHashAfter !=
                        p.claimProfileHashBefore &&
                        p.claimCoinsAfter==p.claimCoinsBefore+p.claimReward &&
                        p.claimRunesAfter==p.claimRunesBefore+1.0 &&
                        p.claimEarnedAfter==p.claimEarnedBefore+p.claimReward &&
                        p.claimReceiptsAfter==p.claimReceiptsBefore+1 &&
                        fixture.State.claimedExcavations.Count(
                            x=>x==p.claimRunId)==1 &&
                        savedProfile.coins==p.claimCoinsAfter &&
                        savedProfile.ancientRunes==p.claimRunesAfter &&
                        savedProfile.achievementStats.totalCoinsEarned==
                            p.claimEarnedAfter &&
                        savedProfile.claimedExcavations.Count==
                            p.claimReceiptsAfter &&
                        savedProfile.claimedExcavations.Count(x=>x==p.claimRunId)==1;
                    p.claimPendingBoardJson=JsonUtility.ToJson(dig.State);
                    // The board keeps its rewarded state in memory as a pending sync, while both
                    // board files stay byte-identical to their pre-claim contents.
                    p.claimBoardPending = dig.HasPendingSync &&
                        dig.StorageState==PortDigStorageState.SyncPending &&
                        dig.State.rewarded &&
                        ProgressionSha256(digPath)==p.originalBoardHash &&
                        ProgressionSha256(digBackup)==digBackupOriginalHash;
                    p.pendingActionsBlocked = app.Excavation102ActionsBlocked() &&
                        !dig.CanMutateBoard && !dig.CanUseForTrail;
                    Excavation102Require(p.claimProfileCommitted &&
                        p.claimBoardPending && p.pendingActionsBlocked,
                        "only Board Replace denied: native profile reward saved once, visible pending Board, all actions blocked");
                    yield return app.Excavation102Capture(output,
                        "102-08-claim-profile-saved-board-pending.png",p,batch,true);
                } finally { heldPrimary.Dispose(); }

                // After release, Retry must write only the retained board: profile hash and
                // currencies stay at their claim values, and the backup now equals the pre-claim
                // primary.
                Excavation102Click(app.digStorageRetry,es,ray,p);
                yield return app.TrialUiReady();
                p.claimRetryNoDuplicate = !dig.HasPendingSync &&
                    dig.StorageState==PortDigStorageState.Ready &&
                    dig.State.rewarded &&
                    JsonUtility.ToJson(dig.State)==p.claimPendingBoardJson &&
                    ProgressionSha256(p.profile)==p.claimProfileHashAfter &&
                    ProgressionSha256(digBackup)==p.originalBoardHash &&
                    fixture.State.coins==p.claimCoinsAfter &&
                    fixture.State.ancientRunes==p.claimRunesAfter &&
                    fixture.State.achievementStats.totalCoinsEarned==
                        p.claimEarnedAfter &&
                    fixture.State.claimedExcavations.Count==p.claimReceiptsAfter;
                Excavation102Require(p.claimRetryNoDuplicate,
                    "Retry commits only retained Board projection; no second profile write or payout");
                // The expected profile is the original snapshot plus only the four claim changes;
                // matching it after normalization shows no other earned value moved.
                var expectedProfile=JsonUtility.FromJson<PortState>(originalProfileJson);
                expectedProfile.coins=p.claimCoinsAfter;
                expectedProfile.ancientRunes=p.claimRunesAfter;
                expectedProfile.achievementStats.totalCoinsEarned=p.claimEarnedAfter;
                if(expectedProfile.claimedExcavations==null)
                    expectedProfile.claimedExcavations=new List<string>();
                expectedProfile.claimedExcavations.Add(p.claimRunId);
                p.claimOnlyExpectedProfileChange = PortCampaignAudit98Probe
                    .NormalizeState(JsonUtility.ToJson(expectedProfile))==
                    PortCampaignAudit98Probe.NormalizeState(
                        JsonUtility.ToJson(fixture.State));
                var claimedModal=app.overlay.GetComponentsInChildren<Button>(false)
                    .Single(b=>b.GetComponentInChildren<Text>()!=null &&
                        b.GetComponentInChildren<Text>().text=="View Claimed");
                // The modal button is clicked before StartJourney reloads the saved profile and
                // all four services reload in their original order.
                Excavation102Click(claimedModal,es,ray,p);
                yield return app.TrialUiReady();
                Excavation102Require(fixture.StartJourney(),
                    "native saved profile reload");
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                app.ShowScreen("skillTree");
                yield return app.TrialUiReady();
                p.claimReloadBoardJson=JsonUtility.ToJson(dig.State);
                // The reload must read the board from Primary with no pending sync, identical to
                // the retained rewarded board, and keep exactly one receipt for the run.
                p.reloadMatched = dig.StorageState==PortDigStorageState.Ready &&
                    dig.ViewSource==PortDigViewSource.Primary &&
                    !dig.HasPendingSync &&
                    p.claimReloadBoardJson==p.claimPendingBoardJson &&
                    fixture.State.claimedExcavations.Count(x=>x==p.claimRunId)==1 &&
                    fixture.State.coins==p.claimCoinsAfter &&
                    fixture.State.ancientRunes==p.claimRunesAfter &&
                    fixture.State.achievementStats.totalCoinsEarned==
                        p.claimEarnedAfter &&
                    PortCampaignAudit98Probe.NormalizeState(
                        JsonUtility.ToJson(expectedProfile))==
                    PortCampaignAudit98Probe.NormalizeState(
                        JsonUtility.ToJson(fixture.State));
                Excavation102Require(p.reloadMatched &&
                    p.claimOnlyExpectedProfileChange,
                    "native all-service reload preserves claimed fixture once and every unrelated earned profile value");
                var claimedBack=app.screenRoot.GetComponentsInChildren<Button>(false)
                    .Single(b=>b.GetComponentInChildren<Text>()!=null &&
                        b.GetComponentInChildren<Text>().text=="View Claimed");
                Excavation102Click(claimedBack,es,ray,p);
                yield return app.TrialUiReady();
                yield return app.Excavation102Capture(output,
                    "102-09-claimed-reloaded.png",p,batch);
                // Back is looked up on the overlay and must be unique there.
                var back=app.overlay.GetComponentsInChildren<Button>(false)
                    .Single(b=>b.GetComponentInChildren<Text>()!=null &&
                        b.GetComponentInChildren<Text>().text=="Back");
                Excavation102Click(back,es,ray,p);
                // Combat stays off because fixture and app are disabled, no combat flags are set
                // and no Core ticks were counted.
                p.noCombat = !fixture.enabled && !app.enabled &&
                    !fixture.State.inCombat && !fixture.State.autoCombat.active &&
                    p.coreTicks==0;
                // Flushing drains the queued captures before their counts are read; the run is
                // marked completed only after this last check.
                yield return batch.Flush();
                p.asyncRequested=batch.Requested; p.asyncWritten=batch.Written;
                Excavation102Require(p.noCombat && batch.Succeeded &&
                    batch.Requested==10 && batch.Written==10 &&p.saveFailures==0,
                    "ten captures drained; no combat/Core ticks/profile Save failures");
                p.completed=true;
            }
        }
    }
}
