/*
 * Runs a synchronous self-test of encounter event 81 against a live PortGame and stops at the
 * first failed check, which Require turns into an exception. The test changes game.State directly,
 * reads and writes the save file at SavePathOverride, and calls the private Die, DamageEnemy and
 * MovePlayer methods through reflection. Time passes only through TickEncounterEvent81, either in
 * fixed steps from Advance or interleaved with movement in MoveToMarker. When every check passes,
 * it logs a success line.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlbeTec {
    public static class PortEncounterEvents81SelfTest {
        public static void Run(PortGame game) {
            Require(game.StartJourney(), "Journey start");
            game.State.journeyIntroVersion = 2;
            // A fresh journey must reject trailRoute before StartAdventure runs.
            Require(!game.SetEncounterEvent("trailRoute"), "Fresh Journey accepted a Stage4-locked event");
            Require(game.StartAdventure(), "Original fixture start");
            Require(game.SelectedEncounterEventId == "off" && !game.SetEncounterEvent("bad"), "Default/invalid selection");

            // The profile must be a disposable file, because the next steps change what sits next
            // to it and later steps write to it.
            string profile = game.SavePathOverride;
            Require(!String.IsNullOrEmpty(profile), "Disposable profile required");
            string priorDisk = File.ReadAllText(profile);
            string priorJson = JsonUtility.ToJson(game.State);
            string backup = profile + ".bak";
            string held = profile + ".encounter81-held";
            // Any real backup is moved aside first. A directory then takes the .bak path, so any
            // attempt to write a backup file there fails and the selection commit is forced to
            // fail.
            if (File.Exists(backup)) File.Move(backup, held);
            Directory.CreateDirectory(backup);
            try {
                Require(!game.SetEncounterEvent("trailRoute"), "Blocked selection commit accepted");
                // A failed commit must leave both the serialized in-memory state and the file on
                // disk byte-for-byte unchanged.
                Require(JsonUtility.ToJson(game.State) == priorJson && File.ReadAllText(profile) == priorDisk,
                    "Selection failure did not restore exact state/disk");
            } finally {
                // A non-recursive delete only removes an empty directory. The held backup is then
                // moved back, and any leftover .tmp file from the failed write is removed.
                Directory.Delete(backup, false);
                if (File.Exists(held)) File.Move(held, backup);
                if (File.Exists(profile + ".tmp")) File.Delete(profile + ".tmp");
            }
            // With the obstruction gone, the same selection must now commit, and the file on disk
            // must show it.
            Require(game.SetEncounterEvent("trailRoute"), "Selection retry");
            Require(JsonUtility.FromJson<PortState>(File.ReadAllText(profile)).selectedEncounterEvent == "trailRoute", "Only selection not persisted");
            // While a combat choice is pending, selection must be refused. The flag is cleared
            // again before combat starts.
            game.State.pendingCombatChoice = true;
            Require(!game.SetEncounterEvent("off"), "Selection changed during pending choice");
            game.State.pendingCombatChoice = false;

            Require(game.StartCombat() && game.ActiveEncounterEvent == "trailRoute", "Native BeginCombat event hook");
            Require(!game.SetEncounterEvent("off"), "Selection changed during combat");
            float seconds = game.EncounterSecondsLeft;
            // NaN, infinite and negative deltas must each leave the countdown exactly where it
            // was.
            game.TickEncounterEvent81(float.NaN);
            game.TickEncounterEvent81(float.PositiveInfinity);
            game.TickEncounterEvent81(-1f);
            Require(game.EncounterSecondsLeft == seconds, "Invalid delta advanced event");
            Advance(game, 5.8f);
            // After 5.8 simulated seconds the first marker must not exist yet, because it is
            // expected only after 6 seconds.
            Require(!game.EncounterMarkerActive, "Marker appeared before6seconds");
            float activeSeconds = game.EncounterSecondsLeft;
            // Calling Begin while the event is running must not restart its timers or progress.
            game.BeginEncounterEvent81();
            Require(game.EncounterSecondsLeft == activeSeconds && game.EncounterProgress == 0, "Repeated active Begin reset initial delay");
            Advance(game, 0.3f);
            Require(game.EncounterMarkerActive && game.EncounterProgress == 0, "First marker missing");
            Vector2 first = game.EncounterTarget;
            float oldX = game.State.player.x, oldY = game.State.player.y;
            // Putting the player on the marker without accepted movement must not collect it. The
            // old position is restored afterwards.
            game.State.player.x = first.x; game.State.player.y = first.y;
            game.TickEncounterEvent81(0.02f);
            Require(game.EncounterProgress == 0, "Position-only fixture collected marker without accepted movement");
            game.State.player.x = oldX; game.State.player.y = oldY;
            // Waiting 9.1 seconds without collecting counts as a miss: progress returns to 0 and
            // the marker disappears. The next step then expects a new marker about five seconds
            // later.
            Advance(game, 9.1f);
            Require(game.EncounterProgress == 0 && !game.EncounterMarkerActive, "Miss did not reset route");
            Advance(game, 5.1f);
            Require(game.EncounterMarkerActive, "Five-second retry missing");
            // These values are taken before collecting so the test can later prove the route gave
            // no coins, XP, boss tokens or kills.
            double coins = game.State.coins; double xp = game.State.currentXP;
            double bossTokens = game.State.bossTokens; int combatKills = game.State.combatKills;
            MoveToMarker(game);
            Vector2 second = game.EncounterTarget;
            Require(game.EncounterProgress == 1 && Vector2.Distance(first, second) > 100f, "First actual movement/distinct second point");
            seconds = game.EncounterSecondsLeft;
            game.BeginEncounterEvent81();
            Require(game.EncounterProgress == 1 && game.EncounterTarget == second && game.EncounterSecondsLeft == seconds,
                "Repeated active Begin reset earned route progress");
            MoveToMarker(game);
            Vector2 third = game.EncounterTarget;
            Require(game.EncounterProgress == 2 && Vector2.Distance(third, first) > 100f && Vector2.Distance(third, second) > 100f, "Distinct third point");
            // These enemies all sit on the third marker except far, which is 300 units away. They
            // test which enemies completion freezes: only fast should get 1.2 seconds, frozen
            // keeps its longer 3 seconds, and boss, elite and far stay at 0.
            PortEnemy fast = new PortEnemy { health = 10f, maxHealth = 10f, x = third.x, y = third.y };
            PortEnemy frozen = new PortEnemy { health = 10f, x = third.x, y = third.y, freezeTimer = 3f };
            PortEnemy boss = new PortEnemy { health = 10f, x = third.x, y = third.y, isBoss = true };
            PortEnemy elite = new PortEnemy { health = 10f, x = third.x, y = third.y, isElite = true };
            PortEnemy far = new PortEnemy { health = 10f, x = third.x + 300f, y = third.y };
            game.State.enemies.AddRange(new[] { fast, frozen, boss, elite, far });
            // Health starts 2 below maximum so the completion heal can be seen.
            game.State.currentHealth = game.State.maxHealth - 2f;
            MoveToMarker(game);
            Require(game.EncounterCompleted && game.EncounterProgress == 3 && !game.EncounterMarkerActive &&
                game.State.currentHealth == game.State.maxHealth &&
                fast.freezeTimer == 1.2f && frozen.freezeTimer == 3f && boss.freezeTimer == 0f &&
                elite.freezeTimer == 0f && far.freezeTimer == 0f,
                "Completion utility bounds/exclusions");
            Require(game.State.coins == coins && game.State.currentXP == xp &&
                game.State.bossTokens == bossTokens && game.State.combatKills == combatKills && fast.health == 10f,
                "Route created damage, kills or economic rewards");
            // After another 10 damage, neither a repeated Begin nor 2 more seconds may heal again,
            // because healing happens once per hunt.
            game.State.currentHealth -= 10f;
            game.BeginEncounterEvent81();
            Require(game.EncounterCompleted && game.EncounterProgress == 3 && !game.EncounterMarkerActive &&
                game.State.currentHealth == game.State.maxHealth - 10f,
                "Repeated completed Begin reset route or repeated healing");
            Advance(game, 2f);
            Require(game.State.currentHealth == game.State.maxHealth - 10f && game.EncounterPulseAge > 1f,
                "Utility repeated or pulse clock failed");
            Require(game.ExitCombat() && game.ActiveEncounterEvent == "off" && !game.EncounterCompleted, "Exit retained event");
            Require(game.StartCombat(), "Second hunt");
            // Turning on auto combat must clear the event on the next tick.
            game.State.autoCombat.active = true;
            game.TickEncounterEvent81(0.1f);
            Require(game.ActiveEncounterEvent == "off", "Auto-Hunt retained event");
            game.State.autoCombat.active = false;
            game.ExitCombat();
            Require(game.StartCombat(), "Profile binding hunt");
            // Switching to a different save path mid-hunt must drop the event and set the pulse
            // age to 999 on the next tick.
            game.SavePathOverride = profile + ".different-profile";
            game.TickEncounterEvent81(0.1f);
            Require(game.ActiveEncounterEvent == "off" && game.EncounterPulseAge == 999f, "Profile switch retained event/pulse");
            game.SavePathOverride = profile;
            game.ExitCombat();
            Require(game.StartCombat(), "Native death cleanup hunt");
            typeof(PortGame).GetMethod("Die", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game, null);
            Require(!game.State.inCombat && game.ActiveEncounterEvent == "off" && !game.EncounterCompleted, "Native death retained event");
            Require(game.StartCombat(), "Native victory cleanup hunt");
            // This boss has 1 health and is hit for 1000, so the private damage path must finish
            // the hunt as a victory and clear the event.
            PortEnemy terminal = new PortEnemy { id = "encounter81-terminal-fixture", type = "boss", name = "Fixture",
                isBoss = true, health = 1f, maxHealth = 1f, x = 100f, y = 100f };
            game.State.enemies.Add(terminal);
            typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(game, new object[] { terminal, 1000f, 100f, 100f, false });
            Require(game.State.bossDefeated && !game.State.inCombat && game.ActiveEncounterEvent == "off" && !game.EncounterCompleted,
                "Native victory retained event");
            Require(game.Prestige() && game.ActiveEncounterEvent == "off", "Native prestige retained event");
            // With selection back at off, 20 seconds of ticks must show no event and no marker.
            Require(game.SetEncounterEvent("off") && game.StartCombat(), "Default restore hunt");
            Advance(game, 20f);
            Require(game.ActiveEncounterEvent == "off" && !game.EncounterMarkerActive, "Off mode changed gameplay");
            game.ExitCombat();
            Debug.Log("PORT_ENCOUNTER81_CORE_OK: Stage4 lock, transactional selection/retry, native begin/movement/exit hooks, delay/deadline/retry, three positions, once-per-hunt heal/freeze exclusions, no economic rewards, auto/profile/off guards. Synchronous fixtures, not natural progression/visual acceptance.");
        }

        /// <summary>
        /// The step count is seconds/0.1 rounded up, so the simulated time is never less than
        /// requested.
        /// </summary>
        private static void Advance(PortGame game, float seconds) {
            for (int i = 0; i < Mathf.CeilToInt(seconds / 0.1f); i++) game.TickEncounterEvent81(0.1f);
        }

        private static void MoveToMarker(PortGame game) {
            Require(game.EncounterMarkerActive, "Cannot move to inactive marker");
            int before = game.EncounterProgress;
            Vector2 target = game.EncounterTarget;
            // The marker is reached through a real click and the private MovePlayer. Each
            // 0.02-second move is followed by an event tick, for at most 400 steps, which is 8
            // simulated seconds.
            Require(game.CanvasClick(target.x, target.y), "Native movement click refused");
            MethodInfo move = typeof(PortGame).GetMethod("MovePlayer", BindingFlags.Instance | BindingFlags.NonPublic);
            Require(move != null, "Native movement method missing");
            for (int i = 0; i < 400 && game.EncounterProgress == before; i++) {
                move.Invoke(game, new object[] { 0.02f });
                game.TickEncounterEvent81(0.02f);
            }
            // The loop stops at the first change, so progress must have risen by exactly one.
            Require(game.EncounterProgress == before + 1, "Accepted native movement did not collect marker before deadline");
        }

        /// <summary>
        /// Every failure message gets the same prefix, so a failed run can be told apart from the
        /// success log line.
        /// </summary>
        private static void Require(bool condition, string message) {
            if (!condition) throw new Exception("PORT_ENCOUNTER81_CORE_FAILED: " + message);
        }
    }
}
