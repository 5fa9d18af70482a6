/*
 * Runs a sequence of self-checks against PortGame by driving its public API and, through
 * reflection, its private tick and combat methods, then asserting on the resulting State. Each
 * check gets a fresh PortGame component on a new GameObject from WithGame. Its save path points at
 * a unique file under the test directory, which is deleted afterwards along with its .bak and .tmp
 * companions. Require turns any failed assertion into an InvalidOperationException, so a run stops
 * at the first failing check. Several checks reload a save by attaching a second PortGame to the
 * same path, and PortLegacyFixture81 saves a started Journey with its intro marker cleared.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>Observable tests for native source mechanics without desktop input or native keyboard simulation.</summary>
    public static class PortCoreSelfTest
    {
        /// <summary>
        /// Runs every check in a fixed order, one after another, and an exception from any of them
        /// propagates to the caller and skips the rest. Checks passed through WithGame receive an
        /// isolated game instance, while the others are handed the directory and do their own
        /// setup.
        /// </summary>
        public static void Run(string testDirectory)
        {
            // The directory is required because each isolated game writes its save file beneath
            // it; CreateDirectory does nothing when the directory already exists.
            if (string.IsNullOrEmpty(testDirectory)) throw new ArgumentException("A test directory is required.", nameof(testDirectory));
            Directory.CreateDirectory(testDirectory);
            PortJourneyAccessSelfTest.Run(testDirectory);
            WithGame(testDirectory, PortEncounterEvents81SelfTest.Run);
            PortVentEncounter92SelfTest.Run(testDirectory);
            TestFreeze(testDirectory);
            TestOfflineClaim(testDirectory);
            TestAutoHunt(testDirectory);
            TestPrestige(testDirectory);
            TestBossVictory(testDirectory);
            TestSaveReloadAndRepeatedStart(testDirectory);
            PortAllyPurchaseSelfTest.Run(testDirectory);
            TestExpeditionModes(testDirectory);
            TestExpeditionPayoutOnce(testDirectory);
            TestJourney(testDirectory);
            TestKeyboardMove(testDirectory);
            WithGame(testDirectory, PortBiomeSelfTest.Run);
            WithGame(testDirectory, PortExcavationSelfTest.Run);
            WithGame(testDirectory, PortFieldTrailSelfTest.Run);
            WithGame(testDirectory, PortLegacyJourneySelfTest.Run);
            WithGame(testDirectory, PortFieldTrialSelfTest.Run);
            WithGame(testDirectory, PortSavannaRestSelfTest.Run);
            WithGame(testDirectory, PortFossilWorkshopSelfTest.Run);
            // These two suites are called directly with null and empty-string arguments rather
            // than through WithGame.
            PortClassSelection159SelfTest.Run(testDirectory, null, "", "");
            PortClaim162SelfTest.Run(testDirectory, null, null, null, "");
        }

        /// <summary>
        /// Checks that a held keyboard move costs one movement charge for the whole hold, that
        /// turning mid-hold is free, that release stops movement, and how mouse clicks interact
        /// with a hold. Charge trace relative to initialClicks: first hold -1, plain click -2,
        /// second hold -3, click during that hold -4.
        /// </summary>
        private static void TestKeyboardMove(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                Require(game.StartCombat() && game.State.inCombat, "Keyboard movement test combat did not start.");
                // MovePlayer is private, so it is fetched by reflection and invoked with a 0.02
                // second step to simulate frame ticks without a running player loop.
                MethodInfo movePlayer = typeof(PortGame).GetMethod("MovePlayer", BindingFlags.Instance | BindingFlags.NonPublic);
                Require(movePlayer != null, "Native player movement tick is missing.");
                int initialClicks = game.State.movementClicks;
                int initialTotalClicks = game.State.achievementStats.totalClicks;
                float startX = game.State.player.x;
                float startY = game.State.player.y;
                Require(game.BeginKeyboardMove(Vector2.right), "Keyboard movement did not begin.");
                // Five update and tick pairs in the same direction must still spend only the
                // single charge taken by BeginKeyboardMove.
                for (int i = 0; i < 5; i++)
                {
                    game.UpdateKeyboardMove(Vector2.right);
                    movePlayer.Invoke(game, new object[] { 0.02f });
                }
                Require(game.State.movementClicks == initialClicks - 1 && game.State.achievementStats.totalClicks == initialTotalClicks + 1 && game.State.player.x > startX, "Held keyboard movement spent more than one charge or failed to move.");
                float turnedX = game.State.player.x;
                // Switching to up mid-hold must raise y while leaving x exactly where the previous
                // ticks put it.
                game.UpdateKeyboardMove(Vector2.up);
                movePlayer.Invoke(game, new object[] { 0.02f });
                Require(game.State.movementClicks == initialClicks - 1 && game.State.player.y > startY && game.State.player.x == turnedX, "Direction change spent another charge or failed to turn.");
                game.EndKeyboardMove();
                float stoppedY = game.State.player.y;
                // One tick after EndKeyboardMove must leave y unchanged and KeyboardMoving false.
                movePlayer.Invoke(game, new object[] { 0.02f });
                Require(!game.KeyboardMoving && game.State.player.y == stoppedY, "Keyboard release did not stop movement.");
                // With a combat choice pending, BeginKeyboardMove must refuse and leave the charge
                // count untouched; the flag is cleared again before continuing.
                game.State.pendingCombatChoice = true;
                Require(!game.BeginKeyboardMove(Vector2.right) && game.State.movementClicks == initialClicks - 1, "Pending choice failed to block keyboard movement.");
                game.State.pendingCombatChoice = false;
                // A plain click with no hold active still spends exactly one charge.
                Require(game.CanvasClick(game.State.player.x + 30f, game.State.player.y) && game.State.movementClicks == initialClicks - 2, "Mouse click movement no longer uses its original one-charge action.");
                Require(game.BeginKeyboardMove(Vector2.right), "Second keyboard hold could not begin after release.");
                // A click during an active hold must end the hold, set targetX to the clicked
                // point, and spend its own charge on top of the one the hold already took.
                float mouseDestination = game.State.player.x + 45f;
                Require(game.CanvasClick(mouseDestination, game.State.player.y) && !game.KeyboardMoving && game.State.player.targetX == mouseDestination && game.State.movementClicks == initialClicks - 4, "A mouse click during a keyboard hold lost its movement destination or charge semantics.");
                game.ExitCombat();
            });
        }

        /// <summary>
        /// Checks expedition selection and each optional mode's modifiers, then switches back to
        /// standard and requires Classic values to come back unchanged. Modes can only be changed
        /// outside combat, so each mode is exited before the next is selected.
        /// </summary>
        private static void TestExpeditionModes(string directory)
        {
            WithGame(directory, game =>
            {
                string lastExpeditionNotice113 = "";
                // The last notice is captured so a failure to restore Classic can report what the
                // game said.
                game.Notice += message => lastExpeditionNotice113 = message;
                game.StartAdventure();
                game.SelectClass("warrior");
                Require(!game.SetExpedition("invalid") && game.SetExpedition("stampede"), "Expedition selection accepted an invalid mode or rejected Stampede.");
                int encountered = 0, defeated = 0;
                // Counts creature events: killed true increments defeated, false increments
                // encountered.
                game.CreatureEvent += (enemy, killed) => { if (killed) defeated++; else encountered++; };
                Require(game.StartCombat() && !game.SetExpedition("fossilTrial"), "An expedition changed during combat.");
                // SpawnEnemy, SpawnTick and DamageEnemy are private; if any is missing the test
                // fails before anything is invoked.
                MethodInfo spawn = typeof(PortGame).GetMethod("SpawnEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo spawnTick = typeof(PortGame).GetMethod("SpawnTick", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo damage = typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
                Require(spawn != null && spawnTick != null && damage != null, "Combat hooks for an observable expedition test are missing.");
                spawn.Invoke(game, new object[] { "soldier" });
                PortEnemy stampedeTarget = game.State.enemies[0];
                // Stampede's soldier has speed 2.3 against the Classic 2 checked later, while
                // health stays at 30.
                Require(Mathf.Abs(stampedeTarget.speed - 2.3f) < 0.001f && stampedeTarget.maxHealth == 30f && encountered == 1, "Stampede speed changed health or failed to report a spawn.");
                // Damage of 1000 against a 30-health soldier kills it, which must raise exactly
                // one killed event.
                damage.Invoke(game, new object[] { stampedeTarget, 1000f, stampedeTarget.x, stampedeTarget.y, false });
                Require(defeated == 1, "A real kill did not reach the creature journal event.");

                // Fills the list with 21 one-health placeholders, then runs one 1-second spawn
                // tick; a count above 21 shows Stampede lets spawning continue past that many
                // enemies.
                game.State.enemies.Clear();
                for (int i = 0; i < 21; i++) game.State.enemies.Add(new PortEnemy { id = "cap-" + i, type = "chaser", health = 1, maxHealth = 1 });
                spawnTick.Invoke(game, new object[] { 1f });
                Require(game.State.enemies.Count > 21, "Stampede did not expand the source enemy cap.");
                // Leaving combat before the contract is met must award zero expedition coins.
                Require(game.ExitCombat() && game.State.expeditionCoinsAwarded == 0, "An unfinished expedition paid contract coins.");

                Require(game.SetExpedition("amberStorm") && game.StartCombat(), "Amber Storm could not start after Stampede.");
                Require(game.UseSkill("freezeSkill"), "Amber Storm could not cast an unlocked skill.");
                // Read right after the cast, the remaining cooldown must fall between 13 and 14.1
                // seconds.
                float cooldown = game.SkillCooldownRemaining("freezeSkill");
                Require(cooldown > 13f && cooldown < 14.1f, "Amber Storm cooldown was not reduced by 30 percent.");
                game.ExitCombat();
                Require(game.SetExpedition("fossilTrial") && game.StartCombat(), "Fossil Trial could not start.");
                // Fossil Trial starts the boss countdown at 24 instead of Classic's 30 and caps
                // movement charges at 60 percent rounded up; for example a maximum of 10 gives 6,
                // and 7 gives ceil(4.2) = 5.
                Require(game.State.bossSpawnTimer == 24f && game.State.movementClicks == Mathf.CeilToInt(game.State.maxMovementClicks * 0.6f), "Fossil Trial countdown or movement charge limit differs.");
                spawn.Invoke(game, new object[] { "soldier" });
                // Soldier health becomes 36 against Classic's 30, while speed stays at Classic's
                // 2.
                Require(game.State.enemies[0].maxHealth == 36f && game.State.enemies[0].speed == 2f, "Fossil Trial health modifier leaked into speed.");
                game.ExitCombat();

                // Selection and start are kept as separate flags so the failure message can tell
                // which step failed; StartCombat is skipped when selection fails.
                bool expeditionSelected113 = game.SetExpedition("standard");
                bool classicStarted113 = expeditionSelected113 && game.StartCombat();
                string failureArchive113 = "";
                // On failure, dumps the in-memory State as JSON, copies the profile save with any
                // .bak and .tmp files, and writes the last notice into a new GUID-named folder, so
                // copying without overwrite cannot collide. Errors while archiving are appended to
                // the path string instead of thrown, so the Require below still reports the
                // original failure.
                if (!expeditionSelected113 || !classicStarted113)
                {
                    try
                    {
                        failureArchive113 = Path.Combine(directory, "expedition-classic113-failure-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(failureArchive113);
                        File.WriteAllText(Path.Combine(failureArchive113, "ram.json"), JsonUtility.ToJson(game.State, true));
                        foreach (string suffix in new[] { "", ".bak", ".tmp" })
                            if (File.Exists(game.ProfileSavePath + suffix))
                                File.Copy(game.ProfileSavePath + suffix, Path.Combine(failureArchive113, "profile.json" + suffix), false);
                        File.WriteAllText(Path.Combine(failureArchive113, "notice.txt"), lastExpeditionNotice113);
                    }
                    catch (Exception archiveException) { failureArchive113 += " archive error: " + archiveException.Message; }
                }
                // The message gathers combat, auto-hunt, loadout, focus, expedition and class
                // state to show why Classic could not start.
                Require(expeditionSelected113 && classicStarted113, "Classic combat could not be restored. Set=" + expeditionSelected113 + " Start=" + classicStarted113 + " inCombat=" + game.State.inCombat + " pending=" + game.State.pendingCombatChoice + " auto=" + game.State.autoCombat.active + " loadout=" + game.CanStartJourneyLoadout + " focus=" + game.FocusHuntActive112 + " focusPending=" + game.PendingFocus112 + " selected=" + game.State.selectedExpedition + " class=" + game.State.currentClass + " notice=" + lastExpeditionNotice113 + " archive=" + failureArchive113);
                Require(game.State.bossSpawnTimer == 30f && game.State.movementClicks == game.State.maxMovementClicks, "Classic countdown or movement changed after an optional mode.");
                spawn.Invoke(game, new object[] { "soldier" });
                Require(game.State.enemies[0].maxHealth == 30f && game.State.enemies[0].speed == 2f, "Optional creature modifiers leaked into Classic combat.");
                game.ExitCombat();
            });
        }

        /// <summary>
        /// Checks that meeting every contract goal pays the expedition reward once on boss victory
        /// and that the reward adds to the normal boss payout instead of replacing it.
        /// </summary>
        private static void TestExpeditionPayoutOnce(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                game.SelectClass("warrior");
                // Unlocking healSkill gives a second skill so the contract can see two successful
                // casts.
                game.UnlockSkill("healSkill");
                Require(game.SetExpedition("stampede") && game.StartCombat(), "Contract combat could not start.");
                MethodInfo damage = typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
                // Each placeholder has one health and takes 100 damage, so every call is a kill;
                // the loop runs ExpeditionKillTarget times to meet the kill goal exactly.
                for (int i = 0; i < game.ExpeditionKillTarget; i++)
                {
                    PortEnemy victim = new PortEnemy { id = "contract-" + i, type = "zombie", health = 1, maxHealth = 1, x = 100, y = 100 };
                    game.State.enemies.Add(victim);
                    damage.Invoke(game, new object[] { victim, 100f, 100f, 100f, false });
                }
                Require(game.UseSkill("freezeSkill") && game.UseSkill("healSkill") && game.State.expeditionSkillCasts == 2, "Only actual successful casts should count toward the contract.");
                // Balances are taken before the boss kill; combatCoins holds this combat's
                // earnings, which the boss victory is expected to bank.
                double classicCoins = game.State.coins;
                double classicTokens = game.State.bossTokens;
                double classicCombatCoins = game.State.combatCoins;
                PortEnemy boss = new PortEnemy { id = "contract-boss", type = "boss", isBoss = true, name = "Contract Boss", health = 1, maxHealth = 1, x = 100, y = 100 };
                game.State.enemies.Add(boss);
                damage.Invoke(game, new object[] { boss, 100f, 100f, 100f, false });
                // One boss kill must mark victory and record 100 contract coins and 1 contract
                // boss token.
                Require(game.State.expeditionVictory && game.State.expeditionCoinsAwarded == 100 && game.State.expeditionBossTokensAwarded == 1, "All three contracts did not settle on stage victory.");
                // Coins must equal the prior balance plus banked combat coins plus the 100
                // contract coins, and tokens must rise by exactly 8 in total, the contract token
                // included.
                Require(game.State.coins == classicCoins + classicCombatCoins + 100 && game.State.bossTokens == classicTokens + 8, "Optional contract reward altered the original boss payout.");
                // Calling the private finalizer again with true simulates a second settlement;
                // balances must not move.
                typeof(PortGame).GetMethod("FinalizeExpeditionCombat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game, new object[] { true });
                Require(game.State.coins == classicCoins + classicCombatCoins + 100 && game.State.bossTokens == classicTokens + 8, "Contract reward could be paid twice.");
            });
        }

        /// <summary>
        /// Checks that a Journey start keeps the explicit save path and begins from zero resources
        /// with its starter weapon. It then checks that a second PortGame on the same path reloads
        /// the expedition selection without granting currency, on one start or on repeated starts.
        /// </summary>
        private static void TestJourney(string directory)
        {
            WithGame(directory, game =>
            {
                string explicitPath = game.SavePathOverride;
                Require(game.StartJourney() && game.SavePathOverride == explicitPath, "Journey overrode an explicit save path.");
                // Before the fixture runs, a fresh Journey must report its intro as pending with
                // marker 1.
                Require(game.JourneyIntroPending && game.State.journeyIntroVersion == 1, "A new native Journey did not preserve its pending intro marker.");
                Require(game.State.playerLevel == 1 && game.State.coins == 0 && game.State.bossTokens == 0 && game.Level("sword") == 1 && game.State.screen == "tree", "New Journey received Original debug resources or lacked its starter weapon.");
                // The fixture saves this Journey with its intro marker reset to 0.
                Require(PortLegacyFixture81.StartJourney(game), "Explicit pre81 compatibility fixture could not be saved.");
                Require(game.SetExpedition("fossilTrial"), "Journey could not save its expedition selection.");
                // A second component sharing the save path stands in for a restart; it is
                // destroyed in finally, and WithGame later deletes the shared files.
                GameObject reloadObject = new GameObject("Port journey reload test");
                PortGame reloaded = reloadObject.AddComponent<PortGame>();
                reloaded.SavePathOverride = explicitPath;
                try
                {
                    // Each fixture call starts the Journey on the reloaded instance and saves it
                    // again, so the second call starts from a profile this instance already saved.
                    Require(PortLegacyFixture81.StartJourney(reloaded) && reloaded.State.playerLevel == 1 && reloaded.State.coins == 0 && reloaded.SelectedExpedition.id == "fossilTrial", "Journey reload granted debug resources or lost its selection.");
                    Require(PortLegacyFixture81.StartJourney(reloaded) && reloaded.State.coins == 0, "Repeated Journey start granted currency.");
                }
                finally { UnityEngine.Object.DestroyImmediate(reloadObject); }
            });
        }

        /// <summary>
        /// Checks that Freeze sets at least 3.2 seconds of freeze on an enemy in the list and that
        /// its cooldown blocks an immediate second cast.
        /// </summary>
        private static void TestFreeze(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                game.SelectClass("warrior");
                Require(game.StartCombat() && game.State.inCombat, "Combat did not start.");
                // The target is added straight to State.enemies so the skill has something to
                // affect without a spawn.
                PortEnemy target = new PortEnemy { id = "test-zombie", type = "zombie", health = 50, maxHealth = 50, x = 100, y = 100 };
                game.State.enemies.Add(target);
                Require(game.UseSkill("freezeSkill"), "Unlocked Freeze could not activate.");
                Require(target.freezeTimer >= 3.2f && game.SkillCooldownRemaining("freezeSkill") > 0, "Freeze effect or cooldown missing.");
                Require(!game.UseSkill("freezeSkill"), "Freeze ignored its cooldown.");
                game.ExitCombat();
            });
        }

        /// <summary>
        /// Checks that a pending offline reward pays its coins and shards once, and that a second
        /// claim is refused with balances unchanged.
        /// </summary>
        private static void TestOfflineClaim(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                double startCoins = game.State.coins;
                double startShards = game.State.crystalShards;
                // Pending values are set directly; seconds and XP are supplied, but only coins and
                // shards are asserted.
                game.State.pendingOfflineSeconds = 90;
                game.State.pendingOfflineCoins = 7;
                game.State.pendingOfflineXP = 3;
                game.State.pendingCrystalShards = 2;
                Require(game.ClaimOffline(), "Offline claim was rejected.");
                Require(game.State.coins == startCoins + 7 && game.State.crystalShards == startShards + 2, "Offline payout differs from pending reward.");
                Require(!game.ClaimOffline() && game.State.coins == startCoins + 7, "Offline payout could be claimed twice.");
            });
        }

        /// <summary>
        /// Checks that Auto-Hunt can start once an ally is recruited and the prestige count is
        /// nonzero. It must produce kills and coins over a 10-second private tick and pay its
        /// earnings into coins when toggled off.
        /// </summary>
        private static void TestAutoHunt(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                Require(game.BuyAlly("crazymen"), "Auto-Hunt test ally could not be recruited.");
                // Setting prestigeCount to 1 meets the start condition without running a real
                // prestige.
                game.State.achievementStats.prestigeCount = 1;
                double before = game.State.coins;
                Require(game.ToggleAutoCombat(), "Auto-Hunt did not start after prestige and ally recruitment.");
                // AutoCombatTick is private and is invoked once with 10 seconds to simulate
                // elapsed hunting time.
                MethodInfo tick = typeof(PortGame).GetMethod("AutoCombatTick", BindingFlags.Instance | BindingFlags.NonPublic);
                Require(tick != null, "Auto-Hunt tick is missing.");
                tick.Invoke(game, new object[] { 10f });
                Require(game.State.autoCombat.zombiesKilled > 0 && game.State.autoCombat.totalCoins > 0, "Auto-Hunt generated no source-scaled kills or payout.");
                Require(game.ToggleAutoCombat() && !game.State.autoCombat.active, "Auto-Hunt did not stop.");
                Require(game.State.coins > before, "Auto-Hunt earnings were not paid on stop.");
            });
        }

        /// <summary>
        /// Checks what Prestige resets and what it keeps. Points rise by the gain computed
        /// beforehand, and level, coins, tree nodes, skills and class reset, while allies, the
        /// sword, boss tokens and rare materials are kept.
        /// </summary>
        private static void TestPrestige(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                game.SelectClass("mage");
                Require(game.BuyAlly("crazymen") && game.BuyNode("attackSpeed"), "Prestige setup purchases failed.");
                // Snapshots are taken before Prestige so every preserved currency can be compared
                // afterwards.
                double points = game.State.prestigePoints;
                double bossTokens = game.State.bossTokens;
                double crystalShards = game.State.crystalShards;
                double darkEssence = game.State.darkEssence;
                double ancientRunes = game.State.ancientRunes;
                double soulFragments = game.State.soulFragments;
                double divineOrbs = game.State.divineOrbs;
                // The gain is read before Prestige so the exact amount added can be checked after
                // the reset.
                int gain = game.GetPrestigeGain();
                Require(game.Prestige(), "Level 100 character could not prestige.");
                Require(game.State.prestigePoints == points + gain && game.State.playerLevel == 1 && game.State.coins == 0, "Prestige currencies or level reset differ.");
                Require(game.Level("crazymen") == 1 && game.Level("sword") == 1 && game.Level("attackSpeed") == 0, "Prestige did not preserve allies or reset the tree.");
                Require(game.State.bossTokens == bossTokens && game.State.crystalShards == crystalShards && game.State.darkEssence == darkEssence && game.State.ancientRunes == ancientRunes && game.State.soulFragments == soulFragments && game.State.divineOrbs == divineOrbs, "Prestige did not preserve original boss tokens and rare materials.");
                Require(game.Level("freezeSkill") == 1 && game.State.currentClass == "PENDING_CLASS_SELECTION", "Prestige did not reset skills and class choice.");
            });
        }

        /// <summary>
        /// Checks a stage-1 boss kill through DamageEnemy: combat ends with a BossVictory event,
        /// the next stage unlocks, combat coins are banked, and the per-boss summary fields match
        /// what was granted.
        /// </summary>
        private static void TestBossVictory(string directory)
        {
            WithGame(directory, game =>
            {
                game.StartAdventure();
                game.State.currentStageLevel = 1;
                game.State.maxStageUnlocked = 1;
                Require(game.StartCombat() && game.State.inCombat, "Boss test combat did not start.");
                // Fixed combat totals make the payout predictable: 42 coins, 9 XP and 2 kills feed
                // the summary.
                game.State.combatCoins = 42;
                game.State.combatXP = 9;
                game.State.zombieKills = 2;
                double beforeCoins = game.State.coins;
                double beforeCrystals = game.State.crystalShards;
                double beforeDark = game.State.darkEssence;
                double beforeAncient = game.State.ancientRunes;
                double beforeSoul = game.State.soulFragments;
                double beforeDivine = game.State.divineOrbs;
                string finalEvent = null;
                // Only the last CombatEvent key is kept, so BossVictory must be the final event
                // raised.
                game.CombatEvent += key => finalEvent = key;
                PortEnemy boss = new PortEnemy { id = "test-boss", type = "boss", name = "Source Boss", isBoss = true, health = 1, maxHealth = 1, x = 100, y = 100 };
                game.State.enemies.Add(boss);
                MethodInfo damage = typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
                Require(damage != null, "Native enemy damage entry point is missing.");
                damage.Invoke(game, new object[] { boss, 10f, 100f, 100f, true });
                Require(!game.State.inCombat && game.State.bossDefeated && finalEvent == "BossVictory", "Boss victory did not end combat and emit its result.");
                // 10006 is consistent with 9999 tokens from the start grant, shown in the save
                // test, plus 5 + 1 + 1 = 7 for stage 1.
                Require(game.State.maxStageUnlocked == 2 && game.State.bossTokens == 10006, "Stage unlock or original 5+stage+1 Boss Tokens mismatch.");
                Require(game.State.coins == beforeCoins + 42 && game.State.lastBossCoins == 42 && game.State.lastBossXP == 59, "Boss combat payout or summary XP mismatch.");
                Require(game.State.lastBossName == "Source Boss" && game.State.lastBossKills == 2, "Boss identity or kill summary missing.");
                // Each lastBoss material must equal the actual change in that balance, so the
                // summary cannot drift from the loot granted.
                Require(game.State.lastBossCrystalShards == game.State.crystalShards - beforeCrystals && game.State.lastBossDarkEssence == game.State.darkEssence - beforeDark && game.State.lastBossAncientRunes == game.State.ancientRunes - beforeAncient && game.State.lastBossSoulFragments == game.State.soulFragments - beforeSoul && game.State.lastBossDivineOrbs == game.State.divineOrbs - beforeDivine, "Per-boss material snapshot differs from granted loot.");
            });
        }

        /// <summary>
        /// Checks that a saved profile reloads into a second PortGame with ally level and
        /// fractional coins intact, and that every StartAdventure call adds the debug grant again.
        /// </summary>
        private static void TestSaveReloadAndRepeatedStart(string directory)
        {
            WithGame(directory, game =>
            {
                string lastNotice = "";
                game.Notice += message => lastNotice = message;
                Require(game.StartAdventure(), "Save test initial start failed: " + lastNotice);
                Require(game.BuyAlly("crazymen"), "Save test ally recruitment failed.");
                // The fractional coin value checks that the JSON round trip keeps the .5.
                game.State.coins = 123.5;
                game.State.crystalShards = 77;
                Require(game.TrySave(), "Save test profile commit failed: " + lastNotice);
                GameObject reloadObject = new GameObject("Port save reload test");
                PortGame reloaded = reloadObject.AddComponent<PortGame>();
                // Sharing the save path makes the new component load the profile just written.
                reloaded.SavePathOverride = game.SavePathOverride;
                try
                {
                    reloaded.Notice += message => lastNotice = message;
                    Require(reloaded.StartAdventure(), "Save test reload start failed: " + lastNotice);
                    // 10076 is the saved 77 shards plus 9999 added by the start.
                    Require(reloaded.Level("crazymen") == 1 && reloaded.State.crystalShards == 10076, "JSON reload lost ally level or material precision: ally=" + reloaded.Level("crazymen") + ", crystalShards=" + reloaded.State.crystalShards + ", notice=" + lastNotice);
                    // 100000122.5 is the saved 123.5 plus the 99999999 coin grant, so the start
                    // added to the loaded balance rather than replacing it.
                    Require(reloaded.State.coins == 100000122.5 && reloaded.State.playerLevel == 100, "Reload plus original giveGold start did not preserve fractional coins or level.");
                    double baseCoins = reloaded.State.coins;
                    double baseTokens = reloaded.State.bossTokens;
                    // A second start on the same instance must add the coin and token grants
                    // again.
                    reloaded.StartAdventure();
                    Require(reloaded.State.coins == baseCoins + 99999999 && reloaded.State.bossTokens == baseTokens + 9999, "Original debug resources were not granted on every Start click.");
                }
                finally { UnityEngine.Object.DestroyImmediate(reloadObject); }
            });
        }

        /// <summary>
        /// Creates an isolated game whose save goes to a new GUID-named JSON file and runs the
        /// test. In finally it destroys the GameObject and deletes the file and its .bak and .tmp
        /// companions, even when the test throws. The override is set right after AddComponent,
        /// before the test touches the game.
        /// </summary>
        private static void WithGame(string directory, Action<PortGame> test)
        {
            string path = Path.Combine(directory, "core-" + Guid.NewGuid().ToString("N") + ".json");
            GameObject gameObject = new GameObject("Port isolated core test");
            PortGame game = gameObject.AddComponent<PortGame>();
            game.SavePathOverride = path;
            try { test(game); }
            finally
            {
                UnityEngine.Object.DestroyImmediate(gameObject);
                // Only the companions that exist are deleted.
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                    if (File.Exists(path + suffix)) File.Delete(path + suffix);
            }
        }

        /// <summary>
        /// Every failure carries the PORT_CORE_TEST_FAILED prefix, so a caller can tell these
        /// failures from other exceptions by their message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_CORE_TEST_FAILED: " + message);
        }
    }

    /// <summary>
    /// Starts a Journey and stores it with journeyIntroVersion set to 0.
    /// </summary>
    public static class PortLegacyFixture81
    {
        public static bool StartJourney(PortGame game)
        {
            if (!game.StartJourney()) return false;
            int previousMarker = game.State.journeyIntroVersion;
            // The marker is cleared before saving so the stored profile carries 0. If the save
            // fails, the previous marker is restored, so a false return leaves the in-memory
            // marker as it was.
            game.State.journeyIntroVersion = 0;
            if (game.TrySave()) return true;
            game.State.journeyIntroVersion = previousMarker;
            return false;
        }
    }
}
