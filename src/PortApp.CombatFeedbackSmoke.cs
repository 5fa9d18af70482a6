/*
 * Runs a timed combat-feedback diagnostic as a coroutine and holds the desktop input routing for
 * combat skills, menus, the keyboard help modal and display gating. The diagnostic swaps the app's
 * game, journey, journal, excavation and trail references for an isolated fixture PortGame. It
 * then drives damage and skill casts through public calls and reflected private members, and
 * checks the combat view's feedback snapshot at fixed unscaled-time checkpoints after each hit.
 * FeedbackRecord logs each checkpoint, enforces that its phase is visible and queues a screenshot.
 * The finally block always restores the saved references and writes combat-feedback-proof.json
 * before the final pass/fail check.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Success needs two things checked after the finally block: proof.completed, set only at
        /// the end of the try, and proof.restored, set inside finally. Any FeedbackRequire failure
        /// throws out of the try, still restores and writes the proof, and then propagates.
        /// </summary>
        IEnumerator RunCombatFeedbackSmoke(string directory)
        {
            CombatFeedbackProof proof=new CombatFeedbackProof();
            // These saved references and enabled flags are exactly what the finally block writes
            // back and what proof.restored compares against.
            PortGame original=game; PortLegacyJourney oldLegacy=legacyJourney; PortFieldJournal oldJournal=fieldJournal; PortExcavation oldDig=excavation; PortFieldTrail oldTrail=fieldTrail; bool oldEnabled=original.enabled; bool inputEnabled=desktopInput!=null&&desktopInput.enabled;
            GameObject holder=null; PortGame fixture=null; PortLegacyJourney legacy=null; PortFieldJournal journal=null; PortFieldTrail trail=null; Action<string> notices=null;
            WaitForEndOfFrame end=new WaitForEndOfFrame();
            try
            {
                // Every checkpoint below is measured with Time.unscaledTime, so requiring a scale
                // of 1 keeps scaled game time and those checkpoints in step.
                if(Time.timeScale!=1f) throw new InvalidOperationException("PORT_FEEDBACK_FAILED: real-time diagnostic requires timeScale1.");
                // The original game and desktop input are disabled so they cannot act while the
                // fixture owns the screen.
                original.enabled=false; if(desktopInput!=null) desktopInput.enabled=false;
                // The fixture saves to a unique file inside the diagnostic directory, named with a
                // 32-hex-digit GUID, instead of the real profile path.
                holder=new GameObject("Isolated combat feedback QA"); fixture=holder.AddComponent<PortGame>(); fixture.enabled=false; fixture.SavePathOverride=Path.Combine(directory,"feedback-fixture-"+Guid.NewGuid().ToString("N")+".json");
                // Notices beginning with "Save failed: " are counted; proof.completed later
                // requires this count to be zero.
                notices=delegate(string m){ if(m!=null&&m.StartsWith("Save failed: ",StringComparison.Ordinal)) proof.saveFailures++; };
                fixture.Notice+=notices;
                // The legacy journey is attached to the fixture before Load, and only after
                // StartJourney has succeeded.
                FeedbackRequire(fixture.StartJourney(),"fixture Journey"); legacy=new PortLegacyJourney(fixture,null);fixture.LegacyJourney=legacy;legacy.Load();
                // The excavation is built before the trail because the trail constructor takes it.
                game=fixture;legacyJourney=legacy;fieldJournal=journal=new PortFieldJournal(fixture);journal.Load();excavation=new PortExcavation(fixture);excavation.Load();fieldTrail=trail=new PortFieldTrail(fixture,excavation);trail.Load();
                // One plain frame and one end-of-frame wait let the combat screen exist before
                // combatView is read.
                FeedbackRequire(fixture.StartCombat(),"fixture combat");ShowScreen("combat");yield return null;yield return end;
                PortState state=fixture.State;PortCombatView view=combatView;FeedbackRequire(view!=null,"active native combat renderer");view.SetupSkillObserver(fixture);
                // FeedbackRecord sends the first 12 screenshots to the first capture and the rest
                // to the second. The run records 17 in all: 4 weak/strong, 6 skill, 2 chain-order,
                // 2 for 24 enemies and 3 for 80, which matches the check after Flush.
                proof.firstCapture=new PortQaFrameCapture(directory,12,30f);proof.secondCapture=new PortQaFrameCapture(directory,5,30f);
                // Setting the target equal to the position keeps the player standing still, so hit
                // positions stay fixed.
                state.enemies.Clear();state.projectiles.Clear();state.explosions.Clear();state.damageNumbers.Clear();state.orbitals.Clear();state.player.x=fixture.OriginalCanvasWidth*0.42f;state.player.y=fixture.OriginalCanvasHeight*0.52f;state.player.targetX=state.player.x;state.player.targetY=state.player.y;
                // A 10000 HP target survives both the 100 and the 4000 damage hits, so the same
                // enemy is reused.
                PortEnemy target=FeedbackTarget("contact",state.player.x+130f,state.player.y,10000f);state.enemies.Add(target);
                Texture2D skillAtlas;Rect skillFrame;PortSkillVfx.AtlasFrame(5,0f,out skillAtlas,out skillFrame);view.ClearSkillVfx();
                // Thirty rendered frames pass before any timing starts.
                for(int warm=0;warm<30;warm++) yield return end;
                // DamageEnemy is private and is reached by reflection with (enemy, amount, x, y,
                // false).
                int before=view.ContactVfxCount;FeedbackInvoke(fixture,"DamageEnemy",target,100f,target.x,target.y,false);float started=Time.unscaledTime;yield return end;
                // Exactly one new contact effect is expected. The clock is restarted after the
                // first observed frame, so later ages count from that frame.
                proof.neutralContactObserved=view.ContactVfxCount==before+1;proof.damageToFirstObservationSeconds=Time.unscaledTime-started;started=Time.unscaledTime;proof.weakEmphasis=view.FeedbackSnapshot.ContactEmphasis;FeedbackRecord(proof,directory,"weak-contact",started,true);
                // At 0.17 s the recovery phase must be visible.
                yield return FeedbackWaitUntil(started+0.17f);yield return end;FeedbackRecord(proof,directory,"weak-recovery",started,true);
                // By 0.42 s no contact or recovery may remain active.
                yield return FeedbackWaitUntil(started+0.42f);yield return end;FeedbackRequire(view.FeedbackSnapshot.ActiveContacts==0&&view.FeedbackSnapshot.ActiveRecoveries==0,"contact cleanup");view.ClearSkillVfx();yield return end;
                FeedbackInvoke(fixture,"DamageEnemy",target,4000f,target.x,target.y,false);started=Time.unscaledTime;yield return end;
                // The 4000 hit must give a larger contact emphasis than the 100 hit.
                proof.strongEmphasis=view.FeedbackSnapshot.ContactEmphasis;proof.strongHitEmphasized=proof.strongEmphasis>proof.weakEmphasis;FeedbackRecord(proof,directory,"strong-contact",started,true);
                yield return FeedbackWaitUntil(started+0.17f);yield return end;FeedbackRecord(proof,directory,"strong-recovery",started,true);
                yield return FeedbackWaitUntil(started+0.42f);yield return end;
                string[] skills=new string[]{"focusShot","chainLightning","deathMark"};
                // The loop variable named warm indexes skills here, not warm-up frames.
                for(int warm=0;warm<skills.Length;warm++)
                {
                    // Each skill is unlocked at level 1. The six 100000 HP targets form a 3×2
                    // grid: x offsets 115, 200 and 285, y offsets −65 and +65. For example, i=4
                    // lands at +200, +65.
                    string id=skills[warm];state.unlockedSkills.Add(new PortLevel(id,1));state.skillLevels.Add(new PortLevel(id,1));state.enemies.Clear();
                    for(int i=0;i<6;i++) state.enemies.Add(FeedbackTarget(id+i,state.player.x+115f+(i%3)*85,state.player.y-65f+(i/3)*130,100000f));
                    // BeforeSkill and AfterSkill bracket each game call so the view can attribute
                    // the resulting cast.
                    state.damageNumbers.Clear();state.explosions.Clear();view.ClearSkillVfx();yield return end;int casts=view.SkillVfxCastCount;view.BeforeSkill(id);
                    bool accepted=fixture.UseSkill(id);view.AfterSkill(id);
                    // focusShot and deathMark need a click on the first target to complete, and
                    // accepted becomes the click's result. chainLightning completes on UseSkill
                    // alone.
                    if(id!="chainLightning"){PortEnemy p=state.enemies[0];view.BeforeTargetSkill(id,new Vector2(p.x,p.y));accepted=fixture.CanvasClick(p.x,p.y);view.AfterSkill(id);}
                    // Each skill must be accepted and must add exactly one cast to the view.
                    started=Time.unscaledTime;FeedbackRequire(accepted&&view.SkillVfxCastCount==casts+1,"native accepted "+id);yield return end;
                    // At 0.18 s the recovery must show and every beam must already be gone.
                    FeedbackRecord(proof,directory,id+"-contact",started,true);yield return FeedbackWaitUntil(started+0.18f);yield return end;FeedbackRecord(proof,directory,id+"-recovery",started,true);FeedbackRequire(view.FeedbackSnapshot.ActiveBeams==0,"short beam recovery "+id);
                    yield return FeedbackWaitUntil(started+0.44f);yield return end;FeedbackRequire(view.FeedbackSnapshot.ActiveContacts==0&&view.FeedbackSnapshot.ActiveRecoveries==0,"skill cleanup "+id);
                }
                // Reaching this line means every skill passed the beam check, which is why
                // beamRecovered is set directly.
                proof.beamRecovered=true;state.enemies.Clear();view.ClearSkillVfx();
                // Indices 0–63 form an 8×8 grid with 9-unit spacing, starting 330 right and 100
                // below the player. Indices 64–79 form a row on the player's y from +45 to +90
                // (i=79 → 45+45). The nearest six therefore lie in that row.
                for(int i=0;i<80;i++) state.enemies.Add(FeedbackTarget("nearest-"+i,i<64?state.player.x+330f+((i%8)*9):state.player.x+45f+((i-64)*3),state.player.y+(i<64?100+((i/8)*9):0),100000f));
                ((Dictionary<string,float>)typeof(PortGame).GetField("skillCooldowns",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(fixture)).Remove("chainLightning");yield return end;
                // The chainLightning cooldown was removed through reflection on the private
                // dictionary, so this second cast is allowed.
                view.BeforeSkill("chainLightning");bool castChain=fixture.UseSkill("chainLightning");view.AfterSkill("chainLightning");
                // A hit is counted by HP dropping below the 100000 start value, and the view's
                // snapshot must list at least six targets.
                started=Time.unscaledTime;int actual=0;bool nearestExact=castChain&&view.LastSnapshotTargetCount>=6;
                // Each damaged enemy must match one of the first six snapshot positions within a
                // squared distance of 0.001 and must come from the near row (index ≥ 64).
                for(int i=0;i<state.enemies.Count;i++) if(state.enemies[i].health<100000f){actual++;bool inSnapshot=false;for(int t=0;t<6;t++) if((view.LastSnapshotTargetAt(t)-new Vector2(state.enemies[i].x,state.enemies[i].y)).sqrMagnitude<0.001f) inSnapshot=true;nearestExact&=inSnapshot&&i>=64;}
                // Exactly six enemies must have lost HP.
                proof.nearestTargetsMatched=nearestExact&&actual==6;FeedbackRequire(proof.nearestTargetsMatched,"all-enemy nearest snapshot matches actual six HP losses");yield return end;
                FeedbackRecord(proof,directory,"chain-order-80-contact",started,true);yield return FeedbackWaitUntil(started+0.18f);yield return end;FeedbackRecord(proof,directory,"chain-order-80-recovery",started,true);yield return FeedbackWaitUntil(started+0.44f);yield return end;
                state.enemies.Clear();view.ClearSkillVfx();yield return end;
                ((Dictionary<string,float>)typeof(PortGame).GetField("skillCooldowns",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(fixture)).Remove("focusShot");
                // With no enemies and a click at (10,10), the focusShot attempt must leave the
                // cast count unchanged.
                int invalidBefore=view.SkillVfxCastCount;view.BeforeSkill("focusShot");
                fixture.UseSkill("focusShot");view.AfterSkill("focusShot");view.BeforeTargetSkill("focusShot",new Vector2(10f,10f));
                fixture.CanvasClick(10f,10f);view.AfterSkill("focusShot");yield return end;proof.invalidTargetSilent=view.SkillVfxCastCount==invalidBefore;
                // Clearing activeSkill keeps the pending focusShot target mode out of the load
                // phases.
                state.activeSkill="";
                int[] populations=new int[]{24,80};
                for(int loadIndex=0;loadIndex<populations.Length;loadIndex++)
                {
                    int population=populations[loadIndex];state.enemies.Clear();state.damageNumbers.Clear();view.ClearSkillVfx();
                    for(int i=0;i<population;i++)
                    {
                        // The layout is a 10-column grid starting at 14% width and 19% height,
                        // stepping 7.3% and 8.1%. For example, i=23 → column 3, row 2 → 35.9%
                        // width, 35.2% height.
                        float x=fixture.OriginalCanvasWidth*(0.14f+((i%10)*0.073f)),y=fixture.OriginalCanvasHeight*(0.19f+((i/10)*0.081f));
                        // The four types cycle. Every fourth enemy gets the pachy variant with a
                        // primed behavior phase, and the others are frozen for 1 s.
                        PortEnemy e=FeedbackTarget("mixed-"+population+"-"+i,x,y,10000f);e.type=new string[]{"zombie","soldier","tank","chaser"}[i%4];if(i%4==0){e.variant="pachy";e.behaviorPhase=1;e.behaviorAimX=1f;e.behaviorClock=.1f;}else e.freezeTimer=1f;state.enemies.Add(e);
                    }
                    for(int warm=0;warm<30;warm++) yield return end;
                    // Each enemy takes 1000 of its 10000 HP, so the whole population stays alive
                    // for the frame measurements.
                    foreach(PortEnemy e in state.enemies) FeedbackInvoke(fixture,"DamageEnemy",e,1000f,e.x,e.y,false);
                    started=Time.unscaledTime;yield return end;FeedbackRecord(proof,directory,"mixed-"+population+"-contact",started,true);yield return FeedbackWaitUntil(started+.17f);yield return end;FeedbackRecord(proof,directory,"mixed-"+population+"-recovery",started,true);
                    // Only the 80-enemy case tests that fresh contacts take priority over older
                    // recoveries.
                    if(population==80)
                    {
                        view.ClearSkillVfx();
                        yield return end;
                        foreach(PortEnemy e in state.enemies) FeedbackInvoke(fixture,"DamageEnemy",e,1f,e.x,e.y,false);
                        started=Time.unscaledTime;yield return end;
                        // After 0.085 s the first wave of 1-damage hits must be in recovery before
                        // the second wave lands.
                        yield return FeedbackWaitUntil(started+.085f);yield return end;FeedbackRequire(view.FeedbackSnapshot.ActiveRecoveries>0,"old recovery available before fresh-priority fixture");
                        int droppedBefore=view.FeedbackSnapshot.DroppedBursts;
                        foreach(PortEnemy e in state.enemies) FeedbackInvoke(fixture,"DamageEnemy",e,1f,e.x,e.y,false);
                        // The second wave must raise DroppedBursts and still draw contact
                        // commands.
                        started=Time.unscaledTime;yield return end;FeedbackRecord(proof,directory,"mixed-80-fresh-priority",started,true);FeedbackRequire(view.FeedbackSnapshot.DroppedBursts>droppedBefore&&view.FeedbackSnapshot.ContactCommands>0,"fresh contact priority over older recovery");
                    }
                    yield return FeedbackWaitUntil(started+.42f);yield return end;
                    FeedbackLoad load=new FeedbackLoad();load.population=population;load.startPopulation=state.enemies.Count;
                    List<float> samples=new List<float>(120);
                    // Of the 150 frames, the first 30 are discarded and 120 frame times in
                    // milliseconds are sampled.
                    for(int frame=0;frame<150;frame++)
                    {
                        // Intervening combat mutations keep actual population saturated instead of measuring a stale pre-load snapshot.
                        if(frame%10==0) for(int hit=0;hit<Mathf.Min(10,state.enemies.Count);hit++){PortEnemy e=state.enemies[(hit+frame)%state.enemies.Count];FeedbackInvoke(fixture,"DamageEnemy",e,1f,e.x,e.y,false);}
                        yield return end;
                        // The peak counts the view's skill draw commands on every frame, including
                        // the 30 unsampled ones.
                        load.peakCommands=Mathf.Max(load.peakCommands,view.SkillVfxDrawCommands);
                        if(frame>=30) samples.Add(Time.unscaledDeltaTime*1000f);
                    }
                    // Indices into the 120 sorted samples: 60 for the median (upper middle), 113
                    // for the 114th sample as p95, and 119 for the maximum.
                    samples.Sort();load.endPopulation=state.enemies.Count;load.medianMs=samples[60];load.p95Ms=samples[113];load.maxMs=samples[119];
                    proof.peakCommands=Mathf.Max(proof.peakCommands,load.peakCommands);proof.loads.Add(load);
                }
                // The command budget holds only if no checkpoint or load frame exceeded 320 draw
                // commands.
                proof.commandBudgetHeld=proof.peakCommands<=320;
                fixture.ExitCombat();
                // A second hunt on the stampede expedition is used to test a cast that ends
                // combat.
                FeedbackRequire(fixture.SetExpedition("stampede")&&fixture.StartCombat(),"ending-cast fixture hunt");
                ShowScreen("combat");yield return null;yield return end;
                // combatView is read again after the combat screen is re-shown instead of reusing
                // the earlier reference. SpawnBoss is private and is reached through reflection.
                view=combatView;view.SetupSkillObserver(fixture);view.ClearSkillVfx();FeedbackInvoke(fixture,"SpawnBoss");
                // With the boss at 1 HP, the deathMark hit defeats it.
                PortEnemy boss=fixture.State.enemies.Find(delegate(PortEnemy e){return e.isBoss;});boss.health=boss.maxHealth=1f;
                // AfterSkill is called twice at the end, so the cast count check below also
                // confirms a repeated AfterSkill does not add a second cast.
                int casts2=view.SkillVfxCastCount;view.BeforeSkill("deathMark");bool castFinal=fixture.UseSkill("deathMark");view.AfterSkill("deathMark");view.BeforeTargetSkill("deathMark",new Vector2(boss.x,boss.y));castFinal&=fixture.CanvasClick(boss.x,boss.y);view.AfterSkill("deathMark");view.AfterSkill("deathMark");
                // The ending cast must end combat, mark the boss defeated, leave no deathMark
                // cooldown and add exactly one cast.
                proof.endingCastConfirmedOnce=castFinal&&!fixture.State.inCombat&&fixture.State.bossDefeated&&fixture.SkillCooldownRemaining("deathMark")==0f&&view.SkillVfxCastCount==casts2+1;
                FeedbackRequire(proof.neutralContactObserved&&proof.strongHitEmphasized&&proof.invalidTargetSilent&&proof.beamRecovered&&proof.commandBudgetHeld&&proof.nearestTargetsMatched&&proof.endingCastConfirmedOnce,"feedback invariants");
                // Each Flush is yielded until its queued screenshots are handled, so the counts
                // below are final.
                yield return proof.firstCapture.Flush();yield return proof.secondCapture.Flush();
                proof.asyncRequested=proof.firstCapture.Requested+proof.secondCapture.Requested;proof.asyncWritten=proof.firstCapture.Written+proof.secondCapture.Written;proof.captureError=proof.firstCapture.Error+proof.secondCapture.Error;
                FeedbackRequire(proof.firstCapture.Succeeded&&proof.secondCapture.Succeeded&&proof.asyncRequested==17&&proof.asyncWritten==17,"asynchronous native captures drained");
                fixture.ExitCombat();
                ShowScreen("skillTree");
                yield return null;yield return end;
                string[] args=Environment.GetCommandLineArgs();
                // The -portFeedbackSkipActive command-line argument skips the field-trial probe.
                if(Array.IndexOf(args,"-portFeedbackSkipActive")<0)
                {
                    yield return PortFieldTrialActiveProbe.Run(fixture,legacy,directory,null);
                }
                // A run that reached this line still fails if any fixture save reported failure.
                proof.completed=proof.saveFailures==0;
            }
            finally
            {
                // Capture counts are recomputed here so the proof file carries them even when the
                // try block threw.
                if(proof.firstCapture!=null&&proof.secondCapture!=null){proof.asyncRequested=proof.firstCapture.Requested+proof.secondCapture.Requested;proof.asyncWritten=proof.firstCapture.Written+proof.secondCapture.Written;proof.captureError=proof.firstCapture.Error+proof.secondCapture.Error;}
                if(proof.firstCapture!=null)proof.firstCapture.Dispose();
                if(proof.secondCapture!=null)proof.secondCapture.Dispose();
                // The notice handler is removed before the fixture's holder object is destroyed.
                if(fixture!=null&&notices!=null)fixture.Notice-=notices;
                if(trail!=null)trail.Dispose();if(journal!=null)journal.Dispose();if(legacy!=null)legacy.Dispose();
                game=original;legacyJourney=oldLegacy;fieldJournal=oldJournal;excavation=oldDig;fieldTrail=oldTrail;original.enabled=oldEnabled;if(desktopInput!=null)desktopInput.enabled=inputEnabled;
                // The screen is chosen from the restored game: combat if it is still in combat,
                // welcome if that was its screen, and the skill tree otherwise.
                CloseModal();ShowScreen(original.State.inCombat?"combat":original.State.screen=="welcome"?"welcome":"skillTree");
                if(holder!=null)UnityEngine.Object.Destroy(holder);
                // The proof compares the app's fields by reference with the saved originals, and
                // compares the enabled flags by value.
                proof.restored=object.ReferenceEquals(game,original)&&object.ReferenceEquals(legacyJourney,oldLegacy)&&object.ReferenceEquals(fieldJournal,oldJournal)&&object.ReferenceEquals(fieldTrail,oldTrail)&&original.enabled==oldEnabled&&(desktopInput==null||desktopInput.enabled==inputEnabled);
                // The proof is written even when an exception is propagating, so a failed run
                // still leaves its frame rows on disk.
                File.WriteAllText(Path.Combine(directory,"combat-feedback-proof.json"),JsonUtility.ToJson(proof,true));
            }
            FeedbackRequire(proof.completed&&proof.restored,"completed/restored");
            Debug.Log("PORT_COMBAT_FEEDBACK_OK: native HP/casts, short contacts/recovery, bounded mixed-population fixtures; restored.");
        }

        /// <summary>
        /// Builds a plain zombie target at full health with radius 24; callers choose the HP so the
        /// hits do not kill it.
        /// </summary>
        static PortEnemy FeedbackTarget(string id,float x,float y,float hp){PortEnemy e=new PortEnemy();e.id=id;e.type="zombie";e.name="Featherclaw";e.x=x;e.y=y;e.radius=24f;e.health=hp;e.maxHealth=hp;return e;}

        /// <summary>
        /// Turns a failed condition into an exception carrying the PORT_FEEDBACK_FAILED prefix,
        /// which ends the coroutine through its finally block.
        /// </summary>
        static void FeedbackRequire(bool condition,string message){if(!condition)throw new InvalidOperationException("PORT_FEEDBACK_FAILED: "+message);}

        /// <summary>
        /// Finds a non-public instance method on PortGame by name. Exceptions thrown by the target
        /// method reach the caller wrapped in a TargetInvocationException.
        /// </summary>
        static object FeedbackInvoke(PortGame g,string name,params object[] args)
        {
            System.Reflection.MethodInfo m=typeof(PortGame).GetMethod(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);return m.Invoke(g,args);
        }

        /// <summary>
        /// Polls once per frame, so the wait can overshoot the deadline by up to one frame.
        /// </summary>
        static IEnumerator FeedbackWaitUntil(float at){while(Time.unscaledTime<at)yield return null;}

        /// <summary>
        /// Reads the current combatView snapshot into a frame row and raises the proof's peak
        /// command count. The label suffix decides which phase must be visible, and when capture is
        /// true a screenshot is queued.
        /// </summary>
        void FeedbackRecord(CombatFeedbackProof proof,string directory,string label,float start,bool capture)
        {
            PortCombatFeedbackSnapshot s=combatView.FeedbackSnapshot;string shot="feedback-"+label+".png";
            FeedbackFrame row=new FeedbackFrame();row.label=label;row.screenshot=shot;row.ageSeconds=Time.unscaledTime-start;row.population=game.State.enemies.Count;row.commands=s.DrawnCommands;row.contactCommands=s.ContactCommands;row.recoveryCommands=s.RecoveryCommands;row.activeContacts=s.ActiveContacts;row.activeRecoveries=s.ActiveRecoveries;row.activeBeams=s.ActiveBeams;row.suppressed=s.SuppressedCommands;row.dropped=s.DroppedBursts;
            proof.frames.Add(row);proof.peakCommands=Mathf.Max(proof.peakCommands,s.DrawnCommands);
            // Contact labels and the fresh-priority label require live contacts that draw contact
            // commands.
            if(label.EndsWith("-contact",StringComparison.Ordinal)||label=="mixed-80-fresh-priority") FeedbackRequire(s.ActiveContacts>0&&s.ContactCommands>0,"visible contact phase "+label);
            if(label.EndsWith("-recovery",StringComparison.Ordinal)) FeedbackRequire(s.ActiveRecoveries>0&&s.RecoveryCommands>0,"visible recovery phase "+label);
            // Only focusShot and chainLightning contacts must still show a beam; deathMark is not
            // checked for one.
            if(label=="focusShot-contact"||label=="chainLightning-contact") FeedbackRequire(s.ActiveBeams>0,"initial captured beam "+label);
            // The first 12 recorded shots go to the 12-frame capture and later ones to the 5-frame
            // capture, and a refused capture fails the run.
            if(capture){PortQaFrameCapture c=proof.captures.Count<12?proof.firstCapture:proof.secondCapture;FeedbackRequire(c.Capture(Path.Combine(directory,shot)),"native asynchronous screenshot "+label);proof.captures.Add(shot);}
        }

        /// <summary>
        /// Maps a skill's catalog position to its key. Index 0 → "1", index 8 → "9", index 9 → "0",
        /// and an id not in the catalog → "Q".
        /// </summary>
        static string SkillShortcut(string id)
        {
            int index=Array.FindIndex(PortCatalog.Skills,delegate(PortDef x){return x.id==id;});
            if(index>=0) return index==9?"0":Convert.ToString(index+1);
            return "Q";
        }

        void CastDesktopSkill(string id) { CastCombatSkill(id); }

        /// <summary>
        /// Casting is ignored while a modal overlay is open or outside combat. The view calls are
        /// skipped when no combat view exists.
        /// </summary>
        void CastCombatSkill(string id) {
            if(overlay!=null||!game.State.inCombat)return;
            combatView?.BeforeSkill(id);
            game.UseSkill(id);
            combatView?.AfterSkill(id);
            RefreshPostSkillAction();
        }
        /// <summary>
        /// The active skill id is read before the click so the same id brackets both view calls.
        /// </summary>
        void TargetDesktopSkill(Vector2 point) {
            if(overlay!=null||!game.State.inCombat)return;
            string id=game.State.activeSkill; combatView?.BeforeTargetSkill(id,point); CombatCanvasAction(point.x,point.y); combatView?.AfterSkill(id);
        }
        /// <summary>
        /// Clicks follow the same overlay and combat guard as skill casts, and the skill bar is
        /// refreshed afterwards.
        /// </summary>
        void CombatCanvasAction(float x,float y) { if(overlay!=null||!game.State.inCombat)return; game.CanvasClick(x,y); RefreshPostSkillAction(); }
        void RefreshPostSkillAction(){ if(combatBar!=null) RefreshSkillBar(); }

        /// <summary>
        /// Onboarding that consumes Escape blocks every action. The pressure vent is dispatched
        /// with the run token and revision from the same snapshot. Unknown action names fall
        /// through the switch and do nothing.
        /// </summary>
        void DesktopAction(string action) {
            if(OnboardingConsumesEscape81)return;
            if(action=="pressureVent"){PortPressureVentSnapshot before=game.PressureVent;DispatchPressureVent92(game,before.RunToken,before.Revision);return;}
            if(action=="fossilWorkshop"){ShowFossilWorkshop();return;}
            switch(action){case "help":ShowDesktopHelp();break;case "chronicle":ShowChronicle(0);break;case "fieldTrials":ShowFieldTrials();break;case "expeditions":ShowExpeditions();break;case "biomes":ShowBiomes();break;case "excavation":ShowExcavation();break;case "bestiary":ShowBestiary(0);break;case "skills":ShowSkills();break;case "classTree":ShowClassTree();break;case "prestige":ShowPrestige();break;case "combat":RequestCombat();break;case "autoHunt":ToggleAuto();break;}
        }

        /// <summary>
        /// Shows nothing while the display runtime is busy. The two cards share the width minus 70:
        /// a 25 margin on each side and a 20 gap. That is why the hub card starts at x = 45 plus
        /// one card width.
        /// </summary>
        void ShowDesktopHelp() {
            if(DisplayBusy119)return;
            RectTransform m=Modal("TASTATUR · Das Revier unter deiner Kontrolle","keyboard",920,655,true);float w=m.rect.width;
            PortWidgets.Text(m,"Control summary","Bewegen per Mausklick. Fähigkeiten und Menüs haben Tastenkürzel.",25,75,w-50,30,17,PortWidgets.TealLight,TextAnchor.MiddleCenter,false);
            PortShape combat=PortWidgets.Shape(m,"Combat control card",25,126,(w-70)/2f,345,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealLight,1);
            PortShape hub=PortWidgets.Shape(m,"Hub control card",45+(w-70)/2f,126,(w-70)/2f,345,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.AmberDark,1);
            PortWidgets.Text(combat.transform,"Combat heading","IM KAMPF",18,14,combat.rectTransform.rect.width-36,32,21,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
            PortWidgets.Text(combat.transform,"Combat bindings","1–9 / 0     Zehn Basisfähigkeiten\nQ     Klassen-Ultimate\nLeertaste     Apex-Ausbruch\nTab     Nächstes Ziel wählen\nE     Gewähltes Ziel treffen\nG     Glutventil starten / ablassen\nMausklick     Gehen oder Skillziel\nEsc     Kampf verlassen / Dialog zu",18,65,combat.rectTransform.rect.width-36,255,17,null,TextAnchor.UpperLeft,false);
            PortWidgets.Text(hub.transform,"Hub heading","IM LAGER",18,14,hub.rectTransform.rect.width-36,32,21,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
            PortWidgets.Text(hub.transform,"Hub bindings","J     Jagdstile   ·   R     Reviere\nB     Bestiarium   ·   L     Ausgraben\nK     Basisfähigkeiten\nC     Klassenbaum   ·   V     Chronik\nP     Prestige   ·   F     Feldprüfung\nH     Auto-Jagd\nEnter     Jagd starten\nF1     Diese Steuerungshilfe",18,65,hub.rectTransform.rect.width-36,250,17,null,TextAnchor.UpperLeft,false);
            PortWidgets.Text(m,"Movement contract","Ein Klick auf freien Boden kostet einen Bewegungsklick und setzt dein Ziel.\nBewegungsupgrades geben +2, +3 und +5 Klicks pro Jagd.\nSkill-Tasten entsprechen der festen Katalogreihenfolge. Ziel-Skills benötigen ein gültiges Ziel.\nIn Dialogen sind Kampf- und Lagerkürzel gesperrt. Der Kampf läuft während dieser Hilfe weiter.",25,488,w-50,76,14,PortWidgets.Muted,TextAnchor.MiddleCenter,false);
        }
        /// <summary>
        /// Busy means a display runtime exists and its phase is anything but Idle.
        /// </summary>
        bool DisplayBusy119 { get { return displayRuntime119!=null&&displayRuntime119.Phase!=PortDisplayPhase119.Idle; } }
        /// <summary>
        /// Display changes may start only on the welcome or skill-tree screen, with no combat,
        /// pending combat choice, auto-hunt, onboarding, journey intro, pending class selection or
        /// pending legacy victory. Any open overlay must be the display119 or language142 modal.
        /// </summary>
        bool DisplayStartAllowed119 { get { return game!=null&&game.State!=null&&(currentScreen=="welcome"||currentScreen=="skillTree")&&!game.State.inCombat&&!game.State.pendingCombatChoice&&!game.State.autoCombat.active&&!OnboardingConsumesEscape81&&!onboardingArrival81&&!game.JourneyIntroPending&&game.State.currentClass!="PENDING_CLASS_SELECTION"&&!(legacyJourney!=null&&legacyJourney.HasPendingVictory)&&(overlay==null||modalId=="display119"||modalId=="language142"); } }
        /// <summary>
        /// The context stays valid only while start is still allowed and the game, state object,
        /// save path, journey flag and screen all equal the values recorded for display119.
        /// </summary>
        bool DisplayContext119 { get { return DisplayStartAllowed119&&ReferenceEquals(displayOwner119,game)&&ReferenceEquals(displayState119,game.State)&&displayPath119==game.ProfileSavePath&&displayJourney119==game.IsJourney&&displayScreen119==currentScreen; } }
    }
}
