/*
 * Forwards right clicks on a tile to a callback, passing the tile's index; other buttons are
 * ignored.
 */
using System;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    /// <summary>Right-click tile input that cannot swallow ordinary left clicks.</summary>
    public sealed class PortDigTileInput : UnityEngine.MonoBehaviour, IPointerClickHandler
    {
        public int index;
        public Action<int> rightClick;
        public void OnPointerClick(PointerEventData eventData)
        {
            // A null callback makes right clicks do nothing.
            if (eventData.button == PointerEventData.InputButton.Right) rightClick?.Invoke(index);
        }
    }
}
