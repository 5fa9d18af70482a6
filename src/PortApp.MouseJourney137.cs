/*
 * Runs a guarded mouse-journey diagnostic against a throwaway fixture, then puts the host back as
 * it was and writes a JSON proof of both. First it snapshots each host field, service, input
 * component, onboarding value and tutorial value it may disturb, then hands a Mouse137Harness the
 * proof and the handles it needs. A local stack drives the harness steps, so nested enumerators
 * run inline and an exception becomes captureError instead of ending the coroutine. Afterwards
 * handlers are detached, fixture services disposed, snapshots written back, and each restoration
 * is recorded as a flag. The proof is written once, then again after a frame that lets the holder
 * be destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace AlbeTec{
 public sealed partial class PortApp:MonoBehaviour{
  IEnumerator MouseJourney137(string directory){
   // The absolute path is used both for the ownership check below and as the folder that receives
   // the proof file.
   var output=Path.GetFullPath(directory);var proofPath=Path.Combine(output,"mouse-journey137-proof.json");
   // Through Mouse137Require, the run needs the owned output folder and no proof already there, so
   // a start never lands on an earlier run's proof.
   Mouse137Require(output==mouseOutput137 && !File.Exists(proofPath),"early owned fresh output/proof");
   // The settings path stays null when there is no display store, and the screen size is taken as
   // the run begins.
   var p=new Mouse137Proof{output=output,startupProfile=mouseStartupProfile137,width=Screen.width,height=Screen.height,settingsPath=displayStore119==null?null:displayStore119.Path};
   var started=Time.realtimeSinceStartup;
   // The state is kept both by reference and as JSON, so the end can tell whether the same object
   // is back and whether its contents were changed in place.
   var original=game;PortState oldState=original.State;var oldJson=JsonUtility.ToJson(oldState);string oldPath=original.SavePathOverride;
   var oldScreen=currentScreen;var oldRosterIdentity=resultRosterIdentity;
   var oldJourney=legacyJourney;var oldJournal=fieldJournal;var oldDig=excavation;var oldTrail=fieldTrail;
   bool oldGameEnabled=original.enabled;bool oldEnabled=enabled;bool oldPolicyInput=isolatedPolicyInput;
   bool oldDesktopInputEnabled=desktopInput!=null && desktopInput.enabled;
   var oldNotice=lastLockedJournalNotice100;
   var oldPendingTrail=pendingNoticeTrail105;
   var oldPendingShown=pendingNoticeShown105;
   var oldRetry=digTrailRetry105;
   var oldAccess=accessProfile81;
   var oldAccessRefresh=nextAccessRefresh81;
   // The copy into a new dictionary keeps fixture-time changes to previousAccess81 out of the
   // snapshot; the restore refills the live dictionary from it.
   var oldAccessCache=new Dictionary<PortJourneyFeature,bool>(previousAccess81);
   var oldOnboardingSource=onboardingSource81;
   var oldOnboardingState=onboardingState81;
   var oldOnboardingBrisato=onboardingBrisato81;
   var oldOnboardingCoach=onboardingCoach81;
   var oldOnboardingHeading=onboardingCoachHeading81;
   var oldOnboardingBody=onboardingCoachBody81;
   var oldOnboardingCoachStatus=onboardingCoachStatus81;
   var oldOnboardingSaveStatus=onboardingSaveStatus81;
   var oldOnboardingCoachAction=onboardingCoachAction81;
   // ToList takes a separate copy for the same reason; the live list is later cleared and refilled
   // rather than replaced.
   var oldOnboardingButtons=onboardingButtons81.ToList();
   bool oldOnboardingArrival=onboardingArrival81;
   bool oldOnboardingDismissed=onboardingSessionDismissed81;
   bool oldOnboardingCoaching=onboardingCoaching81;
   bool oldOnboardingSkipFailed=onboardingSkipFailed81;
   bool oldOnboardingRetryPractice=onboardingRetryPractice81;
   bool oldOnboardingHunted=onboardingHunted81;
   bool oldOnboardingMoved=onboardingMoved81;
   bool oldOnboardingFired=onboardingFired81;
   bool oldOnboardingKilled=onboardingKilled81;
   bool oldOnboardingBossSeen=onboardingBossSeen81;
   bool oldOnboardingWon=onboardingWon81;
   bool oldOnboardingReturned=onboardingReturned81;
   Vector2 oldOnboardingOrigin=onboardingCombatOrigin81;
   int oldOnboardingStartMoves=onboardingStartMoves81;
   int oldOnboardingConsumedFrame=onboardingConsumedFrame81;
   int oldOnboardingGoal=onboardingGoal81;
   int oldOnboardingPage=onboardingPage81;
   float oldOnboardingNextRefresh=onboardingNextRefresh81;
   var oldTutorial=tutorialPractice132;
   var oldTutorialCard=tutorialCard132;
   var oldTutorialPhase=tutorialCardPhase132;
   bool oldTutorialDialogue=tutorialDialogue132;
   bool oldTutorialPendingStart=tutorialPendingStart132;
   // Either value may be null when there is no current EventSystem or it lacks a
   // StandaloneInputModule; the flags below then snapshot as false and the restore skips the
   // missing object.
   var es=EventSystem.current;var module=es!=null?es.GetComponent<StandaloneInputModule>():null;
   // The canvas may also lack a GraphicRaycaster, which is handled the same way.
   var ray=canvas.GetComponent<GraphicRaycaster>();
   bool oldEventEnabled=es!=null && es.enabled;bool oldModuleEnabled=module!=null && module.enabled;bool oldRayEnabled=ray!=null && ray.enabled;bool oldNavigation=es!=null && es.sendNavigationEvents;
   GameObject oldSelection=es!=null?es.currentSelectedGameObject:null;
   GameObject holder=null;PortGame fixture=null;PortLegacyJourney legacy=null;PortFieldJournal journal=null;
   PortExcavation dig=null;PortFieldTrail trail=null;PortQaFrameCapture captures=null;Exception captureError=null;
   bool bound=false;int resultFrame=-1;var oldFrostStatus=frostStatus126;bool oldFrostFocused=frostFocused126;bool oldFrostPaused=frostPaused126;
   // Both whether a last hunt report existed and which object it was are kept, and both are
   // compared at the end.
   var oldReportEntry=huntReportEntry124;bool hadReport=original.TryGetLastHuntReport124(out var oldReport);
   float oldRefresh=nextRefresh;float oldExpiry=noticeExpiry;object activeHunt=null;float moveCore=-100;
   bool threatCaptured=false,resultCaptured=false,secondStartCaptured=false;
   // The harness gets the proof, the snapshot handles and its own copies of the progress values;
   // the fixture and services it builds are read back from it, not from these locals.
   var run=new Mouse137Harness{app=this,p=p,output=output,started=started,original=original,oldScreen=oldScreen,es=es,module=module,ray=ray,oldSelection=oldSelection,oldTutorial=oldTutorial,oldTutorialCard=oldTutorialCard,lastMoveCore=moveCore,threatCaptured=threatCaptured,resultCaptured=resultCaptured,secondStartCaptured=secondStartCaptured};
   // These handlers are taken once and kept, so the same delegates can be detached from the
   // fixture during restore.
   Action<string> notices=run.notices;Action<string> combat=run.combat;
   Action<PortEnemy,bool> creature=run.creature;
   Application.LogCallback logs=run.logger;
   // The steps run in the harness, which owns the fixture and its services while they run; they
   // are handed back here when the steps end or are disposed, for the restore below.
   IEnumerator MouseJourney137Steps(){try{yield return run.Mouse137ExecuteCore();}finally{holder=run.holder;fixture=run.fixture;legacy=run.legacy;journal=run.journal;dig=run.dig;trail=run.trail;captures=run.captures;bound=run.bound;}}
   // For example, the steps enumerator yields the core enumerator, which is pushed and advanced at
   // once; a null from the core goes to Unity and the loop resumes next frame; when the core ends
   // it is popped, the steps enumerator finishes, its finally copies the objects back, and the
   // stack empties.
   var stack=new Stack<IEnumerator>();stack.Push(MouseJourney137Steps());
   while(stack.Count>0 && captureError==null){
    bool more=false;object current=null;
    try{
     // MoveNext and Current sit inside the try, so an exception from any nested step is caught
     // here; a finished enumerator is popped and disposed, and the one beneath resumes on the next
     // pass.
     more=stack.Peek().MoveNext();
     if(more){current=stack.Peek().Current;}else{(stack.Pop() as IDisposable)?.Dispose();}
    }catch(Exception e){captureError=e;}
    if(captureError!=null)break;
    if(!more){continue;}
    // A nested enumerator runs within the same frame, while any other value, such as null or a
    // wait object, is handed up so Unity does the waiting.
    if(current is IEnumerator nested){stack.Push(nested);continue;}
    yield return current;
   }
   // On error the proof is marked incomplete and each enumerator left on the stack is disposed,
   // running its pending finally blocks so the harness objects are copied back; disposal errors
   // are ignored so the restore still runs.
   if(captureError!=null){
    p.completed=false;p.outcome="diagnostic-error";p.error=captureError.ToString();
    p.failureStateJson=fixture==null?null:JsonUtility.ToJson(fixture.State);
    p.failureStatsJson=fixture==null?null:JsonUtility.ToJson(fixture.State.achievementStats);
    UnityEngine.Debug.Log("PORT_MOUSE_JOURNEY137_FAILED: "+p.operation+"; "+p.error);
    while(stack.Count>0){try{(stack.Pop() as IDisposable)?.Dispose();}catch(Exception){}}
   }
   // Combat on the fixture is ended before anything is restored.
   if(fixture!=null && fixture.State.inCombat)fixture.ExitCombat();
   // The wait uses real time and yields each frame; started at 20.0 on that clock it ends at 25.0.
   if(resultFrame>=0 && (captureError!=null || modalId=="bossResult")){
    var wait=Time.realtimeSinceStartup+5f;while(Time.realtimeSinceStartup<wait)yield return null;
   }
   // Coroutines count as drained when the boss result modal is no longer showing at this point.
   p.coroutinesDrained=modalId!="bossResult";
   // Pending captures are flushed before their counts are read; with none requested nothing is
   // flushed.
   if(captures!=null && captures.Requested>0)yield return captures.Flush();
   try{
    // A missing capture error is stored as empty text, then the capture helper is disposed.
    if(captures!=null){p.captureRequested=captures.Requested;p.captureWritten=captures.Written;p.captureError=captures.Error??"";captures.Dispose();}
    Application.logMessageReceived-=logs;
    // The fixture is disabled and its handlers detached before its services are disposed; combat
    // and creature handlers are removed only if binding took place.
    if(fixture!=null){
     fixture.enabled=false;fixture.Notice-=notices;fixture.Notice-=Notify;
     if(bound){fixture.CombatEvent-=HandleCombatEvent;fixture.CombatEvent-=combat;fixture.CreatureEvent-=creature;}
    }
    if(legacy!=null)legacy.Changed-=ChronicleChanged;
    // Each service is disposed only if the harness created it.
    trail?.Dispose();journal?.Dispose();legacy?.Dispose();
    DisposeOnboarding81();
    // The host's own enabled flag is switched off here and set back to its snapshot value with the
    // other enable flags further down.
    enabled=false;game=original;legacyJourney=oldJourney;fieldJournal=oldJournal;excavation=oldDig;fieldTrail=oldTrail;
    // The modal is closed and the saved screen shown before later checks read currentScreen and
    // overlay.
    CloseModal();ShowScreen(oldScreen);resultRosterIdentity=oldRosterIdentity;
    onboardingSource81=oldOnboardingSource;
    // The restored onboarding source gets the onboarding combat observer attached again.
    if(onboardingSource81!=null)onboardingSource81.CombatEvent+=ObserveOnboardingCombat81;
    onboardingState81=oldOnboardingState;onboardingBrisato81=oldOnboardingBrisato;
    onboardingCoach81=oldOnboardingCoach;onboardingCoachHeading81=oldOnboardingHeading;
    onboardingCoachBody81=oldOnboardingBody;onboardingCoachStatus81=oldOnboardingCoachStatus;
    onboardingSaveStatus81=oldOnboardingSaveStatus;onboardingCoachAction81=oldOnboardingCoachAction;
    onboardingButtons81.Clear();onboardingButtons81.AddRange(oldOnboardingButtons);
    onboardingArrival81=oldOnboardingArrival;onboardingSessionDismissed81=oldOnboardingDismissed;
    onboardingCoaching81=oldOnboardingCoaching;onboardingSkipFailed81=oldOnboardingSkipFailed;
    onboardingRetryPractice81=oldOnboardingRetryPractice;onboardingHunted81=oldOnboardingHunted;
    onboardingMoved81=oldOnboardingMoved;onboardingFired81=oldOnboardingFired;
    onboardingKilled81=oldOnboardingKilled;onboardingBossSeen81=oldOnboardingBossSeen;
    onboardingWon81=oldOnboardingWon;onboardingReturned81=oldOnboardingReturned;
    onboardingCombatOrigin81=oldOnboardingOrigin;onboardingStartMoves81=oldOnboardingStartMoves;
    onboardingConsumedFrame81=oldOnboardingConsumedFrame;onboardingGoal81=oldOnboardingGoal;
    onboardingPage81=oldOnboardingPage;onboardingNextRefresh81=oldOnboardingNextRefresh;
    tutorialPractice132=oldTutorial;tutorialCard132=oldTutorialCard;
    tutorialCardPhase132=oldTutorialPhase;tutorialDialogue132=oldTutorialDialogue;
    tutorialPendingStart132=oldTutorialPendingStart;
    frostStatus126=oldFrostStatus;frostFocused126=oldFrostFocused;frostPaused126=oldFrostPaused;
    huntReportEntry124=oldReportEntry;nextRefresh=oldRefresh;noticeExpiry=oldExpiry;
    lastLockedJournalNotice100=oldNotice;
    pendingNoticeTrail105=oldPendingTrail;
    pendingNoticeShown105=oldPendingShown;
    digTrailRetry105=oldRetry;
    accessProfile81=oldAccess;
    nextAccessRefresh81=oldAccessRefresh;
    // The dictionary is refilled in place, so anything holding this instance sees the restored
    // rows.
    previousAccess81.Clear();foreach(var row in oldAccessCache)previousAccess81[row.Key]=row.Value;
    original.enabled=oldGameEnabled;enabled=oldEnabled;isolatedPolicyInput=oldPolicyInput;
    if(desktopInput!=null)desktopInput.enabled=oldDesktopInputEnabled;
    if(module!=null)module.enabled=oldModuleEnabled;if(ray!=null)ray.enabled=oldRayEnabled;
    // For the event system, its enabled state, navigation and selection are all put back.
    if(es!=null){es.enabled=oldEventEnabled;es.sendNavigationEvents=oldNavigation;es.SetSelectedGameObject(oldSelection);}
    // Destroy takes effect at the end of the frame, so the holder is checked only after the yield
    // below.
    if(holder!=null)Destroy(holder);
    p.stateRestored=ReferenceEquals(game,original) && ReferenceEquals(original.State,oldState);
    // The same object with identical JSON means nothing in the original state changed during the
    // run.
    p.originalStateUnchanged=oldJson==JsonUtility.ToJson(original.State);p.savePathRestored=original.SavePathOverride==oldPath;
    p.servicesRestored=ReferenceEquals(legacyJourney,oldJourney)&&ReferenceEquals(original.LegacyJourney,oldJourney)
     &&ReferenceEquals(fieldJournal,oldJournal)&&ReferenceEquals(excavation,oldDig)&&ReferenceEquals(fieldTrail,oldTrail);
    // The screen counts as restored only when the saved screen is current and no overlay remains.
    p.screenRestored=currentScreen==oldScreen && overlay==null;
    p.enabledRestored=original.enabled==oldGameEnabled && enabled==oldEnabled;
    p.inputRestored=isolatedPolicyInput==oldPolicyInput
     && (desktopInput==null || desktopInput.enabled==oldDesktopInputEnabled)
     && (module==null || module.enabled==oldModuleEnabled)
     && (ray==null || ray.enabled==oldRayEnabled)
     && (es==null || (es.enabled==oldEventEnabled && es.sendNavigationEvents==oldNavigation && es.currentSelectedGameObject==oldSelection));
    // The cache matches when counts agree and each snapshot row is present with the same value: a
    // snapshot {A:true,B:false} passes against an equal live cache, but fails against
    // {A:true,B:true} or one with an extra row.
    p.accessCacheRestored=ReferenceEquals(accessProfile81,oldAccess)
     && nextAccessRefresh81==oldAccessRefresh
     && previousAccess81.Count==oldAccessCache.Count
     && oldAccessCache.All(row=>previousAccess81.TryGetValue(row.Key,out bool value) && value==row.Value);
    p.journalNoticeRestored=lastLockedJournalNotice100==oldNotice;
    p.pendingNoticeCacheRestored=ReferenceEquals(pendingNoticeTrail105,oldPendingTrail)&&pendingNoticeShown105==oldPendingShown
     && ReferenceEquals(digTrailRetry105,oldRetry);
    // Onboarding UI objects are compared by reference and flags by value, and no onboarding lease
    // may remain.
    p.onboardingRestored=ReferenceEquals(onboardingSource81,oldOnboardingSource)
     && ReferenceEquals(onboardingState81,oldOnboardingState)
     && ReferenceEquals(onboardingBrisato81,oldOnboardingBrisato)
     && ReferenceEquals(onboardingCoach81,oldOnboardingCoach)
     && ReferenceEquals(onboardingCoachHeading81,oldOnboardingHeading)
     && ReferenceEquals(onboardingCoachBody81,oldOnboardingBody)
     && ReferenceEquals(onboardingCoachStatus81,oldOnboardingCoachStatus)
     && ReferenceEquals(onboardingSaveStatus81,oldOnboardingSaveStatus)
     && ReferenceEquals(onboardingCoachAction81,oldOnboardingCoachAction)
     && onboardingButtons81.SequenceEqual(oldOnboardingButtons)
     && onboardingLease81==null
     && onboardingArrival81==oldOnboardingArrival
     && onboardingSessionDismissed81==oldOnboardingDismissed
     && onboardingCoaching81==oldOnboardingCoaching
     && onboardingSkipFailed81==oldOnboardingSkipFailed
     && onboardingRetryPractice81==oldOnboardingRetryPractice
     && onboardingHunted81==oldOnboardingHunted
     && onboardingMoved81==oldOnboardingMoved
     && onboardingFired81==oldOnboardingFired
     && onboardingKilled81==oldOnboardingKilled
     && onboardingBossSeen81==oldOnboardingBossSeen
     && onboardingWon81==oldOnboardingWon
     && onboardingReturned81==oldOnboardingReturned
     && onboardingCombatOrigin81==oldOnboardingOrigin
     && onboardingStartMoves81==oldOnboardingStartMoves
     && onboardingConsumedFrame81==oldOnboardingConsumedFrame
     && onboardingGoal81==oldOnboardingGoal
     && onboardingPage81==oldOnboardingPage
     && onboardingNextRefresh81==oldOnboardingNextRefresh;
    p.tutorialStateRestored=ReferenceEquals(tutorialPractice132,oldTutorial)
     && ReferenceEquals(tutorialCard132,oldTutorialCard)
     && Equals(tutorialCardPhase132,oldTutorialPhase)
     && Equals(tutorialDialogue132,oldTutorialDialogue)
     && Equals(tutorialPendingStart132,oldTutorialPendingStart);
    // With a profile file named start.json, any file in the output folder whose name begins with
    // start.json, such as start.json.bak, counts as use.
    p.startupUnused=!File.Exists(p.startupProfile)
     && !Directory.GetFiles(output,Path.GetFileName(p.startupProfile)+"*").Any();
    p.frostStateRestored=ReferenceEquals(frostStatus126,oldFrostStatus) && frostFocused126==oldFrostFocused && frostPaused126==oldFrostPaused;
    bool hadAfter=original.TryGetLastHuntReport124(out var afterReport);
    // Restoration here requires the same report entry object, the same presence of a last report
    // and the same report object.
    p.reportStateRestored=ReferenceEquals(huntReportEntry124,oldReportEntry) && hadAfter==hadReport
     && ReferenceEquals(afterReport,oldReport);
    var normalNow=Campaign107NormalSavePaths();
    // Saves are unchanged when the normal save list has as many paths as were guarded and each
    // guarded file is still listed, exists and has the recorded SHA-256.
    p.existingSavesUnchanged=normalNow.Count==p.guardedSaves.Count
     && p.guardedSaves.All(f=>normalNow.Contains(f.path) && File.Exists(f.path)
       && ProgressionSha256(f.path)==f.sha256);
    // The overall flag holds only when every individual check above passed.
    p.restored=p.frostStateRestored && p.reportStateRestored && p.existingSavesUnchanged
     && p.stateRestored && p.originalStateUnchanged && p.savePathRestored && p.servicesRestored && p.screenRestored
     && p.enabledRestored && p.inputRestored && p.accessCacheRestored && p.journalNoticeRestored
     && p.pendingNoticeCacheRestored && p.onboardingRestored && p.tutorialStateRestored
     && p.coroutinesDrained && p.startupUnused;
   }finally{
    // This write sits in a finally so a proof exists even if a restore step throws; the exception
    // then leaves the coroutine and the second write never happens.
    p.wallSeconds=Time.realtimeSinceStartup-started;File.WriteAllText(proofPath,JsonUtility.ToJson(p,true));
    UnityEngine.Debug.Log("PORT_MOUSE_JOURNEY137_RESTORED: "+p.restored);
   }
   // One frame lets Unity finish the deferred Destroy, after which the destroyed holder compares
   // equal to null.
   yield return null;
   p.objectsDestroyed=holder==null;
   // The proof is rewritten with the destruction result and the longer wall time.
   p.wallSeconds=Time.realtimeSinceStartup-started;File.WriteAllText(proofPath,JsonUtility.ToJson(p,true));
   // The final requirement combines completion, restoration, destruction, and zero save failures
   // and runtime exceptions.
   Mouse137Require(captureError==null && p.completed && p.restored && p.objectsDestroyed && p.saveFailures==0 && p.runtimeExceptions==0,
    "host/input/five-service/object restoration; "+p.error);
   UnityEngine.Debug.Log("PORT_MOUSE_JOURNEY137_OK: fresh natural settlement/earned movement/reload; captures="+p.captureWritten);
  }
 }
}
