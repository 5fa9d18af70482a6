/*
 * Runs an isolated, screenshot-backed smoke test of the Pachy field trial. A throwaway PortGame
 * with its own save file temporarily replaces the live game, legacy journey, journal, excavation
 * and trail fields. The test then drives the real UI buttons, canvas raycasts and private combat
 * methods through a fixed scenario chain: locked state, stage-one unlock, contact failure, abort,
 * read commit, break commit and repeat. Every later step depends on the save state left by the
 * earlier ones. Each check writes a boolean into a FieldTrialActivityProof, and legacy Changed
 * events append trace rows to it. A finally block restores the live objects and writes the proof
 * JSON, even when a check throws.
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
        /// Coroutine whose first MoveNext throws InvalidOperationException on the first failed
        /// check. That exception propagates only after the finally block has restored the live
        /// objects and written the partial proof, in which completed stays false.
        /// </summary>
        private IEnumerator RunFieldTrialActivitySmoke(string directory)
        {
            // A parent scene may open directly into contact or boss finale. Isolated UI proof starts from its hub only.
            if (game.State.inCombat)
                throw new InvalidOperationException("PORT_FIELD_TRIAL_ACTIVITY_FAILED: begin in hub.");
            // The folder holds both the temporary profile and every capture and proof file, so it
            // must exist before the fixture saves anything.
            Directory.CreateDirectory(directory);
            var proof = new FieldTrialActivityProof();
            // These references are snapshotted before anything is swapped, so the finally block
            // can put back exactly these instances and check them with ReferenceEquals.
            var original = game; var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail;
            var oldEnabled = original.enabled;
            var inputEnabled = desktopInput != null && desktopInput.enabled;
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal fixtureJournal = null;
            PortFieldTrail fixtureTrail = null;
            // Both handlers are stored in locals so the finally block can unsubscribe the same
            // delegate instances.
            Action changed = null;
            Action<string> noticeListener = null;
            // The trace lambda captures this variable, not its value, so each reassignment below
            // relabels every later trace row.
            string scenario = "fresh";
            var end = new WaitForEndOfFrame();
            try
            {
                // Disabling the live game and desktop input keeps them from ticking or reacting
                // while the fixture owns the shared UI.
                original.enabled = false;
                if (desktopInput != null) desktopInput.enabled = false;
                holder = new GameObject("Isolated Pachy field trial activity fixture");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                // A fresh GUID name per run means the fixture starts with no progress and never
                // overwrites the live profile or an earlier run's profile.
                proof.profilePath = Path.Combine(
                    directory,
                    "fieldtrial-activity-" + Guid.NewGuid().ToString("N") + ".json");
                fixture.SavePathOverride = proof.profilePath;
                noticeListener = message =>
                {
                    // Ordinal prefix match, so only notices that literally begin with "Save
                    // failed: " are counted; a null message is ignored.
                    if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal))
                        proof.saveFailures++;
                };
                fixture.Notice += noticeListener;
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                // The journey must already be started before the legacy state is loaded and before
                // the fixture is installed into the shared fields used by the screens.
                TrialRequire(fixture.StartJourney(), "fresh Journey start");
                legacy.Load();
                // From here on, every screen, TrialInvoke call and helper reads the fixture
                // through these shared fields.
                game = fixture; legacyJourney = legacy;
                fieldJournal = fixtureJournal = new PortFieldJournal(fixture);
                fieldJournal.Load();
                excavation = new PortExcavation(fixture); excavation.Load();
                fieldTrail = fixtureTrail = new PortFieldTrail(fixture, excavation);
                fieldTrail.Load();
                changed = () => FieldTrialTrace(proof, scenario);
                legacy.Changed += changed;
                ShowScreen("skillTree");
                yield return TrialUiReady();
                SmokeButton("Field trials");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                // The fresh profile must be at level 1 with zero coins and no stage-one receipt,
                // and all three trial action buttons must render non-interactable.
                proof.freshLocked = fixture.State.playerLevel == 1
                    && fixture.State.coins == 0d
                    && !legacy.HasCompletedStage(1)
                    && !TrialButton("Field trial read").interactable
                    && !TrialButton("Field trial break").interactable
                    && !TrialButton("Field trial launch").interactable;
                TrialRequire(proof.freshLocked, "fresh gate/disabled buttons");
                var moveFrom = TrialButton("Field trial off");
                var moveTo = TrialButton("Close");
                // A Down move event is sent to the real EventSystem. It passes only if the
                // selection lands on Close and Close's shape border width is exactly 2.5. If a
                // disabled read, break or launch button were selectable, the selection would stop
                // there instead.
                EventSystem.current.SetSelectedGameObject(moveFrom.gameObject);
                ExecuteEvents.Execute<IMoveHandler>(moveFrom.gameObject,
                    new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down },
                    ExecuteEvents.moveHandler);
                proof.nativeFocusNavigation =
                    EventSystem.current.currentSelectedGameObject == moveTo.gameObject
                    && moveTo.GetComponent<PortShape>().borderWidth == 2.5f;
                TrialRequire(proof.nativeFocusNavigation,
                    "native focus skips locked strategy/start buttons");
                yield return FieldTrialCapture(directory, "fieldtrial-01-locked.png", proof);
                CloseModal();

                // Actual hunt/stage and receipt; the gate is not faked by saving stageReceipts.
                scenario = "stage-one unlock fixture";
                // The unlock uses a real combat start and a boss kill, so the stage-one receipt
                // comes from the same commit path a player would use.
                TrialRequire(fixture.StartCombat(), "unlock hunt start");
                TrialBossVictory();
                TrialRequire(legacy.HasCompletedStage(1), "actual stage-one receipt");
                // One frame plus end-of-frame lets UI that reacts to the combat exit settle before
                // the skill tree is rebuilt.
                yield return null;
                yield return end;
                ShowScreen("skillTree");
                yield return TrialUiReady();

                SmokeButton("Biomes");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                SmokeButton("Choose biome amberSavanna");
                yield return end;
                CloseModal();
                SmokeButton("Expeditions");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                SmokeButton("Choose expedition stampede");
                yield return end;
                CloseModal();
                // Both choices are read back from the fixture, not from the clicked buttons. The
                // mode is checked as "standard", the value the journey is expected to hold without
                // being touched here.
                proof.nativeConfiguration = fixture.SelectedBiome.id == "amberSavanna"
                    && fixture.SelectedExpedition.id == "stampede"
                    && legacy.SelectedMode == "standard";
                TrialRequire(proof.nativeConfiguration && legacy.FieldTrialCanRun,
                    "native supported configuration");
                SmokeButton("Field trials");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                SmokeButton("Field trial read");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                proof.nativeSelection = legacy.SelectedFieldTrial == "read";
                TrialRequire(proof.nativeSelection, "native read selection raycast");
                yield return FieldTrialCapture(directory, "fieldtrial-02-read-preview.png", proof);

                // Contact remains fatal: temporary HP changes cannot launder a wrong interaction.
                scenario = "guarded contact rejection fixture";
                // Read stays selected from the previous step, so this launch starts a read trial.
                SmokeButton("Field trial launch");
                yield return null;
                yield return end;
                proof.nativeLaunch = fixture.State.inCombat && legacy.FieldTrialActive;
                TrialRequire(proof.nativeLaunch, "native launch button");
                // SelectFieldTrial must return false once the hunt is running; a true result would
                // mean the choice changed mid-trial.
                proof.selectionLocked = !legacy.SelectFieldTrial("break");
                TrialRequire(proof.selectionLocked, "selection during hunt");
                // The target is placed only 50 px from the hero with 10000 HP, and invincibility
                // is set to 100 s. Contact happens on the first tick, but no damage can land, so
                // only the trial rule can mark the failure.
                TrialSpawnTarget(50f, 10000f);
                fixture.State.invincibleTimer = 100f;
                var hp = fixture.State.currentHealth;
                TrialTick(0.016f);
                proof.contactRejectedWithoutDamage = legacy.FieldTrialPhase
                        == PortFieldTrialPhase.Failed
                    && fixture.State.currentHealth == hp;
                TrialRequire(proof.contactRejectedWithoutDamage,
                    "contact despite zero HP loss");
                yield return FieldTrialCapture(directory,
                    "fieldtrial-03-contact-failed-fixture.png", proof);
                // The failed trial is cleared by leaving combat, clearing invincibility and
                // reloading journey state from the fixture save. This keeps unsaved trial state
                // out of the next scenario.
                fixture.ExitCombat();
                fixture.State.invincibleTimer = 0;
                legacy.Load();
                yield return null;
                yield return end;

                // Physical read: threatening direction, canvas movement and full rush.
                ShowScreen("skillTree");
                yield return TrialUiReady();
                scenario = "read then abort fixture";
                ShowFieldTrials();
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                SmokeButton("Field trial launch");
                yield return null;
                yield return end;
                // At 100 px the target starts out of contact, and 10000 HP keeps it alive through
                // the rush. The same instance must be the journey's tracked target.
                var target = TrialSpawnTarget(100f, 10000f);
                proof.exactNativeTarget = target == legacy.FieldTrialTarget
                    && target.variant == "pachy";
                TrialTick(0.016f);
                TrialRequire(legacy.FieldTrialPhase == PortFieldTrialPhase.Windup,
                    "native threatening direction lock");
                yield return FieldTrialCapture(directory,
                    "fieldtrial-04-read-warning-fixture.png", proof);
                proof.targetMarker = combatView != null && combatView.FieldTrialMarkerDrawn;
                // The peak draw-command count is kept so the repeat step can require it to stay at
                // 8 or fewer. Without a combat view it is recorded as 0.
                proof.peakMarkerCommands = combatView == null
                    ? 0 : combatView.PeakFieldTrialDrawCommands;
                var origin = new Vector2(fixture.State.player.x, fixture.State.player.y);
                var charges = fixture.State.movementClicks;
                // A single click 100 px along +y in game coordinates (downward on screen, see
                // TrialCanvasRaycast) should spend exactly one movement charge.
                TrialCanvasRaycast(origin + Vector2.up * 100f);
                var capturedRush = false;
                // Up to 120 ticks of 0.016 s (about 1.92 s of combat time) are allowed for the
                // phase to reach DefeatTarget. Any tick that reaches Failed throws immediately
                // with the journey's status text.
                for (var i = 0; i < 120
                        && legacy.FieldTrialPhase != PortFieldTrialPhase.DefeatTarget; i++)
                {
                    TrialTick(0.016f);
                    yield return end;
                    // The rush screenshot is taken once, on the first tick where the target's
                    // behavior phase is 2.
                    if (!capturedRush && target.behaviorPhase == 2)
                    {
                        capturedRush = true;
                        yield return FieldTrialCapture(directory,
                            "fieldtrial-05-read-rush-fixture.png", proof);
                    }
                    TrialRequire(legacy.FieldTrialPhase != PortFieldTrialPhase.Failed,
                        "read fixture native movement: " + legacy.FieldTrialStatus);
                }
                proof.movementChargesSpent = charges - fixture.State.movementClicks;
                proof.nativeTravelPixels = Vector2.Distance(origin,
                    new Vector2(fixture.State.player.x, fixture.State.player.y));
                proof.lateralPixels = Mathf.Abs(fixture.State.player.y - origin.y);
                // Movement passes only with exactly one charge spent and at least 24 px of
                // vertical travel. For example, starting at y 300 and ending at y 330 gives 30 px
                // and passes.
                proof.nativeMovement = proof.movementChargesSpent == 1
                    && proof.lateralPixels >= 24f;
                // The rush must have run to behavior phase 3 when DefeatTarget is reached, so the
                // hero evaded the whole rush rather than ending it early.
                proof.fullRushThenKill = legacy.FieldTrialPhase
                        == PortFieldTrialPhase.DefeatTarget
                    && target.behaviorPhase == 3;
                TrialRequire(proof.exactNativeTarget && proof.targetMarker
                    && proof.nativeMovement && proof.fullRushThenKill,
                    "real marked target/rush/movement evidence");
                yield return FieldTrialCapture(directory,
                    "fieldtrial-06-read-target-next-fixture.png", proof);
                TrialKill(target);
                TrialRequire(legacy.FieldTrialPhase == PortFieldTrialPhase.Secured,
                    "native target kill secures candidate");
                // After the kill the read note is only a candidate. It must not show as a field
                // note until a boss victory commits it.
                proof.candidateNotPersistent = !legacy.HasFieldNote("pachy_read");
                yield return FieldTrialCapture(directory,
                    "fieldtrial-07-read-secured-fixture.png", proof);
                // Leaving combat without a boss kill, then reloading, is the abort path. The
                // reloaded state must have neither the note nor an active trial.
                fixture.ExitCombat();
                legacy.Load();
                proof.abortDiscarded = !legacy.HasFieldNote("pachy_read") && !legacy.FieldTrialActive;
                TrialRequire(proof.candidateNotPersistent && proof.abortDiscarded,
                    "abort discards candidate");
                yield return null;
                yield return end;

                ShowScreen("skillTree");
                yield return TrialUiReady();
                scenario = "read commit fixture";
                ShowFieldTrials();
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                SmokeButton("Field trial launch");
                yield return null;
                yield return end;
                target = TrialSpawnTarget(100f, 10000f);
                TrialTick(0.016f);
                TrialRequire(legacy.FieldTrialPhase == PortFieldTrialPhase.Windup,
                    "second read lock");
                // The click target is computed from the hero's current position each time, so this
                // second read does not depend on where the first one ended.
                TrialCanvasRaycast(new Vector2(fixture.State.player.x,
                    fixture.State.player.y + 100f));
                for (var i = 0; i < 120
                        && legacy.FieldTrialPhase != PortFieldTrialPhase.DefeatTarget; i++)
                {
                    TrialTick(0.016f);
                    yield return end;
                }
                TrialRequire(legacy.FieldTrialPhase == PortFieldTrialPhase.DefeatTarget,
                    "second native evasion");
                TrialKill(target);
                // Boss victory inside the same hunt commits the secured candidate. Only the read
                // note may appear, because break was never attempted.
                TrialBossVictory();
                proof.readCommitted = legacy.HasFieldNote("pachy_read")
                    && !legacy.HasFieldNote("pachy_break");
                TrialRequire(proof.readCommitted, "read note committed alone");
                legacy.Load();
                yield return null;
                yield return end;
                ShowScreen("skillTree");
                yield return TrialUiReady();
                ShowFieldTrials();
                yield return FieldTrialCapture(directory,
                    "fieldtrial-08-read-note.png", proof);

                SmokeButton("Field trial break");
                yield return new WaitForSecondsRealtime(0.30f);
                yield return end;
                yield return FieldTrialCapture(directory,
                    "fieldtrial-09-break-preview.png", proof);

                scenario = "break commit fixture";
                SmokeButton("Field trial launch");
                yield return null;
                yield return end;
                // 50 HP and an immediate kill finish the break trial before the target's first
                // recovery, which must yield Secured.
                target = TrialSpawnTarget(100f, 50f);
                yield return FieldTrialCapture(directory,
                    "fieldtrial-10-break-target-fixture.png", proof);
                TrialKill(target);
                TrialRequire(legacy.FieldTrialPhase == PortFieldTrialPhase.Secured,
                    "native kill before first recovery");
                TrialBossVictory();
                proof.breakCommitted = legacy.HasFieldNote("pachy_break");
                proof.sealUnlocked = legacy.SavannaSealUnlocked;
                // Reloading from disk must keep both notes, the savanna seal and the break
                // selection. This shows that the commit reached the fixture save file.
                legacy.Load();
                proof.reloadStable = legacy.HasFieldNote("pachy_read")
                    && legacy.HasFieldNote("pachy_break")
                    && legacy.SavannaSealUnlocked && legacy.SelectedFieldTrial == "break";
                TrialRequire(proof.breakCommitted && proof.sealUnlocked && proof.reloadStable,
                    "both notes/seal/reload");
                yield return null;
                yield return end;
                ShowScreen("skillTree");
                yield return TrialUiReady();
                ShowFieldTrials();
                yield return FieldTrialCapture(directory,
                    "fieldtrial-11-two-notes-seal.png", proof);

                // Replay remains native and idempotent, with no grant/save/growth drift.
                scenario = "repeat documented break fixture";
                // Break is still selected, so this replays an already documented trial. Afterwards
                // both notes and the seal must be unchanged, and no save may have failed.
                SmokeButton("Field trial launch");
                yield return null;
                yield return end;
                target = TrialSpawnTarget(100f, 50f);
                TrialKill(target);
                TrialBossVictory();
                legacy.Load();
                proof.repeatIdempotent = legacy.HasFieldNote("pachy_read")
                    && legacy.HasFieldNote("pachy_break")
                    && legacy.SavannaSealUnlocked;
                TrialRequire(proof.repeatIdempotent && proof.saveFailures == 0
                    && proof.peakMarkerCommands <= 8,
                    "repeat/save/bounded marker");
                yield return null;
                yield return end;
                ShowScreen("skillTree");
                yield return TrialUiReady();
                ShowBiomes();
                yield return FieldTrialCapture(directory,
                    "fieldtrial-12-savanna-seal.png", proof);
                // The arena size is recorded for reading the pixel values in the trace and proof.
                proof.arenaWidth = fixture.OriginalCanvasWidth;
                proof.arenaHeight = fixture.OriginalCanvasHeight;
                proof.completed = true;
            }
            finally
            {
                // Cleanup order matters. The modal closes and handlers are removed before the
                // fixture objects are disposed, and the shared fields point back to the live
                // objects before the skill tree is rebuilt from them.
                CloseModal();
                if (legacy != null && changed != null) legacy.Changed -= changed;
                if (fixture != null && noticeListener != null) fixture.Notice -= noticeListener;
                fixtureTrail?.Dispose(); fixtureJournal?.Dispose(); legacy?.Dispose();
                game = original; legacyJourney = oldLegacy;
                fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                if (desktopInput != null) desktopInput.enabled = inputEnabled;
                if (holder != null) Destroy(holder);
                ShowScreen("skillTree");
                // restored is recomputed from the real fields after cleanup, so a failed restore
                // shows up in the proof file even when the test body passed.
                proof.restored = ReferenceEquals(game, original)
                    && ReferenceEquals(legacyJourney, oldLegacy)
                    && ReferenceEquals(fieldJournal, oldJournal)
                    && ReferenceEquals(excavation, oldDig)
                    && ReferenceEquals(fieldTrail, oldTrail)
                    && original.enabled == oldEnabled
                    && (desktopInput == null || desktopInput.enabled == inputEnabled);
                // The proof file is written on both success and failure, together with the
                // captures and trace collected so far.
                File.WriteAllText(Path.Combine(directory,
                    "fieldtrial-activity-proof.json"), JsonUtility.ToJson(proof, true));
            }
            // This runs only when the try block did not throw. Completion, restoration and a zero
            // save-failure count must all hold before success is logged.
            TrialRequire(proof.completed && proof.restored && proof.saveFailures == 0,
                "completed/restored/error-free");
            Debug.Log("PORT_FIELD_TRIAL_ACTIVITY_OK: isolated actual UI raycasts; stage-one" +
                " boss-HP unlock fixture, native Pachy spawn/lock/contact rejection, canvas" +
                " movement/full rush/target kill, abort discard, same-hunt native boss commits," +
                " two notes/seal/reload/repeat, restoration. Controlled HP/positions; not" +
                " natural play or balance.");
        }

        /// <summary>
        /// Searches the canvas for the first Button whose GameObject name matches.
        /// GetComponentsInChildren without arguments skips inactive objects, so a hidden button
        /// counts as missing and throws.
        /// </summary>
        private Button TrialButton(string name)
        {
            return canvas.GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.name == name)
                ?? throw new InvalidOperationException(
                    "PORT_FIELD_TRIAL_ACTIVITY_FAILED: missing button " + name);
        }

        /// <summary>
        /// Every check goes through here, so all failures share the
        /// PORT_FIELD_TRIAL_ACTIVITY_FAILED prefix followed by the step's message.
        /// </summary>
        private static void TrialRequire(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(
                    "PORT_FIELD_TRIAL_ACTIVITY_FAILED: " + message);
        }

        /// <summary>
        /// Finds a non-public instance method of PortGame by name and calls it on whatever game
        /// currently holds, which is the fixture during the test. Exceptions thrown inside the
        /// method reach the caller wrapped in TargetInvocationException.
        /// </summary>
        private object TrialInvoke(string name, params object[] args)
        {
            var method = typeof(PortGame).GetMethod(name, BindingFlags.Instance
                | BindingFlags.NonPublic);
            if (method == null) throw new MissingMethodException(name);
            return method.Invoke(game, args);
        }

        /// <summary>
        /// The combat tick runs first so the journey's tick sees this frame's positions, contacts
        /// and kills before the HUD is redrawn.
        /// </summary>
        private void TrialTick(float dt)
        {
            TrialInvoke("CombatTick", dt);
            legacyJourney.Tick(dt);
            RefreshFieldTrialHud();
        }

        /// <summary>
        /// Spawns a "zombie" through the real spawner and requires the journey to have adopted it
        /// as a live Pachy target. It is then placed on the hero's row, distance px to the left:
        /// with the hero at x 400 and distance 100, the target sits at x 300. Its HP, behavior
        /// phase and behavior clock are then overwritten.
        /// </summary>
        private PortEnemy TrialSpawnTarget(float distance, float hp)
        {
            TrialInvoke("SpawnEnemy", "zombie");
            var target = legacyJourney.FieldTrialTarget;
            TrialRequire(target != null && game.State.enemies.Contains(target)
                && target.variant == "pachy",
                "first admitted herd spawn is marked Pachy");
            target.x = game.State.player.x - distance;
            target.y = game.State.player.y;
            target.health = target.maxHealth = hp;
            target.behaviorPhase = 0;
            target.behaviorClock = 1.79f;
            return target;
        }

        private void TrialKill(PortEnemy target)
        {
            // Deals one more point of damage than the target's remaining health at the target's
            // own position, so a single call always takes health below zero.
            TrialInvoke("DamageEnemy", target, target.health + 1f, target.x, target.y, false);
        }

        /// <summary>
        /// Spawns a real boss, cuts it to 1 HP and kills it. The check requires combat to have
        /// ended with bossDefeated set. Because of short-circuiting, TryCommitPendingVictory is
        /// only attempted after both of those hold.
        /// </summary>
        private void TrialBossVictory()
        {
            TrialInvoke("SpawnBoss");
            // Last() takes the most recently added boss; it throws if the enemy list holds no
            // boss.
            var boss = game.State.enemies.Last(e => e.isBoss);
            boss.health = boss.maxHealth = 1;
            TrialKill(boss);
            TrialRequire(!game.State.inCombat && game.State.bossDefeated
                && legacyJourney.TryCommitPendingVictory(), "native boss defeat and committed receipt");
        }

        private void TrialCanvasRaycast(Vector2 target)
        {
            // Same pointer movement path as a normal run; no direct destination write is used.
            Canvas.ForceUpdateCanvases();
            var rect = (RectTransform)combatView.transform;
            // Game coordinates are scaled into the combat view's local space. x is scaled by
            // width, and y is scaled by height and negated because game y grows downward. For
            // example, with an 800-wide arena and a 1600-wide rect, game x 200 maps to local x
            // 400.
            var local = new Vector3(target.x / game.OriginalCanvasWidth * rect.rect.width,
                -target.y / game.OriginalCanvasHeight * rect.rect.height);
            // A null camera makes WorldToScreenPoint use the world position directly as the screen
            // position.
            var point = new PointerEventData(EventSystem.current) {
                position = RectTransformUtility.WorldToScreenPoint(null,
                    rect.TransformPoint(local)),
                button = PointerEventData.InputButton.Left
            };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(point, hits);
            // The first raycast hit must route its click up the hierarchy to the combat view
            // itself. A click absorbed by an overlay or another handler fails the check.
            TrialRequire(hits.Count > 0 && ExecuteEvents.ExecuteHierarchy<
                    IPointerClickHandler>(hits[0].gameObject, point,
                    ExecuteEvents.pointerClickHandler) == combatView.gameObject,
                "native combat canvas movement raycast");
        }

        /// <summary>
        /// Called on every legacy Changed event to append a snapshot of phase, status, hero and
        /// target positions, charges and both notes. When there is no target, position and HP are 0
        /// and the target phase is -1.
        /// </summary>
        private void FieldTrialTrace(FieldTrialActivityProof proof, string scenario)
        {
            var target = legacyJourney.FieldTrialTarget;
            proof.trace.Add(new FieldTrialActivityTrace {
                scenario = scenario,
                phase = legacyJourney.FieldTrialPhase.ToString(),
                status = legacyJourney.FieldTrialStatus,
                combatSeconds = game.State.combatTimer,
                heroX = game.State.player.x,
                heroY = game.State.player.y,
                targetX = target == null ? 0 : target.x,
                targetY = target == null ? 0 : target.y,
                targetHp = target == null ? 0 : target.health,
                targetPhase = target == null ? -1 : target.behaviorPhase,
                charges = game.State.movementClicks,
                readNote = legacyJourney.HasFieldNote("pachy_read"),
                breakNote = legacyJourney.HasFieldNote("pachy_break")
            });
        }

        /// <summary>
        /// Waits 0.30 s of real time (unaffected by time scale) and then the end of the frame, so
        /// transitions have finished and the frame is fully rendered. Only then does it save the
        /// screenshot and record its file name in the proof.
        /// </summary>
        private IEnumerator FieldTrialCapture(string directory, string name,
            FieldTrialActivityProof proof)
        {
            yield return new WaitForSecondsRealtime(0.30f);
            yield return new WaitForEndOfFrame();
            BiomeCapture(Path.Combine(directory, name));
            proof.captures.Add(name);
        }

        private IEnumerator TrialUiReady()
        {
            // Menu stagger can set its target before the shape has moved. This scene
            // does not smoke center menus, so force the first native frame settled.
            yield return null;
            // The real-time wait lets the menu stagger finish even if the time scale is altered.
            // End of frame then guarantees the settled layout has actually rendered.
            yield return new WaitForSecondsRealtime(0.30f);
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Builds the amber invitation panel inside a parent of the given width: 76 px tall at
        /// height y, with 25 px inset on each side. It holds a title, a route line and a button on
        /// the right that opens the field trials screen.
        /// </summary>
        private void AddFieldTrialEntry(RectTransform parent, float width, float y)
        {
            var entry = PortWidgets.Shape(parent, "Field trial entry", 25f, y,
                width - 50f, 76f, PortWidgets.PanelTop, PortWidgets.PanelBottom,
                12f, PortWidgets.AmberDark, 1f);
            PortWidgets.Text(entry.transform, "Field trial invitation", "PACHY-FELDPRÜFUNG",
                16f, 8f, width - 330f, 24f, 15, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(entry.transform, "Field trial route",
                "Savanne · Herdenansturm · Lesen oder Brechen\nZwei Feldnotizen und ein kosmetisches Siegel",
                16f, 34f, width - 330f, 36f, 15, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            // The button is wrapped in TrialFocus before use, and the text widths (width - 330)
            // leave room for the 218 px button placed at width - 284.
            TrialFocus(PortWidgets.Button(entry.transform, "Open field trials",
                "PRÜFUNG ANSEHEN", width - 284f, 18f, 218f, 40f, ShowFieldTrials,
                PortWidgets.AmberDark, PortWidgets.Rust, 15));
        }
    }
}
