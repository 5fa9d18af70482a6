/*
 * Runs an isolated smoke proof of the shared "creature-bloodfang-warlord" animation resource as a
 * coroutine. It first checks the roster key mapping, then renders and captures all twenty sheet
 * poses beside a horizontally mirrored copy. Next it drives a throwaway PortGame, through its
 * reflected private CombatTick, SpawnBoss and DamageEnemy methods, across Stage 8 and Stage 23
 * fights: ally walk and shots, boss walk, contact, hit and defeat, plus the boss result view.
 * Every app field, service and input component it swaps or disables is saved first and put back in
 * finally, which also writes the JSON report. The run passes only when every check succeeds and
 * the restoration comparisons hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        /// <summary>
        /// The directory receives the JSON report, the pose and event PNGs and the fixture's save
        /// file, each under a fixed or GUID-based name.
        /// </summary>
        IEnumerator RunBloodfangSmoke(string directory)
        {
            Directory.CreateDirectory(directory);
            var reportPath = Path.Combine(directory, "bloodfang-probe.json");
            // A run never starts when a report is already present, so an earlier report is not
            // replaced.
            BloodfangRequire(!File.Exists(reportPath),"refuse proof overwrite");
            var proof=new BloodfangProof();
            // Each value saved here is either written back in finally or compared there by
            // reference to prove restoration.
            var original=game;var oldState=original.State;
            var oldLegacy=legacyJourney;var oldJournal=fieldJournal;var oldDig=excavation;var oldTrail=fieldTrail;
            var oldPath=original.SavePathOverride;var oldScreen=currentScreen;
            var oldCore=original.enabled;var oldApp=enabled;var oldGuard=isolatedPolicyInput;
            var oldDesktop=desktopInput!=null&&desktopInput.enabled;
            // The module stays null when the EventSystem has no StandaloneInputModule; every later
            // use and restore checks for null.
            var es=EventSystem.current;StandaloneInputModule module=es==null?null:es.GetComponent<StandaloneInputModule>();
            var raycaster=canvas.GetComponent<GraphicRaycaster>();
            var oldEvent=es!=null&&es.enabled;var oldModule=module!=null&&module.enabled;
            var oldRay=raycaster!=null&&raycaster.enabled;
            // The baseline requires this to be null, and finally compares the selection against it
            // again.
            var oldSelection=es==null?null:es.currentSelectedGameObject;
            // These are declared outside the try so that finally can dispose or destroy whatever
            // was created before an early exit.
            GameObject holder=null;GameObject preview=null;PortGame fixture=null;
            PortLegacyJourney legacy=null;PortFieldJournal journal=null;PortFieldTrail trail=null;
            PortQaFrameCapture captures=null;Action<PortAlly,PortProjectile> fireObserver=null;
            int shadowSignals=0;
            // The flags reach private instance methods, so PortGame internals can be called
            // without making them public.
            const System.Reflection.BindingFlags flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
            // GetMethod returns null when no method has that name; all three lookups are checked
            // together before anything is changed.
            var tick=typeof(PortGame).GetMethod("CombatTick",flags);
            var spawn=typeof(PortGame).GetMethod("SpawnBoss",flags);
            var damage=typeof(PortGame).GetMethod("DamageEnemy",flags);
            // A single WaitForEndOfFrame instance is reused for every frame wait.
            var end=new WaitForEndOfFrame();
            try
            {
                // The proof needs the Welcome screen with no overlay, nothing selected, an
                // EventSystem and a raycaster present, and a time scale of 1.
                BloodfangRequire(oldScreen=="welcome"&&overlay==null&&oldSelection==null
                    &&es!=null&&raycaster!=null&&Mathf.Approximately(Time.timeScale,1),
                    "clean Welcome/input baseline");
                BloodfangRequire(tick!=null&&spawn!=null&&damage!=null,"native Core methods");
                // Disabling the original game and this behaviour stops their updates, but Unity
                // keeps running coroutines on a disabled behaviour, so the proof itself continues.
                isolatedPolicyInput=true;original.enabled=false;enabled=false;
                if(desktopInput!=null)desktopInput.enabled=false;
                if(module!=null)module.enabled=false;
                // With the EventSystem and raycaster off, no pointer or keyboard input can reach
                // the UI while the fixture is being driven.
                es.enabled=false;raycaster.enabled=false;
                holder=new GameObject("Isolated Bloodfang roster QA");
                // The fixture is disabled at once so Unity never updates it on its own; it
                // advances only through the reflected CombatTick calls.
                fixture=holder.AddComponent<PortGame>();fixture.enabled=false;
                // A GUID-named save path inside the proof directory keeps the fixture's saves
                // apart from the original game's save.
                fixture.SavePathOverride=Path.Combine(directory,"bloodfang-"+Guid.NewGuid().ToString("N")+".json");
                BloodfangRequire(fixture.StartJourney(),"isolated Journey start");
                // The app's fields now point at the fixture and its new services; the legacy
                // journey is attached to the fixture before Load runs.
                game=fixture;legacyJourney=legacy=new PortLegacyJourney(fixture,null);
                fixture.LegacyJourney=legacy;legacy.Load();
                fieldJournal=journal=new PortFieldJournal(fixture);journal.Load();
                excavation=new PortExcavation(fixture);excavation.Load();
                // The trail is built from the excavation instance created just above, so both see
                // the same fixture data.
                fieldTrail=trail=new PortFieldTrail(fixture,excavation);trail.Load();
                // The app's combat handler is attached to the fixture; it is detached again in
                // finally.
                fixture.CombatEvent+=HandleCombatEvent;
                // Counts only shots fired by the ally with id "shadow"; the counter is reset to
                // zero before each shot window.
                fireObserver=(cw,shot)=>{if(cw!=null&&shot!=null&&cw.id=="shadow")shadowSignals++;};
                fixture.AllyFired+=fireObserver;
                // The ally key for shadow and the boss keys for stages 8 and 23 must all resolve
                // to the warlord resource in boss slot 7, while the neighbouring keys must not:
                // boss 7 and thunder map to "ally-thunder", and boss 9 and crow map to nothing.
                proof.mapping=PortRosterAnimationFrames.AllyKey("shadow")=="creature-bloodfang-warlord"
                    &&PortRosterAnimationFrames.BossKey(8)=="creature-bloodfang-warlord"
                    &&PortRosterAnimationFrames.BossKey(23)=="creature-bloodfang-warlord"
                    &&PortDinoFrames.BossSlot(8)==7&&PortDinoFrames.BossSlot(23)==7
                    &&PortRosterAnimationFrames.BossKey(7)=="ally-thunder"
                    &&PortRosterAnimationFrames.AllyKey("thunder")=="ally-thunder"
                    &&PortRosterAnimationFrames.BossKey(9)==null
                    &&PortRosterAnimationFrames.AllyKey("crow")==null;
                BloodfangRequire(proof.mapping,"identity and adjacent slot mapping");
                // The skill tree screen is the backdrop for the pose preview panel.
                ShowScreen("skillTree");yield return end;
                // The 560 by 610 panel is centred horizontally, since its left edge is Width/2 −
                // 280.
                var previewData=PortWidgets.Rect(screenRoot,"Bloodfang twenty-pose QA",
                    Width/2f-280f,120f,560f,610f);
                preview=previewData.gameObject;
                PortWidgets.Shape(previewData,"QA backdrop",0,0,560,610,
                    PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealLight,2);
                var title=PortWidgets.Text(previewData,"QA pose title","",16,12,528,70,
                    20,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
                PortWidgets.Text(previewData,"Original label","ORIGINAL",20,76,200,25,
                    14,Color.white,TextAnchor.MiddleCenter,false);
                PortWidgets.Text(previewData,"Mirrored label","MIRRORED",340,76,200,25,
                    14,Color.white,TextAnchor.MiddleCenter,false);
                // Two RawImages, the original and the mirrored pose, are created once and then
                // repositioned for every frame.
                var rect=PortWidgets.Rect(previewData,"Bloodfang pose",0,0,1,1);
                var picture=rect.gameObject.AddComponent<RawImage>();
                picture.raycastTarget=false;
                var mirrorRect=PortWidgets.Rect(previewData,"Bloodfang mirrored pose",0,0,1,1);
                var mirrorPicture=mirrorRect.gameObject.AddComponent<RawImage>();
                mirrorPicture.raycastTarget=false;
                // Two batches of ten cover the twenty poses, and each batch gets its own capture
                // object with capacity 10.
                for(var batchIndex=0;batchIndex<2;batchIndex++)
                {
                    captures=new PortQaFrameCapture(directory,10,30f);
                    for(var i=batchIndex*10;i<batchIndex*10+10;i++)
                    {
                        // Row is i/4 and column is i%4, which gives five rows of four columns; for
                        // example i=13 is row 3, column 1, titled "Hit / recovery · 1".
                        var row=i/4;var column=i%4;PortDinoFrames.Frame frame;
                        BloodfangRequire(PortRosterAnimationFrames.TryFrame("creature-bloodfang-warlord",
                            row,column,out frame),"sheet and metadata row "+row+" column "+column);
                        // The foot pivot must lie within the unit square in both axes.
                        BloodfangRequire(frame.footPivot.x>=0&&frame.footPivot.x<=1
                            &&frame.footPivot.y>=0&&frame.footPivot.y<=1,"valid foot pivot");
                        title.text="Bloodfang Warlord · "+(row==0?"Idle":row==1?"Walk":row==2
                            ?"Attack":row==3?"Hit / recovery":"Defeat")+" · "+column;
                        // Both copies share the size taken at 140, and each is pinned to its own
                        // foot point, (120,490) and (440,490), which sit 320 units apart; the y
                        // from TopLeft is negated when it becomes the anchored position.
                        var size=frame.Size(140);var top=frame.TopLeft(new Vector2(120,490),size,false);
                        rect.anchoredPosition=new Vector2(top.x,-top.y);
                        rect.sizeDelta=size;picture.texture=frame.texture;picture.uvRect=frame.uv;
                        // The mirrored UV flips horizontally: an original x of 0.25 with width
                        // 0.25 must become x 0.5 with width −0.25, and the check after the frame
                        // tests exactly this.
                        var mirroredUv=frame.Uv(true);
                        var mirroredTop=frame.TopLeft(new Vector2(440,490),size,true);
                        mirrorRect.anchoredPosition=new Vector2(mirroredTop.x,-mirroredTop.y);
                        mirrorRect.sizeDelta=size;
                        mirrorPicture.texture=frame.texture;mirrorPicture.uvRect=mirroredUv;
                        yield return end;
                        // This check runs after a rendered frame, so it confirms that the assigned
                        // textures and UV rects survived the draw, and that the original UV stays
                        // inside 0..1 with a positive size.
                        BloodfangRequire(picture.texture==frame.texture&&picture.uvRect==frame.uv
                            &&mirrorPicture.texture==frame.texture&&mirrorPicture.uvRect==mirroredUv
                            &&mirroredUv.width<0&&Mathf.Abs(mirroredUv.x-frame.uv.xMax)<.0001f
                            &&Mathf.Abs(mirroredUv.width+frame.uv.width)<.0001f
                            &&frame.uv.xMin>=0&&frame.uv.xMax<=1&&frame.uv.yMin>=0&&frame.uv.yMax<=1
                            &&frame.Size(140).x>0&&frame.Size(140).y>0,
                            "native original/mirrored UV and size");
                        proof.mirrorChecks++;
                        // For example, row 1, column 3 is written as
                        // "bloodfang-pose-row1-col3.png".
                        var name="bloodfang-pose-row"+row+"-col"+column+".png";
                        BloodfangRequire(captures.Capture(Path.Combine(directory,name)),
                            "async pose capture: "+captures.Error);
                        // Row 1, column 3 (i=7) is the last walk pose; the final count check
                        // requires it to have been mirror-checked.
                        if(row==1&&column==3)proof.lastWalkMirrorChecked=true;
                        proof.poses.Add(name);
                    }
                    // Yielding on Flush waits for the pending writes; the requested and written
                    // totals add up across batches for the final check of 24.
                    yield return captures.Flush();proof.asyncRequested+=captures.Requested;
                    proof.asyncWritten+=captures.Written;
                    if(!captures.Succeeded)proof.captureError=captures.Error;
                    BloodfangRequire(captures.Succeeded&&captures.Requested==10
                        &&captures.Written==10,"pose batch complete");
                    // Setting captures to null after Dispose keeps finally from disposing the same
                    // object twice.
                    captures.Dispose();captures=null;
                }
                proof.authoredPngs=proof.poses.Count;
                // The preview panel is destroyed before combat so it cannot overlay the combat
                // captures.
                Destroy(preview);preview=null;yield return end;
                // Boss tokens and prestige points are raised to 1000 on the fixture state before
                // the shadow purchase is attempted.
                var state=fixture.State;state.bossTokens=1000;state.prestigePoints=1000;
                proof.purchased=fixture.BuyAlly("shadow")&&fixture.Level("shadow")>0;
                BloodfangRequire(proof.purchased,"native shadow purchase");
                // Unlocking up to stage 23 lets both Stage 8 and Stage 23 be selected.
                state.maxStageUnlocked=23;
                BloodfangRequire(fixture.SelectStage(8),"native Stage 8 selection");
                RequestCombat();
                // When combat is waiting on a buff choice, the first offered buff is taken and its
                // modal closed, so combat can start.
                if(state.pendingCombatChoice)
                {
                    fixture.ChooseCombatBuff(state.buffChoiceIds[0]);CloseModal();
                }
                BloodfangRequire(state.inCombat,"Stage 8 combat");
                // Two frames pass so the combat screen has been drawn before any actor is bound.
                ShowScreen("combat");yield return end;yield return end;
                Wave29Guard(state);
                PortAlly ally=null;foreach(var item in state.allies)if(item.id=="shadow")ally=item;
                BloodfangRequire(ally!=null,"purchased shadow actor present");
                // The player is placed at 20% of the width and 52% of the height, with its target
                // equal to its position so it stays still until the click.
                state.player.x=fixture.OriginalCanvasWidth*.2f;
                state.player.y=fixture.OriginalCanvasHeight*.52f;
                state.player.targetX=state.player.x;state.player.targetY=state.player.y;
                BloodfangTick(fixture,tick);yield return end;
                var allyWalk=new BloodfangTrace{role="ally",action="walk",row=1};
                proof.traces.Add(allyWalk);
                var allyX=ally.x;
                // The click lands 390 units to the player's right, and the trace follows the
                // shadow ally while it moves; coreMoved records whether the ally's x changed by
                // more than 1 unit.
                BloodfangRequire(fixture.CanvasClick(state.player.x+390,state.player.y),
                    "native movement click");
                var started=Time.unscaledTime;
                // Sampling stops after 2.2 real seconds or once the trace holds four samples,
                // whichever comes first.
                while(Time.unscaledTime-started<2.2f&&allyWalk.next<4)
                {
                    BloodfangTick(fixture,tick,allyWalk);
                    yield return end;
                    BloodfangObserve(allyWalk,new Vector2(ally.x,ally.y),32,
                        PortDinoFrames.Phase("shadow"),null,directory);
                }
                allyWalk.coreMoved=Mathf.Abs(ally.x-allyX)>1f;
                // The player is stopped and the ally taken out of the roster, so only the boss is
                // traced during the boss walk; the ally is added back afterwards.
                state.player.targetX=state.player.x;state.player.targetY=state.player.y;
                state.allies.Remove(ally);
                // The spawn guard runs before the reflected SpawnBoss call, and the first enemy
                // flagged as a boss is taken as the spawned boss.
                BloodfangSpawnGuard(state,fixture);spawn.Invoke(fixture,null);
                PortEnemy boss=null;foreach(var enemy in state.enemies)if(enemy.isBoss){boss=enemy;break;}
                // Stage 8 gives image index 7, and BossKey takes image index + 1, which is 8 and
                // matches the key checked in the mapping.
                proof.stage8Spawn=boss!=null&&boss.imageIndex==7&&boss.name==PortCatalog.BossNames[7]
                    &&PortRosterAnimationFrames.BossKey(boss.imageIndex+1)=="creature-bloodfang-warlord";
                BloodfangRequire(proof.stage8Spawn,"native Stage 8 boss/name/resource");
                proof.stage8Name=boss.name;
                proof.stage8NativeHp=boss.maxHealth;
                // The native health of 11000 is recorded before it is raised to 100000, which
                // keeps the boss alive through the 1-point hits that follow.
                BloodfangRequire(Mathf.Approximately(boss.health,11000)
                    &&Mathf.Approximately(proof.stage8NativeHp,11000),
                    "native Stage 8 HP before fixture");
                boss.health=boss.maxHealth=100000;
                // The boss starts at 80% width and 35% height with a target 300 units to its left,
                // so it has to walk.
                boss.x=fixture.OriginalCanvasWidth*.8f;boss.y=fixture.OriginalCanvasHeight*.35f;
                boss.targetX=boss.x-300;boss.targetY=boss.y;
                var bossWalk=new BloodfangTrace{role="boss",action="walk",row=1};
                proof.traces.Add(bossWalk);var bossX=boss.x;
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<2.2f&&bossWalk.next<4)
                {
                    BloodfangTick(fixture,tick,bossWalk);yield return end;
                    BloodfangObserve(bossWalk,new Vector2(boss.x,boss.y),boss.radius,0,null,directory);
                }
                bossWalk.coreMoved=Mathf.Abs(boss.x-bossX)>1f;
                // The ally returns, and the boss is parked on the player with radius 180 so the
                // shadow ally can shoot at it.
                state.allies.Add(ally);
                state.player.targetX=state.player.x;state.player.targetY=state.player.y;
                boss.wanderTimer=0;boss.x=state.player.x;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;boss.radius=180;
                // The cue counter is read before the shot, so the check below counts only cues
                // raised in this window.
                var beforeCue=combatView.RosterAllyAttackSignals;
                shadowSignals=0;
                var allyAttack=new BloodfangTrace{role="ally",action="attack",row=2};
                proof.traces.Add(allyAttack);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<1.5f&&shadowSignals==0)
                {BloodfangTick(fixture,tick,allyAttack);yield return end;}
                // The shot passes only when exactly one shadow shot fired, no projectile remains
                // after the same tick, and exactly one ally attack cue was added.
                proof.allyFired=shadowSignals==1;
                proof.sameTickRetired=state.projectiles.Count==0;
                proof.oneAllyCue=combatView.RosterAllyAttackSignals-beforeCue==1;
                BloodfangRequire(proof.allyFired&&proof.sameTickRetired&&proof.oneAllyCue,
                    "native same-tick shadow shot/cue");
                // After the shot the boss shrinks to radius 60 and moves to 79% width, and the
                // ally's attack pose keeps being sampled for up to 0.65 s until the trace returns
                // and holds four samples.
                boss.radius=60;boss.x=fixture.OriginalCanvasWidth*.79f;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;
                BloodfangObserve(allyAttack,new Vector2(ally.x,ally.y),32,
                    PortDinoFrames.Phase("shadow"),null,directory);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<0.65f&&(!allyAttack.returned||allyAttack.next<4))
                {
                    BloodfangTick(fixture,tick,allyAttack);yield return end;
                    BloodfangObserve(allyAttack,new Vector2(ally.x,ally.y),32,
                        PortDinoFrames.Phase("shadow"),null,directory);
                }
                // The boss is moved back onto the player at radius 180 for a second shot, this
                // time ticked without a trace.
                boss.radius=180;boss.x=state.player.x;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;
                shadowSignals=0;
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<1.5f&&shadowSignals==0)
                {BloodfangTick(fixture,tick);yield return end;}
                BloodfangRequire(shadowSignals==1&&state.projectiles.Count==0,
                    "shared-role native shadow shot");
                boss.radius=60;boss.x=fixture.OriginalCanvasWidth*.79f;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;
                var beforeHp=boss.health;
                // One point of damage lands at the boss position, so the boss can be caught in its
                // hit row while the ally is still in its attack row.
                damage.Invoke(fixture,new object[]{boss,1f,boss.x,boss.y,false});
                yield return end;
                Wave29BoundPicture allySelected,bossSelected;bool allyExpected,bossExpected;
                // Both actors bind to the same warlord resource, but they must resolve to
                // different images, the boss must be more than 1.2 times the ally's width, both
                // foot errors must be at most 15, and both expected flags must be false.
                var darkGuard=Wave29BindRole("creature-bloodfang-warlord",
                    new Vector2(ally.x,ally.y),32,out allySelected,out allyExpected);
                var alliedBoss=Wave29BindRole("creature-bloodfang-warlord",
                    new Vector2(boss.x,boss.y),boss.radius,out bossSelected,out bossExpected);
                proof.sharedDistinct=darkGuard&&alliedBoss&&!allyExpected&&!bossExpected
                    &&allySelected.image!=bossSelected.image&&bossSelected.width>allySelected.width*1.2f
                    &&allySelected.footError<=15&&bossSelected.footError<=15;
                // The ally must be on row 2 (attack) and the boss on row 3 (hit), and the boss
                // must have lost health.
                proof.sharedAttackHit=proof.sharedDistinct&&boss.health<beforeHp&&allySelected.row==2&&bossSelected.row==3;
                BloodfangRequire(proof.sharedAttackHit,
                    "independent ally attack and boss HP-hit actors");
                BiomeCapture(Path.Combine(directory,"bloodfang-shared-ally-attack-boss-hit.png"));
                proof.eventPngs++;
                boss.radius=180;boss.x=state.player.x;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;
                shadowSignals=0;
                var allyEvidence=new BloodfangTrace{role="ally",action="attack-evidence",row=2};
                proof.traces.Add(allyEvidence);
                // This capture object, with capacity 4, collects the ally and boss evidence pairs
                // through the two evidence traces, and the count check requires exactly four
                // writes.
                captures=new PortQaFrameCapture(directory,4,30f);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<1.5f&&shadowSignals==0)
                {BloodfangTick(fixture,tick,allyEvidence);yield return end;}
                BloodfangRequire(shadowSignals==1&&state.projectiles.Count==0,
                    "second native shadow shot");
                boss.radius=60;boss.x=fixture.OriginalCanvasWidth*.79f;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;
                BloodfangObserve(allyEvidence,new Vector2(ally.x,ally.y),32,
                    PortDinoFrames.Phase("shadow"),captures,directory);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<0.65f&&(!allyEvidence.returned||allyEvidence.next<4))
                {
                    BloodfangTick(fixture,tick,allyEvidence);yield return end;
                    BloodfangObserve(allyEvidence,new Vector2(ally.x,ally.y),32,
                        PortDinoFrames.Phase("shadow"),captures,directory);
                }
                // The ally is removed and the projectiles cleared, so only boss contact with the
                // player changes the contact timer.
                state.allies.Remove(ally);
                state.projectiles.Clear();
                // The boss first sits 10 units beyond touching distance (the sum of both radii +
                // 10) and is ticked, then moves in to 4 units of overlap; the contact timer must
                // then be above zero.
                boss.radius=60;boss.x=state.player.x+boss.radius+state.player.radius+10;
                boss.y=state.player.y;boss.targetX=boss.x;boss.targetY=boss.y;
                boss.contactTimer=0;BloodfangTick(fixture,tick);yield return end;
                boss.x=state.player.x+boss.radius+state.player.radius-4;
                boss.targetX=boss.x;
                var bossAttack=new BloodfangTrace{role="boss",action="contact-attack",row=2};
                proof.traces.Add(bossAttack);
                BloodfangTick(fixture,tick,bossAttack);yield return end;
                proof.stage8Contact=boss.contactTimer>0;
                BloodfangRequire(proof.stage8Contact,"native Stage 8 contact timer");
                BloodfangObserve(bossAttack,new Vector2(boss.x,boss.y),boss.radius,0,null,directory);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<0.65f&&(!bossAttack.returned||bossAttack.next<4))
                {
                    BloodfangTick(fixture,tick,bossAttack);yield return end;
                    BloodfangObserve(bossAttack,new Vector2(boss.x,boss.y),boss.radius,0,null,directory);
                }
                var bossEvidence=new BloodfangTrace{role="boss",action="contact-evidence",row=2};
                proof.traces.Add(bossEvidence);
                // Each tick puts the boss back at 4 units of overlap; contact counts as
                // retriggered once the timer rises more than 0.001 above its previous value,
                // within 1.3 s.
                started=Time.unscaledTime;var retriggered=false;
                while(Time.unscaledTime-started<1.3f&&!retriggered)
                {
                    boss.x=state.player.x+boss.radius+state.player.radius-4;boss.y=state.player.y;
                    boss.targetX=boss.x;boss.targetY=boss.y;
                    var previous=boss.contactTimer;
                    BloodfangTick(fixture,tick,bossEvidence);yield return end;
                    retriggered=boss.contactTimer>previous+.001f;
                }
                BloodfangRequire(retriggered,"second native Stage 8 contact");
                BloodfangObserve(bossEvidence,new Vector2(boss.x,boss.y),boss.radius,
                    0,captures,directory);
                started=Time.unscaledTime;
                while(Time.unscaledTime-started<0.65f&&(!bossEvidence.returned||bossEvidence.next<4))
                {
                    BloodfangTick(fixture,tick,bossEvidence);yield return end;
                    BloodfangObserve(bossEvidence,new Vector2(boss.x,boss.y),boss.radius,
                        0,captures,directory);
                }
                yield return captures.Flush();
                proof.asyncRequested+=captures.Requested;proof.asyncWritten+=captures.Written;
                if(!captures.Succeeded)proof.captureError=captures.Error;
                BloodfangRequire(captures.Succeeded&&captures.Requested==4
                    &&captures.Written==4,"two native attack evidence pairs");
                captures.Dispose();captures=null;
                // Every trace is judged only after all of them are collected, and each one must
                // pass on its own.
                foreach(var trace in proof.traces)
                {
                    trace.passed=BloodfangTracePassed(trace);
                    BloodfangRequire(trace.passed,"real-delta "+trace.role+" "+
                        trace.action+" trace");
                }
                // A fresh 1-point hit must lower the boss's health and bind the boss to row 3.
                beforeHp=boss.health;
                damage.Invoke(fixture,new object[]{boss,1f,boss.x,boss.y,false});yield return end;
                proof.stage8Hit=boss.health<beforeHp
                    &&Wave29BindRole("creature-bloodfang-warlord",
                        new Vector2(boss.x,boss.y),boss.radius,out bossSelected,out bossExpected)
                    &&!bossExpected&&bossSelected.row==3;
                BloodfangRequire(proof.stage8Hit,"native Stage 8 HP drop/hit row");
                BiomeCapture(Path.Combine(directory,"bloodfang-stage8-hit.png"));
                proof.eventPngs++;
                var defeats=combatView.RosterDefeatEventCount;
                // Damage of health + 1 is always lethal; the defeat counter must rise by exactly
                // one, combat must end, and the boss must be marked defeated.
                damage.Invoke(fixture,new object[]{boss,boss.health+1,boss.x,boss.y,false});
                proof.stage8DefeatSignals=combatView.RosterDefeatEventCount-defeats;
                proof.stage8Defeat=proof.stage8DefeatSignals==1&&!state.inCombat&&state.bossDefeated;
                BloodfangRequire(proof.stage8Defeat,"native Stage 8 single defeat");
                // Real-time waits do not depend on the time scale; after 0.22 s the result view
                // must still be mid-animation, at column 1 or 2.
                yield return new WaitForSecondsRealtime(.22f);yield return end;
                var result=overlay==null?null:overlay.GetComponentInChildren<PortRosterDefeatView>(false);
                proof.stage8EarlyResult=modalId=="bossResult"&&result!=null
                    &&result.Identity=="creature-bloodfang-warlord"
                    &&result.CurrentColumn>=1&&result.CurrentColumn<3;
                BloodfangRequire(proof.stage8EarlyResult,"native Stage 8 early result identity");
                BiomeCapture(Path.Combine(directory,"bloodfang-stage8-result-early.png"));
                proof.eventPngs++;
                // After a further 0.5 s the same result view must have reached its final column,
                // 3.
                yield return new WaitForSecondsRealtime(.5f);yield return end;
                proof.stage8FinalResult=result!=null&&result.CurrentColumn==3;
                BloodfangRequire(proof.stage8FinalResult,"native Stage 8 final defeat pose");
                BiomeCapture(Path.Combine(directory,"bloodfang-stage8-result-final.png"));
                // The result modal is closed and the skill tree shown again before the Stage 23
                // selection.
                proof.eventPngs++;CloseModal();ShowScreen("skillTree");yield return end;
                BloodfangRequire(fixture.SelectStage(23),"native Stage 23 selection");
                RequestCombat();
                if(state.pendingCombatChoice)
                {
                    fixture.ChooseCombatBuff(state.buffChoiceIds[0]);CloseModal();
                }
                BloodfangRequire(state.inCombat,"Stage 23 combat");
                ShowScreen("combat");yield return end;yield return end;
                Wave29Guard(state);
                // All allies are cleared, so Stage 23 checks only boss poses.
                state.allies.Clear();
                BloodfangSpawnGuard(state,fixture);spawn.Invoke(fixture,null);
                boss=null;foreach(var enemy in state.enemies)if(enemy.isBoss){boss=enemy;break;}
                // Stage 23 gives image index 22, and BossKey(23) must again resolve to the warlord
                // resource.
                proof.stage23Spawn=boss!=null&&boss.imageIndex==22
                    &&boss.name==PortCatalog.BossNames[22]
                    &&PortRosterAnimationFrames.BossKey(boss.imageIndex+1)=="creature-bloodfang-warlord";
                BloodfangRequire(proof.stage23Spawn,"native Stage 23 boss/name/resource");
                proof.stage23Name=boss.name;proof.stage23NativeHp=boss.maxHealth;
                // The Stage 23 variant must start at full health of 33500, which is 33500/11000 ≈
                // 3.0454545 times the Stage 8 health, and must have a different name.
                proof.stage23Stats=boss.health>0&&Mathf.Approximately(boss.health,boss.maxHealth)
                    &&Mathf.Approximately(proof.stage23NativeHp,33500)
                    &&Mathf.Abs(proof.stage23NativeHp/proof.stage8NativeHp-3.0454545f)<.001f
                    &&boss.name!=proof.stage8Name;
                BloodfangRequire(proof.stage23Stats,"Stage 23 native HP/name variant");
                boss.health=boss.maxHealth=100000f;
                // The player moves to 22% width and 53% height, and the same 10-units-out then
                // 4-units-in contact approach as in Stage 8 follows.
                state.player.x=fixture.OriginalCanvasWidth*.22f;
                state.player.y=fixture.OriginalCanvasHeight*.53f;
                state.player.targetX=state.player.x;state.player.targetY=state.player.y;
                boss.x=state.player.x+boss.radius+state.player.radius+10;boss.y=state.player.y;
                boss.targetX=boss.x;boss.targetY=boss.y;boss.contactTimer=0;
                BloodfangTick(fixture,tick);yield return end;
                boss.x=state.player.x+boss.radius+state.player.radius-4;
                boss.targetX=boss.x;BloodfangTick(fixture,tick);yield return end;
                Wave29BoundPicture a23;bool m23;
                // Contact must start the timer and bind the boss to row 2; the following 1-point
                // hit must bind it to row 3.
                proof.stage23Contact=boss.contactTimer>0
                    &&Wave29BindRole("creature-bloodfang-warlord",new Vector2(boss.x,boss.y),
                        boss.radius,out a23,out m23)&&!m23&&a23.row==2;
                BloodfangRequire(proof.stage23Contact,"native Stage 23 contact pose");
                beforeHp=boss.health;
                damage.Invoke(fixture,new object[]{boss,1f,boss.x,boss.y,false});yield return end;
                proof.stage23Hit=boss.health<beforeHp
                    &&Wave29BindRole("creature-bloodfang-warlord",new Vector2(boss.x,boss.y),
                        boss.radius,out a23,out m23)
                    &&!m23&&a23.row==3;
                BloodfangRequire(proof.stage23Hit,"native Stage 23 hit pose");
                defeats=combatView.RosterDefeatEventCount;
                damage.Invoke(fixture,new object[]{boss,boss.health+1,boss.x,boss.y,false});
                proof.stage23DefeatSignals=combatView.RosterDefeatEventCount-defeats;
                proof.stage23Defeat=proof.stage23DefeatSignals==1&&!state.inCombat&&state.bossDefeated;
                BloodfangRequire(proof.stage23Defeat,"native Stage 23 single defeat");
                // A single 0.72 s wait must already show the final defeat column, 3.
                yield return new WaitForSecondsRealtime(.72f);yield return end;
                result=overlay==null?null:overlay.GetComponentInChildren<PortRosterDefeatView>(false);
                proof.stage23Result=modalId=="bossResult"&&result!=null
                    &&result.Identity=="creature-bloodfang-warlord"&&result.CurrentColumn==3;
                BloodfangRequire(proof.stage23Result,"native Stage 23 result identity/final pose");
                BiomeCapture(Path.Combine(directory,"bloodfang-stage23-result-final.png"));
                proof.eventPngs++;
                // 24 async writes are the 20 poses plus 4 evidence images; the five event PNGs are
                // the shared hit, the Stage 8 hit, the early and final Stage 8 results, and the
                // Stage 23 result.
                BloodfangRequire(proof.authoredPngs==20&&proof.mirrorChecks==20
                    &&proof.lastWalkMirrorChecked
                    &&proof.asyncRequested==24&&proof.asyncWritten==24
                    &&proof.eventPngs==5,"bounded image counts");
                // The outcome reaches this value only after every step in the try has run.
                proof.outcome="passed-pending-restoration";
            }
            finally
            {
                // Cleanup order: preview and capture first, then the fixture event handlers, then
                // the fixture services, then the saved fields, the holder and the enabled flags.
                if(preview!=null)Destroy(preview);
                captures?.Dispose();
                if(fixture!=null)
                {
                    fixture.CombatEvent-=HandleCombatEvent;
                    if(fireObserver!=null)fixture.AllyFired-=fireObserver;
                }
                trail?.Dispose();journal?.Dispose();legacy?.Dispose();
                game=original;legacyJourney=oldLegacy;fieldJournal=oldJournal;
                excavation=oldDig;fieldTrail=oldTrail;
                if(holder!=null)Destroy(holder);
                original.enabled=oldCore;enabled=oldApp;isolatedPolicyInput=oldGuard;
                if(desktopInput!=null)desktopInput.enabled=oldDesktop;
                if(module!=null)module.enabled=oldModule;
                if(es!=null)es.enabled=oldEvent;
                if(raycaster!=null)raycaster.enabled=oldRay;
                // Any result modal is closed before the original screen is shown again.
                CloseModal();ShowScreen(oldScreen);
                // These checks compare references, so they pass only if the very same objects are
                // back in place, not equal copies.
                proof.stateRestored=ReferenceEquals(game,original)
                    &&ReferenceEquals(original.State,oldState)
                    &&original.SavePathOverride==oldPath;
                proof.servicesRestored=ReferenceEquals(legacyJourney,oldLegacy)
                    &&ReferenceEquals(original.LegacyJourney,oldLegacy)
                    &&ReferenceEquals(fieldJournal,oldJournal)
                    &&ReferenceEquals(excavation,oldDig)
                    &&ReferenceEquals(fieldTrail,oldTrail);
                proof.screenRestored=currentScreen==oldScreen&&overlay==null;
                proof.inputRestored=isolatedPolicyInput==oldGuard
                    &&(desktopInput==null||desktopInput.enabled==oldDesktop)
                    &&(es==null||es.enabled==oldEvent)
                    &&(module==null||module.enabled==oldModule)
                    &&(raycaster==null||raycaster.enabled==oldRay)
                    &&(es==null||es.currentSelectedGameObject==oldSelection);
                proof.enabledRestored=original.enabled==oldCore&&enabled==oldApp;
                proof.restored=proof.stateRestored&&proof.servicesRestored
                    &&proof.screenRestored&&proof.inputRestored&&proof.enabledRestored;
                // Passing needs both a fully completed try and a full restoration.
                proof.outcome=proof.restored&&proof.outcome=="passed-pending-restoration"
                    ?"passed":"failed";
                // The report is written whenever finally runs, including after an early exit from
                // the try.
                File.WriteAllText(reportPath,JsonUtility.ToJson(proof,true));
                Debug.Log("PORT_BLOODFANG_RESTORED: "+proof.restored);
            }
            // This final check runs only after the report has been written and all state put back.
            BloodfangRequire(proof.outcome=="passed","focused Bloodfang proof/restoration");
            Debug.Log("PORT_BLOODFANG_OK: 20 native previews, two actor-bound attack pairs, real shadow shot and Stage 8/23 boss events.");
        }
    }
}
