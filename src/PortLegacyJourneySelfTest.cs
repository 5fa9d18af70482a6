/*
 * Runs an end-to-end check of the Journey chronicle against a throwaway PortGame whose saves go to
 * a side path next to the source profile. It drives real combat through public calls and, through
 * reflection, private hooks, then asserts the chronicle's counters, unlocks and selections after
 * each step. Storage failures are simulated by putting a directory where a save file should be.
 * The first failed check throws an InvalidOperationException, and the finally block removes the
 * game object and every file the run may have written.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    public static class PortLegacyJourneySelfTest
    {
        /// <summary>
        /// Private instance members only; Invoke uses these flags to reach hooks such as SpawnBoss
        /// and DamageEnemy.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The source game supplies only the base save path; every step runs on a separate PortGame
        /// component created below.
        /// </summary>
        public static void Run(PortGame source)
        {
            // The sidecar name assumes the chronicle stores its data at the profile path plus
            // ".chronicle.json"; the cleanup suffixes in the finally block cover both names.
            string path=source.ProfileSavePath+".chronicle-test", sidecar=path+".chronicle.json";
            var host=new GameObject("Chronicle disposable profile"); var game=host.AddComponent<PortGame>(); PortLegacyJourney journal=null;
            try {
                // The override must be set before StartJourney so that the fresh Journey writes to
                // the disposable path rather than the real profile.
                game.SavePathOverride=path; Require(PortLegacyFixture81.StartJourney(game),"Fresh Journey failed.");
                journal=new PortLegacyJourney(game,null); game.LegacyJourney=journal; journal.Load();
                Require(journal.CompletedStages==0 && !journal.ApexUnlocked && journal.SelectedMode=="standard" && journal.SelectedCosmetic=="natural","Fresh Journey inherited rewards.");
                // Raising the stage and level directly must not unlock anything, because the
                // chronicle grants rights only from victories it has recorded.
                game.State.maxStageUnlocked=25; game.State.playerLevel=100;
                Require(!journal.IsModeUnlocked("meteor") && !journal.Equip("apex") && !journal.SelectMode("brood"),"Debug stage/level granted unearned progression.");
                Require(!journal.SelectMode("unknown") && !journal.Equip("unknown"),"Unknown stable ID was accepted.");
                // Selection must be refused in each busy state: a pending combat choice, active
                // Auto-Hunt, and a running fight.
                game.State.pendingCombatChoice=true; Require(!journal.SelectMode("standard") && !journal.Equip("natural"),"Pending buff allowed Chronicle selection.");
                game.State.pendingCombatChoice=false; game.State.autoCombat.active=true; Require(!journal.SelectMode("standard") && !journal.Equip("natural"),"Auto-Hunt allowed Chronicle selection.");
                game.State.autoCombat.active=false; Start(game,1); Require(!journal.Equip("natural") && !journal.SelectMode("standard"),"Combat allowed selection."); game.ExitCombat();
                Require(journal.CompletedStages==0 && journal.TotalVictories==0,"Abort granted a reward.");
                Start(game,1); Invoke(game,"Die"); Require(journal.CompletedStages==0,"Death granted a reward.");
                Start(game,1); Invoke(game,"RaiseCombatEvent","BossVictory"); Require(journal.CompletedStages==0,"Unbacked event granted a victory."); game.ExitCombat();
                game.State.unlockedSkills.Add(new PortLevel{id="freezeSkill",level=1}); game.State.unlockedSkills.Add(new PortLevel{id="focusShot",level=1});
                Start(game,1); Require(game.UseSkill("freezeSkill"),"Instant cast fixture failed."); Require(game.UseSkill("focusShot"),"Target arm fixture failed.");
                Require(!game.CanvasClick(0,0),"Targeted miss unexpectedly succeeded."); KillCreature(game); Invoke(game,"SpawnBoss");
                var boss=game.State.enemies.Find(enemy=>enemy.isBoss); Require(boss!=null,"Target cast boss fixture failed."); boss.health=1;
                Require(game.UseSkill("focusShot") && game.CanvasClick(boss.x,boss.y) && game.State.bossDefeated,"Committed boss-killing target cast failed.");
                Require(journal.CompletedStages==1 && journal.TotalVictories==1 && journal.TotalKills==1 && journal.TotalSkillCasts==2 && journal.IsCosmeticUnlocked("ember"),"Victory/cast/kill accounting differs from native events.");
                // A second raw BossVictory event plus a tick must leave the victory count where
                // the real win left it.
                int rewarded=journal.TotalVictories; Invoke(game,"RaiseCombatEvent","BossVictory"); journal.Tick(0.1f); Require(journal.TotalVictories==rewarded,"Duplicate event paid twice.");
                Require(journal.Equip("ember") && journal.SelectedCosmetic=="ember","Earned cosmetic did not equip.");
                // With the profile path turned into a directory, the stage 2 win cannot be saved,
                // so the stage must stay uncommitted and the victory must stay pending for retry.
                Start(game,2); Blocked(path,()=>Win(game)); Require(journal.CompletedStages==1 && journal.HasPendingVictory,"Failed source profile commit awarded a stage or lost retry.");
                // Twelve ticks of 0.1 seconds give 1.2 seconds of retries, all against a blocked
                // sidecar, so nothing may be committed.
                Blocked(sidecar,()=>{for(int f=0;f<12;f++)journal.Tick(.1f);}); Require(journal.CompletedStages==1 && journal.TotalVictories==rewarded && journal.HasPendingVictory,"Failed sidecar commit leaked rewards/counters.");
                // With storage restored, the same twelve ticks must commit the pending victory
                // exactly once.
                for(int f=0;f<12;f++)journal.Tick(.1f); Require(journal.HasCompletedStage(2) && journal.TotalVictories==rewarded+1 && !journal.HasPendingVictory,"Restored storage did not commit exactly one pending victory.");
                for(int f=0;f<20;f++)journal.Tick(.1f); Require(journal.TotalVictories==rewarded+1,"Retry tick duplicated a committed reward.");

                Start(game,3); Win(game); Require(journal.IsModeUnlocked("meteor") && journal.SelectMode("meteor"),"Actual stage 3 failed to unlock mode.");
                Blocked(sidecar,()=>Require(!journal.SelectMode("standard") && journal.SelectedMode=="meteor","Failed mode save changed selection."));
                Blocked(sidecar,()=>Require(!journal.Equip("natural") && journal.SelectedCosmetic=="ember","Failed cosmetic save changed equipment."));
                // Winning stages 1 to 5 in meteor mode fills chapter 0 (progress 5) and gives five
                // distinct mode victories.
                for(int i=1;i<=5;i++){Start(game,i);Win(game);}Require(journal.CompletedChapters==1 && journal.ChapterProgress(0)==5 && journal.ModeCompletedStages("meteor")==5 && journal.ModeVictories==5 && journal.HasModeVictory("meteor",3) && journal.IsCosmeticUnlocked("meteorMaster"),"Distinct-stage chapter/mastery accounting failed.");
                Start(game,5); Win(game); Require(journal.ModeVictories==5,"Repeated mode-stage victory inflated mastery.");
                Require(!journal.HasModeVictory("standard",1) && !journal.HasModeVictory("unknown",1) && !journal.HasModeVictory("meteor",26),"Invalid mode-stage query returned true.");
                Require(journal.SelectMode("standard"),"Could not return to standard mode.");
                for(int i=6;i<=20;i++){Start(game,i);Win(game);}
                // After stages 6 to 20 there are four chapters; Apex must already be unlocked
                // while stage 25 and the final cosmetic remain locked.
                Require(journal.CompletedChapters==4 && journal.CompletedStages==20 && journal.IsModeUnlocked("brood") && journal.IsModeUnlocked("frenzy") && journal.ApexUnlocked && !journal.HasCompletedStage(25) && !journal.IsCosmeticUnlocked("dawn"),"Late power must unlock before the final chapter.");
                game.State.playerLevel=5; Require(game.Prestige() && journal.ApexUnlocked && journal.CompletedStages==20,"Prestige erased earned Chronicle progress."); Require(journal.Equip("apex"),"Apex cosmetic could not equip.");
                // Load rereads the sidecar from disk, so these values prove the earlier commits
                // were written, not just held in memory.
                int victories=journal.TotalVictories; journal.Load(); Require(journal.ProgressionAvailable && journal.CompletedStages==20 && journal.TotalVictories==victories && journal.SelectedCosmetic=="apex" && journal.ModeVictories==5,"Reload lost writable progress/equipment/mastery: "+journal.SaveProblem);
                for(int i=21;i<=25;i++){Start(game,i);Win(game);}Require(journal.CompletedChapters==5 && journal.IsCosmeticUnlocked("dawn"),"Final chapter did not complete.");

                // The profile is switched in the middle of a fight; a single tick must notice the
                // new path and show an empty chronicle.
                Start(game,1); game.SavePathOverride=path+".other"; journal.Tick(.1f); Require(journal.CompletedStages==0 && journal.SelectedMode=="standard","New profile inherited Chronicle rights.");
                Win(game); Require(journal.CompletedStages==0,"Profile-switched run awarded a victory.");
                game.SavePathOverride=path; journal.Load(); Require(journal.CompletedStages==25,"Returning to profile lost its Chronicle.");
                game.StartAdventure(); journal.Load();
                // The legacy StartAdventure route still wins native fights, but the Chronicle is off
                // there: it counts no victory and grants no Journey rights or selection.
                Start(game,1); Win(game); Require(journal.TotalVictories==victories+5 && !journal.ApexUnlocked && journal.SelectedMode=="standard","Original route granted Journey rights.");
                Require(PortLegacyFixture81.StartJourney(game),"Journey restore failed."); journal.Load(); Require(journal.ApexUnlocked && journal.CompletedStages==25,"Original route damaged Journey Chronicle.");
                // Corrupting the sidecar after a save that produced a .bak file must make Load
                // fall back to that backup.
                Require(journal.Equip("dawn") && File.Exists(sidecar+".bak"),"Backup fixture failed."); File.WriteAllText(sidecar,"{ broken"); journal.Load();
                Require(journal.CompletedStages==25,"Valid backup was not recovered.");
                // An unknown higher version must block all writes, so the file keeps its exact
                // text.
                File.WriteAllText(sidecar,"{\"version\":99}"); journal.Load(); Require(!journal.Equip("ember") && !journal.SelectMode("standard") && File.ReadAllText(sidecar)=="{\"version\":99}","Future-schema save was overwritten.");
                Debug.Log("PORT_LEGACY_JOURNEY_CORE_OK: native victory/cast/kill accounting, distinct stages and mastery, profile/route isolation, atomic failure rollback/retry, duplicate protection, prestige, pre-finale Apex, backup/future schema.");
            } finally {
                // Dispose runs before the files are deleted, so the chronicle is finished with
                // them; both profile paths are cleared with every suffix the run can create.
                journal?.Dispose();UnityEngine.Object.DestroyImmediate(host);foreach(string owned in new[]{path,path+".other"})foreach(string suffix in new[]{"",".bak",".tmp",".chronicle.json",".chronicle.json.bak",".chronicle.json.tmp"})if(File.Exists(owned+suffix))File.Delete(owned+suffix);
            }
        }
        private static void Start(PortGame game,int stage){game.State.currentStageLevel=stage;game.State.pendingCombatChoice=false;game.State.autoCombat.active=false;Require(game.StartCombat()&&game.State.inCombat,"Native combat failed at stage "+stage);}
        /// <summary>
        /// Deals the boss's health plus one through the private damage hook; for example, 40 health
        /// takes 41 damage. The win must end combat with the boss defeated.
        /// </summary>
        private static void Win(PortGame game){Invoke(game,"SpawnBoss");PortEnemy boss=null;foreach(var e in game.State.enemies)if(e.isBoss){boss=e;break;}Require(boss!=null,"Native boss spawn failed.");Invoke(game,"DamageEnemy",boss,boss.health+1,boss.x,boss.y,false);Require(game.State.bossDefeated&&!game.State.inCombat,"Native boss victory failed.");}
        /// <summary>
        /// Adds a one-health enemy and hits it for 2, so a single real kill passes through the
        /// native damage path.
        /// </summary>
        private static void KillCreature(PortGame game){var e=new PortEnemy{type="zombie",health=1,maxHealth=1,x=20,y=20,radius=10};game.State.enemies.Add(e);Invoke(game,"DamageEnemy",e,2f,e.x,e.y,false);}
        /// <summary>
        /// A missing hook fails through Require; any exception thrown inside the hook arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private static object Invoke(PortGame game,string method,params object[] args){MethodInfo info=typeof(PortGame).GetMethod(method,Private);Require(info!=null,"Missing native hook "+method);return info.Invoke(game,args);}
        /// <summary>
        /// Moves any existing file aside and creates an empty directory under its name, so writes
        /// to that path fail. Afterwards the directory is deleted non-recursively, which throws if
        /// anything was written into it. The file is then restored and any leftover .tmp is
        /// removed.
        /// </summary>
        private static void Blocked(string path,Action action){string held=path+".held";bool had=File.Exists(path);if(had)File.Move(path,held);Directory.CreateDirectory(path);try{action();}finally{Directory.Delete(path,false);if(had)File.Move(held,path);if(File.Exists(path+".tmp"))File.Delete(path+".tmp");}}
        /// <summary>
        /// Every check failure throws with a shared prefix, which also stops Run before the success
        /// log.
        /// </summary>
        private static void Require(bool value,string message){if(!value)throw new InvalidOperationException("PORT_LEGACY_JOURNEY_TEST_FAILED: "+message);}    }
}
