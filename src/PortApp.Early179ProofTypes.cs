/*
 * Defines the serializable records that hold proof results as public fields: feedback frames and
 * load timings, display samples and clicks, source inputs, pointer actions, hunts, purchases,
 * locale checks and screen frames. Most list fields are created inline, so a new instance starts
 * with empty lists rather than null. Two reflection helpers take snapshots. Early179Refs records
 * every public reference-typed field of one PortState, plus the items of any list among them, and
 * later checks that nothing was swapped or edited. Early179TreeCache copies selected non-public
 * PortApp fields, including dictionary entries and list items, and can either put them back or
 * compare against them. Each helper must be built before the work it checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class CombatFeedbackProof
        {
            /// <summary>
            /// Fixed descriptive text that is stored and serialized with every instance; nothing in
            /// this class writes to it.
            /// </summary>
            public string purpose="Isolated presentation fixtures: authored positions/HP/unlocks/populations and native DamageEnemy/accepted skill calls. No natural Journey, physical-input, isolated GPU or complete-motion claim. Active-trial diagnostic is a separate report.";
            /// <summary>
            /// Starts empty rather than null, so a serialized report always holds a string even
            /// when no capture failed.
            /// </summary>
            public string captureError="";
            /// <summary>
            /// Created inline so entries can be added at once without a null check.
            /// </summary>
            public List<FeedbackFrame> frames=new List<FeedbackFrame>();
            public List<FeedbackLoad> loads=new List<FeedbackLoad>();
            public List<string> captures=new List<string>();
        }
        /// <summary>
        /// Timing summary for one synthetic population. The warmup and samples counts default to 30
        /// and 120 and are serialized next to the measured median, p95 and max.
        /// </summary>
        [Serializable]
        sealed class FeedbackLoad{public int population,startPopulation,endPopulation,peakCommands;public float medianMs,p95Ms,maxMs;public string meaning="Paced render-frame timing, other programs not isolated; synthetic normal-cap population, not GPU/60FPS acceptance.";public int warmup=30;public int samples=120;}
        /// <summary>
        /// One labeled observation with its age and counts of commands, active effects, suppressed
        /// items and dropped items.
        /// </summary>
        [Serializable]
        sealed class FeedbackFrame{public string label,screenshot;public float ageSeconds;public int population,commands,contactCommands,recoveryCommands,activeContacts,activeRecoveries,activeBeams,suppressed,dropped;}
        /// <summary>
        /// Pairs a file path with the text of its SHA-256 digest, so the file can be compared with
        /// a later hash.
        /// </summary>
        [Serializable]
        sealed class Display119File{public string path;public string sha256;}
        /// <summary>
        /// One display observation with its frame number, size and timing. The problem field holds
        /// text describing a failed check.
        /// </summary>
        [Serializable]
        sealed class Display119Sample{public string name,phase,mode,preset,storeHash,problem;public int frame,width,height;public float wall,seconds;public long token;public bool geometry;}
        /// <summary>
        /// Captured layout of one named control: its rectangle, its preferred and local heights,
        /// and whether its numbers were finite.
        /// </summary>
        [Serializable]
        sealed class Display119Control{public string capture,name,text;public float x,y,width,height,preferredHeight,localHeight;public bool finite;}
        /// <summary>
        /// Links a named click to the object first hit and the handler found, with a flag saying
        /// whether they matched.
        /// </summary>
        [Serializable]
        sealed class Display119Click{public string name,firstHit,handler;public int frame;public bool matched;}
        /// <summary>
        /// Aggregated result of the version 119 display run, combining counters, saved JSON states,
        /// pass flags and detail lists.
        /// </summary>
        [Serializable]
        sealed class Display119Proof{
            public int initialWidth,initialHeight,captureRequested,captureWritten,runtimeExceptions,saveFailures;
            public string settingsPath,confirmedJson,protectedJson,initialStateJson,finalStateJson;
            public bool completed,launchProtected,ownPath,missingNoWrite,previewNoWrite,cancelRestored,pointerFence,helpGuarded;
            public bool borderlessEntered,borderlessGeometry,borderlessReturned,confirmed,reloaded,timeoutRestored,focusRestored;
            public bool protectedFeedback,settingsRecoveredFixture,displayRestored,stateUnchanged,servicesUnchanged,inputRestored,enabledRestored,screenRestored,normalFilesUnchanged,capturesDrained,restored;
            public float wallSeconds,timeoutWall;
            /// <summary>
            /// Version and route are fixed defaults that identify which run wrote a serialized
            /// proof.
            /// </summary>
            public int version=119;public string route="display119-only";
            /// <summary>
            /// Error starts empty; the policy string is fixed text carried into the output
            /// unchanged.
            /// </summary>
            public string error="", policy="Native Unity display/menu test on Welcome only. Actual SetResolution/frame observations/first pointer hits and real15s preview timeout. Core/App.Update disabled; same display tick uses real realtime each frame. No gameplay/profile/Chronicle action. Future settings and focus callback are explicit isolated QA fixtures, not a physical AltTab or recovery claim. Existing normal files are read/hash guarded. No normal settings override.";
            /// <summary>
            /// Detail lists are created inline, so a proof with no observations serializes as empty
            /// lists.
            /// </summary>
            public List<Display119Control> controls=new List<Display119Control>();
            public List<Display119File> normalFiles=new List<Display119File>();
            public List<Display119Sample> samples=new List<Display119Sample>();
            public List<Display119Click> clicks=new List<Display119Click>();
            public List<string> captures=new List<string>();}
        [Serializable]
        sealed class Early179Input{public string path,sha256,copySha256,copyTo;}
        [Serializable]
        sealed class Early179Manifest{public string scope;public int version,protectedInputs,familyFiles;public string sourceDirectory,sourceProfile;public List<Early179Input> files;}
        [Serializable]
        sealed class Early179Independent{public bool safeToClose,completed,goalReached;public string proofSha256;}
        [Serializable]
        sealed class Early179Offer{public float seconds;public int kills;public double coins,xp,crystals,dark,runes,souls,divine;}
        [Serializable]
        sealed class Early179Pointer{public string action,firstHit,handler;public int frame,hunt,beforeClicks,afterClicks,observedFrame;public float core,x,y,targetX,targetY,storedX,storedY,observedX,observedY,distance;public bool matched,movement,accepted,actualMove,bossSpawned;}
        [Serializable]
        sealed class Early179CombatObservation{public int frame,level,clicks,kills;public float wall,core,health,maxHealth;public double coins,xp;public bool boss;}
        [Serializable]
        sealed class Early179Readiness{public string action,phase,firstHit,handler;public int startFrame,endFrame,observations,nativeStarts,nativeVictories,nativeDeaths,nativeExits,settlements;public float elapsed,minimumAlpha;public bool active,buttonInteractable,groupsReady,firstHitMatched,ready,abortedNaturalEnd;}
        [Serializable]
        sealed class Early179Hunt{
            public int index,stage,startClicks,endClicks,kills,starts,bossSpawns,bossKills,nativeStartFrame,nativeStartClicks,nativeStartCapacity;
            public float nativeStartHealth,nativeStartCore;public string nativeStartRam;
            public float startWall,endWall,startCore,endCore,health;
            public double coinsBefore,coinsAfter,combatCoins;public string receipt;
            /// <summary>
            /// Outcome starts empty rather than null.
            /// </summary>
            public bool settled,resultSeen,naturalHub;public string outcome="";}
        [Serializable]
        sealed class Early179Frame{
            /// <summary>
            /// The @ only escapes the identifier; the field's name is file.
            /// </summary>
            public string @file,language,screen,modal,sha256,archiveFile;public long bytes;
            public bool exists,written,completedArtifact,writerConfirmed;
            public int frame,width,height,hunt,stage,clicks,capacity,kills,sword,liveBosses,liveOrdinary;public bool bossSpawned;
            public float core,health,x,y;public double coins;public bool combat,coreEnabled,appEnabled;
            /// <summary>
            /// Error strings start empty, so an empty value means that stage reported nothing.
            /// </summary>
            public string readError="",validationError="",archiveError="";
            /// <summary>
            /// Geometry entries for the frame, created empty.
            /// </summary>
            public List<Tutorial132Geometry> geometry=new List<Tutorial132Geometry>();}
        [Serializable]
        sealed class Early179Prior{public int version,claimCalls,duplicateCalls,purchaseCalls,entryCalls,privateLoads,nativeStarts,nativeDeaths,nativeVictories;public bool completed,restored,objectsDestroyed,sourceUnchanged,fiveServicesReloadMatched,claimMatched,duplicateRefused,zeroCombat;public string finalStateJson,reloadedStateJson,profileSha256;}
        [Serializable]
        sealed class Early179Locale{public string code,beforeState,afterState,beforeFamily,afterFamily,freeSource,healthSource;public int frame,generation;public bool stateSame,filesSame,sidecarsSame,bound,passed;public List<Replay165Label> labels=new List<Replay165Label>();}
        [Serializable]
        sealed class Early179Purchase{
            public string id,invocation,beforeState,afterState,profileHash,beforePrimary,beforeBackup,afterPrimary,afterBackup,beforePrimarySha256,beforeBackupSha256,afterPrimarySha256,afterBackupSha256;
            public int beforeLevel,afterLevel,beforeCounter,afterCounter;public double cost,coinsBefore,coinsAfter;
            /// <summary>
            /// Kind defaults to purchase; other values must be set explicitly.
            /// </summary>
            public bool eligible,nativeReturnKnown,committed,refsMatched;public string kind="purchase";}
        [Serializable]
        sealed class Early179Navigation{public string target,beforeState,afterState,beforeFamily,afterFamily;public bool readOnly;}
        [Serializable]
        sealed class Early179ArenaObservation{public int frame,remaining,capacity;public float elapsed,core,viewWidth,viewHeight,contentWidth,contentHeight,bufferWidth,bufferHeight,minimumAlpha;public string firstHit,handler;public bool contextReady,geometryReady,groupsReady,inputReady,firstHitMatched,ready;}
        [Serializable]
        sealed class Early179ArenaReadiness{public float targetX,targetY,elapsed;public int startFrame,endFrame,plannedClicks,plannedMoves,nativeStartFrame;public bool ready,dispatched,naturalEnd,budgetBoundary;public string endReason="";public List<Early179ArenaObservation> samples=new List<Early179ArenaObservation>();}
        [Serializable]
        sealed class Early179Proof{
            public bool rewardNavigation182,followup184,upgradeClaim184,duplicateRefused184,movementUpgrade184,health187,healthRouteReload187,rewards188,rewardNavigation188,claim188,duplicateRefused188,rewardReload188;
            public int entryCalls,privateLoads,freePurchases,paidPurchases;
            public string initialLanguage,finalLanguage,initialStoreLanguage,finalStoreLanguage,entryStateJson,entryLoadedStateJson,freeCaption,masteredCaption,sourceClaimRows,initialJournalHash,purchasedCoinText,inspectBeforeState,inspectAfterState,inspectBeforeFamily,inspectAfterFamily;
            public bool catalogMatched,sourceProven,sourceBackupPreClaimMatched,entryPrivateLoadMatched,initialInspectReadOnly,freeCaptionSeen,masteredCaptionSeen,healthNavigationReadOnly,unaffordableNextSeen,purchasesMatched,noNewClaims,localeReadOnly,languageRestored,storeUnchanged,treeCacheRestored,desktopSuppressionRestored,viewObjectsDestroyed,setupParked,finalUpdatesParked,coinCounterSettled;
            public long processStartUtcTicks;
            public int pid,captureReadbacks,captureWorkers,captureQueue;
            public string profileSha256,diskStateJson,exe,exeSha256,commandLine,logFile,displayPath,languagePath,normalGuardsPath,normalGuardsSha256,normalGuardsFinalSha256;
            public bool readyForClose,capturesDrained,captureSucceeded,writerPathReceiptsAvailable,normalGuardsChecked,normalGuardsUnchanged,fiveServicesOwned,initialSourceDeltaWhitelisted;
            public float preCombatToolDamage;
            public int width,height,nativeStarts,nativeExits,nativeVictories,nativeDeaths,bossSpawns,bossKills,saveFailures,runtimeExceptions,captureRequested,captureWritten,zeroCostPurchases,settlements,offlineClaims,skillCalls,purchaseCalls,claimCalls,autoCalls;
            public float wallSeconds;
            public string output,startupProfile,profile,settingsPath,lastNotice,failureStateJson,failureStatsJson,initialStateJson,finalStateJson,reloadedStateJson,finalProfileJson,reloadedProfileJson,finalChronicle,reloadedChronicle,finalJournal,reloadedJournal,finalJournalHash,reloadedJournalHash,finalDig,reloadedDig,finalTrail,reloadedTrail,finalProfileHash,reloadedProfileHash,finalChronicleHash,reloadedChronicleHash;
            public bool beginWitnessMatched,sourcePrimaryMatched,sourceBackupEquivalent,outcomeMatched,reachedVictory,sourceJournalPrefixPreserved;
            public string sourceJournal,sourceStateJson,sourceBackupStateJson,sourceNormalRows,sourceWeaponRows;
            public bool copyMatched,sourceBaselineMatched,sourceUnchanged,noHealingFixture,normalWelcomeResumeUiProven,nativeStartJourneyAccepted,nativeWin,nativeDeath,boundedExit,offlineOfferPreserved;
            public string sourceManifest,sourceManifestSha256,manifestCopySha256,sourceProfile,sourceDirectory,initialOfflineOffer,finalOfflineOffer,reloadedOfflineOffer,preCombatStateJson;
            public float preCombatHealth,preCombatMaxHealth,preCombatAttackSpeed;
            public double totalSpent,preCombatCoins;
            public bool completed,integrityComplete,goalReached,budgetLimited,earlyIsolation,startupUnused,settingsIsolated,inputIsolated,normalUpdates,finiteClicksMatched,victoryReceiptMatched,noPostWinHunt,normalExit,journalCheckpointReady,journalReloadReady,profileCheckpointMatched,profileReloadMatched,fiveServicesReloadMatched,existingSavesUnchanged,coroutinesDrained,restored,objectsDestroyed,stateRestored,originalStateUnchanged,servicesRestored,screenRestored,inputRestored,enabledRestored,savePathRestored,accessCacheRestored,journalNoticeRestored,pendingNoticeCacheRestored,onboardingRestored,tutorialStateRestored,frostStateRestored,reportStateRestored;
            public List<string> rewardLocales182=new List<string>();
            public List<Early179Locale> rewardLocales188=new List<Early179Locale>();
            public List<Early179Locale> healthLocales187=new List<Early179Locale>();
            public List<string> transactionStates184=new List<string>();
            public List<string> capacityLocales184=new List<string>();
            public List<Early179Locale> localeSamples=new List<Early179Locale>();
            public List<Early179Navigation> navigation=new List<Early179Navigation>();
            public List<Early179ArenaReadiness> arenaReadiness=new List<Early179ArenaReadiness>();
            public List<Manual150Guard> normalGuards=new List<Manual150Guard>();
            public List<Manual150Binding> bindings=new List<Manual150Binding>();
            public List<Manual150File> ownedFiles=new List<Manual150File>();
            /// <summary>
            /// Version, a 65-second budget and the route are defaults that every new proof carries.
            /// </summary>
            public int version=179;public float budgetSeconds=65f;public string route="early-build179-only";
            public string error="",captureError="",outcome="",operation="";
            /// <summary>
            /// Fixed policy text serialized as written; nothing in this class reads or changes it.
            /// </summary>
            public string policy="Exact earned178900 six inputs/four byte-identical initial family imports; requiredPrimary220/kill10count1, originalBackup120/count0 intentionallynotEquivalent. One native StartJourney timestamp/pending-offer-only entry explicitly bypassesWelcome/offline modal,0offlineclaims; actual privateLoad+fourservices before intro2Inactive/run0 Hub. Actual sword3treeStateFREE plusHealthlink/11strict2label passive locales read-only fullState/ref/family/sidecars,noStorecommit. Normal sword right-click opensInspectorreadonly;7originalfreeInspector sword3to10 buys, MASTEREDnotFREE;2nativehealth-link Inspector buys attackSpeed50/maxHealth1 50:220to170to120/buys2to11/tool200/AS1.1/max150/curHP0/cap5. Each9commit completeexpectedState/ref/Primary/Backupbeforepayload bytearchives. Thirdnativehealthlink maxHealth2cost200unaffordable readonly,noBuy. One65wallsecond nativeStage1 hunt; actualBegin150HP5clicktimer0, normalAppCore/services/AI/spawns/results, max5acceptedfiniteCanvasdestinations/reserve1untilactualboss andrealdisplacement. Position-awarebot/syntheticEventSystem disclosed,nohumanfairness/FPS/victorypromise. No keyboard/hold/MovePlayer/reflectedticks/skills/Auto/offline/field/focus/events/HPcurrencyunlockpositionspawntimerchargewinfixtures/otherclaims. Actualdeath/authenticbossvictory/boundednativeExit distinct; normalReturn/VictoryReturn then native checkpoints,park onlyafterend/private5reload exactStateDiskJournalprefix/keepkill10claim1. Sixnativeasynccaptures900or720 independentcopies, source6/normal5 andfullhostcache/input/Frost/report/view restore/partial-safe drain. Activity180/cleanup210,no secondhunt/farm.";
            public string sourceScope="Only frozen sequential178900 Primary220/claimedkill10 and actual preclaimBackup120/noReceipt, JournalP/B and two178reports:6inputs,4initialcopies. SourceBackupEquivalent=false diagnostic; never fallback/mix720/168/107. New Chronicle only actual native victory.";
            /// <summary>
            /// These flags start true, so a proof reports true unless other code sets them false.
            /// </summary>
            public bool primaryBaselineRequired=true;
            public bool entryBypassesOfflineModal=true;
            public List<Early179Input> sources=new List<Early179Input>();
            /// <summary>
            /// Starts true and stays true unless a geometry mismatch is recorded elsewhere.
            /// </summary>
            public bool geometryMatched=true;
            public List<Early179Readiness> readiness=new List<Early179Readiness>();
            public List<Early179CombatObservation> combatObservations=new List<Early179CombatObservation>();
            public List<Early179Pointer> pointers=new List<Early179Pointer>();
            public List<Early179Purchase> transactions=new List<Early179Purchase>();
            public List<Early179Hunt> hunts=new List<Early179Hunt>();
            public List<Early179Frame> frames=new List<Early179Frame>();
            public List<string> notices=new List<string>();
            public List<string> events=new List<string>();
            public List<string> profileFiles=new List<string>();
            public List<string> victoryReceipts=new List<string>();}

        /// <summary>
        /// Snapshot of one PortState, used to check that its reference fields and list contents are
        /// unchanged.
        /// </summary>
        sealed class Early179Refs
        {
            /// <summary>
            /// The exact instance captured; Matches rejects any other instance.
            /// </summary>
            readonly PortState state;
            readonly FieldInfo[] fields;
            readonly object[] refs;
            /// <summary>
            /// For each field whose value is an IList, an item array copied at construction; for
            /// any other field, null.
            /// </summary>
            readonly object[][] rows;

            public Early179Refs(PortState s)
            {
                state=s;
                // GetFields without flags returns public fields. Value types and strings are
                // dropped, so only reference-typed members are tracked.
                fields=typeof(PortState).GetFields().Where(f=>!f.FieldType.IsValueType&&f.FieldType!=typeof(string)).ToArray();
                // Stores the objects themselves, not copies, so Matches can test identity.
                refs=fields.Select(f=>f.GetValue(s)).ToArray();
                // Arrays also implement IList, so array fields get item snapshots too.
                rows=refs.Select(v=>v is IList list?list.Cast<object>().ToArray():null).ToArray();
            }

            /// <summary>
            /// Returns true when s is the captured instance and each tracked field still holds the
            /// same object with the same items. The list passed as appended may have gained exactly
            /// one item.
            /// </summary>
            public bool Matches(PortState s,object appended)
            {
                if(!ReferenceEquals(s,state))return false;
                for(int i=0;i<fields.Length;i++)
                {
                    object current=fields[i].GetValue(s);
                    // The != here compares object references, so putting in a new but equal
                    // collection fails the check.
                    if(current!=refs[i])return false;
                    if(rows[i]==null)continue;
                    IList list=(IList)current;
                    // Example: with a snapshot of 3 items, when current is appended the list must
                    // hold exactly 4; in any other list it must still hold 3.
                    int expected=rows[i].Length+(current==appended?1:0);
                    // Each snapshot item is compared by reference at the same index. The extra
                    // last item in the appended list is not inspected.
                    if(list.Count!=expected||rows[i].Where((row,j)=>row!=list[j]).Any())return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Takes a snapshot of selected private and other non-public PortApp fields, so they can be
        /// put back or compared later.
        /// </summary>
        sealed class Early179TreeCache
        {
            readonly FieldInfo[] fields;
            readonly object[] values;
            readonly Dictionary<FieldInfo,object[]> lists=new Dictionary<FieldInfo,object[]>();
            readonly Dictionary<FieldInfo,List<DictionaryEntry>> maps=new Dictionary<FieldInfo,List<DictionaryEntry>>();

            /// <summary>
            /// Selects fields whose names start with one of five prefixes, ignoring case, or that
            /// match one of three exact names, where case counts.
            /// </summary>
            static bool Cache(FieldInfo field)
            {
                string name=field.Name;
                return name.StartsWith("tree",StringComparison.OrdinalIgnoreCase)||name.StartsWith("inspector",StringComparison.OrdinalIgnoreCase)||name.StartsWith("inspected",StringComparison.OrdinalIgnoreCase)||name.StartsWith("pinned",StringComparison.OrdinalIgnoreCase)||name.StartsWith("explorer",StringComparison.OrdinalIgnoreCase)||name=="nextExplorerRefresh"||name=="nodeButtons"||name=="combatSkillButtons";
            }

            public Early179TreeCache(PortApp app)
            {
                // Instance fields that are not public, filtered by Cache; public and static fields
                // are left out.
                fields=typeof(PortApp).GetFields(BindingFlags.Instance|BindingFlags.NonPublic).Where(Cache).ToArray();
                values=fields.Select(f=>f.GetValue(app)).ToArray();
                for(int i=0;i<fields.Length;i++)
                {
                    // The dictionary test runs first, so a value that is both an IDictionary and
                    // an IList is stored as a dictionary.
                    if(values[i] is IDictionary map)
                    {
                        var entries=new List<DictionaryEntry>();
                        foreach(DictionaryEntry entry in map)entries.Add(entry);
                        maps[fields[i]]=entries;
                    }
                    else if(values[i] is IList list)lists[fields[i]]=list.Cast<object>().ToArray();
                }
            }

            /// <summary>
            /// Assigns each captured value back and then refills the container now in the field
            /// with its captured contents. Readonly fields keep their object, and only its contents
            /// are refilled.
            /// </summary>
            public void Restore(PortApp app)
            {
                for(int i=0;i<fields.Length;i++)
                {
                    FieldInfo field=fields[i];
                    // IsInitOnly marks readonly fields, which are skipped because writing them
                    // through reflection is not allowed.
                    if(!field.IsInitOnly)field.SetValue(app,values[i]);
                    if(maps.TryGetValue(field,out List<DictionaryEntry> entries))
                    {
                        IDictionary map=(IDictionary)field.GetValue(app);
                        // Clear comes before Add, so entries added since the snapshot are dropped
                        // and the captured keys can be added without duplicates.
                        map.Clear();
                        foreach(DictionaryEntry entry in entries)map.Add(entry.Key,entry.Value);
                    }
                    else if(lists.TryGetValue(field,out object[] items))
                    {
                        IList list=(IList)field.GetValue(app);
                        // Add is not supported on fixed-size lists such as arrays, so their items
                        // are left as they are; only the field reference was restored.
                        if(list.IsFixedSize)continue;
                        list.Clear();
                        foreach(object item in items)list.Add(item);
                    }
                }
            }

            /// <summary>
            /// Returns false at the first difference. Value types and strings are compared by
            /// value, and other types by reference, and then dictionary or list contents are
            /// checked.
            /// </summary>
            public bool Matches(PortApp app)
            {
                for(int i=0;i<fields.Length;i++)
                {
                    FieldInfo field=fields[i];
                    object current=field.GetValue(app);
                    if(field.FieldType.IsValueType||field.FieldType==typeof(string)){if(!Equals(current,values[i]))return false;}
                    else if(current!=values[i])return false;
                    if(maps.TryGetValue(field,out List<DictionaryEntry> entries))
                    {
                        IDictionary map=(IDictionary)current;
                        // Both count and content are required: each captured key must be present
                        // with an Equals-equal value.
                        if(map.Count!=entries.Count||entries.Any(e=>!map.Contains(e.Key)||!Equals(map[e.Key],e.Value)))return false;
                    }
                    else if(lists.TryGetValue(field,out object[] items)&&!((IList)current).Cast<object>().SequenceEqual(items))return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Same shape as Early179Input, holding a path, two digests and a copy destination.
        /// </summary>
        [Serializable]
        sealed class Hunt164Input{public string path,sha256,copySha256,copyTo;}
        /// <summary>
        /// Like Early179Manifest, files has no initializer, so it is null on a newly constructed
        /// instance.
        /// </summary>
        [Serializable]
        sealed class Hunt164Manifest{public string scope;public int version,protectedInputs,familyFiles;public string sourceDirectory,sourceProfile;public List<Hunt164Input> files;}
        /// <summary>
        /// Same summary flags and proof digest as Early179Independent.
        /// </summary>
        [Serializable]
        sealed class Hunt164Independent{public bool safeToClose,completed,goalReached;public string proofSha256;}
        [Serializable]
        private sealed partial class Hunt164Offer{public float seconds;public int kills;public double coins,xp,crystals,dark,runes,souls,divine;}
    }
}
