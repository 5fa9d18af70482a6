/*
 * Runs a scripted, end-to-end pass through the guided first steps against a brand-new profile,
 * checking each step with Tutorial132Require and recording results on p. Tutorial132Practice first
 * checks a clean baseline, the screen size and that paths are isolated, then parks physical input.
 * It then builds a fresh PortGame with its own profile file and binds that game and its four
 * services into app. From there it walks arrival, the inspector, the purchase, the movement
 * briefing, the intro acknowledgment, an optional buff, the combat start, one click move and the
 * exit, then saves, reloads and compares. At each visual checkpoint FinalFrame132 snapshots state,
 * checks text layout into p.geometryMatched and requests a capture; the final completion check
 * reads both.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Tutorial132Session {
        /// <summary>
        /// Stages run strictly in order and each relies on state left by the one before, so
        /// reordering them breaks later checks. For example, the purchase check assumes the sword
        /// is still at level 1 with cost 0 from the fresh start. Each wait loop yields frames until
        /// its condition holds or 3 real seconds pass, then yields one more frame; a timeout simply
        /// breaks the loop, and the following check sees the unmet condition.
        /// </summary>
        IEnumerator Tutorial132Practice()
        {
            // Requires no overlay, selection, onboarding objects, guide buttons or tutorial, and a
            // time scale of 1, so anything found later can only come from this run.
            Tutorial132Require(oldScreen=="welcome" && app.overlay==null && oldSelection==null && es!=null && ray!=null
                && app.onboardingLease81==null && app.onboardingCoach81==null && app.onboardingBrisato81==null && app.onboardingButtons81.Count==0
                && oldTutorial==null && oldTutorialCard==null && Mathf.Approximately(Time.timeScale,1f),
                "clean Welcome/Input/guide baseline");
            // Two output sizes are allowed, but the next check still demands that app.Width and
            // app.Height are within 1 of 1600x900, so the layout reference stays fixed whichever
            // size is used.
            Tutorial132Require((p.width==1600 && p.height==900) || (p.width==1280 && p.height==720), "native900p/720p");
            Tutorial132Require(Math.Abs(app.Width-1600f)<1f && Math.Abs(app.Height-900f)<1f, "native1600x900 reference Canvas");
            // Holds only when startupProfile is set, equals original's save override, resolves
            // inside output and does not exist yet. Appending the separator matters: with output
            // "C:\qa", a path "C:\qa2\x.json" fails because it lacks the prefix "C:\qa\".
            p.earlyIsolation=!string.IsNullOrEmpty(p.startupProfile) && original.SavePathOverride==p.startupProfile
                && Path.GetFullPath(p.startupProfile).StartsWith(output+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) && !File.Exists(p.startupProfile);
            // Same prefix rule for the settings path; whether the file exists is not checked here.
            p.settingsIsolated=!string.IsNullOrEmpty(p.settingsPath)
                && Path.GetFullPath(p.settingsPath).StartsWith(output+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
            Tutorial132Require(p.earlyIsolation && p.settingsIsolated, "startup/profile/settings isolated before normal service load");
            // desktopInput and module are turned off while es and ray stay enabled with es
            // navigation events off, so only the scripted presses and clicks below drive the UI.
            app.isolatedPolicyInput=true;
            if(app.desktopInput!=null) app.desktopInput.enabled=false;
            if(module!=null) module.enabled=false;
            es.enabled=true; es.sendNavigationEvents=false; ray.enabled=true;
            // The flag is read back from the components after they are set, rather than assumed.
            p.inputIsolated=app.isolatedPolicyInput && (app.desktopInput==null || !app.desktopInput.enabled) && (module==null || !module.enabled)
                && es.enabled && !es.sendNavigationEvents && ray.enabled;
            Tutorial132Require(p.inputIsolated, "physical input parked; native EventSystem/raycaster enabled");
            // The "N" format gives 32 hex digits with no dashes. The check that follows matches
            // any file starting with that name, so companion files with extra suffixes also count
            // as a collision.
            p.profile=Path.Combine(output,"tutorial132-"+Guid.NewGuid().ToString("N")+".profile.json");
            Tutorial132Require(Directory.GetFiles(output,Path.GetFileName(p.profile)+"*").Length==0,"new unique missing own Journey family");
            // The save path is set before StartJourney, so the new journey reads and writes only
            // the new profile. Notices go to both notices and app.Notify.
            holder=new GameObject("Own fresh tutorial practice132"); fixture=holder.AddComponent<PortGame>();
            fixture.SavePathOverride=p.profile; fixture.Notice+=notices; fixture.Notice+=app.Notify;
            Application.logMessageReceived+=logger;
            Tutorial132Require(fixture.StartJourney(),"native fresh Journey start");
            journal=new PortFieldJournal(fixture); dig=new PortExcavation(fixture); trail=new PortFieldTrail(fixture,dig);
            // legacy is attached to the fixture before any Load, and all four services load after
            // StartJourney so they see the new journey.
            legacy=new PortLegacyJourney(fixture,null); fixture.LegacyJourney=legacy; legacy.Load(); journal.Load(); dig.Load(); trail.Load();
            // Existing onboarding is disposed before app's game and service references are
            // switched to the fixture's objects.
            app.DisposeOnboarding81(); app.game=fixture; app.legacyJourney=legacy; app.fieldJournal=journal; app.excavation=dig; app.fieldTrail=trail;
            legacy.Changed+=app.ChronicleChanged; fixture.CombatEvent+=app.HandleCombatEvent; fixture.CombatEvent+=combat; bound=true;
            app.enabled=true;
            p.initialStateJson=JsonUtility.ToJson(fixture.State);
            // Checks the fresh start: level 1, 0 coins, sword level 1 at cost 0, no purchases,
            // intro version 1 still pending, no completed stages, Fresh dig storage, and a trail
            // with no opt-in and no hint. The zero sword cost is what lets the later purchase
            // leave coins unchanged.
            p.freshNative=fixture.IsJourney && fixture.JourneyIntroPending && fixture.State.journeyIntroVersion==1 && fixture.State.playerLevel==1 && fixture.State.coins==0
                && fixture.Level("sword")==1 && fixture.Cost("sword")==0 && fixture.State.achievementStats.upgradesPurchased==0 && legacy.CompletedStages==0
                && dig.StorageState==PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint;
            // All is true for an empty ally list.
            p.tweakNotRecruited=fixture.State.allyUpgrades.All(a=>a.level==0);
            p.normalUpdates=fixture.enabled && app.enabled;
            Tutorial132Require(p.freshNative && p.tweakNotRecruited && p.normalUpdates,"actual fresh native profile/no guest recruitment and normal Core/App updates");
            captures=new PortQaFrameCapture(output,8,30f);
            app.ShowScreen("skillTree"); app.BeginOnboardingProfile81(true);
            var captureDeadline=Time.realtimeSinceStartup+3f;
            // Waits for the Arrival phase text with an overlay present; realtimeSinceStartup is
            // not affected by Time.timeScale, so the deadline holds even when the game is paused.
            while(app.TutorialPractice132.Phase.ToString()!="Arrival" || app.overlay==null){
                if(Time.realtimeSinceStartup>=captureDeadline) break;
                yield return null;
            }
            yield return NextFrame132();
            p.arrivalSeen=app.TutorialPractice132.Phase.ToString()=="Arrival" && app.modalId==GuideModal81 && app.onboardingBrisato81!=null && app.onboardingLease81!=null;
            Tutorial132Require(p.arrivalSeen,"actual Brisato arrival/guide lease");
            yield return FinalFrame132("132-00-brisato-arrival.png");
            // At Arrival, "Brisato next" must only open the inspector. The state JSON and the
            // file-family hash are taken around the press, and equal values mean nothing changed
            // and nothing was written.
            p.beforeInspectJson=JsonUtility.ToJson(fixture.State); p.initialFamily=FamilyHash132(); PressButton("Brisato next");
            p.afterInspectJson=JsonUtility.ToJson(fixture.State); p.afterInspectFamily=FamilyHash132();
            p.inspectReadOnly=p.beforeInspectJson==p.afterInspectJson && p.initialFamily==p.afterInspectFamily;
            yield return NextFrame132();
            // After the next frame the overlay must be gone, the inspector open on sword with an
            // interactable buy button, and the phase at Purchase.
            p.inspectorUsable=app.overlay==null && app.treeInspector!=null && app.inspectedNodeId=="sword" && app.inspectorBuy!=null && app.inspectorBuy.interactable && app.TutorialPractice132.Phase.ToString()=="Purchase";
            Tutorial132Require(p.inspectReadOnly && p.inspectorUsable && fixture.Level("sword")==1 && fixture.State.journeyIntroVersion==1,
                "Ansehen only: no stats/save/ack, usable native sword inspector");
            yield return FinalFrame132("132-01-tweak-sword-inspector.png");
            // Coins and the purchase counter are captured first so the commit check can compare
            // against them.
            var before=fixture.State.coins; var upgrades=fixture.State.achievementStats.upgradesPurchased;
            PressButton("Inspector buy sword");
            // The profile is read straight after the press, so the purchase must already be on
            // disk. Traced: cost 0 keeps coins equal to before, sword goes 1→2, and
            // upgradesPurchased goes 0→1 both in memory and in the saved file.
            p.afterBuyJson=JsonUtility.ToJson(fixture.State); var saved=JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
            p.purchaseCommitted=fixture.Level("sword")==2 && fixture.State.coins==before && fixture.State.achievementStats.upgradesPurchased==upgrades+1
                && saved.weaponUpgrades.Any(a=>a.id=="sword" && a.level==2) && saved.achievementStats.upgradesPurchased==1 && saved.coins==0 && saved.journeyIntroVersion==1;
            var purchaseDeadline=Time.realtimeSinceStartup+3f;
            while(app.TutorialPractice132.Phase.ToString()!="PurchaseConfirmed" || app.overlay==null){
                if(Time.realtimeSinceStartup>=purchaseDeadline) break;
                yield return null;
            }
            yield return NextFrame132();
            // PurchaseCommits==1 means the bound observer received exactly one receipt, with no
            // duplicate from the save or phase change.
            p.purchaseObserved=app.TutorialPractice132.PurchaseCommits==1 && app.TutorialPractice132.NewPurchase && app.TutorialPractice132.Phase.ToString()=="PurchaseConfirmed";
            Tutorial132Require(p.purchaseCommitted && p.purchaseObserved,"one actual zero-cost sword1→2 native commit and exactly one bound observer receipt");
            yield return FinalFrame132("132-02-committed-sword2.png");
            // The second "Brisato next" must reach MovementBriefing while the intro version is
            // still 1; the third press, below, is the acknowledgment.
            PressButton("Brisato next"); yield return NextFrame132();
            Tutorial132Require(app.TutorialPractice132.Phase.ToString()=="MovementBriefing" && app.modalId==GuideModal81 && fixture.State.journeyIntroVersion==1,
                "short Brisato movement briefing before intro ack/start");
            yield return FinalFrame132("132-03-brisato-movement-briefing.png");
            PressButton("Brisato next");
            // The file is read straight after the press, so intro version 2 must already be saved,
            // with sword 2 and a counter of 1 kept.
            p.afterAckProfileJson=File.ReadAllText(p.profile); var introState=JsonUtility.FromJson<PortState>(p.afterAckProfileJson);
            p.introCommitted=fixture.State.journeyIntroVersion==2 && introState.journeyIntroVersion==2
                && introState.weaponUpgrades.Any(a=>a.id=="sword" && a.level==2) && introState.achievementStats.upgradesPurchased==1;
            Tutorial132Require(p.introCommitted,"native intro acknowledgment persisted before ordinary hunt");
            // When a buff choice is pending, combat must not have started: nativeStarts stays 0
            // until the first offered id is chosen. This branch adds one capture, which is why the
            // final count is 7 or 8.
            p.buffOffered=fixture.State.pendingCombatChoice;
            if(p.buffOffered){
                yield return NextFrame132();
                Tutorial132Require(p.nativeStarts==0 && !app.TutorialPractice132.RunStarted,"open offered buff is not native Start");
                p.selectedBuff=fixture.BuffChoiceIds[0];
                yield return FinalFrame132("132-04a-actually-offered-buff.png");
                PressButton("Choose buff"); yield return NextFrame132();
                p.buffSelectionMatched=!fixture.State.pendingCombatChoice && fixture.State.activeCombatBuff==p.selectedBuff;
            } else p.buffSelectionMatched=true;
            var startDeadline=Time.realtimeSinceStartup+3f;
            while(!fixture.State.inCombat || app.currentScreen!="combat"){
                if(Time.realtimeSinceStartup>=startDeadline) break;
                yield return null;
            }
            yield return NextFrame132();
            // The start must come from the normal combat path, counted once, with a positive run
            // generation, phase HuntMovement and no overlay.
            p.nativeStartMatched=p.nativeStarts==1 && fixture.State.inCombat && app.TutorialPractice132.RunStarted && app.TutorialPractice132.RunGeneration>0
                && app.TutorialPractice132.Phase.ToString()=="HuntMovement" && app.overlay==null;
            Tutorial132Require(p.nativeStartMatched && p.buffSelectionMatched && fixture.enabled && app.enabled,"actual ordinary Start through RequestCombat, offered choice if any, no combat modal");
            yield return FinalFrame132("132-04-normal-first-hunt.png");
            // The target is 90 units right of and 50 below the player, clamped 35 units inside the
            // canvas. With canvas width W, a player at W-20 gives W+70, which clamps to W-35.
            var player=fixture.State; p.moveTargetX=Mathf.Clamp(player.player.x+90f,35f,fixture.OriginalCanvasWidth-35f);
            p.moveTargetY=Mathf.Clamp(player.player.y+50f,35f,fixture.OriginalCanvasHeight-35f);
            var arena=(RectTransform)app.combatView.transform; var plane=arena.rect;
            // Maps game coordinates into the arena rect. x scales from xMin, and y is flipped from
            // yMax because game y grows downward. A target at half the width and half the height
            // lands on the rect's centre.
            var local=new Vector2(plane.xMin+p.moveTargetX/fixture.OriginalCanvasWidth*plane.width,
                plane.yMax-p.moveTargetY/fixture.OriginalCanvasHeight*plane.height);
            // No camera is passed, so the world point is converted as if the canvas renders
            // straight to screen space.
            var screen=RectTransformUtility.WorldToScreenPoint(null,arena.TransformPoint(local));
            ClickAt132(screen,app.combatView.gameObject,"legal combat CanvasClick");
            // Read right after the click: the later check expects exactly one movement charge
            // spent at once (startMoves-1) and none spent afterwards.
            p.afterClickMoves=player.movementClicks;
            var moveDeadline=Time.realtimeSinceStartup+3f;
            while(fixture.State.inCombat && !app.TutorialPractice132.MovementObserved){
                if(Time.realtimeSinceStartup>=moveDeadline) break;
                yield return null;
            }
            yield return NextFrame132();
            // A distance above 16 together with a combat timer that advanced shows the player
            // actually moved over normal updates, not just that a target was set.
            p.movementDistance=Vector2.Distance(new Vector2(p.startX,p.startY),new Vector2(player.player.x,player.player.y));
            p.finalMoves=player.movementClicks; p.lastCombatSeconds=player.combatTimer;
            p.actualMovement=p.afterClickMoves==p.startMoves-1 && p.finalMoves==p.afterClickMoves && p.movementDistance>16f && p.lastCombatSeconds>p.firstCombatSeconds;
            // Confirmation needs an active, non-empty Text named "Tutorial132 movement evidence"
            // under screenRoot, while combat is still running.
            p.confirmationSeen=app.TutorialPractice132.MovementObserved && app.TutorialPractice132.Phase.ToString()=="Complete"
                && app.screenRoot.GetComponentsInChildren<Text>(false).Any(t=>t.name=="Tutorial132 movement evidence" && !string.IsNullOrEmpty(t.text));
            Tutorial132Require(p.actualMovement && p.confirmationSeen && player.inCombat && app.overlay==null,
                "accepted one-charge target plus actual normal Core.Update displacement and same-run confirmation");
            yield return FinalFrame132("132-05-real-movement-confirmed.png");
            PressButton("Exit Combat"); yield return NextFrame132();
            // Exit must return to skillTree with exactly one native exit; no win is needed.
            p.normalExit=!fixture.State.inCombat && p.nativeExits==1 && app.currentScreen=="skillTree";
            Tutorial132Require(p.normalExit,"normal native Exit to hub, no required win");
            // && short-circuits: if committing the pending victory returns false, neither save is
            // attempted.
            Tutorial132Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(),"normal final service/Profile checkpoints");
            p.journalCheckpointReady=JournalReady132();
            p.finalStateJson=JsonUtility.ToJson(fixture.State); p.finalProfileJson=File.ReadAllText(p.profile);
            // Round-tripping the file's JSON through PortState and back gives the same formatting
            // as ToJson on the live state, so the two strings can be compared directly.
            p.profileCheckpointMatched=JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson))==p.finalStateJson;
            p.finalChronicle=ChronicleHash132(); p.finalJournal=JournalHash132(); p.finalJournalHash=JournalFileHash132(); p.finalDig=JsonUtility.ToJson(dig.State); p.finalTrail=TrailHash132();
            Tutorial132Require(p.journalCheckpointReady && p.profileCheckpointMatched,"already committed Journal/Profile before reload");
            // A second StartJourney on the same profile reloads it. The services reload in the
            // original order and onboarding is started again; the overlay must then stay null, so
            // the finished intro is not replayed.
            Tutorial132Require(fixture.StartJourney(),"native final profile reload"); legacy.Load(); journal.Load(); dig.Load(); trail.Load();
            app.BeginOnboardingProfile81(true);
            p.reloadedStateJson=JsonUtility.ToJson(fixture.State); p.reloadedProfileJson=File.ReadAllText(p.profile);
            p.profileReloadMatched=JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson))==p.reloadedStateJson;
            p.reloadedChronicle=ChronicleHash132(); p.reloadedJournal=JournalHash132(); p.reloadedJournalHash=JournalFileHash132(); p.reloadedDig=JsonUtility.ToJson(dig.State); p.reloadedTrail=TrailHash132();
            p.journalReloadReady=JournalReady132();
            p.reloadSwordIntroMatched=fixture.Level("sword")==2 && fixture.State.journeyIntroVersion==2 && fixture.State.achievementStats.upgradesPurchased==1;
            // Only the state JSON passes through NormalizeState before comparing; the chronicle,
            // journal, dig and trail values must match exactly.
            p.fiveServicesReloadMatched=p.profileReloadMatched && PortCampaignAudit107Probe.NormalizeState(p.finalStateJson)==PortCampaignAudit107Probe.NormalizeState(p.reloadedStateJson)
                && p.finalChronicle==p.reloadedChronicle && p.finalJournal==p.reloadedJournal && p.finalJournalHash==p.reloadedJournalHash && p.journalReloadReady
                && p.finalDig==p.reloadedDig && p.finalTrail==p.reloadedTrail;
            yield return NextFrame132();
            Tutorial132Require(p.reloadSwordIntroMatched && p.fiveServicesReloadMatched && app.overlay==null,"native five-service reload preserves Sword2/intro2/counter1; no forced replay");
            yield return FinalFrame132("132-06-reloaded-native-hub.png");
            // No victories, deaths, boss spawns or completed stages, so nothing was forced to win.
            p.noForcedWin=p.nativeVictories==0 && p.nativeDeaths==0 && p.bossSpawns==0 && legacy.CompletedStages==0;
            p.noOfflineClaim=true; p.tweakNotRecruited&=fixture.State.allyUpgrades.All(a=>a.level==0);
            // Every file whose name starts with the profile name must resolve inside output.
            p.profileFiles=Directory.GetFiles(output,Path.GetFileName(p.profile)+"*").ToList();
            Tutorial132Require(p.profileFiles.All(file=>Path.GetFullPath(file).StartsWith(output+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)),
                "only own fresh profile family");
            // Flush is awaited before counting. The expected captures are 00 to 06 (seven), plus
            // 04a when a buff was offered.
            yield return captures.Flush();
            p.captureRequested=captures.Requested; p.captureWritten=captures.Written; p.captureError=captures.Error??"";
            // geometryMatched here combines the layout results of every FinalFrame132 call in the
            // run.
            p.completed=p.noForcedWin && p.noOfflineClaim && p.tweakNotRecruited && p.geometryMatched && p.inspectReadOnly &&
                p.purchaseCommitted && p.purchaseObserved && p.introCommitted && p.actualMovement && p.confirmationSeen && p.reloadSwordIntroMatched && p.fiveServicesReloadMatched
                && captures.Succeeded && captures.Requested==7+(p.buffOffered?1:0) && captures.Written==captures.Requested;
            Tutorial132Require(p.completed,"complete native interleaved tutorial practice/7or8actualcaptures");
            CheckHealth132(); p.outcome="passed";
        }
        IEnumerator FinalFrame132(string file)
        {
            // Forcing a canvas update and then waiting for the end of the frame makes layout and
            // rendering complete before anything is measured or captured.
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            // Health is checked before this frame's snapshot is recorded.
            CheckHealth132();
            var state=fixture.State; var snapshot=app.TutorialPractice132;
            // Records phase, the tutorial counters, screen, modal, sword level, intro version,
            // combat values and player position for this capture.
            var frame=new Tutorial132Frame{file=file,frame=Time.frameCount,phase=snapshot.Phase.ToString(),generation=snapshot.Generation,runGeneration=snapshot.RunGeneration,
                purchaseCommits=snapshot.PurchaseCommits,newPurchase=snapshot.NewPurchase,runStarted=snapshot.RunStarted,movementObserved=snapshot.MovementObserved,
                screen=app.currentScreen,modal=app.modalId,sword=fixture.Level("sword"),upgrades=state.achievementStats.upgradesPurchased,intro=state.journeyIntroVersion,
                kills=state.combatKills,health=state.currentHealth,coreSeconds=state.combatTimer,x=state.player.x,y=state.player.y,combat=state.inCombat,
                coreEnabled=fixture.enabled,appEnabled=app.enabled};
            if(app.onboardingBrisato81!=null){
                frame.brisatoRow=app.onboardingBrisato81.PoseRow; frame.brisatoColumn=app.onboardingBrisato81.PoseColumn;
            }
            // Searches the overlay if one exists, otherwise screenRoot. Only active Texts are
            // included, and only those whose names start with "Tutorial132 " or match the three
            // inspector names.
            foreach(var text in (app.overlay!=null?app.overlay:app.screenRoot).GetComponentsInChildren<Text>(false)
                .Where(t=>t.name.StartsWith("Tutorial132 ",StringComparison.Ordinal) || t.name=="Skill cost" || t.name=="Skill state" || t.name=="Inspected skill")){
                var rect=text.rectTransform; var bounds=Excavation102Bounds(rect);
                // fits allows 1 unit of slack, so a preferred height of 30.9 in a 30-high rect
                // passes but 31.5 fails. fontPixels is fontSize times the canvas scale, so 20 at
                // 0.8 gives 16.
                var geometry=new Tutorial132Geometry{name=text.name,text=text.text,width=rect.rect.width,height=rect.rect.height,preferredHeight=text.preferredHeight,
                    fontPixels=text.fontSize*app.canvas.scaleFactor,inside=Excavation102Inside(bounds),fits=text.preferredHeight<=rect.rect.height+1f};
                frame.geometry.Add(geometry);
                // &= lets the flag only keep or lose its prior value, so one bad text fails this
                // check and the final completion check too.
                p.geometryMatched&=geometry.inside && geometry.fits;
            }
            Tutorial132Require(p.geometryMatched,"actual Tutorial/inspector text fits and stays on-screen "+file);
            // The image goes into output under the given name; on failure the capture's error text
            // is added to the message.
            Tutorial132Require(captures.Capture(Path.Combine(output,file)),"native async capture "+file+" "+captures.Error);
            p.frames.Add(frame);
        }
        }
    }
}
