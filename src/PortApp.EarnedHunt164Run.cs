// Hunt164Session, the closure that EarnedHunt164HostRoutine (PortApp.EarnedHunt164Diagnostic.cs), the EarnedHunt164 host iterator, keeps its run state in:
// the fixture and services it binds, the native event observers (OnNotice notices, OnCombat combat, OnCreature
// creatures, OnLog log), the normal-guard check CheckNormalGuards, the restore checks MatchesLiveAccess/IsNotProofFile, and RunEarnedHunt164, the
// earned163900 hunt itself: a byte copy of the six-input source family, native StartJourney, one
// bounded Stage 1 hunt driven through first-hit Canvas clicks, the final checkpoints and a private
// reload (the Hunt164Proof policy in PortApp.Weapon168Hunt164Records.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Every field is public, so the hunt, its event handlers and the code that creates the
        /// session can all read and write the same run state without passing it around.
        /// </summary>
        private sealed class Hunt164Session
        {
            public PortApp app;
            public Hunt164Proof p;
            public string output;
            public float started;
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
            /// Stays -1 until OnCombat sees a BossVictory or Death event and stores that frame
            /// number.
            /// </summary>
            public int resultFrame = -1;
            public Hunt164Hunt activeHunt;
            /// <summary>
            /// Starting lastMoveCore at -100 lets the very first move pass the three-core-second
            /// spacing test (0 - (-100) = 100 ≥ 3). A nextObservation of 0 makes the first loop
            /// pass record an observation at once.
            /// </summary>
            public float lastMoveCore = -100f, nextObservation;
            public bool threatCaptured, bossCaptured;
            /// <summary>
            /// These delegates are added to the fixture's Notice, CombatEvent and CreatureEvent
            /// events and to Application.logMessageReceived; if one of them is null, += adds
            /// nothing.
            /// </summary>
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;

            internal void OnNotice(string message)
            {
                // Each row reads frame|seconds since start|operation|message, e.g. "412|3.5|native
                // Start Combat|Save failed: disk". A null message becomes an empty field, and the
                // null check below keeps StartsWith from being called on it.
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                // Only an ordinal prefix match counts. One counted failure makes every later
                // RequireHealthy call stop the run.
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Counts the native lifecycle events and fills the active hunt's start witness and
            /// settlement from the game's own Start, Exit, BossVictory and Death events.
            /// </summary>
            internal void OnCombat(string evt)
            {
                // Every event gets a row before any counting, including names that none of the
                // branches below handle.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                if (evt == "Start")
                {
                    p.nativeStarts++;
                    // activeHunt is null until the hunt record is created, so a Start seen earlier
                    // is counted but has no snapshot taken.
                    if (activeHunt != null)
                    {
                        activeHunt.starts++;
                        activeHunt.nativeStartFrame = Time.frameCount;
                        // These snapshots are taken at the moment of the game's own Start.
                        // beginWitnessMatched later requires 400 HP, 10 clicks, capacity 10 and a
                        // core timer of 0.
                        activeHunt.nativeStartHealth = fixture.State.currentHealth;
                        activeHunt.nativeStartClicks = fixture.State.movementClicks;
                        activeHunt.nativeStartCapacity = fixture.State.maxMovementClicks;
                        activeHunt.nativeStartCore = fixture.State.combatTimer;
                        activeHunt.nativeStartRam = JsonUtility.ToJson(fixture.State);
                    }
                }
                if (evt == "Exit") p.nativeExits++;
                // Victory and death each count as one settlement and stamp resultFrame, so two
                // settlements in one run show up in the counts.
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    resultFrame = Time.frameCount;
                    p.settlements++;
                    if (activeHunt != null)
                    {
                        activeHunt.settled = true;
                        // Inside this branch, any event other than BossVictory is Death.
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

            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                // Null enemies and ordinary enemies are dropped silently, with no count and no
                // row; only bosses are tracked.
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                // The bool concatenates as "True" or "False", e.g. "880|nativeBoss|True|7|0/500".
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            internal void OnLog(string message, string stack, LogType type)
            {
                // Only LogType.Exception is counted. Errors, asserts and warnings leave the
                // counter alone, while a single exception fails the next RequireHealthy.
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            /// <summary>
            /// Hashes each guarded normal save and compares it with its recorded state: once with
            /// final false before the run, once with final true after it; the final pass matches
            /// only when the earlier pass matched too.
            /// </summary>
            internal void CheckNormalGuards(bool final)
            {
                // For each guard, the file's presence and hash are read now. A hashing failure is
                // kept as error text instead of being thrown, so one unreadable guard does not
                // stop the loop.
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path); string sha = null, error = null;
                    try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception exception) { error = exception.ToString(); }
                    // The recorded expectation (guard.exists, guard.sha256) is compared with what
                    // was just read, error included.
                    bool matches = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, error);
                    // The after values go to their own fields, so the before values stay available
                    // for the proof.
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = error; guard.matched = guard.beforeMatched && matches; }
                    else { guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = error; guard.beforeMatched = matches; }
                }
                if (final)
                {
                    // The guard list file itself is hashed again. unchanged requires exactly five
                    // guards, all matched, and that file's hash equal to the one taken before the
                    // run.
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            internal bool MatchesLiveAccess(KeyValuePair<PortJourneyFeature, bool> pair)
            {
                bool value;
                // A key missing from previousAccess81 gives false, as does a key whose value
                // differs.
                return app.previousAccess81.TryGetValue(pair.Key, out value) && value == pair.Value;
            }

            internal bool IsNotProofFile(string path)
            {
                // The comparison is ordinal and case-sensitive against the combined path. The
                // proof file spelled another way (other casing, a relative form) therefore counts
                // as not the proof file.
                return !string.Equals(path, Path.Combine(output, "earned-hunt164-proof.json"), StringComparison.Ordinal);
            }

            void RequireHealthy()
            {
                // The failure text carries the current operation and the last notice, so the
                // stopping point can be traced.
                Hunt164Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
            }

            /// <summary>
            /// Settle waits one frame, then 0.21 real seconds (unaffected by Time.timeScale), then
            /// forces a canvas layout and checks health. Every call therefore costs at least about
            /// a fifth of a second.
            /// </summary>
            IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
                RequireHealthy();
            }

            /// <summary>
            /// The journal records are serialized in their current order. Before/after comparisons
            /// are plain string equality, so a reordering counts as a change.
            /// </summary>
            string JournalJson() => JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });

            /// <summary>
            /// The "&lt;missing&gt;" marker lets two states that both lack the file compare as
            /// equal.
            /// </summary>
            string JournalHash() => File.Exists(p.profile + ".journal.json") ? ProgressionSha256(p.profile + ".journal.json") : "<missing>";

            /// <summary>
            /// Ready means nothing is left unsaved and saving and observing are allowed. The
            /// journal must also be either loaded from its primary file, or fresh with no source
            /// and no journal file on disk at all.
            /// </summary>
            bool JournalReady()
            {
                return !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve
                    && (journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                        || journal.StorageState == PortJournalStorageState.Fresh && journal.ViewSource == PortJournalViewSource.None && !File.Exists(p.profile + ".journal.json"));
            }

            string ChronicleSummary()
            {
                // The pipe-joined summary is compared by string equality between the final and the
                // reloaded checkpoint.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            string TrailSummary() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;

            /// <summary>
            /// The profile and the four services must each be owned by the fixture and bound to
            /// this run's own profile path.
            /// </summary>
            void CheckServicesOwned()
            {
                // Clearing first lets the second call after the reload rebuild the list; appending
                // would push the count past 5 and fail fiveServicesOwned.
                p.bindings.Clear();
                // The profile entry's owner test is identity: app.game must be this very fixture
                // object.
                p.bindings.Add(new Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true,
                    ownerMatches = ReferenceEquals(app.game, fixture), pathMatches = Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                // These three arrays match up by index, so adding a service means adding its name
                // and its file suffix at the same position.
                object[] services = { journal, dig, trail, legacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int i = 0; i < services.Length; i++)
                {
                    // If the value read for "path" is not a string, `as` yields null, and the
                    // binding is then recorded as not loaded with no path match.
                    string path = Manual150Field(services[i], "path") as string;
                    p.bindings.Add(new Manual150Binding { service = names[i], path = path, expectedPath = p.profile + suffixes[i], loaded = !string.IsNullOrEmpty(path),
                        ownerMatches = Manual150Field(services[i], "game") == (object)fixture, pathMatches = Manual150SamePath(path, p.profile + suffixes[i]) });
                }
                // The five entries are the profile plus the four services, and every one of them
                // must pass both the owner test and the path test.
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
            }

            /// <summary>
            /// Waits (at most three real seconds) until the named button, inside the named parent
            /// when one is given, is active, interactable, fully shown and the first raycast hit at
            /// its centre; records the readiness, then presses it through that first hit and
            /// settles.
            /// </summary>
            IEnumerator Press(string name, string parent = null)
            {
                // The action label is "parent/name" when a parent is given, e.g. "Panel/Start
                // Combat", and the phase is the operation at the time of the call.
                var readiness = new Hunt164Readiness { action = parent == null ? name : parent + "/" + name, phase = p.operation, startFrame = Time.frameCount };
                // The deadline uses real time, so a changed Time.timeScale does not stretch or
                // shrink the three seconds.
                float deadline = Time.realtimeSinceStartup + 3f;
                Button button = null;
                PointerEventData data = null;
                List<RaycastResult> hits = new List<RaycastResult>();
                while (true)
                {
                    // Layout is forced on every poll, so changes from the previous frame are
                    // applied before the raycast.
                    Canvas.ForceUpdateCanvases();
                    // The parent is looked up by object name among active transforms only, and the
                    // first match wins. A missing parent gives a null scope and therefore no
                    // button.
                    Transform scope = parent == null ? app.canvas.transform : app.canvas.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == parent);
                    // The button matches either by its object name or by the text of its first
                    // child Text, and the first active match in hierarchy order is taken.
                    button = scope == null ? null : scope.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name || b.GetComponentInChildren<Text>()?.text == name);
                    readiness.observations++;
                    readiness.active = button != null && button.gameObject.activeInHierarchy;
                    readiness.buttonInteractable = readiness.active && button.IsInteractable();
                    var groups = readiness.active ? button.GetComponentsInParent<CanvasGroup>() : new CanvasGroup[0];
                    // alpha is the lowest value over all parent CanvasGroups; with no groups it
                    // counts as 1. For example, a group at 0.98 fails the .99 test below.
                    readiness.minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha);
                    // All over an empty group array is true, so a button with no CanvasGroup
                    // parents passes on alpha 1.
                    readiness.groupsReady = groups.All(g => g.interactable && g.blocksRaycasts) && readiness.minimumAlpha >= .99f;
                    hits.Clear();
                    if (readiness.active)
                    {
                        RectTransform rect = (RectTransform)button.transform;
                        // The rect's centre goes to screen space with a null camera, which maps
                        // world position straight to screen, as on an overlay canvas.
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    readiness.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    // Matching requires that the click handler found from the topmost hit (walking
                    // up its parents) is the button itself, so any graphic covering it fails. When
                    // the button is missing, hits stays empty and the button test is never
                    // reached.
                    readiness.firstHitMatched = hits.Count > 0 && ExecuteEvents.GetEventHandler<IPointerClickHandler>(hits[0].gameObject) == button.gameObject;
                    readiness.ready = readiness.buttonInteractable && readiness.groupsReady && readiness.firstHitMatched;
                    // A hunt that settles on its own while the run waits for its Exit button ends
                    // the wait; the caller then reads the native result instead.
                    readiness.abortedNaturalEnd = name == "Exit Combat" && !fixture.State.inCombat;
                    // The loop ends on readiness, on a natural combat end, or at the deadline;
                    // otherwise it polls again next frame.
                    if (readiness.ready || readiness.abortedNaturalEnd || Time.realtimeSinceStartup >= deadline) break;
                    yield return null;
                }
                readiness.endFrame = Time.frameCount;
                readiness.elapsed = Time.realtimeSinceStartup - started;
                // The native counters are copied at the moment the wait ends, so each readiness
                // row shows the lifecycle totals as of its click.
                readiness.nativeStarts = p.nativeStarts; readiness.nativeVictories = p.nativeVictories; readiness.nativeDeaths = p.nativeDeaths; readiness.nativeExits = p.nativeExits; readiness.settlements = p.settlements;
                p.readiness.Add(readiness);
                // A combat that ended by itself before the button was ready returns without
                // clicking and without failing, leaving the caller to read the native result.
                if (readiness.abortedNaturalEnd && !readiness.ready) yield break;
                // Reaching the deadline while not ready stops the run here, with the name of the
                // object that was hit first.
                Hunt164Require(readiness.ready, "native first-hit ready " + readiness.action + "; first=" + readiness.firstHit);
                // The click goes to the topmost hit and bubbles up to the first click handler,
                // exactly as a real pointer click would be routed.
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                readiness.handler = handled != null ? handled.name : "<none>";
                Hunt164Require(handled == button.gameObject, "first raycast reaches " + readiness.action + "; handler=" + readiness.handler);
                yield return Settle();
            }

            /// <summary>
            /// One movement click on the combat view at a point of the original canvas, through
            /// the first raycast, recording the click count before and after.
            /// </summary>
            void Move(Vector2 target)
            {
                PortState st = fixture.State;
                // The click-time position, timer, click count and boss flag are recorded before
                // the click. activeHunt must be set, since its index is read here.
                var pointer = new Hunt164Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt.index, core = st.combatTimer, x = st.player.x, y = st.player.y,
                    targetX = target.x, targetY = target.y, beforeClicks = st.movementClicks, bossSpawned = st.bossSpawned, movement = true };
                Canvas.ForceUpdateCanvases();
                var view = (RectTransform)app.combatView.transform;
                // Original-canvas coordinates have y growing downwards, so x is measured from xMin
                // and y downwards from yMax. For example, if the original canvas and the view are
                // both 1600×900, target (80, 80) lands 80 right of the left edge and 80 below the
                // top.
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                var data = new PointerEventData(es) { position = screen, button = PointerEventData.InputButton.Left };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = fixture.State.movementClicks;
                pointer.storedX = fixture.State.player.targetX; pointer.storedY = fixture.State.player.targetY;
                pointer.matched = handled == app.combatView.gameObject;
                // Accepted only when the click consumed exactly one movement click, e.g. 3 before
                // and 2 after.
                pointer.accepted = pointer.afterClicks == pointer.beforeClicks - 1;
                p.pointers.Add(pointer);
                // The spacing clock is set from the timer read before the click, even though the
                // check that may stop the run comes after it.
                lastMoveCore = st.combatTimer;
                Hunt164Require(pointer.matched && pointer.accepted, "native first-hit combat movement; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            /// <summary>
            /// Records one frame row for the current view, with the fit of its HUD texts, and
            /// queues its native capture.
            /// </summary>
            IEnumerator Capture(string file)
            {
                // The routine waits a frame and checks health, then waits for the end of frame so
                // the capture sees the fully rendered view.
                yield return null;
                RequireHealthy();
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                // wallSeconds is overwritten on every capture, so it ends up holding the time of
                // the last one.
                p.wallSeconds = Time.realtimeSinceStartup - started;
                PortState st = fixture.State;
                var frame = new Hunt164Frame { file = file, screen = app.currentScreen, modal = app.modalId, frame = Time.frameCount, width = Screen.width, height = Screen.height,
                    hunt = activeHunt != null ? activeHunt.index : 0, stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks,
                    kills = st.combatKills, sword = fixture.Level("sword"), core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y,
                    coins = st.coins, combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled, bossSpawned = st.bossSpawned,
                    liveBosses = st.enemies.Count(e => e.health > 0f && e.isBoss), liveOrdinary = st.enemies.Count(e => e.health > 0f && !e.isBoss) };
                RectTransform root = app.overlay != null ? app.overlay : app.screenRoot;
                // Only these three named HUD texts are measured, searched under the overlay when
                // one is open and under the screen root otherwise.
                foreach (Text text in root.GetComponentsInChildren<Text>(false).Where(t => t.name == "Health and movement" || t.name == "Movement path heading137" || t.name == "Movement path explanation137"))
                {
                    RectTransform rect = text.rectTransform;
                    var geometry = new Tutorial132Geometry { name = text.name, text = text.text, width = rect.rect.width, height = rect.rect.height, preferredHeight = text.preferredHeight,
                        fontPixels = text.fontSize * app.canvas.scaleFactor, inside = Excavation102Inside(Excavation102Bounds(rect)), fits = text.preferredHeight <= rect.rect.height + 1f };
                    frame.geometry.Add(geometry);
                    // Because of &=, one failing text keeps geometryMatched false for good, and
                    // the check right after stops the run.
                    p.geometryMatched &= geometry.inside && geometry.fits;
                }
                Hunt164Require(p.geometryMatched, "actual HUD text fit/bounds");
                // A false return from Capture stops the run, with the capture helper's own error
                // text added to the message.
                Hunt164Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
                p.frames.Add(frame);
            }

            /// <summary>
            /// The earned163900 hunt: the isolated byte copy of the source family, native entry,
            /// one bounded Stage 1 hunt with finite first-hit destination clicks, the final
            /// checkpoints and the private reload. Any failed check stops the run through
            /// Hunt164Require; EarnedHunt164HostRoutine restores the host afterwards either way.
            /// </summary>
            internal IEnumerator RunEarnedHunt164()
            {
                // The host must start on Welcome with no overlay, no selection, no onboarding
                // objects, no tutorial and time scale 1, and the EventSystem and raycaster must
                // both be present.
                Hunt164Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null
                    && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && oldTutorial == null && oldTutorialCard == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/guide/input baseline");
                // Both the recorded size and the app's live size must be 1600×900, the live size
                // within a pixel.
                Hunt164Require(p.width == 1600 && p.height == 900 && Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "one native900p/1600x900 reference condition");
                // Appending the separator makes the prefix test need a real subfolder: "out2\x"
                // does not pass for output "out". No file starting with the startup profile name
                // may exist yet.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile && Path.GetFullPath(p.startupProfile).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Length == 0;
                p.settingsIsolated = p.settingsPath == Path.Combine(output, "desktop-display119.json") && p.languagePath == Path.Combine(output, "desktop-language142.json");
                Hunt164Require(p.earlyIsolation && p.settingsIsolated, "early owned missing GUID/startup/settings");
                // The guard list is hashed before parsing; the final guard check compares against
                // this hash.
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                // The file holds a bare JSON array. JsonUtility cannot read a top-level array, so
                // it is wrapped as {"files": …} first.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                CheckNormalGuards(false);
                Hunt164Require(p.normalGuards.Count == 5 && p.normalGuards.All(g => g.beforeMatched), "five expected normal states");
                // All physical input is parked first; the flags are then checked together, so a
                // failure to disable any one of them stops the run.
                original.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = true;
                // With navigation events off and the input module disabled, only the synthetic
                // clicks below reach the UI.
                es.sendNavigationEvents = false;
                ray.enabled = true;
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput && (app.desktopInput == null || !app.desktopInput.enabled) && (module == null || !module.enabled) && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Hunt164Require(p.inputIsolated, "physical input parked; native EventSystem first hits");

                string[] args = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(args, "-portEarnedHunt164Source");
                // The flag must appear exactly once and have a value after it, e.g.
                // "-portEarnedHunt164Source m.json"; a trailing flag with nothing after it fails.
                Hunt164Require(index >= 0 && index + 1 < args.Length && args.Count(a => a == "-portEarnedHunt164Source") == 1, "one explicit six-input manifest");
                p.sourceManifest = Path.GetFullPath(args[index + 1]);
                p.sourceManifestSha256 = ProgressionSha256(p.sourceManifest);
                Hunt164Manifest manifest = JsonUtility.FromJson<Hunt164Manifest>(File.ReadAllText(p.sourceManifest));
                // The manifest's version and counts must equal the constants shown, and its six
                // paths must be distinct when case is ignored.
                Hunt164Require(manifest != null && !string.IsNullOrEmpty(manifest.sourceDirectory) && manifest.version == 163 && manifest.protectedInputs == 6 && manifest.familyFiles == 4
                    && manifest.files != null && manifest.files.Count == 6 && manifest.files.Select(f => f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 6, "six unique exact163 protected inputs");
                p.sourceDirectory = Path.GetFullPath(manifest.sourceDirectory);
                // The source directory's parent must be the manifest's folder. For example, a
                // manifest at D\m.json allows the source directory D\src (written without a
                // trailing separator).
                Hunt164Require(string.Equals(Path.GetDirectoryName(p.sourceDirectory), Path.GetDirectoryName(p.sourceManifest), StringComparison.OrdinalIgnoreCase), "source family beside its manifest");
                p.sources = manifest.files;
                // Every one of the six inputs must sit directly in the source directory, exist,
                // and hash to its manifest value.
                Hunt164Require(p.sources.All(f => string.Equals(Path.GetDirectoryName(Path.GetFullPath(f.path)), p.sourceDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256),
                    "six bound163900 SHA values; never720/107/fixture");
                // Single throws when there is no file ending in ".profile.json" or when there is
                // more than one.
                p.sourceProfile = p.sources.Single(f => f.path.EndsWith(".profile.json", StringComparison.Ordinal)).path;
                Hunt164Require(p.sourceProfile == manifest.sourceProfile, "manifest exact source profile");
                string[] suffixes = { "", ".bak", ".journal.json", ".journal.json.bak" };
                // The family is every file in the source directory whose name starts with the
                // profile's name; exactly the four listed suffixes must make it up.
                var family = Directory.GetFiles(p.sourceDirectory, Path.GetFileName(p.sourceProfile) + "*");
                Hunt164Require(family.Length == 4 && suffixes.All(x => family.Contains(p.sourceProfile + x)) && !File.Exists(p.sourceProfile + ".chronicle.json") && !File.Exists(p.sourceProfile + ".chronicle.json.bak"),
                    "only four actual P/B JournalP/B family files; Chronicle absent");
                // The two inputs outside the family are the protected Claim reports; they are
                // read in place and never copied.
                Hunt164Require(p.sources.Count(f => !family.Contains(f.path)) == 2, "two protected Claim reports");
                p.sourceStateJson = File.ReadAllText(p.sourceProfile);
                PortState sourceState = JsonUtility.FromJson<PortState>(p.sourceStateJson);
                p.sourceOfflineOffer = Hunt164OfferJson(sourceState);
                p.sourceBackupStateJson = File.ReadAllText(p.sourceProfile + ".bak");
                // File.Copy with overwrite false throws on an existing target, so the copy family
                // must be absent up front.
                Hunt164Require(!Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Any(), "absent unique copy family");
                // The manifest is copied without overwrite; a manifest copy left from an earlier
                // run makes File.Copy throw.
                File.Copy(p.sourceManifest, Path.Combine(output, "source-manifest164.json"), false);
                p.manifestCopySha256 = ProgressionSha256(Path.Combine(output, "source-manifest164.json"));
                foreach (var input in p.sources)
                {
                    // Each of the six inputs, the two reports included, is hashed again
                    // immediately before its copy.
                    Hunt164Require(ProgressionSha256(input.path) == input.sha256, "source hash immediately before copy");
                    if (!family.Contains(input.path)) continue;
                    // The suffix is kept: a source "S.profile.json.bak" becomes p.profile +
                    // ".bak".
                    input.copyTo = p.profile + input.path.Substring(p.sourceProfile.Length);
                    File.Copy(input.path, input.copyTo, false);
                    input.copySha256 = ProgressionSha256(input.copyTo);
                    Hunt164Require(input.copySha256 == input.sha256, "byte-identical own family copy");
                }
                // The two reports are never copied, so their copy hash stays unset and only the
                // four family copies can count.
                p.copyMatched = p.sources.Count == 6 && p.sources.Count(f => f.copySha256 == f.sha256) == 4 && p.manifestCopySha256 == p.sourceManifestSha256;
                Hunt164Require(p.copyMatched, "copyMatched BEFORE native StartJourney");

                // A new object hosts the fixture, and all four services are built over it; the
                // trail is built over the excavation as well.
                holder = new GameObject("Own earned163900 hunt164");
                fixture = holder.AddComponent<PortGame>();
                fixture.SavePathOverride = p.profile;
                // The notice handlers are attached before StartJourney, so notices raised on entry
                // are already recorded and counted.
                fixture.Notice += notices;
                fixture.Notice += app.Notify;
                Application.logMessageReceived += logger;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                // Onboarding is disposed before the app's game and service fields are pointed at
                // the fixture.
                app.DisposeOnboarding81();
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                legacy.Changed += app.ChronicleChanged;
                fixture.CombatEvent += app.HandleCombatEvent;
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                // bound is set only once the app fields and every event subscription are in place.
                bound = true;
                app.enabled = true;
                captures = new PortQaFrameCapture(output, 6, 30f);
                p.operation = "native Call StartJourney; offline modal bypass disclosed";
                // The result must be a boxed true; null or any non-bool value counts as rejected.
                object startResult = app.Call("StartJourney");
                p.nativeStartJourneyAccepted = startResult is bool && (bool)startResult;
                Hunt164Require(p.nativeStartJourneyAccepted, "actual native StartJourney bool on byte copy");
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                // The entry state is captured before any settling or hunt frames, so the delta
                // check below sees only what StartJourney itself changed.
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialOfflineOffer = Hunt164OfferJson(fixture.State);
                p.initialHealth = fixture.State.currentHealth;
                p.sourceJournal = JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(File.ReadAllText(p.sourceProfile + ".journal.json")));
                // Native entry may only change the pending offline offer and the save time.
                p.initialSourceDeltaWhitelisted = StripOfflineStateHunt164(p.initialStateJson) == StripOfflineStateHunt164(p.sourceStateJson);
                PortState st = fixture.State;
                // The earned163900 Primary baseline: 400 max HP at 0 HP, 3 of 10 clicks left, 370
                // coins, level 2 with 106 XP, 102 kills, 17 purchases and two claims.
                p.sourceBaselineMatched = p.initialSourceDeltaWhitelisted && fixture.IsJourney && st.journeyIntroVersion == 2 && st.playerLevel == 2 && st.currentXP == 106 && st.coins == 370
                    && st.currentHealth == 0f && st.maxHealth == 400f && st.maxMovementClicks == 10 && st.movementClicks == 3 && st.currentStageLevel == 1
                    && st.achievementStats.zombieKills == 102 && st.achievementStats.upgradesPurchased == 17 && st.achievementStats.claimedCount == 2 && st.claimedAchievements.Count == 2
                    && legacy.TotalVictories == 0 && legacy.CompletedStages == 0 && JournalReady() && JournalJson() == p.sourceJournal
                    && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                p.sourcePrimaryMatched = p.sourceBaselineMatched;
                // The historical backup (250 HP) is a different state, not an equivalent copy.
                p.sourceBackupDistinguished = StripOfflineStateHunt164(p.sourceBackupStateJson) != StripOfflineStateHunt164(p.sourceStateJson);
                CheckServicesOwned();
                // Beyond the baseline, there must be no overlay and no pending journey intro.
                Hunt164Require(p.sourceBaselineMatched && p.fiveServicesOwned && app.overlay == null && !fixture.JourneyIntroPending, "actual Primary163 earned baseline; pending-only native entry deltas");
                p.normalUpdates = fixture.enabled && app.enabled;
                // Level signatures are stored now and compared after the reload to show that
                // nothing was bought or claimed.
                p.sourceNormalRows = LevelSignatureHunt164(st.normalUpgrades);
                p.sourceWeaponRows = LevelSignatureHunt164(st.weaponUpgrades);
                p.sourceClaimRows = LevelSignatureHunt164(st.claimedAchievements);
                p.preCombatCoins = st.coins;
                p.preCombatHealth = st.currentHealth;
                p.preCombatMaxHealth = st.maxHealth;
                p.preCombatAttackSpeed = st.attackSpeed;
                p.preCombatToolDamage = st.toolDamage;
                p.preCombatStateJson = JsonUtility.ToJson(st);
                // Health stays 0 and the clicks stay at the 3 left over, so any refill seen at the
                // start of the hunt comes from the game's own Start.
                p.noHealingFixture = p.initialHealth == 0f && p.preCombatHealth == 0f && st.movementClicks == 3;
                Hunt164Require(p.noHealingFixture, "no HP/click fixture before the hunt");
                yield return Settle();
                yield return Capture("164-00-earned163-baseline.png");

                // startWall marks the start of the hunt's wall-time budget; coinsBefore is the
                // balance at that moment.
                activeHunt = new Hunt164Hunt { index = 1, stage = 1, startWall = Time.realtimeSinceStartup - started, coinsBefore = fixture.State.coins };
                p.hunts.Add(activeHunt);
                // Both values are reset here, so the first move is allowed at once and the first
                // observation is recorded on the first loop pass.
                lastMoveCore = -100f;
                nextObservation = 0f;
                p.operation = "native Start Combat";
                yield return Press("Start Combat");
                yield return null;
                // If Start Combat leaves a combat choice pending, "Choose buff" is pressed first.
                if (fixture.State.pendingCombatChoice)
                {
                    yield return Settle();
                    yield return Press("Choose buff");
                    yield return null;
                }
                float startDeadline = Time.realtimeSinceStartup + 3f;
                while ((!fixture.State.inCombat || app.currentScreen != "combat") && Time.realtimeSinceStartup < startDeadline) yield return null;
                // Exactly one Start counted by OnCombat for this hunt is required, on stage 1,
                // with no overlay open.
                Hunt164Require(fixture.State.inCombat && activeHunt.starts == 1 && fixture.State.currentStageLevel == 1 && app.overlay == null, "one ordinary native Start/normal App screen");
                activeHunt.startCore = fixture.State.combatTimer;
                activeHunt.startClicks = fixture.State.movementClicks;
                p.beginWitnessMatched = activeHunt.nativeStartHealth == 400f && activeHunt.nativeStartClicks == 10 && activeHunt.nativeStartCapacity == 10 && activeHunt.nativeStartCore == 0f;
                Hunt164Require(p.beginWitnessMatched, "actual native Start event400HP/10click refill witness");
                yield return Capture("164-01-native-start-hp400-cap10.png");

                p.operation = "one bounded Stage1 hunt";
                // The loop runs until combat ends or p.budgetSeconds of wall time have passed
                // since startWall.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started - activeHunt.startWall < p.budgetSeconds)
                {
                    RequireHealthy();
                    st = fixture.State;
                    Hunt164Require(fixture.enabled && app.enabled && !original.enabled && !fixture.KeyboardMoving && string.IsNullOrEmpty(st.activeSkill), "normal single App/Core ownership, mouse-only no skills");
                    // Once the hero is more than 16 units from where it stood at click time, an
                    // earlier move counts as real; each pointer is marked at most once.
                    foreach (var pointer in p.pointers.Where(m => m.movement && m.hunt == activeHunt.index && !m.actualMove))
                    {
                        float distance = Vector2.Distance(new Vector2(st.player.x, st.player.y), new Vector2(pointer.x, pointer.y));
                        if (distance > 16f)
                        {
                            pointer.actualMove = true;
                            pointer.observedFrame = Time.frameCount;
                            pointer.observedX = st.player.x;
                            pointer.observedY = st.player.y;
                            pointer.distance = distance;
                        }
                    }
                    // One row per core-timer second: at 2.4 the next row is due at 3.4.
                    if (st.combatTimer >= nextObservation)
                    {
                        nextObservation = st.combatTimer + 1f;
                        p.combatObservations.Add(new Hunt164CombatObservation { frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, core = st.combatTimer, level = st.playerLevel,
                            health = st.currentHealth, maxHealth = st.maxHealth, clicks = st.movementClicks, kills = st.combatKills, coins = st.coins, xp = st.currentXP, boss = st.bossSpawned });
                    }
                    // The boss is captured once, on the first frame a living boss exists. continue
                    // then skips movement for that pass.
                    if (st.bossSpawned && !bossCaptured && st.enemies.Any(e => e.isBoss && e.health > 0f))
                    {
                        bossCaptured = true;
                        yield return Capture("164-03-native-boss.png");
                        continue;
                    }
                    Vector2 hero = new Vector2(st.player.x, st.player.y);
                    PortEnemy[] living = st.enemies.Where(e => e.health > 0f).ToArray();
                    // Ordinary enemies threaten within both radii plus 110, bosses within both
                    // radii plus the aura plus 60. For example, an ordinary enemy of radius 20
                    // near a player of radius 15 threatens within 145.
                    bool threatened = living.Any(e => Vector2.Distance(hero, new Vector2(e.x, e.y)) < e.radius + st.player.radius + (e.isBoss ? e.auraRadius + 60f : 110f));
                    // arrived requires the hero to be within 3 units of the last target, so no new
                    // click is sent while it is still travelling.
                    bool arrived = Vector2.Distance(hero, new Vector2(st.player.targetX, st.player.targetY)) < 3f;
                    // At most the ten native clicks, two of them held back until the boss is
                    // actually there, and moves at least three core seconds apart.
                    if (threatened && arrived && st.movementClicks > 0 && (st.bossSpawned || st.movementClicks > 2) && st.combatTimer - lastMoveCore >= 3f)
                    {
                        float w = fixture.OriginalCanvasWidth, h = fixture.OriginalCanvasHeight;
                        // The four candidate corners sit 80 units inside the original canvas; any
                        // corner within 120 of the hero is dropped.
                        Vector2[] corners = new[] { new Vector2(80f, 80f), new Vector2(w - 80f, 80f), new Vector2(w - 80f, h - 80f), new Vector2(80f, h - 80f) }.Where(v => Vector2.Distance(hero, v) > 120f).ToArray();
                        if (corners.Length > 0)
                        {
                            // The corner whose nearest living enemy is farthest away, edge to
                            // edge, is chosen. With no living enemies every score is 0, and the
                            // stable sort keeps the first remaining corner.
                            Move(corners.OrderByDescending(v => living.Length != 0 ? living.Min(e => Vector2.Distance(v, new Vector2(e.x, e.y)) - e.radius - st.player.radius) : 0f).First());
                            if (!threatCaptured)
                            {
                                threatCaptured = true;
                                // Only the first move of the hunt gets a capture.
                                yield return Capture("164-02-real-threat-mouse-target.png");
                            }
                        }
                    }
                    yield return null;
                }
                // Still being in combat here means the loop stopped on the budget.
                if (fixture.State.inCombat)
                {
                    p.budgetLimited = true;
                    p.operation = "bounded native Exit Combat";
                    yield return Press("Exit Combat");
                }
                // If the hunt settled on its own while Press waited for Exit, budgetLimited is
                // true but no exit was counted, so the native-result branch handles it.
                if (p.budgetLimited && p.nativeExits == 1)
                {
                    yield return Settle();
                    p.normalExit = !fixture.State.inCombat && app.overlay == null && app.currentScreen == "skillTree";
                    p.boundedExit = p.normalExit;
                    activeHunt.naturalHub = p.normalExit;
                    activeHunt.outcome = "bounded-native-exit";
                    activeHunt.endWall = Time.realtimeSinceStartup - started;
                    activeHunt.endCore = fixture.State.combatTimer;
                    activeHunt.endClicks = fixture.State.movementClicks;
                    activeHunt.kills = fixture.State.combatKills;
                    activeHunt.health = fixture.State.currentHealth;
                    activeHunt.coinsAfter = fixture.State.coins;
                    activeHunt.combatCoins = fixture.State.combatCoins;
                    yield return Capture("164-04-bounded-native-exit.png");
                }
                else
                {
                    // A settled victory or death is required; the value of resultFrame is not
                    // checked here.
                    Hunt164Require(activeHunt.settled && (activeHunt.outcome == "death" || activeHunt.outcome == "victory"), "actual native result event");
                    p.operation = "native result wait";
                    float resultDeadline = Time.realtimeSinceStartup + 3f;
                    // The modal to wait for depends on the outcome: "bossResult" for a victory,
                    // "death" otherwise.
                    string resultModal = activeHunt.outcome == "victory" ? "bossResult" : "death";
                    while (app.modalId != resultModal && Time.realtimeSinceStartup < resultDeadline) yield return null;
                    activeHunt.resultSeen = app.overlay != null && app.modalId == resultModal;
                    Hunt164Require(activeHunt.resultSeen, "native ResultNextFrame");
                    yield return Settle();
                    yield return Capture("164-04-native-result.png");
                    if (activeHunt.outcome == "victory")
                    {
                        Hunt164Require(activeHunt.bossSpawns == 1 && activeHunt.bossKills == 1, "native boss CreatureEvent defeat before victory");
                        // The victory modal leaves by itself; this waits up to six real seconds
                        // for it to close before checking the hub.
                        float victoryDeadline = Time.realtimeSinceStartup + 6f;
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup < victoryDeadline) yield return null;
                        activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat;
                        Hunt164Require(activeHunt.naturalHub, "actual native VictoryReturn");
                    }
                    else
                    {
                        // The death result needs its return button pressed before the hub can be
                        // reached.
                        yield return Press("Return to Skill Tree");
                        activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat;
                        Hunt164Require(activeHunt.naturalHub, "one actual native Death Return reaches hub");
                    }
                }
                Hunt164Require(app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree", "settled final hub");

                p.operation = "final Chronicle/Journal/Profile checkpoints";
                // The commits run in order Chronicle, Journal, Profile, and && short-circuits: a
                // failed commit skips the later ones and then stops the run.
                Hunt164Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(), "actual final Chronicle/Journal/Profile checkpoints");
                // After any settlement the journal must be loaded from its primary file, not
                // fresh.
                p.journalCheckpointReady = JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = ProgressionSha256(p.profile);
                p.finalChronicleHash = File.Exists(p.profile + ".chronicle.json") ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // The disk JSON is round-tripped through PortState before comparing, so only
                // content differences count, not formatting.
                p.profileCheckpointMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicle = ChronicleSummary();
                p.finalJournal = JournalJson();
                p.finalJournalHash = JournalHash();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = TrailSummary();
                Hunt164Require(p.profileCheckpointMatched && p.journalCheckpointReady, "already committed disk/RAM and clean ready Journal before reload");
                PortLegacyJourneySave chronicle = File.Exists(p.profile + ".chronicle.json") ? JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile + ".chronicle.json")) : null;
                // A missing chronicle file or a null receipt list gives an empty list.
                p.victoryReceipts = chronicle == null || chronicle.victoryReceipts == null ? new List<string>() : chronicle.victoryReceipts.ToList();
                // Each native victory leaves one stored GUID receipt; without a victory the list
                // stays empty.
                p.victoryReceiptMatched = p.victoryReceipts.Count == p.nativeVictories && p.victoryReceipts.All(x => { Guid receipt; return Guid.TryParseExact(x, "N", out receipt); })
                    && p.victoryReceipts.Distinct().Count() == p.victoryReceipts.Count && legacy.CompletedStages == p.nativeVictories && (p.nativeVictories == 0 || legacy.HasCompletedStage(1));
                // The receipt is attached to the hunt only when exactly one victory left exactly
                // one receipt.
                if (p.nativeVictories > 0 && p.victoryReceipts.Count == 1) activeHunt.receipt = p.victoryReceipts[0];

                p.operation = "native private Load; no second offline roll";
                // Load is private and is called by reflection. A missing method throws, and a
                // non-bool result makes the cast throw.
                Hunt164Require((bool)typeof(PortGame).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fixture, null), "native final profile Load");
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // Onboarding is rebuilt over the reloaded state, as it was after entry.
                app.BeginOnboardingProfile81(true);
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.profileReloadMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson)) == p.reloadedStateJson;
                p.reloadedChronicle = ChronicleSummary();
                p.reloadedJournal = JournalJson();
                p.reloadedJournalHash = JournalHash();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = TrailSummary();
                p.reloadedProfileHash = ProgressionSha256(p.profile);
                p.reloadedChronicleHash = File.Exists(p.profile + ".chronicle.json") ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                p.journalReloadReady = JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                CheckServicesOwned();
                var journalAfter = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records;
                var journalBefore = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                // The Count test short-circuits first, so indexing never runs past the reloaded
                // list. Counts may grow but not shrink: 5 encounters before and 7 after passes, 4
                // after fails.
                p.sourceJournalPrefixPreserved = journalAfter.Count >= journalBefore.Count && journalBefore.Select((r, i) => journalAfter[i].id == r.id && journalAfter[i].encounters >= r.encounters && journalAfter[i].defeats >= r.defeats).All(ok => ok);
                // The reload must reproduce every final summary and hash, and excavation and trail
                // must still be fresh with no files written.
                p.fiveServicesReloadMatched = p.fiveServicesOwned && p.sourceJournalPrefixPreserved && p.profileReloadMatched && p.finalStateJson == p.reloadedStateJson && p.finalChronicle == p.reloadedChronicle
                    && p.finalChronicleHash == p.reloadedChronicleHash && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.journalReloadReady && p.finalDig == p.reloadedDig
                    && dig.StorageState == PortDigStorageState.Fresh && !File.Exists(p.profile + ".excavation.json") && p.finalTrail == p.reloadedTrail && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory
                    && !File.Exists(p.profile + ".fieldtrail.json");
                p.finalOfflineOffer = Hunt164OfferJson(JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = Hunt164OfferJson(JsonUtility.FromJson<PortState>(p.reloadedStateJson));
                // The offline offer must be the same at entry, at the final checkpoint and after
                // the reload, with no offline claims.
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0;
                st = fixture.State;
                // The hunt buys and claims nothing: 17 purchases and two claims, row for row.
                p.noNewPurchases = p.purchaseCalls == 0 && st.achievementStats.upgradesPurchased == 17 && LevelSignatureHunt164(st.normalUpgrades) == p.sourceNormalRows && LevelSignatureHunt164(st.weaponUpgrades) == p.sourceWeaponRows;
                p.noNewClaims = p.claimCalls == 0 && st.achievementStats.claimedCount == 2 && st.claimedAchievements.Count == 2 && LevelSignatureHunt164(st.claimedAchievements) == p.sourceClaimRows;
                // One hunt that started with 10 clicks, at most 10 moves, each consuming exactly
                // one click and keeping the last two for a spawned boss.
                p.finiteClicksMatched = p.hunts.Count == 1 && p.hunts[0].startClicks == 10 && p.pointers.Count(m => m.movement) <= 10
                    && p.pointers.Where(m => m.movement).All(m => m.accepted && m.matched && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1 && (m.bossSpawned || m.beforeClicks > 2));
                // The three outcome shapes rule each other out: a victory, a death, or a bounded
                // exit with no settlement and exactly one exit.
                p.nativeWin = p.nativeStarts == 1 && p.nativeVictories == 1 && p.nativeDeaths == 0 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.nativeDeath = p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 1 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.outcomeMatched = p.nativeWin || p.nativeDeath || p.boundedExit && p.normalExit && p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 0 && p.settlements == 0 && p.nativeExits == 1;
                // A victory counts only with a matching receipt and exactly one boss kill in the
                // hunt.
                p.reachedVictory = p.nativeWin && p.victoryReceiptMatched && activeHunt.bossKills == 1;
                p.goalReached = p.reachedVictory;
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                yield return Settle();
                Hunt164Require(app.overlay == null, "explicit native reload host path has no added modal");
                yield return Capture("164-05-reloaded-hub.png");
                yield return captures.Flush();
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // Integrity also requires that every recorded frame row has a requested and a
                // written capture.
                p.integrityComplete = p.outcomeMatched && p.copyMatched && p.sourceBaselineMatched && p.sourcePrimaryMatched && p.sourceBackupDistinguished && p.beginWitnessMatched && p.noHealingFixture
                    && p.noNewPurchases && p.noNewClaims && p.offlineOfferPreserved && p.normalUpdates && p.finiteClicksMatched && p.noPostWinHunt && p.victoryReceiptMatched && p.profileCheckpointMatched
                    && p.fiveServicesReloadMatched && p.geometryMatched && p.zeroCostPurchases == 0 && p.skillCalls == 0 && p.purchaseCalls == 0 && p.claimCalls == 0 && p.autoCalls == 0
                    && p.entryBypassesOfflineModal && !p.normalWelcomeResumeUiProven && captures.Succeeded && captures.Requested == captures.Written && captures.Requested == p.frames.Count;
                p.completed = p.integrityComplete && (p.nativeWin || p.nativeDeath || p.boundedExit);
                // The label is chosen in this order: victory, death, bounded exit, and
                // "incomplete" otherwise.
                p.outcome = p.nativeWin ? "native-stage1-victory" : p.nativeDeath ? "native-stage1-death" : p.boundedExit ? "120second-bounded-native-exit" : "incomplete";
                Hunt164Require(p.completed, "one bounded native hunt/no transactions/integrity; victory separately reported");
                // A final health check catches a save failure or exception raised while the last
                // capture was being written.
                RequireHealthy();
            }
        }
    }
}
