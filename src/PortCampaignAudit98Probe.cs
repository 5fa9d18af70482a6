/*
 * Runs a scripted game campaign as a Unity coroutine and records its results. It first checks that
 * the loaded profile matches one exact starting state. It then drives every rendered frame itself:
 * it ticks the Chronicle, Journal and FieldTrail services, steers the hero, casts skills and
 * invokes the private CombatTick by reflection. Between stages it claims achievements, buys
 * upgrades, allies and skills, then starts the lowest uncompleted stage from 5 to 10. Run owns a
 * Session whose calls must go in order: Begin once, Step once per frame until Done, then Finish
 * and Reload only while no error is recorded. Every step fills one shared Report, which is written
 * as JSON periodically and again at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AlbeTec {
public static class PortCampaignAudit98Probe {
    /// <summary>
    /// Wall-clock limit in stopwatch seconds. Step checks it before doing anything else, so the run
    /// stops as "budget-limited" on the first frame whose Wall reaches 720.
    /// </summary>
    const float Budget = 720f;
    /// <summary>
    /// Used to find the non-public instance CombatTick on PortGame. If the lookup returns null, the
    /// baseline Require in Begin fails.
    /// </summary>
    static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// The purchase loop in HubPolicy scans these groups in this order. A later candidate replaces
    /// the current pick only when its score is strictly greater, so on a tie the earlier entry
    /// wins.
    /// </summary>
    static readonly PortDef[][] ShopGroups = {PortCatalog.NormalUpgrades, PortCatalog.Weapons, PortCatalog.ClassWeapons, PortCatalog.ClassSkills};

    /// <summary>
    /// One receipt per hub transaction. Receipt fills the before-fields and Complete fills the
    /// after-fields, so the checks in HubPolicy and Buy work on these before/after deltas.
    /// </summary>
    [Serializable] public sealed class ActionReceipt { public string kind,id,detail; public int frame,stage,level,beforeLevel,afterLevel,stageMask; public float wall,core,healthBefore,healthAfter; public double cost,coinsBefore,coinsAfter,tokensBefore,tokensAfter,prestigeBefore,prestigeAfter; public bool eligible,accepted; }
    /// <summary>
    /// One entry per started stage. The victory, death and boss flags are set by the Combat and
    /// Creature handlers while this run is current. EndStage then picks the outcome, with victory
    /// taking precedence over death.
    /// </summary>
    [Serializable] public sealed class StageRun { public int stage,startLevel,endLevel,kills,startMask,endMask; public float startWall,endWall,coreSeconds,endHealth; public bool eventAttempt,victory,death,bossSpawned,bossKilled; public string outcome,storedVictoryReceipt; }
    /// <summary>
    /// Appended once per Step that passes the frame guards. Reload requires the count of these
    /// receipts to equal frames, and their frame numbers to be distinct.
    /// </summary>
    [Serializable] public sealed class FrameReceipt { public int frame,stage,mask,eventProgress,livingEnemies; public float wall,dt,health,x,y,eventSeconds; public bool eventMarker,eventComplete,coreTick,inCombatAfter; }
    /// <summary>
    /// Snapshot of the pending offline-reward fields. It is serialized to JSON and compared as a
    /// string, so any change to any field breaks equality.
    /// </summary>
    [Serializable] public sealed class OfflineOfferReceipt { public float seconds; public int kills; public double coins,xp,crystals,dark,runes,souls,orbs; }
    [Serializable] public sealed class EventReceipt { public int frame,stage,stageMask,beforeProgress,afterProgress,hitSignals; public float wall,core,x,y,targetX,targetY,secondsBefore,healthBeforeCoreTick,healthAfterCoreTick,maximumHealth,expectedCappedHeal,observedNetHealth; public bool completed,capped; public string healthMeasurement; }
    /// <summary>
    /// Serialized with JsonUtility, so only public serializable fields appear in the summary. The
    /// summary is written every 30 wall seconds from Step and once more in Run's finally block.
    /// </summary>
    [Serializable] public sealed class Report {
        /// <summary>
        /// lastCoreFrame and lastServiceFrame start at -1 so that the duplicate-frame guards pass
        /// on the first frame. In the stage masks, bit i-1 set means stage i is completed.
        /// </summary>
        public int version=1,initialStageMask,finalStageMask,frames,lastCoreFrame=-1,lastServiceFrame=-1,coreTicks,chronicleTicks,clampedFrames,stageMask,highestStageEntered,stageVictories,deaths,zeroCostPurchases,paidPurchases,failedPurchases,achievementClaims,allyBuys,classSelections,acceptedSkillCasts,immediateRepeatRejections,cooldownMismatches,cooldownSampleCount,activeCooldownSamples,validCooldownSamples,saveFailures,eventAttempts,offlineClaimCalls,offlineClaimActions;
        public float budgetSeconds=Budget,wallSeconds,coreSeconds,maxFrameWallGap,maxRawFrameDelta;
        /// <summary>
        /// These policy texts are stored verbatim in the report; no code here reads them.
        /// cooldownCoverage stays "no-samples" until SampleCooldowns records its first sample.
        /// </summary>
        public string utc,unityVersion,profile,output,initialStateJson,initialChronicleJson,finalChronicleJson,reloadedChronicleJson,finalStateJson,reloadedStateJson,selectedClass,outcome="",error="",cooldownCoverage="no-samples",initialOfflineOfferJson,finalOfflineOfferJson,reloadedOfflineOfferJson,policy="Continuation of the verified earned91 Level7/stageMask15 family, preserving its nine free sword purchases (already10). Lowest uncompleted frontier5 through10 only, retrying the same frontier after death. Native claims, class, skills, allies and live-tree purchases only; positive live-damage/defense utility per coin prefers useful available combat upgrades over raw cheapest, with exact native prices and deltas recorded. No prestige reset, old-stage farms, offline claims or optional events. Native SetEncounterEvent(off) explicitly clears the source's optional trailRoute selection.",fixturePolicy="No HP, resources, unlock, position, enemy, spawn, boss, win, encounter target, deadline or cooldown fixtures. The earned91 profile family is copied byte-for-byte into an isolated new path; source files remain read-only. Arena1104x656 is explicit; normal RNG remains untouched. Exact enemy/marker positions inform the scripted sixteen-direction bot, an advantage that does not establish human fairness or play time. Native keyboard API calls are synthetic inputs, not physical keys.",clockPolicy="Core.Update and PortApp.Update are disabled. Exactly one reflected CombatTick(min(actual Time.deltaTime,.1)) per active yielded rendered frame in combat; exactly one diagnostic-owned Chronicle/Journal/FieldTrail service pass per active yielded frame. Shared frame guards and per-frame receipts detect duplicates. Cooldowns use real Time.realtimeSinceStartup, with actual echoGuard reductions observed; the observation oracle ends at each native hunt boundary, and sample coverage is reported separately. Periodic Core autosave is absent; native transactions, journal intervals and final checkpoint/reload remain active. At most720 stopwatch wall seconds plus bounded settlement/reload/capture drainage.",reloadComparisonPolicy="Raw final/reloaded State JSON and initial/final/reloaded pending-offer JSON are retained. Detached comparison copies omit native save timestamps, recalculated unclaimed offline offers, and transient battleArmor, which native ApplyUpgrades resets on StartJourney; earned values and rights are compared unchanged.",offlineClaimOraclePolicy="This diagnostic contains zero calls to ClaimOffline and no OfflineClaim actions. The pending offer must stay unchanged throughout the active campaign segment. Native StartJourney invokes CalculateOffline, so after reload pending-offer identity is observational only: recalculation or clearing is not a claim. noOfflineClaim requires segment preservation, zero recorded claim calls/actions, and exact normalized final/reloaded earned-state equality, including actual coins, XP, materials, level, achievements and rights; only documented pending offers, save timestamp and transient battleArmor are omitted. Raw offer JSON remains available for independent inspection.";
        public bool sourceCopied=true,sourceBaselineMatched,eventOffSelected,noOfflineClaim,offlineOfferPreservedDuringCampaign,offlineOfferIdentityAfterReload,earnedStateReloadMatched,goalReached,budgetLimited,periodicCoreAutosave,checkpointSaved,reloadMatched,chronicleReloadMatched,journalReloadMatched,excavationReloadMatched,fieldTrailReloadMatched,completed,stageRightsMatched,frameOwnershipMatched,frontierOrderMatched,nativeVictoryReceiptsMatched,eventUnlocked,eventSelected,eventCompleted,speedCapsPreserved;
        public List<string> initialVictoryReceipts=new List<string>(), newVictoryReceipts=new List<string>(), unlockedBiomes=new List<string>(), captures=new List<string>(), recruitedIds=new List<string>();
        public List<ActionReceipt> actions=new List<ActionReceipt>(); public List<StageRun> stages=new List<StageRun>(); public List<FrameReceipt> frameReceipts=new List<FrameReceipt>(); public List<EventReceipt> eventReceipts=new List<EventReceipt>();
        public List<PortFreshJourneyProbe.SkillCast> skills=new List<PortFreshJourneyProbe.SkillCast>(); public List<PortFreshJourneyProbe.CooldownSample> cooldownSamples=new List<PortFreshJourneyProbe.CooldownSample>(); public List<PortFreshJourneyProbe.Stamp> events=new List<PortFreshJourneyProbe.Stamp>(); public List<PortCreatureRecord> journalBeforeReload=new List<PortCreatureRecord>(), journalAfterReload=new List<PortCreatureRecord>();
        /// <summary>
        /// Filled in Begin from the state before any action, so the report keeps the starting
        /// pending-offline values and the starting sword level.
        /// </summary>
        public double initialPendingOfflineCoins,initialPendingOfflineXP; public int initialSwordLevel;
    }

    /// <summary>
    /// Exposes the Session normalization to other code, removing save time, battleArmor and
    /// pending-offline fields before comparison.
    /// </summary>
    public static string NormalizeState(string json)=>Session.Normalize(json);

    /// <summary>
    /// Coroutine entry point. Every Session call is wrapped so that an exception becomes a recorded
    /// error instead of escaping mid-frame. The summary is always written, and the coroutine throws
    /// at the end only if the run did not complete.
    /// </summary>
    public static IEnumerator Run(PortGame game, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, string output, Action<string> capture, Action refreshView) {
        // Core must be disabled because Step supplies the only combat ticks. The chronicle service
        // passed in must be the same instance the game holds, or the victory checks would read the
        // wrong object.
        if (game==null || legacy==null || journal==null || dig==null || trail==null || game.enabled || !ReferenceEquals(game.LegacyJourney,legacy)) throw new InvalidOperationException("Campaign98 requires disabled isolated Core and five bound services.");
        // Refuses to run if a summary already exists at this path. This throw happens before any
        // Session exists or any game state changes.
        string summary=Path.Combine(output,"campaign-audit98-summary.json"); if (File.Exists(summary)) throw new IOException("Campaign98 summary overwrite refused.");
        // The Session gets this same Report instance, so the final Write sees every change the
        // Session made.
        var r=new Report{utc=DateTime.UtcNow.ToString("O"),unityVersion=Application.unityVersion,profile=game.ProfileSavePath,output=Path.GetFullPath(output)}; var s=new Session(game,legacy,journal,dig,trail,r,summary,capture,refreshView);
        try {
            // If Begin fails, Fail sets Done, so the frame loop below does not run and Finish and
            // Reload are skipped because error is set.
            try { s.Begin(); } catch (Exception e) { s.Fail(e);} 
            // The yield comes before each Step, so every Step runs on a new frame; the per-frame
            // guards in Step depend on this. Exceptions, including those wrapped by the reflected
            // tick, go to Fail.
            while (!s.Done) { yield return null; try { s.Step(); } catch (Exception e) { s.Fail(e);} }
            // Finish waits for the end of a frame plus one more frame, and runs only if no error
            // has been recorded so far.
            yield return new WaitForEndOfFrame(); yield return null; if (string.IsNullOrEmpty(r.error)) { try { s.Finish(); } catch (Exception e) { s.Fail(e);} }
            // Reload is gated the same way, so it never runs after Finish has recorded an error.
            yield return new WaitForEndOfFrame(); yield return null; if (string.IsNullOrEmpty(r.error)) { try { s.Reload(); } catch (Exception e) { s.Fail(e);} }
        } finally { Write(); }
        // Reached only after the finally block has written the summary. Reload sets completed;
        // when Reload's final Require fails, Fail also stores the reason in error.
        if (!r.completed) throw new InvalidOperationException("Campaign98 diagnostic failed: "+r.error);
        UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT98_DIAGNOSTIC: outcome="+r.outcome+" mask="+r.stageMask+" wins="+r.stageVictories+" wall="+r.wallSeconds);
        // Disposes first, so the event handlers are detached, keyboard movement ends and the timer
        // stops before the report is serialized.
        void Write(){ s.Dispose(); File.WriteAllText(summary,JsonUtility.ToJson(r,true)); }
    }

    sealed class Session:IDisposable {
        readonly PortGame game; readonly PortLegacyJourney legacy; readonly PortFieldJournal journal; readonly PortExcavation dig; readonly PortFieldTrail trail; readonly Report r; readonly string summary; readonly Action<string> capture; readonly Action refresh;
        /// <summary>
        /// The CombatTick lookup happens once. tickArgs is reused, and element 0 is set to the
        /// clamped delta before each Invoke.
        /// </summary>
        readonly Stopwatch timer=new Stopwatch(); readonly MethodInfo tick=typeof(PortGame).GetMethod("CombatTick",Private); readonly object[] tickArgs=new object[1];
        /// <summary>
        /// due maps a skill id to the realtime at which its cooldown is expected to end, and castAt
        /// maps it to the cast's realtime. Echo-guard reductions lower every due value. EndStage
        /// clears both maps.
        /// </summary>
        readonly Dictionary<string,float> due=new Dictionary<string,float>(), castAt=new Dictionary<string,float>();
        /// <summary>
        /// previouslyCast marks recasts in the skill records. knownBiomes holds the biomes
        /// accessible so far, so EndStage reports each newly accessible biome once.
        /// </summary>
        readonly HashSet<string> previouslyCast=new HashSet<string>(), knownBiomes=new HashSet<string>();
        /// <summary>
        /// run is null while in the hub. boss is the latest boss reported by Creature. active gates
        /// the event handlers. nextHub, nextReport and nextCooldown are Wall times.
        /// </summary>
        PortCampaignAudit98Probe.StageRun run; PortEnemy boss; bool active; int hitSignals; float priorRealtime,nextHub,nextReport,nextCooldown;
        /// <summary>
        /// Wall is the stopwatch time since Begin started the timer. It is 0 before that.
        /// </summary>
        public bool Done { get; private set; } float Wall => (float)timer.Elapsed.TotalSeconds;
        public Session(PortGame game,PortLegacyJourney legacy,PortFieldJournal journal,PortExcavation dig,PortFieldTrail trail,Report r,string summary,Action<string> capture,Action refresh){this.game=game;this.legacy=legacy;this.journal=journal;this.dig=dig;this.trail=trail;this.r=r;this.summary=summary;this.capture=capture;this.refresh=refresh;}
        /// <summary>
        /// Snapshots the initial state and chronicle file, then requires one exact baseline: intro
        /// version 2, player level 7, max stage 5, mask 15 (stages 1–4), four distinct victory
        /// receipts and sword level 10. It sets the 1104×656 canvas that Steer uses for edge
        /// penalties, and records the native event-off selection as a receipt. A failing Require
        /// throws before any handler is attached.
        /// </summary>
        public void Begin(){var a=game.State;r.initialStateJson=JsonUtility.ToJson(a);r.initialStageMask=Mask();r.initialSwordLevel=game.Level("sword");r.initialChronicleJson=File.ReadAllText(game.ProfileSavePath+".chronicle.json");var save=JsonUtility.FromJson<PortLegacyJourneySave>(r.initialChronicleJson);r.initialVictoryReceipts=new List<string>(save.victoryReceipts);r.sourceBaselineMatched=game.IsJourney&&!game.JourneyIntroPending&&a.journeyIntroVersion==2&&a.playerLevel==7&&a.maxStageUnlocked==5&&Mask()==15&&legacy.CompletedStages==4&&legacy.TotalVictories==4&&r.initialVictoryReceipts.Count==4&&r.initialVictoryReceipts.Distinct().Count()==4&&game.Level("sword")==10;Require(r.sourceBaselineMatched&&tick!=null&&!a.inCombat&&!a.pendingCombatChoice&&!a.autoCombat.active,"verified earned91 baseline");r.initialPendingOfflineCoins=a.pendingOfflineCoins;r.initialPendingOfflineXP=a.pendingOfflineXP;r.initialOfflineOfferJson=OfflineOffer(a);game.OriginalCanvasWidth=1104f;game.OriginalCanvasHeight=656f;var selection=Receipt("EncounterSelection","off");selection.eligible=true;selection.detail="native off selection; optional trailRoute from91 is cleared";selection.accepted=game.SetEncounterEvent("off");Complete(selection);r.eventOffSelected=selection.accepted&&game.SelectedEncounterEventId=="off";Require(r.eventOffSelected,"native explicit optional-event off selection");
            // Seeding the known biomes here means EndStage reports only biomes that become
            // accessible after the campaign starts.
            foreach(PortBiomeProfile b in PortBiomes.Profiles)if(game.CanAccessBiome(b.id))knownBiomes.Add(b.id);
            // Handlers are attached only after all baseline checks pass. nextHub of 1 delays the
            // first hub pass until one wall second after the timer starts.
            game.CombatEvent+=Combat;game.CreatureEvent+=Creature;game.Notice+=Notice;active=true;timer.Start();priorRealtime=Time.realtimeSinceStartup;Capture("98-00-campaign-start-hub.png");nextHub=1f;}
        /// <summary>
        /// One frame of the campaign. In combat it steers, casts and ticks. Out of combat, a
        /// pending victory is committed first; otherwise, once Wall reaches nextHub, the hub policy
        /// runs and the next stage starts.
        /// </summary>
        public void Step(){
            // This branch exits before the guards and before the frame receipt, so the final
            // over-budget frame is neither counted nor ticked.
            if(Wall>=Budget){r.outcome="budget-limited";r.budgetLimited=true;Done=true;return;}
            // The frame guard uses Time.frameCount, so a second Step in the same rendered frame
            // throws instead of ticking services twice.
            Require(!game.enabled&&Mathf.Approximately(Time.timeScale,1f),"clock ownership");Require(r.lastServiceFrame!=Time.frameCount,"one service pass per rendered frame");
            // Tracks the largest real gap between Steps and the largest raw delta. For example, a
            // 0.25 s delta counts as one clamped frame and is ticked as 0.1.
            r.lastServiceFrame=Time.frameCount;r.frames++;float now=Time.realtimeSinceStartup;r.maxFrameWallGap=Mathf.Max(r.maxFrameWallGap,now-priorRealtime);priorRealtime=now;r.maxRawFrameDelta=Mathf.Max(r.maxRawFrameDelta,Time.deltaTime);if(Time.deltaTime>.1f)r.clampedFrames++;
            // Clamps the delta to at most 0.1 s. A zero or non-finite delta stops the run instead
            // of ticking.
            float dt=Mathf.Min(Time.deltaTime,.1f);Require(dt>0f&&!float.IsNaN(dt)&&!float.IsInfinity(dt),"actual bounded delta");
            // Chronicle gets the unscaled delta and FieldTrail gets the clamped one.
            // chronicleTicks must equal frames for the frame-ownership check in Reload.
            legacy.Tick(Time.unscaledDeltaTime);journal.Tick();trail.Tick(dt);r.chronicleTicks++;
            // Steer and CastSkills run before the tick and may themselves end combat. The state is
            // therefore checked again before CombatTick, and again afterwards to decide between
            // sampling and settling.
            if(game.State.inCombat){
                Steer();CastSkills();
                if(game.State.inCombat){
                    // A charge is credited to echo guard only if its timer exceeded dt before the
                    // tick. Each consumed charge lowers every due time by 1 + 0.1 × max(1, level).
                    // For example, two charges at level 3 give 2 × 1.3 = 2.6 s; at level 0 each
                    // charge gives 1.1 s.
                    Require(r.lastCoreFrame!=Time.frameCount,"one Core tick per rendered frame");r.lastCoreFrame=Time.frameCount;r.coreTicks++;int before=game.State.echoGuardCharges;bool active=game.State.echoGuardTimer>dt;tickArgs[0]=dt;tick.Invoke(game,tickArgs);r.coreSeconds+=dt;if(run!=null)run.coreSeconds+=dt;int observed=active?Math.Max(0,before-game.State.echoGuardCharges):0;if(observed>0){float reduction=observed*(1f+.1f*Math.Max(1,game.Level("echoGuard")));foreach(string key in due.Keys.ToArray())due[key]-=reduction;Stamp("EchoGuardReduction",reduction.ToString("0.000"));}
                }
                // If combat ended on this frame, EndStage settles the run in the same frame, so no
                // cooldown sample is taken against stale due times.
                if(game.State.inCombat)SampleCooldowns();else EndStage();
            }else if(legacy.HasPendingVictory){Require(legacy.TryCommitPendingVictory(),"pending victory commit");}else if(Wall>=nextHub){HubPolicy();StartStage();}
            // Recomputed every frame. Buying a second attackSpeed or projectileSpeed level stops
            // the run here, matching the skip in the purchase loop.
            r.stageMask=Mask();r.speedCapsPreserved=game.Level("attackSpeed")<=1&&!(game.Level("projectileSpeed")>1);Require(r.speedCapsPreserved,"shop speed caps");
            // coreTick is true only when CombatTick ran on this same frame. Reload compares the
            // count of such receipts with coreTicks.
            r.frameReceipts.Add(new FrameReceipt{frame=Time.frameCount,wall=Wall,dt=dt,stage=game.State.currentStageLevel,mask=r.stageMask,eventProgress=game.EncounterProgress,livingEnemies=game.State.enemies.Count(e=>e.health>0f),health=game.State.currentHealth,x=game.State.player.x,y=game.State.player.y,eventSeconds=game.EncounterSecondsLeft,eventMarker=game.EncounterMarkerActive,eventComplete=game.EncounterCompleted,coreTick=r.lastCoreFrame==Time.frameCount,inCombatAfter=game.State.inCombat});
            // nextReport starts at 0, so the first Step writes a summary; later writes follow
            // every 30 wall seconds.
            if(refresh!=null)refresh();if(Wall>=nextReport){nextReport=Wall+30f;r.wallSeconds=Wall;File.WriteAllText(summary,JsonUtility.ToJson(r,true));UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT98_PROGRESS: wall="+Wall.ToString("0")+" stage="+game.State.currentStageLevel+" mask="+r.stageMask+" wins="+r.stageVictories+" event="+game.EncounterProgress);}
            // Notice counts "Save failed: " messages, so any failed native save, or a Chronicle
            // save problem, ends the run on the frame it appears.
            Require(r.saveFailures==0&&string.IsNullOrEmpty(legacy.SaveProblem),"native save/Chronicle health");}
        /// <summary>
        /// Runs in this order: claims, then the sword check, then class, then up to 96 upgrade
        /// buys, then allies, then skill unlocks, with achievement claims repeated between steps.
        /// Each upgrade buy picks the highest positive utility per coin among visible, unlocked,
        /// buyable items with nonzero cost; the loop stops when none qualifies.
        /// </summary>
        void HubPolicy(){
            // The sword check repeats at every hub pass, so any change to the sword level since
            // Begin stops the run here.
            Require(!game.State.inCombat,"hub-only transactions");ClaimReady();Require(game.Level("sword")==10,"preserve source native sword10; no repeated free funding");ClaimReady();
            // A class is chosen only when the Classes feature is available and none is set. The
            // choice is always warrior, which also fixes the bonus skill used in CastSkills.
            if(game.Access(PortJourneyFeature.Classes).Available&&string.IsNullOrEmpty(game.State.currentClass)){var c=Receipt("Class","warrior");c.eligible=true;c.accepted=game.SelectClass("warrior");Complete(c);Require(c.accepted,"native available class selection");r.classSelections++;}
            // Native live-tree purchase for stages 5-10 is judged by finite combat change per exact coin,
            // preferring useful single-purchase upgrades while retaining the exact native receipt below.
            for(int guard=0;guard<96;guard++){PortDef selected=null;double bestScore=0;foreach(PortDef[] group in ShopGroups)foreach(PortDef d in group){if(d.id.Contains("Spawn")||d.id.Contains("Shiny")||d.id.StartsWith("movementClicks",StringComparison.Ordinal))continue;if((d.id=="attackSpeed"||d.id=="projectileSpeed")&&game.Level(d.id)>=1)continue;double cost=game.Cost(d.id);double score=CombatUtility(d)/Math.Max(1,cost);if(cost>0&&score>bestScore&&game.IsVisible(d.id)&&game.IsUnlocked(d.id)&&game.CanBuy(d.id)){selected=d;bestScore=score;}}if(selected==null)break;Buy(selected.id);}
            // Achievements are checked again after purchases, before ally spending.
            ClaimReady();
            // Each ally is bought at most once, and only at level 0. The receipt must show coins
            // unchanged, boss tokens reduced by bossTokenCost and prestige reduced by baseCost,
            // each within 0.001.
            foreach(PortDef d in PortCatalog.Allies)if(game.Level(d.id)==0&&game.CanBuy(d.id)){var a=Receipt("Ally",d.id);a.eligible=true;a.cost=game.Cost(d.id);a.accepted=game.BuyAlly(d.id);Complete(a);Require(a.accepted&&a.afterLevel==a.beforeLevel+1&&Math.Abs(a.tokensBefore-a.tokensAfter-d.bossTokenCost)<.001&&Math.Abs(a.prestigeBefore-a.prestigeAfter-d.baseCost)<.001&&Math.Abs(a.coinsBefore-a.coinsAfter)<.001,"native eligible ally purchase/currency delta "+d.id);r.allyBuys++;}
            // Unlocks every skill whose unlockLevel the player has reached, provided the Skills
            // feature is available. A rejected unlock stops the run.
            ClaimReady();if(game.Access(PortJourneyFeature.Skills).Available)foreach(PortDef d in PortCatalog.Skills)if(game.State.playerLevel>=d.unlockLevel&&!game.IsSkillUnlocked(d.id)){var a=Receipt("SkillUnlock",d.id);a.eligible=true;a.accepted=game.UnlockSkill(d.id);Complete(a);Require(a.accepted,"native level-gated skill unlock");}
            Require(game.SelectedEncounterEventId=="off","optional event remains off");
        }
        /// <summary>
        /// Heuristic combat value used for ranking purchases; the first matching branch wins. With
        /// toolDamage 20, a damageBoost of effect 0.1 scores 2, and at a cost of 50 that is 0.04
        /// per coin. Any unmatched id scores 1.
        /// </summary>
        double CombatUtility(PortDef d){
            if(d.category=="weapon")return d.baseDamage;
            if(d.id.StartsWith("damageBoost",StringComparison.Ordinal))return game.State.toolDamage*d.effect;
            if(d.id.StartsWith("maxHealth",StringComparison.Ordinal))return d.effect*.12;
            // Crit chance is weighted by the extra multiplier above 1, floored at 1. With a
            // multiplier of 1.5, the factor is therefore 1, not 0.5.
            if(d.id.StartsWith("critChance",StringComparison.Ordinal))return game.State.toolDamage*d.effect*Math.Max(1f,game.State.critMultiplier-1f);
            if(d.id.StartsWith("critDamage",StringComparison.Ordinal))return game.State.toolDamage*d.effect*game.State.critChance;
            if(d.id=="ironSkin")return 18;if(d.id=="battleHardened")return 30;if(d.id=="warriorwhirlwind")return 45;
            if(d.id=="cleaveMastery"||d.id=="advancedCleave")return game.State.toolDamage*.25;
            if(d.id=="crushingBlows")return game.State.toolDamage*.15;if(d.id=="heavySwing")return game.State.toolDamage*.08;if(d.id=="lastStand")return game.State.toolDamage*.08;
            if(d.id.StartsWith("chainDamage",StringComparison.Ordinal)||d.id.StartsWith("pierceChance",StringComparison.Ordinal)||d.id.StartsWith("explosion",StringComparison.Ordinal))return game.State.toolDamage*d.effect*.5;
            if(d.id.StartsWith("xpBoost",StringComparison.Ordinal)||d.id.StartsWith("coinMultiplier",StringComparison.Ordinal))return 8f*d.effect;
            if(d.id=="attackSpeed"||d.id=="projectileSpeed")return 2;
            return 1;
        }
        /// <summary>
        /// An achievement counts as claimed once its level is nonzero. Its unlockLevel is used as
        /// the progress threshold, and a rejected eligible claim stops the run.
        /// </summary>
        void ClaimReady(){
            foreach(PortDef d in PortCatalog.Achievements)if(game.Level(d.id)==0&&game.AchievementProgress(d.id)>=d.unlockLevel){var a=Receipt("Achievement",d.id);a.eligible=true;a.detail="progress="+game.AchievementProgress(d.id)+" threshold="+d.unlockLevel;a.accepted=game.ClaimAchievement(d.id);Complete(a);Require(a.accepted,"native eligible achievement claim");r.achievementClaims++;}
        }
        /// <summary>
        /// Eligibility is re-read at purchase time. A rejected purchase is counted and then thrown.
        /// An accepted purchase must raise the level by exactly 1 and lower coins by exactly the
        /// quoted cost, within 0.001.
        /// </summary>
        void Buy(string id){var a=Receipt("Purchase",id);a.eligible=game.CanBuy(id);a.cost=game.Cost(id);a.detail="native combat utility="+CombatUtility(PortCatalog.Find(id)).ToString("0.000")+" per coin="+(CombatUtility(PortCatalog.Find(id))/Math.Max(1,a.cost)).ToString("0.000000");a.accepted=a.eligible&&game.BuyNode(id);Complete(a);if(!a.accepted){r.failedPurchases++;throw new InvalidOperationException("Campaign98 selected purchase rejected "+id);}Require(a.afterLevel==a.beforeLevel+1&&Math.Abs(a.coinsBefore-a.coinsAfter-a.cost)<.001,"native purchase level/currency delta");if(a.cost==0)r.zeroCostPurchases++;else r.paidPurchases++;}
        /// <summary>
        /// Captures the before-values for the item id. For ids that are not levelled items, such as
        /// "off" or "warrior", beforeLevel is whatever game.Level returns for that id.
        /// </summary>
        ActionReceipt Receipt(string kind,string id)=>new ActionReceipt{kind=kind,id=id,frame=Time.frameCount,wall=Wall,core=r.coreSeconds,stage=game.State.currentStageLevel,level=game.State.playerLevel,stageMask=Mask(),beforeLevel=game.Level(id),coinsBefore=game.State.coins,tokensBefore=game.State.bossTokens,prestigeBefore=game.State.prestigePoints,healthBefore=game.State.currentHealth};
        /// <summary>
        /// Reads the after-values from live state and appends the receipt. The caller must set
        /// accepted before calling this.
        /// </summary>
        void Complete(ActionReceipt a){a.afterLevel=game.Level(a.id);a.coinsAfter=game.State.coins;a.tokensAfter=game.State.bossTokens;a.prestigeAfter=game.State.prestigePoints;a.healthAfter=game.State.currentHealth;r.actions.Add(a);}
        /// <summary>
        /// Picks the lowest stage from 5 to 10 not yet completed; for example, with stages 1–6 done
        /// it starts stage 7. After a death the same stage is chosen again. Reaching 11 means all
        /// are done. When a buff choice is pending, the first offered buff is taken.
        /// </summary>
        void StartStage(){int stage=5;while(stage<=10&&legacy.HasCompletedStage(stage))stage++;if(stage==11){r.goalReached=true;r.outcome="goal-reached";Done=true;return;}Require(stage>=5&&stage<=10&&!legacy.HasCompletedStage(stage),"only new lowest uncompleted frontier5..10");Require(stage<=game.State.maxStageUnlocked,"frontier is natively unlocked");Require(legacy.SelectMode("standard")&&game.SetBiome("jungle")&&game.SetExpedition("standard")&&game.SelectStage(stage)&&game.StartCombat(),"native frontier selection/start");if(game.State.pendingCombatChoice)Require(game.ChooseCombatBuff(game.BuffChoiceIds[0]),"native offered buff");Require(game.State.inCombat,"native combat entered");run=new StageRun{stage=stage,startLevel=game.State.playerLevel,startWall=Wall,startMask=Mask(),eventAttempt=false};r.stages.Add(run);boss=null;r.highestStageEntered=Math.Max(r.highestStageEntered,stage);Stamp("StageStarted","stage="+stage+" event=off");if(refresh!=null)refresh();}
        /// <summary>
        /// Victory outranks death in the outcome. The pending victory is committed before the mask
        /// is read. A victory must add exactly one receipt to the chronicle file beyond the initial
        /// and previously new ones, and that receipt is recorded against this run.
        /// </summary>
        void EndStage(){if(run==null)return;run.endWall=Wall;run.endLevel=game.State.playerLevel;run.endHealth=game.State.currentHealth;run.kills=game.State.combatKills;run.outcome=run.victory?"BossVictory":run.death?"Death":"NativeExit";Require(legacy.TryCommitPendingVictory(),"native stage settlement");run.endMask=Mask();if(run.victory){Require(run.bossSpawned&&run.bossKilled&&legacy.HasCompletedStage(run.stage),"native boss kill and stored distinct-stage receipt");var after=JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(game.ProfileSavePath+".chronicle.json")).victoryReceipts.Except(r.initialVictoryReceipts.Concat(r.newVictoryReceipts)).ToArray();Require(after.Length==1,"exactly one new stored native victory receipt");run.storedVictoryReceipt=after[0];r.newVictoryReceipts.Add(after[0]);}
            // The cooldown maps are cleared because their realtimes apply only within one combat.
            // nextCooldown is reset so that the next combat samples at once.
            due.Clear();castAt.Clear();nextCooldown=Wall;Stamp("StageEnded",run.outcome+" mask="+run.endMask);if(refresh!=null)refresh();if(run.victory&&run.stage==5)Capture("98-01-stage5-earned.png");if(run.victory&&run.stage==8)Capture("98-02-stage8-earned.png");if(run.victory&&run.stage==10)Capture("98-03-stage10-earned.png");
            // HashSet.Add returns true only for biomes not seen before, so each new map is
            // reported once.
            foreach(PortBiomeProfile b in PortBiomes.Profiles)if(game.CanAccessBiome(b.id)&&knownBiomes.Add(b.id)){r.unlockedBiomes.Add(b.id);Stamp("NativeMapUnlocked",b.id);if(b.id=="emberCoast")Capture("98-04-new-map-unlock-earned.png");}
            // 1023 sets bits 0–9, meaning stages 1–10 are all completed. The next hub pass waits
            // one wall second.
            if((Mask()&1023)==1023){r.goalReached=true;r.outcome="goal-reached";Done=true;}run=null;boss=null;nextHub=Wall+1f;}
        void Steer(){
            // The chase target is the living boss if there is one, otherwise the nearest living
            // enemy. A marker counts only while its encounter is incomplete.
            var hero=new Vector2(game.State.player.x,game.State.player.y);bool marker=game.EncounterMarkerActive&&!game.EncounterCompleted;Vector2 target=game.EncounterTarget;PortEnemy create=boss!=null&&boss.health>0?boss:game.State.enemies.Where(e=>e.health>0).OrderBy(e=>(new Vector2(e.x,e.y)-hero).sqrMagnitude).FirstOrDefault();
            float best=float.NegativeInfinity;Vector2 winner=Vector2.right;
            // Tests 16 headings 22.5° apart, each probing 24 units ahead. Clearance from living
            // enemies is capped at 80 and weighted 0.45 in marker mode or 1.3 otherwise. Probes
            // within 35 of an edge lose 1000. Marker mode subtracts 2.5 × distance to the target;
            // chase mode prefers a stand-off of radius sum + 25 for a boss or 80 otherwise, and
            // subtracts 500 within radius sum + 8.
            for(int i=0;i<16;i++){float a=i*Mathf.PI/8f;var dir=new Vector2(Mathf.Cos(a),Mathf.Sin(a));var next=hero+dir*24f;float clear=300f;foreach(PortEnemy e in game.State.enemies)if(e.health>0)clear=Mathf.Min(clear,Vector2.Distance(next,new Vector2(e.x,e.y))-e.radius-game.State.player.radius);float score=Mathf.Min(80f,clear)*(marker?.45f:1.3f);if(next.x<35f||next.y<35f||next.x>game.OriginalCanvasWidth-35f||next.y>game.OriginalCanvasHeight-35f)score-=1000f;if(marker){score-=Vector2.Distance(next,target)*2.5f;if(clear<0)score-=120f;}else if(create!=null){float d=Vector2.Distance(next,new Vector2(create.x,create.y));score-=Mathf.Abs(d-(create.isBoss?create.radius+game.State.player.radius+25f:80f));if(d<create.radius+game.State.player.radius+8f)score-=500f;}if(score>best){best=score;winner=dir;}}
            // A rejected hold start is stamped but not treated as an error. On later frames the
            // existing hold just changes direction.
            if(game.KeyboardMoving)game.UpdateKeyboardMove(winner);else{bool accepted=game.BeginKeyboardMove(winner);Stamp("KeyboardHold",accepted?"accepted":"rejected; no charge or native condition");}
        }
        /// <summary>
        /// Casts each unlocked skill that is off cooldown, holding healSkill back while health is
        /// at least 75% of max. Casting stops if combat ends. The class bonus skill is cast last,
        /// when owned and ready.
        /// </summary>
        void CastSkills(){if(!game.State.inCombat)return;PortEnemy enemy=boss!=null&&boss.health>0?boss:game.State.enemies.FirstOrDefault(e=>e.health>0);if(enemy==null)return;foreach(PortDef d in PortCatalog.Skills){if(!game.IsSkillUnlocked(d.id)||game.SkillCooldownRemaining(d.id)>.001f)continue;if(d.id=="healSkill"&&game.State.currentHealth>=game.State.maxHealth*.75f)continue;Cast(d.id,enemy);if(!game.State.inCombat)break;}string bonus=game.State.currentClass=="warrior"?"warriorwhirlwind":game.State.currentClass=="mage"?"meteorStorm":"perfectShot";if(game.State.inCombat&&game.Level(bonus)>0&&game.SkillCooldownRemaining(bonus)<=.001f)Cast(bonus,enemy);}
        /// <summary>
        /// A cast counts as natively accepted only if UseSkill raised the ChronicleSkill counter.
        /// focusShot, meteor and deathMark also need a canvas click on the target enemy.
        /// </summary>
        void Cast(string id,PortEnemy enemy){var record=new PortFreshJourneyProbe.SkillCast{id=id,stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel,wall=Wall,nativeRealtime=Time.realtimeSinceStartup,cooldownBefore=game.SkillCooldownRemaining(id),recast=previouslyCast.Contains(id)};int before=r.acceptedSkillCasts;record.useAccepted=game.UseSkill(id);if(record.useAccepted&&(id=="focusShot"||id=="meteor"||id=="deathMark"))record.targetAccepted=game.CanvasClick(enemy.x,enemy.y);record.nativeCastAccepted=r.acceptedSkillCasts>before;record.cooldownAfter=game.SkillCooldownRemaining(id);r.skills.Add(record);
            // For a cast with a positive cooldown, due and cast times are recorded, then an
            // immediate second use must be rejected without a ChronicleSkill event. If that repeat
            // is accepted, the run stops.
            if(record.nativeCastAccepted&&record.cooldownAfter>0&&game.State.inCombat){float now=Time.realtimeSinceStartup;due[id]=now+record.cooldownAfter;castAt[id]=now;previouslyCast.Add(id);int repeatBefore=r.acceptedSkillCasts;record.immediateRepeatRejected=!game.UseSkill(id)&&r.acceptedSkillCasts==repeatBefore;if(record.immediateRepeatRejected)r.immediateRepeatRejections++;else throw new InvalidOperationException("Campaign98 immediate cooldown repeat accepted");}}
        /// <summary>
        /// Sampled at most every 0.25 wall seconds. Expected remaining time is due minus now,
        /// floored at 0. For example, due 12.0 sampled at 11.4 expects 0.6; an actual 0.68 differs
        /// by 0.08 &gt; 0.05 and counts as a mismatch.
        /// </summary>
        void SampleCooldowns(){if(Wall<nextCooldown)return;nextCooldown=Wall+.25f;foreach(KeyValuePair<string,float> pair in due){float native=Time.realtimeSinceStartup;float actual=game.SkillCooldownRemaining(pair.Key);float expected=Mathf.Max(0,pair.Value-native);float error=Mathf.Abs(actual-expected);r.cooldownSamples.Add(new PortFreshJourneyProbe.CooldownSample{id=pair.Key,wall=Wall,nativeRealtime=native,castRealtime=castAt[pair.Key],dueRealtime=pair.Value,actualRemaining=actual,expectedRemaining=expected,error=error});r.cooldownSampleCount++;if(expected>0||actual>0)r.activeCooldownSamples++;if(error>.05f)r.cooldownMismatches++;else r.validCooldownSamples++;r.cooldownCoverage=r.activeCooldownSamples>0?"active-cooldowns-observed":"expired-only-samples";}}
        /// <summary>
        /// Only boss creatures are tracked. Both spawn and kill mark bossSpawned, so a run can
        /// satisfy the boss check even if no separate spawn event was seen.
        /// </summary>
        void Creature(PortEnemy e,bool killed){if(!active||e==null||!e.isBoss)return;boss=e;if(run!=null){run.bossSpawned=true;if(killed)run.bossKilled=true;}Stamp(killed?"NativeBossKilled":"NativeBossSpawn",e.name+" hp="+e.health);}
        /// <summary>
        /// Counts native signals only while active. The victory and death counters feed the checks
        /// in EndStage and Reload.
        /// </summary>
        void Combat(string id){if(!active)return;if(id=="ChronicleSkill")r.acceptedSkillCasts++;if(id=="Hit")hitSignals++;if(id=="BossVictory"){r.stageVictories++;if(run!=null)run.victory=true;}if(id=="Death"){r.deaths++;if(run!=null)run.death=true;}if(id=="BossVictory"||id=="Death")Stamp(id,"native event only");}
        /// <summary>
        /// The prefix match is ordinal and case-sensitive, and each matching notice increments
        /// saveFailures.
        /// </summary>
        void Notice(string text){if(text!=null&&text.StartsWith("Save failed: ",StringComparison.Ordinal))r.saveFailures++;}
        /// <summary>
        /// Bit stage-1 is set for each completed stage from 1 to 25; for example, stages 1–4 done
        /// gives 15.
        /// </summary>
        int Mask(){int mask=0;for(int stage=1;stage<=25;stage++)if(legacy.HasCompletedStage(stage))mask|=1<<(stage-1);return mask;}
        /// <summary>
        /// Repeated names are ignored silently. A ninth distinct capture stops the run. The view is
        /// refreshed before each capture.
        /// </summary>
        void Capture(string name){if(capture==null||r.captures.Contains(name))return;Require(r.captures.Count<8,"capture cap");if(refresh!=null)refresh();capture(name);r.captures.Add(name);}
        void Stamp(string name,string detail){r.events.Add(new PortFreshJourneyProbe.Stamp{name=name,detail=detail,wall=Wall,core=r.coreSeconds,stage=game.State.currentStageLevel,playerLevel=game.State.playerLevel});}
        /// <summary>
        /// Leaves any combat through the native exit and settles it, then commits the Chronicle,
        /// saves the journal and writes a native checkpoint, which must succeed.
        /// </summary>
        public void Finish(){
            if(game.State.inCombat){Stamp("NativeDiagnosticExit",r.outcome);Require(game.ExitCombat(),"native bounded exit");EndStage();}Require(legacy.TryCommitPendingVictory(),"final Chronicle settlement");journal.Save();r.checkpointSaved=game.TrySave();Require(r.checkpointSaved,"final native checkpoint");
            // A stage's right matches when it is completed exactly if it was in the initial mask
            // or won by a recorded run. The pending offline offer must be byte-identical to the
            // one captured in Begin. Final state, class, recruited allies and a journal copy are
            // kept for Reload.
            r.stageMask=Mask();r.stageRightsMatched=true;for(int i=1;i<=25;i++)if(legacy.HasCompletedStage(i)!=((r.initialStageMask&(1<<(i-1)))!=0||r.stages.Any(s=>s.stage==i&&s.victory)))r.stageRightsMatched=false;r.finalStageMask=r.stageMask;r.finalChronicleJson=File.ReadAllText(game.ProfileSavePath+".chronicle.json");Capture("98-05-final-hub.png");r.finalOfflineOfferJson=OfflineOffer(game.State);r.offlineOfferPreservedDuringCampaign=r.initialOfflineOfferJson==r.finalOfflineOfferJson;Require(r.offlineOfferPreservedDuringCampaign,"native pending offline offer unchanged during campaign segment");r.finalStateJson=JsonUtility.ToJson(game.State);r.selectedClass=game.State.currentClass;r.recruitedIds=game.State.allyUpgrades.Where(a=>a.level>0).Select(a=>a.id).ToList();r.journalBeforeReload=CopyJournal();}
        public void Reload(){
            // Signatures are taken before StartJourney reloads the profile, and every service
            // reloads from disk. Offer identity after reload is only recorded, not required,
            // because StartJourney can recalculate the offer.
            string chronicle=ChronicleSignature();string digSignature=JsonUtility.ToJson(dig.State);string trailSignature=TrailSignature();Require(game.StartJourney(),"native final profile reload");legacy.Load();journal.Load();dig.Load();trail.Load();r.reloadedStateJson=JsonUtility.ToJson(game.State);r.reloadedOfflineOfferJson=OfflineOffer(game.State);r.offlineOfferIdentityAfterReload=r.finalOfflineOfferJson==r.reloadedOfflineOfferJson;r.reloadedChronicleJson=File.ReadAllText(game.ProfileSavePath+".chronicle.json");Capture("98-06-reload-hub.png");r.journalAfterReload=CopyJournal();
            // Completion requires all of: reload equality for every service, one service pass per
            // frame, strictly ascending frontier order (a stage repeats only after a death or
            // exit), chronicle receipts equal to initial plus new with 4 + wins victories,
            // matching accepted-cast counts, no zero-cost or failed purchases, no save failures or
            // cooldown mismatches, and either the goal or the budget limit. A goal run also needs
            // at least one cast and one active cooldown sample.
            r.chronicleReloadMatched=chronicle==ChronicleSignature()&&!legacy.HasPendingVictory&&r.finalChronicleJson==r.reloadedChronicleJson;r.excavationReloadMatched=digSignature==JsonUtility.ToJson(dig.State);r.fieldTrailReloadMatched=trailSignature==TrailSignature();r.journalReloadMatched=r.journalBeforeReload.Count==r.journalAfterReload.Count&&r.journalBeforeReload.All(a=>r.journalAfterReload.Any(b=>a.id==b.id&&a.encounters==b.encounters&&a.defeats==b.defeats));r.earnedStateReloadMatched=Normalize(r.finalStateJson)==Normalize(r.reloadedStateJson);r.offlineClaimActions=r.actions.Count(a=>string.Equals(a.kind,"OfflineClaim",StringComparison.OrdinalIgnoreCase)||string.Equals(a.id,"ClaimOffline",StringComparison.OrdinalIgnoreCase));r.noOfflineClaim=r.offlineOfferPreservedDuringCampaign&&r.offlineClaimCalls==0&&r.offlineClaimActions==0&&r.earnedStateReloadMatched;r.reloadMatched=r.earnedStateReloadMatched&&r.chronicleReloadMatched&&r.excavationReloadMatched&&r.fieldTrailReloadMatched&&r.journalReloadMatched;r.frameOwnershipMatched=r.frameReceipts.Count==r.frames&&r.frames==r.chronicleTicks&&r.frameReceipts.Select(f=>f.frame).Distinct().Count()==r.frames&&r.frameReceipts.Count(f=>f.coreTick)==r.coreTicks;int expectedStage=5;r.frontierOrderMatched=true;foreach(StageRun stage in r.stages){if(stage.stage!=expectedStage||stage.stage<5||stage.stage>10)r.frontierOrderMatched=false;if(stage.victory)expectedStage++;}PortLegacyJourneySave reloaded=JsonUtility.FromJson<PortLegacyJourneySave>(r.reloadedChronicleJson);r.nativeVictoryReceiptsMatched=reloaded.victoryReceipts.SequenceEqual(r.initialVictoryReceipts.Concat(r.newVictoryReceipts))&&reloaded.victories==4+r.stageVictories&&r.stages.Count(s=>s.victory)==r.stageVictories&&r.stages.Where(s=>s.victory).All(s=>s.bossSpawned&&s.bossKilled&&!string.IsNullOrEmpty(s.storedVictoryReceipt))&&r.skills.Count(s=>s.nativeCastAccepted)==r.acceptedSkillCasts;r.wallSeconds=Wall;r.completed=r.frameOwnershipMatched&&r.frontierOrderMatched&&r.nativeVictoryReceiptsMatched&&(!r.goalReached||(r.acceptedSkillCasts>0&&r.activeCooldownSamples>0))&&r.sourceBaselineMatched&&r.eventOffSelected&&r.noOfflineClaim&&r.zeroCostPurchases==0&&game.Level("sword")==10&&r.newVictoryReceipts.Count==r.stageVictories&&r.newVictoryReceipts.Distinct().Count()==r.newVictoryReceipts.Count&&r.failedPurchases==0&&r.saveFailures==0&&r.cooldownMismatches==0&&r.stageRightsMatched&&r.checkpointSaved&&r.reloadMatched&&r.speedCapsPreserved&&(r.goalReached||r.budgetLimited);Require(r.completed,"campaign continuation integrity (goal remains separate from valid budget termination)");
        }
        /// <summary>
        /// Compares stage mask, totals and selections. Chronicle fields not listed here are covered
        /// by the raw file comparison in Reload.
        /// </summary>
        string ChronicleSignature()=>Mask()+"|"+legacy.TotalVictories+"|"+legacy.TotalKills+"|"+legacy.TotalSkillCasts+"|"+legacy.SelectedMode+"|"+legacy.SelectedCosmetic;
        /// <summary>
        /// Captures opt-in and hint identity, so a reload that changes any of them breaks trail
        /// equality.
        /// </summary>
        string TrailSignature()=>trail.OptIn+"|"+trail.HasHint+"|"+trail.HintRow+"|"+trail.HintBoardId+"|"+trail.HintReceipt;
        /// <summary>
        /// Copies id, encounters and defeats into new objects, so the before-reload list does not
        /// change when the journal reloads.
        /// </summary>
        List<PortCreatureRecord> CopyJournal()=>journal.Records.Select(a=>new PortCreatureRecord{id=a.id,encounters=a.encounters,defeats=a.defeats}).ToList();
        static string OfflineOffer(PortState s)=>JsonUtility.ToJson(new OfflineOfferReceipt{seconds=s.pendingOfflineSeconds,kills=s.pendingOfflineKills,coins=s.pendingOfflineCoins,xp=s.pendingOfflineXP,crystals=s.pendingCrystalShards,dark=s.pendingDarkEssence,runes=s.pendingAncientRunes,souls=s.pendingSoulFragments,orbs=s.pendingDivineOrbs});
        /// <summary>
        /// Zeroes the save timestamp, battleArmor and every pending-offline field, so two states
        /// compare equal when only these differ.
        /// </summary>
        internal static string Normalize(string json){var s=JsonUtility.FromJson<PortState>(json);s.lastSaveTimeUtcTicks=0;s.battleArmor=0;s.pendingOfflineSeconds=0;s.pendingOfflineCoins=0;s.pendingOfflineXP=0;s.pendingOfflineKills=0;s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0;return JsonUtility.ToJson(s);}
        /// <summary>
        /// Unwraps exceptions thrown inside the reflected CombatTick so the report names the real
        /// cause. Setting Done stops the frame loop.
        /// </summary>
        public void Fail(Exception e){Exception root=e is TargetInvocationException&&e.InnerException!=null?e.InnerException:e;r.error=root.GetType().Name+": "+root.Message;r.outcome="diagnostic-error";r.wallSeconds=Wall;Done=true;}
        /// <summary>
        /// Detaching the handlers and clearing active stops game events from changing the report
        /// after the run ends.
        /// </summary>
        public void Dispose(){active=false;game.CombatEvent-=Combat;game.CreatureEvent-=Creature;game.Notice-=Notice;game.EndKeyboardMove();timer.Stop();}
        /// <summary>
        /// Every failed check becomes an InvalidOperationException, which Run routes to Fail.
        /// </summary>
        static void Require(bool yes,string why){if(!yes)throw new InvalidOperationException("Campaign98: "+why);}
    }
}
}
