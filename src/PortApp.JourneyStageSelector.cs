/*
 * Provides the journey stage controls and their checks. A side panel shows the selected stage,
 * boss, progress and a one-click route button. A modal grid lets the player pick any of the 25
 * stages. A victory subtitle reflects whether the chronicle is confirmed. JourneyRoute is the
 * shared rule that picks the next stage for both the panel refresh and the button action. Around
 * this sit a capture coroutine and a raycast click helper that check rendered layout and click
 * routing. A startup routine confines a special command-line run to a new, empty output folder and
 * a fresh profile file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that checks the journal overlay after layout and rendering, then writes a
        /// screenshot. Any failed check throws through Journal100Require, which stops the coroutine
        /// before anything is captured.
        /// </summary>
        private IEnumerator Journal100Capture(string output, string file, Journal100Proof p, PortQaFrameCapture batch, bool warning)
        {
            Canvas.ForceUpdateCanvases();
            // Waiting for the end of the frame lets the forced canvas layout reach the rendered
            // frame before sizes are read and the image is taken.
            yield return new WaitForEndOfFrame();
            // Every check flag starts true, so a run with no overlay, or a healthy view with no
            // warning, records passing values.
            Journal100Layout l = new Journal100Layout { file = file, status = fieldJournal.StorageState.ToString(), source = fieldJournal.ViewSource.ToString(), problem = fieldJournal.ProblemCode, warning = warning, records = fieldJournal.Records.Count(), catalog = BestiaryDiscoveredCount, inside = true, textFits = true, retryInside = true, notFalseEmpty = true };
            if (overlay != null)
            {
                // Only active children are searched, and Single throws unless exactly one active
                // text has this name.
                Text count = overlay.GetComponentsInChildren<Text>(false).Single(t => t.name == "Discovery count");
                l.header = count.text;
                // A null result here means no warning band is shown; each branch below requires
                // the opposite state.
                Text band = overlay.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == "Journal storage explanation");
                if (warning)
                {
                    Journal100Require(band != null, "actual readable storage warning");
                    // This gives the effective on-screen size; a 14-point font at scale 0.92 gives
                    // 12.88 pixels, which clears the 12.79 minimum below.
                    l.fontPixels = band.fontSize * canvas.scaleFactor;
                    l.preferredHeight = band.preferredHeight;
                    l.availableHeight = band.rectTransform.rect.height;
                    // The extra 0.1 absorbs float rounding, so text that exactly fills its rect
                    // still counts as fitting.
                    l.textFits = l.preferredHeight <= l.availableHeight + .1f;
                    Vector3[] c = new Vector3[4];
                    band.rectTransform.GetWorldCorners(c);
                    // Every corner must lie within the screen rectangle, so a band that is partly
                    // off-screen fails.
                    l.inside = c.All(v => v.x >= 0 && v.y >= 0 && v.x <= Screen.width && v.y <= Screen.height);
                    Button retry = overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Journal storage retry");
                    ((RectTransform)retry.transform).GetWorldCorners(c);
                    l.retryInside = c.All(v => v.x >= 0 && v.y >= 0 && v.x <= Screen.width && v.y <= Screen.height);
                    // This applies only when the view comes from readable storage: the header must
                    // not show a zero count and must state that it is unavailable.
                    l.notFalseEmpty = fieldJournal.ViewSource != PortJournalViewSource.ReadableStorage || (!l.header.Contains("0 / 33") && l.header.Contains("nicht verfügbar"));
                    Journal100Require(l.fontPixels >= 12.79f && l.textFits && l.inside && l.retryInside && l.notFalseEmpty, "storage text/button layout and unavailable status");
                }
                else Journal100Require(band == null, "healthy view has no warning band");
            }
            // The capture comes after all checks, and the file and layout are appended only if it
            // succeeds, because a failed Require throws first.
            Journal100Require(batch.Capture(Path.Combine(output, file)), "native async capture " + batch.Error);
            p.files.Add(file); p.layouts.Add(l);
        }
        /// <summary>
        /// Simulates a real left click through the event system. The click passes only if the
        /// topmost raycast hit resolves to this exact button, so an overlapping element in front of
        /// it makes the check fail.
        /// </summary>
        private static void Journal100Click(Button button, UnityEngine.EventSystems.EventSystem es, UnityEngine.UI.GraphicRaycaster ray, Journal100Proof p)
        {
            Journal100Require(button != null && button.interactable && button.gameObject.activeInHierarchy, "native interactable target");
            // The raycaster's previous enabled state is restored in the finally block, even when a
            // check throws.
            bool old = ray.enabled;
            try
            {
                ray.enabled = true; Canvas.ForceUpdateCanvases(); RectTransform t = (RectTransform)button.transform;
                // A null camera converts the button's world centre straight to screen coordinates.
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, t.TransformPoint(t.rect.center));
                UnityEngine.EventSystems.PointerEventData d = new UnityEngine.EventSystems.PointerEventData(es) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left, position = screen };
                List<UnityEngine.EventSystems.RaycastResult> hits = new List<UnityEngine.EventSystems.RaycastResult>();
                es.RaycastAll(d, hits);
                // ExecuteHierarchy walks up from the first hit to the nearest click handler and
                // returns that object, or null if none handles the event.
                GameObject handled = hits.Count > 0 ? UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, d, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler) : null;
                p.pointers.Add(button.name + " first=" + (hits.Count > 0 ? hits[0].gameObject.name : "none") + " handler=" + (handled != null ? handled.name : "none"));
                // The raycast counter increases only after the handler identity check passes.
                Journal100Require(handled == button.gameObject, "actual first raycast handler identity " + button.name); p.raycasts++;
            }
            finally { ray.enabled = old; }
        }
        /// <summary>
        /// Every check failure in the journal proof becomes an exception with this fixed prefix, so
        /// callers can find it in logs.
        /// </summary>
        private static void Journal100Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_JOURNAL_GUARD100_FAILED: " + why); }

        /// <summary>
        /// Runs only when the isolation flag is present on the command line. It then requires a
        /// standalone build with the expected application identity. It also requires a -portSmoke
        /// argument followed by a path, and exactly one argument that starts with -port and ends
        /// with Only.
        /// </summary>
        private void InitializeJourney191Isolation()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portJourney191Only")) return;
            int outputIndex = Array.IndexOf(args, "-portSmoke");
            RequireJourney191(!Application.isEditor && Application.companyName == "BrisatoValePlaytest" && Application.productName == "Brisato Vale - Reise 191" && outputIndex >= 0 && outputIndex + 1 < args.Length && args.Count(x => x.StartsWith("-port", StringComparison.Ordinal) && x.EndsWith("Only", StringComparison.Ordinal)) == 1, "one isolated standalone edition");
            string output = Path.GetFullPath(args[outputIndex + 1]);
            // The allowed root is a Logs folder four levels above the data folder. The trailing
            // separator stops a sibling folder whose name merely starts the same way from
            // matching.
            string logs = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The output must be under that root and must be either absent or empty, so an earlier
            // run's files are never mixed in.
            RequireJourney191(output.StartsWith(logs, StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(output) || !Directory.EnumerateFileSystemEntries(output).Any()), "new owned output");
            Directory.CreateDirectory(output); journeyOutput191 = output;
            // A new GUID in the file name, set as the save path, keeps this run's progress in its
            // own profile file.
            journeyProfile191 = Path.Combine(output, string.Format("journey191-{0:N}.profile.json", Guid.NewGuid()));
            game.SavePathOverride = journeyProfile191;
        }
        private static void RequireJourney191(bool yes, string reason) { if (!yes) throw new InvalidOperationException("Journey191: " + reason); }
        /// <summary>
        /// Picks the stage the route button points to. Example with maximum 7: stages 1 to 4 done
        /// and 5 open returns 5 with replay false; stages 1 to 7 done but 8 open returns 7 with
        /// replay true. If all 25 are done, it returns the clamped maximum with replay true when
        /// that maximum is below 25, otherwise 0.
        /// </summary>
        private static int JourneyRoute(int maximum, Func<int, bool> completed, out bool replay, out bool finished)
        {
            // Clamping keeps the result inside 1 to 25, so a maximum of 0 still gives stage 1.
            int top = UnityEngine.Mathf.Clamp(maximum, 1, 25); replay = false; finished = true;
            // Completion is checked over all 25 stages, not just the unlocked range, so finished
            // means the whole journey is done.
            for (int i = 1; i <= 25; i++) if (!completed(i)) finished = false;
            if (finished) { if (top < 25) { replay = true; return top; } return 0; }
            for (int i = 1; i <= top; i++) if (!completed(i)) return i;
            replay = true; return top;
        }
        /// <summary>
        /// Guide data is trusted only in journey mode, with progression available and no victory
        /// still waiting to be saved.
        /// </summary>
        private bool JourneyGuideAvailable => game.IsJourney && legacyJourney != null && legacyJourney.ProgressionAvailable && !legacyJourney.HasPendingVictory;
        /// <summary>
        /// Stage changes are blocked during combat, a pending combat choice or active auto combat.
        /// In journey mode they also need the guide to be available.
        /// </summary>
        private bool JourneyStageSelectionAvailable => !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active && (!game.IsJourney || JourneyGuideAvailable);

        /// <summary>
        /// Builds the adventure panel near the bottom-right corner and keeps the labels and route
        /// button in fields for RefreshJourneyGuide. The refresh at the end fills in their text.
        /// </summary>
        private void AddJourneyAdventure()
        {
            PortShape ritual = Panel("Adventure actions", Width - 270f, Height - 306f, 250f, 296f);
            PortWidgets.Text(ritual.transform, "Adventure heading", "NYRAS REISE", 13f, 5f, 224f, 22f, 15, PortWidgets.Amber, alignment: TextAnchor.MiddleCenter, heavy: true);
            journeyStageLabel = PortWidgets.Text(ritual.transform, "Journey selected stage", "", 15f, 30f, 220f, 20f, 15, PortWidgets.TealLight, alignment: TextAnchor.MiddleCenter, heavy: true);
            journeyBossLabel = PortWidgets.Text(ritual.transform, "Journey selected boss", "", 15f, 54f, 220f, 42f, 16, alignment: TextAnchor.MiddleCenter, heavy: true);
            journeyProgressLabel = PortWidgets.Text(ritual.transform, "Journey recorded progress", "", 15f, 99f, 220f, 22f, 15, PortWidgets.Muted, alignment: TextAnchor.MiddleCenter);
            journeyRouteButton = PortWidgets.Button(ritual.transform, "Journey next stage", "", 15f, 129f, 220f, 34f, SelectJourneyRoute, PortWidgets.Teal, PortWidgets.TealDark, 15);
            PortWidgets.Button(ritual.transform, "Select Level", "Etappen wählen", 15f, 171f, 220f, 34f, ShowStages, PortWidgets.Teal, PortWidgets.TealDark, 15);
            PortWidgets.Button(ritual.transform, "Start Combat", "Jagd beginnen", 15f, 213f, 220f, 38f, RequestCombat, PortWidgets.AmberDark, PortWidgets.Rust, 18);
            journeyMovementLabel = PortWidgets.Text(ritual.transform, "Journey movement capacity", "", 15f, 252f, 220f, 37f, 14, PortWidgets.TealLight, alignment: TextAnchor.MiddleCenter);
            autoButton = PortWidgets.Button(ritual.transform, "Auto Hunt", "Auto Hunt: OFF", 15f, 259f, 220f, 30f, ToggleAuto, PortWidgets.Teal, PortWidgets.TealDark, 15);
            RefreshJourneyGuide();
        }

        private void RefreshJourneyGuide()
        {
            // This returns early if the panel has not been built yet or the game is not in journey
            // mode.
            if (journeyStageLabel == null || journeyRouteButton == null) return;
            if (!game.IsJourney) return;
            if (journeyMovementLabel != null)
            {
                PortState j = game.State;
                // The movement hint appears only on the skill tree, outside combat, before the
                // auto-hunt feature is available, on intro version 2 with the standard expedition.
                bool travel = currentScreen == "skillTree" && !j.inCombat && !j.autoCombat.active && !game.Access(PortJourneyFeature.AutoHunt).Available && j.journeyIntroVersion == 2 && j.selectedExpedition == "standard";
                journeyMovementLabel.gameObject.SetActive(travel);
                if (travel) journeyMovementLabel.text = "Movement clicks per hunt: " + j.maxMovementClicks.ToString();
            }
            // Clamping keeps the BossNames index between 0 and 24 even if the stored stage is out
            // of range.
            int selected = Mathf.Clamp(game.State.currentStageLevel, 1, 25);
            journeyStageLabel.text = "ETAPPE " + selected.ToString() + " · " + (JourneyGuideAvailable && legacyJourney.HasCompletedStage(selected) ? "BESIEGT" : "AUSWAHL");
            journeyBossLabel.text = game.UsesGroundLoot ? PortCatalog.BossNames[selected - 1] + "\n" + PortLocalization142.Translate(game.SelectedBiome.name) : PortCatalog.BossNames[selected - 1];
            Text routeLabel = journeyRouteButton.GetComponentInChildren<Text>();
            // The button is disabled first, so the early return below leaves it disabled.
            journeyRouteButton.interactable = false;
            if (!JourneyGuideAvailable)
            {
                journeyProgressLabel.text = legacyJourney != null && legacyJourney.HasPendingVictory ? "Sieg noch nicht gesichert" : "Chronik nicht verfügbar";
                routeLabel.text = "ERST CHRONIK SICHERN";
                return;
            }
            journeyProgressLabel.text = legacyJourney.CompletedStages.ToString() + " / 25 Chronik · Reiseroute " + game.State.maxStageUnlocked.ToString() + " / 25";
            bool replay;
            bool finished;
            int route = JourneyRoute(game.State.maxStageUnlocked, legacyJourney.HasCompletedStage, out replay, out finished);
            bool after = finished && route == 0 && PostJourneyAvailable110;
            // The label order goes: rebuild a lower stage, new paths after the end, journey
            // finished, the route stage already selected, then repeat or choose stage N. For
            // example, with selected 5 and route 5 not a replay, it reports the guardian as still
            // open.
            routeLabel.text = finished ? (route > 0 ? "WIEDERAUFBAU · ETAPPE " + route.ToString() : after ? "NEUE PFADE ENTDECKEN" : "REISE VOLLENDET") : route == selected ? replay ? "WEG ERNEUT ÖFFNEN" : "WÄCHTER NOCH OFFEN" : replay ? "ETAPPE " + route.ToString() + " WIEDERHOLEN" : "ETAPPE " + route.ToString() + " WÄHLEN";
            // Selecting the already selected stage is disabled. The post-journey case stays
            // enabled even when stage selection is otherwise blocked.
            journeyRouteButton.interactable = after || (JourneyStageSelectionAvailable && route > 0 && route != selected);
        }

        private void SelectJourneyRoute()
        {
            // Both guards are checked again because the state may have changed since the last
            // refresh set the button's interactable flag.
            if (!JourneyStageSelectionAvailable || !JourneyGuideAvailable) return;
            bool replay;
            bool finished;
            int route = JourneyRoute(game.State.maxStageUnlocked, legacyJourney.HasCompletedStage, out replay, out finished);
            if (finished && route == 0) { ShowPostJourney110(); return; }
            if (route > 0) SelectStageFromUi(route);
        }

        private bool SelectStageFromUi(int stage)
        {
            // Any result other than a boolean true counts as failure, including null and non-bool
            // values.
            object result = Call("SelectStage", stage);
            if (!(result is bool selected) || !selected)
            {
                // A pending save problem message wins over the generic failure text. The modal
                // stays open on failure, but the view is still refreshed.
                Notify(legacyJourney != null && !string.IsNullOrEmpty(legacyJourney.SaveProblem) ? legacyJourney.SaveProblem : "Etappe konnte nicht gewählt werden.");
                Refresh();
                return false;
            }
            CloseModal();
            Refresh();
            return true;
        }
        /// <summary>
        /// Builds the 5-column grid of all 25 stages inside the stages modal. Each card shows the
        /// stage's boss, its evidence state and, for ground loot, the biome.
        /// </summary>
        private void BuildJourneyStageSelector()
        {
            RectTransform ritual = Modal("ETAPPEN · Wähle deinen nächsten Wächter", "stages", 1050f, 700f, true);
            float w = ritual.rect.width;
            float h = ritual.rect.height - 218f;
            const int Columns = 5;
            const float Gap = 12f;
            // With a width of 1050 this gives (1050 - 72 - 48) / 5 = 186 per card; five cards and
            // four 12-pixel gaps fill 978 of the 998-pixel grid.
            float cardW = (w - 72f - Gap * 4f) / Columns;
            bool available = JourneyGuideAvailable;
            PortWidgets.Text(ritual, "Journey stage legend", "Besiegt = Chroniknachweis · Gesperrt = aktuell nicht wählbar", 26f, 70f, w - 52f, 28f, 15, PortWidgets.Muted, alignment: TextAnchor.MiddleCenter);
            // Rows are 126 pixels apart, so five rows give the 630-pixel content height passed
            // here.
            RectTransform grid = PortWidgets.ScrollVisible(ritual, "Level grid", 26f, 110f, w - 52f, h, 630f);
            for (int stage = 1; stage <= 25; stage++)
            {
                // The loop variable is shared across iterations, so this copy gives each card's
                // click handler its own stage number.
                int captured = stage;
                bool current = stage == game.State.currentStageLevel;
                bool open = stage <= game.State.maxStageUnlocked;
                // A stage shows as defeated only when the guide is available, because chronicle
                // evidence is not trusted otherwise.
                bool done = available && legacyJourney.HasCompletedStage(stage);
                Button cell = PortWidgets.Button(grid, "Stage " + stage.ToString(), "", ((stage - 1) % Columns) * (cardW + Gap), ((stage - 1) / Columns) * 126, cardW, 114f, () => SelectStageFromUi(captured), current ? PortWidgets.AmberDark : PortWidgets.TealDark, null, 15);
                PortWidgets.Text(cell.transform, "Stage number", "ETAPPE " + stage.ToString(), 8f, 7f, cardW - 16f, 20f, 15, PortWidgets.Amber, alignment: TextAnchor.MiddleCenter, heavy: true);
                PortWidgets.Text(cell.transform, "Stage boss", PortCatalog.BossNames[stage - 1], 8f, 27f, cardW - 16f, 36f, 15, alignment: TextAnchor.MiddleCenter, heavy: true);
                if (game.UsesGroundLoot && open) PortWidgets.Text(cell.transform, "Stage biome198", game.BiomeForStage198(stage).name, 6f, 64f, cardW - 12f, 19f, 12, PortWidgets.Amber, alignment: TextAnchor.MiddleCenter);
                // The suffix avoids a doubled locked tag: an open, unfinished stage that is locked
                // reads only as locked. Locked stages that are defeated or unconfirmed get the
                // locked suffix added.
                string packet = (done ? "Besiegt" : available ? (open ? "Offen" : "Gesperrt") : "Unbestätigt") + (open ? (current ? " · Auswahl" : "") : (done || !available ? " · Gesperrt" : ""));
                PortWidgets.Text(cell.transform, "Stage evidence", packet, 6f, 84f, cardW - 12f, 23f, 15, open ? PortWidgets.TealLight : PortWidgets.Muted, alignment: TextAnchor.MiddleCenter, heavy: true);
                // Opened stages stay clickable even when current; selecting one calls
                // SelectStageFromUi with the captured number.
                cell.interactable = open && JourneyStageSelectionAvailable;
            }
            // A save problem takes precedence, then the unconfirmed-chronicle warning, then the
            // normal hint.
            string note = legacyJourney != null && !string.IsNullOrEmpty(legacyJourney.SaveProblem) ? legacyJourney.SaveProblem : !available ? "Chronik zuerst sichern. Etappensiege werden derzeit nicht bestätigt." : "Wählen startet keinen Kampf. Wiederholungen bleiben möglich; jeder Wächter zählt einmal für die Chronik.";
            PortWidgets.Text(ritual, "Journey selection hint", note, 26f, ritual.rect.height - 102f, w - 52f, 36f, 15, PortWidgets.Muted, alignment: TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The first matching case wins. An unconfirmed journey chronicle asks the player to check
        /// saving. Stage 25 with post-journey content invites new paths. Otherwise the player is
        /// sent back to camp.
        /// </summary>
        private string VictorySubtitle()
        {
            string boss = game.State.lastBossName;
            if (game.IsJourney && !JourneyGuideAvailable) return boss + " bezwungen. Chronik noch nicht bestätigt – Speichern prüfen.";
            if (game.State.currentStageLevel == 25 && PostJourneyAvailable110) return boss + " bezwungen. Deine Reise ist vollendet – entdecke im Lager freiwillige neue Pfade.";
            return boss + " bezwungen. Kehre ins Lager zurück und wähle deine nächste Jagd.";
        }
    }
}
