// The helpers that Tutorial132Practice and FinalFrame132 (PortApp.TutorialPractice132Run.cs), the practice body of the
// closure Tutorial132Session, call: settling a frame, pressing buttons and clicking targets through the first
// EventSystem raycast, and the five-service snapshots compared before and after the reload.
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
        private sealed partial class Tutorial132Session
        {
            /// <summary>
            /// One frame for the UI to settle, with the canvas rebuilt and the run still healthy.
            /// </summary>
            IEnumerator NextFrame132()
            {
                yield return null;
                Canvas.ForceUpdateCanvases();
                CheckHealth132();
            }

            /// <summary>
            /// Stamps the wall time and stops the run on the first save failure or exception.
            /// </summary>
            void CheckHealth132()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
                Tutorial132Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.lastNotice);
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first raycast at
            /// its centre.
            /// </summary>
            void PressButton(string name)
            {
                Canvas.ForceUpdateCanvases();
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => (b.name == name || b.GetComponentInChildren<Text>()?.text == name) && b.IsInteractable());
                Tutorial132Require(button != null, "button present and interactable: " + name);
                var rect = (RectTransform)button.transform;
                ClickAt132(RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)), button.gameObject, name);
            }

            /// <summary>
            /// Sends one left click at a screen point through the EventSystem; the first raycast
            /// hit must resolve to the intended target. A click on the combat canvas first records
            /// where the hero stood, its movement charges and the combat time, which the movement check
            /// compares against afterwards.
            /// </summary>
            void ClickAt132(Vector2 screen, GameObject target, string action)
            {
                Canvas.ForceUpdateCanvases();
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
                var hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                PortState st = fixture.State;
                if (st.inCombat && target == app.combatView.gameObject) { p.startX = st.player.x; p.startY = st.player.y; p.startMoves = st.movementClicks; p.firstCombatSeconds = st.combatTimer; }
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                var pointer = new Tutorial132Pointer { action = action, target = target != null ? target.name : "<none>", first = hits.Count > 0 ? hits[0].gameObject.name : "<none>",
                    handler = handled != null ? handled.name : "<none>", x = screen.x, y = screen.y, hits = hits.Count, frame = Time.frameCount, matched = handled == target };
                p.pointers.Add(pointer);
                p.pointerActions++;
                Tutorial132Require(pointer.matched, "first raycast reaches " + action + "; first=" + pointer.first + " handler=" + pointer.handler);
            }

            string FamilyHash132()
            {
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy(path => path, StringComparer.Ordinal)
                    .Select(path => Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }

            bool JournalReady132()
            {
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                    && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }

            string ChronicleHash132()
            {
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|"
                    + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            string JournalHash132() => JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });

            string JournalFileHash132() => File.Exists(p.profile + ".journal.json") ? ProgressionSha256(p.profile + ".journal.json") : "<missing>";

            string TrailHash132() => trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
        }
    }
}
