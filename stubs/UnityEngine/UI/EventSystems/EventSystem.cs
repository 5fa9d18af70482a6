// Part of the stand-in for Unity's UI package (UnityEngine.EventSystems), not Unity: selection and raycasting over the raycasters.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;
        private BaseInputModule m_CurrentInputModule;
        private readonly List<BaseInputModule> m_SystemInputModules = new List<BaseInputModule>();

        public static EventSystem current
        {
            get { return m_EventSystems.Count > 0 ? m_EventSystems[0] : null; }
            set
            {
                // An event system that is not registered is ignored silently here, while Unity
                // logs an error.
                int index = m_EventSystems.IndexOf(value);
                if (index < 0) return;
                m_EventSystems.RemoveAt(index);
                m_EventSystems.Insert(0, value);
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public GameObject firstSelectedGameObject { get; set; }

        public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }

        public BaseInputModule currentInputModule { get { return m_CurrentInputModule; } }

        public bool alreadySelecting { get { return m_SelectionGuard; } }

        public bool isFocused { get { return Application.isFocused; } }

        public void UpdateModules()
        {
            m_SystemInputModules.Clear();
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
                if (module != null && module.IsActive()) m_SystemInputModules.Add(module);
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            if (selected == m_CurrentSelected)
            {
                m_SelectionGuard = false;
                return;
            }
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
            m_CurrentSelected = selected;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            m_SelectionGuard = false;
        }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }

        // Topmost first: raycaster priority, then canvas sorting order, then draw depth, then distance, then the order found.
        private static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.module != rhs.module)
            {
                Camera lhsCamera = lhs.module.eventCamera, rhsCamera = rhs.module.eventCamera;
                if (lhsCamera != null && rhsCamera != null && lhsCamera.depth != rhsCamera.depth)
                {
                    if (lhsCamera.depth < rhsCamera.depth) return 1;
                    if (lhsCamera.depth == rhsCamera.depth) return 0;
                    return -1;
                }
                if (lhs.module.sortOrderPriority != rhs.module.sortOrderPriority) return rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (lhs.module.renderOrderPriority != rhs.module.renderOrderPriority) return rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
            }
            // This stub compares sorting layers by their raw ids, while Unity first turns each id
            // into that layer's place in the sorting-layer order.
            if (lhs.sortingLayer != rhs.sortingLayer) return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module.rootRaycaster == rhs.module.rootRaycaster) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<BaseRaycaster> modules = RaycasterManager.GetRaycasters();
            for (int i = 0; i < modules.Count; i++)
            {
                BaseRaycaster module = modules[i];
                if (module == null || !module.IsActive()) continue;
                module.Raycast(eventData, raycastResults);
            }
            // A stable sort, so equal results keep the order they were found in.
            List<KeyValuePair<int, RaycastResult>> keyed = new List<KeyValuePair<int, RaycastResult>>();
            for (int i = 0; i < raycastResults.Count; i++) keyed.Add(new KeyValuePair<int, RaycastResult>(i, raycastResults[i]));
            // Unity sorts the list in place with List.Sort, which is unstable, so ties there can
            // come out in any order.
            keyed.Sort((a, b) => { int c = RaycastComparer(a.Value, b.Value); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            raycastResults.Clear();
            foreach (KeyValuePair<int, RaycastResult> pair in keyed) raycastResults.Add(pair.Value);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.DeactivateModule();
                m_CurrentInputModule = null;
            }
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        private void TickModules()
        {
            for (int i = 0; i < m_SystemInputModules.Count; i++)
                if (m_SystemInputModules[i] != null) m_SystemInputModules[i].UpdateModule();
        }

        protected virtual void Update()
        {
            if (current != this) return;
            UpdateModules();
            TickModules();
            bool changedModule = false;
            for (int i = 0; i < m_SystemInputModules.Count; i++)
            {
                BaseInputModule module = m_SystemInputModules[i];
                if (module.IsModuleSupported() && module.ShouldActivateModule())
                {
                    if (m_CurrentInputModule != module) { ChangeEventModule(module); changedModule = true; }
                    break;
                }
            }
            if (m_CurrentInputModule == null)
            {
                for (int i = 0; i < m_SystemInputModules.Count; i++)
                {
                    BaseInputModule module = m_SystemInputModules[i];
                    if (module.IsModuleSupported()) { ChangeEventModule(module); changedModule = true; break; }
                }
            }
            if (!changedModule && m_CurrentInputModule != null) m_CurrentInputModule.Process();
        }

        private void ChangeEventModule(BaseInputModule module)
        {
            if (m_CurrentInputModule == module) return;
            if (m_CurrentInputModule != null) m_CurrentInputModule.DeactivateModule();
            if (module != null) module.ActivateModule();
            m_CurrentInputModule = module;
        }
    }
}
