using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp:MonoBehaviour{
 /// <summary>
 /// Width and height fall back to 1280×720 when the root has no RectTransform.
 /// </summary>
 bool UsesCampStones197=>game.IsJourney&&!LegacyOpeningProbe191;float Width=>(screenRoot.transform as RectTransform)?.rect.width??1280;float Height=>(screenRoot.transform as RectTransform)?.rect.height??720;
 void Hub(){
  var tree=PortWidgets.Fill(screenRoot,"Skill tree viewport");var backdrop=tree.gameObject.AddComponent<PortBackdrop>();backdrop.raycastTarget=true;tree.gameObject.AddComponent<RectMask2D>();
  if(game.IsJourney&&!LegacyOpeningProbe191)backdrop.UseLandscape("Redesign/camp-ancient-tree196");
  var treeSurface=PortWidgets.Rect(tree, "Original main tree", 0, 0, 4000, 4000);

  // The 4000-square surface is centred on the viewport, then shifted and scaled so the opening
  // view shows one part of the tree instead of its middle.
  treeSurface.anchorMin=treeSurface.anchorMax=new Vector2(.5f,.5f);treeSurface.anchoredPosition=new Vector2(-1144f,1144f);treeSurface.localScale=Vector3.one*1.1f;
  // Ground-loot games may zoom out further, down to 0.23.
  treePan=tree.gameObject.AddComponent<PortTreePan>();treePan.content=treeSurface;if(game.UsesGroundLoot)treePan.minZoom=.23f;
  DrawTree(treeSurface,game.CampTree191,false);
  AddFieldNavigation();AddTreeExplorer();if(LegacyOpeningProbe191)AddMovementPath137();else if(!game.UsesGroundLoot)AddCampTip192();AddChronicleNavigation();AddSavannaRestNavigation();AddFossilWorkshopNavigation();

  // Left HUD/descriptions
  var hud=Panel("Resources",20,20,230,294);string[] icons={"💰","👑","💎","🌑","📜","👻","✨","⭐"};
  // The order here must match the icons array; index i pairs each icon with its counter.
  double[] vals={game.State.coins,game.State.bossTokens,game.State.crystalShards,game.State.darkEssence,game.State.ancientRunes,game.State.soulFragments,game.State.divineOrbs,game.State.prestigePoints};
  for(int i=0;i<icons.Length;i++){PortWidgets.Text(hud.transform,"Resource icon "+i,icons[i],16,10+i*35,30,28,24);
   resourceValues[i]=PortWidgets.Text(hud.transform,"Resource value "+i,"0",58,10+i*35,162,28,16,null,TextAnchor.MiddleLeft,true);
   // Snap sets the starting value without animating, so the counters do not tween up from zero
   // when the screen opens.
   resourceTweens[i]=PortCounterTween.Attach(resourceValues[i],null);resourceTweens[i].Snap(vals[i]);}
  var prestige=Panel("Progression",20,334,230,278);PortWidgets.Text(prestige.transform,"Progression heading","PROGRESSION",13,9,204,25,15,PortWidgets.Amber,heavy:true);
  prestigeButton=PortWidgets.Button(prestige.transform,"Prestige","Prestige",12,43,206,43,ShowPrestige,PortWidgets.AmberDark,PortWidgets.Rust);
  prestigeUpgradesButton=PortWidgets.Button(prestige.transform,"Prestige upgrades","Prestige Upgrades",12,98,206,43,()=>CatalogModal("Prestige Upgrades",PortCatalog.PrestigeUpgrades,"BuyPrestige"),PortWidgets.Teal,PortWidgets.TealDark);
  skillsButton=PortWidgets.Button(prestige.transform,"Player Skills","Player Skills",12,153,206,43,ShowSkills,PortWidgets.Teal,PortWidgets.TealDark);
  classButton=PortWidgets.Button(prestige.transform,"Class Skills","Class Skills",12,208,206,43,ShowClassTree,PortWidgets.Teal,PortWidgets.TealDark);
  // The panel is placed from the current height so it stays anchored to the bottom-left.
  var allies=Panel("Allies",20,Height-176,280,156);alliesPanel=allies;PortWidgets.Text(allies.transform,"Allies title","Allies",15,8,150,34,18,null,TextAnchor.MiddleLeft,true);
  PortWidgets.Button(allies.transform,"Recruit Allies","Buy",184,10,44,28,()=>CatalogModal("Recruit Allies",PortCatalog.Allies,"BuyAlly"),new Color(1,1,1,.2f),size:12);
  PortWidgets.Button(allies.transform,"Collapse Allies","▼",232,10,33,28,()=>{alliesCollapsed=!alliesCollapsed;Refresh();},new Color(1,1,1,.2f),size:12);
  alliesContent=PortWidgets.Scroll(allies.transform,"Owned allies",15,48,250,102,102);
  // Zoom receives a factor relative to the current zoom, so one press moves the zoom by 0.2 in
  // absolute terms.
  PortWidgets.Button(screenRoot,"Zoom in","+",320,Height-70,50,50,()=>treePan.Zoom((treePan.zoom+.2f)/treePan.zoom),new Color(0,0,0,.85f),size:24);
  PortWidgets.Button(screenRoot,"Zoom out","−",380,Height-70,50,50,()=>treePan.Zoom((treePan.zoom-.2f)/treePan.zoom),new Color(0,0,0,.85f),size:24);
  if(game.UsesGroundLoot&&!LegacyOpeningProbe191)PortWidgets.Button(screenRoot,"Center main tree199","Center tree",440,Height-70,118,50,()=>{
   // Zooming by 1.1 divided by the current zoom returns to the same 1.1 scale the surface starts
   // at.
   HideTooltip();CloseTreeInspector();treePan.Zoom(1.1f/treePan.zoom);FocusTreeExplorerNode("sword",false);
  },PortWidgets.TealDark,PortWidgets.TealDark,15);
  BuildAchievementsEntry178();AddDisplayEntry119(false);AddHuntReportEntry124();

  var weapons=Panel("Weapon Stats",Width-270,120,250,300);weaponsPanel=weapons;
  PortWidgets.Text(weapons.transform,"Weapons header","Weapon Stats",15,6,180,34,16,null,TextAnchor.MiddleLeft,true);
  PortWidgets.Button(weapons.transform,"Collapse weapon stats","▼",204,9,30,26,()=>{weaponsCollapsed=!weaponsCollapsed;Refresh();},new Color(1,1,1,.2f),size:12);
  weaponsContent=PortWidgets.Scroll(weapons.transform,"Weapon values",15,50,220,240,240);
  var stats=Panel("Player Stats",Width-270,440,250,142);
  if(game.UsesGroundLoot&&!LegacyOpeningProbe191){playerStats=PortWidgets.Text(stats.transform,"Player values","",15,9,220,38,15,PortWidgets.Amber,TextAnchor.UpperLeft,true);BuildProgress194(stats.transform);}
  else{PortWidgets.Text(stats.transform,"Player stats title","Player Stats",15,7,220,32,16,null,TextAnchor.MiddleLeft,true);playerStats=PortWidgets.Text(stats.transform,"Player values","",15,48,220,86,14,null,TextAnchor.UpperLeft,false);}
  if(game.IsJourney)AddJourneyAdventure();else{var act=Panel("Adventure actions",Width-270,Height-210,250,190);
  // Make clear which actions belong to the selected level even when the level panel is hidden.
  PortWidgets.Text(act.transform,"Adventure heading","ADVENTURE",13,5,224,22,15,PortWidgets.Amber,heavy:true);
  PortWidgets.Button(act.transform,"Select Level","Select Level",15,31,220,44,ShowStages,PortWidgets.Teal,PortWidgets.TealDark);
  PortWidgets.Button(act.transform,"Start Combat","Start Combat",15,83,220,46,RequestCombat,PortWidgets.AmberDark,PortWidgets.Rust,18);
  autoButton=PortWidgets.Button(act.transform,"Auto Hunt","Auto Hunt: OFF",15,138,220,42,ToggleAuto,PortWidgets.Teal,PortWidgets.TealDark);}

  // Auto Combat status panel (visible only while auto hunting)
  autoPanel=PortWidgets.Rect(screenRoot,"Auto Combat Status",Width/2-230,Height-350,460,330);autoPanel.gameObject.SetActive(false);
  var ap=PortWidgets.Shape(autoPanel,"Auto panel",0,0,460,330,PortWidgets.PanelTop,PortWidgets.PanelBottom,15,PortWidgets.TealLight,2);
  PortWidgets.Text(ap.transform,"Auto title","Auto-Combat Active",20,15,420,34,20,PortWidgets.Amber,heavy:true);
  autoStats=PortWidgets.Text(ap.transform,"Live auto values","",25,77,410,170,16,null,TextAnchor.UpperLeft,false);
  PortWidgets.Button(ap.transform,"Stop Auto Combat","Stop Auto-Combat",25,272,410,42,()=>{Call("ToggleAutoCombat");Refresh();},PortWidgets.Rust,PortWidgets.AmberDark);
 }
 void DrawTree(RectTransform parent,PortTreeNode[]nodes,bool classTree){
  foreach(var n in nodes)foreach(var id in n.connections){
   // Connections to ids absent from this node array are skipped rather than drawn to nothing.
   var to=nodes.FirstOrDefault(x=>x.id==id);if(to==null)continue;
   // Connections are drawn before nodes, so later siblings render nodes on top of the lines.
   var segment=DrawTreeConnection(parent,n,to,classTree);segment.SetState(Level(n.id),Level(id),Flag("IsUnlocked",id),Flag("CanBuy",id));
   // Class-skill locks and micro-tooltip actions must never alias main
   // UpgradeTree lines that happen to reuse the same small identifiers.
   if(!classTree)treeConnections.Add(Tuple.Create(segment.gameObject,n.id,id));
  }
  foreach(var n in nodes){const float d=80;const float diam=80;const float pad=34;
   // Nodes without a catalog entry are skipped entirely, so they get no button or tooltip.
   var def=PortCatalog.Find(n.id);if(def==null)continue;
   // Every original main-tree upgrade receives its own camp boulder. The
   // actual level and affordability therefore remain the player's source of
   // truth; the camp is a playful lens over the unchanged original tree.
   if(!classTree&&UsesCampStones197){DrawCampStone197(parent,nodes,n,def);continue;}
   string id=n.id;
   // The host is widened by the padding on each side so the 136-wide caption plate fits around the
   // 80-wide disc: 80 + 34*2 = 148.
   var host=PortWidgets.Rect(parent,"Tree item "+id,n.x-pad,n.y-5,d+pad*2,152);
   var halo=PortWidgets.Shape(host,"Ready aura",pad-6,0,d+12,d+12,Color.clear,Color.clear,d/2f+6,PortWidgets.TealLight,3);halo.circle=true;
   var dot=PortWidgets.Shape(host,"Node "+id,pad,5,diam,diam,new Color(.07f,.12f,.12f,.92f),new Color(.07f,.12f,.12f,.92f),diam/2,PortWidgets.TealDark,4);dot.circle=true;dot.raycastTarget=true;
   var b=dot.gameObject.AddComponent<Button>();b.targetGraphic=dot;
   b.onClick.AddListener(()=>PurchaseTreeNode(parent,nodes,classTree,id));
   AttachNodeExplorer(dot.gameObject,id,classTree);
   var ct=b.colors;ct.normalColor=Color.white;ct.highlightedColor=Color.white;ct.pressedColor=new Color(.84f,.84f,.84f,1);
   ct.disabledColor=Color.white;b.colors=ct;PortButtonMotion.Attach(b,false);
   RectTransform icon;
   // A real fossil-spear capture reads at node scale far more clearly than
   // generic sword text, while leaving the vivid tree art underneath intact.
   var fossilSpear=game.UsesGroundLoot&&id=="sword"?Resources.Load<Texture2D>("TreeIcons/fossil-throwing-spear195"):null;
   if(fossilSpear!=null)icon=PortWidgets.Picture(dot.transform,"Fossil spear icon",fossilSpear,10,-3,60,60).rectTransform;
   else icon=PortWidgets.Text(dot.transform,"Icon",id=="mageGate"?def.icon:(n.icon??def.icon??def.name.Substring(0,1)),5,6,70,42,29).rectTransform;
   var lvl=PortWidgets.Text(dot.transform,"Level","",0,48,diam,26,13,heavy:true);
   // A separate, inactive plate gives opaque gameplay text a stable visual
   // identity without resizing or obscuring the authored node artwork.
   var plate=PortWidgets.Shape(host,"Caption plate",6,91,136,60,new Color(.045f,.095f,.09f,.96f),new Color(.035f,.07f,.07f,.96f),8,new Color(.27f,.44f,.4f,.75f),1);
   var cap=PortWidgets.Text(plate.transform,"Caption",TreeCaption(CampUpgradeName192(def)),5,3,126,36,15,heavy:true);
   if(game.UsesGroundLoot&&(id=="bow"||id=="dagger")){
    // Localized German needs two lines, but must never spill
    // down into the state marker. Shrinking remains available for a slightly
    // longer name instead of clipping words.
    cap.rectTransform.anchoredPosition=new Vector2(5,-11);cap.rectTransform.sizeDelta=new Vector2(126,21);
    cap.verticalOverflow=VerticalWrapMode.Truncate;cap.resizeTextForBestFit=true;cap.resizeTextMinSize=12;cap.resizeTextMaxSize=15;
   }
   // Keep the lock state legible without the original full-screen modal.
   var state=PortWidgets.Text(plate.transform,"State","",5,41,126,16,12,PortWidgets.Muted,heavy:true);

   // Motion is attached after the Text content is in place.
   var motion=host.gameObject.AddComponent<PortTreeMotion>();
   motion.halo=halo;motion.disc=dot;motion.caption=cap;motion.stateLabel=state;motion.emblem=icon;
   lvl.text=Level(id)+"/"+def.maxLevel;bool unlocked=Flag("IsUnlocked",id),can=Flag("CanBuy",id);
   motion.SetState(Level(id),def.maxLevel,unlocked,can);
   // Only affordable nodes are clickable; class-tree buttons stay out of the map so they cannot
   // overwrite main-tree entries with the same id.
   b.interactable=can;if(!classTree)nodeButtons[id]=b;
   // Every first unlock earns a deliberate live burst; owned nodes stay calm.
   PortNodePulse.Attach(b).Observe(unlocked,Level(id));
   // The original tree deliberately uses micro-tooltips instead of the
   // global selected-node modal.
   var hover=dot.gameObject.AddComponent<PortNodeHover>();
   hover.hover=entered=>{motion.SetHover(entered);if(entered)ShowTooltip(id);else HideTooltip();};
  }
 }
 // The main tree uses straight original connector lines.
 PortTreeBranch DrawTreeConnection(RectTransform parent,PortTreeNode node,PortTreeNode target,bool classTree){
  string name="Connection "+node.id+" -> "+target.id;
  // The Mage Tower gate and the two magic towers still use their deliberate
  // side routes; every other original link remains a straight centre line.
  if(classTree&&node.id=="mageGate"&&(target.id=="iceMagic"||target.id=="lightningMagic")){
   // The ice route bends at 160/172 and the lightning route at 188/188, so the two side paths do
   // not overlap.
   float middleX=target.id=="iceMagic"?node.x+160:node.x+188;float middleY=target.id=="iceMagic"?node.y+172:node.y+188;
   var anchors=new[]{new Vector2(node.x+40,node.y+40),new Vector2(middleX,node.y+40),new Vector2(middleX,middleY),new Vector2(target.x+40,middleY),new Vector2(target.x+40,target.y+40)};
   // The bounding box of all route corners becomes the edge rect; corners are then made local by
   // subtracting its top-left.
   float left=anchors.Min(p=>p.x),top=anchors.Min(p=>p.y),right=anchors.Max(p=>p.x),bottom=anchors.Max(p=>p.y);
   // Width and height are kept at least 1 so a purely horizontal or vertical route still gets a
   // valid rect.
   var edge=PortWidgets.Rect(parent,name,left,top,Mathf.Max(1,right-left),Mathf.Max(1,bottom-top));
   var local=anchors.Select(p=>new Vector2(p.x-left,p.y-top)).ToArray();
   // Five anchors give four segments, one per consecutive pair.
   var segments=new PortShape[local.Length-1];
   for(int i=0;i<segments.Length;i++){
    Vector2 a=local[i],b=local[i+1];float length=Vector2.Distance(a,b);
    var segment=PortWidgets.Shape(edge,"Segment "+i,a.x,a.y,length,5,new Color(.025f,.085f,.08f,.72f),new Color(.025f,.085f,.08f,.72f),0,null,0);
    segment.rectTransform.pivot=new Vector2(0,.5f);
    // Here Y is taken as a-b because local points still grow downward, unlike the straight-line
    // case.
    segment.transform.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(a.y-b.y,b.x-a.x)*Mathf.Rad2Deg);
    segments[i]=PortWidgets.Shape(segment.transform,"Route",0,1,length,2,PortWidgets.TealDark,PortWidgets.TealDark,0,null,0);
   }
   var glint=PortWidgets.Shape(edge,"Route glint",0,0,13,7,PortWidgets.TealLight,PortWidgets.TealLight,3,null,0);
   var branch=edge.gameObject.AddComponent<PortTreeBranch>();
   branch.glint=glint;branch.fromId=node.id;branch.toId=target.id;
   branch.SetRoute(local,segments);
   return branch;
  }
  // Y is negated because node coordinates grow downward while UI anchored positions grow upward;
  // +40 aims at the 80-wide node centre.
  Vector2 from=new Vector2(node.x+40,-node.y-40),toPoint=new Vector2(target.x+40,-target.y-40);
  bool campothableRoute=!classTree&&UsesCampStones197;
  float distance=Vector2.Distance(from,toPoint);
  // Route geometry is data, not a rectangle spanning a parent's bounds.
  var line=PortWidgets.Shape(parent,name,node.x+40,node.y+40,distance,campothableRoute?10:5,
   new Color(.025f,.085f,.08f,.82f),new Color(.025f,.085f,.08f,.82f));line.rectTransform.pivot=new Vector2(0,.5f);
  // The pivot sits at the left middle, so rotating by the angle from start to target swings the
  // line around its start point.
  line.transform.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(toPoint.y-from.y,toPoint.x-from.x)*Mathf.Rad2Deg);
  // Parent the visible core and traversal glint to the straightened
  // connection object itself. Updating that object's RectTransform moves the
  // whole optical path, so no child strip can be left behind by live layout.
  var track=PortWidgets.Shape(line.transform,"Route",0,campothableRoute?3:1,distance,campothableRoute?4:2,PortWidgets.TealDark,PortWidgets.TealDark);
  var glintOnLine=PortWidgets.Shape(line.transform,"Route glint",0,-1,13,7,PortWidgets.TealLight,PortWidgets.TealLight,3);
  var straightBranch=line.gameObject.AddComponent<PortTreeBranch>();
  straightBranch.track=track;straightBranch.glint=glintOnLine;
  straightBranch.fromId=node.id;straightBranch.toId=target.id;
  return straightBranch;
 }
 // Tree labels need their distinguishing names at the 4× reading zoom.
 // Keep them on one or two lines while preserving the full data donation
 // through description text and the large node inspector.
 static string TreeCaption(string name){
  // Null or empty names still get a visible caption rather than an empty plate.
  if(string.IsNullOrEmpty(name))return "SKILL";
  int divider=name.IndexOf(' ');
  // A leading non-letter, non-digit token (such as an emoji prefix) is dropped up to the first
  // space; a name with no space keeps its prefix.
  if(divider>=0&&!char.IsLetterOrDigit(name,0))name=name.Substring(divider+1);
  const string ultimate=" (Ultimate)";
  if(name.EndsWith(ultimate,System.StringComparison.Ordinal))name=name.Substring(0,name.Length-ultimate.Length);
  // Caption is capped at 22 characters; a longer name keeps its first 21, trailing spaces trimmed,
  // plus an ellipsis, so the result never exceeds 22 characters.
  return name.Length<=22?name:name.Substring(0,21).TrimEnd()+"…";
 }
 void PurchaseTreeNode(RectTransform parent,PortTreeNode[]nodes,bool classTree,string id){
  // Hide the selected-node microtooltip immediately.
  HideTooltip();
  // A successful buy can add a downstream gate. Snapshot those lock states
  // before the native mutation/relayout, then react only to true changes.
  var lockedBefore=nodes.Where(node=>!Flag("IsUnlocked",node.id)).Select(node=>node.id).ToArray();
  // Tutorial and progress snapshots must be taken before BuyNode mutates the state they compare
  // against.
  var tutorialBefore132=CaptureTutorialPurchase132(id);
  var progressBefore194=new PortApp.BeforeUpgrade194(game,id);
  // A failed or null purchase result counts as false; the screen is refreshed and nothing is
  // rebuilt, pulsed or recorded.
  if(!Convert.ToBoolean(Call("BuyNode",id)??false)){Refresh();return;}
  ObserveTutorialPurchase132(id,tutorialBefore132);
  if(classTree)ShowClassTree();
  else{
   // Rebuild the main tree in place so live unlock states and connection
   // colours follow the original game immediately after every purchase.
   PortWidgets.Clear(parent);nodeButtons.Clear();treeConnections.Clear();DrawTree(parent,nodes,false);
  }
  Refresh();
  // NodeTile is looked up after the rebuild so the pulse targets the freshly drawn tile.
  PortNodePulse.Play(NodeTile(id),true);
  RecordProgressPurchase194(id,progressBefore194,NodeTile(id));
  foreach(var unlockedId in lockedBefore)if(Flag("IsUnlocked",unlockedId))
   PortNodePulse.Play(NodeTile(unlockedId),false);
  // Class-tree branches live under the overlay, main-tree branches under the tree surface; only
  // branches leading into the bought node play the purchase effect.
  RectTransform searchRoot=classTree?overlay:parent;
  if(searchRoot!=null)
   foreach(var branch in searchRoot.GetComponentsInChildren<PortTreeBranch>(true))
    if(branch.toId==id)branch.PlayPurchase();
 }
}
}
