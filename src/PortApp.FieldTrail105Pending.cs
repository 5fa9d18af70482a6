/*
 * Runs a scripted UI scenario that tests a boss victory which cannot be saved to the Trail file
 * right away and is retried later. A read-only share lock holds the Trail save file open while a
 * boss is spawned and killed through reflected private PortGame methods. The scenario then checks
 * that the victory stays pending and that the Trail bytes, Board and Profile are unchanged, and
 * that the Chronicle gains exactly one receipt. After the lock is released, a single raycast click
 * on Retry must commit the hint for the secured row with no second reward. A Journal and Profile
 * checkpoint and a full reload must then round-trip everything. Every step records evidence into
 * the shared Trail105Proof and aborts through Trail105Require.
 */
using System;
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
        /// Coroutine that yields between UI steps so the layout and raycasts see the frame produced
        /// by the previous click, and takes the captures in a fixed order. It expects an existing
        /// Trail save file and a usable Board, and must run inside a MonoBehaviour coroutine.
        /// </summary>
        private System.Collections.IEnumerator FieldTrail105PendingScenario(string output, Trail105Proof p, PortGame fixture, PortLegacyJourney legacy, PortFieldJournal journal, PortExcavation dig, PortFieldTrail trail, PortQaFrameCapture batch, EventSystem es, GraphicRaycaster ray)
        {
            string path = p.profile + ".fieldtrail.json";
            string board = p.profile + ".excavation.json";
            // Precondition: refusal is only meaningful against an existing Trail save file and a
            // Board that is already usable for the Trail.
            Trail105Require(File.Exists(path) && dig.CanUseForTrail, "normal existing Trail primary and secured native Board before refusal");
            p.trailBeforeWin = ProgressionSha256(path);
            p.boardJsonBeforeWin = JsonUtility.ToJson(dig.State);
            string boardHashBeforeWin = ProgressionSha256(board);
            // Picks the row with the most unrevealed cells whose value is above zero, treating
            // each five consecutive indices as one row; ties go to the lower row. Example: rows 1
            // and 3 each with 3 such cells and row 0 with 2 gives row 1. If no such cell exists,
            // First throws.
            int row = dig.State.cells.Select((cell, index) => new { cell, index }).Where(v => v.cell > 0 && !dig.State.revealed[v.index]).GroupBy(v => v.index / 5).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            p.securedRow = row;
            // FileShare.Read lets only other readers open the file while this block runs, so a
            // Trail write made during the victory is refused. The checks below depend on that
            // refusal, and the lock ends at this block's closing brace before Retry.
            using (var busy = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
            // Both hooks are private instance methods found by name through reflection; a rename
            // yields null and the check below fails.
            MethodInfo spawn = typeof(PortGame).GetMethod("SpawnBoss", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo damage = typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
            Trail105Require(spawn != null && damage != null, "native boss hooks");
            spawn.Invoke(fixture, null);
            PortEnemy boss = fixture.State.enemies.Single(e => e.isBoss);
            // Damage of health plus one is enough to guarantee the kill in a single call.
            damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
            Trail105Require(legacy.TryCommitPendingVictory(), "native Chronicle settlement after Trail-first listener");
            // The IndexOf comparisons use the first occurrence of each event name and require
            // spawn, then kill, then victory. The counters must each be exactly one, and combat
            // must have ended with the boss defeated.
            p.nativeBossSequence = p.bossSpawns == 1 && p.bossKills == 1 && p.bossVictories == 1
                && p.events.IndexOf("CreatureEvent:BossSpawned") < p.events.IndexOf("CreatureEvent:BossKilled")
                && p.events.IndexOf("CreatureEvent:BossKilled") < p.events.IndexOf("CombatEvent:BossVictory")
                && fixture.State.bossDefeated && !fixture.State.inCombat;
            p.pendingAfterVictory = trail.HasPendingVictory && trail.RenderState.phase == PortFieldTrailPhase.PendingVictory;
            p.noHintBeforeRetry = !trail.HasHint && trail.HintRow == -1 && string.IsNullOrEmpty(trail.HintReceipt);
            p.trailAfterFailure = ProgressionSha256(path);
            // Equal hashes prove the refused write left the Trail file byte-for-byte unchanged.
            p.trailBytesPreserved = p.trailAfterFailure == p.trailBeforeWin;
            p.storageProblem = trail.StorageProblem;
            p.trailPendingState = trail.StatusText;
            // The Board is checked twice, by in-memory JSON and by file hash, and no Profile save
            // may have failed. Only the Trail write is allowed to fail, which the non-empty
            // StorageProblem below confirms.
            p.profileBoardHealthy = dig.StorageState == PortDigStorageState.Ready && dig.CanUseForTrail
                && JsonUtility.ToJson(dig.State) == p.boardJsonBeforeWin && ProgressionSha256(board) == boardHashBeforeWin
                && p.saveFailures == 0 && string.IsNullOrEmpty(legacy.SaveProblem);
            Trail105Require(p.nativeBossSequence && p.pendingAfterVictory && p.noHintBeforeRetry
                && p.trailBytesPreserved && p.profileBoardHealthy && !string.IsNullOrEmpty(p.storageProblem),
                "native boss event sequence; only Trail Replace refused, victory-pending retained without hint/Profile failure/Board change");
            PortLegacyJourneySave oldChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(p.initialChronicleJson);
            PortLegacyJourneySave newChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile + ".chronicle.json"));
            // Except is a set difference, so it also drops duplicates. Exactly one new receipt
            // must remain, and it must parse as a 32-digit "N" format GUID.
            var fixtureReceipts = newChronicle.victoryReceipts.Except(oldChronicle.victoryReceipts).ToList();
            Guid parsedFixtureReceipt;
            // The Take/SequenceEqual prefix test requires all old receipts to be kept in their
            // original order, with the new one after them. The stage mask must not change, and the
            // victory count rises by exactly one.
            p.chronicleFixtureDeltaMatched = newChronicle.clearedStageMask == oldChronicle.clearedStageMask && newChronicle.victories == oldChronicle.victories + 1
                && fixtureReceipts.Count == 1 && Guid.TryParseExact(fixtureReceipts[0], "N", out parsedFixtureReceipt)
                && newChronicle.victoryReceipts.Take(oldChronicle.victoryReceipts.Count).SequenceEqual(oldChronicle.victoryReceipts);
            Trail105Require(p.chronicleFixtureDeltaMatched, "declared native fixture victory adds one GUID only; no new Stage or fabricated source rights");
            p.postVictoryStateJson = JsonUtility.ToJson(fixture.State);
            // These hashes are taken before Retry and compared after it, to prove that retrying
            // grants no second reward.
            p.profileBeforeRetry = ProgressionSha256(p.profile);
            p.boardBeforeRetry = ProgressionSha256(board);
            ShowScreen("skillTree");
            yield return TrialUiReady();
            Trail105Click(screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Expeditions"), es, ray, p);
            yield return TrialUiReady();
            var copy = overlay.GetComponentsInChildren<Text>(false).Single(t => t.name == "Field trail explanation");
            // The explanation must show the current pending status text and must not contain the
            // discard-on-defeat wording, so a won hint is never described as lost.
            p.pendingUiVisible = copy.text.Contains(trail.StatusText) && !copy.text.Contains("Abbruch und Niederlage verwerfen");
            Trail105Require(p.pendingUiVisible, "pending-aware native expedition option preserves already won hint wording");
            yield return Trail105Capture(output, "105-02-pending-hub-option.png", p, batch);
            Trail105Click(overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
            yield return TrialUiReady();
            Trail105Click(screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Excavation"), es, ray, p);
            yield return TrialUiReady();
            // Opening the dossier alone must leave the victory pending; only the explicit Retry
            // button may commit it.
            Trail105Require(trail.HasPendingVictory && !trail.HasHint, "opening dossier never retries or silently commits pending hint");
            Trail105ScrollDown(overlay.GetComponentsInChildren<ScrollRect>(false).Single(x => x.name == "Excavation dossier scroll"), es, ray, p);
            yield return TrialUiReady();
            yield return Trail105Capture(output, "105-03-pending-graben.png", p, batch);
            }
            // The file lock was released at the closing brace above, so Retry can now write the
            // Trail file.
            Button retry = overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Retry pending field trail");
            Trail105Require(trail.CanRetryPending && retry.interactable, "one explicit usable pending retry after Trail lock release");
            int traceBeforeRetry = p.raycasts;
            Trail105Click(retry, es, ray, p);
            // Trail105Click raises the raycast counter only after a successful hit, so a
            // difference of exactly one proves a single real click.
            p.oneRetryClick = p.raycasts == traceBeforeRetry + 1;
            yield return TrialUiReady();
            p.profileAfterRetry = ProgressionSha256(p.profile);
            p.boardAfterRetry = ProgressionSha256(board);
            p.trailAfterRetry = ProgressionSha256(path);
            p.afterRetryStateJson = JsonUtility.ToJson(fixture.State);
            p.boardJsonAfterRetry = JsonUtility.ToJson(dig.State);
            p.trailRetriedState = trail.StatusText;
            p.receipt = trail.HintReceipt;
            PortFieldTrailSave filledTrail = JsonUtility.FromJson<PortFieldTrailSave>(File.ReadAllText(path));
            // The committed hint must match the Board and secured row both in memory and in the
            // saved file, with the same receipt. The .bak hash must equal the pre-victory Trail
            // hash, which shows the old primary was kept as the backup.
            p.retryCommitted = p.oneRetryClick && !trail.HasPendingVictory && trail.HasHint && trail.HintBoardId == p.boardId
                && trail.HintRow == p.securedRow && !string.IsNullOrEmpty(p.receipt) && filledTrail.hintReceipt == p.receipt
                && filledTrail.hintBoardId == p.boardId && filledTrail.hintRow == p.securedRow
                && ProgressionSha256(path + ".bak") == p.trailBeforeWin;
            // The Profile file hash, the normalized game state, the Board hash and the Board JSON
            // must all be identical before and after Retry.
            p.noSecondReward = p.profileBeforeRetry == p.profileAfterRetry
                && PortCampaignAudit104Probe.NormalizeState(p.postVictoryStateJson) == PortCampaignAudit104Probe.NormalizeState(p.afterRetryStateJson)
                && p.boardBeforeRetry == p.boardAfterRetry && p.boardJsonBeforeWin == p.boardJsonAfterRetry;
            Trail105Require(p.retryCommitted && p.noSecondReward, "one actual Retry commits same won Board/row receipt, exact Profile/Board hashes unchanged and no second resource/stat reward, cost, movement or Board action");
            Trail105ScrollDown(overlay.GetComponentsInChildren<ScrollRect>(false).Single(x => x.name == "Excavation dossier scroll"), es, ray, p);
            yield return TrialUiReady();
            yield return Trail105Capture(output, "105-04-hint-after-one-retry.png", p, batch);
            Trail105Require(journal.TrySave(), "native Journal checkpoint before reload");
            // A clean checkpoint means the Journal is Ready, reads from Primary, has no unsaved
            // observations and can still save and observe.
            p.journalCheckpointReady = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve;
            Trail105Require(p.journalCheckpointReady, "Journal checkpoint already Ready Primary clean");
            PortJournalSave oldJournal = JsonUtility.FromJson<PortJournalSave>(p.initialJournalJson);
            PortJournalSave currentJournal = JsonUtility.FromJson<PortJournalSave>(File.ReadAllText(p.profile + ".journal.json"));
            // Record ids must match in the same order, which also keeps the index lookup in range.
            // Only records with id "boss20" gain one encounter and one defeat; all others are
            // unchanged. The on-disk JSON must equal the in-memory records.
            p.journalFixtureDeltaMatched = oldJournal.records.Select(r => r.id).SequenceEqual(currentJournal.records.Select(r => r.id))
                && oldJournal.records.Select((r, i) => currentJournal.records[i].encounters == r.encounters + (r.id == "boss20" ? 1 : 0)
                    && currentJournal.records[i].defeats == r.defeats + (r.id == "boss20" ? 1 : 0)).All(x => x)
                && JsonUtility.ToJson(currentJournal) == JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
            Trail105Require(p.journalFixtureDeltaMatched, "ordered source Journal preserved; only declared fixture boss20 encounter/defeat appended to its counters and already on disk");
            Trail105Require(fixture.TrySave(), "native Profile checkpoint");
            p.profileBeforeReload = JsonUtility.ToJson(fixture.State);
            p.chronicleBeforeReload = File.ReadAllText(p.profile + ".chronicle.json");
            p.journalBeforeReload = File.ReadAllText(p.profile + ".journal.json");
            p.boardBeforeReload = JsonUtility.ToJson(dig.State);
            // The Trail hash is captured before reload because the Trail is not re-saved at this
            // checkpoint, and its bytes must survive the reload untouched.
            string trailBytes = ProgressionSha256(path);
            Trail105Click(overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
            yield return TrialUiReady();
            // The Profile is reloaded first, then the other services in this order, so each reads
            // the files written at the checkpoints above.
            Trail105Require(fixture.StartJourney(), "native copied Profile reload");
            legacy.Load(); journal.Load(); dig.Load(); trail.Load();
            p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
            p.profileAfterReload = p.reloadedStateJson;
            p.chronicleAfterReload = File.ReadAllText(p.profile + ".chronicle.json");
            p.journalAfterReload = File.ReadAllText(p.profile + ".journal.json");
            p.boardAfterReload = JsonUtility.ToJson(dig.State);
            p.reloadedRow = trail.HintRow;
            p.journalReloadReady = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve;
            // Profile state is compared after normalization. The Chronicle, Journal and Board must
            // match exactly, and the reloaded hint must keep the same Board, row and receipt with
            // nothing pending.
            p.reloadMatched = p.journalCheckpointReady && p.journalReloadReady
                && PortCampaignAudit104Probe.NormalizeState(p.profileBeforeReload) == PortCampaignAudit104Probe.NormalizeState(p.profileAfterReload)
                && p.chronicleBeforeReload == p.chronicleAfterReload
                && p.journalBeforeReload == p.journalAfterReload
                && p.boardBeforeReload == p.boardAfterReload && trailBytes == ProgressionSha256(path)
                && trail.HasHint && !trail.HasPendingVictory && trail.HintBoardId == p.boardId && trail.HintRow == p.securedRow && trail.HintReceipt == p.receipt;
            Trail105Require(p.reloadMatched, "all five native service reloads preserve earned State, exact Chronicle/Journal/Board and same hint receipt");
            ShowScreen("skillTree");
            yield return TrialUiReady();
            Trail105Click(screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Excavation"), es, ray, p);
            yield return TrialUiReady();
            Trail105ScrollDown(overlay.GetComponentsInChildren<ScrollRect>(false).Single(x => x.name == "Excavation dossier scroll"), es, ray, p);
            yield return TrialUiReady();
            yield return Trail105Capture(output, "105-05-same-receipt-reloaded.png", p, batch);
            Trail105Click(overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
        }

        /// <summary>
        /// Refreshes the HUD and dossier text, forces a layout pass and waits for the end of the
        /// frame, so the measured bounds match what is captured. It then appends the file name and
        /// a frame record to the proof.
        /// </summary>
        private System.Collections.IEnumerator Trail105Capture(string output, string file, Trail105Proof p, PortQaFrameCapture batch)
        {
            Refresh(); RefreshFieldTrailHud(); RefreshExcavationTrailNote();
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            // The inside, textFits and retryInside fields start as true and are only overwritten
            // when the matching element is found. The initial text falls back to the HUD text or
            // an empty string.
            var f = new Trail105Frame { pending = fieldTrail.HasPendingVictory, file = file, screen = currentScreen, phase = fieldTrail.RenderState.phase.ToString(), frame = Time.frameCount, hasHint = fieldTrail.HasHint, row = fieldTrail.HintRow, receipt = fieldTrail.HintReceipt, energy = excavation.State.energy, probes = excavation.State.probes, inside = true, textFits = true, retryInside = true, text = overlay != null && digTrailNote != null ? digTrailNote.text : (fieldTrailHud != null ? fieldTrailHud.text : "") };
            var text = overlay != null ? overlay.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == "Field trail dig clue" || t.name == "Field trail explanation") : fieldTrailHud;
            // The fit test allows 0.1 units of rounding, and the font size is converted to screen
            // pixels through the canvas scale factor.
            if (text != null) { f.text = text.text; f.fontPixels = text.fontSize * canvas.scaleFactor; f.textFits = text.preferredHeight <= text.rectTransform.rect.height + .1f; f.inside = Excavation102Inside(Excavation102Bounds(text.rectTransform)); }
            if (fieldTrail.HasHint && overlay != null && text != null && text.name == "Field trail dig clue")
            {
                var viewport = Excavation102Bounds(overlay.GetComponentsInChildren<ScrollRect>(false).Single(x => x.name == "Excavation dossier scroll").viewport);
                var clue = Excavation102Bounds(text.rectTransform);
                f.inside = f.inside && viewport.Contains(clue.min) && viewport.Contains(clue.max);
                // The hint row is zero-based but shown one-based, so HintRow 2 must appear as
                // "Zeile 3". The clue must also lie fully inside the scroll viewport and meet the
                // minimum font size.
                Trail105Require(f.inside && f.textFits && f.fontPixels >= 12.79f && f.text.Contains("Zeile " + (fieldTrail.HintRow + 1)), "claimed hint note is actually visible inside dossier viewport, readable and fits text area");
            }
            if (fieldTrail.HasPendingVictory && overlay != null)
            {
                // The Retry checks run only while the button exists, so screens without it are
                // captured with no button assertions.
                if (overlay.GetComponentsInChildren<Button>(false).Any(b => b.name == "Retry pending field trail"))
                {
                    var retry = Excavation102Bounds(overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Retry pending field trail").transform as RectTransform);
                    var viewport = Excavation102Bounds(overlay.GetComponentsInChildren<ScrollRect>(false).Single(x => x.name == "Excavation dossier scroll").viewport);
                    f.retryInside = Excavation102Inside(retry) && viewport.Contains(retry.min) && viewport.Contains(retry.max);
                    f.retryHeight = retry.height;
                    f.retrySeparate = text != null && !retry.Overlaps(Excavation102Bounds(text.rectTransform));
                    // Requires the pending status text, readable and fitting text, and a Retry
                    // button inside the viewport that does not overlap the note and is at least
                    // the minimum height.
                    Trail105Require(text != null && text.text.Contains(fieldTrail.StatusText) && f.fontPixels >= 12.79f && f.textFits && f.inside && f.retryInside && f.retrySeparate && f.retryHeight >= 38.39f, "actual pending note/readable usable nonoverlapping Retry at900/720");
                }
            }
            // A failed capture aborts with the recorder's error text, and only a successful
            // capture is added to the files and frames lists.
            Trail105Require(batch.Capture(Path.Combine(output, file)), "native capture " + batch.Error); p.files.Add(file); p.frames.Add(f);
        }

        private static void Trail105ScrollDown(ScrollRect scroll, EventSystem es, GraphicRaycaster ray, Trail105Proof p)
        {
            // The raycaster's enabled state is saved and restored in finally, so a failed
            // assertion does not leave it forced on.
            Trail105Require(scroll != null, "native dossier ScrollRect"); bool prior = ray.enabled;
            try
            {
                ray.enabled = true; Canvas.ForceUpdateCanvases();
                RectTransform vp = scroll.viewport;
                // With a null camera the world point is used as the screen position, which fits a
                // screen-space overlay canvas.
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, vp.TransformPoint(vp.rect.center));
                // A negative scroll delta scrolls the content down.
                var data = new PointerEventData(es) { position = screen, scrollDelta = new Vector2(0, -100) };
                var hits = new List<RaycastResult>(); es.RaycastAll(data, hits);
                // ExecuteHierarchy starts at the topmost hit and walks up the parents until an
                // object handles scrolling, then returns that object or null.
                GameObject handler = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.scrollHandler) : null;
                p.pointers.Add("Dossier scroll first=" + (hits.Count > 0 ? hits[0].gameObject.name : "none") + " handler=" + (handler != null ? handler.name : "none"));
                // The scroll must be received by the dossier ScrollRect itself, and one event must
                // reach the bottom, where the normalized position is 0.
                Trail105Require(handler == scroll.gameObject && scroll.verticalNormalizedPosition <= .001f, "actual first-raycast scroll handler reached bottom");
                // StopMovement stops any remaining inertia so later bounds and captures stay
                // stable.
                scroll.StopMovement(); p.scrollRaycasts++;
            }
            finally { ray.enabled = prior; }
        }

        private static void Trail105Click(Button button, EventSystem es, GraphicRaycaster ray, Trail105Proof p)
        {
            Trail105Require(button != null && button.interactable && button.gameObject.activeInHierarchy, "native interactable target");
            bool prior = ray.enabled;
            try
            {
                ray.enabled = true; Canvas.ForceUpdateCanvases();
                // The click is aimed at the button's center, so the topmost raycast hit there must
                // resolve to this same button.
                RectTransform rt = (RectTransform)button.transform; Vector2 p2 = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = p2 };
                var hits = new List<RaycastResult>(); es.RaycastAll(data, hits);
                GameObject handler = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                p.pointers.Add(button.name + " first=" + (hits.Count > 0 ? hits[0].gameObject.name : "none") + " handler=" + (handler != null ? handler.name : "none"));
                // The counter rises only after the handler check passes; the Retry step compares
                // it to prove a single click.
                Trail105Require(handler == button.gameObject, "first raycast handler " + button.name); p.raycasts++;
            }
            finally { ray.enabled = prior; }
        }

        /// <summary>
        /// Every failed check throws with a common prefix, ending the coroutine at the first broken
        /// expectation.
        /// </summary>
        private static void Trail105Require(bool yes, string message) { if (!yes) throw new InvalidOperationException("PORT_FIELD_TRAIL_PENDING105_FAILED: " + message); }
    }
}
