// The helpers that Start170FirstPath (PortApp.60.cs) calls on dm, the fresh Start Journey 170
// session whose fields, event handlers and label checks stand in PortApp.57.cs to PortApp.59.cs,
// and RunStartJourney170Scenario, which creates that session, runs it and restores the host.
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
        private sealed partial class dm
        {
            IEnumerator SettleFrame() => cvs();
            string JournalJson() => cvt();
            string JournalHash() => cvu();
            bool JournalReady() => cvv();
            string ChronicleJson() => cvw();
            string TrailJson() => cvx();
            string SaveFamily() => cwj();
            void NativeGuards(bool final) => cwn(final);
            void WelcomeFiveServices() => cwo();
            static string OfflineFingerprint(PortState state) => Start170OfferJson(state);

            void WriteProgress()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
                cvr();
            }

            /// <summary>
            /// Waits up to three seconds of real time until the button with this name or label (under an ancestor
            /// named parent, when one is given) is active, interactable, fully visible and the
            /// first raycast hit at its centre, then clicks it through the EventSystem. A hunt
            /// that ends on its own while waiting for Exit Combat leaves the click unsent.
            /// </summary>
            internal IEnumerator ClickChild(string name, string parent)
            {
                var r = new Start170Readiness { action = name, phase = p.operation, startFrame = Time.frameCount };
                p.readiness.Add(r);
                float began = Time.realtimeSinceStartup;
                Button button = null; PointerEventData data = null; var hits = new List<RaycastResult>();
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    button = cvl.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => (b.name == name || b.GetComponentInChildren<Text>()?.text == name)
                        && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                    r.observations++;
                    r.active = button != null && button.isActiveAndEnabled;
                    r.buttonInteractable = button != null && button.IsInteractable();
                    var groups = button != null ? button.GetComponentsInParent<CanvasGroup>() : new CanvasGroup[0];
                    r.minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha);
                    r.groupsReady = groups.All(g => g.alpha >= .99f && g.interactable && g.blocksRaycasts);
                    hits.Clear(); data = null;
                    if (button != null)
                    {
                        var rect = (RectTransform)button.transform;
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    r.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    r.firstHitMatched = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>() == button;
                    r.ready = r.active && r.buttonInteractable && r.groupsReady && r.firstHitMatched;
                    r.nativeStarts = p.nativeStarts; r.nativeVictories = p.nativeVictories; r.nativeDeaths = p.nativeDeaths; r.nativeExits = p.nativeExits; r.settlements = p.settlements;
                    r.endFrame = Time.frameCount; r.elapsed = Time.realtimeSinceStartup - began;
                    if (r.ready) break;
                    if (name == "Exit Combat" && !fixture.State.inCombat) { r.abortedNaturalEnd = true; yield break; }
                    Start170Require(r.elapsed < 3f, "ready first-hit native button " + name + "; first=" + r.firstHit);
                    yield return null;
                }
                PortState st = fixture.State;
                var m = new Start170Pointer { action = name, frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = st.movementClicks,
                    core = st.combatTimer, x = data.position.x, y = data.position.y, firstHit = r.firstHit, bossSpawned = st.bossSpawned };
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                m.handler = handled != null ? handled.name : "<none>";
                r.handler = m.handler;
                m.afterClicks = fixture.State.movementClicks;
                m.matched = handled == button.gameObject;
                m.accepted = m.matched;
                p.pointers.Add(m);
                Start170Require(m.matched, "first raycast reaches " + name + "; first=" + m.firstHit + " handler=" + m.handler);
                cvr();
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
                var t = new Build160Transaction { kind = "purchase", id = id, invocation = "first-hit Inspector UI", provenance = "native free sword commit " + commit,
                    frame = Time.frameCount, cost = fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = st.achievementStats.upgradesPurchased,
                    coinsBefore = st.coins, tokensBefore = st.bossTokens, eligible = fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st) };
                p.transactions.Add(t); p.purchaseCalls++;
                Start170Require(t.eligible && cvl.treeInspector != null && cvl.inspectedNodeId == id, "native sword Inspector offers commit " + commit);
                p.operation = "Inspector buy sword " + commit;
                yield return ClickChild("Inspector buy " + id, null);
                st = fixture.State;
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens;
                t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001
                    && JsonUtility.ToJson(disk) == t.afterState;
                if (t.committed && t.cost == 0d) p.zeroCostPurchases++;
                bool matched = t.committed && t.cost == 0d && t.beforeLevel == commit && t.afterLevel == commit + 1;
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
                var arena = new Start170ArenaReadiness { startFrame = Time.frameCount, plannedClicks = fixture.State.movementClicks, plannedMovementCount = p.pointers.Count(m => m.movement),
                    runGeneration = cvl.TutorialPractice132.RunGeneration, targetX = target.x, targetY = target.y,
                    expectedCanvasWidth = fixture.OriginalCanvasWidth, expectedCanvasHeight = fixture.OriginalCanvasHeight };
                p.arenaReadiness.Add(arena);
                float began = Time.realtimeSinceStartup;
                var view = (RectTransform)cvl.combatView.transform;
                PointerEventData data; var hits = new List<RaycastResult>(); Start170ArenaObservation o;
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    PortState st = fixture.State;
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(view.rect.xMin + target.x / fixture.OriginalCanvasWidth * view.rect.width, view.rect.yMax - target.y / fixture.OriginalCanvasHeight * view.rect.height)));
                    data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                    hits.Clear(); es.RaycastAll(data, hits);
                    var groups = view.GetComponentsInParent<CanvasGroup>();
                    o = new Start170ArenaObservation { frame = Time.frameCount, remaining = st.movementClicks, capacity = st.maxMovementClicks, movementCount = p.pointers.Count(m => m.movement),
                        runGeneration = cvl.TutorialPractice132.RunGeneration, elapsed = Time.realtimeSinceStartup - began, core = st.combatTimer,
                        minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha), viewWidth = view.rect.width, viewHeight = view.rect.height,
                        bufferWidth = fixture.OriginalCanvasWidth, bufferHeight = fixture.OriginalCanvasHeight, screenX = screen.x, screenY = screen.y,
                        firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>" };
                    o.contextReady = st.inCombat && cvl.currentScreen == "combat" && cvl.overlay == null && !st.pendingCombatChoice && o.runGeneration == arena.runGeneration;
                    o.active = view.gameObject.activeInHierarchy && cvl.combatView.isActiveAndEnabled;
                    o.geometryReady = view.rect.width > 0f && view.rect.height > 0f;
                    o.groupsReady = groups.All(g => g.alpha >= .99f && g.interactable && g.blocksRaycasts);
                    o.inputReady = st.movementClicks > 0 && es.enabled && ray.enabled;
                    o.firstHitMatched = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<PortCombatView>() == cvl.combatView;
                    o.ready = o.contextReady && o.active && o.geometryReady && o.groupsReady && o.inputReady && o.firstHitMatched;
                    arena.samples.Add(o);
                    arena.endFrame = Time.frameCount; arena.elapsed = o.elapsed;
                    if (o.ready) break;
                    if (!st.inCombat) { arena.abortedNaturalEnd = true; yield break; }
                    Start170Require(o.elapsed < 3f, "ready native combat arena for movement; first=" + o.firstHit);
                    yield return null;
                }
                arena.ready = true;
                PortState before = fixture.State;
                var move = new Start170Pointer { action = "move", frame = Time.frameCount, hunt = activeHunt != null ? activeHunt.index : 0, beforeClicks = before.movementClicks,
                    core = before.combatTimer, x = before.player.x, y = before.player.y, targetX = target.x, targetY = target.y, firstHit = o.firstHit,
                    bossSpawned = before.bossSpawned, movement = true };
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                arena.dispatched = true;
                move.handler = handled != null ? handled.name : "<none>";
                move.afterClicks = fixture.State.movementClicks;
                move.storedX = fixture.State.player.targetX; move.storedY = fixture.State.player.targetY;
                move.matched = handled == cvl.combatView.gameObject;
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
                yield return new WaitForEndOfFrame();
                PortState st = fixture.State;
                var f = new PortApp.Start170Frame { file = file, language = PortLocalization142.Language, screen = cvl.currentScreen, modal = cvl.modalId,
                    frame = Time.frameCount, width = Screen.width, height = Screen.height, hunt = activeHunt != null ? activeHunt.index : 0,
                    stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks, kills = st.combatKills, sword = fixture.Level("sword"),
                    liveBosses = st.enemies.Count(e => e.health > 0f && e.isBoss), liveOrdinary = st.enemies.Count(e => e.health > 0f && !e.isBoss),
                    bossSpawned = st.bossSpawned, core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y, coins = st.coins,
                    combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = cvl.enabled };
                p.frames.Add(f);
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
                string initial = PortLocalization142.Language;
                var phaseSamples = new List<Start170Locale>();
                foreach (string code in PortLocalization142.Supported)
                {
                    PortState bound = fixture.State;
                    var sample = new Start170Locale { code = code, phase = phase, exactStateExpected = phase != "zero", beforeState = JsonUtility.ToJson(bound),
                        beforeFamily = SaveFamily(), runGeneration = cvl.TutorialPractice132.RunGeneration, remaining = bound.movementClicks, capacity = bound.maxMovementClicks };
                    p.operation = "transient locale " + code + " " + phase;
                    Start170Require(PortLocalization142.Select(code), "supported transient locale " + code);
                    p.localeSelections++;
                    yield return SettleFrame();
                    yield return cwh(phase);
                    Canvas.ForceUpdateCanvases();
                    sample.frame = Time.frameCount;
                    Transform root = cvl.overlay == null ? (cvl.treeInspector == null ? cvl.screenRoot : cvl.treeInspector) : (cvl.overlay.Find("Original modal") ?? cvl.overlay);
                    foreach (Text text in root.GetComponentsInChildren<Text>(false).Where(t => IsFirstPathText(t) && !string.IsNullOrWhiteSpace(t.text)))
                        sample.labels.Add(cwg(text, sample));
                    sample.afterState = JsonUtility.ToJson(fixture.State);
                    sample.afterFamily = SaveFamily();
                    sample.stateSame = sample.beforeState == sample.afterState;
                    sample.filesSame = sample.beforeFamily == sample.afterFamily;
                    sample.boundNativeRun = ReferenceEquals(fixture.State, bound) && fixture.State.inCombat && cvl.TutorialPractice132.RunGeneration == sample.runGeneration
                        && fixture.State.movementClicks == sample.remaining;
                    sample.zeroMembership177 = phase == "zero" && sample.labels.Count(l => l.recognizedMovement177 && l.scopeKnown177) == 3;
                    var failed = sample.labels.Where(l => !l.inside || !l.fits || !l.glyphsPresent).ToList();
                    sample.passed = sample.labels.Count > 0 && failed.Count == 0 && (phase != "zero" || sample.zeroMembership177)
                        && (sample.exactStateExpected ? sample.stateSame && sample.filesSame : sample.boundNativeRun);
                    if (failed.Count > 0) p.geometryMatched = false;
                    if (!sample.passed)
                        sample.failure = sample.labels.Count == 0 ? "no first-path labels" : !sample.stateSame && sample.exactStateExpected ? "state changed" : !sample.filesSame ? "save family changed"
                            : string.Join("; ", failed.Select(l => l.name + " [inside=" + l.inside + ", fits=" + l.fits + ", glyphsPresent=" + l.glyphsPresent + ", quadInside=" + l.quadInside
                                + ", rule177=" + l.rule177 + ", rejections177=" + string.Join("|", l.rejections177) + "]"));
                    p.localeSamples.Add(sample);
                    phaseSamples.Add(sample);
                }
                Start170Require(PortLocalization142.Select(initial), "initial language restored after " + phase);
                yield return SettleFrame();
                p.localeReadOnly = p.localeSamples.All(s => s.passed);
                Start170Require(phaseSamples.All(s => s.passed), "eleven transient locale receipts " + phase + ": "
                    + string.Join(" / ", phaseSamples.Where(s => !s.passed).Select(s => s.code + ":" + s.failure)));
            }
        }

        /// <summary>
        /// Runs the fresh start journey in a dm session against isolated copies of the game and
        /// services, then puts every piece of live state it touched back and writes the JSON
        /// proof; completed is true only when every restore, capture and health check passes.
        /// </summary>
        IEnumerator RunStartJourney170Scenario(string directory)
        {
            var s = new dm { cvl = this };
            s.output = Path.GetFullPath(directory);
            var proofPath = Path.Combine(s.output, "start-journey170-proof.json");
            // The output must be the directory this run owns, and no proof may exist yet, so an
            // earlier report is never overwritten or mixed into this run.
            Start170Require(s.output == startOutput170 && !File.Exists(proofPath), "early owned fresh output/proof");
            var before = System.Diagnostics.Process.GetCurrentProcess();
            var commandLine = Environment.GetCommandLineArgs();
            // The log path is only recorded when "-logFile" has a following argument; a trailing
            // "-logFile" leaves logFile empty.
            var logIndex = Array.IndexOf(commandLine, "-logFile");
            s.p = new Start170Proof {
                pid = before.Id, processStartUtcTicks = before.StartTime.ToUniversalTime().Ticks, exe = before.MainModule.FileName,
                commandLine = Environment.CommandLine, logFile = logIndex >= 0 && logIndex + 1 < commandLine.Length ? Path.GetFullPath(commandLine[logIndex + 1]) : "",
                output = s.output, profile = Path.Combine(s.output, "start170-" + Guid.NewGuid().ToString("N") + ".profile.json"), startupProfile = startStartup170,
                width = Screen.width, height = Screen.height, settingsPath = displayStore119?.Path, displayPath = displayStore119?.Path,
                languagePath = languageStore142?.Path
            };
            s.p.exeSha256 = ProgressionSha256(s.p.exe);
            s.p.initialLanguage = PortLocalization142.Language;
            s.p.initialStoreLanguage = languageStore142 == null ? null : languageStore142.Language;
            // The flag chooses which normal guards file is checked for unchanged existing saves.
            s.edition190 = commandLine.Contains("-portFreshEdition190");
            s.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath,
            s.edition190 ? "../../../../Logs/pass181-normal-guards.json" : "../../../../Logs/pass142-normal-guards.json"));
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
            s.finiteCaptured = false;
            s.zeroCaptured = false;
            s.notices = s.cvn;
            s.combat = s.cvo;
            s.creature = s.cvp;
            s.logger = s.cvq;
            // Nested enumerators are driven by hand on an explicit stack rather than yielded
            // to Unity, so an exception at any depth is caught here and recorded in failure
            // instead of ending this coroutine before the restore.
            var stack = new Stack<IEnumerator>();
            stack.Push(s.Start170FirstPath());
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
                Debug.Log("PORT_START_JOURNEY170_FAILED: " + s.p.operation + "; " + s.p.error);
                // After a failure the remaining enumerators are disposed from the innermost
                // outwards; dispose errors are swallowed so that the restore below still runs.
                while (stack.Count > 0) { try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
            }
            // The language is restored first and separately, so a failure here is still recorded
            // in the report without blocking the rest of the restore.
            try { PortLocalization142.Select(s.p.initialLanguage); } catch (Exception exception) { s.p.error += "\nLanguage restore:" + exception; s.p.completed = false; }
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
                    Debug.Log("PORT_START_JOURNEY170_FAILED: " + s.p.error);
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
                s.cwn(true);
                s.p.existingSavesUnchanged = s.p.normalGuardsUnchanged;
                s.p.finalLanguage = PortLocalization142.Language;
                s.p.languageRestored = s.p.finalLanguage == s.p.initialLanguage;
                s.p.finalStoreLanguage = languageStore142 == null ? null : languageStore142.Language;
                // The language and display stores must not have written their files during the
                // run.
                s.p.storeUnchanged = s.p.finalStoreLanguage == s.p.initialStoreLanguage && !File.Exists(s.p.languagePath) && !File.Exists(s.p.displayPath);
                s.p.restored = s.p.languageRestored && s.p.storeUnchanged && s.p.frostStateRestored && s.p.reportStateRestored && s.p.existingSavesUnchanged
                    && s.p.stateRestored && s.p.originalStateUnchanged && s.p.savePathRestored && s.p.servicesRestored && s.p.screenRestored && s.p.enabledRestored
                    && s.p.inputRestored && s.p.accessCacheRestored && s.p.journalNoticeRestored && s.p.pendingNoticeCacheRestored && s.p.onboardingRestored
                    && s.p.tutorialStateRestored && s.p.coroutinesDrained && s.p.startupUnused;
            } catch (Exception exception) { s.p.error += "\nFinalization:" + exception; s.p.completed = false; Debug.Log("PORT_START_JOURNEY170_FAILED: " + exception); }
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
            Debug.Log("PORT_START_JOURNEY170_RESTORED: " + s.p.restored);
            Debug.Log("PORT_START_JOURNEY170_READY: " + s.p.readyForClose);
            Debug.Log(s.p.completed ? "PORT_START_JOURNEY170_OK: fresh Welcome/Arrival/two free buys/one bounded hunt/return/reload" : "PORT_START_JOURNEY170_FAILED: " + s.p.error);
        }
    }
}
