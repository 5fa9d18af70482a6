// The data half of Mouse137Harness (PortApp.Mouse137Harness.cs): the run's fields, the fixture event
// counters, and the settle, press, capture, purchase, snapshot and guard helpers its steps call.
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
        private sealed partial class Mouse137Harness
        {
            /// <summary>
            /// The proof record that every handler and helper here writes into; it is handed on
            /// unchanged to each Mouse137RenderSteps built by Render.
            /// </summary>
            public Mouse137Proof p;
            public PortApp app;
            public string output;
            /// <summary>
            /// Realtime origin of the run: each elapsed stamp in notices, events, hunt ends and
            /// wallSeconds is Time.realtimeSinceStartup minus this value.
            /// </summary>
            public float started;
            public PortGame original;
            /// <summary>
            /// The game under test; all click counts, combat timers and hunt results are read from
            /// fixture.State, never from original.
            /// </summary>
            public PortGame fixture;
            public GameObject holder;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture captures;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public string oldScreen;
            public GameObject oldSelection;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            /// <summary>
            /// These four delegates are built once in the constructor from the handlers below and
            /// kept here, so the same instances can be attached to the fixture's notice, log,
            /// combat and creature events.
            /// </summary>
            public Action<string> notices;
            public Application.LogCallback logger;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public bool bound;
            /// <summary>
            /// Null outside a hunt; each handler still updates the run-wide counters on p but skips
            /// the per-hunt ones while this is null.
            /// </summary>
            public Mouse137Hunt activeHunt;
            /// <summary>
            /// Combat timer at the most recent movement click, set by CapturePointer.
            /// </summary>
            public float lastMoveCore;
            public bool threatCaptured;
            public bool resultCaptured;
            public bool secondStartCaptured;

            internal Mouse137Harness()
            {
                notices = OnNotice;
                logger = OnLog;
                combat = OnCombat;
                creature = OnCreature;
            }

            /// <summary>
            /// Each notice is stored as "frame|elapsed|operation|message", so a notice can be
            /// traced to the press or click that was running when it arrived.
            /// </summary>
            void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                // Only notices that begin with the exact ordinal prefix count as save failures; a
                // null message is recorded but never counted.
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Only LogType.Exception entries are counted; errors, warnings and plain logs pass
            /// through without being recorded.
            /// </summary>
            void OnLog(string message, string stack, LogType type)
            {
                if (type != LogType.Exception) return;
                p.runtimeExceptions++;
                p.events.Add("Exception:" + message + " " + stack);
            }

            /// <summary>
            /// Start and Exit only count, while BossVictory and Death also settle the run. Each
            /// settlement bumps p.settlements even outside a hunt, but only an active hunt gets its
            /// outcome and end figures.
            /// </summary>
            void OnCombat(string evt)
            {
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                if (evt == "Start") { p.nativeStarts++; if (activeHunt != null) activeHunt.starts++; }
                if (evt == "Exit") p.nativeExits++;
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    p.settlements++;
                    if (activeHunt == null) return;
                    activeHunt.settled = true;
                    activeHunt.outcome = evt == "BossVictory" ? "victory" : "death";
                    // From here on the hunt's end figures are copied from fixture.State at the
                    // moment the settling event fires, so they show the state just before any
                    // later step changes it.
                    activeHunt.endWall = Time.realtimeSinceStartup - started;
                    activeHunt.endCore = fixture.State.combatTimer;
                    activeHunt.endClicks = fixture.State.movementClicks;
                    activeHunt.kills = fixture.State.combatKills;
                    activeHunt.health = fixture.State.currentHealth;
                    activeHunt.combatCoins = fixture.State.combatCoins;
                    activeHunt.coinsAfter = fixture.State.coins;
                }
            }

            /// <summary>
            /// Ignores null and non-boss enemies. For a boss, killed true counts a kill and false
            /// counts a spawn, both run-wide and for the active hunt.
            /// </summary>
            void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            /// <summary>
            /// The render-side steps of the same run (PortApp.Mouse137Steps.cs), bound to this run's state.
            /// </summary>
            Mouse137RenderSteps Render() => new Mouse137RenderSteps { p = p, app = app, fixture = fixture, activeHunt = activeHunt, captures = captures, output = output, es = es, started = started };

            /// <summary>
            /// One frame, then the end of that frame, then a forced canvas rebuild, so layout and
            /// rendering have caught up before wallSeconds is stamped and the next check reads the
            /// UI.
            /// </summary>
            IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                p.wallSeconds = Time.realtimeSinceStartup - started;
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast at its centre and records the pointer receipt.
            /// </summary>
            void Press(string name)
            {
                // The operation label is set before the click, so notices and combat events raised
                // by the click are tagged with this press.
                p.operation = "press:" + name;
                Canvas.ForceUpdateCanvases();
                // Only buttons active in the hierarchy are searched (includeInactive false), and
                // the first interactable one whose object name or child Text label equals name
                // wins; the requirement below fails when none exists.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                Mouse137Require(button != null, "button present and interactable: " + name);
                var rect = (RectTransform)button.transform;
                // With a null camera the world point is taken as the screen point, so the button's
                // rect centre becomes the pointer position used for the raycast.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PortState s = fixture.State;
                var pointer = new Mouse137Pointer { action = name, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, beforeClicks = s.movementClicks, core = s.combatTimer, x = point.x, y = point.y };
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // Only the topmost raycast hit gets the click; ExecuteHierarchy walks up from it
                // to the first object with a click handler and returns that object, or null when
                // nothing handles it.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = fixture.State.movementClicks;
                // A click counts only when the handling object is the button itself; an overlay on
                // top, or a parent that takes the click, leaves matched false and fails the
                // requirement below.
                pointer.matched = pointer.accepted = handled == button.gameObject;
                p.pointers.Add(pointer);
                Mouse137Require(pointer.matched, "first raycast reaches " + name + "; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            /// <summary>
            /// Press runs at once; the caller resumes only after Settle has let one full frame
            /// render.
            /// </summary>
            IEnumerator PressAndSettle(string name)
            {
                Press(name);
                yield return Settle();
            }

            /// <summary>
            /// A movement click on the combat view at an arena point through the first raycast. It
            /// counts as accepted when exactly one click was spent and the hero's stored destination
            /// is that point.
            /// </summary>
            void CapturePointer(Vector2 target)
            {
                PortState st = fixture.State;
                var view = (RectTransform)app.combatView.transform;
                // Arena coordinates are scaled to the combat view's rect size, and y is negated
                // because arena y grows downward while the view's local y grows upward. For
                // example, on a 1600-wide arena and an 800-wide view, target x 1120 becomes local
                // x 560.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(target.x / fixture.OriginalCanvasWidth * view.rect.width, -target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                p.operation = "movement click";
                var pointer = new Mouse137Pointer { action = "movement", movement = true, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, beforeClicks = st.movementClicks, core = st.combatTimer, x = point.x, y = point.y, targetX = target.x, targetY = target.y };
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                pointer.handler = handled != null ? handled.name : "<none>";
                // st is the fixture's state object read before the click, so this reads the click
                // count after the click's handlers have run.
                pointer.afterClicks = st.movementClicks;
                pointer.storedX = st.player.targetX; pointer.storedY = st.player.targetY;
                pointer.matched = handled == app.combatView.gameObject;
                // Accepted needs exactly one click spent (for example 5 before and 4 after) and
                // the hero's stored destination within 1 unit of the target.
                pointer.accepted = pointer.afterClicks == pointer.beforeClicks - 1 && Vector2.Distance(new Vector2(pointer.storedX, pointer.storedY), target) < 1f;
                p.pointers.Add(pointer);
                // Recorded before the requirement, so lastMoveCore holds this click's combat timer
                // even when the check fails.
                lastMoveCore = st.combatTimer;
                Mouse137Require(pointer.matched && pointer.accepted, "first raycast native movement click; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            /// <summary>
            /// Capture, Buy and AfterHunt each build a fresh Mouse137RenderSteps from the current
            /// fields, so the active hunt and other values are taken at the moment of the call.
            /// </summary>
            IEnumerator Capture(string file) => Render().Text161Persist(file);

            IEnumerator Buy(string id, bool ui) => Render().Mouse137TransactDuringRender(id, ui);

            IEnumerator AfterHunt() => Render().Mouse137ExerciseRender();

            /// <summary>
            /// The normal profiles guarded at the start must still be the same files with the same
            /// bytes.
            /// </summary>
            void CheckGuards()
            {
                List<string> now = Campaign107NormalSavePaths();
                // Unchanged means the same number of normal save paths, each guarded path still
                // listed and present on disk, and each file's SHA-256 equal to the hash taken when
                // it was guarded; a deleted, added or rewritten profile makes this false.
                p.existingSavesUnchanged = now.Count == p.guardedSaves.Count && p.guardedSaves.All(f => now.Contains(f.path) && File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256);
                Mouse137Require(p.existingSavesUnchanged, "existing normal saves unchanged; " + p.operation);
            }

            string ChronicleSnapshot()
            {
                // A pipe-joined string of the chronicle counters and selections, so two moments
                // can be compared by string equality.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            string JournalSnapshot()
            {
                // Serialises the journal's in-memory records the same way a journal save does, for
                // comparison against other snapshots.
                return JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
            }

            string JournalHash()
            {
                // A missing journal file yields "<missing>", which cannot equal any hash, so a
                // vanished file reads as a change.
                return File.Exists(p.profile + ".journal.json") ? ProgressionSha256(p.profile + ".journal.json") : "<missing>";
            }

            bool JournalReady()
            {
                // Ready means nothing is unsaved, saving and observing are allowed, and the
                // journal is either loaded from its primary file or brand new with an empty view
                // and no journal file on disk.
                return !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve
                    && (journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                        || journal.StorageState == PortJournalStorageState.Fresh && journal.ViewSource == PortJournalViewSource.Empty && !File.Exists(p.profile + ".journal.json"));
            }

            string TrailSnapshot()
            {
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }
        }
    }
}
