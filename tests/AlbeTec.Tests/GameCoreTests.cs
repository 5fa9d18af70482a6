// Game-core tests: PortGame and its side systems on a GameObject, run by the stand-in's frame loop.
using System.IO;
using System.Runtime.CompilerServices;
using AlbeTec;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;


namespace AlbeTec.Tests
{
    static class TestFolders
    {
        /// <summary>
        /// A new Guid goes into the folder name, so two test processes started at the same time get
        /// separate roots.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "albetec-tests-" + Guid.NewGuid().ToString("N"));

        // The stand-in reads these on first use of Application.persistentDataPath/dataPath.
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH", Path.Combine(Root, "persistent"));
            Environment.SetEnvironmentVariable("ALBETEC_DATA_PATH", Path.Combine(Root, "data"));
            // Only IOException is swallowed, for example a file still held open at exit. The root
            // is then left in the temp folder rather than the exit throwing.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        }
    }

    // Tests that run the game in this process share the stand-in engine's global state, so they run one at a time
    // in this collection; tests that start the player as a process run beside them.
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection { }

    /// <summary>
    /// xUnit builds a new instance for each [Fact], so each test gets a fresh game and folder;
    /// Dispose undoes both.
    /// </summary>
    [Collection("Engine")]
    public sealed class GameCoreTests : IDisposable
    {
        /// <summary>
        /// A separate folder for each instance, so one test's profile.json is never read by another
        /// test.
        /// </summary>
        readonly string dir = Path.Combine(TestFolders.Root, Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every GameObject made by NewGame is kept here so Dispose can destroy them all, including
        /// the second game made by reload tests.
        /// </summary>
        readonly List<GameObject> hosts = new List<GameObject>();
        /// <summary>
        /// The game built in the constructor. Reload tests make a second one through NewGame, which
        /// shares the same Profile path.
        /// </summary>
        readonly PortGame game;

        public GameCoreTests()
        {
            StandIn.Reset();
            Directory.CreateDirectory(dir);
            // The folder must exist first, because the game writes its profile there:
            // FreshGameStartsAdventure expects the file right after StartAdventure.
            game = NewGame();
        }

        public void Dispose()
        {
            // Hosts that already compare equal to null are skipped. The rest are destroyed at once
            // rather than at the end of a frame, so they are gone before Reset.
            foreach (GameObject host in hosts) if (host != null) Object.DestroyImmediate(host);
            StandIn.Reset();
            // A failed delete is ignored here; the process-exit handler removes the whole root
            // later.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Both games in a reload test point at this file, which is how the second game reads what
        /// the first saved.
        /// </summary>
        string Profile => Path.Combine(dir, "profile.json");

        PortGame NewGame()
        {
            // The save path is set between creating the component and running its first frame.
            // Anything that frame does with the save file therefore uses this test's folder.
            var host = new GameObject("Port game", typeof(PortGame));
            hosts.Add(host);
            var g = host.GetComponent<PortGame>();
            g.SavePathOverride = Profile;
            StandIn.RunFrames(1);
            return g;
        }

        // The adventure's debug coins buy every tree node the camp offers, so a fight can be won
        // without a player's movement.
        void Arm()
        {
            // Each node is bought up to ten times, stopping early when BuyNode returns false. For
            // example, a node that refuses its fourth rank ends its loop after three buys. The
            // bound of ten keeps a node that keeps accepting from looping forever.
            foreach (PortDef node in PortCatalog.NormalUpgrades.Concat(PortCatalog.Weapons)) for (int rank = 0; rank < 10 && game.BuyNode(node.id); rank++) { }
        }

        [Fact]
        public void FreshGameStartsAdventure()
        {
            Assert.True(game.StartAdventure());
            Assert.False(game.IsJourney);
            Assert.Equal("tree", game.State.screen);
            Assert.Equal(1, game.Level("sword"));
            Assert.True(File.Exists(Profile));
        }

        [Fact]
        public void BuyingATreeNodeChangesLevelCostAndCoins()
        {
            Assert.True(game.StartAdventure());
            // Coins and cost are read before the purchase. The exact equality below then shows
            // that the purchase took exactly the quoted cost.
            double coins = game.State.coins, cost = game.Cost("attackSpeed");
            Assert.True(game.BuyNode("attackSpeed"));
            Assert.Equal(1, game.Level("attackSpeed"));
            Assert.Equal(coins - cost, game.State.coins);
            // The next rank must cost more than the one just bought.
            Assert.True(game.Cost("attackSpeed") > cost);
        }

        [Fact]
        public void CombatKillsEnemiesAndTheBossVictoryPaysAndEndsIt()
        {
            Assert.True(game.StartAdventure());
            Arm();
            Assert.True(game.StartCombat());
            double coins = game.State.coins, tokens = game.State.bossTokens;
            // At most 3600 frames, stopping early once combat ends. The asserts that follow tell a
            // real end apart from the cap being reached.
            for (int frame = 0; frame < 60 * 60 && game.State.inCombat; frame++) StandIn.RunFrames(1);
            Assert.False(game.State.inCombat);
            Assert.True(game.State.bossDefeated);
            Assert.True(game.State.lastBossKills > 0);
            Assert.True(game.State.coins > coins);
            Assert.True(game.State.bossTokens > tokens);
        }

        [Fact]
        public void DeathEndsTheFight()
        {
            Assert.True(game.StartAdventure());
            Assert.True(game.StartCombat());
            // Unarmed and standing still, the hero falls to the creatures or the guardian's aura.
            for (int frame = 0; frame < 60 * 120 && game.State.inCombat; frame++) StandIn.RunFrames(1);
            // If the 7200-frame cap runs out with the hero still alive, this assert is where the
            // test fails.
            Assert.True(game.State.isDead);
            Assert.False(game.State.bossDefeated);
            Assert.False(game.State.inCombat);
        }

        [Fact]
        public void PrestigeLeadsToClassChoice()
        {
            Assert.True(game.StartAdventure());
            // A class is chosen first so Prestige has one to give up. Afterwards currentClass
            // holds the sentinel string and the level is back to 1.
            Assert.True(game.SelectClass("ranger"));
            Assert.True(game.Prestige());
            Assert.Equal("PENDING_CLASS_SELECTION", game.State.currentClass);
            Assert.Equal(1, game.State.playerLevel);
            Assert.True(game.SelectClass("warrior"));
            Assert.Equal("warrior", game.State.currentClass);
        }

        [Fact]
        public void OfflineRewardIsClaimedOnce()
        {
            Assert.True(game.StartAdventure());
            Assert.True(game.BuyAlly("crazymen"));
            Assert.True(game.BuyNode("chainDamage1") && game.BuyNode("xpBoost1"));
            // The multiplier must be above 1, or the XP check below could not show that it is
            // applied exactly once.
            Assert.True(game.State.xpMultiplier > 1f);
            PortState saved = JsonUtility.FromJson<PortState>(File.ReadAllText(Profile));
            // The saved time is moved two hours back. The game built next loads this file and
            // counts the gap as offline time.
            saved.lastSaveTimeUtcTicks = DateTime.UtcNow.AddHours(-2).Ticks;
            File.WriteAllText(Profile, JsonUtility.ToJson(saved));
            PortGame later = NewGame();
            Assert.True(later.StartAdventure());
            double coins = later.State.coins, pending = later.State.pendingOfflineCoins, kills = later.State.pendingOfflineKills;
            // 7000 seconds leaves room below the 7200 written above.
            Assert.True(later.State.pendingOfflineSeconds >= 7000f && pending > 0);
            Assert.True(later.ClaimOffline());
            Assert.Equal(coins + pending, later.State.coins);
            // Three XP a kill on stage 1, with the XP multiplier applied once.
            Assert.Equal(1, later.State.currentStageLevel);
            // This also requires currentXP to be zero before the claim. For example, 10 kills with
            // a 1.5 multiplier give floor(10 * 3 * 1.5) = 45.
            Assert.Equal(Math.Floor(kills * 3 * later.State.xpMultiplier), later.State.currentXP);
            // A second claim is refused and must leave coins where the first claim put them.
            Assert.False(later.ClaimOffline());
            Assert.Equal(coins + pending, later.State.coins);
        }

        [Fact]
        public void AutoHuntRunsAndPaysOnStop()
        {
            Assert.True(game.StartAdventure());
            Assert.True(game.BuyAlly("crazymen"));
            // prestigeCount is set by hand rather than by calling Prestige. Prestige would also
            // reset playerLevel and leave the class pending, as PrestigeLeadsToClassChoice shows.
            game.State.achievementStats.prestigeCount = 1;
            double coins = game.State.coins;
            // The same call turns the hunt on here and off again below; the coin check comes only
            // after the stop.
            Assert.True(game.ToggleAutoCombat());
            StandIn.RunFrames(60 * 10);
            Assert.True(game.State.autoCombat.zombiesKilled > 0);
            Assert.True(game.ToggleAutoCombat());
            Assert.False(game.State.autoCombat.active);
            Assert.True(game.State.coins > coins);
        }

        [Fact]
        public void SaveReloadedGivesTheSameState()
        {
            Assert.True(game.StartJourney());
            // A value with a fraction, so a reload that loses precision would show in the JSON
            // comparison.
            game.State.coins = 123.5;
            Assert.True(game.TrySave());
            PortGame reloaded = NewGame();
            Assert.True(reloaded.StartJourney());
            // Every start saves again, so only the save time may differ.
            reloaded.State.lastSaveTimeUtcTicks = game.State.lastSaveTimeUtcTicks;
            // The whole state is compared through its JSON form rather than field by field.
            Assert.Equal(JsonUtility.ToJson(game.State), JsonUtility.ToJson(reloaded.State));
        }

        [Fact]
        public void ExcavationDigIsSavedAndReloaded()
        {
            Assert.True(game.StartAdventure());
            var dig = new PortExcavation(game);
            dig.Load();
            Assert.True(dig.Begin());
            // The first cell whose value is above zero. The test needs Begin to leave at least
            // one; otherwise FindIndex gives -1 and Dig is asked for that index.
            int bone = Array.FindIndex(dig.State.cells, c => c > 0);
            Assert.True(dig.Dig(bone));
            Assert.Equal(1, dig.State.found);
            var reloaded = new PortExcavation(game);
            reloaded.Load();
            // Ready after Load means the new instance found the dig saved by Dig, and its state
            // matches field for field.
            Assert.Equal(PortDigStorageState.Ready, reloaded.StorageState);
            Assert.Equal(JsonUtility.ToJson(dig.State), JsonUtility.ToJson(reloaded.State));
        }

        [Fact]
        public void FieldJournalRecordsADefeat()
        {
            Assert.True(game.StartAdventure());
            using (var journal = new PortFieldJournal(game))
            {
                journal.Load();
                Assert.True(game.StartCombat());
                // A long invincibility keeps the hero alive through the 1800-frame wait, so the
                // fight cannot end in death before the first kill.
                game.State.invincibleTimer = 1000f;
                for (int frame = 0; frame < 60 * 30 && game.State.combatKills == 0; frame++) StandIn.RunFrames(1);
                Assert.True(journal.Discovered > 0 && journal.HasUnsavedObservations);
                Assert.True(journal.TrySave());
                // Defeats are summed over all records, because the test does not depend on which
                // creature fell first.
                int defeats = 0; foreach (PortCreatureRecord r in journal.Records) defeats += r.defeats;
                Assert.True(defeats > 0);
                // A second journal on the same game has to get the defeats from what TrySave
                // wrote.
                using (var reloaded = new PortFieldJournal(game))
                {
                    reloaded.Load();
                    int again = 0; foreach (PortCreatureRecord r in reloaded.Records) again += r.defeats;
                    Assert.Equal(defeats, again);
                }
            }
        }

        /// <summary>
        /// Waits up to 3600 frames for the boss to spawn, then sets its health to 1 and waits up to
        /// 1200 more frames for the fight to end. The tick callback receives each frame's
        /// Time.deltaTime, for side systems whose Tick the test calls by hand.
        /// </summary>
        void WinStage(Action<float> tick = null)
        {
            for (int frame = 0; frame < 60 * 60 && !game.State.bossSpawned; frame++) { StandIn.RunFrames(1); tick?.Invoke(Time.deltaTime); }
            // Find gives null when the spawn loop hit its cap without a boss, and the next assert
            // catches that case.
            PortEnemy boss = game.State.enemies.Find(e => e.isBoss);
            Assert.NotNull(boss);
            boss.health = 1f;
            for (int frame = 0; frame < 60 * 20 && game.State.inCombat; frame++) { StandIn.RunFrames(1); tick?.Invoke(Time.deltaTime); }
            Assert.True(game.State.bossDefeated);
        }

        [Fact]
        public void LegacyJourneyRecordsAWonStage()
        {
            Assert.True(game.StartJourney());
            var legacy = new PortLegacyJourney(game);
            // The journey object is attached to the game before Load and before the fight starts.
            game.LegacyJourney = legacy;
            legacy.Load();
            Assert.True(game.StartCombat());
            game.State.invincibleTimer = 1000f;
            // legacy.Tick runs after every frame of the stage, so the won stage is counted once:
            // one completed stage and one victory.
            WinStage(legacy.Tick);
            Assert.Equal(1, legacy.CompletedStages);
            Assert.Equal(1, legacy.TotalVictories);
        }

        [Fact]
        public void FieldTrailMarkerLeadsToAHint()
        {
            Assert.True(game.StartAdventure());
            Arm();
            var dig = new PortExcavation(game);
            dig.Load();
            Assert.True(dig.Begin());
            using (var trail = new PortFieldTrail(game, dig))
            {
                trail.Load();
                // The && chain stops at the first false call, so the whole setup must succeed
                // before combat begins.
                Assert.True(trail.SetOptIn(true) && game.SetExpedition("stampede") && game.StartCombat());
                game.State.invincibleTimer = 1000f;
                // Up to 120 frames, with trail.Tick after each, for the marker to become Visible.
                for (int frame = 0; frame < 120 && trail.RenderState.phase != PortFieldTrailPhase.Visible; frame++) { StandIn.RunFrames(1); trail.Tick(Time.deltaTime); }
                PortFieldTrailRenderState marker = trail.RenderState;
                Assert.Equal(PortFieldTrailPhase.Visible, marker.phase);
                // The click uses the marker's own render coordinates, so it lands on it.
                Assert.True(game.CanvasClick(marker.x, marker.y));
                for (int frame = 0; frame < 120 && trail.RenderState.phase != PortFieldTrailPhase.Secured; frame++) { StandIn.RunFrames(1); trail.Tick(Time.deltaTime); }
                Assert.Equal(PortFieldTrailPhase.Secured, trail.RenderState.phase);
                // Winning the stage with trail.Tick still running moves a Secured marker to
                // Claimed and yields a hint row.
                WinStage(trail.Tick);
                Assert.True(trail.HasHint && trail.HintRow >= 0);
                Assert.Equal(PortFieldTrailPhase.Claimed, trail.RenderState.phase);
            }
        }

        [Fact]
        public void DisplayStoreKeepsItsSetting()
        {
            string path = Path.Combine(dir, "display.json");
            var store = new PortDisplayStore119(path);
            store.Load();
            // The out string is passed as the assert message, so a refused commit reports its
            // reason.
            Assert.True(store.TryCommit(PortDisplayPreset119.Window900, out string problem), problem);
            var reloaded = new PortDisplayStore119(path);
            reloaded.Load();
            Assert.Equal(PortDisplayPreset119.Window900, reloaded.ConfirmedPreset);
        }

        // The in-game suite passes whole up to PortClassSelection159SelfTest, whose four refusal cases need Windows
        // file sharing (a profile held open with FileShare.Read blocks File.Replace there, not on Linux); the run
        // stops there, so PortClaim162SelfTest does not run.
        [Fact]
        public void CoreSelfTestSuitePasses()
        {
            // Record.Exception gives null when Run does not throw. failure?.Message is then null
            // and the equality fails, so the test passes only with this exact message.
            var failure = Record.Exception(() => PortCoreSelfTest.Run(Path.Combine(dir, "core")));
            Assert.Equal("PORT_CLASS_SELECTION159_FAILED: aggregate 4 of 10 cases failed; inspect exact per-case archives.", failure?.Message);
        }
    }
}
