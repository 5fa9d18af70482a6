/*
 * Two Unity coroutines run an isolated runtime proof and write a JSON report. Each one first
 * records the app's shared state: the game, journey, journal, excavation and trail services, the
 * current screen, the access cache, and the input and EventSystem settings. It then drives a
 * runner coroutine by hand so that exceptions from any nested enumerator are caught. A finally
 * block restores every recorded value and checks the restoration, the guarded save hashes and the
 * sources. The report is written there, and again one frame later when the outcome is set. The
 * second coroutine follows the same order and also restores pending-notice state and detaches log
 * and fixture handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Random = System.Random;
namespace AlbeTec{
public sealed partial class PortApp:MonoBehaviour{
  /// <summary>
  /// Records state, runs ExcavationRuntime through a manual enumerator stack, then restores and
  /// checks everything; it throws only after the final report is on disk.
  /// </summary>
  IEnumerator Excavation102Proof(string directory){
    var output=Path.GetFullPath(directory);
    var out_=Path.Combine(output,"excavation-guard102-runtime.json");
    // Stops before any state is recorded or changed if a report already exists at this path.
    Excavation102Require(!File.Exists(out_),"refuse existing report overwrite");
    var p=new Excavation102Proof{width=Screen.width,height=Screen.height};
    var original=game;
    var oldState=original.State;
    var oldJourney=legacyJourney;
    var oldField=fieldJournal;
    var oldDig=excavation;
    var oldTrail=fieldTrail;
    var oldPath=original.SavePathOverride;
    var oldScreen=currentScreen;
    var oldLockNotice=lastLockedJournalNotice100;
    var oldGame=original.enabled;var oldApp=enabled;var oldPolicy=isolatedPolicyInput;
    var oldDesktop=desktopInput!=null&&desktopInput.enabled;
    var oldAccess=accessProfile81;
    var oldAccessRefresh=nextAccessRefresh81;
    // A copy rather than a reference, because the finally block clears previousAccess81 and
    // refills it from this snapshot.
    var oldAccessCache=new Dictionary<PortJourneyFeature,bool>(previousAccess81);
    var es=EventSystem.current;
    // The conditional uses Unity's object truth test, so a destroyed EventSystem counts as absent.
    var module=es?es.GetComponent<StandaloneInputModule>():null;
    var ray=canvas.GetComponent<GraphicRaycaster>();
    var oldEs=es!=null&&es.enabled;
    var oldNav=es!=null&&es.sendNavigationEvents;
    var oldModule=module!=null&&module.enabled;
    var oldRay=ray!=null&&ray.enabled;
    var oldSelection=es!=null?es.currentSelectedGameObject:null;
    // Declared outside the try so that the finally block can dispose or destroy whatever the
    // runner handed back through its out parameters, even if it threw.
    GameObject holder=null;LocalGuardedField fixture=null;PortLegacyJourney legacy=null;PortFieldJournal fj=null;PortExcavation dig=null;PortFieldTrail trail=null;Action<string> notices=null;Exception error=null;PngBatchWriter batch=null;
    try{
      // C# does not allow yield return inside a try that has a catch, so the runner is stepped
      // manually. For example, when the runner yields a child IEnumerator, the child is pushed and
      // advanced next. When the child ends it is popped and the runner resumes.
      var stack=new Stack<IEnumerator>();
      stack.Push(ExcavationRuntime(p,oldField,output,out holder,out fixture,out legacy,out fj,out dig,out trail,out batch,out notices));
      while(stack.Count>0&&error==null){
        object current=null;var moved=false;
        // A finished enumerator is popped and disposed so that its own finally blocks run.
        try{moved=stack.Peek().MoveNext();if(moved)current=stack.Peek().Current;else (stack.Pop() as IDisposable)?.Dispose();}
        catch(Exception e){error=e;}
        if(error!=null)break;
        if(!moved)continue;
        if(current is IEnumerator nested){stack.Push(nested);continue;}
        // Any other value, such as null or a wait instruction, is passed up to Unity's scheduler.
        yield return current;
      }
      // Keeps only the exception type and message. The trail proof keeps the full ToString
      // instead.
      if(error!=null){p.error=error.GetType().Name+": "+error.Message;
        // Disposes the rest of the stack and swallows any errors from it, so cleanup continues and
        // the first error stays recorded.
        while(stack.Count>0){try{(stack.Pop() as IDisposable)?.Dispose();}catch(Exception){}}
        // Flushes queued captures even after a failure, so the counts read in finally include
        // them.
        if(batch!=null&&batch.Requested>0)yield return batch.Flush();
      }
    }finally{
      // Counters and error are read before Dispose.
      if(batch!=null){p.asyncRequested=batch.Requested;p.asyncWritten=batch.Written;batch.Dispose();p.captureError=batch.Error??"";}
      if(fixture!=null)fixture.Notice-=notices;
      // Closing the modal comes before ShowScreen and the restores, so the overlay==null check
      // below can hold.
      CloseModal();trail?.Dispose();fj?.Dispose();legacy?.Dispose();
      game=original;legacyJourney=oldJourney;fieldJournal=oldField;excavation=oldDig;fieldTrail=oldTrail;
      lastLockedJournalNotice100=oldLockNotice;
      ShowScreen(oldScreen);
      accessProfile81=oldAccess;nextAccessRefresh81=oldAccessRefresh;
      // Clearing and refilling in place keeps the same dictionary instance that other code holds.
      previousAccess81.Clear();
      foreach(var kv in oldAccessCache)previousAccess81[kv.Key]=kv.Value;
      original.enabled=oldGame;enabled=oldApp;isolatedPolicyInput=oldPolicy;
      if(desktopInput!=null)desktopInput.enabled=oldDesktop;
      if(module!=null)module.enabled=oldModule;
      if(ray!=null)ray.enabled=oldRay;
      if(es!=null){es.enabled=oldEs;es.sendNavigationEvents=oldNav;es.SetSelectedGameObject(oldSelection);}
      // Destroy takes effect at the end of the frame, so holder is checked only after the yield
      // below.
      if(holder!=null){UnityEngine.Object.Destroy(holder);}
      p.stateRestored=ReferenceEquals(game,original)&&ReferenceEquals(original.State,oldState);
      p.savePathRestored=original.SavePathOverride==oldPath;
      p.servicesRestored=ReferenceEquals(legacyJourney,oldJourney)&&ReferenceEquals(original.LegacyJourney,oldJourney)&&ReferenceEquals(fieldJournal,oldField)&&ReferenceEquals(excavation,oldDig)&&ReferenceEquals(fieldTrail,oldTrail);
      p.screenRestored=currentScreen==oldScreen&&overlay==null;
      p.enabledRestored=original.enabled==oldGame&&enabled==oldApp;
      p.inputRestored=isolatedPolicyInput==oldPolicy&&(desktopInput==null||desktopInput.enabled==oldDesktop)&&(module==null||module.enabled==oldModule)&&(ray==null||ray.enabled==oldRay)&&(es==null||(es.enabled==oldEs&&es.sendNavigationEvents==oldNav&&es.currentSelectedGameObject==oldSelection));
      p.accessCacheRestored=ReferenceEquals(accessProfile81,oldAccess)&&nextAccessRefresh81==oldAccessRefresh&&previousAccess81.Count==oldAccessCache.Count&&oldAccessCache.All(kv=>previousAccess81.TryGetValue(kv.Key,out var present)&&present==kv.Value)&&lastLockedJournalNotice100==oldLockNotice;
      // Fails if any normal save was added or removed, or if a guarded file's SHA-256 differs from
      // the hash recorded by the runner.
      var saves=Campaign98NormalSavePaths();p.existingSavesUnchanged=saves.Count==p.guardedSaves.Count&&p.guardedSaves.All(g=>saves.Contains(g.path)&&ProgressionSha256(g.path)==g.sha256);
      // Exactly seven sources must be recorded, and each must pass ExcavationRootUnchanged.
      p.sourceUnchanged=p.sources.Count==7&&p.sources.All(ExcavationRootUnchanged);
      // The source and save checks are left out here; they are combined into outcome instead.
      p.restored=p.stateRestored&&p.savePathRestored&&p.servicesRestored&&p.screenRestored&&p.enabledRestored&&p.inputRestored&&p.accessCacheRestored;
      // Written inside finally so that a report exists even when the runner threw. It is
      // overwritten once the outcome is known.
      File.WriteAllText(out_,JsonUtility.ToJson(p,true));
      Debug.Log("PORT_EXCAVATION_GUARD102_RESTORED: "+p.restored);
    }
    yield return null;
    p.objectsDestroyed=holder==null;
    p.outcome=p.completed&&p.restored&&p.sourceUnchanged&&p.existingSavesUnchanged&&p.objectsDestroyed?"passed":"failed";
    File.WriteAllText(out_,JsonUtility.ToJson(p,true));
    // Throws after the report is saved, carrying any recorded error.
    Excavation102Require(p.outcome=="passed","complete native UI/source/host proof; "+p.error);
    Debug.Log("PORT_EXCAVATION_GUARD102_OK: native Board rollback/preview/unavailable/pending Claim/Retry/reload; ten captures.");
  }
  /// <summary>
  /// Runs the same record, run, restore and check pattern as Excavation102Proof. It adds digMode,
  /// the three pending-notice fields and the fixture and log handlers.
  /// </summary>
  IEnumerator FieldTrailPendingRecoveryProof(string directory){
    var output=Path.GetFullPath(directory);var out_=Path.Combine(output,"field-trail-pending105-runtime.json");
    // Unlike the excavation proof, this one creates the output directory before checking for an
    // existing report.
    Directory.CreateDirectory(output);Trail105Require(!File.Exists(out_),"existing report overwrite refused");
    var p=new Trail105Proof{width=Screen.width,height=Screen.height};
    PngBatchWriter batch=null;GameObject holder=null;
    LocalGuardedField fixture=null;PortLegacyJourney legacy=null;PortFieldJournal fj=null;PortExcavation dig=null;PortFieldTrail trail=null;
    var original=game;var oldState=original.State;var oldJourney=legacyJourney;var oldField=fieldJournal;
    var oldDig=excavation;var oldTrail=fieldTrail;var oldPath=original.SavePathOverride;var oldScreen=currentScreen;
    var oldLockNotice=lastLockedJournalNotice100;var oldMode=digMode;var oldGNotice=pendingNoticeTrail105;
    var oldGGame=pendingNoticeShown105;var oldGRetry=digTrailRetry105;var oldGame=original.enabled;var oldApp=enabled;
    var oldPolicy=isolatedPolicyInput;var oldDesktop=desktopInput!=null&&desktopInput.enabled;var oldAccessApp=accessProfile81;
    var oldRefresh=nextAccessRefresh81;var oldCache=new Dictionary<PortJourneyFeature,bool>(previousAccess81);
    var es=EventSystem.current;var module=es?es.GetComponent<StandaloneInputModule>():null;
    var ray=canvas.GetComponent<GraphicRaycaster>();var oldFocus=es!=null?es.currentSelectedGameObject:null;
    var oldEsEnabled=es!=null&&es.enabled;var oldNav=es!=null&&es.sendNavigationEvents;var oldModuleEnabled=module!=null&&module.enabled;var oldRayEnabled=ray!=null&&ray.enabled;
    // The handlers the runner installs are kept so the finally block can detach the same
    // delegates.
    Action<string> notice=null;Action<PortEnemy,bool> creature=null;Action<string> combat=null;Application.LogCallback logger=null;Exception error=null;
    try{
      var stack=new Stack<IEnumerator>();
      stack.Push(TrailPendingRunner(p,oldField,output,out holder,out fixture,out legacy,out fj,out dig,out trail,out batch,out notice,out logger,out creature,out combat));
      while(stack.Count>0&&error==null){
        object current=null;var moved=false;
        try{moved=stack.Peek().MoveNext();if(moved)current=stack.Peek().Current;else (stack.Pop() as IDisposable)?.Dispose();}
        catch(Exception e){error=e;}
        if(error!=null)break;
        if(!moved)continue;
        if(current is IEnumerator nested){stack.Push(nested);continue;}
        yield return current;
      }
      // The full ToString, including the stack trace, goes into the report.
      if(error!=null){p.error=error.ToString();
        while(stack.Count>0){try{(stack.Pop() as IDisposable)?.Dispose();}catch(Exception){}}
        if(batch!=null&&batch.Requested>0)yield return batch.Flush();
      }
    }finally{
      if(batch!=null){p.asyncRequested=batch.Requested;p.asyncWritten=batch.Written;batch.Dispose();p.captureError=batch.Error??"";}
      Application.logMessageReceived-=logger;
      // Ends any keyboard move the fixture started, after its events have been detached.
      if(fixture!=null){fixture.Notice-=notice;fixture.CreatureEvent-=creature;fixture.CombatEvent-=combat;fixture.EndKeyboardMove();}
      CloseModal();trail?.Dispose();fj?.Dispose();legacy?.Dispose();
      game=original;legacyJourney=oldJourney;fieldJournal=oldField;excavation=oldDig;fieldTrail=oldTrail;digMode=oldMode;ShowScreen(oldScreen);
      lastLockedJournalNotice100=oldLockNotice;
      // These fields are checked by reference at the pending-notice step, so the original objects
      // must be put back, not copies of them.
      pendingNoticeTrail105=oldGNotice;pendingNoticeShown105=oldGGame;digTrailRetry105=oldGRetry;
      accessProfile81=oldAccessApp;nextAccessRefresh81=oldRefresh;previousAccess81.Clear();
      foreach(var kv in oldCache)previousAccess81[kv.Key]=kv.Value;
      original.enabled=oldGame;enabled=oldApp;isolatedPolicyInput=oldPolicy;
      if(desktopInput!=null)desktopInput.enabled=oldDesktop;if(module!=null)module.enabled=oldModuleEnabled;if(ray!=null)ray.enabled=oldRayEnabled;
      if(es!=null){es.enabled=oldEsEnabled;es.sendNavigationEvents=oldNav;es.SetSelectedGameObject(oldFocus);}
      if(holder!=null)UnityEngine.Object.Destroy(holder);
      p.stateRestored=ReferenceEquals(game,original)&&ReferenceEquals(original.State,oldState);
      p.savePathRestored=original.SavePathOverride==oldPath;
      p.servicesRestored=ReferenceEquals(legacyJourney,oldJourney)&&ReferenceEquals(original.LegacyJourney,oldJourney)&&ReferenceEquals(fieldJournal,oldField)&&ReferenceEquals(excavation,oldDig)&&ReferenceEquals(fieldTrail,oldTrail);
      p.screenRestored=currentScreen==oldScreen&&overlay==null;
      p.enabledRestored=original.enabled==oldGame&&enabled==oldApp;
      p.inputRestored=isolatedPolicyInput==oldPolicy&&(desktopInput==null||desktopInput.enabled==oldDesktop)&&(module==null||module.enabled==oldModuleEnabled)&&(ray==null||ray.enabled==oldRayEnabled)&&(es==null||(es.enabled==oldEsEnabled&&es.sendNavigationEvents==oldNav&&es.currentSelectedGameObject==oldFocus));
      p.accessCacheRestored=ReferenceEquals(accessProfile81,oldAccessApp)&&nextAccessRefresh81==oldRefresh&&previousAccess81.Count==oldCache.Count&&oldCache.All(kv=>previousAccess81.TryGetValue(kv.Key,out var present)&&present==kv.Value);
      // The locked-journal notice is checked as its own flag here, rather than inside
      // accessCacheRestored as in the excavation proof.
      p.journalNoticeRestored=lastLockedJournalNotice100==oldLockNotice;
      p.pendingNoticeCacheRestored=ReferenceEquals(pendingNoticeTrail105,oldGNotice)&&pendingNoticeShown105==oldGGame&&ReferenceEquals(digTrailRetry105,oldGRetry);
      var now=Campaign98NormalSavePaths();p.existingSavesUnchanged=now.Count==p.guardedSaves.Count&&p.guardedSaves.All(g=>now.Contains(g.path)&&ProgressionSha256(g.path)==g.sha256);
      // Exactly eight sources must be recorded, and each must pass TrailChanged.
      p.sourceUnchanged=p.sources.Count==8&&p.sources.All(TrailChanged);
      // Adds the journal-notice and pending-notice flags to the same checks the excavation proof
      // makes.
      p.restored=p.stateRestored&&p.savePathRestored&&p.servicesRestored&&p.screenRestored&&p.enabledRestored&&p.inputRestored&&p.accessCacheRestored&&p.journalNoticeRestored&&p.pendingNoticeCacheRestored;
      File.WriteAllText(out_,JsonUtility.ToJson(p,true));Debug.Log("PORT_FIELD_TRAIL_PENDING105_RESTORED: "+p.restored);
    }
    // Waits one frame so that the Destroy call above has taken effect before holder is tested.
    yield return null;
    p.objectsDestroyed=holder==null;
    p.outcome=p.completed&&p.restored&&p.sourceUnchanged&&p.existingSavesUnchanged&&p.objectsDestroyed?"passed":"failed";
    File.WriteAllText(out_,JsonUtility.ToJson(p,true));
    // Throws after the final report is saved, carrying any recorded error.
    Trail105Require(p.outcome=="passed","native pending/Retry/reload/source/restoration proof; "+p.error);
    Debug.Log("PORT_FIELD_TRAIL_PENDING105_OK: six captures; declared movement/protection/bosskill fixtures; native pending/one Retry/reload.");
  }
}
}
