/*
 * Checks the Journey access gates of PortGame against real save files in a new, uniquely named
 * folder under the given directory. Run calls four scenarios, and each one builds a Fixture: a
 * disabled PortGame on a throwaway GameObject, whose save is redirected to its own JSON path, with
 * an optional PortLegacyJourney Chronicle attached. The scenarios drive native paths
 * (StartJourney, private DamageEnemy through reflection, Prestige, save commits) and also write
 * PortState fields directly, to show that raw state alone never grants access. A failing commit is
 * forced by putting a directory at the ".bak" path and requiring that data on disk and in memory
 * stay unchanged. Any failed check throws through Require and stops the run; success logs one
 * marker line with the fixture path.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    // Integration proof: real StartJourney, native Jungle kills and victory,
    // class/skill/prestige/save commit, old compatibility, prestige survival
    // and Chronicle/profile binding. It performs no HTTP.
    public static class PortJourneyAccessSelfTest
    {
        /// <summary>
        /// Instance non-public binding, used to reach PortGame's private CalculateCampSupplies198
        /// and DamageEnemy methods by reflection.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The nine features a fresh Journey must keep closed, each with a nonempty requirement
        /// text, until Chronicle stage evidence opens it; the fresh, exact-stage, prestige and
        /// Original checks all loop over this array.
        /// </summary>
        private static readonly PortJourneyFeature[] Gradual =
        {
            PortJourneyFeature.Allies,PortJourneyFeature.HuntStyles,
            PortJourneyFeature.Excavation,PortJourneyFeature.EncounterEvents,
            PortJourneyFeature.AmberSavanna,PortJourneyFeature.FrostHollows,
            PortJourneyFeature.FossilCavern,PortJourneyFeature.EmberCoast,
            PortJourneyFeature.StarMarsh
        };
        /// <summary>
        /// The four scenarios write to separate files, so their order only matters for the shared
        /// root; the Guid suffix keeps each run away from leftovers of earlier runs, and the folder
        /// stays on disk for inspection.
        /// </summary>
        public static void Run(string directory)
        {
            string root = Path.Combine(Path.GetFullPath(directory),
                "journey-access81-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            FreshAndIntro(Path.Combine(root,"fresh.json"));
            Compatibility(Path.Combine(root,"old.json"));
            EarnedAndProtected(Path.Combine(root,"earned.json"));
            GrowthSystems(Path.Combine(root,"growth.json"));
            Debug.Log("PORT_JOURNEY_ACCESS81_OK: fresh/ack/API guards, pre81 and Original compatibility, owned rights, exact saved stage gates, prestige and profile binding, future/corrupt Chronicle preservation; fixtures="+root);
        }
        /// <summary>
        /// Covers a brand-new Journey from the intro through native Stage1 to Stage3 victories,
        /// then hands the same game and profile on to CampSupplies.
        /// </summary>
        private static void FreshAndIntro(string path)
        {
            using(var f=new Fixture(path))
            {
                // The intro must be pending straight after StartJourney, before any Chronicle is
                // attached.
                Require(f.Game.StartJourney() && f.Game.JourneyIntroPending,"A new Journey did not request its intro.");
                f.LoadChronicle();
                PortGame g=f.Game;
                Require(g.Access(PortJourneyFeature.Hunt).Available &&
                    g.Access(PortJourneyFeature.SkillTree).Available &&
                    g.Access(PortJourneyFeature.Guide).Available,"Starting tools were unavailable.");
                Require(!g.Access(PortJourneyFeature.Bestiary).Available,
                    "An empty bestiary was available before the first kill.");
                Require(!g.Access(PortJourneyFeature.Skills).Available &&
                    !g.Access(PortJourneyFeature.Classes).Available &&
                    !g.Access(PortJourneyFeature.Prestige).Available,
                    "Fresh Journey exposed a growth system too early.");
                // Every gradual feature must be closed and must also name a requirement, so the UI
                // has text to show.
                for(int i=0;i<Gradual.Length;i++)
                    Require(!g.Access(Gradual[i]).Available &&
                        !string.IsNullOrEmpty(g.Access(Gradual[i]).Requirement),
                        "Fresh gate missing: "+Gradual[i].ToString());
                // Locked ids and unknown ids must be refused alike; because && short-circuits, the
                // first setter that is accepted makes the whole check fail.
                Require(!g.SetBiome("amberSavanna") && !g.SetBiome("frostHollows") &&
                    !g.SetBiome("fossilCavern") && !g.SetExpedition("stampede") &&
                    !g.SetBiome("unknown") && !g.SetExpedition("unknown"),
                    "Selection API bypassed a gate.");
                // Large balances show that the first ally gate does not depend on the price.
                g.State.coins=10000d;g.State.bossTokens=100d;g.State.prestigePoints=10d;
                Require(!g.CanBuy("crazymen") && !g.BuyAlly("crazymen"),
                    "Currency bypassed the first ally gate.");
                var e=new PortExcavation(g);e.Load();
                Require(!e.Begin() && !e.UpgradeBrush(),
                    "Excavation API bypassed its gate.");
                // Marks a dig active with energy and probes, so any refusal below comes from the
                // feature gate and not from missing resources.
                e.State.active=true;e.State.energy=16;e.State.probes=3;
                Require(!e.Dig(0) && !e.Scan(0) && !e.Mark(0),
                    "Excavation cell APIs bypassed the feature gate.");
                // A completed state with a fresh runId looks like a finished dig; Claim must still
                // fail and must add no receipt.
                e.State.active=false;e.State.complete=true;
                e.State.runId=Guid.NewGuid().ToString("N");
                Require(!e.Claim() && g.State.claimedExcavations.Count==0,
                    "Direct excavation claim fabricated access.");
                e.State.complete=false;e.State.runId=null;
                // Stage 25 and level 100 are written directly; these counters alone must not count
                // as Chronicle evidence for any gradual feature.
                g.State.maxStageUnlocked=25;g.State.playerLevel=100;
                for(int i=0;i<Gradual.Length;i++)
                    Require(!g.Access(Gradual[i]).Available,
                        "Raw stage/level invented Chronicle evidence: "+Gradual[i].ToString());
                // A biome written straight into state must not let StartCombat begin a hunt there.
                g.State.selectedBiome="frostHollows";
                Require(!g.StartCombat() && !g.State.inCombat,
                    "Direct biome state bypassed StartCombat.");
                // A pending buff choice is faked with the first catalog buff; accepting it must be
                // refused, leave the choice pending and start no combat.
                g.State.pendingCombatChoice=true;
                g.State.buffChoiceIds=new[]{PortCatalog.Buffs[0].id};
                Require(!g.ChooseCombatBuff(g.State.buffChoiceIds[0]) &&
                    g.State.pendingCombatChoice && !g.State.inCombat,
                    "Direct biome state bypassed pending buff acceptance.");
                g.State.pendingCombatChoice=false;g.State.selectedBiome="jungle";
                g.State.selectedExpedition="stampede";
                Require(!g.StartCombat() && !g.State.inCombat,
                    "Direct expedition state bypassed StartCombat.");
                g.State.selectedExpedition="standard";
                // An owned ally level plus one prestige must keep Allies open, while Auto combat
                // still needs the saved Stage5.
                g.State.allyUpgrades.Add(new PortLevel("crazymen",1));
                g.State.achievementStats.prestigeCount=1;
                Require(g.Access(PortJourneyFeature.Allies).Available && !g.ToggleAutoCombat(),
                    "Owned ally was revoked or Auto bypassed saved Stage5.");
                // One claimed receipt on its own must be enough to keep Excavation open.
                g.State.claimedExcavations.Add(Guid.NewGuid().ToString("N"));
                Require(g.Access(PortJourneyFeature.Excavation).Available,
                    "Previously owned excavation receipt was revoked.");
                // Returns the profile to fresh values before the checkpoint, so the saved bytes
                // describe a fresh Journey.
                g.State.claimedExcavations.Clear();g.State.allyUpgrades.Clear();
                g.State.achievementStats.prestigeCount=0;
                g.State.playerLevel=1;g.State.maxStageUnlocked=1;
                Require(g.TrySave(),"Intro checkpoint failed.");
                // Snapshots the in-memory JSON and the primary file so a failed acknowledgement
                // can be compared byte for byte.
                string before=JsonUtility.ToJson(g.State),bytes=File.ReadAllText(path);
                string primary=path+".bak",held=path+".held-backup";
                // Both paths must lie in the profile's own folder before anything is moved.
                Under(path,primary);Under(path,held);
                if(File.Exists(primary))File.Move(primary,held);
                // Puts a directory where the backup file would go so the commit must fail; the
                // finally block renames it to ".blocker" instead of deleting it, and the parked
                // ".held-backup" is left in place.
                Directory.CreateDirectory(primary);
                try
                {
                    // A failed acknowledgement must leave the intro pending and keep both the
                    // in-memory state and the primary file unchanged.
                    Require(!g.TryAcknowledgeJourneyIntro() && g.JourneyIntroPending &&
                        before==JsonUtility.ToJson(g.State) && bytes==File.ReadAllText(path),
                        "Failed intro commit changed RAM, timestamp, primary or pending status.");
                }
                finally{Under(path,primary);Under(path,primary+".blocker");Directory.Move(primary,primary+".blocker");}
                // With the blocker gone, the retry must succeed and persist journeyIntroVersion 2.
                Require(g.TryAcknowledgeJourneyIntro() && !g.JourneyIntroPending &&
                    JsonUtility.FromJson<PortState>(File.ReadAllText(path)).journeyIntroVersion==2,
                    "Intro retry did not persist acknowledgement.");
                string acknowledged=File.ReadAllText(path);
                // Acknowledging again must still return true without rewriting the file.
                Require(g.TryAcknowledgeJourneyIntro() && acknowledged==File.ReadAllText(path),
                    "Repeated intro acknowledgement rewrote the profile.");
                for(int i=0;i<Gradual.Length;i++)
                    Require(!g.Access(Gradual[i]).Available,
                        "Acknowledgement bypassed progression: "+Gradual[i].ToString());
                // A second Fixture reads the same file from disk to show that the acknowledgement
                // survives a reload.
                using(var p=new Fixture(path))
                {
                    Require(p.Game.StartJourney() && !p.Game.JourneyIntroPending &&
                        p.Game.State.journeyIntroVersion==2,
                        "Acknowledged intro returned on reload.");
                }
                // Kill adds a one-health enemy and runs native damage: first a zombie kill, which
                // must open the Bestiary, then a boss, which completes Stage1.
                Require(f.Game.StartCombat(),"Initial Jungle hunt could not start.");
                Kill(f.Game,false);
                Require(g.Access(PortJourneyFeature.Bestiary).Available,
                    "Native first kill did not open the bestiary.");
                Kill(f.Game,true);
                // Stage1 opens the Amber Savanna biome, but not Allies or HuntStyles.
                Require(f.Chronicle.HasCompletedStage(1) && !g.Access(PortJourneyFeature.Allies).Available &&
                    g.CanAccessBiome("amberSavanna") && !g.Access(PortJourneyFeature.HuntStyles).Available,
                    "Native Stage1 opened the wrong features.");
                Require(g.SelectStage(2) && g.StartCombat(),
                    "Native Stage1 did not make Stage2 playable.");
                Kill(f.Game,true);
                // The Stage2 boss must open HuntStyles (so stampede becomes selectable) and
                // Classes, but not Excavation.
                Require(g.Access(PortJourneyFeature.HuntStyles).Available &&
                    g.SetExpedition("stampede") && !g.Access(PortJourneyFeature.Excavation).Available,
                    "Native Stage2 opened the wrong features.");
                Require(g.Access(PortJourneyFeature.Classes).Available,
                    "Native Stage2 did not open classes.");
                // While a special expedition such as stampede is configured, SelectRoute198 must
                // refuse and leave the chosen biome in place.
                Require(g.SetBiome("amberSavanna") && !g.SelectRoute198() && g.SelectedBiome.id=="amberSavanna","the standard route cannot overwrite a configured special hunt");
                // Returning to the standard expedition lets the stage route be selected again.
                Require(g.SetExpedition("standard") && g.SelectRoute198(),"return to standard stage route");
                // Selecting Stage3 previews amberSavanna as the route biome, while the first
                // recruit stays locked.
                Require(!g.CanBuy("crazymen") && g.SetExpedition("standard") && g.SelectStage(3) &&
                    g.SelectedBiome.id=="amberSavanna","Stage3 route previews the next real biome, recruit still locked");
                // A manual Jungle pick is overwritten by the saved route, so combat starts in
                // amberSavanna; once combat is live, SetBiome must refuse.
                Require(g.SetBiome("jungle") && g.SelectedBiome.id=="jungle" &&
                    g.SelectRoute198() && g.StartCombat() && g.ActiveBiome.id=="amberSavanna" && !g.SetBiome("jungle"),
                    "manual selection, saved route, native Savanna and live guard");
                Kill(f.Game,true);
                // The Stage3 victory opens exactly one recruit; "crazybitch" must still wait for
                // Stage5.
                Require(f.Chronicle.HasCompletedStage(3) && g.CanBuy("crazymen") && !g.CanBuy("crazybitch"),
                    "one first recruit opens after Stage3; the next still needs Stage5");
                // Continues on the same game and profile, after several successful commits have
                // written a ".bak" file.
                CampSupplies(g,path);
            }
        }
        // Bind the real offline formula, then prove the one-shot claim and
        // failed-save atomicity.
        private static void CampSupplies(PortGame game,string path)
        {
            PortState s=game.State;
            // The private formula is looked up by name; a null result fails the check at once.
            MethodInfo formula=typeof(PortGame).GetMethod("CalculateCampSupplies198",Private);
            Require(formula!=null,"camp reserve formula available");
            // 28800 seconds is eight hours; with 5 Journey hunt defeats the formula must offer
            // nothing and ClaimOffline must refuse.
            s.journeyHuntDefeats=5;formula.Invoke(game,new object[]{28800d});
            Require(s.pendingOfflineSeconds==0f && !game.ClaimOffline(),"camp supplies require real early hunting");
            // With 6 defeats the same eight hours must give 5400 pending seconds (ninety minutes)
            // and 18 coins, with zero XP, kills and shards.
            s.journeyHuntDefeats=6;formula.Invoke(game,new object[]{28800d});
            Require(s.pendingOfflineSeconds==5400f && s.pendingOfflineCoins==18d &&
                s.pendingOfflineXP==0d && s.pendingOfflineKills==0 && s.pendingCrystalShards==0d,
                "eight-hour base offer is eighteen coins only");
            double coinsBefore=s.coins;string bytes=File.ReadAllText(path);
            // The moved name is random, so the real backup can be restored afterwards without a
            // clash.
            string ram=JsonUtility.ToJson(s),backup=path+".bak",moved=path+".backup-"+Guid.NewGuid().ToString("N");
            // File.Move throws if no ".bak" file exists yet; a directory then takes the backup
            // path so the claim's commit must fail.
            Under(path,backup);Under(path,moved);File.Move(backup,moved);Directory.CreateDirectory(backup);
            // A rejected claim must keep the coins, the in-memory JSON and the file bytes exactly
            // as they were.
            try{Require(!game.ClaimOffline() && s.coins==coinsBefore &&
                ram==JsonUtility.ToJson(s) && File.ReadAllText(path)==bytes,
                "rejected supply save keeps the offer and exact data");}
            finally{Directory.Move(backup,moved+".blocked");File.Move(moved,backup);}
            // After the backup is restored, the claim must add exactly 18 coins, persist
            // journeySupplyOffer as false, and refuse a second claim.
            Require(game.ClaimOffline() && s.coins==coinsBefore+18d &&
                !game.ClaimOffline() && !JsonUtility.FromJson<PortState>(File.ReadAllText(path)).journeySupplyOffer,
                "one committed coin-only pickup");
        }
        /// <summary>
        /// Checks that a save from before the intro marker keeps its earlier rights without gaining
        /// new ones, and that Original mode stays fully open.
        /// </summary>
        private static void Compatibility(string path)
        {
            // Builds an old-format profile by removing the intro marker and both biome keys from
            // the default JsonUtility output; each Replace depends on the exact text, including
            // the trailing comma.
            string old=JsonUtility.ToJson(new PortState())
                .Replace("\"journeyIntroVersion\":0,","")
                .Replace("\"selectedBiome\":\"jungle\",","")
                .Replace("\"activeBiome\":\"jungle\",","");
            // Catches the case where a change in serializer formatting made the Replace calls
            // above do nothing.
            Require(!old.Contains("journeyIntroVersion"),"Old-format fixture retained the new marker.");
            File.WriteAllText(path,old);
            using(var f=new Fixture(path))
            {
                PortGame g=f.Game;
                // A missing marker reads as version 0 with no pending intro, so an existing player
                // is not sent back to the tutorial.
                Require(g.StartJourney() && g.State.journeyIntroVersion==0 && !g.JourneyIntroPending,
                    "Existing save was converted into a fresh tutorial.");
                f.LoadChronicle();
                Require(g.Access(PortJourneyFeature.Skills).Available &&
                    g.Access(PortJourneyFeature.Classes).Available &&
                    g.Access(PortJourneyFeature.Prestige).Available,
                    "Pre81 growth-system access was revoked.");
                // With no stored biome, the old profile must still start its hunt in the Jungle.
                Require(g.CanStartJourneyLoadout && g.StartCombat() && g.ActiveBiome.id=="jungle",
                    "Save predating biome selection could not start its original Jungle hunt.");
                // Leaves combat first, because selection setters are refused during a live hunt,
                // as the Stage3 check shows.
                g.ExitCombat();
                Require(g.SetBiome("fossilCavern") && g.SetExpedition("fossilTrial") &&
                    g.Access(PortJourneyFeature.Bestiary).Available &&
                    g.Access(PortJourneyFeature.Allies).Available,
                    "Pre81 activity access was revoked.");
                var e=new PortExcavation(g);e.Load();
                Require(e.Begin(),"Pre81 excavation access was revoked.");
                // Compatibility keeps earlier activities but must not grant later content that
                // needs earned victories.
                Require(!g.Access(PortJourneyFeature.EncounterEvents).Available &&
                    !g.Access(PortJourneyFeature.EmberCoast).Available &&
                    !g.Access(PortJourneyFeature.StarMarsh).Available,
                    "Compatibility granted new content without earned victories.");
                Require(!f.Chronicle.ApexUnlocked && !f.Chronicle.IsModeUnlocked("meteor") &&
                    !f.Chronicle.SavannaRestUnlocked && !f.Chronicle.FossilWorkshopUnlocked,
                    "Compatibility fabricated Chronicle or provenance rights.");
                // On an old profile, acknowledging the intro must return false and leave the file
                // untouched.
                string bytes=File.ReadAllText(path);
                Require(!g.TryAcknowledgeJourneyIntro() && bytes==File.ReadAllText(path),
                    "Optional old-profile intro rewrote compatibility.");
            }
            // A separate ".original" profile starts through StartAdventure, which must give the
            // fixed debug values and leave every gate open.
            using(var o=new Fixture(path+".original"))
            {
                PortGame g=o.Game;
                Require(g.StartAdventure() && !g.IsJourney && g.State.coins==99999999d &&
                    g.State.playerLevel==100 && g.State.maxStageUnlocked==25,
                    "Original debug start changed.");
                Require(g.Access(PortJourneyFeature.Skills).Available &&
                    g.Access(PortJourneyFeature.Classes).Available &&
                    g.Access(PortJourneyFeature.Prestige).Available,
                    "Original growth-system access changed.");
                for(int i=0;i<Gradual.Length;i++)
                    Require(g.Access(Gradual[i]).Available,
                        "Original base content gated: "+Gradual[i].ToString());
                Require(g.SetBiome("frostHollows") && g.SetExpedition("fossilTrial") && g.BuyAlly("crazymen"),
                    "Original selection/recruitment changed.");
            }
        }
        /// <summary>
        /// Checks that each gradual feature opens from its exact saved stage and survives prestige;
        /// also checks that foreign, future and corrupt Chronicles grant nothing.
        /// </summary>
        private static void EarnedAndProtected(string path)
        {
            using(var f=new Fixture(path))
            {
                PortGame g=f.Game;
                Require(g.StartJourney(),"Earned fixture could not start.");
                f.LoadChronicle();
                for(int i=0;i<Gradual.Length;i++)
                {
                    // Bit n-1 of clearedStageMask stands for stage n; for example, a boundary of 3
                    // gives the mask 1<<2 = 4.
                    int boundary=g.Access(Gradual[i]).RequiredStage;
                    WriteChronicle(path,new PortLegacyJourneySave{clearedStageMask=1<<(boundary-1)});
                    f.Chronicle.Load();
                    Require(g.Access(Gradual[i]).Available,
                        "Exact saved stage failed to unlock "+Gradual[i].ToString());
                    // Writes only the next stage's bit, capped at bit 24 (the top of the 25-stage
                    // mask); a single different victory must not satisfy the exact requirement.
                    WriteChronicle(path,new PortLegacyJourneySave
                    {clearedStageMask=1<<Math.Min(boundary,24)});
                    f.Chronicle.Load();
                    Require(!g.Access(Gradual[i]).Available,
                        "Different higher victory fabricated exact requirement for "+Gradual[i].ToString());
                }
                // (1<<25)-1 sets bits 0 through 24, which marks all 25 stages as cleared.
                WriteChronicle(path,new PortLegacyJourneySave{clearedStageMask=(1<<25)-1});
                f.Chronicle.Load();
                // Adds owned rights (an ally level and an excavation receipt) and saves them
                // before the native prestige.
                g.State.playerLevel=20;g.State.allyUpgrades.Add(new PortLevel("crazymen",1));
                g.State.claimedExcavations.Add(Guid.NewGuid().ToString("N"));
                Require(g.TrySave(),"Owned-right checkpoint failed.");
                f.Chronicle.RefreshFossilWorkshopAccess();
                // Native prestige must reset the stage to 1 and the level to 1.
                Require(g.Prestige() && g.State.maxStageUnlocked==1 &&
                    g.State.playerLevel==1,"Native prestige fixture failed.");
                for(int i=0;i<Gradual.Length;i++)
                    Require(g.Access(Gradual[i]).Available,
                        "Prestige revoked historical feature "+Gradual[i].ToString());
                Require(g.Access(PortJourneyFeature.AutoHunt).Available &&
                    g.Access(PortJourneyFeature.FossilWorkshop).Available &&
                    f.Chronicle.ApexUnlocked && f.Chronicle.IsModeUnlocked("meteor") &&
                    f.Chronicle.IsModeUnlocked("brood") && f.Chronicle.IsModeUnlocked("frenzy"),
                    "Prestige revoked owned/Chronicle rights.");
                // Stage bits alone must not open SavannaRest, which needs a recorded rest origin.
                Require(!g.Access(PortJourneyFeature.SavannaRest).Available,
                    "Global victories fabricated Savanna provenance.");
                // Points the game at a different profile path; the Chronicle loaded for the
                // primary profile must not apply there, and the path is restored afterwards.
                string primary=g.SavePathOverride;
                g.SavePathOverride=path+".foreign";
                Require(!g.Access(PortJourneyFeature.StarMarsh).Available &&
                    !g.Access(PortJourneyFeature.EncounterEvents).Available,
                    "Foreign profile borrowed a loaded Chronicle.");
                g.SavePathOverride=primary;
                // Version 5 is newer than the default 4; such a file must grant nothing, refuse
                // mode selection and stay byte-identical.
                WriteChronicle(path,new PortLegacyJourneySave{version=5,clearedStageMask=(1<<25)-1});
                string future=File.ReadAllText(path+".chronicle.json");
                f.Chronicle.Load();
                Require(!f.Chronicle.ProgressionAvailable && !g.Access(PortJourneyFeature.StarMarsh).Available &&
                    !f.Chronicle.SelectMode("meteor") && future==File.ReadAllText(path+".chronicle.json"),
                    "Future Chronicle was trusted or overwritten.");
                // Unparsable text must grant nothing and must not be overwritten on load.
                File.WriteAllText(path+".chronicle.json","invalid chronicle");
                f.Chronicle.Load();
                Require(!f.Chronicle.ProgressionAvailable && !g.Access(PortJourneyFeature.FrostHollows).Available &&
                    File.ReadAllText(path+".chronicle.json")=="invalid chronicle",
                    "Corrupt Chronicle was trusted or overwritten.");
                // An intro marker of 99, above the acknowledged 2, must not count as pending, must
                // not be acknowledged or rewritten, and must not be treated as old-profile
                // compatibility.
                g.State.journeyIntroVersion=99;
                string future77=File.ReadAllText(path);
                Require(!g.JourneyIntroPending && !g.TryAcknowledgeJourneyIntro() &&
                    !g.Access(PortJourneyFeature.HuntStyles).Available &&
                    future77==File.ReadAllText(path),
                    "Future intro marker was migrated or treated as old compatibility.");
            }
        }
        /// <summary>
        /// Checks where Skills, Classes and Prestige come from: the level 5 boundary, owned items,
        /// Chronicle stage bits, and native prestige with its mandatory class choice.
        /// </summary>
        private static void GrowthSystems(string path)
        {
            using(var f=new Fixture(path))
            {
                PortGame g=f.Game;
                Require(g.StartJourney(),"Growth fixture could not start.");
                f.LoadChronicle();
                Require(!g.SelectClass("warrior") && !g.Access(PortJourneyFeature.Classes).Available,
                    "Fresh class API bypassed its gate.");
                // Level 4 against level 5 marks the native growth boundary; Classes stays
                // independent of it.
                g.State.playerLevel=4;
                Require(!g.Access(PortJourneyFeature.Skills).Available &&
                    !g.Access(PortJourneyFeature.Prestige).Available,
                    "Growth systems opened below native level5.");
                g.State.playerLevel=5;
                Require(g.Access(PortJourneyFeature.Skills).Available &&
                    g.Access(PortJourneyFeature.Prestige).Available &&
                    !g.Access(PortJourneyFeature.Classes).Available,
                    "Level5 growth boundary changed unrelated class rights.");
                // At level 1, one owned skill alone must keep Skills open.
                g.State.playerLevel=1;g.State.unlockedSkills.Add(new PortLevel("freezeSkill",1));
                Require(g.Access(PortJourneyFeature.Skills).Available,
                    "Owned skill was hidden after a reset.");
                g.State.unlockedSkills.Clear();g.State.currentClass="warrior";
                Require(g.Access(PortJourneyFeature.Classes).Available,
                    "An existing class was hidden.");
                // The pending class marker with no prestige recorded must not open Classes.
                g.State.currentClass="PENDING_CLASS_SELECTION";
                Require(!g.Access(PortJourneyFeature.Classes).Available,
                    "A bare pending marker fabricated prestige provenance.");
                g.State.currentClass="";g.State.prestigePoints=1d;
                // A stored prestige point keeps Prestige visible, but at level 1 CanPrestige is
                // false, so Prestige must refuse and leave the point at 1.
                Require(g.Access(PortJourneyFeature.Prestige).Available && !g.CanPrestige && !g.Prestige() && g.State.prestigePoints==1d,
                    "Existing prestige point was hidden or granted an unearned new prestige.");
                g.State.prestigePoints=0d;
                // Mask 1<<1 marks Stage2 only: Classes opens, while Skills stays closed at level
                // 1.
                WriteChronicle(path,new PortLegacyJourneySave{clearedStageMask=1<<1});
                f.Chronicle.Load();
                Require(g.Access(PortJourneyFeature.Classes).Available &&
                    !g.Access(PortJourneyFeature.Skills).Available,
                    "Class Stage2 fixture changed Skills eligibility.");
                // Mask 1<<4 marks Stage5 only: Skills opens, but Stage2 is not implied, so Classes
                // stays closed.
                WriteChronicle(path,new PortLegacyJourneySave{clearedStageMask=1<<4});
                f.Chronicle.Load();
                Require(g.Access(PortJourneyFeature.Skills).Available &&
                    !g.Access(PortJourneyFeature.Classes).Available,
                    "Historical Stage5 failed to retain Skills or fabricated Stage2.");
                // An empty Chronicle removes stage evidence, so what follows depends only on level
                // 5 and the prestige itself.
                WriteChronicle(path,new PortLegacyJourneySave());
                f.Chronicle.Load();
                g.State.playerLevel=5;
                Require(g.Prestige() &&
                    g.State.currentClass=="PENDING_CLASS_SELECTION" &&
                    g.State.achievementStats.prestigeCount==1 &&
                    g.Access(PortJourneyFeature.Classes).Available &&
                    g.Access(PortJourneyFeature.Prestige).Available &&
                    g.SelectClass("warrior"),
                    "Native prestige trapped its mandatory class selection.");
                // Checked after SelectClass("warrior"), so Skills must be open through that
                // class's Freeze skill.
                Require(g.Access(PortJourneyFeature.Skills).Available,
                    "The class-granted Freeze skill was hidden after prestige.");
            }
        }
        /// <summary>
        /// Gives the one-health enemy to the private DamageEnemy method so kills and boss victories
        /// go through native game code instead of being written into state.
        /// </summary>
        private static void Kill(PortGame game,bool boss)
        {
            var enemy=new PortEnemy
            {
                id=Guid.NewGuid().ToString("N"),
                type=boss?"boss":"zombie",
                isBoss=boss,
                name="Access fixture",
                health=1f,maxHealth=1f,
                x=100f,
                y=100f
            };
            // The enemy has to be in State.enemies before damage, just as a spawned enemy would
            // be.
            game.State.enemies.Add(enemy);
            MethodInfo damage=typeof(PortGame).GetMethod("DamageEnemy",Private);
            damage.Invoke(game,new object[]{enemy,100f,100f,100f,false});
        }
        /// <summary>
        /// The Chronicle file sits beside the profile as "&lt;profile&gt;.chronicle.json"; callers
        /// reload with Chronicle.Load afterwards.
        /// </summary>
        private static void WriteChronicle(string path,PortLegacyJourneySave state)
        {
            File.WriteAllText(path+".chronicle.json",JsonUtility.ToJson(state));
        }
        // Fixture moves may touch only files beside this self-test's profile.
        private static void Under(string profile,string path)
        {
            string directory=Path.GetDirectoryName(Path.GetFullPath(profile));
            string prefix=directory+Path.DirectorySeparatorChar;
            Require(Path.GetFullPath(path).StartsWith(prefix,StringComparison.OrdinalIgnoreCase),
                "Fixture move escaped its directory.");
        }
        /// <summary>
        /// Every failure message carries one fixed prefix, so a log search finds any failed check.
        /// </summary>
        private static void Require(bool value,string message)
        {
            if(!value)throw new InvalidOperationException("PORT_JOURNEY_ACCESS81_FAILED: "+message);
        }
        /// <summary>
        /// Owns one hidden GameObject with its PortGame and, once loaded, its Chronicle; Dispose
        /// removes all of them.
        /// </summary>
        private sealed class Fixture:IDisposable
        {
            private readonly GameObject holder;
            public readonly PortGame Game;
            public PortLegacyJourney Chronicle;
            public Fixture(string path)
            {
                holder=new GameObject("Isolated Journey access81");
                Game=holder.AddComponent<PortGame>();
                // A disabled component gets no Unity Update calls, and SavePathOverride sends
                // every save to the fixture path.
                Game.enabled=false;Game.SavePathOverride=path;
            }
            public void LoadChronicle()
            {
                // The Chronicle is built for this game with a null second argument and must be
                // attached to LegacyJourney before Load.
                Chronicle=new PortLegacyJourney(Game,null);
                Game.LegacyJourney=Chronicle;Chronicle.Load();
            }
            public void Dispose()
            {
                // The Chronicle is null when LoadChronicle was never called, hence the
                // null-conditional call.
                Chronicle?.Dispose();
                Game.LegacyJourney=null;
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }
    }
}
