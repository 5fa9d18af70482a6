/*
 * Runs two kinds of native UI checks for the port app: a scripted Chronicle smoke run and the
 * guards and measurements used by class-selection checks. RunChronicleSmoke swaps a throwaway
 * PortGame and its journey, journal, excavation and trail into the app's shared fields. It then
 * drives buttons and game methods step by step, saving screenshots and throwing with a
 * PORT_CHRONICLE_FAILED message at the first broken expectation, and restores every swapped field
 * in its finally block. The isolation initializers read command-line flags and must run before a
 * save path is used, because they redirect game.SavePathOverride into a fresh, empty Logs folder.
 * MeasureClassTreeView, ScreenFontPixels, ScreenBounds and Class159CompletePng measure the
 * rendered class tree and check captured PNG files.
 */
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
        /// Coroutine that runs the Chronicle smoke against an isolated fixture game whose save file
        /// is a new GUID-named JSON in directory. Each step is ordered: later checks depend on
        /// rights earned by earlier ones, such as the seven boss kills unlocking Apex, frenzy and
        /// the cosmetics equipped later. Any failed check throws and ends the run, and the finally
        /// block still puts the live game back.
        /// </summary>
        IEnumerator RunChronicleSmoke(string directory)
        {
            var previousGame = game;
            var previousLegacy = legacyJourney;
            var previousJournal = fieldJournal;
            var previousDig = excavation;
            var previousTrail = fieldTrail;
            // Captured before the try so the finally block can restore the live game's enabled
            // flag and the desktop input state exactly as they were.
            var previousEnabled = previousGame.enabled;
            var inputEnabled = desktopInput != null && desktopInput.enabled;
            PortFieldJournal fixtureJournal = null;
            PortFieldTrail fixtureTrail = null;
            var holder = new GameObject("Isolated Chronicle native UI fixture");
            var fixture = holder.AddComponent<PortGame>();
            // The fixture is kept disabled so Unity does not run its own update loop. Only the
            // calls made by this coroutine move its state.
            fixture.enabled = false;
            var fixtureLegacy = new PortLegacyJourney(fixture, null);
            fixture.LegacyJourney = fixtureLegacy;
            fixture.SavePathOverride = Path.Combine(directory, "chronicle-native-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // The live game and desktop input are paused so they cannot react to the smoke's
                // clicks or overwrite the shared UI while the fixture is swapped in.
                previousGame.enabled = false;
                if (desktopInput != null) desktopInput.enabled = false;
                if (!fixture.StartJourney()) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: fresh Journey.");
                fixtureLegacy.Load();
                game = fixture; legacyJourney = fixtureLegacy; CloseModal(); ShowScreen("skillTree");
                // The journal, excavation and trail are rebuilt around the fixture so the
                // Chronicle screens read fixture data. A fresh journey must start with 0 coins,
                // level 1, no completed stages and Apex locked, or the later unlock checks would
                // prove nothing.
                fieldJournal = fixtureJournal = new PortFieldJournal(fixture); fieldJournal.Load(); excavation = new PortExcavation(fixture); excavation.Load(); fieldTrail = fixtureTrail = new PortFieldTrail(fixture, excavation); fieldTrail.Load(); if (game.State.coins != 0 || game.State.playerLevel != 1 || fixtureLegacy.CompletedStages != 0 || fixtureLegacy.ApexUnlocked) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: weak start.");
                // Waits one rendered frame plus one more update so the rebuilt skill tree screen
                // is laid out before the first button press.
                yield return new WaitForEndOfFrame();
                yield return null;
                SmokeButton("Chronicle");
                yield return CaptureSmoke(directory, "chronicle-01-fresh-journey.png");
                SmokeButton("Chronicle tab 1");
                yield return CaptureSmoke(directory, "chronicle-02-locked-modes.png");
                // Both calls must be refused while nothing is earned. A true result from either
                // means locked rights leaked.
                if (fixtureLegacy.SelectMode("brood") || fixtureLegacy.Equip("apex")) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: locked rights.");
                CloseModal();
                // Raises the unlock cap so every stage in the list below can be selected directly.
                game.State.maxStageUnlocked = 25;
                foreach (var stage in new[] { 1, 3, 5, 8, 10, 15, 20 })
                {
                    game.SelectStage(stage); game.StartCombat();
                    // A one-health boss for each listed stage takes its name and image from the
                    // stage index minus one, so stage 1 uses BossNames[0]. The 2 damage below
                    // kills it in one hit.
                    var boss = new PortEnemy { id = "chronicle-boss-" + stage, type = "boss", isBoss = true, health = 1, maxHealth = 1, name = PortCatalog.BossNames[stage - 1], imageIndex = stage - 1, x = 100, y = 100, radius = 60 };
                    game.State.enemies.Add(boss);
                    // Calls the private damage path by reflection so the kill goes through the
                    // game's normal victory handling instead of editing counters directly.
                    ChronicleInvoke("DamageEnemy", boss, 2f, boss.x, boss.y, false);
                    CloseModal();
                }
                // Seven bosses were killed, so exactly seven completed stages are expected, along
                // with Apex and the frenzy mode.
                if (!fixtureLegacy.ApexUnlocked || fixtureLegacy.CompletedStages != 7 || !fixtureLegacy.IsModeUnlocked("frenzy")) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: native rights.");
                ShowScreen("skillTree");
                ShowChronicle(0);
                yield return CaptureSmoke(directory, "chronicle-03-native-milestones-fixture.png");
                SmokeButton("Chronicle tab 1");
                yield return CaptureSmoke(directory, "chronicle-04-unlocked-modes.png");
                SmokeButton("Choose chronicle meteor");
                if (fixtureLegacy.SelectedMode != "meteor") throw new InvalidOperationException("PORT_CHRONICLE_FAILED: native mode click.");
                // The short realtime wait lets the mode-selection feedback finish before the
                // cosmetics tab is opened.
                yield return new WaitForSecondsRealtime(.25f);
                yield return new WaitForEndOfFrame();
                SmokeButton("Chronicle tab 2");
                yield return CaptureSmoke(directory, "chronicle-05-earned-cosmetics.png");
                var cosmeticsScroll = overlay.GetComponentInChildren<ScrollRect>();
                // Scrolls to the bottom for the late-cosmetics screenshot. The value is then set
                // back to 1 so the ember button is in view for the equip click.
                cosmeticsScroll.verticalNormalizedPosition = 0;
                yield return CaptureSmoke(directory, "chronicle-05b-late-cosmetics.png");
                cosmeticsScroll.verticalNormalizedPosition = 1;
                yield return new WaitForEndOfFrame();
                yield return null;
                SmokeButton("Equip cosmetic ember");
                if (fixtureLegacy.SelectedCosmetic != "ember") throw new InvalidOperationException("PORT_CHRONICLE_FAILED: native equip click.");
                yield return CaptureSmoke(directory, "chronicle-06-equipped-cosmetic.png");
                // A combat start may first offer a buff choice. Picking the first offered buff
                // clears it so combat can actually begin.
                CloseModal(); game.SelectStage(1); RequestCombat(); if (game.State.pendingCombatChoice) game.ChooseCombatBuff(game.State.buffChoiceIds[0]);
                // Meteor mode is expected to set the boss countdown to 12 seconds, allowing 0.01
                // for float error.
                if (game.ChronicleMode != "meteor" || Math.Abs(game.State.bossSpawnTimer - 12f) > .01f) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: Titan countdown.");
                ChronicleInvoke("SpawnBoss");
                var fixedBoss = game.State.enemies.Find(e => e.isBoss);
                // The spawned boss is pinned to 60% of the width and 30% of the height of the
                // original canvas so the screenshot always frames it in the same place.
                fixedBoss.x = game.OriginalCanvasWidth * .6f; fixedBoss.y = game.OriginalCanvasHeight * .3f;
                yield return CaptureSmoke(directory, "chronicle-07-titan-hunt-fixture.png");
                game.ExitCombat(); CloseModal();
                fixtureLegacy.SelectMode("brood"); RequestCombat();
                // Sixty spawn attempts exercise brood population handling. The screenshot records
                // whatever the mode allowed to appear.
                for (var i = 0; i < 60; i++) ChronicleInvoke("SpawnEnemy", "zombie");
                yield return CaptureSmoke(directory, "chronicle-08-brood-population-fixture.png");
                game.ExitCombat(); CloseModal();
                fixtureLegacy.SelectMode("frenzy");
                // Level, coins and the unlock are forced so the freeze cast can only fail because
                // of frenzy mode itself, not because of missing resources.
                game.State.playerLevel = 100; game.State.coins = 100000; game.UnlockSkill("freezeSkill");
                RequestCombat();
                if (!game.UseSkill("freezeSkill")) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: successful frenzy cast.");
                yield return CaptureSmoke(directory, "chronicle-09-frenzy-cast-fixture.png");
                // Twenty one-hit kills are meant to fill the Apex charge so the Apex burst button
                // becomes usable.
                for (var i = 0; i < 20; i++)
                {
                    var enemy = new PortEnemy { id = "charge-" + i, type = "zombie", health = 1, maxHealth = 1, x = 100 + i * 10, y = 200, radius = 15 };
                    game.State.enemies.Add(enemy);
                    ChronicleInvoke("DamageEnemy", enemy, 2f, enemy.x, enemy.y, false);
                }
                yield return CaptureSmoke(directory, "chronicle-10-apex-ready-fixture.png");
                SmokeButton("Apex burst");
                if (!game.ApexActive) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: native Apex click.");
                yield return CaptureSmoke(directory, "chronicle-11-apex-active-fixture.png");
                // Leaving combat must clear Apex, zero its charge and return the mode to standard.
                game.ExitCombat(); if (game.ApexActive || game.ApexCharge != 0 || game.ChronicleMode != "standard") throw new InvalidOperationException("PORT_CHRONICLE_FAILED: exit cleanup.");
                // Reloading from the fixture's save file proves that the equipped cosmetic and the
                // Apex unlock were persisted and not only held in memory.
                fixtureLegacy.Load();
                if (fixtureLegacy.SelectedCosmetic != "ember" || !fixtureLegacy.ApexUnlocked) throw new InvalidOperationException("PORT_CHRONICLE_FAILED: rights reload.");
                Debug.Log("PORT_CHRONICLE_SMOKE_OK: weak Journey, native locked/select/equip buttons, seven native boss victory fixtures, three mode launches, 60-attempt brood fixture, actual successful cast, 20-kill charge, native Apex button, exit cleanup, reload. Not organic progression/balance.");
            }
            finally
            {
                // Fixture objects are disposed before the shared fields are restored. The trail
                // and journal may still be null if the run threw before they were created.
                CloseModal(); fixtureTrail?.Dispose(); fixtureJournal?.Dispose(); fixtureLegacy.Dispose();
                game = previousGame; legacyJourney = previousLegacy; fieldJournal = previousJournal; excavation = previousDig; fieldTrail = previousTrail;
                previousGame.enabled = previousEnabled;
                if (desktopInput != null) desktopInput.enabled = inputEnabled;
                // The screen is chosen from the restored game, so the player returns to combat if
                // the live game was mid-fight.
                Destroy(holder); ShowScreen(game.State.inCombat ? "combat" : "skillTree");
            }
        }

        /// <summary>
        /// Looks up a non-public instance method of PortGame by name and invokes it on the current
        /// game with args. It throws if the name is missing, is overloaded, or the arguments do not
        /// fit.
        /// </summary>
        object ChronicleInvoke(string name, params object[] args)
        {
            return typeof(PortGame).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(game, args);
        }
