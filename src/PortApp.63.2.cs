// The data half of QaSession (PortApp.63.cs), the earned146900 build choice 160 session: its
// fields, event handlers and the helpers Build160Program drives the UI with, and
// RunBuildChoice160Probe, which creates the session, runs it and restores the host.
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
            public Build160Proof p;
            public string output;
            public float started;
            public PortGame original;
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
            public int resultFrame;
            public Build160Hunt activeHunt;
            public float lastMoveCore;
            public float nextObservation;
            public bool threatCaptured;

            internal IEnumerator Run() => Build160Program();

            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// A victory and a death both settle the active hunt and count as one settlement.
            /// </summary>
            internal void OnCombat(string evt)
            {
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + p.operation + "|" + evt);
                if (evt == "Start")
                {
                    p.nativeStarts++;
                    if (activeHunt != null) { activeHunt.starts++; activeHunt.startWall = Time.realtimeSinceStartup - started; }
                }
                if (evt == "Exit") p.nativeExits++;
                if (evt == "BossVictory" || evt == "Death")
                {
                    if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                    resultFrame = Time.frameCount;
                    p.settlements++;
                    if (activeHunt != null)
                    {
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
            }

            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy == null || !enemy.isBoss) return;
                if (killed) { p.bossKills++; if (activeHunt != null) activeHunt.bossKills++; }
                else { p.bossSpawns++; if (activeHunt != null) activeHunt.bossSpawns++; }
                p.events.Add(Time.frameCount + "|nativeBoss|" + killed + "|" + enemy.id + "|" + enemy.health + "/" + enemy.maxHealth);
            }

            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            void RequireHealthy()
            {
                Build160Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.operation + "; " + p.lastNotice);
            }

            void WriteProof()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
                RequireHealthy();
            }

            IEnumerator Hold()
            {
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

            string JourneyJournalDigest() => JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });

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
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|"
                    + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            string TrailDigest() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;

            /// <summary>
            /// Hashes the five normal saves named in the guards file: before the run (final false)
            /// against their expected state, after it (final true) against the state before.
            /// </summary>
            internal void LoadNormalSettings(bool final)
            {
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path); string sha = null, error = null;
                    try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception exception) { error = exception.ToString(); }
                    bool matches = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, error);
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = error; guard.matched = guard.beforeMatched && matches; continue; }
                    guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = error; guard.beforeMatched = matches;
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            /// <summary>
            /// The profile and the four services must each be owned by the fixture and bound to
            /// this profile's own path.
            /// </summary>
            void CheckServicesOwned()
            {
                p.bindings.Clear();
                p.bindings.Add(new Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true,
                    ownerMatches = ReferenceEquals(app.game, fixture), pathMatches = Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                object[] services = { journal, dig, trail, legacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int i = 0; i < services.Length; i++)
                {
                    string path = Manual150Field(services[i], "path") as string;
                    p.bindings.Add(new Manual150Binding { service = names[i], path = path, expectedPath = p.profile + suffixes[i], loaded = !string.IsNullOrEmpty(path),
                        ownerMatches = Manual150Field(services[i], "game") == (object)fixture, pathMatches = Manual150SamePath(path, p.profile + suffixes[i]) });
                }
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
            }

            /// <summary>
            /// Waits up to three seconds of real time until the button with this name or label (under an ancestor
            /// named parent, when one is given) is active, interactable and the first raycast hit
            /// at its centre, then clicks it through the EventSystem.
            /// </summary>
            IEnumerator ClickButton(string name, string parent)
            {
                float began = Time.realtimeSinceStartup;
                Button button; PointerEventData data; var hits = new List<RaycastResult>();
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => (b.name == name || b.GetComponentInChildren<Text>()?.text == name)
                        && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                    hits.Clear(); data = null;
                    if (button != null && button.IsInteractable())
                    {
                        var rect = (RectTransform)button.transform;
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                        if (hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>() == button) break;
                    }
                    Build160Require(Time.realtimeSinceStartup - began < 3f, "ready first-hit native button " + name);
                    yield return null;
                }
                PortState st = fixture.State;
                var pointer = new Build160Pointer { action = name, frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = data.position.x, y = data.position.y, firstHit = hits[0].gameObject.name, bossSpawned = st.bossSpawned };
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = fixture.State.movementClicks;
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
                p.transactions.Add(t);
                Build160Require(t.eligible, "native purchase eligibility " + id);
                if (app.treeInspector == null || app.inspectedNodeId != id) { p.operation = "open Inspector:" + id; app.OpenTreeInspector(id, false, true); yield return Hold(); }
                p.operation = "Inspector buy " + id;
                yield return ClickButton("Inspector buy " + id, null);
                st = fixture.State;
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens;
                t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001
                    && JsonUtility.ToJson(disk) == t.afterState;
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
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                var move = new Build160Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = st.player.x, y = st.player.y, targetX = target.x, targetY = target.y,
                    firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>", bossSpawned = st.bossSpawned, movement = true };
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                move.handler = handled != null ? handled.name : "<none>";
                move.afterClicks = fixture.State.movementClicks;
                move.storedX = fixture.State.player.targetX; move.storedY = fixture.State.player.targetY;
                move.matched = handled == app.combatView.gameObject;
                move.accepted = move.afterClicks == move.beforeClicks - 1;
                p.pointers.Add(move);
                lastMoveCore = st.combatTimer;
                Build160Require(move.matched && move.accepted, "first raycast movement click accepted by native combat view; first=" + move.firstHit + " handler=" + move.handler);
            }

            /// <summary>
            /// Records one frame row for the current view and queues its native capture.
            /// </summary>
            IEnumerator Capture(string file)
            {
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                PortState st = fixture.State;
                p.frames.Add(new Build160Frame { file = file, screen = app.currentScreen, modal = app.modalId, frame = Time.frameCount, width = Screen.width, height = Screen.height,
                    hunt = activeHunt != null ? activeHunt.index : 0, stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks,
                    kills = st.combatKills, sword = fixture.Level("sword"), core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y,
                    coins = st.coins, combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled });
                Build160Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }
        }

        /// <summary>
        /// Runs the earned146900 build choice in a QaSession against an isolated byte copy of the
        /// source family, then puts every piece of live state it touched back and writes the
        /// JSON proof; completed is true only when every restore, capture and health check passes.
        /// </summary>
        IEnumerator RunBuildChoice160Probe(string directory)
        {
            var s = new QaSession { app = this };
            s.output = Path.GetFullPath(directory);
            var proofPath = Path.Combine(s.output, "build-choice160-proof.json");
            // The output must be the directory this run owns, and no proof may exist yet, so an
            // earlier report is never overwritten or mixed into this run.
            Build160Require(s.output == buildOutput160 && !File.Exists(proofPath), "early owned fresh output/proof");
            var before = System.Diagnostics.Process.GetCurrentProcess();
            var commandLine = Environment.GetCommandLineArgs();
            // The log path is only recorded when "-logFile" has a following argument; a trailing
            // "-logFile" leaves logFile empty.
            var logIndex = Array.IndexOf(commandLine, "-logFile");
            s.p = new Build160Proof {
                pid = before.Id, processStartUtcTicks = before.StartTime.ToUniversalTime().Ticks, exe = before.MainModule.FileName,
                commandLine = Environment.CommandLine, logFile = logIndex >= 0 && logIndex + 1 < commandLine.Length ? Path.GetFullPath(commandLine[logIndex + 1]) : "",
                output = s.output, profile = Path.Combine(s.output, "build160-" + Guid.NewGuid().ToString("N") + ".profile.json"), startupProfile = buildStartupProfile160,
                width = Screen.width, height = Screen.height, settingsPath = displayStore119?.Path, displayPath = displayStore119?.Path,
                languagePath = languageStore142?.Path
            };
            s.p.exeSha256 = ProgressionSha256(s.p.exe);
            s.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
            s.started = Time.realtimeSinceStartup;
            // The notice text and panel visibility are captured before the run because the journey
            // may swap in its own notice objects; the source text of a localized notice is kept in
            // place of its rendered text.
            var ns = notice; var np = noticePanel; var nt = ns as PortLocalizedText142; var ntxt = nt != null ? nt.Source142 : notice != null ? notice.text : null; var nav = notice != null && notice.gameObject.activeSelf; var nap = noticePanel != null && noticePanel.gameObject.activeSelf;
            GameObject sentinelNotice = null, sentinelNoticePanel = null;
            // The live state is serialized before the run, so originalStateUnchanged can later
            // prove the isolated journey never wrote through to it.
            s.original = game; var originalState = s.original.State; var stateJson = JsonUtility.ToJson(originalState);
            var oldSavePath = s.original.SavePathOverride; s.oldScreen = currentScreen;
            var resultRosterBefore = resultRosterIdentity;
            var oldJourney = legacyJourney; var oldField = fieldJournal; var oldExcavation = excavation; var oldTrail = fieldTrail; var oldCard = s.original.enabled; var oldGame = enabled; var oldInput = isolatedPolicyInput;
            var deskInput = desktopInput != null && desktopInput.enabled;
            var lockedNoticeBefore = lastLockedJournalNotice100;
            var trailNoticeQueuedBefore = pendingNoticeTrail105;
            var trailNoticeShownBefore = pendingNoticeShown105;
            var digTrailRetryBefore = digTrailRetry105;
            var accessProfileBefore = accessProfile81;
            var accessRefreshBefore = nextAccessRefresh81;
            // Copied rather than referenced, because the live dictionary is cleared and
            // refilled during the restore.
            var previousAccessBefore = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            var onboardingSourceBefore = onboardingSource81;
            var onboardingStateBefore = onboardingState81;
            var onboardingBrisatoBefore = onboardingBrisato81;
            var onboardingCoachBefore = onboardingCoach81;
            var onboardingHeadingBefore = onboardingCoachHeading81;
            var onboardingBodyBefore = onboardingCoachBody81;
            var onboardingCoachStatusBefore = onboardingCoachStatus81;
            var onboardingSaveStatusBefore = onboardingSaveStatus81;
            var onboardingActionBefore = onboardingCoachAction81;
            // A snapshot list, since onboardingButtons81 is cleared and refilled in place
            // during the restore.
            var onboardingButtonsBefore = onboardingButtons81.ToList();
            var onboardingArrivalBefore = onboardingArrival81;
            var onboardingDismissedBefore = onboardingSessionDismissed81;
            var onboardingCoachingBefore = onboardingCoaching81;
            var onboardingSkipFailedBefore = onboardingSkipFailed81;
            var onboardingRetryBefore = onboardingRetryPractice81;
            var onboardingHuntedBefore = onboardingHunted81;
            var onboardingMovedBefore = onboardingMoved81;
            var onboardingFiredBefore = onboardingFired81;
            var onboardingKilledBefore = onboardingKilled81;
            var onboardingBossBefore = onboardingBossSeen81;
            var onboardingWonBefore = onboardingWon81;
            var onboardingReturnedBefore = onboardingReturned81;
            var onboardingOriginBefore = onboardingCombatOrigin81;
            var onboardingMovesBefore = onboardingStartMoves81;
            var onboardingConsumedBefore = onboardingConsumedFrame81;
            var onboardingGoalBefore = onboardingGoal81;
            var onboardingPageBefore = onboardingPage81;
            var onboardingNextBefore = onboardingNextRefresh81;
            s.oldTutorial = tutorialPractice132; s.oldTutorialCard = tutorialCard132; var oldTutorialPhase = tutorialCardPhase132; var oldTutorialDialogue = tutorialDialogue132; var oldTutorialStart = tutorialPendingStart132;
            s.es = EventSystem.current; s.module = s.es != null ? s.es.GetComponent<StandaloneInputModule>() : null; s.ray = canvas.GetComponent<GraphicRaycaster>();
            var oldEs = s.es != null && s.es.enabled; var oldModule = s.module != null && s.module.enabled; var oldRay = s.ray != null && s.ray.enabled; var oldNav = s.es != null && s.es.sendNavigationEvents; s.oldSelection = s.es != null ? s.es.currentSelectedGameObject : null;
            // The session's fixture, services and capture start empty until the run creates
            // them; the failure and cleanup paths test each for null.
            s.holder = null; s.fixture = null; s.legacy = null; s.journal = null; s.dig = null; s.trail = null; s.captures = null; Exception failure = null; s.bound = false;
            s.resultFrame = -1;
            var frostStatusBefore = frostStatus126;
            var frostFocusedBefore = frostFocused126;
            var frostPausedBefore = frostPaused126;
            var huntReportBefore = huntReportEntry124;
            PortHuntReport124 originalHuntReport = null;
            bool hadOriginalHuntReport = s.original.TryGetLastHuntReport124(out originalHuntReport);
            var nextRefreshBefore = nextRefresh;
            var noticeExpiryBefore = noticeExpiry;
            s.activeHunt = null;
            s.lastMoveCore = -100;
            s.nextObservation = 0;
            s.threatCaptured = false;
            s.notices = s.OnNotice;
            s.combat = s.OnCombat;
            s.creature = s.OnCreature;
            s.logger = s.OnLog;
            // Nested enumerators are driven by hand on an explicit stack rather than yielded
            // to Unity, so an exception at any depth is caught here and recorded in failure
            // instead of ending this coroutine before the restore.
            var stack = new Stack<IEnumerator>();
            stack.Push(s.Run());
            while (stack.Count > 0 && failure == null) {
                object current = null; bool hasCurrent = false;
                // An enumerator that is finished is disposed as it is popped, which runs its
                // finally blocks.
                try { hasCurrent = stack.Peek().MoveNext(); if (hasCurrent) current = stack.Peek().Current; else (stack.Pop() as IDisposable)?.Dispose(); }
                catch (Exception exception) { failure = exception; }
                if (failure != null) break;
                if (!hasCurrent) continue;
                var nested = current as IEnumerator;
                // A nested IEnumerator is run inline on the stack; any other yielded value,
                // such as null or a wait, is passed up to Unity.
                if (nested != null) { stack.Push(nested); continue; }
                yield return current;
            }
            if (failure != null) {
                s.p.completed = false;
                s.p.outcome = "diagnostic-error";
                s.p.error = failure.ToString();
                s.p.failureStateJson = s.fixture == null ? null : JsonUtility.ToJson(s.fixture.State);
                s.p.failureStatsJson = s.fixture == null ? null : JsonUtility.ToJson(s.fixture.State.achievementStats);
                Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + s.p.operation + "; " + s.p.error);
                // After a failure the remaining enumerators are disposed from the innermost
                // outwards; dispose errors are swallowed so that the restore below still runs.
                while (stack.Count > 0) { try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
            }
            if (s.fixture != null && s.fixture.State.inCombat) s.fixture.ExitCombat();
            // Once a result frame was reached and the run failed or the boss result modal is
            // still open, the run waits 5 seconds of real time so pending coroutines can
            // settle; coroutinesDrained then checks that the modal has closed.
            if (s.resultFrame >= 0 && (failure != null || modalId == "bossResult")) {
                var deadline = Time.realtimeSinceStartup + 5;
                while (Time.realtimeSinceStartup < deadline) yield return null;
            }
            s.p.coroutinesDrained = modalId != "bossResult";
            // Pending capture writes are flushed before their counters are read, or the drain
            // check below would count writes still in flight.
            if (s.captures != null) yield return s.captures.Flush();
            try {
                if (s.captures != null) {
                    // The private counters are read under the writer's own gate lock, so
                    // readbacks, workers and queue length come from one consistent moment.
                    lock (Manual150Field(s.captures, "gate")) {
                        s.p.captureReadbacks = (int)Manual150Field(s.captures, "readbacks");
                        s.p.captureWorkers = (int)Manual150Field(s.captures, "workers");
                        s.p.captureQueue = ((System.Collections.ICollection)Manual150Field(s.captures, "queue")).Count;
                    }
                    s.p.captureRequested = s.captures.Requested; s.p.captureWritten = s.captures.Written; s.p.captureError = s.captures.Error ?? "";
                    // Drained only if the writer finished and nothing is still read back, in a
                    // worker or queued; when no writer was created it counts as drained.
                    s.p.capturesDrained = s.captures.Finished && s.p.captureReadbacks == 0 && s.p.captureWorkers == 0 && s.p.captureQueue == 0;
                    s.p.captureSucceeded = s.captures.Succeeded;
                    s.captures.Dispose();
                } else s.p.capturesDrained = true;
                foreach (var f in s.p.frames) {
                    var path = Path.Combine(s.output, f.file); f.exists = File.Exists(path);
                    if (!f.exists) continue;
                    try {
                        var bytes = File.ReadAllBytes(path); f.bytes = bytes.Length; f.sha256 = ProgressionSha256(path);
                        // Each frame must decode as a complete PNG of the size recorded for it;
                        // writerConfirmed also needs the writer to report success with every
                        // requested write done.
                        string validationError; f.completedArtifact = Class159CompletePng(bytes, f.width, f.height, out validationError);
                        f.validationError = validationError; f.written = f.completedArtifact;
                        f.writerConfirmed = s.p.captureSucceeded && s.p.captureWritten == s.p.captureRequested && f.completedArtifact;
                        if (!f.completedArtifact) {
                            // A frame that fails validation keeps its raw bytes beside it for
                            // inspection; CreateNew makes the copy fail, not overwrite, when an
                            // artifact file is already there.
                            f.archiveFile = f.file + ".artifact.bin";
                            try { using (var archive = new FileStream(Path.Combine(s.output, f.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) archive.Write(bytes, 0, bytes.Length); }
                            catch (Exception exception) { f.archiveError = exception.ToString(); }
                        }
                    } catch (Exception exception) { f.readError = exception.ToString(); }
                }
                if (s.fixture != null) {
                    s.fixture.enabled = false;
                    // Handlers are removed only when the shim was bound, matching the
                    // subscriptions made during the run.
                    if (s.bound) { s.fixture.CombatEvent -= HandleCombatEvent; s.fixture.CombatEvent -= s.combat; s.fixture.CreatureEvent -= s.creature; }
                }
                if (s.legacy != null) s.legacy.Changed -= ChronicleChanged;
                s.trail?.Dispose(); s.journal?.Dispose(); s.legacy?.Dispose();
                if (s.fixture != null) { s.fixture.Notice -= s.notices; s.fixture.Notice -= Notify; }
                Application.logMessageReceived -= s.logger;
                if (s.p.saveFailures > 0 || s.p.runtimeExceptions > 0) {
                    s.p.completed = false;
                    s.p.error = "Native health failure through final disposal: " + s.p.lastNotice;
                    Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + s.p.error);
                }
                DisposeOnboarding81();
                enabled = false;
                // The live game and services are reassigned before the screen is shown again, so
                // ShowScreen works against the original objects, not the fixture.
                game = s.original;
                legacyJourney = oldJourney; fieldJournal = oldField; excavation = oldExcavation; fieldTrail = oldTrail;
                CloseModal();
                ShowScreen(s.oldScreen);
                // Notice objects created by the run are destroyed, and kept as sentinels so
                // objectsDestroyed can check after a frame that Unity really removed them.
                if (notice != ns && notice != null) { sentinelNotice = notice.gameObject; Destroy(notice.gameObject); }
                if (noticePanel != np && noticePanel != null) { sentinelNoticePanel = noticePanel.gameObject; Destroy(noticePanel.gameObject); }
                notice = ns; noticePanel = np;
                if (notice != null) { notice.text = ntxt; notice.gameObject.SetActive(nav); }
                if (noticePanel != null) noticePanel.gameObject.SetActive(nap);
                resultRosterIdentity = resultRosterBefore;
                onboardingSource81 = onboardingSourceBefore;
                // The combat observer is subscribed again on the restored onboarding source, since
                // DisposeOnboarding81 just ran.
                if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = onboardingStateBefore;
                onboardingBrisato81 = onboardingBrisatoBefore;
                onboardingCoach81 = onboardingCoachBefore;
                onboardingCoachHeading81 = onboardingHeadingBefore;
                onboardingCoachBody81 = onboardingBodyBefore;
                onboardingCoachStatus81 = onboardingCoachStatusBefore;
                onboardingSaveStatus81 = onboardingSaveStatusBefore;
                onboardingCoachAction81 = onboardingActionBefore;
                onboardingButtons81.Clear();
                onboardingButtons81.AddRange(onboardingButtonsBefore);
                onboardingArrival81 = onboardingArrivalBefore;
                onboardingSessionDismissed81 = onboardingDismissedBefore;
                onboardingCoaching81 = onboardingCoachingBefore;
                onboardingSkipFailed81 = onboardingSkipFailedBefore;
                onboardingRetryPractice81 = onboardingRetryBefore;
                onboardingHunted81 = onboardingHuntedBefore;
                onboardingMoved81 = onboardingMovedBefore;
                onboardingFired81 = onboardingFiredBefore;
                onboardingKilled81 = onboardingKilledBefore;
                onboardingBossSeen81 = onboardingBossBefore;
                onboardingWon81 = onboardingWonBefore;
                onboardingReturned81 = onboardingReturnedBefore;
                onboardingCombatOrigin81 = onboardingOriginBefore;
                onboardingStartMoves81 = onboardingMovesBefore;
                onboardingConsumedFrame81 = onboardingConsumedBefore;
                onboardingGoal81 = onboardingGoalBefore;
                onboardingPage81 = onboardingPageBefore;
                onboardingNextRefresh81 = onboardingNextBefore;
                tutorialPractice132 = s.oldTutorial;
                tutorialCard132 = s.oldTutorialCard;
                tutorialCardPhase132 = oldTutorialPhase;
                tutorialDialogue132 = oldTutorialDialogue;
                tutorialPendingStart132 = oldTutorialStart;
                frostStatus126 = frostStatusBefore;
                frostFocused126 = frostFocusedBefore;
                frostPaused126 = frostPausedBefore;
                huntReportEntry124 = huntReportBefore;
                nextRefresh = nextRefreshBefore;
                noticeExpiry = noticeExpiryBefore;
                lastLockedJournalNotice100 = lockedNoticeBefore;
                pendingNoticeTrail105 = trailNoticeQueuedBefore;
                pendingNoticeShown105 = trailNoticeShownBefore;
                digTrailRetry105 = digTrailRetryBefore;
                accessProfile81 = accessProfileBefore;
                nextAccessRefresh81 = accessRefreshBefore;
                previousAccess81.Clear();
                foreach (var pair in previousAccessBefore) previousAccess81[pair.Key] = pair.Value;
                s.original.enabled = oldCard;
                enabled = oldGame;
                isolatedPolicyInput = oldInput;
                if (desktopInput != null) desktopInput.enabled = deskInput;
                if (s.module != null) s.module.enabled = oldModule;
                if (s.ray != null) s.ray.enabled = oldRay;
                if (s.es != null) { s.es.enabled = oldEs; s.es.sendNavigationEvents = oldNav; s.es.SetSelectedGameObject(s.oldSelection); }
                if (s.holder != null) Destroy(s.holder);
                // The restore checks use reference equality wherever a value is an object, so a
                // copy that looks equal but is a different instance still counts as a failure.
                s.p.stateRestored = ReferenceEquals(game, s.original) && ReferenceEquals(s.original.State, originalState);
                s.p.originalStateUnchanged = stateJson == JsonUtility.ToJson(s.original.State);
                s.p.savePathRestored = s.original.SavePathOverride == oldSavePath;
                s.p.servicesRestored = ReferenceEquals(legacyJourney, oldJourney) && ReferenceEquals(s.original.LegacyJourney, oldJourney) && ReferenceEquals(fieldJournal, oldField) && ReferenceEquals(excavation, oldExcavation) && ReferenceEquals(fieldTrail, oldTrail);
                s.p.screenRestored = currentScreen == s.oldScreen && overlay == null;
                s.p.enabledRestored = s.original.enabled == oldCard && enabled == oldGame;
                s.p.inputRestored = isolatedPolicyInput == oldInput
                    && (desktopInput == null || desktopInput.enabled == deskInput)
                    && (s.module == null || s.module.enabled == oldModule)
                    && (s.ray == null || s.ray.enabled == oldRay)
                    && (s.es == null || s.es.enabled == oldEs && s.es.sendNavigationEvents == oldNav && s.es.currentSelectedGameObject == s.oldSelection);
                s.p.accessCacheRestored = ReferenceEquals(accessProfile81, accessProfileBefore) && nextAccessRefresh81 == accessRefreshBefore && previousAccess81.Count == previousAccessBefore.Count
                    && previousAccessBefore.All(pair => previousAccess81.TryGetValue(pair.Key, out var value) && value == pair.Value);
                s.p.journalNoticeRestored = lastLockedJournalNotice100 == lockedNoticeBefore;
                s.p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, trailNoticeQueuedBefore) && pendingNoticeShown105 == trailNoticeShownBefore && ReferenceEquals(digTrailRetry105, digTrailRetryBefore);
                s.p.onboardingRestored = ReferenceEquals(onboardingSource81, onboardingSourceBefore) && ReferenceEquals(onboardingState81, onboardingStateBefore) && ReferenceEquals(onboardingBrisato81, onboardingBrisatoBefore)
                    && ReferenceEquals(onboardingCoach81, onboardingCoachBefore) && ReferenceEquals(onboardingCoachHeading81, onboardingHeadingBefore) && ReferenceEquals(onboardingCoachBody81, onboardingBodyBefore)
                    && ReferenceEquals(onboardingCoachStatus81, onboardingCoachStatusBefore) && ReferenceEquals(onboardingSaveStatus81, onboardingSaveStatusBefore) && ReferenceEquals(onboardingCoachAction81, onboardingActionBefore)
                    && onboardingButtons81.SequenceEqual(onboardingButtonsBefore) && onboardingLease81 == null
                    && onboardingArrival81 == onboardingArrivalBefore && onboardingSessionDismissed81 == onboardingDismissedBefore && onboardingCoaching81 == onboardingCoachingBefore
                    && onboardingSkipFailed81 == onboardingSkipFailedBefore && onboardingRetryPractice81 == onboardingRetryBefore && onboardingHunted81 == onboardingHuntedBefore
                    && onboardingMoved81 == onboardingMovedBefore && onboardingFired81 == onboardingFiredBefore && onboardingKilled81 == onboardingKilledBefore
                    && onboardingBossSeen81 == onboardingBossBefore && onboardingWon81 == onboardingWonBefore && onboardingReturned81 == onboardingReturnedBefore
                    && onboardingCombatOrigin81 == onboardingOriginBefore && onboardingStartMoves81 == onboardingMovesBefore && onboardingConsumedFrame81 == onboardingConsumedBefore
                    && onboardingGoal81 == onboardingGoalBefore && onboardingPage81 == onboardingPageBefore && onboardingNextRefresh81 == onboardingNextBefore;
                s.p.tutorialStateRestored = ReferenceEquals(tutorialPractice132, s.oldTutorial) && ReferenceEquals(tutorialCard132, s.oldTutorialCard)
                    && object.Equals(tutorialCardPhase132, oldTutorialPhase) && object.Equals(tutorialDialogue132, oldTutorialDialogue) && object.Equals(tutorialPendingStart132, oldTutorialStart);
                // The startup profile must not exist, even under a name with a suffix, which shows
                // the journey never touched the startup save.
                s.p.startupUnused = !File.Exists(s.p.startupProfile) && !Directory.GetFiles(s.output, Path.GetFileName(s.p.startupProfile) + "*").Any();
                s.p.frostStateRestored = ReferenceEquals(frostStatus126, frostStatusBefore) && frostFocused126 == frostFocusedBefore && frostPaused126 == frostPausedBefore;
                PortHuntReport124 finalHuntReport;
                var hasFinalHuntReport = s.original.TryGetLastHuntReport124(out finalHuntReport);
                s.p.reportStateRestored = ReferenceEquals(huntReportEntry124, huntReportBefore) && hasFinalHuntReport == hadOriginalHuntReport && ReferenceEquals(finalHuntReport, originalHuntReport);
                s.LoadNormalSettings(true);
                s.p.existingSavesUnchanged = s.p.normalGuardsUnchanged;
                // The six protected inputs and the manifest must still hash as recorded.
                s.p.sourceUnchanged = s.p.sources.Count == 6 && s.p.sources.All(source => File.Exists(source.path) && ProgressionSha256(source.path) == source.sha256)
                    && File.Exists(s.p.sourceManifest) && ProgressionSha256(s.p.sourceManifest) == s.p.sourceManifestSha256;
                s.p.restored = s.p.sourceUnchanged && s.p.frostStateRestored && s.p.reportStateRestored && s.p.existingSavesUnchanged
                    && s.p.stateRestored && s.p.originalStateUnchanged && s.p.savePathRestored && s.p.servicesRestored && s.p.screenRestored && s.p.enabledRestored
                    && s.p.inputRestored && s.p.accessCacheRestored && s.p.journalNoticeRestored && s.p.pendingNoticeCacheRestored && s.p.onboardingRestored
                    && s.p.tutorialStateRestored && s.p.coroutinesDrained && s.p.startupUnused;
            } catch (Exception exception) { s.p.error += "\nFinalization:" + exception; s.p.completed = false; Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + exception); }
            // One frame is yielded because Destroy only takes effect at the end of the frame; the
            // sentinel and holder checks come after it.
            yield return null;
            s.p.objectsDestroyed = s.holder == null && sentinelNotice == null && sentinelNoticePanel == null;
            s.p.wallSeconds = Time.realtimeSinceStartup - s.started;
            s.p.readyForClose = s.p.restored && s.p.objectsDestroyed && s.p.capturesDrained;
            s.p.profileSha256 = File.Exists(s.p.profile) ? ProgressionSha256(s.p.profile) : null;
            if (File.Exists(s.p.profile)) s.p.diskStateJson = File.ReadAllText(s.p.profile);
            s.p.completed = s.p.completed && s.p.readyForClose && s.p.captureSucceeded && s.p.frames.All(f => f.completedArtifact && f.writerConfirmed) && s.p.saveFailures == 0 && s.p.runtimeExceptions == 0;
            // Owned files are everything left in the output except the proof, the guards file, the
            // profile, launcher executables and failure dumps; each is listed with its hash and
            // size.
            foreach (var file in Directory.GetFiles(s.output).Where(path => {
                var name = Path.GetFileName(path);
                if (path == proofPath || path == s.p.normalGuardsPath || path == s.p.profile) return false;
                if (name == "PortStart150.exe" || name == "PortStart142.exe" || name.Contains("Launcher")) return false;
                return File.Exists(path);
            })) s.p.ownedFiles.Add(new Manual150File { path = file, sha256 = ProgressionSha256(file), bytes = new FileInfo(file).Length });
            if (!s.p.completed && string.IsNullOrEmpty(s.p.error)) s.p.error = "Final integrity/capture gate failed.";
            // The proof is written last so that it records the final completed, restored and owned
            // file state.
            File.WriteAllText(proofPath, JsonUtility.ToJson(s.p, true));
            Debug.Log("PORT_BUILD_CHOICE160_RESTORED: " + s.p.restored);
            Debug.Log("PORT_BUILD_CHOICE160_READY: " + s.p.readyForClose);
            Debug.Log(s.p.completed ? "PORT_BUILD_CHOICE160_OK: earned146 two native purchases/one bounded hunt/reload" : "PORT_BUILD_CHOICE160_FAILED: " + s.p.error);
        }
    }
}
