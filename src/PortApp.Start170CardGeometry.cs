/*
 * Records a diagnostic snapshot of one movement label on the current tutorial card into a
 * Start170Label record. It takes identities, hierarchy paths, rects and layout, the components and
 * materials on every ancestor up to the app canvas, and the bounds of the label's vertices in
 * parent, world and screen space. Dozens of boolean checks fold into scopeKnown177 and then fits,
 * and the name of each failing check is added to rejections177. The method reads fields already on
 * r (vertices, width, height, preferredHeight, quad bounds, inside, glyphsPresent), so those must
 * be filled in before it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Session
        {
            /// <summary>
            /// Fills r in place and returns nothing. Each vertex position is multiplied by units
            /// and shifted by offset before it is placed in the label's space, and sample supplies
            /// the phase, capacity and run counters for the context check.
            /// </summary>
            internal void RecordCardLabelGeometry(Text text, Start170Locale sample, Start170Label r, IList<UIVertex> vertices, float units, Vector2 offset)
            {
                r.rule177 = "177 padded current movement card";
                // rf is null when the label's parent has no RectTransform. Every check that needs
                // the card then comes out false instead of throwing. card is the app's current
                // tutorial card, and rf is later compared with it.
                RectTransform tf = text.rectTransform, rf = tf.parent as RectTransform, card = app.tutorialCard132;
                PortShape sh = rf != null ? rf.GetComponent<PortShape>() : null;
                PortFirstPathCard170 fc = rf != null ? rf.GetComponent<PortFirstPathCard170>() : null;
                CanvasRenderer rend = text.canvasRenderer;
                r.textId177 = text.GetInstanceID();
                r.textTransformId177 = tf.GetInstanceID();
                r.canvasTransformId177 = app.canvas != null ? app.canvas.transform.GetInstanceID() : 0;
                r.parentId177 = rf != null ? rf.GetInstanceID() : 0;
                r.currentCardId177 = card != null ? card.GetInstanceID() : 0;
                r.rootId177 = app.screenRoot != null ? app.screenRoot.GetInstanceID() : 0;
                r.canvasId177 = app.canvas != null ? app.canvas.GetInstanceID() : 0;
                r.parentRootId177 = rf != null && rf.parent != null ? rf.parent.GetInstanceID() : 0;
                r.rootCanvasId177 = app.screenRoot != null && app.screenRoot.parent != null ? app.screenRoot.parent.GetInstanceID() : 0;
                r.textPath177 = Onboarding81Hierarchy(text.gameObject);
                r.parentPath177 = rf != null ? Onboarding81Hierarchy(rf.gameObject) : "<none>";
                r.rootPath177 = app.screenRoot != null ? Onboarding81Hierarchy(app.screenRoot.gameObject) : "<none>";
                r.canvasPath177 = app.canvas != null ? Onboarding81Hierarchy(app.canvas.gameObject) : "<none>";
                r.textType177 = text.GetType().FullName;
                r.canvasRenderMode177 = app.canvas != null ? app.canvas.renderMode.ToString() : "<none>";
                r.canvasScale177 = app.canvas != null ? app.canvas.scaleFactor : 0f;
                r.screenWidth177 = Screen.width;
                r.screenHeight177 = Screen.height;
                r.rectXMin177 = tf.rect.xMin;
                r.rectXMax177 = tf.rect.xMax;
                r.rectYMin177 = tf.rect.yMin;
                r.rectYMax177 = tf.rect.yMax;
                r.labelAnchoredX177 = tf.anchoredPosition.x;
                r.labelAnchoredY177 = tf.anchoredPosition.y;
                r.labelScaleX177 = tf.localScale.x;
                r.labelScaleY177 = tf.localScale.y;
                r.units177 = units;
                r.pixelOffsetX177 = offset.x;
                r.pixelOffsetY177 = offset.y;
                // Without a RectTransform parent, the parent rect, safe area, card position and
                // label origin fields are left as they were.
                if (rf != null)
                {
                    r.parentRectXMin177 = rf.rect.xMin; r.parentRectXMax177 = rf.rect.xMax;
                    r.parentRectYMin177 = rf.rect.yMin; r.parentRectYMax177 = rf.rect.yMax;
                    // The safe area is the card rect inset by 4 on each side. With the expected
                    // 204×252 card pivoted at its top left (x 0..204, y -252..0), it spans x
                    // 4..200 and y -248..-4.
                    r.safeXMin177 = rf.rect.xMin + 4f; r.safeXMax177 = rf.rect.xMax - 4f;
                    r.safeYMin177 = rf.rect.yMin + 4f; r.safeYMax177 = rf.rect.yMax - 4f;
                    r.cardAnchoredX177 = rf.anchoredPosition.x; r.cardAnchoredY177 = rf.anchoredPosition.y;
                    r.cardWidth177 = rf.rect.width; r.cardHeight177 = rf.rect.height;
                    // Maps the label's local origin, which is its pivot point, into world space
                    // and then into the card's local space.
                    Vector3 local = rf.InverseTransformPoint(tf.TransformPoint(Vector3.zero));
                    r.labelOriginX177 = local.x; r.labelOriginY177 = local.y;
                }
                r.actualCardReference177 = rf != null && rf == card;
                // Passing false skips inactive objects, so only visible movement labels under the
                // screen root are counted.
                Text[] labels = app.screenRoot != null
                    ? app.screenRoot.GetComponentsInChildren<Text>(false).Where(t => IsFirstPathMovementName(t.name)).ToArray()
                    : new Text[0];
                // There must be exactly three such labels, all with distinct names, all direct
                // children of the current card, and this label must be one of them.
                r.uniqueThree177 = labels.Length == 3 && labels.Select(t => t.name).Distinct().Count() == 3 && labels.All(t => t.transform.parent == card) && labels.Any(t => t == text);
                r.cardMarker177 = fc != null && fc.isActiveAndEnabled;
                r.cardName177 = rf != null && rf.name == "Tutorial132 current action";
                r.directRoot177 = rf != null && rf.parent == app.screenRoot;
                r.directCanvas177 = app.screenRoot != null && app.canvas != null && app.screenRoot.parent == app.canvas.transform;
                // Needs an enabled root overlay canvas with no camera, and the label must actually
                // be rendered by that canvas.
                r.overlayCanvas177 = app.canvas != null && app.canvas.isActiveAndEnabled && app.canvas.renderMode == RenderMode.ScreenSpaceOverlay && app.canvas.worldCamera == null
                    && app.canvas.transform.parent == null && text.canvas == app.canvas;
                // The label counts as visible only if it has a font, non-zero colour and renderer
                // alpha, is not culled, and its card, card shape and screen root are all active.
                r.active177 = text.isActiveAndEnabled && text.font != null && text.color.a > 0f && rend != null && !rend.cull && rend.GetAlpha() > 0f && rf != null
                    && rf.gameObject.activeInHierarchy && sh != null && sh.isActiveAndEnabled && app.screenRoot != null && app.screenRoot.gameObject.activeInHierarchy;
                // Accepts only the untouched start of a bound run: phase "zero", no remaining
                // moves, capacity 5, zero of 5 movement clicks, matching run generation, combat
                // screen with no overlay, choice or auto combat, and the listed counters at their
                // starting values.
                r.context177 = sample.phase == "zero"
                    && sample.boundNativeRun && app.game == fixture && app.onboardingState81 == fixture.State
                    && fixture.IsJourney && Manual150SamePath(fixture.ProfileSavePath, p.profile)
                    && fixture.State.inCombat && app.currentScreen == "combat" && app.overlay == null
                    && !fixture.State.pendingCombatChoice && !fixture.State.autoCombat.active
                    && sample.runGeneration > 0 && sample.runGeneration == app.TutorialPractice132.RunGeneration
                    && app.TutorialPractice132.RunStarted
                    && sample.remaining == 0 && sample.capacity == 5 && fixture.State.movementClicks == 0
                    && fixture.State.maxMovementClicks == 5 && p.nativeStarts == 1 && p.nativeDeaths == 0
                    && p.nativeVictories == 0 && p.nativeExits == 0 && p.settlements == 0 && fixture.enabled
                    && app.enabled && !fixture.KeyboardMoving;
                // expectedFont is used as the label's top offset, not a font size. The heading
                // sits at (12,-12), the remaining label at (12,-76) and any other at (12,-124).
                float expectedFont = text.name == "First path movement heading170" ? 12f : text.name == "First path movement remaining170" ? 76f : 124f;
                // Heights follow the same three-way split: 57 for the heading, 36 for the
                // remaining label and 116 for the rest.
                float expectedHeight = text.name == "First path movement heading170" ? 57f : text.name == "First path movement remaining170" ? 36f : 116f;
                // Only the remaining label is 28 and middle-left; both other labels are 16 and
                // upper-left.
                int expectedSize = text.name == "First path movement remaining170" ? 28 : 16;
                TextAnchor expectedAlignment = text.name == "First path movement remaining170" ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
                // Every comparison is exact float equality, so any rounding in layout fails this
                // check. The card must be 204 wide at x Width-212, which puts its right edge at
                // Width-8, and the screen root must stretch over the full app size.
                r.knownLayout177 = rf != null && app.screenRoot != null
                    && tf.rect.width == 180f && tf.rect.height == expectedHeight
                    && tf.anchoredPosition.Equals(new Vector2(12f, -expectedFont)) && tf.pivot.Equals(new Vector2(0f, 1f))
                    && tf.anchorMin.Equals(new Vector2(0f, 1f)) && tf.anchorMax.Equals(new Vector2(0f, 1f))
                    && tf.localScale.Equals(Vector3.one) && tf.localRotation.Equals(Quaternion.identity) && tf.localPosition.z == 0f
                    && rf.rect.width == 204f && rf.rect.height == 252f && rf.pivot.Equals(new Vector2(0f, 1f))
                    && rf.anchorMin.Equals(new Vector2(0f, 1f)) && rf.anchorMax.Equals(new Vector2(0f, 1f))
                    && rf.anchoredPosition.Equals(new Vector2(app.Width - 212f, -340f))
                    && rf.localScale.Equals(Vector3.one) && rf.localRotation.Equals(Quaternion.identity) && rf.localPosition.z == 0f
                    && app.screenRoot.rect.width == app.Width && app.screenRoot.rect.height == app.Height && app.screenRoot.pivot.Equals(new Vector2(0f, 1f))
                    && app.screenRoot.anchorMin.Equals(Vector2.zero) && app.screenRoot.anchorMax.Equals(Vector2.one)
                    && app.screenRoot.offsetMin.Equals(Vector2.zero) && app.screenRoot.offsetMax.Equals(Vector2.zero)
                    && app.screenRoot.localScale.Equals(Vector3.one) && app.screenRoot.localRotation.Equals(Quaternion.identity)
                    && text.GetType() == typeof(PortLocalizedText142) && text.fontSize == expectedSize && text.alignment == expectedAlignment
                    && text.horizontalOverflow == HorizontalWrapMode.Wrap && text.verticalOverflow == VerticalWrapMode.Overflow && text.lineSpacing == 1f
                    && !text.resizeTextForBestFit && text.fontStyle == FontStyle.Normal && text.alignByGeometry;
                // Exactly one emoji glyph component is required. The && on the next line keeps
                // glyphs[0] from being read when none is present.
                PortEmojiGlyph[] glyphs = text.GetComponents<PortEmojiGlyph>();
                r.emojiPresent177 = glyphs.Length == 1;
                r.emojiNotReplacing177 = r.emojiPresent177 && !glyphs[0].IsReplacing;
                // These flags start true and are cleared by the ancestor walk below. Minimum alpha
                // starts at 1 and can only go down.
                r.noOtherMeshModifier177 = true;
                r.noMask177 = true;
                r.noRectMask177 = true;
                r.noNestedCanvas177 = true;
                r.noCustomClip177 = true;
                r.knownMaterial177 = true;
                r.groupsReady177 = true;
                r.minimumAlpha177 = 1f;
                bool sawCanvas = false;
                // Walks from the label up through its parents and stops after the app canvas's
                // transform. If that transform is never reached, sawCanvas stays false and fails
                // the nested-canvas and clip checks.
                for (Transform node = tf; node != null; node = node.parent)
                {
                    foreach (Component component in node.GetComponents<Component>())
                    {
                        // A null entry means a component whose script cannot be loaded. It is
                        // recorded as a rejection and clears the clip flag.
                        if (component == null) { r.noCustomClip177 = false; r.rejections177.Add("missing component on " + Onboarding81Hierarchy(node.gameObject)); continue; }
                        // Components that are not Behaviours have no enabled state and are treated
                        // as enabled.
                        bool enabled = !(component is Behaviour behaviour) || behaviour.isActiveAndEnabled;
                        r.ancestorComponents177.Add(Onboarding81Hierarchy(node.gameObject) + "|" + component.GetType().FullName + "|active=" + enabled);
                        if (component is Mask) r.noMask177 = false;
                        if (component is RectMask2D) r.noRectMask177 = false;
                        // Any Canvas other than the app canvas on its own transform counts as
                        // nested.
                        if (component is Canvas canvasComponent && (canvasComponent != app.canvas || node != app.canvas.transform)) r.noNestedCanvas177 = false;
                        if (component is CanvasGroup group && group.isActiveAndEnabled)
                        {
                            r.minimumAlpha177 = Mathf.Min(r.minimumAlpha177, group.alpha);
                            // Groups must be almost fully opaque, at .99 or above, interactable
                            // and raycast-blocking, and groupsReady stays false once any group
                            // fails.
                            r.groupsReady177 &= group.alpha >= .99f && group.interactable && group.blocksRaycasts;
                        }
                        if (component is IMeshModifier && enabled)
                        {
                            r.activeMeshModifiers177.Add(component.GetType().FullName + "@" + Onboarding81Hierarchy(node.gameObject));
                            // The only enabled mesh modifier allowed is the emoji glyph on the
                            // label itself; one anywhere else fails the check.
                            if (!(component is PortEmojiGlyph) || node != tf) r.noOtherMeshModifier177 = false;
                        }
                        // Lists the components the walk accepts. Anything else, including an
                        // unknown component type, clears noCustomClip177. Disabled mesh modifiers
                        // are tolerated.
                        bool recognized = component is RectTransform || component is CanvasRenderer || component is CanvasGroup || component == text || component == sh
                            || (component is PortFirstPathCard170 && node == rf) || (component is PortEmojiGlyph && node == tf)
                            || (component is PortScreenFade && node == app.screenRoot) || component == app.canvas
                            || (component is CanvasScaler && app.canvas != null && node == app.canvas.transform)
                            || (component is GraphicRaycaster && app.canvas != null && node == app.canvas.transform)
                            || (component is IMeshModifier && !enabled);
                        if (!recognized) { r.noCustomClip177 = false; r.rejections177.Add("unaccounted renderer/clip component " + component.GetType().FullName); }
                        // Material modifiers change what gets drawn, so only the label's own Text
                        // and the card shape may have one.
                        if (component is IMaterialModifier && component != text && component != sh) r.noCustomClip177 = false;
                        if (component is CanvasRenderer ancestorRenderer)
                        {
                            // Rect clipping, pop instructions, pop materials or culling on any
                            // ancestor renderer mean something else is clipping or hiding the
                            // label.
                            if (ancestorRenderer.hasRectClipping || ancestorRenderer.hasPopInstruction || ancestorRenderer.popMaterialCount != 0 || ancestorRenderer.cull) r.noCustomClip177 = false;
                        }
                        if (component is Graphic graphic)
                        {
                            // The material actually on the renderer is read only when it holds
                            // exactly one; with zero or several it is treated as null and the
                            // check fails.
                            Material material = graphic.material, actualMaterial = graphic.canvasRenderer.materialCount == 1 ? graphic.canvasRenderer.GetMaterial(0) : null;
                            // A material passes only if it is the graphic's default, matches what
                            // the renderer holds, passes IsDefaultUiMaterial, and the renderer has
                            // one material and no pop state.
                            bool known = material == graphic.defaultMaterial && actualMaterial == material && IsDefaultUiMaterial(material)
                                && graphic.canvasRenderer.materialCount == 1 && graphic.canvasRenderer.popMaterialCount == 0 && !graphic.canvasRenderer.hasPopInstruction;
                            r.knownMaterial177 &= known;
                            if (!known) r.rejections177.Add("unexpected actual material at " + Onboarding81Hierarchy(node.gameObject));
                            if (graphic == text)
                            {
                                // Material details are stored for the label alone. Other graphics
                                // on the path are checked but not recorded.
                                r.material177 = material != null ? material.name : "<none>"; r.shader177 = material != null && material.shader != null ? material.shader.name : "<none>";
                                r.rendererMaterial177 = actualMaterial != null ? actualMaterial.name : "<none>"; r.rendererShader177 = actualMaterial != null && actualMaterial.shader != null ? actualMaterial.shader.name : "<none>";
                                r.materialId177 = material != null ? material.GetInstanceID() : 0; r.defaultMaterialId177 = graphic.defaultMaterial != null ? graphic.defaultMaterial.GetInstanceID() : 0;
                                r.rendererMaterialId177 = actualMaterial != null ? actualMaterial.GetInstanceID() : 0;
                                r.shaderKeywords177 = material != null ? string.Join("|", material.shaderKeywords) : "<none>";
                                if (material != null)
                                {
                                    // Each stencil or colour property reads -1 when the material
                                    // lacks it, so an absent property can be told apart from a
                                    // real zero.
                                    r.stencilComp177 = material.HasProperty("_StencilComp") ? material.GetFloat("_StencilComp") : -1f;
                                    r.stencil177 = material.HasProperty("_Stencil") ? material.GetFloat("_Stencil") : -1f;
                                    r.stencilOp177 = material.HasProperty("_StencilOp") ? material.GetFloat("_StencilOp") : -1f;
                                    r.stencilReadMask177 = material.HasProperty("_StencilReadMask") ? material.GetFloat("_StencilReadMask") : -1f;
                                    r.stencilWriteMask177 = material.HasProperty("_StencilWriteMask") ? material.GetFloat("_StencilWriteMask") : -1f;
                                    r.colorMask177 = material.HasProperty("_ColorMask") ? material.GetFloat("_ColorMask") : -1f;
                                    r.useUiAlphaClip177 = material.HasProperty("_UseUIAlphaClip") ? material.GetFloat("_UseUIAlphaClip") : -1f;
                                }
                            }
                        }
                    }
                    // The break stops the walk at the app canvas, so anything above it is never
                    // audited.
                    if (app.canvas != null && node == app.canvas.transform) { sawCanvas = true; break; }
                }
                // Even when the walk found no stray Canvas, exactly one Canvas, counting inactive
                // ones, must sit on the label's parent chain.
                r.noNestedCanvas177 &= sawCanvas && text.GetComponentsInParent<Canvas>(true).Length == 1; r.noCustomClip177 &= sawCanvas;
                r.materialCount177 = rend != null ? rend.materialCount : 0; r.popMaterialCount177 = rend != null ? rend.popMaterialCount : 0;
                r.rendererRectClipping177 = rend != null && rend.hasRectClipping; r.rendererCull177 = rend == null || rend.cull; r.rendererHasPopInstruction177 = rend != null && rend.hasPopInstruction;
                // Text draws each glyph as a four-vertex quad, so a vertex count that is not a
                // multiple of 4 means a quad was cut off.
                r.completeQuads177 = r.vertices > 0 && r.vertices % 4 == 0;
                // Allows 1 unit of rounding between the preferred text height and the rect height.
                r.preferredHeightFits177 = r.preferredHeight <= r.height + 1f;
                // The quad bounds already in r must stay within the label rect's vertical extent,
                // give or take 1 unit.
                r.strictVertical177 = r.vertices > 0 && r.quadMinY >= tf.rect.yMin - 1f && r.quadMaxY <= tf.rect.yMax + 1f;
                // Beyond finiteness, size, units and canvas scale must be positive and the quad
                // bounds must have non-zero width and height; the vertex loop can still clear this
                // flag.
                r.finiteGeometry177 = AllFinite(r.width, r.height, r.preferredWidth, r.preferredHeight, r.fontPixels, units, offset.x, offset.y,
                    r.quadMinX, r.quadMaxX, r.quadMinY, r.quadMaxY, r.parentRectXMin177, r.parentRectXMax177, r.parentRectYMin177, r.parentRectYMax177,
                    r.labelOriginX177, r.labelOriginY177, r.canvasScale177) && r.width > 0f && r.height > 0f && units > 0f && r.canvasScale177 > 0f
                    && r.quadMaxX > r.quadMinX && r.quadMaxY > r.quadMinY;
                // The card must be wider and taller than 8 so the 4-unit inset leaves some area.
                // The flag starts true only then and each vertex below must keep it true.
                r.parentSafeArea177 = rf != null && rf.rect.width > 8f && rf.rect.height > 8f && r.vertices > 0;
                r.screenQuadInside177 = Screen.width > 0 && Screen.height > 0 && r.vertices > 0;
                // Bounds start at opposite infinities so the first finite vertex sets both minimum
                // and maximum.
                r.parentQuadMinX177 = r.parentQuadMinY177 = r.worldQuadMinX177 = r.worldQuadMinY177 = r.screenQuadMinX177 = r.screenQuadMinY177 = float.PositiveInfinity;
                r.parentQuadMaxX177 = r.parentQuadMaxY177 = r.worldQuadMaxX177 = r.worldQuadMaxY177 = r.screenQuadMaxX177 = r.screenQuadMaxY177 = float.NegativeInfinity;
                int useful = 0;
                foreach (UIVertex vertex in vertices)
                {
                    // Example: vertex (10,-5,0) with units 2 and offset (1,1) becomes (21,-9,0) in
                    // label space. That point goes to world space through the label's transform
                    // and then into card space.
                    Vector3 world3 = vertex.position * units + new Vector3(offset.x, offset.y, 0f), local = tf.TransformPoint(world3), parent = rf != null ? rf.InverseTransformPoint(local) : Vector3.zero;
                    // The screen point uses a null camera, which fits the overlay canvas required
                    // above.
                    Vector2 parent2 = world3, screen = RectTransformUtility.WorldToScreenPoint(null, local);
                    bool finite = AllFinite(vertex.position.x, vertex.position.y, vertex.position.z, parent2.x, parent2.y, local.x, local.y, local.z, parent.x, parent.y, parent.z, screen.x, screen.y);
                    // One non-finite or out-of-area vertex clears these flags for the whole label.
                    r.finiteGeometry177 &= finite; r.parentSafeArea177 &= finite && parent.x >= r.safeXMin177 && parent.x <= r.safeXMax177 && parent.y >= r.safeYMin177 && parent.y <= r.safeYMax177;
                    r.screenQuadInside177 &= finite && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
                    // Non-finite vertices are counted but left out of the bounds so they cannot
                    // push the min and max to NaN or infinity.
                    if (!finite)
                    {
                        r.invalidVertices177++;
                        continue;
                    }
                    useful++;
                    r.parentQuadMinX177 = Mathf.Min(r.parentQuadMinX177, parent.x); r.parentQuadMaxX177 = Mathf.Max(r.parentQuadMaxX177, parent.x);
                    r.parentQuadMinY177 = Mathf.Min(r.parentQuadMinY177, parent.y); r.parentQuadMaxY177 = Mathf.Max(r.parentQuadMaxY177, parent.y);
                    r.worldQuadMinX177 = Mathf.Min(r.worldQuadMinX177, local.x); r.worldQuadMaxX177 = Mathf.Max(r.worldQuadMaxX177, local.x);
                    r.worldQuadMinY177 = Mathf.Min(r.worldQuadMinY177, local.y); r.worldQuadMaxY177 = Mathf.Max(r.worldQuadMaxY177, local.y);
                    r.screenQuadMinX177 = Mathf.Min(r.screenQuadMinX177, screen.x); r.screenQuadMaxX177 = Mathf.Max(r.screenQuadMaxX177, screen.x);
                    r.screenQuadMinY177 = Mathf.Min(r.screenQuadMinY177, screen.y); r.screenQuadMaxY177 = Mathf.Max(r.screenQuadMaxY177, screen.y);
                }
                // When no vertex was usable, all bounds are set to 0 instead of leaving the
                // infinity seeds in the record.
                if (useful == 0)
                    r.parentQuadMinX177 = r.parentQuadMinY177 = r.parentQuadMaxX177 = r.parentQuadMaxY177 = r.worldQuadMinX177 = r.worldQuadMinY177 = r.worldQuadMaxX177 = r.worldQuadMaxY177 = r.screenQuadMinX177 = r.screenQuadMinY177 = r.screenQuadMaxX177 = r.screenQuadMaxY177 = 0f;
                // scopeKnown177 holds only when the label, card, canvas, run context, layout,
                // ancestors and materials all match the one known setup.
                r.scopeKnown177 = r.actualCardReference177 && r.uniqueThree177 && r.cardMarker177 && r.cardName177 && r.directRoot177 && r.directCanvas177 && r.overlayCanvas177
                    && r.active177 && r.context177 && r.knownLayout177 && r.noMask177 && r.noRectMask177 && r.noNestedCanvas177 && r.knownMaterial177
                    && r.noCustomClip177 && r.emojiNotReplacing177 && r.noOtherMeshModifier177 && r.groupsReady177;
                // fits also needs the geometry checks, including inside and glyphsPresent, which
                // are filled in before this method.
                r.fits = r.scopeKnown177 && r.finiteGeometry177 && r.completeQuads177 && r.inside && r.preferredHeightFits177 && r.strictVertical177 && r.glyphsPresent
                    && r.parentSafeArea177 && r.screenQuadInside177;
                // Adds the name of every false check to rejections177, after any rejections the
                // ancestor walk already added.
                foreach (KeyValuePair<string, bool> pair in new Dictionary<string, bool> {
                    {"actualCardReference177", r.actualCardReference177},{"uniqueThree177", r.uniqueThree177},{"cardMarker177", r.cardMarker177},{"cardName177", r.cardName177},
                    {"directRoot177", r.directRoot177},{"directCanvas177", r.directCanvas177},{"overlayCanvas177", r.overlayCanvas177},{"active177", r.active177},{"context177", r.context177},
                    {"knownLayout177", r.knownLayout177},{"noMask177", r.noMask177},{"noRectMask177", r.noRectMask177},{"noNestedCanvas177", r.noNestedCanvas177},{"knownMaterial177", r.knownMaterial177},
                    {"noCustomClip177", r.noCustomClip177},{"emojiNotReplacing177", r.emojiNotReplacing177},{"noOtherMeshModifier177", r.noOtherMeshModifier177},{"groupsReady177", r.groupsReady177},
                    {"finiteGeometry177", r.finiteGeometry177},{"completeQuads177", r.completeQuads177},{"inside", r.inside}, {"preferredHeightFits177", r.preferredHeightFits177},{"strictVertical177", r.strictVertical177},
                    {"glyphsPresent", r.glyphsPresent},{"parentSafeArea177", r.parentSafeArea177},{"screenQuadInside177", r.screenQuadInside177}
                }) if (!pair.Value) r.rejections177.Add(pair.Key);
            }
        }
    }
}
