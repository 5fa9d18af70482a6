// Part of the stand-in for Unity's UI package, not Unity: raycasts a screen point against the graphics of one canvas.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        private Canvas m_Canvas;

        public bool ignoreReversedGraphics { get; set; } = true;

        /// <summary>
        /// Never read by Raycast here, so no setting blocks a hit; in Unity, TwoD, ThreeD or All
        /// cast physics rays and drop graphics behind the nearest collider.
        /// </summary>
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;

        private Canvas canvas
        {
            get
            {
                if (m_Canvas == null) m_Canvas = GetComponent<Canvas>();
                return m_Canvas;
            }
        }

        public override int sortOrderPriority
        {
            get { return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority; }
        }

        public override int renderOrderPriority
        {
            get { return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : base.renderOrderPriority; }
        }

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                // A world-space canvas without a camera gives null here; Unity falls back to
                // Camera.main.
                return c.worldCamera;
            }
        }

        // Every drawn graphic of this canvas (not of a nested canvas) in draw order, each with its depth: the index in
        // depth-first hierarchy order across the whole root canvas.
        private void CollectGraphics(Transform node, Canvas own, List<KeyValuePair<Graphic, int>> results, ref int depth)
        {
            if (!node.gameObject.activeInHierarchy) return;
            Graphic g = node.GetComponent<Graphic>();
            if (g != null && g.IsActive()) g.UpdateClipping();
            if (g != null && g.IsActive() && !g.canvasRenderer.cull)
            {
                if (g.canvas == own) results.Add(new KeyValuePair<Graphic, int>(g, depth));
                depth++;
            }
            for (int i = 0; i < node.childCount; i++) CollectGraphics(node.GetChild(i), own, results, ref depth);
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Camera currentEventCamera = eventCamera;
            Vector2 eventPosition = eventData.position;
            // Points off the screen hit nothing.
            if (eventPosition.x < 0f || eventPosition.x > Screen.width || eventPosition.y < 0f || eventPosition.y > Screen.height) return;

            List<KeyValuePair<Graphic, int>> graphics = new List<KeyValuePair<Graphic, int>>();
            int depth = 0;
            CollectGraphics(c.rootCanvas.transform, c, graphics, ref depth);

            List<KeyValuePair<Graphic, int>> hits = new List<KeyValuePair<Graphic, int>>();
            foreach (KeyValuePair<Graphic, int> entry in graphics)
            {
                Graphic graphic = entry.Key;
                if (!graphic.raycastTarget) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventPosition, currentEventCamera)) continue;
                if (graphic.Raycast(eventPosition, currentEventCamera)) hits.Add(entry);
            }
            // Topmost (drawn last) first.
            hits.Sort((a, b) => b.Value.CompareTo(a.Value));

            foreach (KeyValuePair<Graphic, int> hit in hits)
            {
                GameObject go = hit.Key.gameObject;
                bool appendGraphic = true;
                if (ignoreReversedGraphics)
                {
                    // Checked against world forward even when a camera is set; Unity, with a
                    // camera, compares the graphic's forward with its offset from the camera.
                    Vector3 forward = go.transform.rotation * Vector3.forward;
                    appendGraphic = Vector3.Dot(Vector3.forward, forward) > 0;
                }
                if (!appendGraphic) continue;
                RaycastResult castResult = new RaycastResult
                {
                    gameObject = go,
                    module = this,
                    distance = 0f,
                    screenPosition = eventPosition,
                    worldPosition = go.transform.position,
                    worldNormal = -(go.transform.rotation * Vector3.forward),
                    index = resultAppendList.Count,
                    depth = hit.Value,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder
                };
                resultAppendList.Add(castResult);
            }
        }
    }
}
