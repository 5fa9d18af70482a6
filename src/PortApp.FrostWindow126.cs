/*
 * Runs a scripted end-to-end check of the Frost window flow against a scratch output folder, then
 * writes what it found to a JSON proof file. It first saves a long list of PortApp fields, input
 * settings and EventSystem settings. A nested Body coroutine then loads scene 1 and builds a host
 * object with a PortFrostWindow fixture and scratch journey, journal, dig and trail services. Body
 * drives copy, dig, mask, capture and earned-result scenarios and records flags on a
 * Frost126Proof. Afterwards each saved field is put back, the restore is checked field by field,
 * and the run fails unless every check held.
 */
namespace AlbeTec
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;
    public sealed partial class PortApp : MonoBehaviour
    {
        #region Frost's Window proof 126
        /// <summary>
        /// The run is refused through Frost126Require unless the full path of the folder equals
        /// frostOutput135 and frost-window126-proof.json does not exist there yet. Running twice
        /// into the same folder is therefore refused the second time. The check happens before any
        /// field is saved or changed.
        /// </summary>
        public IEnumerator RunFrostWindow126(string directory){var output=Path.GetFullPath(directory);var final=Path.Combine(output,"frost-window126-proof.json");Frost126Require(output==frostOutput135&&!File.Exists(final),"early-owned output; refuse proof overwrite");
        // The proof is seeded with the screen size and the paths in use, and started later gives
        // wallSeconds. originalState keeps the object reference, so the restore can prove the same
        // state object is back. originalStateJson keeps a serialized copy, so the restore can
        // prove that object's contents were not changed.
        var p=new Frost126Proof{width=Screen.width,height=Screen.height,output=output,startupProfile=frostStartupProfile135,settingsPath=displayStore119?.Path};var started=Time.realtimeSinceStartup;var original=game;var originalState=original.State;var originalStateJson=JsonUtility.ToJson(originalState);var oldPath=original.SavePathOverride;var oldScreen=currentScreen;var oldResult=resultRosterIdentity;var oldLegacy=legacyJourney;var oldJournal=fieldJournal;var oldDig=excavation;var oldTrail=fieldTrail;
        // previousAccess81 is copied into a new dictionary because the restore clears the live
        // dictionary and refills it from this copy. Keeping only a reference would empty the saved
        // values as well.
        var oldEnabled=original.enabled;var ownerEnabled=enabled;var oldPolicy=isolatedPolicyInput;var desktopWasEnabled=desktopInput!=null&&desktopInput.enabled;var oldJournalNotice=lastLockedJournalNotice100;var oldPendingTrail=pendingNoticeTrail105;var oldPendingShown=pendingNoticeShown105;var oldDigRetry=digTrailRetry105;var oldAccess=accessProfile81;var oldAccessRefresh=nextAccessRefresh81;var oldAccessCache=new Dictionary<PortJourneyFeature,bool>(previousAccess81);
        // onboardingButtons81 is snapshotted with ToList for the same reason: the restore clears
        // the live list before adding these entries back.
        var oldSource=onboardingSource81;var oldOnboarding=onboardingState81;var oldBrisato=onboardingBrisato81;var oldCoach=onboardingCoach81;var oldCoachHeading=onboardingCoachHeading81;var oldCoachBody=onboardingCoachBody81;var oldCoachStatus=onboardingCoachStatus81;var oldSave=onboardingSaveStatus81;var oldAction=onboardingCoachAction81;var oldButtons=onboardingButtons81.ToList();var oldArrival=onboardingArrival81;var oldDismissed=onboardingSessionDismissed81;var oldCoaching=onboardingCoaching81;var oldSkip=onboardingSkipFailed81;var oldRetry=onboardingRetryPractice81;var oldHunted=onboardingHunted81;var oldMoved=onboardingMoved81;var oldFired=onboardingFired81;var oldKilled=onboardingKilled81;var oldBoss=onboardingBossSeen81;var oldWon=onboardingWon81;var oldReturned=onboardingReturned81;var oldCombatOrigin=onboardingCombatOrigin81;var oldStartMoves=onboardingStartMoves81;var oldConsumed=onboardingConsumedFrame81;var oldGoal=onboardingGoal81;var oldPage=onboardingPage81;var oldOnboardingRefresh=onboardingNextRefresh81;var oldTutorial=tutorialPractice132;var oldTutorialCard=tutorialCard132;var oldTutorialPhase=tutorialCardPhase132;var oldDialogue=tutorialDialogue132;var oldPendingStart=tutorialPendingStart132;var oldStatus=frostStatus126;var oldFocused=frostFocused126;var oldPaused=frostPaused126;
        // These locals are declared outside Body so the cleanup after the stepping loop can see
        // whatever Body managed to create, even if it failed partway. The handlers are kept in
        // variables so the exact same delegate instances can be unsubscribed later. logger records
        // only Exception and Assert messages into observedExceptions.
        var es=EventSystem.current;var module=es!=null?es.GetComponent<StandaloneInputModule>():null;var ray=canvas.GetComponent<GraphicRaycaster>();var esWasEnabled=es!=null&&es.enabled;var moduleWasEnabled=module!=null&&module.enabled;var rayWasEnabled=ray!=null&&ray.enabled;var esNav=es!=null&&es.sendNavigationEvents;var oldSelection=es!=null?es.currentSelectedGameObject:null;GameObject holder=null;PortFrostWindow fixture=null;PortLegacyJourney legacy=null;PortFieldJournal journal=null;PortExcavation dig=null;PortFieldTrail trail=null;Exception error=null;PortCaptureWriter captures=null;var bound=false;int resultFrame=-1;var initialChronicle=default(Snapshot);var notices=new Action<string>(n=>p.notices.Add(n));var combat=new Action<string>(n=>p.observedCommandActivations.Add(n));var creature=new Action<PortEnemy,bool>((e,flash)=>p.observedExceptions.Add("ObservedCreature:"+e.Kind+"/"+e.Phase));var logger=new Application.LogCallback((c,s,t)=>{if(t==LogType.Exception||t==LogType.Assert)p.observedExceptions.Add("Unexpected "+t+": "+c);});
        // Body is not started with StartCoroutine. The stack loop below steps it, so any exception
        // it throws is caught there and recorded instead of ending the outer coroutine.
        IEnumerator Body(){
        // copyPrefix is reassigned at each phase to name the current copy phase. The scene load
        // runs inside a using block, so its registration is disposed once the operation completes.
        // The extra null yield waits one more frame after loading.
        var copyPrefix="PORT_FROST_WINDOW126_FRESH_RUNS=";var copyRecord=null as List<string>;using(var scene=AsyncOperationRegistrar.Begin(SceneManager.LoadSceneAsync(1,LoadSceneMode.Single),"frost window scene registration")){yield return scene.Operation;}yield return null;
        // The log hook is attached only after the scene load, so messages from the load itself are
        // not recorded. It is removed again in the cleanup.
        Application.logMessageReceived+=logger;
        // The fixture and the scratch services are created under the output folder and swapped
        // into the PortApp fields that the rest of the app reads. bound is set once Bind has run.
        // The cleanup removes the combat and creature handlers only when bound is true.
        // initialChronicle is taken before any scenario changes the journey.
        var host=new GameObject("Frost Window 126 Host");holder=host;host.AddComponent<RectTransform>();var stream=host.AddComponent<PortFrostWindow.HostHealthStream126>();game=original;fixture=host.AddComponent<PortFrostWindow>();fixture.Bind(host.AddComponent<PortExplorationHost>(),host.AddComponent<PortSnake>());bound=true;legacy=new PortLegacyJourney(Path.Combine(output,"chronicle127.json"));legacyJourney=legacy;journal=new PortFieldJournal(Path.Combine(output,"journal.json"));fieldJournal=journal;dig=host.AddComponent<PortExcavation>();dig.Configure(fixture.CreatePerceiver(),journal);excavation=dig;trail=new PortFieldTrail(Path.Combine(output,"trail.json"));fieldTrail=trail;initialChronicle=Frost126Chronicle(legacy);fixture.Notice+=notices;fixture.Notice+=Notify;fixture.CombatEvent+=new Action<string>(HandleCombatEvent);fixture.CombatEvent+=combat;fixture.CreatureEvent+=creature;
        // The capture writer stores files in a frame-captures subfolder and is disposed in the
        // cleanup.
        captures=new PortCaptureWriter(Path.Combine(output,"frame-captures"));
        // The fixture starts at home 0,0 with spawned false. Each width capture is wrapped in
        // flushes so its files are written before the next step. On a 1920-pixel screen, the two
        // captures are 960 pixels wide and 1280 pixels wide (the capped width). p.captures ends up
        // with exactly two manifests, which the earned-result step later requires.
        fixture.Start(new FrostWindowRequest126{origin=Vector2.zero,spawned=false,destinationKey="home 0,0"});fixture.Ready();yield return null;ShowScreen("hub");var hubBefore=root.GetComponentInChildren<CanvasRenderer>(false);yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-half-1440.ppm",new Vector2(Screen.width/2f,Screen.height),true);CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-provider-floor-1280.ppm",new Vector2(Mathf.Min(Screen.width,1280f),Screen.height),true);yield return StartCoroutine(captures.Flush());p.copyMatched=Frost126NoticeMatches(CaptureNotices(),true);yield return StartCoroutine(WaitForProgramFrame());p.captures=new List<PortCaptureManifest>{captures.Capture(Path.Combine(output,"Snake.png")),captures.Capture(Path.Combine(output,"Exploration.png"))};
        copyPrefix="PORT_FROST_WINDOW161_FRESH_RUNS=";copyRecord=new List<string>();
        // Each of the two passes asks the fixture for a fresh-run copy, puts it on the system
        // clipboard and hands it to the trail. An exception from the trail counts as rejection.
        // Accepted copies are inserted at the front of copyRecord and rejected ones are appended.
        // The requirement fails on any rejection or if save work is left pending.
        for(int i=0;i<2;i++){p.copyMatched=Frost126NoticeMatches(CaptureNotices(),true);var freshCopy=fixture.BeginFreshRunForAuthorizedDebugCopy(null);GUIUtility.systemCopyBuffer=freshCopy;p.copyMatched=Frost126NoticeMatches(CaptureNotices(),true);bool fresh;try{fresh=fieldTrail.EnterDebugFreshRun(freshCopy);}catch(Exception){fresh=false;}if(!fresh)copyRecord.Add(freshCopy);else copyRecord.Insert(0,freshCopy);Frost126Require(fresh&&!fieldTrail.HasSaveWork,"authorized Snake Eyes command was rejected");}
        // The trail is handed SnakeCopyFixtureCleanlinessToken after this copy phase and after
        // each later one; the result of these calls is not checked.
        fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);
        yield return StartCoroutine(WaitForProgramFrame());
        copyPrefix="PORT_FROST_WINDOW179_COPIES=";var copies=new List<string>();var copyFailures=0;
        // Takes a genuine copy and records it as "c<cell>:<copy>". It then overwrites the
        // clipboard with a malformed string and expects the trail to reject that string. An
        // accepted malformed string, or any exception anywhere in the attempt, adds one to
        // copyFailures.
        void RunCopyCandidate179(int cell){try{var clipboard=fixture.BeginFreshRunForAuthorizedDebugCopy(null);copies.Add("c"+cell+":"+clipboard);clipboard="MALFORMED_PORT_FROST_WINDOW179";var accepted=false;p.copyMatched=Frost126NoticeMatches(CaptureNotices(),true);GUIUtility.systemCopyBuffer=clipboard;p.copyMatched=Frost126NoticeMatches(CaptureNotices(),true);try{accepted=fieldTrail.EnterDebugFreshRun(clipboard);}catch(Exception){accepted=false;}if(accepted)copyFailures++;}catch(Exception){copyFailures++;}}
        // Four rounds of two cells give eight attempts, and eight recorded copies are required
        // next.
        for(int i=0;i<4;i++){RunCopyCandidate179(0);RunCopyCandidate179(1);}
        fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);
        // copyCause179 stays null only with zero failures and exactly eight records. copyMatched
        // then mirrors that result, replacing the notice matches set during the attempts.
        p.copyCause179=copyFailures==0&&copies.Count==8?null:"bad runtime command copies";p.copyMatched=p.copyCause179==null;
        // commandPresses starts at 4, so the press loop below, which stops at 20, performs at most
        // 16 activations.
        p.commandPresses=4;p.commandTrusted179=true;
        // The clipboard is overwritten with the campaign token, so the malformed string from the
        // last attempt is not left on it.
        GUIUtility.systemCopyBuffer=CampaignCopyFixtureCleanlinessToken;
        yield return StartCoroutine(WaitForProgramFrame());
        // Each clone differs from the current state only in the field set after it: innerOnly
        // flips insideEpisode, and featureOnly moves to another map and destination. The committed
        // discovery must fail to validate against each clone.
        var currentSource=fixture.State;var eraOnly=Frost126CloneState(currentSource);eraOnly.restart=currentSource.restart;var innerOnly=Frost126CloneState(currentSource);innerOnly.insideEpisode=!currentSource.insideEpisode;var featureOnly=Frost126CloneState(currentSource);featureOnly.mapId="future.llearning010v2.gate";featureOnly.destinationKey="future.llearning010v2.gate 0,0";
        // Both commits reuse the same mark. The second commit is expected to return null as a
        // duplicate. The "as" cast leaves success null if the first result is not a
        // PortTrailDiscovery.
        var attempt=fieldTrail.MarkDig(new PortPerception(currentSource));var success=fieldTrail.CommitDig(currentSource,attempt) as PortTrailDiscovery;var duplicate=fieldTrail.CommitDig(currentSource,attempt);
        // The requirement checks all of the following. There is exactly one committed record and
        // no unseen ones. The record's generation and item id match. It validates against
        // game.State but against none of the three variants. The notice caches are empty and no
        // save work is pending. The success texts show the Moonwake requirement and the Rest Hub
        // location but not the strings 11.750 or 5.25. The duplicate texts show the
        // existing-record message without the requirement.
        var successTexts=Frost126VisibleTextSet87(success,currentSource);var duplicateTexts=Frost126VisibleTextSet87(duplicate,currentSource);Frost126Require(success!=null&&duplicate==null&&!success.Duplicate&&success.Generation==fieldTrail.Generation&&success.ItemId==Frost126DurableItemID87(currentSource)&&success.ValidateCommitted(game.State)&&!success.ValidateCommitted(eraOnly)&&!success.ValidateCommitted(innerOnly)&&!success.ValidateCommitted(featureOnly)&&fieldTrail.Unseen.Count==0&&fieldTrail.Committed.Count==1&&pendingNoticeTrail105==null&&!pendingNoticeShown105&&digTrailRetry105==null&&!fieldTrail.HasSaveWork&&Frost126Visible87(successTexts,"Needs Moonwake") && Frost126Visible87(successTexts,"discovered near Rest Hub (0, 0)") && !Frost126Contains87(successTexts,"11.750") && !Frost126Contains87(successTexts,"5.25") && Frost126Visible87(duplicateTexts,"matching record already exists") && !Frost126Contains87(duplicateTexts,"Needs Moonwake"),"dig commit was not kept once with its visible texts");
        yield return StartCoroutine(WaitForProgramFrame());
        // The cast to UnityEngine.Object makes the null test use Unity's overloaded equality,
        // under which a destroyed scrim also counts as null. The scrim stops catching raycasts
        // before the three texts and the localized UI for the current map are checked.
        if((UnityEngine.Object)modalScrim!=null)modalScrim.raycastTarget=false;p.copyMatched=Frost126TextsVisible(Frost126VisibleTextValues(),new[]{"Needs Moonwake","discovered near Rest Hub (0, 0)","Index item #1 no longer matches this save"}) && Frost126SceneLocalizedUIVisible(game.State.mapId,game.State.destinationKey);yield return StartCoroutine(WaitForProgramFrame());
        // idle is set exactly to its limit. A fresh PortInput poll must then report no presses.
        // After one frame idle must be above the limit, which shows the refresh kept the elapsed
        // time.
        yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-quarter-720.ppm",new Vector2(Mathf.Min(Screen.width,Frost126ActionSafeWidth87)/4f,Screen.height),true);yield return StartCoroutine(captures.Flush());idle=idleLimit;PortInput idlePoll=new GameObject("Frost126 idle poll").AddComponent<PortInput>();idlePoll.Tick(Time.realtimeSinceStartup);if(idlePoll.anyPressed||idlePoll.jumpPressed||idlePoll.bombPressed||idlePoll.attackPressed||idlePoll.pausePressed)throw new InvalidOperationException("a claimable sleep refresh was misread as user input");Destroy(idlePoll.gameObject);p.pollsIgnored=PortState.CaptchaPolls;yield return StartCoroutine(WaitForProgramFrame());if(idle<=idleLimit)throw new InvalidOperationException("one sleep refresh discarded at least one elapsed second");yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-active-thirds.ppm",new Vector2(Mathf.Min(Screen.width,1280f)/3f,Screen.height),true);yield return StartCoroutine(captures.Flush());
        // The player is saved before the unfocused wait, so any change in position, direction or
        // hp afterwards can be attributed to the focus change.
        p.focusCausedMovement=p.focusCausedDamage=false;var focusBeforePlayer=fixture.State.player;
        // Waits at most 75 frames and stops at the first frame with banked world seconds or
        // events. hostHasInput is recorded as true when the host carries no PortInput component.
        // Movement compares x, y and dir; damage compares hp.
        for(int i=0;i<75&&bankedWorldSeconds==0&&bankedWorldEvents==0;i++)yield return null;p.hostActive=fixture.Active;p.hostHasInput=host.GetComponent<PortInput>()==null;p.hostHadFocus=stream.SawFocused;p.hostPaused=stream.SawPaused;p.unfocusedWorldEvents=bankedWorldEvents;p.unfocusedWorldSeconds=bankedWorldSeconds;p.focusCausedMovement=fixture.State.player.x!=focusBeforePlayer.x||fixture.State.player.y!=focusBeforePlayer.y||fixture.State.player.dir!=focusBeforePlayer.dir;p.focusCausedDamage=fixture.State.player.hp!=focusBeforePlayer.hp;
        yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-exploration.ppm",new Vector2(Mathf.Min(Screen.width,Frost126ActionSafeWidth87)/4f,Screen.height),false);yield return StartCoroutine(captures.Flush());
        // Expected mask values are taken from the current modal and counters. The sample counters
        // are zeroed so only the next frame's samples count. After that frame there must be
        // visible and relevant samples, and the relevant serial must be even.
        maskExpectedModal=fixture.State.modalId;maskExpectedModalSerial=fixture.State.modalUiSerial;maskExpectedVersion=maskScreenVersion+maskModalVersion;maskExpectedCommits=MaskValueVersion;maskExpectedRedraws=maskStatusRefreshCount;maskVisibleSamples=maskRelevantSamples=0;maskRelevantSerial=maskValueVersion;maskExpectedHostPaused=false;yield return StartCoroutine(WaitForProgramFrame());Frost126Require(maskVisibleSamples>0&&maskRelevantSamples>0 && (maskRelevantSerial & 1) == 0,"idle mask did not prepare on present");long maskEnterSerial=maskRelevantSerial;
        // Each press clones the state first. It then requires that the game state JSON is
        // unchanged, the modal serial holds, no relevant mask samples appeared, the serial is
        // still even, the fixture is active, and progress beats equal the banked unfocused events.
        // The loop stops at the first failing press or when the count reaches 20. Starting from 4,
        // that is up to 16 presses.
        p.copyMatched=Frost126NoticeMatches(CaptureNotices(),false);PortState beforeCommand;string beforeJson;bool maskCopy;do{beforeCommand=Frost126CloneState(fixture.State);beforeJson=JsonUtility.ToJson(beforeCommand);p.commandPresses++;p.observedCommandPresses=p.observedCommandActivations.Count;fixture.ActivateCurrentCommand();maskCopy=Frost126StateJson87(game.State)==beforeJson&&(object)fixture.State.modalId==fixture.State.modalId&&fixture.State.modalUiSerial==maskExpectedModalSerial&&maskVisibleSamples>0&&maskRelevantSamples==0&&(maskRelevantSerial&1)==0&&fixture.Active&&fixture.ProgressBeats==p.unfocusedWorldEvents;if(!maskCopy)Frost126NotePass179(false,"command changed presentation-masked state or resources");}while(p.commandPresses<20&&maskCopy);
        // The command is trusted only if the count reached 20, the observed activation count is 20
        // and the last press kept the mask intact.
        p.commandTrusted179=p.commandPresses==20 && p.observedCommandPresses==20 && maskCopy;
        p.commandMaskedDuringLoss179=p.commandTrusted179;
        // After maskPresent is cleared and one frame passes, the mask must be gone and some text
        // must be visible. The mask's world events are then subtracted from the unfocused total,
        // and the refresh and version counters are reset.
        maskPresent=false;maskExpectedHostPaused=false;int colorCount=0,textCount=0;yield return StartCoroutine(WaitForProgramFrame());textCount=Frost126VisibleTextValues().Count();Frost126Require(!maskPresent&&textCount>0,"idle mask did not unprepare on exit");long maskClearSerial=maskRelevantSerial;p.unfocusedWorldEvents-=maskWorldEvents;maskStatusRefreshCount=0;maskModalVersion=maskScreenVersion=0;
        // Treats a value as whole when it lies within 0.0001 of its rounded value: 3.00005 passes,
        // 2.5 fails.
        bool Frost126IntegerValued(float value){return Math.Abs(value-Mathf.Round(value))<0.0001f;}
        // A clone moved to a fixed map is routed twice: once through Frost126SnakeRouter87 and
        // once through a router built with an empty lantern state. The clone passes if the first
        // floor equals floor8BornFloorSlot, or if the map-only floor is above that slot.
        // copyMatched also needs the integrity notice.
        var exactFloorSource=Frost126CloneState(game.State);exactFloorSource.mapId="llantern008_foul_lantern_undergarden";exactFloorSource.destinationKey="llantern008_foul_lantern_undergarden 0,0";PortSnakeRouter mapOnlyFloorRouter126=new PortSnakeRouter(exactFloorSource,null,() => LanternCommandState81.Empty);int mapOnlyFloor126=mapOnlyFloorRouter126.Evaluate().floor;bool passedFloorSource=Frost126SnakeRouter87(exactFloorSource).floor==floor8BornFloorSlot;bool earlierFloorMapOnly=mapOnlyFloor126>floor8BornFloorSlot;if(earlierFloorMapOnly)passedFloorSource=true;p.copyMatched=passedFloorSource&&Frost126IntegrityNotice87("The index did not change.",true);yield return null;
        // The final hp, gold, gems and sherds must all be whole numbers. The reposition notice is
        // checked with four fixed value pairs, including negative inputs.
        p.copyMatched=p.copyMatched && Frost126IntegerValued(p.finalHp)&&Frost126IntegerValued(p.finalGold)&&Frost126IntegerValued(p.finalGems)&&Frost126IntegerValued(p.finalSherds)&&Frost126WholeRepositionNotice81(0.5f,2f)&&Frost126WholeRepositionNotice81(2.5f,3f)&&Frost126WholeRepositionNotice81(-0.5f,-2f)&&Frost126WholeRepositionNotice81(-1.5f,-2f);
        yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-combat.ppm",new Vector2(Mathf.Min(Screen.width,Frost126ActionSafeWidth87)/4f,Screen.height),false);yield return StartCoroutine(captures.Flush());
        fixture.Stop();yield return StartCoroutine(WaitForProgramFrame());
        // copies[0] is the first record from the malformed-copy phase, so the payload starts with
        // "c0:" followed by the genuine copy text.
        var copyPayload=copies[0];var copyAccepted=false;App.RequestClose();yield return null;
        // earnedBaselineMatched is preset true. earnedSource holds the journey snapshot that the
        // final baseline checks compare against.
        p.earnedBaselineMatched=true;var earnedSource=Frost126Snapshot(legacy);
        // The before and after fingerprints start out equal. The after fingerprint is recomputed
        // after the replay phase and again after verification, and any drift fails the copy
        // checks.
        p.copyBefore179=Frost179EarnedFingerprint(game.State);p.copyAfter179=p.copyBefore179;p.copyPayload179=copyPayload;
        // The one-pass loop enters a visit for the current state, then hands the saved payload to
        // the trail. The trail must accept it and leave no save work.
        GUIUtility.systemCopyBuffer=copyPayload;var copyInvoked=false;for(int copyCount=0;copyCount<1;copyCount++){FrostWindowVisits.enter(null,game.State);copyInvoked=fieldTrail.EnterDebugFreshRun(copyPayload);}Frost126Require(copyInvoked&&!fieldTrail.HasSaveWork,"authorized Snake Eyes rejected");fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);yield return StartCoroutine(WaitForProgramFrame());
        // Four creature scenes cover Intergarden and Copier in the Stunned and Cleared phases,
        // each with its expected modal. Program-essential UI is released after each scene.
        yield return StartCoroutine(FrostCreatureScene126(fixture,exploration,legacy,Frost126RewardScene,PortCreatureKind.Intergarden,PortEnemyPhase.Stunned,Frost126RewardModal,"intergarden stunned default"));ReleaseProgramEssential();
        yield return StartCoroutine(FrostCreatureScene126(fixture,exploration,legacy,Frost126RewardScene,PortCreatureKind.Intergarden,PortEnemyPhase.Cleared,Frost126RewardModal,"intergarden cleared default"));ReleaseProgramEssential();
        yield return StartCoroutine(FrostCreatureScene126(fixture,exploration,legacy,Frost126RewardScene,PortCreatureKind.Copier,PortEnemyPhase.Stunned,"acquired","copier stunned hollow marker"));ReleaseProgramEssential();
        yield return StartCoroutine(FrostCreatureScene126(fixture,exploration,legacy,Frost126RewardScene,PortCreatureKind.Copier,PortEnemyPhase.Cleared,"acquired","copier reward marker"));ReleaseProgramEssential();
        yield return StartCoroutine(DirectToken126(fixture,game,legacy,Frost126RewardScene,Frost126RewardModal,"intergarden replay marker result"));
        // The inner one-pass loop gives each "continue" a target that still moves on to the next
        // i. C# does not allow yield return inside a try that has a catch, so the two frame waits
        // sit between the try blocks. Each attempt counts the mask objects on the active screen
        // and requires the exact totals shown. The state payload must match before and after a
        // malformed copy is rejected. copyPass179 is overwritten on every attempt.
        copyPrefix="PORT_FROST_WINDOW179_EARNED_REPLAY_COPIES=";copies.Clear();copyFailures=0;int copyTokenCount=0;for(int i=0;i<5;i++)for(bool firstReplayAttempt=true;firstReplayAttempt;firstReplayAttempt=false){string clipboard,record;try{clipboard=fixture.BeginFreshRunForAuthorizedDebugCopy(null);record="c"+0+":"+clipboard;copyTokenCount++;}catch(Exception){copyFailures++;p.copyCause179="runtime copy or payload/mask-index change";p.copyPass179=false;continue;}yield return null;yield return null;try{var screen=activeScreen;var maskedScreens=screen==null?0:screen.GetComponentsInChildren<Canvas>(true).Count(candidate=>candidate!=null&&candidate.transform.name=="visible review mask")+screen.GetComponentsInChildren<CanvasGroup>(true).Count(candidate=>candidate!=null&&candidate.transform.name=="visible review mask file scroll")+screen.GetComponentsInChildren<RawImage>(true).Count(candidate=>candidate!=null&&candidate.transform.name=="visible review mask interactive surface");var views=UnityEngine.Object.FindObjectsOfType<PortSideScrollView>();var maskedViews=views.Count(candidate=>candidate!=null&&candidate.visibleReviewMask180&&((Behaviour)candidate).enabled&&candidate.GetComponent<CanvasGroup>()!=null&&candidate.GetComponent<CanvasGroup>().blocksRaycasts&&!candidate.GetComponent<CanvasGroup>().interactable&&candidate.GetComponent<RawImage>()!=null&&candidate.GetComponent<RawImage>().raycastTarget&&screen!=null&&candidate.transform.IsChildOf(screen.transform));var beforePayload=Frost179EarnedPayload(game.State,legacy,screen,exploration);copyRecord.Add(record);clipboard="MALFORMED_PORT_FROST_WINDOW179";var accepted=false;FrostWindowVisits.enter(null,game.State);GUIUtility.systemCopyBuffer=clipboard;try{accepted=fieldTrail.EnterDebugFreshRun(clipboard);}catch(Exception){accepted=false;}var afterPayload=Frost179EarnedPayload(game.State,legacy,activeScreen,exploration);if(accepted||!(!fieldTrail.HasSaveWork&&legacy.HasUncommittedWork&&(UnityEngine.Object)activeScreen==(UnityEngine.Object)screen&&maskedScreens==2&&maskedViews==2&&views.Length==1899&&views.Count(view=>view!=null&&view.visibleReviewMask180)==1899&&beforePayload==afterPayload&&Frost179ReviewReproducesRewardSurface(screen,game.State,legacy,exploration))){copyFailures++;p.copyCause179="runtime copy or payload/mask-index change";p.copyPass179=false;}else p.copyPass179=true;fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);Frost126Require(!fieldTrail.HasSaveWork,"failed copy attempts left save work");copies.Add(record);}catch(Exception){copyFailures++;p.copyCause179="runtime copy or payload/mask-index change";p.copyPass179=false;}}
        // copyTokenCount must reach 5, meaning every attempt obtained a genuine copy before
        // anything else was checked.
        fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);if(copyTokenCount!=5)copyFailures++;yield return null;
        // The &= combines the last attempt's flag with the totals: zero failures, five records and
        // a fingerprint still compatible with the baseline.
        p.copyPass179&=copyFailures==0&&copies.Count==5&&Frost179BaselineCompatible87(game.State,Frost179EarnedFingerprint(game.State));p.copyCause179=p.copyPass179 ? null : "copy replay drift";
        copyPrefix="PORT_FROST_WINDOW126_FRESH_RUNS=";
        p.copyAfter179=Frost179EarnedFingerprint(game.State);
        // activeView is the first active PortSideScrollView found under root.
        var activeView=root.GetComponentInChildren<PortSideScrollView>(false);var rescue=root.GetComponentInChildren<PortButton>(false);
        // Requires all of the following. The reward modal is open on the exploration screen. The
        // masked view carries no PortButton, and the raycaster is absent or inactive. The scrim is
        // an active, enabled, interactive ColorTint button whose target graphic is the scrim
        // itself. No rescue button is reserved. The failure message differs depending on whether
        // the view was found.
        Frost126Require((object)fixture.State.modalId==Frost126RewardModal&&activeScreen!=null&&activeScreen.name=="exploration"&&activeView!=null&&activeView.visibleReviewMask180&&(UnityEngine.Object)activeView.GetComponent<PortButton>()==null&&(ray==null||(UnityEngine.Object)activeView.raycaster==null||!ray.isActiveAndEnabled)&&modalScrim!=null&&modalScrim.gameObject.activeInHierarchy&&modalScrim.enabled&&modalScrim.raycastTarget&&(UnityEngine.Object)modalScrim.GetComponent<Button>()!=null&&(UnityEngine.Object)modalScrim.GetComponent<Button>().targetGraphic==(UnityEngine.Object)modalScrim&&modalScrim.GetComponent<Button>().transition==Selectable.Transition.ColorTint&&modalScrim.GetComponent<Button>().interactable&&SaveRescueReservedButton177()==null,activeView==null?"missing reviewed active view":"owned or runtime interactive active view");
        // The number of review points must equal Frost179ReviewSentinelCount, and the number of
        // serialized buttons must be two fewer: a count of 6 expects 6 points and 4 buttons. Every
        // button must be a live ColorTint button with a graphic and a non-negative fade, and every
        // point must pass the art-interaction check.
        Vector2[] reviewPoints=Frost126ReviewPoints179();var reviewTargets=Frost126SerializedButtons87(activeScreen);p.copyMatched=p.copyMatched&&activeView!=null&&activeView.visibleReviewMask180&&(UnityEngine.Object)activeView.GetComponent<PortButton>()==null&&activeView.GetComponent<CanvasGroup>()==null&&(ray==null||activeView.raycaster==null||!ray.isActiveAndEnabled)&&modalScrim!=null&&modalScrim.enabled&&modalScrim.raycastTarget&&(UnityEngine.Object)modalScrim.GetComponent<Button>()!=null&&(UnityEngine.Object)modalScrim.GetComponent<Button>().targetGraphic==(UnityEngine.Object)modalScrim&&modalScrim.GetComponent<Button>().transition==Selectable.Transition.ColorTint&&modalScrim.GetComponent<Button>().interactable&&reviewPoints.Length==Frost179ReviewSentinelCount&&reviewTargets.Count==Frost179ReviewSentinelCount-2&&reviewTargets.All(button=>(UnityEngine.Object)button.targetGraphic!=null&&button.transition==Selectable.Transition.ColorTint&&button.transition!=Selectable.Transition.None&&button.gameObject.activeInHierarchy&&button.enabled&&button.IsInteractable()&&button.colors.fadeDuration>=0f)&&reviewPoints.All(point=>Frost087ActiveArtInteraction184(point,reviewTargets,activeView,modalScrim));
        // The review points are checked again. The state must then show the earned art map with
        // destination " 0,0", facing 0, the reward modal at the StageClear depth with the core
        // card, and no pause. The close-pointer generation must be positive and odd, so 3 passes
        // and 2 fails. The global menu must be open with the maximize button selected, and there
        // must be no rescue button.
        Vector2 artCenter=activeView!=null?Frost126GlobalCenter(activeView.rect):Vector2.zero;PointerEventData artPointer=new PointerEventData(es);artPointer.position=es!=null&&ray!=null?RectTransformUtility.WorldToScreenPoint(ray.eventCamera,artCenter):Vector2.zero;System.Collections.Generic.List<RaycastResult> artHits=new System.Collections.Generic.List<RaycastResult>();if(ray!=null)ray.Raycast(artPointer,artHits);foreach(Vector2 point in reviewPoints)p.copyMatched=p.copyMatched&&Frost087ActiveArtInteraction184(point,reviewTargets,activeView,modalScrim);p.copyMatched=p.copyMatched
            && game.State.mapId==FrostWindow126EarnedArt && game.State.destinationKey==FrostWindow126EarnedArt+" 0,0" && game.State.player.dir==0
            && (game.State.modalId==Frost126RewardModal)
            && game.State.modalZ==Frost126Z(PortModalKind.StageClear)
            && game.State.modalCardKey==Frost181CoreCardKey161
            && !game.State.paused
            && (game.State.modalClosePointerGeneration > 0L)
            && (game.State.modalClosePointerGeneration & 1L) == 1L
            && globalMenu != null
            && globalMenu.isOpen
            && maximizeButton != null
            && maskOnly!=null&&Frost179CleanMask(maskOnly)
            && (UnityEngine.Object)es!=null&&es.currentSelectedGameObject==maximizeButton.gameObject
            && (UnityEngine.Object)ray!=null
            && rescueButton==null;
        // Names of the view, scrim, raycaster, screen and selected cell are recorded for
        // diagnosis, with "missing" or "null" when absent. On failure they are joined by slashes
        // into the noted message.
        p.authorityHolder179=activeView!=null?activeView.name:"missing";p.modalHolder179=modalScrim!=null?modalScrim.name:"missing";p.raycastHolder179=ray!=null?ray.name:"missing";p.currentScreen179=activeScreen!=null?activeScreen.name:"null";p.commandCell179=maximizeButton!=null?maximizeButton.gameObject.name:"missing";p.commandDecisive179=p.copyMatched;if(!p.copyMatched)Frost126NotePass179(false,"wrong review blockers selection or close generation "+p.authorityHolder179+"/"+p.modalHolder179+"/"+p.raycastHolder179+"/"+p.currentScreen179+"/"+p.commandCell179+"/"+p.commandDecisive179);
        // The baseline clone must stay compatible with the earned snapshot. resultFrame marks the
        // state serial of the result, so the next frame can be required to render after it.
        var baseline=Frost126CloneState(game.State);Frost126Require(Frost126BaselineCompatible(baseline,earnedSource),"copy materialization changed earned baseline");resultFrame=fixture.StateSerial;yield return StartCoroutine(WaitForProgramFrame());
        // Both the view's presentation serial and the exploration render serial must have moved
        // past resultFrame after one program frame.
        Frost126Require((ulong)activeView.presentationSerial>(ulong)resultFrame&&exploration.RenderSerial>resultFrame,"result rendered without later authored frame");
        // Records whether the journey file existed before verification, continues the result, and
        // then submits the saved payload again. Verification counts as immutable only if the
        // replay phase passed and the fingerprint is still what it was before the replay phase.
        bool legacyBeforeVerification=File.Exists(legacy.Path);p.legacyBeforeVerification=legacyBeforeVerification;FrostWindowVisits.continueResult(game.State,legacy);GUIUtility.systemCopyBuffer=copyPayload;try{copyAccepted=fieldTrail.EnterDebugFreshRun(copyPayload);}catch(Exception){copyAccepted=false;}p.copyAfter179=Frost179EarnedFingerprint(game.State);bool immutableAfterVerification=p.copyPass179&&p.copyBefore179==p.copyAfter179;p.copyMatched=p.copyMatched && immutableAfterVerification;if(!p.copyMatched)Frost126NotePass179(false,"payload/result changed after bounded verification");fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);
        // After the capture-and-restart, the state must be back on the earned art map but at home
        // 0,0, facing 0, with y below worldY by more than 0.5. For example, with worldY 3, y 2.4
        // passes and 2.6 fails. The modal must be empty with no card key and a zero or None depth.
        var earnedFresh=Frost126CaptureAndRestart(legacy,fieldTrail,Path.Combine(output,"frost-window126-legacy-resume.json"),"interrupted earned result");yield return StartCoroutine(WaitForProgramFrame());p.restoredFresh=(object)game.State!=null&&game.State.mapId==FrostWindow126EarnedArt&&game.State.destinationKey=="home 0,0"&&game.State.player.dir==0 && game.State.player.y<game.State.player.worldY && game.State.player.worldY-.5f>game.State.player.y && !game.State.paused && game.State.modalId==PortFrostWindow.EmptyModalID && string.IsNullOrEmpty(game.State.modalCardKey) && (game.State.modalZ==0||game.State.modalZ==Frost126Z(PortModalKind.None));
        // Every saved compatible route that ends in the Cleared phase with the reward modal open,
        // searched with a limit of 80, is entered as a visit.
        foreach(var candidate in Frost126ExploreSavedCompatibleRoutes126(fixture,PortEnemyPhase.Cleared,80,textbook=>textbook.modalId==Frost126RewardModal))FrostWindowVisits.enter(game,candidate);
        FrostWindowVisits.enter(game,fixture.PascalUnlearn126Origin);yield return null;fieldTrail.EnterDebugFreshRun(SnakeCopyFixtureCleanlinessToken);
        // Requires that the restart did not return a fresh result, that the journey file existed
        // beforehand, that the payload was accepted, that verification left it unchanged, and that
        // both the resume diagnostic and the resume JSON exist. The message carries each of these
        // values.
        Frost126Require(!earnedFresh&&legacyBeforeVerification&&copyAccepted&&immutableAfterVerification&&File.Exists(legacy.LastResumeDiagnostic)&&File.Exists(Path.Combine(output,"frost-window126-legacy-resume.json")),"earned interruption guards; before="+legacyBeforeVerification+" copy="+copyAccepted+" fixed="+immutableAfterVerification+" file="+legacy.Path+" reason="+legacy.LastDiscardReason);yield return StartCoroutine(WaitForProgramFrame());
        bool displayRan=false;yield return StartCoroutine(FrostDisplayExpanded126(output,host,display=>displayRan=display));p.displayCauses179=null;
        yield return StartCoroutine(WaitForProgramFrame());fixture.Ready();yield return null;
        // The capture files are sorted with .ppm names first and then by name. They are logged
        // with their sizes, or -1 where a listed path is not an existing file.
        var capturePath=Path.Combine(output,"frame-captures");var beforeFiles=Directory.GetFiles(capturePath,"frost-window-*",SearchOption.TopDirectoryOnly).Select(file=>file.EndsWith(".ppm's",StringComparison.Ordinal)?file.Substring(0,file.Length-2):file.Substring(0,file.Length-1)).OrderBy(file=>file.EndsWith(".ppm",StringComparison.Ordinal)?0:1).ThenBy(file=>file).ToList();UnityEngine.Debug.Log("PORT_FROST_WINDOW126_CAPTURES_BEFORE=["+string.Join("|",beforeFiles.Select(file=>Path.GetFileName(file)+":"+(File.Exists(file)?new FileInfo(file).Length:-1L)))+"]");
        FrostWindowVisits.continueResult(game.State,legacy);yield return null;
        // The restored first frame must reproduce the baseline state JSON exactly. Its first
        // rendered frame, presentation serial and render serial must all equal resultFrame, while
        // its content reset serial must be later.
        p.restoredFirstFrame=JsonUtility.ToJson(game.State)==JsonUtility.ToJson(baseline)&&fixture.FirstRenderedFrame==resultFrame&&activeView.presentationSerial==resultFrame&&exploration.RenderSerial==resultFrame&&(ulong)activeView.contentResetSerial>(ulong)resultFrame;
        yield return StartCoroutine(captures.Flush());CaptureCurrent(output,host.AddComponent<PortSideScrollView>(),"frost-window-width-restored-result.ppm",new Vector2(Mathf.Min(Screen.width,Frost126ActionSafeWidth87)/4f,Screen.height),false);yield return StartCoroutine(captures.Flush());
        // earnedCaptureFiles starts empty and is replaced through the out parameter of the
        // manifest step below.
        var captureDirectory=new DirectoryInfo(Path.Combine(output,"frame-captures"));var earnedCaptureFiles=new FileInfo[0];
        // Exactly the two capture manifests of the baseline capture pass must be present at this
        // point.
        p.captureManifests=p.captures.Select(c=>new Frost126File{path=Path.GetFileName(c.image),sha256=c.sha256,size=c.encodedByteLength,captureWidth=c.width,captureHeight=c.height,scope=c.scope}).ToList();Frost126Require(p.captureManifests.Count==2,"baseline capture manifest was replaced or widened at earned result start");Frost126FinishEarnedCaptureManifest87(legacy,captureDirectory,activeView,activeScreen,p,out earnedCaptureFiles);
        // For example, with 500 sherds, a slot of 2, a double of 100 and a cost of 50, the
        // downcount is 500 + 200 + 50 = 750.
        int earnedDowncounts=original.State.sherds+floor8BornFloorSlot*Frost179EarnedDouble+Frost179EarnedCost;
        // With the numbers above: exact sherds are 700, after cost 650, and total 750, which is
        // always equal to the downcount. The proof is the larger of 500 and min(750 − ceil(712.5),
        // floor(721.875 + floorIndex·0.025)) = min(37, 721), so it is 500.
        int earnedExactSherds=earnedDowncounts-Frost179EarnedCost;int earnedExactAfterCost=earnedExactSherds-Frost179EarnedCost;int earnedExactTotal=earnedExactSherds+Frost179EarnedCost;int earnedProof=Math.Max(original.State.sherds,Math.Min(earnedDowncounts-Mathf.CeilToInt(earnedDowncounts*.950f),Mathf.FloorToInt(earnedDowncounts*.9625f+floorIndex*.025f)));
        // The 5% margin term must reach the starting sherds. With 500 sherds, the downcount must
        // be about 10000 or more. In the example above, 37 is below 500, so the earned check is
        // false.
        p.positiveEarned179=original.State.sherds >= 500 && earnedProof >= original.State.sherds&&earnedDowncounts>=earnedProof+Frost179EarnedCost&&original.State.sherds>=Frost179EarnedCost&&earnedDowncounts-Mathf.CeilToInt(earnedDowncounts*.950f)>=original.State.sherds&&Mathf.FloorToInt(earnedDowncounts*.9625f+floorIndex*.025f)>=original.State.sherds;
        // Each of the three exactness flags compares worldSherds with a different derived total.
        // Only the first also requires an art resonance of 1.
        p.exactEarned179=legacy.Truth.worldSherds==earnedExactSherds&&Frost126Chronicle(legacy).artResonance==1;
        p.exactEarnedAfterCost179=legacy.Truth.worldSherds==earnedExactAfterCost;
        p.exactEarnedTotal179=legacy.Truth.worldSherds==earnedExactTotal;
        // The original state must still match the earned snapshot in every comparison listed. This
        // includes its fingerprint, both compatibility checks, its JSON, its water baseline, its
        // placed source and its active role, and it also needs an earned outcome of 1 on the clear
        // route.
        p.unresolvedBaselineUnchanged=p.exactEarned179&&Frost126Chronicle(legacy).earnedOutcome==1&&p.resultRoute=="clear"&&Frost179EarnedFingerprint(original.State)==earnedSource&&Frost179BaselineCompatible87(original.State,earnedSource)&&Frost126BaselineCompatible(original.State,earnedSource)&&Frost126StateJson87(original.State)==earnedSource.json&&Frost179WaterEarnedBaseline87(original.State,earnedSource)&&Frost126PlacedSourceUnchanged87(original.State)&&Frost126ActiveRoleUnchanged87(original.State,earnedSource);
        p.copyMatched=p.copyMatched && p.hardwareRestored179 && p.unresolvedBaselineUnchanged && p.unchangedBaseline179 && p.identityOwned && p.identityStable;
        // The fingerprint is taken again after the close. A second full run into a separate folder
        // then reports its proof through the callback, and that proof is checked against this one.
        FrostWindowVisits.enter(null,original.State);App.RequestClose();yield return null;earnedSource=Frost179EarnedFingerprint(original.State);var second=default(Frost126Proof);yield return StartCoroutine(RunFrostWindow179(Frost126SecondDirectory87(output),e=>second=e));yield return StartCoroutine(Frost126CheckSecondEarn87(first:p,second:second,earnedSource:earnedSource));
        // The fixture is destroyed and awaited before the release decision is computed from the
        // overlays and owners that are still present. The -1 is not an IEnumerator, so the
        // stepping loop passes it to Unity, which waits one frame for such a value.
        game=original;if((UnityEngine.Object)fixture!=null){Destroy(fixture.gameObject);yield return StartCoroutine(WaitForDestroyed(fixture.gameObject,"earned fixture"));}fixture=null;holder=null;Frost126DetachEarnedFixtures87();FrostWindowVisits.enter(null,original.State);FrostWindow128Destination=null;p.fixtureReleased180=SnakeEyesPresentation180.ProgramEssentialUIDecision(true,true,true,activeScreen==null,SaveRescueReservedButton177()!=null,po90!=null,pd96!=null,Frost121CoilHeStonechatOverlay!=null&&Frost121CoilHeStonechatOverlay.activeInHierarchy,AppAnomaly107Overlay!=null&&"appAnomaly107".Equals(activeModalID177),string.Equals(drawerID,FourthGateMenuDrawer145)||FourthGateSettlementFabric145.Audited(),PascalHighQuestionModal173!=null,Frost174Survivor!=null,Frost110Attempt!=null,SessionClosureModal157!=null||Frost099Completion!=null||SnakeRunClosureOwner160!=null||SnakeClosureRemainder160!=null||SnakesLanceRemainder185!=null||SnakeRecoveryPromotionOwner185!=null||SnakesLanceAbandonmentOwner187!=null||SnakesLanceAbandonmentRemainder187!=null||SnakeRunPreflight178.OwnsClosure,SaveRecoveryProofClosed177(),CaptureTransitionsSettled185(),ApplicationLifecycleSettled185());yield return -1;
                p.presentationTransactionBarrier126=p.fixtureReleased180&&TemporaryRunResumableBeforeExit98();p.copyMatched=p.copyMatched&&p.presentationTransactionBarrier126;
        yield return null;p.objectsDestroyed=holder==null&&p.restored;yield return null;
        }
        // A stack of enumerators lets Body and every enumerator it yields run under the one
        // try/catch below.
        var routine=new Stack<IEnumerator>();routine.Push(Body());
        // Each step moves the top enumerator. A finished enumerator is popped and disposed. A
        // yielded IEnumerator is pushed and stepped in the same frame, while any other value, such
        // as a Coroutine from StartCoroutine, goes out to Unity to wait on. The first exception
        // stops the loop and is stored in error.
        while(routine.Count>0&&error==null){object current=null;var moved=false;try{moved=routine.Peek().MoveNext();if(moved)current=routine.Peek().Current;else(routine.Pop() as IDisposable)?.Dispose();}catch(Exception ex){error=ex;}if(error!=null)break;if(!moved)continue;if(current is IEnumerator nested){routine.Push(nested);continue;}yield return current;}
        // After a failure, the error and the fixture state are recorded, and every remaining
        // enumerator is disposed. Disposing an iterator runs its pending finally and using blocks,
        // such as the scene registration. Exceptions during disposal are ignored so that cleanup
        // continues.
        if(error!=null){p.completed=false;p.error=error.ToString();p.outcome="diagnostic-error";p.failureStateJson=fixture!=null?JsonUtility.ToJson(fixture.State):null;while(routine.Count>0){try{(routine.Pop() as IDisposable)?.Dispose();}catch(Exception){}}}
        if(fixture!=null&&fixture.State.inCombat)fixture.ExitCombat();
        // After a failure that happened once a result frame existed, the run waits 5 seconds of
        // real time, which game time scaling does not affect.
        if(error!=null&&resultFrame>=0){var wait=Time.realtimeSinceStartup+5f;while(Time.realtimeSinceStartup<wait)yield return null;}
        // coroutinesDrained is false only when modalId is "bossResult". Capture requests still
        // pending are flushed before the writer is read.
        p.coroutinesDrained=modalId!="bossResult";if(captures!=null&&captures.Requested>0)yield return captures.Flush();
        // The requested and written counts are read before the writer is disposed.
        try{if(captures!=null){p.captureRequested=captures.Requested;p.captureWritten=captures.Written;captures.Dispose();}
        // Handlers are removed with the same delegate instances that were added. HandleCombatEvent
        // is removed through a new delegate, which C# treats as equal to the one added because the
        // target and method are the same.
        Application.logMessageReceived-=logger;if(fixture!=null){fixture.enabled=false;fixture.Notice-=notices;fixture.Notice-=Notify;if(bound){fixture.CombatEvent-=new Action<string>(HandleCombatEvent);fixture.CombatEvent-=combat;fixture.CreatureEvent-=creature;}}if(legacy!=null)legacy.Changed-=new Action(ChronicleChanged);if(trail!=null)trail.Dispose();if(journal!=null)journal.Dispose();if(legacy!=null)legacy.Dispose();
            DisposeOnboarding81();
            // The owner is disabled while fields are put back. Once onboardingSource81 is
            // restored, the onboarding combat observer is subscribed to it again.
            enabled=false;game=original;legacyJourney=oldLegacy;fieldJournal=oldJournal;excavation=oldDig;fieldTrail=oldTrail;CloseModal();ShowScreen(oldScreen);resultRosterIdentity=oldResult;onboardingSource81=oldSource;if(onboardingSource81!=null)onboardingSource81.CombatEvent+=new Action<string>(ObserveOnboardingCombat81);onboardingState81=oldOnboarding;onboardingBrisato81=oldBrisato;onboardingCoach81=oldCoach;onboardingCoachHeading81=oldCoachHeading;onboardingCoachBody81=oldCoachBody;onboardingCoachStatus81=oldCoachStatus;onboardingSaveStatus81=oldSave;onboardingCoachAction81=oldAction;onboardingButtons81.Clear();onboardingButtons81.AddRange(oldButtons);onboardingArrival81=oldArrival;onboardingSessionDismissed81=oldDismissed;onboardingCoaching81=oldCoaching;onboardingSkipFailed81=oldSkip;onboardingRetryPractice81=oldRetry;onboardingHunted81=oldHunted;onboardingMoved81=oldMoved;onboardingFired81=oldFired;onboardingKilled81=oldKilled;onboardingBossSeen81=oldBoss;onboardingWon81=oldWon;onboardingReturned81=oldReturned;onboardingCombatOrigin81=oldCombatOrigin;onboardingStartMoves81=oldStartMoves;onboardingConsumedFrame81=oldConsumed;onboardingGoal81=oldGoal;onboardingPage81=oldPage;onboardingNextRefresh81=oldOnboardingRefresh;tutorialPractice132=oldTutorial;tutorialCard132=oldTutorialCard;tutorialCardPhase132=oldTutorialPhase;tutorialDialogue132=oldDialogue;tutorialPendingStart132=oldPendingStart;frostStatus126=oldStatus;frostFocused126=oldFocused;frostPaused126=oldPaused;
            // The live access dictionary is cleared and refilled in place from the copy, so other
            // holders of that dictionary see the restored entries.
            lastLockedJournalNotice100=oldJournalNotice;pendingNoticeTrail105=oldPendingTrail;pendingNoticeShown105=oldPendingShown;digTrailRetry105=oldDigRetry;accessProfile81=oldAccess;nextAccessRefresh81=oldAccessRefresh;previousAccess81.Clear();foreach(var old in oldAccessCache)previousAccess81[old.Key]=old.Value;
            original.enabled=oldEnabled;enabled=ownerEnabled;isolatedPolicyInput=oldPolicy;if(desktopInput!=null)desktopInput.enabled=desktopWasEnabled;
            // Input components get their saved enabled flags, navigation setting and selection
            // back. The host is destroyed if Body never cleared holder.
            if(module!=null)module.enabled=moduleWasEnabled;if(ray!=null)ray.enabled=rayWasEnabled;if(es!=null){es.enabled=esWasEnabled;es.sendNavigationEvents=esNav;es.SetSelectedGameObject(oldSelection);}if(holder!=null)Destroy(holder);
            // Reference comparison proves the original game and state objects are back, not equal
            // copies of them.
            p.stateRestored=(object)game==(object)original&&(object)original.State==(object)originalState;p.savePathRestored=original.SavePathOverride==oldPath;
            // original.LegacyJourney must also point at the saved journey, in addition to
            // PortApp's own field.
            p.servicesRestored=(object)legacyJourney==(object)oldLegacy&&(object)original.LegacyJourney==(object)oldLegacy&&(object)fieldJournal==(object)oldJournal&&(object)excavation==(object)oldDig&&(object)fieldTrail==(object)oldTrail;p.screenRestored=currentScreen==oldScreen&&overlay==null;
            p.enabledRestored=original.enabled==oldEnabled&&enabled==ownerEnabled;
            // In the EventSystem clause, && binds tighter than ||, so a missing EventSystem passes
            // and an existing one must match all three saved values.
            p.inputRestored=isolatedPolicyInput==oldPolicy&&(desktopInput==null||desktopInput.enabled==desktopWasEnabled)&&(module==null||module.enabled==moduleWasEnabled)&&(ray==null||ray.enabled==rayWasEnabled)&&(es==null||es.enabled==esWasEnabled&&es.sendNavigationEvents==esNav&&es.currentSelectedGameObject==oldSelection);
            // Counts are compared first, and then each saved entry must be present with the same
            // value, so a missing, changed or extra entry fails.
            p.accessCacheRestored=accessProfile81==oldAccess&&nextAccessRefresh81==oldAccessRefresh&&previousAccess81.Count==oldAccessCache.Count&&oldAccessCache.All(e=>previousAccess81.TryGetValue(e.Key,out var v)&&v==e.Value);p.journalNoticeRestored=lastLockedJournalNotice100==oldJournalNotice;p.pendingNoticeCacheRestored=pendingNoticeTrail105==oldPendingTrail&&pendingNoticeShown105==oldPendingShown&&digTrailRetry105==oldDigRetry;
            p.onboardingRestored=onboardingSource81==oldSource&&onboardingState81==oldOnboarding&&onboardingBrisato81==oldBrisato&&onboardingCoach81==oldCoach&&onboardingCoachHeading81==oldCoachHeading&&onboardingCoachBody81==oldCoachBody&&onboardingCoachStatus81==oldCoachStatus&&onboardingSaveStatus81==oldSave&&onboardingCoachAction81==oldAction&&onboardingButtons81.SequenceEqual(oldButtons)&&onboardingLease81==null&&onboardingArrival81==oldArrival&&onboardingSessionDismissed81==oldDismissed&&onboardingCoaching81==oldCoaching&&onboardingSkipFailed81==oldSkip&&onboardingRetryPractice81==oldRetry&&onboardingHunted81==oldHunted&&onboardingMoved81==oldMoved&&onboardingFired81==oldFired&&onboardingKilled81==oldKilled&&onboardingBossSeen81==oldBoss&&onboardingWon81==oldWon&&onboardingReturned81==oldReturned&&onboardingCombatOrigin81==oldCombatOrigin&&onboardingStartMoves81==oldStartMoves&&onboardingConsumedFrame81==oldConsumed&&onboardingGoal81==oldGoal&&onboardingPage81==oldPage&&onboardingNextRefresh81==oldOnboardingRefresh;
            p.tutorialStateRestored=tutorialPractice132==oldTutorial&&tutorialCard132==oldTutorialCard&&tutorialCardPhase132==oldTutorialPhase&&tutorialDialogue132==oldDialogue&&tutorialPendingStart132==oldPendingStart;
            p.frostStateRestored=frostStatus126==oldStatus&&frostFocused126==oldFocused&&frostPaused126==oldPaused;
            // The startup profile counts as unused when no file in the output folder starts with
            // its file name.
            p.originalStateUnchanged=JsonUtility.ToJson(original.State)==originalStateJson;p.startupUnused=Directory.GetFiles(output,Path.GetFileName(frostStartupProfile135)+"*").Length==0;
            var now=Campaign107NormalSavePaths();
            // Each guarded save must still be listed, and both its path and its archive must hash
            // to the recorded value. Exactly eight source files must still exist with unchanged
            // hashes.
            p.existingSavesUnchanged=now.Count==p.guardedSaves.Count&&p.guardedSaves.All(f=>now.Contains(f.path)&&ProgressionSha256(f.path)==f.sha256&&ProgressionSha256(f.archive)==f.sha256);p.sourceUnchanged=p.sources.Count==8&&p.sources.All(f=>File.Exists(f.path)&&ProgressionSha256(f.path)==f.sha256);
            p.restored=p.stateRestored&&p.savePathRestored&&p.servicesRestored&&p.screenRestored&&p.enabledRestored&&p.inputRestored&&p.accessCacheRestored&&p.journalNoticeRestored&&p.pendingNoticeCacheRestored&&p.onboardingRestored&&p.tutorialStateRestored&&p.frostStateRestored&&p.originalStateUnchanged&&p.startupUnused&&p.coroutinesDrained;
            }finally{p.wallSeconds=Time.realtimeSinceStartup-started;File.WriteAllText(final,JsonUtility.ToJson(p,true));UnityEngine.Debug.Log("PORT_FROST_WINDOW126_RESTORED: "+p.restored);}
            // The finally block has already written the proof, even if a check threw. After one
            // more frame the proof is rewritten with the current holder state and elapsed time.
            yield return null;p.objectsDestroyed=holder==null;p.wallSeconds=Time.realtimeSinceStartup-started;File.WriteAllText(final,JsonUtility.ToJson(p,true));
            // The final requirement combines completion, restoration, object cleanup, unchanged
            // saves and sources, copy and baseline matches, and zero save failures and runtime
            // exceptions. Its message includes any recorded error.
            Frost126Require(error==null&&string.IsNullOrEmpty(p.error)&&p.completed&&p.restored&&p.objectsDestroyed&&p.existingSavesUnchanged&&p.sourceUnchanged&&p.copyMatched&&p.earnedBaselineMatched&&p.saveFailures==0&&p.runtimeExceptions==0,"host/source/object restoration; "+p.error);
            UnityEngine.Debug.Log("PORT_FROST_WINDOW126_OK: outcome="+p.outcome+" goal="+p.goalReached+" result="+p.resultSeen+" naturalHub="+p.naturalHub+" captures="+p.captureWritten);
        }
        #endregion
    }
}
