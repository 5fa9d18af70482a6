// LanguageManual150Run, the language/manual 150 closure of RunLanguageManual150Proof (PortApp.LanguageManual150Proof.cs): the host it
// watches, the notice/combat/log handlers, the manual observation loop that answers the nonce-bound
// request file, and the status, parking, capture-drain, binding, guard and owned-file helpers the
// proof reads after the loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class LanguageManual150Run
        {
            /// <summary>
            /// Watches a live host through a manual language session and writes every finding into
            /// the shared proof object p. ObserveManualSession first records isolation and input
            /// conditions, hashes the guarded normal files and checks the service bindings. It then
            /// loops once per frame, logging state, language, inspector and journey changes and
            /// polling the request file every 0.25 seconds of real time. Requests are answered only
            /// in strict session order, by capturing a frame or accepting a quiet finish; a
            /// checkpoint save and a disk/RAM comparison follow. CheckNormalGuards(false) must run
            /// before CheckNormalGuards(true), because the final pass inherits the first pass's
            /// result.
            /// </summary>
            public Manual150Proof p;
            public PortApp app;
            public PortGame ownerGame;
            public PortFieldJournal ownerJournal;
            public PortExcavation ownerDig;
            public PortFieldTrail ownerTrail;
            public PortLegacyJourney ownerLegacy;
            public PortState lastState;
            public string lastLanguage;
            public string lastInspector;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public PortQaFrameCapture captures;
            /// <summary>
            /// Real-time deadline for the next read of the request file; each poll moves it 0.25
            /// seconds ahead.
            /// </summary>
            public float nextPoll;
            /// <summary>
            /// SHA-256 of the last request content seen, so a file that is rewritten with identical
            /// bytes is not handled twice.
            /// </summary>
            public string lastRequestHash;
            /// <summary>
            /// Real-time stamp of the previous loop iteration; journey and hunt seconds grow by the
            /// difference to the current stamp.
            /// </summary>
            public float lastObserved;

            internal void RecordNotice(string text)
            {
                // Entries read "frame|text", for example "812|Saved" when the notice arrives on
                // frame 812.
                p.notices.Add(Time.frameCount + "|" + text);
                // The prefix check is ordinal and includes the trailing space; a null notice is
                // still recorded but never counted as a failure.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            internal void RecordCombatEvent(string evt)
            {
                p.combatEvents++;
                // Every combat event is counted and logged, but only "Start" counts as a hunt.
                if (evt == "Start") p.hunts199++;
                AddObservation("combat", evt);
            }

            internal void RecordLog(string message, string stack, LogType type)
            {
                // Only LogType.Exception is counted; errors and asserts pass without effect.
                if (type == LogType.Exception) { p.runtimeExceptions++; AddObservation("exception", message); }
            }

            /// <summary>
            /// Writes the status file the external operator reads: the last request handled, the
            /// phase and whether the host is ready to be closed.
            /// </summary>
            internal void WriteStatus(string phase, string message)
            {
                // Reports 0 written frames while the capture batch is still null, which holds
                // until ObserveManualSession creates it.
                Manual150Status status = new Manual150Status { pid = p.pid, lastSequence = p.lastSequence, captureWritten = captures == null ? 0 : captures.Written, hunts199 = p.hunts199, journeySeconds199 = p.journeySeconds199, huntSeconds199 = p.huntSeconds199, session = p.session, phase = phase, requestFile = p.requestFile, message = message, readyForClose = p.readyForClose };
                // Replaces the whole status file with pretty-printed JSON on each call, so the
                // operator always sees only the latest phase.
                File.WriteAllText(p.statusFile, JsonUtility.ToJson(status, true));
            }

            private void AddObservation(string kind, string value)
            {
                p.observations.Add(new Manual150Observation { frame = Time.frameCount, kind = kind, value = value });
            }

            /// <summary>
            /// Parks the own App, Core and input once the manual work is over, and records that
            /// each of them is really off.
            /// </summary>
            internal void ParkHost()
            {
                // Core, App and every input path are switched off first, and the recorded flags
                // below are read back afterwards.
                app.game.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                if (es != null) es.sendNavigationEvents = false;
                if (ray != null) ray.enabled = false;
                // The parked flags come from the components' current state, not from the
                // assignments above.
                p.coreParkedAtReady = !app.game.enabled;
                p.appParkedAtReady = !app.enabled;
                // A component that is absent counts as parked; only the components that exist must
                // be disabled.
                p.inputParkedAtReady = app.isolatedPolicyInput && (app.desktopInput == null || !app.desktopInput.enabled) && (module == null || !module.enabled) && (es == null || !es.sendNavigationEvents) && (ray == null || !ray.enabled);
            }

            /// <summary>
            /// Hashes each guarded normal file before (final false) or after (final true) the
            /// manual work; the final pass matches only when the first one did.
            /// </summary>
            internal void CheckNormalGuards(bool final)
            {
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path);
                    // A missing file leaves both sha and err null; a hashing failure leaves sha
                    // null and keeps the exception text in err.
                    string sha = null; string err = null; try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception x) { err = x.ToString(); }
                    // The expectation comes from guard.exists and guard.sha256 as loaded from the
                    // guards file; the observed existence, hash and error are compared against it.
                    bool matched = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, err);
                    // The final match also requires beforeMatched, so a file that was already off
                    // before the manual work can never be reported as matched.
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = err; guard.matched = guard.beforeMatched && matched; }
                    else { guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = err; guard.beforeMatched = matched; }
                }
                if (final)
                {
                    // The guards list file itself is hashed again and must equal the hash taken
                    // when the session started.
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    // An empty guard list yields false, so nothing guarded never counts as
                    // unchanged.
                    p.normalGuardsUnchanged = p.normalGuards.Count > 0 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            /// <summary>
            /// The profile and the four file-backed services must still be the host's own objects
            /// and point at the own GUID profile family.
            /// </summary>
            internal void CheckServiceBindings()
            {
                p.bindings.Clear();
                // The profile row takes its path from the game and is always marked loaded; it
                // matches only if the host still owns ownerGame and its save path is p.profile.
                p.bindings.Add(new Manual150Binding { service = "Profile", path = ownerGame.ProfileSavePath, expectedPath = p.profile, boundProfile = ownerGame.ProfileSavePath, loaded = true, ownerMatches = app.game == ownerGame, pathMatches = Manual150SamePath(ownerGame.ProfileSavePath, p.profile) });
                // services, names and suffixes are parallel by index, so all three must keep the
                // same order.
                object[] services = { ownerJournal, ownerDig, ownerTrail, ownerLegacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                // Reads each service's "path" and "game" fields through Manual150Field; a null or
                // empty path marks the row unloaded, and for example the Journal row expects
                // p.profile + ".journal.json".
                for (int i = 0; i < services.Length; i++) { string actual = Manual150Field(services[i], "path") as string; p.bindings.Add(new Manual150Binding { service = names[i], path = actual, expectedPath = p.profile + suffixes[i], boundProfile = p.profile, loaded = !string.IsNullOrEmpty(actual), ownerMatches = Manual150Field(services[i], "game") == ownerGame, pathMatches = Manual150SamePath(actual, p.profile + suffixes[i]) }); }
                p.profilePathOwned = p.bindings[0].pathMatches && p.bindings[0].ownerMatches;
                // Requires exactly five rows (profile plus four services), every one with both
                // owner and path matching.
                p.servicePathsOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
                // Compares the host's current references with the ones captured at start,
                // including the game's own LegacyJourney link.
                p.serviceObjectsStable = app.game == ownerGame && app.fieldJournal == ownerJournal && app.excavation == ownerDig && app.fieldTrail == ownerTrail && app.legacyJourney == ownerLegacy && ownerGame.LegacyJourney == ownerLegacy;
            }

            /// <summary>
            /// Reads the capture batch counters under its own gate, so readbacks, workers and the
            /// queue come from one moment; drained means finished with all three at zero.
            /// </summary>
            internal void ReadCaptureCounters()
            {
                // Without a capture batch nothing can be pending, so drained is true but success
                // is false.
                if (captures == null) { p.capturesDrained = true; p.captureSucceeded = false; return; }
                // Locks the batch's own "gate" object so readbacks, workers and queue length are
                // taken in one consistent moment.
                lock (Manual150Field(captures, "gate"))
                {
                    p.captureReadbacks = (int)Manual150Field(captures, "readbacks");
                    p.captureWorkers = (int)Manual150Field(captures, "workers");
                    // The queue is read only through ICollection.Count, so any collection type
                    // with a count works here.
                    p.captureQueue = ((ICollection)Manual150Field(captures, "queue")).Count;
                }
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.captureSucceeded = captures.Succeeded;
                // Drained needs the batch to report Finished as well as zero readbacks, zero
                // workers and an empty queue.
                p.capturesDrained = captures.Finished && p.captureReadbacks == 0 && p.captureWorkers == 0 && p.captureQueue == 0;
            }

            /// <summary>
            /// A file of the output folder the run owns: the GUID profile family, the own display
            /// and language settings, the request/status pair and the captured frames.
            /// </summary>
            internal bool IsOwnedFile(string path)
            {
                string name = Path.GetFileName(path);
                // The file-name prefix covers the profile and every suffixed service file at once;
                // request and status are compared by exact full path, and frames by file name.
                return name.StartsWith(Path.GetFileName(p.profile), StringComparison.Ordinal) || name == "desktop-display119.json" || name == "desktop-language142.json" || path == p.requestFile || path == p.statusFile || p.frames.Any(f => f.file == name);
            }

            private bool IsQuiet()
            {
                PortState s = app.game.State;
                // Quiet means the skill tree or welcome screen, no overlay, no combat, no pending
                // combat choice and no active auto-combat.
                return (app.currentScreen == "skillTree" || app.currentScreen == "welcome") && app.overlay == null && !s.inCombat && !s.pendingCombatChoice && !s.autoCombat.active;
            }

            /// <summary>
            /// The manual session: the start conditions, then one observation per frame of what the
            /// human does, answering each new request of this session in sequence (capture or a
            /// quiet finish), then the own checkpoint and its disk/RAM comparison.
            /// </summary>
            internal IEnumerator ObserveManualSession()
            {
                // The profile must be both the game's save override and inside the output folder;
                // the added separator keeps a sibling such as "out2" from passing as "out".
                p.earlyIsolation = app.game.SavePathOverride == p.profile && Path.GetFullPath(p.profile).StartsWith(p.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                // True when no file in the output folder starts with the profile's file name yet.
                p.initialProfileMissing = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
                p.settingsIsolated = p.displayPath == Path.Combine(p.output, "desktop-display119.json") && p.languagePath == Path.Combine(p.output, "desktop-language142.json");
                // The input module may be absent, but the EventSystem and raycaster must exist and
                // be enabled.
                p.inputActiveAtStart = app.enabled && app.game.enabled && !app.isolatedPolicyInput && es != null && es.enabled && (module == null || module.enabled) && ray != null && ray.enabled;
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                // The guards file holds a bare JSON array; it is wrapped as {"files": ...} because
                // JsonUtility cannot parse a top-level array.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                CheckNormalGuards(false);
                CheckServiceBindings();
                // The batch is created only here, so status written earlier reports zero captures.
                captures = new PortQaFrameCapture(p.output, 3, 30f);
                WriteStatus("manual", "waiting for manual work; request file " + p.requestFile);
                // Ends only after an accepted finish request sets finishRequested.
                while (!p.finishRequested)
                {
                    PortState s = app.game.State;
                    float now = Time.realtimeSinceStartup;
                    // These flags are only ever cleared here, so a single frame with Core or App
                    // disabled marks the whole session.
                    if (!app.game.enabled) p.coreEnabledDuringManual = false;
                    if (!app.enabled) p.appEnabledDuringManual = false;
                    // A transition is a new State object by reference, not a change of values
                    // inside the same object.
                    if (!ReferenceEquals(s, lastState)) { p.stateTransitions++; lastState = s; AddObservation("state", app.game.ProfileSavePath); }
                    // The first journey with a pending intro is recorded once, together with the
                    // state JSON at that moment.
                    if (!p.freshJourneyObserved && app.game.IsJourney && app.game.JourneyIntroPending)
                    {
                        p.freshJourneyObserved = true;
                        p.freshJourneyStateJson = JsonUtility.ToJson(s);
                        AddObservation("freshJourney", s.playerLevel + "|" + s.coins);
                    }
                    // An acknowledged intro is logged only after a fresh journey was seen, and
                    // only once.
                    if (p.freshJourneyObserved && !p.introAcknowledgedObserved && app.game.IsJourney && !app.game.JourneyIntroPending) { p.introAcknowledgedObserved = true; AddObservation("introAcknowledged", s.journeyIntroVersion.ToString()); }
                    if (app.inspectedNodeId != lastInspector)
                    {
                        lastInspector = app.inspectedNodeId;
                        // Closing the inspector updates lastInspector to null without logging;
                        // only opened nodes count.
                        if (lastInspector != null) { p.inspectorObserved = true; AddObservation("inspector", lastInspector); }
                    }
                    if (PortLocalization142.Language != lastLanguage) { lastLanguage = PortLocalization142.Language; p.languageChangeObserved = true; AddObservation("language", lastLanguage); }
                    // With frames at 10.00 and 10.02 seconds, 0.02 is added to journey time, and
                    // also to hunt time if the player is in combat.
                    if (app.game.IsJourney) p.journeySeconds199 += now - lastObserved;
                    if (s.inCombat) p.huntSeconds199 += now - lastObserved;
                    lastObserved = now;
                    if (now >= nextPoll)
                    {
                        nextPoll = now + 0.25f;
                        // The text is read and the file is then hashed separately, so each new
                        // content is detected by its hash.
                        string text = File.Exists(p.requestFile) ? File.ReadAllText(p.requestFile) : null;
                        string hash = text == null ? null : ProgressionSha256(p.requestFile);
                        // Deleting the file does not reset lastRequestHash, so rewriting the same
                        // content later is still ignored.
                        if (text != null && hash != lastRequestHash)
                        {
                            lastRequestHash = hash;
                            // Every new request text is kept, including ones that are ignored or
                            // refused.
                            p.requests.Add(text);
                            Manual150Request request = null;
                            // Malformed JSON leaves request null, which the sequence check below
                            // then ignores.
                            try { request = JsonUtility.FromJson<Manual150Request>(text); } catch (ArgumentException) { }
                            // Only the next request of this very session is answered; a stale,
                            // repeated or foreign file is left unanswered.
                            if (request == null || request.version != 150 || request.session != p.session || request.sequence != p.lastSequence + 1)
                                WriteStatus("manual", "request ignored: not the next request of this session");
                            else
                            {
                                // The sequence is consumed before the action is checked, so a
                                // refused request still moves on: after a refused sequence 3, only
                                // 4 is accepted.
                                p.lastSequence = request.sequence;
                                // At most three captures are answered; a fourth capture request is
                                // refused but still uses up its sequence number.
                                if (request.action == "capture" && p.frames.Count < 3)
                                {
                                    Canvas.ForceUpdateCanvases();
                                    // The coroutine resumes mid-iteration after the frame is
                                    // rendered, so the labels and the capture below see the
                                    // finished frame.
                                    yield return new WaitForEndOfFrame();
                                    // Characters that are not letters or digits become dashes:
                                    // "Main menu!" becomes "Main-menu-".
                                    string label = new string((request.label ?? "frame").Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
                                    // Files are numbered from the current frame count, for example
                                    // the second capture of "Main menu!" is
                                    // "150-02-Main-menu-.png".
                                    Manual150Frame frame = new Manual150Frame { sequence = request.sequence, frame = Time.frameCount, width = Screen.width, height = Screen.height, sword = app.game.Level("sword"), file = "150-" + (p.frames.Count + 1).ToString("00") + "-" + label + ".png", label = request.label, screen = app.currentScreen, modal = app.modalId, language = PortLocalization142.Language, inspectedNode = app.inspectedNodeId, stateJson = JsonUtility.ToJson(app.game.State) };
                                    // Labels are taken from the open overlay when there is one,
                                    // otherwise from the screen root.
                                    RectTransform root = app.overlay != null ? app.overlay : app.screenRoot;
                                    // Only active Text components are recorded.
                                    foreach (Text t in root.GetComponentsInChildren<Text>(false))
                                    {
                                        Vector3[] corners = new Vector3[4];
                                        t.rectTransform.GetWorldCorners(corners);
                                        PortLocalizedText142 localized = t as PortLocalizedText142;
                                        // Localized texts keep their source separately from the
                                        // rendered text; fontPixels scales by the canvas, so size
                                        // 20 at scale 1.5 gives 30.
                                        frame.labels.Add(new Manual154Label { name = t.name, source = localized != null ? localized.Source142 : t.text, rendered = t.text, font = t.font != null ? t.font.name : null, rectX = t.rectTransform.rect.x, rectY = t.rectTransform.rect.y, width = t.rectTransform.rect.width, height = t.rectTransform.rect.height, fontPixels = t.fontSize * app.canvas.scaleFactor, corners = corners });
                                    }
                                    // A failed capture goes to RequireLanguageManual150 with the
                                    // batch error in the message, and the frame is added only
                                    // after this call.
                                    RequireLanguageManual150(captures.Capture(Path.Combine(p.output, frame.file)), "native capture " + frame.file + ": " + captures.Error);
                                    p.frames.Add(frame);
                                    WriteStatus("manual", "captured " + frame.file);
                                }
                                else if (request.action == "finish" && IsQuiet())
                                {
                                    // A finish is accepted only while the host is quiet; otherwise
                                    // it falls through to the refusal below.
                                    p.finishRequested = true;
                                    p.quietAtFinish = true;
                                    WriteStatus("finishing", "quiet finish accepted");
                                }
                                else WriteStatus("manual", "request refused: " + request.action);
                            }
                        }
                    }
                    // Yields once per loop iteration, giving one observation per frame.
                    yield return null;
                }
                // Quietness is checked again after the loop, as the state may have moved on since
                // the finish was accepted.
                p.quietAtFinish = IsQuiet();
                // Short-circuits in order: the victory commit, then the journal save, then the
                // game save; a failure skips the later saves.
                p.checkpointSaved = ownerLegacy.TryCommitPendingVictory() && ownerJournal.TrySave() && app.game.TrySave();
                // The disk profile is parsed into PortState and serialized again, so both sides
                // are compared in the same JSON form.
                p.currentProfileDiskMatches = File.Exists(p.profile) && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile))) == JsonUtility.ToJson(app.game.State);
                AddObservation("checkpoint", p.checkpointSaved + "|" + p.currentProfileDiskMatches);
            }
        }
    }
}
