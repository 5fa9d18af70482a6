// The data half of Mouse137RenderSteps (PortApp.Mouse137Steps.cs): the fields its Mouse137 steps read and the egg/Settle/FamilySnapshot/
// Press/PressThenWait stamp, settle, snapshot and press helpers they call.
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
        partial class Mouse137RenderSteps
        {
            /// <summary>
            /// These fields are filled by Mouse137Harness.Render from the harness's own fields at
            /// the moment of the call.
            /// </summary>
            public Mouse137Proof p;
            public PortApp app;
            public PortGame fixture;
            public Mouse137Hunt activeHunt;
            public PortQaFrameCapture captures;
            public string output;
            public EventSystem es;
            public float started;

            /// <summary>
            /// Stamps the elapsed realtime since started into p.wallSeconds.
            /// </summary>
            void egg() { p.wallSeconds = Time.realtimeSinceStartup - started; }

            /// <summary>
            /// Same settle as the harness: one frame, the end of that frame, a forced canvas
            /// rebuild, then the elapsed stamp.
            /// </summary>
            IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                egg();
            }

            /// <summary>
            /// Name and hash of every file of the profile family, in ordinal order.
            /// </summary>
            string FamilySnapshot()
            {
                // Takes every file in output whose name starts with the profile's file name, sorts
                // the paths ordinally so the order never depends on the file system, and joins
                // "name:sha256" with pipes; a changed, added or removed family file changes the
                // string.
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy(path => path, StringComparer.Ordinal).Select(path => Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }

            /// <summary>
            /// Presses the active interactable button with this name or label, under the named
            /// parent when one is given, through the first EventSystem raycast.
            /// </summary>
            void Press(string name, string parent)
            {
                p.operation = "press:" + name;
                Canvas.ForceUpdateCanvases();
                // GetComponentsInParent includes the button's own transform and inactive
                // ancestors, so with a parent given, a button whose own name equals parent also
                // passes; with parent null any matching button is taken.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name) && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                Mouse137Require(button != null, "button present and interactable: " + name);
                RectTransform rect = (RectTransform)button.transform;
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PortState s = fixture.State;
                Mouse137Pointer pointer = new Mouse137Pointer { action = name, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, beforeClicks = s.movementClicks, core = s.combatTimer, x = point.x, y = point.y };
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                pointer.handler = handled != null ? handled.name : "<none>";
                pointer.afterClicks = s.movementClicks;
                // The click counts only when the handling object is the button itself, not an
                // overlay on top or a parent handler.
                pointer.matched = pointer.accepted = handled == button.gameObject;
                p.pointers.Add(pointer);
                Mouse137Require(pointer.matched, "first raycast reaches " + name + "; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            /// <summary>
            /// Waits a single frame after the press, without the end-of-frame wait or canvas
            /// rebuild that Settle adds.
            /// </summary>
            IEnumerator PressThenWait(string name, string parent)
            {
                Press(name, parent);
                yield return null;
            }
        }
    }
}
