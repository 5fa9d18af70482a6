/*
 * Builds animated pieces for a Unity UI canvas: a short pulse that grows and fades a PortShape
 * outline and then destroys its own object, a MaskableGraphic that draws an octagonal plate with
 * rank pips and a purchase flash, and a select/deselect handler that swaps a shape's border to
 * amber and back. The plate graphic keeps its look in private fields and rebuilds its mesh only
 * after SetVerticesDirty. SetHover, UpdateRank and PlayPurchase change that state, and Update
 * keeps redrawing while a flash lasts. All timing reads Time.unscaledTime, so the effects still
 * run when the time scale is zero.
 */
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UB = UnityEngine.Bounds;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        private struct Wave29BoundPicture {
            public RawImage image;

            public int row;

            public int column;

            public float footError;

            public float width;
        }
    }

    internal sealed class PortCampHighlight194 : MonoBehaviour {
        private PortShape shape;

        private Color tint;

        private float began;

        /// <summary>
        /// Play must run before the first Update, because Update reads shape and began from it.
        /// </summary>
        internal void Play(PortShape outline, Color color) {
            shape = outline;
            tint = color;
            began = Time.unscaledTime;
        }

        private void Update() {
            // Progress runs from 0 to 1 over 1.25 seconds. At 0.625 s it is 0.5, so the scale is
            // 1.1 and the alpha is 0.5 × (0.63 + 0.37 × cos 7), about 0.45. The cosine term makes
            // the border flicker as it fades.
            float elapsed = (Time.unscaledTime - began) / 1.25f;
            if (elapsed >= 1f) {
                Destroy(gameObject);
                return;
            }
            transform.localScale = Vector3.one * (1f + 0.2f * elapsed);
            shape.borderColor = new Color(tint.r, tint.g, tint.b, (1f - elapsed) * (0.63f + 0.37f * Mathf.Cos(elapsed * 14f)));
            shape.SetVerticesDirty();
        }
    }

    internal sealed class PortTreeStone197 : MaskableGraphic {
        /// <summary>
        /// Octagon corners given as fractions of a rect, in order around the outline, so each
        /// neighbouring pair forms one fan triangle in Plate.
        /// </summary>
        private static readonly Vector2[] Border = new[] {
            new Vector2(.1f,0),new Vector2(.91f,0),new Vector2(1,.11f),new Vector2(1,.87f),
            new Vector2(.9f,1),new Vector2(.1f,1),new Vector2(0,.86f),new Vector2(0,.13f) };

        internal Color Tint;
        internal Text Caption;
        internal Text Status;

        private bool hovered;
        private bool available;
        private int level;
        private int maximum;
        private float litUntil;

        internal void SetHover(bool value) { hovered = value; SetVerticesDirty(); }

        internal void PlayPurchase() {
            litUntil = Time.unscaledTime + .72f;
            SetVerticesDirty();
        }

        internal void UpdateRank(string status, int rank, int cap, bool canBuy) {
            // The mesh is rebuilt only when rank, cap or availability actually change.
            if (level != rank || maximum != cap || available != canBuy) {
                level = rank;
                maximum = cap;
                available = canBuy;
                SetVerticesDirty();
            }
            if (Status.text != status) Status.text = status;
            // A buyable node takes its Tint. A maxed or owned node turns pale green, and so does
            // level 0 with maximum 0, since 0 >= 0. Any other node is muted.
            Status.color = canBuy ? Tint : level >= maximum || level > 0 ? new Color(.81f, .85f, .78f) : PortWidgets.Muted;
            Caption.color = canBuy || level > 0 ? new Color(1, .96f, .86f) : new Color(.79f, .84f, .8f);
        }

        private void Update() {
            if (litUntil <= 0) return;
            // When the flash ends, litUntil is cleared and one last redraw still runs, so the mesh
            // settles with no flash.
            if (Time.unscaledTime >= litUntil) litUntil = 0;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh) {
            mesh.Clear();
            Rect local = rectTransform.rect;
            // flash falls from 1 just after PlayPurchase to 0 after 0.72 s. With litUntil at 0 the
            // value is negative and clamps to 0.
            float flash = Mathf.Clamp01((litUntil - Time.unscaledTime) / .72f);
            Color accent = Color.Lerp(Tint, PortWidgets.Amber, flash);
            accent.a = hovered || available ? .96f : level > 0 ? .79f : .5f;
            // A dark shadow plate, offset 3 right and 5 down, is drawn first so the later plates
            // cover it.
            Plate(mesh, new Rect(local.x + 3, local.y - 5, local.width, local.height),
                  new Color(.02f, .03f, .025f, .78f), new Color(.02f, .025f, .02f, .80f));
            Plate(mesh, local, accent, accent * .72f);
            // The inset leaves a 2 to 3 unit rim of the accent plate around the inner face.
            local.xMin += 2; local.xMax -= 2; local.yMin += 3; local.yMax -= 2;
            Plate(mesh, local, Color.Lerp(new Color(.1f, .15f, .15f), accent, .16f + flash * .31f),
                  new Color(.042f, .066f, .063f));
            Quad(mesh, new Rect(local.x + 14, local.y + 26, local.width - 28, 1),
                 new Color(accent.r, accent.g, accent.b, .35f));
            // Between 1 and 10 pips are drawn, so a cap of 0 still shows one empty pip. If the
            // inner width is 200 and the cap is 4, each slot is (200 - 31) / 4 = 42.25 and each
            // pip is 40.25 wide.
            int ranks = Mathf.Clamp(maximum, 1, 10);
            float width = (local.width - 31) / ranks;
            for (int i = 0; i < ranks; i++) {
                Rect pip = new Rect(local.x + 16 + i * width, local.y + 24, width - 2, 3);
                Quad(mesh, pip, new Color(.25f, .33f, .31f));
                if (i < level) {
                    // The newest filled pip grows back from zero as the flash decays. At flash 0.5
                    // it is 75% wide.
                    if (i == level - 1) pip.width *= 1f - flash * flash;
                    Quad(mesh, pip, accent);
                }
            }
            Quad(mesh, new Rect(local.x + 15, local.yMax - 4, 22, 2), new Color(accent.r, accent.g, accent.b, .56f));
            Quad(mesh, new Rect(local.xMax - 37, local.yMax - 4, 22, 2), new Color(accent.r, accent.g, accent.b, .56f));
        }

        /// <summary>
        /// Adds a fan of 9 vertices and 8 triangles, offset by currentVertCount so several shapes
        /// can share one mesh. Each border vertex blends bottom to top by its y fraction, and the
        /// centre vertex sits 45% of the way to top.
        /// </summary>
        private static void Plate(VertexHelper mesh, Rect rect, Color top, Color bottom) {
            int center = mesh.currentVertCount;
            mesh.AddVert(rect.center, Color.Lerp(bottom, top, .45f), Vector2.zero);
            foreach (Vector2 p in Border) {
                Vector2 point = new Vector2(rect.x + rect.width * p.x, rect.y + rect.height * p.y);
                mesh.AddVert(point, Color.Lerp(bottom, top, p.y), Vector2.zero);
            }
            for (int index = 0; index < Border.Length; index++)
                mesh.AddTriangle(center, center + 1 + index, center + 1 + (index + 1) % Border.Length);
        }

        /// <summary>
        /// Two triangles share the xMin/yMin to xMax/yMax diagonal and are offset by the current
        /// vertex count.
        /// </summary>
        private static void Quad(VertexHelper mesh, Rect r, Color color) {
            int i = mesh.currentVertCount;
            mesh.AddVert(new Vector2(r.xMin, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, r.yMax), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMin, r.yMax), color, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2);
            mesh.AddTriangle(i, i + 2, i + 3);
        }
    }

    public sealed class PortFieldTrialFocus : MonoBehaviour, ISelectHandler, IDeselectHandler {
        private PortShape shape;
        private Color original;
        private float width;

        /// <summary>
        /// The border captured here is what OnDeselect restores. Without a PortShape both handlers
        /// return early.
        /// </summary>
        private void Awake() {
            shape = GetComponent<PortShape>();
            if (shape != null) { original = shape.borderColor; width = shape.borderWidth; }
        }

        public void OnSelect(BaseEventData data) {
            if (shape == null) return;
            shape.borderColor = PortWidgets.Amber;
            shape.borderWidth = 2.5f;
            shape.SetVerticesDirty();
        }

        public void OnDeselect(BaseEventData data) {
            if (shape == null) return;
            shape.borderColor = original;
            shape.borderWidth = width;
            shape.SetVerticesDirty();
        }
    }

    public sealed class PortFirstPathCard170 : MonoBehaviour {
        public string signature;
    }

    public sealed class PortFirstReward178Entry : MonoBehaviour {
        internal Button Button;
        internal Text Title;
        internal Text Detail;
        internal Color OriginalTitleColor;
        internal bool OriginalTitleAlign;
        internal bool OriginalDetailAlign;
        internal PortGame Owner;
        internal PortState State;
        internal RectTransform Root;
        internal string Profile;
        internal string Language;
        internal string RewardId;
        internal bool Journey;
        internal bool Ready;
        internal int Generation;
        internal UnityAction Route;
    }
}
