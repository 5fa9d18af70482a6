/*
 * Holds the game's whole serializable state as public fields, and runs a self-test that drives a
 * real PortGame through the pressure-vent encounter and checks every outcome. Run makes a fresh
 * folder and builds one Fixture: a disabled PortGame with a redirected save path plus a legacy
 * journey. It then runs four stages in fixed order on that same game: access and selection, timing
 * boundaries and commands, enemy contacts, then exits and cleanup. Later stages rely on the
 * chronicle rights granted in the first stage. Private fields and methods are reached by name
 * through reflection, and Require throws on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    [Serializable]
    public sealed partial class PortState
    {
        public int journeyIntroVersion;
        public int excavationBrushLevel;
        /// <summary>
        /// A raw ID. The test shows that an unknown value here reads back as "off" through
        /// PortGame.SelectedEncounterEventId, while this field keeps the unknown text.
        /// </summary>
        public string selectedEncounterEvent = "off";
        public double currentXP;
        public string heroName = "Brisato Vale";
        public string screen = "welcome";
        public int playerLevel = 1;
        public int currentStageLevel = 1;
        /// <summary>
        /// Raising this and playerLevel alone does not unlock the vent in the test; that access
        /// comes from the chronicle cleared-stage mask.
        /// </summary>
        public int maxStageUnlocked = 1;
        public List<string> claimedExcavations = new List<string>();
        public double requiredXP = 200;
        public double prestigePoints;
        public double totalPrestigeEarned;
        public double coins;
        public double bossTokens;
        public double crystalShards;
        public double darkEssence;
        public double ancientRunes;
        public double soulFragments;
        public double divineOrbs;
        public float maxHealth = 100;
        public float currentHealth = 100;
        public float clickDamage = 10;
        public float toolDamage = 20;
        public float attackSpeed = 1;
        public float projectileSpeed = 1;
        public int movementClicks = 5;
        public int maxMovementClicks = 5;
        public float coinMultiplier = 1;
        public float xpMultiplier = 1;
        public float critChance = 0.05f;
        public float critMultiplier = 2;
        public float shinyChance;
        public float zombieShinyChance;
        public float soldierShinyChance;
        public float tankShinyChance;
        public float chaserShinyChance;
        public float zombieSpawnRate = 1;
        public float soldierSpawnRate = 0.8f;
        public float tankSpawnRate = 0.3f;
        public float chaserSpawnRate = 1;
        public float pierceChance;
        public float chainDamageChance;
        public float explosionChance;
        public float damageReduction;
        public float flatDamageReduction;
        public float crushingBlowChance;
        public float spellEchoChance;
        public float poisonDamage;
        public float burnDamage;
        public float slowAmount;
        public float timeExtendChance;
        public float battleArmor;
        public int cleaveTargets;
        public int chainCount;
        public bool inCombat;
        public bool isDead;
        public string selectedExpedition = "standard";
        public string activeExpedition = "standard";
        public string selectedBiome = "jungle";
        public string activeBiome = "jungle";
        public float bossSpawnTimer = 30;
        public bool bossSpawned;
        public bool bossDefeated;
        public bool stageRewardGiven;
        /// <summary>
        /// While true, the test expects vent presses to be refused and the next vent tick to drop
        /// the vent runtime to Inactive.
        /// </summary>
        public bool pendingCombatChoice;
        public string lastBossName = "";
        /// <summary>
        /// Starts as an empty array rather than null, so a fresh state can be iterated without a
        /// null check.
        /// </summary>
        public string[] buffChoiceIds = Array.Empty<string>();
        public int backgroundTheme;
        public double combatCoins;
        public double combatXP;
        public int zombieKills;
        public int combatKills;
        public int journeyHuntDefeats;
        public bool journeyManualBiome;
        public bool journeySupplyOffer;
        public int expeditionKills;
        public int expeditionSkillCasts;
        public bool expeditionVictory;
        public bool expeditionRewardGiven;
        public double expeditionCoinsAwarded;
        public int expeditionBossTokensAwarded;
        public float combatTimer;
        public float totalPlayTime;
        public float stage25CompletedTime;
        public float invincibleTimer;
        public float echoGuardTimer;
        public int echoGuardCharges;
        public double lastBossCoins;
        public double lastBossXP;
        public double lastBossCrystalShards;
        public double lastBossDarkEssence;
        public double lastBossAncientRunes;
        public double lastBossSoulFragments;
        public double lastBossDivineOrbs;
        public int lastBossKills;
        public float lastBossTime;
        public float pendingOfflineSeconds;
        public double pendingOfflineCoins;
        public double pendingOfflineXP;
        public int pendingOfflineKills;
        public double pendingCrystalShards;
        public double pendingDarkEssence;
        public double pendingAncientRunes;
        public double pendingSoulFragments;
        public double pendingDivineOrbs;
        public long lastSaveTimeUtcTicks;
        /// <summary>
        /// The test places the player by writing x, y, targetX and targetY on this object.
        /// </summary>
        public PortPlayer player = new PortPlayer();
        /// <summary>
        /// When active is true, the next vent tick clears the vent runtime whatever its phase.
        /// </summary>
        public PortAutoCombat autoCombat = new PortAutoCombat();
        /// <summary>
        /// The contact tests clear this list and add a single enemy, so only that enemy can touch
        /// the player.
        /// </summary>
        public List<PortEnemy> enemies = new List<PortEnemy>();
        public List<PortProjectile> projectiles = new List<PortProjectile>();
        public List<PortOrbital> orbitals = new List<PortOrbital>();
        public List<PortAlly> allies = new List<PortAlly>();
        public List<PortTower> towers = new List<PortTower>();
        public List<PortEffect> explosions = new List<PortEffect>();
        public List<PortEffect> damageNumbers = new List<PortEffect>();
        public List<PortEnemy> charmedZombies = new List<PortEnemy>();
        public List<PortLevel> normalUpgrades = new List<PortLevel>();
        public List<PortLevel> weaponUpgrades = new List<PortLevel>();
        public List<PortLevel> allyUpgrades = new List<PortLevel>();
        public List<PortLevel> prestigeUpgrades = new List<PortLevel>();
        public List<PortLevel> classSkills = new List<PortLevel>();
        public string currentClass = "";
        public string elementalChoice = "";
        public List<PortLevel> skillLevels = new List<PortLevel>();
        public List<PortLevel> unlockedSkills = new List<PortLevel>();
        public string activeSkill = "";
        public string activeCombatBuff = "";
        public List<PortLevel> towerUpgrades = new List<PortLevel>();
        public List<PortLevel> claimedAchievements = new List<PortLevel>();
        public PortAchievementStats achievementStats = new PortAchievementStats();
    }

    /// <summary>
    /// Drives the pressure-vent encounter through PortGame's public API, plus private members
    /// reached by reflection. It raises InvalidOperationException on the first broken expectation.
    /// </summary>
    public static class PortVentEncounter92SelfTest
    {
        /// <summary>
        /// Matches instance members that are not public. Static or public members looked up with
        /// these flags would not be found.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static void Run(string directory)
        {
            // The "N" GUID format gives 32 hex digits with no dashes, so every run writes its
            // save, backup and chronicle files into a new, separate folder. The folder is left on
            // disk afterwards.
            var root = Path.Combine(Path.GetFullPath(directory), "vent92-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The using block disposes the fixture's GameObject and legacy journey even when a
            // Require throws partway through.
            using (var f = new Fixture(Path.Combine(root, "journey.json")))
            {
                // The order matters. This stage ends with the rights mask covering 25 stages, and
                // later stages assume that access.
                AccessAndSelection(f);
                BoundariesAndCommands(f);
                Contacts(f);
                ContextsAndCleanup(f);
            }
            // Reached only if no Require threw, so this log line marks a complete pass.
            Debug.Log("PORT_VENT92_CORE_OK: explicit isolated fixtures cover saved Stage10 rights, transactional selection, exact .79/.8/1.79/1.8/2.59/2.6 boundaries,6s delay/4s retries, pending/revision/token fences,64px/local once-per-hunt protection, ordinary/elite/boss/aura/contactTimer/Hit/EchoGuard/cooldown invariants, modes/Auto/profile/state/exit/death/victory/reload/prestige cleanup. No natural progression, input, balance or visual claim.");
        }

        static void AccessAndSelection(Fixture f)
        {
            var game = f.Game;
            Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive && game.SelectedEncounterEventId == "off", "default off");
            // Inflated level and stage values in State must not be enough to select the vent.
            game.State.maxStageUnlocked = 25; game.State.playerLevel = 50;
            Require(!game.SetEncounterEvent("pressureVent"), "raw level/stage invented rights");
            // (1 << 9) - 1 is 511, with bits 0 to 8 set (nine stages cleared), and the vent must
            // stay locked. (1 << 25) - 1 sets bits 0 to 24, which includes bit 9.
            f.Rights((1 << 9) - 1);
            Require(!game.SetEncounterEvent("pressureVent"), "Stage9 fixture opened Stage10 vent");
            f.Rights((1 << 25) - 1);
            Require(game.Access(PortJourneyFeature.EmberCoast).Available, "saved Stage10 rights");
            // Snapshots of the in-memory state and the save file are taken before the save path is
            // blocked.
            var before = JsonUtility.ToJson(game.State);
            var oldFile = File.ReadAllText(f.Path);
            var backup = f.Path + ".bak";
            var held = f.Path + ".held92";
            // Any real backup is moved aside and a directory takes its name. The selection that
            // follows is expected to be rejected with state and file byte-for-byte unchanged.
            if (File.Exists(backup)) File.Move(backup, held);
            Directory.CreateDirectory(backup);
            try
            {
                Require(!game.SetEncounterEvent("pressureVent") && before == JsonUtility.ToJson(game.State) && oldFile == File.ReadAllText(f.Path), "failed selection changed exact state/timestamp/disk");
            }
            finally
            {
                // Non-recursive delete, which needs the directory to still be empty. After that
                // the held backup is put back and any leftover .tmp file from the refused save is
                // removed.
                Directory.Delete(backup, false);
                if (File.Exists(held)) File.Move(held, backup);
                if (File.Exists(f.Path + ".tmp")) File.Delete(f.Path + ".tmp");
            }
            // Success is checked on disk by parsing the saved file, not just in memory.
            Require(game.SetEncounterEvent("pressureVent") && JsonUtility.FromJson<PortState>(File.ReadAllText(f.Path)).selectedEncounterEvent == "pressureVent", "native selection persisted");
            // StartJourney reloads the saved selection, but the vent stays Inactive until a hunt
            // actually starts.
            Require(game.StartJourney() && game.SelectedEncounterEventId == "pressureVent" && game.PressureVent.Phase == PortPressureVentPhase.Inactive, "selection reload restored runtime benefit");
            // Reading an unknown ID must report "off" without overwriting the stored string.
            f.Legacy.Load(); game.State.selectedEncounterEvent = "future-vent"; Require(game.SelectedEncounterEventId == "off" && game.State.selectedEncounterEvent == "future-vent", "future ID read mutated source");
            Require(game.SetEncounterEvent("off"), "Off escape");
            // After switching to the non-journey adventure, the vent cannot be selected.
            Require(game.StartAdventure() && !game.SetEncounterEvent("pressureVent"), "Original acquired Journey vent");
            // Returns to the journey and reselects the vent, so the game ends in the state the
            // later stages use.
            Require(game.StartJourney(), "restore Journey"); f.Legacy.Load();
            Require(game.SetEncounterEvent("pressureVent"), "restore vent selection");
        }

        static void BoundariesAndCommands(Fixture f)
        {
            // Start leaves the vent in Waiting with a fresh run token.
            var game = f.Game; Start(f);
            var ready = game.PressureVent;
            Require(ready.Phase == PortPressureVentPhase.Waiting && ready.Seconds == 6f, "six-second delay");
            // NaN, positive infinity and negative steps must each be ignored, leaving the 6-second
            // countdown untouched.
            game.TickEncounterEvent81(float.NaN); game.TickEncounterEvent81(float.PositiveInfinity); game.TickEncounterEvent81(-1f);
            Require(game.PressureVent.Seconds == 6f, "invalid dt changed event");
            // A second Begin on an already-bound run must keep the same token and not restart the
            // wait.
            game.BeginEncounterEvent81(); Require(game.PressureVent.RunToken == ready.RunToken && game.PressureVent.Seconds == 6f, "repeat Begin reset waiting");
            // Advance feeds steps of 0.25, so 5.75 seconds is 23 ticks and the vent must still be
            // Waiting. One more 0.25 step reaches exactly 6.
            Advance(game, 5.75f); Require(game.PressureVent.Phase == PortPressureVentPhase.Waiting, "early ready");
            Advance(game, .25f); AtCenter(game); var snapshot = game.PressureVent;
            Require(snapshot.CanInteract && Press(game), "ready firstpress");
            // While the first press is pending, the same token and revision are refused. Press,
            // which rereads the snapshot, is refused too.
            Require(!game.TryPressureVentAction(snapshot.RunToken, snapshot.Revision) && !Press(game) && game.PressureVent.Pending, "double submit/pending latch");
            // A press only queues the action; the phase changes only when the next tick consumes
            // it.
            Require(game.PressureVent.Phase == PortPressureVentPhase.Ready, "command changed phase before Core tick");
            game.TickEncounterEvent81(.01f);
            Require(game.PressureVent.Phase == PortPressureVentPhase.Charging && game.PressureVent.ChargeSeconds == 0f, "tick did not consume begin");
            // With a targeted skill armed, interaction is blocked and the skill selection must not
            // be cleared.
            game.State.activeSkill = "focusShot"; Require(!game.PressureVent.CanInteract && !Press(game) && game.State.activeSkill == "focusShot", "targeted skill was stolen");
            game.State.activeSkill = ""; snapshot = game.PressureVent;
            game.CancelPressureVentInput(snapshot.RunToken);
            // Cancelling input during Charging moves the vent to Recovering and clears the pending
            // latch.
            Require(game.PressureVent.Phase == PortPressureVentPhase.Recovering && !game.PressureVent.Pending, "modal/focus charge cancellation");
            // The retry takes 4 seconds: after 3.75 it is still Recovering, and after 0.25 more it
            // is Ready.
            Advance(game, 3.75f); Require(game.PressureVent.Phase == PortPressureVentPhase.Recovering, "retry early");
            Advance(game, .25f); Require(game.PressureVent.Phase == PortPressureVentPhase.Ready, "four-second retry");

            // Each pair sits on both sides of a threshold. 0.79 gives Spent, 0.8 and 1.79 give 1
            // second of protection, 1.8 and 2.59 give 2.5 seconds, and 2.6 gives Spent, which
            // matches the range [0.8, 2.6).
            foreach (var charge in new[] { .79f, .8f, 1.79f, 1.8f, 2.59f, 2.6f })
            {
                Ready(f); Require(Press(game), "boundary begin"); game.TickEncounterEvent81(.01f);
                // The private charge field is written directly instead of holding for real time.
                // The float.Epsilon tick then processes the release while adding no measurable
                // time.
                Set(game, "ventCharge92", charge); var saved = JsonUtility.ToJson(game.State);
                Require(Press(game), "boundary release queue"); game.TickEncounterEvent81(float.Epsilon);
                var protectedRange = charge >= 0.8f && charge < 2.6f;
                Require(game.PressureVent.Phase == (protectedRange ? PortPressureVentPhase.Protected : PortPressureVentPhase.Spent), "boundary outcome " + charge);
                if (protectedRange)
                {
                    var duration = charge < 1.8f ? 1f : 2.5f;
                    Require(game.PressureVent.Seconds == duration, "boundary reward duration " + charge);
                }
                // The vent outcome must live only in runtime fields, with nothing written into the
                // serialized state.
                Require(saved == JsonUtility.ToJson(game.State), "vent altered saved HP/economy/skill/buff State");
                // Calling Begin after an outcome must not start a new run or reset the outcome.
                var spent = game.PressureVent; game.BeginEncounterEvent81();
                Require(game.PressureVent.RunToken == spent.RunToken && game.PressureVent.Phase == spent.Phase, "repeat Begin reset outcome");
                if (protectedRange)
                {
                    // 3 seconds is longer than both the 1 and 2.5 second rewards, so protection
                    // has expired to Spent. A further press is refused, so each hunt gives one
                    // reward.
                    Advance(game, 3f); Require(game.PressureVent.Phase == PortPressureVentPhase.Spent && !Press(game), "reward repeated after expiry");
                }
            }

            Ready(f);
            // Exactly 64 px from the center is still inside the ring. Moving 0.01 px further
            // during Charging cancels the charge into Recovering.
            game.State.player.x = game.PressureVent.Center.x + 64f;
            Require(game.PressureVent.CanInteract && Press(game), "inclusive64 radius");
            game.TickEncounterEvent81(.01f);
            game.State.player.x += .01f; game.TickEncounterEvent81(.01f);
            Require(game.PressureVent.Phase == PortPressureVentPhase.Recovering && !Press(game), "charge leave did not cancel");

            Ready(f); var pendingSnapshot = game.PressureVent;
            Require(Press(game), "pending movement begin");
            // The player moves 65 px away while the begin is only queued. The tick revalidates the
            // position, drops the request and stays Ready.
            game.State.player.x = pendingSnapshot.Center.x + 65f; game.TickEncounterEvent81(.01f);
            Require(game.PressureVent.Phase == PortPressureVentPhase.Ready && !game.PressureVent.Pending, "queued begin ignored movement revalidation");
            Ready(f); pendingSnapshot = game.PressureVent;
            Require(Press(game), "cancel pending");
            // A pending begin cancelled before the tick must never start charging.
            game.CancelPressureVentInput(pendingSnapshot.RunToken); game.TickEncounterEvent81(.01f);
            Require(game.PressureVent.Phase == PortPressureVentPhase.Ready, "cancelled pending began later");
        }

        static void Contacts(Fixture f)
        {
            // This stage starts from active protection, with 1000 HP and every damage reducer and
            // buff timer at zero, so HP changes show raw contact damage.
            var game = f.Game; Protected(f);
            game.State.currentHealth = game.State.maxHealth = 1000f;
            game.State.damageReduction = game.State.flatDamageReduction = game.State.battleArmor = 0f;
            game.State.invincibleTimer = game.State.echoGuardTimer = 0f; game.State.echoGuardCharges = 0;
            var hits = 0;
            // Counts "Hit" combat events, to tell a blocked contact apart from one that was never
            // processed.
            Action<string> observer = id => { if (id == "Hit") hits++; };
            game.CombatEvent += observer;
            try
            {
                // The private cooldown map is set 20 real seconds ahead. This lets the test detect
                // whether the vent or EchoGuard changes skill cooldowns.
                var cooldowns = (Dictionary<string, float>)typeof(PortGame).GetField("skillCooldowns", Private).GetValue(game);
                cooldowns["freezeSkill"] = Time.realtimeSinceStartup + 20f;
                var beforeCooldown = game.SkillCooldownRemaining("freezeSkill");

                // With the timer at 0.2, a 0.1 step leaves 0.1 and no contact. The next 0.11 step
                // passes zero: the vent blocks the damage, yet Hit fires and the timer resets to
                // 1.
                var delayed = Enemy(game); delayed.contactTimer = .2f; game.State.enemies.Add(delayed);
                MoveEnemies(game, .1f);
                Require(game.State.currentHealth == 1000f && hits == 0 && Mathf.Abs(delayed.contactTimer - .1f) < .001, "unready contact timer changed");
                MoveEnemies(game, .11f);
                Require(game.State.currentHealth == 1000f && hits == 1 && delayed.contactTimer == 1f, "ordinary contact HP/timer/Hit");
                Require(Mathf.Abs(game.SkillCooldownRemaining("freezeSkill") - beforeCooldown) < .1f && game.State.echoGuardCharges == 0, "vent granted cooldown/Guard effects");

                // When EchoGuard has charges, it still takes priority over the vent. It consumes
                // one charge and cuts the cooldown by 1 + 0.1 × max(1, level), which is 1.1
                // seconds at level 0 or 1.
                delayed.contactTimer = 0f; game.State.echoGuardTimer = 8f; game.State.echoGuardCharges = 2;
                beforeCooldown = game.SkillCooldownRemaining("freezeSkill");
                MoveEnemies(game, .01f);
                Require(game.State.echoGuardCharges == 1 && game.State.currentHealth == 1000f && hits == 2 && Mathf.Abs(beforeCooldown - game.SkillCooldownRemaining("freezeSkill") - (1f + .1f * Math.Max(1, game.Level("echoGuard")))) < .05f, "EchoGuard first priority/cooldown reduction");
                game.State.echoGuardTimer = 0f; game.State.echoGuardCharges = 0;

                // Elite contact is not covered: 1000 drops to 990. A charmed enemy is excluded
                // from vent blocking, and HP drops to 980.
                var elite = Enemy(game); elite.isElite = true; Contact(game, elite);
                Require(game.State.currentHealth == 990f, "elite body contact changed");
                var charmed = Enemy(game); charmed.isCharmed = true; Contact(game, charmed);
                Require(game.State.currentHealth == 980f && !game.PressureVentBlocksContact(charmed), "charmed exclusion");
                var boss = Enemy(game); boss.isBoss = true; boss.auraRadius = 200f;
                Contact(game, boss);
                // A boss is not covered either: 980 drops to 930, which is 35 body damage plus 15
                // aura damage, with contact timer 0.5 and aura timer 1.
                Require(game.State.currentHealth == 930f && boss.contactTimer == .5f && boss.auraTimer == 1f, "boss body35/aura15 changed");
                var dead = Enemy(game); dead.health = 0f;
                // Dead and null enemies are reported as not blocked.
                Require(!game.PressureVentBlocksContact(dead) && !game.PressureVentBlocksContact(null), "dead/null exclusion");
                var pachy = Enemy(game); pachy.variant = "pachy"; pachy.freezeTimer = .3f;
                Contact(game, pachy);
                // The pachy variant with a freeze timer leaves HP at 930 and still sets its
                // contact timer to 1.
                Require(game.State.currentHealth == 930f && pachy.contactTimer == 1f, "native variant contact evidence/timer was bypassed");

                // Once the player is 65 px out, contact deals full damage (930 to 920). The next
                // tick ends the benefit as Spent, and coming back to the center does not restore
                // it.
                game.State.player.x = game.PressureVent.Center.x + 65f;
                delayed = Enemy(game);
                Contact(game, delayed);
                Require(game.State.currentHealth == 920f, "outside ring suppressed contact");
                game.TickEncounterEvent81(.01f);
                Require(game.PressureVent.Phase == PortPressureVentPhase.Spent, "leaving protection did not end benefit");
                AtCenter(game); Require(!Press(game) && !game.PressureVentBlocksContact(Enemy(game)), "re-entry restored consumed protection");
                game.State.invincibleTimer = 3.25f; game.State.echoGuardTimer = 4.25f; game.State.echoGuardCharges = 3;
                // Clearing the vent must leave invincibility and EchoGuard values exactly as they
                // were set.
                game.ClearEncounterEvent81();
                Require(game.State.invincibleTimer == 3.25f && game.State.echoGuardTimer == 4.25f && game.State.echoGuardCharges == 3, "clear modified native buffs");
            }
            finally
            {
                // Unsubscribes the observer and zeroes the buffs even after a failure, so later
                // stages start without leftover guards.
                game.CombatEvent -= observer; game.State.invincibleTimer = game.State.echoGuardTimer = 0f; game.State.echoGuardCharges = 0;
            }
        }

        static void ContextsAndCleanup(Fixture f)
        {
            // The old snapshot is kept so that its token can be offered again after a new run
            // starts.
            var game = f.Game; Ready(f); var run = game.PressureVent; game.ExitCombat();
            Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive, "Exit retained runtime");
            Ready(f); Require(game.PressureVent.RunToken != run.RunToken && !game.TryPressureVentAction(run.RunToken, run.Revision), "stale run callback accepted");

            // The private phase field is forced to each non-Inactive phase, and four separate
            // exits are then checked: Auto combat, death, a changed save path, and ExitCombat.
            foreach (var phase in new[] { PortPressureVentPhase.Waiting, PortPressureVentPhase.Ready, PortPressureVentPhase.Charging, PortPressureVentPhase.Recovering, PortPressureVentPhase.Protected, PortPressureVentPhase.Spent })
            {
                Start(f); Set(game, "ventPhase92", phase); Set(game, "ventSeconds92", 2f);
                game.State.autoCombat.active = true; game.TickEncounterEvent81(.01f);
                Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive, "Auto retained " + phase);
                game.State.autoCombat.active = false;

                // Die is private and is invoked by reflection; it must end combat and clear the
                // vent.
                Start(f); Set(game, "ventPhase92", phase); Invoke(game, "Die");
                Require(!game.State.inCombat && game.PressureVent.Phase == PortPressureVentPhase.Inactive, "death retained " + phase);

                Start(f); Set(game, "ventPhase92", phase); var saved = game.SavePathOverride;
                // A different save path stands for another profile, and the next tick must drop
                // the runtime. The original path is restored afterwards.
                game.SavePathOverride = saved + ".foreign"; game.TickEncounterEvent81(.01f);
                Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive, "profile retained " + phase);
                game.SavePathOverride = saved;

                Start(f); Set(game, "ventPhase92", phase); game.ExitCombat();
                Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive, "exit retained " + phase);
            }

            Ready(f); var state = game.State;
            // The state is replaced with a JSON deep copy, so the vent runtime bound to the old
            // object must report Inactive and refuse the old token. The original object is put
            // back afterwards.
            game.State = JsonUtility.FromJson<PortState>(JsonUtility.ToJson(state));
            Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive && !game.TryPressureVentAction(run.RunToken, run.Revision), "state binding"); game.TickEncounterEvent81(.01f); game.State = state;
            Ready(f); game.State.pendingCombatChoice = true; Require(!Press(game), "pending choice accepted interaction"); game.TickEncounterEvent81(.01f); Require(game.PressureVent.Phase == PortPressureVentPhase.Inactive, "pending retained runtime"); game.State.pendingCombatChoice = false;
            // Each Ready resets biome and expedition through Start. Then one field is changed, and
            // the next tick must make the active event "off".
            Ready(f); game.State.activeBiome = "jungle"; game.TickEncounterEvent81(.01f); Require(game.ActiveEncounterEvent == "off", "wrong active biome");
            Ready(f); game.State.selectedBiome = "jungle"; game.TickEncounterEvent81(.01f); Require(game.ActiveEncounterEvent == "off", "wrong selected biome");
            Ready(f); game.State.selectedExpedition = "future-expedition"; game.TickEncounterEvent81(.01f); Require(game.ActiveEncounterEvent == "off", "invalid selected expedition fallback");
            Ready(f); game.State.activeExpedition = "future-expedition"; game.TickEncounterEvent81(.01f); Require(game.ActiveEncounterEvent == "off", "invalid active expedition fallback");
            if (game.State.inCombat) game.ExitCombat();
            // Starting combat on an incompatible map pauses the vent but keeps the stored
            // selection.
            Require(game.SetBiome("jungle") && game.StartCombat() && game.ActiveEncounterEvent == "off" && game.SelectedEncounterEventId == "pressureVent", "incompatible selected map should pause, not rewrite");
            game.ExitCombat();

            // The steps are chained so that the first failure skips the rest, and the message
            // reports each flag plus the latest notice.
            var biome = game.SetBiome("emberCoast");
            var style = biome && game.SetExpedition("stampede");
            var start = style && game.StartCombat();
            var off = start && game.ActiveEncounterEvent == "off";
            Require(biome && style && start && off, "special expedition activated vent: coast=" + biome + " style=" + style + " start=" + start + " off=" + off + " selectedBiome=" + game.State.selectedBiome + " selectedStyle=" + game.State.selectedExpedition + " activeStyle=" + game.ActiveExpedition.id + " event=" + game.ActiveEncounterEvent + " inCombat=" + game.State.inCombat + " pending=" + game.State.pendingCombatChoice + " notice=" + f.LastNotice + " family=" + f.Path);
            game.ExitCombat();
            Require(game.SetExpedition("standard"), "restore standard");
            // A special chronicle mode must not activate the vent.
            Require(f.Legacy.SelectMode("frenzy") && game.StartCombat() && game.ActiveEncounterEvent == "off", "Chronicle special activated vent");
            game.ExitCombat(); Require(f.Legacy.SelectMode("standard"), "restore Chronicle");

            // Protection is saved and then reloaded. It must come back Inactive, with the
            // selection kept, so protection is not persisted.
            Protected(f); game.TrySave(); game.ExitCombat();
            Require(game.StartJourney() && game.PressureVent.Phase == PortPressureVentPhase.Inactive && game.SelectedEncounterEventId == "pressureVent", "reload preserved private protection");
            f.Legacy.Load(); Start(f); Require(game.PressureVent.Phase == PortPressureVentPhase.Waiting, "new hunt did not restart wait");
            // A 1-HP boss takes 1000 damage through the private DamageEnemy. The test expects this
            // kill to end combat as a victory and clear the vent.
            var victory = new PortEnemy { id = "vent92-victory-fixture", type = "boss", isBoss = true, health = 1f, maxHealth = 1f, x = 100f, y = 100f };
            game.State.enemies.Add(victory); Invoke(game, "DamageEnemy", victory, 1000f, 100f, 100f, false);
            Require(!game.State.inCombat && game.PressureVent.Phase == PortPressureVentPhase.Inactive, "victory cleanup");
            game.State.playerLevel = 5;
            // Prestige is expected to succeed here and reset the vent, while Ember Coast access,
            // which comes from the chronicle mask, must survive.
            Require(game.Prestige() && game.PressureVent.Phase == PortPressureVentPhase.Inactive && game.Access(PortJourneyFeature.EmberCoast).Available, "prestige revoked historical rights or retained runtime");
            Require(game.SetEncounterEvent("off"), "final Off escape");
        }

        /// <summary>
        /// Owns the GameObject and legacy journey shared by every stage, and LastNotice keeps the
        /// latest notice for failure messages.
        /// </summary>
        sealed class Fixture : IDisposable
        {
            readonly GameObject holder;
            public readonly PortGame Game;
            public readonly PortLegacyJourney Legacy;
            public readonly string Path;
            public string LastNotice = "";

            public Fixture(string path)
            {
                Path = path; holder = new GameObject("Vent92 explicit Core fixture");
                // Disabling the component stops Unity from calling its per-frame methods, so the
                // test alone advances time through explicit ticks.
                Game = holder.AddComponent<PortGame>(); Game.enabled = false; Game.SavePathOverride = path;
                Game.Notice += message => LastNotice = message;
                Require(Game.StartJourney() && Game.TryAcknowledgeJourneyIntro(), "fresh fixture start");
                // A fixed 1000×700 canvas gives the vent center and distances in these tests a
                // known coordinate space.
                Game.OriginalCanvasWidth = 1000f; Game.OriginalCanvasHeight = 700f;
                Legacy = new PortLegacyJourney(Game, null); Game.LegacyJourney = Legacy; Legacy.Load();
            }
            /// <summary>
            /// Writes a chronicle save next to the game save with the given cleared-stage mask,
            /// then reloads it so the rights apply at once.
            /// </summary>
            public void Rights(int mask)
            {
                File.WriteAllText(Path + ".chronicle.json", JsonUtility.ToJson(new PortLegacyJourneySave { clearedStageMask = mask })); Legacy.Load();
            }
            public void Dispose()
            {
                // DestroyImmediate removes the GameObject at once instead of at the end of the
                // frame.
                Legacy.Dispose(); UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// Resets leftover combat, death, choice, Auto and skill flags, then selects the standard
        /// mode, Ember Coast, the standard expedition, the vent and stage 1 before starting combat.
        /// Every helper that builds a hunt goes through here.
        /// </summary>
        static void Start(Fixture f)
        {
            var game = f.Game;
            if (game.State.inCombat) game.ExitCombat();
            game.State.isDead = false; game.State.pendingCombatChoice = false; game.State.autoCombat.active = false; game.State.activeSkill = "";
            // Each step runs only if the previous one succeeded, and the failure message prints
            // every flag to show where the chain stopped.
            var mode = f.Legacy.SelectMode("standard"); var biome = mode && game.SetBiome("emberCoast"); var style = biome && game.SetExpedition("standard"); var selected = style && game.SetEncounterEvent("pressureVent"); var stage = selected && game.SelectStage(1); var start = stage && game.StartCombat();
            Require(mode && biome && style && selected && stage && start, "native fixture hunt start: mode=" + mode + " biome=" + biome + " expedition=" + style + " encounter=" + selected + " stage=" + stage + " combat=" + start + " notice=" + f.LastNotice + " saveProblem=" + f.Legacy.SaveProblem + " pendingVictory=" + f.Legacy.HasPendingVictory + " phase=" + game.PressureVent.Phase + " family=" + f.Path);
            Require(game.PressureVent.Phase == PortPressureVentPhase.Waiting, "fixture did not bind vent");
        }

        static void Ready(Fixture f)
        {
            // 6 seconds is exactly the wait, giving 24 ticks of 0.25, and then the player is
            // placed on the center.
            Start(f); Advance(f.Game, 6f); AtCenter(f.Game); Require(f.Game.PressureVent.Phase == PortPressureVentPhase.Ready, "ready fixture");
        }

        static void Protected(Fixture f)
        {
            // A charge of 1.8 is the lowest value giving the 2.5-second reward.
            Ready(f); Require(Press(f.Game), "protection begin"); f.Game.TickEncounterEvent81(.01f); Set(f.Game, "ventCharge92", 1.8f); Require(Press(f.Game), "protection release"); f.Game.TickEncounterEvent81(float.Epsilon);
            Require(f.Game.PressureVent.Phase == PortPressureVentPhase.Protected && f.Game.PressureVent.Seconds == 2.5f, "protected fixture");
        }
        static void AtCenter(PortGame g)
        {
            // Position and target are both set to the center.
            var c = g.PressureVent.Center; g.State.player.x = g.State.player.targetX = c.x; g.State.player.y = g.State.player.targetY = c.y;
        }
        static bool Press(PortGame g)
        {
            // Uses the current token and revision, so each call is a fresh submission, not a stale
            // one.
            var s = g.PressureVent; return g.TryPressureVentAction(s.RunToken, s.Revision);
        }
        static void Advance(PortGame g, float seconds)
        {
            // Splits time into steps of at most 0.25: 6 seconds is 24 ticks, and 0.1 is one tick.
            while (seconds > 0f) { var step = Mathf.Min(.25f, seconds); g.TickEncounterEvent81(step); seconds -= step; }
        }
        /// <summary>
        /// A stationary 100-HP enemy with a random ID, placed on the player so contact happens on
        /// the next move.
        /// </summary>
        static PortEnemy Enemy(PortGame g) => new PortEnemy
        {
            id = Guid.NewGuid().ToString("N"), type = "chaser", health = 100f, maxHealth = 100f,
            x = g.State.player.x, y = g.State.player.y, targetX = g.State.player.x, targetY = g.State.player.y,
            radius = 12f, speed = 0f
        };
        static void Contact(PortGame g, PortEnemy e) { g.State.enemies.Clear(); g.State.enemies.Add(e); MoveEnemies(g, .01f); }
        static void MoveEnemies(PortGame g, float dt) => Invoke(g, "MoveEnemies", dt);
        /// <summary>
        /// GetField returns null for an unknown or renamed name, so SetValue then throws
        /// NullReferenceException.
        /// </summary>
        static void Set(PortGame g, string field, object value) => typeof(PortGame).GetField(field, Private).SetValue(g, value);
        static void Invoke(PortGame g, string method, params object[] args) => typeof(PortGame).GetMethod(method, Private).Invoke(g, args);
        /// <summary>
        /// Every failure message has the same prefix, so a failed run can be told apart from the
        /// success log.
        /// </summary>
        static void Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_VENT92_CORE_FAILED: " + why); }
    }
}
