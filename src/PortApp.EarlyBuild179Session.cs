// The data half of EarlyBuildRun (PortApp.EarlyBuild179Run.cs): the fields RunEarly179Build reads, its native
// event handlers, and the settle, click, capture, purchase, navigation, locale, reload and route
// helpers it drives the isolated early-build fixture with.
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
        private sealed partial class EarlyBuildRun
        {
            /// <summary>
            /// The PortApp whose canvas, screens and inspector the run clicks through. Its game
            /// must be fixture while the core checks run.
            /// </summary>
            public PortApp app;
            public Early179Proof p;
            public string output;
            /// <summary>
            /// realtimeSinceStartup at the start of the run. Every elapsed-time stamp in notices,
            /// events, readiness rows and wallSeconds subtracts it.
            /// </summary>
            public float started;
            public bool seven;
            /// <summary>
            /// Planned results the checks compare with. plannedFrames caps capture requests and
            /// must equal both Requested and Written at the end; plannedCapacity and plannedCoins
            /// are checked after the movement and health purchases.
            /// </summary>
            public int plannedCapacity;
            public int plannedFrames;
            public int plannedCoins;
            public int plannedHealth;
            /// <summary>
            /// The game that was active before. The final reload requires it to be disabled along
            /// with app and fixture.
            /// </summary>
            public PortGame original;
            public string oldScreen;
            /// <summary>
            /// Every simulated click builds its PointerEventData on this EventSystem and raycasts
            /// through it.
            /// </summary>
            public EventSystem es;
            public BaseInputModule module;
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
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;
            public bool bound;
            /// <summary>
            /// Stays -1 until the first BossVictory or Death, then holds the frame of the latest
            /// settlement.
            /// </summary>
            public int resultFrame = -1;
            /// <summary>
            /// Null outside a hunt; the native handlers then update only the run-wide counters.
            /// </summary>
            public Early179Hunt activeHunt;
            /// <summary>
            /// Starts at -100 and is set to the combat timer at each movement click.
            /// </summary>
            public float lastMoveCore = -100f;
            public float nextObservation;
            public bool combatCaptured;

            /// <summary>
            /// Binds each handler once, so the run holds a single delegate instance per handler for
            /// its whole lifetime.
            /// </summary>
            internal EarlyBuildRun()
            {
                notices = OnNotice;
                combat = OnCombat;
                creature = OnCreature;
                logger = OnLog;
            }

            void OnNotice(string message)
            {
                // A null message is recorded as the last notice but never counted as a save
                // failure.
                p.lastNotice = message;
                // Rows read "frame|elapsed seconds|operation|message", which ties each notice to
                // the step that caused it.
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                // An ordinal prefix match on "Save failed: " counts a failure. RequireHealthy
                // fails the run at its next call.
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Counts the native lifecycle events and fills the active hunt's Begin witness and
            /// settlement from the game's own Start, Exit, BossVictory and Death events.
            /// </summary>
            void OnCombat(string evt)
            {
                // Every event is logged in the same "frame|elapsed|operation|event" format as the
                // notices, whether or not a hunt is active.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                // Counts every Start. With an active hunt it also increments that hunt's starts,
                // so a second Start shows as 2, and it overwrites the witness with the values at
                // this Start.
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
                        activeHunt.nativeStartRam = JsonUtility.ToJson(fixture.State);
                    }
                }
                if (evt == "Exit") p.nativeExits++;
                // Both outcomes count a settlement and set resultFrame even without an active
                // hunt. Only the per-hunt fields below need activeHunt.
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    resultFrame = Time.frameCount;
                    p.settlements++;
                    if (activeHunt == null) return;
                    activeHunt.settled = true;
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

            void OnCreature(PortEnemy enemy, bool killed)
            {
                // Ordinary enemies and null are ignored; only bosses are counted.
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                // The bool prints as "True" or "False", so a row reads like
                // "frame|nativeBoss|True|id|health/maxHealth".
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            void OnLog(string message, string stack, LogType type)
            {
                // Only LogType.Exception counts; errors, asserts and warnings pass without failing
                // RequireHealthy.
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            void RequireHealthy()
            {
                // Fails on any counted save failure or exception. The message carries the current
                // operation and the last notice so the failing step can be found.
                Early179Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
            }

            /// <summary>
            /// The running record of the run: the wall time so far, with the run still healthy.
            /// </summary>
            void Early179Manifest179()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
                RequireHealthy();
            }

            /// <summary>
            /// A hash of the file at path, through the shared ProgressionSha256.
            /// </summary>
            static string Sha256(string path) => ProgressionSha256(path);

            /// <summary>
            /// The state JSON with the save time and the pending offline offer cleared, the only
            /// fields that change on every save and on native journey entry.
            /// </summary>
            static string Early179CanonicalState(string stateJson) => StripOfflineStateEarly179(stateJson);

            static string Early179ClaimRows(List<PortLevel> rows) => LevelSignatureEarly179(rows);

            /// <summary>
            /// SHA-256 of the UTF-8 offer JSON. BitConverter writes "AB-CD-…" and the dashes are
            /// removed, leaving 64 uppercase hex characters.
            /// </summary>
            static string Early179OfferSha(PortState state)
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Early179OfferJson(state)))).Replace("-", "");
            }

            /// <summary>
            /// Serializes a fresh list of the journal's records, so the snapshot is a string that
            /// later changes to the journal cannot alter.
            /// </summary>
            string Early179JournalSnapshot() => JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });

            string Early179JournalFileSha() => FileHashEarly179(p.profile + ".journal.json");

            /// <summary>
            /// The own profile family (primary, backup, journal and journal backup) with each
            /// file's hash, or null for a file that is absent.
            /// </summary>
            string Early179JournalFamilySnapshot()
            {
                // The empty suffix stands for the primary file itself, giving
                // ":hash|.bak:hash|.journal.json:hash|.journal.json.bak:hash". Comparing two such
                // strings detects a change to any of the four files, including one appearing or
                // disappearing.
                return string.Join("|", new[] { "", ".bak", ".journal.json", ".journal.json.bak" }.Select(suffix => suffix + ":" + FileHashEarly179(p.profile + suffix)));
            }

            string Early179SidecarSnapshot()
            {
                // The three service sidecars in the same "suffix:hash" form. Locale sampling
                // requires it to stay identical.
                return string.Join("|", new[] { ".excavation.json", ".fieldtrail.json", ".chronicle.json" }.Select(suffix => suffix + ":" + FileHashEarly179(p.profile + suffix)));
            }

            string Early179ChronicleSnapshot()
            {
                // Pipe-joined chronicle counters and selections, compared as strings before and
                // after the reload.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            string Early179TrailSnapshot() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;

            bool Early179JournalReady()
            {
                // Ready means no unsaved observations and the journal can both save and observe.
                // It must also be in one of two states: Ready from the primary file, or Fresh with
                // no view source and no journal file on disk yet.
                return !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve
                    && (journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                        || journal.StorageState == PortJournalStorageState.Fresh && journal.ViewSource == PortJournalViewSource.None && !File.Exists(p.profile + ".journal.json"));
            }

            /// <summary>
            /// Compares with sourceClaimRows, which Early179Claim replaces after each claim. A
            /// claim made through the route therefore does not count as a change.
            /// </summary>
            bool Early179ClaimsUnchanged() => Early179ClaimRows(fixture.State.claimedAchievements) == p.sourceClaimRows;

            /// <summary>
            /// The fixture owns the App, is an entered journey outside combat, and the Hub tree
            /// is the screen shown.
            /// </summary>
            bool Early179CoreReady()
            {
                // ReferenceEquals requires the app to drive the fixture itself, not a copy or the
                // original game.
                return ReferenceEquals(app.game, fixture) && fixture.IsJourney && !fixture.JourneyIntroPending && !fixture.State.inCombat && app.currentScreen == "skillTree" && Early179JournalReady();
            }

            bool Early179HubModalAbsent() => app.overlay == null && app.currentScreen == "skillTree";

            /// <summary>
            /// The entered journey is the source's: same intro generation and level path, and the
            /// copied journal is bound to this profile, ready from its primary file.
            /// </summary>
            bool Early183JourneyIdentityMatchesSource()
            {
                // The source state is parsed again from its JSON on each call. A journey match
                // needs the same intro version and the same normal and weapon upgrade rows.
                PortState source = JsonUtility.FromJson<PortState>(p.sourceStateJson);
                return fixture.IsJourney && fixture.State.journeyIntroVersion == source.journeyIntroVersion && Early179ClaimRows(fixture.State.normalUpgrades) == Early179ClaimRows(source.normalUpgrades)
                    && Early179ClaimRows(fixture.State.weaponUpgrades) == Early179ClaimRows(source.weaponUpgrades) && journal.StorageState == PortJournalStorageState.Ready
                    && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && !journal.HasUnsavedObservations && Early179JournalReady();
            }

            /// <summary>
            /// The earned186 source as entered: its journey, levels and claims are the source's,
            /// with the 770 coins, seven-click capacity and Vitality I owned but Vitality II not.
            /// </summary>
            bool Early187SourceMatched()
            {
                return Early183JourneyIdentityMatchesSource() && Early179CoreReady() && Early179ClaimRows(fixture.State.claimedAchievements) == Early179ClaimRows(JsonUtility.FromJson<PortState>(p.sourceStateJson).claimedAchievements)
                    && fixture.State.coins == 770 && fixture.State.maxMovementClicks == 7 && fixture.State.maxHealth == 150f && fixture.Level("maxHealth1") == 1 && fixture.Level("maxHealth2") == 0 && fixture.Cost("maxHealth2") == 200;
            }

            /// <summary>
            /// The earned187 source as entered: Vitality II owned, kill_50 earned but not yet
            /// claimed, and the two claims of the source kept.
            /// </summary>
            bool Early188SourceMatched()
            {
                // Fixed expectations for this source: 930 coins, 250 max health, Vitality II
                // owned, and kill_50 with progress ≥ 50 but still level 0.
                return Early183JourneyIdentityMatchesSource() && Early179CoreReady() && Early179ClaimRows(fixture.State.claimedAchievements) == Early179ClaimRows(JsonUtility.FromJson<PortState>(p.sourceStateJson).claimedAchievements)
                    && fixture.State.coins == 930 && fixture.State.maxHealth == 250f && fixture.Level("maxHealth2") == 1 && fixture.Level("kill_50") == 0 && fixture.AchievementProgress("kill_50") >= 50;
            }

            /// <summary>
            /// Hashes each guarded normal save: before the run (final false) against its expected
            /// state, after it (final true) against the state before.
            /// </summary>
            internal void Manual150CaptureEarlyGuards(bool final) { CheckNormalGuards(final); }

            /// <summary>
            /// The five normal saves still hash as before the run, and the six source inputs
            /// still hash as recorded.
            /// </summary>
            bool Early179GuardsIntact()
            {
                // A guard holds when its before-hash matched, its existence is unchanged, and its
                // hash is unchanged if it existed. A file that was absent before and is still
                // absent counts as intact.
                return p.normalGuards.All(guard => guard.beforeMatched && File.Exists(guard.path) == guard.beforeExists && (!guard.beforeExists || ProgressionSha256(guard.path) == guard.beforeSha256))
                    && p.sources.All(file => File.Exists(file.path) && ProgressionSha256(file.path) == file.sha256);
            }

            /// <summary>
            /// Records the profile and the four services as bound: each must be owned by the
            /// fixture and use this profile's own path.
            /// </summary>
            void Early179CaptureGuards() { RecordServiceBindings(); }

            /// <summary>
            /// One settled frame: a frame, a short real-time pause for tweens, and the canvas
            /// rebuilt, with the run still healthy.
            /// </summary>
            IEnumerator FrameCapture()
            {
                // The yield and the 0.21 s real-time wait come before the canvas rebuild, so
                // layout is read after tweens have moved.
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
                RequireHealthy();
            }

            /// <summary>
            /// Waits (at most three real seconds) until the named button is active, interactable,
            /// fully shown and the first raycast hit at its centre, records the readiness, then
            /// clicks it through that first hit and settles. A tree node is clicked with the right
            /// button, which inspects it without buying.
            /// </summary>
            IEnumerator PortClickScene(string name)
            {
                var readiness = new Early179Readiness { action = name, phase = p.operation, startFrame = Time.frameCount };
                float deadline = Time.realtimeSinceStartup + 3f;
                Button button = null;
                PointerEventData data = null;
                var hits = new List<RaycastResult>();
                // Re-finds the button every frame by object name or child label text, so a canvas
                // rebuilt between frames is still found.
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name || b.GetComponentInChildren<Text>()?.text == name);
                    readiness.observations++;
                    readiness.active = button != null && button.gameObject.activeInHierarchy;
                    readiness.buttonInteractable = readiness.active && button.IsInteractable();
                    // The lowest alpha among parent CanvasGroups, 1 when there are none and 0 when
                    // the button is inactive.
                    readiness.minimumAlpha = readiness.active ? button.GetComponentsInParent<CanvasGroup>().Select(g => g.alpha).DefaultIfEmpty(1f).Min() : 0f;
                    readiness.groupsReady = readiness.active && IsInteractableEarly179(button.transform);
                    hits.Clear();
                    if (readiness.active)
                    {
                        var rect = (RectTransform)button.transform;
                        bool inspect = button.GetComponent<PortNodeInspectInput>() != null;
                        // The null camera converts the button centre as a screen-space overlay
                        // point. Node buttons carrying PortNodeInspectInput get the right button,
                        // which inspects without buying.
                        data = new PointerEventData(es) { button = inspect ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    readiness.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    // Matches only when the click handler found upward from the topmost hit is the
                    // button itself. Anything drawn over it makes the check fail.
                    readiness.firstHitMatched = hits.Count > 0 && ExecuteEvents.GetEventHandler<IPointerClickHandler>(hits[0].gameObject) == button.gameObject;
                    // An active inspect node counts as clickable even if it is not interactable.
                    // Every button also needs ready groups and a first-hit match.
                    readiness.ready = (readiness.buttonInteractable || readiness.active && button.GetComponent<PortNodeInspectInput>() != null) && readiness.groupsReady && readiness.firstHitMatched;
                    // After three real seconds the loop exits unready, and the requirement below
                    // fails.
                    if (readiness.ready || Time.realtimeSinceStartup >= deadline) break;
                    yield return null;
                }
                readiness.endFrame = Time.frameCount;
                readiness.elapsed = Time.realtimeSinceStartup - started;
                readiness.nativeStarts = p.nativeStarts; readiness.nativeVictories = p.nativeVictories; readiness.nativeDeaths = p.nativeDeaths; readiness.nativeExits = p.nativeExits; readiness.settlements = p.settlements;
                p.readiness.Add(readiness);
                // Fails before the click when not ready, so data and hits[0] below are only used
                // once a matching hit exists.
                Early179Require(readiness.ready, "native first-hit ready " + name + "; first=" + readiness.firstHit);
                PortState st = fixture.State;
                var pointer = new Early179Pointer { action = name, frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks, core = st.combatTimer,
                    x = data.position.x, y = data.position.y, firstHit = readiness.firstHit, bossSpawned = st.bossSpawned };
                // Dispatches the click on the topmost hit and lets it bubble up, as a real pointer
                // click would. The object that handled it must be the button.
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                readiness.handler = pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = fixture.State.movementClicks;
                pointer.matched = pointer.accepted = handled == button.gameObject;
                p.pointers.Add(pointer);
                Early179Require(pointer.matched, "first raycast reaches " + name + "; handler=" + pointer.handler);
                yield return FrameCapture();
            }

            /// <summary>
            /// One movement click on the combat view at a point of the original canvas, through
            /// the first raycast. It counts as accepted when exactly one click was spent.
            /// </summary>
            IEnumerator Early179MoveClick(Vector2 target)
            {
                PortState st = fixture.State;
                var pointer = new Early179Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, core = st.combatTimer, x = st.player.x, y = st.player.y,
                    targetX = target.x, targetY = target.y, beforeClicks = st.movementClicks, bossSpawned = st.bossSpawned, movement = true };
                Canvas.ForceUpdateCanvases();
                var view = (RectTransform)app.combatView.transform;
                // Maps original-canvas coordinates, with y growing downward, into the combat view.
                // For example, with an original width of 800 and a view 400 wide, target x 200
                // lands at xMin + 100. Target y 0 lands on the view's top edge.
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                // With no hit nothing is dispatched; handled stays null and the movement check
                // fails.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = fixture.State.movementClicks;
                pointer.storedX = fixture.State.player.targetX; pointer.storedY = fixture.State.player.targetY;
                pointer.matched = handled == app.combatView.gameObject;
                // Accepted only when exactly one click was spent, for example 5 before and 4
                // after. A refused click leaves 5 and fails.
                pointer.accepted = pointer.afterClicks == pointer.beforeClicks - 1;
                p.pointers.Add(pointer);
                // Recorded even when the requirement below then fails.
                lastMoveCore = st.combatTimer;
                Early179Require(pointer.matched && pointer.accepted, "native first-hit combat movement; first=" + pointer.firstHit + " handler=" + pointer.handler);
                yield return null;
            }

            /// <summary>
            /// Records one frame row for the view just settled, measures its HUD and inspector
            /// texts, and queues its native capture.
            /// </summary>
            IEnumerator PortCapture(string file)
            {
                Canvas.ForceUpdateCanvases();
                // Waiting for the end of the frame makes the measurements and the capture see the
                // rendered frame.
                yield return new WaitForEndOfFrame();
                p.wallSeconds = Time.realtimeSinceStartup - started;
                PortState st = fixture.State;
                var frame = new Early179Frame { file = file, language = PortLocalization142.Language, screen = app.currentScreen, modal = app.modalId, frame = Time.frameCount,
                    width = Screen.width, height = Screen.height, hunt = activeHunt != null ? activeHunt.index : 0, stage = st.currentStageLevel, clicks = st.movementClicks,
                    capacity = st.maxMovementClicks, kills = st.combatKills, sword = fixture.Level("sword"), core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y,
                    coins = st.coins, combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled, bossSpawned = st.bossSpawned,
                    liveBosses = st.enemies.Count(e => e.health > 0f && e.isBoss), liveOrdinary = st.enemies.Count(e => e.health > 0f && !e.isBoss) };
                // Measures inside the open overlay when there is one, otherwise inside the screen
                // root.
                RectTransform root = app.overlay != null ? app.overlay : app.screenRoot;
                foreach (Text text in root.GetComponentsInChildren<Text>(false).Where(t => t.name == "Health and movement" || t.name == "Inspected skill" || t.name == "Skill cost" || t.name == "Skill state"))
                {
                    RectTransform rect = text.rectTransform;
                    var geometry = new Tutorial132Geometry { name = text.name, text = text.text, width = rect.rect.width, height = rect.rect.height, preferredHeight = text.preferredHeight,
                        fontPixels = text.fontSize * app.canvas.scaleFactor, inside = Excavation102Inside(Excavation102Bounds(rect)), fits = text.preferredHeight <= rect.rect.height + 1f };
                    frame.geometry.Add(geometry);
                    // The &= keeps geometryMatched false for the rest of the run once any label
                    // fails.
                    p.geometryMatched &= geometry.inside && geometry.fits;
                }
                Early179Require(p.geometryMatched, "actual HUD/inspector text fit/bounds " + file);
                // The capture budget is checked before Capture is called. Once Requested reaches
                // plannedFrames, the && stops before a new capture and the run fails.
                Early179Require(captures.Requested < plannedFrames && captures.Capture(Path.Combine(output, file)), "native async capture " + file + ": " + captures.Error);
                // The frame row is stored only after the geometry and capture requirements pass.
                p.frames.Add(frame);
            }

            /// <summary>
            /// The state label of the inspected node on the tree: the caption the Inspector choice
            /// reads as FREE, READY or MASTERED.
            /// </summary>
            Text SemanticInspectorAction184()
            {
                return app.inspectedNodeId == null ? null : Early179NodeState(app.inspectedNodeId);
            }

            Text Early179NodeState(string id)
            {
                // A missing or destroyed button gives null. A PortTreeStone197 status is
                // preferred; otherwise the nearest PortTreeMotion parent, searched including
                // inactive objects, supplies the label.
                if (!app.nodeButtons.TryGetValue(id, out Button button) || button == null) return null;
                if (button.TryGetComponent(out PortTreeStone197 stone)) return stone.Status;
                PortTreeMotion motion = button.GetComponentInParent<PortTreeMotion>(true);
                return motion != null ? motion.stateLabel : null;
            }

            /// <summary>
            /// The source text of a label that is shown, independent of the language; null when it
            /// is missing or hidden.
            /// </summary>
            static string SemanticVisible(Text text)
            {
                return text != null && text.isActiveAndEnabled ? TextSourceEarly179(text) : null;
            }

            bool SemanticNodePresent184(string id)
            {
                // A node is present only if its button exists, is active in the hierarchy, and the
                // fixture reports the node visible.
                return app.nodeButtons.TryGetValue(id, out Button button) && button != null && button.gameObject.activeInHierarchy && fixture.IsVisible(id);
            }

            /// <summary>
            /// Brings the open Inspector up to the current state of its node and lets it settle,
            /// so its caption is read from the frame shown.
            /// </summary>
            IEnumerator SemanticInspector184()
            {
                Early179Require(app.treeInspector != null && app.inspectedNodeId != null, "open native Inspector");
                // Refresh runs before UpdateTreeInspector, so the inspector reads the rebuilt
                // tree.
                app.Refresh(); app.UpdateTreeInspector();
                yield return FrameCapture();
            }

            /// <summary>
            /// Read-only navigation to one tree node: the node is brought into view and inspected
            /// with the right button. State, references and the profile family must not change.
            /// </summary>
            IEnumerator SemanticFocus184(string id)
            {
                // The references, state JSON and profile family are taken before any navigation,
                // for the read-only comparison.
                var refs = new Early179Refs(fixture.State);
                var navigation = new Early179Navigation { target = id, beforeState = JsonUtility.ToJson(fixture.State), beforeFamily = Early179JournalFamilySnapshot() };
                p.operation = "focus " + id;
                app.FocusTreeExplorerNode(id, false);
                yield return FrameCapture();
                // Clicked as a node, so PortClickScene uses the right button and inspects without
                // buying.
                yield return PortClickScene("Node " + id);
                navigation.afterState = JsonUtility.ToJson(fixture.State); navigation.afterFamily = Early179JournalFamilySnapshot();
                // Read-only means identical state JSON and profile family, references matching
                // with no list allowed to grow, and the inspector open on this node.
                navigation.readOnly = navigation.beforeState == navigation.afterState && navigation.beforeFamily == navigation.afterFamily && refs.Matches(fixture.State, null) && app.treeInspector != null && app.inspectedNodeId == id;
                p.navigation.Add(navigation);
                // Recomputed over all navigations so far, so one failed navigation keeps it false
                // for the run.
                p.healthNavigationReadOnly = p.navigation.All(entry => entry.readOnly);
                Early179Require(navigation.readOnly, "read-only native focus " + id);
            }

            /// <summary>
            /// Opens a transaction record for a native purchase or claim: the state, references and
            /// the primary and backup on disk before it.
            /// </summary>
            Early179Purchase Early179Transaction(string kind, string id, int counter)
            {
                PortState st = fixture.State;
                // Claims cost 0 and are eligible at level 0 with progress at or above the catalog
                // unlockLevel; purchases use CanBuy. The primary and backup texts and hashes are
                // kept to judge rotation at commit time. A missing backup is stored as null.
                var t = new Early179Purchase { kind = kind, id = id, invocation = "native first-hit " + (kind == "claim" ? "Achievement" : "Inspector") + " UI; bool not exposed",
                    cost = kind == "claim" ? 0d : fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = counter, coinsBefore = st.coins,
                    eligible = kind == "claim" ? fixture.Level(id) == 0 && fixture.AchievementProgress(id) >= PortCatalog.Find(id).unlockLevel : fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st),
                    beforePrimary = File.ReadAllText(p.profile), beforeBackup = File.Exists(p.profile + ".bak") ? File.ReadAllText(p.profile + ".bak") : null,
                    beforePrimarySha256 = Sha256(p.profile), beforeBackupSha256 = FileHashEarly179(p.profile + ".bak") };
                p.transactions.Add(t);
                return t;
            }

            /// <summary>
            /// Closes a transaction record: one level more, the counter one higher, the references
            /// kept (only the given list may grow by one row), the new state on disk, and the old
            /// primary rotated into the backup.
            /// </summary>
            void Early179Commit(Early179Purchase t, Early179Refs refs, List<PortLevel> appended, int counter)
            {
                PortState st = fixture.State;
                // A UI click returns no bool, so the commit is judged from the deltas below.
                t.nativeReturnKnown = false;
                t.afterLevel = fixture.Level(t.id); t.afterCounter = counter; t.coinsAfter = st.coins;
                t.afterState = JsonUtility.ToJson(st); t.profileHash = Sha256(p.profile);
                t.afterPrimary = File.ReadAllText(p.profile); t.afterBackup = File.Exists(p.profile + ".bak") ? File.ReadAllText(p.profile + ".bak") : null;
                t.afterPrimarySha256 = t.profileHash; t.afterBackupSha256 = FileHashEarly179(p.profile + ".bak");
                // The appended list is passed only for a first level (level 0 before), so only
                // that purchase or claim may add a row. A higher level must leave every list's
                // rows as they were.
                t.refsMatched = refs.Matches(st, t.beforeLevel == 0 ? appended : null);
                // Level and counter must each rise by one. A claim must not lower coins; a
                // purchase must lower them by its cost within 0.001 (200 from 770 leaves 570). The
                // primary must parse back to the state in RAM, and the backup must hash as the old
                // primary, which proves the rotation.
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && (t.kind == "claim" ? t.coinsAfter >= t.coinsBefore : Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001)
                    && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(t.afterPrimary)) == t.afterState && t.afterBackupSha256 == t.beforePrimarySha256;
                // The followup184 runs also keep each transaction's canonical state, without the
                // save time or the offline offer.
                if (p.followup184) p.transactionStates184.Add(t.kind + ":" + t.id + ":" + t.committed + ":" + Early179CanonicalState(t.afterState));
            }

            /// <summary>
            /// Buys one level of a node through the Inspector's own buy button and records it as a
            /// transaction.
            /// </summary>
            IEnumerator SemanticClick184(string id)
            {
                PortState st = fixture.State;
                var refs = new Early179Refs(st);
                // Weapon nodes grow the weapon rows and all others the normal rows. Only that list
                // may gain the new row.
                List<PortLevel> rows = PortCatalog.Find(id).category == "weapon" ? st.weaponUpgrades : st.normalUpgrades;
                Early179Purchase t = Early179Transaction("purchase", id, st.achievementStats.upgradesPurchased);
                // Fails before any click when the fixture says the node cannot be bought.
                Early179Require(t.eligible, "native purchase eligibility " + id);
                // Focuses first only when the inspector is not already open on this node, which
                // avoids a second navigation record.
                if (app.treeInspector == null || app.inspectedNodeId != id) yield return SemanticFocus184(id);
                p.operation = "Inspector buy " + id;
                yield return PortClickScene("Inspector buy " + id);
                p.purchaseCalls++;
                Early179Commit(t, refs, rows, fixture.State.achievementStats.upgradesPurchased);
                // Only committed purchases count toward the totals; a zero cost counts as both
                // free and zero-cost.
                if (t.committed) { p.totalSpent += t.cost; if (t.cost == 0d) { p.freePurchases++; p.zeroCostPurchases++; } else p.paidPurchases++; }
                Early179Require(t.committed && t.refsMatched, "actual native purchase deltas, references and committed P/B " + id);
            }

            /// <summary>
            /// Scrolls the open achievement list so the row of the given achievement is in view.
            /// </summary>
            IEnumerator Early179ShowAchievementRow(string id)
            {
                Canvas.ForceUpdateCanvases();
                Transform row = app.overlay == null ? null : app.overlay.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "Achievement " + id);
                Early179Require(row != null, "actual achievement row " + id);
                ScrollRect scroll = row.GetComponentInParent<ScrollRect>();
                Early179Require(scroll != null, "native achievement scroll");
                // The row's distance below the content top. The normalized position is 1 at the
                // top and 0 at the bottom.
                float y = -((RectTransform)row).anchoredPosition.y;
                // Aims to put the row 35% down the viewport. Example: row at 900, viewport 400
                // (140 offset) and content 2000 give (900−140)/1600 = 0.475, so a position of
                // 0.525. Max(1, …) avoids dividing by zero when the content fits, and Clamp01
                // keeps the result within the range.
                scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((y - scroll.viewport.rect.height * 0.35f) / Mathf.Max(1f, scroll.content.rect.height - scroll.viewport.rect.height));
                // Zeroing velocity stops scroll inertia from moving the row after the position is
                // set.
                scroll.velocity = Vector2.zero;
                yield return null;
                Canvas.ForceUpdateCanvases();
            }

            Button Early179ClaimButton(string id)
            {
                Transform row = app.overlay == null ? null : app.overlay.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "Achievement " + id);
                // The claim button is named "Claim " plus the catalog name. A missing row or
                // button gives null, which Early179DuplicateRefused treats as the button being
                // gone.
                return row == null ? null : row.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == "Claim " + PortCatalog.Find(id).name);
            }

            /// <summary>
            /// Claims one earned achievement through its Claim button in the open list and
            /// records it as a transaction; then the claim rows the later checks compare with are
            /// the ones after this claim.
            /// </summary>
            IEnumerator Early179Claim(string id)
            {
                PortState st = fixture.State;
                var refs = new Early179Refs(st);
                Early179Purchase t = Early179Transaction("claim", id, st.achievementStats.claimedCount);
                // Checked before scrolling: the row must offer a Claim button and the achievement
                // must be earned but unclaimed.
                Early179Require(t.eligible && Early179ClaimButton(id) != null, "actual earned unclaimed " + id);
                // The row is scrolled into view first, so the first raycast at the button's centre
                // can reach it.
                yield return Early179ShowAchievementRow(id);
                p.operation = "claim " + id;
                yield return PortClickScene("Claim " + PortCatalog.Find(id).name);
                p.claimCalls++;
                Early179Commit(t, refs, fixture.State.claimedAchievements, fixture.State.achievementStats.claimedCount);
                Early179Require(t.committed && t.refsMatched, "actual native claim deltas, references and committed P/B " + id);
                // Later claim-unchanged checks compare with the rows as they stand after this
                // claim.
                p.sourceClaimRows = Early179ClaimRows(fixture.State.claimedAchievements);
            }

            /// <summary>
            /// A claimed achievement offers no Claim button any more, and the game itself refuses
            /// to pay it again: state and profile family stay as they were.
            /// </summary>
            bool Early179DuplicateRefused(string id)
            {
                string before = JsonUtility.ToJson(fixture.State), family = Early179JournalFamilySnapshot();
                var refs = new Early179Refs(fixture.State);
                bool buttonAbsent = Early179ClaimButton(id) == null;
                // Calls the game's ClaimAchievement directly; it must return false. The state,
                // family, references and level 1 must all be unchanged.
                bool refused = !fixture.ClaimAchievement(id);
                return buttonAbsent && refused && before == JsonUtility.ToJson(fixture.State) && family == Early179JournalFamilySnapshot() && refs.Matches(fixture.State, null) && fixture.Level(id) == 1;
            }

            /// <summary>
            /// Waits (at most three real seconds) for the coin counter to finish its tween to the
            /// current coins, and records the text it settled on.
            /// </summary>
            IEnumerator Early179SettleCoins()
            {
                float deadline = Time.realtimeSinceStartup + 3f;
                // The counter must show the coins formatted as PortWidgets.Number formats them.
                string expected = PortWidgets.Number(fixture.State.coins);
                Text label = null;
                while (true)
                {
                    label = app.screenRoot.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == "Resource value 0");
                    var tween = label == null ? null : label.GetComponent<PortCounterTween>();
                    // Settled means the text equals the expected value and the tween is absent or
                    // disabled.
                    p.coinCounterSettled = label != null && label.text == expected && (tween == null || !tween.enabled);
                    // A timeout does not fail here. It leaves coinCounterSettled false, which
                    // Early179ShowNextStep then requires.
                    if (p.coinCounterSettled || Time.realtimeSinceStartup >= deadline) break;
                    yield return null;
                }
                p.purchasedCoinText = label != null ? label.text : null;
                yield return FrameCapture();
            }

            /// <summary>
            /// After the paid purchases: the coin counter settles, then the health path shows its
            /// next missing node in the Inspector, read-only, with the Buy button disabled.
            /// </summary>
            IEnumerator Early179ShowNextStep()
            {
                yield return Early179SettleCoins();
                string target = app.HealthPathTarget179();
                string beforeState = JsonUtility.ToJson(fixture.State), beforeFamily = Early179JournalFamilySnapshot();
                var refs = new Early179Refs(fixture.State);
                p.operation = "health path next " + target;
                bool shown = app.ShowHealthPath179(target);
                yield return FrameCapture();
                // Passes only when the target opened in the inspector with its Buy button
                // disabled, the fixture cannot buy it, and state, family and references are
                // unchanged.
                p.rewardNavigation182 = shown && !fixture.CanBuy(target) && app.inspectedNodeId == target && app.treeInspector != null && app.inspectorBuy != null && !app.inspectorBuy.IsInteractable()
                    && beforeState == JsonUtility.ToJson(fixture.State) && beforeFamily == Early179JournalFamilySnapshot() && refs.Matches(fixture.State, null);
                Early179Require(p.rewardNavigation182 && p.coinCounterSettled, "read-only next step " + target + " after the paid build; coins " + p.purchasedCoinText);
            }

            /// <summary>
            /// The base choice in each supported language: the sword's state label and the
            /// health path node's state label, read-only.
            /// </summary>
            IEnumerator Early179LocaleSamples()
            {
                yield return Early179SampleLocales(p.localeSamples, () => Early179NodeState("sword"), () => Early179NodeState(app.HealthPathTarget179()));
                // Needs exactly one sample per supported language, every one passed.
                p.localeReadOnly = p.localeSamples.Count == PortLocalization142.Supported.Length && p.localeSamples.All(s => s.passed);
                Early179Require(p.localeReadOnly, "eleven transient locale receipts: " + string.Join(" / ", p.localeSamples.Where(s => !s.passed).Select(s => s.code)));
            }

            /// <summary>
            /// The current view once in each supported language, the language restored after. Two
            /// shown labels are measured; state, references, the profile family and the service
            /// sidecars must stay as they were.
            /// </summary>
            IEnumerator Early179SampleLocales(List<Early179Locale> into, Func<Text> first, Func<Text> second)
            {
                // The starting language is kept so it can be restored after the loop, even when a
                // sample fails.
                string initial = PortLocalization142.Language;
                foreach (string code in PortLocalization142.Supported)
                {
                    PortState state = fixture.State;
                    var refs = new Early179Refs(state);
                    var sample = new Early179Locale { code = code, beforeState = JsonUtility.ToJson(state), beforeFamily = Early179JournalFamilySnapshot() };
                    string sidecars = Early179SidecarSnapshot();
                    p.operation = "transient locale " + code;
                    // Fails when a supported code cannot be selected. Refresh then rebuilds the
                    // view in that language.
                    Early179Require(PortLocalization142.Select(code), "supported transient locale " + code);
                    app.Refresh();
                    yield return FrameCapture();
                    // The label getters run after the refresh, so they return the rebuilt Text
                    // objects, not stale ones.
                    Text one = first != null ? first() : null, two = second != null ? second() : null;
                    Early179Require(one != null && two != null, "bound labels in locale " + code);
                    sample.frame = Time.frameCount;
                    sample.freeSource = SemanticVisible(one);
                    sample.healthSource = SemanticVisible(two);
                    sample.labels.Add(Replay165LabelOf(one, app.canvas.scaleFactor));
                    sample.labels.Add(Replay165LabelOf(two, app.canvas.scaleFactor));
                    sample.afterState = JsonUtility.ToJson(fixture.State);
                    sample.afterFamily = Early179JournalFamilySnapshot();
                    sample.stateSame = sample.beforeState == sample.afterState;
                    sample.filesSame = sample.beforeFamily == sample.afterFamily;
                    sample.sidecarsSame = sidecars == Early179SidecarSnapshot();
                    // Bound requires the same state object, matching references, the app still
                    // driving the fixture, and the language actually switched.
                    sample.bound = ReferenceEquals(fixture.State, state) && refs.Matches(fixture.State, null) && ReferenceEquals(app.game, fixture) && PortLocalization142.Language == code;
                    sample.passed = sample.stateSame && sample.filesSame && sample.sidecarsSame && sample.bound && sample.freeSource != null && sample.healthSource != null && sample.labels.All(l => l.inside && l.fits);
                    // A label that falls outside its rect or does not fit also clears the run-wide
                    // geometry flag.
                    if (sample.labels.Any(l => !l.inside || !l.fits)) p.geometryMatched = false;
                    into.Add(sample);
                }
                Early179Require(PortLocalization142.Select(initial), "initial language restored");
                app.Refresh();
                yield return FrameCapture();
            }

            /// <summary>
            /// The final checkpoints of the five services, the updates parked, then the native
            /// private Load of the profile and the reload of the four services; everything read
            /// back must equal the checkpoint, and the offline offer must be unchanged.
            /// </summary>
            void Early179ReloadServices()
            {
                Early179Require(app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree", "settled final hub");
                // The chronicle, journal and profile checkpoints run in that order; && stops at
                // the first one that fails.
                Early179Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(), "actual final Chronicle/Journal/Profile checkpoints");
                // Disabling both components stops their updates, so nothing changes between the
                // checkpoint reads below.
                app.enabled = false; fixture.enabled = false;
                p.finalUpdatesParked = !app.enabled && !fixture.enabled && !original.enabled;
                // Once any hunt has settled, a Fresh journal no longer counts; it must be Ready
                // from its primary file.
                p.journalCheckpointReady = Early179JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = Sha256(p.profile);
                // "<missing>" lets an absent chronicle compare equal to an absent one after the
                // reload.
                p.finalChronicleHash = File.Exists(p.profile + ".chronicle.json") ? Sha256(p.profile + ".chronicle.json") : "<missing>";
                // Round-tripping the file through PortState lets the file and the state in RAM be
                // compared in one JSON form.
                p.profileCheckpointMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicle = Early179ChronicleSnapshot();
                p.finalJournal = Early179JournalSnapshot();
                p.finalJournalHash = Early179JournalFileSha();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = Early179TrailSnapshot();
                Early179Require(p.profileCheckpointMatched && p.journalCheckpointReady, "already committed disk/RAM and clean ready Journal before reload");
                PortLegacyJourneySave chronicle = File.Exists(p.profile + ".chronicle.json") ? JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile + ".chronicle.json")) : null;
                p.victoryReceipts = chronicle == null || chronicle.victoryReceipts == null ? new List<string>() : chronicle.victoryReceipts.ToList();
                // There must be one receipt per native victory. Each must parse as a 32-hex "N"
                // GUID, and no two may repeat. Completed stages must equal the victories, with
                // stage 1 completed once any victory exists.
                p.victoryReceiptMatched = p.victoryReceipts.Count == p.nativeVictories && p.victoryReceipts.All(x => Guid.TryParseExact(x, "N", out Guid receipt)) && p.victoryReceipts.Distinct().Count() == p.victoryReceipts.Count
                    && legacy.CompletedStages == p.nativeVictories && (p.nativeVictories == 0 || legacy.HasCompletedStage(1));
                // Single throws unless there is exactly one receipt, and First throws without a
                // victory hunt. With any victory, the run therefore needs exactly one of each.
                if (p.nativeVictories > 0) p.hunts.First(h => h.outcome == "victory").receipt = p.victoryReceipts.Single();
                p.operation = "native private Load; no second offline roll";
                // The private Load is found by reflection and must return true. If the method were
                // renamed, GetMethod would return null and Invoke would throw.
                Early179Require((bool)typeof(PortGame).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fixture, null), "native final profile Load"); p.privateLoads++;
                // The four services are reloaded only after the profile.
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                app.BeginOnboardingProfile81(true);
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.profileReloadMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson)) == p.reloadedStateJson;
                p.reloadedChronicle = Early179ChronicleSnapshot();
                p.reloadedJournal = Early179JournalSnapshot();
                p.reloadedJournalHash = Early179JournalFileSha();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = Early179TrailSnapshot();
                p.reloadedProfileHash = Sha256(p.profile);
                p.reloadedChronicleHash = File.Exists(p.profile + ".chronicle.json") ? Sha256(p.profile + ".chronicle.json") : "<missing>";
                p.journalReloadReady = Early179JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                // The service bindings are recorded again after the reload.
                Early179CaptureGuards();
                List<PortCreatureRecord> after = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records, before = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                // Every source record must reappear at the same index with the same id, encounters
                // and defeats; later records may follow. With 3 source and 5 reloaded records, the
                // first 3 are compared.
                p.sourceJournalPrefixPreserved = after.Count >= before.Count && before.Select((r, i) => after[i].id == r.id && after[i].encounters == r.encounters && after[i].defeats == r.defeats).All(ok => ok);
                p.fiveServicesReloadMatched = p.fiveServicesOwned && p.sourceJournalPrefixPreserved && p.profileReloadMatched && p.finalStateJson == p.reloadedStateJson && p.finalChronicle == p.reloadedChronicle
                    && p.finalChronicleHash == p.reloadedChronicleHash && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.journalReloadReady && p.finalDig == p.reloadedDig
                    && p.finalTrail == p.reloadedTrail && p.finalProfileHash == p.reloadedProfileHash;
                p.finalOfflineOffer = Early179OfferSha(JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = Early179OfferSha(JsonUtility.FromJson<PortState>(p.reloadedStateJson));
                // The offline offer must hash the same at the start, at the checkpoint and after
                // the reload, and no offline claim may have been made.
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0;
                Early179Require(p.fiveServicesReloadMatched, "private five-service reload equals the final checkpoints");
            }

            Text Early179RowText(string id, string name)
            {
                Transform row = app.overlay == null ? null : app.overlay.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "Achievement " + id);
                return row == null ? null : row.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == name);
            }

            /// <summary>
            /// The earned183 route: the Hub reward entry opens the earned upgrade_5 reward, which
            /// is claimed once and refused a second time; then the movement path is bought through
            /// the Inspector (critDamage1, then movementClicks1) to seven clicks, and the capacity
            /// labels are sampled in every language.
            /// </summary>
            IEnumerator Early184FollowupRoute()
            {
                p.operation = "reward route 184";
                yield return PortClickScene("Achievements title");
                Early179Require(app.overlay != null && app.modalId == "achievements" && Early179ClaimButton("upgrade_5") != null, "native Hub reward entry opens the earned upgrade_5 reward");
                yield return PortCapture("184-01-reward-ready.png");
                yield return Early179Claim("upgrade_5");
                p.upgradeClaim184 = p.claimCalls == 1 && p.transactions.Count(t => t.kind == "claim" && t.committed && t.refsMatched) == 1 && fixture.Level("upgrade_5") == 1;
                p.duplicateRefused184 = Early179DuplicateRefused("upgrade_5");
                Early179Require(p.upgradeClaim184 && p.duplicateRefused184, "one native upgrade_5 payout and its duplicate refused");
                yield return PortCapture("184-02-reward-claimed.png");
                yield return PortClickScene("Close");
                yield return SemanticFocus184("critDamage1");
                yield return SemanticClick184("critDamage1");
                yield return SemanticFocus184("movementClicks1");
                yield return SemanticClick184("movementClicks1");
                // Both nodes must be at level 1, the capacity at plannedCapacity, and no clicks
                // spent.
                p.movementUpgrade184 = fixture.Level("critDamage1") == 1 && fixture.Level("movementClicks1") == 1 && fixture.State.maxMovementClicks == plannedCapacity && fixture.State.movementClicks == 0;
                // Exactly two committed purchases, leaving plannedCoins, with every navigation
                // read-only and the claim rows as the claim left them.
                p.purchasesMatched = p.purchaseCalls == 2 && p.transactions.Count(t => t.kind == "purchase") == 2 && p.transactions.All(t => t.committed && t.refsMatched) && fixture.State.coins == plannedCoins
                    && p.healthNavigationReadOnly && Early179ClaimsUnchanged();
                Early179Require(p.movementUpgrade184 && p.purchasesMatched, "native movement path purchases to seven clicks");
                yield return Early179SettleCoins();
                yield return PortCapture("184-03-movement-bought.png");
                var samples = new List<Early179Locale>();
                yield return Early179SampleLocales(samples, () => Early179NodeState("movementClicks1"), () => Early179NodeState("movementClicks2"));
                p.capacityLocales184.AddRange(samples.Where(sample => sample.passed).Select(sample => JsonUtility.ToJson(sample)));
                Early179Require(p.capacityLocales184.Count == PortLocalization142.Supported.Length, "eleven transient capacity locale receipts");
                yield return PortClickScene("Inspector close");
            }

            /// <summary>
            /// The earned186 route: one Vitality II purchase through the Inspector (health stays
            /// 0 until the native Begin), then Vitality III inspected without buying and its labels
            /// sampled in every language.
            /// </summary>
            IEnumerator Early187HealthRoute()
            {
                p.operation = "health route 187";
                yield return SemanticFocus184("maxHealth2");
                Early179Require(fixture.Level("maxHealth2") == 0 && fixture.Cost("maxHealth2") == 200 && fixture.CanBuy("maxHealth2"), "native Vitality II 200 eligibility");
                yield return SemanticClick184("maxHealth2");
                // Exactly one paid 200-coin purchase. Current health stays 0 while max health
                // becomes 250.
                p.purchasesMatched = p.purchaseCalls == 1 && p.paidPurchases == 1 && p.totalSpent == 200 && p.transactions.Count == 1 && p.transactions.All(t => t.committed && t.refsMatched)
                    && fixture.Level("maxHealth2") == 1 && fixture.State.maxHealth == 250f && fixture.State.currentHealth == 0f && fixture.State.coins == plannedCoins && Early179ClaimsUnchanged();
                Early179Require(p.purchasesMatched, "one native Vitality II purchase, HP0 kept until Begin");
                yield return Early179SettleCoins();
                yield return PortCapture("187-01-vitality2.png");
                yield return SemanticFocus184("maxHealth3");
                Early179Require(p.healthNavigationReadOnly && fixture.Level("maxHealth3") == 0 && SemanticNodePresent184("maxHealth3"), "Vitality III inspected read-only without buying");
                yield return Early179SampleLocales(p.healthLocales187, () => Early179NodeState("maxHealth2"), () => Early179NodeState("maxHealth3"));
                Early179Require(p.healthLocales187.All(sample => sample.passed), "eleven transient health locale receipts");
                yield return PortCapture("187-02-vitality3-inspected.png");
                yield return PortClickScene("Inspector close");
            }

            /// <summary>
            /// The earned187 route, without combat or purchases: the Hub reward entry opens the
            /// earned kill_50 reward read-only, it is claimed once and refused a second time, its
            /// labels are sampled in every language, the five services are reloaded, and the same
            /// entry then shows the next earned reward. It finishes the run itself.
            /// </summary>
            IEnumerator Early188RewardsRoute()
            {
                p.operation = "reward route 188";
                string beforeState = JsonUtility.ToJson(fixture.State), beforeFamily = Early179JournalFamilySnapshot();
                var refs = new Early179Refs(fixture.State);
                yield return PortClickScene("Achievements title");
                // Opening the list must show a kill_50 Claim button and leave state, family and
                // references unchanged.
                p.rewardNavigation188 = app.overlay != null && app.modalId == "achievements" && Early179ClaimButton("kill_50") != null && beforeState == JsonUtility.ToJson(fixture.State)
                    && beforeFamily == Early179JournalFamilySnapshot() && refs.Matches(fixture.State, null);
                Early179Require(p.rewardNavigation188, "read-only native Hub reward entry opens the earned kill_50 reward");
                yield return PortCapture("188-01-reward-ready.png");
                yield return Early179Claim("kill_50");
                // The transaction list must hold this single claim and nothing else.
                p.claim188 = p.claimCalls == 1 && p.transactions.Count == 1 && p.transactions.All(t => t.kind == "claim" && t.committed && t.refsMatched) && fixture.Level("kill_50") == 1;
                p.duplicateRefused188 = Early179DuplicateRefused("kill_50");
                Early179Require(p.claim188 && p.duplicateRefused188, "one original kill_50 payout and its duplicate refused");
                yield return Early179SampleLocales(p.rewardLocales188, () => Early179RowText("kill_50", "Achievement name"), () => Early179RowText("kill_50", "Achievement reward"));
                Early179Require(p.rewardLocales188.Count == PortLocalization142.Supported.Length && p.rewardLocales188.All(sample => sample.passed), "eleven transient reward locale receipts");
                yield return PortCapture("188-02-reward-claimed.png");
                yield return PortClickScene("Close");
                Early179ReloadServices();
                // The next reward is read after the reload. It must differ from kill_50 and have
                // its own Claim button.
                string next = app.FirstRewardId178();
                beforeState = JsonUtility.ToJson(fixture.State); beforeFamily = Early179JournalFamilySnapshot();
                refs = new Early179Refs(fixture.State);
                yield return PortClickScene("Achievements title");
                p.rewardReload188 = p.fiveServicesReloadMatched && p.offlineOfferPreserved && fixture.Level("kill_50") == 1 && next != null && next != "kill_50" && app.modalId == "achievements"
                    && Early179ClaimButton(next) != null && beforeState == JsonUtility.ToJson(fixture.State) && beforeFamily == Early179JournalFamilySnapshot() && refs.Matches(fixture.State, null);
                Early179Require(p.rewardReload188, "next earned reward after the private five-service reload: " + next);
                yield return PortCapture("188-03-next-reward.png");
                yield return PortClickScene("Close");
                p.noNewClaims = Early179ClaimsUnchanged() && p.claimCalls == 1;
                // Pending captures are flushed before the request and write counts are read.
                yield return captures.Flush();
                p.captureRequested = captures.Requested; p.captureWritten = captures.Written; p.captureError = captures.Error ?? "";
                // Lists every file in the output folder whose name starts with the profile's file
                // name.
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // Complete needs the earlier baselines and this route's results. It also needs no
                // purchases, native starts or settlements, and 11 reward locale samples. Every
                // planned capture must be requested and written.
                p.integrityComplete = p.sourceBaselineMatched && p.copyMatched && p.rewardNavigation188 && p.claim188 && p.duplicateRefused188 && p.rewardReload188 && p.fiveServicesReloadMatched
                    && p.offlineOfferPreserved && p.noNewClaims && p.purchaseCalls == 0 && p.nativeStarts == 0 && p.settlements == 0 && p.rewardLocales188.Count == 11 && p.geometryMatched
                    && captures.Succeeded && captures.Requested == plannedFrames && captures.Written == plannedFrames;
                p.completed = p.integrityComplete;
                p.outcome = p.completed ? "earned187-reward-claim" : "incomplete";
                Early179Require(p.completed, "earned187 one claim, duplicate refusal and next reward after five-service reload");
                // Records the final wall time and fails if any save failure or exception was
                // counted.
                Early179Manifest179();
            }

            /// <summary>
            /// Delegates the closeness test to Mouse137ThreatCheck, using the hero position and the
            /// fixture state.
            /// </summary>
            bool Early179EnemyClose(Vector2 hero, PortEnemy enemy) => new Mouse137ThreatCheck { hero = hero, st = fixture.State }.IsEnemyClose(enemy);

            bool Early179CornerSafe(Vector2 hero, PortEnemy[] enemies, Vector2 candidate) => new Mouse137ThreatCheck { hero = hero, st = fixture.State, enemies = enemies }.IsFarFromHero(candidate);

            /// <summary>
            /// Clearance of a candidate point from the given enemies, with no hero position set.
            /// </summary>
            float Early179CornerDistance(PortEnemy[] enemies, Vector2 candidate) => new Mouse137ThreatCheck { st = fixture.State, enemies = enemies }.EnemyClearance(candidate);
        }
    }
}
