// The data half of QaSession (PortApp.BuildChoice160Run.cs), the earned146900 build choice 160 session: its
// fields, event handlers and the helpers Build160Program drives the UI with, and
// RunBuildChoice160Probe, the entry SmokeRun calls, which runs RunBuild160Proof (PortApp.BuildChoice160.cs).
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
        private sealed partial class QaSession
        {
            public PortApp app;
            /// <summary>
            /// Proof record that every handler and helper below writes into.
            /// </summary>
            public Build160Proof p;
            public string output;
            /// <summary>
            /// Real-time start. Notice, event and hunt timings are in seconds since this value.
            /// </summary>
            public float started;
            public PortGame original;
            /// <summary>
            /// The PortGame whose State the handlers and helpers read, and the owner that
            /// CheckServicesOwned expects for every service.
            /// </summary>
            public PortGame fixture;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            public GameObject holder;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortLegacyJourney legacy;
            public PortQaFrameCapture captures;
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;
            public bool bound;
            /// <summary>
            /// Frame of the last victory or death, set by OnCombat.
            /// </summary>
            public int resultFrame;
            /// <summary>
            /// Hunt that combat and boss events are attributed to. While it is null, only the
            /// proof-wide counters change, and pointers and frames record hunt 0.
            /// </summary>
            public Build160Hunt activeHunt;
            /// <summary>
            /// combatTimer value taken at the last MovePointer click.
            /// </summary>
            public float lastMoveCore;
            public float nextObservation;
            public bool threatCaptured;

            /// <summary>
            /// Build160Program drives the whole session through the helpers below.
            /// </summary>
            internal IEnumerator Run() => Build160Program();

            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                // Each notice is logged as frame|seconds|current operation|message, so it can be
                // traced to the step that raised it. Save failures are counted, and RequireHealthy
                // then fails the run.
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// A victory and a death both settle the active hunt and count as one settlement.
            /// </summary>
            internal void OnCombat(string evt)
            {
                // Every event is logged with the current operation before any filtering.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                if (evt == "Start")
                {
                    p.nativeStarts++;
                    // A start also stamps the hunt's start time. A later start in the same hunt
                    // overwrites that time while starts keeps counting.
                    if (activeHunt != null) { activeHunt.starts++; activeHunt.startWall = Time.realtimeSinceStartup - started; }
                }
                if (evt == "Exit") p.nativeExits++;
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    // resultFrame and the settlement count change even when no hunt is active.
                    resultFrame = Time.frameCount;
                    p.settlements++;
                    if (activeHunt != null)
                    {
                        activeHunt.settled = true;
                        activeHunt.outcome = evt == "BossVictory" ? "victory" : "death";
                        activeHunt.endWall = Time.realtimeSinceStartup - started;
                        // End values are read from fixture.State when the event arrives.
                        activeHunt.endCore = fixture.State.combatTimer;
                        activeHunt.endClicks = fixture.State.movementClicks;
                        activeHunt.kills = fixture.State.combatKills;
                        activeHunt.health = fixture.State.currentHealth;
                        activeHunt.combatCoins = fixture.State.combatCoins;
                        activeHunt.coinsAfter = fixture.State.coins;
                    }
                }
            }

            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                // A null enemy or a non-boss creature is ignored and not logged.
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                // The log row holds killed as True or False, the enemy id, and its health over max
                // health at that moment.
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            internal void OnLog(string message, string stack, LogType type)
            {
                // Only exceptions are counted and logged.
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            void RequireHealthy()
            {
                // Fails the run at the first save failure or runtime exception, naming the current
                // operation and the last notice.
                Build160Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
            }

            void WriteProof()
            {
                // Elapsed wall time is stamped before the health check, so it is set even when
                // that check throws.
                p.wallSeconds = Time.realtimeSinceStartup - started;
                RequireHealthy();
            }

            IEnumerator Hold()
            {
                // Yields a frame, then waits 0.21 s of real time, which Time.timeScale does not
                // affect. It then rebuilds the canvases and checks health.
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
                RequireHealthy();
            }

            static string OfflineProgressOffer(PortState state) => Build160OfferJson(state);

            /// <summary>
            /// The state JSON with the save time and the pending offline offer cleared, the only
            /// fields native journey entry may change.
            /// </summary>
            static string JournalDigest(string stateJson) => ClearPendingOffline(stateJson);

            /// <summary>
            /// Snapshot of the in-memory journal records in the save shape, for before-and-after
            /// comparison.
            /// </summary>
            string JourneyJournalDigest() => JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });

            /// <summary>
            /// When the journal file is absent, this returns "&lt;missing&gt;" instead of throwing.
            /// </summary>
            string JourneyJournalHash() => File.Exists(p.profile + ".journal.json") ? ProgressionSha256(p.profile + ".journal.json") : "<missing>";

            /// <summary>
            /// The copied journal is bound to this profile, ready from its primary file and has
            /// nothing unsaved.
            /// </summary>
            bool JourneyJournalMatchesSource()
            {
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                    && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }

            string ChronicleDigest()
            {
                // Pipe-joined digest of the chronicle fields; two digests are equal only if every
                // field is.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|"
                    + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            /// <summary>
            /// Pipe-joined digest of the trail's four flags.
            /// </summary>
            string TrailDigest() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;

            /// <summary>
            /// Hashes the five normal saves named in the guards file: before the run (final false)
            /// against their expected state, after it (final true) against the state before.
            /// </summary>
            internal void LoadNormalSettings(bool final)
            {
                // Every guard is checked in the same way; final only decides which half of its
                // fields is written.
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path); string sha = null, error = null;
                    // A hashing error is kept as text instead of being thrown, and
                    // Manual153ShouldMatch receives it to decide the match.
                    try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception exception) { error = exception.ToString(); }
                    bool matches = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, error);
                    // A guard matches at the end only if it also matched before. A save that was
                    // off at the start stays unmatched even if it later returns to its expected
                    // state.
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = error; guard.matched = guard.beforeMatched && matches; continue; }
                    guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = error; guard.beforeMatched = matches;
                }
                if (final)
                {
                    // The guards file itself is rehashed, so an edit to it during the run also
                    // counts as a change.
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    // Requires exactly five guards, every one matched, and an unchanged
                    // guards-file hash. Four guards that all match still fails.
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            /// <summary>
            /// The profile and the four services must each be owned by the fixture and bound to
            /// this profile's own path.
            /// </summary>
            void CheckServicesOwned()
            {
                // Cleared first so a repeated call replaces the list instead of appending to it.
                p.bindings.Clear();
                // The profile binding checks by reference that app.game is the fixture itself.
                p.bindings.Add(new Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true,
                    ownerMatches = ReferenceEquals(app.game, fixture), pathMatches = Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                // The three arrays are parallel: index i gives a service, its label and its file
                // suffix after the profile path, for example Journal with profile +
                // ".journal.json".
                object[] services = { journal, dig, trail, legacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int i = 0; i < services.Length; i++)
                {
                    // Each service's "path" and "game" fields are read through Manual150Field. A
                    // null or empty path marks the service as not loaded.
                    string path = Manual150Field(services[i], "path") as string;
                    p.bindings.Add(new Manual150Binding { service = names[i], path = path, expectedPath = p.profile + suffixes[i], loaded = !string.IsNullOrEmpty(path),
                        ownerMatches = Manual150Field(services[i], "game") == (object)fixture, pathMatches = Manual150SamePath(path, p.profile + suffixes[i]) });
                }
                // Owned only when all five bindings exist and each matches in both owner and path.
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
            }

            /// <summary>
            /// Waits up to three seconds of real time until the button with this name or label (under an ancestor
            /// named parent, when one is given) is active, interactable and the first raycast hit
            /// at its centre, then clicks it through the EventSystem.
            /// </summary>
            IEnumerator ClickButton(string name, string parent)
            {
                // The loop retries once per frame until the button is ready. After three seconds
                // of real time, Build160Require fails it.
                float began = Time.realtimeSinceStartup;
                Button button; PointerEventData data; var hits = new List<RaycastResult>();
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    // The first active button by name or label is chosen before interactability is
                    // tested. A non-interactable first match therefore keeps the loop waiting even
                    // if a later match is usable.
                    button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => (b.name == name || b.GetComponentInChildren<Text>()?.text == name)
                        && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                    // Hits and data are reset on each pass, so a raycast from an earlier frame is
                    // never clicked.
                    hits.Clear(); data = null;
                    if (button != null && button.IsInteractable())
                    {
                        var rect = (RectTransform)button.transform;
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                        // Ready only when the topmost hit lies inside this button, such as its
                        // label Text, found through GetComponentInParent. A hit on a covering
                        // panel keeps the loop waiting.
                        if (hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>() == button) break;
                    }
                    Build160Require(Time.realtimeSinceStartup - began < 3f, "ready first-hit native button " + name);
                    yield return null;
                }
                PortState st = fixture.State;
                // data and hits[0] come from the pass that broke the loop.
                var pointer = new Build160Pointer { action = name, frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = data.position.x, y = data.position.y, firstHit = hits[0].gameObject.name, bossSpawned = st.bossSpawned };
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                pointer.handler = handled != null ? handled.name : "<none>";
                // afterClicks is read from fixture.State after the click.
                pointer.afterClicks = fixture.State.movementClicks;
                // Matched only when the click handler found up the hierarchy is the button itself.
                pointer.matched = handled == button.gameObject;
                pointer.accepted = pointer.matched;
                p.pointers.Add(pointer);
                Build160Require(pointer.matched, "first raycast reaches " + name + "; first=" + pointer.firstHit + " handler=" + pointer.handler);
                RequireHealthy();
            }

            /// <summary>
            /// Buys one level of a node through the Inspector's own buy button and records it as a
            /// transaction; the profile reread from disk must already hold the purchase.
            /// </summary>
            IEnumerator BuyUpgrade(string id)
            {
                PortState st = fixture.State;
                var t = new Build160Transaction { kind = "purchase", id = id, invocation = "first-hit Inspector UI", provenance = "earned146900 build choice",
                    frame = Time.frameCount, cost = fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = st.achievementStats.upgradesPurchased,
                    coinsBefore = st.coins, tokensBefore = st.bossTokens, eligible = fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st) };
                // Recorded before the checks, so a refused or failed purchase still appears in the
                // proof.
                p.transactions.Add(t);
                Build160Require(t.eligible, "native purchase eligibility " + id);
                // Opens the Inspector only when none is open or it shows another node, then Hold
                // gives it time to build.
                if (app.treeInspector == null || app.inspectedNodeId != id) { p.operation = "open Inspector:" + id; app.OpenTreeInspector(id, false, true); yield return Hold(); }
                p.operation = "Inspector buy " + id;
                yield return ClickButton("Inspector buy " + id, null);
                // State is fetched again after the click, so the after-values come from whatever
                // object fixture.State now returns.
                st = fixture.State;
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens;
                t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
                // The purchase is committed only when level and counter rose by one, coins fell by
                // the cost within .001, and the disk JSON equals memory. For example, 200 coins, a
                // cost of 80 and 120 left passes.
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001
                    && JsonUtility.ToJson(disk) == t.afterState;
                // Zero-cost purchases are counted only once committed.
                if (t.committed && t.cost == 0d) p.zeroCostPurchases++;
                Build160Require(t.committed, "actual native purchase deltas and committed disk " + id);
                yield return ClickButton("Inspector close", null);
                yield return Hold();
            }

            /// <summary>
            /// Sends one movement click at the given canvas point through the combat view. x and y
            /// are where the hero stood when the click was sent.
            /// </summary>
            void MovePointer(Vector2 target)
            {
                PortState st = fixture.State;
                var view = (RectTransform)app.combatView.transform;
                Canvas.ForceUpdateCanvases();
                // Maps original canvas units onto the view's rect: x from its left edge, y
                // downward from its top edge. For example, target (400,300) on an 800x600
                // original, with a view rect from (-800,-600) to (800,600), gives local (0,0).
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                var move = new Build160Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = st.player.x, y = st.player.y, targetX = target.x, targetY = target.y,
                    firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>", bossSpawned = st.bossSpawned, movement = true };
                // Only the topmost hit receives the click. With no hits nothing runs, handled
                // stays null and the check below fails.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                move.handler = handled != null ? handled.name : "<none>";
                move.afterClicks = fixture.State.movementClicks;
                // storedX and storedY are the destination the native code kept after the click.
                move.storedX = fixture.State.player.targetX; move.storedY = fixture.State.player.targetY;
                move.matched = handled == app.combatView.gameObject;
                // Accepted only if exactly one movement click was spent, for example 3 before and
                // 2 after.
                move.accepted = move.afterClicks == move.beforeClicks - 1;
                p.pointers.Add(move);
                // combatTimer is taken from st, the state read before the click.
                lastMoveCore = st.combatTimer;
                Build160Require(move.matched && move.accepted, "first raycast movement click accepted by native combat view; first=" + move.firstHit + " handler=" + move.handler);
            }

            /// <summary>
            /// Records one frame row for the current view and queues its native capture.
            /// </summary>
            IEnumerator Capture(string file)
            {
                Canvas.ForceUpdateCanvases();
                // Waits for the end of the frame so the row describes the finished frame.
                yield return new WaitForEndOfFrame();
                PortState st = fixture.State;
                // Width and height are the screen size at the moment of capture.
                p.frames.Add(new Build160Frame { file = file, screen = app.currentScreen, modal = app.modalId, frame = Time.frameCount, width = Screen.width, height = Screen.height,
                    hunt = activeHunt != null ? activeHunt.index : 0, stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks,
                    kills = st.combatKills, sword = fixture.Level("sword"), core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y,
                    coins = st.coins, combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled });
                // Fails the run if the capture reports failure, quoting its Error.
                Build160Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }
        }

        /// <summary>
        /// SmokeRun's entry point. Yielding the proof's enumerator makes Unity run it as a nested
        /// coroutine to completion.
        /// </summary>
        IEnumerator RunBuildChoice160Probe(string directory) { yield return RunBuild160Proof(directory); }
    }
}
