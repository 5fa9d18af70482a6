/*
 * Runs a self-checking coroutine that swaps the app's live game and its services for a new
 * PortGame, checks the pterodactyl sprite sheet, and drives the purchased crow ally's flying melee
 * through manually invoked combat ticks. Input components and the app and core behaviours are
 * turned off first. The finally block writes back every swapped reference and enabled flag,
 * records whether each matches its saved value, and writes a JSON report before the closing check
 * throws on failure. Pterodactyl78Observe follows the rendered sprite's row and column for each
 * trace. A second method checks command-line options for an isolated replay run and points the
 * game's save path into a fresh directory.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that needs a writable directory. Every yield hands control back to Unity, so
        /// rendering and captures happen between steps. Any failed check throws
        /// InvalidOperationException.
        /// </summary>
        private IEnumerator RunPterodactyl78Smoke(string directory)
        {
            Directory.CreateDirectory(directory);
            var reportPath = Path.Combine(directory, "pterodactyl78-probe.json");
            // This check runs before any state is touched, so a throw here needs no restoration
            // and never overwrites an existing report.
            Pterodactyl78Require(!File.Exists(reportPath), "refuse proof overwrite");
            var proof = new Pterodactyl78Proof();
            // The original game and its State are kept so the finally block can put them back and
            // compare them by reference.
            var original = game; var oldState = original.State;
            proof.startupReferenceWidth = Width; proof.startupReferenceHeight = Height;
            // This check sits outside the try, so a failure here throws without writing a report.
            Pterodactyl78Require(Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f, "configured reference before yield");
            // Snapshots of every field the run reassigns. The finally block writes each one back.
            var oldLegacy = legacyJourney; var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail;
            var oldPath = original.SavePathOverride; var oldScreen = currentScreen; var oldCore = original.enabled; var oldApp = enabled; var oldGuard = isolatedPolicyInput;
            var oldDesktop = desktopInput != null && desktopInput.enabled;
            var es = EventSystem.current; var module = es != null ? es.GetComponent<StandaloneInputModule>() : null; var raycaster = canvas.GetComponent<GraphicRaycaster>();
            // A missing component is recorded as disabled. Restoration and its checks skip null
            // components.
            var oldEvent = es != null && es.enabled; var oldModule = module != null && module.enabled; var oldRay = raycaster != null && raycaster.enabled; var oldSelection = es != null ? es.currentSelectedGameObject : null;
            // Declared outside the try so the finally block can dispose whatever was created
            // before a failure. Null means not yet created.
            GameObject holder = null, preview = null; PortGame fixture = null; PortLegacyJourney legacy = null; PortFieldJournal journal = null; PortFieldTrail trail = null; PortQaFrameCapture captures = null;
            // Only events from the ally with id "crow" are counted. A fire event is counted as a
            // ranged signal, and the checks require that count to stay zero.
            Action<PortAlly, PortProjectile> fireObserver = (a, p) => { if (a != null && a.id == "crow") { proof.rangedSignals++; } };
            // Stores the coordinates of the most recent crow contact, which later checks compare
            // with the target position.
            Action<PortAlly, float, float> contactObserver = (a, x, y) => { if (a != null && a.id == "crow") { proof.contactEventSignals++; proof.lastContactX = x; proof.lastContactY = y; } };
            // CombatTick is non-public, so it is fetched by reflection. Combat then advances only
            // through explicit calls while the fixture stays disabled. A null result fails the
            // baseline check.
            var tick = typeof(PortGame).GetMethod("CombatTick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var end = new WaitForEndOfFrame();
            try
            {
                // Baseline: Welcome screen, no overlay, nothing selected, time scale 1. The event
                // system, the raycaster and the reflected tick must all exist.
                Pterodactyl78Require(oldScreen == "welcome" && overlay == null && oldSelection == null && es != null && raycaster != null && Mathf.Approximately(Time.timeScale, 1f) && tick != null, "clean Welcome/input/Core baseline");
                // Turning off the original game and the app stops their own updates while the
                // fixture is used.
                isolatedPolicyInput = true; original.enabled = false; enabled = false;
                if (desktopInput != null) { desktopInput.enabled = false; }
                if (module != null) { module.enabled = false; }
                es.enabled = false; raycaster.enabled = false;
                // The fixture is disabled straight after AddComponent so it never updates by
                // itself.
                holder = new GameObject("Isolated Pterodactyl78 QA"); fixture = holder.AddComponent<PortGame>(); fixture.enabled = false;
                // A GUID-named save path inside the output directory keeps the fixture from
                // writing over the original game's save file.
                fixture.SavePathOverride = Path.Combine(directory, "pterodactyl78-" + Guid.NewGuid().ToString("N") + ".json");
                Pterodactyl78Require(fixture.StartJourney(), "isolated Journey start");
                // The services are rebuilt against the fixture and loaded. The legacy journey is
                // set both on the app and on the fixture, and restoration checks both places.
                game = fixture; legacy = legacyJourney = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy; legacy.Load();
                journal = fieldJournal = new PortFieldJournal(fixture); journal.Load(); excavation = new PortExcavation(fixture); excavation.Load();
                trail = fieldTrail = new PortFieldTrail(fixture, excavation); trail.Load();
                // These subscriptions are removed in the finally block before the holder is
                // destroyed.
                fixture.CombatEvent += HandleCombatEvent; fixture.AllyFired += fireObserver; fixture.AllyContact += contactObserver;
                proof.mapping = PortRosterAnimationFrames.AllyKey("crow") == "creature-pterodactyl";
                // The &= means one boss number from 1 to 25 that maps to the pterodactyl key is
                // enough to fail the crow-only check.
                for (var number = 1; number <= 25; number++) { proof.mapping &= PortRosterAnimationFrames.BossKey(number) != "creature-pterodactyl"; }
                // Yielding one frame lets the screen and reference size settle before they are
                // read.
                Pterodactyl78Require(proof.mapping, "crow-only identity"); yield return null;
                Canvas.ForceUpdateCanvases(); proof.width = Screen.width; proof.height = Screen.height; proof.referenceWidth = Width; proof.referenceHeight = Height;
                // The reference size must be 1600x900 within one unit. The real screen may be
                // either 1600x900 or 1280x720.
                proof.referenceLayoutReady = Mathf.Abs(Width-1600f) < 1f && Mathf.Abs(Height-900f) < 1f && ((proof.width == 1600 && proof.height == 900) || (proof.width == 1280 && proof.height == 720));
                Pterodactyl78Require(proof.referenceLayoutReady, "settled native reference");
                ShowScreen("skillTree"); yield return end;
                // A 560-wide panel centred horizontally: with Width 1600, x = 800 - 280 = 520.
                var panel = PortWidgets.Rect(screenRoot, "Pterodactyl78 twenty-pose QA", Width/2f-280f, 120f, 560f, 610f); preview = panel.gameObject;
                PortWidgets.Shape(panel, "QA backdrop", 0f, 0f, 560f, 610f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 2f);
                var title = PortWidgets.Text(panel, "QA pose title", "", 16f, 12f, 528f, 70f, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true); PortWidgets.Text(panel, "Original label", "ORIGINAL", 20f, 76f, 200f, 25f, 14, Color.white, TextAnchor.MiddleCenter, false); PortWidgets.Text(panel, "Mirrored label", "MIRRORED", 340f, 76f, 200f, 25f, 14, Color.white, TextAnchor.MiddleCenter, false);
                // Both image rects start at size 1 and are resized for each pose. Their raycast
                // targets are off so the previews catch no input.
                var rect = PortWidgets.Rect(panel, "Pterodactyl78 pose", 0f, 0f, 1f, 1f); var picture = rect.gameObject.AddComponent<RawImage>(); picture.raycastTarget = false;
                var mirrorRect = PortWidgets.Rect(panel, "Pterodactyl78 mirrored pose", 0f, 0f, 1f, 1f); var mirrorPicture = mirrorRect.gameObject.AddComponent<RawImage>(); mirrorPicture.raycastTarget = false;
                // Two batches of ten poses give twenty poses. Each batch gets its own capture
                // object sized for ten files.
                for (var batch = 0; batch < 2; batch++)
                {
                    captures = new PortQaFrameCapture(directory, 10, 30f);
                    for (var i = batch * 10; i < batch * 10 + 10; i++)
                    {
                        // Four columns per row, so indices 0 to 19 cover rows 0 to 4. Example: i =
                        // 7 gives row 1, column 3, the pose that sets lastWalkMirrorChecked.
                        var row = i / 4; var column = i % 4; PortDinoFrames.Frame frame;
                        Pterodactyl78Require(PortRosterAnimationFrames.TryFrame("creature-pterodactyl", row, column, out frame), $"sheet/metadata pose {i}");
                        // The foot pivot must lie inside the unit square on both axes.
                        Pterodactyl78Require(frame.footPivot.x >= 0f && frame.footPivot.x <= 1f && frame.footPivot.y >= 0f && frame.footPivot.y <= 1f, "body anchor");
                        title.text = $"Pterodactyl · {(row == 0 ? "Idle" : row == 1 ? "Wing / flight" : row == 2 ? "Attack" : row == 3 ? "Hit preview" : "Defeat preview")} · {column}";
                        // The original pose is placed from the anchor point (120, 490) unflipped.
                        // TopLeft's y is negated when written to anchoredPosition.
                        var size = frame.Size(140f); var position = frame.TopLeft(new Vector2(120f, 490f), size, false); rect.anchoredPosition = new Vector2(position.x, -position.y); rect.sizeDelta = size; picture.texture = frame.texture; picture.uvRect = frame.uv;
                        // The mirrored copy uses anchor point (440, 490) with the flip flag set,
                        // the same size and texture, and the flipped UV.
                        var mirrored = frame.Uv(true); var mirrorPosition = frame.TopLeft(new Vector2(440f, 490f), size, true); mirrorRect.anchoredPosition = new Vector2(mirrorPosition.x, -mirrorPosition.y); mirrorRect.sizeDelta = size; mirrorPicture.texture = frame.texture; mirrorPicture.uvRect = mirrored;
                        // Waiting for end of frame lets both images render before they are checked
                        // and captured.
                        yield return end;
                        // A mirrored UV must start at the original xMax and have a negative width
                        // of the same size. Example: x 0.25, width 0.25 becomes x 0.5, width
                        // -0.25.
                        Pterodactyl78Require(picture.texture == frame.texture && picture.uvRect == frame.uv && mirrorPicture.texture == frame.texture && mirrorPicture.uvRect == mirrored && mirrored.width < 0f && Mathf.Abs(mirrored.x - frame.uv.xMax) < 0.0001f && Mathf.Abs(mirrored.width + frame.uv.width) < 0.0001f && frame.uv.xMin >= 0f && frame.uv.xMax <= 1f && frame.uv.yMin >= 0f && frame.uv.yMax <= 1f && size.x > 0f && size.y > 0f, "native original/mirror UV/size");
                        // The capture is queued rather than written at once. A rejected request
                        // fails with the capture object's error text.
                        var file = $"pterodactyl78-pose-row{row}-col{column}.png"; Pterodactyl78Require(captures.Capture(Path.Combine(directory, file)), "async pose: " + captures.Error);
                        proof.mirrorChecks++; proof.poses.Add(file); if (row == 1 && column == 3) { proof.lastWalkMirrorChecked = true; } frame = default(PortDinoFrames.Frame);
                    }
                    // Flush is yielded until the queued writes finish. The counters add up across
                    // both batches, and an error is stored before the check so the report shows
                    // it.
                    yield return captures.Flush(); proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written; if (!captures.Succeeded) { proof.captureError = captures.Error; }
                    // The capture object is set to null after disposal so the finally block does
                    // not dispose it again.
                    Pterodactyl78Require(captures.Succeeded && captures.Requested == 10 && captures.Written == 10, "pose batch drainage"); captures.Dispose(); captures = null;
                }
                proof.authoredPngs = proof.poses.Count; Destroy(preview); preview = null; yield return end;
                // Large token and point balances remove currency as a reason for the purchase to
                // fail. The purchase counts only if the crow's level rises above zero.
                var state = fixture.State; state.bossTokens = 1000d; state.prestigePoints = 1000d; proof.purchased = fixture.BuyAlly("crow") && fixture.Level("crow") > 0; Pterodactyl78Require(proof.purchased, "native crow purchase");
                // If combat first offers a buff choice, the first option is taken and the modal
                // closed so combat can begin.
                RequestCombat(); if (state.pendingCombatChoice) { fixture.ChooseCombatBuff(state.buffChoiceIds[0]); CloseModal(); }
                // Two frames let the combat screen build before positions are set.
                Pterodactyl78Require(state.inCombat, "native combat start"); ShowScreen("combat"); yield return end; yield return end; Wave29Guard(state);
                // If several allies have the id "crow", the last one is kept.
                PortAlly ally = null; foreach (var owned in state.allies) { if (owned.id == "crow") { ally = owned; } }
                proof.nativeFlying = ally != null && ally.special == "flying" && PortCatalog.Find("crow").special == "flying";
                Pterodactyl78Require(proof.nativeFlying, "purchased native flying actor");
                // Setting the player's target to its own position keeps it still until the
                // movement click.
                state.player.x = fixture.OriginalCanvasWidth * 0.15f; state.player.y = fixture.OriginalCanvasHeight * 0.7f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                ally.x = fixture.OriginalCanvasWidth * 0.1f; ally.y = fixture.OriginalCanvasHeight * 0.3f;
                // A target at 94% of canvas width with zero speed and large health stays put and
                // survives the flight and the first contacts.
                var target = new PortEnemy { id = "qa-pterodactyl78-target", type = "zombie", health = 100000f, maxHealth = 100000f, speed = 0f, radius = 20f, x = fixture.OriginalCanvasWidth * 0.94f, y = ally.y, targetX = fixture.OriginalCanvasWidth * 0.94f + 1f, targetY = ally.y };
                state.enemies.Add(target);
                // The positions are saved before the click so movement can be measured afterwards.
                var playerX = state.player.x; var allyX = ally.x; Pterodactyl78Require(fixture.CanvasClick(state.player.x + 390f, state.player.y), "native player movement click");
                var walk = new Brachiosaurus76Trace { role = "ally", action = "flight", row = 1 }; proof.traces.Add(walk); var start = Time.unscaledTime;
                // Runs for at most 2.2 unscaled seconds and stops early once four columns have
                // been seen or the trace is interrupted. Each frame ticks once, renders, then
                // observes.
                while (Time.unscaledTime - start < 2.2f && walk.next < 4 && !walk.interrupted) { Brachiosaurus76Tick(fixture, tick, walk); yield return end; Pterodactyl78Observe(walk, ally, null, directory); }
                // Moving more than one unit counts as movement.
                proof.playerMoved = Mathf.Abs(state.player.x - playerX) > 1f; proof.flightMoved = Mathf.Abs(ally.x - allyX) > 1f; walk.coreMoved = proof.flightMoved;
                // Pinning the player's target stops further player movement during the attack
                // phase.
                state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // The attack trace watches row 2. Its capture object is sized for the two
                // first-attempt files, columns 0 and 3.
                var attack = new Brachiosaurus76Trace { role = "ally", action = "attack-evidence", row = 2 }; proof.traces.Add(attack); captures = new PortQaFrameCapture(directory, 2, 30f);
                // Placing the target 30 units to the right of the crow puts it within contact
                // range.
                target.x = ally.x + 30f; target.y = ally.y; target.targetX = target.x + 1f; target.targetY = target.y;
                var contactX = target.x; var contactY = target.y; proof.contactTargetUnchanged = true;
                // Runs one combat tick. A native contact counts only when the target's health
                // drops and the attack timer rises to 0.3 within 0.001. Every call also checks
                // that the target stayed in place.
                Action<Brachiosaurus76Trace> contactTick = trace =>
                {
                    var before = target.health;
                    var timerBefore = ally.attackTimer;
                    Brachiosaurus76Tick(fixture, tick, trace);
                    proof.contactTargetUnchanged &= target.x == contactX && target.y == contactY && target.targetX == contactX + 1f && target.targetY == contactY;
                    if (target.health < before && ally.attackTimer > timerBefore + 0.001f && Mathf.Abs(ally.attackTimer-0.3f) < 0.001f) { proof.nativeContactCount++; }
                };
                proof.contactHpBefore = target.health; proof.contactTimerBefore = ally.attackTimer;
                // The first contact is measured across one tick, before the frame renders.
                contactTick(attack); yield return end; proof.contactHpAfter = target.health; proof.contactTimerAfter = ally.attackTimer;
                proof.contactHpDrop = proof.contactHpAfter < proof.contactHpBefore;
                proof.contactTimerReset = proof.contactTimerAfter > proof.contactTimerBefore + 0.001f && Mathf.Abs(proof.contactTimerAfter - 0.3f) < 0.001f;
                proof.noProjectile = state.projectiles.Count == 0; proof.noRangedSignal = proof.rangedSignals == 0;
                // The sprite found near the ally must be drawn in attack row 2 with a foot error
                // of at most 8.
                proof.nativeAttackRow = Wave29BindRole("creature-pterodactyl", new Vector2(ally.x, ally.y), 32f, out var postContact, out var lostContact) && !lostContact && postContact.row == 2 && postContact.footError <= 8f;
                Pterodactyl78Require(proof.contactHpDrop && proof.contactTimerReset && proof.noProjectile && proof.noRangedSignal && proof.nativeAttackRow, "native flying melee HP/timer/rendered row");
                // Observing after the first contact starts the attack trace at column 0 and may
                // queue its first capture.
                Pterodactyl78Observe(attack, ally, captures, directory); start = Time.unscaledTime;
                // Runs until the attack trace has shown all four columns and returned, for at most
                // 0.65 seconds, or until it is interrupted.
                while (Time.unscaledTime - start < 0.65f && (!attack.returned || attack.next < 4) && !attack.interrupted)
                {
                    contactTick(attack); yield return end;
                    // A second contact inside this window fails: the first attack animation must
                    // finish rendering before the next hit.
                    Pterodactyl78Require(proof.nativeContactCount == 1, "first recovery must render before second native contact");
                    Pterodactyl78Observe(attack, ally, captures, directory);
                }
                proof.firstCycleReturnedBeforeRepeat = attack.returned && proof.nativeContactCount == 1; Pterodactyl78Require(proof.firstCycleReturnedBeforeRepeat, "first complete visual returned before repeat");
                // Both the flight trace and the attack trace must pass Brachiosaurus76TracePassed.
                foreach (var trace in proof.traces) { trace.passed = Brachiosaurus76TracePassed(trace); Pterodactyl78Require(trace.passed, "complete native " + trace.action); }
                var eventHp = target.health; start = Time.unscaledTime;
                // A null trace ticks without observing, until a second contact or 0.7 seconds.
                while (Time.unscaledTime - start < 0.7f && proof.nativeContactCount < 2) { contactTick(null); yield return end; }
                proof.repeatContactObserved = proof.nativeContactCount >= 2 && target.health < eventHp;
                // Contact events must equal the contacts counted by contactTick, and the last
                // event must land on the target's current position.
                proof.contactEventsMatched = proof.contactEventSignals == proof.nativeContactCount && Mathf.Abs(proof.lastContactX-target.x) < 0.001f && Mathf.Abs(proof.lastContactY-target.y) < 0.001f;
                proof.eventAttackRow = target.health < eventHp && Wave29BindRole("creature-pterodactyl", new Vector2(ally.x, ally.y), 32f, out var eventBound, out var eventLost) && !eventLost && eventBound.row == 2 && eventBound.footError <= 8f;
                Pterodactyl78Require(proof.repeatContactObserved && proof.contactEventsMatched && proof.contactTargetUnchanged && proof.eventAttackRow && state.projectiles.Count == 0 && proof.rangedSignals == 0, "second actual contact on unchanged target");
                // The event capture is counted in eventPngs, apart from the queued counts. The two
                // queued attack captures are then flushed.
                BiomeCapture(Path.Combine(directory, "pterodactyl78-native-contact.png")); proof.eventPngs++; yield return captures.Flush();
                proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written; if (!captures.Succeeded) { proof.captureError = captures.Error; }
                Pterodactyl78Require(captures.Succeeded && captures.Requested == 2 && captures.Written == 2, "contact endpoint drainage"); captures.Dispose(); captures = null;
                // Cutting the target's health to 1 makes the next contact lethal.
                target.x = ally.x + 30f; target.y = ally.y; target.targetX = target.x + 1f; target.targetY = target.y; target.health = target.maxHealth = 1f;
                // A decoy 60 units to the left with large health tests that the lethal hit goes
                // right to the target and not to the decoy.
                var decoy = new PortEnemy { id = "qa-pterodactyl78-left-decoy", type = "zombie", health = 100000f, maxHealth = 100000f, speed = 0f, radius = 20f, x = ally.x - 60f, y = ally.y, targetX = ally.x - 59f, targetY = ally.y };
                // Counters are sampled before the lethal phase so only its own events and cues are
                // counted.
                state.enemies.Add(decoy); proof.lethalAllyX = ally.x; proof.lethalTargetX = target.x; var beforeContact = proof.contactEventSignals; var beforeCue = combatView.RosterAllyAttackSignals;
                // Ticks until one new contact event arrives or 0.7 seconds pass.
                start = Time.unscaledTime; while (Time.unscaledTime - start < 0.7f && proof.contactEventSignals == beforeContact) { Brachiosaurus76Tick(fixture, tick, null); yield return end; }
                proof.lethalEventDelta = proof.contactEventSignals - beforeContact; proof.lethalCueDelta = combatView.RosterAllyAttackSignals - beforeCue;
                // The dead target must be removed from the enemy list. The decoy must still be
                // alive and left of the ally.
                proof.lethalRemoved = target.health <= 0f && !state.enemies.Contains(target); proof.lethalDecoySurvived = state.enemies.Contains(decoy) && decoy.health > 0f && decoy.x < ally.x;
                proof.lethalSavedRight = Mathf.Abs(proof.lastContactX-proof.lethalTargetX) < 0.001f && Mathf.Abs(proof.lastContactY-target.y) < 0.001f && proof.lastContactX > proof.lethalAllyX;
                // The rendered attack frame's uvRect must match the unflipped UV for its column,
                // so the crow faces right toward the target.
                proof.lethalFacingRight = Wave29BindRole("creature-pterodactyl", new Vector2(ally.x, ally.y), 32f, out var lethalBound, out var lethalLost) && !lethalLost && lethalBound.row == 2 && lethalBound.footError <= 8f && PortRosterAnimationFrames.TryFrame("creature-pterodactyl", 2, lethalBound.column, out var lethalFrame) && RosterTemporalRectNear(lethalBound.image.uvRect, lethalFrame.uv);
                Pterodactyl78Require(proof.lethalEventDelta == 1 && proof.lethalCueDelta == 1 && proof.lethalRemoved && proof.lethalDecoySurvived && proof.lethalSavedRight && proof.lethalFacingRight && proof.rangedSignals == 0 && state.projectiles.Count == 0, "one native lethal right contact/cue with live left decoy");
                BiomeCapture(Path.Combine(directory, "pterodactyl78-lethal-direction.png")); proof.eventPngs++;
                // 20 pose PNGs plus 2 attack captures give 22 queued files; 2 event captures bring
                // the total to 24.
                Pterodactyl78Require(proof.playerMoved && proof.flightMoved && proof.authoredPngs == 20 && proof.mirrorChecks == 20 && proof.lastWalkMirrorChecked && proof.asyncRequested == 22 && proof.asyncWritten == 22 && proof.eventPngs == 2, "bounded flight and 24 PNG contract");
                // The outcome becomes passed only in the finally block, and only if restoration
                // also succeeded.
                proof.outcome = "passed-pending-restoration";
            }
            finally
            {
                // Disposes only the objects that were created, and unsubscribes before the holder
                // is destroyed.
                if (preview != null) { Destroy(preview); } if (captures != null) { captures.Dispose(); } if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; fixture.AllyFired -= fireObserver; fixture.AllyContact -= contactObserver; } if (trail != null) { trail.Dispose(); } if (journal != null) { journal.Dispose(); } if (legacy != null) { legacy.Dispose(); }
                // Destroying the holder also removes the fixture component on it.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail; if (holder != null) { Destroy(holder); }
                original.enabled = oldCore; enabled = oldApp; isolatedPolicyInput = oldGuard; if (desktopInput != null) { desktopInput.enabled = oldDesktop; } if (module != null) { module.enabled = oldModule; } if (es != null) { es.enabled = oldEvent; } if (raycaster != null) { raycaster.enabled = oldRay; }
                // Restoration is checked by reference equality, the original save path, the screen
                // and overlay, every input flag, and the event system's selection.
                CloseModal(); ShowScreen(oldScreen); proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState) && original.SavePathOverride == oldPath; proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail); proof.screenRestored = currentScreen == oldScreen && overlay == null; proof.inputRestored = isolatedPolicyInput == oldGuard && (desktopInput == null || desktopInput.enabled == oldDesktop) && (es == null || es.enabled == oldEvent) && (module == null || module.enabled == oldModule) && (raycaster == null || raycaster.enabled == oldRay) && (es == null || es.currentSelectedGameObject == oldSelection); proof.enabledRestored = original.enabled == oldCore && enabled == oldApp; proof.restored = proof.stateRestored && proof.servicesRestored && proof.screenRestored && proof.inputRestored && proof.enabledRestored;
                // This runs even when the try block throws, so a report is always written. Without
                // the pending marker, the outcome is failed.
                proof.outcome = proof.restored && proof.outcome == "passed-pending-restoration" ? "passed" : "failed"; File.WriteAllText(reportPath, JsonUtility.ToJson(proof, true)); Debug.Log("PORT_PTERODACTYL78_RESTORED: " + proof.restored);
            }
            // Throwing here, after the report is written, leaves the failure recorded on disk.
            Pterodactyl78Require(proof.outcome == "passed", "focused proof/restoration"); Debug.Log("PORT_PTERODACTYL78_OK: 20 native mirrored previews and two complete native flying traces.");
        }

        /// <summary>
        /// Turns a false condition into an InvalidOperationException whose message starts with the
        /// failure prefix.
        /// </summary>
        private static void Pterodactyl78Require(bool okay, string reason) { if (!okay) { throw new InvalidOperationException("PORT_PTERODACTYL78_FAILED: " + reason); } }
        /// <summary>
        /// The | operator evaluates both operands; a failed bind or a lost sprite marks the trace
        /// ambiguous. Flight columns must follow the clock floor((now + phase) * 10) % 4; with a
        /// sum of 1.23 this gives 12 % 4 = 0. A row change partway through interrupts the trace.
        /// Returning to row 0 or 1 after four attack columns sets returned. A gap over 80 ms
        /// between frames partway through also interrupts. Repeated columns are ignored, a sequence
        /// starts only at column 0, and each later column must be next in order. Columns 0 and 3 of
        /// the first attack start are captured.
        /// </summary>
        private void Pterodactyl78Observe(Brachiosaurus76Trace trace, PortAlly ally, PortQaFrameCapture captures, string directory)
        { if (!Wave29BindRole("creature-pterodactyl", new Vector2(ally.x, ally.y), 32f, out var binding, out var lost) | lost) { trace.ambiguous = true; return; } trace.maxFootError = Mathf.Max(trace.maxFootError, binding.footError); var column = binding.column; var now = Time.unscaledTime; var gap = trace.previousAt > 0f ? (now-trace.previousAt)*1000f : 0f; trace.previousAt = now; if (trace.row == 1 && binding.row == 1 && column != Mathf.FloorToInt((now + PortDinoFrames.Phase("crow"))*10f)%4) { trace.clockMatches = false; } if (binding.row != trace.row) { if (trace.next > 0 && trace.next < 4) { trace.interrupted = true; } if (trace.row == 2 && trace.next == 4 && (binding.row == 0 || binding.row == 1)) { trace.returned = true; } return; } if (trace.next > 0 && trace.next < 4) { trace.maxInnerGapMs = Mathf.Max(trace.maxInnerGapMs, gap); if (gap>80f) { trace.interrupted = true; return; } } if (trace.interrupted || trace.next == 4 || column == trace.next - 1 || (trace.next == 0 && column != 0)) { return; } if (column == 0 && trace.next == 0) {trace.starts++;} else if (column != trace.next) { trace.interrupted = true; return; } trace.columns.Add(column); trace.next++; if (captures != null && trace.row==2 && trace.starts==1 && (column==0 || column==3))
            { var name = "pterodactyl78-ally-attack-attempt1-"+column+".png"; var accepted = captures.Capture(Path.Combine(directory, name)); if (column==0) { trace.zeroFile=name; trace.zeroCaptured=accepted; } else { trace.threeFile=name; trace.threeCaptured=accepted; } } }

        /// <summary>
        /// Does nothing unless the replay-only flag is on the command line.
        /// </summary>
        private void InitializeResultReplay165Isolation()
        {
            var arguments = Environment.GetCommandLineArgs();
            if (!arguments.Contains("-portResultReplay165Only"))
            {
                return;
            }
            var directoryOption = Array.IndexOf(arguments, "-portSmoke");
            // Requires a player build, a value after -portSmoke, and exactly one argument that
            // starts with "-port" and ends with "Only".
            if (UnityEngine.Application.isEditor || directoryOption < 0 || directoryOption + 1 >= arguments.Length || arguments.Count(argument => argument.StartsWith("-port", StringComparison.Ordinal) && argument.EndsWith("Only", StringComparison.Ordinal)) != 1)
            {
                throw new InvalidOperationException("Replay165 needs one native own scope/output.");
            }
            var directory = Path.GetFullPath(arguments[directoryOption + 1]);
            // The trailing separator stops a sibling such as "LogsOld" from passing the prefix
            // test against "Logs".
            var ownLogsRoot = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The path comparison ignores case. The directory must not exist yet or must be empty.
            if (!directory.StartsWith(ownLogsRoot, StringComparison.OrdinalIgnoreCase) || (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()))
            {
                throw new InvalidOperationException("Replay165 needs a new empty own Logs directory.");
            }
            Directory.CreateDirectory(directory);
            resultOutput165 = directory;
            // A GUID-named startup profile path, set as the game's save path, sends its writes
            // into the new directory.
            resultStartup165 = Path.Combine(directory, "result165-startup-" + Guid.NewGuid().ToString("N") + ".profile.json");
            game.SavePathOverride = resultStartup165;
        }
    }
}
