// The data half of EarnedWeapon168Run (PortApp.EarnedWeapon168Run.cs): the fields RunEarnedWeapon168 reads, its
// event handlers, and the settle/press/pointer/capture helpers it drives the native UI with
// (CaptureWeapon168Frame, PortApp.EarnedWeapon168Capture.cs, is its frame capture).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarnedWeapon168Run
        {
            /// <summary>
            /// Holds one earned-weapon-168 run's state and the helpers its driver calls. The On*
            /// handlers add frame-stamped lines to the proof p and count native lifecycle events.
            /// They fill the active hunt's start witness and settlement from fixture.State as each
            /// event arrives. Press and Move act on the UI only through the first EventSystem
            /// raycast hit at the target point, and record readiness or pointer entries in p before
            /// checking them with Weapon168Require. Settle, SettleCoins and the capture helpers
            /// wait frames or real time, rebuild canvases and then check that no save failed and no
            /// exception was logged.
            /// </summary>
            public PortApp app;
            public Weapon168Proof p;
            /// <summary>
            /// Real-time baseline: every elapsed value recorded in p, in the hunts and in readiness
            /// entries is Time.realtimeSinceStartup minus this.
            /// </summary>
            public float started;
            public string output;
            public PortGame original;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture captures;
            public bool bound;
            /// <summary>
            /// Stays -1 until a BossVictory or Death event stamps the frame; each later settlement
            /// overwrites it.
            /// </summary>
            public int resultFrame = -1;
            /// <summary>
            /// While null, events are still counted in p but no hunt fields are written; Move
            /// dereferences it, so a hunt must be active before any movement click.
            /// </summary>
            public Weapon168Hunt activeHunt;
            /// <summary>
            /// Starts at -100 and then holds the combat timer of the most recent Move click, set
            /// even when that click is later rejected.
            /// </summary>
            public float lastMoveCore = -100f, nextObservation;
            public bool attackCaptured;
            public HashSet<string> observedAttacks = new HashSet<string>();
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;

            /// <summary>
            /// Each notice becomes "frame|elapsed|operation|message", e.g. frame 900, 12.5 s in,
            /// operation "buy", message "Saved" gives "900|12.5|buy|Saved". Only messages starting
            /// exactly (ordinal, case-sensitive) with "Save failed: " raise saveFailures, which
            /// RequireHealthy turns into a failure; a null message is stored but never counted.
            /// </summary>
            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Counts the native lifecycle events and fills the active hunt's start witness and
            /// settlement from the game's own Start, Exit, BossVictory and Death events.
            /// </summary>
            internal void OnCombat(string evt)
            {
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                // Every Start raises the run-wide count; the hunt's witness is overwritten on each
                // Start, so it reflects the latest one.
                if (evt == "Start")
                {
                    p.nativeStarts++;
                    if (activeHunt != null)
                    {
                        activeHunt.starts++;
                        activeHunt.nativeStartFrame = Time.frameCount;
                        activeHunt.nativeStartHealth = fixture.State.currentHealth;
                        activeHunt.nativeStartClicks = fixture.State.movementClicks;
                        activeHunt.nativeStartCapacity = fixture.State.maxMovementClicks;
                        activeHunt.nativeStartCore = fixture.State.combatTimer;
                        // A full JsonUtility snapshot of the state as it stood at Start, kept
                        // beside the single values read above.
                        activeHunt.nativeStartRam = JsonUtility.ToJson(fixture.State);
                    }
                }
                if (evt == "Exit") p.nativeExits++;
                // Both outcomes count as one settlement; any event other than Start, Exit,
                // BossVictory or Death is only logged.
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    resultFrame = Time.frameCount;
                    p.settlements++;
                    if (activeHunt != null)
                    {
                        activeHunt.settled = true;
                        // Outcome is only ever "victory" or "death", and the end values are read
                        // from fixture.State at the moment of the event.
                        activeHunt.outcome = evt == "BossVictory" ? "victory" : "death";
                        activeHunt.endWall = Time.realtimeSinceStartup - started;
                        activeHunt.endCore = fixture.State.combatTimer;
                        activeHunt.endClicks = fixture.State.movementClicks;
                        activeHunt.kills = fixture.State.combatKills;
                        activeHunt.health = fixture.State.currentHealth;
                        activeHunt.combatCoins = fixture.State.combatCoins;
                        activeHunt.coinsAfter = fixture.State.coins;
                    }
                }
            }

            /// <summary>
            /// Null enemies and non-boss enemies are dropped before anything is counted or logged;
            /// a boss line reads "frame|nativeBoss|True|id|health/max" on a kill and "False" on a
            /// spawn.
            /// </summary>
            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            /// <summary>
            /// Only LogType.Exception is counted; errors, warnings and assertions pass without
            /// effect on the health check.
            /// </summary>
            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            internal void RequireHealthy()
            {
                // The failure text carries the current operation and last notice, so a failure
                // shows where the run stood.
                Weapon168Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
            }

            /// <summary>
            /// One frame, then 0.21 s of unscaled time (so a zero timeScale cannot stall it), then
            /// a forced canvas rebuild so layout read afterwards is current, then the health check.
            /// </summary>
            internal IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
                RequireHealthy();
            }

            internal string JournalJson()
            {
                // Serialises the in-memory records, copied into a new list, in the same wrapper
                // type as the journal file; compare with JournalHash for the on-disk side.
                return JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
            }

            internal string JournalHash()
            {
                // "<missing>" stands in for an absent file so a hash comparison still tells absent
                // apart from present.
                if (!File.Exists(p.profile + ".journal.json")) return "<missing>";
                return ProgressionSha256(p.profile + ".journal.json");
            }

            internal bool JournalReady()
            {
                // Because && binds tighter than ||, the inner group accepts two pairings only:
                // Ready with the Primary view, or Fresh with no view and no journal file on disk;
                // both also need no unsaved observations and saving and observing allowed.
                return !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve
                    && (journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                        || journal.StorageState == PortJournalStorageState.Fresh && journal.ViewSource == PortJournalViewSource.None && !File.Exists(p.profile + ".journal.json"));
            }

            internal string ChronicleSummary()
            {
                // Fields joined by "|" in a fixed order, with booleans printed as True/False, so
                // two summaries taken at different points can be compared as strings.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            internal string TrailSummary()
            {
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }

            /// <summary>
            /// Waits (at most three real seconds) until the named button, inside the named parent
            /// when one is given (there the row's own "Claim …" button answers to "Claim"), is
            /// active, interactable, fully shown and the first raycast hit at its centre; records
            /// the readiness, then presses it through that first hit and settles.
            /// </summary>
            internal IEnumerator Press(string name, string parent = null)
            {
                // The action label is "parent/name" when scoped, so readiness entries for
                // same-named buttons in different rows stay distinct.
                var readiness = new Weapon168Readiness { action = parent == null ? name : parent + "/" + name, phase = p.operation, startFrame = Time.frameCount };
                float deadline = Time.realtimeSinceStartup + 3f;
                Button button = null;
                PointerEventData data = null;
                List<RaycastResult> hits = new List<RaycastResult>();
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    // The scope is the first active Transform under the canvas with the parent's
                    // name; when none exists yet, button stays null and the loop keeps polling
                    // until the deadline.
                    Transform scope = parent == null ? app.canvas.transform : app.canvas.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == parent);
                    // A button matches by its object name, by the text of its first child Text
                    // (null when it has none, so no match), or, only when scoped, by the prefix
                    // name followed by a space.
                    button = scope == null ? null : scope.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name || b.GetComponentInChildren<Text>()?.text == name || parent != null && b.name.StartsWith(name + " ", StringComparison.Ordinal));
                    readiness.observations++;
                    readiness.active = button != null && button.gameObject.activeInHierarchy;
                    readiness.buttonInteractable = readiness.active && button.IsInteractable();
                    // With no CanvasGroup above the button, alpha counts as 1 and the group check
                    // passes; otherwise every group must be interactable and block raycasts, and
                    // the faintest alpha must be at least 0.99.
                    var groups = readiness.active ? button.GetComponentsInParent<CanvasGroup>() : new CanvasGroup[0];
                    readiness.minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha);
                    readiness.groupsReady = groups.All(g => g.interactable && g.blocksRaycasts) && readiness.minimumAlpha >= .99f;
                    hits.Clear();
                    if (readiness.active)
                    {
                        RectTransform rect = (RectTransform)button.transform;
                        // The button's rect centre goes to world space and then to screen space
                        // with a null camera, which maps it as for a Screen Space Overlay canvas.
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    readiness.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    // GetEventHandler walks up from the top hit to the first IPointerClickHandler;
                    // it must be the button itself, not a covering graphic. Hits are filled only
                    // when the button is active, so button is never null here.
                    readiness.firstHitMatched = hits.Count > 0 && ExecuteEvents.GetEventHandler<IPointerClickHandler>(hits[0].gameObject) == button.gameObject;
                    readiness.ready = readiness.buttonInteractable && readiness.groupsReady && readiness.firstHitMatched;
                    // Polls once per frame until ready or until three real seconds have passed.
                    if (readiness.ready || Time.realtimeSinceStartup >= deadline) break;
                    yield return null;
                }
                readiness.endFrame = Time.frameCount;
                readiness.elapsed = Time.realtimeSinceStartup - started;
                // Copies the lifecycle counters at the end of the wait, so the entry shows which
                // native events had happened before the press.
                readiness.nativeStarts = p.nativeStarts; readiness.nativeVictories = p.nativeVictories; readiness.nativeDeaths = p.nativeDeaths; readiness.nativeExits = p.nativeExits; readiness.settlements = p.settlements;
                p.readiness.Add(readiness);
                Weapon168Require(readiness.ready, "native first-hit ready " + readiness.action + "; first=" + readiness.firstHit);
                // The click is sent to the top hit and bubbles up the hierarchy as a real click
                // would; handled is the object that consumed it.
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                readiness.handler = handled != null ? handled.name : "<none>";
                Weapon168Require(handled == button.gameObject, "first raycast reaches " + readiness.action + "; handler=" + readiness.handler);
                yield return Settle();
            }

            /// <summary>
            /// One movement click on the combat view at a point of the original canvas, through
            /// the first raycast, recording the click count before and after.
            /// </summary>
            internal void Move(Vector2 target)
            {
                // st is read before and after the click; acceptance compares the movement click
                // counts on it.
                var st = fixture.State;
                var pointer = new Weapon168Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt.index, core = st.combatTimer, x = target.x, y = target.y, beforeClicks = st.movementClicks, bossSpawned = st.bossSpawned, movement = true };
                Canvas.ForceUpdateCanvases();
                var view = (RectTransform)app.combatView.transform;
                // The target is in original-canvas units with y measured down from the top. E.g.
                // original width 1000, view width 500, x 200 lands at xMin+100; original height
                // 800, view height 400, y 100 lands at yMax-50.
                var screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                var data = new PointerEventData(es) { position = screen, button = PointerEventData.InputButton.Left };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = st.movementClicks;
                pointer.targetX = st.player.targetX; pointer.targetY = st.player.targetY;
                pointer.storedX = st.player.x; pointer.storedY = st.player.y;
                pointer.matched = handled == app.combatView.gameObject;
                // Accepted only when the click consumed exactly one movement click; no change, or
                // a change of two, fails.
                pointer.accepted = pointer.afterClicks == pointer.beforeClicks - 1;
                p.pointers.Add(pointer);
                lastMoveCore = st.combatTimer;
                Weapon168Require(pointer.matched && pointer.accepted, "native first-hit combat movement; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            internal IEnumerator Capture(string file)
            {
                // Returns the capture iterator itself, so a caller yielding it runs it as a nested
                // iterator.
                return CaptureWeapon168Frame(file);
            }

            /// <summary>
            /// Lets the screen prepared for this capture render one frame before the capture
            /// measures it, with the run still healthy.
            /// </summary>
            internal IEnumerator ShowWeapon168Capture(string file)
            {
                yield return null;
                RequireHealthy();
            }

            /// <summary>
            /// At the end of the captured frame: the layout is rebuilt once more and the wall time
            /// stamped, so the geometry read next belongs to this frame.
            /// </summary>
            internal void SettleWeapon168Frame()
            {
                Canvas.ForceUpdateCanvases();
                p.wallSeconds = Time.realtimeSinceStartup - started;
            }

            /// <summary>
            /// Waits (at most three real seconds) for the coin counter to finish its tween to the
            /// value after the purchase, and records the text it settled on.
            /// </summary>
            internal IEnumerator SettleCoins()
            {
                float deadline = Time.realtimeSinceStartup + 3f;
                // The expected text is fixed once from the post-purchase coin total, formatted as
                // the counter formats numbers.
                string expected = PortWidgets.Number(fixture.State.coins);
                Text label = null;
                while (true)
                {
                    // The label is looked up again each frame, since the screen may rebuild it
                    // while the wait runs.
                    label = app.screenRoot.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == "Resource value 0");
                    var tween = label == null ? null : label.GetComponent<PortCounterTween>();
                    // Settled only when the text matches and the label has no counter tween or
                    // that tween is disabled.
                    p.purchasedCounterSettled = label != null && label.text == expected && (tween == null || !tween.enabled);
                    if (p.purchasedCounterSettled || Time.realtimeSinceStartup >= deadline) break;
                    yield return null;
                }
                // The text is recorded even after a timeout, and is null if the label was never
                // found.
                p.purchasedCoinText = label != null ? label.text : null;
                yield return Settle();
            }

            internal bool ProfileMatchesState()
            {
                // The file is parsed into PortState and serialised again, so only the fields
                // JsonUtility writes are compared and formatting in the file does not matter; a
                // missing file yields false.
                return File.Exists(p.profile) && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile))) == JsonUtility.ToJson(fixture.State);
            }
        }
    }
}
