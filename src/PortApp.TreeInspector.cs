/*
 * Runs two groups of checks on the Thorn Therizinosaurus boss and drives the skill tree explorer.
 * The checks measure the gap between the boss art and its health bar, and follow the boss
 * animation column by column through a trace. Any failed check throws through Theriz94Require. The
 * explorer builds a search field whose edits rebuild a result list of at most six nodes. Picking a
 * result, or clicking a node, opens an inspector panel, and UpdateTreeInspector fills that panel
 * from game state. The methods share treeInspector, inspectedNodeId, inspectedClassTree and the
 * pinnedNodeId/pinnedClassTree pair, and ApplyPinnedTreePath reads that pinned pair.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Measures, in the local space of the art's parent, how far the lowest edge of the health
        /// bar sits above the highest edge of the boss art. The gap must be at least 6 units. For
        /// example, artTop 100 and barBottom 108 give a gap of 8, which passes.
        /// </summary>
        private void ThornCaption97Measure(Theriz94Trace trace, PortEnemy boss, Wave29BoundPicture bound, Theriz94Proof p)
        {
            Transform home = bound.image.rectTransform.parent;
            Vector3[] art = new Vector3[4];
            bound.image.rectTransform.GetWorldCorners(art);
            // Takes the highest of the four corners rather than one fixed corner, so a rotated
            // image is still measured by its true top.
            float artTop = float.NegativeInfinity;
            for (int corner = 0; corner < 4; corner++)
                artTop = Mathf.Max(artTop, home.InverseTransformPoint(art[corner]).y);
            // Finds the bar only by its size: width three times the boss radius and height 12,
            // each within 0.001. A boss of radius 40 therefore matches 120 by 12 plates.
            PortCombatPrimitive[] plates = combatView.GetComponentsInChildren<PortCombatPrimitive>(false)
                .Where(g => g.isActiveAndEnabled && Mathf.Abs(g.rectTransform.rect.width - boss.radius * 3f) < 0.001f
                    && Mathf.Abs(g.rectTransform.rect.height - 12f) < 0.001f).ToArray();
            // One or two plates may match, such as a background plate and a full fill plate; none,
            // or more than two, fails.
            Theriz94Require(plates.Length >= 1 && plates.Length <= 2,
                "caption97 actual health background/full-fill candidates");
            Vector3[] bar = new Vector3[4];
            plates[0].rectTransform.GetWorldCorners(bar);
            for (int corner = 0; corner < 4; corner++)
                bar[corner] = home.InverseTransformPoint(bar[corner]);
            // Each candidate must lie on the first plate corner by corner within a squared
            // distance of 1e-6, which is 0.001 units. Only then can plates[0] stand for the bar.
            foreach (PortCombatPrimitive plate in plates)
            {
                plate.rectTransform.GetWorldCorners(art);
                for (int corner = 0; corner < 4; corner++)
                    Theriz94Require((home.InverseTransformPoint(art[corner]) - bar[corner]).sqrMagnitude < 0.000001f,
                        "caption97 candidate rectangles must coincide");
            }
            float barBottom = bar.Min(v => v.y);
            float gap = barBottom - artTop;
            // The name label can show either the plain boss name or the same name with the enraged
            // prefix; exactly one such label must be active.
            Text[] names = combatView.GetComponentsInChildren<Text>(false)
                .Where(t => t.isActiveAndEnabled && (t.text == boss.name || t.text == "ENRAGED · " + boss.name)).ToArray();
            Theriz94Require(names.Length == 1 && boss.name == "Thorn Therizinosaurus", "caption97 live native Thorn name");
            // The sample and its receipt are recorded before the gap check, so a failing
            // measurement still leaves its numbers in the proof when the exception is thrown.
            p.captionSamples++; p.captionMinGap = Mathf.Min(p.captionMinGap, gap);
            p.captionReceipts.Add(new ThornCaption97Receipt { action = trace.action, name = names[0].text,
                frame = Time.frameCount, row = bound.row, column = bound.column, barCandidates = plates.Length,
                artTop = artTop, barBottom = barBottom, gap = gap });
            Theriz94Require(!float.IsNaN(gap) && !float.IsInfinity(gap) && gap >= 6f,
                "caption97 rotated rendered-art / actualHPbar gap>=6 source pixels; actual=" + gap);
        }
        /// <summary>
        /// Checks that the result view shows row 4 of the Theriz94Key frames at its current column,
        /// with the same texture and close UVs. It then feeds the foot offset from the target point
        /// into the shared trace.
        /// </summary>
        private void Theriz94ObserveResult(Theriz94Trace trace, PortRosterDefeatView result,
            PortQaFrameCapture captures, string output, Theriz94Proof p)
        {
            RawImage raw = result.GetComponent<RawImage>();
            PortDinoFrames.Frame frame;
            Theriz94Require(PortRosterAnimationFrames.TryFrame(Theriz94Key, 4, result.CurrentColumn, out frame) && raw != null && raw.texture == frame.texture && RosterTemporalRectNear(raw.uvRect, frame.uv), "native result UV/resource");
            RectTransform rt = raw.rectTransform;
            // The foot point is computed in top-down coordinates, which is why y is negated and
            // the pivot flipped. For example, anchored (100, -200), size 80 by 120 and pivot (0.5,
            // 0.1) give foot (140, 308), which is compared with (Width/2, Height-35).
            float footX = rt.anchoredPosition.x + frame.footPivot.x * rt.rect.width;
            float footY = -rt.anchoredPosition.y + (1f - frame.footPivot.y) * rt.rect.height;
            float error = Vector2.Distance(new Vector2(footX, footY), new Vector2(Width / 2f, Height - 35f));
            Theriz94Observe(trace, 4, result.CurrentColumn, error, false, captures, output, p);
        }
        /// <summary>
        /// Advances the trace state machine by one sample. trace.next is the next expected column,
        /// from 0 to 3, and 4 means all four were seen. Bad timing, a row change mid-sequence or a
        /// skipped column sets interrupted, and Theriz94TracePassed later rejects the trace.
        /// </summary>
        private void Theriz94Observe(Theriz94Trace trace, int row, int column, float footError,
            bool mirrored, PortQaFrameCapture captures, string output, Theriz94Proof p)
        {
            trace.maxFootError = Mathf.Max(trace.maxFootError, footError);
            float now = Time.unscaledTime;
            // Gives the time since the previous sample in milliseconds. The first call, with
            // previousAt still 0, gives 0.
            float dt = trace.previousAt > 0f ? (now - trace.previousAt) * 1000f : 0f;
            trace.previousAt = now;
            // For rows 4 and 1, timing stops once all four columns are seen. For other rows,
            // timing continues until the animation has returned to row 0 or 1.
            bool pendingOnlyAllowed = trace.row == 4 ? trace.next == 4
                : trace.row == 1 ? trace.next == 4
                : trace.returned;
            // Gaps are only timed after column 0 has been recorded. A gap above 80 ms interrupts
            // the trace and returns before any other state changes.
            if (trace.next > 0 && !pendingOnlyAllowed)
            {
                trace.maxObservedGapMs = Mathf.Max(trace.maxObservedGapMs, dt);
                if (dt > 80f) { trace.interrupted = true; return; }
            }
            if (row != trace.row)
            {
                // Leaving the row mid-sequence (next 1 to 3) interrupts the trace. So does leaving
                // it before the start, except on row 1, which may wait on other rows.
                if (trace.next > 0 && trace.next < 4 || trace.next == 0 && trace.row != 1) trace.interrupted = true;
                // A finished row 2 or 3 trace that moves on to row 0 or 1 counts as returned,
                // which Theriz94TracePassed demands for those rows.
                if (trace.next == 4 && (trace.row == 2 || trace.row == 3) && (row == 0 || row == 1)) trace.returned = true;
                return;
            }
            // Repeated samples of the last recorded column (column == next-1) are ignored, and so
            // is anything after interruption or completion.
            if (trace.interrupted || trace.next == 4 || column == trace.next - 1) return;
            // Before the start only column 0 may begin the trace. Any other column interrupts it,
            // except on row 1, where the sample is just skipped.
            if (trace.next == 0 && column != 0) { if (trace.row != 1) trace.interrupted = true; return; }
            if (trace.next == 0) { trace.starts++; trace.firstFrame = Time.frameCount; }
            else if (column != trace.next) { trace.interrupted = true; return; }
            trace.columns.Add(column); trace.sampleFrames.Add(Time.frameCount); trace.next++; trace.lastFrame = Time.frameCount;
            // Screenshots are taken only for columns 0 and 3, and only when a capture object is
            // supplied. A failed capture throws with the capturer's error text.
            if (captures != null && (column == 0 || column == 3))
            {
                string file = "theriz94-native-" + trace.action + "-col" + column + ".png";
                Theriz94Require(captures.Capture(Path.Combine(output, file)), "native event async capture " + captures.Error);
                if (column == 0) { trace.zeroFile = file; trace.zeroCaptured = true; }
                else { trace.threeFile = file; trace.threeCaptured = true; }
                // Stores the file together with a snapshot of stage, combat timer and health taken
                // at the moment of capture.
                p.frames.Add(new Theriz94Frame { file = file, action = trace.action, identity = Theriz94Key,
                    frame = Time.frameCount, row = row, column = column, stage = game.State.currentStageLevel,
                    coreTime = game.State.combatTimer, health = game.State.currentHealth, footError = footError, mirrored = mirrored });
            }
        }
        /// <summary>
        /// Judges a finished trace. All four columns must arrive once, in order, from a single
        /// start, with gaps of at most 80 ms and foot error of at most 8. Rows other than 4 also
        /// need core ticks whose dt sum matches the combat timer's change within 0.01. For example,
        /// a timer going from 10.0 to 10.5 with a dt sum of 0.495 passes. Row 1 needs coreMoved,
        /// rows 2 and 3 need returned, and every row except 1 needs both screenshots.
        /// </summary>
        private static bool Theriz94TracePassed(Theriz94Trace t)
        {
            bool monster = t.row != 4;
            return t.next == 4 && t.starts == 1 && t.columns.SequenceEqual(new[] { 0, 1, 2, 3 }) && !t.interrupted
                && !t.ambiguous && t.clockMatches && t.maxObservedGapMs <= 80f && t.maxFootError <= 8f
                && (!monster || t.coreTicks > 0 && t.coreMinDt > 0f && t.coreMaxDt <= 0.1f
                    && Mathf.Abs((t.combatTimerEnd - t.combatTimerStart) - t.coreDtSum) < 0.01f)
                && (t.row != 1 || t.coreMoved)
                && ((t.row != 2 && t.row != 3) || t.returned)
                && (t.row == 1 || t.zeroCaptured && t.threeCaptured);
        }
        private static void Theriz94Require(bool yes, string why)
        {
            // Every failed check surfaces as the same exception type, with a fixed prefix that
            // identifies these checks.
            if (!yes) throw new InvalidOperationException("PORT_THERIZ94_FAILED: " + why);
        }

        /// <summary>
        /// Builds the search field and its hidden result box on screenRoot, clearing the old
        /// inspector and search references first.
        /// </summary>
        private void AddTreeExplorer()
        {
            treeInspector = null;
            inspectedNodeId = null;
            treeSearchResults = null;
            treeSearch = null;
            // Caps the field at 510 wide, but narrows it on smaller screens. Width 1920 gives
            // min(510, 630) = 510, while Width 1280 gives 310.
            float width = Mathf.Min(510, Width / 2f - 330);
            float x = 270;
            PortShape field = PortWidgets.Shape(screenRoot, "Tree explorer search", x, 106, width, 39,
                new Color(0.055f, 0.11f, 0.1f, 0.96f), new Color(0.035f, 0.075f, 0.07f, 0.96f), 9, PortWidgets.TealLight, 1.5f);
            field.raycastTarget = true;
            InputField input = field.gameObject.AddComponent<InputField>();
            Text content = PortWidgets.Text(field.transform, "Query", "", 13, 4, width - 26, 31, 16, Color.white, TextAnchor.MiddleLeft, false);
            Text hint = PortWidgets.Text(field.transform, "Placeholder", "Skill im Baum suchen…", 13, 4, width - 26, 31, 15, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            hint.fontStyle = FontStyle.Italic;
            input.textComponent = content;
            input.placeholder = hint;
            input.contentType = InputField.ContentType.Standard;
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 48;
            // Every edit rebuilds the result list, so results follow the query as the user types.
            input.onValueChanged.AddListener(_ => RebuildTreeSearch());
            input.onEndEdit.AddListener(_ =>
            {
                // onEndEdit also fires when focus is lost. Checking for Return or KeypadEnter
                // commits the search only when the user actually pressed Enter.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    CommitTreeSearch();
            });
            treeSearch = input;
            // The results box starts with zero height and stays inactive until RebuildTreeSearch
            // has a query to show.
            treeSearchResults = PortWidgets.Rect(screenRoot, "Tree explorer results", x, 150, width, 0);
            treeSearchResults.gameObject.SetActive(false);
            nextExplorerRefresh = 0;
            // Re-applies a pinned path from the main tree when the explorer is rebuilt; a pinned
            // class tree path is left alone here.
            if (pinnedNodeId != null && !pinnedClassTree) ApplyPinnedTreePath();
        }
        /// <summary>
        /// Reuses an existing input component, so repeated calls on the same shape do not stack
        /// handlers. It points the component at the two-argument OpenTreeInspector.
        /// </summary>
        private void AttachNodeExplorer(GameObject shape, string id, bool classTree)
        {
            if (shape == null) return;
            PortNodeInspectInput input = shape.GetComponent<PortNodeInspectInput>();
            if (input == null) input = shape.AddComponent<PortNodeInspectInput>();
            input.nodeId = id;
            input.classTree = classTree;
            input.inspect = OpenTreeInspector;
        }
        /// <summary>
        /// Fills up to six results in two passes. The first pass matches the localized or plain
        /// name against the query; the second matches descriptions and only fills the slots still
        /// free. Only visible nodes count.
        /// </summary>
        private void RebuildTreeSearch()
        {
            if (treeSearchResults == null || treeSearch == null) return;
            PortWidgets.Clear(treeSearchResults);
            explorerResults.Clear();
            string query = treeSearch.text.Trim();
            // An empty or blank query, or any screen other than the skill tree, hides the box
            // instead of listing results.
            if (query.Length == 0 || currentScreen != "skillTree")
            {
                treeSearchResults.gameObject.SetActive(false);
                return;
            }
            foreach (PortTreeNode node in game.CampTree191)
            {
                if (!Flag("IsVisible", node.id)) continue;
                PortDef def = PortCatalog.Find(node.id);
                if (def == null || (!PortLocalization142.MatchesSearch142(CampUpgradeName192(def), node.id, query) && !PortLocalization142.MatchesSearch142(def.name, node.id, query))) continue;
                explorerResults.Add(node.id);
                if (explorerResults.Count == 6) break;
            }
            if (explorerResults.Count < 6)
            foreach (PortTreeNode node in game.CampTree191)
            {
                // Skips nodes already found by name, so a node matching both its name and its
                // description appears once.
                if (!Flag("IsVisible", node.id) || explorerResults.Contains(node.id)) continue;
                PortDef def = PortCatalog.Find(node.id);
                if (def == null || !PortLocalization142.MatchesSearch142(def.desc, null, query)) continue;
                explorerResults.Add(node.id);
                if (explorerResults.Count == 6) break;
            }
            // Keeps at least one row so the empty-result message has room. Three results give a
            // height of 3*42+7 = 133.
            int rows = Mathf.Max(1, explorerResults.Count);
            treeSearchResults.sizeDelta = new Vector2(treeSearchResults.sizeDelta.x, rows * 42 + 7);
            treeSearchResults.gameObject.SetActive(true);
            PortShape box = PortWidgets.Shape(treeSearchResults, "Search result plate", 0, 0,
                treeSearchResults.rect.width, rows * 42 + 7, new Color(0.04f, 0.075f, 0.07f, 0.97f),
                new Color(0.03f, 0.055f, 0.05f, 0.97f), 8, PortWidgets.TealLight, 1f);
            box.raycastTarget = true;
            if (explorerResults.Count == 0)
            {
                PortWidgets.Text(box.transform, "No skill result", "Kein sichtbarer Knoten gefunden",
                    12, 5, box.rectTransform.rect.width - 24, 38, 14, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
                return;
            }
            for (int i = 0; i < explorerResults.Count; i++)
            {
                string id = explorerResults[i];
                PortDef def = PortCatalog.Find(id);
                string label = CampUpgradeName192(def) + "   ·   " + Level(id) + "/" + game.TreeMaximum197(def);
                // Rows sit 42 units apart starting at 5, with alternating colours. The id is
                // declared inside the loop, so each button's callback opens its own node.
                PortWidgets.Button(box.transform, "Search result " + id, label, 6, 5 + i * 42,
                    box.rectTransform.rect.width - 12, 37, () =>
                    {
                        // Clearing the text fires onValueChanged, which hides the result box.
                        // Deselecting then takes keyboard focus off the field before the inspector
                        // opens and centres the node.
                        treeSearch.text = "";
                        EventSystem.current?.SetSelectedGameObject(null);
                        OpenTreeInspector(id, false, true);
                    }, i % 2 == 0 ? PortWidgets.TealDark : PortWidgets.PanelTop, null, 14);
            }
        }
        /// <summary>
        /// Returns "Skill" for null or empty input. The name is kept whole when it has no space or
        /// starts with a letter or digit; otherwise the first word is dropped. For example, "★
        /// Feuer" becomes "Feuer".
        /// </summary>
        private static string ExplorerName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return "Skill";
            int split = fullName.IndexOf(' ');
            return split < 0 || char.IsLetterOrDigit(fullName, 0) ? fullName : fullName.Substring(split + 1);
        }
        private void OpenTreeInspector(string id, bool classTree)
        {
            OpenTreeInspector(id, classTree, false);
        }
        /// <summary>
        /// Opens the inspector only on the skill tree screen and outside combat. For the class
        /// tree, the classTree overlay must be open. For the main tree, no overlay may be open and
        /// the node must be visible.
        /// </summary>
        private void OpenTreeInspector(string id, bool classTree, bool focus)
        {
            if (currentScreen != "skillTree" || game.State.inCombat) return;
            if (classTree ? overlay == null || modalId != "classTree" : overlay != null || !game.IsVisible(id)) return;
            PortDef def = PortCatalog.Find(id);
            if (def == null) return;
            HideTooltip();
            if (focus) FocusTreeExplorerNode(id, classTree);
            if (treeInspector != null)
            {
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the old panel at once.
                treeInspector.gameObject.SetActive(false);
                Destroy(treeInspector.gameObject);
            }
            inspectedNodeId = id;
            inspectedClassTree = classTree;
            RectTransform parent = classTree ? overlay : screenRoot;
            // Centres a panel up to 640 wide. Width 1920 gives width 640 and x 640, while Width
            // 1200 gives width 580.
            float width = Mathf.Min(640, Width - 620), x = Width / 2 - width / 2;
            PortShape box = PortWidgets.Shape(parent, "Tree inspector " + id, x, Height - 280, width, 260,
                new Color(0.075f, 0.13f, 0.12f, 0.98f), new Color(0.04f, 0.085f, 0.08f, 0.98f), 13, PortWidgets.Amber, 2);
            box.raycastTarget = true;
            treeInspector = box.rectTransform;
            inspectorName = PortWidgets.Text(box.transform, "Inspected skill", CampUpgradeName192(def), 18, 9,
                width - 36, 32, 21, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            inspectorDescription = PortWidgets.Text(box.transform, "Skill description",
                def.desc ?? "", 18, 44, width - 36, 49, 15, Color.white, TextAnchor.UpperLeft);
            inspectorStatus = PortWidgets.Text(box.transform, "Skill state", "", 18, 99, width - 36, 24, 14,
                PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            inspectorCost = PortWidgets.Text(box.transform, "Skill cost", "", 18, 126, width - 36, 22, 14,
                PortWidgets.Muted, TextAnchor.MiddleLeft);
            inspectorEffect = PortWidgets.Text(box.transform, "Next skill effect", "", 18, 153, width - 36, 44, 14,
                PortWidgets.Muted, TextAnchor.UpperLeft);
            // In smokeMode with no loot output, the panel gets four buttons: buy, pin path, centre
            // and close. Otherwise it gets only buy and close, and inspectorPin is null, so
            // UpdateTreeInspector skips the pin label.
            if (smokeMode && lootOutput192 == null)
            {
                // Four buttons with 10-unit gaps after an 18-unit margin. Width 640 gives each
                // button 145.75, and the buy button is held to at least 130.
                float innerButtonWidth = (width - 57f) / 4f;
                inspectorBuy = PortWidgets.Button(box.transform, "Inspector buy " + id, "Kaufen", 18, 211,
                    Mathf.Max(130, innerButtonWidth), 36,
                    BuyInspectedNode, PortWidgets.Teal, PortWidgets.TealDark, 14);
                inspectorPin = PortWidgets.Button(box.transform, "Inspector pin path", "Pfad verfolgen",
                    28 + innerButtonWidth, 211, innerButtonWidth, 36, ToggleInspectedPath,
                    PortWidgets.AmberDark, PortWidgets.Rust, 14);
                PortWidgets.Button(box.transform, "Inspector focus node", "Zentrieren", 38 + 2f * innerButtonWidth, 211,
                    innerButtonWidth, 36, () => FocusTreeExplorerNode(inspectedNodeId, inspectedClassTree),
                    PortWidgets.TealDark, PortWidgets.TealDark, 14);
                PortWidgets.Button(box.transform, "Inspector close", "Schließen", 48 + 3f * innerButtonWidth, 211,
                    innerButtonWidth, 36, CloseTreeInspector, PortWidgets.Rust, PortWidgets.AmberDark, 14);
            }
            else
            {
                // Two buttons split the width. Width 640 gives 297 each, so close starts at 28+297
                // = 325.
                float innerButtonWidth = (width - 46f) / 2f;
                inspectorBuy = PortWidgets.Button(box.transform, "Inspector buy " + id, "Kaufen", 18, 211,
                    innerButtonWidth, 36, BuyInspectedNode, PortWidgets.Teal, PortWidgets.TealDark, 14);
                inspectorPin = null;
                PortWidgets.Button(box.transform, "Inspector close", "Schließen", 28 + innerButtonWidth, 211,
                    innerButtonWidth, 36, CloseTreeInspector, PortWidgets.Rust, PortWidgets.AmberDark, 14);
            }
            // Texts are created empty above and filled here from current state. The pinned path is
            // then redrawn for the new panel.
            UpdateTreeInspector();
            ApplyPinnedTreePath();
        }
        /// <summary>
        /// Removes only the panel; any pinned path stays as it is.
        /// </summary>
        private void CloseTreeInspector()
        {
            if (treeInspector != null)
            {
                treeInspector.gameObject.SetActive(false);
                Destroy(treeInspector.gameObject);
            }
            treeInspector = null;
            inspectedNodeId = null;
        }
        private void BuyInspectedNode()
        {
            // The id and tree kind are copied up front because the calls below reopen the
            // inspector and reset these fields.
            string id = inspectedNodeId;
            bool classTree = inspectedClassTree;
            if (id == null || game.State.inCombat || !Flag("CanBuy", id)) return;
            // The tutorial snapshot and the audio object are both taken before BuyNode, while the
            // node still has its old level. A failed purchase returns without refreshing anything.
            PortTutorialPurchase132 before = CaptureTutorialPurchase132(id);
            BeforeUpgrade194 audio = new BeforeUpgrade194(game, id);
            if (!game.BuyNode(id)) return;
            ObserveTutorialPurchase132(id, before);
            if (classTree)
            {
                // The class tree overlay is redrawn and the inspector reopened on it. The node's
                // button is then found again so it can pulse.
                ShowClassTree();
                OpenTreeInspector(id, true);
                PortNodeInspectInput button = overlay == null ? null : overlay.GetComponentsInChildren<PortNodeInspectInput>(true).FirstOrDefault(n => n.nodeId == id);
                if (button != null) PortNodePulse.Play(button.GetComponent<Button>(), true);
                RecordProgressPurchase194(id, audio, button != null ? button.GetComponent<Button>() : null);
            }
            else
            {
                Refresh();
                // If the node has no button, pulsedButton stays null and that null is passed on to
                // RecordProgressPurchase194.
                if (nodeButtons.TryGetValue(id, out Button pulsedButton)) PortNodePulse.Play(pulsedButton, true);
                RecordProgressPurchase194(id, audio, pulsedButton);
                UpdateTreeInspector();
                // Rebuilds the search list as well, because its labels show each node's level and
                // maximum.
                RebuildTreeSearch();
            }
        }
        /// <summary>
        /// Refreshes the open panel. Nothing happens when no panel is open or the node id is not in
        /// the catalog.
        /// </summary>
        private void UpdateTreeInspector()
        {
            if (treeInspector == null || inspectedNodeId == null) return;
            PortDef def = PortCatalog.Find(inspectedNodeId);
            if (def == null) return;
            int level = Level(inspectedNodeId);
            int maximum = game.TreeMaximum197(def);
            bool maximum_level = level >= maximum;
            bool unlocked = Flag("IsUnlocked", inspectedNodeId);
            bool can_buy = Flag("CanBuy", inspectedNodeId);
            if (def.category == "weapon")
            {
                string weaponDetail = WeaponDescription201(def);
                inspectorDescription.text = string.IsNullOrEmpty(weaponDetail) ? "Waffenstufen verstärken die gemeinsame Schadensbasis vor Boni." : weaponDetail;
            }
            int guardianStage = def.category == "weapon" ? game.MissingWeaponGuardian201(inspectedNodeId) : 0;
            // Picks the first matching status in this order: max level, hidden, missing
            // prerequisite, buyable, or check cost. A missing weapon guardian stage, or the
            // celestial node with fewer than 3 prestige, then replaces it.
            string status = maximum_level ? "MAX LEVEL" : !Flag("IsVisible", inspectedNodeId) ? "NOCH VERBORGEN"
                : !unlocked ? "VORAUSSETZUNG FEHLT" : can_buy ? "KAUFBAR" : "KOSTEN PRÜFEN";
            if (guardianStage > 0) status = StageRequired198(guardianStage);
            else if (inspectedNodeId == "celestial" && !maximum_level && game.State.totalPrestigeEarned < 3)
                status = "3 PRESTIGE ERFORDERLICH";
            inspectorStatus.text = "Stufe " + level + " / " + maximum + "   ·   " + status;
            inspectorStatus.color = can_buy ? PortWidgets.TealLight : maximum_level ? PortWidgets.Amber : PortWidgets.Muted;
            PortLootUpgrade loot = PortLootTree192.Find(inspectedNodeId);
            // Picks the first matching cost text in this order: max level, a waiting spear rank
            // hint, a loot price, or the plain coin cost of the next level.
            inspectorCost.text = maximum_level ? "Alle Stufen erworben" : SpearWaiting194(def.id) ? SpearRankHint194()
                : loot != null ? LootPrice192(game, loot) : "Nächste Stufe: " + PortWidgets.Number(Cost(inspectedNodeId)) + " Coins";
            string effect = loot != null ? LocalizedLootEffect192(loot)
                : def.category == "skill" ? SkillEffectText(def.id, Mathf.Min(def.maxLevel, level + 1)) : def.desc;
            string weaponStrike = StrikePreview197(def);
            // Weapons show a strike preview when one exists. Otherwise they show their base damage
            // share now and after the next level; baseDamage 5 at level 2 gives "10 → 15".
            inspectorEffect.text = def.category == "weapon" ? weaponStrike.Length > 0 ? weaponStrike
                : "Beitrag zur Waffenbasis: " + PortWidgets.Number(def.baseDamage * level)
                + (!maximum_level ? " → " + PortWidgets.Number(def.baseDamage * (level + 1)) : "")
                : maximum_level ? "Effekt: " + def.desc : "Nächster Effekt: " + effect;
            // Buying is blocked in combat even when CanBuy allows it.
            inspectorBuy.interactable = can_buy && !game.State.inCombat;
            inspectorBuy.GetComponentInChildren<Text>().text = maximum_level ? "MAX LEVEL" : level > 0 ? "Verbessern" : "Kaufen";
            if (inspectorPin != null)
                inspectorPin.GetComponentInChildren<Text>().text = pinnedNodeId == inspectedNodeId
                && pinnedClassTree == inspectedClassTree ? "Pfad lösen" : "Pfad verfolgen";
        }
        /// <summary>
        /// Finds the node's input on the class tree overlay, including inactive objects, or through
        /// nodeButtons on the main tree. It then scrolls that tree's pan content so the node centre
        /// sits at the content origin.
        /// </summary>
        private void FocusTreeExplorerNode(string id, bool classTree)
        {
            PortNodeInspectInput target = null;
            if (classTree)
            {
                if (overlay != null) target = overlay.GetComponentsInChildren<PortNodeInspectInput>(true).FirstOrDefault(n => n.nodeId == id);
            }
            else if (nodeButtons.TryGetValue(id, out Button button) && button != null)
            {
                target = button.GetComponent<PortNodeInspectInput>();
            }
            if (target == null) return;
            PortTreePan pan = target.GetComponentInParent<PortTreePan>();
            if (pan == null || pan.content == null) return;
            RectTransform rect = target.GetComponent<RectTransform>();
            Vector3 center = pan.content.InverseTransformPoint(rect.TransformPoint(rect.rect.center));
            // Offsets the content by the node centre scaled by the current zoom. A centre of (200,
            // -50) at zoom 1.5 moves the content to (-300, 75).
            pan.content.anchoredPosition = new Vector2(-center.x * pan.zoom, -center.y * pan.zoom);
        }
        private void ToggleInspectedPath()
        {
            if (inspectedNodeId == null) return;
            // Pressing the pin button on the node already pinned in the same tree unpins it.
            // Otherwise this node becomes the pin, replacing any earlier one.
            if (pinnedNodeId == inspectedNodeId && pinnedClassTree == inspectedClassTree)
            {
                pinnedNodeId = null;
            }
            else
            {
                pinnedNodeId = inspectedNodeId;
                pinnedClassTree = inspectedClassTree;
            }
            // Redraws the path first, then updates the panel so the button label matches the new
            // pin state.
            ApplyPinnedTreePath();
            UpdateTreeInspector();
        }

    }
}
