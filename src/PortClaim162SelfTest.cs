/*
 * Tests PortGame's achievement claiming in three settings: a real save failure, a run of normal
 * payouts, and invalid requests. All results go into one JSON report. Run checks the declared
 * inventories and reward ids, then passes each scenario to RunCase. RunCase builds a Fixture (a
 * disabled PortGame on a throwaway GameObject with a fresh profile), runs the scenario, and
 * destroys the object. Fixture.Snap archives state JSON and the primary, .bak and .tmp bytes after
 * notable steps. Final tallies and source hash rechecks run in a finally block, so the report is
 * written even when something throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
namespace AlbeTec{public static class PortClaim162SelfTest{private const string ManifestHash="1ACF5091B2F4940C4D5D5DEA1010563E07A11C775CE387305E2C9FA7B7994EDC";
/// <summary>
/// Run compares a sorted copy with the caller's observedWrites. When the caller passes null, this
/// list is compared with itself, so the match is trivially true and sourceInventoryChecked records
/// false.
/// </summary>
public static readonly string[] WriteFields=new[]{"coins","bossTokens","crystalShards","darkEssence","ancientRunes","prestigePoints","divineOrbs","achievementStats.claimedCount"};
/// <summary>
/// Compared the same way as WriteFields; with a single entry, ordering cannot affect the match.
/// </summary>
public static readonly string[] RowFields=new[]{"claimedAchievements"};
/// <summary>
/// Must equal the PortCatalog.Achievements ids in this exact order, or Run throws before any case
/// runs. The all19 case claims them in this order, and ExpectedReward must know each one.
/// </summary>
readonly static string[] RewardIds=new[]{"kill_10","kill_50","kill_250","kill_1000","boss_10","prestige_1","level_10","stage_10","stage_25","click_100","boss_1","level_5","stage_3","stage_5","weapon_1","weapon_3","ally_1","upgrade_5","coins_1000"};
/// <summary>
/// Instance non-public lookup, used by Load to reach PortGame's private Load method.
/// </summary>
const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
/// <summary>
/// One protected source input from the manifest. copyPath and copySha256 are filled only for family
/// files that CopySource copies beside the case profile.
/// </summary>
[Serializable]public sealed class Input{public string path,sha256,copyPath,copySha256;}
/// <summary>
/// CopySource requires version 160, familyFiles 4, protectedInputs 6 and exactly six listed files.
/// </summary>
[Serializable]sealed class Manifest{public int version,familyFiles,protectedInputs;public string sourceDirectory,sourceProfile;public List<Input>files;}
/// <summary>
/// Fields read from the two prior source reports. The proof report must show one native death and
/// no victories, and the independent report must carry the proof file's current hash.
/// </summary>
[Serializable]sealed class Prior{public bool completed,restored,objectsDestroyed,sourceUnchanged,fiveServicesReloadMatched,safeToClose;public int nativeDeaths,nativeVictories;public string proofSha256;}
/// <summary>
/// State of one profile file at a snapshot: archive names the .bin copy beside the profile, and
/// error holds a read exception instead of letting it escape.
/// </summary>
[Serializable]public sealed class Disk{public string path,archive,sha256,error;public bool exists;public int bytes;}
/// <summary>
/// ram is the watched state, which may be the captured original, while activeRam is whatever the
/// game holds now, so the two differ after a rebind.
/// </summary>
[Serializable]public sealed class Phase{public string timing,ram,activeRam,activeProfile;public List<Disk>files=new List<Disk>();}
/// <summary>
/// Per-id results of the all19 case: claim result, exact reward against the rebuilt expectation,
/// refused second claim, and private Load round trip.
/// </summary>
[Serializable]public sealed class Payout{public string id,beforeRam,afterRam,reloadRam;public bool nativeReturn,exactPayout,doubleRefused,reloadMatched;}
/// <summary>
/// One RunCase scenario. passed needs no failures, an empty error and a destroyed fixture object;
/// checks counts every Check call.
/// </summary>
[Serializable]public sealed class Case{public string name,id,kind,profile,beforeRam,afterReturnRam,sourceRam,startRam,foreignProfile,foreignBefore,foreignAfter,error="";public bool passed,originalDebugFixture,sourceBoundJourney,copyMatched,sourceEntryDeltaWhitelisted;public bool nativeReturned,deniedReturnedFalse,ramEqual,referencesEqual,primaryEqual,backupEqual,tempPresent,oldBugObserved,retrySkippedOldBug,retryCommitted,reloadMatched,foreignPreserved;public bool objectsDestroyed,eligibleBefore;public double progressBefore;public int checks,saveFailures,retryCalls;public List<string>failures=new List<string>(),notices=new List<string>();public List<Phase>phases=new List<Phase>();public List<Payout>payouts=new List<Payout>();}
/// <summary>
/// Serialized to claim162-proof.json in Run's finally block, where the counts are recomputed from
/// the cases.
/// </summary>
[Serializable]public sealed class Report{public int version=162,passedCases,failedCases,checks,oldBugCases,objects,objectsDestroyed,payoutChecks;public bool completed,allObjectsDestroyed,sourceInventoryChecked,writeInventoryMatched,earnedCaseSkipped,sourceVerified,sourceUnchanged;
 public string error="",mode,directory,sourceManifest,sourceManifestSha256,combatSha256,policy="Phase1 countercase source contract; actual RED execution is external, not claimed here. Default Run uses controlled Original.StartAdventure DEBUG matrix only and explicitly skips earned source. Explicit source mode additionally copies exact earned160 four-family/six-protected-input source before native StartJourney; native pending-only offline RNG changes recorded, no claims of offline rewards or invented earned rights. Actual own FileShare.Read refuses Replace, preserve original temp. Snapshot complete captured original State JSON and State/containers/list-row/stats identities, seven currency fields/claimedCount/first-match row, no recompute/clone. Notice-time tentative RAM separate from after-return oracle. Broken oldbug denial is NEVER retried; a future full passing non-rebind denial gets one explicit retry/private Load. All19 original payout bundles/double refusals/privateLoads and normal guards remain exact. No normal profiles/UI/Core production edits/Builder integration/recovery/XP/healing/shutdown-fix claim.",utc,finishedUtc;public List<string>declaredWrites=new List<string>(),observedWrites=new List<string>(),declaredRows=new List<string>(),observedRows=new List<string>();public List<Input>sources=new List<Input>();public List<Case>cases=new List<Case>();}
/// <summary>
/// Records identities rather than values: the state object, each public reference-typed field
/// except strings, and the element references of any field that is an IList.
/// </summary>
sealed class References{readonly PortState state;readonly FieldInfo[]fields;readonly object[]values;readonly object[][]rows;public References(PortState s){state=s;fields=typeof(PortState).GetFields().Where(f=>!f.FieldType.IsValueType&&f.FieldType!=typeof(string)).ToArray();values=fields.Select(f=>f.GetValue(s)).ToArray();rows=values.Select(v=>{var l=v as System.Collections.IList;return l==null?null:l.Cast<object>().ToArray();}).ToArray();}
 /// <summary>
 /// With append true, claimedAchievements may grow, but each earlier row must still be the same
 /// object at its index; every other list must keep its count and element identities. Example: two
 /// rows recorded and three present passes only with append, and only if rows 0 and 1 are unchanged
 /// objects.
 /// </summary>
 public bool Matches(PortState s,bool append=false){if(!ReferenceEquals(state,s))return false;for(int i=0;i<fields.Length;i++){object c=fields[i].GetValue(s);if(!ReferenceEquals(c,values[i]))return false;if(rows[i]!=null){var l=(System.Collections.IList)c;if((append&&ReferenceEquals(c,s.claimedAchievements)?l.Count<rows[i].Length:l.Count!=rows[i].Length)||rows[i].Where((row,j)=>!ReferenceEquals(row,l[j])).Any())return false;}}return true;}}
/// <summary>
/// captured is the state that Notice snapshots when a save fails; onNotice lets a scenario act
/// inside that notice.
/// </summary>
sealed class Fixture:IDisposable{public readonly GameObject holder;public readonly PortGame game;public readonly string profile;readonly Report report;readonly Case test;public PortState captured;public Action<string>onNotice;
 /// <summary>
 /// objects is counted before AddComponent, so the catch below can balance it with objectsDestroyed
 /// if construction fails. SavePathOverride is set before any start call, so saves target the case
 /// profile.
 /// </summary>
 public Fixture(Report report,Case test,bool earned){this.report=report;this.test=test;string d=Path.Combine(report.directory,test.name);Directory.CreateDirectory(d);profile=Path.Combine(d,Guid.NewGuid().ToString("N")+".profile.json");test.profile=profile;holder=new GameObject("Own claim162 "+test.name);report.objects++;try{game=holder.AddComponent<PortGame>();game.enabled=false;game.SavePathOverride=profile;game.Notice+=Notice;
   // CopySource must finish (it throws otherwise) before StartJourney runs against the profile
   // path.
   if(earned){CopySource(report,test,profile);if(!game.StartJourney())throw new InvalidOperationException("Own native earned-copy StartJourney failed");test.sourceBoundJourney=true;
    // Earned strips the save timestamp and pending offline fields, so only those may differ
    // between the copied source file and the state after StartJourney.
    test.startRam=JsonUtility.ToJson(game.State);test.sourceEntryDeltaWhitelisted=Earned(test.sourceRam)==Earned(test.startRam);
    // Pinned baseline values of the earned source after entry; any difference aborts the case
    // before a claim is tried.
    if(!test.sourceEntryDeltaWhitelisted||game.State.coins!=370||game.State.playerLevel!=2||game.State.currentXP!=106||game.State.achievementStats.zombieKills!=102||game.State.achievementStats.totalCoinsEarned!=1020||game.State.achievementStats.claimedCount!=1||game.State.claimedAchievements.Count!=1||game.Level("upgrade_5")!=1||game.State.currentHealth!=0||game.State.maxHealth!=250||game.State.maxMovementClicks!=10||game.State.movementClicks!=3)throw new InvalidOperationException("Exact earned160 native source baseline/pending-only entry delta differs");}
   else{if(!game.StartAdventure())throw new InvalidOperationException("Own Original DEBUG start failed");test.originalDebugFixture=true;}}catch{if(game!=null)game.Notice-=Notice;UnityEngine.Object.DestroyImmediate(holder);test.objectsDestroyed=holder==null;if(test.objectsDestroyed)report.objectsDestroyed++;throw;}}
 /// <summary>
 /// Runs synchronously inside the failing save, so the snapshot shows the captured state before
 /// ClaimAchievement returns. Only notices starting exactly with "Save failed: " are counted.
 /// Observer exceptions are appended to error and not rethrown into the game.
 /// </summary>
 void Notice(string text){try{test.notices.Add(text);if(text!=null&&text.StartsWith("Save failed: ",StringComparison.Ordinal)){test.saveFailures++;Snap("synchronous Notice, tentative RAM BEFORE API returns",captured);onNotice?.Invoke(text);}}catch(Exception e){test.error+="Notice observer:"+e;}}
 /// <summary>
 /// Phase numbers are two-digit counts (the first snap writes 01-ram.json, 01-primary.bin,
 /// 01.bak.bin and 01.tmp.bin), so successive snaps within a case never overwrite each other. A
 /// missing file is recorded with exists false.
 /// </summary>
 public void Snap(string timing,PortState original=null){var p=new Phase{timing=timing,ram=JsonUtility.ToJson(original??game.State),activeRam=JsonUtility.ToJson(game.State),activeProfile=game.ProfileSavePath};test.phases.Add(p);string n=test.phases.Count.ToString("D2");Write(Path.Combine(Path.GetDirectoryName(profile),n+"-ram.json"),Encoding.UTF8.GetBytes(p.ram));foreach(string suffix in new[]{"",".bak",".tmp"}){string path=profile+suffix;var d=new Disk{path=path,exists=File.Exists(path)};p.files.Add(d);if(d.exists){try{byte[]b=File.ReadAllBytes(path);d.bytes=b.Length;d.sha256=Hash(b);d.archive=n+(suffix==""?"-primary":suffix)+".bin";Write(Path.Combine(Path.GetDirectoryName(profile),d.archive),b);}catch(Exception e){d.error=e.ToString();}}}}
 /// <summary>
 /// The finally destroys the holder even if unsubscribing throws. holder==null relies on Unity's
 /// overloaded equality treating a destroyed object as null.
 /// </summary>
 public void Dispose(){try{game.Notice-=Notice;}finally{UnityEngine.Object.DestroyImmediate(holder);test.objectsDestroyed=holder==null;if(test.objectsDestroyed)report.objectsDestroyed++;}}}
/// <summary>
/// Uppercase hex without separators; stored hashes must use this format to compare equal.
/// </summary>
static string Hash(byte[] bytes){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","");}
static string HashFile(string path){return Hash(File.ReadAllBytes(path));}
/// <summary>
/// FileMode.Create truncates any existing file, and FileShare.Read lets others read it meanwhile.
/// </summary>
static void Write(string path,byte[] bytes){using(FileStream f=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Read))f.Write(bytes,0,bytes.Length);}
/// <summary>
/// Returns null for a missing file, so Same can also compare absence.
/// </summary>
static byte[]Bytes(string path){return File.Exists(path)?File.ReadAllBytes(path):null;}
/// <summary>
/// Two nulls are equal; null against any byte array is not.
/// </summary>
static bool Same(byte[]a,byte[]b){return a==null?b==null:b!=null&&a.SequenceEqual(b);}
static bool Load(PortGame g){return (bool)typeof(PortGame).GetMethod("Load",Private).Invoke(g,null);}
/// <summary>
/// Normalizes a state JSON for the entry comparison. c, f, g, h and i all name the same parsed
/// object, so every assignment below clears a field of s.
/// </summary>
static string Earned(string json){var s=JsonUtility.FromJson<PortState>(json);s.lastSaveTimeUtcTicks=0;s.pendingOfflineSeconds=0;PortState c=s;
 c.pendingOfflineCoins=c.pendingOfflineXP=0;s.pendingOfflineKills=0;PortState f=s,g=f,h=g,i=h;
 f.pendingCrystalShards=g.pendingDarkEssence=h.pendingAncientRunes=i.pendingSoulFragments=i.pendingDivineOrbs=0;
 return JsonUtility.ToJson(s);}
/// <summary>
/// Checks run in this order: manifest hash, manifest shape, on-disk family, prior reports, then the
/// copies. Any mismatch throws and fails the earned case before StartJourney.
/// </summary>
static void CopySource(Report r,Case c,string profile){if(HashFile(r.sourceManifest)!=ManifestHash)throw new InvalidOperationException("Frozen160 source manifest hash differs");r.sourceManifestSha256=ManifestHash;
 // Every listed path must be distinct ignoring case, sit directly in the sibling
 // PortRuntime160Earned900 directory, and still hash to its recorded value.
 var m=JsonUtility.FromJson<Manifest>(File.ReadAllText(r.sourceManifest));if(m==null||m.version!=160||m.familyFiles!=4||m.protectedInputs!=6||m.files?.Count!=6||m.files.Select(x=>x.path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=6||m.sourceDirectory!=Path.Combine(Path.GetDirectoryName(r.sourceManifest),"PortRuntime160Earned900")||m.files.Any(x=>Path.GetDirectoryName(x.path)!=m.sourceDirectory||HashFile(x.path)!=x.sha256))throw new InvalidOperationException("Exact six160 inputs/source directory differ");r.sources=m.files;
 // The glob finds every file whose name starts with the source profile's file name.
 string[]suffix={"",".bak",".journal.json",".journal.json.bak"};string[]actual=Directory.GetFiles(m.sourceDirectory,Path.GetFileName(m.sourceProfile)+"*");
 // There must be exactly four matches, each suffix present, and all four listed in the manifest;
 // an extra file sharing the prefix fails the case.
 if(actual.Length!=4||suffix.Any(x=>!actual.Contains(m.sourceProfile+x))||m.files.Count(x=>actual.Contains(x.path))!=4)throw new InvalidOperationException("Only four actual source family files required");
 string proof=Path.Combine(m.sourceDirectory,"build-choice160-proof.json"),independent=Path.Combine(m.sourceDirectory,"independent-build160.json");
 // Both reports must be manifest entries, so they were already hash-checked above.
 if(!m.files.Any(x=>x.path==proof)||!m.files.Any(x=>x.path==independent))throw new InvalidOperationException("Exact source reports required");
 var pr=JsonUtility.FromJson<Prior>(File.ReadAllText(proof));var pi=JsonUtility.FromJson<Prior>(File.ReadAllText(independent));
 // The independent report must name the current hash of the proof report, which ties the two
 // together.
 if(!pr.completed||!pr.restored||!pr.objectsDestroyed||!pr.sourceUnchanged||!pr.fiveServicesReloadMatched||pr.nativeDeaths!=1||pr.nativeVictories!=0||!pi.completed||!pi.safeToClose||pi.proofSha256!=HashFile(proof))throw new InvalidOperationException("Actual source160 completed one-death/no-victory provenance required");
 // Overwrite false makes the copy throw if the case directory already holds a manifest copy.
 // sourceRam keeps the raw profile text for Fixture's entry comparison.
 File.Copy(r.sourceManifest,Path.Combine(Path.GetDirectoryName(profile),"source-manifest.copy.json"),false);c.sourceRam=File.ReadAllText(m.sourceProfile);
 // Each input is rehashed right before copying. A family file keeps its suffix on the new profile:
 // source profile plus ".bak" becomes case profile plus ".bak".
 foreach(var f in r.sources){if(HashFile(f.path)!=f.sha256)throw new InvalidOperationException("Source changed immediately before copy");if(actual.Contains(f.path)){f.copyPath=profile+f.path.Substring(m.sourceProfile.Length);File.Copy(f.path,f.copyPath,false);f.copySha256=HashFile(f.copyPath);}}
 // Only copied entries get a copySha256, so exactly four must match, and the copied manifest must
 // still hash to ManifestHash.
 c.copyMatched=r.sources.Count(x=>x.copySha256==x.sha256)==4&&HashFile(Path.Combine(Path.GetDirectoryName(profile),"source-manifest.copy.json"))==ManifestHash;r.sourceVerified=c.copyMatched;
 if(!c.copyMatched)throw new InvalidOperationException("Byte-identical copy must precede StartJourney");}
/// <summary>
/// Every call is counted; only failed checks leave a reason.
/// </summary>
static void Check(Case c,bool ok,string reason){c.checks++;if(!ok)c.failures.Add(reason);}
/// <summary>
/// The Case is added to the report before the fixture is built, so a constructor failure still
/// shows up as a failed case with its error. passed is set only if the action finishes.
/// </summary>
static void RunCase(Report r,string name,string id,Action<Fixture,Case>action,bool earned=false){var c=new Case{name=name,id=id,kind=earned?"earned160 actual IO denial":"controlled Original DEBUG"};r.cases.Add(c);Fixture f=null;try{f=new Fixture(r,c,earned);action(f,c);c.passed=c.failures.Count==0&&c.error=="";}
 catch(Exception e){c.error+=e.ToString();}finally{if(f!=null){try{f.Dispose();}catch(Exception e){c.error+="Dispose:"+e;c.passed=false;}}c.passed&=c.objectsDestroyed;}}
/// <summary>
/// Sets fractional currencies, one unrelated row at level 6, and counters such as 1000 zombie kills
/// and 5 upgrades, then requires a save so the primary exists. Variant 1 adds two rows for id at
/// levels 0 and 7; variant 2 also makes normalUpgrades the same list object as claimedAchievements.
/// </summary>
static void Prepare(PortGame g,string id,int variant=0){var s=g.State;s.coins=370.125;s.bossTokens=2.25;s.crystalShards=3.5;s.darkEssence=4.75;s.ancientRunes=5.125;s.prestigePoints=6.25;s.divineOrbs=7.5;s.soulFragments=9.75;s.currentXP=17.5;s.currentHealth=-3.5f;s.maxHealth=250;s.battleArmor=13.25f;s.claimedAchievements.Clear();s.claimedAchievements.Add(new PortLevel("own162-preserved",6));if(variant==2)s.normalUpgrades=s.claimedAchievements;if(variant>0){s.claimedAchievements.Add(new PortLevel(id,0));s.claimedAchievements.Add(new PortLevel(id,7));}var x=s.achievementStats;x.zombieKills=1000;x.bossKills=10;x.prestigeCount=1;x.totalClicks=100;x.weaponsUnlocked=3;x.alliesRecruited=1;x.upgradesPurchased=5;x.totalCoinsEarned=1000;x.claimedCount=4;if(!g.TrySave())throw new InvalidOperationException("Own controlled prerequisite checkpoint failed");}
 /// <summary>
 /// eligibleBefore needs level 0 and progress at or above the catalog unlock level. captured makes
 /// Notice snapshot the scenario state. The foreign state is never saved here. With rebind,
 /// onNotice swaps the game's state and save path to the foreign ones during the failing save.
 /// </summary>
 static void Denied(Report r,string id,int variant=0,bool rebind=false,bool earned=false)=>RunCase(r,(earned?"earned160-":rebind?"foreign-rebind-":variant==1?"duplicate-row-":variant==2?"aliased-list-":"denied-")+id,id,(f,c)=>{var g=f.game;if(!earned)Prepare(g,id,variant);var scenario=g.State;c.progressBefore=g.AchievementProgress(id);c.eligibleBefore=g.Level(id)==0&&c.progressBefore>=PortCatalog.Find(id).unlockLevel;f.captured=scenario;var refs=new References(scenario);c.beforeRam=JsonUtility.ToJson(scenario);byte[]t=Bytes(f.profile),bt=Bytes(f.profile+".bak");var foreign=new PortState{heroName="Own162 foreign state"};c.foreignProfile=Path.Combine(Path.GetDirectoryName(f.profile),Guid.NewGuid().ToString("N")+".foreign.json");c.foreignBefore=JsonUtility.ToJson(foreign);if(rebind)f.onNotice=text=>{g.State=foreign;g.SavePathOverride=c.foreignProfile;};f.Snap("before actual IO denial",scenario);
  // Holding the primary profile open with FileShare.Read makes any save that needs write or
  // replace access to it fail, so the claim has to run while this stream is still open. The
  // snapshot t used for comparison is taken before the stream is created.
  using(new FileStream(f.profile,FileMode.Open,FileAccess.Read,FileShare.Read)){c.nativeReturned=g.ClaimAchievement(id);c.deniedReturnedFalse=!c.nativeReturned;c.afterReturnRam=JsonUtility.ToJson(scenario);c.ramEqual=c.beforeRam==c.afterReturnRam;c.referencesEqual=refs.Matches(scenario)&&(rebind?ReferenceEquals(g.State,foreign)&&g.SavePathOverride==c.foreignProfile:ReferenceEquals(g.State,scenario)&&g.SavePathOverride==f.profile);c.primaryEqual=Same(t,Bytes(f.profile));c.backupEqual=Same(bt,Bytes(f.profile+".bak"));c.tempPresent=File.Exists(f.profile+".tmp");c.foreignAfter=JsonUtility.ToJson(foreign);c.foreignPreserved=c.foreignBefore==c.foreignAfter&&!File.Exists(c.foreignProfile)&&!File.Exists(c.foreignProfile+".bak")&&!File.Exists(c.foreignProfile+".tmp");c.oldBugObserved=c.nativeReturned&&!c.ramEqual&&c.primaryEqual&&c.backupEqual&&c.saveFailures==1;f.Snap("AFTER native API return under held Primary lock",scenario);}
 // A refused claim must meet six requirements: eligible beforehand, false returned, JSON and
 // identities intact, primary and backup bytes unchanged, exactly one failed save leaving a .tmp
 // file, and the foreign state and path untouched.
 Check(c,c.eligibleBefore,"native eligibility before actual IO refusal");Check(c,c.deniedReturnedFalse,"false AFTER actual IO refusal");Check(c,c.ramEqual&&c.referencesEqual,"exact captured original JSON/State/stats/containers/rows/order");Check(c,c.primaryEqual&&c.backupEqual,"Primary and Backup bytes unchanged");Check(c,c.tempPresent&&c.saveFailures==1,"one actual Save failed/attempted temp retained");Check(c,c.foreignPreserved,"foreign own state/path untouched");
 // If any requirement fails, retrySkippedOldBug is set and no retry happens. When all hold, rebind
 // cases stop; the others claim once more after the lock is released. That retry must pay exactly,
 // leave the earlier primary bytes t as the backup, match the disk, and reproduce after a private
 // Load.
 if(!(c.eligibleBefore&&c.deniedReturnedFalse&&c.ramEqual&&c.referencesEqual&&c.primaryEqual&&c.backupEqual&&c.tempPresent&&c.saveFailures==1&&c.foreignPreserved&&c.error==""))c.retrySkippedOldBug=true;else{if(rebind)return;c.retryCalls++;string historic=JsonUtility.ToJson(g.State);bool retry=g.ClaimAchievement(id);c.retryCommitted=retry&&ExactPayout(historic,g.State,id)&&Same(t,Bytes(f.profile+".bak"))&&DiskMatches(g,f.profile);string active=JsonUtility.ToJson(g.State);c.reloadMatched=Load(g)&&JsonUtility.ToJson(g.State)==active&&DiskMatches(g,f.profile);Check(c,c.retryCalls==1&&c.retryCommitted&&c.reloadMatched,"one explicit future-green retry/exact original reward/native private Load");f.Snap("one explicit retry and private Load");}},earned);
 /// <summary>
 /// An unknown id throws, so ExactPayout cannot pass for an id without a listed reward.
 /// </summary>
 static void ExpectedReward(PortState s,string id){switch(id){
  case "kill_10":s.coins+=100;break;case "kill_50":s.coins+=500;s.bossTokens++;break;case "kill_250":s.coins+=2000;s.crystalShards+=5;break;case "kill_1000":s.prestigePoints++;s.divineOrbs+=3;break;
  case "boss_10":s.bossTokens+=10;break;case "prestige_1":s.divineOrbs+=3;break;case "level_10":s.coins+=1000;break;case "stage_10":s.bossTokens+=5;break;case "stage_25":s.prestigePoints+=3;s.divineOrbs+=10;break;
  case "click_100":s.coins+=200;break;case "boss_1":s.coins+=300;s.bossTokens+=2;break;case "level_5":s.coins+=500;break;case "stage_3":s.coins+=400;s.crystalShards+=2;break;case "stage_5":s.coins+=600;s.darkEssence+=2;break;
  case "weapon_1":s.coins+=250;break;case "weapon_3":s.coins+=800;s.ancientRunes+=3;break;case "ally_1":s.coins+=500;s.bossTokens++;break;case "upgrade_5":s.coins+=300;break;case "coins_1000":s.coins+=500;break;default:throw new InvalidOperationException("Unknown expected reward");}}
 /// <summary>
 /// Rebuilds the expected state from the pre-claim JSON: the first row with the id goes to level 1,
 /// or a new row is added; claimedCount rises by one; the reward is applied; and the save timestamp
 /// is copied from actual. Example: coins_1000 after Prepare takes coins from 370.125 to 870.125
 /// and claimedCount from 4 to 5. The list aliasing is copied because deserializing yields separate
 /// lists.
 /// </summary>
 static bool ExactPayout(string before,PortState actual,string id){var h=JsonUtility.FromJson<PortState>(before);if(ReferenceEquals(actual.claimedAchievements,actual.normalUpgrades))h.normalUpgrades=h.claimedAchievements;var row=h.claimedAchievements.FirstOrDefault(x=>x.id==id);if(row==null)h.claimedAchievements.Add(new PortLevel(id,1));else row.level=1;h.achievementStats.claimedCount++;ExpectedReward(h,id);h.lastSaveTimeUtcTicks=actual.lastSaveTimeUtcTicks;return JsonUtility.ToJson(h)==JsonUtility.ToJson(actual);}
 /// <summary>
 /// Round-trips the primary through PortState, so only field values are compared; the backup is not
 /// read.
 /// </summary>
 static bool DiskMatches(PortGame g,string profile){return JsonUtility.ToJson(g.State)==JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(profile)));}
 /// <summary>
 /// A refused claim must return false and leave the JSON, identities, all three profile files and
 /// the failure count unchanged. A null id is labelled "null" in the reason.
 /// </summary>
 static void Guard(Fixture f,Case c,string id){var s=f.game.State;var refs=new References(s);string before=JsonUtility.ToJson(s);byte[]t=Bytes(f.profile),bt=Bytes(f.profile+".bak"),tt=Bytes(f.profile+".tmp");int failures=c.saveFailures;bool claimed=f.game.ClaimAchievement(id);Check(c,!claimed&&before==JsonUtility.ToJson(s)&&refs.Matches(f.game.State)&&Same(t,Bytes(f.profile))&&Same(bt,Bytes(f.profile+".bak"))&&Same(tt,Bytes(f.profile+".tmp"))&&c.saveFailures==failures,"unchanged guard refusal "+(id??"null"));}
 /// <summary>
 /// Each run gets a new timestamped, GUID-suffixed directory under the given one, so no case reuses
 /// files from an earlier run.
 /// </summary>
 public static void Run(string ownTestDirectory,string sourceManifest=null,string[]observedWrites=null,string[]observedRows=null,string combatSha256=""){if(string.IsNullOrEmpty(ownTestDirectory))throw new ArgumentException("Owned test directory required");string dir=Path.Combine(Path.GetFullPath(ownTestDirectory),DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
 bool src=!string.IsNullOrEmpty(sourceManifest);var r=new Report{directory=dir,utc=DateTime.UtcNow.ToString("O"),mode=src?"explicit-earned160-and-controlled-matrix":"controlled-matrix-only; earned source explicitly skipped",earnedCaseSkipped=!src,sourceManifest=src?Path.GetFullPath(sourceManifest):null,combatSha256=combatSha256,sourceInventoryChecked=observedWrites!=null&&observedRows!=null,declaredWrites=WriteFields.OrderBy(x=>x).ToList(),observedWrites=(observedWrites??WriteFields).OrderBy(x=>x).ToList(),declaredRows=RowFields.ToList(),observedRows=(observedRows??RowFields).OrderBy(x=>x).ToList()};
 // These checks run inside the try, so a mismatch still reaches the finally and writes the report.
 try{r.writeInventoryMatched=r.declaredWrites.SequenceEqual(r.observedWrites)&&r.declaredRows.SequenceEqual(r.observedRows);if(!r.writeInventoryMatched||!RewardIds.SequenceEqual(PortCatalog.Achievements.Select(d=>d.id)))throw new InvalidOperationException("Actual write inventory or19 original achievement IDs differs");
  // Case order: the earned case only when a manifest is given, then five single denials, then the
  // duplicate-row, aliased-list and foreign-rebind variants of coins_1000.
  if(src)Denied(r,"coins_1000",0,false,true);foreach(string id in new[]{"kill_50","kill_250","kill_1000","stage_5","weapon_3"})Denied(r,id);Denied(r,"coins_1000",1);Denied(r,"coins_1000",2);Denied(r,"coins_1000",0,true);
  // One prepared state claims every id in order. refs uses append mode because claims add rows.
  // Each id also needs a refused second claim with the primary and backup unchanged, and a private
  // Load that reproduces the post-claim JSON.
  RunCase(r,"all19-healthy-original-payouts","",(f,c)=>{Prepare(f.game,"");foreach(string id in RewardIds){var g=f.game;var refs=new References(g.State);var pay=new Payout{id=id,beforeRam=JsonUtility.ToJson(g.State)};c.payouts.Add(pay);pay.nativeReturn=g.ClaimAchievement(id);pay.afterRam=JsonUtility.ToJson(g.State);pay.exactPayout=pay.nativeReturn&&ExactPayout(pay.beforeRam,g.State,id)&&refs.Matches(g.State,true)&&DiskMatches(g,f.profile);string after=pay.afterRam;byte[]t=Bytes(f.profile),bt=Bytes(f.profile+".bak");pay.doubleRefused=!g.ClaimAchievement(id)&&JsonUtility.ToJson(g.State)==after&&Same(t,Bytes(f.profile))&&Same(bt,Bytes(f.profile+".bak"));pay.reloadMatched=Load(g)&&(pay.reloadRam=JsonUtility.ToJson(g.State))==after&&DiskMatches(g,f.profile);r.payoutChecks++;Check(c,pay.exactPayout&&pay.doubleRefused&&pay.reloadMatched,"unchanged original reward/double refusal/private Load "+id);}Check(c,c.saveFailures==0,"healthy no Save failed");f.Snap("all19 healthy payouts/double refusals/private Loads");});
  // Null, empty, unknown and non-achievement ids are tried first, on the prepared state.
  RunCase(r,"guards","",(f,c)=>{Prepare(f.game,"");foreach(string id in new string[]{null,"","unknown162","sword"})Guard(f,c,id);
   // kill_10 is then tried after zombie kills are set to zero and saved.
   f.game.State.achievementStats.zombieKills=0;if(!f.game.TrySave())throw new InvalidOperationException("Own locked guard checkpoint");Guard(f,c,"kill_10");
   // A saved level-1 coins_1000 row makes the next guard an already-claimed request.
   f.game.State.claimedAchievements.Add(new PortLevel("coins_1000",1));if(!f.game.TrySave())throw new InvalidOperationException("Own alreadyclaimed guard checkpoint");Guard(f,c,"coins_1000");
   f.Snap("invalid nonachievement locked alreadyclaimed guards");});
  // The expected case count is 11 with a manifest and 10 without. Completion also needs 19 payout
  // checks, all created objects destroyed and, in source mode, a verified copy and unchanged
  // source.
  r.sourceUnchanged=!src||(r.sources.Count==6&&r.sources.All(f=>HashFile(f.path)==f.sha256)&&HashFile(r.sourceManifest)==ManifestHash);r.failedCases=r.cases.Count(c=>!c.passed);r.allObjectsDestroyed=r.objects==r.objectsDestroyed&&r.cases.All(c=>c.objectsDestroyed);r.completed=r.cases.Count==(src?11:10)&&r.failedCases==0&&r.allObjectsDestroyed&&r.payoutChecks==19&&r.sourceUnchanged&&(!src||r.sourceVerified);
  // The thrown message carries only aggregate counts; per-case detail lives in the report and the
  // archived snapshots.
  if(!r.completed)throw new InvalidOperationException("PORT_CLAIM162_FAILED: aggregate "+r.failedCases+"/"+r.cases.Count+" failed; inspect exact after-return/byte archives");}catch(Exception e){r.error=e.ToString();throw;}
 finally{
  // Recomputed here, so the written report reflects every case even when the try block threw
  // early.
  r.passedCases=r.cases.Count(c=>c.passed);r.failedCases=r.cases.Count-r.passedCases;r.checks=r.cases.Sum(c=>c.checks);r.oldBugCases=r.cases.Count(c=>c.oldBugObserved);r.allObjectsDestroyed=r.objects==r.objectsDestroyed&&r.cases.All(c=>c.objectsDestroyed);
  r.finishedUtc=DateTime.UtcNow.ToString("O");
  // Source hashes are checked again after all cases; a hashing exception marks the source as
  // changed instead of escaping the finally.
  if(src){try{r.sourceUnchanged=r.sources.Count==6&&r.sources.All(f=>HashFile(f.path)==f.sha256)&&HashFile(r.sourceManifest)==ManifestHash;}catch(Exception e){r.sourceUnchanged=false;r.error+="Source final check:"+e;}}
  // This can only lower completed; if the try threw first, completed is still false.
  r.completed&=r.sourceUnchanged&&r.allObjectsDestroyed;
  // The indented report is written to the run directory on success and failure alike.
  Write(Path.Combine(dir,"claim162-proof.json"),Encoding.UTF8.GetBytes(JsonUtility.ToJson(r,true)));
  Debug.Log("PORT_CLAIM162_RESULT: completed="+r.completed+" mode="+r.mode+" oldBug="+r.oldBugCases+" destroyed="+r.allObjectsDestroyed+" report="+dir);}
 // Reached only when the run completed; any failure rethrows from the catch and skips this log.
 Debug.Log("PORT_CLAIM162_OK: isolated original payouts/real IO rollback/guards; explicit source mode="+src);}}}
