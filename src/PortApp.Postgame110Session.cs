// The data half of Postgame110Session, the Postgame110 session (PortApp.Postgame110.cs): its fields, native event
// handlers, the Settle/CaptureFrame/Press settle, capture and press helpers RunPostgame110 drives the UI with,
// and its family-suffix closure Postgame110FamilyScope.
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
        private sealed partial class Postgame110Session
        {
            public Post110Proof p;
            public PortApp app;
            public string output;
            public float started;
            public PortGame original;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture captures;
            public bool bound;
            /// <summary>
            /// Holds the Time.frameCount of the latest BossVictory or Death combat event, so a
            /// later result overwrites an earlier one.
            /// </summary>
            public int resultFrame;
            public PortLegacyJourneySave initialChronicle;
            /// <summary>
            /// These delegate fields match the signatures of OnNotice, OnCombat, OnCreature and
            /// OnLog, in that order.
            /// </summary>
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;

            /// <summary>
            /// Stores the message as lastNotice, which RequireHealthy puts in its failure text, and
            /// appends a row stamped with the frame and the seconds since started. A null message
            /// is still recorded but skips the save-failure test. The prefix test is ordinal and
            /// case-sensitive, so "Save failed: disk" counts but "save failed: disk" does not.
            /// </summary>
            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add("frame=" + Time.frameCount + " wall=" + (Time.realtimeSinceStartup - started) + " " + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            internal void OnCombat(string evt)
            {
                // Rows are pipe-separated as frame|seconds|event, and each counter below needs an
                // exact event string.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + evt);
                if (evt == "ChronicleSkill") p.acceptedSkills++;
                if (evt == "BossVictory") { p.victories++; resultFrame = Time.frameCount; }
                if (evt == "Death") { p.deaths++; resultFrame = Time.frameCount; }
            }

            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                // Null and non-boss enemies are dropped without a row, so only boss spawns and
                // kills are counted.
                if (enemy == null || !enemy.isBoss) return;
                // A false killed flag is counted as a spawn.
                if (killed) p.bossKills++; else p.bossSpawns++;
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|NativeBoss" + (killed ? "Killed" : "Spawn") + "|" + enemy.name + "|hp=" + enemy.health + "/" + enemy.maxHealth);
            }

            internal void OnLog(string message, string stack, LogType type)
            {
                // Only exceptions are counted, so errors, warnings and asserts do not affect the
                // native health check.
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception: " + message + " " + stack); }
            }

            internal bool AccessMatches(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool previous;
                // A feature missing from previousAccess81 counts as a mismatch even when the
                // entry's value is false.
                return app.previousAccess81.TryGetValue(entry.Key, out previous) && previous == entry.Value;
            }

            /// <summary>
            /// The ordinary saves archived at the start must still hash as recorded, and no save
            /// failure or runtime exception may have been seen.
            /// </summary>
            private void RequireHealthy()
            {
                // The wall time is refreshed first, so the proof carries the elapsed time up to
                // this check.
                p.wallSeconds = Time.realtimeSinceStartup - started;
                List<string> now = Campaign107NormalSavePaths();
                // The counts must be equal, every guarded path must still be listed, and both the
                // live file and its archive copy must hash to the recorded sha256.
                Post110Require(now.Count == p.guardedSaves.Count && p.guardedSaves.All(f => now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256), "protected normal saves unchanged");
                Post110Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.lastNotice);
            }

            private IEnumerator Settle()
            {
                // Waits one frame and then for the end of that frame, then rebuilds canvas layout
                // so that later raycasts and captures see the current positions.
                yield return null;
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                p.wallSeconds = Time.realtimeSinceStartup - started;
            }

            /// <summary>
            /// Records one frame row and queues its native capture.
            /// </summary>
            private IEnumerator CaptureFrame(string file)
            {
                // Layout is rebuilt before waiting. The row is filled after the end of the frame,
                // so its state values belong to the frame being captured.
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                p.wallSeconds = Time.realtimeSinceStartup - started;
                PortState s = fixture.State;
                p.frames.Add(new Post110Frame { file = file, screen = app.currentScreen, modal = app.modalId, mode = fixture.ChronicleMode, frame = Time.frameCount, stage = s.currentStageLevel, kills = s.combatKills, wall = Time.realtimeSinceStartup - started, combatSeconds = s.combatTimer, health = s.currentHealth, apex = fixture.ApexCharge, combat = s.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled });
                // The capture is written under output with the given file name, and captures.Error
                // is used in the failure text.
                Post110Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }

            string FamilySnapshot()
            {
                // Lists the files in output whose names begin with the profile's file name and
                // sorts them ordinally for a stable order. Each appears as name:hash, joined by |.
                // For a profile of a/save.json, the pattern save.json* also matches save.json.bak,
                // so two snapshots are equal only when the same files hold the same bytes.
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy(path => path, StringComparer.Ordinal).Select(path => Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast. A press outside combat must leave the profile family bytes as
            /// they were.
            /// </summary>
            private void Press(string name)
            {
                Canvas.ForceUpdateCanvases();
                // Inactive children are skipped. A button matches on its GameObject name or its
                // child Text label, and the first match in hierarchy order wins.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                Post110Require(button != null, "button present and interactable: " + name);
                // The combat state is taken before the click because the click itself may start or
                // end combat.
                bool combatBefore = fixture.State.inCombat || fixture.State.pendingCombatChoice;
                string before = FamilySnapshot();
                RectTransform rect = (RectTransform)button.transform;
                // A null camera gives screen-space overlay mapping, which turns the rect centre
                // into screen pixels.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // Only the topmost hit receives the click, and ExecuteHierarchy passes it up to
                // the first ancestor that handles pointer clicks.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                // A press matches only if the handler is the found button itself, so a panel that
                // catches the raycast first makes it fail.
                Post110Click click = new Post110Click { name = name, firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>", handler = handled != null ? handled.name : "<none>", beforeFamily = before, afterFamily = FamilySnapshot(), frame = Time.frameCount, x = point.x, y = point.y, matched = handled == button.gameObject };
                click.navigation = !combatBefore && !fixture.State.inCombat && !fixture.State.pendingCombatChoice;
                // Nothing here sets navigationReadOnly back to true, so one changed family during
                // navigation marks the whole run.
                if (click.navigation && click.beforeFamily != click.afterFamily) p.navigationReadOnly = false;
                // The click is stored before the requirement below, so failed presses also appear
                // in clicks.
                p.clicks.Add(click);
                Post110Require(click.matched, "first raycast reaches " + name + "; first=" + click.firstHit + " handler=" + click.handler);
            }

            private string TrailSnapshot()
            {
                // Joins four trail flags into one string so that trail state can be compared as a
                // whole.
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }

            private bool JournalReady()
            {
                // All six journal conditions must hold, including no unsaved observations.
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }
        }

        private sealed class Postgame110FamilyScope
        {
            public string[] family; public Postgame110Session session;
            /// <summary>
            /// The suffix is appended to sourceProfile and must equal an element of family exactly.
            /// For example, a sourceProfile of p with the suffix .bak needs p.bak in the array.
            /// </summary>
            internal bool IncludesSuffix(string s) => family.Contains(session.p.sourceProfile + s);
        }
    }
}
