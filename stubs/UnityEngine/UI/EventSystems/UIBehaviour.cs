// Part of the stand-in for Unity's UI package (UnityEngine.EventSystems), not Unity.
namespace UnityEngine.EventSystems
{
    // Base of every UI component; the frame loop calls these messages by name.
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }

        protected virtual void Awake() { }

        protected virtual void OnEnable() { }

        protected virtual void OnDisable() { }

        protected virtual void OnDestroy() { }

        public virtual bool IsActive() { return isActiveAndEnabled; }
    }
}
