/*
 * Runs an in-process diagnostic coroutine against the live app and writes a JSON proof of the
 * outcome. It first snapshots a large set of PortApp fields, the game state, the notice views and
 * the EventSystem input. It then hands the scripted work to an EarlyBuildRun, which is driven
 * through a manual enumerator stack so that a thrown exception is recorded instead of ending the
 * coroutine. Afterwards it restores the snapshots, drains and validates frame captures, and
 * compares each restored area back into per-area flags. One more frame later it computes the final
 * completed flag and writes the proof file, which must not exist when the run starts.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    private IEnumerator Early179Diagnostic(string directory)
    {
        // The full path is compared by string equality with earlyOutput179, so a relative or
        // differently spelled directory fails the requirement even when it names the same folder.
        string output = Path.GetFullPath(directory);
        string early = Path.Combine(output, "early-build179-proof.json");
        // Precondition: the output must be the owned early output, and no earlier proof may be
        // there. This stops a rerun from overwriting or reusing an old proof.
        Early179Require(output == earlyOutput179 && !File.Exists(early), "early owned fresh output/proof");
        System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
        string[] lineArgs = Environment.GetCommandLineArgs();
        // The log path is taken only when "-logFile" is present and followed by another argument.
        // When "-logFile" is the last argument, logFile stays empty.
        int lineFlag = Array.IndexOf(lineArgs, "-logFile");
        Early179Proof p = new Early179Proof
        {
            pid = current.Id,
            processStartUtcTicks = current.StartTime.ToUniversalTime().Ticks,
            exe = current.MainModule.FileName,
            commandLine = Environment.CommandLine,
            logFile = lineFlag >= 0 && lineFlag + 1 < lineArgs.Length ? Path.GetFullPath(lineArgs[lineFlag + 1]) : "",
            output = output,
            profile = Path.Combine(output, "early179-" + Guid.NewGuid().ToString("N") + ".profile.json"),
            startupProfile = earlyStartup179,
            width = Screen.width,
            height = Screen.height,
            settingsPath = displayStore119?.Path,
            displayPath = displayStore119?.Path,
            languagePath = languageStore142?.Path
        };
        p.followup184 = Enumerable.Contains(lineArgs, "-portEarlyMovement184");
        p.health187 = Enumerable.Contains(lineArgs, "-portEarlyHealth187");
        p.rewards188 = Enumerable.Contains(lineArgs, "-portEarlyRewards188");
        // Any of the three follow-up flags switches to the larger plan: capacity 7 instead of 5.
        bool seven = p.followup184 || p.health187 || p.rewards188;
        int plannedCapacity = seven ? 7 : 5;
        // Precedence is rewards, then health, then followup. Only rewards188 gives 3 frames.
        // health187 with followup184 gives 5. followup184 alone gives 6. No flag gives 7.
        int plannedFrames = p.rewards188 ? 3 : p.health187 ? 5 : p.followup184 ? 6 : 7;
        // Worked values: health187 gives 20+250+300 = 570 coins whatever the other flags are.
        // followup184 alone gives 640. rewards188 alone or no flag gives 120.
        int plannedCoins = p.health187 ? 20 + 250 + 300 : p.followup184 ? 640 : 120;
        // health187 gives 100+150 = 250. Every other combination gives 150.
        int plannedHealth = p.health187 ? 100 + 150 : 150;
        if (p.health187) p.policy = "Exact 186720 six-input source; one 200-coin Vitality II purchase, unchanged HP0 until native Begin250, inspect Vitality III without buying, standard one 65-second finite-click hunt and five-service reload. Synthetic first-hit EventSystem; no fixture or human fairness claim.";
        // When both health187 and rewards188 are set, this second assignment overwrites the health
        // policy.
        if (p.rewards188) p.policy = "Exact earned187 source; native readonly reward route, one original kill_50 payout, duplicate refusal, five-service reload and next earned reward. No combat or purchases; synthetic UI only.";
        p.exeSha256 = ProgressionSha256(p.exe);
        p.initialLanguage = PortLocalization142.Language;
        p.initialStoreLanguage = languageStore142?.Language;
        // Resolved four directory levels above Application.dataPath, so the result depends on
        // where the player's data folder sits.
        p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass181-normal-guards.json"));
        float started = Time.realtimeSinceStartup;
        Text oldNotice = notice;
        var oldNoticePanel = noticePanel;
        // For a localized notice, the localization source (Source142) is saved rather than the
        // rendered text. That value is written back into notice.text at restore time.
        string oldNoticeText = notice is PortLocalizedText142 localNotice ? localNotice.Source142 : notice != null ? notice.text : null;
        bool oldNoticeActive = notice != null && notice.gameObject.activeSelf;
        bool oldNoticePanelActive = noticePanel != null && noticePanel.gameObject.activeSelf;
        GameObject createdNotice = null;
        GameObject createdNoticePanel = null;
        PortGame original = game;
        PortState oldState = original.State;
        // A JSON copy is kept alongside the reference. At the end, the reference check shows the
        // same object is back, and the JSON comparison shows its contents were not mutated.
        string oldStateJson = JsonUtility.ToJson(oldState);
        string oldSavePath = original.SavePathOverride;
        string oldScreen = currentScreen;
        string oldRoster = resultRosterIdentity;
        PortLegacyJourney oldLegacyJournal = legacyJourney;
        PortFieldJournal oldFieldJournal = fieldJournal;
        PortExcavation oldExcavation = excavation;
        PortFieldTrail oldFieldTrail = fieldTrail;
        bool oldOriginalEnabled = original.enabled;
        bool oldAppEnabled = enabled;
        bool oldIsolated = isolatedPolicyInput;
        bool oldDesktop = desktopInput != null && desktopInput.enabled;
        string oldLockedJournalNotice = lastLockedJournalNotice100;
        PortFieldTrail oldPendingNotice = pendingNoticeTrail105;
        bool oldPendingNoticeShown = pendingNoticeShown105;
        Button oldDigRetry = digTrailRetry105;
        PortState oldAccessProfile = accessProfile81;
        float oldAccessRefresh = nextAccessRefresh81;
        // The dictionary is copied so that changes made during the run cannot alter the snapshot.
        // The copy is later written back into the same live instance and compared pair by pair.
        Dictionary<PortJourneyFeature, bool> oldAccessPrevious = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
        PortGame oldOnboardingSource = onboardingSource81;
        PortState oldOnboardingState = onboardingState81;
        PortBrisatoGuideView oldOnboardingBrisato = onboardingBrisato81;
        RectTransform oldOnboardingCoach = onboardingCoach81;
        Text oldOnboardingHeading = onboardingCoachHeading81;
        Text oldOnboardingBody = onboardingCoachBody81;
        Text oldOnboardingStatus = onboardingCoachStatus81;
        Text oldOnboardingSave = onboardingSaveStatus81;
        Button oldOnboardingAction = onboardingCoachAction81;
        // ToList takes a copy of the button list for the same reason. Restore clears and refills
        // the live list, and the check compares the order with SequenceEqual.
        List<Button> oldOnboardingButtons = onboardingButtons81.ToList();
        bool oldOnboardingArrival = onboardingArrival81;
        bool oldOnboardingDismissed = onboardingSessionDismissed81;
        bool oldOnboardingCoaching = onboardingCoaching81;
        bool oldOnboardingSkipFailed = onboardingSkipFailed81;
        bool oldOnboardingRetry = onboardingRetryPractice81;
        bool oldOnboardingHunted = onboardingHunted81;
        bool oldOnboardingMoved = onboardingMoved81;
        bool oldOnboardingFired = onboardingFired81;
        bool oldOnboardingKilled = onboardingKilled81;
        bool oldOnboardingBossSeen = onboardingBossSeen81;
        bool oldOnboardingWon = onboardingWon81;
        bool oldOnboardingReturned = onboardingReturned81;
        Vector2 oldOnboardingCombatOrigin = onboardingCombatOrigin81;
        int oldOnboardingStartMoves = onboardingStartMoves81;
        int oldOnboardingConsumed = onboardingConsumedFrame81;
        int oldOnboardingGoal = onboardingGoal81;
        int oldOnboardingPage = onboardingPage81;
        float oldOnboardingRefresh = onboardingNextRefresh81;
        PortTutorialPractice132 oldTutorial = tutorialPractice132;
        RectTransform oldTutorialCard = tutorialCard132;
        PortTutorialPhase132 oldTutorialCardPhase = tutorialCardPhase132;
        bool oldTutorialDialogue = tutorialDialogue132;
        bool oldTutorialPendingStart = tutorialPendingStart132;
        Text oldFrostStatus = frostStatus126;
        bool oldFrostFocused = frostFocused126;
        bool oldFrostPaused = frostPaused126;
        Button oldReportEntry = huntReportEntry124;
        // Both the success flag and the report reference are kept. The final check needs the same
        // answer and the same report object.
        bool oldReportSucceeded = original.TryGetLastHuntReport124(out PortHuntReport124 oldReport);
        float oldNextRefresh = nextRefresh;
        float oldNoticeExpiry = noticeExpiry;
        Early179Hunt activeHunt = null;
        float lastMoveCore = -100f;
        float nextObservation = 0f;
        bool combatCaptured = false;
        List<UnityEngine.Object> ownedViews = new List<UnityEngine.Object>();

        EventSystem es = EventSystem.current;
        // Only a StandaloneInputModule is looked up. With another module type, module stays null
        // and its enabled state is neither restored nor checked.
        BaseInputModule module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
        GraphicRaycaster ray = canvas.GetComponent<GraphicRaycaster>();
        bool es_ = es != null && es.enabled;
        bool module_ = module != null && module.enabled;
        bool ray_ = ray != null && ray.enabled;
        bool nav = es != null && es.sendNavigationEvents;
        // The selected object is stored so that keyboard and controller focus can be restored with
        // SetSelectedGameObject after the run.
        GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
        GameObject holder = null;
        PortGame fixture = null;
        PortLegacyJourney legacy = null;
        PortFieldJournal journal = null;
        PortExcavation dig = null;
        PortFieldTrail trail = null;
        PortQaFrameCapture captures = null;
        System.Exception failure = null;
        bool bound = false;
        int resultFrame = -1;
        // The cache captures tree state from this app at construction. It is used for Restore and
        // for the Matches check during finalization.
        Early179TreeCache cache = new Early179TreeCache(this);
        // suppressedFrame is a non-public field, read through reflection and later written back
        // the same way.
        object desktopSuppression = desktopInput != null ? Manual150Field(desktopInput, "suppressedFrame") : null;

        // EarlyBuildRun carries the inputs and the working state shared with RunEarly179Build. The
        // objects it creates during the run come back through its fields, not through return
        // values.
        EarlyBuildRun run = new EarlyBuildRun { app = this, p = p, output = output, started = started, seven = seven, plannedCapacity = plannedCapacity, plannedFrames = plannedFrames, plannedCoins = plannedCoins, plannedHealth = plannedHealth, original = original, oldScreen = oldScreen, es = es, module = module, ray = ray, oldSelection = oldSelection, oldTutorial = oldTutorial, oldTutorialCard = oldTutorialCard, activeHunt = activeHunt, lastMoveCore = lastMoveCore, nextObservation = nextObservation, combatCaptured = combatCaptured };
        Action<string> notices = run.notices;
        Action<string> combat = run.combat;
        // These delegates are held in locals so that the same instances can be removed from the
        // fixture events during finalization.
        Action<PortEnemy, bool> creature = run.creature;
        // Counts every Exception-type log as a runtime exception. A message counts as a save
        // failure only when it contains one of "save", "pass_" or "I/O" and also one of "fail",
        // "except" or "denied", ignoring case. For example, "Save failed: access denied" counts,
        // while "Saved profile" does not. A logged exception that also matches both word groups
        // increments both counters.
        Application.LogCallback logger = (message, trace_, type) => { if (type == LogType.Exception) p.runtimeExceptions++; if (!string.IsNullOrEmpty(message) && (message.IndexOf("save", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("pass_", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("I/O", StringComparison.OrdinalIgnoreCase) >= 0) && (message.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("except", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)) p.saveFailures++; };

        // The same logger instance is removed from Application.logMessageReceived during
        // finalization, so the counters stop changing before the health check after it.
        run.logger = logger;
        // Copies everything the run has created so far into locals. Finalization can then dispose
        // and destroy these objects even when a step threw partway.
        void Collect() { holder = run.holder; fixture = run.fixture; legacy = run.legacy; journal = run.journal; dig = run.dig; trail = run.trail; captures = run.captures; bound = run.bound; resultFrame = run.resultFrame; }
        // Wraps the run's enumerator so Collect happens after every step, including a step that
        // throws, and once more when the wrapper is disposed or finishes.
        IEnumerator Core()
        {
            IEnumerator steps = run.RunEarly179Build();
            try
            {
                while (true)
                {
                    bool more;
                    // The finally makes Collect run before an exception from MoveNext leaves this
                    // wrapper and reaches the driver loop below.
                    try { more = steps.MoveNext(); } finally { Collect(); }
                    if (!more) yield break;
                    yield return steps.Current;
                }
            }
            finally { (steps as IDisposable)?.Dispose(); Collect(); }
        }
        // Delegates to the run's guard check. Only the final form, with true, is called in this
        // method.
        void AssertNormalGuards179(bool final) => run.CheckNormalGuards(final);

        // A manual trampoline: a yielded IEnumerator is pushed and stepped inline within the same
        // frame, while any other yield value (null, wait objects) is passed up to Unity.
        Stack<IEnumerator> work = new Stack<IEnumerator>();
        work.Push(Core());
        while (work.Count > 0 && failure == null) {
            object y = null; bool shouldRun = false;
            // An exception from any nested level is captured into failure instead of propagating.
            // The coroutine therefore always reaches the restore code below. A finished enumerator
            // is popped and disposed.
            try { shouldRun = work.Peek().MoveNext(); if (shouldRun) y = work.Peek().Current; else (work.Pop() as IDisposable)?.Dispose(); } catch (System.Exception exception) { failure = exception; }
            if (failure != null) break;
            if (!shouldRun) continue;
            if (y is IEnumerator nested) { work.Push(nested); continue; }
            yield return y;
        }
        // On failure, the fixture's state and achievement stats are stored as JSON for diagnosis.
        // The enumerators still on the stack are then disposed, with disposal errors ignored, so
        // that the finally block in Core runs its last Collect.
        if (failure != null) { p.completed = false; p.outcome = "diagnostic-error"; p.error = failure.ToString(); p.failureStateJson = fixture != null ? JsonUtility.ToJson(fixture.State) : null; p.failureStatsJson = fixture != null ? JsonUtility.ToJson(fixture.State.achievementStats) : null; Debug.Log("PORT_EARLY_BUILD179_FAILED: " + p.operation + "; " + p.error); while (work.Count > 0) { try { (work.Pop() as IDisposable)?.Dispose(); } catch { } } }
        // The language is restored first and separately, so a failure here only marks the proof
        // incomplete and adds to the error text.
        try { PortLocalization142.Select(p.initialLanguage); } catch (System.Exception exception) { p.error += "\nLanguage restore:" + exception; p.completed = false; }
        if (fixture != null && fixture.State.inCombat) fixture.ExitCombat();
        // When a result frame was reached and either a failure occurred or the boss result modal
        // is still open, the code waits 5 seconds of real time. That wait does not depend on
        // Time.timeScale.
        if (resultFrame >= 0 && (failure != null || modalId == "bossResult")) { float settled = Time.realtimeSinceStartup + 5f; while (Time.realtimeSinceStartup < settled) yield return null; }
        // A boss result modal still open at this point counts as undrained coroutines, and that
        // blocks the restored flag.
        p.coroutinesDrained = modalId != "bossResult";
        if (captures != null) yield return captures.Flush();
        try {
            // The three private counters are read under the capture's own gate lock so that they
            // form one consistent snapshot. Drained means finished with no readbacks, no workers
            // and an empty queue. Without captures, draining counts as satisfied.
            if (captures != null) { lock (Manual150Field(captures, "gate")) { p.captureReadbacks = (int)Manual150Field(captures, "readbacks"); p.captureWorkers = (int)Manual150Field(captures, "workers"); p.captureQueue = ((System.Collections.ICollection)Manual150Field(captures, "queue")).Count; } p.captureRequested = captures.Requested; p.captureWritten = captures.Written; p.captureError = captures.Error ?? ""; p.capturesDrained = captures.Finished && p.captureReadbacks == 0 && p.captureWorkers == 0 && p.captureQueue == 0; p.captureSucceeded = captures.Succeeded; captures.Dispose(); } else p.capturesDrained = true;
            foreach (Early179Frame f in p.frames) {
                string file = Path.Combine(output, f.file); f.exists = File.Exists(file);
                if (!f.exists) continue;
                // A frame counts as written only when the PNG validates against its expected width
                // and height. Writer confirmation also requires capture success and a written
                // count equal to the requested count.
                try { byte[] bytes = File.ReadAllBytes(file); f.bytes = bytes.Length; f.sha256 = ProgressionSha256(file); f.completedArtifact = Class159CompletePng(bytes, f.width, f.height, out string validation); f.validationError = validation; f.written = f.completedArtifact; f.writerConfirmed = p.captureSucceeded && p.captureWritten == p.captureRequested && f.completedArtifact;
                    // An incomplete frame's bytes are copied aside to a ".artifact.bin" file.
                    // FileMode.CreateNew throws if that file already exists, and the error is kept
                    // in archiveError.
                    if (!f.completedArtifact) { f.archiveFile = f.file + ".artifact.bin"; try { using (FileStream stream = new FileStream(Path.Combine(output, f.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length); } catch (System.Exception archive) { f.archiveError = archive.ToString(); } }
                }
                catch (System.Exception exception) { f.readError = exception.ToString(); }
            }
            // The fixture is disabled before its handlers are removed. The combat and creature
            // handlers are removed only when the run reported binding them.
            if (fixture != null) { fixture.enabled = false; if (bound) { fixture.CombatEvent -= HandleCombatEvent; fixture.CombatEvent -= combat; fixture.CreatureEvent -= creature; } }
            if (legacy != null) legacy.Changed -= ChronicleChanged;
            trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
            if (fixture != null) { fixture.Notice -= notices; fixture.Notice -= Notify; }
            Application.logMessageReceived -= logger;
            // Checked after the logger is removed, so the counts are final. Any save failure or
            // runtime exception marks the proof incomplete, even when the run itself succeeded.
            if (p.saveFailures > 0 || p.runtimeExceptions > 0) { p.completed = false; p.error = "Native health failure through final disposal: " + p.lastNotice; Debug.Log("PORT_EARLY_BUILD179_FAILED: " + p.error); }
            DisposeOnboarding81();
            // The app is disabled while the original game and services are put back. Its original
            // enabled state is restored further down.
            enabled = false; game = original; this.legacyJourney = oldLegacyJournal; fieldJournal = oldFieldJournal; excavation = oldExcavation; fieldTrail = oldFieldTrail; CloseModal(); ShowScreen(oldScreen);
            // A notice different from the snapshot was created during the run. Its GameObject is
            // kept after Destroy so that, one frame later, the final check can see that it reads
            // as null.
            if (notice != oldNotice && notice != null) { createdNotice = notice.gameObject; Destroy(notice.gameObject); }
            if (noticePanel != oldNoticePanel && noticePanel != null) { createdNoticePanel = noticePanel.gameObject; Destroy(noticePanel.gameObject); }
            notice = oldNotice; noticePanel = oldNoticePanel;
            if (notice != null) { notice.text = oldNoticeText; notice.gameObject.SetActive(oldNoticeActive); }
            if (noticePanel != null) noticePanel.gameObject.SetActive(oldNoticePanelActive);
            resultRosterIdentity = oldRoster;
            // Besides the field restore, the onboarding combat observer is attached again to the
            // restored source, when that source exists.
            onboardingSource81 = oldOnboardingSource; if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81; onboardingState81 = oldOnboardingState; onboardingBrisato81 = oldOnboardingBrisato; onboardingCoach81 = oldOnboardingCoach; onboardingCoachHeading81 = oldOnboardingHeading; onboardingCoachBody81 = oldOnboardingBody; onboardingCoachStatus81 = oldOnboardingStatus; onboardingSaveStatus81 = oldOnboardingSave; onboardingCoachAction81 = oldOnboardingAction; onboardingButtons81.Clear(); onboardingButtons81.AddRange(oldOnboardingButtons); onboardingArrival81 = oldOnboardingArrival; onboardingSessionDismissed81 = oldOnboardingDismissed; onboardingCoaching81 = oldOnboardingCoaching; onboardingSkipFailed81 = oldOnboardingSkipFailed; onboardingRetryPractice81 = oldOnboardingRetry; onboardingHunted81 = oldOnboardingHunted; onboardingMoved81 = oldOnboardingMoved; onboardingFired81 = oldOnboardingFired; onboardingKilled81 = oldOnboardingKilled; onboardingBossSeen81 = oldOnboardingBossSeen; onboardingWon81 = oldOnboardingWon; onboardingReturned81 = oldOnboardingReturned; onboardingCombatOrigin81 = oldOnboardingCombatOrigin; onboardingStartMoves81 = oldOnboardingStartMoves; onboardingConsumedFrame81 = oldOnboardingConsumed; onboardingGoal81 = oldOnboardingGoal; onboardingPage81 = oldOnboardingPage; onboardingNextRefresh81 = oldOnboardingRefresh;
            tutorialPractice132 = oldTutorial; tutorialCard132 = oldTutorialCard; tutorialCardPhase132 = oldTutorialCardPhase; tutorialDialogue132 = oldTutorialDialogue; tutorialPendingStart132 = oldTutorialPendingStart;
            // PortDesktopInput.suppressedFrame is private, so the saved value is written back
            // through reflection with instance and non-public binding flags.
            frostStatus126 = oldFrostStatus; frostFocused126 = oldFrostFocused; frostPaused126 = oldFrostPaused; huntReportEntry124 = oldReportEntry; nextRefresh = oldNextRefresh; noticeExpiry = oldNoticeExpiry; cache.Restore(this); if (desktopInput != null) typeof(PortDesktopInput).GetField("suppressedFrame", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(desktopInput, desktopSuppression);
            lastLockedJournalNotice100 = oldLockedJournalNotice; pendingNoticeTrail105 = oldPendingNotice; pendingNoticeShown105 = oldPendingNoticeShown; digTrailRetry105 = oldDigRetry;
            // The saved pairs are written back into the same live dictionary instance instead of
            // replacing it.
            accessProfile81 = oldAccessProfile; nextAccessRefresh81 = oldAccessRefresh; previousAccess81.Clear(); foreach (KeyValuePair<PortJourneyFeature, bool> pair in oldAccessPrevious) previousAccess81[pair.Key] = pair.Value;
            original.enabled = oldOriginalEnabled; enabled = oldAppEnabled; isolatedPolicyInput = oldIsolated; if (desktopInput != null) desktopInput.enabled = oldDesktop; if (module != null) module.enabled = module_; if (ray != null) ray.enabled = ray_; if (es != null) { es.enabled = es_; es.sendNavigationEvents = nav; es.SetSelectedGameObject(oldSelection); }
            if (holder != null) Destroy(holder);
            // Checks reference identity of the game and its state. The next line checks that the
            // contents serialize to the same JSON as before.
            p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
            p.originalStateUnchanged = oldStateJson == JsonUtility.ToJson(original.State);
            // The save path override is only compared here, not reassigned. A change made during
            // the run therefore shows as a false flag.
            p.savePathRestored = original.SavePathOverride == oldSavePath;
            p.servicesRestored = ReferenceEquals(this.legacyJourney, oldLegacyJournal) && ReferenceEquals(original.LegacyJourney, oldLegacyJournal) && ReferenceEquals(fieldJournal, oldFieldJournal) && ReferenceEquals(excavation, oldExcavation) && ReferenceEquals(fieldTrail, oldFieldTrail);
            p.screenRestored = currentScreen == oldScreen && overlay == null;
            p.enabledRestored = original.enabled == oldOriginalEnabled && enabled == oldAppEnabled;
            // Each input component missing at snapshot time counts as restored. A present one must
            // match its saved enabled state, and the EventSystem must also match its navigation
            // flag and selection.
            p.inputRestored = isolatedPolicyInput == oldIsolated && (desktopInput == null || desktopInput.enabled == oldDesktop) && (module == null || module.enabled == module_) && (ray == null || ray.enabled == ray_) && (es == null || (es.enabled == es_ && es.sendNavigationEvents == nav && es.currentSelectedGameObject == oldSelection));
            p.accessCacheRestored = ReferenceEquals(accessProfile81, oldAccessProfile) && nextAccessRefresh81 == oldAccessRefresh && previousAccess81.Count == oldAccessPrevious.Count && oldAccessPrevious.All(pair => previousAccess81.TryGetValue(pair.Key, out bool value) && value == pair.Value);
            p.journalNoticeRestored = lastLockedJournalNotice100 == oldLockedJournalNotice;
            p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, oldPendingNotice) && pendingNoticeShown105 == oldPendingNoticeShown && ReferenceEquals(digTrailRetry105, oldDigRetry);
            p.onboardingRestored = ReferenceEquals(onboardingSource81, oldOnboardingSource) && ReferenceEquals(onboardingState81, oldOnboardingState) && ReferenceEquals(onboardingBrisato81, oldOnboardingBrisato) && ReferenceEquals(onboardingCoach81, oldOnboardingCoach) && ReferenceEquals(onboardingCoachHeading81, oldOnboardingHeading) && ReferenceEquals(onboardingCoachBody81, oldOnboardingBody) && ReferenceEquals(onboardingCoachStatus81, oldOnboardingStatus) && ReferenceEquals(onboardingSaveStatus81, oldOnboardingSave) && ReferenceEquals(onboardingCoachAction81, oldOnboardingAction) && onboardingButtons81.SequenceEqual(oldOnboardingButtons) && onboardingLease81 == null && onboardingArrival81 == oldOnboardingArrival && onboardingSessionDismissed81 == oldOnboardingDismissed && onboardingCoaching81 == oldOnboardingCoaching && onboardingSkipFailed81 == oldOnboardingSkipFailed && onboardingRetryPractice81 == oldOnboardingRetry && onboardingHunted81 == oldOnboardingHunted && onboardingMoved81 == oldOnboardingMoved && onboardingFired81 == oldOnboardingFired && onboardingKilled81 == oldOnboardingKilled && onboardingBossSeen81 == oldOnboardingBossSeen && onboardingWon81 == oldOnboardingWon && onboardingReturned81 == oldOnboardingReturned && onboardingCombatOrigin81 == oldOnboardingCombatOrigin && onboardingStartMoves81 == oldOnboardingStartMoves && onboardingConsumedFrame81 == oldOnboardingConsumed && onboardingGoal81 == oldOnboardingGoal && onboardingPage81 == oldOnboardingPage && onboardingNextRefresh81 == oldOnboardingRefresh;
            p.tutorialStateRestored = ReferenceEquals(tutorialPractice132, oldTutorial) && ReferenceEquals(tutorialCard132, oldTutorialCard) && Equals(tutorialCardPhase132, oldTutorialCardPhase) && Equals(tutorialDialogue132, oldTutorialDialogue) && Equals(tutorialPendingStart132, oldTutorialPendingStart);
            // Requires that the startup profile was never written and that no file in the output
            // starts with its file name, for example a temporary or partial variant.
            p.startupUnused = !File.Exists(p.startupProfile) && !Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Any();
            p.frostStateRestored = ReferenceEquals(frostStatus126, oldFrostStatus) && frostFocused126 == oldFrostFocused && frostPaused126 == oldFrostPaused;
            bool reportOk = original.TryGetLastHuntReport124(out PortHuntReport124 entry);
            p.reportStateRestored = ReferenceEquals(huntReportEntry124, oldReportEntry) && reportOk == oldReportSucceeded && ReferenceEquals(entry, oldReport);
            AssertNormalGuards179(true);
            // After the final guard check, existing saves count as unchanged exactly when
            // p.normalGuardsUnchanged is set.
            p.existingSavesUnchanged = p.normalGuardsUnchanged;
            // Requires exactly six recorded source files, each still present with an unchanged
            // SHA-256, plus an unchanged source manifest.
            p.sourceUnchanged = p.sources.Count == 6 && p.sources.All(f => File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256) && File.Exists(p.sourceManifest) && ProgressionSha256(p.sourceManifest) == p.sourceManifestSha256;
            p.treeCacheRestored = cache.Matches(this);
            p.desktopSuppressionRestored = desktopInput == null || Equals(Manual150Field(desktopInput, "suppressedFrame"), desktopSuppression);
            // Requires the same stored language, and also that neither the language store file nor
            // the display store file exists on disk.
            p.finalLanguage = PortLocalization142.Language; p.languageRestored = p.finalLanguage == p.initialLanguage; p.finalStoreLanguage = languageStore142?.Language; p.storeUnchanged = p.finalStoreLanguage == p.initialStoreLanguage && !File.Exists(p.languagePath) && !File.Exists(p.displayPath);
            // restored is the AND of every area flag. A single mismatch in any area makes it
            // false.
            p.restored = p.treeCacheRestored && p.desktopSuppressionRestored && p.languageRestored && p.storeUnchanged && p.sourceUnchanged && p.frostStateRestored && p.reportStateRestored && p.existingSavesUnchanged && p.stateRestored && p.originalStateUnchanged && p.savePathRestored && p.servicesRestored && p.screenRestored && p.enabledRestored && p.inputRestored && p.accessCacheRestored && p.journalNoticeRestored && p.pendingNoticeCacheRestored && p.onboardingRestored && p.tutorialStateRestored && p.coroutinesDrained && p.startupUnused;
        } catch (System.Exception exception) { p.completed = false; p.error += "\nFinalization:" + exception; Debug.Log("PORT_EARLY_BUILD179_FAILED: " + exception); }
        // Unity destroys objects at the end of the frame, so one frame is yielded before checking
        // that destroyed objects compare equal to null.
        yield return null;
        {
            p.objectsDestroyed = holder == null && createdNotice == null && createdNoticePanel == null;
            p.wallSeconds = Time.realtimeSinceStartup - started;
            // Uses Unity's overloaded null comparison, which reports a destroyed object as null.
            // An empty list counts as destroyed.
            p.viewObjectsDestroyed = ownedViews.All(value => value == null);
            p.restored &= p.viewObjectsDestroyed;
            p.readyForClose = p.restored && p.objectsDestroyed && p.capturesDrained;
            p.profileSha256 = File.Exists(p.profile) ? ProgressionSha256(p.profile) : null;
            if (File.Exists(p.profile)) p.diskStateJson = File.ReadAllText(p.profile);
            // The 210-second limit counts the whole run in real time, including the settle wait
            // and the capture flush. Completion also needs every frame validated and
            // writer-confirmed, and zero save failures and runtime exceptions.
            p.completed = p.completed && p.wallSeconds < 210f && p.readyForClose && p.captureSucceeded && p.frames.All(f => f.completedArtifact && f.writerConfirmed) && p.saveFailures == 0 && p.runtimeExceptions == 0;
            // Lists the output files that start with "early179-", which includes the profile. The
            // proof file is not included, because its name does not start with that prefix and it
            // has not been written yet.
            foreach (string file in Directory.GetFiles(output).Where(value => Path.GetFileName(value).StartsWith("early179-", StringComparison.Ordinal))) p.ownedFiles.Add(new Manual150File { path = file, sha256 = ProgressionSha256(file), bytes = new FileInfo(file).Length });
            // A generic message is written only when nothing more specific was recorded, so an
            // earlier error text is never replaced.
            if (!p.completed && string.IsNullOrEmpty(p.error)) p.error = "Final integrity/capture gate failed.";
            // The proof is written last, with pretty-printed JSON. Its absence at the start is
            // what marks each run's output as fresh.
            File.WriteAllText(early, JsonUtility.ToJson(p, true));
            Debug.Log("PORT_EARLY_BUILD179_RESTORED: " + p.restored);
            Debug.Log("PORT_EARLY_BUILD179_READY: " + p.readyForClose);
            // The success message follows the same flag precedence as the frame plan: rewards,
            // then health, then followup, then the default run.
            Debug.Log(p.completed ? p.rewards188 ? "PORT_EARLY_BUILD179_OK: earned187 one claim and next reward after five-service reload" : p.health187 ? "PORT_EARLY_BUILD179_OK: earned186 original Vitality II/seven-click hunt/private five reload" : p.followup184 ? "PORT_EARLY_BUILD179_OK: earned183 reward and movement purchases/seven-click hunt/private five reload" : "PORT_EARLY_BUILD179_OK: earned178 nine native purchases/one bounded hunt/private five reload" : "PORT_EARLY_BUILD179_FAILED: " + p.error);
        }
        yield break;
    }
}
}
