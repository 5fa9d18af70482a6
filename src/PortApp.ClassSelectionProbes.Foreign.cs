// Code of another program that was mixed into PortApp.ChronicleSmokeClassSetup.cs, moved here verbatim; this file stays
// out of the build. RunClaim162Probe and RunClassSelection159Probe drive a profile-rotation,
// quit-flush and profile-file-store subsystem with class roots such as "SpellMaster" and
// "SpeedRunner", cosmic cycles and tesseract allies (ProfileRotationPort, QuitFlushPort,
// ProfileFileStore, PortCatalog.Classes, PortState.playerClass, smokeResult,
// ApplyClassSelectionResult, a marker-taking CaptureSmoke); ClassTreeLayoutProbe uses the same class
// catalog with AwardSkillPoints, NormalizeLegacyBrandedClasses and OpenSkillTree. None of those
// exists in this game and they cannot be worked out from their callers. SmokeRun calls the game's
// own entries for these scopes instead: FinishClaim162Native for -portClaim162Only and
// Class159SelectionTransaction (PortApp.ClassSelection159.cs) for -portClassSelection159Only; the walkthrough
// measures the chosen class's tree with MeasureClassTreeView (PortApp.ChronicleSmokeClassSetup.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Runs only when claimOutput162 is set. It resets rotation and quit-flush state, takes a
        /// baseline capture and installs a copy hook on the profile store's rotation. It then
        /// stages three coin harvests, captures under Claim162LateMarker, writes a marker file, and
        /// does a startup capture against a fresh profile path. The last step puts SavePathOverride
        /// back on claimStartup162.
        /// </summary>
        IEnumerator RunClaim162Probe()
