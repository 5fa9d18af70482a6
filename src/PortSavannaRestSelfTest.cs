/*
 * Self-test for the Savanna rest feature of the legacy journey. Each scenario builds an isolated
 * PortGame on its own temporary profile, drives real combat through public calls and through
 * private methods reached by reflection, and checks both the in-memory journal and the JSON
 * sidecar on disk. Storage failures are simulated by putting a directory where a save file should
 * be. Each Fixture deletes the files it may have created when it is disposed.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace AlbeTec {
public static class PortSavannaRestSelfTest {
 /// <summary>
 /// Matches only non-public instance methods; Invoke uses these flags to reach private PortGame
 /// methods such as SpawnBoss, SpawnEnemy, DamageEnemy, Die and RaiseCombatEvent.
 /// </summary>
 const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
 /// <summary>
 /// The two object ids used in these tests; ObjectTransactions runs with them in both orders to
 /// show that each one commits independently.
 /// </summary>
 const string Roof="shelter",Ring="stone_ring";
 /// <summary>
 /// A failing Require throws InvalidOperationException, which stops Run before the log line, so the
 /// success marker is logged only when every scenario has passed.
 /// </summary>
 public static void Run(PortGame source){EmptyOriginRoundTrip(source);Migration(source,1);Migration(source,2);NegativeOrigins(source);PendingAndRetry(source);ObjectTransactions(source,Roof,Ring);ObjectTransactions(source,Ring,Roof);PersistenceValidation(source);Debug.Log("PORT_SAVANNA_REST_CORE_OK: explicit native boss fixtures; future-only active-biome provenance, repeated-stage eligibility, Original/auto/death/exit/state/path/stage exclusions, schema1/2->current and future read-only, real profile/sidecar failure rollback/retry, pending Load guard, both object orders/idempotence, unchanged Core state, reload/profile separation/prestige. Not natural progression or visual acceptance.");}
 /// <summary>
 /// Loads an older sidecar that already claims stages, a receipt, prepared objects and an origin.
 /// It checks that rest rights are not granted retroactively and that the file stays untouched
 /// until the first real write. That write must store version 4 with an empty origin and mask 0.
 /// The next amberSavanna victory must then record a new origin, and a later victory must not
 /// replace it.
 /// </summary>
 static void Migration(PortGame source,int version){
  // (1<<25)-1 sets bits 0 through 24, which matches victories = 25, so CompletedStages must read
  // 25 after Load; the text captured in before proves that Load does not rewrite the file.
  using(var f=new Fixture(source)){string receipt=Guid.NewGuid().ToString("N");var old=new PortLegacyJourneySave{version=version,clearedStageMask=(1<<25)-1,victories=25,selectedFieldTrial="read",fieldNotes=new System.Collections.Generic.List<string>{"pachy_read","pachy_break"},victoryReceipts=new System.Collections.Generic.List<string>{receipt},savannaRest=new PortSavannaRestSave{preparedMask=3,origin=Origin(receipt)}};string text=JsonUtility.ToJson(old);File.WriteAllText(f.Sidecar,text);string before=File.ReadAllText(f.Sidecar);f.Journal.Load();
   Require(!f.Journal.SavannaRestUnlocked&&!f.Journal.IsSavannaRestPrepared(Roof)&&f.Journal.CompletedStages==25,"Old global rights retroactively opened rest.");Require(f.Journal.HasFieldNote("pachy_read")==(version==2),"Prior field-note migration rule changed.");Require(File.ReadAllText(f.Sidecar)==before,"Load eagerly rewrote migration.");
   Require(f.Journal.SelectMode("meteor"),"Migrated mode choice failed.");var data=f.Data();Require(data.version==4&&EmptyOrigin(data.savannaRest.origin)&&data.savannaRest.preparedMask==0,"Migration persisted invented origin/objects or wrong schema.");
   // The origin must carry the run's own values, meaning the fossilTrial expedition and the meteor
   // mode chosen by SelectMode, rather than standard defaults.
   f.Start("amberSavanna",1,"fossilTrial");f.Win();var o=f.Data().savannaRest.origin;Require(f.Journal.SavannaRestUnlocked&&o.victoryReceipt!=receipt&&o.stage==1&&o.expeditionId=="fossilTrial"&&o.chronicleMode=="meteor","Repeat victory or nonstandard expedition/mode did not earn exact provenance.");string first=o.victoryReceipt;f.Start("amberSavanna");f.Win();Require(f.Data().savannaRest.origin.victoryReceipt==first,"Later victory overwrote first provenance.");
  }
 }
 /// <summary>
 /// Treats null and an all-default origin alike, because JsonUtility writes nested serializable
 /// objects as default-filled instances rather than null, so a round-tripped empty save comes back
 /// with an origin whose fields are zero or empty.
 /// </summary>
 static bool EmptyOrigin(PortSavannaRestOrigin o){return o==null||(o.stage==0&&string.IsNullOrEmpty(o.victoryReceipt)&&string.IsNullOrEmpty(o.biomeId)&&string.IsNullOrEmpty(o.expeditionId)&&string.IsNullOrEmpty(o.chronicleMode));}
 /// <summary>
 /// Checks that an empty save survives a JsonUtility round trip as writable and locked, and that a
 /// jungle-only win keeps it locked across a reload. A blocked first Savanna win must leave a
 /// pending victory that later commits. An origin holding only a stage must make the profile
 /// read-only.
 /// </summary>
 static void EmptyOriginRoundTrip(PortGame source){
  using(var f=new Fixture(source)){
   var empty=JsonUtility.FromJson<PortLegacyJourneySave>(JsonUtility.ToJson(new PortLegacyJourneySave()));File.WriteAllText(f.Sidecar,JsonUtility.ToJson(empty));f.Journal.Load();
   Require(f.Journal.ProgressionAvailable&&!f.Journal.SavannaRestUnlocked,"Empty Unity roundtrip became readonly or granted origin: "+f.Journal.SaveProblem);
   f.Start("jungle",1,"standard");f.Win();f.Journal.Load();
   Require(f.Journal.ProgressionAvailable&&f.Journal.CompletedStages==1&&!f.Journal.SavannaRestUnlocked,"Jungle-only save reload became readonly or granted origin.");
   f.Start("amberSavanna",1,"standard");
   // Win runs while the sidecar path is a directory, so the sidecar write fails; once Blocked
   // restores the file, TryCommitPendingVictory must succeed.
   Blocked(f.Sidecar,()=>{f.Win();});
   Require(f.Journal.HasPendingVictory&&!f.Journal.SavannaRestUnlocked,"Failed empty-origin clone leaked origin.");
   Require(f.Journal.TryCommitPendingVictory()&&f.Journal.SavannaRestUnlocked,"Empty rollback clone blocked first real origin.");
   File.WriteAllText(f.Sidecar,"{\"version\":3,\"savannaRest\":{\"preparedMask\":0,\"origin\":{\"stage\":1}}}");f.Journal.Load();Require(!f.Journal.ProgressionAvailable&&!f.Journal.SavannaRestUnlocked,"Partial provenance was treated as empty.");
  }
 }
 /// <summary>
 /// Every case here must leave the rest locked. Blocked earnings include a different biome, hub
 /// selection alone, exit and death. They also include a nonboss kill followed by a raised
 /// BossVictory event, and a biome, stage, State instance, save path or auto flag that changes
 /// between start and win. A win on the Original route must not unlock either. The final valid win
 /// shows the journal still works after all of them.
 /// </summary>
 static void NegativeOrigins(PortGame source){
  using(var f=new Fixture(source)){
   Require(f.Journal.PrepareSavannaRest(Roof)==PortSavannaPrepareResult.Locked,"Fresh rest was actionable.");
   f.Start("jungle");f.Win();Require(!f.Journal.SavannaRestUnlocked,"Jungle victory earned Savanna origin.");
   Require(f.Game.SetBiome("amberSavanna")&&!f.Journal.SavannaRestUnlocked,"Hub selection invented biome victory.");
   f.Start("amberSavanna");f.Game.ExitCombat();Require(!f.Journal.SavannaRestUnlocked,"Exit earned origin.");
   f.Start("amberSavanna");Invoke(f.Game,"Die");Require(!f.Journal.SavannaRestUnlocked,"Death earned origin.");
   f.Start("amberSavanna");Invoke(f.Game,"SpawnEnemy","zombie");PortEnemy plain=f.Game.State.enemies.Find(e=>!e.isBoss);Require(plain!=null,"Native herd fixture absent.");Kill(f.Game,plain);
   Require(plain.health<=0&&!f.Game.State.enemies.Contains(plain),"Nonboss exclusion fixture did not actually defeat its target.");
   // With the flags set by hand and the event raised through reflection, not even a pending
   // victory may appear; the flags are then returned to an in-combat state before ExitCombat.
   f.Game.State.inCombat=false;f.Game.State.bossDefeated=true;Invoke(f.Game,"RaiseCombatEvent",new object[]{"BossVictory"});Require(!f.Journal.SavannaRestUnlocked&&!f.Journal.HasPendingVictory,"Nonboss kill plus forged victory earned origin.");
   f.Game.State.inCombat=true;f.Game.State.bossDefeated=false;f.Game.ExitCombat();
   f.Start("amberSavanna");f.Game.State.activeBiome="jungle";f.Win();Require(!f.Journal.SavannaRestUnlocked,"Changed actual biome inherited start provenance.");
   f.Start("jungle");f.Game.State.activeBiome="amberSavanna";f.Win();Require(!f.Journal.SavannaRestUnlocked,"Late biome substitution invented start provenance.");
   f.Start("amberSavanna");f.Game.State.autoCombat.active=true;f.Win();f.Game.State.autoCombat.active=false;Require(!f.Journal.SavannaRestUnlocked,"Auto flag allowed manual origin.");
   f.Start("amberSavanna");f.Game.State.currentStageLevel=2;f.Win();Require(!f.Journal.SavannaRestUnlocked,"Different stage inherited run origin.");
   // The JSON copy matches the running State field for field but is a different object, and the
   // test expects no origin from it, so matching content alone must not be enough.
   f.Start("amberSavanna");PortState forgedState=JsonUtility.FromJson<PortState>(JsonUtility.ToJson(f.Game.State));f.Game.State=forgedState;f.Win();Require(!f.Journal.SavannaRestUnlocked,"Different State instance inherited run origin.");
   f.Start("amberSavanna");f.Game.SavePathOverride=f.Other;f.Win();Require(!f.Journal.SavannaRestUnlocked,"Different profile inherited run origin.");
   f.Game.SavePathOverride=f.Profile;Require(PortLegacyFixture81.StartJourney(f.Game),"Return profile failed.");f.Journal.Load();Require(!f.Journal.SavannaRestUnlocked,"Cross-profile kill leaked to original profile.");
   Require(f.Game.StartAdventure(),"Original fixture start failed.");f.Journal.Load();f.Start("amberSavanna");f.Win();Require(!f.Journal.SavannaRestUnlocked,"Original earned Journey origin.");
   Require(PortLegacyFixture81.StartJourney(f.Game),"Journey return failed.");f.Journal.Load();Require(!f.Journal.SavannaRestUnlocked,"Original persisted a Journey origin.");
   f.Start("amberSavanna");f.Win();Require(f.Journal.SavannaRestUnlocked,"Valid native future victory failed after negative cases.");
  }
 }
 /// <summary>
 /// A failed profile save during the win, then a failed sidecar write during the retry, must leave
 /// the victory pending. It must block transitions and object writes, and survive Load and a switch
 /// to a foreign profile without creating that profile's files. It then commits exactly once, using
 /// the run's biome and expedition rather than hub values chosen afterwards.
 /// </summary>
 static void PendingAndRetry(PortGame source){
  using(var f=new Fixture(source)){
   f.Start("jungle");f.Win();int priorVictories=f.Journal.TotalVictories;string priorSidecar=File.ReadAllText(f.Sidecar);
   f.Start("amberSavanna");
   Blocked(f.Profile,()=>{f.Win();Require(f.Journal.HasPendingVictory&&!f.Journal.SavannaRestUnlocked,"Source save failure leaked origin or lost pending.");Require(!f.Game.StartCombat()&&!f.Game.SelectStage(1)&&!PortLegacyFixture81.StartJourney(f.Game)&&!f.Game.StartAdventure()&&!f.Game.Prestige(),"Uncommitted source victory allowed transition.");f.Journal.Load();Require(f.Journal.HasPendingVictory&&f.Journal.TotalVictories==priorVictories,"Load erased pending failed source victory.");});
   // Sidecar-directory failure: a pending victory also forbids committing or
   // writing a prepared object before retry.
   Blocked(f.Sidecar,()=>{Require(!f.Journal.TryCommitPendingVictory()&&!f.Journal.SavannaRestUnlocked,"Sidecar failure leaked new origin.");f.Journal.Load();Require(f.Journal.HasPendingVictory,"Load erased pending failed sidecar victory.");Require(f.Journal.PrepareSavannaRest(Roof)==PortSavannaPrepareResult.Busy,"Pending victory allowed object write.");});
   Require(File.ReadAllText(f.Sidecar)==priorSidecar&&f.Journal.TotalVictories==priorVictories,"Failed sidecar changed durable or visible receipts.");
   // Neither the other profile's save nor its .chronicle.json sidecar may be created by Load or
   // Tick while the victory is pending.
   f.Game.SavePathOverride=f.Other;f.Journal.Load();f.Journal.Tick(0.1f);Require(f.Journal.HasPendingVictory&&!f.Journal.SavannaRestUnlocked&&!File.Exists(f.Other)&&!File.Exists(f.Other+".chronicle.json"),"Pending Load migrated receipt to foreign profile.");
   Require(!PortLegacyFixture81.StartJourney(f.Game)&&!f.Game.StartAdventure(),"Foreign override bypassed pending guard.");
   // Select a different hub now to prove Tick will not reinterpret the
   // victory's biome/expedition when the retry commits.
   f.Game.SavePathOverride=f.Profile;Require(f.Game.SetBiome("jungle")&&f.Game.SetExpedition("stampede"),"Hub selection fixture failed.");
   // Twelve ticks of 0.1 give the journal 1.2 seconds in which to retry and commit the pending
   // victory.
   for(int i=0;i<12;i++){f.Journal.Tick(0.1f);}
   Require(f.Journal.SavannaRestUnlocked&&!f.Journal.HasPendingVictory&&f.Journal.TotalVictories==priorVictories+1,"Retry did not commit exactly once.");Require(f.Data().savannaRest.origin.biomeId=="amberSavanna"&&f.Data().savannaRest.origin.expeditionId=="standard","Retry reinterpreted selected hub provenance.");string committed=f.Data().savannaRest.origin.victoryReceipt;
   // Raising BossVictory again, ticking and reloading must leave the victory count at prior+1 and
   // the committed receipt unchanged.
   Invoke(f.Game,"RaiseCombatEvent",new object[]{"BossVictory"});f.Journal.Tick(0.1f);f.Journal.Load();Require(f.Journal.TotalVictories==priorVictories+1&&f.Data().savannaRest.origin.victoryReceipt==committed,"Duplicate event/Reload duplicated or lost origin.");
  }
 }
 /// <summary>
 /// After one valid win, prepares both objects in the given order. A storage failure must report
 /// StorageFailure without showing the object, setting a reward or changing the sidecar, and a
 /// repeat must return AlreadyPrepared without writing. Unknown ids are refused, Core state and the
 /// source profile stay untouched, and the Busy states, reload, Prestige and profile separation are
 /// checked.
 /// </summary>
 static void ObjectTransactions(PortGame source,string first,string second){
  using(var f=new Fixture(source)){
   f.Start("amberSavanna",1,"standard");f.Win();Require(f.Journal.CanPrepareSavannaRest(first)&&f.Journal.CanPrepareSavannaRest(second),"Earned objects not independently available. first="+first+" second="+second+" eligibility="+f.Journal.SavannaRestEligibilityProblem+" unlocked="+f.Journal.SavannaRestUnlocked+" pending="+f.Journal.HasPendingVictory+" available="+f.Journal.ProgressionAvailable+" saveProblem="+f.Journal.SaveProblem+" profile="+f.Profile+" state="+JsonUtility.ToJson(f.Game.State));
   // The Changed handler records whether the first object ever looked prepared while the failing
   // write was running, which catches a state that is shown briefly and then rolled back.
   string beforeCore=JsonUtility.ToJson(f.Game.State),beforeProfile=File.ReadAllText(f.Profile),beforeSidecar=File.ReadAllText(f.Sidecar);bool leaked=false;Action watch=()=>{if(f.Journal.IsSavannaRestPrepared(first))leaked=true;};f.Journal.Changed+=watch;
   Blocked(f.Sidecar,()=>{Require(f.Journal.PrepareSavannaRest(first)==PortSavannaPrepareResult.StorageFailure,"Object I/O failure reported success.");});f.Journal.Changed-=watch;Require(!leaked&&!f.Journal.IsSavannaRestPrepared(first)&&f.Journal.LastReward==""&&File.ReadAllText(f.Sidecar)==beforeSidecar,"Failed object leaked final silhouette/reward or durable flag.");
   Require(f.Journal.PrepareSavannaRest(first)==PortSavannaPrepareResult.Saved&&f.Journal.IsSavannaRestPrepared(first)&&!f.Journal.IsSavannaRestPrepared(second),"First object did not commit independently.");
   string afterFirst=File.ReadAllText(f.Sidecar);Require(f.Journal.PrepareSavannaRest(first)==PortSavannaPrepareResult.AlreadyPrepared&&File.ReadAllText(f.Sidecar)==afterFirst,"Duplicate object changed save.");
   Require(f.Journal.PrepareSavannaRest("unknown")==PortSavannaPrepareResult.InvalidId&&!f.Journal.IsSavannaRestPrepared(null),"Unknown ID accepted.");Require(JsonUtility.ToJson(f.Game.State)==beforeCore&&File.ReadAllText(f.Profile)==beforeProfile,"Cosmetic action changed Core state or source profile.");
   f.Journal.Load();Require(f.Journal.IsSavannaRestPrepared(first)&&!f.Journal.IsSavannaRestPrepared(second),"First-object reload changed mask.");
   // Busy screens, buff choice, auto and combat must refuse the object.
   f.Game.State.screen="welcome";Require(f.Journal.PrepareSavannaRest(second)==PortSavannaPrepareResult.Busy,"Welcome allowed object.");f.Game.State.screen="tree";
   f.Game.State.pendingCombatChoice=true;Require(f.Journal.PrepareSavannaRest(second)==PortSavannaPrepareResult.Busy,"Buff choice allowed object.");f.Game.State.pendingCombatChoice=false;
   f.Game.State.autoCombat.active=true;Require(f.Journal.PrepareSavannaRest(second)==PortSavannaPrepareResult.Busy,"Auto allowed object.");f.Game.State.autoCombat.active=false;
   f.Start("jungle");Require(f.Journal.PrepareSavannaRest(second)==PortSavannaPrepareResult.Busy,"Combat allowed object.");f.Game.ExitCombat();
   // Mask 3 is bits 0 and 1, the value expected once both objects are prepared, whichever order
   // was used.
   Require(f.Journal.PrepareSavannaRest(second)==PortSavannaPrepareResult.Saved,"Second object failed.");f.Journal.Load();var d=f.Data();Require(d.savannaRest.preparedMask==3&&d.version==4,"Full scene reload failed.");string o=d.savannaRest.origin.victoryReceipt;
   f.Game.State.playerLevel=5;Require(f.Game.Prestige(),"Prestige fixture failed.");f.Journal.Load();Require(f.Journal.IsSavannaRestPrepared(Roof)&&f.Journal.IsSavannaRestPrepared(Ring)&&f.Data().savannaRest.origin.victoryReceipt==o,"Prestige erased earned scene.");
   // Switching SavePathOverride before any Load must already hide the first profile's rights, so
   // queries have to follow the current path rather than the last loaded data.
   f.Game.SavePathOverride=f.Other;Require(!f.Journal.SavannaRestUnlocked&&!f.Journal.IsSavannaRestPrepared(first),"Before-load query leaked foreign rights.");Require(PortLegacyFixture81.StartJourney(f.Game),"Second profile start failed.");f.Journal.Load();Require(!f.Journal.SavannaRestUnlocked&&f.Journal.PrepareSavannaRest(first)==PortSavannaPrepareResult.Locked,"New profile inherited scene.");
   f.Game.SavePathOverride=f.Profile;Require(PortLegacyFixture81.StartJourney(f.Game),"Profile return failed.");f.Journal.Load();Require(f.Journal.IsSavannaRestPrepared(first)&&f.Journal.IsSavannaRestPrepared(second),"Returning profile lost scene.");
   Require(f.Game.StartAdventure(),"Original route failed.");f.Journal.Load();Require(!f.Journal.SavannaRestUnlocked&&f.Journal.PrepareSavannaRest(first)==PortSavannaPrepareResult.Locked,"Original consumed Journey scene.");
   Require(PortLegacyFixture81.StartJourney(f.Game),"Journey route restore failed.");f.Journal.Load();Require(f.Journal.IsSavannaRestPrepared(first)&&f.Journal.IsSavannaRestPrepared(second),"Original modified stored scene.");
  }
 }
 /// <summary>
 /// Starts from a good save with both objects prepared. Unparsable JSON must fall back to the .bak
 /// copy. A future version, a mask without an origin, a receipt absent from the stored list, an
 /// unknown object bit, or both copies unreadable must make progression unavailable and leave the
 /// bad file exactly as written.
 /// </summary>
 static void PersistenceValidation(PortGame source){
  using(var f=new Fixture(source)){
   f.Start("amberSavanna");f.Win();Require(f.Journal.PrepareSavannaRest(Roof)==PortSavannaPrepareResult.Saved&&f.Journal.PrepareSavannaRest(Ring)==PortSavannaPrepareResult.Saved,"Backup setup failed.");string good=File.ReadAllText(f.Sidecar);
   // The recovered state has Roof but not Ring, so the backup holds the sidecar as it stood before
   // the Ring write.
   File.WriteAllText(f.Sidecar,"{ broken");f.Journal.Load();Require(f.Journal.ProgressionAvailable&&f.Journal.IsSavannaRestPrepared(Roof)&&!f.Journal.IsSavannaRestPrepared(Ring),"Valid previous backup not recovered.");
   foreach(string bad in new[]{"{\"version\":5}","{\"version\":3,\"savannaRest\":{\"preparedMask\":1}}"}){File.WriteAllText(f.Sidecar,bad);f.Journal.Load();Require(!f.Journal.ProgressionAvailable&&!f.Journal.SavannaRestUnlocked&&f.Journal.PrepareSavannaRest(Roof)==PortSavannaPrepareResult.Locked&&File.ReadAllText(f.Sidecar)==bad,"Future/inconsistent data was repaired into rights or rewritten.");}
   // A fresh GUID gives an origin whose receipt does not appear among the stored victoryReceipts.
   var noReceipt=JsonUtility.FromJson<PortLegacyJourneySave>(good);noReceipt.savannaRest.origin.victoryReceipt=Guid.NewGuid().ToString("N");string missing=JsonUtility.ToJson(noReceipt);File.WriteAllText(f.Sidecar,missing);f.Journal.Load();Require(!f.Journal.ProgressionAvailable&&!f.Journal.SavannaRestUnlocked&&File.ReadAllText(f.Sidecar)==missing,"Missing receipt accepted.");
   var unknown=JsonUtility.FromJson<PortLegacyJourneySave>(good);unknown.savannaRest.preparedMask=1<<2;string foreign=JsonUtility.ToJson(unknown);File.WriteAllText(f.Sidecar,foreign);f.Journal.Load();Require(!f.Journal.ProgressionAvailable&&File.ReadAllText(f.Sidecar)==foreign,"Unknown object bit was silently overwritten.");
   File.WriteAllText(f.Sidecar,"{ broken");File.WriteAllText(f.Sidecar+".bak","{ broken");string snapshot=File.ReadAllText(f.Sidecar);f.Journal.Load();Require(!f.Journal.ProgressionAvailable&&f.Journal.PrepareSavannaRest(Roof)==PortSavannaPrepareResult.Locked&&File.ReadAllText(f.Sidecar)==snapshot,"Unreadable primary/backup overwritten.");
  }
 }
 /// <summary>
 /// Builds a fully populated origin for amberSavanna stage 1 on the standard expedition and mode,
 /// tied to the given receipt.
 /// </summary>
 static PortSavannaRestOrigin Origin(string receipt){return new PortSavannaRestOrigin{victoryReceipt=receipt,biomeId="amberSavanna",stage=1,expeditionId="standard",chronicleMode="standard"};}
 /// <summary>
 /// Deals health*100+1000 in one private DamageEnemy call, far beyond the remaining health; an
 /// enemy with 50 health takes 6000.
 /// </summary>
 static void Kill(PortGame game,PortEnemy enemy){Invoke(game,"DamageEnemy",enemy,enemy.health*100f+1000f,enemy.x,enemy.y,false);}
 /// <summary>
 /// Fails with the method's name instead of a NullReferenceException when the method is not found;
 /// because Public is not among the flags, public methods are never found here.
 /// </summary>
 static object Invoke(PortGame game,string name,params object[] args){var method=typeof(PortGame).GetMethod(name,Private);Require(method!=null,"Native method missing: "+name);return method.Invoke(game,args);}
 /// <summary>
 /// A file cannot be written where a directory of that name exists, so writes to path fail while
 /// action runs. An existing file is parked at path.held and moved back afterwards, and a leftover
 /// path.tmp is deleted. Directory.Delete is non-recursive and throws if anything was created
 /// inside.
 /// </summary>
 static void Blocked(string path,Action action){string held=path+".held";bool existed=File.Exists(path);if(existed)File.Move(path,held);Directory.CreateDirectory(path);try{action();}finally{Directory.Delete(path,false);if(existed)File.Move(held,path);if(File.Exists(path+".tmp"))File.Delete(path+".tmp");}}
 static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException("PORT_SAVANNA_REST_TEST_FAILED: "+message);}
 sealed class Fixture:IDisposable{
  public readonly string Profile,Other,Sidecar;public readonly PortGame Game;public readonly PortLegacyJourney Journal;readonly GameObject holder;
  /// <summary>
  /// The GUID suffix keeps this profile apart from the real one and from other fixtures. The
  /// component is disabled so Unity does not update it between the test's own calls. The journal is
  /// attached to the game before its first Load.
  /// </summary>
  public Fixture(PortGame source){Profile=source.ProfileSavePath+".rest-"+Guid.NewGuid().ToString("N");Other=Profile+".other";Sidecar=Profile+".chronicle.json";holder=new GameObject("Savanna rest isolated native fixture");Game=holder.AddComponent<PortGame>();Game.enabled=false;Game.SavePathOverride=Profile;Require(PortLegacyFixture81.StartJourney(Game),"Fixture Journey failed.");Journal=new PortLegacyJourney(Game,null);Game.LegacyJourney=Journal;Journal.Load();}
  /// <summary>
  /// Clears the buff-choice and auto flags and sets the stage first, so each run starts from the
  /// same flags whatever the previous step left.
  /// </summary>
  public void Start(string biome,int stage=1,string expedition="standard"){Game.State.pendingCombatChoice=false;Game.State.autoCombat.active=false;Game.State.currentStageLevel=stage;Require(Game.SetBiome(biome)&&Game.SetExpedition(expedition)&&Game.StartCombat()&&Game.State.inCombat,"Native hunt fixture failed.");}
  /// <summary>
  /// The boss kill on its own must mark the boss defeated and end combat; no flags are set by hand.
  /// </summary>
  public void Win(){Invoke(Game,"SpawnBoss");PortEnemy b=Game.State.enemies.Find(e=>e.isBoss);Require(b!=null,"Native boss absent.");Kill(Game,b);Require(Game.State.bossDefeated&&!Game.State.inCombat,"Native boss kill did not end combat.");}
  /// <summary>
  /// Reads the sidecar from disk on each call, so checks see what was actually written rather than
  /// the journal's memory.
  /// </summary>
  public PortLegacyJourneySave Data(){return JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(Sidecar));}
  /// <summary>
  /// The journal is disposed before its GameObject is destroyed; then the save, backup and temp
  /// files of both profiles and their sidecars are deleted if present.
  /// </summary>
  public void Dispose(){Journal.Dispose();UnityEngine.Object.DestroyImmediate(holder);foreach(string stem in new[]{Profile,Other})foreach(string suffix in new[]{"",".bak",".tmp",".chronicle.json",".chronicle.json.bak",".chronicle.json.tmp"})if(File.Exists(stem+suffix))File.Delete(stem+suffix);}
 }
}}
