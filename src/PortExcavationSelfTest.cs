/*
 * Drives one PortGame and PortExcavation pair through a full board life and throws at the first
 * failed expectation. The steps depend on each other, because each relies on the board that the
 * previous step left in memory and on disk. A second PortExcavation later reads that same file
 * back for comparison. Whatever happens, the board file and its ".bak" and ".tmp" siblings are
 * deleted at the end.
 */
using System;
using System.IO;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// Excavation rules on a real PortGame: a fresh board family, a committed new board, scan,
    /// mark and dig costs, the combat lock, an exact reload, a single claim, and protected files
    /// that are never rewritten. The board family beside the profile is deleted afterwards.
    /// </summary>
    public static class PortExcavationSelfTest
    {
        public static void Run(PortGame game)
        {
            // The board file sits next to the profile path and shares its name plus a suffix.
            string board = game.SavePathOverride + ".excavation.json";
            try
            {
                Require(game.StartAdventure(), "Adventure fixture did not start.");
                var dig = new PortExcavation(game);
                dig.Load();
                // Loading before any board exists must not create the file.
                Require(dig.StorageState == PortDigStorageState.Fresh && !File.Exists(board), "An unused board family was not fresh.");
                Require(dig.Begin(), "A new board could not begin.");
                PortDigSave s = dig.State;
                int bones = 0, rocks = 0;
                foreach (int cell in s.cells) { if (cell > 0) bones++; if (cell < 0) rocks++; }
                // After Begin the file exists, energy is full and three probes remain.
                Require(File.Exists(board) && s.active && s.attempts == 1 && s.energy == dig.MaxEnergy && s.probes == 3 && bones == PortExcavation.BoneCount && rocks == 3, "The new board is not the committed 6-bone, 3-rock board.");
                Require(!dig.Begin(), "A second board began over an active one.");

                int empty = Array.FindIndex(s.cells, c => c == 0), rock = Array.IndexOf(s.cells, -1);
                // The probe count is read before the repeat scan, which must be refused and leave
                // it at 2.
                Require(dig.Scan(empty) && s.probes == 2 && !dig.Scan(empty), "A scan did not cost one probe once.");
                Require(dig.Mark(empty) && s.marked[empty] && dig.Dig(empty) && s.revealed[empty] && !s.marked[empty], "Digging a marked cell did not reveal and unmark it.");
                Require(s.energy == dig.MaxEnergy - 1 && !dig.Dig(empty), "An empty cell did not cost 1 energy once.");
                // The empty dig cost 1 and the rock costs 3, which gives MaxEnergy - 4.
                Require(dig.Dig(rock) && s.energy == dig.MaxEnergy - 4, "A rock did not cost 3 energy.");

                // The dig targets the first bone cell and must fail while combat runs. ExitCombat
                // restores normal play before the reload.
                Require(game.StartCombat() && !dig.Dig(Array.FindIndex(s.cells, c => c > 0)), "The board changed during combat.");
                game.ExitCombat();

                string saved = JsonUtility.ToJson(dig.State);
                var reloaded = new PortExcavation(game);
                reloaded.Load();
                // A fresh instance reading the file must produce the same JsonUtility text. That
                // can only happen if the earlier scan, mark and digs were written to disk.
                Require(reloaded.StorageState == PortDigStorageState.Ready && reloaded.ViewSource == PortDigViewSource.Primary && JsonUtility.ToJson(reloaded.State) == saved, "The reloaded board differs from the saved one.");

                // These digs go through dig, whose State is the same object as s, so s reflects
                // them.
                for (int i = 0; i < s.cells.Length; i++) if (s.cells[i] > 0) Require(dig.Dig(i), "A bone cell could not be dug.");
                Require(s.complete && !s.active && s.found == PortExcavation.BoneCount && s.completed == 1, "Six found bones did not complete the board.");
                // The balances are captured first, so the claim must add exactly RewardCoins and
                // one rune.
                double coins = game.State.coins, runes = game.State.ancientRunes, reward = dig.RewardCoins;
                Require(dig.Claim() && game.State.coins == coins + reward && game.State.ancientRunes == runes + 1 && game.State.claimedExcavations.Contains(s.runId) && dig.State.rewarded, "The claim did not pay once into the profile.");
                Require(!dig.Claim() && game.State.coins == coins + reward, "A board was claimed twice.");

                // A file from a newer version stays exactly as it is and blocks every action.
                byte[] future = System.Text.Encoding.UTF8.GetBytes("{\"version\":2,\"future\":true}");
                // This overwrites the board that was just claimed.
                File.WriteAllBytes(board, future);
                dig.Load();
                // Both Begin and RetryStorage must refuse while the file is protected.
                Require(dig.StorageState == PortDigStorageState.Protected && !dig.CanMutateBoard && !dig.Begin() && !dig.RetryStorage(), "A future board file was not protected.");
                File.WriteAllText(board, "{\"version\":1,");
                // The truncated file must still read byte-for-byte as written after a retry.
                Require(!dig.RetryStorage() && dig.StorageState == PortDigStorageState.Protected && File.ReadAllText(board) == "{\"version\":1,", "A corrupt board file was rewritten.");
                Debug.Log("PORT_EXCAVATION_CORE_OK: fresh family, committed board, scan/mark/dig costs, combat lock, exact reload, single claim, protected future and corrupt files.");
            }
            finally
            {
                // The empty suffix is the board file itself.
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                    if (File.Exists(board + suffix)) File.Delete(board + suffix);
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_EXCAVATION_TEST_FAILED: " + message);
        }
    }
}
