/*
 * Handles two things on the PortApp screen: skill tree exploration and the first-path tutorial
 * practice. For exploration, a throttled refresh keeps the inspector current, lets Enter open the
 * first search result, and highlights the path from the tree root to a pinned node. For the
 * tutorial, TickTutorialPractice132 drives the practice model each frame. It then shows either the
 * modal guide dialogue or a small floating card. Button callbacks capture the practice instance,
 * its generation and the current overlay or card, so clicks from a superseded session do nothing.
 * A command-line mode can also redirect the save profile into an isolated Logs folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Before anything else, this undoes the previous highlight by pushing every branch from
        /// the last run back to its state-driven look through SetState. It then clears the list, so
        /// every return below leaves no stale amber path behind.
        /// </summary>
        private void ApplyPinnedTreePath()
        {
            foreach (PortTreeBranch branch in highlightedTreeBranches)
                if (branch != null) branch.SetState(Level(branch.fromId), Level(branch.toId), Flag("IsUnlocked", branch.toId), Flag("CanBuy", branch.toId));
            highlightedTreeBranches.Clear();
            if (pinnedNodeId == null) return;
            // A class-tree pin is only meaningful while the class-tree modal is open, so the pin
            // is dropped once that modal is gone or replaced.
            if (pinnedClassTree && (overlay == null || modalId != "classTree")) { pinnedNodeId = null; return; }
            PortTreeNode[] nodes = pinnedClassTree
                ? PortCatalog.ClassTrees.Where(n => n.classOnly == game.State.currentClass).ToArray()
                : game.CampTree191;
            // The class tree starts at its first node whose id ends in "Gate", and the camp tree
            // always starts at "sword". A class tree without a Gate node gets no highlight.
            string root = pinnedClassTree ? nodes.FirstOrDefault(n => n.id.EndsWith("Gate", StringComparison.Ordinal))?.id : "sword";
            if (root == null) return;
            // ToDictionary throws if two nodes share an id, so node ids must be unique within the
            // chosen tree.
            var byId = nodes.ToDictionary(n => n.id);
            var parents = new Dictionary<string, string>();
            var queue = new Queue<string>();
            // The breadth-first search uses parents as its visited set. The root maps to null,
            // which is where the later back-walk stops.
            queue.Enqueue(root); parents[root] = null;
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                // Stopping as soon as the pinned node is dequeued keeps the path found with the
                // fewest hops. Connections to ids outside this tree are ignored, so every queued
                // id is a key in byId.
                if (id == pinnedNodeId) break;
                foreach (string next in byId[id].connections)
                    if (byId.ContainsKey(next) && !parents.ContainsKey(next)) { parents[next] = id; queue.Enqueue(next); }
            }
            // A pinned node that the search cannot reach from the root gets no highlight.
            if (!parents.ContainsKey(pinnedNodeId)) return;
            var edges = new HashSet<string>();
            // This walks from the pinned node back to the root and stores each step as a directed
            // "parent␟child" key joined by the unit-separator character. For example, the path
            // sword→a→b gives "sword␟a" and "a␟b", and only branches drawn in that direction
            // match.
            for (string id = pinnedNodeId; parents[id] != null; id = parents[id]) edges.Add(parents[id] + "\u001f" + id);
            // Class-tree branches are found under the overlay, including inactive ones. Camp-tree
            // branches come from the stored connection objects.
            var branches = pinnedClassTree
                ? (IEnumerable<PortTreeBranch>)overlay.GetComponentsInChildren<PortTreeBranch>(true)
                : treeConnections.Where(c => c.Item1 != null).Select(c => c.Item1.GetComponent<PortTreeBranch>());
            foreach (PortTreeBranch branch in branches)
            {
                if (branch == null || !edges.Contains(branch.fromId + "\u001f" + branch.toId)) continue;
                // Both the top and bottom gradient colors are set, and SetVerticesDirty forces a
                // mesh rebuild. Each recolored branch is recorded so the next call can restore it.
                branch.track.color = new Color(PortWidgets.Amber.r, PortWidgets.Amber.g, PortWidgets.Amber.b, 0.98f);
                branch.track.bottomColor = branch.track.color; branch.track.SetVerticesDirty(); highlightedTreeBranches.Add(branch);
            }
        }

        /// <summary>
        /// Runs only on the skill tree screen. The Enter check runs on every call because
        /// GetKeyDown is only true for one frame. The remaining work is limited to once every 0.2 s
        /// of unscaled time, so it keeps running while the game is paused.
        /// </summary>
        private void RefreshTreeExplorer()
        {
            if (currentScreen != "skillTree" || game == null || game.State == null) return;
            if (treeSearch != null && treeSearch.isFocused && explorerResults.Count > 0 && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) CommitTreeSearch();
            if (Time.unscaledTime < nextExplorerRefresh) return;
            nextExplorerRefresh = Time.unscaledTime + 0.2f;
            // An overlay that has gone away means the class tree was closed, so its pin is dropped
            // before the inspector updates.
            if (pinnedClassTree && overlay == null) pinnedNodeId = null;
            UpdateTreeInspector();
            if (pinnedNodeId != null) ApplyPinnedTreePath();
        }
        /// <summary>
        /// Opens the top search result. Input is suppressed for this frame so the same Enter press
        /// does not also reach other desktop bindings. The field is cleared and deselected before
        /// the inspector opens.
        /// </summary>
        private void CommitTreeSearch()
        {
            if (treeSearch == null || explorerResults.Count == 0) return;
            desktopInput?.SuppressThisFrame();
            string id = explorerResults[0];
            treeSearch.text = "";
            EventSystem.current?.SetSelectedGameObject(null);
            OpenTreeInspector(id, false, true);
        }
        /// <summary>
        /// Returns a fresh snapshot of the practice for the current game, or the default snapshot
        /// when no practice exists.
        /// </summary>
        public PortTutorialSnapshot132 TutorialPractice132
        { get { return tutorialPractice132 == null ? default(PortTutorialSnapshot132) : tutorialPractice132.Snapshot(game); } }
        private bool TutorialActive132
        { get { return TutorialPractice132.Phase != PortTutorialPhase132.Inactive; } }
        /// <summary>
        /// Closes any open guide modal and releases its input lease first, then replaces the
        /// practice with a new one and resets the dialogue, pending-start and card-phase state. The
        /// practice is bound only for a journey with LegacyOpeningProbe191 set. Otherwise it stays
        /// unbound, and the next tick hides the card.
        /// </summary>
        private void BeginTutorialPractice132(bool journey) {
            if (modalId == GuideModal81) { onboardingLease81?.Release(); onboardingLease81 = null; CloseModal(); }
            HideTutorialCard132(); tutorialPractice132 = new PortTutorialPractice132();
            tutorialDialogue132 = false; tutorialPendingStart132 = false;
            tutorialCardPhase132 = PortTutorialPhase132.Inactive;
            if (journey && LegacyOpeningProbe191) tutorialPractice132.Bind(game, true);
        }
        private void DisposeTutorialPractice132() {
            if (modalId == GuideModal81) CloseTutorialDialogue132();
            tutorialPractice132?.Invalidate(); tutorialPractice132 = null; HideTutorialCard132();
            tutorialDialogue132 = tutorialPendingStart132 = false;
        }
        /// <summary>
        /// Both purchase hooks swallow exceptions, so a tutorial failure never interrupts a real
        /// purchase. Capture returns null when no practice exists or the capture throws.
        /// </summary>
        private PortTutorialPurchase132 CaptureTutorialPurchase132(string id) { try { return tutorialPractice132 == null ? null : tutorialPractice132.CapturePurchase(game, id); } catch (Exception) { return null; } }
        private void ObserveTutorialPurchase132(string id, PortTutorialPurchase132 receipt) { try { tutorialPractice132?.ObservePurchase(game, id, receipt, true); } catch (Exception) { } }
        private void ObserveTutorialCombat132(string evt) { tutorialPractice132?.Combat(game, evt); }

        /// <summary>
        /// SetActive(false) hides the card at once, because Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        private void HideTutorialCard132() {
            if (tutorialCard132 != null) { tutorialCard132.gameObject.SetActive(false); Destroy(tutorialCard132.gameObject); }
            tutorialCard132 = null;
        }
        /// <summary>
        /// A null result here makes every bound guide action refuse to run.
        /// </summary>
        private string TutorialPath132() {
            try { return Path.GetFullPath(game.ProfileSavePath); } catch (Exception) { return null; }
        }
        /// <summary>
        /// Captures the game, its state, the full save path, the practice instance, its generation
        /// and the overlay at the moment the button is built. The returned delegate runs the action
        /// only if all of these still match and the game is a journey. The paths are compared
        /// case-insensitively. A button surviving from an earlier profile or session therefore does
        /// nothing.
        /// </summary>
        private Action BoundGuideAction132(Action action) {
            PortGame owner = game; PortState state = game.State; string path = TutorialPath132();
            PortTutorialPractice132 model = tutorialPractice132; int generation = TutorialPractice132.Generation;
            RectTransform guideOverlay = overlay;
            return delegate {
                if (owner == null || (object)game != owner || game.State != state || !game.IsJourney || path == null ||
                    !string.Equals(path, TutorialPath132(), StringComparison.OrdinalIgnoreCase) || model != tutorialPractice132 ||
                    generation != TutorialPractice132.Generation || (object)guideOverlay != overlay) return;
                ConsumeOnboardingInput81(); action();
            };
        }
        private void CloseTutorialDialogue132() {
            ConsumeOnboardingInput81();
            onboardingLease81?.Release(); onboardingLease81 = null;
            EventSystem.current?.SetSelectedGameObject(null);
            if (modalId == GuideModal81) CloseModal();
            tutorialDialogue132 = false;
        }
        /// <summary>
        /// Proceeds only if the practice accepts the inspect step. It then closes the dialogue,
        /// reopens the tree inspector on "sword" and forces the card to rebuild.
        /// </summary>
        private void InspectTutorialSword132() {
            if (tutorialPractice132 == null || !tutorialPractice132.Inspect(game)) return;
            CloseTutorialDialogue132();
            CloseTreeInspector();
            OpenTreeInspector("sword", false, true);
            RenderTutorialCard132(true);
        }
        /// <summary>
        /// Order matters here. The welcome screen disposes the practice. An unbound practice hides
        /// the card and invalidates itself only if a guide dialogue is showing. Only a bound
        /// practice is ticked. An inactive phase hides everything. PurchaseConfirmed outside combat
        /// and with no overlay switches to the dialogue and skips the card.
        /// </summary>
        private void TickTutorialPractice132() {
            if (tutorialPractice132 == null) return;
            if (currentScreen == "welcome") { DisposeTutorialPractice132(); return; }
            if (!tutorialPractice132.IsBound(game)) { HideTutorialCard132(); if (tutorialDialogue132 || LegacyOpeningProbe191 && modalId == GuideModal81) { tutorialPractice132.Invalidate(); CloseTutorialDialogue132(); onboardingCoaching81 = false; } return; }
            tutorialPractice132.Tick(game);
            if (!TutorialActive132) { HideTutorialCard132(); if (tutorialDialogue132) { CloseTutorialDialogue132(); onboardingCoaching81 = false; } return; }
            if (TutorialPractice132.Phase == PortTutorialPhase132.PurchaseConfirmed && overlay == null && !game.State.inCombat) { CloseTreeInspector(); ShowTutorialDialogue132(); return; }
            RenderTutorialCard132(false);
        }
        private void ShowTutorialDialogue132() {
            // Does nothing while combat is running, pending or automatic, so the modal never
            // covers a fight.
            if (!TutorialActive132 || game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active) return;
            ConsumeOnboardingInput81(); HideTutorialCard132();
            onboardingButtons81.Clear(); onboardingSkipFailed81 = false;
            onboardingLease81?.Release(); onboardingLease81 = null;
            PortTutorialSnapshot132 snapshot = TutorialPractice132; var phase = snapshot.Phase;
            // The modal title depends on the phase. The panel is requested at 1000×580, and the
            // widgets below are placed from the rect it actually gets, measured from its bottom
            // edge.
            RectTransform panel = Modal(phase == PortTutorialPhase132.PurchaseConfirmed ? "TWEAK · AM PFAD" : "BRISATO VALE · DER ERSTE PFAD", GuideModal81, 1000f, 580f, false);
            tutorialDialogue132 = true;
            // The input lease lives on the modal's overlay object and is released again by
            // CloseTutorialDialogue132 or by the next ShowTutorialDialogue132.
            onboardingLease81 = overlay.gameObject.AddComponent<PortGuideInputLease81>(); onboardingLease81.Acquire();
            float panelWidth = panel.rect.width, panelHeight = panel.rect.height;
            DrawFirstPathDialogue170(panel, snapshot);
            onboardingSaveStatus81 = PortWidgets.Text(panel, "Brisato guide save status",
                "Die sechs Wegweiserkapitel bleiben im Lager aufrufbar.", 24f, panelHeight - 113f, panelWidth - 48f, 38f, 14, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            GuideButton81(panel, "Brisato skip", "ÜBERSPRINGEN", 24f, panelHeight - 65f, 170f, 42f, () => FinishOnboarding81(false), PortWidgets.TealDark);
            // Arrival has no back button. In PurchaseConfirmed the label offers another upgrade
            // while the sword is below its max level, and otherwise offers to view the blade.
            // Clicking it returns to guide page 2 in MovementBriefing and opens the sword
            // inspector in every other phase.
            if (phase != PortTutorialPhase132.Arrival)
                GuideButton81(panel, "Brisato previous", phase == PortTutorialPhase132.PurchaseConfirmed ? snapshot.SwordLevel < PortCatalog.Find("sword").maxLevel ? "Improve again" : "View blade" : "ZURÜCK", 210f, panelHeight - 65f, 330f, 42f, delegate
                { if (phase == PortTutorialPhase132.MovementBriefing) { CloseTutorialDialogue132(); ShowOnboardingGuide81(2); } else InspectTutorialSword132(); }, PortWidgets.TealDark);
            string nextLabel = phase == PortTutorialPhase132.Arrival || phase == PortTutorialPhase132.Purchase ? "KLINGE ANSEHEN" : phase == PortTutorialPhase132.PurchaseConfirmed ? "WEITER ZUR JAGD" : "JAGD VORBEREITEN";
            // Arrival and Purchase lead to the sword. PurchaseConfirmed advances the briefing and
            // redraws the dialogue for the new phase. Any other phase marks a pending start and
            // finishes onboarding, and TutorialDismissed132 then turns that flag into a combat
            // request.
            var primary = GuideButton81(panel, "Brisato next", nextLabel, 558f, panelHeight - 65f, panelWidth - 582f, 42f, delegate
            {
                if (phase == PortTutorialPhase132.Arrival || phase == PortTutorialPhase132.Purchase) InspectTutorialSword132();
                else if (phase == PortTutorialPhase132.PurchaseConfirmed) { if (tutorialPractice132.Briefing(game)) ShowTutorialDialogue132(); }
                else { tutorialPendingStart132 = true; FinishOnboarding81(true); }
            }, PortWidgets.AmberDark);
            EventSystem.current?.SetSelectedGameObject(primary.gameObject);
        }
        /// <summary>
        /// Finds the guide buttons by name and relabels them for a failed save. Their listeners are
        /// replaced with bound actions, so a retry or dismiss from a stale dialogue is ignored.
        /// Skip becomes "close for this session only", and the primary button becomes a retry.
        /// </summary>
        private void TutorialSaveFailed132()
        {
            if (onboardingSaveStatus81 != null) { onboardingSaveStatus81.text = "Noch nicht gesichert. " + (TutorialPractice132.NewPurchase ? "Die echte Verbesserung bleibt bestehen. " : "") + "Erneut sichern oder nur für diese Sitzung schließen."; onboardingSaveStatus81.color = PortWidgets.Coral; }
            var skip = onboardingButtons81.Find(b => b != null && b.name == "Brisato skip");
            if (skip != null) { skip.GetComponentInChildren<Text>().text = "NUR JETZT SCHLIESSEN"; skip.onClick.RemoveAllListeners(); Action boundSkip = BoundGuideAction132(() => DismissOnboardingSession81(false)); skip.onClick.AddListener(delegate { boundSkip(); }); }
            var primary = onboardingButtons81.Find(b => b != null && b.name == "Brisato next");
            if (primary != null) { primary.GetComponentInChildren<Text>().text = "ERNEUT SICHERN"; primary.onClick.RemoveAllListeners(); Action bound = BoundGuideAction132(() => FinishOnboarding81(onboardingRetryPractice81)); primary.onClick.AddListener(delegate { bound(); }); EventSystem.current?.SetSelectedGameObject(primary.gameObject); }
        }

        /// <summary>
        /// When practice is false, the practice is invalidated and the card is hidden. When a start
        /// is pending, combat is requested only if the practice reports Ready. Otherwise a fresh
        /// practice is created, and the dialogue reopens only if it binds.
        /// </summary>
        private void TutorialDismissed132(bool practice) {
            tutorialDialogue132 = false;
            if (!practice) { tutorialPendingStart132 = false; tutorialPractice132?.Invalidate(); HideTutorialCard132(); return; }
            if (tutorialPendingStart132) {
                tutorialPendingStart132 = false;
                if (tutorialPractice132 != null && tutorialPractice132.Ready(game)) { HideTutorialCard132(); RequestCombat(); }
                return;
            }
            tutorialPractice132 = new PortTutorialPractice132(); if (tutorialPractice132.Bind(game, false)) ShowTutorialDialogue132();
        }
        private void RenderTutorialCard132(bool force) {
            PortTutorialSnapshot132 snapshot = TutorialPractice132; var phase = snapshot.Phase;
            // The card is hidden whenever the tutorial is inactive, no screen root exists, an
            // overlay is open or a combat choice is pending. In combat it is also hidden unless
            // the phase is HuntMovement or Complete, or whenever combat skills are visible.
            if (!TutorialActive132 || screenRoot == null || overlay != null || game.State.pendingCombatChoice) { HideTutorialCard132(); return; }
            if (game.State.inCombat && phase != PortTutorialPhase132.HuntMovement && phase != PortTutorialPhase132.Complete) { HideTutorialCard132(); return; }
            if (game.State.inCombat && VisibleCombatSkills().Any()) { HideTutorialCard132(); return; }
            // These phases use the dialogue, so this returns without touching any card that is
            // already shown.
            if (phase == PortTutorialPhase132.Arrival || phase == PortTutorialPhase132.MovementBriefing || phase == PortTutorialPhase132.PurchaseConfirmed) return;
            if (!game.State.inCombat && currentScreen != "skillTree") { HideTutorialCard132(); return; }
            // Unless forced, an existing card for the same phase whose signature is unchanged is
            // kept, which avoids rebuilding it on every tick.
            string signature = FirstPathCardSignature170(snapshot);
            if (!force && tutorialCard132 != null && tutorialCardPhase132 == phase &&
                tutorialCard132.GetComponent<PortFirstPathCard170>()?.signature == signature) return;
            HideTutorialCard132(); tutorialCardPhase132 = phase;
            bool combat = game.State.inCombat;
            // The first-path card is tried in combat or after a run has started. If it is not
            // rendered, the built-in layout below is used instead.
            if (combat || snapshot.RunGeneration > 0) {
                if (TryRenderFirstPathCard170(snapshot, signature)) return;
            }
            // In combat the card is 176×228 near the right edge. Otherwise its width is min(640,
            // Width − 620), and it is centered. For example, Width = 1920 gives w = 640 and x =
            // 640.
            float w = combat ? 176f : Mathf.Min(640f, Width - 620f), h = combat ? 228 : 128;
            float x = combat ? Width - 199f : Width / 2f - w / 2f, y = combat ? 340f : Height - 420f;
            var shape = PortWidgets.Shape(screenRoot, "Tutorial132 current action", x, y, w, h, new Color(0.045f, 0.090f, 0.080f, 0.97f), new Color(0.030f, 0.065f, 0.055f, 0.97f), 12f, PortWidgets.AmberDark, 1.5f); shape.raycastTarget = true; tutorialCard132 = shape.rectTransform;
            var card = tutorialCard132.gameObject.AddComponent<PortFirstPathCard170>(); card.signature = signature;
            if (phase == PortTutorialPhase132.Purchase) {
                PortWidgets.AllyPortrait(shape.transform, "crazymen", 8f, 5f, 77f, 115f);
                PortWidgets.Text(shape.transform, "Tutorial132 heading", "TWEAK · DEINE KLINGE", 95f, 8f, w - 108f, 25f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
                PortWidgets.Text(shape.transform, "Tutorial132 voice", "Stufe " + snapshot.SwordLevel.ToString() + " / " + PortCatalog.Find("sword").maxLevel.ToString() + " · nächste Verbesserung: " + PortWidgets.Number(snapshot.Cost) + " Coins.\n" + (snapshot.NewPurchase ? "Blade ready." : "Strengthen your blade at camp."), 95f, 36f, w - 108f, 46f, 15, Color.white, TextAnchor.UpperLeft, false);
            } else {
                PortWidgets.Text(shape.transform, "Tutorial132 heading", phase == PortTutorialPhase132.Complete ? "BRISATO · SCHRITT GESEHEN" : "BRISATO · DEIN ERSTER SCHRITT", 12f, 12f, w - 24f, combat ? 58 : 28, combat ? 15 : 17, PortWidgets.Amber, TextAnchor.UpperLeft, true);
                PortWidgets.Text(shape.transform, "Tutorial132 movement evidence",
                    phase == PortTutorialPhase132.Complete ? "Gut so! Mit jedem Klick wählst du deinen nächsten Weg. Für diese Übung brauchst du keinen Sieg."
                     : combat ? "Klicke auf freien Boden. Ein Ziel kostet einen Bewegungsklick. Brisato greift automatisch an."
                     : snapshot.RunGeneration > 0 ? "Die Jagd wurde beendet. Du kannst den Bewegungsversuch ohne Pflichtsieg neu beginnen."
                     : "Die Jagd hat noch nicht begonnen. Du kannst sie erneut vorbereiten.",
                    12f, combat ? 82 : 42, w - 24f, combat ? 128 : 42, combat ? 15 : 16, Color.white, TextAnchor.UpperLeft, false);
            }
            // Action buttons exist only outside combat. Each click first checks the captured
            // practice, generation and card against the current ones, so a click on a replaced
            // card is ignored.
            if (!combat) {
                PortTutorialPractice132 owner = tutorialPractice132;
                int generation = snapshot.Generation; RectTransform generationCard = tutorialCard132;
                PortWidgets.Button(shape.transform, "Tutorial132 action", phase == PortTutorialPhase132.Purchase ? snapshot.NewPurchase ? "WEITER ZUR JAGD" : "KNOTEN ANSEHEN" : phase == PortTutorialPhase132.Complete ? "WEGWEISER" : "JAGD VORBEREITEN", phase == PortTutorialPhase132.Purchase ? 95 : 12, 90f, 210f, 30f, delegate {
                    if (owner != tutorialPractice132 || generation != TutorialPractice132.Generation || (object)generationCard != tutorialCard132 || !TutorialActive132) return;
                    ConsumeOnboardingInput81();
                    if (phase == PortTutorialPhase132.Purchase && !snapshot.NewPurchase) InspectTutorialSword132();
                    else if (phase == PortTutorialPhase132.Complete) ShowOnboardingGuide81(2);
                    else if (tutorialPractice132.Briefing(game)) ShowTutorialDialogue132();
                }, PortWidgets.Teal, PortWidgets.TealDark, 13);
                PortWidgets.Button(shape.transform, "Tutorial132 skip practice", "ÜBERSPRINGEN", w - 150f, 90f, 138f, 30f, delegate {
                    if (owner != tutorialPractice132 || generation != TutorialPractice132.Generation || (object)generationCard != tutorialCard132 || !TutorialActive132) return;
                    // The skip button shows the dialogue first, so FinishOnboarding81 has a guide
                    // modal to close.
                    ConsumeOnboardingInput81(); ShowTutorialDialogue132(); FinishOnboarding81(false);
                }, PortWidgets.TealDark, null, 12);
            }
        }

        /// <summary>
        /// Activates only with -portTutorialPractice132Only. It requires a player build, a
        /// -portSmoke followed by a path, and exactly one "-port…Only" argument, and throws
        /// otherwise.
        /// </summary>
        private void InitializeTutorialPracticeIsolation132() {
            string[] args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portTutorialPractice132Only")) return;
            int smoke = Array.IndexOf(args, "-portSmoke");
            if (Application.isEditor || smoke < 0 || smoke + 1 >= args.Length || args.Count(x => x.StartsWith("-port", StringComparison.Ordinal) && x.EndsWith("Only", StringComparison.Ordinal)) != 1)
                throw new InvalidOperationException("Tutorial132 requires exactly one explicit native isolated scope and -portSmoke output.");
            string output = Path.GetFullPath(args[smoke + 1]);
            // The trailing separator makes the prefix test match the Logs directory itself, so a
            // sibling such as "LogsOld" is rejected. The output must be new or empty.
            string root = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
                throw new InvalidOperationException("Tutorial132 requires a new empty workspace Logs output.");
            Directory.CreateDirectory(output);
            tutorialPracticeOutput132 = output;
            // The GUID in the profile name keeps each startup profile unique inside the output
            // folder. Redirecting SavePathOverride keeps the run from writing to the normal
            // profile.
            tutorialPracticeStartupProfile132 = Path.Combine(output, "tutorial132-startup-" + Guid.NewGuid().ToString("N") + ".profile.json");
            game.SavePathOverride = tutorialPracticeStartupProfile132;
        }

        /// <summary>
        /// Every failure message carries a fixed prefix, so practice-check failures can be picked
        /// out of logs.
        /// </summary>
        private static void Tutorial132Require(bool yes, string message) { if (!yes) throw new InvalidOperationException("PORT_TUTORIAL_PRACTICE132_FAILED: " + message); }
    }
}
