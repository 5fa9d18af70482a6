/*
 * Runs an end-to-end check of the field trial rules against a second PortGame built on a throwaway
 * GameObject, with saves redirected to a unique temporary path beside the source profile. Run
 * reaches the game's private combat methods through reflection (Invoke) and the journal through
 * its public members, and checks each expected outcome with Require, which throws on the first
 * mismatch. The helpers expect a fixed order: Configure sets biome and expedition, BeginTarget
 * selects a trial while idle and then starts combat with a placed marked enemy, Lock runs one
 * combat tick, and Ticks advances game and journal together. Blocked makes a save path unwritable
 * by putting a directory there. On failure, state and save files are copied to a log folder and
 * the exception is rethrown; the finally block disposes the journal, destroys the harness and
 * deletes the temporary files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    // Isolated field trial fixtures. Native combat and the actual journal own
    // every spawn, input, tick, marked creature and victory.
    public static class PortFieldTrialSelfTest
    {
        /// <summary>
        /// Invoke only finds non-public instance methods of PortGame with these flags; a public or
        /// static method of the requested name is not found, and Require then fails the run.
        /// </summary>
        const BindingFlags Private =
            BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Only source.ProfileSavePath is read from source; every later change is made on the
        /// harness game, so the live game's state is not touched here.
        /// </summary>
        public static void Run(PortGame source)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run writes to file names
            // that no earlier run used.
            string prefix = source.ProfileSavePath + ".fieldtrial-" +
                Guid.NewGuid().ToString("N");
            // The journal persists its chronicle here; later steps read, rewrite and block this
            // exact path to check what reached disk.
            string core = prefix + ".chronicle.json";
            GameObject harness = new GameObject(
                "Field trial isolated native fixtures");
            PortGame game = harness.AddComponent<PortGame>();
            PortLegacyJourney journal = null;
            try
            {
                // Disabling the component stops Unity from calling any per-frame callbacks on it,
                // so combat time moves only through the explicit CombatTick calls below.
                game.enabled = false;
                // The override is set before StartJourney so that every save in this run goes to
                // the temporary prefix and not to the real profile.
                game.SavePathOverride = prefix;
                // The edge case further down places the player 10 units inside this width and
                // checks the enemy stays within width and height.
                game.OriginalCanvasWidth = 1104f;
                game.OriginalCanvasHeight = 656f;
                Require(PortLegacyFixture81.StartJourney(game),
                    "Fresh journey failed.");
                // The journal is built after a fresh journey exists and is attached to the game
                // before Load, so the state it loads comes from the new empty profile.
                journal = new PortLegacyJourney(game, null);
                game.LegacyJourney = journal;
                journal.Load();
                Require(journal.SelectedFieldTrial == "off" &&
                     !journal.SavannaSealUnlocked &&
                     !journal.HasFieldNote("pachy_read"),
                    "Fresh trial not empty/off.");
                // Even with a valid configuration and 25 unlocked stages, the next check expects
                // "read" to be refused, because a completed Stage 1 is also required.
                Configure(game);
                game.State.maxStageUnlocked = 25;
                Require(!journal.SelectFieldTrial("read") &&
                        !journal.SelectFieldTrial("unknown"),
                    "Unearned/unknown trial selected.");
                Start(game);
                // With the trial "off", a zombie spawn must leave FieldTrialTarget null.
                Invoke(game, "SpawnEnemy", "zombie");
                Require(journal.FieldTrialTarget == null,
                    "Off trial marked an enemy.");
                // Win defeats a real boss, which gives the journal its completed Stage 1; only
                // after this can "read" be selected.
                Win(game);
                Require(journal.HasCompletedStage(1),
                    "Actual Stage 1 gate fixture failed.");
                Require(journal.FieldTrialCanRun && journal.SelectFieldTrial("read"),
                    "Earned configured trial unavailable.");
                // Each gate is checked on its own: the jungle biome blocks the trial, and
                // Configure restores the valid setup before the next gate is checked.
                Require(game.SetBiome("jungle") && !journal.FieldTrialCanRun,
                    "Wrong biome permitted trial.");
                Start(game);
                Invoke(game, "SpawnEnemy", "zombie");
                Require(journal.FieldTrialTarget == null,
                    "Incompatible biome ran trial.");
                game.ExitCombat();
                Configure(game);
                Require(game.SetExpedition("standard") && !journal.FieldTrialCanRun,
                    "Wrong expedition permitted trial.");
                Configure(game);
                // A pending combat choice and an active Auto-Hunt each block selection; each flag
                // is reset before the next check so only one gate is tested at a time.
                game.State.pendingCombatChoice = true;
                Require(!journal.SelectFieldTrial("break"),
                    "Buff choice permitted selection.");
                game.State.pendingCombatChoice = false;
                game.State.autoCombat.active = true;
                Require(!journal.SelectFieldTrial("break") &&
                        !journal.FieldTrialCanRun,
                    "Auto-Hunt permitted trial.");
                game.State.autoCombat.active = false;
                Start(game);
                // "read" is still selected here; once combat has started, even switching to "off"
                // must be refused.
                Require(!journal.SelectFieldTrial("off"),
                    "Combat permitted trial change.");

                // The first zombie spawned while "read" is selected becomes the marked target, and
                // it must keep the identity and values the normal spawn gives it.
                PortEnemy enemy = SpawnTarget(game, journal);
                Require(enemy.type == "zombie" && enemy.variant == "pachy" &&
                     !enemy.isElite && !enemy.isBoss &&
                     Near(enemy.maxHealth, 50f) && Near(enemy.radius, 30f) &&
                     enemy.materialDrop == "crystalShards" &&
                     Near(enemy.behaviorSpeedFactor, 1.15f),
                    "Marked native spawn changed values/identity.");
                // A second spawn must not take the mark and must add exactly one enemy, giving a
                // count of 2.
                Invoke(game, "SpawnEnemy", "zombie");
                Require(journal.FieldTrialTarget == enemy &&
                        game.State.enemies.Count == 2,
                    "Target replaced or extra spawn inserted.");
                // Filler enemies bring the list to 32 (30 are added after the 2 already present).
                // The next spawn must respect the normal cap, so the count stays at 32.
                while (game.State.enemies.Count < 32)
                    game.State.enemies.Add(new PortEnemy
                    {
                        health = 50f,
                        type = "tank"
                    });
                Invoke(game, "SpawnEnemy", "zombie");
                Require(game.State.enemies.Count == 32,
                    "Trial bypassed native optional cap.");
                game.ExitCombat();

                // A target out of rush range cannot arm.
                enemy = BeginTarget(game, journal, "read", 250f);
                // At 250 units the lock tick must leave the trial WaitingForThreat, so moving away
                // and then killing the target ends in Failed and not in success.
                Lock(game, enemy);
                Require(journal.FieldTrialPhase ==
                     PortFieldTrialPhase.WaitingForThreat,
                    "Out-of-range warning armed Lesen.");
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Far movement failed.");
                Ticks(game, journal, 1.3f, 0.016f);
                Kill(game, enemy);
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed,
                    "Harmless warning awarded Lesen.");
                Win(game);
                NoRead(journal);

                // An early kill, zero-loss contact or a click alone fail.
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                // Killing the target straight after the lock, before any dodge, must fail the
                // trial.
                Kill(game, enemy);
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed,
                    "Early target kill awarded Lesen.");
                Win(game);
                NoRead(journal);
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                // The large invincibility and contact timers make contact cost no health; the
                // click on the player's own spot is accepted but causes no movement, so the trial
                // must fail and health must not change.
                game.State.invincibleTimer = 100f;
                enemy.contactTimer = 100f;
                float beforeContact = game.State.currentHealth;
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y),
                    "Accepted zero-distance click failed.");
                Ticks(game, journal, 1.3f, 0.016f);
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed &&
                        Near(game.State.currentHealth, beforeContact),
                    "Zero-loss contact or click-only movement passed Lesen.");
                Kill(game, enemy);
                Win(game);
                NoRead(journal);
                // Invincibility is cleared here, or every later case would run with a protected
                // player.
                game.State.invincibleTimer = 0f;
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                // A teleport after lock is not native movement.
                game.State.player.y += 120f;
                // Setting the target position to the new position leaves the movement system
                // nothing to do, so the jump is a direct write with no native movement, and one
                // tick must fail the trial.
                game.State.player.targetY = game.State.player.y;
                Ticks(game, journal, 0.016f, 0.016f);
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed,
                    "Teleport counted as native movement.");
                game.ExitCombat();
                NoRead(journal);

                // A slow after lock shortens the actual rush; its actual clock
                // decides success.
                enemy = BeginTarget(game, journal, "read", 170f);
                Lock(game, enemy);
                // At 170 units with normal speed the lock must arm the trial (Windup) before the
                // slow is applied.
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Windup,
                    "Long normal-speed threat did not arm.");
                enemy.slowTimer = 10f;
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Slow-case movement failed.");
                Ticks(game, journal, 1.3f, 0.016f);
                // The slowed rush must leave the phase at WaitingForThreat rather than moving it
                // to DefeatTarget.
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.WaitingForThreat,
                    "Shortened actual rush falsely passed Lesen.");
                Kill(game, enemy);
                Win(game);
                NoRead(journal);

                // An existing slow, or a slow at release, keeps the trial
                // waiting for a genuine threat.
                enemy = BeginTarget(game, journal, "read", 170f);
                // The slow is set before the lock, so the forecast made at lock time must already
                // see it and stay WaitingForThreat.
                enemy.slowTimer = 10f;
                Lock(game, enemy);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.WaitingForThreat,
                    "Forecast ignored existing slow.");
                game.ExitCombat();
                enemy = BeginTarget(game, journal, "read", 170f);
                Lock(game, enemy);
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Release-slow movement failed.");
                // The loop runs at most 50 ticks (about 0.8 s) while the enemy is still in phase
                // 1, so a phase that never changes ends at the Require below instead of looping
                // forever.
                for (int guard = 0; guard < 50 && enemy.behaviorPhase == 1; guard++)
                    Ticks(game, journal, 0.016f, 0.016f);
                Require(enemy.behaviorPhase == 2,
                    "Native release was not reached.");
                // The slow is applied right after the enemy enters phase 2, which is the release,
                // and the trial must not count that rush as a threat.
                enemy.slowTimer = 10f;
                Ticks(game, journal, 0.5f, 0.016f);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.WaitingForThreat,
                    "Slow at release falsely qualified actual threat.");
                game.ExitCombat();

                // Held movement born before lock is not new later, and a later
                // empty click does not count the earlier hold movement.
                enemy = BeginTarget(game, journal, "read", 100f);
                Require(game.BeginKeyboardMove(Vector2.up),
                    "Pre-lock hold failed.");
                Lock(game, enemy);
                // The hold begins before the lock and keeps the same direction for 82 ticks (about
                // 1.31 s); this unchanged input must not count as a new move made after the lock.
                for (int guard = 0; guard < 82; guard++)
                {
                    game.UpdateKeyboardMove(Vector2.up);
                    Ticks(game, journal, 0.016f, 0.016f);
                }
                game.EndKeyboardMove();
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.WaitingForThreat,
                    "Unchanged pre-lock hold forged a new input serial.");
                game.ExitCombat();

                enemy = BeginTarget(game, journal, "read", 100f);
                Require(game.BeginKeyboardMove(Vector2.up),
                    "Pre-lock response regression hold failed.");
                Lock(game, enemy);
                Ticks(game, journal, 0.400f, 0.016f);
                float lateClickX = game.State.player.x;
                float lateClickY = game.State.player.y;
                // The hold is never ended here. The Require below expects the player to stay at
                // the clicked spot for the next 0.9 s, so the accepted click must stop the hold
                // movement, and the movement made earlier must not be counted for it.
                Require(game.CanvasClick(lateClickX, lateClickY),
                    "Late zero-distance click was not natively accepted.");
                Ticks(game, journal, 0.900f, 0.016f);
                Require(Near(game.State.player.x, lateClickX) &&
                        Near(game.State.player.y, lateClickY) &&
                        journal.FieldTrialPhase ==
                        PortFieldTrialPhase.WaitingForThreat,
                    "Late empty click retroactively counted previous hold movement.");
                Kill(game, enemy);
                Win(game);
                NoRead(journal);

                enemy = BeginTarget(game, journal, "read", 100f);
                Require(game.BeginKeyboardMove(Vector2.up),
                    "Direction-change fixture hold failed.");
                Lock(game, enemy);
                Ticks(game, journal, 0.200f, 0.016f);
                // The direction changes 0.2 s after the lock, and the hold then lasts 0.3 s more.
                // Including the final 0.8 s this is 1.3 s in all, and the changed input must count
                // as a real dodge (DefeatTarget).
                game.UpdateKeyboardMove(new Vector2(1f, 1f));
                Ticks(game, journal, 0.300f, 0.016f);
                game.EndKeyboardMove();
                Ticks(game, journal, 0.800f, 0.016f);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.DefeatTarget,
                    "Real post-lock direction change with sufficient subsequent movement failed.");
                game.ExitCombat();
                NoRead(journal);

                // Native charm invalidates the marked target immediately.
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                // A charm ally with a zero damage multiplier is placed on the target's position;
                // FireAllies is called at most 600 times until the target is charmed.
                game.State.allies.Add(new PortAlly
                {
                    id = "field-trial-charm-fixture",
                    special = "charm",
                    x = enemy.x,
                    y = enemy.y,
                    damageMultiplier = 0f
                });
                for (int guard = 0; guard < 600 && !enemy.isCharmed; guard++)
                    Invoke(game, "FireAllies");
                Require(enemy.isCharmed &&
                        journal.FieldTrialPhase == PortFieldTrialPhase.Failed,
                    "Native charm did not invalidate target immediately.");
                game.ExitCombat();
                NoRead(journal);

                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                Invoke(game, "SpawnEnemy", "zombie");
                // Exactly two enemies exist at this point, so the first enemy that is not the
                // target is the one just spawned.
                PortEnemy secondEnemy = game.State.enemies.Find(delegate(PortEnemy e)
                {
                    return e != enemy;
                });
                Require(secondEnemy != null, "Second native creature missing.");
                Kill(game, secondEnemy);
                // Killing another creature must leave the trial in Windup.
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.Windup,
                    "Other target kill changed trial.");
                // The target is removed from the list without being killed. One journal tick must
                // fail the trial, and a later spawn must not become the new target.
                game.State.enemies.Remove(enemy);
                journal.Tick(0.016f);
                Invoke(game, "SpawnEnemy", "zombie");
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed &&
                        journal.FieldTrialTarget == enemy,
                    "Missing target silently retargeted.");
                game.ExitCombat();

                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                Dodge(game, journal, false);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.DefeatTarget,
                    "Native mouse dodge not recognized.");
                Kill(game, enemy);
                // The kill after a dodge only secures the trial; the note must not be saved until
                // a real boss victory.
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.Secured &&
                     !journal.HasFieldNote("pachy_read"),
                    "Target kill persisted before boss.");
                // Raising BossVictory directly, with no boss defeated, must neither create a
                // pending victory nor write the note; ExitCombat then drops the secured trial.
                Invoke(game, "RaiseCombatEvent", "BossVictory");
                Require(!journal.HasPendingVictory &&
                        !journal.HasFieldNote("pachy_read"),
                    "Forged victory settled field note.");
                game.ExitCombat();

                NoRead(journal);
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                Dodge(game, journal, true);
                Kill(game, enemy);
                // The player dies after a keyboard dodge and a kill, so the secured trial must
                // still give no note.
                Invoke(game, "Die");
                NoRead(journal);
                enemy = BeginTarget(game, journal, "read", 100f);
                Lock(game, enemy);
                // Native freeze: no movement/clock. Then real keyboard dodge
                // and target kill qualify; boss win settles the note.
                enemy.freezeTimer = 0.5f;
                Require(game.BeginKeyboardMove(Vector2.up),
                    "Native keyboard hold failed.");
                // While frozen, the enemy must stay in phase 1 and the trial in Windup, even
                // though the player is holding a move.
                Ticks(game, journal, 0.3f, 0.016f);
                Require(enemy.behaviorPhase == 1 &&
                        journal.FieldTrialPhase ==
                            PortFieldTrialPhase.Windup,
                    "Freeze advanced trial clock.");
                game.EndKeyboardMove();
                Ticks(game, journal, 1.4f, 0.016f);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.DefeatTarget,
                    "Resumed frozen rush did not qualify keyboard dodge.");
                Kill(game, enemy);
                Win(game);
                // After the read note is committed, the seal must still be locked; in this
                // sequence it unlocks only once the break note is also committed.
                Require(journal.HasFieldNote("pachy_read") &&
                     !journal.SavannaSealUnlocked,
                    "Read note not committed exactly with boss victory.");

                // At an edge, large substeps must neither lose the dodge nor
                // let the target escape the arena.
                enemy = BeginTarget(game, journal, "read", 100f);
                // The player sits 10 units from the right edge with the enemy 100 units to its
                // left, so the rush runs toward the boundary.
                game.State.player.x = game.OriginalCanvasWidth - 10f;
                game.State.player.y =
                    game.OriginalCanvasHeight * 0.5f;
                game.State.player.targetX = game.State.player.x;
                game.State.player.targetY = game.State.player.y;
                enemy.x = game.State.player.x - 100f;
                enemy.y = game.State.player.y;
                Lock(game, enemy);
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Clamp-case movement failed.");
                // 0.1 s steps give 13 ticks over 1.3 s, which makes each movement substep larger
                // than in the other cases.
                Ticks(game, journal, 1.3f, 0.100f);
                Require(journal.FieldTrialPhase ==
                        PortFieldTrialPhase.DefeatTarget &&
                        enemy.x <= game.OriginalCanvasWidth &&
                        enemy.y <= game.OriginalCanvasHeight,
                    "Clamped/substep rush lost genuine dodge or escaped arena.");
                game.ExitCombat();

                // Brechen must be earned before the first rush completes.
                enemy = BeginTarget(game, journal, "break", 100f);
                Lock(game, enemy);
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Break deadline movement failed.");
                Ticks(game, journal, 1.3f, 0.016f);
                // For "break", letting the first rush complete must fail the trial, and a later
                // kill and win must not give the break note.
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Failed,
                    "Completed first rush left Brechen available.");
                Kill(game, enemy);
                Win(game);
                Require(!journal.HasFieldNote("pachy_break"),
                    "Late kill awarded Brechen.");
                enemy = BeginTarget(game, journal, "break", 100f);
                // The victory count is taken before the kill so that later checks can require
                // exactly one extra victory across failures and retries.
                int victoriesBeforePendingReveal = journal.TotalVictories;
                // Killing the target during the approach, without any lock, secures "break".
                Kill(game, enemy);
                Require(journal.FieldTrialPhase == PortFieldTrialPhase.Secured,
                    "Approach kill failed Brechen.");
                // With the profile path blocked the boss win cannot be saved, so the victory must
                // stay pending with no note, no seal and no extra count.
                Blocked(prefix, delegate
                {
                    Win(game);
                });
                Require(journal.HasPendingVictory &&
                        !journal.HasFieldNote("pachy_break") &&
                        !journal.SavannaSealUnlocked &&
                        journal.TotalVictories ==
                            victoriesBeforePendingReveal,
                    "Failed core commit leaked trial rights.");
                // While that failed victory is pending, starting combat, changing the trial and
                // equipping must all be refused.
                Blocked(prefix, delegate
                {
                    Require(!game.StartCombat() &&
                            !journal.SelectFieldTrial("off") &&
                            !journal.Equip("natural"),
                        "Pending failed victory allowed state transition.");
                });
                // With only the chronicle path blocked, the retry must report failure, keep the
                // victory pending, and keep the read note committed earlier.
                Blocked(core, delegate
                {
                    Require(!journal.TryCommitPendingVictory(),
                        "Blocked sidecar reported success.");
                });
                Require(journal.HasPendingVictory &&
                        !journal.HasFieldNote("pachy_break") &&
                        journal.HasFieldNote("pachy_read") &&
                        journal.TotalVictories ==
                            victoriesBeforePendingReveal,
                    "Failed sidecar leaked seal or lost old note.");
                // Once nothing is blocked, the retry must unlock the seal and raise the victory
                // count by exactly one.
                Require(journal.TryCommitPendingVictory() &&
                        journal.SavannaSealUnlocked &&
                        journal.TotalVictories ==
                            victoriesBeforePendingReveal + 1,
                    "Trial retry did not commit once.");
                // A second BossVictory event followed by a journal tick must not add another
                // victory.
                Invoke(game, "RaiseCombatEvent", "BossVictory");
                journal.Tick(0.100f);
                Require(journal.TotalVictories ==
                        victoriesBeforePendingReveal + 1,
                    "Duplicate victory duplicated receipt.");
                journal.Load();
                Require(journal.SavannaSealUnlocked &&
                        journal.SelectedFieldTrial == "break",
                    "Reload lost notes/selection.");
                // The file is read directly to check that version 4 and exactly the two stable
                // note IDs reached disk.
                PortLegacyJourneySave saved = JsonUtility.FromJson<
                    PortLegacyJourneySave>(File.ReadAllText(core));
                Require(saved.version == 4 && saved.fieldNotes.Count == 2 &&
                     saved.fieldNotes.Contains("pachy_read") &&
                     saved.fieldNotes.Contains("pachy_break"),
                    "Durable stable note IDs differ.");
                // If saving the new selection fails, the change must be refused and "break" must
                // stay selected.
                Blocked(core, delegate
                {
                    Require(!journal.SelectFieldTrial("read") &&
                            journal.SelectedFieldTrial == "break",
                        "Selection save failure was not rolled back.");
                });
                // Level 5 is set so that Prestige succeeds; the seal must survive the prestige.
                game.State.playerLevel = 5;
                Require(game.Prestige() && journal.SavannaSealUnlocked,
                    "Prestige lost cosmetic field evidence.");
                // A different prefix acts as a second profile, which must start with no seal,
                // selection "off", and "read" refused.
                game.SavePathOverride = prefix + ".other";
                Require(PortLegacyFixture81.StartJourney(game),
                    "Other profile failed.");
                journal.Load();
                Require(!journal.SavannaSealUnlocked &&
                        journal.SelectedFieldTrial == "off" &&
                        !journal.SelectFieldTrial("read"),
                    "Other profile inherited evidence.");
                game.SavePathOverride = prefix;
                Require(PortLegacyFixture81.StartJourney(game),
                    "Return journey failed.");
                journal.Load();
                Require(journal.SavannaSealUnlocked,
                    "Returning profile lost evidence.");
                // StartAdventure takes the Original route. The journal must then refuse the trial
                // and mark no target, and going back to the journey must still show the seal.
                Require(game.StartAdventure(), "Original route fixture failed.");
                journal.Load();
                Configure(game);
                Require(!journal.FieldTrialCanRun &&
                        !journal.SelectFieldTrial("read") &&
                        !journal.HasFieldNote("pachy_read"),
                    "Original exposed Journey trial rights.");
                Start(game);
                Invoke(game, "SpawnEnemy", "zombie");
                Require(journal.FieldTrialTarget == null,
                    "Original forced a field target.");
                game.ExitCombat();
                Require(PortLegacyFixture81.StartJourney(game),
                    "Journey restore failed.");
                journal.Load();
                Require(journal.SavannaSealUnlocked,
                    "Original modified Chronicle notes.");

                // Schema migration and malformed-data safety.
                saved = JsonUtility.FromJson<PortLegacyJourneySave>(
                    File.ReadAllText(core));
                // The file is rewritten as schema 1 carrying a selection and a note. Loading it
                // must drop both and keep the completed stages.
                saved.version = 1;
                saved.selectedFieldTrial = "read";
                saved.fieldNotes = new List<string>();
                saved.fieldNotes.Add("pachy_read");
                File.WriteAllText(core, JsonUtility.ToJson(saved));
                journal.Load();
                Require(journal.SelectedFieldTrial == "off" &&
                        !journal.HasFieldNote("pachy_read") &&
                        journal.HasCompletedStage(1),
                    "Schema1 migration invented notes or lost stages.");
                Configure(game);
                // Selecting "read" after migration must succeed, and that save must write the file
                // back at version 4.
                Require(journal.SelectFieldTrial("read"),
                    "Migrated choice failed.");
                Require(JsonUtility.FromJson<PortLegacyJourneySave>(
                        File.ReadAllText(core)).version == 4,
                    "Migration not persisted as current schema.");
                // A future version 5 must turn progression off and refuse changes, and the file
                // must be left byte for byte as written.
                File.WriteAllText(core, "{\"version\":5}");
                journal.Load();
                Require(!journal.ProgressionAvailable && !journal.SelectFieldTrial("off") &&
                     File.ReadAllText(core) == "{\"version\":5}",
                    "Future schema overwritten.");
                File.WriteAllText(core, "{ broken");
                // The same broken text also goes into the .bak copy, so no backup can supply valid
                // data; the broken chronicle must then stay untouched.
                File.WriteAllText(core + ".bak", "{ broken");
                journal.Load();
                Require(!journal.ProgressionAvailable &&
                        !journal.SelectFieldTrial("read") &&
                        File.ReadAllText(core) == "{ broken",
                    "Corrupt Chronicle overwritten.");
                Debug.Log("PORT_FIELD_TRIAL_CORE_OK: isolated native " +
                    "spawn/input/substeps/kill/boss fixtures; finite and actual " +
                    "rush threat, zero-loss contact, slow/freeze/clamp, charm/target " +
                    "identity, two atomic notes/seal, failure rollback/retry, " +
                    "migration, Original/profile/auto exclusion. Not natural timing/balance.");
            }
            catch (Exception failure)
            {
                // This inner try means a failure while copying diagnostics only logs a warning,
                // and the original exception is still rethrown below.
                try
                {
                    string relative = "../Logs/PortFieldTrial116Failure/";
                    // GetFullPath resolves the relative folder against the process's current
                    // directory; each failure gets its own GUID folder.
                    string destination = Path.GetFullPath(relative + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(destination);
                    string receipt = Path.Combine(destination, "failure.txt");
                    // journal?. covers a failure before the journal was built, in which case those
                    // fields come out empty.
                    File.WriteAllText(receipt,
                        failure + "\n" + JsonUtility.ToJson(game.State, true) +
                        "\nSaveProblem=" + journal?.SaveProblem + " pending=" +
                        journal?.HasPendingVictory);
                    // Two profiles times six suffixes give twelve candidate files, and each one
                    // that exists is copied into the failure folder.
                    foreach (string profile in new string[] {
                        prefix, prefix + ".other"
                    })
                    foreach (string suffix in new string[] {
                        "", ".bak", ".tmp", ".chronicle.json",
                        ".chronicle.json.bak", ".chronicle.json.tmp"
                    })
                    if (File.Exists(profile + suffix))
                        File.Copy(profile + suffix,
                            Path.Combine(destination, Path.GetFileName(profile + suffix)));
                }
                catch (Exception copyFailure)
                {
                    Debug.LogWarning("PORT_FIELD_TRIAL116_DIAGNOSTIC: " +
                        copyFailure.Message);
                }
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
            finally
            {
                // The journal is disposed before the harness that owns its game is destroyed.
                if (journal != null)
                    journal.Dispose();
                // DestroyImmediate removes the harness and its PortGame at once instead of at the
                // end of the frame.
                UnityEngine.Object.DestroyImmediate(harness);
                // The same twelve candidate paths used for diagnostics are deleted, so neither
                // temporary profile stays on disk.
                foreach (string profile in new string[] {
                    prefix, prefix + ".other"
                })
                foreach (string suffix in new string[] {
                    "", ".bak", ".tmp", ".chronicle.json",
                    ".chronicle.json.bak", ".chronicle.json.tmp"
                })
                if (File.Exists(profile + suffix))
                    File.Delete(profile + suffix);
            }
        }

        /// <summary>
        /// Amber savanna with the stampede expedition is the setup under which the trial can run;
        /// other steps change one of the two and then call this to restore it.
        /// </summary>
        static void Configure(PortGame game)
        {
            Require(game.SetBiome("amberSavanna") &&
                    game.SetExpedition("stampede"),
                "Pilot configuration failed.");
        }

        /// <summary>
        /// The pending choice is cleared first, because it would otherwise block the start; combat
        /// must both start and report inCombat.
        /// </summary>
        static void Start(PortGame game)
        {
            game.State.pendingCombatChoice = false;
            Require(game.StartCombat() && game.State.inCombat,
                "Native combat start failed.");
        }

        /// <summary>
        /// Spawns one zombie and returns the journal's marked target, which must be the same object
        /// stored in the enemy list.
        /// </summary>
        static PortEnemy SpawnTarget(PortGame game, PortLegacyJourney journal)
        {
            Invoke(game, "SpawnEnemy", "zombie");
            PortEnemy target = journal.FieldTrialTarget;
            Require(target != null && game.State.enemies.Contains(target),
                "Native marked herd spawn missing.");
            return target;
        }

        /// <summary>
        /// Selection must happen before combat starts, because combat refuses trial changes. The
        /// failure message lists every gate so that a refusal can be diagnosed without a debugger.
        /// </summary>
        static PortEnemy BeginTarget(PortGame game, PortLegacyJourney journal,
            string approach, float distance)
        {
            bool selectionBegan = !game.State.inCombat;
            bool selectionAccepted = selectionBegan &&
                journal.SelectFieldTrial(approach);
            Require(selectionBegan && selectionAccepted,
                "Trial selection failed: " + approach +
                " idle=" + selectionBegan +
                " selected=" + selectionAccepted +
                " enabled=" + journal.Enabled +
                " progression=" + journal.ProgressionAvailable +
                " journey=" + game.IsJourney +
                " pendingVictory=" + journal.HasPendingVictory +
                " pendingChoice=" + game.State.pendingCombatChoice +
                " auto=" + game.State.autoCombat.active +
                " eligibility=" + journal.FieldTrialEligibilityProblem +
                " saveProblem=" + journal.SaveProblem +
                " phase=" + journal.FieldTrialPhase +
                " selectedTrial=" + journal.SelectedFieldTrial +
                " mode=" + journal.SelectedMode +
                " profile=" + game.ProfileSavePath);
            Start(game);
            PortEnemy enemy = SpawnTarget(game, journal);
            // This health keeps the target alive through incidental damage, so only Kill ends it.
            enemy.health = enemy.maxHealth = 100000f;
            // The target is placed distance units to the player's left on the same row, so each
            // case sets its own starting range.
            enemy.x = game.State.player.x - distance;
            enemy.y = game.State.player.y;
            // The behaviour is reset to phase 0 with its clock preset so that the single 0.016 s
            // tick in Lock is expected to move it into phase 1.
            enemy.behaviorPhase = 0;
            enemy.behaviorClock = 1.79f;
            return enemy;
        }

        /// <summary>
        /// Runs one native combat tick and requires the enemy to be in phase 1. Case steps that
        /// follow assume the lock has just happened.
        /// </summary>
        static void Lock(PortGame game, PortEnemy enemy)
        {
            Invoke(game, "CombatTick", 0.016f);
            Require(enemy.behaviorPhase == 1, "Native Pachy lock fixture failed.");
        }

        /// <summary>
        /// Both input styles cover 1.3 s after the lock: the keyboard path holds for 0.5 s and then
        /// waits 0.8 s, while the mouse path clicks 120 units below the player and waits 1.3 s.
        /// </summary>
        static void Dodge(PortGame game, PortLegacyJourney journal,
            bool keyboard)
        {
            if (keyboard)
            {
                Require(game.BeginKeyboardMove(Vector2.up),
                    "Keyboard dodge rejected.");
                Ticks(game, journal, 0.5f, 0.016f);
                game.EndKeyboardMove();
                Ticks(game, journal, 0.8f, 0.016f);
            }
            else
            {
                Require(game.CanvasClick(game.State.player.x,
                        game.State.player.y + 120f),
                    "Mouse dodge rejected.");
                Ticks(game, journal, 1.3f, 0.016f);
            }
        }

        /// <summary>
        /// Runs CombatTick and then journal.Tick with the same delta on each step. For example, 1.3
        /// s with 0.016 s steps gives 81 full steps plus a final 0.004 s step. The 0.00001
        /// threshold stops float rounding leftovers from adding a tiny extra step, and the run
        /// fails if combat ends inside the window.
        /// </summary>
        static void Ticks(PortGame game, PortLegacyJourney journal,
            float duration, float step = 0.016f)
        {
            float remaining = duration;
            while (remaining > 0.00001f)
            {
                float delta = Mathf.Min(remaining, step);
                remaining -= delta;
                Invoke(game, "CombatTick", delta);
                journal.Tick(delta);
                Require(game.State.inCombat,
                    "Encounter ended before fixture observation.");
            }
        }

        /// <summary>
        /// The damage is the current health plus 100, so one call takes health to zero or below
        /// through the native damage path.
        /// </summary>
        static void Kill(PortGame game, PortEnemy enemy)
        {
            Invoke(game, "DamageEnemy", enemy, enemy.health + 100f,
                enemy.x, enemy.y, false);
            Require(enemy.health <= 0f, "Native target defeat failed.");
        }

        /// <summary>
        /// Spawns the native boss, kills the first boss found, and requires both the boss-defeated
        /// flag and the end of combat.
        /// </summary>
        static void Win(PortGame game)
        {
            Invoke(game, "SpawnBoss");
            PortEnemy boss = game.State.enemies.Find(
                delegate(PortEnemy enemy) { return enemy.isBoss; });
            Require(boss != null, "Native boss missing.");
            Kill(game, boss);
            Require(game.State.bossDefeated && !game.State.inCombat,
                "Native boss victory failed.");
        }

        static void NoRead(PortLegacyJourney journal)
        {
            Require(!journal.HasFieldNote("pachy_read"),
                "Failed/unsettled Lesen awarded a field note.");
        }
        /// <summary>
        /// Uses an absolute tolerance of 0.001, which suits the small fixture values compared here.
        /// </summary>
        static bool Near(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.001f;
        }

        /// <summary>
        /// GetMethod throws AmbiguousMatchException if the name is overloaded. An exception thrown
        /// inside the target method reaches the caller wrapped in TargetInvocationException.
        /// </summary>
        static object Invoke(PortGame game, string name,
            params object[] args)
        {
            MethodInfo method = typeof(PortGame).GetMethod(name, Private);
            Require(method != null, "Native method missing: " + name);
            return method.Invoke(game, args);
        }

        /// <summary>
        /// Moves any existing file aside to ".held" and creates an empty directory at the path, so
        /// opening the path as a file fails while action runs. Afterwards the directory is removed,
        /// the file is put back, and any ".tmp" left next to the path is deleted.
        /// </summary>
        static void Blocked(string path, Action action)
        {
            string held = path + ".held";
            bool wasFile = File.Exists(path);
            if (wasFile)
                File.Move(path, held);
            Directory.CreateDirectory(path);
            try
            {
                action();
            }
            finally
            {
                // The non-recursive delete throws if the action left anything inside the
                // directory.
                Directory.Delete(path, false);
                if (wasFile)
                    File.Move(held, path);
                if (File.Exists(path + ".tmp"))
                    File.Delete(path + ".tmp");
            }
        }

        /// <summary>
        /// Throws with a fixed prefix so a failure can be found in logs; the catch in Run then
        /// copies diagnostics.
        /// </summary>
        static void Require(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(
                    "PORT_FIELD_TRIAL_TEST_FAILED: " + message);
        }
    }
}
