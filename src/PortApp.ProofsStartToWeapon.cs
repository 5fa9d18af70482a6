/*
 * Declares the nested result records that PortApp's proof runs fill in, plus one helper that
 * snapshots object references. The record classes hold no behaviour: each is a set of public
 * fields whose initializers fix the starting state. Lists are pre-allocated so callers can Add at
 * once, -1 marks a frame or index not yet seen, and some flags start true. Start170Refs is the
 * only type with logic: its constructor captures a PortState's reference fields and list contents,
 * and Matches later checks the same state against that capture, allowing exactly one appended
 * element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Proof { public System.Collections.Generic.List<PortApp.Start170ArenaReadiness> arenaReadiness = new System.Collections.Generic.List<PortApp.Start170ArenaReadiness>(); public int version = 170; public string route = "start-journey170-only"; public string error = ""; public string captureError = ""; public float budgetSeconds = 90f; public string outcome = ""; public string operation = ""; public string policy = "Truly fresh owned Journey through native Welcome Start Journey/BeginProfile(true); no imported source or direct Start API. Actual Brisato Arrived; two native free sword1to2to3 commits; normal intro2 acknowledgement/RequestCombat; exactly one Stage1 hunt max90wallseconds and five accepted finite Canvas targets with actual displacement. No keyboard/hold/manual ticks/HPcurrencyunlockpositionspawntimerchargeDeathWin fixtures, claims/skills/Auto/offline. Actual zero-card/result/campreturn equipment read-only/privateLoad+fourservices. Eleven transient locales each on actualWelcome+Arrival and live zero-click guidance; static phases exact read-only state/family, live phase same bound State/run/zero charges with natural Core updates; glyph/quad/fit/read-only receipts, noStorecommit/wholeUI/hardware/humanfairness claim. Full normal5/host/cache/input/service restore and partial-safe drain."; public int textGeometryVersion177 = 177; public string geometryContract177Sha256 = "723689793DFBF3833633F39B801EADFEFEFBCEFA67758FEBB213A635572B56B7"; public System.Collections.Generic.List<PortApp.Start170Locale> localeSamples = new System.Collections.Generic.List<PortApp.Start170Locale>(); public System.Collections.Generic.List<PortApp.Manual150Guard> normalGuards = new System.Collections.Generic.List<PortApp.Manual150Guard>(); public System.Collections.Generic.List<PortApp.Manual150Binding> bindings = new System.Collections.Generic.List<PortApp.Manual150Binding>(); public System.Collections.Generic.List<PortApp.Manual150File> ownedFiles = new System.Collections.Generic.List<PortApp.Manual150File>(); public string sourceScope = "NONE: truly fresh GUID family absent before native UI StartJourney."; public bool geometryMatched = true; public System.Collections.Generic.List<PortApp.Start170Readiness> readiness = new System.Collections.Generic.List<PortApp.Start170Readiness>(); public System.Collections.Generic.List<PortApp.Start170CombatObservation> combatObservations = new System.Collections.Generic.List<PortApp.Start170CombatObservation>(); public System.Collections.Generic.List<PortApp.Start170Pointer> pointers = new System.Collections.Generic.List<PortApp.Start170Pointer>(); public System.Collections.Generic.List<PortApp.Build160Transaction> transactions = new System.Collections.Generic.List<PortApp.Build160Transaction>(); public System.Collections.Generic.List<PortApp.Start170Hunt> hunts = new System.Collections.Generic.List<PortApp.Start170Hunt>(); public System.Collections.Generic.List<PortApp.Start170Frame> frames = new System.Collections.Generic.List<PortApp.Start170Frame>(); public System.Collections.Generic.List<string> notices = new System.Collections.Generic.List<string>(); public System.Collections.Generic.List<string> events = new System.Collections.Generic.List<string>(); public System.Collections.Generic.List<string> profileFiles = new System.Collections.Generic.List<string>(); public System.Collections.Generic.List<string> victoryReceipts = new System.Collections.Generic.List<string>(); }
        /// <summary>
        /// The constructor records which objects a PortState's public reference-type fields point
        /// to; value-type and string fields are skipped, so changes to numbers, flags or text never
        /// fail Matches. For fields holding an IList (lists and arrays), the element references are
        /// copied as well; other objects are compared by identity only, so edits inside them go
        /// unseen. Matches fails for another state instance, a reassigned field (a field null at
        /// capture must stay null), or a changed element at any captured index. The list that is
        /// the appended object may hold exactly one extra item: a list of 3 must then have 4, with
        /// items 0–2 unchanged and item 3 unchecked.
        /// </summary>
        private sealed class Start170Refs { private readonly PortState state; private readonly System.Reflection.FieldInfo[] fields; private readonly object[] refs; private readonly object[][] rows; public Start170Refs(PortState s) { state = s; fields = typeof(PortState).GetFields().Where((f) => !f.FieldType.IsValueType && f.FieldType != typeof(string)).ToArray(); refs = fields.Select((f) => f.GetValue(s)).ToArray(); rows = refs.Select((v) => { var a = v as System.Collections.IList; return a == null ? null : a.Cast<object>().ToArray(); }).ToArray(); } public bool Matches(PortState s, object appended) { if (!object.ReferenceEquals(s, state)) return false; for (int a = 0; a < fields.Length; a++) { object now = fields[a].GetValue(s); if (!object.ReferenceEquals(now, refs[a])) return false; if (rows[a] != null) { var current = (System.Collections.IList)now; if (current.Count != rows[a].Length + (object.ReferenceEquals(now, appended) ? 1 : 0) || rows[a].Where((row, j) => !object.ReferenceEquals(row, current[j])).Any()) return false; } } return true; } }
        /// <summary>
        /// One entry per weapon in TechniqueProof205.weapons. totalDamage, firstDamage and
        /// secondDamage are stored independently, and nothing here keeps them consistent with
        /// pellets or contacts. The bool fields are separate outcomes that whoever fills the record
        /// sets one by one.
        /// </summary>
        [Serializable] private sealed class TechniqueWitness205 { public string weapon; public string receiptText; public int pellets; public int contacts; public float totalDamage; public float firstDamage; public float secondDamage; public float turn; public bool bought; public bool raycast; public bool textFit; public bool receiptFit; public bool action; }
        /// <summary>
        /// Serializable result record; only version and error have non-default initial values, so a
        /// freshly created record shows zero counts and false flags until it is filled.
        /// </summary>
        [Serializable] private sealed class TechniqueProof205 {
            /// <summary>
            /// captures and written are kept as separate counts, so a gap between them, together
            /// with saveFailures, shows image requests that did not produce a file.
            /// </summary>
            public int version=205; public string error=""; public int pid; public int width; public int height; public int captures; public int written; public int saveFailures; public int exceptions;
            /// <summary>
            /// The path and hash strings start null, not empty, until assigned.
            /// </summary>
            public string output,profile,exe,exeSha,logFile; public bool completed, isolated, inputParked, drained,reloaded;
            /// <summary>
            /// Pre-allocated so witnesses can be added without a null check.
            /// </summary>
            public System.Collections.Generic.List<TechniqueWitness205> weapons=new System.Collections.Generic.List<TechniqueWitness205>();
            /// <summary>
            /// Six default image names in a fixed order, a tree frame followed by an action frame
            /// for each of sword, bow and dagger, so index 2k and 2k+1 belong to the same weapon.
            /// </summary>
            public string[] frames={ "205-sword-tree.png","205-sword-action.png","205-bow-tree.png","205-bow-action.png","205-dagger-tree.png","205-dagger-action.png" };
        }
        /// <summary>
        /// One timed sample along a route; actual and expected positions are kept alongside
        /// errorPixels, so the stored distance can be checked again from the two vectors.
        /// </summary>
        [Serializable] private sealed class RouteMoment { public float seconds; public float progress; public float distance; public float errorPixels; public Vector2 actual; public Vector2 expected; public bool visible; }
        /// <summary>
        /// monotonic and positionsMatch start true, so a sequence with no samples still reads as
        /// passing on both; reachedEnd starts false. samples and screenshots are separate lists
        /// with no link between their indexes.
        /// </summary>
        [Serializable] private sealed class RouteSequence { public string target; public string source; public float totalLength; public Vector2[] points; public List<RouteMoment> samples=new List<RouteMoment>(); public List<string> screenshots=new List<string>(); public bool monotonic=true; public bool positionsMatch=true; public bool reachedEnd; }
        /// <summary>
        /// roles and variants are fixed at four slots each, so they are counted by index 0–3; an
        /// index outside that range throws rather than growing the array. nativeSpawns starts true.
        /// </summary>
        [Serializable] private sealed class PopulationView { public string biome; public string screenshot; public int population; public int[] roles=new int[4]; public int[] variants=new int[4]; public bool nativeSpawns=true; public bool pteranodonRendered; public Rect firstPteranodonScreenRect; }
        /// <summary>
        /// purpose is a fixed descriptive string serialized with the results; it has no effect on
        /// the shown code.
        /// </summary>
        [Serializable] private sealed class TemporalProof { public bool nativePurchase; public string purpose = "Isolated native class purchase plus explicitly cosmetic route replay; 20-actor arranged readability views using native spawns and movement, not organic progression or a performance benchmark."; public bool restored; public List<RouteSequence> routes=new List<RouteSequence>(); public List<PopulationView> populations=new List<PopulationView>(); }
        /// <summary>
        /// Per-action trace record for the boss-animation proof.
        /// </summary>
        [Serializable] private sealed class Theriz94Trace {
            /// <summary>
            /// firstFrame and lastFrame start at -1 to mean no frame was recorded. coreMinDt starts
            /// at 1 and coreMaxDt at 0, so the first real delta lowers the minimum and raises the
            /// maximum; a trace with no ticks keeps 1 and 0.
            /// </summary>
            public string action,clock,zeroFile,threeFile; public int row,next,firstFrame=-1,lastFrame=-1,starts,coreTicks; public float coreDtSum,coreMinDt=1f,coreMaxDt,combatTimerStart,combatTimerEnd,maxObservedGapMs,maxFootError;
            /// <summary>
            /// clockMatches is the only flag that starts true; the rest begin false.
            /// </summary>
            public bool returned,interrupted,ambiguous,coreMoved,zeroCaptured,threeCaptured,passed,clockMatches=true;
            /// <summary>
            /// Working value kept between samples; NonSerialized leaves it out of the saved trace.
            /// </summary>
            [NonSerialized] public float previousAt;
            /// <summary>
            /// columns and sampleFrames are parallel only if filled together; nothing here enforces
            /// equal length.
            /// </summary>
            public List<int> columns=new List<int>(),sampleFrames=new List<int>();
        }
        /// <summary>
        /// Per-boss record; the native stat fields hold the values as read from the game, kept
        /// apart from the before/after health pairs.
        /// </summary>
        [Serializable] private sealed class Theriz94Boss {
            /// <summary>
            /// spawnFrame and killFrame default to 0, not -1, so a zero here cannot be told apart
            /// from a real frame 0 without the killed flag.
            /// </summary>
            public string id,name,biome,identity; public int hunt,stage,imageIndex,slot,spawnFrame,killFrame,defeatSignals;
            public float nativeHealth,nativeMaximumHealth,nativeSpeed,nativeRadius,nativeAuraRadius;
            /// <summary>
            /// Two before/after health pairs: one for the non-lethal hit and one for the kill,
            /// compared separately.
            /// </summary>
            public float hitHealthBefore,hitHealthAfter,killHealthBefore,killHealthAfter;
            public bool nativeStats,contact,nativeHpDrop,killed,result;
        }
        /// <summary>
        /// The @ only escapes the identifier; the field name is file, the same as the unescaped
        /// file field in Tutorial132Frame.
        /// </summary>
        [Serializable] private sealed class Theriz94Frame { public string @file,action,identity; public int frame,row,column,stage; public float coreTime,health,footError; public bool mirrored; }
        /// <summary>
        /// artTop, barBottom and gap are stored as three values; the record itself does not derive
        /// gap from the other two.
        /// </summary>
        [Serializable] private sealed class ThornCaption97Receipt { public string action,name; public int frame,row,column,barCandidates; public float artTop,barBottom,gap; }
        /// <summary>
        /// Top-level result for the boss-art run, holding counters, descriptive policy strings,
        /// pass flags and lists of sources, bosses, traces and frames.
        /// </summary>
        [Serializable] private sealed class Theriz94Proof {
            /// <summary>
            /// lastCoreFrame starts at -1 so that no frame has been marked as ticked yet; all other
            /// counters start at 0.
            /// </summary>
            public int version=1,width,height,lastCoreFrame=-1,authoredPngs,eventPngs,asyncRequested,asyncWritten,mirrorChecks,saveFailures,coreTicks,serviceTicks,nativeBossVictories,nativeBossDefeats;
            /// <summary>
            /// outcome starts as "aborted" and phase as "initial", so a record saved before the run
            /// finishes reports an aborted run at its first phase.
            /// </summary>
            public string outcome="aborted", phase="initial", sourceDirectory, copiedProfile, captureError="", error="";
            /// <summary>
            /// purpose, fixturePolicy and clockPolicy are fixed strings saved with the result;
            /// nothing in the shown code reads them.
            /// </summary>
            public string purpose="Boss-only Thorn Therizinosaurus art/event fixture. Exact seven-hash earned74 family copied byte-for-byte, all five services bound. Stage10/imageIndex9/BossSlot9 only; no Ally or Stage25/Apex alias. Twenty paired original/mirrored authored previews flush in two batches before measured combat. Eight actual event captures: native contact attack0/3, native HP-hit0/3, existing in-arena cosmetic defeat0/3, and native result-modal defeat0/3. Two explicit controlled Stage10 kill fixtures: first Core/Chronicle victory without App result subscription lets the existing production in-arena defeat render; second invokes the normal subscribed native result path. No dead boss reinsertion, invented event, hidden overlay, delayed result handler, funding, unlock or ownership fixture. This is not organic victory, normal-population readability, balance or physical-input acceptance.";
            public string fixturePolicy="Copied-State art isolation: native standard/Jungle Stage10 selection and native SpawnBoss invoked directly; native boss name/HP/speed/radius/aura recorded before boss placement or damage fixtures. Wave29Guard clears ordinary enemies/projectiles/effects/orbitals/towers/charmed actors, disables four ordinary spawn rates, sets boss countdown9999 and player body-invincibility100s, clears active combat buff; the existing owned combat Ally list is also cleared. Controlled player/boss positions, boss destinations and wander/contact timers establish one readable native attack; boss native HP/radius/speed are never reassigned. Direct native DamageEnemy(1,effects:false) supplies a real HP drop; direct lethal DamageEnemy(remainingHP+1,effects:false) is an explicit forced damage fixture, not an earned weapon kill. Native aura remains unchanged. Effects:false avoids extra damage labels by the existing native API; no normal renderer or asset is changed. Private combat clock, deadlines and animation ages are not set.";
            public string clockPolicy="App.Update and Core.Update disabled. Each active-combat measurement iteration first yields to the next Update, then exactly one CombatTick(min(actual Time.deltaTime,.1)) and one Chronicle/Journal/FieldTrail service pass; one shared frame-ID guard covers every hunt/trace/warmup. EndOfFrame then reads the actual rendered actor. Walk requires native movement and ordered0..3. Attack/hit require ordered0..3 and first actual idle/walk recovery. Existing in-arena/result defeat use their native Time.unscaledTime cosmetic lifetime after Core combat ends; no post-combat CombatTick is called. All sampled gaps from first0 through required recovery/final3 must be<=80ms and foot error<=8px. Async PNG requests never flush inside a measured trace; preview batches drain before combat, event batch drains after traces.";
            /// <summary>
            /// These and the next line's flags start false and each records one separate check.
            /// </summary>
            public bool inputIsolated,referenceLayoutReady,mapping,copyMatched,earnedBaselineMatched,previewBatchesFlushedBeforeCombat;
            public bool nativeStage10Identity,nativeStats,actualContact,actualHpDrop,actualWorldDefeat,actualResult,finalResultPose,nativeResultReturned,resultLifecycleDrained,firstWorldWithoutResult,sourceUnchanged,completed,objectsDestroyed,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,restored;
            /// <summary>
            /// postCombatTicksAbsent starts true. captionMinGap starts at 1e6 so any measured gap
            /// lowers it; if no caption sample is taken it stays at 1e6, and captionSamples stays
            /// 0.
            /// </summary>
            public bool postCombatTicksAbsent=true; public float captionMinGap=1e6f;
            /// <summary>
            /// caption97Enabled and caption97Passed are separate, so a run with the check disabled
            /// keeps Passed false; receipts and captionSamples grow only as samples are taken.
            /// </summary>
            public bool caption97Enabled,caption97Passed; public string caption97Policy="Optional central-position Thorn-only geometry check: actual rotated sprite rectangle corners and actual enabled180x12 health-background/full-fill rectangles in one source-coordinate parent. Full-health candidates must coincide; live native name must match. Require6 source-pixel clearance in the existing alive walk/contact/hit samples. No spawn-edge, cropped-body, other-boss or natural-population clearance claim."; public List<ThornCaption97Receipt> captionReceipts=new List<ThornCaption97Receipt>(); public int captionSamples;
            /// <summary>
            /// All lists are created empty so the run can append without null checks;
            /// ApexSourceReceipt is shared with Vent92Proof.
            /// </summary>
            public List<ApexSourceReceipt> sources=new List<ApexSourceReceipt>(); public List<string> previews=new List<string>(); public List<int> coreTickFrames=new List<int>(); public List<Theriz94Boss> bosses=new List<Theriz94Boss>(); public List<Theriz94Trace> traces=new List<Theriz94Trace>(); public List<Theriz94Frame> frames=new List<Theriz94Frame>();
        }
        /// <summary>
        /// One synthetic pointer action; matched and hits are stored apart from the target and
        /// first names, so a mismatch can be read back from the record.
        /// </summary>
        [Serializable] private sealed class Tutorial132Pointer { public string action; public string target; public string first; public string handler; public float x,y; public int hits,frame; public bool matched; }
        /// <summary>
        /// height and preferredHeight are both kept, so whether text overflowed can be checked
        /// again against the stored fits flag.
        /// </summary>
        [Serializable] private sealed class Tutorial132Geometry { public string name,text; public float width,height,preferredHeight,fontPixels; public bool inside,fits; }
        /// <summary>
        /// brisatoRow and brisatoColumn default to -1 to mean the sprite cell was never read in that
        /// frame.
        /// </summary>
        [Serializable] private sealed class Tutorial132Frame { public string file,phase,screen,modal; public int frame,sword,upgrades,intro,generation,runGeneration,purchaseCommits,kills; public int brisatoRow=-1,brisatoColumn=-1; public float health,coreSeconds,x,y; public bool combat,coreEnabled,appEnabled,newPurchase,runStarted,movementObserved; public List<Tutorial132Geometry> geometry=new List<Tutorial132Geometry>(); }
        /// <summary>
        /// Result record for the tutorial-practice run, with counts, JSON checkpoints and restore
        /// flags.
        /// </summary>
        [Serializable] private sealed class Tutorial132Proof {
            /// <summary>
            /// Every counter starts at 0; startMoves, afterClickMoves and finalMoves are separate
            /// tallies for three stages of the run.
            /// </summary>
            public int version=132, width,height,pointerActions,captureRequested,captureWritten,saveFailures,runtimeExceptions,nativeStarts,nativeExits,nativeVictories,nativeDeaths,bossSpawns,startMoves,afterClickMoves,finalMoves;
            /// <summary>
            /// route, error, captureError and outcome start empty, while startupProfile, output,
            /// profile, settingsPath and lastNotice start null. policy and sourceScope are fixed
            /// descriptions with no effect on the shown code.
            /// </summary>
            public string route="tutorial-practice132-only", error="", captureError="", startupProfile, outcome="", output, profile, settingsPath, lastNotice, policy="Normal StartJourney and five native services. Actual arrival/inspect-only UI, one native sword1Ã¢â€\u00A0â€™2 upgrade for0 and one counter, normal intro acknowledgment and RequestCombat/offered buff UI, one legal native combat-canvas pointer and observed Core.Update movement, explicit normal Exit and five-service reload. Core/App Update own all simulation/service clocks; no injected ticks or HP/currency/unlock/position/enemy/spawn/timer/charge/victory fixtures, offline claims or farming. Seven meaningful Unity frames, optional eighth only for an actually offered buff. First-raycast ExecuteEvents/native UI APIs are synthetic, not physical desktop input. No required victory or general durability/recovery claim.", sourceScope="Fresh native Journey/GUID profile; no imported earned family. Player requests no normal-save inventory/read. Root checks normal files and frozen source externally.";
            /// <summary>
            /// Start and target positions are stored as separate x/y floats, with movementDistance
            /// kept next to them.
            /// </summary>
            public float wallSeconds, startX,startY,moveTargetX,moveTargetY,movementDistance,firstCombatSeconds,lastCombatSeconds;
            /// <summary>
            /// geometryMatched is the only flag here that starts true; every other check or restore
            /// flag begins false.
            /// </summary>
            public bool completed, geometryMatched=true, earlyIsolation, startupUnused, settingsIsolated, inputIsolated, normalUpdates, freshNative, arrivalSeen, inspectReadOnly, inspectorUsable, purchaseCommitted, purchaseObserved, introCommitted, buffOffered, buffSelectionMatched, nativeStartMatched, actualMovement, confirmationSeen, normalExit, reloadSwordIntroMatched, profileCheckpointMatched, profileReloadMatched, journalCheckpointReady, journalReloadReady, fiveServicesReloadMatched, noForcedWin, noOfflineClaim, tweakNotRecruited, coroutinesDrained, restored, objectsDestroyed, stateRestored, originalStateUnchanged, servicesRestored, screenRestored, inputRestored, enabledRestored, savePathRestored, accessCacheRestored, journalNoticeRestored, pendingNoticeCacheRestored, onboardingRestored, tutorialStateRestored;
            /// <summary>
            /// All lists are pre-allocated; notices, events and profileFiles share one declaration
            /// and so are each created empty.
            /// </summary>
            public List<Tutorial132Pointer> pointers=new List<Tutorial132Pointer>(); public List<Tutorial132Frame> frames=new List<Tutorial132Frame>(); public List<string> notices=new List<string>(), events=new List<string>(), profileFiles=new List<string>();
            /// <summary>
            /// JSON and text snapshots taken at successive points (initial, before and after
            /// inspect, after buy, after acknowledgement, final, reloaded). Keeping them side by
            /// side lets final and reloaded values be compared, for example finalJournalHash
            /// against reloadedJournalHash.
            /// </summary>
            public string initialStateJson, beforeInspectJson, afterInspectJson, afterBuyJson, afterAckProfileJson, finalStateJson, reloadedStateJson, finalProfileJson, reloadedProfileJson, finalChronicle, finalJournal, finalDig, finalTrail, reloadedChronicle, reloadedJournal, reloadedDig, reloadedTrail, failureStateJson, initialFamily, afterInspectFamily, finalJournalHash, reloadedJournalHash, selectedBuff;
        }
        /// <summary>
        /// Per-capture record for the vent run; the @ only escapes the identifier, and the field is
        /// named file.
        /// </summary>
        [Serializable] private sealed class Vent92Frame { public string @file,phase,button; public int frame,stage,enemies,commands; public float core,health,maxHealth,x,y,seconds,charge; public bool inRange,canInteract; }
        /// <summary>
        /// One attempted action. token is a long and revision an int, both recorded as given;
        /// accepted, pending and duplicateRejected are independent flags.
        /// </summary>
        [Serializable] private sealed class Vent92Action { public string method,before,after; public int frame,revision; public long token; public float core,charge,x,y,health; public bool accepted,pending,duplicateRejected; }
        /// <summary>
        /// Result record for the vent run; lastCoreFrame starts at -1 so that no frame has been
        /// ticked yet.
        /// </summary>
        [Serializable] private sealed class Vent92Proof {
            /// <summary>
            /// raycasts, submits and desktopActions are set to 0 explicitly, which matches their
            /// default. hudInside and labelsSingleLine start true; every other flag starts false.
            /// captureError starts empty, while sourceDirectory and copiedProfile start null.
            /// </summary>
            public int version=1,width,height,lastCoreFrame=-1,asyncRequested,asyncWritten,saveFailures,coreTicks,serviceTicks,raycasts=0,submits=0,desktopActions=0,peakCommands; public string captureError="",sourceDirectory,copiedProfile,policy="Exact hash-pinned earned74 family, five profile services, native Glutkueste/Stage10/standard selections and two actual hunts. Ordinary spawns, enemy/player HP, weapons, allies, positions, cooldowns, funding and unlocks are never set by this probe. Accepted native keyboard movement reaches the fixed vent. Real bounded frame dt and normal AI continue through both timing choices. Synthetic Button Raycast/ExecuteEvents/Submit and DesktopAction invoke production handlers; no physical keys. Periodic Core autosave is disabled; native action/exit/checkpoint saves remain. Deterministic contact/threshold edge fixtures are a separate Core self-test; these images alone do not prove protection absorbed a hit, human fairness, balance, natural late progression or smooth motion."; public bool hudInside=true,labelsSingleLine=true,completed,inputIsolated,referenceLayoutReady,copyMatched,earnedBaselineMatched,sourceUnchanged,selectedByUi,earlyProtected,fullProtected,spent,exitCleared,staleRejected,checkpointSaved,reloadMatched,restored,stateRestored,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,objectsDestroyed; public float coreSeconds,wallSeconds,earlySeconds,fullSeconds;
            /// <summary>
            /// captures and actions are separate lists; a capture and an action are linked only
            /// through matching frame values.
            /// </summary>
            public List<ApexSourceReceipt> sources=new List<ApexSourceReceipt>(); public List<string> pointerReceipts=new List<string>(); public List<Vent92Frame> captures=new List<Vent92Frame>(); public List<Vent92Action> actions=new List<Vent92Action>();
        }
        /// <summary>
        /// Per-weapon witness; the float and int fields default to 0 and the bools to false, so an
        /// unfilled weapon entry reads as no hits and no observed phases.
        /// </summary>
        [Serializable] private sealed class WeaponWitness193 { public string id,special,prop,firstShotId; public bool windup,release,recovery,struckByThisProjectile,explosion,effectExpected,visualConverged; public float hit,facing,drawX,releaseX,recoveryX,angleAtRelease,originDistance,projectileSpeed,visualDeparture,shotDamage204; public int releaseBody,firstVolley,hits,laterHits; }
        /// <summary>
        /// Result record for the weapon run; unlike TechniqueProof205, frames has no initializer.
        /// </summary>
        [Serializable] private sealed class WeaponProof193 {
            /// <summary>
            /// Counters start at 0; the path and hash strings start null except error, which starts
            /// empty.
            /// </summary>
            public int version=193, pid,width,height,captures,written,saveFailures,exceptions,mixedVolleys,naturalStarts,realExits; public string error="", output, profile, exe, exeSha, logFile;
            /// <summary>
            /// The flags start false; drawnImpacts204 and walkFrames204 are counts kept next to
            /// their matching flags.
            /// </summary>
            public bool completed,isolated,inputParked,drained,ready204,icons204,origins204,impacts204,noOrbit204,walk204; public int drawnImpacts204,walkFrames204;
            /// <summary>
            /// weapons and mixedReleases are created empty.
            /// </summary>
            public List<WeaponWitness193> weapons=new List<WeaponWitness193>(); public List<string> mixedReleases=new List<string>();
            /// <summary>
            /// No initializer, so frames stays null until a caller assigns an array.
            /// </summary>
            public string[] frames;
        }
    }
}
