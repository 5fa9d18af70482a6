/*
 * Forwards left-button drag events on this UI object to the view's DragRoof, passing the pointer's
 * screen position and a flag that is true only when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed class PortSavannaRoofDrag : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Must be assigned before any drag arrives, because the handlers call it without a null
        /// check.
        /// </summary>
        public PortSavannaRestView view;

        /// <summary>
        /// Right and middle button drags are ignored, so they never reach the view.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) view.DragRoof(e.position,false); }
        public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) view.DragRoof(e.position,false); }
        public void OnEndDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) view.DragRoof(e.position,true); }
    }
}
