/*
 * Runs a bounded, scripted play-through of a fresh Journey profile and writes a JSON report of
 * what the native game code did. The coroutine Run checks its preconditions, then Session.Begin
 * proves the profile is fresh, seeds the game's random source, buys the free sword levels and
 * starts stage 1. After that, one Session.Step runs per rendered frame: it steers, casts Freeze
 * and ticks combat, or settles a pending victory, or visits the hub and restarts. Finish saves,
 * reloads the profile and all services, and compares snapshots. The Report object is shared state
 * that every step fills in and that is written to disk even on error.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Reflection; using UnityEngine;
namespace AlbeTec {
/// <summary>
/// Budget is in stopwatch wall seconds. Shop order breaks cost ties in the hub, because the
/// cheapest search keeps the first entry it finds. Private reaches the non-public CombatTick method
/// and random field.
/// </summary>
public static class PortFreshJourneyProbe { const float Budget=600; const int Seed=7319; static readonly string[] Shop={"maxHealth1","attackSpeed","damageBoost1","coinMultiplier","projectileSpeed","maxHealth2","damageBoost2","bow","dagger","hammer","movementClicks1"}; const BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
/// <summary>
/// Serialized with JsonUtility as the summary file. The policy texts are fixed strings, while error
/// and outcome are set only by Step or Fail.
/// </summary>
[Serializable] public sealed class Report { public int version=1,seed=7319; public string utc,unityVersion,output,profile,error="",outcome="",policy="Single natural Journey; native Stage 1 standard/Urwald replayed within the wall bound to observe earned level 5 and Freeze. All nine free sword levels, then cheapest affordable listed HP/damage/weapons/utility upgrades; attackSpeed and projectileSpeed each at most level 1. Native eligible achievement claims and affordable allies. Only native level-gated Freeze is used. Eight-direction exact-position bot steering is an advantage, not human/fairness evidence or proof of full-stage progression.",fixturePolicy="No stage, health, enemy, position, currency, token, prestige, boss, unlock or skill fixture. Explicit diagnostic arena 1104x656 and RNG seed 7319 only. Fresh StartJourney on unique profile.",clockPolicy="One reflected native CombatTick(min(Time.deltaTime,0.1)) per actual yielded rendered frame, while PortApp.Update runs Chronicle Tick once. No synthetic waits or cooldown writes. Cooldowns use Time.realtimeSinceStartup. 600 stopwatch wall seconds maximum, plus settlement/checkpoint/reload overhead. Disabled Core.Update means periodic autosave is absent; native transactions and final checkpoint still save.",skillEvidence="Zero native casts is a valid diagnostic outcome; it does not prove skill usability or cooldown decay.";
 /// <summary>
 /// The counters feed the integrity gate in Finish. In particular zeroCostPurchases must end at
 /// exactly 9 and saveFailures and cooldownMismatches at 0.
 /// </summary>
 public float budgetSeconds=Budget,wallSeconds,coreSeconds,maxFrameWallGap,maxRawFrameDelta; public int frames,clampedFrames,stageVictories,deaths,nativeBossKills,acceptedSkillCasts,zeroCostPurchases,paidPurchases,achievementClaims,allyBuys,saveFailures,cooldownMismatches;public bool completed,startedFresh,seedApplied,checkpointSaved,reloadMatched,effectiveScriptedClassSelection,skillsReloadMatched,purchasesReloadMatched,achievementsReloadMatched,alliesReloadMatched,journalReloadMatched;public int immediateRepeatRejections;public Snapshot fresh,final,reloaded;public List<Purchase> purchases=new List<Purchase>();public List<Claim> claims=new List<Claim>();public List<AllyBuy> allies=new List<AllyBuy>();public List<SkillCast> skills=new List<SkillCast>();public List<CooldownSample> cooldownSamples=new List<CooldownSample>();public List<StageRun> stages=new List<StageRun>();public List<Stamp> events=new List<Stamp>();public List<PortCreatureRecord> journalBeforeReload=new List<PortCreatureRecord>(),journalAfterReload=new List<PortCreatureRecord>(); }
/// <summary>
/// Point-in-time copy of game and legacy state, taken as fresh, final and reloaded, so that Finish
/// can compare final against reloaded.
/// </summary>
[Serializable] public sealed class Snapshot { public float wall,core,health,maxHealth,toolDamage,attackSpeed,projectileSpeed;public int level,stage,maxStageUnlocked,completedStages,sword,kills,claimedCount;public double coins,xp,requiredXp,bossTokens,prestigePoints;public bool inCombat,pendingChoice;public List<string> unlockedSkills=new List<string>(),claimedAchievements=new List<string>(),purchasedAllies=new List<string>(); }
[Serializable] public sealed class Purchase { public string id;public float wall;public int playerLevel,beforeLevel,afterLevel;public double cost,coinsBefore,coinsAfter;public float healthBefore,healthAfter,damageBefore,damageAfter,speedBefore,speedAfter; }
[Serializable] public sealed class Claim { public string id;public float wall;public int playerLevel;public double progress,threshold,coinsBefore,coinsAfter,tokensBefore,tokensAfter; }
[Serializable] public sealed class AllyBuy { public string id;public float wall;public int playerLevel,tokenCost;public double prestigeCost,tokensBefore,tokensAfter,prestigeBefore,prestigeAfter; }
/// <summary>
/// nativeCastAccepted comes from the ChronicleSkill event counter rather than from the UseSkill
/// return value, which is kept separately in useAccepted.
/// </summary>
[Serializable] public sealed class SkillCast { public string id;public int stage,playerLevel;public float wall,nativeRealtime,cooldownBefore,cooldownAfter;public bool useAccepted,targetAccepted,nativeCastAccepted,recast,immediateRepeatRejected; }
/// <summary>
/// expectedRemaining is computed from the realtime recorded at cast plus the cooldown reported just
/// after the cast, and error is its absolute gap to the native value.
/// </summary>
[Serializable] public sealed class CooldownSample { public string id;public float wall,nativeRealtime,castRealtime,dueRealtime,expectedRemaining,actualRemaining,error; }
[Serializable] public sealed class StageRun { public int stage,startLevel,endLevel,kills;public float startWall,endWall,coreSeconds,endHealth;public bool bossSpawned,bossKilled,victory,death;public string outcome=""; }
[Serializable] public sealed class Stamp { public string name,detail; public float wall,core;public int stage,playerLevel; }
/// <summary>
/// tickArgs is one array reused for every reflected CombatTick call. due and castTime hold only
/// skills whose cast was accepted, so SampleCooldowns never looks up a missing key.
/// </summary>
sealed class Session : IDisposable { readonly PortGame game;readonly PortLegacyJourney legacy;readonly PortFieldJournal journal;readonly PortExcavation excavation;readonly PortFieldTrail trail;readonly Report report;readonly string summary;readonly System.Diagnostics.Stopwatch timer=new System.Diagnostics.Stopwatch();readonly MethodInfo combatTick=typeof(PortGame).GetMethod("CombatTick",Private);readonly object[] tickArgs=new object[1];readonly Dictionary<string,float> due=new Dictionary<string,float>(),castTime=new Dictionary<string,float>();readonly Dictionary<string,int> acceptedById=new Dictionary<string,int>();
 /// <summary>
 /// run and boss belong to the current stage and are cleared when it starts or ends. The three
 /// next* times gate the hub, progress and cooldown work, and they start at 0, so each fires on the
 /// first eligible frame.
 /// </summary>
 StageRun run;PortEnemy boss;bool active;float priorRealtime,nextHubWall,nextProgressWall,nextCooldownWall;
 public Session(PortGame game,PortLegacyJourney legacy,PortFieldJournal journal,PortExcavation excavation,PortFieldTrail trail,Report report,string summary){this.game=game;this.legacy=legacy;this.journal=journal;this.excavation=excavation;this.trail=trail;this.report=report;this.summary=summary;}
 /// <summary>
 /// Wall reads 0 until Begin starts the stopwatch, and Dispose stops it.
 /// </summary>
 public bool Done{get;private set;} float Wall=>(float)timer.Elapsed.TotalSeconds;
 /// <summary>
 /// Checks that CombatTick was found before any state is touched, because Step invokes it blindly
 /// through reflection.
 /// </summary>
 public void Begin(){if(combatTick==null)throw new MissingMethodException("CombatTick");if(game.State.inCombat||game.State.pendingCombatChoice||game.State.autoCombat.active||legacy.HasPendingVictory)throw new InvalidOperationException("Fresh Journey must begin idle.");
 // Any nonzero currency, stage, level, skill or sword level above 1 means the profile is not
 // fresh, and the run aborts before it buys anything.
 if(legacy.CompletedStages!=0||game.State.playerLevel!=1||game.State.currentStageLevel!=1||game.State.maxStageUnlocked!=1||game.State.coins!=0||game.State.bossTokens!=0||game.State.prestigePoints!=0||game.State.crystalShards!=0||game.State.darkEssence!=0||game.State.ancientRunes!=0||game.State.soulFragments!=0||game.State.divineOrbs!=0||game.State.unlockedSkills.Count!=0||game.Level("sword")!=1)throw new InvalidOperationException("Fresh profile contains progression.");
 // The arena size is set before the fresh snapshot and before any steering, and Steer's edge
 // penalty reads the same width and height.
 game.OriginalCanvasWidth=1104;game.OriginalCanvasHeight=656;report.fresh=Snap();report.startedFresh=game.IsJourney&&legacy.ProgressionAvailable&&game.ProfileSavePath==report.profile&&report.fresh.completedStages==0;
 // Success is proven by reference equality, reading back the exact Random instance just assigned.
 FieldInfo random=typeof(PortGame).GetField("random",Private);if(random==null)throw new MissingFieldException("PortGame.random");var seeded=new System.Random(Seed);random.SetValue(game,seeded);report.seedApplied=random.GetValue(game)==seeded;if(!report.startedFresh||!report.seedApplied)throw new InvalidOperationException("Fresh/seed proof failed.");
 // Handlers are subscribed and active is set before the first purchase, so any events the
 // purchases and the first stage raise are recorded. The loop runs nine times, so sword goes from
 // level 1 to level 10, and each purchase must cost 0.
 game.Notice+=Notice;game.CreatureEvent+=Creature;game.CombatEvent+=Combat;active=true;timer.Start();priorRealtime=Time.realtimeSinceStartup;for(int i=1;i<10;i++)Buy("sword",true);HubPolicy();StartStage();}
 /// <summary>
 /// Throws if PortGame was re-enabled or timeScale changed, since either would let something
 /// besides this loop advance combat. For example, a raw delta of 0.25 counts as a clamped frame,
 /// and combat advances only 0.1.
 /// </summary>
 public void Step(){if(game.enabled||!Mathf.Approximately(Time.timeScale,1f))throw new InvalidOperationException("Clock ownership changed.");float real=Time.realtimeSinceStartup;report.maxFrameWallGap=Mathf.Max(report.maxFrameWallGap,real-priorRealtime);priorRealtime=real;report.maxRawFrameDelta=Mathf.Max(report.maxRawFrameDelta,Time.deltaTime);if(Time.deltaTime>.1f)report.clampedFrames++;report.frames++;if(Wall>=Budget){report.outcome="600 wall second bound";Done=true;return;}
  // Combat is checked again after Steer and CastSkills because either may end it. The tick is
  // skipped in that case, and EndStage still runs. Only the clamped dt is added to coreSeconds,
  // for the whole report and for the current stage.
  if(game.State.inCombat){Steer();CastSkills();if(game.State.inCombat){float dt=Mathf.Min(Time.deltaTime,.1f);if(dt<0||float.IsNaN(dt)||float.IsInfinity(dt))throw new InvalidOperationException("Invalid actual frame delta.");report.coreSeconds+=dt;if(run!=null)run.coreSeconds+=dt;tickArgs[0]=dt;combatTick.Invoke(game,tickArgs);}SampleCooldowns();if(!game.State.inCombat)EndStage();}
  else if(legacy.HasPendingVictory){if(!legacy.TryCommitPendingVictory())throw new IOException("Pending victory: "+legacy.SaveProblem);}
  else if(Wall>=nextHubWall){if(game.State.maxStageUnlocked>25)throw new InvalidOperationException("Illegal stage unlock.");HubPolicy();StartStage();}
  // The report is rewritten every 30 wall seconds. The first write happens on the first Step,
  // because nextProgressWall starts at 0.
  if(Wall>=nextProgressWall){nextProgressWall=Wall+30;report.wallSeconds=Wall;File.WriteAllText(summary,JsonUtility.ToJson(report,true));Debug.Log("PORT_FRESH_JOURNEY_PROGRESS: wall="+report.wallSeconds.ToString("0")+" stage="+game.State.currentStageLevel+" wins="+report.stageVictories+" deaths="+report.deaths+" casts="+report.acceptedSkillCasts);}
  // Any save problem the legacy service reports ends the run through Fail in Run.
  if(!string.IsNullOrEmpty(legacy.SaveProblem))throw new IOException(legacy.SaveProblem); }
 /// <summary>
 /// ClaimReady runs before the shop, before allies and before skills, because claims change coins
 /// and tokens and so change what is affordable.
 /// </summary>
 void HubPolicy(){if(game.State.inCombat)throw new InvalidOperationException("Hub policy during combat.");ClaimReady();
  // Greedy cheapest-first buying, capped at 20 purchases per hub visit. For example, with
  // maxHealth1 at 10 and bow at 10, maxHealth1 wins because the comparison is strict. attackSpeed
  // and projectileSpeed are skipped once they reach level 1.
  for(int guard=0;guard<20;guard++){string chosen=null;double best=double.PositiveInfinity;foreach(string id in Shop){if(((id=="attackSpeed"||id=="projectileSpeed")&&game.Level(id)>=1)||!game.IsVisible(id)||!game.CanBuy(id))continue;double cost=game.Cost(id);if(cost<best){best=cost;chosen=id;}}if(chosen==null)break;Buy(chosen,false);}   
  // Only allies not yet owned are tried. A rejected buy that CanBuy approved ends the run, and a
  // successful one records token and prestige balances before and after.
  ClaimReady();foreach(PortDef ally in PortCatalog.Allies){if(game.Level(ally.id)!=0||!game.CanBuy(ally.id))continue;var r=new AllyBuy{id=ally.id,wall=Wall,playerLevel=game.State.playerLevel,tokenCost=ally.bossTokenCost,prestigeCost=ally.baseCost,tokensBefore=game.State.bossTokens,prestigeBefore=game.State.prestigePoints};if(!game.BuyAlly(ally.id))throw new InvalidOperationException("Affordable ally rejected: "+ally.id);r.tokensAfter=game.State.bossTokens;r.prestigeAfter=game.State.prestigePoints;report.allies.Add(r);report.allyBuys++;}
  // Unlocks every catalog skill whose unlockLevel the player has reached, and an unlock the game
  // refuses is treated as an error.
  ClaimReady();foreach(PortDef skill in PortCatalog.Skills){if(game.State.playerLevel<skill.unlockLevel||game.IsSkillUnlocked(skill.id))continue;if(!game.UnlockSkill(skill.id))throw new InvalidOperationException("Legal skill unlock rejected: "+skill.id);Stamp("SkillUnlocked",skill.id+" level="+game.State.playerLevel);}
  // A pending class selection is not expected on a fresh profile with no prestige, so it aborts
  // the run.
  if(game.State.currentClass=="PENDING_CLASS_SELECTION")throw new InvalidOperationException("Unexpected pending class state in non-prestige fresh Journey.");
 }
 /// <summary>
 /// An achievement is claimed when it is still unclaimed (level 0) and its progress has reached the
 /// catalog unlockLevel, which serves as the threshold. For example, progress 50 against threshold
 /// 50 is claimed.
 /// </summary>
 void ClaimReady(){foreach(PortDef ach in PortCatalog.Achievements){if(game.Level(ach.id)!=0||game.AchievementProgress(ach.id)<ach.unlockLevel)continue;var r=new Claim{id=ach.id,wall=Wall,playerLevel=game.State.playerLevel,progress=game.AchievementProgress(ach.id),threshold=ach.unlockLevel,coinsBefore=game.State.coins,tokensBefore=game.State.bossTokens};if(!game.ClaimAchievement(ach.id))throw new InvalidOperationException("Eligible claim rejected: "+ach.id);r.coinsAfter=game.State.coins;r.tokensAfter=game.State.bossTokens;report.claims.Add(r);report.achievementClaims++;}}
 /// <summary>
 /// The cost is read before buying. Sword levels in Begin must be free. A purchase counts only if
 /// its level rose by exactly one, and the cost then sorts it into the zero-cost or paid counter.
 /// </summary>
 void Buy(string id,bool requireFree){var r=new Purchase{id=id,wall=Wall,playerLevel=game.State.playerLevel,beforeLevel=game.Level(id),cost=game.Cost(id),coinsBefore=game.State.coins,healthBefore=game.State.maxHealth,damageBefore=game.State.toolDamage,speedBefore=game.State.attackSpeed};if(requireFree&&r.cost!=0)throw new InvalidOperationException("Sword cost unexpectedly nonzero.");if(!game.CanBuy(id)||!game.BuyNode(id))throw new InvalidOperationException("Legal purchase rejected: "+id);r.afterLevel=game.Level(id);r.coinsAfter=game.State.coins;r.healthAfter=game.State.maxHealth;r.damageAfter=game.State.toolDamage;r.speedAfter=game.State.attackSpeed;if(r.afterLevel!=r.beforeLevel+1)throw new InvalidOperationException("Purchase level did not increase.");report.purchases.Add(r);if(r.cost==0)report.zeroCostPurchases++;else report.paidPurchases++;}
 /// <summary>
 /// Always selects stage 1. If the game offers a combat buff, the first offered id is taken, and
 /// combat must be active afterwards, or the run aborts.
 /// </summary>
 void StartStage(){int id=1;if(!game.SelectStage(id)||!game.StartCombat())throw new InvalidOperationException("Native stage start failed: "+id);if(game.State.pendingCombatChoice){var ids=game.BuffChoiceIds;if(ids==null||ids.Length==0||!game.ChooseCombatBuff(ids[0]))throw new InvalidOperationException("Native offered combat buff rejected.");}if(!game.State.inCombat)throw new InvalidOperationException("Stage did not enter combat.");run=new StageRun{stage=id,startLevel=game.State.playerLevel,startWall=Wall};report.stages.Add(run);boss=null;Stamp("StageStarted","stage="+id);}
 /// <summary>
 /// The outcome prefers victory over death when both flags are set. The pending victory is
 /// committed here, and the next hub visit waits one wall second.
 /// </summary>
 void EndStage(){if(run==null)return;run.endWall=Wall;run.endLevel=game.State.playerLevel;run.endHealth=game.State.currentHealth;run.kills=game.State.combatKills;run.outcome=run.victory?"BossVictory":run.death?"Death":"Ended";if(!legacy.TryCommitPendingVictory())throw new IOException("Stage settlement: "+legacy.SaveProblem);Stamp("StageEnded",run.outcome+" stage="+run.stage);run=null;boss=null;nextHubWall=Wall+1f;}
 /// <summary>
 /// The target is the boss while it is alive, or else the nearest living enemy by squared distance.
 /// It stays null when no enemy is alive.
 /// </summary>
 void Steer(){Vector2 p=new Vector2(game.State.player.x,game.State.player.y);PortEnemy target=boss!=null&&boss.health>0?boss:null;if(target==null){float best=float.PositiveInfinity;foreach(PortEnemy e in game.State.enemies)if(e.health>0){float d=(new Vector2(e.x,e.y)-p).sqrMagnitude;if(d<best){best=d;target=e;}}}
  // Tests eight headings 45 degrees apart, each at a probe point 35 units ahead. wall is the
  // smallest edge-to-edge clearance from that point to any enemy other than the target, starting
  // at 300.
  float bestScore=float.NegativeInfinity;Vector2 bestDir=Vector2.right;for(int i=0;i<8;i++){float a=i*Mathf.PI/4;Vector2 d=new Vector2(Mathf.Cos(a),Mathf.Sin(a));Vector2 n=p+d*35;float wall=300;foreach(PortEnemy e in game.State.enemies)if(e!=target)wall=Mathf.Min(wall,Vector2.Distance(n,new Vector2(e.x,e.y))-e.radius-game.State.player.radius);
   // Clearance is capped at 80 so that open space cannot outweigh the target terms, which gives a
   // maximum of 104.
   float score=Mathf.Min(80,wall)*1.3f;
   // Probe points within 35 units of the arena edge lose 1000, which outweighs every other term.
   if(n.x<35||n.y<35||n.x>game.OriginalCanvasWidth-35||n.y>game.OriginalCanvasHeight-35)score-=1000;
   // The score falls with the distance from a preferred range, which is touching plus 25 for a
   // boss and 80 otherwise. For example, a normal target 100 away costs 20. Overlapping within 8
   // units of contact costs a further 500.
   if(target!=null){float dist=Vector2.Distance(n,new Vector2(target.x,target.y));score-=Mathf.Abs(dist-(target.isBoss?target.radius+game.State.player.radius+25:80));if(dist<target.radius+game.State.player.radius+8)score-=500;}
   if(score>bestScore){bestScore=score;bestDir=d;}}
  // The first steering frame begins a keyboard move, and later frames only update its direction.
  if(game.KeyboardMoving)game.UpdateKeyboardMove(bestDir);else game.BeginKeyboardMove(bestDir);}
 /// <summary>
 /// Freeze is tried only once its cooldown is at most 0.001 and a living enemy exists. The cast
 /// counts only if the ChronicleSkill event fired during UseSkill. An accepted cast records its due
 /// time, takes an immediate sample, and must then refuse an instant repeat, or the run aborts.
 /// </summary>
 void CastSkills(){if(!game.State.inCombat||!game.IsSkillUnlocked("freezeSkill")||game.SkillCooldownRemaining("freezeSkill")>.001f)return;bool live=false;foreach(PortEnemy e in game.State.enemies)if(e.health>0){live=true;break;}if(!live)return;var r=new SkillCast{id="freezeSkill",stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel,wall=Wall,nativeRealtime=Time.realtimeSinceStartup,cooldownBefore=game.SkillCooldownRemaining("freezeSkill"),recast=acceptedById.ContainsKey("freezeSkill")};int before=report.acceptedSkillCasts;r.useAccepted=game.UseSkill("freezeSkill");r.nativeCastAccepted=report.acceptedSkillCasts>before;r.cooldownAfter=game.SkillCooldownRemaining("freezeSkill");report.skills.Add(r);if(r.nativeCastAccepted&&r.cooldownAfter>0){acceptedById["freezeSkill"]=acceptedById.ContainsKey("freezeSkill")?acceptedById["freezeSkill"]+1:1;float now=Time.realtimeSinceStartup;castTime["freezeSkill"]=now;due["freezeSkill"]=now+r.cooldownAfter;SampleOne("freezeSkill",now);int count=report.acceptedSkillCasts;r.immediateRepeatRejected=!game.UseSkill("freezeSkill")&&report.acceptedSkillCasts==count;if(r.immediateRepeatRejected)report.immediateRepeatRejections++;else throw new InvalidOperationException("Freeze immediate cooldown repeat was accepted.");}}
 /// <summary>
 /// Samples every recorded skill at most every 0.25 wall seconds.
 /// </summary>
 void SampleCooldowns(){if(Wall<nextCooldownWall)return;nextCooldownWall=Wall+.25f;foreach(KeyValuePair<string,float> kv in due)SampleOne(kv.Key,Time.realtimeSinceStartup);}
 /// <summary>
 /// For example, with due at 12.0 and now at 10.5 the expected value is 1.5. A native reading of
 /// 1.52 gives an error of 0.02, and only errors above 0.05 count as mismatches, which fail the
 /// final gate.
 /// </summary>
 void SampleOne(string id,float now){float expected=Mathf.Max(0,due[id]-now),actual=game.SkillCooldownRemaining(id),err=Mathf.Abs(expected-actual);report.cooldownSamples.Add(new CooldownSample{id=id,wall=Wall,nativeRealtime=now,castRealtime=castTime[id],dueRealtime=due[id],expectedRemaining=expected,actualRemaining=actual,error=err});if(err>.05f)report.cooldownMismatches++;}
 /// <summary>
 /// Events are ignored once Dispose clears active. A boss event outside a stage is also ignored.
 /// The boss reference is set even on the kill event, and Steer stops targeting it once its health
 /// drops to 0 or below.
 /// </summary>
 void Creature(PortEnemy enemy,bool killed){if(!active||enemy==null)return;if(run!=null&&enemy.isBoss){boss=enemy;if(killed){run.bossKilled=true;report.nativeBossKills++;Stamp("NativeBossKilled",enemy.name);}else{run.bossSpawned=true;Stamp("NativeBossSpawn",enemy.name+" hp="+enemy.maxHealth);}}}
 /// <summary>
 /// The ChronicleSkill count is what CastSkills compares around its UseSkill calls.
 /// </summary>
 void Combat(string id){if(!active)return;if(id=="ChronicleSkill")report.acceptedSkillCasts++;if(id=="BossVictory"){report.stageVictories++;if(run!=null)run.victory=true;Stamp("NativeBossVictory","");}else if(id=="Death"){report.deaths++;if(run!=null)run.death=true;Stamp("NativeDeath","");}}
 /// <summary>
 /// Counts game notices that start with the save-failure prefix, compared by ordinal, and Finish
 /// requires the count to be zero.
 /// </summary>
 void Notice(string message){if(message!=null&&message.StartsWith("Save failed: ",StringComparison.Ordinal))report.saveFailures++;}
 void Stamp(string name,string detail){report.events.Add(new Stamp{name=name,detail=detail,wall=Wall,core=report.coreSeconds,stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel});}
  /// <summary>
  /// The list fields include only entries with a level above 0, so ids that are present but at
  /// level 0 do not affect the reload comparison.
  /// </summary>
  Snapshot Snap(){PortState s=game.State;var r=new Snapshot{wall=Wall,core=report.coreSeconds,health=s.currentHealth,maxHealth=s.maxHealth,toolDamage=s.toolDamage,attackSpeed=s.attackSpeed,projectileSpeed=s.projectileSpeed,level=s.playerLevel,stage=s.currentStageLevel,maxStageUnlocked=s.maxStageUnlocked,completedStages=legacy.CompletedStages,sword=game.Level("sword"),kills=s.achievementStats.zombieKills,claimedCount=s.achievementStats.claimedCount,coins=s.coins,xp=s.currentXP,requiredXp=s.requiredXP,bossTokens=s.bossTokens,prestigePoints=s.prestigePoints,inCombat=s.inCombat,pendingChoice=s.pendingCombatChoice};foreach(PortLevel x in s.unlockedSkills)if(x.level>0)r.unlockedSkills.Add(x.id);foreach(PortLevel x in s.claimedAchievements)if(x.level>0)r.claimedAchievements.Add(x.id);foreach(PortLevel x in s.allyUpgrades)if(x.level>0)r.purchasedAllies.Add(x.id);return r;}
 /// <summary>
 /// At the budget end, any running combat is exited through the game and settled like a normal
 /// stage end. A pending victory is then committed, and the checkpoint save must succeed with no
 /// save failures seen.
 /// </summary>
 public void Finish(){if(game.State.inCombat){Stamp("BudgetExit","native ExitCombat at bounded end");if(!game.ExitCombat())throw new InvalidOperationException("Native budget exit failed.");EndStage();}if(!legacy.TryCommitPendingVictory())throw new IOException("Final Chronicle settlement: "+legacy.SaveProblem);report.checkpointSaved=game.TrySave();if(!report.checkpointSaved||report.saveFailures!=0||!string.IsNullOrEmpty(legacy.SaveProblem))throw new IOException("Native checkpoint/save failed.");report.final=Snap();
  // The journal is copied and saved before StartJourney reloads the profile, and each service then
  // reloads from disk. For purchases, the last afterLevel for each id is the level expected after
  // reload.
  report.journalBeforeReload=CopyJournal();journal.Save();if(!game.StartJourney())throw new IOException("Final profile reload failed.");legacy.Load();journal.Load();excavation.Load();trail.Load();report.reloaded=Snap();report.journalAfterReload=CopyJournal();report.journalReloadMatched=SameJournal(report.journalBeforeReload,report.journalAfterReload);report.purchasesReloadMatched=true;var expected=new Dictionary<string,int>();foreach(Purchase p in report.purchases)expected[p.id]=p.afterLevel;foreach(KeyValuePair<string,int> kv in expected)if(game.Level(kv.Key)!=kv.Value)report.purchasesReloadMatched=false;report.achievementsReloadMatched=Same(report.final.claimedAchievements,report.reloaded.claimedAchievements);report.alliesReloadMatched=Same(report.final.purchasedAllies,report.reloaded.purchasedAllies);report.skillsReloadMatched=Same(report.final.unlockedSkills,report.reloaded.unlockedSkills);
  // Integer and double fields must match exactly, while float stats allow a 0.0001 tolerance.
  report.reloadMatched=legacy.ProgressionAvailable&&string.IsNullOrEmpty(legacy.SaveProblem)&&report.final.level==report.reloaded.level&&report.final.stage==report.reloaded.stage&&report.final.maxStageUnlocked==report.reloaded.maxStageUnlocked&&report.final.completedStages==report.reloaded.completedStages&&report.final.sword==report.reloaded.sword&&report.final.coins==report.reloaded.coins&&report.final.xp==report.reloaded.xp&&report.final.requiredXp==report.reloaded.requiredXp&&report.final.bossTokens==report.reloaded.bossTokens&&report.final.prestigePoints==report.reloaded.prestigePoints&&Mathf.Abs(report.final.health-report.reloaded.health)<.0001f&&Mathf.Abs(report.final.maxHealth-report.reloaded.maxHealth)<.0001f&&Mathf.Abs(report.final.toolDamage-report.reloaded.toolDamage)<.0001f&&Mathf.Abs(report.final.attackSpeed-report.reloaded.attackSpeed)<.0001f&&Mathf.Abs(report.final.projectileSpeed-report.reloaded.projectileSpeed)<.0001f&&report.purchasesReloadMatched&&report.achievementsReloadMatched&&report.alliesReloadMatched&&report.skillsReloadMatched&&report.journalReloadMatched;
  if(!report.reloadMatched)throw new InvalidOperationException("Fresh profile/services reload mismatch.");
  report.skillEvidence=report.acceptedSkillCasts>0?"Native ChronicleSkill events accepted. Individual casts, recasts and realtime cooldown samples are recorded.":"No native skill cast; skill usability and cooldown decay are not established.";
  // Exactly nine zero-cost purchases are required, matching the sword loop in Begin.
  report.wallSeconds=Wall;report.completed=report.zeroCostPurchases==9&&report.saveFailures==0&&report.cooldownMismatches==0&&report.checkpointSaved&&report.reloadMatched;if(!report.completed)throw new InvalidOperationException("Fresh diagnostic integrity gate failed.");}
/// <summary>
/// Ignores order. Lists are treated as equal when their counts match and every element of a appears
/// in b.
/// </summary>
static bool Same(List<string> a,List<string> b){if(a.Count!=b.Count)return false;foreach(string x in a)if(!b.Contains(x))return false;return true;}
 /// <summary>
 /// Copies each record field by field, so the before list keeps its values whatever the reload does
 /// to the journal's records.
 /// </summary>
 List<PortCreatureRecord> CopyJournal(){var copy=new List<PortCreatureRecord>();foreach(PortCreatureRecord r in journal.Records)copy.Add(new PortCreatureRecord{id=r.id,encounters=r.encounters,defeats=r.defeats});return copy;}
 /// <summary>
 /// Records are matched by id, and their encounters and defeats must be equal.
 /// </summary>
 static bool SameJournal(List<PortCreatureRecord> before,List<PortCreatureRecord> after){if(before.Count!=after.Count)return false;foreach(PortCreatureRecord entry in before){PortCreatureRecord match=after.Find(x=>x.id==entry.id);if(match==null||match.encounters!=entry.encounters||match.defeats!=entry.defeats)return false;}return true;}
 /// <summary>
 /// Errors from the reflected CombatTick call come wrapped in TargetInvocationException, so the
 /// inner exception is reported when there is one. Setting Done stops the Run loop.
 /// </summary>
 public void Fail(Exception e){Exception actual=e is TargetInvocationException&&e.InnerException!=null?e.InnerException:e;report.error=actual.GetType().Name+": "+actual.Message;report.outcome="diagnostic error";report.wallSeconds=Wall;Done=true;}
 /// <summary>
 /// Unsubscribes the same handlers Begin added and stops any keyboard move.
 /// </summary>
 public void Dispose(){active=false;game.Notice-=Notice;game.CreatureEvent-=Creature;game.CombatEvent-=Combat;game.EndKeyboardMove();timer.Stop();}}
/// <summary>
/// Requires the PortGame to be disabled and timeScale to be 1, the same checks Step repeats every
/// frame. It refuses to overwrite an existing summary, so each output directory holds one run.
/// </summary>
public static IEnumerator Run(PortGame game,PortLegacyJourney legacy,PortFieldJournal journal,PortExcavation excavation,PortFieldTrail trail,string output){if(game==null||legacy==null||journal==null||excavation==null||trail==null||game.LegacyJourney!=legacy||game.enabled||!Mathf.Approximately(Time.timeScale,1f))throw new InvalidOperationException("Fresh probe requires the disabled isolated Core and all bound services.");Directory.CreateDirectory(output);string path=Path.Combine(output,"fresh-journey-summary.json");if(File.Exists(path))throw new IOException("Refusing to overwrite fresh Journey summary.");
var report=new Report{utc=DateTime.UtcNow.ToString("O"),unityVersion=Application.unityVersion,output=Path.GetFullPath(output),profile=game.ProfileSavePath};var session=new Session(game,legacy,journal,excavation,trail,report,path);
 // If Begin fails, Fail sets Done, so the frame loop never runs and Finish is skipped.
 try{try{session.Begin();}catch(Exception e){session.Fail(e);}
 // Yields before each Step, so the first Step runs on the frame after Begin.
 while(!session.Done){yield return null;try{session.Step();}catch(Exception e){session.Fail(e);}}
 // Reload verification runs only when no error has been recorded.
 if(string.IsNullOrEmpty(report.error))try{session.Finish();}catch(Exception e){session.Fail(e);}}
 finally{session.Dispose();File.WriteAllText(path,JsonUtility.ToJson(report,true));}
 // Throws after the summary is written, so the file exists even for incomplete runs.
 if(!report.completed)throw new InvalidOperationException("Fresh Journey diagnostic incomplete: "+report.error);Debug.Log("PORT_FRESH_JOURNEY_PROBE_OK: stages="+report.stageVictories+" deaths="+report.deaths+" casts="+report.acceptedSkillCasts+" wall="+report.wallSeconds+" summary="+path);}
}}
