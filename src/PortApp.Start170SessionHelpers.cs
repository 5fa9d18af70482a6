// The helpers that Start170FirstPath (PortApp.Start170FirstPath.cs) calls on Start170Session, the fresh Start Journey 170
// session whose fields, event handlers and label checks stand in PortApp.ProofLambdas.cs to PortApp.Start170SessionChecks.cs,
// and RunStartJourney170Scenario, which runs it through its host RunStart170Proof (PortApp.Start170Proof.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Session
        {
            /// <summary>
            /// Each of these short members forwards to one session check and does no work of its
            /// own, so it behaves exactly like its target.
            /// </summary>
            IEnumerator SettleFrame() => SettleAndCheckHealth();
            string JournalJson() => SerializeJournalRecords();
            string JournalHash() => HashJournalFile();
            bool JournalReady() => IsJournalIdle();
            string ChronicleJson() => LegacyFingerprint();
            string TrailJson() => TrailFingerprint();
            string SaveFamily() => HashProfileFamily();
            void NativeGuards(bool final) => CheckNormalGuards(final);
            void WelcomeFiveServices() => CheckServiceBindings();
            /// <summary>
            /// This one is static and needs only the state passed in, so it can fingerprint any
            /// state, not just the fixture's.
            /// </summary>
            static string OfflineFingerprint(PortState state) => Start170OfferJson(state);

            /// <summary>
            /// Stores the real seconds since started in p and then requires a healthy run; no file
            /// is written here.
            /// </summary>
            void WriteProgress()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
                RequireHealthyRun();
            }

            /// <summary>
            /// Waits up to three seconds of real time until the button with this name or label (under an ancestor
            /// named parent, when one is given) is active, interactable, fully visible and the
            /// first raycast hit at its centre, then clicks it through the EventSystem. A hunt
            /// that ends on its own while waiting for Exit Combat leaves the click unsent.
            /// </summary>
            internal IEnumerator ClickChild(string name, string parent)
            {
                // The readiness record is added to p before polling begins, so it is in p however
                // the wait ends.
                var r = new Start170Readiness { action = name, phase = p.operation, startFrame = Time.frameCount };
                p.readiness.Add(r);
                float began = Time.realtimeSinceStartup;
                Button button = null; PointerEventData data = null; var hits = new List<RaycastResult>();
                while (true)
                {
                    // Layout is forced on every poll, so the centre point and the raycast use the
                    // current rects.
                    Canvas.ForceUpdateCanvases();
                    // Only active buttons are searched, and the first match in hierarchy order
                    // wins. A match is by object name or by the first Text child's text. With a
                    // parent name given, any ancestor named that way qualifies, inactive ones and
                    // the button itself included.
                    button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => (b.name == name || b.GetComponentInChildren<Text>()?.text == name)
                        && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                    r.observations++;
                    r.active = button != null && button.isActiveAndEnabled;
                    r.buttonInteractable = button != null && button.IsInteractable();
                    var groups = button != null ? button.GetComponentsInParent<CanvasGroup>() : new CanvasGroup[0];
                    // This is 1 with no canvas group above the button; with groups at alpha 1 and
                    // 0.5 it is 0.5.
                    r.minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha);
                    // With no groups, All returns true. Otherwise every group must have alpha of
                    // at least .99, be interactable and block raycasts.
                    r.groupsReady = groups.All(g => g.alpha >= .99f && g.interactable && g.blocksRaycasts);
                    hits.Clear(); data = null;
                    if (button != null)
                    {
                        var rect = (RectTransform)button.transform;
                        // The screen point is the rect's centre; a null camera is the mapping for
                        // a screen-space overlay canvas.
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    r.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    // GetComponentInParent starts at the hit object, so a hit on the button's own
                    // label child still counts as this button.
                    r.firstHitMatched = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>() == button;
                    r.ready = r.active && r.buttonInteractable && r.groupsReady && r.firstHitMatched;
                    // The native counters are copied on every poll, so the record shows their
                    // values at the last observation.
                    r.nativeStarts = p.nativeStarts; r.nativeVictories = p.nativeVictories; r.nativeDeaths = p.nativeDeaths; r.nativeExits = p.nativeExits; r.settlements = p.settlements;
                    r.endFrame = Time.frameCount; r.elapsed = Time.realtimeSinceStartup - began;
                    if (r.ready) break;
                    // This is tested before the timeout, so a fight that has ended by itself
                    // leaves without a click and without a failure, however long the wait ran.
                    if (name == "Exit Combat" && !fixture.State.inCombat) { r.abortedNaturalEnd = true; yield break; }
                    // Fails once the wait passes the limit; for example, a button covered by a
                    // modal keeps firstHit on the modal, and the failure names it.
                    Start170Require(r.elapsed < 3f, "ready first-hit native button " + name + "; first=" + r.firstHit);
                    yield return null;
                }
                PortState st = fixture.State;
                var m = new Start170Pointer { action = name, frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = data.position.x, y = data.position.y, firstHit = r.firstHit, bossSpawned = st.bossSpawned };
                // The click goes to the top hit and bubbles up to the first pointer-click handler;
                // handled is that object, or null if there is none.
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                m.handler = handled != null ? handled.name : "<none>";
                r.handler = m.handler;
                m.afterClicks = fixture.State.movementClicks;
                m.matched = handled == button.gameObject;
                // For buttons, accepted only copies matched; the movement click instead measures
                // acceptance by clicks spent.
                m.accepted = m.matched;
                p.pointers.Add(m);
                Start170Require(m.matched, "first raycast reaches " + name + "; first=" + m.firstHit + " handler=" + m.handler);
                RequireHealthyRun();
            }

            /// <summary>
            /// Buys the next free sword level through the open Inspector's own buy button and
            /// records it as a transaction; commit 1 takes the sword from 1 to 2, commit 2 from 2
            /// to 3. The profile reread from disk must already hold the bought level.
            /// </summary>
            internal IEnumerator Start170Buy(int commit, string file)
            {
                const string id = "sword";
                PortState st = fixture.State;
                // Cost, level, purchase counter, coins, tokens, eligibility and the full state
                // JSON are all captured before the click.
                var t = new Build160Transaction { kind = "purchase", id = id, invocation = "first-hit Inspector UI", provenance = "native free sword commit " + commit,
                    frame = Time.frameCount, cost = fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = st.achievementStats.upgradesPurchased,
                    coinsBefore = st.coins, tokensBefore = st.bossTokens, eligible = fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st) };
                // The transaction is added before the check below, so a refused commit is still
                // recorded.
                p.transactions.Add(t); p.purchaseCalls++;
                // The inspector must already be open on the sword; Start170Buy does not open it.
                Start170Require(t.eligible && app.treeInspector != null && app.inspectedNodeId == id, "native sword Inspector offers commit " + commit);
                p.operation = "Inspector buy sword " + commit;
                yield return ClickChild("Inspector buy " + id, null);
                st = fixture.State;
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens;
                t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                // The profile is read back from disk and serialised again, so the save must match
                // live state right after the click.
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
                // Level and counter must each rise by exactly one, and coins must fall by the cost
                // within 0.001; a free purchase leaves coins unchanged.
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001
                    && JsonUtility.ToJson(disk) == t.afterState;
                if (t.committed && t.cost == 0d) p.zeroCostPurchases++;
                // Worked case: commit 2 needs cost 0, a level of 2 before and 3 after, so a paid
                // or skipped level fails.
                bool matched = t.committed && t.cost == 0d && t.beforeLevel == commit && t.afterLevel == commit + 1;
                // Commit 1 sets the first flag, and any other value sets the second.
                if (commit == 1) p.firstPurchaseMatched = matched; else p.secondPurchaseMatched = matched;
                Start170Require(matched, "native free sword commit " + commit + " committed to disk");
                yield return SettleFrame();
                yield return Start170Frame(file);
            }

            /// <summary>
            /// Sends one movement click at the given canvas point through the combat view once the
            /// arena is ready, and records it as an accepted pointer only when it was dispatched.
            /// x and y are where the hero stood when the click was sent.
            /// </summary>
            internal IEnumerator Start170Move(Vector2 target)
            {
                // The run generation is fixed at entry, so a new run starting during the wait
                // fails contextReady on every later poll.
                var arena = new Start170ArenaReadiness { startFrame = Time.frameCount, plannedClicks = fixture.State.movementClicks, plannedMovementCount = p.pointers.Count(m => m.movement),
                    runGeneration = app.TutorialPractice132.RunGeneration, targetX = target.x, targetY = target.y,
                    expectedCanvasWidth = fixture.OriginalCanvasWidth, expectedCanvasHeight = fixture.OriginalCanvasHeight };
                p.arenaReadiness.Add(arena);
                float began = Time.realtimeSinceStartup;
                var view = (RectTransform)app.combatView.transform;
                PointerEventData data; var hits = new List<RaycastResult>(); Start170ArenaObservation o;
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    PortState st = fixture.State;
                    // Maps a point of the original canvas, with origin top-left and y pointing
                    // down, into the view rect. With a 1000 × 500 original, target (250, 100)
                    // lands a quarter of the width from the left and a fifth of the height from
                    // the top, whatever the view's size.
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                    data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                    hits.Clear(); es.RaycastAll(data, hits);
                    var groups = view.GetComponentsInParent<CanvasGroup>();
                    o = new Start170ArenaObservation { frame = Time.frameCount, remaining = st.movementClicks, capacity = st.maxMovementClicks, movementCount = p.pointers.Count(m => m.movement),
                        runGeneration = app.TutorialPractice132.RunGeneration, elapsed = Time.realtimeSinceStartup - began, core = st.combatTimer,
                        minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha), viewWidth = view.rect.width, viewHeight = view.rect.height,
                        bufferWidth = fixture.OriginalCanvasWidth, bufferHeight = fixture.OriginalCanvasHeight, screenX = screen.x, screenY = screen.y,
                        firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>" };
                    // The context needs combat on the combat screen, no overlay, no pending combat
                    // choice and the same run.
                    o.contextReady = st.inCombat && app.currentScreen == "combat" && app.overlay == null && !st.pendingCombatChoice && o.runGeneration == arena.runGeneration;
                    o.active = view.gameObject.activeInHierarchy && app.combatView.isActiveAndEnabled;
                    o.geometryReady = view.rect.width > 0f && view.rect.height > 0f;
                    o.groupsReady = groups.All(g => g.alpha >= .99f && g.interactable && g.blocksRaycasts);
                    // At least one movement click must remain, and both the EventSystem and the
                    // raycaster must be enabled.
                    o.inputReady = st.movementClicks > 0 && es.enabled && ray.enabled;
                    // The top hit must lie on the combat view or one of its children.
                    o.firstHitMatched = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<PortCombatView>() == app.combatView;
                    o.ready = o.contextReady && o.active && o.geometryReady && o.groupsReady && o.inputReady && o.firstHitMatched;
                    arena.samples.Add(o);
                    arena.endFrame = Time.frameCount; arena.elapsed = o.elapsed;
                    if (o.ready) break;
                    // A fight that ends during the wait stops the move without a click or a
                    // failure, and arena.samples keeps every poll.
                    if (!st.inCombat) { arena.abortedNaturalEnd = true; yield break; }
                    Start170Require(o.elapsed < 3f, "ready native combat arena for movement; first=" + o.firstHit);
                    yield return null;
                }
                arena.ready = true;
                PortState before = fixture.State;
                // x and y record where the hero stood before the click; targetX and targetY keep
                // the requested canvas point.
                var move = new Start170Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = before.movementClicks,
                    core = before.combatTimer, x = before.player.x, y = before.player.y, targetX = target.x, targetY = target.y, firstHit = o.firstHit,
                    bossSpawned = before.bossSpawned, movement = true };
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                arena.dispatched = true;
                move.handler = handled != null ? handled.name : "<none>";
                move.afterClicks = fixture.State.movementClicks;
                // These read the hero's stored target after the click, so they can be compared
                // with the requested point.
                move.storedX = fixture.State.player.targetX; move.storedY = fixture.State.player.targetY;
                move.matched = handled == app.combatView.gameObject;
                // Exactly one click must be spent, so 4 remaining before must become 3.
                move.accepted = move.afterClicks == move.beforeClicks - 1;
                p.pointers.Add(move);
                lastMoveCore = before.combatTimer;
                Start170Require(move.matched && move.accepted, "first raycast movement click accepted by native combat view; first=" + move.firstHit + " handler=" + move.handler);
            }

            /// <summary>
            /// Records one frame row for the current view and queues its native capture.
            /// </summary>
            internal IEnumerator Start170Frame(string file)
            {
                Canvas.ForceUpdateCanvases();
                // The row and the capture are taken after rendering finishes for this frame.
                yield return new WaitForEndOfFrame();
                PortState st = fixture.State;
                // Only enemies with health above zero count, split into bosses and ordinary
                // enemies by the boss flag.
                var f = new PortApp.Start170Frame { file = file, language = PortLocalization142.Language, screen = app.currentScreen, modal = app.modalId,
                    frame = Time.frameCount, width = Screen.width, height = Screen.height, hunt = activeHunt != null ? activeHunt.index : 0,
                    stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks, kills = st.combatKills, sword = fixture.Level("sword"),
                    liveBosses = st.enemies.Count(e => e.health > 0f && e.isBoss), liveOrdinary = st.enemies.Count(e => e.health > 0f && !e.isBoss),
                    bossSpawned = st.bossSpawned, core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y, coins = st.coins,
                    combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled };
                p.frames.Add(f);
                // The capture goes to output joined with the frame's file name; a false return
                // fails with the capture's error text.
                Start170Require(captures.Capture(Path.Combine(output, f.file)), "native capture " + file + ": " + captures.Error);
            }

            /// <summary>
            /// Shows the current phase once in each of the eleven supported languages and
            /// restores the language after. Static phases must leave state and save family
            /// exactly as they were; the live zero-click phase must keep the same bound State,
            /// run and zero charges while combat runs on. Every first-path label must lie
            /// inside its rect, fit and have its glyphs.
            /// </summary>
            internal IEnumerator WaitModal(string phase)
            {
                // The starting language is kept so it can be selected again after the loop.
                string initial = PortLocalization142.Language;
                var phaseSamples = new List<Start170Locale>();
                // One sample is taken per supported language, in the order Supported returns them.
                foreach (string code in PortLocalization142.Supported)
                {
                    PortState bound = fixture.State;
                    // Only the "zero" phase lets state change; every other phase expects identical
                    // state and save files.
                    var sample = new Start170Locale { code = code, phase = phase, exactStateExpected = phase != "zero", beforeState = JsonUtility.ToJson(bound),
                        beforeFamily = SaveFamily(), runGeneration = app.TutorialPractice132.RunGeneration, remaining = bound.movementClicks, capacity = bound.maxMovementClicks };
                    p.operation = "transient locale " + code + " " + phase;
                    Start170Require(PortLocalization142.Select(code), "supported transient locale " + code);
                    p.localeSelections++;
                    yield return SettleFrame();
                    yield return WaitCaptureGroupVisible(phase);
                    Canvas.ForceUpdateCanvases();
                    sample.frame = Time.frameCount;
                    // Labels come from the overlay's "Original modal" child, or the overlay itself
                    // if that child is absent. With no overlay they come from the tree inspector,
                    // or else the screen root.
                    Transform root = app.overlay == null ? (app.treeInspector == null ? app.screenRoot : app.treeInspector) : (app.overlay.Find("Original modal") ?? app.overlay);
                    foreach (Text text in root.GetComponentsInChildren<Text>(false).Where(t => IsFirstPathText(t) && !string.IsNullOrWhiteSpace(t.text)))
                        sample.labels.Add(MeasureLabel(text, sample));
                    sample.afterState = JsonUtility.ToJson(fixture.State);
                    sample.afterFamily = SaveFamily();
                    sample.stateSame = sample.beforeState == sample.afterState;
                    sample.filesSame = sample.beforeFamily == sample.afterFamily;
                    // The bound run must keep the same State object, still in combat, with the
                    // same run generation and unchanged remaining clicks.
                    sample.boundNativeRun = ReferenceEquals(fixture.State, bound) && fixture.State.inCombat && app.TutorialPractice132.RunGeneration == sample.runGeneration
                        && fixture.State.movementClicks == sample.remaining;
                    // In the zero phase exactly three labels must be recognised as movement with a
                    // known scope; two or four fails.
                    sample.zeroMembership177 = phase == "zero" && sample.labels.Count(l => l.recognizedMovement177 && l.scopeKnown177) == 3;
                    var failed = sample.labels.Where(l => !l.inside || !l.fits || !l.glyphsPresent).ToList();
                    // A pass needs at least one label, no failing label, membership in the zero
                    // phase, and the state rule that fits the phase.
                    sample.passed = sample.labels.Count > 0 && failed.Count == 0 && (phase != "zero" || sample.zeroMembership177)
                        && (sample.exactStateExpected ? sample.stateSame && sample.filesSame : sample.boundNativeRun);
                    // One failing label in any language clears geometryMatched for the whole run,
                    // and nothing here sets it back.
                    if (failed.Count > 0) p.geometryMatched = false;
                    // The first reason that applies is used: no labels, changed state in an exact
                    // phase, changed save files, otherwise the failing labels' details.
                    if (!sample.passed)
                        sample.failure = sample.labels.Count == 0 ? "no first-path labels" : !sample.stateSame && sample.exactStateExpected ? "state changed" : !sample.filesSame ? "save family changed"
                            : string.Join("; ", failed.Select(l => l.name + " [inside=" + l.inside + ", fits=" + l.fits + ", glyphsPresent=" + l.glyphsPresent + ", quadInside=" + l.quadInside
                                + ", rule177=" + l.rule177 + ", rejections177=" + string.Join("|", l.rejections177) + "]"));
                    p.localeSamples.Add(sample);
                    phaseSamples.Add(sample);
                }
                Start170Require(PortLocalization142.Select(initial), "initial language restored after " + phase);
                yield return SettleFrame();
                // This covers every sample collected so far across all phases, not only the ones
                // from this call.
                p.localeReadOnly = p.localeSamples.All(s => s.passed);
                Start170Require(phaseSamples.All(s => s.passed), "eleven transient locale receipts " + phase + ": "
                    + string.Join(" / ", phaseSamples.Where(s => !s.passed).Select(s => s.code + ":" + s.failure)));
            }
        }

        /// <summary>
        /// Runs the fresh start journey through its host, RunStart170Proof (PortApp.Start170Proof.cs).
        /// </summary>
        IEnumerator RunStartJourney170Scenario(string directory)
        {
            // Only forwards to RunStart170Proof, which drives the session and owns its files.
            yield return RunStart170Proof(directory);
        }
    }
}
