/*
 * Turns off keyboard and controller navigation on the current EventSystem while held, then
 * restores the earlier setting once. The restore runs when Release is called, or when the
 * component is disabled or destroyed, whichever comes first.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed class PortGuideInputLease81 : MonoBehaviour
    {
        EventSystem owner; bool previous, released;
        /// <summary>
        /// When there is no current EventSystem, nothing is changed, and a later Release has
        /// nothing to restore.
        /// </summary>
        public void Acquire() { released = false; owner = EventSystem.current; if (!owner) return; previous = owner.sendNavigationEvents; owner.sendNavigationEvents = false; }
        /// <summary>
        /// The released flag keeps OnDisable followed by OnDestroy from restoring the setting
        /// twice.
        /// </summary>
        public void Release() { if (released) return; released = true; if (owner) owner.sendNavigationEvents = previous; }
        void OnDisable() => Release(); void OnDestroy() => Release();
    }
}
