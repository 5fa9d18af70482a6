/*
 * Runs in-app proof sessions on the Unity host and writes what they observed to JSON files. The
 * journal-guard restore step puts back the saved game, services, screen, input components and
 * access cache after a guard run, then compares each to its snapshot and records one flag per
 * area. Both proof coroutines follow one order: snapshot or park the input, subscribe handlers to
 * game and log events, drive a session enumerator by hand through an explicit stack, and
 * unsubscribe. They then flush frame captures, fold the many observed flags into ready and
 * completed results, and write the proof. All of them read and write the host's shared fields
 * (game, service references, desktopInput, isolatedPolicyInput, enabled), so the snapshot and
 * restore fields must cover each field a run changes.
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
        private sealed partial class JournalGuard100Routine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Restores every saved reference and component flag first, and only then checks the
            /// results, so the checks see the final state rather than a partly restored one.
            /// </summary>
            private void RestoreAfterJournalGuard100()
            {
                // State -1 is set before any restore step runs, so the routine is already marked
                // ended if a later step throws.
                state = -1;
                PortApp app = host;
                if (session.batch != null)
                {
                    // The batch counters are copied before Dispose, and the error is read only
                    // after Dispose returns; a null error is stored as an empty string.
                    session.p.asyncRequested = session.batch.Requested;
                    session.p.asyncWritten = session.batch.Written;
                    session.batch.Dispose();
                    session.p.captureError = session.batch.Error ?? "";
                }
                if (session.fixture != null)
                {
                    // Removing the handler stops the fixture from calling back into the session
                    // once the run's objects are torn down.
                    session.fixture.Notice -= session.notices;
                }
                // The modal is closed before the run-only services are disposed, and the screen is
                // switched back afterwards.
                app.CloseModal();
                // The null-conditional calls let any of the run-only objects be absent without
                // failing the restore.
                session.trail?.Dispose();
                session.journal?.Dispose();
                session.legacy?.Dispose();
                // The servicesRestored and stateRestored checks below compare by reference, so
                // these assignments must put back the exact saved instances, not equivalent
                // copies.
                app.game = session.original;
                app.legacyJourney = originalLegacyJourney;
                app.fieldJournal = originalFieldJournal;
                app.excavation = originalExcavation;
                app.fieldTrail = originalFieldTrail;
                app.lastLockedJournalNotice100 = originalLockedNotice;
                // ShowScreen runs before the three access-cache fields are restored, so anything
                // it writes to them is overwritten by the saved values.
                app.ShowScreen(session.oldScreen);
                app.accessProfile81 = originalAccessProfile;
                app.nextAccessRefresh81 = originalNextAccessRefresh;
                // Clearing and refilling keeps the same dictionary instance while dropping any
                // entries added during the run.
                app.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> entry in originalPreviousAccess)
                {
                    app.previousAccess81[entry.Key] = entry.Value;
                }
                // Enabled flags and input components go back to their snapshot values; a component
                // that was null is skipped both here and in the check below.
                session.original.enabled = originalGameEnabled;
                app.enabled = originalAppEnabled;
                app.isolatedPolicyInput = originalIsolatedInput;
                if (app.desktopInput != null)
                {
                    app.desktopInput.enabled = originalDesktopInputEnabled;
                }
                if (session.module != null)
                {
                    session.module.enabled = originalModuleEnabled;
                }
                if (session.ray != null)
                {
                    session.ray.enabled = originalRaycasterEnabled;
                }
                if (session.es != null)
                {
                    session.es.enabled = originalEventSystemEnabled;
                    session.es.sendNavigationEvents = originalNavigationEvents;
                    session.es.SetSelectedGameObject(originalSelection);
                }
                // Unity's Object.Destroy takes effect at the end of the frame, so the holder may
                // still exist while the flags below are computed.
                if (session.holder != null)
                {
                    UnityEngine.Object.Destroy(session.holder);
                }
                // Both the host's game reference and the game's State object must be the saved
                // instances for stateRestored to hold.
                session.p.stateRestored = ReferenceEquals(app.game, session.original) && ReferenceEquals(session.original.State, originalState);
                session.p.savePathRestored = session.original.SavePathOverride == originalSavePath;
                session.p.servicesRestored = ReferenceEquals(app.legacyJourney, originalLegacyJourney) && ReferenceEquals(session.original.LegacyJourney, originalLegacyJourney) && ReferenceEquals(app.fieldJournal, originalFieldJournal) && ReferenceEquals(app.excavation, originalExcavation) && ReferenceEquals(app.fieldTrail, originalFieldTrail);
                // A modal still open (overlay not null) fails screenRestored even when the screen
                // matches.
                session.p.screenRestored = app.currentScreen == session.oldScreen && app.overlay == null;
                session.p.enabledRestored = session.original.enabled == originalGameEnabled && app.enabled == originalAppEnabled;
                // A missing component counts as matching; the event system also needs its
                // navigation flag and its selected object restored.
                session.p.inputRestored = app.isolatedPolicyInput == originalIsolatedInput
                    && (app.desktopInput == null || app.desktopInput.enabled == originalDesktopInputEnabled)
                    && (session.module == null || session.module.enabled == originalModuleEnabled)
                    && (session.ray == null || session.ray.enabled == originalRaycasterEnabled)
                    && (session.es == null || (session.es.enabled == originalEventSystemEnabled && session.es.sendNavigationEvents == originalNavigationEvents && session.es.currentSelectedGameObject == originalSelection));
                // The access cache passes only when the profile is the same instance, the refresh
                // time is equal, the entry count matches and AccessUnchanged holds for each saved
                // entry.
                session.p.accessCacheRestored = ReferenceEquals(app.accessProfile81, originalAccessProfile) && app.nextAccessRefresh81 == originalNextAccessRefresh && app.previousAccess81.Count == originalPreviousAccess.Count && originalPreviousAccess.All(session.AccessUnchanged) && app.lastLockedJournalNotice100 == originalLockedNotice;
                List<string> saves = Campaign98NormalSavePaths();
                // Every guarded save must still be listed and hash the same, with equal counts;
                // for example, three guarded saves against four paths on disk fails even if all
                // three hashes match.
                session.p.existingSavesUnchanged = saves.Count == session.p.guardedSaves.Count && session.p.guardedSaves.All((Journal100Guard g) => saves.Contains(g.path) && ProgressionSha256(g.path) == g.sha256);
                // The source check needs exactly seven recorded sources, each passing
                // SourceUnchanged.
                session.p.sourceUnchanged = session.p.sources.Count == 7 && session.p.sources.All(session.SourceUnchanged);
                // Only the seven restore flags feed restored; existingSavesUnchanged and
                // sourceUnchanged are written to the proof but do not affect it.
                session.p.restored = session.p.stateRestored && session.p.savePathRestored && session.p.servicesRestored && session.p.screenRestored && session.p.enabledRestored && session.p.inputRestored && session.p.accessCacheRestored;
                // The proof is written whether or not the restore succeeded.
                File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
                Debug.Log("PORT_JOURNAL_GUARD100_RESTORED: " + session.p.restored);
            }

            /// <summary>
            /// Both Current properties return the same field that the routine's steps set.
            /// </summary>
            object IEnumerator<object>.Current => current;

            /// <summary>
            /// Resetting is rejected; a new routine has to be constructed instead.
            /// </summary>
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;
        }

        /// <summary>
        /// Runs the scripted journey session with input parked, runs its nested enumerators inline,
        /// then flushes captures, parks the host and writes journey191-proof.json; nothing switched
        /// off here is switched back on.
        /// </summary>
        private IEnumerator RunJourney191Proof()
        {
            var run = new Journey191Session();
            run.host = this;
            string[] args = Environment.GetCommandLineArgs();
            // The log path is the argument after -logFile; if the flag is absent or is the last
            // argument, it is empty.
            int logIndex = Array.IndexOf(args, "-logFile");
            string exe = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            run.p = new Journey191Proof
            {
                pid = Process.GetCurrentProcess().Id,
                width = Screen.width,
                height = Screen.height,
                output = journeyOutput191,
                profile = journeyProfile191,
                exe = exe,
                exeSha = ProgressionSha256(exe),
                logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : ""
            };
            // EventSystem.current is used without a null check, so this run needs an event system
            // in the scene.
            run.es = EventSystem.current;
            StandaloneInputModule module = run.es.GetComponent<StandaloneInputModule>();
            // Desktop input, the input module and navigation events are switched off so only the
            // scripted session drives the UI.
            isolatedPolicyInput = true;
            desktopInput.enabled = false;
            if (module != null)
            {
                module.enabled = false;
            }
            run.es.sendNavigationEvents = false;
            run.capture = new PortQaFrameCapture(run.p.output, run.p.frames.Length, 15f);
            // The handlers are kept in locals so the same delegate instances can be removed after
            // the run.
            Action<string> onNotice = run.OnNotice;
            Action<PortEnemy, bool> onCreature = run.OnCreature;
            Application.LogCallback onLog = run.OnLog;
            game.Notice += onNotice;
            game.CreatureEvent += onCreature;
            Application.logMessageReceived += onLog;
            // Acts as a trampoline: a yielded IEnumerator is pushed and run to its end before its
            // parent resumes, a finished one is popped and disposed, and any other value goes to
            // Unity. For example, if Run yields A and A yields a wait, Unity waits, A resumes, and
            // Run continues after A ends.
            var stack = new Stack<IEnumerator>();
            stack.Push(run.Run());
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    if (!stack.Peek().MoveNext())
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                        continue;
                    }
                    current = stack.Peek().Current;
                }
                catch (Exception ex)
                {
                    // The first exception ends the loop, and its text becomes the error; the
                    // enumerators left on the stack are not disposed.
                    run.p.error = ex.ToString();
                    break;
                }
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }
            // Combat is left before the flush so the proof is not written mid-fight.
            if (game.State.inCombat)
            {
                game.ExitCombat();
            }
            // Yielding the flush makes Unity run it before the counters are read.
            yield return run.capture.Flush();
            run.p.captures = run.capture.Requested;
            run.p.written = run.capture.Written;
            // Drained needs the capture to be finished and every requested frame to be written.
            run.p.drained = run.capture.Finished && run.capture.Requested == run.capture.Written;
            // Completion needs no error, a successful capture, one written file per frame slot,
            // and zero save failures and exceptions.
            run.p.completed = run.p.error.Length == 0 && run.capture.Succeeded && run.p.written == run.p.frames.Length && run.p.saveFailures == 0 && run.p.exceptions == 0;
            run.capture.Dispose();
            game.Notice -= onNotice;
            game.CreatureEvent -= onCreature;
            Application.logMessageReceived -= onLog;
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null)
            {
                raycaster.enabled = false;
            }
            enabled = false;
            game.enabled = false;
            // inputParked records that desktop input, navigation, the app and the game all ended
            // switched off.
            run.p.inputParked = !desktopInput.enabled && !run.es.sendNavigationEvents && !enabled && !game.enabled;
            File.WriteAllText(Path.Combine(run.p.output, "journey191-proof.json"), JsonUtility.ToJson(run.p, true));
            Debug.Log("PORT_JOURNEY191_READY: " + run.p.completed + " " + run.p.error);
        }

        /// <summary>
        /// Watches a manual language session through ObserveManualSession, then parks the host,
        /// drains captures, collects hashes of the profile, frames and owned files, and writes a
        /// proof plus a status file marked ready or failed.
        /// </summary>
        private IEnumerator RunLanguageManual150Proof()
        {
            var run = new LanguageManual150Run();
            run.app = this;
            Process process = Process.GetCurrentProcess();
            string[] args = Environment.GetCommandLineArgs();
            int logIndex = Array.IndexOf(args, "-logFile");
            run.p = new Manual150Proof
            {
                pid = process.Id,
                processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                exe = process.MainModule.FileName,
                commandLine = Environment.CommandLine,
                logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : "",
                session = Guid.NewGuid().ToString("N"),
                output = languageManualOutput150,
                profile = languageManualProfile150,
                displayPath = displayStore119?.Path,
                languagePath = languageStore142?.Path,
                firstFrame = Time.frameCount,
                initialStateJson = JsonUtility.ToJson(game.State),
                initialLanguage = PortLocalization142.Language
            };
            // Playtest mode needs the flag exactly once and the executable named as shown; either
            // alone leaves it off.
            run.p.playtest199 = args.Count(a => a == "-portPlaytest199") == 1 && Path.GetFileName(run.p.exe) == "BrisatoVale-Playtest199.exe";
            string proofPath = Path.Combine(run.p.output, "language-manual150-proof.json");
            run.p.exeSha256 = ProgressionSha256(run.p.exe);
            run.p.requestFile = Path.Combine(run.p.output, "language-manual150-request.json");
            run.p.statusFile = Path.Combine(run.p.output, "language-manual150-status.json");
            // The guards file sits four directories above the data folder, and the mode chooses
            // its name.
            run.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, run.p.playtest199 ? "../../../../Logs/pass199-normal-guards.json" : "../../../../Logs/pass142-normal-guards.json"));
            // These owner references are kept for CheckServiceBindings to compare against at the
            // end.
            run.ownerGame = game;
            run.ownerJournal = fieldJournal;
            run.ownerDig = excavation;
            run.ownerTrail = fieldTrail;
            run.ownerLegacy = legacyJourney;
            run.lastState = game.State;
            run.lastLanguage = run.p.initialLanguage;
            run.lastInspector = null;
            run.es = EventSystem.current;
            run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null;
            run.ray = canvas.GetComponent<GraphicRaycaster>();
            run.captures = null;
            float startedAt = Time.realtimeSinceStartup;
            run.nextPoll = 0f;
            run.lastRequestHash = null;
            Exception failure = null;
            Action<string> onNotice = run.RecordNotice;
            Action<string> onCombat = run.RecordCombatEvent;
            Application.LogCallback onLog = run.RecordLog;
            game.Notice += onNotice;
            game.CombatEvent += onCombat;
            Application.logMessageReceived += onLog;
            run.lastObserved = Time.realtimeSinceStartup;
            var stack = new Stack<IEnumerator>();
            stack.Push(run.ObserveManualSession());
            // Unlike the journey loop, a failure here is kept and the stack is unwound below, so
            // remaining enumerators still get disposed.
            while (stack.Count > 0 && failure == null)
            {
                object current = null;
                bool moved = false;
                try
                {
                    moved = stack.Peek().MoveNext();
                    if (moved)
                    {
                        current = stack.Peek().Current;
                    }
                    else
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                if (failure != null)
                {
                    break;
                }
                if (!moved)
                {
                    continue;
                }
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }
            if (failure != null)
            {
                run.p.error = failure.ToString();
                // Each remaining enumerator is disposed, and exceptions are ignored so one failing
                // Dispose does not skip the rest.
                while (stack.Count > 0)
                {
                    try
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The host is parked before the flush, so captures drain while input and the game are
            // inactive.
            run.ParkHost();
            if (run.captures != null)
            {
                yield return run.captures.Flush();
                run.ReadCaptureCounters();
                // Waits at most 30 real seconds for captures to drain; if they never drain, the
                // capture is not disposed and readyForClose stays false.
                float drainUntil = Time.realtimeSinceStartup + 30f;
                while (!run.p.capturesDrained && Time.realtimeSinceStartup < drainUntil)
                {
                    yield return null;
                    run.ReadCaptureCounters();
                }
                run.ReadCaptureCounters();
                if (run.p.capturesDrained)
                {
                    run.captures.Dispose();
                }
            }
            else
            {
                run.ReadCaptureCounters();
            }
            // The final reads run in a try so an exception adds to the error text and the proof is
            // still written.
            try
            {
                run.CheckServiceBindings();
                run.CheckNormalGuards(true);
                run.p.currentStateJson = JsonUtility.ToJson(game.State);
                run.p.diskStateJson = File.Exists(run.p.profile) ? File.ReadAllText(run.p.profile) : null;
                run.p.profileSha256 = File.Exists(run.p.profile) ? ProgressionSha256(run.p.profile) : null;
                run.p.screen = currentScreen;
                run.p.modal = modalId;
                run.p.currentLanguage = PortLocalization142.Language;
                run.p.languageStoreValue = languageStore142.Language;
                for (int i = 0; i < run.p.frames.Count; i++)
                {
                    Manual150Frame frame = run.p.frames[i];
                    // A frame counts as written only when its index is below captureWritten and
                    // its file exists; with captureWritten = 2, the third frame is false even if
                    // its file is present.
                    frame.written = i < run.p.captureWritten && File.Exists(Path.Combine(run.p.output, frame.file));
                    if (frame.written)
                    {
                        frame.sha256 = ProgressionSha256(Path.Combine(run.p.output, frame.file));
                    }
                }
                foreach (string path in Directory.GetFiles(run.p.output).Where(run.IsOwnedFile))
                {
                    run.p.ownedFiles.Add(new Manual150File { path = path, sha256 = ProgressionSha256(path), bytes = new FileInfo(path).Length });
                }
            }
            catch (Exception ex)
            {
                run.p.error = run.p.error + (string.IsNullOrEmpty(run.p.error) ? "" : "\n") + ex;
            }
            // Playtest mode needs at least 900 seconds of journey and one or more hunts; otherwise
            // an inspector view and a language change must both be seen.
            run.p.manualGoalObserved = run.p.playtest199
                ? run.p.freshJourneyObserved && run.p.introAcknowledgedObserved && run.p.journeySeconds199 >= 900f && run.p.hunts199 > 0
                : run.p.freshJourneyObserved && run.p.introAcknowledgedObserved && run.p.inspectorObserved && run.p.languageChangeObserved;
            run.p.lastFrame = Time.frameCount;
            run.p.wallSeconds = Time.realtimeSinceStartup - startedAt;
            // readyForClose covers isolation, ownership, guards, drained captures and parking;
            // completed adds the observed goals and health counts on top of it.
            run.p.readyForClose = run.p.earlyIsolation && run.p.profilePathOwned && run.p.servicePathsOwned && run.p.normalGuardsChecked && run.p.capturesDrained && run.p.coreParkedAtReady && run.p.appParkedAtReady && run.p.inputParkedAtReady;
            // Exactly three captures are required, and combat events must be positive in playtest
            // mode but zero otherwise.
            run.p.completed = failure == null && string.IsNullOrEmpty(run.p.error) && run.p.readyForClose && run.p.finishRequested && run.p.quietAtFinish && run.p.manualGoalObserved && run.p.initialProfileMissing && run.p.settingsIsolated && run.p.inputActiveAtStart && run.p.coreEnabledDuringManual && run.p.appEnabledDuringManual && run.p.checkpointSaved && run.p.currentProfileDiskMatches && run.p.normalGuardsUnchanged && run.p.captureSucceeded && run.p.captureRequested == 3 && run.p.captureWritten == 3 && run.p.frames.Count == 3 && run.p.saveFailures == 0 && run.p.runtimeExceptions == 0 && (run.p.playtest199 ? run.p.combatEvents > 0 : run.p.combatEvents == 0);
            // An incomplete run with no error gets a fixed message, so a failed proof never has an
            // empty error.
            if (!run.p.completed && string.IsNullOrEmpty(run.p.error))
            {
                run.p.error = "Manual target/checkpoint/health contract not complete; failure close only.";
            }
            File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
            // The status word follows readyForClose, not completed, so a run that parked cleanly
            // but missed its goals reports ready with the error as its message.
            run.WriteStatus(run.p.readyForClose ? "ready" : "failed", run.p.completed ? "manual observations complete" : run.p.error);
            if (!run.p.completed)
            {
                Debug.LogError("PORT_LANGUAGE_MANUAL150_FAILED: " + run.p.error);
            }
            Debug.Log("PORT_LANGUAGE_MANUAL150_READY: " + run.p.readyForClose + "; completed=" + run.p.completed + "; native exit untested");
        }

        private sealed partial class Localization142Routine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// state selects the routine's next step and current holds the last value it produced;
            /// the saved and was fields snapshot what a run changes, for putting back later.
            /// </summary>
            private int state;
            private object current;
            public PortApp owner;
            private Localization142Session run;
            private PortState savedState;
            private PortFieldJournal savedJournal;
            private PortLegacyJourney savedLegacy;
            private PortExcavation savedDig;
            private PortFieldTrail savedTrail;
            private StandaloneInputModule module;
            private GraphicRaycaster raycaster;
            private bool moduleWasEnabled;
            private bool raycasterWasEnabled;
            private bool eventSystemWasEnabled;
            private bool navigationWasSent;
            private bool desktopWasEnabled;
            private GameObject savedSelection;
            /// <summary>
            /// failure holds an exception caught while driving the stack of nested enumerators.
            /// </summary>
            private Exception failure;
            private Action<string> onNotice;
            private Action<string> onCombat;
            private Application.LogCallback onLog;
            private Stack<IEnumerator> stack;

            /// <summary>
            /// The starting state is given by the caller.
            /// </summary>
            public Localization142Routine(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Disposing does nothing, so abandoning the routine does not put back any of the saved
            /// values.
            /// </summary>
            void IDisposable.Dispose()
            {
            }
        }
    }
}
