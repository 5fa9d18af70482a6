/*
 * Runs one recruitment check against a PortGame bound to a throwaway profile, and Require throws
 * InvalidOperationException at the first broken expectation. A first host recruits one ally and is
 * refused a second time. A directory placed where the .bak backup goes then makes another
 * recruitment's save fail, and the check confirms nothing changed. A second host reloads the same
 * profile, and the first host finally switches to a separate journey profile. The outer finally
 * removes both hosts and the profile, backup and temp files of both paths, even when a check
 * throws.
 */
using System;
using System.IO;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// Ally recruitment through the native BuyAlly: it spends boss tokens once, keeps a single
    /// level, survives a reload, refuses non-ally ids and a locked journey, and a failed profile
    /// save restores every touched field.
    /// </summary>
    public static class PortAllyPurchaseSelfTest
    {
        public static void Run(string directory)
        {
            // A fresh GUID name keeps each run off earlier profiles. The journey profile sits
            // beside it under its own suffix, so the last step starts from nothing.
            string path = Path.Combine(directory, "ally-" + Guid.NewGuid().ToString("N") + ".json"), journeyPath = path + ".journey.json";
            GameObject host = new GameObject("Port ally purchase test");
            GameObject reloadHost = null;
            try
            {
                PortGame game = host.AddComponent<PortGame>();
                game.SavePathOverride = path;
                Require(game.StartAdventure(), "Adventure fixture did not start.");
                PortDef ally = PortCatalog.Find("crazymen");
                double tokens = game.State.bossTokens;
                int recruited = game.State.achievementStats.alliesRecruited;
                // The level must be 0 before the buy, so the one-level check below measures this
                // purchase alone.
                Require(game.Level("crazymen") == 0 && game.BuyAlly("crazymen"), "A first ally could not be recruited.");
                // The recruit costs exactly its token price and counts once.
                Require(game.Level("crazymen") == 1 && game.State.bossTokens == tokens - ally.bossTokenCost && game.State.achievementStats.alliesRecruited == recruited + 1, "Recruitment level, token cost or counter differs.");
                // A second buy of the same ally must return false and leave tokens at the single
                // deduction taken above.
                Require(!game.BuyAlly("crazymen") && game.State.bossTokens == tokens - ally.bossTokenCost, "An ally was recruited twice.");
                Require(!game.BuyAlly("sword") && !game.BuyAlly("unknown-ally"), "A non-ally id was recruited.");

                // A profile commit that cannot write its backup must undo tokens, counter and entry.
                string backup = path + ".bak", held = path + ".ally-held";
                // An existing backup file is moved aside so the directory can take its name. The
                // finally moves it back.
                if (File.Exists(backup)) File.Move(backup, held);
                // Directory.Delete(backup, false) in the finally only succeeds while this
                // directory is empty; it throws if anything was written inside it.
                Directory.CreateDirectory(backup);
                double before = game.State.bossTokens;
                int entries = game.State.allyUpgrades.Count;
                try
                {
                    Require(!game.BuyAlly("crazybitch"), "A recruitment with a failed save was accepted.");
                    // The counter is compared with recruited + 1, its value after the first
                    // recruitment, so the failed attempt must not have counted.
                    Require(game.Level("crazybitch") == 0 && game.State.allyUpgrades.Count == entries && game.State.bossTokens == before && game.State.achievementStats.alliesRecruited == recruited + 1, "A failed recruitment save left changes behind.");
                }
                finally
                {
                    Directory.Delete(backup, false);
                    if (File.Exists(held)) File.Move(held, backup);
                    // A temp file left by the failed save, if any, is removed before the reload
                    // reads the same profile path.
                    if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                }

                reloadHost = new GameObject("Port ally reload test");
                PortGame reloaded = reloadHost.AddComponent<PortGame>();
                reloaded.SavePathOverride = path;
                // The second host loads the profile from disk, so level 1 and level 0 here show
                // that the first recruitment was written and the failed one was not.
                Require(reloaded.StartAdventure() && reloaded.Level("crazymen") == 1 && reloaded.Level("crazybitch") == 0, "The recruited ally did not survive a reload.");

                // A fresh journey, on its own profile, has neither tokens nor the ally feature.
                game.SavePathOverride = journeyPath;
                Require(game.StartJourney() && !game.BuyAlly("crazymen") && game.Level("crazymen") == 0, "A fresh journey recruited an ally.");
                Debug.Log("PORT_ALLY_PURCHASE_OK: token cost, single level, non-ally refusal, failed-save rollback, reload, journey lock.");
            }
            finally
            {
                // The reload host exists only if the test reached that step, hence the null check.
                if (reloadHost != null) UnityEngine.Object.DestroyImmediate(reloadHost);
                UnityEngine.Object.DestroyImmediate(host);
                foreach (string file in new[] { path, journeyPath })
                    foreach (string suffix in new[] { "", ".bak", ".tmp" })
                        if (File.Exists(file + suffix)) File.Delete(file + suffix);
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_ALLY_PURCHASE_TEST_FAILED: " + message);
        }
    }
}
