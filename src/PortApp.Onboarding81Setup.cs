/*
 * Runs the onboarding layer for the port's journey mode: it tracks what the player has done, shows
 * the camp guide and its lessons, and places the shared notice bar. Combat events from the current
 * game reach ObserveOnboardingCombat81, which sets progress flags and feeds the camp story;
 * TickOnboarding81 runs every frame to show the arrival talk, any deferred return lesson,
 * guide-modal keyboard input and a coach refresh at most every 0.15 seconds. All of this state is
 * tied to the game state captured in BeginOnboardingProfile81, and work stops once game.State is a
 * different object. NewContentSmoke drives the real UI through the tree, excavation and biome
 * flows and throws on any failed check.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
namespace AlbeTec{public sealed partial class PortApp:MonoBehaviour{

/// <summary>
/// Coroutine that presses real UI buttons in a fixed order, with screenshots along the way; each
/// check throws a PORT_CONTENT_SMOKE_FAILED exception, which stops the run at the first failure.
/// </summary>
IEnumerator NewContentSmoke(string directory){
 // Fixed cost, pinned comparison, native inspector purchase and original path geometry.
 game.State.coins=2000;game.Save();ShowScreen("skillTree");treeSearch.text="attackSpeed";yield return CaptureSmoke(directory,"23-tree-search.png");
 // Setting the search text must already have filled explorerResults by the time the screenshot
 // yield returns.
 if(!explorerResults.Contains("attackSpeed")) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: visible search result.");
 SmokeButton("Search result attackSpeed");yield return new WaitForSecondsRealtime(.15f);SmokeButton("Inspector pin path");
 if(pinnedNodeId!="attackSpeed"||highlightedTreeBranches.Count==0) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: pinned original path.");
 // The purchase passes only if the level rises by exactly one and the coin count drops, so a free
 // or double purchase fails.
 int before=Level("attackSpeed");double coins=game.State.coins;SmokeButton("Inspector buy attackSpeed");
 if(Level("attackSpeed")!=before+1||game.State.coins>=coins) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: inspector native purchase.");
 yield return CaptureSmoke(directory,"24-tree-inspector-pinned.png");SmokeButton("Inspector close");
 // Complete interaction receipt and exact reload safety.
 SmokeButton("Excavation");yield return CaptureSmoke(directory,"24b-excavation-ready.png");SmokeButton("Begin excavation");
 if(!excavation.State.active) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: excavation start.");
// Takes the first tile whose cell value is zero as the scan and mark target, so the board must
// have at least one such tile.
int scannedCell=System.Array.FindIndex(excavation.State.cells,x=>x==0);int energyBefore=excavation.State.energy;
 SmokeButton("Scan mode");SmokeButton("Dig tile "+scannedCell);
 // In scan mode, pressing a tile must mark it as scanned, leave probes at exactly 2 and cost no
 // energy.
 if(!excavation.State.scanned[scannedCell]||excavation.State.probes!=2||excavation.State.energy!=energyBefore) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: native scan.");
SmokeButton("Mark mode");SmokeButton("Dig tile "+scannedCell);
if(!excavation.State.marked[scannedCell]) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: tile mark.");
yield return CaptureSmoke(directory,"25-excavation-scan-mark.png");
SmokeButton("Dig mode");
// Collects every tile among indices 0 to 19 with a positive cell value; digging them all in dig
// mode should finish the excavation.
int[] cells=Enumerable.Range(0,20).Where(i=>excavation.State.cells[i]>0).ToArray();
foreach(int cell in cells){SmokeButton("Dig tile "+cell);yield return new WaitForSecondsRealtime(.14f);}
 yield return CaptureSmoke(directory,"26-excavation-complete.png");coins=game.State.coins;double runes=game.State.ancientRunes;
 SmokeButton("Claim excavation reward");
 // Claim() is called again inside the check and must return false, so a second claim after the
 // reward counts as a failure.
 if(!excavation.State.rewarded||game.State.coins!=coins+excavation.RewardCoins||game.State.ancientRunes!=runes+1||excavation.Claim()) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: excavation receipt.");
 // Reloads the excavation state from storage and repeats the check, so the rewarded flag must
 // persist and still block another claim.
 excavation.Load();RefreshExcavationUi();if(!excavation.State.rewarded||excavation.Claim()) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: excavation reload receipt.");
 yield return CaptureSmoke(directory,"27-excavation-claimed.png");CloseModal();
 // Native map, selectable biome, lawful generation and actual combat plus reload
 // of the variant/achievement exposure derived from that real generation.
 SmokeButton("Biomes");yield return CaptureSmoke(directory,"28-biome-board.png");SmokeButton("Choose biome frostHollows");yield return CaptureSmoke(directory,"29-biome-ui-selected.png");
 if(game.SelectedBiome.id!="frostHollows") throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: biome UI selection.");CloseModal();
 yield return RunBiomeSmoke(directory);
 ShowScreen("skillTree");ShowBestiary(1);yield return CaptureSmoke(directory,"30-variety-bestiary.png");CloseModal();
 if(fieldJournal.Discovered<8) throw new System.Exception("PORT_CONTENT_SMOKE_FAILED: native variant identities not discovered.");
 // Puts the biome and expedition back to jungle and standard so later steps start from the default
 // selection.
 game.SetBiome("jungle");game.SetExpedition("standard");ShowScreen("skillTree");
Debug.Log("PORT_NEW_CONTENT_SMOKE_OK: actual search/result raycast, original node purchase, pinned path, dig/scan/mark/claim/reload and biome fixture; provisional rewards, not organic balance evidence.");
}
/// <summary>
/// Creates the notice panel and text once under the canvas. The guard tests only notice, so the
/// panel is made together with the text.
/// </summary>
void EnsureNotice(){if(notice!=null)return;noticePanel=PortWidgets.Shape(canvas.transform,"Notification panel",0,0,1,56,new Color(.055f,.075f,.065f,.96f),new Color(.035f,.055f,.05f,.96f),10,new Color(.78f,.57f,.28f,.8f),1.5f);notice=PortWidgets.Text(canvas.transform,"Original notification","",0,0,1,44,17,PortWidgets.Gold,TextAnchor.MiddleCenter,true);notice.verticalOverflow=VerticalWrapMode.Truncate;}
/// <summary>
/// By default the notice is up to 1000 wide and centered; its offset from the top is 8 over an
/// overlay, 100 in combat and 20 otherwise. On the skill tree with ground loot and no overlay, it
/// sits in the gap between the sidebar and the chronicle, near the bottom, and is pushed up to
/// clear any visible chronicle or inspector. At Width 1280: sidebarRight=444, chronicleLeft=1000,
/// w=470, x=487. The text is inset 14 to the side and 6 down inside the 56-high panel.
/// </summary>
void PositionNotice(){float w=Mathf.Min(1000,Mathf.Max(1,Width-32)),x=(Width-w)*.5f,y=overlay!=null?8:game.State.inCombat?100:20;if(currentScreen=="skillTree"&&game.UsesGroundLoot&&overlay==null){float sidebarRight=Mathf.Min(444,Width*.38f),chronicleLeft=Width-280;w=Mathf.Clamp(chronicleLeft-sidebarRight,1,470);x=(sidebarRight+chronicleLeft-w)*.5f;y=Height-75;var chronicle=screenRoot.Find("Chronicle") as RectTransform;if(chronicle!=null&&chronicle.gameObject.activeInHierarchy)y=Mathf.Min(y,-chronicle.anchoredPosition.y-64);if(treeInspector!=null&&treeInspector.gameObject.activeInHierarchy)y=Mathf.Min(y,-treeInspector.anchoredPosition.y-66);}noticePanel.rectTransform.sizeDelta=new Vector2(w,56);noticePanel.rectTransform.anchoredPosition=new Vector2(x,-y);notice.rectTransform.sizeDelta=new Vector2(Mathf.Max(1,w-28),44);notice.rectTransform.anchoredPosition=new Vector2(x+14,-y-6);}
void SetNoticeActive(bool active){if(noticePanel!=null)noticePanel.gameObject.SetActive(active);if(notice!=null)notice.gameObject.SetActive(active);}
void RaiseNotice()
{
    // Moves the panel first and then the text to the end of the sibling order, so both draw above
    // their siblings and the text draws over the panel.
    noticePanel.transform.SetAsLastSibling();notice.transform.SetAsLastSibling();
}

/// <summary>
/// Setting returnAfterFrame191 to -1 disarms the pending return check. Passing false keeps any
/// queued lessons for a later return.
/// </summary>
void ResetBrisatoStory191(bool clearLessons=true){storyRun191=null;returnAfterFrame191=-1;discoveriesAtStart191.Clear();visibleNodesAtStart194.Clear();if(clearLessons)campLessons195.Clear();}
void ObserveBrisatoStory191(string evt)
{
    // Ignores events from any state other than the one captured when the profile began, for
    // example after a profile switch.
    if(!game.IsJourney||onboardingState81!=game.State)return;
    // Only players who pressed Start actually witnessed/heard them. Camp
    // button refreshes or post-run replay must not mutate the baseline.
    if(evt=="Start"&&game.State.inCombat&&!game.State.autoCombat.active){
        allyLessonOwner198=null;allyLessonId198=null;
        // Takes a snapshot at Start of which camp nodes are visible and which features are
        // available; the return check compares against these lists to find what this run unlocked.
        storyRun191=game.State;visibleNodesAtStart194.Clear();foreach(string id in CampDiscoverableNodes194)if(game.IsVisible(id))visibleNodesAtStart194.Add(id);discoveriesAtStart191.Clear();foreach(var feature in BrisatoDiscoveries191)if(game.Access(feature).Available)discoveriesAtStart191.Add(feature);
    }

    // The return check is deferred two frames so the screen switch after the run settles before
    // TryShowBrisatoReturn191 reads currentScreen and overlay. It is armed only for the run whose
    // state was captured at Start and only once combat has ended.
    if((evt=="Death"||evt=="BossVictory"||evt=="Exit")&&storyRun191==game.State&&!game.State.inCombat){returnAfterFrame191=Time.frameCount+2;}
}

void TryShowBrisatoReturn191()
{
    // Returns a discovery only for a node that is visible now but was not visible when the run
    // started.
    CampDiscovery194 NewNode(string id){if(!game.IsVisible(id)||visibleNodesAtStart194.Contains(id))return null;return new CampDiscovery194(CampUpgradeName192(PortCatalog.Find(id)),id,null);}
    if(returnAfterFrame191<0||Time.frameCount<returnAfterFrame191)return;
    // If the captured run is gone or the player is on the welcome screen, the pending return is
    // dropped completely.
    if(!game.IsJourney||storyRun191!=game.State||currentScreen=="welcome"){ResetBrisatoStory191();return;}
    // While the camp is busy, it returns without disarming, so the check runs again on later ticks
    // until the skill tree is idle.
    if(currentScreen!="skillTree"||overlay!=null||game.State.inCombat||game.State.pendingCombatChoice||game.State.autoCombat.active||game.State.currentClass=="PENDING_CLASS_SELECTION")return;
    CampDiscovery194 bow=NewNode("bow"),dagger=NewNode("dagger");
    // Bow and dagger share one lesson: bow is the primary if it is new, otherwise dagger, and
    // dagger is the second item only when bow is also new. The flag is true only with ground loot
    // and stage 2 not completed; a null legacyJourney counts as not completed.
    if(bow!=null||dagger!=null)campLessons195.Enqueue(new CampLesson195(bow??dagger,bow!=null?dagger:null,game.UsesGroundLoot&&!(legacyJourney?.HasCompletedStage(2)??false)));
    foreach(var feature in BrisatoDiscoveries191){var access=game.Access(feature);if(access.Available&&!discoveriesAtStart191.Contains(feature))campLessons195.Enqueue(new CampLesson195(new CampDiscovery194(access.Title,null,feature),null,false));}
    foreach(string id in CampDiscoverableNodes194){if(id=="bow"||id=="dagger")continue;var lesson=NewNode(id);if(lesson!=null)campLessons195.Enqueue(new CampLesson195(lesson,null,false));}
    // Runs after every NewNode comparison, because it clears the start snapshot those comparisons
    // read.
    ResetBrisatoStory191(false); // One item per return; only an available item is considered seen.
    // Drops class lessons once the player has a warrior, mage or ranger class, and drops items
    // whose discovery is not available. It shows the first usable item, and the items behind it
    // stay queued.
    while(campLessons195.Count>0){var next=campLessons195.Dequeue();if(next.Primary.Feature==PortJourneyFeature.Classes&&(game.State.currentClass=="warrior"||game.State.currentClass=="mage"||game.State.currentClass=="ranger"))continue;if(CampDiscoveryAvailable195(next.Primary)){ShowBrisatoCamp191(new[]{next.Hint},next,false);return;}}
    // One present item per return: never cycle every unseen item or recover
    // a lesson that the player ignored. The next win/death/exit can teach the
    // next evidence-backed item and keeps the camp calm in the meantime.
}

void ShowBrisatoArrival191()
{
    ShowBrisatoCamp191(new[]{
        "I’m Brisato. Here’s what the spear upgrade does. After we talk, choose your own upgrades.",
        "I attack on my own. Click a free spot to move there. Each new destination costs one move.",
        "We gather ground loot when the hunt ends. You can still pick it up early with the mouse."},null,true);
}

string FirstWeaponName81=>CampUpgradeName192(PortCatalog.Find("sword"));
/// <summary>
/// True while the guide modal is open or on the frame the onboarding already handled a key, so
/// other Escape handlers can skip that press.
/// </summary>
public bool OnboardingConsumesEscape81=>modalId==GuideModal81||onboardingConsumedFrame81==Time.frameCount;
/// <summary>
/// Moves the CombatEvent subscription to the current game and removes it from the previous one, so
/// each game has only one handler; calling it again for the same game does nothing.
/// </summary>
void InitializeOnboarding81(){if(onboardingSource81==game)return;if(onboardingSource81!=null)onboardingSource81.CombatEvent-=ObserveOnboardingCombat81;onboardingSource81=game;if(onboardingSource81!=null)onboardingSource81.CombatEvent+=ObserveOnboardingCombat81;}
/// <summary>
/// Resets every progress flag and ties onboarding to the current game state. The arrival talk is
/// pending only for a journey whose intro is still pending. goal -1 and refresh 0 force the coach
/// to redraw at once.
/// </summary>
void BeginOnboardingProfile81(bool journey){InitializeOnboarding81();ResetBrisatoStory191();seenBattleLessons198.Clear();allyLessonOwner198=null;allyLessonId198=null;onboardingState81=game.State;onboardingArrival81=journey&&game.JourneyIntroPending;onboardingSessionDismissed81=false;onboardingCoaching81=false;onboardingSkipFailed81=false;onboardingHunted81=onboardingMoved81=onboardingFired81=onboardingKilled81=onboardingBossSeen81=onboardingWon81=onboardingReturned81=false;onboardingGoal81=-1;onboardingNextRefresh81=0;BeginTutorialPractice132(journey);AddOnboardingGuide81();}
/// <summary>
/// The arrival talk is shown once, on the first tick the skill tree is idle with no overlay or
/// pending combat choice.
/// </summary>
void TickOnboarding81(){TickTutorialPractice132();if(onboardingState81!=game.State)return;if(onboardingArrival81&&!onboardingSessionDismissed81&&game.IsJourney&&currentScreen=="skillTree"&&overlay==null&&!game.State.pendingCombatChoice){onboardingArrival81=false;if(LegacyOpeningProbe191)ShowTutorialDialogue132();else ShowBrisatoArrival191();}
if(!LegacyOpeningProbe191)TryShowBrisatoReturn191();
// Input is consumed before the button is invoked so the same press is not handled again this
// frame. Enter and Space click only an interactable button that belongs to the guide.
if(modalId==GuideModal81){if(isolatedPolicyInput||Time.frameCount==onboardingConsumedFrame81)return;if(Input.GetKeyDown(KeyCode.Escape)){FinishOnboarding81(false);return;}if(Input.GetKeyDown(KeyCode.Tab)){CycleOnboardingFocus81();ConsumeOnboardingInput81();return;}if(Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter)||Input.GetKeyDown(KeyCode.Space)){var selected=EventSystem.current==null?null:EventSystem.current.currentSelectedGameObject;var button=selected==null?null:selected.GetComponent<Button>();ConsumeOnboardingInput81();if(button!=null&&button.interactable&&onboardingButtons81.Contains(button))button.onClick.Invoke();return;}return;}
 if(!onboardingCoaching81||!game.IsJourney)return;var state=game.State;
 // Starts combat tracking here if the Start event was missed. Movement counts only after
 // movementClicks falls below its value at the start and the player is more than 16 units from the
 // origin. Any projectile from a catalog item in the weapon category counts as firing.
 if(state.inCombat){if(!onboardingHunted81)BeginOnboardingCombat81();if(state.movementClicks<onboardingStartMoves81&&Vector2.Distance(onboardingCombatOrigin81,new Vector2(state.player.x,state.player.y))>16)onboardingMoved81=true;foreach(var p in state.projectiles){var d=PortCatalog.Find(p.weaponId);if(d!=null&&d.category=="weapon"){onboardingFired81=true;break;}}onboardingBossSeen81|=state.bossSpawned;}
 if(Time.unscaledTime>=onboardingNextRefresh81){onboardingNextRefresh81=Time.unscaledTime+.15f;RefreshOnboardingCoach81();}
}
/// <summary>
/// The event is forwarded to the story and the tutorial before the coaching guard, so they still
/// see events when coaching is off. A zero refresh time redraws the coach on the next tick.
/// </summary>
void ObserveOnboardingCombat81(string evt){if(!LegacyOpeningProbe191)ObserveBrisatoStory191(evt);ObserveTutorialCombat132(evt);if(!onboardingCoaching81||!game.IsJourney||onboardingState81!=game.State)return;if(evt=="Start")BeginOnboardingCombat81();if(evt=="BossSpawn")onboardingBossSeen81=true;if(evt=="Kill")onboardingKilled81=true;if(evt=="BossVictory")onboardingWon81=true;if(evt=="Exit"||evt=="Death"||evt=="BossVictory")onboardingReturned81=true;onboardingNextRefresh81=0;}
void BeginOnboardingCombat81(){onboardingHunted81=true;onboardingCombatOrigin81=new Vector2(game.State.player.x,game.State.player.y);onboardingStartMoves81=game.State.movementClicks;}
/// <summary>
/// Removes any earlier guide button by name before adding a new one, so rebuilding the screen does
/// not stack duplicates.
/// </summary>
void AddOnboardingGuide81(){if(screenRoot==null||game==null||!game.IsJourney||currentScreen=="welcome")return;for(int i=screenRoot.childCount-1;i>=0;i--){var child=screenRoot.GetChild(i);if(child.name=="Brisato guide navigation 81"){child.gameObject.SetActive(false);Destroy(child.gameObject);}}if(currentScreen=="skillTree"&&currentScreen!="combat")PortWidgets.Button(screenRoot,"Brisato guide navigation 81","NYRAS WEGWEISER",270,20,214,36,()=>ShowOnboardingGuide81(0),PortWidgets.AmberDark,PortWidgets.Rust,14);BuildOnboardingCoach81();}
/// <summary>
/// The coach is left out while the tutorial runs, when coaching is off, and in combat while combat
/// skills are shown. In combat it is a 176-wide column near the right edge with no action button;
/// otherwise it is centered, for example w=530 and x=375 at Width 1280. The close button turns
/// coaching off and rebuilds, which then removes the coach.
/// </summary>
void BuildOnboardingCoach81(){if(onboardingCoach81!=null){onboardingCoach81.gameObject.SetActive(false);Destroy(onboardingCoach81.gameObject);}onboardingCoach81=null;if(TutorialActive132)return;if(!onboardingCoaching81||!game.IsJourney)return;bool combat=currentScreen=="combat";if(combat&&VisibleCombatSkills().Any())return;float w=combat?176:Mathf.Min(530,Width-600),x=combat?Width-199:Width/2-w/2,y=combat?340:Height-225;var rect=PortWidgets.Shape(screenRoot,"Brisato current trail 81",x,y,w,combat?260:142,new Color(.045f,.09f,.08f,.96f),new Color(.03f,.065f,.055f,.96f),12,PortWidgets.AmberDark,1.5f);onboardingCoach81=rect.rectTransform;onboardingCoachHeading81=PortWidgets.Text(rect.transform,"Brisato live goal heading","",combat?12:15,combat?13:9,combat?w-47:w-58,combat?56:24,combat?15:17,PortWidgets.Amber,combat?TextAnchor.UpperLeft:TextAnchor.MiddleLeft,true);PortWidgets.Button(rect.transform,"Hide Brisato coaching","×",combat?w-28:w-36,7,combat?22:28,combat?22:28,()=>{onboardingCoaching81=false;BuildOnboardingCoach81();},PortWidgets.TealDark,null,19);onboardingCoachBody81=PortWidgets.Text(rect.transform,"Brisato live goal instruction","",combat?12:15,combat?80:37,combat?w-24:w-30,combat?96:49,combat?15:16,Color.white,TextAnchor.UpperLeft,false);onboardingCoachStatus81=PortWidgets.Text(rect.transform,"Brisato native evidence","",combat?12:15,combat?196:100,combat?w-24:w-182,combat?44:29,combat?15:13,PortWidgets.TealLight,TextAnchor.MiddleLeft,false);onboardingCoachAction81=PortWidgets.Button(rect.transform,"Brisato goal action","",w-165,96,150,34,PerformOnboardingGoal81,PortWidgets.Teal,PortWidgets.TealDark,13);onboardingCoachAction81.gameObject.SetActive(!combat);onboardingGoal81=-1;RefreshOnboardingCoach81();}
/// <summary>
/// Returns the first unmet step: 0 buy an upgrade, 1 hunt, 2 move, 3 both fire and kill, 4 see the
/// boss, 5 win, 6 done. For example, a player who has bought and hunted but not moved gets 2.
/// </summary>
int CurrentOnboardingGoal81(){if(game.State.achievementStats.upgradesPurchased<=0)return 0;if(!onboardingHunted81)return 1;if(!onboardingMoved81)return 2;if(!onboardingFired81||!onboardingKilled81)return 3;if(!onboardingBossSeen81)return 4;if(!onboardingWon81)return 5;return 6;}
}}
