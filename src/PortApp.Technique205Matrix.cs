/*
 * Runs a scripted check of technique purchases and their combat effects, failing through
 * RequireWeapon193 at the first unmet condition. It first confirms the run writes only to its own
 * profile and output files, starts a fresh journey and seeds a saved state with level 3, weapon
 * levels, and 12 crystal shards, 8 dark essence and 8 soul fragments. For sword, bow and dagger it
 * opens the skill tree and checks that a raycast at the technique button's centre hits that button
 * first. It then checks the tooltip text fits and buys through a real pointer click. After a
 * reload, it fights once with each weapon to measure what the technique actually does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace AlbeTec{
public sealed partial class PortApp:MonoBehaviour{sealed partial class Technique205Run{internal IEnumerator RunTechniqueProof205(){proof.isolated=cxe.game.ProfileSavePath==proof.profile&&!File.Exists(proof.profile)&&cxe.displayStore119?.Path==Path.Combine(proof.output,"desktop-display119.json")&&cxe.languageStore142?.Path==Path.Combine(proof.output,"desktop-language142.json");RequireWeapon193(proof.isolated&&args.Count(IsQaArgument)==1,"205 isolation");RequireWeapon193(cxe.Call("StartJourney",Array.Empty<object>()) is bool started&&started,"205 fresh own Journey");cxe.game.State.playerLevel=3;cxe.game.State.journeyIntroVersion=2;cxe.game.State.currentClass="";cxe.game.State.weaponUpgrades.Clear();foreach(string t in new[]{"sword","bow","dagger"})cxe.game.State.weaponUpgrades.Add(new PortLevel(t,t=="sword"?3:1));cxe.game.State.crystalShards=12;cxe.game.State.darkEssence=8;cxe.game.State.soulFragments=8;typeof(PortGame).GetMethod("ApplyUpgrades",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(cxe.game,null);RequireWeapon193(cxe.game.TrySave(),"205 fixture checkpoint");foreach(string w in new[]{"sword","bow","dagger"}){string technique="tech-"+w+"-1";TechniqueWitness205 check=new TechniqueWitness205{weapon=w};proof.weapons.Add(check);cxe.ShowScreen("skillTree");yield return null;cxe.FocusTreeExplorerNode(technique,false);yield return null;yield return Await(()=>cxe.nodeButtons.ContainsKey(technique)&&cxe.nodeButtons[technique].IsInteractable()&&!cxe.nodeButtons[technique].GetComponentsInParent<CanvasGroup>().Any(g=>g.alpha<.99f||!g.interactable||!g.blocksRaycasts),3,"ready tree button");Canvas.ForceUpdateCanvases();Button b=cxe.nodeButtons[technique];RectTransform rect=b.transform as RectTransform;Vector2 c=RectTransformUtility.WorldToScreenPoint(null,rect.TransformPoint(rect.rect.center));PointerEventData pd=new PointerEventData(es){position=c};List<RaycastResult> hits=new List<RaycastResult>();es.RaycastAll(pd,hits);check.raycast=hits.Count>0&&hits[0].gameObject.GetComponentInParent<Button>()==b;RequireWeapon193(check.raycast,"205 first-hit technique node");cxe.ShowTooltip(technique);Canvas.ForceUpdateCanvases();check.textFit=cxe.tooltip.GetComponentsInChildren<Text>().All(LabelFits);RequireWeapon193(check.textFit,"205 complete cxe.tooltip text");yield return Capture($"205-{w}-tree.png");cxe.HideTooltip();ExecuteEvents.Execute(b.gameObject,pd,ExecuteEvents.pointerClickHandler);check.bought=cxe.game.Level(technique)==1;RequireWeapon193(check.bought,"205 actual button purchase");Canvas.ForceUpdateCanvases();check.receiptText=cxe.lastUpgrade194.text;check.receiptFit=cxe.lastUpgrade194.preferredHeight<=cxe.lastUpgrade194.rectTransform.rect.height+1;RequireWeapon193(check.receiptFit,"205 complete compact purchase receipt");yield return null;}
// Every material and coin balance must be exactly zero, so the three purchases together cost
// exactly the seeded 12/8/8. The private Load is then called through reflection, and the other
// stores reload so they match the saved profile. The purchases pass only if each technique is
// still level 1 and the balances are still zero.
RequireWeapon193(cxe.game.State.crystalShards==0&&cxe.game.State.darkEssence==0&&cxe.game.State.soulFragments==0&&cxe.game.State.coins==0,"205 exact material expenses");RequireWeapon193((bool)typeof(PortGame).GetMethod("Load",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(cxe.game,null),"205 explicit reload");cxe.fieldJournal.Load();cxe.excavation.Load();cxe.fieldTrail.Load();cxe.legacyJourney.Load();proof.reloaded=proof.weapons.All(w=>cxe.game.Level("tech-"+w.weapon+"-1")==1)&&cxe.game.State.coins==0&&cxe.game.State.crystalShards==0&&cxe.game.State.darkEssence==0&&cxe.game.State.soulFragments==0;RequireWeapon193(proof.reloaded,"205 persisted techniques");
// Each combat starts clean: the tracked shots and hits, lead and firstFrame are reset, and only
// the active weapon keeps an upgrade. Crit, chain, explosion and pierce chances are zeroed so
// damage has no random extra. Dagger clicks move down and to the right of the player, while the
// others stay on one line. The bow passes only with exactly two shots whose damage sums to 18 and
// whose velocities differ, which makes them a fan rather than a doubled shot.
foreach(TechniqueWitness205 item in proof.weapons){active=item.weapon;firstFrame=-1;lead=null;shots.Clear();hits.Clear();cxe.game.State.weaponUpgrades.Clear();cxe.game.State.weaponUpgrades.Add(new PortLevel(active,active=="sword"?3:1));cxe.SetCanvasSize(cxe.CombatCanvasSize);RequireWeapon193(cxe.game.StartCombat(),"205 normal native start");cxe.game.State.critChance=cxe.game.State.chainDamageChance=cxe.game.State.explosionChance=cxe.game.State.pierceChance=0;PortPlayer player=cxe.game.State.player;Click(player.x+135,player.y-10);Click(player.x+205,player.y+(active!="dagger"?-10:55));Click(player.x+275,player.y+(active!="dagger"?-10:120));yield return Await(()=>shots.Count>=(active=="bow"?2:1),4,"205 first native volley");item.pellets=shots.Count;item.totalDamage=shots.Sum(s=>s.damage);if(active=="bow"){item.action=shots.Count==2&&Mathf.Abs(item.totalDamage-18f)<.01f&&new Vector2(shots[0].vx,shots[0].vy)!=new Vector2(shots[1].vx,shots[1].vy);RequireWeapon193(item.action,"205 actual two-arrow fan");yield return Await(()=>Vector2.Distance(new Vector2(lead.x,lead.y),new Vector2(player.x,player.y))>80f,2,"205 visible arrows beyond the hand");yield return Capture($"205-{active}-action.png");}else{yield return Await(()=>hits.Count>=1,3,"205 first actual hit");
// Vector2.Angle gives 0–180 degrees between the first shot direction and the lead's current
// velocity; only the dagger must turn more than 10 degrees.
item.turn=Vector2.Angle(firstDirection,new Vector2(lead.vx,lead.vy));if(active=="dagger")RequireWeapon193(item.turn>10,"205 actual off-axis redirect");yield return Capture($"205-{active}-action.png");
// The second contact must deal exactly half the first, within 0.01, and the first must be
// positive; for example 10 then 5 passes.
yield return Await(()=>hits.Count>=2,3,"205 second actual hit");item.contacts=hits.Count;item.firstDamage=hits[0];item.secondDamage=hits[1];item.action=Mathf.Abs(hits[1]-hits[0]*.5f)<.01f&&hits[0]>0;RequireWeapon193(item.action,"205 actual second contact half damage");}
// Leaving combat must bring the skill tree back before the next weapon begins.
RequireWeapon193(cxe.game.ExitCombat(),"205 native exit");yield return Await(()=>cxe.currentScreen=="skillTree",3,"205 camp return");}}
}
/// <summary>
/// Only messages beginning with "Save failed: " by ordinal comparison are counted; null is ignored.
/// </summary>
static void CountTheriz94SaveFailure(Theriz94Proof p,string m){if(m!=null&&m.StartsWith("Save failed: ",StringComparison.Ordinal))p.saveFailures++;}
static void CountTheriz94BossVictory(Theriz94Proof p,string id){if(id=="BossVictory")p.nativeBossVictories++;}
/// <summary>
/// Only killed bosses count, and each must show image 9 with the matching name at index 9 of
/// BossNames.
/// </summary>
static void CountTheriz94BossDefeat(Theriz94Proof p,PortEnemy enemy,bool killed){if(killed&&enemy!=null&&enemy.isBoss){p.nativeBossDefeats++;Theriz94Require(enemy.imageIndex==9&&enemy.name==PortCatalog.BossNames[9],"native defeated identity cannot alias");}}
/// <summary>
/// A missing file fails the check before hashing; otherwise its SHA-256 must equal the recorded
/// value.
/// </summary>
static bool ApexSourceMatches(Theriz94Proof p,ApexSourceReceipt s)=>File.Exists(Path.Combine(p.sourceDirectory,s.name))&&ProgressionSha256(Path.Combine(p.sourceDirectory,s.name))==s.sha256;
}}
