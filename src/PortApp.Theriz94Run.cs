/*
 * Runs as a coroutine that proves the Stage 10 Thorn Therizinosaurus art end to end. It isolates
 * input, checks the reference canvas size, hash-verifies the progression files named by a
 * command-line argument and copies them into the output folder, then loads the copies into a
 * hidden PortGame fixture wired to the app's services. It captures twenty authored poses, each
 * shown original and mirrored, in two batches of ten. It then drives the native boss through a
 * walk, a contact, a hit and two controlled kills, capturing eight event frames. Every result
 * accumulates in the shared report p, and later steps rely on the state left by earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AlbeTec;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec {
 public sealed partial class PortApp : MonoBehaviour {
  sealed partial class Theriz94Session {
   public IEnumerator End(){
    // The run starts only from the Welcome screen, with no overlay, selection or onboarding lease,
    // normal time scale and all reflected hooks (tick, spawn, damage) resolved.
    Theriz94Require(oldScreen=="welcome" && app.overlay==null && oldSelection==null && es!=null && ray!=null && app.onboardingLease81==null && Mathf.Approximately(Time.timeScale,1f) && tick!=null && spawn!=null && damage!=null,"clean Welcome/input/Core baseline");
    original.enabled=false; app.enabled=false; app.isolatedPolicyInput=true;
    if(app.desktopInput!=null)app.desktopInput.enabled=false;
    if(module!=null)module.enabled=false; es.enabled=true; ray.enabled=false;
    // The flag is recomputed from the live enabled states instead of assumed from the assignments
    // above, so any component left active fails the gate.
    p.inputIsolated=!app.enabled&&!original.enabled&&app.isolatedPolicyInput&&es.enabled&&!ray.enabled&&(module==null||!module.enabled)&&(app.desktopInput==null||!app.desktopInput.enabled);
    // The one-frame wait lets the enable changes settle before canvas layout is forced.
    Theriz94Require(p.inputIsolated,"single-owner input isolation"); yield return null;
    Canvas.ForceUpdateCanvases();
    // The app canvas must be 1600×900 within one unit, while the capture size may be either
    // 1600×900 or 1280×720.
    p.referenceLayoutReady=Mathf.Abs(app.Width-1600f)<1f&&Mathf.Abs(app.Height-900f)<1f&&(p.width==1600&&p.height==900||p.width==1280&&p.height==720);
    Theriz94Require(p.referenceLayoutReady,"native900p/720p reference canvas");
    // The source folder comes from the argument after -portProgressionSource, so the flag must be
    // followed by a value.
    string[] args=Environment.GetCommandLineArgs(); int ai=Array.IndexOf(args,"-portProgressionSource");
    Theriz94Require(ai>=0&&ai+1<args.Length,"earned74 source argument");
    p.sourceDirectory=Path.GetFullPath(args[ai+1]);
    p.copiedProfile=Path.Combine(output,"theriz94-earned.profile.json");
    // Separators are trimmed and the comparison ignores case, so "C:\out\" and "c:\OUT" count as
    // the same folder and are rejected.
    Theriz94Require(!string.Equals(output.TrimEnd('\\','/'),p.sourceDirectory.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase),"source/output differ");
    // Each source file must exist and match its expected SHA-256 hash; a receipt is recorded per
    // file in table order.
    for(int i=0;i<PortApp.Apex74Names.Length;i++){string src=Path.Combine(p.sourceDirectory,PortApp.Apex74Names[i]);Theriz94Require(File.Exists(src)&&PortApp.ProgressionSha256(src)==PortApp.Apex74Hashes[i],"earned74 source SHA "+PortApp.Apex74Names[i]);p.sources.Add(new PortApp.ApexSourceReceipt{name=PortApp.Apex74Names[i],sha256=PortApp.Apex74Hashes[i]});}
    // The first two table entries are parsed as JSON: the journey probe report and the host proof.
    var report=JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(Path.Combine(p.sourceDirectory,PortApp.Apex74Names[0])));
    var hostProof=JsonUtility.FromJson<PortApp.ProgressionJourneyHostProof>(File.ReadAllText(Path.Combine(p.sourceDirectory,PortApp.Apex74Names[1])));
    Theriz94Require(report.completed&&report.reloadMatched&&report.chronicleReloadMatched&&report.journalReloadMatched&&report.excavationReloadMatched&&report.fieldTrailReloadMatched&&report.finalStageMask==33554431&&hostProof.completed&&hostProof.restored&&hostProof.sourceUnchanged&&hostProof.copyMatched&&hostProof.earnedBaselineMatched,"earned five-service receipts");
    // Entries from index 2 onward form the profile family: each destination is the copied profile
    // path plus the part of its name after the index-2 name, so index 2 itself maps to the copied
    // profile. Overwrite is off, so an existing destination makes the copy throw.
    for(int i=2;i<PortApp.Apex74Names.Length;i++){string dst=p.copiedProfile+PortApp.Apex74Names[i].Substring(PortApp.Apex74Names[2].Length);File.Copy(Path.Combine(p.sourceDirectory,PortApp.Apex74Names[i]),dst,false);Theriz94Require(PortApp.ProgressionSha256(dst)==PortApp.Apex74Hashes[i],"byte-identical copied family");}
    p.copyMatched=true;
    holder=new GameObject("Isolated earned Theriz94 art QA"); fixture=holder.AddComponent<PortGame>();
    // The fixture stays disabled and reads and writes only the copied profile, never the source
    // folder.
    fixture.enabled=false; fixture.SavePathOverride=p.copiedProfile; fixture.Notice+=notices;
    Theriz94Require(fixture.StartJourney(),"native earned Journey load");
    // The app's services are re-pointed at the fixture. The field trail is built after the
    // excavation because it takes it as a dependency.
    app.game=fixture; app.legacyJourney=legacy=new PortLegacyJourney(fixture,null); fixture.LegacyJourney=legacy; legacy.Load();
    app.fieldJournal=journal=new PortFieldJournal(fixture); journal.Load(); app.excavation=new PortExcavation(fixture); app.excavation.Load();
    app.fieldTrail=trail=new PortFieldTrail(fixture,app.excavation); trail.Load(); fixture.CombatEvent+=combat; fixture.CreatureEvent+=creature;
    // The loaded state must match the report's final state, and all 25 legacy stages must be
    // completed.
    p.earnedBaselineMatched=PortApp.ProgressionSourceMatches(fixture.State,report.final)&&legacy.CompletedStages==25;
    Theriz94Require(p.earnedBaselineMatched,"actual earned baseline");
    // The roster key must belong to the Stage 10 boss alone among stages 1–25, using slot 9, the
    // catalog name and no ally.
    p.mapping=PortRosterAnimationFrames.BossKey(10)==Theriz94Key&&PortDinoFrames.BossSlot(10)==9&&PortDinoFrames.BossSlot(25)==0&&PortCatalog.BossNames[9]=="Thorn Therizinosaurus"&&Enumerable.Range(1,25).All(stage=>stage==10||PortRosterAnimationFrames.BossKey(stage)!=Theriz94Key)&&PortCatalog.Allies.All(ally=>PortRosterAnimationFrames.AllyKey(ally.id)!=Theriz94Key);
    Theriz94Require(p.mapping,"boss-only Stage10/slot9 identity, Stage25/Apex and allies excluded");
    app.ShowScreen("skillTree"); yield return end;

    p.phase="authored-previews";
    var sheet=PortWidgets.Rect(app.screenRoot,"Theriz94 twenty-pose preview",app.Width/2f-390f,110f,780f,650f);
    preview=sheet.gameObject;
    PortWidgets.Shape(sheet,"Theriz94 preview material",0,0,780,650,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealLight,1.5f);
    Text previewTitle=PortWidgets.Text(sheet,"Theriz94 preview title","",20,12,740,62,22,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
    PortWidgets.Text(sheet,"Theriz94 original label","ORIGINAL",30,82,300,28,16,PortWidgets.TealLight,TextAnchor.MiddleCenter,true);
    PortWidgets.Text(sheet,"Theriz94 mirror label","GESPIEGELT",450,82,300,28,16,PortWidgets.TealLight,TextAnchor.MiddleCenter,true);
    PortWidgets.Text(sheet,"Theriz94 preview scope","KUNSTVORSCHAU · Stage10-Wächter · keine Verbündetenrolle",20,590,740,42,15,PortWidgets.Muted,TextAnchor.MiddleCenter,false);
    RawImage originalImage=PortWidgets.Picture(sheet,"Theriz94 original pose",null,0,0,1,1);
    RawImage mirrorImage=PortWidgets.Picture(sheet,"Theriz94 mirrored pose",null,0,0,1,1);
    // Two rows of ten cells give twenty poses, and each batch gets its own capture instance.
    for(int row=0;row<2;row++){
     captures=new PortQaFrameCapture(output,10,30f);
     // Cells map onto a four-column pose grid: cell 13 gives row 3, column 1. The first batch
     // spans rows 0–2 and the second rows 2–4.
     for(int cell=row*10;cell<row*10+10;cell++){int cellRow=cell/4,cellColumn=cell%4;PortDinoFrames.Frame source;Theriz94Require(PortRosterAnimationFrames.TryFrame(Theriz94Key,cellRow,cellColumn,out source),"authored resource/metadata "+cellRow+":"+cellColumn);
      previewTitle.text="Thorn Therizinosaurus · "+(new[]{"Ruhe","Lauf","Angriff","Treffer / Erholung","Niederlage"}[cellRow])+" · "+cellColumn;
      // The frame is sized to 185 and placed by its top-left offset from anchor (180,535). The y
      // value is negated because the offset grows downward.
      var size=source.Size(185);var at=source.TopLeft(new Vector2(180,535),size,false);originalImage.rectTransform.anchoredPosition=new Vector2(at.x,-at.y);originalImage.rectTransform.sizeDelta=size;originalImage.texture=source.texture;originalImage.uvRect=source.uv;
      // The mirrored copy is anchored at x 600 with the flipped UV rectangle, which the next check
      // requires to have negative width.
      var mirrored=source.TopLeft(new Vector2(600,535),size,true);mirrorImage.rectTransform.anchoredPosition=new Vector2(mirrored.x,-mirrored.y);mirrorImage.rectTransform.sizeDelta=size;mirrorImage.texture=source.texture;mirrorImage.uvRect=source.Uv(true);
      yield return end;
      // This runs after the frame renders, confirming the assigned UVs stuck and that the UV
      // bounds and foot pivot lie within 0..1.
      Theriz94Require(originalImage.uvRect==source.uv&&mirrorImage.uvRect==source.Uv(true)&&mirrorImage.uvRect.width<0&&source.footPivot.x>=0&&source.footPivot.x<=1&&source.footPivot.y>=0&&source.footPivot.y<=1&&source.uv.xMin>=0&&source.uv.xMax<=1&&source.uv.yMin>=0&&source.uv.yMax<=1,"original/mirrored UV and measured ground anchor");
      p.mirrorChecks++;string file="theriz94-pose-row"+cellRow+"-col"+cellColumn+".png";Theriz94Require(captures.Capture(Path.Combine(output,file)),"preview async capture "+captures.Error);p.previews.Add(file);source=default(PortDinoFrames.Frame);
     }
     yield return captures.Flush();
     // Each batch must have requested and written exactly ten files before its capture is
     // disposed.
     p.asyncRequested+=captures.Requested;p.asyncWritten+=captures.Written;Theriz94Require(captures.Succeeded&&captures.Requested==10&&captures.Written==10,"ten-preview batch drained");captures.Dispose();captures=null;
    }
    p.authoredPngs=p.previews.Count;preview.SetActive(false);UnityEngine.Object.Destroy(preview);preview=null;
    // All twenty preview writes must be drained, with no capture open, before any timed combat
    // frame.
    p.previewBatchesFlushedBeforeCombat=p.asyncRequested==20&&p.asyncWritten==20&&captures==null;Theriz94Require(p.previewBatchesFlushedBeforeCombat,"preview drainage before timing");
    // Sized for the eight world and result event frames checked later.
    captures=new PortQaFrameCapture(output,8,30f);
    p.phase="native-stage10-world-events";
    // The && chain stops at the first failed selection, so no later selection runs after a
    // failure.
    Theriz94Require(legacy.SelectMode("standard")&&fixture.SetBiome("jungle")&&fixture.SetExpedition("standard")&&fixture.SetEncounterEvent("off")&&fixture.SelectStage(10),"native Stage10 replay selection");
    app.Theriz94BeginHunt(fixture);app.ShowScreen("combat");yield return null;yield return end;
    // Spawn number 1 fills p.bosses[0]. Its stage, image index, slot, name and native stats are
    // checked before the fixture positions are forced.
    PortState state=fixture.State;PortEnemy boss=app.Theriz94Spawn(fixture,spawn,p,1);PortApp.Theriz94Boss proofBoss=p.bosses[0];p.nativeStage10Identity=proofBoss.stage==10&&proofBoss.imageIndex==9&&proofBoss.slot==9&&proofBoss.name=="Thorn Therizinosaurus";p.nativeStats=proofBoss.nativeStats;
    Theriz94Require(p.nativeStage10Identity&&p.nativeStats,"native Stage10 boss stats before fixtures");
    // The boss is placed right of the player with a target 300 units to its left, and its wander
    // timer is cleared, so the next ticks walk it.
    state.player.x=fixture.OriginalCanvasWidth*.25f;state.player.y=fixture.OriginalCanvasHeight*.52f;state.player.targetX=state.player.x;state.player.targetY=state.player.y;boss.x=fixture.OriginalCanvasWidth*.78f;boss.y=fixture.OriginalCanvasHeight*.38f;boss.targetX=boss.x-300f;boss.targetY=boss.y;boss.wanderTimer=0;
    // For up to two unscaled seconds, each frame ticks the core, waits for the end of the frame
    // and observes the pose. The loop stops once four walk poses are seen or the trace is
    // interrupted.
    float walkStart=boss.x;var walk=PortApp.Theriz94NewTrace(p,"boss-walk",1,true);float until=Time.unscaledTime+2f;while(Time.unscaledTime<until&&walk.next<4&&!walk.interrupted){yield return null;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,walk,p);yield return end;app.Theriz94ObserveWorld(walk,boss,null,output,p);}
    // The boss must also have moved more than one unit, so a static walk animation does not pass.
    walk.coreMoved=Mathf.Abs(boss.x-walkStart)>1f;walk.passed=PortApp.Theriz94TracePassed(walk);Theriz94Require(walk.passed,"one ordered native boss walk cycle");
    // The boss waits 12 units beyond touching distance for three settle ticks. It then overlaps by
    // 4: with radii 40 and 20, it sits first at player.x+72, then at player.x+56.
    boss.x=state.player.x+boss.radius+state.player.radius+12;boss.y=state.player.y;boss.targetX=boss.x;boss.targetY=boss.y;boss.contactTimer=0;boss.wanderTimer=0;
    for(int i=0;i<3;i++){yield return null;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,null,p);yield return end;}
    boss.x=state.player.x+boss.radius+state.player.radius-4;boss.targetX=boss.x;
    // Contact is counted only when a tick raises the boss contact timer by more than 0.001.
    var contact=PortApp.Theriz94NewTrace(p,"boss-contact",2,true);until=Time.unscaledTime+1.4f;while(Time.unscaledTime<until&&!contact.returned&&!contact.interrupted){yield return null;float before=boss.contactTimer;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,contact,p);if(boss.contactTimer>before+.001f){proofBoss.contact=true;p.actualContact=true;}yield return end;app.Theriz94ObserveWorld(contact,boss,captures,output,p);}
    contact.passed=PortApp.Theriz94TracePassed(contact);Theriz94Require(p.actualContact&&contact.passed,"actual native contact and complete attack/recovery");
    // The boss is moved away from the player and settled for three ticks before the hit.
    boss.x=fixture.OriginalCanvasWidth*.74f;boss.y=state.player.y;boss.targetX=boss.x;boss.targetY=boss.y;boss.wanderTimer=0;
    for(int i=0;i<3;i++){yield return null;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,null,p);yield return end;}
    // The damage hook is invoked with an amount of 1, and the boss health before and after shows
    // whether a native HP drop happened.
    var hitTrace=PortApp.Theriz94NewTrace(p,"boss-hit",3,true);yield return null;proofBoss.hitHealthBefore=boss.health;damage.Invoke(fixture,new object[]{boss,1f,boss.x,boss.y,false});proofBoss.hitHealthAfter=boss.health;proofBoss.nativeHpDrop=proofBoss.hitHealthAfter<proofBoss.hitHealthBefore;p.actualHpDrop=proofBoss.nativeHpDrop;
    PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,hitTrace,p);yield return end;app.Theriz94ObserveWorld(hitTrace,boss,captures,output,p);until=Time.unscaledTime+1.4f;while(Time.unscaledTime<until&&!hitTrace.returned&&!hitTrace.interrupted){yield return null;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,hitTrace,p);yield return end;app.Theriz94ObserveWorld(hitTrace,boss,captures,output,p);}
    hitTrace.passed=PortApp.Theriz94TracePassed(hitTrace);Theriz94Require(p.actualHpDrop&&hitTrace.passed,"actual native HP drop and complete hit/recovery");
    // Damage of health+1 makes the kill lethal. Exactly one new roster defeat event must fire,
    // combat must end and the boss must be flagged defeated.
    var defeat=PortApp.Theriz94NewTrace(p,"world-defeat",4,false);int defeatSignals=app.combatView.RosterDefeatEventCount;yield return null;proofBoss.killHealthBefore=boss.health;damage.Invoke(fixture,new object[]{boss,boss.health+1,boss.x,boss.y,false});proofBoss.killHealthAfter=boss.health;proofBoss.killFrame=Time.frameCount;proofBoss.defeatSignals=app.combatView.RosterDefeatEventCount-defeatSignals;proofBoss.killed=!state.inCombat&&state.bossDefeated&&proofBoss.defeatSignals==1;
    Theriz94Require(proofBoss.killed&&app.combatView.LastDefeatedRosterKey==Theriz94Key,"native Stage10 first defeat snapshot");yield return end;
    // No core ticks run here, and postCombatTicksAbsent turns false for good if any frame still
    // reports combat.
    app.Theriz94ObserveWorld(defeat,boss,captures,output,p);until=Time.unscaledTime+1.2f;while(Time.unscaledTime<until&&!defeat.interrupted&&defeat.next<4){yield return null;p.postCombatTicksAbsent&=!fixture.State.inCombat;yield return end;app.Theriz94ObserveWorld(defeat,boss,captures,output,p);}
    defeat.passed=PortApp.Theriz94TracePassed(defeat);
    // The result handler is not yet subscribed, so this first defeat must play in the world with
    // no overlay.
    p.firstWorldWithoutResult=app.overlay==null;p.actualWorldDefeat=defeat.passed&&p.firstWorldWithoutResult;Theriz94Require(p.actualWorldDefeat,"existing production world defeat0..3 without result overlay");
    // The first victory is committed and the journal saved before the second run starts.
    Theriz94Require(legacy.TryCommitPendingVictory(),"first native controlled victory settled");journal.Save();
    app.ShowScreen("skillTree");yield return null;
    // Subscribing HandleCombatEvent makes the second kill open the result overlay, and
    // subscribedResult records that the subscription is live.
    p.phase="native-stage10-result";fixture.CombatEvent+=app.HandleCombatEvent;subscribedResult=true;app.Theriz94BeginHunt(fixture);app.ShowScreen("combat");yield return null;yield return end;
    // Spawn number 2 fills p.bosses[1], and the state reference is refreshed for the new hunt.
    boss=app.Theriz94Spawn(fixture,spawn,p,2);proofBoss=p.bosses[1];state=fixture.State;state.player.x=fixture.OriginalCanvasWidth*.25f;state.player.y=fixture.OriginalCanvasHeight*.52f;state.player.targetX=state.player.x;state.player.targetY=state.player.y;boss.x=fixture.OriginalCanvasWidth*.72f;boss.y=state.player.y;boss.targetX=boss.x;boss.targetY=boss.y;
    for(int i=0;i<3;i++){yield return null;PortApp.Theriz94Tick(fixture,legacy,journal,trail,tick,null,p);yield return end;}defeatSignals=app.combatView.RosterDefeatEventCount;yield return null;proofBoss.killHealthBefore=boss.health;damage.Invoke(fixture,new object[]{boss,boss.health+1,boss.x,boss.y,false});proofBoss.killHealthAfter=boss.health;proofBoss.killFrame=Time.frameCount;proofBoss.defeatSignals=app.combatView.RosterDefeatEventCount-defeatSignals;proofBoss.killed=!state.inCombat&&state.bossDefeated&&proofBoss.defeatSignals==1;Theriz94Require(proofBoss.killed,"second native Stage10 controlled defeat");
    // Each frame looks for an active defeat view in the overlay. Once one appears, the modal id,
    // roster identity and last boss name must match the Stage 10 kill.
    var result=PortApp.Theriz94NewTrace(p,"result-defeat",4,false);PortRosterDefeatView overlayView=null;until=Time.unscaledTime+1.5f;while(Time.unscaledTime<until&&!result.interrupted&&result.next<4){yield return null;yield return end;overlayView=app.overlay!=null?app.overlay.GetComponentInChildren<PortRosterDefeatView>(false):null;if(overlayView!=null){Theriz94Require(app.modalId=="bossResult"&&overlayView.Identity==PortApp.Theriz94Key&&state.lastBossName==PortCatalog.BossNames[9],"native result identity/name from actual Stage10 kill");app.Theriz94ObserveResult(result,overlayView,captures,output,p);}}
    // The overlay must finish on column 3, its final held pose.
    result.passed=PortApp.Theriz94TracePassed(result);p.actualResult=proofBoss.result=result.passed;p.finalResultPose=overlayView!=null&&overlayView.CurrentColumn==3;Theriz94Require(p.actualResult&&p.finalResultPose,"full native result0..3 and final hold");
    // The event batch must write exactly eight files. With the twenty previews, that gives 28 in
    // total.
    yield return captures.Flush();p.asyncRequested+=captures.Requested;p.asyncWritten+=captures.Written;p.captureError=captures.Error??"";p.eventPngs=p.frames.Count;Theriz94Require(captures.Succeeded&&captures.Requested==8&&captures.Written==8,"eight native event frames drained");captures.Dispose();captures=null;
    // This uses realtime with a five-second limit, so the modal's own return is awaited regardless
    // of time scale.
    until=Time.realtimeSinceStartup+5f;while(app.modalId=="bossResult"&&Time.realtimeSinceStartup<until){yield return null;}
    p.nativeResultReturned=app.overlay==null&&app.modalId==""&&app.currentScreen=="skillTree";p.resultLifecycleDrained=p.nativeResultReturned;Theriz94Require(p.nativeResultReturned,"native result auto-return completed before restoration");
    // The result handler is unsubscribed before the second victory is committed.
    fixture.CombatEvent-=app.HandleCombatEvent;subscribedResult=false;Theriz94Require(legacy.TryCommitPendingVictory(),"second native controlled victory settled");journal.Save();
    // The caption check applies only when captions are enabled: it needs live samples and a gap of
    // at least 6.
    p.caption97Passed=p.caption97Enabled&&p.captionSamples>0&&p.captionMinGap>=6f;if(p.caption97Enabled)Theriz94Require(p.caption97Passed,"optional Thorn caption geometry: valid live samples and ≥6 source-pixel gap");
    // All gates are combined. Core and service tick counts must be equal, no two core ticks may
    // share a frame, and there must be five passing traces and no save failures.
    p.completed=p.mapping&&p.copyMatched&&p.earnedBaselineMatched&&p.authoredPngs==20&&p.mirrorChecks==20&&p.eventPngs==8&&p.asyncRequested==28&&p.asyncWritten==28&&p.nativeBossVictories==2&&p.nativeBossDefeats==2&&p.nativeStats&&p.bosses.All(b=>b.nativeStats&&b.killed)&&p.traces.Count==5&&p.traces.All(t=>t.passed)&&p.postCombatTicksAbsent&&p.coreTicks==p.serviceTicks&&p.coreTickFrames.Distinct().Count()==p.coreTickFrames.Count&&p.saveFailures==0&&(!p.caption97Enabled||p.caption97Passed);
    Theriz94Require(p.completed,"bounded28 frames, five native traces and two labeled controlled kills");
   }
  }
 }
}
