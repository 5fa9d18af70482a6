using System;
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// Biome rules on a real PortGame: selection, its save and its lock in combat, the jungle
    /// without variants, variants that match their role, and the native rush cycle of a variant
    /// with its freeze hold. Private movement and spawning are called by reflection.
    /// </summary>
    public static class PortBiomeSelfTest
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static void Run(PortGame game)
        {
            Require(game.StartAdventure(), "Adventure fixture did not start.");
            Require(!PortBiomes.Exists("nowhere") && PortBiomes.Get("nowhere").id == "jungle" && !game.SetBiome("nowhere"), "An unknown biome was accepted or did not read as the jungle.");
            foreach (PortBiomeProfile biome in PortBiomes.Profiles)
            {
                Require(game.SetBiome(biome.id), "Biome " + biome.id + " could not be selected.");
                // The selection must survive an actual save and reload.
                Invoke(game, "Load");
                Require(game.SelectedBiome.id == biome.id, "Saved biome selection lost for " + biome.id + ".");
            }

            Require(game.SetBiome("jungle") && game.StartCombat() && game.ActiveBiome.id == "jungle", "Jungle combat did not start.");
            Require(!game.SetBiome("starMarsh") && game.State.selectedBiome == "jungle", "The biome changed during combat.");
            for (int i = 0; i < 24; i++) { game.State.enemies.Clear(); Invoke(game, "SpawnEnemy", i % 2 == 0 ? "zombie" : "chaser"); Require(string.IsNullOrEmpty(game.State.enemies[0].variant), "A jungle creature received a biome variant."); }
            game.ExitCombat();

            Require(game.SetBiome("starMarsh") && game.StartCombat() && game.ActiveBiome.id == "starMarsh", "Star marsh combat did not start.");
            game.State.invincibleTimer = 100f;
            PortEnemy pachy = null;
            // A variant chance of .6 makes 60 herd spawns without a pachy practically impossible.
            for (int draw = 0; draw < 60 && pachy == null; draw++)
            {
                game.State.enemies.Clear(); Invoke(game, "SpawnEnemy", "zombie");
                PortEnemy spawned = game.State.enemies[0];
                Require(spawned.variant == null || spawned.variant == PortBiomes.VariantForRole("zombie"), "A herd creature received another role's variant.");
                if (spawned.variant == "pachy") pachy = spawned;
            }
            Require(pachy != null && pachy.name == PortBiomes.VariantName("pachy") && pachy.behaviorSpeedFactor == game.ActiveExpedition.enemySpeed, "No named pachy variant appeared in the star marsh.");

            // Phase 0 ends at the cycle: the aim locks toward the player without a step.
            PortPlayer player = game.State.player;
            pachy.x = player.x - 220f; pachy.y = player.y; pachy.health = pachy.maxHealth = 100000f;
            pachy.behaviorPhase = 0; pachy.behaviorClock = 10f;
            Invoke(game, "MoveEnemies", .016f);
            Require(pachy.behaviorPhase == 1 && pachy.behaviorAimX > .99f && pachy.x == player.x - 220f, "The variant did not lock its aim at the player.");
            // A frozen variant neither moves nor advances its windup.
            pachy.freezeTimer = .5f; float clock = pachy.behaviorClock;
            Invoke(game, "MoveEnemies", .1f);
            Require(pachy.behaviorPhase == 1 && pachy.behaviorClock == clock && pachy.x == player.x - 220f, "A frozen variant kept winding up.");
            pachy.freezeTimer = 0f;
            float startX = pachy.x;
            for (int frame = 0; frame < 200 && pachy.behaviorPhase != 3; frame++) Invoke(game, "MoveEnemies", .016f);
            float rush = PortBiomes.RushSpeed("pachy") * pachy.behaviorSpeedFactor * 60f * PortBiomes.RushDuration("pachy");
            // The rush runs along the locked aim for its full length and then recovers.
            Require(pachy.behaviorPhase == 3 && Mathf.Abs(pachy.x - startX - rush) < 1f && Mathf.Abs(pachy.y - player.y) < .01f, "The rush did not follow its locked aim for its length.");
            for (int frame = 0; frame < 200 && pachy.behaviorPhase != 0; frame++) Invoke(game, "MoveEnemies", .016f);
            Require(pachy.behaviorPhase == 0, "The variant did not recover from its rush.");
            game.ExitCombat();
            Debug.Log("PORT_BIOME_CORE_OK: six biomes selected and reloaded, combat lock, jungle without variants, role variants, locked aim, freeze hold, rush length, recovery.");
        }

        private static object Invoke(PortGame game, string method, params object[] arguments)
        {
            try { return typeof(PortGame).GetMethod(method, Private).Invoke(game, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_BIOME_TEST_FAILED: " + message);
        }
    }
}
