/*
 * Declares the nested report types of PortApp: [Serializable] record classes whose public fields
 * JsonUtility turns into JSON proof reports, plus two classes with behaviour. The records hold no
 * logic; their field initializers fix the defaults a report starts from. FossilQaStoredSnapshot
 * captures a profile's save files, serialized game state and last reward at construction, so later
 * calls can test whether any of them changed. CampLesson195 picks one hint string for a pair of
 * discoveries through a fixed priority of checks. Several families (Frost126 and Hunt124) declare
 * records with identical field sets under separate type names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
 /// <summary>
 /// Report for the fossil-workshop route. version, route and phase start with fixed values, and
 /// captureError starts as an empty string rather than null. Every int counter starts at zero and
 /// every bool at false, so a check that never runs stays false in the serialized report.
 /// </summary>
 [Serializable] sealed class FossilWorkshopProof {
 /// <summary>
 /// nativeSaveFailures and intentionalSidecarFailures are kept as separate counters, so expected
 /// sidecar failures are tallied apart from native save failures.
 /// </summary>
 public int version=2; public string route="fossil-workshop-only"; public string phase="initial"; public int width; public int height; public int nativeSaveFailures; public int intentionalSidecarFailures;
 /// <summary>
 /// asyncRequested and asyncWritten are separate counts, so a request that never produced a write
 /// shows up as a gap between the two numbers.
 /// </summary>
 public int asyncRequested; public int asyncWritten; public int rotationActions; public int dragPlacements; public int clickPlacements; public int keyboardPlacements; public int shuffledPlans; public string profilePath;
 /// <summary>
 /// The *Restored flags, together with inputIsolated and inputRestored, each record one restoration
 /// or isolation check as its own field, so a report can show which check failed instead of a
 /// single overall result.
 /// </summary>
 public string claimReceipt; public string captureError=""; public bool completed; public bool restored; public bool stateRestored; public bool savePathRestored; public bool servicesRestored; public bool screenRestored; public bool inputIsolated; public bool inputRestored; public bool enabledRestored; public bool artReady;
 public bool freshLocked; public bool nativeClaimSaved; public bool wrongSlotRejected; public bool wrongRotationRejected; public bool cancelCleared; public bool threeReconstructed; public bool storageRollback; public bool previewRetained; public bool retrySaved; public bool sourceUnchanged;
 public bool reloadThree; public bool reloadNewState; public bool savannaInitiallyLocked; public bool nativeSavannaOrigin; public bool displaySelected; public bool exhibitVisible; public bool displayNone; public bool reloadNone;
 public bool templateKeyboard; public bool templateButton; public bool templateHiddenRendered; public bool trayShuffledAllPlans;
 /// <summary>
 /// The replay flags are separate fields, so a report can show which replay condition held and
 /// which did not.
 /// </summary>
 public bool replayStarted; public bool replayCompleted; public bool replayNoWrites; public bool replayNoReward; public bool replayArraysDetached; public bool replayCancelRetained; public bool replayEquipRetained;
 /// <summary>
 /// Each of the two traces keeps rendered frames, window frames and wall seconds side by side. The
 /// rendered count is read against its window count rather than against a fixed frame number.
 /// </summary>
 public int plateRenderedFrames; public int plateWindowFrames; public int glowRenderedFrames; public int glowWindowFrames; public float plateTraceWallSeconds; public float glowTraceWallSeconds; public bool plateIntermediate; public bool plateSettled; public bool plateMotes; public bool glowEarly; public bool glowEnded; public bool motionSamplingStall;
 /// <summary>
 /// Stays "not-run" unless another value is assigned, so a report whose motion trace never ran
 /// still says so in its JSON.
 /// </summary>
 public string motionStatus="not-run";
 /// <summary>
 /// A constant text field. Because it is a public field it is written into every serialized report
 /// next to the measured values.
 /// </summary>
 public string purpose="Isolated Journey. Native excavation Begin/Dig/Claim through actual UI raycasts, with hidden cell identities intentionally read by the QA solver (known-cell fixture, not natural discovery). Three six-plate puzzles use actual click/drag/rotate/keyboard-work handlers. Synthetic ExecuteEvents, not physical keyboard/mouse. Later Savanna access uses explicit native 1HP boss fixture. No natural progression, balance, full animation or crash-durability claim.";
 /// <summary>
 /// Initialized at construction, so entries can be added without a null check, and the list
 /// serializes as an empty array when nothing was captured.
 /// </summary>
 public List<string> captures=new List<string>();
 }
 /// <summary>
 /// Captures, at construction, the bytes and last-write ticks of six save-family files, the JSON of
 /// game.State and legacy.LastReward. The later checks compare against these. The three arrays run
 /// in parallel: index i refers to the same file in each.
 /// </summary>
 sealed class FossilQaStoredSnapshot {
  /// <summary>
  /// A missing file leaves bytes[i] null and writeTicks[i] at 0. A null entry is the marker for
  /// "did not exist when captured".
  /// </summary>
  readonly string[] paths; readonly byte[][] bytes; readonly long[] writeTicks; readonly string state; readonly string reward;
  /// <summary>
  /// The paths all come from game.ProfileSavePath. For "p.sav" they are "p.sav", "p.sav.bak",
  /// "p.sav.chronicle.json", "p.sav.chronicle.json.bak", "p.sav.excavation.json" and
  /// "p.sav.excavation.json.bak". Only files that exist are read.
  /// </summary>
  public FossilQaStoredSnapshot(PortGame game,PortLegacyJourney legacy){string path=game.ProfileSavePath;paths=new[]{path,path+".bak",path+".chronicle.json",path+".chronicle.json.bak",path+".excavation.json",path+".excavation.json.bak"};bytes=new byte[paths.Length][];writeTicks=new long[paths.Length];state=JsonUtility.ToJson(game.State);reward=legacy.LastReward;for(int i=0;i<paths.Length;i++)if(System.IO.File.Exists(paths[i])){bytes[i]=System.IO.File.ReadAllBytes(paths[i]);writeTicks[i]=System.IO.File.GetLastWriteTimeUtc(paths[i]).Ticks;}}
  /// <summary>
  /// Returns false as soon as one file differs. A file that appeared or disappeared fails the
  /// existence comparison. An existing file must match both its last-write ticks and every byte.
  /// Because of the || short-circuit, bytes are read only when the ticks match. Rewriting identical
  /// content still counts as a change if the timestamp moves. An empty file captures as a
  /// zero-length array, not null, so it still counts as existing.
  /// </summary>
  public bool FilesUnchanged(){for(int i=0;i<paths.Length;i++){bool exists=System.IO.File.Exists(paths[i]);if(exists!=(bytes[i]!=null))return false;if(!exists)continue;if(System.IO.File.GetLastWriteTimeUtc(paths[i]).Ticks!=writeTicks[i]||!System.Linq.Enumerable.SequenceEqual(System.IO.File.ReadAllBytes(paths[i]),bytes[i]))return false;}return true;}
  /// <summary>
  /// State is compared as JsonUtility text, so equal field values must serialize to the same
  /// string. Two null LastReward values compare equal.
  /// </summary>
  public bool StateAndRewardUnchanged(PortGame game,PortLegacyJourney legacy)=>JsonUtility.ToJson(game.State)==state&&legacy.LastReward==reward;
 }
 /// <summary>
 /// Minimal host report. All bools default to false and both counters to zero, so only the checks
 /// that ran and were set show as true.
 /// </summary>
 [Serializable] sealed class FreshJourneyHostProof { public int version=1; public string route="fresh-journey-only"; public bool completed,restored,stateRestored,savePathRestored,servicesRestored,screenRestored,inputIsolated,inputRestored,enabledRestored; public int saveFailures,captures; }
 /// <summary>
 /// One guarded file path paired with its SHA-256 text.
 /// </summary>
 [Serializable] sealed class Fresh91SaveGuard { public string path; public string sha256; }
 /// <summary>
 /// One sampled frame of a progression run. coins is a double while health and position are floats.
 /// </summary>
 [Serializable] sealed class Fresh91Frame { public string name,screen,biome,eventId; public int frame,stage,mask,level,livingEnemies,eventProgress; public double coins; public float health,maxHealth,x,y,eventSeconds; public bool eventComplete; }
 [Serializable] sealed class Fresh91HostProof {
 /// <summary>
 /// Counts requested and written captures separately, so their difference shows how many captures
 /// were not written.
 /// </summary>
 public int version=1; public string route="fresh-progression91-only"; public int saveFailures,captureRequested,captureWritten,milestoneRequests,unexpectedModalHandlers;
 public string profile,summary,outcome,captureError=""; public bool completed,goalReached,budgetLimited,freshFamilyAbsentBeforeStart,inputIsolated,referenceLayoutReady,existingSavesUnchanged,profileScope,objectsDestroyed; public bool restored,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored;
 /// <summary>
 /// Fixed policy text, serialized with each report.
 /// </summary>
 public string policy="No existing save is imported. A unique profile is created below this output. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Fixture combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
 /// <summary>
 /// Every list is created with the record, so entries can be added straight away and empty lists
 /// serialize as empty arrays.
 /// </summary>
 public List<Fresh91SaveGuard> guardedSaves=new List<Fresh91SaveGuard>(); public List<Fresh91Frame> frames=new List<Fresh91Frame>(); public List<string> skippedMilestones=new List<string>(); public List<string> profileFiles=new List<string>();}
 /// <summary>
 /// One movement click. Click counts are kept from before and after, so whether a click registered
 /// can be read from their difference. Target, stored and observed positions are separate fields,
 /// so they can be compared with each other.
 /// </summary>
 [Serializable] sealed class Frost135Move { public int frame,window,beforeClicks,afterClicks,observedFrame; public string action,firstHit,handler; public float core,seconds,x,y,cx,cy,targetX,targetY,storedX,storedY,speed,radius,observedCore,observedX,observedY,observedDistance; public bool matched,accepted,arrived,observedArmed; }
 /// <summary>
 /// A single enemy reading inside a zone: identity, position, health, distance and freeze value.
 /// </summary>
 [Serializable] sealed class Frost136Target { public string id,type; public float x,y,health,distance,freeze; }
 /// <summary>
 /// nearestOrdinaryDistance defaults to -1, a value no real distance takes, so an entry with no
 /// ordinary enemy measured stays distinct from a distance of 0. insideIds and inside start empty
 /// rather than null.
 /// </summary>
 [Serializable] sealed class Frost136Zone { public int frame,window,aliveOrdinary,aliveOrdinaryInside; public string phase; public float core,seconds,cx,cy,radius,nearestOrdinaryDistance=-1; public List<string> insideIds=new List<string>(); public List<Frost136Target> inside=new List<Frost136Target>(); }
 /// <summary>
 /// Same fields as Hunt124File, but a separate type, so values of one cannot be assigned to the
 /// other.
 /// </summary>
 [Serializable] sealed class Frost126File { public string path,sha256,copySha256,archive; }
 /// <summary>
 /// Field for field the same as Hunt124Click. The before and after family strings let a click's
 /// effect be read by comparing them.
 /// </summary>
 [Serializable] sealed class Frost126Click { public string name,firstHit,handler,beforeFamily,afterFamily; public int frame; public float x,y; public bool matched,navigation; }
 /// <summary>
 /// Same shape as Hunt124Frame. It records coreEnabled and appEnabled per frame.
 /// </summary>
 [Serializable] sealed class Frost126Frame { public string file,screen,modal,mode; public int frame,stage,kills; public float wall,combatSeconds,health,apex; public bool combat,coreEnabled,appEnabled; }
 /// <summary>
 /// Same shape as Hunt124Action: the value before and after an action, and whether it was accepted.
 /// </summary>
 [Serializable] sealed class Frost126Action { public string id; public int frame; public float wall,before,after; public bool accepted,target; }
 [Serializable] sealed class Frost126Proof {
 /// <summary>
 /// The three version numbers (126, plus qaComparisonVersion and mouseContractVersion on the next
 /// line) are stored as separate fields, so a report states every contract it was checked against.
 /// spentExitReason starts empty, not null.
 /// </summary>
 public int version=126; public int qaComparisonVersion=136; public string route="frost-window126-only"; public float exitWarningSeconds=0.65f; public float postSpentWitnessLimit=1.3f; public string spentExitReason="";
 public int mouseContractVersion=135;
 /// <summary>
 /// Fixed policy text, serialized with each report.
 /// </summary>
 public string policy="Mouse contract135. Byte-identical earned107 family, eight protected source files. Normal Core/App Update and natural AI/spawns/owned weapons/allies. Legal event UI/SetBiome. Exactly one center-entry and one full-clear exit pointer per circle, four of five native movement clicks; no waiting/post-Spent movement or skills. Normal Help API/modal-close pointer tests Frost-only suspension while combat continues. No HP/currency/unlock/position/spawn/timer/charge/pulse/victory fixtures, purchases, claims or offline payout. Actual effective pulses and living unchanged-position witnesses required; natural failure remains failure. Synthetic EventSystem/native UI calls are not physical input, human fairness/time, focus/background or victory proof.";
 public string outcome="",error="",lastNotice="";
 /// <summary>
 /// navigationReadOnly is the only flag here that starts true. It stays true unless something sets
 /// it false, while every other flag starts false and must be set true.
 /// </summary>
 public bool navigationReadOnly=true,earlyIsolation,startupUnused,settingsIsolated,mouseOnly,routeMatched,modalCoreContinued,modalClockStopped,modalResumeReset,tutorialStateRestored,frostStateRestored;
 /// <summary>
 /// The before-reload and after-reload flags come in pairs, so a report shows on which side of the
 /// reload a match failed.
 /// </summary>
 public bool originalStateUnchanged,normalExit,frostEffectsMatched,frostUiMatched,frostGoneAfterReload,resultSeen,naturalHub,profileBeforeReloadMatches,profileAfterReloadMatches,journalReadyBeforeReload,journalReadyAfterReload,journalBytesReloadMatched,journalValuesReloadMatched,chronicleReloadMatched,earnedReloadMatched,digReloadMatched,trailReloadMatched,receiptMatched,modeBitMatched,stageBitsPreserved,sourceUnchanged,existingSavesUnchanged;
 public bool restored,objectsDestroyed,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,accessCacheRestored,journalNoticeRestored,pendingNoticeCacheRestored,onboardingRestored,coroutinesDrained;
 public bool completed,goalReached,budgetLimited,copyMatched,earnedBaselineMatched,inputIsolated,enabledNativeUpdates,selectionCommitted,warningSeen,armedSeen,freezeObserved,freezeRecovered,suspendObserved,death;
 /// <summary>
 /// Core and wall times are kept as separate fields for the same moments (spent, post-spent,
 /// modal), so the two clocks can be compared.
 /// </summary>
 public float spentCore,spentWall,postSpentCoreSeconds,postSpentWallSeconds,modalCoreBefore,modalCoreAfter,modalSecondsBefore,modalSecondsAfter,resumeSeconds,firstCombatTimer,lastCombatTimer;
 public int startMovementClicks,finalMovementClicks,width,height,initialModeVictories,finalModeVictories,acceptedSkills,apexCalls,victories,deaths,pulseCount,totalAffected,peakEnemies,peakDraw,combatFrames,saveFailures,runtimeExceptions,bossSpawns,bossKills,captureRequested,captureWritten,reportContacts,reportSkillTotal;
 public double reportDamage,reportLost,reportSeconds;
 public float wallSeconds,resultWall,naturalHubWall;
 public string startupProfile,profile,output,sourceDirectory,sourceProfile,settingsPath;
 /// <summary>
 /// Most snapshots come in initial, final and reloaded versions as plain JSON strings, so comparing
 /// them is a string comparison and no re-parsing is needed.
 /// </summary>
 public string initialStateJson,finalStateJson,reloadedStateJson,finalProfileJson,reloadedProfileJson,initialChronicleJson,finalChronicleJson,reloadedChronicleJson,initialJournalValues,finalJournalValues,reloadedJournalValues,finalJournalJson,reloadedJournalJson,initialDigJson,finalDigJson,reloadedDigJson,initialTrail,finalTrail,reloadedTrail,initialOfflineOffer,finalOfflineOffer,failureStateJson,reportOutcome,reportJson;
 public List<Frost135Move> movement=new List<Frost135Move>();
 /// <summary>
 /// These list element types are declared further down the class. C# nested types may be used
 /// before their declaration.
 /// </summary>
 public List<Frost126Pulse> pulses=new List<Frost126Pulse>(); public List<Frost126Sample> frostSamples=new List<Frost126Sample>(); public List<Frost126Frozen> frozen=new List<Frost126Frozen>(); public List<Frost126Geometry> geometry=new List<Frost126Geometry>(); public List<Frost126Skill> reportSkills=new List<Frost126Skill>();
 public List<Frost126File> sources=new List<Frost126File>(),guardedSaves=new List<Frost126File>(); public List<Frost126Click> clicks=new List<Frost126Click>(); public List<Frost126Frame> frames=new List<Frost126Frame>(); public List<Frost126Action> actions=new List<Frost126Action>(); public List<string> notices=new List<string>(),events=new List<string>(),profileFiles=new List<string>(),newReceipts=new List<string>();
}
 /// <summary>
 /// One pulse: its centre and radius next to the player position and radius, and how many targets
 /// it counted and affected.
 /// </summary>
 [Serializable] sealed class Frost126Pulse { public int frame,count,affected; public float core,cx,cy,radius,px,py,playerRadius; }
 /// <summary>
 /// Nests three Frost136Zone records, so one sample can carry the current zone and the earlier zone
 /// readings, each with its own target list.
 /// </summary>
 [Serializable] sealed class Frost126Sample { public int frame,window,pulses,affected,total,enemies; public string phase,timing; public float core,seconds,x,y,cx,cy,radius; public bool armed,suspended,phaseChanged; public Frost136Zone currentZone,previousObservedZone,previousZoneAfterTransition; }
 /// <summary>
 /// Layout measurement of one text element. Actual size and preferred size sit side by side, so
 /// fits and inside can be checked against the numbers.
 /// </summary>
 [Serializable] sealed class Frost126Geometry { public string name,text; public float width,height,preferredWidth,preferredHeight,fontPixels; public bool inside,fits,scrollContent; }
 /// <summary>
 /// Per-skill tally for the report.
 /// </summary>
 [Serializable] sealed class Frost126Skill { public string id; public int count,acceptedActions; }
 /// <summary>
 /// One frozen enemy across observations: the freeze value before and after a pulse, how long it
 /// stayed still, and whether it recovered.
 /// </summary>
 [Serializable] sealed class Frost126Frozen { public string id,type; public int pulse,frame,observations; public float beforeFreeze,afterFreeze,x,y,stillSeconds,lastCore; public bool alive,ordinary,inside,recovered; }

 /// <summary>
 /// An immutable pairing of discovery data that yields one hint string. All fields are readonly and
 /// set only in the constructor.
 /// </summary>
 sealed class CampLesson195 {
 internal readonly CampDiscovery194 Primary;internal readonly CampDiscovery194 Alternate;internal readonly bool EarlyWeaponChoice;
 /// <summary>
 /// alternate defaults to null and earlyWeaponChoice to false, so a single-discovery lesson needs
 /// one argument.
 /// </summary>
 internal CampLesson195(CampDiscovery194 primary,CampDiscovery194 alternate=null,bool earlyWeaponChoice=false){Primary=primary;Alternate=alternate;EarlyWeaponChoice=earlyWeaponChoice;}
 /// <summary>
 /// Takes the first matching case: any Alternate (EarlyWeaponChoice picks between the two weapon
 /// texts); then Bestiary or HuntStyles; then the biome that CampDiscovery194.Biome returns for
 /// Primary.Feature, with fixed text for "amberSavanna" and the biome's description otherwise; then
 /// Node "zombieSpawn1" or any other Node; then the Feature switch; and finally Title. For example,
 /// Feature Allies with a null Node and a null biome gives the Allies text. Primary must not be
 /// null when Alternate is null.
 /// </summary>
 internal string Hint{get{if(Alternate!=null)return EarlyWeaponChoice?"Choose your first extra weapon. Defeat the second guardian to unlock the other.":"You can add a second weapon with coins from your hunt. Pick a name below to see its node. Hover there to compare cost and effect.";if(Primary.Feature==PortJourneyFeature.Bestiary)return "The Bestiary shows notes on creatures you've met. Use the Guardian tab to review bosses.";if(Primary.Feature==PortJourneyFeature.HuntStyles)return "Vertraute Fähigkeiten. Neue Bedingungen. Wähle deine nächste Jagd.";var biome=CampDiscovery194.Biome(Primary.Feature);if(biome=="amberSavanna")return "The savanna is open. Choose it under Regions, or follow the route there from stage 3.";if(biome!=null)return PortBiomes.Get(biome).description;if(Primary.Node=="zombieSpawn1")return "Meine Lockrufe ziehen mehr Featherclaws an. Kauf sie, wenn du mehr Gegner willst.";if(Primary.Node!=null)return "Hover over an upgrade to see its effect and cost.";if(Primary.Feature!=null)switch(Primary.Feature.Value){case PortJourneyFeature.Allies:return "Spend guardian tokens to recruit help. Companions join your next hunt.";case PortJourneyFeature.Chronicle:return "Deine gespeicherten Siege öffnen neue Spielweisen. Prestige erhält diese Entdeckungen.";case PortJourneyFeature.Classes:return "Choose a combat style. Your class opens its own weapon and abilities.";case PortJourneyFeature.Excavation:return "Probe the dig site before spending energy. Brush the finds and claim the completed fossil.";case PortJourneyFeature.EncounterEvents:return "Choose an optional event in camp. Watch for its signal during the hunt.";case PortJourneyFeature.Skills:return "Unlock abilities in camp. Trigger them during the hunt as their cooldowns finish.";case PortJourneyFeature.Prestige:return "The hunt starts over at stage one. Your Chronicle, materials and companions carry forward.";case PortJourneyFeature.FocusHunt112:return "Pick which weapons and companion to bring for one hunt.";case PortJourneyFeature.SavannaRest:return "Dach und Steinring kannst du in beliebiger Reihenfolge herrichten.";case PortJourneyFeature.FossilWorkshop:return "Turn the fossil pieces until they fit. A finished exhibit can be equipped.";case PortJourneyFeature.FieldTrials:return "Lies den Stoß. Weiche mit Bewegung seitlich aus seiner Bahn, überstehe ihn ohne Kontakt mit diesem Pachy und besiege ihn danach.";case PortJourneyFeature.AutoHunt:return "Set a camp hunt running with an ally. Stop it to collect its earnings.";}return Primary.Title;}}
 }
 /// <summary>
 /// Source-file record: original hash, hash of the copy, and archive name.
 /// </summary>
 [Serializable] sealed class Hunt124File { public string path; public string sha256; public string copySha256; public string archive; }
 [Serializable] sealed class Hunt124Click { public string name,firstHit,handler,beforeFamily,afterFamily; public int frame; public float x,y; public bool matched,navigation; }
 [Serializable] sealed class Hunt124Frame { public string file,screen,modal,mode; public int frame,stage,kills; public float wall,combatSeconds,health,apex; public bool combat,coreEnabled,appEnabled; }
 [Serializable] sealed class Hunt124Action { public string id; public int frame; public float wall,before,after; public bool accepted,target; }
 /// <summary>
 /// Report for one Stage25 hunt. It shares most field names with Frost126Proof, without the frost,
 /// movement and mouse fields.
 /// </summary>
 [Serializable] sealed class Hunt124Proof {
 public int version=124; public string route="hunt-report124-only"; public int width,height; public string profile,sourceDirectory,sourceProfile;
 public string initialStateJson,finalStateJson,reloadedStateJson,finalProfileJson,reloadedProfileJson,initialChronicleJson,finalChronicleJson,reloadedChronicleJson,initialJournalValues,finalJournalValues,reloadedJournalValues,finalJournalJson,reloadedJournalJson,initialDigJson,finalDigJson,reloadedDigJson,initialTrail,finalTrail,reloadedTrail,initialOfflineOffer,finalOfflineOffer,failureStateJson,reportOutcome,reportJson;
 /// <summary>
 /// Fixed policy text, serialized with each report.
 /// </summary>
 public string policy="Only the earned107 six-file family plus its two reports is a source. A new byte-identical GUID profile is used. Core.Update and App.Update own all native combat and service ticks. Native Notice, CombatEvent and Chronicle Changed callbacks are bound as in the application. Buttons use the first EventSystem raycast and ExecuteEvents. The position-aware bot uses only native keyboard movement, skills, targeting and naturally ready Apex. No physical keyboard claim, purchases, offline claims, combat/state/HP/spawn/timer/charge fixtures or reflected ticks. One standard Stage25 hunt only, solely to verify the new ephemeral measured report; not a repeated postgame unlock test. A real bossResult and its natural four-second VictoryReturn are required for a victory result-flow claim. Death/bounded exit remain honest outcomes. Native autosave remains enabled. Final explicit checkpoint and reload are named operations; navigation must not write profile-family bytes.";
 public string outcome="",error="",lastNotice="";
 public bool completed,goalReached,budgetLimited,death,copyMatched,earnedBaselineMatched,inputIsolated,enabledNativeUpdates,reportMatched,reportUiMatched,reportGoneAfterReload,resultSeen,naturalHub;
 public bool profileBeforeReloadMatches,profileAfterReloadMatches,journalReadyBeforeReload,journalReadyAfterReload,journalBytesReloadMatched,journalValuesReloadMatched,chronicleReloadMatched,earnedReloadMatched,digReloadMatched,trailReloadMatched,receiptMatched,modeBitMatched,stageBitsPreserved,sourceUnchanged,existingSavesUnchanged;
 /// <summary>
 /// navigationReadOnly starts true and stays true unless something sets it false. Every other flag
 /// starts false.
 /// </summary>
 public bool restored,objectsDestroyed,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,accessCacheRestored,journalNoticeRestored,pendingNoticeCacheRestored,onboardingRestored,coroutinesDrained,navigationReadOnly=true;
 public double reportDamage,reportLost,reportSeconds;
 public int reportContacts,reportSkillTotal,saveFailures,runtimeExceptions,combatFrames,acceptedSkills,apexCalls,victories,deaths,bossSpawns,bossKills,initialModeVictories,finalModeVictories,captureRequested,captureWritten;
 public float wallSeconds,resultWall,naturalHubWall,firstCombatTimer,lastCombatTimer;
 /// <summary>
 /// Geometry and skill lists use Hunt124 element types, so they are not interchangeable with the
 /// Frost126 lists of the same shape.
 /// </summary>
 public List<Hunt124Geometry> geometry=new List<Hunt124Geometry>();
 public List<Hunt124Skill> reportSkills=new List<Hunt124Skill>();
 public List<Hunt124File> sources=new List<Hunt124File>(),guardedSaves=new List<Hunt124File>();
 public List<Hunt124Click> clicks=new List<Hunt124Click>();public List<Hunt124Frame> frames=new List<Hunt124Frame>();public List<Hunt124Action> actions=new List<Hunt124Action>();public List<string> notices=new List<string>(),events=new List<string>(),profileFiles=new List<string>(),newReceipts=new List<string>();
}
 /// <summary>
 /// Same fields as Frost126Geometry.
 /// </summary>
 [Serializable] sealed class Hunt124Geometry { public string name,text; public float width,height,preferredWidth,preferredHeight,fontPixels; public bool inside,fits,scrollContent; }
 [Serializable] sealed class Hunt124Skill { public string id; public int count,acceptedActions; }

 /// <summary>
 /// A source name with its original hash and the hash of its copy. Matching the two shows the copy
 /// is byte-identical.
 /// </summary>
 [Serializable] sealed class Journal100Source { public string name; public string sha256,copiedSha256; }
 /// <summary>
 /// A guarded path with its SHA-256 text.
 /// </summary>
 [Serializable] sealed class Journal100Guard { public string path,sha256; }
 /// <summary>
 /// Summary of an earlier run: completion, restoration, whether the source was unchanged, and its
 /// profile.
 /// </summary>
 [Serializable] sealed class Journal100Prior { public bool completed,restored,sourceUnchanged; public string profile; }
 /// <summary>
 /// Layout check of one journal file. It records whether text and retry controls fit, with font
 /// pixels and preferred versus available height, so fit can be judged from the numbers.
 /// </summary>
 [Serializable] sealed class Journal100Layout { public string file,status,source,problem,header; public bool warning,inside,textFits,retryInside,notFalseEmpty; public float fontPixels,preferredHeight,availableHeight; public int records,catalog; }
 [Serializable] sealed partial class Journal100Proof {
  /// <summary>
  /// raycasts, controlledObservations and coreTicks are counters that start at zero, so a run
  /// without input or ticks still serializes explicit zeros.
  /// </summary>
  public int width,height,asyncRequested,asyncWritten,raycasts,controlledObservations,coreTicks,saveFailures;
  public string sourceDirectory,profile,originalJournalHash,futureJournalHash;
  /// <summary>
  /// The protected* and *NoWrite flags record conditions that must hold without the profile being
  /// written. Like the rest, they start false until they are set.
  /// </summary>
  public bool completed,inputIsolated,referenceLayoutReady,copyMatched,earnedBaselineMatched,sourceUnchanged,existingSavesUnchanged,noCombat,futureProtected,backupPreview,protectedOpenNoWrite,protectedRetryNoWrite,noDataProtected,manualRepairAccepted,atomicBackupMatched,reloadMatched,rawRecordsPreserved,profileStateUnchanged,objectsDestroyed;
  public bool restored,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,accessCacheRestored;
 }

}
}
