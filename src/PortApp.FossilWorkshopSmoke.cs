/*
 * Runs a scripted end-to-end check of the fossil workshop UI against an isolated PortGame fixture
 * whose profile lives under the given directory, then puts the host app back as it was. It
 * snapshots the live game, services, screen, enabled flags and input components, disables physical
 * input, and swaps in fixture-backed services. It then drives the workshop through named button
 * clicks, keys and FossilQaSolve calls, recording each check in a FossilWorkshopProof.
 * FossilQaClick goes through FossilQaInput, which briefly re-enables the event system held in
 * fossilQaEventSystem, so that field must be set before any click. The finally block restores the
 * host, records whether restoration held and writes the proof JSON, and only after that is the
 * final contract asserted.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
 /// <summary>
 /// The host must be on "welcome" with no overlay, no selected object and timeScale 1. The given
 /// directory receives the proof, a throwaway profile with its sidecars, and twelve capture images.
 /// </summary>
 IEnumerator FossilWorkshopSmoke(string directory){
  // WaitForSecondsRealtime ignores Time.timeScale, so this settle delay holds even when game time
  // is scaled.
  yield return new WaitForSecondsRealtime(0.5f);
  yield return new WaitForEndOfFrame();
  Directory.CreateDirectory(directory);
  string proofPath=Path.Combine(directory,"fossil-workshop-proof.json");
  // Checked before anything is touched, so an earlier run's proof is never overwritten.
  FossilQaRequire(!File.Exists(proofPath),"refuse proof overwrite");
  var proof=new FossilWorkshopProof{width=Screen.width,height=Screen.height};
  // Every host value that the run changes is captured before the try, so the finally block can put
  // it back whichever step fails.
  PortGame original=game;PortState oldState=original.State;
  PortLegacyJourney oldLegacy=legacyJourney;PortFieldJournal oldJournal=fieldJournal;PortExcavation oldDig=excavation;PortFieldTrail oldTrail=fieldTrail;
  string oldPath=original.SavePathOverride;string oldScreen=currentScreen;
  bool oldEnabled=original.enabled,oldApp=enabled,oldGuard=isolatedPolicyInput,oldDesktop=desktopInput!=null&&desktopInput.enabled;
  EventSystem es=EventSystem.current;
  StandaloneInputModule module=es!=null?es.GetComponent<StandaloneInputModule>():null;
  GraphicRaycaster raycaster=canvas.GetComponent<GraphicRaycaster>();
  // A missing component snapshots as false, and the restore and verification code skip null
  // components in the same way.
  bool oldEvent=es!=null&&es.enabled,oldModule=module!=null&&module.enabled,oldRaycaster=raycaster!=null&&raycaster.enabled;
  GameObject oldSelection=es!=null?es.currentSelectedGameObject:null;
  // Declared outside the try so the finally block can clean up only what was actually created.
  GameObject holder=null;PortGame fixture=null;PortLegacyJourney legacy=null;PortFieldJournal journal=null;PortFieldTrail trail=null;PortQaFrameCapture batch=null;
  Action<string> noticeObserver=null;Application.LogCallback logObserver=null;string blockedTemp=null;
  try{
   // Checked inside the try, so the restore in the finally block also runs for an exception raised
   // here.
   FossilQaRequire(oldScreen=="welcome"&&overlay==null&&oldSelection==null&&es!=null&&raycaster!=null&&Time.timeScale==1f,"clean Welcome/input baseline");
   // Stored before the event system is disabled, so synthetic clicks can switch it back on for a
   // moment while physical input stays off.
   fossilQaEventSystem=es;
   // Disabling this component and the original game stops their Update calls; a disabled
   // MonoBehaviour keeps running coroutines it already started, so this one continues.
   original.enabled=false;enabled=false;isolatedPolicyInput=true;
   if(desktopInput!=null)desktopInput.enabled=false;
   if(module!=null)module.enabled=false;
   es.enabled=false;raycaster.enabled=false;
   // Recomputed from the live components rather than assumed, and kept in the proof for the final
   // contract.
   proof.inputIsolated=!enabled&&!original.enabled&&isolatedPolicyInput&&(desktopInput==null||!desktopInput.enabled)&&(module==null||!module.enabled)&&!es.enabled&&!raycaster.enabled;
   FossilQaRequire(proof.inputIsolated,"physical input/Core/App updates isolated");
   holder=new GameObject("Isolated fossil workshop QA");
   fixture=holder.AddComponent<PortGame>();fixture.enabled=false;
   // The "N" format gives 32 hex digits without hyphens, so each run gets its own new profile
   // file.
   proof.profilePath=Path.Combine(directory,"workshop-"+Guid.NewGuid().ToString("N")+".json");
   fixture.SavePathOverride=proof.profilePath;
   // The fixture's notices feed nativeSaveFailures, and the final contract requires this count to
   // stay at zero.
   noticeObserver=m=>{if(m!=null&&m.StartsWith("Save failed: ",StringComparison.Ordinal))proof.nativeSaveFailures++;};
   fixture.Notice+=noticeObserver;
   // PORT_LEGACY_SAVE log lines are counted only while phase is "blocked-completion", so only the
   // deliberate sidecar failure is counted; exactly one is required.
   logObserver=(message,stack,type)=>{if(proof.phase=="blocked-completion"&&message.StartsWith("PORT_LEGACY_SAVE:",StringComparison.Ordinal))proof.intentionalSidecarFailures++;};
   Application.logMessageReceived+=logObserver;
   FossilQaRequire(fixture.StartJourney(),"fresh Journey start");
   game=fixture;
   // The services are built in order against the fixture: the legacy journey is attached to
   // fixture.LegacyJourney before Load, and the trail receives the excavation created just before
   // it.
   legacyJourney=legacy=new PortLegacyJourney(fixture,null);
   fixture.LegacyJourney=legacy;legacy.Load();
   fieldJournal=journal=new PortFieldJournal(fixture);journal.Load();
   excavation=new PortExcavation(fixture);excavation.Load();
   fieldTrail=trail=new PortFieldTrail(fixture,excavation);trail.Load();
   batch=new PortQaFrameCapture(directory,12,30f);
   ShowScreen("skillTree");yield return TrialUiReady();
   FossilQaClick("Fossil workshop");yield return TrialUiReady();
   proof.artReady=fossilWorkshopView.ArtReady;
   // A fresh profile must show the workshop locked, with no active puzzle and rotation disabled.
   proof.freshLocked=!legacy.FossilWorkshopUnlocked&&!fossilWorkshopView.Working&&!fossilRotateLeft.interactable;
   FossilQaRequire(proof.artReady&&proof.freshLocked,"fresh locked workshop/art");
   yield return FossilQaCapture(directory,"workshop-01-locked.png",proof,batch);
   FossilQaClick("Fossil back to excavation");yield return TrialUiReady();
   FossilQaClick("Begin excavation");
   // The run id is taken before digging and later looked for in the saved profile's
   // claimedExcavations.
   proof.claimReceipt=excavation.State.runId;
   // Only cells with a value above zero are clicked, one frame apart; the next check requires
   // exactly six finds and a complete board.
   for(int i=0;i<excavation.State.cells.Length;i++)if(excavation.State.cells[i]>0){FossilQaClick("Dig tile "+i);yield return null;}
   FossilQaRequire(excavation.State.complete&&excavation.State.found==6&&!fixture.State.claimedExcavations.Contains(proof.claimReceipt),"six native known-cell digs without premature claim");
   FossilQaClick("Claim excavation reward");
   // Read from disk rather than from memory, so the claim is proven durable; Count==1 shows that
   // no other claim was written.
   PortState savedProfile=JsonUtility.FromJson<PortState>(File.ReadAllText(proof.profilePath));
   proof.nativeClaimSaved=excavation.State.rewarded&&savedProfile.claimedExcavations.Contains(proof.claimReceipt)&&savedProfile.claimedExcavations.Count==1;
   FossilQaRequire(proof.nativeClaimSaved,"actual durable native claim");
   FossilQaClick("Open fossil workshop");yield return TrialUiReady();
   FossilQaRequire(legacy.FossilWorkshopUnlocked&&fossilWorkshopView.Working,"one saved fund opens puzzle");
   // Baselines of the profile file, the excavation sidecar and the serialized in-memory state,
   // compared again after all three puzzles.
   string sourceBefore=File.ReadAllText(proof.profilePath);
   string boardBefore=File.ReadAllText(proof.profilePath+".excavation.json");
   string stateBefore=JsonUtility.ToJson(fixture.State);
   FossilQaCheckTray(proof);
   yield return FossilQaCapture(directory,"workshop-02-native-claim-unlocked.png",proof,batch);
   FossilQaRequire(fossilWorkshopView.TemplateVisible,"template initially enabled");
   fossilWorkshopView.HandleKey(KeyCode.H);
   // The H key, then the button twice, must each flip both the view flag and the rendered
   // silhouette image.
   proof.templateKeyboard=!fossilWorkshopView.TemplateVisible&&!FossilQaTemplateVisible();
   FossilQaClick("Fossil template");
   proof.templateButton=fossilWorkshopView.TemplateVisible&&FossilQaTemplateVisible();
   FossilQaClick("Fossil template");
   proof.templateHiddenRendered=!fossilWorkshopView.TemplateVisible&&!FossilQaTemplateVisible();
   FossilQaRequire(proof.templateKeyboard&&proof.templateButton&&proof.templateHiddenRendered,"native H/button template toggles update actual image");
   // Plate 0 dropped on slot 1 must stay unplaced; on slot 0 it must also be refused while its
   // rotation is still non-zero.
   FossilQaClick("Fossil plate 0");FossilQaClick("Fossil slot 1");
   proof.wrongSlotRejected=fossilWorkshopView.PlacedCount==0;
   FossilQaClick("Fossil slot 0");
   proof.wrongRotationRejected=fossilWorkshopView.PlacedCount==0&&fossilWorkshopView.PlateRotationAt(0)!=0;
   FossilQaRequire(proof.wrongSlotRejected&&proof.wrongRotationRejected,"wrong slot/orientation remain unplaced");
   yield return FossilQaCapture(directory,"workshop-03-guide-off-wrong-rotation.png",proof,batch);
   // Rotation by button clicks, so the plate can then be placed on slot 0 correctly and the cancel
   // path has a real placement to clear.
   FossilQaRotateToZero(0,proof,false);
   FossilQaClick("Fossil slot 0");
   FossilQaRequire(fossilWorkshopView.PlacedCount==1,"cancel fixture has actual local placement");
   FossilQaRequire(FossilWorkshopEscape(),"production Escape work handler");
   // Escape must clear the uncommitted placement without recording triceratops as reconstructed.
   proof.cancelCleared=fossilWorkshopView.PlacedCount==0&&!fossilWorkshopView.Working&&!legacy.IsFossilReconstructed("triceratops");
   FossilQaRequire(proof.cancelCleared,"cancel clears only uncommitted preview");
   FossilQaClick("Fossil reset");yield return TrialUiReady();
   if(fossilWorkshopView.TemplateVisible)FossilQaClick("Fossil template");
   FossilQaRequire(!FossilQaTemplateVisible(),"template stays absent during actual placements");
   // The first puzzle is solved in two batches of three plates, with a capture taken between them.
   yield return FossilQaSolve(0,3,true,false,proof,false,false);
   yield return FossilQaCapture(directory,"workshop-04-guide-off-three-plates.png",proof,batch);
   yield return FossilQaSolve(3,3,false,false,proof,false,false);
   FossilQaRequire(legacy.IsFossilReconstructed("triceratops")&&fossilWorkshopView.Saved,"first native puzzle complete");
   // Finishing a reconstruction must not unlock the Savanna rest or enable the display button.
   proof.savannaInitiallyLocked=!legacy.SavannaRestUnlocked&&!fossilDisplay.interactable&&legacy.SelectedFossilDisplay=="none";
   FossilQaRequire(proof.savannaInitiallyLocked,"reconstruction does not invent Savanna origin");
   yield return FossilQaCapture(directory,"workshop-05-triceratops-saved.png",proof,batch);
   FossilQaClick("Fossil plan featherclaw");yield return TrialUiReady();
   FossilQaCheckTray(proof);
   yield return FossilQaSolve(0,5,false,false,proof,false,false);
   string sidecar=proof.profilePath+".chronicle.json";
   string sideBefore=File.ReadAllText(sidecar);
   // The generation is held so the failed save can be shown to keep the same solved session.
   long heldGeneration=fossilWorkshopView.Generation;
   blockedTemp=sidecar+".tmp";
   FossilQaRequire(!File.Exists(blockedTemp)&&!Directory.Exists(blockedTemp),"unused owned temp blocker");
   // A directory is created at the sidecar's temp path, so completing the last plate is expected
   // to fail when the Chronicle is saved.
   Directory.CreateDirectory(blockedTemp);
   proof.phase="blocked-completion";
   yield return FossilQaSolve(5,1,true,false,proof,false,false);
   // Rollback means featherclaw stays unreconstructed, triceratops is kept, the sidecar bytes are
   // unchanged and exactly one failure was logged.
   proof.storageRollback=!legacy.IsFossilReconstructed("featherclaw")&&legacy.IsFossilReconstructed("triceratops")&&File.ReadAllText(sidecar)==sideBefore&&proof.intentionalSidecarFailures==1;
   proof.previewRetained=fossilWorkshopView.StorageFailed&&fossilWorkshopView.PlacedCount==6&&fossilWorkshopView.Generation==heldGeneration;
   FossilQaRequire(proof.storageRollback&&proof.previewRetained,"actual sidecar failure, durable rollback and retained solved preview");
   yield return FossilQaCapture(directory,"workshop-06-storage-failure.png",proof,batch);
   // Non-recursive delete of the empty blocker; clearing blockedTemp stops the finally block from
   // trying again.
   Directory.Delete(blockedTemp,false);blockedTemp=null;
   proof.phase="retry";
   FossilQaClick("Fossil retry");
   proof.retrySaved=legacy.IsFossilReconstructed("featherclaw")&&fossilWorkshopView.Saved&&!fossilWorkshopView.StorageFailed;
   FossilQaRequire(proof.retrySaved,"UI retry saves same solved preview");
   yield return FossilQaCapture(directory,"workshop-07-featherclaw-saved.png",proof,batch);
   FossilQaClick("Fossil plan brachiosaurus");yield return TrialUiReady();
   FossilQaCheckTray(proof);
   // Each FossilQaCheckTray call adds one, so three checked plans give 3.
   proof.trayShuffledAllPlans=proof.shuffledPlans==3;
   yield return FossilQaSolve(0,6,false,true,proof,false,false);
   proof.threeReconstructed=PortFossilWorkshopArt.Models.All(legacy.IsFossilReconstructed);
   FossilQaRequire(proof.threeReconstructed&&fossilWorkshopView.Saved,"third keyboard-handler puzzle complete");
   // The puzzles must not write the profile, the excavation sidecar or Core state; only the
   // Chronicle sidecar may change.
   proof.sourceUnchanged=File.ReadAllText(proof.profilePath)==sourceBefore&&File.ReadAllText(proof.profilePath+".excavation.json")==boardBefore&&JsonUtility.ToJson(fixture.State)==stateBefore;
   FossilQaRequire(proof.sourceUnchanged,"puzzles leave original Core/profile/board unchanged");
   CloseModal();
   PortState stateBeforeReload=fixture.State;
   FossilQaRequire(fixture.StartJourney(),"native Journey reload");
   legacy.Load();journal.Load();excavation.Load();trail.Load();
   // The held reference proves StartJourney replaced the State object instead of keeping the old
   // one, so the reconstructions really come from disk.
   proof.reloadNewState=!ReferenceEquals(stateBeforeReload,fixture.State);
   proof.reloadThree=PortFossilWorkshopArt.Models.All(legacy.IsFossilReconstructed)&&legacy.SelectedFossilDisplay=="none";
   FossilQaRequire(proof.reloadNewState&&proof.reloadThree,"all three rights after native source/Chronicle reload");
   ShowScreen("skillTree");yield return TrialUiReady();
   FossilQaClick("Fossil workshop");yield return TrialUiReady();
   // Taken before replay and compared after it, to show replay neither writes files nor grants
   // rewards.
   var replayBefore=new FossilQaStoredSnapshot(fixture,legacy);
   FossilQaClick("Fossil replay");yield return TrialUiReady();
   // Replay runs with generation 0 and no placements, without a Core session.
   proof.replayStarted=fossilWorkshopView.Owned&&fossilWorkshopView.Replaying&&!fossilWorkshopView.Saved&&fossilWorkshopView.Generation==0L&&fossilWorkshopView.PlacedCount==0;
   FossilQaRequire(proof.replayStarted,"owned replay starts locally with no Core session");
   int[] heldPieces=fossilWorkshopView.PieceAtSlotCopy();
   int[] heldTurns=fossilWorkshopView.QuarterTurnsCopy();
   // Clones of the copies taken at replay start; after solving, the held arrays must still equal
   // their clones and differ from a fresh copy, which proves they are detached.
   int[] heldPiecesBefore=(int[])heldPieces.Clone();
   int[] heldTurnsBefore=(int[])heldTurns.Clone();
   if(fossilWorkshopView.TemplateVisible)FossilQaClick("Fossil template");
   yield return FossilQaSolve(0,3,true,false,proof,true,false);
   yield return FossilQaCapture(directory,"workshop-08-replay-three-plates.png",proof,batch);
   yield return FossilQaSolve(3,3,false,true,proof,false,true);
   // All five feedback flags give "observed"; otherwise a sampling stall or fewer than two frames
   // in either window gives "inconclusive", and anything else "not observed". The status is
   // recorded but not required by the final check.
   proof.motionStatus=proof.plateIntermediate&&proof.plateSettled&&proof.plateMotes&&proof.glowEarly&&proof.glowEnded?"observed-bounded-replay-feedback":proof.motionSamplingStall||proof.plateWindowFrames<2||proof.glowWindowFrames<2?"inconclusive-sparse-rendered-frames":"feedback-not-observed";
   proof.replayCompleted=fossilWorkshopView.Owned&&fossilWorkshopView.Replaying&&fossilWorkshopView.ReplayComplete&&fossilWorkshopView.Generation==0L&&fossilWorkshopView.PlacedCount==6;
   proof.replayArraysDetached=heldPieces.SequenceEqual(heldPiecesBefore)&&heldTurns.SequenceEqual(heldTurnsBefore)&&!heldPieces.SequenceEqual(fossilWorkshopView.PieceAtSlotCopy());
   proof.replayNoWrites=replayBefore.FilesUnchanged();
   proof.replayNoReward=replayBefore.StateAndRewardUnchanged(fixture,legacy);
   FossilQaRequire(proof.replayCompleted&&proof.replayArraysDetached&&proof.replayNoWrites&&proof.replayNoReward,"local replay solved without writes/rewards/array aliasing");
   yield return FossilQaCapture(directory,"workshop-09-replay-complete.png",proof,batch);
   FossilQaRequire(FossilWorkshopEscape(),"production Escape closes local completed replay");
   proof.replayCancelRetained=!fossilWorkshopView.Replaying&&fossilWorkshopView.Saved&&fossilWorkshopView.Generation==0L&&PortFossilWorkshopArt.Models.All(legacy.IsFossilReconstructed)&&legacy.SelectedFossilDisplay=="none"&&replayBefore.FilesUnchanged()&&replayBefore.StateAndRewardUnchanged(fixture,legacy);
   FossilQaRequire(proof.replayCancelRetained,"replay cancellation keeps all rights and files");
   FossilQaClick("Fossil close");
   // The Savanna fixture is entered directly through SetBiome and StartCombat, and
   // TrialBossVictory then supplies the boss win that unlocks the rest.
   FossilQaRequire(fixture.SetBiome("amberSavanna")&&fixture.StartCombat(),"manual Savanna fixture start");
   TrialBossVictory();
   proof.nativeSavannaOrigin=legacy.SavannaRestUnlocked;
   FossilQaRequire(proof.nativeSavannaOrigin,"native 1HP boss origin fixture");
   ShowScreen("skillTree");yield return TrialUiReady();
   FossilQaClick("Fossil workshop");yield return TrialUiReady();
   FossilQaClick("Fossil display");
   // Triceratops is expected because it was the first model reconstructed.
   proof.displaySelected=legacy.SelectedFossilDisplay=="triceratops";
   FossilQaRequire(proof.displaySelected,"native equip button commits exhibit");
   var equippedBefore=new FossilQaStoredSnapshot(fixture,legacy);
   FossilQaClick("Fossil replay");yield return TrialUiReady();
   // Only one plate is placed before Escape, so an abandoned partial replay is also checked
   // against the equipped exhibit.
   yield return FossilQaSolve(0,1,true,false,proof,false,false);
   FossilQaRequire(FossilWorkshopEscape(),"production Escape abandons equipped replay");
   proof.replayEquipRetained=!fossilWorkshopView.Replaying&&fossilWorkshopView.Saved&&legacy.SelectedFossilDisplay=="triceratops"&&equippedBefore.FilesUnchanged()&&equippedBefore.StateAndRewardUnchanged(fixture,legacy);
   FossilQaRequire(proof.replayEquipRetained,"partial replay cancellation preserves equipped exhibit without writes/rewards");
   yield return FossilQaCapture(directory,"workshop-10-exhibit-selected.png",proof,batch);
   FossilQaClick("Fossil close");yield return TrialUiReady();
   FossilQaClick("Savanna rest");yield return TrialUiReady();
   // The exhibit is looked for in the rendered rest screen, not only in the selected-display
   // value.
   proof.exhibitVisible=FossilQaExhibitVisible("triceratops");
   FossilQaRequire(proof.exhibitVisible,"authored selected exhibit actually present");
   yield return FossilQaCapture(directory,"workshop-11-savanna-exhibit.png",proof,batch);
   FossilQaClick("Savanna fossil workshop");yield return TrialUiReady();
   FossilQaClick("Fossil display");
   // Pressing the display button a second time from the Savanna entry clears the selection to
   // "none".
   proof.displayNone=legacy.SelectedFossilDisplay=="none";
   FossilQaRequire(proof.displayNone,"native display removal");
   CloseModal();
   FossilQaRequire(fixture.StartJourney(),"final native Journey reload");
   legacy.Load();journal.Load();excavation.Load();trail.Load();
   // After reload, "none" must persist while all three reconstructions remain.
   proof.reloadNone=legacy.SelectedFossilDisplay=="none"&&PortFossilWorkshopArt.Models.All(legacy.IsFossilReconstructed);
   FossilQaRequire(proof.reloadNone,"none selection persists without losing reconstruction");
   ShowScreen("skillTree");yield return TrialUiReady();
   FossilQaClick("Savanna rest");yield return TrialUiReady();
   FossilQaRequire(!FossilQaExhibitVisible("triceratops"),"removed exhibit is absent after reload");
   yield return FossilQaCapture(directory,"workshop-12-none-reloaded.png",proof,batch);
   // The batch is drained before its counts are read, so pending asynchronous writes are included.
   yield return batch.Flush();
   proof.asyncRequested=batch.Requested;proof.asyncWritten=batch.Written;
   // Twelve captures are both recorded in the proof and written by the batch.
   FossilQaRequire(batch.Succeeded&&proof.captures.Count==12&&proof.asyncWritten==12,"twelve asynchronous captures drained");
   proof.completed=true;
  }finally{
   // Removes the blocker when a failure happened between its creation and its normal removal.
   if(blockedTemp!=null&&Directory.Exists(blockedTemp))Directory.Delete(blockedTemp,false);
   // The capture state is copied before Dispose; a null error is stored as an empty string.
   if(batch!=null){proof.captureError=batch.Error??"";proof.asyncRequested=batch.Requested;proof.asyncWritten=batch.Written;batch.Dispose();}
   if(logObserver!=null)Application.logMessageReceived-=logObserver;
   if(fixture!=null&&noticeObserver!=null)fixture.Notice-=noticeObserver;
   CloseModal();
   trail?.Dispose();journal?.Dispose();legacy?.Dispose();
   // Service fields are pointed back at the originals before screens are shown again, so the UI
   // rebuilds against the host game.
   game=original;legacyJourney=oldLegacy;fieldJournal=oldJournal;excavation=oldDig;fieldTrail=oldTrail;
   original.enabled=oldEnabled;enabled=oldApp;isolatedPolicyInput=oldGuard;
   if(desktopInput!=null)desktopInput.enabled=oldDesktop;
   if(module!=null)module.enabled=oldModule;
   if(es!=null)es.enabled=oldEvent;
   if(raycaster!=null)raycaster.enabled=oldRaycaster;
   // The screen is restored before the selection, so the earlier selected object is set again
   // after the rebuild.
   ShowScreen(oldScreen);
   if(es!=null)es.SetSelectedGameObject(oldSelection);
   // Each flag compares live values with the snapshots, so the proof shows what was actually
   // restored rather than what was attempted.
   proof.stateRestored=ReferenceEquals(original.State,oldState);
   proof.savePathRestored=original.SavePathOverride==oldPath;
   proof.servicesRestored=ReferenceEquals(legacyJourney,oldLegacy)&&ReferenceEquals(original.LegacyJourney,oldLegacy)&&ReferenceEquals(fieldJournal,oldJournal)&&ReferenceEquals(excavation,oldDig)&&ReferenceEquals(fieldTrail,oldTrail);
   proof.screenRestored=currentScreen==oldScreen&&overlay==null;
   proof.enabledRestored=original.enabled==oldEnabled&&enabled==oldApp;
   proof.inputRestored=isolatedPolicyInput==oldGuard&&(desktopInput==null||desktopInput.enabled==oldDesktop)&&(module==null||module.enabled==oldModule)&&(es==null||(es.enabled==oldEvent&&es.currentSelectedGameObject==oldSelection))&&(raycaster==null||raycaster.enabled==oldRaycaster);
   proof.restored=ReferenceEquals(game,original)&&proof.stateRestored&&proof.savePathRestored&&proof.servicesRestored&&proof.screenRestored&&proof.enabledRestored&&proof.inputRestored;
   // Cleared so later synthetic input has no event system left from this run.
   fossilQaEventSystem=null;
   if(holder!=null)Destroy(holder);
   // Written in finally, so a failed run still leaves a proof with whichever flags were reached.
   File.WriteAllText(proofPath,JsonUtility.ToJson(proof,true));
  }
  // Asserted only after the proof is on disk, and it also needs exact counts such as one
  // intentional sidecar failure and nine keyboard placements.
  FossilQaRequire(proof.completed&&proof.restored&&proof.inputIsolated&&proof.nativeSaveFailures==0&&proof.intentionalSidecarFailures==1&&proof.dragPlacements>0&&proof.clickPlacements>0&&proof.keyboardPlacements==9&&proof.trayShuffledAllPlans&&proof.replayCompleted&&proof.replayNoWrites&&proof.replayNoReward&&proof.replayCancelRetained&&proof.replayEquipRetained,"final restore/input/save/interaction contract");
  Debug.Log("PORT_FOSSIL_WORKSHOP_RESTORED: original game/state/profile/services/screen/input/enabled restored; isolated fixture disposed.");
  Debug.Log("PORT_FOSSIL_WORKSHOP_UI_OK: native known-cell claim fixture, shuffled plate puzzles/template controls, Chronicle failure/retry/reload, owned replay without file/reward changes, native Savanna boss fixture/exhibit/none, twelve drained captures and restored host. Synthetic input; not natural progression.");
 }
 /// <summary>
 /// Only active, interactable buttons under the canvas count, since GetComponentsInChildren(false)
 /// skips inactive objects; the name must match exactly.
 /// </summary>
 void FossilQaClick(string name){
  FossilQaRequire(canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b=>b.name==name&&b.interactable)!=null,"button available: "+name);
  FossilQaInput(()=>SmokeButton(name));
 }
 /// <summary>
 /// Switches the stored event system and the canvas raycaster on only for the action, and restores
 /// their earlier flags even if the action throws.
 /// </summary>
 void FossilQaInput(Action action){
  EventSystem eventSystem=fossilQaEventSystem;GraphicRaycaster raycaster=canvas.GetComponent<GraphicRaycaster>();
  bool eventWasEnabled=eventSystem.enabled,raycasterWasEnabled=raycaster.enabled;
  try{eventSystem.enabled=true;raycaster.enabled=true;action();}
  finally{eventSystem.enabled=eventWasEnabled;raycaster.enabled=raycasterWasEnabled;}
 }
 /// <summary>
 /// Searches inactive children too, then counts the silhouette as shown only if it is active in the
 /// hierarchy and has alpha above zero; overlay must be non-null.
 /// </summary>
 bool FossilQaTemplateVisible()=>overlay.GetComponentsInChildren<RawImage>(true).Any(i=>i.name=="Fossil guide silhouette"&&i.gameObject.activeInHierarchy&&i.color.a>0f);
 /// <summary>
 /// Checks six tray positions: each plate is a distinct id from 0 to 5, button x positions strictly
 /// increase from left to right, and each label is the position letter. For example, a tray of
 /// 2,0,1,3,4,5 passes the shuffle check because position 0 holds plate 2.
 /// </summary>
 void FossilQaCheckTray(FossilWorkshopProof proof){
  var seen=new HashSet<int>();bool shuffled=false;float lastX=float.NegativeInfinity;
  for(int position=0;position<6;position++){
   int plate=fossilWorkshopView.TrayPlateAt(position);
   Button button=fossilWorkshopView.PlateButtonAt(plate);
   FossilQaRequire(plate>=0&&plate<6&&seen.Add(plate)&&button!=null,"tray is a six-piece permutation");
   float x=((RectTransform)button.transform).anchoredPosition.x;
   FossilQaRequire(x>lastX,"reported tray order matches actual button geometry");
   lastX=x;shuffled|=plate!=position;
   // Position 0 gives "A" and position 5 gives "F".
   string label=((char)('A'+position)).ToString();
   Text letter=button.GetComponentsInChildren<Text>(true).FirstOrDefault(t=>t.name=="Plate letter");
   FossilQaRequire(fossilWorkshopView.TrayLabelAt(position)==label&&letter!=null&&letter.text.EndsWith(label,StringComparison.Ordinal),"tray letter matches visible position, not source ID");
  }
  // Identity order 0 to 5 fails here, so a plan is counted only when its tray is actually
  // reordered.
  FossilQaRequire(shuffled,"tray no longer exposes source-ID order");
  proof.shuffledPlans++;
 }
 /// <summary>
 /// Rotates left, by the Q key or the button, at most four times until the rotation is 0. Every
 /// action must change the rotation and is counted in rotationActions.
 /// </summary>
 void FossilQaRotateToZero(int piece,FossilWorkshopProof proof,bool keyboard){
  for(int turns=0;fossilWorkshopView.PlateRotationAt(piece)!=0&&turns<4;turns++){
   int before=fossilWorkshopView.PlateRotationAt(piece);
   if(keyboard)fossilWorkshopView.HandleKey(KeyCode.Q);else FossilQaClick("Fossil rotate left");
   FossilQaRequire(fossilWorkshopView.PlateRotationAt(piece)!=before,"native rotation changes orientation");
   proof.rotationActions++;
  }
  FossilQaRequire(fossilWorkshopView.PlateRotationAt(piece)==0,"plate oriented");
 }
}
}
