/*
 * Drives a scripted, mouse-only first journey on a throwaway profile and then checks that the
 * result survives a reload. Mouse137ExecuteCore is an iterator coroutine. It confirms a clean
 * Welcome baseline and isolated save and settings paths, hashes the normal saves, parks the
 * regular input, and swaps a new PortGame fixture and its journal, excavation, trail and legacy
 * services into the app. It then starts the journey through UI presses, buys sword levels, and
 * runs up to three stage-1 hunts, clicking screen corners when enemies close in, all within a
 * 240-second wall-clock budget. Finally it saves, snapshots every service, reloads them from the
 * profile and compares the results, recording each finding on p.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace AlbeTec {
 public sealed partial class PortApp:MonoBehaviour {
  private sealed partial class Mouse137Harness {
  /// <summary>Disposable-profile, original-price mouse proof. Never uses the authored profile.</summary>
  internal IEnumerator<object> Mouse137ExecuteCore(){bool ok=oldScreen=="welcome"&&app.overlay==null&&oldSelection==null&&es!=null&&ray!=null&&app.onboardingLease81==null&&app.onboardingCoach81==null&&app.onboardingBrisato81==null&&app.onboardingButtons81.Count==0&&oldTutorial==null&&oldTutorialCard==null&&Mathf.Approximately(Time.timeScale,1);
   // The EventSystem and raycaster must exist because every later step acts through UI presses and
   // pointer hits rather than direct calls.
   Mouse137Require(ok,"clean Welcome/guide/input baseline");
   // Either a 1600x900 or a 1280x720 window passes, but only while the app still reports a
   // 1600x900 reference size to within one unit.
   Mouse137Require((p.width==1600&&p.height==900||p.width==1280&&p.height==720)&&Mathf.Abs(app.Width-1600)<1&&Mathf.Abs(app.Height-900)<1,"native900/720 with1600x900reference");
   // The separator appended to output stops a sibling folder that shares the same prefix from
   // matching. The trailing "*" in the file search also catches sidecar files named after the
   // profile.
   p.earlyIsolation=original.SavePathOverride==p.startupProfile&&Path.GetFullPath(p.startupProfile).StartsWith(output+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Directory.GetFiles(output,Path.GetFileName(p.startupProfile)+"*").Length==0;
   p.settingsIsolated=p.settingsPath==Path.Combine(output,"desktop-display119.json");
   Mouse137Require(p.earlyIsolation&&p.settingsIsolated,"early owned missing GUID/startup/settings");
   // Each normal save path is hashed before anything changes, and the hashes are kept in
   // p.guardedSaves.
   foreach(string save in Campaign107NormalSavePaths())p.guardedSaves.Add(new Mouse137Guard{path=save,sha256=ProgressionSha256(save)});
   // Navigation events are turned off while the raycaster stays on, so the UI is reached only
   // through pointer raycast hits and not through keyboard or controller focus.
   original.enabled=false;app.isolatedPolicyInput=true;if(app.desktopInput!=null)app.desktopInput.enabled=false;if(module!=null)module.enabled=false;es.enabled=true;es.sendNavigationEvents=false;ray.enabled=true;
   // Each flag is read back after being set, and the combined result is stored so the report
   // reflects the actual component states.
   p.inputIsolated=!original.enabled&&app.isolatedPolicyInput&&(app.desktopInput==null||!app.desktopInput.enabled)&&(module==null||!module.enabled)&&es.enabled&&!es.sendNavigationEvents&&ray.enabled;
   Mouse137Require(p.inputIsolated,"physical input parked; EventSystemfirsthits enabled");
   // A new GUID in the file name gives a profile family that must have no files yet, sidecars
   // included.
   p.profile=Path.Combine(output,"mouse137-"+Guid.NewGuid().ToString("N")+".profile.json");Mouse137Require(!Directory.GetFiles(output,Path.GetFileName(p.profile)+"*").Any(),"new GUID family absent");
   // The fixture saves only to the new profile, and its notices reach both the local collector and
   // the app.
   holder=new GameObject("Own genuinely fresh mouse Journey137");fixture=holder.AddComponent<PortGame>();fixture.SavePathOverride=p.profile;fixture.Notice+=notices;fixture.Notice+=app.Notify;
   Application.logMessageReceived+=logger;
   journal=new PortFieldJournal(fixture);dig=new PortExcavation(fixture);trail=new PortFieldTrail(fixture,dig);legacy=new PortLegacyJourney(fixture,null);fixture.LegacyJourney=legacy;
   // The app's onboarding is disposed before the fixture and its services are installed, so the
   // app's screens drive the fixture. The bound flag records that this swap took place.
   app.DisposeOnboarding81();app.game=fixture;app.legacyJourney=legacy;app.fieldJournal=journal;app.excavation=dig;app.fieldTrail=trail;legacy.Changed+=app.ChronicleChanged;fixture.CombatEvent+=app.HandleCombatEvent;fixture.CombatEvent+=combat;fixture.CreatureEvent+=creature;bound=true;
   app.enabled=true;captures=new PortQaFrameCapture(output,8,30);app.ShowScreen("welcome");yield return Settle();
   // This state is captured right after Start Journey, while the intro is still pending.
   Press("Start Journey");yield return Settle();p.initialStateJson=JsonUtility.ToJson(fixture.State);
   p.freshNative=fixture.IsJourney&&fixture.JourneyIntroPending&&fixture.State.journeyIntroVersion==1&&fixture.State.playerLevel==1&&fixture.State.coins==0&&fixture.Level("sword")==1&&fixture.State.achievementStats.upgradesPurchased==0&&legacy.CompletedStages==0&&legacy.TotalVictories==0&&fixture.State.currentStageLevel==1&&fixture.State.maxStageUnlocked==1&&fixture.State.unlockedSkills.Count==0&&fixture.State.allyUpgrades.Count==0&&fixture.State.claimedAchievements.Count==0&&dig.StorageState==PortDigStorageState.Fresh&&!trail.OptIn&&!trail.HasHint&&!trail.HasPendingVictory;
   Mouse137Require(p.freshNative&&app.modalId==GuideModal81,"actual first-hit native fresh StartJourney and Brisato arrival");
   // The skip is checked both in memory and on disk: the profile file must deserialize with
   // journeyIntroVersion 2.
   Press("Brisato skip");yield return Settle();p.introSkipped=!fixture.JourneyIntroPending&&fixture.State.journeyIntroVersion==2&&app.overlay==null&&!fixture.State.inCombat&&JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile)).journeyIntroVersion==2;
   Mouse137Require(p.introSkipped,"normal skip UI persisted acknowledgment, no forced hunt");p.normalUpdates=fixture.enabled&&app.enabled;p.operation="fresh acknowledged hub";yield return Capture("137-00-fresh-hub.png");
   // Sword levels 2 through 10 give nine purchases, and each one must cost 0. The check below
   // therefore expects nine zero-cost buys with coins still at 0.
   yield return Buy("sword",true);while(fixture.Level("sword")<10){Mouse137Require(fixture.Cost("sword")==0,"original free sword price");yield return Buy("sword",false);}
   Mouse137Require(p.zeroCostPurchases==9&&fixture.Level("sword")==10&&fixture.State.coins==0&&fixture.State.achievementStats.upgradesPurchased==9&&fixture.Level("upgrade_5")==0,"nine native free sword improvements; no premature achievement funding");
   app.Refresh();yield return Settle();yield return Capture("137-01-sword10-precombat.png");
   // Every attempt stays on stage 1. The loop stops early once 240 seconds have passed since
   // started.
   for(int attempt=1;attempt<=3;attempt++){
    if(Time.realtimeSinceStartup-started>=240){p.budgetLimited=true;break;}
    Mouse137Require(!fixture.State.inCombat&&app.overlay==null&&p.nativeVictories==0&&fixture.State.currentStageLevel==1&&!legacy.HasCompletedStage(1),"lowest uncompleted frontier only, never replay a win");
    // With lastMoveCore set to -100, the first threat in a hunt can trigger a click at once,
    // because combatTimer minus -100 is at least 3.
    activeHunt=new Mouse137Hunt{index=attempt,stage=1,startWall=Time.realtimeSinceStartup-started,coinsBefore=fixture.State.coins};p.hunts.Add(activeHunt);lastMoveCore=-100;
    // Any pending combat choice is answered with "Choose buff" until it clears. The loop then
    // waits up to 3 real seconds for combat and the combat screen to appear together.
    Press("Start Combat");yield return null;while(fixture.State.pendingCombatChoice){yield return Settle();Press("Choose buff");yield return null;}float deadline=Time.realtimeSinceStartup+3;while(!(fixture.State.inCombat&&app.currentScreen=="combat")&&Time.realtimeSinceStartup<deadline)yield return null;
    Mouse137Require(fixture.State.inCombat&&activeHunt.starts==1&&fixture.State.currentStageLevel==1&&app.overlay==null,"ordinary native Start/normal App screen");
    activeHunt.startCore=fixture.State.combatTimer;activeHunt.startClicks=fixture.State.movementClicks;
    // A hunt must begin with its click counter refilled to the maximum, and that maximum must be 5
    // or 7.
    Mouse137Require(activeHunt.startClicks==fixture.State.maxMovementClicks&&(activeHunt.startClicks==5||activeHunt.startClicks==7),"native finite hunt refill only");
    if(activeHunt.startClicks==7&&!secondStartCaptured){p.sevenClickStartObserved=true;secondStartCaptured=true;yield return Capture("137-06-second-hunt-native-seven.png");}
    // A hunt ends when combat ends, when the 240-second total budget runs out, or after 65 seconds
    // for this hunt alone.
    while(fixture.State.inCombat&&Time.realtimeSinceStartup-started<240&&Time.realtimeSinceStartup-started-activeHunt.startWall<65){
     // This runs every frame: the guards are checked, and the hero must not be moving by keyboard
     // or using a skill.
     CheckGuards();PortState st=fixture.State;Mouse137Require(fixture.enabled&&app.enabled&&!original.enabled&&!fixture.KeyboardMoving&&string.IsNullOrEmpty(st.activeSkill),"normal single App/Core ownership, mouse-only no skills");
     // A movement click is marked as a real move the first time the hero comes within 16 units
     // of the clicked point, and the frame and position are recorded.
     foreach(var m in p.pointers.Where(m=>m.movement&&!m.actualMove)){float d=Vector2.Distance(new Vector2(st.player.x,st.player.y),new Vector2(m.targetX,m.targetY));if(d<=16){m.actualMove=true;m.observedFrame=Time.frameCount;m.observedX=st.player.x;m.observedY=st.player.y;m.distance=d;}}
     var hero=new Vector2(st.player.x,st.player.y);var enemies=st.enemies.Where(e=>e.health>0).ToArray();
     // An enemy counts as a threat when its distance from the hero is under both radii plus a
     // margin. The margin is 110 for ordinary enemies and aura plus 60 for bosses. For example,
     // radii of 20 and 15 give a threat below 145 units.
     bool threat=enemies.Any(e=>Vector2.Distance(hero,new Vector2(e.x,e.y))<e.radius+st.player.radius+(e.isBoss?e.auraRadius+60:110));
     // The hero counts as arrived within 3 units of its current move target.
     bool arrived=Vector2.Distance(hero,new Vector2(st.player.targetX,st.player.targetY))<3;
     // Before the boss spawns, the last click is held in reserve (movementClicks>1). At least 3
     // seconds of combat time must also pass between moves.
     if(threat&&arrived&&st.movementClicks>0&&(st.bossSpawned||st.movementClicks>1)&&st.combatTimer-lastMoveCore>=3f){
       float w=fixture.OriginalCanvasWidth,h=fixture.OriginalCanvasHeight;
       // The candidates are the four corners inset by 80 units, dropping any within 120 of the
       // hero. The pick is the corner whose nearest enemy edge is farthest away. On a 1600 by 900
       // canvas the corners are (80,80), (1520,80), (1520,820) and (80,820). With no enemies every
       // corner scores 0, so the first remaining one wins.
       var target=new[]{new Vector2(80,80),new Vector2(w-80,80),new Vector2(w-80,h-80),new Vector2(80,h-80)}.Where(v=>Vector2.Distance(hero,v)>120).OrderByDescending(v=>enemies.Length==0?0:enemies.Min(e=>Vector2.Distance(v,new Vector2(e.x,e.y))-e.radius-st.player.radius)).First();
       CapturePointer(target);
       // Only the first threatened click in the whole run is captured.
       if(!threatCaptured){threatCaptured=true;yield return Capture("137-02-real-threat-mouse-target.png");}
     }
     yield return null;
    }
    // If combat is still running after the loop, the budget was hit. The hunt is exited through
    // the UI, its end values are recorded, and no more attempts are made.
    if(fixture.State.inCombat){p.budgetLimited=true;Press("Exit Combat");yield return Settle();p.normalExit=!fixture.State.inCombat;activeHunt.outcome="bounded-native-exit";activeHunt.endWall=Time.realtimeSinceStartup-started;activeHunt.endCore=fixture.State.combatTimer;activeHunt.endClicks=fixture.State.movementClicks;break;}
    Mouse137Require(activeHunt.settled&&(activeHunt.outcome=="death"||activeHunt.outcome=="victory"),"actual native terminal event, not candidate state");
    // The loop waits up to 3 seconds for the modal that matches the outcome: "bossResult" for a
    // victory and "death" otherwise.
    p.operation="native result wait";float resultDeadline=Time.realtimeSinceStartup+3;string resultId=activeHunt.outcome=="victory"?"bossResult":"death";while(app.modalId!=resultId&&Time.realtimeSinceStartup<resultDeadline)yield return null;
    activeHunt.resultSeen=app.modalId==resultId&&app.overlay!=null;Mouse137Require(activeHunt.resultSeen,"native ResultNextFrame modal");
    if(!resultCaptured){resultCaptured=true;yield return Capture("137-03-first-natural-result.png");}
    if(activeHunt.outcome=="victory"){
     Mouse137Require(activeHunt.bossSpawns==1&&activeHunt.bossKills==1,"actual native boss spawn and CreatureEvent defeat before victory");
     // After a victory, the result modal gets up to 6 seconds to close by itself. The game must
     // then be on the skill tree with no overlay.
     float settleWait=Time.realtimeSinceStartup+6;while(app.modalId=="bossResult"&&Time.realtimeSinceStartup<settleWait)yield return null;
     activeHunt.naturalHub=app.overlay==null&&app.currentScreen=="skillTree"&&!fixture.State.inCombat;
     Mouse137Require(activeHunt.naturalHub,"actual four-second VictoryReturn");
    }else{yield return PressAndSettle("Return to Skill Tree");}
    // Any pending victory must commit here, leaving nothing pending before the next hunt.
    Mouse137Require(legacy.TryCommitPendingVictory()&&!legacy.HasPendingVictory,"native pending Chronicle settlement");
    yield return AfterHunt();
    // The earned-seven frame is captured once, detected by its file name in p.frames.
    if(p.movementEarned&&p.frames.All(f=>f.file!="137-05-earned-seven-capacity.png"))yield return Capture("137-05-earned-seven-capacity.png");
    // The loop stops after a victory, or from attempt 2 onward once extra movement has been
    // earned.
    if(p.nativeVictories>0||attempt>=2&&p.movementEarned)break;
   }
   // This holds only if there were at most three hunts, all on stage 1, with at most one victory,
   // and any victory was the last hunt.
   p.noPostWinHunt=p.hunts.Count<=3&&p.hunts.All(h=>h.stage==1)&&p.hunts.Count(h=>h.outcome=="victory")<=1&&(p.nativeVictories==0||p.hunts.Last().outcome=="victory");
   if(fixture.State.inCombat){Press("Exit Combat");yield return Settle();p.normalExit=!fixture.State.inCombat;}
   // If any settlement happened, the journal must also be Ready and reading from its primary
   // source.
   Mouse137Require(app.overlay==null&&!fixture.State.inCombat,"settled final hub");Mouse137Require(legacy.TryCommitPendingVictory()&&journal.TrySave()&&fixture.TrySave(),"actual final Chronicle/Journal/Profile checkpoints");p.journalCheckpointReady=JournalReady()&&(p.settlements==0||journal.StorageState==PortJournalStorageState.Ready&&journal.ViewSource==PortJournalViewSource.Primary);
   // The profile file is round-tripped through PortState before being compared with the in-memory
   // JSON, so differences in formatting alone do not count. "<missing>" is used when there is no
   // chronicle file.
   p.finalStateJson=JsonUtility.ToJson(fixture.State);p.finalProfileJson=File.ReadAllText(p.profile);p.finalProfileHash=ProgressionSha256(p.profile);p.finalChronicleHash=File.Exists(p.profile+".chronicle.json")?ProgressionSha256(p.profile+".chronicle.json"):"<missing>";p.profileCheckpointMatched=JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson))==p.finalStateJson;
   p.finalChronicle=ChronicleSnapshot();p.finalJournal=JournalSnapshot();p.finalJournalHash=JournalHash();p.finalDig=JsonUtility.ToJson(dig.State);p.finalTrail=TrailSnapshot();
   Mouse137Require(p.profileCheckpointMatched&&p.journalCheckpointReady,"already committed disk/RAM and clean ready Journal before reload");
   var chronicle=File.Exists(p.profile+".chronicle.json")?JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile+".chronicle.json")):null;p.victoryReceipts=chronicle?.victoryReceipts?.ToList()??new List<string>();
   // Receipts must match the victory count. Each must parse as a 32-digit "N" GUID, none may
   // repeat, and the completed stages must equal the number of victories.
   p.victoryReceiptMatched=p.victoryReceipts.Count==p.nativeVictories&&p.victoryReceipts.All(x=>Guid.TryParseExact(x,"N",out _))&&p.victoryReceipts.Distinct().Count()==p.victoryReceipts.Count&&legacy.CompletedStages==p.nativeVictories&&(p.nativeVictories==0||legacy.HasCompletedStage(1));
   if(p.nativeVictories>0)p.hunts.First(h=>h.outcome=="victory").receipt=p.victoryReceipts.Single();
   p.operation="native final StartJourney reload";
   // StartJourney reloads the profile first, then each service reloads from its own file, and
   // onboarding is restarted last.
   Mouse137Require(fixture.StartJourney(),"native final profile reload");legacy.Load();journal.Load();dig.Load();trail.Load();app.BeginOnboardingProfile81(true);
   p.reloadedStateJson=JsonUtility.ToJson(fixture.State);p.reloadedProfileJson=File.ReadAllText(p.profile);p.profileReloadMatched=JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson))==p.reloadedStateJson;p.reloadedChronicle=ChronicleSnapshot();p.reloadedJournal=JournalSnapshot();p.reloadedJournalHash=JournalHash();p.reloadedDig=JsonUtility.ToJson(dig.State);p.reloadedTrail=TrailSnapshot();p.journalReloadReady=JournalReady();
   p.reloadedProfileHash=ProgressionSha256(p.profile);p.reloadedChronicleHash=File.Exists(p.profile+".chronicle.json")?ProgressionSha256(p.profile+".chronicle.json"):"<missing>";
   p.journalReloadReady&=p.settlements==0||journal.StorageState==PortJournalStorageState.Ready&&journal.ViewSource==PortJournalViewSource.Primary;
   // Reload passes only if the normalized state, chronicle, journal, dig and trail all match their
   // pre-reload snapshots. The dig must still be fresh and the trail inactive, with no excavation
   // or fieldtrail file written.
   p.fiveServicesReloadMatched=p.profileReloadMatched&&PortCampaignAudit107Probe.NormalizeState(p.finalStateJson)==PortCampaignAudit107Probe.NormalizeState(p.reloadedStateJson)&&p.finalChronicle==p.reloadedChronicle&&p.finalChronicleHash==p.reloadedChronicleHash&&p.finalJournal==p.reloadedJournal&&p.finalJournalHash==p.reloadedJournalHash&&p.journalReloadReady&&p.finalDig==p.reloadedDig&&dig.StorageState==PortDigStorageState.Fresh&&!File.Exists(p.profile+".excavation.json")&&p.finalTrail==p.reloadedTrail&&!trail.OptIn&&!trail.HasHint&&!trail.HasPendingVictory&&!File.Exists(p.profile+".fieldtrail.json");
   // Earned movement is confirmed only if critDamage1 and movementClicks1 are both at level 1 and
   // the maximum is now 7 clicks.
   p.movementEarned&=fixture.Level("critDamage1")==1&&fixture.Level("movementClicks1")==1&&fixture.State.maxMovementClicks==7;
   // Each hunt may use at most its starting clicks. Each movement click must be accepted, be
   // matched, and lower a positive count by exactly one. At least one click must have moved the
   // hero.
   p.finiteClicksMatched=p.hunts.All(h=>p.pointers.Count(m=>m.movement&&m.hunt==h.index)<=h.startClicks)&&p.pointers.Where(m=>m.movement).All(m=>m.accepted&&m.matched&&m.beforeClicks>0&&m.afterClicks==m.beforeClicks-1)&&p.pointers.Any(m=>m.movement&&m.actualMove);
   yield return Settle();Mouse137Require(app.overlay==null,"no forced tutorial/offline replay after reload");
   // Captures are flushed first so the requested and written counts are final.
   yield return Capture("137-07-reloaded-final-hub.png");yield return captures.Flush();p.captureRequested=captures.Requested;p.captureWritten=captures.Written;p.captureError=captures.Error??"";
   p.profileFiles=Directory.GetFiles(output,Path.GetFileName(p.profile)+"*").ToList();
   p.integrityComplete=p.freshNative&&p.introSkipped&&p.normalUpdates&&p.zeroCostPurchases==9&&p.finiteClicksMatched&&p.noPostWinHunt&&p.victoryReceiptMatched&&p.profileCheckpointMatched&&p.fiveServicesReloadMatched&&p.geometryMatched&&p.movementPathReadOnly&&p.offlineClaims==0&&p.skillCalls==0&&captures.Succeeded&&captures.Requested==captures.Written;
   p.goalReached=p.nativeVictories==1&&p.movementEarned;p.completed=p.integrityComplete&&p.settlements>0&&p.upgradeClaimAfterSettlement&&p.movementEarned&&p.critPathInspected&&p.movementPathInspected;
   // The outcome is chosen in order: the goal first, then a bounded completion, then the budget
   // limit, and otherwise incomplete.
   p.outcome=p.goalReached?"first-stage-win-and-earned-seven":p.completed?"natural-death-earned-seven-bounded":p.budgetLimited?"budget-limited-incomplete":"incomplete";
   // The guards are checked once more after the final requirement.
   Mouse137Require(p.completed,"bounded natural settlement/earned movement and native reload; goal separately reported");CheckGuards();}
  }
 }
}
