/*
 * Runs a start-journey diagnostic as a coroutine. It snapshots the app's game, services, notice
 * UI, input, onboarding, tutorial and cache fields, then drives the session's first-path steps
 * through a stack that runs nested enumerators inline. Afterwards it puts the snapshots back and
 * checks each one. Start170Session gets the starting values and delegates, and Start170Collect
 * copies its fixture, services, captures and result frame back into locals after every step, so
 * teardown can see them even after a failure. Captured frames are validated, the output files are
 * hashed, and the Start170Proof is written as JSON with log markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
		/// The directory must resolve to the same full path as startOutput170, and no proof file
		/// may exist there yet. Both conditions go to Start170Require before anything else is
		/// touched.
		/// </summary>
		IEnumerator RunStart170Proof(string directory)
		{
			var output = Path.GetFullPath(directory);
			var proofPath = Path.Combine(output, "start-journey170-proof.json");
			// The comparison is an exact string match on full paths, so a relative path that
			// resolves to startOutput170 also passes.
			Start170Require(output == startOutput170 && !File.Exists(proofPath), "early owned fresh output/proof");
			var before = Process.GetCurrentProcess();
			var commandLine = Environment.GetCommandLineArgs();
			// The log path is filled only when "-logFile" has an argument after it; otherwise it
			// is an empty string. Example: if "-logFile" is the last of 5 arguments, index 4 + 1
			// is not below 5, so it is "".
			var logIndex = Array.IndexOf(commandLine, "-logFile");
			// The profile name embeds a fresh GUID in "N" form (32 hex digits, no hyphens), so
			// every run writes a distinct profile file in the output directory.
			var p = new Start170Proof {
				pid = before.Id, processStartUtcTicks = before.StartTime.ToUniversalTime().Ticks, exe = before.MainModule.FileName,
				commandLine = Environment.CommandLine, logFile = logIndex >= 0 && logIndex + 1 < commandLine.Length ? Path.GetFullPath(commandLine[logIndex + 1]) : "",
				output = output, profile = Path.Combine(output, "start170-" + Guid.NewGuid().ToString("N") + ".profile.json"), startupProfile = startStartup170,
				width = Screen.width, height = Screen.height, settingsPath = displayStore119?.Path, displayPath = displayStore119?.Path,
				languagePath = languageStore142?.Path
			};
			p.exeSha256 = ProgressionSha256(p.exe);
			p.initialLanguage = PortLocalization142.Language;
			p.initialStoreLanguage = languageStore142 == null ? null : languageStore142.Language;
			// The flag only chooses which guard file, four directories above the data path, the
			// session compares against.
			var freshEdition190 = commandLine.Contains("-portFreshEdition190");
			p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath,
				freshEdition190 ? "../../../../Logs/pass181-normal-guards.json" : "../../../../Logs/pass142-normal-guards.json"));
			var started = Time.realtimeSinceStartup;
			// When the notice is a PortLocalizedText142, its Source142 is kept rather than the
			// rendered text; that value is written back to notice.text during restore. Active
			// flags default to false when an object is missing.
			var ns = notice; var np = noticePanel; var nt = ns as PortLocalizedText142; var ntxt = nt != null ? nt.Source142 : notice != null ? notice.text : null; var nav = notice != null && notice.gameObject.activeSelf; var nap = noticePanel != null && noticePanel.gameObject.activeSelf;
			GameObject sentinelNotice = null, sentinelNoticePanel = null;
			// The state is kept both by reference and as JSON. Later checks need the same State
			// object back and identical serialized content.
			var original = game; var originalState = original.State; var stateJson = JsonUtility.ToJson(originalState);
			var oldSavePath = original.SavePathOverride; var oldScreen = currentScreen;
			var resultRosterBefore = resultRosterIdentity;
			// Every value captured from here on is assigned back during finalization and then
			// compared against the restored field.
			var oldJourney = legacyJourney; var oldField = fieldJournal; var oldExcavation = excavation; var oldTrail = fieldTrail; var oldCard = original.enabled; var oldGame = enabled; var oldInput = isolatedPolicyInput;
				var deskInput = desktopInput != null && desktopInput.enabled;
				var lockedNoticeBefore = lastLockedJournalNotice100;
				var trailNoticeQueuedBefore = pendingNoticeTrail105;
				var trailNoticeShownBefore = pendingNoticeShown105;
				var digTrailRetryBefore = digTrailRetry105;
				var accessProfileBefore = accessProfile81;
				var accessRefreshBefore = nextAccessRefresh81;
				// The dictionary is copied because previousAccess81 is cleared and refilled in
				// place later; the copy is the reference for both the refill and the comparison.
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
				// The list is taken as a snapshot because the live list is cleared and re-added
				// during restore.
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
				var oldTutorial = tutorialPractice132; var oldTutorialCard = tutorialCard132; var oldTutorialPhase = tutorialCardPhase132; var oldTutorialDialogue = tutorialDialogue132; var oldTutorialStart = tutorialPendingStart132;
			var es = EventSystem.current; var module = es != null ? es.GetComponent<StandaloneInputModule>() : null; var ray = canvas.GetComponent<GraphicRaycaster>();
			// Each flag falls back to false and the selection to null when its object is absent;
			// restore and comparison skip absent objects.
			var oldEs = es != null && es.enabled; var oldModule = module != null && module.enabled; var oldRay = ray != null && ray.enabled; var oldNav = es != null && es.sendNavigationEvents; var oldSel = es != null ? es.currentSelectedGameObject : null;
			// fixtureObject is given original only so var takes its type, then cleared. It stays
			// null unless the session reports a fixture through Start170Collect.
			GameObject holder = null; var fixtureObject = original; fixtureObject = null; PortLegacyJourney legacy = null; PortFieldJournal journal = null; PortExcavation dig = null; PortFieldTrail trail = null; PortQaFrameCapture captures = null; Exception failure = null; bool safeShimBound = false;
			var resultFrame = -1;
				var frostStatusBefore = frostStatus126;
				var frostFocusedBefore = frostFocused126;
				var frostPausedBefore = frostPaused126;
				var huntReportBefore = huntReportEntry124;
				PortHuntReport124 originalHuntReport = null;
				// Whether a last hunt report existed, and which one, is compared against the final
				// report after teardown.
				bool hadOriginalHuntReport = original.TryGetLastHuntReport124(out originalHuntReport);
				var nextRefreshBefore = nextRefresh;
				var noticeExpiryBefore = noticeExpiry;
			Start170Hunt activeHunt = null;
			float lastMoveCore = -100;
			float nextObservation = 0;
			var finiteCaptured = false;
			var zeroCaptured = false;
			// The session receives the initial values. From here on its fields are the live
			// copies, and the locals are refreshed only by Start170Collect.
			var session = new Start170Session { app = this, p = p, output = output, started = started, original = original, oldScreen = oldScreen, es = es, module = module, ray = ray, oldSelection = oldSel, oldTutorial = oldTutorial, oldTutorialCard = oldTutorialCard, edition190 = freshEdition190, resultFrame = resultFrame, activeHunt = activeHunt, lastMoveCore = lastMoveCore, nextObservation = nextObservation, finiteCaptured = finiteCaptured, zeroCaptured = zeroCaptured };
			// These local functions forward to the session. Each delegate built from them is
			// created once, so the same instances can later be unsubscribed from the fixture and
			// from the log.
			void Start170Notice(string message) => session.RecordNotice(message);
			void Start170Combat(string evt) => session.RecordCombatEvent(evt);
			void Start170Creature(PortEnemy enemy, bool killed) => session.RecordBossEvent(enemy, killed);
			void Start170Log(string message, string stackTrace, LogType type) => session.RecordLog(message, stackTrace, type);
			void Start170CheckGuards(Start170Proof proof, bool final) => session.CheckNormalGuards(final);
			// Copies the session's outputs back into the locals the finalization reads, including
			// the result frame and the captures object.
			void Start170Collect() { holder = session.holder; fixtureObject = session.fixture; legacy = session.legacy; journal = session.journal; dig = session.dig; trail = session.trail; captures = session.captures; safeShimBound = session.bound; resultFrame = session.resultFrame; activeHunt = session.activeHunt; }
			var fixtureNotice = new Action<string>(Start170Notice);
			var fixtureCombat = new Action<string>(Start170Combat);
			var fixtureCreature = new Action<PortEnemy, bool>(Start170Creature);
				Application.LogCallback logger = Start170Log;
				// Wraps the session steps so Start170Collect runs after every MoveNext, even one
				// that throws. Disposing or finishing the wrapper disposes the inner steps and
				// collects once more.
				IEnumerator Start170Run() {
					session.notices = fixtureNotice; session.combat = fixtureCombat; session.creature = fixtureCreature; session.logger = logger;
					var steps = session.Start170FirstPath();
					try { while (true) { bool more; try { more = steps.MoveNext(); } finally { Start170Collect(); } if (!more) yield break; yield return steps.Current; } }
					finally { (steps as IDisposable)?.Dispose(); Start170Collect(); }
				}
				// This trampoline runs nested enumerators inline. A yielded IEnumerator is pushed
				// and advanced in the same frame, and any other yielded value is handed to Unity.
				// Example: the run yields X, X is pushed; X yields null, so one frame passes; X
				// ends, is popped and disposed, and the run resumes without waiting a frame.
				var stack = new Stack<IEnumerator>();
				stack.Push(Start170Run());
				while (stack.Count > 0 && failure == null) {
					object current = null; bool hasCurrent = false;
					// Current is read only after MoveNext returns true. A finished enumerator is
					// popped and disposed at once, and an exception from any level stops the loop
					// and is kept in failure.
					try { hasCurrent = stack.Peek().MoveNext(); if (hasCurrent) current = stack.Peek().Current; else (stack.Pop() as IDisposable)?.Dispose(); }
					catch (Exception exception) { failure = exception; }
					if (failure != null) break;
					if (!hasCurrent) continue;
					var nested = current as IEnumerator;
					if (nested != null) { stack.Push(nested); continue; }
					yield return current;
				}
				// On failure the proof is marked as a diagnostic error, and the fixture's state
				// and achievement stats are captured as JSON while the fixture still exists.
				if (failure != null) {
					p.completed = false;
					p.outcome = "diagnostic-error";
					p.error = failure.ToString();
					p.failureStateJson = fixtureObject == null ? null : JsonUtility.ToJson(fixtureObject.State);
					p.failureStatsJson = fixtureObject == null ? null : JsonUtility.ToJson(fixtureObject.State.achievementStats);
					Debug.Log("PORT_START_JOURNEY170_FAILED: " + p.operation + "; " + p.error);
					// Every enumerator left on the stack is disposed, and errors from disposal are
					// swallowed so the rest still get disposed. Disposing the wrapper runs its
					// finally blocks, which collect the session outputs again.
					while (stack.Count > 0) { try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
				}
			// Language is restored in its own try, so a failure here is recorded without skipping
			// the rest of the teardown.
			try { PortLocalization142.Select(p.initialLanguage); } catch (Exception exception) { p.error += "\nLanguage restore:" + exception; p.completed = false; }
			if (fixtureObject != null && fixtureObject.State.inCombat) fixtureObject.ExitCombat();
				// When a result frame was recorded and the run failed or the boss result modal is
				// still open, this waits 5 seconds of real time, one frame per yield, before
				// judging whether coroutines drained.
				if (resultFrame >= 0 && (failure != null || modalId == "bossResult")) {
					var deadline = Time.realtimeSinceStartup + 5;
					while (Time.realtimeSinceStartup < deadline) yield return null;
				}
				// Coroutines count as drained only if the boss result modal has closed by this
				// point.
				p.coroutinesDrained = modalId != "bossResult";
				// The capture flush finishes before any capture counters are read.
				if (captures != null) yield return captures.Flush();
			// All of finalization sits in one try. An exception appends to the error, marks the
			// proof incomplete, and skips every remaining restore and check in this block.
			try {
				if (captures != null) {
					// The readback, worker and queue counts are read together while holding the
					// object returned for "gate", so they form one consistent snapshot.
					lock (Manual150Field(captures, "gate")) {
						p.captureReadbacks = (int)Manual150Field(captures, "readbacks");
						p.captureWorkers = (int)Manual150Field(captures, "workers");
						p.captureQueue = ((System.Collections.ICollection)Manual150Field(captures, "queue")).Count;
					}
					p.captureRequested = captures.Requested; p.captureWritten = captures.Written; p.captureError = captures.Error ?? "";
					// Draining requires the capture to be finished and all three counters to be
					// zero.
					p.capturesDrained = captures.Finished && p.captureReadbacks == 0 && p.captureWorkers == 0 && p.captureQueue == 0;
					p.captureSucceeded = captures.Succeeded;
					// The capture object is disposed only after its counters and results have been
					// copied into the proof.
					captures.Dispose();
				} else p.capturesDrained = true;
				// Frames that are missing are only marked as not existing. Each existing frame is
				// hashed and checked as a complete PNG of its expected width and height.
				foreach (var f in p.frames) {
					var path = Path.Combine(output, f.file); f.exists = File.Exists(path);
					if (!f.exists) continue;
					try {
						var bytes = File.ReadAllBytes(path); f.bytes = bytes.Length; f.sha256 = ProgressionSha256(path);
						string validationError; f.completedArtifact = Class159CompletePng(bytes, f.width, f.height, out validationError);
						f.validationError = validationError; f.written = f.completedArtifact;
						// A frame is writer-confirmed only when the capture succeeded, the written
						// count equals the requested count, and the file itself validates.
						f.writerConfirmed = p.captureSucceeded && p.captureWritten == p.captureRequested && f.completedArtifact;
						if (!f.completedArtifact) {
							f.archiveFile = f.file + ".artifact.bin";
							// An incomplete artifact's bytes are copied to a side file.
							// FileMode.CreateNew refuses an existing file, and that error is
							// recorded rather than overwriting it.
							try { using (var archive = new FileStream(Path.Combine(output, f.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) archive.Write(bytes, 0, bytes.Length); }
							catch (Exception exception) { f.archiveError = exception.ToString(); }
						}
					} catch (Exception exception) { f.readError = exception.ToString(); }
				}
				// The fixture is disabled before its handlers are removed. Combat and creature
				// handlers are removed only when the session reports the shim as bound.
				if (fixtureObject != null) {
					fixtureObject.enabled = false;
					if (safeShimBound) { fixtureObject.CombatEvent -= HandleCombatEvent; fixtureObject.CombatEvent -= fixtureCombat; fixtureObject.CreatureEvent -= fixtureCreature; }
				}
				if (legacy != null) legacy.Changed -= ChronicleChanged;
				trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
				if (fixtureObject != null) { fixtureObject.Notice -= fixtureNotice; fixtureObject.Notice -= Notify; }
				// The same logger delegate that was handed to the session is removed from Unity's
				// log event here.
				Application.logMessageReceived -= logger;
				// Save failures or runtime exceptions counted by the session fail the proof even
				// if the steps themselves completed.
				if (p.saveFailures > 0 || p.runtimeExceptions > 0) {
					p.completed = false;
					p.error = "Native health failure through final disposal: " + p.lastNotice;
					Debug.Log("PORT_START_JOURNEY170_FAILED: " + p.error);
				}
				DisposeOnboarding81();
				enabled = false;
				// The original game and its four services are put back before the modal is closed
				// and the old screen is shown.
				game = original;
				legacyJourney = oldJourney; fieldJournal = oldField; excavation = oldExcavation; fieldTrail = oldTrail;
				CloseModal();
				ShowScreen(oldScreen);
				// A notice object created during the run is destroyed, and its GameObject is kept
				// so the next frame can confirm the destruction took effect.
				if (notice != ns && notice != null) { sentinelNotice = notice.gameObject; Destroy(notice.gameObject); }
				if (noticePanel != np && noticePanel != null) { sentinelNoticePanel = noticePanel.gameObject; Destroy(noticePanel.gameObject); }
				// The old notice references, text and active states are reinstated after any
				// replacements are destroyed.
				notice = ns; noticePanel = np;
				if (notice != null) { notice.text = ntxt; notice.gameObject.SetActive(nav); }
				if (noticePanel != null) noticePanel.gameObject.SetActive(nap);
				resultRosterIdentity = resultRosterBefore;
				onboardingSource81 = onboardingSourceBefore;
				// The observer is attached again to the restored onboarding source when there is
				// one.
				if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
				onboardingState81 = onboardingStateBefore;
				onboardingBrisato81 = onboardingBrisatoBefore;
				onboardingCoach81 = onboardingCoachBefore;
				onboardingCoachHeading81 = onboardingHeadingBefore;
				onboardingCoachBody81 = onboardingBodyBefore;
				onboardingCoachStatus81 = onboardingCoachStatusBefore;
				onboardingSaveStatus81 = onboardingSaveStatusBefore;
				onboardingCoachAction81 = onboardingActionBefore;
				// The button list object stays the same and only its contents are restored; the
				// check later compares them with SequenceEqual.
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
				tutorialPractice132 = oldTutorial;
				tutorialCard132 = oldTutorialCard;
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
				// The access dictionary is refilled in place from the copy, and the same applies
				// to the button list.
				previousAccess81.Clear();
				foreach (var pair in previousAccessBefore) previousAccess81[pair.Key] = pair.Value;
				original.enabled = oldCard;
				enabled = oldGame;
				isolatedPolicyInput = oldInput;
				if (desktopInput != null) desktopInput.enabled = deskInput;
				if (module != null) module.enabled = oldModule;
				if (ray != null) ray.enabled = oldRay;
				if (es != null) { es.enabled = oldEs; es.sendNavigationEvents = oldNav; es.SetSelectedGameObject(oldSel); }
				// The holder is destroyed here. Unity completes Destroy at the end of the frame,
				// which is why the check comes after the next yield.
				if (holder != null) Destroy(holder);
				// Both the game reference and its State object must be identical, and the JSON
				// comparison then confirms the content was not mutated.
				p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, originalState);
				p.originalStateUnchanged = stateJson == JsonUtility.ToJson(original.State);
				p.savePathRestored = original.SavePathOverride == oldSavePath;
				p.servicesRestored = ReferenceEquals(legacyJourney, oldJourney) && ReferenceEquals(original.LegacyJourney, oldJourney) && ReferenceEquals(fieldJournal, oldField) && ReferenceEquals(excavation, oldExcavation) && ReferenceEquals(fieldTrail, oldTrail);
				p.screenRestored = currentScreen == oldScreen && overlay == null;
				p.enabledRestored = original.enabled == oldCard && enabled == oldGame;
				// Since && binds tighter than ||, each clause reads "absent, or all of its saved
				// values match".
				p.inputRestored = isolatedPolicyInput == oldInput
					&& (desktopInput == null || desktopInput.enabled == deskInput)
					&& (module == null || module.enabled == oldModule)
					&& (ray == null || ray.enabled == oldRay)
					&& (es == null || es.enabled == oldEs && es.sendNavigationEvents == oldNav && es.currentSelectedGameObject == oldSel);
				// Equal counts plus every old pair being present with the same value means the two
				// dictionaries hold exactly the same entries.
				p.accessCacheRestored = ReferenceEquals(accessProfile81, accessProfileBefore) && nextAccessRefresh81 == accessRefreshBefore && previousAccess81.Count == previousAccessBefore.Count
					&& previousAccessBefore.All(pair => previousAccess81.TryGetValue(pair.Key, out var value) && value == pair.Value);
				p.journalNoticeRestored = lastLockedJournalNotice100 == lockedNoticeBefore;
				p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, trailNoticeQueuedBefore) && pendingNoticeShown105 == trailNoticeShownBefore && ReferenceEquals(digTrailRetry105, digTrailRetryBefore);
				p.onboardingRestored = ReferenceEquals(onboardingSource81, onboardingSourceBefore) && ReferenceEquals(onboardingState81, onboardingStateBefore) && ReferenceEquals(onboardingBrisato81, onboardingBrisatoBefore)
					&& ReferenceEquals(onboardingCoach81, onboardingCoachBefore) && ReferenceEquals(onboardingCoachHeading81, onboardingHeadingBefore) && ReferenceEquals(onboardingCoachBody81, onboardingBodyBefore)
					&& ReferenceEquals(onboardingCoachStatus81, onboardingCoachStatusBefore) && ReferenceEquals(onboardingSaveStatus81, onboardingSaveStatusBefore) && ReferenceEquals(onboardingCoachAction81, onboardingActionBefore)
					&& onboardingButtons81.SequenceEqual(onboardingButtonsBefore) && onboardingLease81 == null
					&& onboardingArrival81 == onboardingArrivalBefore && onboardingSessionDismissed81 == onboardingDismissedBefore && onboardingCoaching81 == onboardingCoachingBefore
					&& onboardingSkipFailed81 == onboardingSkipFailedBefore && onboardingRetryPractice81 == onboardingRetryBefore && onboardingHunted81 == onboardingHuntedBefore
					&& onboardingMoved81 == onboardingMovedBefore && onboardingFired81 == onboardingFiredBefore && onboardingKilled81 == onboardingKilledBefore
					&& onboardingBossSeen81 == onboardingBossBefore && onboardingWon81 == onboardingWonBefore && onboardingReturned81 == onboardingReturnedBefore
					&& onboardingCombatOrigin81 == onboardingOriginBefore && onboardingStartMoves81 == onboardingMovesBefore && onboardingConsumedFrame81 == onboardingConsumedBefore
					&& onboardingGoal81 == onboardingGoalBefore && onboardingPage81 == onboardingPageBefore && onboardingNextRefresh81 == onboardingNextBefore;
				// object.Equals treats two nulls as equal and compares values, not references.
				p.tutorialStateRestored = ReferenceEquals(tutorialPractice132, oldTutorial) && ReferenceEquals(tutorialCard132, oldTutorialCard)
					&& object.Equals(tutorialCardPhase132, oldTutorialPhase) && object.Equals(tutorialDialogue132, oldTutorialDialogue) && object.Equals(tutorialPendingStart132, oldTutorialStart);
				// The startup profile counts as unused only if neither it nor any output file
				// whose name starts with its file name exists.
				p.startupUnused = !File.Exists(p.startupProfile) && !Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Any();
				p.frostStateRestored = ReferenceEquals(frostStatus126, frostStatusBefore) && frostFocused126 == frostFocusedBefore && frostPaused126 == frostPausedBefore;
				PortHuntReport124 finalHuntReport;
				var hasFinalHuntReport = original.TryGetLastHuntReport124(out finalHuntReport);
				p.reportStateRestored = ReferenceEquals(huntReportEntry124, huntReportBefore) && hasFinalHuntReport == hadOriginalHuntReport && ReferenceEquals(finalHuntReport, originalHuntReport);
				// The final guard check sets normalGuardsUnchanged, which also serves as the
				// saves-unchanged result.
				Start170CheckGuards(p, true);
				p.existingSavesUnchanged = p.normalGuardsUnchanged;
				p.finalLanguage = PortLocalization142.Language;
				p.languageRestored = p.finalLanguage == p.initialLanguage;
				p.finalStoreLanguage = languageStore142 == null ? null : languageStore142.Language;
				// On top of an unchanged language, neither the language file nor the display file
				// may exist; File.Exists returns false for a null path, so a missing store passes
				// this test.
				p.storeUnchanged = p.finalStoreLanguage == p.initialStoreLanguage && !File.Exists(p.languagePath) && !File.Exists(p.displayPath);
				// restored is true only when every individual restore and drain check holds.
				p.restored = p.languageRestored && p.storeUnchanged && p.frostStateRestored && p.reportStateRestored && p.existingSavesUnchanged
					&& p.stateRestored && p.originalStateUnchanged && p.savePathRestored && p.servicesRestored && p.screenRestored && p.enabledRestored
					&& p.inputRestored && p.accessCacheRestored && p.journalNoticeRestored && p.pendingNoticeCacheRestored && p.onboardingRestored
					&& p.tutorialStateRestored && p.coroutinesDrained && p.startupUnused;
			} catch (Exception exception) { p.error += "\nFinalization:" + exception; p.completed = false; Debug.Log("PORT_START_JOURNEY170_FAILED: " + exception); }
			// One frame passes so the Destroy calls take effect; a destroyed Unity object then
			// compares equal to null.
			yield return null;
			p.objectsDestroyed = holder == null && sentinelNotice == null && sentinelNoticePanel == null;
			p.wallSeconds = Time.realtimeSinceStartup - started;
			// Ready for close requires full restoration, destroyed objects and drained captures.
			p.readyForClose = p.restored && p.objectsDestroyed && p.capturesDrained;
			p.profileSha256 = File.Exists(p.profile) ? ProgressionSha256(p.profile) : null;
				if (File.Exists(p.profile)) p.diskStateJson = File.ReadAllText(p.profile);
				// Completion also needs every frame to be complete and writer-confirmed (true when
				// there are no frames) and zero save failures or runtime exceptions.
				p.completed = p.completed && p.readyForClose && p.captureSucceeded && p.frames.All(f => f.completedArtifact && f.writerConfirmed) && p.saveFailures == 0 && p.runtimeExceptions == 0;
			// Every file in the output directory is hashed and listed, except the proof, the guard
			// file, the profile, launcher or exe names, and the failure state and stats paths.
			foreach (var file in Directory.GetFiles(output).Where(path => {
				var name = Path.GetFileName(path);
				if (path == proofPath || path == p.normalGuardsPath || path == p.profile) return false;
				if (name == "PortStart150.exe" || name == "PortStart142.exe" || name.Contains("Launcher")) return false;
				if (path == p.failureStatePath || path == p.failureStatsPath) return false;
				return File.Exists(path);
			})) p.ownedFiles.Add(new Manual150File { path = file, sha256 = ProgressionSha256(file), bytes = new FileInfo(file).Length });
			// A generic message is used so a failed proof never has an empty error.
			if (!p.completed && string.IsNullOrEmpty(p.error)) p.error = "Final integrity/capture gate failed.";
			// The proof is written last so it includes the owned-file list and every final flag;
			// the log markers report the result afterwards.
			File.WriteAllText(proofPath, JsonUtility.ToJson(p, true));
			Debug.Log("PORT_START_JOURNEY170_RESTORED: " + p.restored);
			Debug.Log("PORT_START_JOURNEY170_READY: " + p.readyForClose);
			Debug.Log(p.completed ? "PORT_START_JOURNEY170_OK: fresh Welcome/Arrival/two free buys/one bounded hunt/return/reload" : "PORT_START_JOURNEY170_FAILED: " + p.error);
		}
	}
}