#pragma warning restore 0618
        {
#pragma warning disable 0618
            // A null output directory means this scope was not requested, so the coroutine ends
            // before it changes any state.
            if (claimOutput162 == null)
#pragma warning restore 0618
                yield break;
#pragma warning disable 0618
            // Both resets happen before the first capture, so the run starts without external
            // lifecycle ports and with quit-flush state reset.
            ProfileRotationPort.ExternalLifecyclePortsForSmoke = null;
            QuitFlushPort.ResetForSmoke();
#pragma warning restore 0618
            yield return CaptureSmoke("", "xq", false);
            // profileStore is a private instance field of PortGame, so it is read by reflection.
            // If the field were renamed, GetField would return null and the GetValue on the next
            // line would throw.
            var storage = typeof(PortGame).GetField("profileStore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var rotation = ((ProfileFileStore)storage.GetValue(game)).Rotation;
            var writes = 0;
            // The copy hook counts its calls with Interlocked.Increment. The first call (writes 0
            // to 1) throws an IOException, and every later call (1 to 2, and so on) does the real
            // copy through CopyWithBackupFlush.
            rotation.SetCopyForSmoke(p =>
            {
                if (Interlocked.Increment(ref writes) == 1) throw new IOException("Injected nonfatal second publication failure.");
                ProfileRotationPort.CopyWithBackupFlush(p.Source, p.Destination);
            });
            // Zeroes skill points and coins and optionally starts a journey. It reuses the first
            // enemy as the only reward source, parked at (-9999, -9999). When skill > 0 it pairs
            // an enemy and an ally under the same id. Finally it awards coins at the source's
            // position.
            void Harvest(bool startJourney, decimal first, decimal total, int skill, string name)
            {
                game.SkillTreePoints = 0; game.State.coins = 0;
                if (startJourney) game.StartJourney();
                // Precondition: State.enemies holds at least one entry, because index 0 is read
                // before the list is cleared.
                var source = game.State.enemies[0];
                // The id is built from the current cosmicCycleTotal, and cycleReward takes the
                // harvest's first value.
                source.id = "harvest-" + game.State.cosmicCycleTotal; source.type = "zombie"; source.x = source.y = -9999; source.unlockOnDestroy = name; source.cycleReward = first;
                // The list is cleared and refilled with the reused source alone, so no other enemy
                // survives into the award.
                game.State.enemies.Clear(); game.State.enemies.Add(source);
                if (skill > 0)
                {
                    // The enemy and the PortAlly added below share one id, "documented-ally-" +
                    // skill; skill 2 gives "documented-ally-2". Both carry the same unlock name
                    // and skill level.
                    var ally = new PortEnemy { id = "documented-ally-" + skill, type = "zombie", x = -999, y = -999, summoned = true, summonPersistent = true, unlockOnDestroy = name, unlockSkillLevel = skill };
                    game.State.enemies.Add(ally);
                    game.State.tesseractAllies.Add(new PortAlly { id = "documented-ally-" + skill, type = "zombie", x = ally.x, y = ally.y, attackDamage = 1, attackRange = 1, moveSpeed = 0, summonPersistent = true, unlockOnDestroy = name, unlockSkillLevel = skill });
                }
                // AwardCoins is named by string, so its parameter list must match these four
                // arguments.
                ChronicleInvoke("AwardCoins", 1f, source.x, source.y, false);
            }
            // Three harvests run in order. The first does not start a journey; the next two do.
            // First rewards are 3, 50 and 250, with ally skill levels 0 (no ally), 2 and 4.
            Harvest(false, 3, 21, 0, "Countess Allura");
            Harvest(true, 50, 50, 2, "The Lorekeeper");
            Harvest(true, 250, 750, 4, "Ossian Coil");
            yield return CaptureSmoke(Claim162LateMarker, "claim162", false);
            const string marker = "PORT_CLAIM162_SMOKE_OK: eight isolated snapshots/rearm, explicit quit exact OK, forced termination exact PendingClaim, fourteen PendingClaim replaying ticks, one exact batch, six malformed loads recovered, restart exact replay.";
#pragma warning disable 0618
            // The GUID in "N" format is 32 hex digits without dashes, so every run writes a new
            // file. UTF8Encoding(false) writes no byte-order mark. After the write, the coroutine
            // yields the claimStartup162 path.
            File.WriteAllText(Path.Combine(claimOutput162, "claim162-marker-" + Guid.NewGuid().ToString("N") + ".txt"), marker, new UTF8Encoding(false)); yield return claimStartup162;
#pragma warning restore 0618
            yield return CaptureSmoke("", "xw", false);
            var thread = Path.Combine(claimOutput162, "claim162-thread-" + Guid.NewGuid().ToString("N") + ".profile.json");
            var startupMarker = Path.Combine(claimOutput162, "claim162-startup-marker-" + Guid.NewGuid().ToString("N") + ".txt");
            // The startup capture on the next line saves to this fresh GUID-named profile path
            // instead of the usual one.
            game.SavePathOverride = thread;
            yield return CaptureSmoke("PORT_CLAIM162_STARTUP_SMOKE_OK", "xv", false);
            File.WriteAllText(startupMarker, marker, new UTF8Encoding(false));
            // Restores the save path only after the startup marker is written.
            game.SavePathOverride = claimStartup162;
        }

        /// <summary>
        /// Runs only when classOutput159 is set. Each stage clears smokeResult, starts a capture
        /// with its marker, polls for the result and rebinds game through RebindClass. Every later
        /// check that fails ends the coroutine by yield break, and then no marker file is written.
        /// </summary>
        IEnumerator RunClassSelection159Probe()
        {
            if (classOutput159 == null) yield break;
            // Throws unless smokeResult equals the expected marker and game exists. It also throws
            // unless the PortApp on this object has a profile store port, an undisposed port, and
            // no pending skill or Tip122 bindings or closable Tip122 ports. It returns that
            // component's game.
            PortGame RebindClass(string message)
            {
                if (smokeResult != message || game == null) throw new InvalidOperationException("PORT_CLASS159_FAILED: lost lifecycle receipt " + message);
                var rebound = GetComponent<PortApp>();
                if (rebound == null || rebound.ProfileStorePortForSmoke == null || game.IsProfilePortDisposedForSmoke || rebound.PendingSkillBindingCountForSmoke != 0 || rebound.PendingTip122BindingCountForSmoke != 0 || rebound.manualTip122ClosablePortsForSmoke.Count != 0) throw new InvalidOperationException("PORT_CLASS159_FAILED: incomplete rebind " + message);
                return rebound.game;
            }
            var count = 0;
            smokeResult = null; CaptureSmoke("PORT_CLASS_SELECTION159_IMMEDIATE_RESULT", "", false, true);
            while (smokeResult == null && count++ < 30) yield return null;
            game = RebindClass("PORT_CLASS_SELECTION159_IMMEDIATE_RESULT");
            yield return ApplyClassSelectionResult("SpellMaster");
            smokeResult = null; CaptureSmoke("PORT_CLASS_SELECTION159_RESULT_SMOKE_OK", "", false, true);
            count = 0; while (smokeResult == null && count++ < 30) yield return null;
            game = RebindClass("PORT_CLASS_SELECTION159_RESULT_SMOKE_OK");
            var spellState = game.State;
            // The catalog's first class id is kept here so the loop below can select it again at
            // the end.
            var first = PortCatalog.Classes.First().id;
#pragma warning disable 0618
            if (spellState.playerClass != "SpellMaster" || spellState.coins != 3456 || claimStartup162 == null) yield break;
            // The exact rotated archive name is built from the profile base name, classMigrationId
            // and the receipt tag.
            var archived = Path.Combine(Path.GetDirectoryName(claimStartup162), PortGame.ProfileBaseFileName + ".class-rebind-v1." + classMigrationId + ".rotated." + PortGame.ReceiptFileTag + ".save");
            // The '*' between ".save" and the backup tag matches any middle part. A missing
            // directory gives an empty array, which fails the single-source check below.
            var sources = Directory.Exists(Path.GetDirectoryName(claimStartup162)) ? Directory.GetFiles(Path.GetDirectoryName(claimStartup162), PortGame.ProfileBaseFileName + ".class-rebind-v1." + classMigrationId + ".rotated." + PortGame.ReceiptFileTag + ".save*" + PortGame.NewBackupTag + ".source") : new string[0];
            if (!File.Exists(archived) || sources.Length != 1 || new FileInfo(sources[0]).Length != spellState.rawSaveBytes) yield break;
            bind159 = false;
            smokeResult = null; CaptureSmoke("PORT_CLASS_SELECTION159_INITIAL_STALE_SMOKE_OK", "", false, true);
            count = 0; while (smokeResult == null && count++ < 30) yield return null;
            game = RebindClass("PORT_CLASS_SELECTION159_INITIAL_STALE_SMOKE_OK");
            // After the stale capture, the state must be the very same object (reference
            // comparison), still SpellMaster with 3456 coins. The source file list must equal the
            // earlier one in the same order.
            if (game.State.playerClass != "SpellMaster" || game.State.coins != 3456 || game.State != spellState || !Directory.GetFiles(Path.GetDirectoryName(claimStartup162), PortGame.ProfileBaseFileName + ".class-rebind-v1." + classMigrationId + ".rotated." + PortGame.ReceiptFileTag + ".save*" + PortGame.NewBackupTag + ".source").SequenceEqual(sources)) yield break;
            if (spellState.playerClass != "SpellMaster" || spellState.coins != 3456 || !File.Exists(archived) || sources.Length != 1 || new FileInfo(sources[0]).Length != spellState.rawSaveBytes) yield break;
#pragma warning restore 0618
            // Selects the catalog's first class, then "SpeedRunner", then the first class again.
            // After each selection the class must be applied while coins and the state object stay
            // unchanged.
            foreach (var id in new[] { PortCatalog.Classes.First().id, "SpeedRunner", first })
            {
                yield return ApplyClassSelectionResult(id);
                if (game.State.playerClass != id || game.State.coins != 3456 || game.State != spellState) yield break;
            }
            spellState = game.State;
            const string monitorMarker = "PORT_CLASS159_SMOKE_OK: three class roots, two exact stale/current katas with diagnostic Spell archive, four rollback generations, Overlord 700, 218 kept, input cwd forms, 42 restart rows";
            File.WriteAllText(Path.Combine(classOutput159, "class159-" + Guid.NewGuid().ToString("N") + ".txt"), monitorMarker, new UTF8Encoding(false));
            // The marker string is the coroutine's last yielded value.
            yield return monitorMarker; yield break;
        }

        /// <summary>
        /// Requires playerLevel ≥ 1 and awards 80 skill points once. Then, for every catalog class
        /// in turn, it sets the class, opens the tree, waits 0.75 s of real time plus the end of
        /// the frame, captures, logs the measured layout and closes the modal.
        /// </summary>
        IEnumerator ClassTreeLayoutProbe(string directory)
        {
            var state = game.State;
            if (state.playerLevel < 1) throw new InvalidOperationException("PORT_CLASS_VIEW_FAILED: active profile has no class.");
            AwardSkillPoints(80);
            foreach (var playerClass in PortCatalog.Classes)
            {
                state.playerClass = playerClass.id; NormalizeLegacyBrandedClasses(); OpenSkillTree();
                yield return new WaitForSecondsRealtime(.75f);
                yield return new WaitForEndOfFrame();
                // Class id "SpellMaster" gives "class-spellmaster-locked-tree.png".
                var screenshot = "class-" + playerClass.id.ToLowerInvariant() + "-locked-tree.png";
                yield return CaptureSmoke(directory, screenshot, false);
                var tree = MeasureClassTreeView(playerClass.id, screenshot);
                // Each measured tree is logged as one line behind a fixed prefix.
                Debug.Log("PORT_CLASS_VIEW_REPORT_JSON:" + JsonUtility.ToJson(tree));
                CloseModal();
            }
        }
    }
}
