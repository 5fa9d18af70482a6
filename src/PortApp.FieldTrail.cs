/*
 * Adds the field-trail feature's interface to the app and a smoke test for it. The visible parts
 * are an opt-in panel on the expedition screen, a hunt note on the combat screen, and a note with
 * highlighted tiles on the excavation board. All of them read the shared `game`, `excavation` and
 * `fieldTrail` fields, and both blocked states route their retry through `RetryFieldTrail105`. The
 * smoke coroutine swaps those shared fields for an isolated fixture game with its own save file.
 * It then drives the real UI through opt-in, canvas movement, abort, boss victory, reload and a
 * standard expedition, records each outcome in a proof object, and restores the fields in
 * `finally` before writing the proof as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Because this is an iterator, the hub check below runs on the first `MoveNext`, not when
        /// the method is called, and any exception surfaces from the coroutine runner.
        /// </summary>
        IEnumerator RunFieldTrailSmoke(string directory)
        {
            if (game.State.inCombat) throw new InvalidOperationException("PORT_FIELD_TRAIL_SMOKE_FAILED: run from hub.");
            // Captures every shared field and enabled flag the test replaces, so the `finally`
            // block can put them back however the run ends.
            var proof = new FieldTrailProof(); var original = game; var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail; var oldEnabled = original.enabled; var inputEnabled = desktopInput != null && desktopInput.enabled;
            GameObject holder = null; PortFieldJournal fixtureJournal = null; PortFieldTrail fixtureTrail = null;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Reflection reaches non-public `PortGame` methods so the test can advance combat
            // frames, force a boss and apply damage directly.
            var tick = typeof(PortGame).GetMethod("CombatTick", flags); var spawnBoss = typeof(PortGame).GetMethod("SpawnBoss", flags); var damage = typeof(PortGame).GetMethod("DamageEnemy", flags);
            var end = new WaitForEndOfFrame();
            try
            {
                // Disabling the live game and desktop input keeps them from advancing or reacting
                // while the fixture is driven by hand.
                original.enabled = false; if (desktopInput != null) desktopInput.enabled = false;
                // The fixture component is disabled so Unity never runs its own update loop, and
                // the GUID-named save path keeps each run's file separate from real saves and from
                // other runs.
                holder = new GameObject("Isolated field trail QA"); var fixture = holder.AddComponent<PortGame>(); fixture.enabled = false; fixture.SavePathOverride = Path.Combine(directory, "fieldtrail-fixture-" + Guid.NewGuid().ToString("N") + ".json"); fixture.StartJourney(); game = fixture;
                // The journal, excavation and trail are rebuilt over the fixture and loaded from
                // its save; the trail is given this excavation, and the `CombatEvent` subscription
                // is undone in `finally`.
                fieldJournal = fixtureJournal = new PortFieldJournal(fixture); fieldJournal.Load(); excavation = new PortExcavation(fixture); excavation.Load(); fieldTrail = fixtureTrail = new PortFieldTrail(fixture, excavation); fieldTrail.Load(); fixture.CombatEvent += HandleCombatEvent;
                // An excavation is begun before trails are toggled, since the option panel only
                // offers trails while a dig is active. `defaultOff` is read before the toggle
                // button is pressed and `nativeToggle` after it, so together they prove the opt-in
                // starts off and that the UI button changes it.
                ShowScreen("skillTree"); ShowExcavation(); yield return new WaitForSecondsRealtime(0.25f); yield return end; SmokeButton("Begin excavation"); yield return end; CloseModal(); proof.defaultOff = !fieldTrail.OptIn; ShowExpeditions(); yield return new WaitForSecondsRealtime(0.25f); yield return end; SmokeButton("Toggle field trails"); yield return new WaitForSecondsRealtime(0.25f); yield return end; proof.nativeToggle = fieldTrail.OptIn;
                // A pending buff choice would hold combat back, so the first offered buff is taken
                // to get into the hunt.
                SmokeButton("Choose expedition stampede"); yield return CaptureSmoke(directory, "fieldtrail-option.png"); SmokeButton("Launch expedition"); if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); } yield return end; yield return end;
                // Sixteen ticks of 0.1 s give the trail 1.6 s of simulated time to show its
                // marker.
                for (var i = 0; i < 16; i++) fieldTrail.Tick(0.1f); if (fieldTrail.RenderState.phase != PortFieldTrailPhase.Visible) throw new Exception("PORT_FIELD_TRAIL_SMOKE_FAILED: no marker."); yield return new WaitForSecondsRealtime(0.3f); yield return end; BiomeCapture(Path.Combine(directory, "fieldtrail-marker.png"));
                // The long invincibility timer keeps the player alive during the walk, and the
                // stored charge count is used later to measure how many movement charges the click
                // spent.
                var marker = fieldTrail.RenderState; var initial = new Vector2(fixture.State.player.x, fixture.State.player.y); var charges = fixture.State.movementClicks; fixture.State.invincibleTimer = 100f;
                // Converts the marker from original canvas coordinates into the combat view's
                // rect. For example, x 400 on an 800-wide original lands at half the rect width,
                // and y is negated because the marker's y grows downward while the rect's grows
                // upward. The click then goes through a real raycast, and it must be handled by
                // the combat view itself.
                var canvasRect = (RectTransform)combatView.transform; var screen = RectTransformUtility.WorldToScreenPoint(null, canvasRect.TransformPoint(new Vector3(marker.x / fixture.OriginalCanvasWidth * canvasRect.rect.width, -marker.y / fixture.OriginalCanvasHeight * canvasRect.rect.height))); var pointer = new PointerEventData(EventSystem.current) { position = screen, button = PointerEventData.InputButton.Left }; var hits = new List<RaycastResult>(); EventSystem.current.RaycastAll(pointer, hits); if (hits.Count == 0 || ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, pointer, ExecuteEvents.pointerClickHandler) != combatView.gameObject) throw new Exception("PORT_FIELD_TRAIL_SMOKE_FAILED: native movement raycast.");
                // Runs at most 120 frames of 16 ms (about 1.9 s), advancing combat before the
                // trail each frame and stopping as soon as the trail is secured.
                for (var i = 0; i < 120 && fieldTrail.RenderState.phase != PortFieldTrailPhase.Secured; i++) { tick.Invoke(fixture, new object[] { 0.016f }); fieldTrail.Tick(0.016f); yield return end; }
                // Movement counts as native only if exactly one charge was spent, the player moved
                // at least 48 pixels and the trail is secured. Securing alone must not yet store a
                // hint.
                proof.movementChargesSpent = charges - fixture.State.movementClicks; proof.travelPixels = Vector2.Distance(initial, new Vector2(fixture.State.player.x, fixture.State.player.y)); proof.nativeMovement = proof.movementChargesSpent == 1 && proof.travelPixels >= 48f && fieldTrail.RenderState.phase == PortFieldTrailPhase.Secured; proof.candidateNotSaved = !fieldTrail.HasHint;
                yield return end; BiomeCapture(Path.Combine(directory, "fieldtrail-secured.png")); proof.peakDrawCommands = combatView.PeakFieldTrailDrawCommands;
                // Leaving combat without a win and reloading the trail from storage must leave no
                // hint, which shows that an abort discards the secured trail.
                fixture.ExitCombat(); ShowScreen("skillTree"); fieldTrail.Load(); proof.abortNoHint = !fieldTrail.HasHint; ShowExcavation(); yield return CaptureSmoke(directory, "fieldtrail-after-abort.png"); CloseModal();
                RequestCombat(); if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); } yield return end; yield return end;
                for (var i = 0; i < 16; i++) fieldTrail.Tick(0.1f); marker = fieldTrail.RenderState; if (!fixture.CanvasClick(marker.x, marker.y)) throw new Exception("PORT_FIELD_TRAIL_SMOKE_FAILED: second native move."); fixture.State.invincibleTimer = 100f;
                for (var i = 0; i < 120 && fieldTrail.RenderState.phase != PortFieldTrailPhase.Secured; i++) { tick.Invoke(fixture, new object[] { 0.016f }); fieldTrail.Tick(0.016f); yield return end; }
                // `Last` picks the boss just spawned; setting it to 1 HP and applying 10 damage
                // ends the hunt in a victory, which is what turns the secured trail into a hint.
                if (fieldTrail.HasHint || fieldTrail.RenderState.phase != PortFieldTrailPhase.Secured) throw new Exception("PORT_FIELD_TRAIL_SMOKE_FAILED: candidate stage."); spawnBoss.Invoke(fixture, null); var boss = fixture.State.enemies.Last(e => e.isBoss); boss.health = boss.maxHealth = 1f; damage.Invoke(fixture, new object[] { boss, 10f, boss.x, boss.y, false }); yield return end; yield return end;
                proof.victoryHint = fieldTrail.HasHint; proof.hintRow = fieldTrail.HintRow; proof.boardId = fieldTrail.HintBoardId; proof.receipt = fieldTrail.HintReceipt; yield return new WaitForSecondsRealtime(4.15f);
                // After both stores are reloaded from disk, the hint must still name the same
                // board id and receipt captured on victory.
                CloseModal(); ShowScreen("skillTree"); excavation.Load(); fieldTrail.Load(); proof.reloadSameBoard = fieldTrail.HasHint && fieldTrail.HintBoardId == proof.boardId && fieldTrail.HintReceipt == proof.receipt; ShowExcavation(); yield return end;
                // A normalized position of 0 scrolls the dossier to its bottom before the capture;
                // `First` throws if no scroll rect has that name.
                overlay.GetComponentsInChildren<ScrollRect>(true).First(s => s.name == "Excavation dossier scroll").verticalNormalizedPosition = 0f; yield return end; yield return end; BiomeCapture(Path.Combine(directory, "fieldtrail-dig-hint.png"));
                // With five tiles per row, hint row r covers indices r*5 to r*5+4 (row 1 → 5..9),
                // and each of them must carry the 2-pixel highlight border.
                proof.rowBorders = Enumerable.Range(proof.hintRow * 5, 5).All(i => digTiles[i].button.GetComponent<PortShape>().borderWidth == 2f);
                // On the standard expedition `AddFieldTrailHud` returns before building the HUD,
                // so both no visible marker and a null HUD are expected.
                CloseModal(); fixture.SetExpedition("standard"); RequestCombat(); if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); } for (var i = 0; i < 20; i++) fieldTrail.Tick(0.1f); proof.standardNoMarker = fieldTrail.RenderState.phase != PortFieldTrailPhase.Visible && fieldTrailHud == null; fixture.ExitCombat(); ShowScreen("skillTree");
                // Fails unless every check passed and the combat view never needed more than 32
                // draw commands for the trail in one frame.
                if (!proof.defaultOff || !proof.nativeToggle || !proof.nativeMovement || !proof.candidateNotSaved || !proof.abortNoHint || !proof.victoryHint || !proof.reloadSameBoard || !proof.rowBorders || !proof.standardNoMarker || proof.peakDrawCommands > 32) throw new Exception("PORT_FIELD_TRAIL_SMOKE_FAILED: incomplete native evidence.");
                Debug.Log("PORT_FIELD_TRAIL_SMOKE_OK: native opt-in/canvas movement, deferred victory clue, abort discard, board-bound reload, highlighted row, standard exclusion; boss HP was a fixture.");
            }
            finally
            {
                // Unsubscribes only when a fixture was installed, disposes the fixture's stores,
                // then restores the shared fields before `ShowScreen`, so the hub is redrawn from
                // the real game.
                if (game != original) game.CombatEvent -= HandleCombatEvent; CloseModal(); fixtureTrail?.Dispose(); fixtureJournal?.Dispose(); game = original; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail; if (holder != null) Destroy(holder); original.enabled = oldEnabled; if (desktopInput != null) desktopInput.enabled = inputEnabled; ShowScreen("skillTree");
                // The proof is written inside `finally`, so the JSON exists even when a check
                // threw.
                proof.restored = game == original && fieldTrail == oldTrail && excavation == oldDig;
                File.WriteAllText(Path.Combine(directory, "fieldtrail-visual-probe.json"), JsonUtility.ToJson(proof, true));
            }
        }

    /// <summary>
    /// Shared by the option button and the excavation retry button.
    /// </summary>
    void RetryFieldTrail105()
        {
            // A pending victory takes priority over a plain storage problem.
            var retried = fieldTrail.HasPendingVictory ? fieldTrail.RetryPendingVictory() : fieldTrail.RetryStorage();
            // Success reports either a saved note or a checked file depending on whether a hint
            // now exists; failure shows the trail's own status text.
            Notify(retried ? fieldTrail.HasHint ? "Feldnotiz gespeichert." : "Feldspurdatei geprüft." : fieldTrail.StatusText);
            // Redraws whichever screen holds the button that was pressed.
            if (modalId == "excavation") ShowExcavation();
            else ShowExpeditions();
        }

        void AddFieldTrailOption(RectTransform parent, float width, float y)
        {
            var panel = PortWidgets.Shape(parent, "Field trail option", 25, y, width - 50, 80, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12, PortWidgets.TealDark);
            PortWidgets.Text(panel.transform, "Field trail emblem", "🦴", 12, 15, 48, 48, 32, null, TextAnchor.MiddleCenter);
            PortWidgets.Text(panel.transform, "Field trail heading", "FELDSPUREN · KAMPF TRIFFT GRABUNG", 72, 7, width - 370, 23, 14, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            var pending = fieldTrail.HasPendingVictory;
            var storage = !string.IsNullOrEmpty(fieldTrail.StorageProblem);
            // Picks the explanation in priority order: storage or pending status, a locked
            // excavation, the noted row shown 1-based (`HintRow` 0 reads "Zeile 1"), an active
            // dig, and otherwise a prompt to start a dig.
            var body = pending || storage ? fieldTrail.StatusText : !excavation.CanMutateBoard ? "Grabungsdatei geschützt oder noch nicht abgeglichen. Im Lager unter Graben prüfen." : fieldTrail.HasHint ? "Fundort notiert: Zeile " + (fieldTrail.HintRow + 1) + " der laufenden Grabung." : excavation.State.active ? "Spur erreichen, Jagd gewinnen: ein Zeilenhinweis für dieses Grabungsfeld." : "Beginne erst eine Ausgrabung. Spuren gibt es in den drei zusätzlichen Jagdstilen.";
            PortWidgets.Text(panel.transform, "Field trail explanation", body + (pending || storage ? "" : "\nKeine freie Kachel; Abbruch und Niederlage verwerfen die Spur."), 72, 32, width - 370, 42, 13, PortWidgets.Muted);
            // The label follows the same priority, and the button is disabled during combat, a
            // pending buff choice or auto-combat so the setting never changes mid-hunt.
            PortWidgets.Button(panel.transform, "Toggle field trails", pending ? "ERNEUT SICHERN" : storage ? "DATEI PRÜFEN" : fieldTrail.OptIn ? "FELDSPUREN: AN" : "FELDSPUREN: AUS", width - 279, 20, 205, 40, () =>
            {
                // In a blocked state the button retries storage instead of toggling; a failed
                // `SetOptIn` leaves the screen unchanged and only notifies.
                if (pending || storage) { RetryFieldTrail105(); return; }
                if (fieldTrail.SetOptIn(!fieldTrail.OptIn)) ShowExpeditions();
                else Notify("Feldspur-Einstellung konnte nicht gespeichert werden.");
            }, fieldTrail.OptIn ? PortWidgets.AmberDark : PortWidgets.Teal, PortWidgets.TealDark).interactable = !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active;
        }

        void AddFieldTrailHud()
        {
            // Cleared first so the refresh method sees null whenever no HUD is built, that is,
            // when trails are off or the expedition is standard.
            fieldTrailHud = null;
            if (!fieldTrail.OptIn || game.ActiveExpedition.id == "standard") return;
            var panel = PortWidgets.Shape(screenRoot, "Field trail hunt note", 18, 254, 268, 106, new Color(.04f, .08f, .07f, .9f), new Color(.035f, .065f, .06f, .9f), 12, PortWidgets.AmberDark);
            PortWidgets.Text(panel.transform, "Field trail note heading", "FELDSPUR", 13, 8, 242, 24, 14, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            fieldTrailHud = PortWidgets.Text(panel.transform, "Field trail hunt status", "", 13, 35, 242, 63, 14, PortWidgets.Muted);
            RefreshFieldTrailHud();
        }

        void RefreshFieldTrailHud()
        {
            // The one-shot notice is tied to a specific trail instance, so swapping `fieldTrail`,
            // as the smoke test does, resets it.
            if (!ReferenceEquals(fieldTrail, pendingNoticeTrail105)) { pendingNoticeTrail105 = fieldTrail; pendingNoticeShown105 = false; }
            // Notifies once per pending-victory episode; clearing the flag when nothing is pending
            // lets a later episode notify again.
            if (fieldTrail != null && fieldTrail.HasPendingVictory)
            { if (!pendingNoticeShown105) { pendingNoticeShown105 = true; Notify("Feldspur gewonnen, noch nicht gespeichert. Unter Graben erneut sichern."); } }
            else pendingNoticeShown105 = false;
            // The notice logic above runs even when there is no HUD to update.
            if (fieldTrailHud == null || fieldTrail == null) return;
            switch (fieldTrail.RenderState.phase)
            {
                case PortFieldTrailPhase.Waiting: fieldTrailHud.text = "Brisato sucht die Spur …\nMit Bewegungsladung erreichen."; break;
                case PortFieldTrailPhase.Visible: fieldTrailHud.text = "Goldene Spur erreichen.\nKlicke auf freien Boden."; break;
                case PortFieldTrailPhase.Secured: fieldTrailHud.text = "Spur gesichert · Jagd gewinnen.\nAbbruch verliert diesen Hinweis."; break;
                case PortFieldTrailPhase.Claimed: fieldTrailHud.text = "Fundort notiert · Zeile " + (fieldTrail.HintRow + 1) + ".\nIn der Ausgrabung nachsehen."; break;
                case PortFieldTrailPhase.PendingVictory: fieldTrailHud.text = fieldTrail.StatusText; break;
                // Covers every phase not listed above, explaining why no trail is offered.
                default: fieldTrailHud.text = !excavation.CanMutateBoard ? "Grabungsdatei gesperrt.\nIm Lager unter Graben prüfen." : excavation.State.active ? "Für diese Fundstelle liegt keine\nneue Spur bereit." : "Erst im Hub eine Ausgrabung\nbeginnen, dann jagen."; break;
            }
        }

        void AddExcavationTrailNote(RectTransform parent, float width)
        {
            // A blocked note gets a taller panel (176 instead of 108) so the status text and the
            // retry button at y 118 fit.
            var blocked = fieldTrail.HasPendingVictory || !string.IsNullOrEmpty(fieldTrail.StorageProblem);
            var panel = PortWidgets.Shape(parent, "Field trail dig note", 18, 515, width - 36, blocked ? 176 : 108, new Color(.09f, .14f, .125f), new Color(.06f, .095f, .09f), 12, PortWidgets.AmberDark);
            PortWidgets.Text(panel.transform, "Field trail dig heading", "NYRAS FELDNOTIZ", 13, 8, width - 62, 23, 14, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            digTrailNote = PortWidgets.Text(panel.transform, "Field trail dig clue", "", 13, 36, width - 62, blocked ? 74 : 63, 14, PortWidgets.Muted);
            digTrailRetry105 = PortWidgets.Button(panel.transform, "Retry pending field trail", "ERNEUT SICHERN", 13, 118, 184, 48, RetryFieldTrail105, PortWidgets.Teal, PortWidgets.TealDark, 16);
            // Hidden until `RefreshExcavationTrailNote` decides whether a retry is needed.
            digTrailRetry105.gameObject.SetActive(false);
        }

        void RefreshExcavationTrailNote()
        {
            if (digTrailNote == null) return;
            var pending = fieldTrail.HasPendingVictory; var storage = !string.IsNullOrEmpty(fieldTrail.StorageProblem); var blocked = pending || storage;
            // The retry button appears only when blocked and uses the same combat lockout as the
            // option toggle.
            if (digTrailRetry105 != null) { digTrailRetry105.gameObject.SetActive(blocked); digTrailRetry105.interactable = !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active; }
            digTrailNote.fontSize = 16;
            // The heading shows the board as 5 × 4 and appends the 1-based hint row when one is
            // stored.
            if (digBoardTrailHeading != null) digBoardTrailHeading.text = "DIE FUNDSTELLE · 5 × 4" + (fieldTrail.HasHint ? " · SPUR: ZEILE " + (fieldTrail.HintRow + 1) : "");
            digTrailNote.text = pending || storage ? fieldTrail.StatusText : !excavation.CanMutateBoard ? "Grabungsdatei geschützt oder Abgleich ausstehend. Vorschauen vergeben keinen Feldhinweis." : fieldTrail.HasHint ? "Zeile " + (fieldTrail.HintRow + 1) + " von oben enthält noch mindestens einen verdeckten Fossilteil. Die genaue Kachel bleibt unbekannt." : "Beginne ein Feld und aktiviere Feldspuren unter Jagdstil. Erreiche eine Spur und gewinne die Jagd für einen Zeilenhinweis.";
            for (var i = 0; i < digTiles.Length; i++)
            {
                var button = digTiles[i]; if (button == null) continue;
                // Integer division by the five columns gives each tile's row; for example, tile 7
                // is in row 1.
                var shape = button.button.GetComponent<PortShape>(); var highlighted = fieldTrail.HasHint && i / 5 == fieldTrail.HintRow;
                // Non-highlighted tiles get their normal border back so an old highlight does not
                // linger once the hint is gone.
                shape.borderColor = highlighted ? PortWidgets.Amber : new Color(.43f, .48f, .35f, .8f); shape.borderWidth = highlighted ? 2 : 1; shape.SetVerticesDirty();
            }
        }
    }
}
