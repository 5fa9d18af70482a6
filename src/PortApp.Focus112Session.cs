// The data half of Focus112Session (PortApp.Focus112.cs): its fields, event handlers and the
// Press/SettleFrame/Capture helpers that Run() drives the UI with; settle, capture and the access
// check are the ones of its twin Focus112Twin.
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
        private sealed partial class Focus112Session
        {
            /// <summary>
            /// The proof record that every handler, guard check and click below writes into.
            /// </summary>
            public Focus112Proof p;
            public PortApp app;
            public string output;
            /// <summary>
            /// A realtimeSinceStartup baseline; the wall times in notices, events and results are
            /// seconds since this value.
            /// </summary>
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
            /// Set by OnCombat on both BossVictory and Death, so if both happen, the later event's
            /// frame is the one kept.
            /// </summary>
            public int resultFrame;
            public PortLegacyJourneySave initialChronicle;
            public Focus112Build currentBuild;
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortAlly, PortProjectile> allyShot;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;

            /// <summary>
            /// Each notice is stored with its frame and wall time. Only a message that starts with
            /// "Save failed: " under an ordinal, case-sensitive match counts as a save failure,
            /// which CheckGuards requires to stay at zero; a null message is still stored but never
            /// counted.
            /// </summary>
            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add("frame=" + Time.frameCount + " wall=" + (Time.realtimeSinceStartup - started) + " " + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Rows read frame|wall|event; for example, a BossVictory at frame 900 adds one victory
            /// and moves resultFrame to 900.
            /// </summary>
            internal void OnCombat(string evt)
            {
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + evt);
                if (evt == "ChronicleSkill") p.acceptedSkills++;
                if (evt == "BossVictory") { p.victories++; resultFrame = Time.frameCount; p.resultWall = Time.realtimeSinceStartup - started; }
                if (evt == "Death") { p.deaths++; resultFrame = Time.frameCount; p.resultWall = Time.realtimeSinceStartup - started; }
            }

            /// <summary>
            /// Ally shots count only while a build is current, so shots fired between builds are
            /// not added to any build.
            /// </summary>
            internal void OnAllyShot(PortAlly ally, PortProjectile projectile)
            {
                if (currentBuild == null || projectile == null) return;
                currentBuild.allyShots++;
                currentBuild.allyDamages.Add(projectile.damage);
            }

            /// <summary>
            /// Non-boss enemies are ignored; killed false counts a boss spawn and true counts a
            /// boss kill, and both add a NativeBoss row with the boss's health.
            /// </summary>
            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy == null || !enemy.isBoss) return;
                if (killed) p.bossKills++; else p.bossSpawns++;
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|NativeBoss" + (killed ? "Killed" : "Spawn") + "|" + enemy.name + "|hp=" + enemy.health + "/" + enemy.maxHealth);
            }

            /// <summary>
            /// Only LogType.Exception is counted; errors, warnings and asserts pass through.
            /// </summary>
            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception: " + message + " " + stack); }
            }

            internal bool AccessMatches(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                return Twin().MatchesPreviousAccess(entry);
            }

            /// <summary>
            /// Focus112Twin (PortApp.Focus112TwinAccess.cs/PortApp.Bestiary96Steps.cs) holds the same access check, settle and capture
            /// steps over the same session values.
            /// </summary>
            private Focus112Twin Twin()
            {
                // Each call builds a new twin from the session's current values, so a session
                // field changed later reaches the twin on the next call.
                return new Focus112Twin { app = app, p = p, fixture = fixture, captures = captures, started = started, output = output };
            }

            /// <summary>
            /// The ordinary saves archived at the start must still hash as recorded, and no save
            /// failure or runtime exception may have been seen.
            /// </summary>
            private void CheckGuards()
            {
                // The set of normal saves must be the same size as when it was recorded. Each
                // guarded path must still be listed, and both the live file and its archive copy
                // must hash to the recorded value, so a save the run rewrote fails here.
                List<string> now = Campaign107NormalSavePaths();
                Focus112Require(now.Count == p.guardedSaves.Count && p.guardedSaves.All(f => now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256), "protected normal saves unchanged");
                Focus112Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.lastNotice);
            }

            /// <summary>
            /// Name and hash of every file of the isolated profile family, in ordinal order.
            /// </summary>
            private string SnapshotGuardedFiles()
            {
                // The pattern is the profile file name followed by *, so sidecars such as the
                // .journal.json file are included; the ordinal sort keeps the string stable, so
                // two snapshots can be compared by plain equality.
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy(path => path, StringComparer.Ordinal).Select(path => Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }

            private string TrailSnapshot()
            {
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }

            private bool JournalReady()
            {
                // All six conditions must hold at once, including no unsaved observations.
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }

            private IEnumerator SettleFrame()
            {
                return new Focus112Twin.Focus112SettleRoutine(0) { session = Twin() };
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast. A press outside combat must leave the profile family bytes as
            /// they were.
            /// </summary>
            private void Press(string name)
            {
                Canvas.ForceUpdateCanvases();
                // GetComponentsInChildren(false) skips inactive buttons, and the first match in
                // hierarchy order wins, found by object name or by the text of its first child
                // Text.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                Focus112Require(button != null, "button present and interactable: " + name);
                // Combat is read before the click because the press itself may start or end it.
                bool combatBefore = fixture.State.inCombat || fixture.State.pendingCombatChoice;
                string before = SnapshotGuardedFiles();
                RectTransform rect = (RectTransform)button.transform;
                // A null camera maps the world point straight to screen space, as for an overlay
                // canvas.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // The click goes only to the first raycast hit's handler hierarchy; with no hit,
                // handled stays null and the press counts as unmatched.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                Focus112Click click = new Focus112Click { name = name, firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>", handler = handled != null ? handled.name : "<none>", beforeFamily = before, afterFamily = SnapshotGuardedFiles(), frame = Time.frameCount, x = point.x, y = point.y, matched = handled == button.gameObject };
                // A press is treated as navigation only if there was no combat or pending combat
                // choice both before and after it; those are the only presses held to the
                // unchanged-bytes rule.
                click.navigation = !combatBefore && !fixture.State.inCombat && !fixture.State.pendingCombatChoice;
                // navigationReadOnly is only ever cleared here, so one changing navigation press
                // clears it for the rest of the run.
                if (click.navigation && click.beforeFamily != click.afterFamily) p.navigationReadOnly = false;
                p.clicks.Add(click);
                // The click is recorded before this check, so a misrouted press still leaves its
                // row in p.clicks.
                Focus112Require(click.matched, "first raycast reaches " + name + "; first=" + click.firstHit + " handler=" + click.handler);
            }

            private IEnumerator Capture(string file)
            {
                return new Focus112Twin.Focus112CaptureRoutine(0) { session = Twin(), file = file };
            }
        }
    }
}
