/*
 * Runs an end-to-end check of the field trail against a live PortGame, throwing through Require at
 * the first broken expectation and logging a success marker otherwise. Run derives the board and
 * trail file paths from the game's SavePathOverride. It then walks one profile through a fixed
 * sequence whose order matters, since each step depends on the opt-in, board and hint state left
 * by earlier ones. Secure, Win and Warm drive the real game by ticking the trail and invoking
 * private PortGame methods through reflection. CommitFailureFixture repeats a win on throwaway
 * profiles while WithBlockedFile makes one save path unwritable.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using AlbeTec;

namespace AlbeTec
{
    public static class PortFieldTrailSelfTest
    {
        /// <summary>
        /// Selects non-public instance members, used to reach PortGame's private Die, MovePlayer,
        /// SpawnBoss and DamageEnemy.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// SavePathOverride must already be set. The run points it at another stem for the
        /// profile-switch step and restores it before the checks that depend on the original
        /// profile.
        /// </summary>
        public static void Run(PortGame game)
        {
            string legacy = game.SavePathOverride;
            string board = legacy + ".excavation.json", trail = legacy + ".fieldtrail.json";
            try
            {
                Require(PortLegacyFixture81.StartJourney(game), "Journey fixture did not start.");
                var excavation = new PortExcavation(game);
                excavation.Load();
                Require(excavation.Begin(), "Board fixture did not start.");
                using (var field = new PortFieldTrail(game, excavation))
                {
                    field.Load();
                    Require(!field.OptIn && !field.HasHint, "Trail must default off.");
                    Require(game.SetExpedition("stampede") && game.StartCombat(), "Optional fight did not start.");
                    Warm(field);
                    Require(field.RenderState.phase == PortFieldTrailPhase.Unavailable, "Default-off fight exposed a marker.");
                    // Opt-in must be refused while in combat, so the fight is exited before the
                    // storage-failure step that expects SetOptIn to reach the disk.
                    Require(!field.SetOptIn(true) && !field.OptIn, "Opt-in changed during combat.");
                    game.ExitCombat();
                    // Preflight proves runtime actually attempted this failed
                    // commit and did not keep it enabled in memory.
                    Directory.CreateDirectory(trail);
                    try { Require(!field.SetOptIn(true) && !field.OptIn, "Failed opt-in commit changed the in-memory selection."); }
                    finally
                    {
                        // Removes the blocking directory and any .tmp left by the denied write, so
                        // the following commits start from a clean path.
                        Directory.Delete(trail, false);
                        if (File.Exists(trail + ".tmp")) File.Delete(trail + ".tmp");
                    }
                    // RetryStorage must succeed before SetOptIn is expected to commit again.
                    Require(field.RetryStorage(), "Restored opt-in family did not pass explicit storage recheck.");
                    Require(field.SetOptIn(true) && field.OptIn, "Opt-in did not persist.");
                    Require(game.SetExpedition("standard") && game.StartCombat(), "Classic fight did not start.");
                    Warm(field); Require(field.RenderState.phase == PortFieldTrailPhase.Unavailable, "Classic fight exposed a trail.");
                    // A boss win on the standard expedition must not award a hint; the clue checks
                    // that follow all use stampede fights.
                    Win(game); Require(!field.HasHint, "Classic boss victory awarded a field clue.");
                    Require(game.SetExpedition("stampede") && game.StartCombat(), "Guard fight did not start.");
                    // autoCombat is forced on only around one Warm and switched off before leaving
                    // the fight, so later fights run without it.
                    game.State.autoCombat.active = true; Warm(field);
                    Require(field.RenderState.phase == PortFieldTrailPhase.Unavailable, "Auto-Hunt state exposed a trail.");
                    game.State.autoCombat.active = false; game.ExitCombat(); Secure(game, field);
                    // Securing only makes the clue pending. The ExitCombat below abandons the
                    // fight and must not turn that pending clue into a hint.
                    Require(!field.HasHint && field.RenderState.phase == PortFieldTrailPhase.Secured, "Contact awarded a clue before victory.");
                    game.ExitCombat(); Require(!field.HasHint, "Abandoned fight awarded a clue.");
                    Secure(game, field);
                    // Death is triggered through the private Die method. Afterwards the player
                    // must be dead and out of combat, and the pending clue must be gone.
                    MethodInfo die = typeof(PortGame).GetMethod("Die", Private);
                    Require(die != null, "Native death hook is missing."); die.Invoke(game, null);
                    Require(game.State.isDead && !game.State.inCombat && !field.HasHint && field.RenderState.phase != PortFieldTrailPhase.Secured,
                        "Native death retained a pending clue.");
                    Secure(game, field);
                    // Points the game at a fresh stem while a clue is secured and reloads the
                    // excavation and trail, so the new profile must start with opt-in off and
                    // nothing pending.
                    string candidateSwitch = legacy + ".candidate-switch";
                    game.SavePathOverride = candidateSwitch;
                    excavation.Load(); field.Tick(0.1f); field.Load();
                    Require(!field.OptIn && !field.HasHint && field.RenderState.phase != PortFieldTrailPhase.Secured,
                        "Profile switch inherited a candidate.");
                    // Back on the original stem, the persisted opt-in must return but the earlier
                    // pending clue must not. Exiting the fight still open from before the switch
                    // must award nothing.
                    game.SavePathOverride = legacy;
                    excavation.Load(); field.Load();
                    Require(field.OptIn && !field.HasHint && field.RenderState.phase != PortFieldTrailPhase.Secured,
                        "Returning to the original profile resurrected a candidate.");
                    game.ExitCombat();
                    Require(!field.HasHint, "Profile-switch combat awarded a clue on exit.");
                    // Each fixture uses its own throwaway profile and game object. Kinds 0, 1 and
                    // 2 block the profile file, the board file and the trail file in turn.
                    CommitFailureFixture(legacy, 0); CommitFailureFixture(legacy, 1);
                    CommitFailureFixture(legacy, 2);
                    Secure(game, field);
                    // With the board inactive at victory the pending clue must be dropped. The
                    // board is then reactivated and a new clue secured for the next case.
                    excavation.State.active = false; Win(game);
                    Require(!field.HasHint, "A board closed before victory received its pending clue.");
                    excavation.State.active = true; Secure(game, field);
                    string originalRun = excavation.State.runId;
                    // Swapping runId for a fresh GUID (32 hex digits in "N" format) makes the
                    // board look like another run at victory. The original id is put back
                    // afterwards.
                    excavation.State.runId = System.Guid.NewGuid().ToString("N");
                    Win(game); Require(!field.HasHint, "A replacement board received the previous board's pending clue.");
                    excavation.State.runId = originalRun; Secure(game, field);
                    // Snapshots the board counters so the next check can require that the hint
                    // neither costs nor grants energy, probes or finds.
                    int energy = excavation.State.energy, probes = excavation.State.probes, found = excavation.State.found;
                    Win(game);
                    Require(field.HasHint && field.HintBoardId == excavation.State.runId && field.HintRow >= 0 && field.HintRow < 4
                        && !string.IsNullOrEmpty(field.HintReceipt) && excavation.State.energy == energy
                        && excavation.State.probes == probes && excavation.State.found == found,
                        "Victory did not persist exactly one board-bound non-resource hint.");
                    // The receipt and row are kept for the repeat-tick, reload, other-profile and
                    // prestige checks below.
                    string receipt = field.HintReceipt; int row = field.HintRow;
                    // Repeated tick after marker/victory must remain idempotent.
                    field.Tick(0.1f); field.Tick(0.1f);
                    Require(field.HintReceipt == receipt, "Repeated tick changed the receipt.");
                    Require(game.StartCombat(), "Repeat fight did not start.");
                    // While a valid hint exists for this board, a new fight must show Claimed
                    // instead of another marker.
                    Warm(field); Require(field.RenderState.phase == PortFieldTrailPhase.Claimed, "Valid board clue allowed a second marker.");
                    game.ExitCombat();
                    // A second PortFieldTrail on the same game and excavation must read back the
                    // opt-in, receipt and row, which checks the hint was written, not just held in
                    // memory.
                    using (var reloaded = new PortFieldTrail(game, excavation))
                    {
                        reloaded.Load();
                        Require(reloaded.OptIn && reloaded.HasHint && reloaded.HintReceipt == receipt && reloaded.HintRow == row,
                            "Reload lost opt-in or changed the board-bound receipt.");
                    }
                    // A second independent native PortGame/profile has its own
                    // memory and load/tick lifecycle even while the first is alive.
                    string otherProfileBase = legacy + ".other-profile";
                    // The second profile gets its own GameObject and PortGame, so its load runs
                    // against a separate save stem while the first game stays alive.
                    var otherHost = new GameObject("Separate field-trail profile");
                    var otherGame = otherHost.AddComponent<PortGame>();
                    try
                    {
                        otherGame.SavePathOverride = otherProfileBase;
                        Require(PortLegacyFixture81.StartJourney(otherGame), "Second profile did not start.");
                        var otherExcavation = new PortExcavation(otherGame);
                        otherExcavation.Load();
                        using (var otherField = new PortFieldTrail(otherGame, otherExcavation))
                        {
                            otherField.Load();
                            Require(!otherField.OptIn && !otherField.HasHint,
                                "Another profile inherited opt-in or clue.");
                        }
                        Require(field.HasHint && field.HintReceipt == receipt,
                            "Loading another profile changed the first profile's clue.");
                    }
                    finally
                    {
                        UnityEngine.Object.DestroyImmediate(otherHost);
                        // Deletes the other profile's own file, its .bak and .tmp, and its derived
                        // board and trail files, if present.
                        foreach (string generated in new[] { "", ".bak", ".tmp",
                            ".excavation.json", ".fieldtrail.json" })
                            if (File.Exists(otherProfileBase + generated)) File.Delete(otherProfileBase + generated);
                    }
                    // The level is set to 5 before Prestige, which must return true, and the hint
                    // must come through it unchanged.
                    game.State.playerLevel = 5;
                    Require(game.Prestige() && field.HasHint && field.HintReceipt == receipt,
                        "Prestige erased the independent clue.");
                    // The board is read as rows of five cells, so row 2 covers indices 10 to 14.
                    // Only cells with a positive value that are still hidden are dug, and each dig
                    // must succeed.
                    for (int i = 0; i < 5; i++)
                    {
                        int cell = row * 5 + i;
                        if (excavation.State.cells[cell] > 0 && !excavation.State.revealed[cell])
                            Require(excavation.Dig(cell), "Could not reveal hinted row.");
                    }
                    Require(!field.HasHint && field.HintRow == -1, "A fully uncovered row remained a usable clue.");
                    // The old board is deactivated so Begin can start a new one, which must not
                    // carry the exhausted hint.
                    excavation.State.active = false; Require(excavation.Begin() && !field.HasHint, "Old clue leaked onto a new board.");
                }
                Debug.Log("PORT_FIELD_TRAIL_CORE_OK: default-off/Classic/abort/death/profile switch, real movement, victory-only receipt, three file-commit failures, reload, prestige, row exhaustion and new board.");
            }
            finally
            {
                // Removes the board and trail files and their .bak and .tmp siblings for the main
                // stem, even if a check threw.
                foreach (string path in new[] { board, board + ".bak", board + ".tmp", trail, trail + ".bak", trail + ".tmp" })
                    if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Starts a stampede fight, waits for the marker and spends exactly one movement click on
        /// it through CanvasClick. It then steps the private MovePlayer and the trail together in
        /// 0.05-second slices, at most 15 times (0.75 seconds), until the phase is Secured. The
        /// clue must then be pending rather than a hint, and one more tick must not create a second
        /// marker.
        /// </summary>
        private static void Secure(PortGame game, PortFieldTrail trail)
        {
            Require(game.SetExpedition("stampede") && game.StartCombat(), "Optional fight did not start.");
            Warm(trail);
            PortFieldTrailRenderState visible = trail.RenderState;
            Require(visible.phase == PortFieldTrailPhase.Visible, "Marker did not appear after delay.");
            int before = game.State.movementClicks;
            Require(game.CanvasClick(visible.x, visible.y) && game.State.movementClicks == before - 1, "Native move did not spend one charge.");
            MethodInfo move = typeof(PortGame).GetMethod("MovePlayer", Private);
            Require(move != null, "Native player movement is missing.");
            for (int i = 0; i < 15 && trail.RenderState.phase != PortFieldTrailPhase.Secured; i++)
            {
                move.Invoke(game, new object[] { 0.05f });
                trail.Tick(0.05f);
            }
            Require(trail.RenderState.phase == PortFieldTrailPhase.Secured && !trail.HasHint,
                "Real proximity did not secure a victory-pending clue.");
            trail.Tick(0.05f); Require(trail.RenderState.phase == PortFieldTrailPhase.Secured, "Same-tick revisit created another marker.");
        }
        /// <summary>
        /// Seventeen ticks of 0.1 seconds advance the trail 1.7 seconds, which Secure needs to
        /// reach the Visible phase.
        /// </summary>
        private static void Warm(PortFieldTrail trail) { for (int i = 0; i < 17; i++) trail.Tick(0.1f); }
        /// <summary>
        /// Spawns the boss and deals damage equal to its health plus one through the private
        /// methods, so one hit is lethal. The game must then report bossDefeated and be out of
        /// combat.
        /// </summary>
        private static void Win(PortGame game)
        {
            MethodInfo spawn = typeof(PortGame).GetMethod("SpawnBoss", Private), damage = typeof(PortGame).GetMethod("DamageEnemy", Private);
            Require(spawn != null && damage != null, "Native boss defeat hooks are missing.");
            spawn.Invoke(game, null);
            PortEnemy boss = null; foreach (var enemy in game.State.enemies) if (enemy.isBoss) { boss = enemy; break; }
            Require(boss != null, "Native boss did not spawn.");
            damage.Invoke(game, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
            Require(game.State.bossDefeated && !game.State.inCombat, "Native boss victory did not complete.");
        }
        private static void WithBlockedFile(string path, System.Action action)
        {
            // Keeping the old file avoids a no-previous special path; a directory
            // at rename time denies the file portion of the family.
            string held = path + ".fieldtrail-held";
            Require(File.Exists(path), "Commit-failure fixture lacks its prior file: " + path);
            // The real file is moved aside and a directory takes its path. The finally restores
            // the file even if the action throws, and removes any .tmp left by the denied write.
            File.Move(path, held); Directory.CreateDirectory(path);
            try { action(); }
            finally
            {
                Directory.Delete(path, false); File.Move(held, path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
        }
        /// <summary>
        /// Runs one win on a throwaway profile whose stem joins the parent path and a GUID, so the
        /// parent's files are untouched. After the blocked win the clue must not be a hint but must
        /// still be pending, and RetryPendingVictory must then finish it. For the board case (kind
        /// 1) the excavation's storage is rechecked first.
        /// </summary>
        private static void CommitFailureFixture(string parentProfile, int kind)
        {
            string profile = parentProfile + ".pending105-" + kind.ToString() + "-" + Guid.NewGuid().ToString("N");
            string board = profile + ".excavation.json", trail = profile + ".fieldtrail.json";
            var host = new GameObject("Separate native Trail denial105");
            // Keep this test component idle while an explicit profile is
            // created/loaded.
            var game = host.AddComponent<PortGame>(); game.enabled = false;
            game.SavePathOverride = profile;
            try
            {
                Require(PortLegacyFixture81.StartJourney(game), "Separate denial Journey did not start.");
                var excavation = new PortExcavation(game); excavation.Load();
                Require(excavation.Begin() && excavation.CanUseForTrail, "Separate denial Board was not secured.");
                using (var field = new PortFieldTrail(game, excavation))
                {
                    field.Load(); Require(field.SetOptIn(true), "Separate denial opt-in did not persist.");
                    Secure(game, field);
                    string target = kind == 0 ? profile : kind == 1 ? board : trail;
                    WithBlockedFile(target, () => Win(game));
                    Require(!field.HasHint, kind == 0 ? "Failed profile commit awarded a clue."
                        : kind == 1 ? "Failed board commit awarded a clue." : "Failed trail commit left an in-memory clue.");
                    Require(field.HasPendingVictory, "Real native denial discarded the won clue.");
                    if (kind == 1)
                        Require(excavation.RetryStorage(),
                            "Restored board family did not pass explicit storage recheck.");
                    Require(field.RetryPendingVictory() && field.HasHint && !field.HasPendingVictory,
                        "Explicit denial Retry did not finish the original earned hint.");
                }
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(host);
                // Generated board/trail and the profile's own files all share
                // this disposable stem.
                string directory = Path.GetDirectoryName(Path.GetFullPath(profile));
                string stem = Path.GetFileName(profile);
                foreach (string path in Directory.GetFiles(directory, stem + "*", SearchOption.TopDirectoryOnly))
                    if (Path.GetDirectoryName(Path.GetFullPath(path)) == directory
                        && Path.GetFileName(path).StartsWith(stem, StringComparison.Ordinal)) File.Delete(path);
            }
        }
        /// <summary>
        /// Prefixes every failure message with PORT_FIELD_TRAIL_TEST_FAILED and throws it as
        /// InvalidOperationException, which ends the whole run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_FIELD_TRAIL_TEST_FAILED: " + message);
        }
    }
}
