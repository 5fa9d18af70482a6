/*
 * Supplies static guard, hashing, JSON and UI-inspection helpers used by PortApp probe runs,
 * together with the [Serializable] proof records that those runs fill in and write out through
 * JsonUtility. The Require helpers throw InvalidOperationException with a fixed tag when a check
 * is false. The offline helpers round-trip PortState JSON, either zeroing its pending offline
 * rewards or copying them into a small offer record. The CanvasGroup walkers decide whether a UI
 * element can be clicked by climbing its parent chain. The WaitFor coroutines poll a condition
 * once per frame until a real-time deadline, then pass the final result to RequireWeapon193.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace AlbeTec {
public sealed partial class PortApp:MonoBehaviour {
 /// <summary>
 /// Looks up a public property by name on view.viewType through reflection and reads it from
 /// combatView; an unknown property name yields null instead of throwing, because of the
 /// null-conditional call.
 /// </summary>
 object ViewProperty(string property,ref CombatViewLookup view)
 {
  return view.viewType.GetProperty(property)?.GetValue(combatView,null);
 }
 /// <summary>
 /// Does nothing when ok is true; otherwise the fixed prefix lets a failure message be matched to
 /// this guard, with the why text appended after it.
 /// </summary>
 internal static void RequireResultReplay165(bool ok,string why) {
  if(!ok) throw new InvalidOperationException("PORT_RESULT_REPLAY165_FAILED: "+why);
 }
 /// <summary>
 /// Returns null when no file exists at path; otherwise returns whatever ProgressionSha256 gives
 /// for that path.
 /// </summary>
 internal static string FileSha256OrNull(string path) {
  return File.Exists(path)?ProgressionSha256(path):null;
 }
 /// <summary>
 /// Deserializes into PortState, zeroes the last-save tick count and all nine pending offline
 /// reward fields, then re-serializes. Only fields JsonUtility serializes for PortState survive the
 /// round trip.
 /// </summary>
 internal static string ClearPendingOffline(string json) {
  PortState s=JsonUtility.FromJson<PortState>(json);
  s.lastSaveTimeUtcTicks=0; s.pendingOfflineSeconds=0;
  s.pendingOfflineCoins=s.pendingOfflineXP=0;
  s.pendingOfflineKills=0;
  // Chained assignment sets all five pending resource fields to zero in one statement.
  s.pendingCrystalShards=s.pendingDarkEssence=
   s.pendingAncientRunes=s.pendingSoulFragments=
   s.pendingDivineOrbs=0;
  return JsonUtility.ToJson(s);
 }
 /// <summary>
 /// Copies the nine pending offline values from s into a Build160Offer and serializes it.
 /// Start170OfferJson builds the same mapping into Start170Offer.
 /// </summary>
 internal static string Build160OfferJson(PortState s){
  return JsonUtility.ToJson(new Build160Offer{
   seconds=s.pendingOfflineSeconds,kills=s.pendingOfflineKills,
   coins=s.pendingOfflineCoins,xp=s.pendingOfflineXP,
   crystals=s.pendingCrystalShards,dark=s.pendingDarkEssence,
   runes=s.pendingAncientRunes,souls=s.pendingSoulFragments,
   divine=s.pendingDivineOrbs});
 }
 /// <summary>
 /// Climbs from t through its parents. Every active and enabled CanvasGroup met must have alpha of
 /// at least 0.99 and be both interactable and raycast-blocking. The climb ends early when a check
 /// fails, or after an object whose group sets ignoreParentGroups. alpha reports the smallest group
 /// alpha seen, not a product: with a parent at 0.5 and a child at 1 it is 0.5 and the result is
 /// false. A null t returns false with alpha 1. Unlike IsActiveAndInteractable, activeInHierarchy
 /// is not checked here.
 /// </summary>
 internal static bool IsFullyInteractable(Transform t,out float alpha) {
  alpha=1;bool enabled=t!=null;
  for(;t!=null && enabled;t=t.parent) {
   var gs=t.GetComponents<CanvasGroup>();bool stop=false;
   // All groups on one object are evaluated before deciding to stop, so a stopping group still
   // contributes its own alpha and flags.
   foreach(var g in gs) if(g.isActiveAndEnabled) {
    alpha=Mathf.Min(alpha,g.alpha);
    enabled &= g.alpha>=.99f && g.interactable && g.blocksRaycasts;
    stop |= g.ignoreParentGroups;
   }
   // ignoreParentGroups on any active group of this object shields the element from every ancestor
   // group.
   if(stop)break;
  }
  return enabled;
 }
 internal static void RequireShutdown125(bool yes,string why) {
  if(!yes)throw new InvalidOperationException("PORT_SHUTDOWN125_FAILED: "+why);
 }
 // ---- Build 170 offline-offer host proof ----
 internal static string Start170OfferJson(PortState st) {
  return JsonUtility.ToJson(new Start170Offer{
   seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,
   coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,
   crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,
   runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,
   divine=st.pendingDivineOrbs});
 }
 /// <summary>
 /// Matches by the Text object's own name first: any name with the ordinal-compared "First path "
 /// prefix, or one of the listed exact names. Failing that, it checks the nearest Button above it.
 /// Only that nearest button's name is compared, so a listed outer button does not count when an
 /// unlisted button sits in between.
 /// </summary>
 internal static bool IsFirstPathText(Text t) {
  string n=t.name;
  if(n.StartsWith("First path ",StringComparison.Ordinal) || n=="Tutorial132 heading" || n=="Tutorial132 voice" ||
     n=="Tutorial132 actual weapon" || n=="Inspected skill" || n=="Skill cost" || n=="Skill state" || n=="Health and movement")
   return true;
  var button=t.GetComponentInParent<Button>();
  return button!=null && new[]{"Start Journey","Brisato next","Brisato previous","First path equipment170"}.Contains(button.name);
 }
 /// <summary>
 /// Exact, case-sensitive comparison against three names only.
 /// </summary>
 internal static bool IsFirstPathMovementName(string name) {
  return name=="First path movement heading170" || name=="First path movement remaining170" || name=="First path movement body170";
 }
 /// <summary>
 /// Returns true for an empty argument list, because All over no items is true. AllFinite(1f,
 /// float.NaN) is false.
 /// </summary>
 internal static bool AllFinite(params float[] values) {
  return values.All(v=>!float.IsNaN(v) && !float.IsInfinity(v));
 }
 /// <summary>
 /// Requires the "UI/Default" shader with no keywords and exact float equality for every listed
 /// stencil and color-mask property. Each HasProperty check runs before its GetFloat, so a missing
 /// property ends the chain with false instead of reading an absent value.
 /// </summary>
 internal static bool IsDefaultUiMaterial(Material material) {
  return material!=null && material.shader!=null && material.shader.name=="UI/Default" && material.shaderKeywords.Length==0 &&
   material.HasProperty("_StencilComp") && material.GetFloat("_StencilComp")==8f &&
   material.HasProperty("_Stencil") && material.GetFloat("_Stencil")==0f &&
   material.HasProperty("_StencilOp") && material.GetFloat("_StencilOp")==0f &&
   material.HasProperty("_StencilReadMask") && material.GetFloat("_StencilReadMask")==255f &&
   material.HasProperty("_StencilWriteMask") && material.GetFloat("_StencilWriteMask")==255f &&
   material.HasProperty("_ColorMask") && material.GetFloat("_ColorMask")==15f &&
   material.HasProperty("_UseUIAlphaClip") && material.GetFloat("_UseUIAlphaClip")==0f;
 }
 /// <summary>
 /// Same CanvasGroup climb as IsFullyInteractable, without the alpha output. The starting object
 /// must also be active in the hierarchy, so a null or inactive t returns false without examining
 /// any group.
 /// </summary>
 internal static bool IsActiveAndInteractable(Transform t) {
  bool enabled=t!=null && t.gameObject.activeInHierarchy;
  for(;t!=null && enabled;t=t.parent) {
   var gs=t.GetComponents<CanvasGroup>();bool stop=false;
   foreach(var g in gs) if(g.isActiveAndEnabled) {
    enabled &= g.alpha>=.99f && g.interactable && g.blocksRaycasts;
    stop |= g.ignoreParentGroups;
   }
   if(stop)break;
  }
  return enabled;
 }
 /// <summary>
 /// Uses realtimeSinceStartup, so the deadline ignores Time.timeScale. The condition is checked
 /// once per frame and once more after the loop, so it may run many times. With seconds zero or
 /// negative, one check happens before the final one. A condition that turns true after 1.5 of 2
 /// seconds ends the wait at about 1.5 seconds.
 /// </summary>
 internal static IEnumerator WaitFor205(Func<bool> condition,float seconds,string name) {
  float end=Time.realtimeSinceStartup+seconds;
  while(!condition() && Time.realtimeSinceStartup<end) yield return null;
  // The final condition value is re-evaluated, not remembered from the loop, and labelled with a
  // "205 " prefix before being handed to RequireWeapon193.
  RequireWeapon193(condition(),"205 "+name);
 }
 /// <summary>
 /// Same polling loop as WaitFor205, but the description is passed to RequireWeapon193 unchanged.
 /// </summary>
 internal static IEnumerator WaitForCondition(Func<bool> predicate,float seconds,string description) {
  float end=Time.realtimeSinceStartup+seconds;
  while(!predicate() && Time.realtimeSinceStartup<end) yield return null;
  RequireWeapon193(predicate(),description);
 }
 /// <summary>
 /// Proof record whose version, route, policy and purpose defaults are written into the JSON unless
 /// the code assigns other values. The bool flags start false and the counters start at zero.
 /// </summary>
 [Serializable] sealed class ActivePolicyHostProof {
  public int version=1;
  public bool completed,restored,stateRestored,savePathRestored;
  public bool servicesRestored,screenRestored,inputIsolated,inputRestored,enabledRestored;
  public string route="active-policy-only";
  public string policy="cheapest-listed-speed-cap1-v2";
  public string purpose="Two bounded native realtime bot arms after an explicit Stage1 unlock/reward fixture; no VFX recapture, physical input or fresh natural Journey claim. Historical Build44 comparison is not a causal A/B: route/warmup and frame-dependent RNG differ.";
  public int saveFailures,captures;
 }
 /// <summary>
 /// One snapshot of ally and recruit counts plus token, prestige and coin amounts. AllyShopProof
 /// keeps one each for before, failure, committed and reloaded, and a list for values read back
 /// from disk.
 /// </summary>
 [Serializable] sealed class AllyShopValues {
  public int ally,recruits; public double tokens,prestige,coins;
 }
 /// <summary>
 /// Proof record for the ally shop run. Its lists are created with the object, so entries can be
 /// added without a null check. The phase field starts as "initial", and error and captureError
 /// start empty rather than null.
 /// </summary>
 [Serializable] sealed class AllyShopProof {
  public int version=3;
  public string route="ally-purchase-only";
  public string phase="initial";
  public int width,height,saveFailures;
  public int uiPurchaseClicks,readyNotices,readyBeforeCommit;
  public int asyncRequested,asyncWritten; public string profilePath;
  public bool completed,restored,stateRestored,savePathRestored;
  public bool servicesRestored,screenRestored,inputIsolated,inputRestored,enabledRestored;
  public bool failureRollback,failedRamEqual,failedPrimaryEqual,failedListPreserved,failureNoReady,failedUiBuyLevel0;
  public bool retryCommitted,readyAfterCommit,retryUiMaxDisabled,reloadMatched,reloadNewState;
  public bool purchaseReturnDirectlyObserved;
  public bool failedFeedbackActive,failedFeedbackAboveModal;
  public string failedFeedbackText;
  public string error="",captureError="";
  public string beforePrimaryHash,failedPrimaryHash,committedPrimaryHash;
  public string failedButtonLabel,failedCardCost,successButtonLabel,reloadButtonLabel;
  public string purpose="One isolated native Player shop failure/retry/Journey reload. Explicit100BossToken/10Prestige funding fixture, not earned progression. Actual RecruitAllies/catalog button raycasts+ExecuteEvents; synthetic UI input, not physical mouse/keyboard. Backup destination directory induces actual native commit refusal. Act discards the purchase bool return, so that return is not directly observed; failure is established by Savefailed/exact rollback/Buy-Level0. No extra direct purchase or disabled-button invocation, no crash-durability/general recovery claim.";
  public List<string> notices=new List<string>();
  public List<string> captures=new List<string>();
  public AllyShopValues before,failure,committed,reloaded;
  public List<AllyShopValues> readyDiskValues=new List<AllyShopValues>();
  public bool noticeCleanup;
  public List<NoticeLayoutProof> noticeLayouts=new List<NoticeLayoutProof>();
 }
 /// <summary>
 /// Layout check result for one notice, kept in AllyShopProof.noticeLayouts. Each bool records one
 /// containment or overlap test, and the float fields hold the measured font size and the preferred
 /// versus available text heights.
 /// </summary>
 [Serializable] sealed class NoticeLayoutProof {
  public string route;
  public bool panelWithinScreen,textWithinPanel,aboveModal,raycastFree,textFits;
  public int lines; public float fontPixels,preferredHeight,availableHeight;
 }
 /// <summary>
 /// Proof record for the apex HUD run, holding copied-source receipts, per-frame captures, charge
 /// and meter readings, and restoration flags.
 /// </summary>
 [Serializable] sealed class ApexHudProof {
  public int version=2;
  public int width,height,frames,kills,casts,activations;
  /// <summary>
  /// (1&lt;&lt;25)-1 equals 33554431, a mask with bits 0 through 24 set.
  /// </summary>
  public int sourceStageMask=(1<<25)-1;
  public int saveFailures;
  public string route="apex-hud-only";
  public string sourceKind="progression74";
  public string sourceDirectory,sourceProfile,copiedProfile,error="";
  public bool completed;
  public bool restored,stateRestored,servicesRestored,inputRestored,inputIsolated,screenRestored,enabledRestored,savePathRestored;
  public bool sourceUnchanged,copyMatched,earnedBaselineMatched,immediateHud,meterDecreased,expiryCleared,exitCleared;
  public bool referenceLayoutReady;
  public float referenceWidth,referenceHeight,startupReferenceWidth,startupReferenceHeight;
  public string policy="Copied hash-pinned Build74 earned family; native kills/skills charge. App button callback is synthetic, not physical keyboard. One CombatTick(min(actual frame delta,.1)) per rendered frame; App owns Chronicle Tick. No HP/currency/unlock/position/charge fixtures. Arena1104x656, no RNG override. 90 wall second bound; periodic Core autosave not tested.";
  public int asyncRequested,asyncWritten;
  public float wallSeconds,coreSeconds,initialCharge,readyCharge,activeMeter,laterMeter;
  public List<ApexSourceReceipt> sources=new List<ApexSourceReceipt>();
  public List<ApexHudFrame> captures=new List<ApexHudFrame>();
 }
 /// <summary>
 /// Name and hash pair for one source file, also reused by Bestiary96Proof.sources.
 /// </summary>
 [Serializable] sealed class ApexSourceReceipt { public string name;public string sha256; }
 /// <summary>
 /// Screen-space rectangle of one named element, stored with the reference width and height it was
 /// measured against.
 /// </summary>
 [Serializable] sealed class ApexScreenBounds {
  public string name;public float xMin,xMax,yMin,yMax,referenceWidth,referenceHeight;
 }
 /// <summary>
 /// One captured HUD frame: its labels and phase, draw-command count, charge and meter values, and
 /// the bounds of each laid-out element.
 /// </summary>
 [Serializable] sealed class ApexHudFrame {
  public string name,label,button,phase;
  public int frame,drawCommands,width,height;
  public float charge,remaining,visualRemaining,meter;
  public float referenceWidth,referenceHeight;
  public List<ApexScreenBounds> layout=new List<ApexScreenBounds>();
  public bool active,interactable;
 }
 /// <summary>
 /// Result for one bestiary filter: the capture file, the header text, the card count, the IDs
 /// shown, and whether every identity was known and the elite was absent.
 /// </summary>
 [Serializable] sealed class Bestiary96Filter {
  public string file,header;
  public int filter,cards,frame;
  public List<string> ids=new List<string>();
  public bool identitiesKnown,eliteAbsent;
 }
 /// <summary>
 /// Bestiary proof record. outcome starts as "aborted" and keeps that value unless the code assigns
 /// another one. Its raw and catalog counts are recorded both before and after reload so they can
 /// be compared.
 /// </summary>
 [Serializable] sealed class Bestiary96Proof {
  public int version=1;
  public string outcome="aborted";
  public string error="",captureError="";
  public string purpose="Presentation-only catalog counter regression. Exact seven-hash earned74 family copied byte-for-byte and loaded through all five native services. Existing journal contains34 positive records:33 actual catalog IDs plus elite, which has no bestiary card. Native hub and all/creature/boss filters must display the same33-entry catalog while preserving the extra elite record. Actual first-hit Raycast/ExecuteEvents pointer handlers open the bestiary, select every filter and close it. Four native900p captures only. No combat, Core.Update, service ticks, HP/position/resources/rights/journal-record fixtures, profile funding or organic-progression claim. Native StartJourney loads the existing copied profile; journal Save/Load and final native reload operate only on that copy. Source family and original app state/services/input are restored and hash guarded. Synthetic pointer handlers do not prove physical input.";
  public string sourceDirectory,copiedProfile,journalShaBefore,journalShaAfter,hubLabel,hubLabelAfterReload;
  public int width,height,rawRecords,rawDiscovered,catalogEntryCount,catalogDiscoveredCount;
  public int reloadedRawRecords,reloadedRawDiscovered,reloadedCatalogCount;
  public int asyncRequested,asyncWritten,raycasts,saveFailures;
  public bool completed,referenceLayoutReady,inputIsolated,copyMatched,earnedBaselineMatched;
  public bool sourceJournalMatches,hubCountMatched,filtersMatched,extraElitePreserved,journalByteEquality;
  public bool reloadCountsMatched,uiStateUnchanged,noCombat,sourceUnchanged,restored;
  public bool stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,objectsDestroyed;
  public List<ApexSourceReceipt> sources=new List<ApexSourceReceipt>();
  public List<string> files=new List<string>(),pointerReceipts=new List<string>();
  public List<string> rawIds=new List<string>();
  public List<Bestiary96Filter> filters=new List<Bestiary96Filter>();
 }
 /// <summary>
 /// Render evidence for one biome variant pose: the expected and actual sprite-sheet column,
 /// whether it rendered, and the UV rectangle used.
 /// </summary>
 [Serializable] sealed class BiomePoseEvidence {
  public string variant,role,pose,screenshot;
  public int expectedColumn,actualColumn;
  public bool rendered;public Rect uv;
 }
 /// <summary>
 /// Biome probe summary. stressVariantCounts is a fixed four-slot array. The warmup and sample
 /// frame counts default to 30 and 120 unless overwritten.
 /// </summary>
 [Serializable] sealed class BiomeProbeEvidence {
  public bool selectedStateReloaded,activeSelectionLocked,restoredJungle;
  public string purpose="Synthetic native-spawn/behavior render fixtures; not an organic playthrough.";
  public List<BiomePoseEvidence> poses=new List<BiomePoseEvidence>();
  public int stressPopulation,stressEndPopulation,stressValidSamples;
  public float stressMedianMs,stressP95Ms,stressMaxMs;
  public bool stressCompleted;
  public string timingMeaning="Live core+view stress fixture above the normal spawn cap; frame pacing/vsync included, not isolated GPU time.";
  public int stressWarmupFrames=30,stressSampleFrames=120;
  public int[] stressVariantCounts=new int[4];
 }
 /// <summary>
 /// Trace of one Bloodfang animation role and action. next and previousAt are [NonSerialized], so
 /// they serve as in-run working state and are left out of the JSON. clockMatches starts true and
 /// only some assignment can turn it false.
 /// </summary>
 [Serializable] sealed class BloodfangTrace {
  public string role,action,zeroFile,threeFile;
  public int row,starts,coreTicks;
  public float maxInnerGapMs,maxFootError;
  public float coreDtSum;
  public bool coreMoved,returned,ambiguous,interrupted,zeroCaptured,threeCaptured,passed;
  public List<int> columns=new List<int>();
  [NonSerialized] public int next; [NonSerialized] public float previousAt;
  public bool clockMatches=true;
 }
 /// <summary>
 /// Bloodfang proof record combining the Stage 8 and Stage 23 flags, the native HP readings, the
 /// captured pose names and the per-action traces.
 /// </summary>
 [Serializable] sealed class BloodfangProof {
  public string stage8Name,stage23Name;
  public bool mapping,lastWalkMirrorChecked,purchased,allyFired,sameTickRetired,oneAllyCue,sharedDistinct,sharedAttackHit;
  public bool stage8Spawn,stage8Contact,stage8Hit,stage8Defeat,stage8EarlyResult,stage8FinalResult;
  public bool stage23Spawn,stage23Stats,stage23Contact,stage23Hit,stage23Defeat,stage23Result;
  public bool servicesRestored,stateRestored,screenRestored,inputRestored,enabledRestored,restored;
  public int authoredPngs,mirrorChecks,asyncRequested,asyncWritten,eventPngs,stage8DefeatSignals,stage23DefeatSignals;
  public float stage8NativeHp,stage23NativeHp;
  public string purpose="One isolated 20-pose Bloodfang sheet shared by purchased shadow and Stage 8/23 bosses. Actual Core CombatTick uses min(Time.deltaTime,0.1) once per rendered frame. QA fixtures: 1000 boss tokens/prestige, Stage 23 unlock, controlled player/boss positions and target positions, boss HP raised to 100000 after native-stat capture, temporary boss radius 180 for same-tick ally shot then 60 for contact, boss wander/contact timers reset, inert corner elite guards (speed 0, radius 1, HP 1000000), unrelated spawns disabled and player invincibility held by Wave29Guard. Native ally cadence and boss movement speed are unchanged. Ally hit/defeat rows are previews only. This is event/UV evidence at fixture population, not organic progression, normal-population readability or natural gait acceptance.";
  public string outcome="aborted",captureError="";
  public List<string> poses=new List<string>();
  public List<BloodfangTrace> traces=new List<BloodfangTrace>();
 }
 /// <summary>
 /// Same shape as BloodfangTrace, plus core delta-time bounds and combat timer readings. coreMinDt
 /// starts at 1 and coreMaxDt at 0, so a first sample of 0.016 replaces both in a running min/max
 /// fold.
 /// </summary>
 [Serializable] sealed class Brachiosaurus76Trace {
  public string role,action,zeroFile,threeFile;
  public int row,starts,coreTicks;
  public float maxInnerGapMs,maxFootError;
  public float coreDtSum,coreMinDt=1,coreMaxDt,combatTimerStart,combatTimerEnd;
  public bool coreMoved,returned,ambiguous,interrupted,zeroCaptured,threeCaptured,passed;
  public List<int> columns=new List<int>();
  [NonSerialized] public int next; [NonSerialized] public float previousAt;
  public bool clockMatches=true;
 }
 /// <summary>
 /// Brachiosaurus proof record for the Stage 15 run. It stores the native boss HP, speed and radius
 /// alongside the event flags, reference layout sizes and traces.
 /// </summary>
 [Serializable] sealed class Brachiosaurus76Proof {
  public int version=2;
  public string stage15Name;
  public int width,height;
  public float referenceWidth,referenceHeight,startupReferenceWidth,startupReferenceHeight;
  public bool referenceLayoutReady;
  public bool mapping,lastWalkMirrorChecked,purchased,allyFired,sameTickRetired,oneAllyCue,sharedDistinct,sharedAttackHit;
  public bool stage15Spawn,stage15NativeStats,stage15Contact,stage15Hit,stage15Defeat,stage15EarlyResult,stage15FinalResult;
  public bool servicesRestored,stateRestored,screenRestored,inputRestored,enabledRestored,restored;
  public int authoredPngs,mirrorChecks,asyncRequested,asyncWritten,eventPngs,stage15DefeatSignals;
  public float stage15NativeHp,stage15NativeSpeed,stage15NativeRadius;
  public string purpose="One isolated 20-pose Brachiosaurus v2 sheet shared by purchased titan and the Stage 15 Ancient Brachiosaurus. Core CombatTick uses min(Time.deltaTime,0.1) once per rendered frame. Native boss name/HP/speed/radius are captured before combat fixtures. QA fixtures: 1000 boss tokens/prestige, Stage 15 unlock, controlled player/boss positions and targets, boss HP raised to 100000, temporary boss radius 180 for same-tick ally shot then native 60 for contact, boss wander/contact timers reset, inert corner elite guards (speed 0, radius 1, HP 1000000), unrelated spawns disabled and player invincibility via Wave29Guard. Native ally cadence and boss movement speed are unchanged. Row 2 is a post-shot visual for the existing ranged ally attack, not a new headbutt mechanic. Allies have no HP/death path; ally rows 3/4 are asset previews only. This is event/UV evidence at fixture population, not organic progression, normal-population readability or natural gait acceptance. Any interrupted 0-3 attempt fails in full; rerun the complete probe in a fresh directory.";
  public string outcome="aborted",captureError="";
  public List<string> poses=new List<string>();
  public List<Brachiosaurus76Trace> traces=new List<Brachiosaurus76Trace>();
 }
 /// <summary>
 /// One manifest input: its path, its hash, the hash of its copy, and the copy destination.
 /// </summary>
 [Serializable] sealed class Build140Input {
  public string path,sha256,copySha256,copyTo;
 }
 /// <summary>
 /// Unlike most records here, files is not initialized, so it stays null until a list is assigned
 /// or deserialized.
 /// </summary>
 [Serializable] sealed class Build140Manifest {
  public string scope;
  public int sourceCount;
  public List<Build140Input> files;
 }
 /// <summary>
 /// Summary flags plus the hash of a proof file.
 /// </summary>
 [Serializable] sealed class Build140Independent {
  public bool completed,goalReached,safeToClose;
  public string proofSha256;
 }
 /// <summary>
 /// Holds the same nine pending offline values that the Build160 and Start170 offer helpers copy:
 /// float seconds, int kills and double resource amounts.
 /// </summary>
 [Serializable] sealed class Build140Offer {
  public float seconds;
  public int kills;
  public double coins,xp,crystals,dark,runes,souls,divine;
 }
 /// <summary>
 /// Path and hash pair for one guarded file.
 /// </summary>
 [Serializable] sealed class Build140Guard {
  public string path,sha256;
 }
 /// <summary>
 /// One pointer action: the first raycast hit and its handler, click counts before and after,
 /// target versus stored versus observed positions, and whether a move was accepted and actually
 /// happened.
 /// </summary>
 [Serializable] sealed class Build140Pointer {
  public string action,firstHit,handler;
  public bool matched;
  public int frame,hunt,beforeClicks,afterClicks,observedFrame;
  public float core;
  public float x,y,targetX,targetY;
  public float storedX,storedY,observedX,observedY,distance;
  public bool movement,accepted,actualMove;
 }
 /// <summary>
 /// One purchase or upgrade transaction: levels, counters and currency balances before and after
 /// it, the profile hash, and whether the native return value was known.
 /// </summary>
 [Serializable] sealed class Build140Transaction {
  public string kind,id,invocation,provenance,beforeState,afterState,profileHash;
  public int frame,hunt,beforeLevel,afterLevel;
  public int beforeCounter,afterCounter;
  public double cost,coinsBefore,coinsAfter,tokensBefore,tokensAfter;
  public double progress,threshold;
  public bool eligible,nativeReturnKnown,nativeReturn,committed;
 }
 /// <summary>
 /// Per-hunt tally of clicks, kills, boss spawns and kills, wall and core time spans, and coin
 /// changes. outcome starts empty rather than null.
 /// </summary>
 [Serializable] sealed class Build140Hunt {
  public int index,stage;
  public int startClicks,endClicks,kills,starts,bossSpawns,bossKills;
  public float startWall,endWall,startCore,endCore,health;
  public double coinsBefore,coinsAfter,combatCoins;
  public string receipt,outcome="";
  public bool settled,resultSeen,naturalHub;
 }
 /// <summary>
 /// One captured frame of the run with screen, modal and player state. geometry is created with the
 /// object so Tutorial132Geometry entries can be added directly.
 /// </summary>
 [Serializable] sealed class Build140Frame {
  public string file,screen,modal;
  public int frame,hunt,stage,clicks,capacity,kills,sword;
  public float core,health,x,y;
  public double coins;
  public bool combat,coreEnabled,appEnabled;
  public List<Tutorial132Geometry> geometry=new List<Tutorial132Geometry>();
 }
}
}
