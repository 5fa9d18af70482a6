// Part of the stand-in for Unity's UI package, not Unity: base of every drawable UI element. Nothing is drawn; a
// graphic's mesh and material are rebuilt on demand (Canvas.ForceUpdateCanvases) into a VertexHelper.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;
        private static readonly List<Graphic> s_Dirty = new List<Graphic>();
        private static readonly HashSet<Graphic> s_Active = new HashSet<Graphic>();

        protected Material m_Material;
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;
        private RectTransform m_RectTransform;
        private CanvasRenderer m_CanvasRenderer;
        private bool m_VertsDirty;
        private bool m_MaterialDirty;
        private bool m_InDirtyList;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                {
                    // Unity takes this from Canvas.GetDefaultCanvasMaterial, while this stub
                    // builds a material from a shader looked up by name.
                    s_DefaultUI = new Material(Shader.Find("UI/Default"));
                    s_DefaultUI.name = "Default UI Material";
                }
                return s_DefaultUI;
            }
        }

        public virtual Material defaultMaterial { get { return defaultGraphicMaterial; } }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        // The material after every active IMaterialModifier on this object.
        public virtual Material materialForRendering
        {
            get
            {
                Material current = material;
                foreach (Component component in GetComponents<Component>())
                {
                    IMaterialModifier modifier = component as IMaterialModifier;
                    if (modifier == null) continue;
                    Behaviour behaviour = component as Behaviour;
                    // This stub skips disabled modifiers, while Unity passes the material through
                    // every IMaterialModifier on the object and leaves the enabled check to each
                    // modifier.
                    if (behaviour != null && !behaviour.isActiveAndEnabled) continue;
                    current = modifier.GetModifiedMaterial(current);
                }
                return current;
            }
        }

        public virtual Texture mainTexture { get { return Texture2D.whiteTexture; } }

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null) m_RectTransform = transform as RectTransform;
                return m_RectTransform;
            }
        }

        // The nearest enabled Canvas on this object or above it.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        // Draw order within the root canvas: the index in depth-first hierarchy order among the drawn graphics, -1 when not drawn.
        public int depth
        {
            // Unity reads this from the canvas renderer's absoluteDepth, which batching sets. This
            // stub walks the root canvas on every read, and that walk also refreshes each visited
            // graphic's clipping and cull flag.
            get
            {
                Canvas c = canvas;
                if (c == null || !IsActive() || canvasRenderer.cull) return -1;
                int index = 0;
                return DrawOrder(c.rootCanvas.transform, this, ref index) ? index : -1;
            }
        }

        private static bool DrawOrder(Transform node, Graphic target, ref int index)
        {
            if (!node.gameObject.activeInHierarchy) return false;
            Graphic g = node.GetComponent<Graphic>();
            if (g != null && g.IsActive())
            {
                g.UpdateClipping();
                if (g.canvasRenderer.cull) g = null;
            }
            if (g != null)
            {
                if (g == target) return true;
                index++;
            }
            for (int i = 0; i < node.childCount; i++)
                if (DrawOrder(node.GetChild(i), target, ref index)) return true;
            return false;
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// This is empty in the stub, while Unity marks the rect transform for a layout rebuild and
        /// raises the layout-dirty callback.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            RegisterDirty();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            RegisterDirty();
        }

        private void RegisterDirty()
        {
            if (m_InDirtyList) return;
            m_InDirtyList = true;
            s_Dirty.Add(this);
        }

        // The canvas update: dirty graphics rebuild their mesh and material, then every active graphic takes its clipping.
        internal static void UpdateCanvases()
        {
            Graphic[] dirty = s_Dirty.ToArray();
            s_Dirty.Clear();
            foreach (Graphic g in dirty)
            {
                if (ReferenceEquals(g, null) || !g.m_InDirtyList) continue;
                g.m_InDirtyList = false;
                if (g == null || !g.IsActive()) continue;
                try { g.Rebuild(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            foreach (Graphic g in new List<Graphic>(s_Active))
                if (g != null && g.IsActive()) g.UpdateClipping();
        }

        private void Rebuild()
        {
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
        }

        protected virtual void UpdateGeometry()
        {
            // This stub builds the mesh and then disposes of it, while Unity fills a mesh from the
            // helper and hands it to CanvasRenderer.SetMesh.
            using (VertexHelper vh = new VertexHelper())
            {
                if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
                else vh.Clear();
                foreach (Component component in GetComponents<Component>())
                {
                    IMeshModifier modifier = component as IMeshModifier;
                    if (modifier != null) modifier.ModifyMesh(vh);
                }
            }
        }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        // Rect clipping from the nearest enabled RectMask2D above a maskable graphic; a graphic wholly outside it is culled.
        internal void UpdateClipping()
        {
            MaskableGraphic maskable = this as MaskableGraphic;
            RectMask2D mask = maskable != null && maskable.maskable ? RectMask2D.FindClipper(transform) : null;
            if (mask == null)
            {
                canvasRenderer.DisableRectClipping();
                canvasRenderer.cull = false;
                return;
            }
            Rect clip = mask.canvasRect;
            canvasRenderer.EnableRectClipping(clip);
            Rect own = RectMask2D.CanvasRectOf(rectTransform, mask.canvasTransform);
            canvasRenderer.cull = !clip.Overlaps(own, true);
        }

        // A quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Vector4 v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(v.x, v.y), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(v.x, v.w), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(v.z, v.w), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(v.z, v.y), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Active.Add(this);
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            // Unity also clears the canvas renderer and marks the layout for rebuild here, while
            // this stub leaves the renderer's material, texture and clipping as they were.
            m_InDirtyList = false;
            s_Active.Remove(this);
            base.OnDisable();
        }

        // Whether the point hits this graphic once every raycast filter on it and above it agrees (CanvasGroup
        // blocksRaycasts, masks), up to a canvas that overrides sorting.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            Transform t = transform;
            bool ignoreParentGroups = false;
            bool continueTraversal = true;
            while (t != null)
            {
                foreach (Component component in t.GetComponents<Component>())
                {
                    Canvas c = component as Canvas;
                    if (c != null && c.overrideSorting) continueTraversal = false;
                    ICanvasRaycastFilter filter = component as ICanvasRaycastFilter;
                    if (filter == null) continue;
                    bool raycastValid = true;
                    CanvasGroup group = component as CanvasGroup;
                    if (group != null)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups)
                        {
                            ignoreParentGroups = true;
                            raycastValid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                        else if (!ignoreParentGroups) raycastValid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else raycastValid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!raycastValid) return false;
                }
                t = continueTraversal ? t.parent : null;
            }
            return true;
        }

        // With a pixel-perfect screen-space canvas the point snaps to the screen's pixel grid; otherwise it is unchanged.
        public Vector2 PixelAdjustPoint(Vector2 point)
        {
            // Unity hands this to RectTransformUtility.PixelAdjustPoint, while this stub simply
            // rounds the world position to whole units.
            Canvas c = canvas;
            if (c == null || c.renderMode == RenderMode.WorldSpace || c.scaleFactor == 0f || !c.pixelPerfect) return point;
            Vector3 world = transform.TransformPoint(new Vector3(point.x, point.y, 0f));
            Vector3 snapped = new Vector3(Mathf.Round(world.x), Mathf.Round(world.y), world.z);
            Vector3 local = transform.InverseTransformPoint(snapped);
            return new Vector2(local.x, local.y);
        }

        public Rect GetPixelAdjustedRect()
        {
            Canvas c = canvas;
            Rect r = rectTransform.rect;
            if (c == null || c.renderMode == RenderMode.WorldSpace || c.scaleFactor == 0f || !c.pixelPerfect) return r;
            Vector2 min = PixelAdjustPoint(new Vector2(r.xMin, r.yMin));
            Vector2 max = PixelAdjustPoint(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        private bool m_Maskable = true;

        public bool maskable { get { return m_Maskable; } set { if (value == m_Maskable) return; m_Maskable = value; SetMaterialDirty(); } }

        // No stencil is modelled, so masking leaves the material as it is.
        public virtual Material GetModifiedMaterial(Material baseMaterial) { return baseMaterial; }
    }
}
