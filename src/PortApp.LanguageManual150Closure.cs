// ly, the language/manual 150 closure of RunLanguageManual150Proof (PortApp.LanguageManual150Proof.cs): the host it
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
        private sealed partial class ly
        {
            public Manual150Proof p;
            public PortApp edw;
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
            public float nextPoll;
            public string lastRequestHash;
            public float lastObserved;

            internal void edy(string text)
            {
                p.notices.Add(Time.frameCount + "|" + text);
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            internal void edz(string evt)
            {
                p.combatEvents++;
                if (evt == "Start") p.hunts199++;
                eec("combat", evt);
            }

            internal void eea(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) { p.runtimeExceptions++; eec("exception", message); }
            }

            /// <summary>
            /// Writes the status file the external operator reads: the last request handled, the
            /// phase and whether the host is ready to be closed.
            /// </summary>
            internal void eeb(string phase, string message)
            {
                Manual150Status status = new Manual150Status { pid = p.pid, lastSequence = p.lastSequence, captureWritten = captures == null ? 0 : captures.Written, hunts199 = p.hunts199, journeySeconds199 = p.journeySeconds199, huntSeconds199 = p.huntSeconds199, session = p.session, phase = phase, requestFile = p.requestFile, message = message, readyForClose = p.readyForClose };
                File.WriteAllText(p.statusFile, JsonUtility.ToJson(status, true));
            }

            private void eec(string kind, string value)
            {
                p.observations.Add(new Manual150Observation { frame = Time.frameCount, kind = kind, value = value });
            }

            /// <summary>
            /// Parks the own App, Core and input once the manual work is over, and records that
            /// each of them is really off.
            /// </summary>
            internal void eee()
            {
                edw.game.enabled = false;
                edw.enabled = false;
                edw.isolatedPolicyInput = true;
                if (edw.desktopInput != null) edw.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                if (es != null) es.sendNavigationEvents = false;
                if (ray != null) ray.enabled = false;
                p.coreParkedAtReady = !edw.game.enabled;
                p.appParkedAtReady = !edw.enabled;
                p.inputParkedAtReady = edw.isolatedPolicyInput && (edw.desktopInput == null || !edw.desktopInput.enabled) && (module == null || !module.enabled) && (es == null || !es.sendNavigationEvents) && (ray == null || !ray.enabled);
            }

            /// <summary>
            /// Hashes each guarded normal file before (final false) or after (final true) the
            /// manual work; the final pass matches only when the first one did.
            /// </summary>
            internal void eef(bool final)
            {
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path);
                    string sha = null; string err = null; try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception x) { err = x.ToString(); }
                    bool matched = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, err);
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = err; guard.matched = guard.beforeMatched && matched; }
                    else { guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = err; guard.beforeMatched = matched; }
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    p.normalGuardsUnchanged = p.normalGuards.Count > 0 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            /// <summary>
            /// The profile and the four file-backed services must still be the host's own objects
            /// and point at the own GUID profile family.
            /// </summary>
            internal void eeg()
            {
                p.bindings.Clear();
                p.bindings.Add(new Manual150Binding { service = "Profile", path = ownerGame.ProfileSavePath, expectedPath = p.profile, boundProfile = ownerGame.ProfileSavePath, loaded = true, ownerMatches = edw.game == ownerGame, pathMatches = Manual150SamePath(ownerGame.ProfileSavePath, p.profile) });
                object[] services = { ownerJournal, ownerDig, ownerTrail, ownerLegacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int i = 0; i < services.Length; i++) { string actual = Manual150Field(services[i], "path") as string; p.bindings.Add(new Manual150Binding { service = names[i], path = actual, expectedPath = p.profile + suffixes[i], boundProfile = p.profile, loaded = !string.IsNullOrEmpty(actual), ownerMatches = Manual150Field(services[i], "game") == ownerGame, pathMatches = Manual150SamePath(actual, p.profile + suffixes[i]) }); }
                p.profilePathOwned = p.bindings[0].pathMatches && p.bindings[0].ownerMatches;
                p.servicePathsOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
                p.serviceObjectsStable = edw.game == ownerGame && edw.fieldJournal == ownerJournal && edw.excavation == ownerDig && edw.fieldTrail == ownerTrail && edw.legacyJourney == ownerLegacy && ownerGame.LegacyJourney == ownerLegacy;
            }

            /// <summary>
            /// Reads the capture batch counters under its own gate, so readbacks, workers and the
            /// queue come from one moment; drained means finished with all three at zero.
            /// </summary>
            internal void eeh()
            {
                if (captures == null) { p.capturesDrained = true; p.captureSucceeded = false; return; }
                lock (Manual150Field(captures, "gate"))
                {
                    p.captureReadbacks = (int)Manual150Field(captures, "readbacks");
                    p.captureWorkers = (int)Manual150Field(captures, "workers");
                    p.captureQueue = ((ICollection)Manual150Field(captures, "queue")).Count;
                }
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.captureSucceeded = captures.Succeeded;
                p.capturesDrained = captures.Finished && p.captureReadbacks == 0 && p.captureWorkers == 0 && p.captureQueue == 0;
            }

            /// <summary>
            /// A file of the output folder the run owns: the GUID profile family, the own display
            /// and language settings, the request/status pair and the captured frames.
            /// </summary>
            internal bool eek(string path)
            {
                string name = Path.GetFileName(path);
                return name.StartsWith(Path.GetFileName(p.profile), StringComparison.Ordinal) || name == "desktop-display119.json" || name == "desktop-language142.json" || path == p.requestFile || path == p.statusFile || p.frames.Any(f => f.file == name);
            }

            private bool eel()
            {
                PortState s = edw.game.State;
                return (edw.currentScreen == "skillTree" || edw.currentScreen == "welcome") && edw.overlay == null && !s.inCombat && !s.pendingCombatChoice && !s.autoCombat.active;
            }

            /// <summary>
            /// The manual session: the start conditions, then one observation per frame of what the
            /// human does, answering each new request of this session in sequence (capture or a
            /// quiet finish), then the own checkpoint and its disk/RAM comparison.
            /// </summary>
            internal IEnumerator eej()
            {
                p.earlyIsolation = edw.game.SavePathOverride == p.profile && Path.GetFullPath(p.profile).StartsWith(p.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                p.initialProfileMissing = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
                p.settingsIsolated = p.displayPath == Path.Combine(p.output, "desktop-display119.json") && p.languagePath == Path.Combine(p.output, "desktop-language142.json");
                p.inputActiveAtStart = edw.enabled && edw.game.enabled && !edw.isolatedPolicyInput && es != null && es.enabled && (module == null || module.enabled) && ray != null && ray.enabled;
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                eef(false);
                eeg();
                captures = new PortQaFrameCapture(p.output, 3, 30f);
                eeb("manual", "waiting for manual work; request file " + p.requestFile);
                while (!p.finishRequested)
                {
                    PortState s = edw.game.State;
                    float now = Time.realtimeSinceStartup;
                    if (!edw.game.enabled) p.coreEnabledDuringManual = false;
                    if (!edw.enabled) p.appEnabledDuringManual = false;
                    if (!ReferenceEquals(s, lastState)) { p.stateTransitions++; lastState = s; eec("state", edw.game.ProfileSavePath); }
                    if (!p.freshJourneyObserved && edw.game.IsJourney && edw.game.JourneyIntroPending)
                    {
                        p.freshJourneyObserved = true;
                        p.freshJourneyStateJson = JsonUtility.ToJson(s);
                        eec("freshJourney", s.playerLevel + "|" + s.coins);
                    }
                    if (p.freshJourneyObserved && !p.introAcknowledgedObserved && edw.game.IsJourney && !edw.game.JourneyIntroPending) { p.introAcknowledgedObserved = true; eec("introAcknowledged", s.journeyIntroVersion.ToString()); }
                    if (edw.inspectedNodeId != lastInspector)
                    {
                        lastInspector = edw.inspectedNodeId;
                        if (lastInspector != null) { p.inspectorObserved = true; eec("inspector", lastInspector); }
                    }
                    if (PortLocalization142.Language != lastLanguage) { lastLanguage = PortLocalization142.Language; p.languageChangeObserved = true; eec("language", lastLanguage); }
                    if (edw.game.IsJourney) p.journeySeconds199 += now - lastObserved;
                    if (s.inCombat) p.huntSeconds199 += now - lastObserved;
                    lastObserved = now;
                    if (now >= nextPoll)
                    {
                        nextPoll = now + 0.25f;
                        string text = File.Exists(p.requestFile) ? File.ReadAllText(p.requestFile) : null;
                        string hash = text == null ? null : ProgressionSha256(p.requestFile);
                        if (text != null && hash != lastRequestHash)
                        {
                            lastRequestHash = hash;
                            p.requests.Add(text);
                            Manual150Request request = null;
                            try { request = JsonUtility.FromJson<Manual150Request>(text); } catch (ArgumentException) { }
                            // Only the next request of this very session is answered; a stale,
                            // repeated or foreign file is left unanswered.
                            if (request == null || request.version != 150 || request.session != p.session || request.sequence != p.lastSequence + 1)
                                eeb("manual", "request ignored: not the next request of this session");
                            else
                            {
                                p.lastSequence = request.sequence;
                                if (request.action == "capture" && p.frames.Count < 3)
                                {
                                    Canvas.ForceUpdateCanvases();
                                    yield return new WaitForEndOfFrame();
                                    string label = new string((request.label ?? "frame").Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
                                    Manual150Frame frame = new Manual150Frame { sequence = request.sequence, frame = Time.frameCount, width = Screen.width, height = Screen.height, sword = edw.game.Level("sword"), file = "150-" + (p.frames.Count + 1).ToString("00") + "-" + label + ".png", label = request.label, screen = edw.currentScreen, modal = edw.modalId, language = PortLocalization142.Language, inspectedNode = edw.inspectedNodeId, stateJson = JsonUtility.ToJson(edw.game.State) };
                                    RectTransform root = edw.overlay != null ? edw.overlay : edw.screenRoot;
                                    foreach (Text t in root.GetComponentsInChildren<Text>(false))
                                    {
                                        Vector3[] corners = new Vector3[4];
                                        t.rectTransform.GetWorldCorners(corners);
                                        PortLocalizedText142 localized = t as PortLocalizedText142;
                                        frame.labels.Add(new Manual154Label { name = t.name, source = localized != null ? localized.Source142 : t.text, rendered = t.text, font = t.font != null ? t.font.name : null, rectX = t.rectTransform.rect.x, rectY = t.rectTransform.rect.y, width = t.rectTransform.rect.width, height = t.rectTransform.rect.height, fontPixels = t.fontSize * edw.canvas.scaleFactor, corners = corners });
                                    }
                                    RequireLanguageManual150(captures.Capture(Path.Combine(p.output, frame.file)), "native capture " + frame.file + ": " + captures.Error);
                                    p.frames.Add(frame);
                                    eeb("manual", "captured " + frame.file);
                                }
                                else if (request.action == "finish" && eel())
                                {
                                    p.finishRequested = true;
                                    p.quietAtFinish = true;
                                    eeb("finishing", "quiet finish accepted");
                                }
                                else eeb("manual", "request refused: " + request.action);
                            }
                        }
                    }
                    yield return null;
                }
                p.quietAtFinish = eel();
                p.checkpointSaved = ownerLegacy.TryCommitPendingVictory() && ownerJournal.TrySave() && edw.game.TrySave();
                p.currentProfileDiskMatches = File.Exists(p.profile) && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile))) == JsonUtility.ToJson(edw.game.State);
                eec("checkpoint", p.checkpointSaved + "|" + p.currentProfileDiskMatches);
            }
        }
    }
}