#pragma warning disable 0618
        /// <summary>
        /// Does nothing unless -portClaim162Only is passed. Otherwise it requires a player build, a
        /// value after -portSmoke, and exactly one argument that starts with -port and ends with
        /// Only, so no other isolated scope can run in the same launch.
        /// </summary>
        void InitializeClaim162Isolation()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portClaim162Only"))
                return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            if (Application.isEditor || smoke < 0 || smoke + 1 >= args.Length || args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) != 1)
                throw new InvalidOperationException("Claim162 needs one explicit native own scope/output.");
            var output = Path.GetFullPath(args[smoke + 1]);
            // Logs is resolved four directories above the data folder. The trailing separator
            // makes the prefix test reject siblings: .../Logs/run1 passes, but .../LogsOld/run1
            // does not.
            var logs = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The output must sit inside Logs and be either missing or empty, so earlier results
            // are never mixed into this run.
            if (!output.StartsWith(logs, StringComparison.OrdinalIgnoreCase) || (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any()))
                throw new InvalidOperationException("Claim162 needs a new empty workspace Logs directory.");
            Directory.CreateDirectory(output);
            claimOutput162 = output;
            claimStartup162 = Path.Combine(output, "claim162-startup-" + Guid.NewGuid().ToString("N") + ".profile.json");
            // Startup profile writes go to a new GUID-named file inside the output folder instead
            // of the normal profile.
            game.SavePathOverride = claimStartup162;
        }

        /// <summary>
        /// Builds a click handler for a class-choice button that remembers the game, state object,
        /// save path, journey flag and modal current at bind time. When clicked, it does nothing
        /// unless bind159 is set and all of those are unchanged, so a stale button cannot select a
        /// class in another game or profile. After a successful SelectClass it closes the modal,
        /// selects the first node whose id ends in Gate and presses the matching Choose button.
        /// </summary>
        Action BindClassChoice159(RectTransform panel, string id)
        {
            var owner = game;
            var state = owner.State;
            var path = owner.ProfileSavePath;
            var journey = owner.IsJourney;
            var modal = overlay;
            return () =>
            {
                if (!bind159 || owner != game || state != game.State || modal != overlay || game.ProfileSavePath != path || game.IsJourney != journey) return;
                if (!game.SelectClass(id)) return;
                CloseModal();
                var gate = panel.GetComponentsInChildren<PortNodeInspectInput>(true).FirstOrDefault(n => n.nodeId.EndsWith("Gate", StringComparison.Ordinal));
                if (gate != null) { Select(gate.nodeId, gate.transform.position); SmokeButton("Choose " + id); }
            };
        }

        /// <summary>
        /// Same guards as the Claim162 initializer, but for -portClassSelection159Only. It stores
        /// the output folder and redirects startup saves to a GUID-named profile inside it.
        /// </summary>
        void InitializeClassSelection159Isolation()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portClassSelection159Only")) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            if (Application.isEditor || smoke < 0 || smoke + 1 >= args.Length || args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) != 1) throw new InvalidOperationException("Class159 needs one explicit native own scope/output.");
            var output = Path.GetFullPath(args[smoke + 1]);
            var logs = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            if (!output.StartsWith(logs, StringComparison.OrdinalIgnoreCase) || (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())) throw new InvalidOperationException("Class159 needs a new empty workspace Logs directory.");
            Directory.CreateDirectory(output); classOutput159 = output; classStartup159 = Path.Combine(output, "class159-startup-" + Guid.NewGuid().ToString("N") + ".profile.json"); game.SavePathOverride = classStartup159;
        }

        /// <summary>
        /// Accepts a PNG only if its chunks form a complete file of the given size. Every chunk CRC
        /// must match, IHDR must come first and exactly once with the expected width and height,
        /// and a non-empty IDAT must appear. The file must end exactly at an empty IEND, and on
        /// failure error names the first problem found.
        /// </summary>
        static bool Class159CompletePng(byte[] bytes, int width, int height, out string error)
        {
            // Reads four bytes as a big-endian unsigned integer, the byte order PNG uses for
            // lengths, dimensions and CRCs.
            uint U32(int at) => (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16 | (uint)bytes[at + 2] << 8 | bytes[at + 3];
            error = "";
            // 57 is the smallest size that could hold the 8-byte signature, a 25-byte IHDR chunk
            // (12 + 13), and two empty 12-byte chunks for IDAT and IEND.
            if (bytes.Length < 57 || !bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) { error = "PNG signature/size"; return false; }
            var at = 8; var sawHeader = false; var sawImage = false;
            // Each chunk needs at least 12 bytes: 4 for length, 4 for type and 4 for CRC. The loop
            // stops when fewer remain.
            while (at <= bytes.Length - 12)
            {
                // Rejects a declared length whose data plus 12 overhead bytes would run past the
                // end of the array.
                var length = U32(at); if (length > int.MaxValue || length > bytes.Length - at - 12) { error = "truncated PNG chunk"; return false; }
                var dataLength = (int)length;
                var type = Encoding.ASCII.GetString(bytes, at + 4, 4);
                uint crc = 0xffffffff;
                // Bitwise CRC-32 over the type and data bytes, which is the part of a chunk that
                // PNG checksums.
                for (var i = at + 4; i < at + 8 + dataLength; i++) { crc ^= bytes[i]; for (var b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1; }
                if ((crc ^ 0xffffffff) != U32(at + 8 + dataLength)) { error = "PNG chunk CRC: " + type; return false; }
                if (!sawHeader)
                {
                    // IHDR data starts with width then height, so a 640x360 capture needs 640 at
                    // at+8 and 360 at at+12.
                    if (type != "IHDR" || dataLength != 13 || (int)U32(at + 8) != width || (int)U32(at + 12) != height) { error = "PNG IHDR/dimensions"; return false; }
                    sawHeader = true;
                }
                else if (type == "IHDR") { error = "duplicate PNG IHDR"; return false; }
                if (type == "IDAT" && dataLength > 0) sawImage = true;
                // Moves past length, type, data and CRC. At IEND, at therefore equals bytes.Length
                // only when no trailing bytes follow.
                at += dataLength + 12;
                if (type == "IEND")
                {
                    if (dataLength != 0 || !sawImage || at != bytes.Length) { error = "PNG IEND/image/trailing bytes"; return false; }
                    return true;
                }
            }
            error = "PNG missing complete IEND"; return false;
        }

        /// <summary>
        /// Checks the open class-tree overlay for class id. The rendered node set must match the
        /// catalog's class-only ids one to one, and every caption, state and level label must be at
        /// least 12 screen pixels. Nodes and labels must stay within the viewport, each caption
        /// must sit above its state label, and a raycast at the gate node's center must hit the
        /// gate first. It throws with the measured values if any rule fails, and otherwise returns
        /// the report.
        /// </summary>
        ClassTreeViewReport MeasureClassTreeView(string id, string screenshot)
        {
            // Forces a canvas layout pass so the bounds and scales measured below reflect the
            // current frame.
            Canvas.ForceUpdateCanvases();
            var pan = overlay.GetComponentsInChildren<PortTreePan>(true).FirstOrDefault();
            if (pan == null) throw new InvalidOperationException("PORT_CLASS_VIEW_FAILED: missing class viewport.");
            var view = ScreenBounds(pan.transform as RectTransform);
            var expected = PortCatalog.ClassTrees.Where(n => n.classOnly == id).Select(n => n.id).ToArray();
            var nodes = overlay.GetComponentsInChildren<PortNodeInspectInput>(true).Where(n => n.classTree).ToArray();
            // Fails on extra, missing or duplicated node ids.
            if (nodes.Length != expected.Length || expected.Any(key => nodes.Count(n => n.nodeId == key) != 1))
                throw new InvalidOperationException("PORT_CLASS_VIEW_FAILED: class IDs changed for " + id);
            // Minimums start at float.MaxValue and content extents start inverted, so the first
            // node's values replace them.
            var tree = new ClassTreeViewReport
            {
                classId = id, screenshot = screenshot, nodeCount = nodes.Length, zoom = pan.zoom,
                minCaptionPixels = float.MaxValue, minStatePixels = float.MaxValue, minLevelPixels = float.MaxValue,
                allNodesInsideViewport = true, labelsSeparate = true,
                viewportLeft = view.xMin, viewportRight = view.xMax, viewportBottom = view.yMin, viewportTop = view.yMax,
                contentLeft = float.MaxValue, contentRight = float.MinValue, contentBottom = float.MaxValue, contentTop = float.MinValue
            };
            foreach (var node in nodes)
            {
                var motion = node.GetComponentInParent<PortTreeMotion>(true); var level = node.transform.Find("Level")?.GetComponent<Text>();
                if (motion == null || motion.caption == null || motion.stateLabel == null || level == null) throw new InvalidOperationException("PORT_CLASS_VIEW_FAILED: missing class labels for " + node.nodeId);
                tree.minCaptionPixels = Mathf.Min(tree.minCaptionPixels, ScreenFontPixels(motion.caption));
                tree.minStatePixels = Mathf.Min(tree.minStatePixels, ScreenFontPixels(motion.stateLabel));
                tree.minLevelPixels = Mathf.Min(tree.minLevelPixels, ScreenFontPixels(level));
                var nodeBounds = ScreenBounds(node.transform as RectTransform);
                var nameBounds = ScreenBounds(motion.caption.rectTransform);
                var stateBounds = ScreenBounds(motion.stateLabel.rectTransform);
                foreach (var bounds in new[] { nodeBounds, nameBounds, stateBounds })
                {
                    // One pixel of slack on each edge tolerates rounding of the projected corners.
                    tree.allNodesInsideViewport &= bounds.xMin >= view.xMin - 1 && bounds.xMax <= view.xMax + 1 && bounds.yMin >= view.yMin - 1 && bounds.yMax <= view.yMax + 1;
                    tree.contentLeft = Mathf.Min(tree.contentLeft, bounds.xMin);
                    tree.contentRight = Mathf.Max(tree.contentRight, bounds.xMax);
                    tree.contentBottom = Mathf.Min(tree.contentBottom, bounds.yMin);
                    tree.contentTop = Mathf.Max(tree.contentTop, bounds.yMax);
                }
                // Half a pixel of slack allows a caption that just touches its state label.
                tree.labelsSeparate &= nameBounds.yMin >= stateBounds.yMax - .5f;
            }
            var gate = nodes.FirstOrDefault(n => n.nodeId == id + "Gate");
            // gateRaycast stays false when no gate node or no EventSystem is found, so the check
            // below fails in that case too.
            if (gate != null && EventSystem.current != null)
            {
                var gateRect = (RectTransform)gate.transform;
                var data = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(null, gateRect.TransformPoint(gateRect.rect.center)) };
                var hits = new List<RaycastResult>();
                EventSystem.current.RaycastAll(data, hits);
                // Only the topmost hit counts, so any element drawn over the gate makes the check
                // fail.
                tree.gateRaycast = hits.Count > 0 && hits[0].gameObject == gate.gameObject;
            }
            if (tree.minCaptionPixels < 12 || tree.minStatePixels < 12
                || tree.minLevelPixels < 12 || !tree.allNodesInsideViewport
                || !tree.labelsSeparate || !tree.gateRaycast)
                throw new InvalidOperationException("PORT_CLASS_VIEW_FAILED: unreadable or blocked " + id
                    + " caption=" + tree.minCaptionPixels.ToString("F2")
                    + " state=" + tree.minStatePixels.ToString("F2")
                    + " level=" + tree.minLevelPixels.ToString("F2")
                    + " bounds=" + tree.allNodesInsideViewport
                    + " separate=" + tree.labelsSeparate
                    + " raycast=" + tree.gateRaycast);
            return tree;
        }

        // Font size in real screen-space pixels.
        static float ScreenFontPixels(Text label)
        {
            var rect = label.rectTransform;
            var lower = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(Vector3.zero));
            var upper = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(Vector3.up));
            // Projects one local unit upward to find the label's vertical screen scale. With
            // fontSize 20 and a projected distance of 0.75, the result is 15 pixels.
            return label.fontSize * Vector2.Distance(lower, upper);
        }

        /// <summary>
        /// Projects the four world corners to screen space with no camera and takes their min and
        /// max, so a rotated rect still yields a covering axis-aligned box.
        /// </summary>
        static Rect ScreenBounds(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var first = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var left = first.x;
            var right = first.x;
            var bottom = first.y;
            var top = first.y;
            for (var i = 1; i < 4; i++)
            {
                var point = RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                left = Mathf.Min(left, point.x);
                right = Mathf.Max(right, point.x);
                bottom = Mathf.Min(bottom, point.y);
                top = Mathf.Max(top, point.y);
            }
            return Rect.MinMaxRect(left, bottom, right, top);
        }
    }

}
