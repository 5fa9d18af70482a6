/*
 * Runs a self-contained diagnostic pass inside the live app and writes a JSON proof of its outcome
 * to the given output directory. The pass first snapshots a wide set of PortApp fields, services,
 * UI objects and input settings. It then drives an EarnedWeapon168Run coroutine through a manual
 * stack of enumerators so that any exception is caught here. Afterwards it drains frame captures,
 * checks each captured file, and restores every snapshot. Finally it compares the live values with
 * the snapshots, hashes the files it produced, and logs a single OK or FAILED line.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Meant to be run as a Unity coroutine; it yields both frames and nested enumerators. The
        /// proof file is written on every path that reaches the end of the method, including failed
        /// runs.
        /// </summary>
        IEnumerator DiagnoseEarnedWeaponPass168(string directory)
        {
            // Normalised to a full path so the comparison with weaponOutput168 and the later path
            // joins use the same absolute form.
            var outputDirectory = Path.GetFullPath(directory);
            var proofPath = Path.Combine(outputDirectory, "earned-weapon168-proof.json");
            // Gate checked before anything is snapshotted: the directory must be the one held in
            // weaponOutput168, and no proof file may exist there from an earlier run.
            Weapon168Require(outputDirectory == weaponOutput168 && !File.Exists(proofPath), "early owned fresh output/proof");
            var process = Process.GetCurrentProcess();
            var argv = Environment.GetCommandLineArgs();
            // Finds the "-logFile" switch; its value is the next argument. For example, argv
            // ["app", "-logFile", "run.log"] gives index 1 and takes "run.log" because 2 < 3. If
            // the switch is last or absent, logFile is an empty string.
            var logOption = Array.IndexOf(argv, "-logFile");
            var proof = new Weapon168Proof { pid = process.Id, processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks, exe = process.MainModule.FileName, commandLine = Environment.CommandLine,
                logFile = logOption >= 0 && logOption + 1 < argv.Length ? Path.GetFullPath(argv[logOption + 1]) : "", output = outputDirectory,
                profile = Path.Combine(outputDirectory, "weapon168-" + Guid.NewGuid().ToString("N") + ".profile.json"), startupProfile = weaponStartup168, width = Screen.width, height = Screen.height,
                settingsPath = displayStore119 == null ? null : displayStore119.Path, displayPath = displayStore119 == null ? null : displayStore119.Path, languagePath = languageStore142 == null ? null : languageStore142.Path };
            proof.exeSha256 = ProgressionSha256(proof.exe);
            // Resolved four directories above Application.dataPath and made absolute;
            // run.CompareNormalGuards later checks against this file.
            proof.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
            var started = Time.realtimeSinceStartup;
            // Keeps the notice's untranslated Source142 when it is a PortLocalizedText142, and
            // otherwise its plain text, so restoring the text does not freeze a translated string.
            var oldNotice = notice; var oldNoticePanel = noticePanel; PortLocalizedText142 oldNoticeText = notice as PortLocalizedText142; var oldNoticeSource = oldNoticeText != null ? oldNoticeText.Source142 : notice != null ? notice.text : null;
            // These flags record activeSelf; the restore writes them back with SetActive, despite
            // the "Interactable" names.
            var oldNoticeInteractable = notice != null && notice.gameObject.activeSelf; var oldNoticePanelInteractable = noticePanel != null && noticePanel.gameObject.activeSelf; GameObject spawnedNotice = null, spawnedPanel = null;
            var original = game;
            // The State reference is kept for an identity check, and a JSON copy is kept so later
            // changes made inside the same object can still be detected.
            var originalState = original.State; var originalStateJson = JsonUtility.ToJson(originalState); var originalSavePath = original.SavePathOverride;
            var oldScreen = currentScreen; var originalResultRoster = resultRosterIdentity; var originalLegacyService = legacyJourney; var originalJournalService = fieldJournal; var originalDigService = excavation; var originalTrailService = fieldTrail; var originalGameEnabled = ((Behaviour)original).enabled; var originalPortEnabled = ((Behaviour)this).enabled;
            var originalPolicy = isolatedPolicyInput; var originalDesktopInput = desktopInput != null && desktopInput.enabled;
            var originalLockedNotice = lastLockedJournalNotice100;
            var originalRetryTrail = pendingNoticeTrail105; var originalPendingShown = pendingNoticeShown105; var originalDigRetry = digTrailRetry105;
            // Copied into a new dictionary because the live previousAccess81 is cleared and
            // refilled during restore; holding only the reference would lose the old entries.
            var originalAccessProfile = accessProfile81; var originalRefresh81 = nextAccessRefresh81; var originalAccess81 = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            var oldOnboardingSource = onboardingSource81; var oldOnboardingState = onboardingState81; var oldOnboardingBrisato = onboardingBrisato81;
            var oldOnboardingCoach = onboardingCoach81; var oldOnboardingHeading = onboardingCoachHeading81; var oldOnboardingBody = onboardingCoachBody81; var oldOnboardingStatus = onboardingCoachStatus81; var oldOnboardingSave = onboardingSaveStatus81;
            // ToList takes a separate copy of the buttons so the later SequenceEqual check
            // compares against the original order.
            var oldOnboardingAction = onboardingCoachAction81; var oldOnboardingButtons = onboardingButtons81.ToList(); var oldOnboardingArrival = onboardingArrival81; var oldOnboardingDismissed = onboardingSessionDismissed81;
            var oldOnboardingCoaching = onboardingCoaching81; var oldOnboardingSkipFailed = onboardingSkipFailed81; var oldOnboardingRetry = onboardingRetryPractice81;
            var oldOnboardingHunted = onboardingHunted81; var oldOnboardingMoved = onboardingMoved81; var oldOnboardingFired = onboardingFired81; var oldOnboardingKilled = onboardingKilled81; var oldOnboardingBossSeen = onboardingBossSeen81; var oldOnboardingWon = onboardingWon81; var oldOnboardingReturned = onboardingReturned81; var oldOnboardingOrigin = onboardingCombatOrigin81; var oldOnboardingStartMoves = onboardingStartMoves81;
            var oldOnboardingFrame = onboardingConsumedFrame81; var oldOnboardingGoal = onboardingGoal81; var oldOnboardingPage = onboardingPage81; var oldOnboardingRefresh = onboardingNextRefresh81;
            var oldTutorial = tutorialPractice132; var oldTutorialCard = tutorialCard132; var oldTutorialPhase = tutorialCardPhase132; var oldTutorialDialogue = tutorialDialogue132; var oldPendingTutorialStart = tutorialPendingStart132;
            // The current EventSystem may be null; every later use of es, module and ray is
            // guarded for that case.
            var es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var ray = canvas.GetComponent<GraphicRaycaster>();
            var oldEs = es != null && es.enabled; var oldModule = module != null && module.enabled; var oldRay = ray != null && ray.enabled; var oldNav = es != null && es.sendNavigationEvents;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            // These locals start empty and are filled only by Body's finally block, which copies
            // the objects the run created.
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortExcavation dig = null;
            PortFieldTrail trail = null;
            PortQaFrameCapture captures = null;
            Exception failure = null;
            var bound = false;
            var resultFrame = -1;
            var frostStatusBackup = frostStatus126; var frostFocusedBackup = frostFocused126; var frostPausedBackup = frostPaused126;
            // Records whether a live hunt report existed and which object it was, so the restore
            // check can require the same reference and not just equal contents.
            var huntEntryBackup = huntReportEntry124; var liveReportWasPresent = original.TryGetLastHuntReport124(out var liveReportBackup);
            var oldNextRefresh = nextRefresh; var oldNoticeExpiry = noticeExpiry; Weapon168Hunt activeHunt = null;
            float lastMoveCore = -100f, nextObservation = 0f; bool attackCaptured = false;
            var observedAttacks = new HashSet<string>();
            // The run object carries the proof, the snapshots it needs and the per-hunt tracking
            // values. The step logic works on these fields rather than on the locals here.
            var run = new EarnedWeapon168Run { app = this, p = proof, started = started, output = outputDirectory, original = original, oldScreen = oldScreen, es = es, module = module, ray = ray, oldSelection = oldSelection,
                oldTutorial = oldTutorial, oldTutorialCard = oldTutorialCard, activeHunt = activeHunt, lastMoveCore = lastMoveCore, nextObservation = nextObservation, attackCaptured = attackCaptured, observedAttacks = observedAttacks };
            // Any notice that begins "Save failed: " counts as a save failure. Any count above
            // zero fails the run during finalization.
            Action<string> notices = text => { proof.lastNotice = text; if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++; };
            Action<string> combat = run.OnCombat;
            Action<PortEnemy, bool> creature = run.OnCreature;
            // Counts a runtime exception for any log message containing one of the listed phrases.
            // A message containing "RuntimeStep126" counts only when it is logged as an Error; the
            // other phrases count at any log level.
            UnityEngine.Application.LogCallback logger = (condition, stackTrace, type) => { if (condition != null && (condition.Contains("dispose of an active") || condition.Contains("disposed twice") || condition.Contains("NullReferenceException") || condition.Contains("InvalidOperationException") || (type == LogType.Error && condition.Contains("RuntimeStep126")))) proof.runtimeExceptions++; };
            // The run receives the same delegate instances that are removed during finalization;
            // unsubscribing needs those exact instances.
            run.notices = notices; run.combat = combat; run.creature = creature; run.logger = logger;
            // A local iterator so that its finally block can copy the run's created objects back
            // into this method's locals. That happens when it ends normally, when it throws, or
            // when it is disposed.
            IEnumerator Body()
            {
                try { yield return run.RunEarnedWeapon168(); }
                finally { holder = run.holder; fixture = run.fixture; legacy = run.legacy; journal = run.journal; dig = run.dig; trail = run.trail; captures = run.captures; bound = run.bound; resultFrame = run.resultFrame; }
            }
            // A manual trampoline. Nested enumerators are pushed and stepped here instead of being
            // handed to Unity, so an exception thrown at any depth ends up in failure and is not
            // lost inside Unity's scheduler.
            var coroutines = new Stack<IEnumerator>(); coroutines.Push(Body());
            while (coroutines.Count > 0 && failure == null)
            {
                object yielded = null; bool advanced = false;
                // A finished enumerator is popped and disposed, which runs its finally blocks
                // before its parent is resumed.
                try { advanced = coroutines.Peek().MoveNext(); if (advanced) yielded = coroutines.Peek().Current; else (coroutines.Pop() as IDisposable)?.Dispose(); }
                catch (Exception error) { failure = error; }
                if (failure != null) break;
                if (!advanced) continue;
                // A yielded IEnumerator is run inline as a child. Any other yielded value, such as
                // null or a wait object, is passed up to Unity unchanged.
                if (yielded is IEnumerator child) { coroutines.Push(child); continue; }
                yield return yielded;
            }
            // Reached only after an exception; the enumerators still on the stack remain suspended
            // until the disposal loop below.
            if (failure != null)
            {
                proof.completed = false; proof.outcome = "diagnostic-error"; proof.error = failure.ToString();
                proof.failureStateJson = fixture != null ? JsonUtility.ToJson(fixture.State) : null; proof.failureStatsJson = fixture != null ? JsonUtility.ToJson(fixture.State.achievementStats) : null;
                Debug.Log("PORT_EARNED_WEAPON168_FAILED: " + proof.operation + "; " + proof.error);
                // Disposes from the innermost enumerator outward so each finally block runs.
                // Disposing Body fills the holder, fixture and other locals used by the cleanup
                // below. Errors during disposal are ignored.
                while (coroutines.Count > 0) { try { (coroutines.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
            }
            // Leaves combat on the fixture before teardown so the later disposal and restore do
            // not happen mid-combat.
            if (fixture != null && fixture.State.inCombat) fixture.ExitCombat();
            // Busy-waits five seconds of real time once a result frame was taken and the run
            // failed or the bossResult modal is open. For example, a start at 12.0 yields every
            // frame until realtimeSinceStartup reaches 17.0.
            if (resultFrame >= 0 && (failure != null || modalId == "bossResult")) { var drainDeadline = Time.realtimeSinceStartup + 5f; while (Time.realtimeSinceStartup < drainDeadline) yield return null; }
            proof.coroutinesDrained = modalId != "bossResult";
            // Flushes pending frame captures before their counters are read. Reading them earlier
            // could see work still queued.
            if (captures != null) yield return captures.Flush();
            try
            {
                // Reads the capture object's internal counters by name while holding the lock on
                // its "gate" object, so the three values form a consistent snapshot. Drained means
                // Finished with zero readbacks, zero workers and an empty queue; with no capture
                // object, drained is true.
                if (captures != null) { lock (Manual150Field(captures, "gate")) { proof.captureReadbacks = (int)Manual150Field(captures, "readbacks"); proof.captureWorkers = (int)Manual150Field(captures, "workers"); proof.captureQueue = ((System.Collections.ICollection)Manual150Field(captures, "queue")).Count; } proof.captureRequested = captures.Requested; proof.captureWritten = captures.Written; proof.captureError = captures.Error ?? ""; proof.capturesDrained = captures.Finished && proof.captureReadbacks == 0 && proof.captureWorkers == 0 && proof.captureQueue == 0; proof.captureSucceeded = captures.Succeeded; captures.Dispose(); } else proof.capturesDrained = true;
                // Each listed frame must exist, pass Class159CompletePng for its expected width
                // and height, and belong to a fully confirmed capture run before writerConfirmed
                // is set.
                for (var index=0;index<proof.frames.Count;index++)
                {
                    var artifact = proof.frames[index]; var path = Path.Combine(outputDirectory, artifact.file); artifact.exists = File.Exists(path);
                    if (artifact.exists) { try { var bytes = File.ReadAllBytes(path); artifact.bytes = bytes.Length; artifact.sha256 = ProgressionSha256(path); artifact.completedArtifact = Class159CompletePng(bytes, artifact.width, artifact.height, out var validationError); artifact.validationError = validationError; artifact.written = artifact.completedArtifact; artifact.writerConfirmed = proof.captureSucceeded && proof.captureWritten == proof.captureRequested && artifact.completedArtifact;
                        // Bytes that fail validation are copied to a side file for inspection.
                        // CreateNew refuses to overwrite an existing file, and any such error is
                        // recorded in archiveError rather than thrown.
                        if (!artifact.completedArtifact) { artifact.archiveFile = artifact.file + ".artifact.bin"; try { using(var archive=new FileStream(Path.Combine(outputDirectory,artifact.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) archive.Write(bytes,0,bytes.Length); } catch(Exception archiveError){artifact.archiveError=archiveError.ToString();} }
                    } catch (Exception error) { artifact.readError = error.ToString(); } }
                }
                // The fixture's combat and creature handlers are removed only if the run set
                // bound, meaning they were attached.
                if (fixture != null) { fixture.enabled = false; if (bound) { fixture.CombatEvent -= HandleCombatEvent; fixture.CombatEvent -= combat; fixture.CreatureEvent -= creature; } }
                if (legacy != null) legacy.Changed -= ChronicleChanged;
                // The null-conditional calls skip services the run never created.
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                if (fixture != null) { fixture.Notice -= notices; fixture.Notice -= Notify; }
                // Removed here so log messages produced after this point no longer add to
                // runtimeExceptions.
                UnityEngine.Application.logMessageReceived -= logger;
                // A save-failure notice or a matched log message seen at any point up to this
                // disposal marks the run incomplete, even if the steps themselves succeeded.
                if (proof.saveFailures > 0 || proof.runtimeExceptions > 0) { proof.completed = false; proof.error = "Native health failure through final disposal: " + proof.lastNotice; Debug.Log("PORT_EARNED_WEAPON168_FAILED: " + proof.error); }
                // Release onboarding collaborators and disable the port before restoring enabled/service/input snapshots.
                DisposeOnboarding81(); ((Behaviour)this).enabled = false;
                // Puts back the original game and services before CloseModal and ShowScreen, so
                // the screen rebuild uses the restored objects.
                game = original; legacyJourney = originalLegacyService; fieldJournal = originalJournalService; excavation = originalDigService; fieldTrail = originalTrailService; CloseModal(); ShowScreen(oldScreen);
                // A notice object that differs from the snapshot was created during the run. Its
                // GameObject is recorded and destroyed, and the check after the next frame
                // confirms it is gone.
                if (notice != oldNotice && notice != null) { spawnedNotice = notice.gameObject; UnityEngine.Object.Destroy(notice.gameObject); }
                if (noticePanel != oldNoticePanel && noticePanel != null) { spawnedPanel = noticePanel.gameObject; UnityEngine.Object.Destroy(noticePanel.gameObject); }
                // Restores the saved source text and active state on the original notice and
                // panel.
                notice = oldNotice; noticePanel = oldNoticePanel; if (notice != null) { notice.text = oldNoticeSource; notice.gameObject.SetActive(oldNoticeInteractable); } if (noticePanel != null) noticePanel.gameObject.SetActive(oldNoticePanelInteractable);
                resultRosterIdentity = originalResultRoster;
                // The combat observer is added again on the restored onboarding source, so
                // onboarding keeps receiving combat events after this pass.
                onboardingSource81 = oldOnboardingSource; if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = oldOnboardingState; onboardingBrisato81 = oldOnboardingBrisato; onboardingCoach81 = oldOnboardingCoach; onboardingCoachHeading81 = oldOnboardingHeading; onboardingCoachBody81 = oldOnboardingBody; onboardingCoachStatus81 = oldOnboardingStatus; onboardingSaveStatus81 = oldOnboardingSave;
                onboardingCoachAction81 = oldOnboardingAction; onboardingButtons81.Clear(); onboardingButtons81.AddRange(oldOnboardingButtons); onboardingArrival81 = oldOnboardingArrival; onboardingSessionDismissed81 = oldOnboardingDismissed;
                onboardingCoaching81 = oldOnboardingCoaching; onboardingSkipFailed81 = oldOnboardingSkipFailed; onboardingRetryPractice81 = oldOnboardingRetry; onboardingHunted81 = oldOnboardingHunted; onboardingMoved81 = oldOnboardingMoved; onboardingFired81 = oldOnboardingFired; onboardingKilled81 = oldOnboardingKilled; onboardingBossSeen81 = oldOnboardingBossSeen; onboardingWon81 = oldOnboardingWon;
                onboardingReturned81 = oldOnboardingReturned;
                onboardingCombatOrigin81 = oldOnboardingOrigin; onboardingStartMoves81 = oldOnboardingStartMoves; onboardingConsumedFrame81 = oldOnboardingFrame; onboardingGoal81 = oldOnboardingGoal;
                onboardingPage81 = oldOnboardingPage; onboardingNextRefresh81 = oldOnboardingRefresh;
                tutorialPractice132 = oldTutorial; tutorialCard132 = oldTutorialCard; tutorialCardPhase132 = oldTutorialPhase; tutorialDialogue132 = oldTutorialDialogue; tutorialPendingStart132 = oldPendingTutorialStart;
                frostStatus126 = frostStatusBackup; frostFocused126 = frostFocusedBackup; frostPaused126 = frostPausedBackup; huntReportEntry124 = huntEntryBackup;
                nextRefresh = oldNextRefresh; noticeExpiry = oldNoticeExpiry;
                lastLockedJournalNotice100 = originalLockedNotice;
                pendingNoticeTrail105 = originalRetryTrail; pendingNoticeShown105 = originalPendingShown; digTrailRetry105 = originalDigRetry;
                // Refilled in place so that other code holding this dictionary reference sees the
                // restored entries.
                accessProfile81 = originalAccessProfile; nextAccessRefresh81 = originalRefresh81; previousAccess81.Clear(); foreach (var pair in originalAccess81) previousAccess81[pair.Key] = pair.Value;
                ((Behaviour)original).enabled = originalGameEnabled; ((Behaviour)this).enabled = originalPortEnabled;
                isolatedPolicyInput = originalPolicy; if (desktopInput != null) desktopInput.enabled = originalDesktopInput;
                // SetSelectedGameObject is called even when the old selection is null, which
                // clears any selection the run left behind.
                if (module != null) module.enabled = oldModule; if (ray != null) ray.enabled = oldRay; if (es != null) { es.enabled = oldEs; es.sendNavigationEvents = oldNav; es.SetSelectedGameObject(oldSelection); }
                // Destroy is deferred by Unity until the frame ends. The yield further down lets
                // it finish before objectsDestroyed is computed.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                // stateRestored checks object identity, while originalStateUnchanged compares
                // JSON, so changes made inside the same State object are caught.
                proof.stateRestored = game == original && original.State == originalState; proof.originalStateUnchanged = originalStateJson == JsonUtility.ToJson(original.State); proof.savePathRestored = original.SavePathOverride == originalSavePath;
                proof.servicesRestored = legacyJourney == originalLegacyService && original.LegacyJourney == originalLegacyService && fieldJournal == originalJournalService && excavation == originalDigService && fieldTrail == originalTrailService;
                proof.screenRestored = currentScreen == oldScreen && overlay == null; proof.enabledRestored = ((Behaviour)original).enabled == originalGameEnabled && ((Behaviour)this).enabled == originalPortEnabled;
                proof.inputRestored = isolatedPolicyInput == originalPolicy && (desktopInput == null || desktopInput.enabled == originalDesktopInput) && (module == null || module.enabled == oldModule) && (ray == null || ray.enabled == oldRay) && (es == null || (es.enabled == oldEs && es.sendNavigationEvents == oldNav && es.currentSelectedGameObject == oldSelection));
                // The check needs equal counts and every original key present with the same value;
                // together these mean there are no extra or missing entries.
                proof.accessCacheRestored = accessProfile81 == originalAccessProfile && nextAccessRefresh81 == originalRefresh81 && previousAccess81.Count == originalAccess81.Count && originalAccess81.All(pair => previousAccess81.TryGetValue(pair.Key, out var value) && value == pair.Value);
                proof.journalNoticeRestored = lastLockedJournalNotice100 == originalLockedNotice;
                proof.pendingNoticeCacheRestored = pendingNoticeTrail105 == originalRetryTrail && pendingNoticeShown105 == originalPendingShown && digTrailRetry105 == originalDigRetry;
                // Besides matching every snapshot, onboardingLease81 must be null, meaning no
                // lease is left over after DisposeOnboarding81.
                proof.onboardingRestored = onboardingSource81 == oldOnboardingSource && onboardingState81 == oldOnboardingState && onboardingBrisato81 == oldOnboardingBrisato && onboardingCoach81 == oldOnboardingCoach
                    && onboardingCoachHeading81 == oldOnboardingHeading && onboardingCoachBody81 == oldOnboardingBody && onboardingCoachStatus81 == oldOnboardingStatus && onboardingSaveStatus81 == oldOnboardingSave
                    && onboardingCoachAction81 == oldOnboardingAction && onboardingButtons81.SequenceEqual(oldOnboardingButtons) && onboardingLease81 == null && onboardingArrival81 == oldOnboardingArrival
                    && onboardingSessionDismissed81 == oldOnboardingDismissed && onboardingCoaching81 == oldOnboardingCoaching && onboardingSkipFailed81 == oldOnboardingSkipFailed && onboardingRetryPractice81 == oldOnboardingRetry
                    && onboardingHunted81 == oldOnboardingHunted && onboardingMoved81 == oldOnboardingMoved && onboardingFired81 == oldOnboardingFired && onboardingKilled81 == oldOnboardingKilled && onboardingBossSeen81 == oldOnboardingBossSeen && onboardingWon81 == oldOnboardingWon
                    && onboardingReturned81 == oldOnboardingReturned && onboardingCombatOrigin81 == oldOnboardingOrigin
                    && onboardingStartMoves81 == oldOnboardingStartMoves && onboardingConsumedFrame81 == oldOnboardingFrame && onboardingGoal81 == oldOnboardingGoal
                    && onboardingPage81 == oldOnboardingPage && onboardingNextRefresh81 == oldOnboardingRefresh;
                // Equals is used for these three values, so the comparison is by value where their
                // types define equality.
                proof.tutorialStateRestored = tutorialPractice132 == oldTutorial && tutorialCard132 == oldTutorialCard && Equals(tutorialCardPhase132, oldTutorialPhase) && Equals(tutorialDialogue132, oldTutorialDialogue) && Equals(tutorialPendingStart132, oldPendingTutorialStart);
                // The startup profile counts as unused only if neither the file nor any file
                // starting with its name exists in the output directory.
                proof.startupUnused = !File.Exists(proof.startupProfile) && !Directory.GetFiles(outputDirectory, Path.GetFileName(proof.startupProfile) + "*").Any();
                proof.frostStateRestored = frostStatus126 == frostStatusBackup && frostFocused126 == frostFocusedBackup && frostPaused126 == frostPausedBackup;
                var huntEntryRestored = original.TryGetLastHuntReport124(out var restoredLiveReport);
                proof.reportStateRestored = huntReportEntry124 == huntEntryBackup && huntEntryRestored == liveReportWasPresent && ReferenceEquals(restoredLiveReport, liveReportBackup);
                run.CompareNormalGuards(true); proof.existingSavesUnchanged = proof.normalGuardsUnchanged;
                // Requires exactly six recorded source files, each still present with an unchanged
                // hash, plus an unchanged manifest.
                proof.sourceUnchanged = proof.sources.Count == 6 && proof.sources.All(f => File.Exists(f.path) && ProgressionSha256(f.path)==f.sha256) && File.Exists(proof.sourceManifest) && ProgressionSha256(proof.sourceManifest)==proof.sourceManifestSha256;
                // The overall restored flag is the AND of every individual check, so any single
                // mismatch fails it.
                proof.restored = proof.sourceUnchanged && proof.frostStateRestored && proof.reportStateRestored && proof.existingSavesUnchanged && proof.stateRestored && proof.originalStateUnchanged && proof.savePathRestored && proof.servicesRestored && proof.screenRestored && proof.enabledRestored && proof.inputRestored && proof.accessCacheRestored && proof.journalNoticeRestored && proof.pendingNoticeCacheRestored && proof.onboardingRestored && proof.tutorialStateRestored && proof.coroutinesDrained && proof.startupUnused;
            }
            catch (Exception error) { proof.completed = false; proof.error += "\nFinalization:" + error; Debug.Log("PORT_EARNED_WEAPON168_FAILED: " + error); }
            // Waits one frame so the deferred Destroy calls above take effect before the null
            // checks below.
            yield return null;
            // Unity's overloaded null check reports destroyed objects as null, so these checks
            // pass once the Destroy calls have completed.
            proof.objectsDestroyed = holder == null && spawnedNotice == null && spawnedPanel == null; proof.wallSeconds = Time.realtimeSinceStartup - started;
            proof.readyForClose = proof.restored && proof.objectsDestroyed && proof.capturesDrained; proof.profileSha256 = File.Exists(proof.profile) ? ProgressionSha256(proof.profile) : null;
            if (File.Exists(proof.profile)) proof.diskStateJson = File.ReadAllText(proof.profile);
            // Completion additionally requires a successful capture run, every frame both complete
            // and writer-confirmed, and zero save failures and runtime exceptions.
            proof.completed = proof.completed && proof.readyForClose && proof.captureSucceeded && proof.frames.All(f => f.completedArtifact && f.writerConfirmed) && proof.saveFailures == 0 && proof.runtimeExceptions == 0;
            // Hashes every file in the output directory except the proof itself, which is written
            // after this list is built.
            foreach (var file in Directory.GetFiles(outputDirectory).Where(path => !string.Equals(path, proofPath, StringComparison.Ordinal)))
                proof.ownedFiles.Add(new Manual150File { path = file, sha256 = ProgressionSha256(file), bytes = new FileInfo(file).Length });
            // Gives a generic message when a gate failed without recording any specific error.
            if (!proof.completed && string.IsNullOrEmpty(proof.error)) proof.error = "Final integrity/capture gate failed.";
            // Written with pretty printing, and written whether or not the run succeeded.
            File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
            // Emits the restored and ready flags first, then one OK or FAILED line. A failed run
            // logs its error text here.
            Debug.Log("PORT_EARNED_WEAPON168_RESTORED: " + proof.restored); Debug.Log("PORT_EARNED_WEAPON168_READY: " + proof.readyForClose); Debug.Log(proof.completed ? "PORT_EARNED_WEAPON168_OK: earned164 claim/hammer/one bounded hunt/reload" : "PORT_EARNED_WEAPON168_FAILED: " + proof.error);
        }
    }
}
