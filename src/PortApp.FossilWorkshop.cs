/*
 * Builds and runs a modal workshop where the player fits six fossil plates into one of three plan
 * models, saves the result, and can pick a saved model as an exhibit. ShowFossilWorkshop creates
 * the widgets and attaches a PortFossilWorkshopView to the montage area. Every button click and
 * view callback then runs RefreshFossilWorkshop, which rebuilds texts, enabled and visible states,
 * and the Tab focus order from the view and legacyJourney. An exhibit choice that fails to store
 * stays in fossilDisplayPending, so Retry can apply it again and Escape can discard it.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Networking;
namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        void ShowFossilWorkshop()
        {
            // The workshop does not open without a journey or while any combat state is active.
            if (legacyJourney == null || game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active) return;
            legacyJourney.RefreshFossilWorkshopAccess();
            // Clears leftover pending selection, message and focus list so nothing from an earlier
            // session carries over.
            fossilDisplayPending = null;
            fossilDisplayMessage = "";
            fossilWorkshopFocus.Clear();
            var modal = Modal("FOSSILIENWERKSTATT", "fossilWorkshop", 1160, 810, false);
            PortWidgets.Text(modal, "Fossil workshop introduction", "Setze Fossilplatten zu einer Rekonstruktion zusammen. Ein geborgener Fund öffnet alle drei Pläne.", 24, 69, 1112, 30, 17, PortWidgets.Muted, TextAnchor.MiddleCenter);
            for (var i = 0; i < 3; i++)
            {
                // id is declared inside the loop, so each lambda captures its own plan id. The
                // buttons sit at x = 24, 400 and 776.
                var id = PortFossilWorkshopArt.Models[i];
                fossilPlanButtons[i] = WorkshopButton(modal, "Fossil plan " + id, PortFossilWorkshopArt.Title(id), 24 + i * 376, 111, 360, 50, () =>
                {
                    fossilDisplayMessage = "";
                    fossilWorkshopView.BeginModel(id);
                    RefreshFossilWorkshop();
                });
            }
            var montage = PortWidgets.Rect(modal, "Fossil montage", 24, 181, 744, 500);
            var panel = PortWidgets.Shape(modal, "Fossil workshop guide", 792, 181, 344, 500, PortWidgets.PanelTop, PortWidgets.PanelBottom, 14, PortWidgets.TealDark);
            fossilHeading = PortWidgets.Text(panel.transform, "Fossil selected plan", "", 16, 14, 312, 32, 22, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            fossilInstructions = PortWidgets.Text(panel.transform, "Fossil assembly instructions", "", 16, 57, 312, 92, 17, PortWidgets.Muted);
            fossilProgress = PortWidgets.Text(panel.transform, "Fossil montage progress", "", 16, 154, 312, 52, 18, PortWidgets.Amber, TextAnchor.UpperLeft, true);
            fossilStatus = PortWidgets.Text(panel.transform, "Fossil workshop status", "", 16, 212, 312, 76, 16, PortWidgets.Muted);
            fossilRotateLeft = WorkshopButton(panel.transform, "Fossil rotate left", "Q · 90° LINKS", 16, 292, 148, 48, () => fossilWorkshopView.RotateSelected(-1));
            fossilRotateRight = WorkshopButton(panel.transform, "Fossil rotate right", "E · 90° RECHTS", 180, 292, 148, 48, () => fossilWorkshopView.RotateSelected(1));
            fossilTemplate = WorkshopButton(panel.transform, "Fossil template", "", 16, 344, 312, 48, () => fossilWorkshopView.ToggleTemplate());
            // Reset, replay and retry share one rectangle. RefreshFossilWorkshop shows only one of
            // them: reset when nothing is pending and the model is not owned, replay when nothing
            // is pending and it is owned, and retry whenever something is pending.
            fossilReset = WorkshopButton(panel.transform, "Fossil reset", "VORSCHAU ZURÜCKSETZEN", 16, 396, 312, 48, () => fossilWorkshopView.BeginModel(fossilWorkshopView.SelectedModel));
            fossilReplay = WorkshopButton(panel.transform, "Fossil replay", "ERNEUT ZUSAMMENSETZEN", 16, 396, 312, 48, () => fossilWorkshopView.BeginReplay());
            fossilRetry = WorkshopButton(panel.transform, "Fossil retry", "ERNEUT VERSUCHEN", 16, 396, 312, 48, RetryFossilWorkshop);
            fossilDisplay = WorkshopButton(panel.transform, "Fossil display", "AUSSTELLEN", 16, 448, 312, 48, SelectWorkshopDisplay);
            PortWidgets.Text(modal, "Fossil input instructions", "Maus: Platte ziehen oder Platte und Fassung anklicken. Tastatur: Tab wählt, Enter bestätigt, Pfeile wählen die Fassung, Q / E drehen, H schaltet die Vorlage. Escape und Planwechsel verwerfen die lokale Vorschau.", 24, 691, 1112, 48, 16, PortWidgets.Muted);
            fossilBack = WorkshopButton(modal, "Fossil back to excavation", "ZUR FUNDSTELLE", 24, 747, 216, 48, ShowExcavation);
            fossilDisplayStatus = PortWidgets.Text(modal, "Fossil exhibit state", "", 260, 745, 632, 52, 16, PortWidgets.TealLight, TextAnchor.MiddleCenter);
            fossilClose = WorkshopButton(modal, "Fossil close", "ZURÜCK", 920, 747, 216, 48, CloseModal);
            // The view is attached only after every panel widget exists. Its refresh callback
            // writes to those widgets.
            fossilWorkshopView = montage.gameObject.AddComponent<PortFossilWorkshopView>();
            fossilWorkshopView.Initialize(legacyJourney, RefreshFossilWorkshop);
            // RefreshFossilWorkshop returns early while fossilWorkshopView or fossilHeading is
            // null, so this first refresh must come after both are assigned.
            RefreshFossilWorkshop();
            EventSystem.current?.SetSelectedGameObject(fossilPlanButtons[0].gameObject);
        }

        Button WorkshopButton(Transform parent, string name, string label, float x, float y, float w, float h, Action action)
        {
            // Wraps each action so a refresh always follows it. Callbacks such as RotateSelected
            // therefore need not update the panel themselves.
            var button = TrialFocus(PortWidgets.Button(parent, name, label, x, y, w, h, () => { action?.Invoke(); RefreshFossilWorkshop(); }, PortWidgets.Teal, PortWidgets.TealDark, 16));
            // Turns off Unity's automatic arrow-key navigation, so UI focus moves only through the
            // Tab handling in UpdateFossilWorkshopInput.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            return button;
        }

        void RefreshFossilWorkshop()
        {
            if (modalId != "fossilWorkshop" || fossilWorkshopView == null || fossilHeading == null) return;
            var view = fossilWorkshopView;
            // Pending covers two cases: the view's own save failed, or an exhibit choice is still
            // unsaved. Either case locks rotation, template, plan and display controls and shows
            // only retry.
            var pending = view.StorageFailed || fossilDisplayPending != null;
            fossilHeading.text = PortFossilWorkshopArt.Title(view.SelectedModel);
            fossilInstructions.text = view.Saved
                ? "Deine Rekonstruktion ist gesichert. Du kannst sie erneut zusammensetzen oder als Exponat für die Savannenrast wählen."
                : view.Replaying
                    ? "Setze dein Modell erneut zusammen. Die Übung verändert weder dein gespeichertes Exponat noch deine Ausstellung."
                    : "Drehe die Platten in 90°-Schritten und finde ihre Fassung. A–F bezeichnen nur die Ablage. Erst die vollständige Montage wird gespeichert.";
            // Saved takes priority, then ReplayComplete. Otherwise the rotation index is shown in
            // degrees, so an index of 3 displays "Drehung: 270°".
            fossilProgress.text = view.Saved ? "MONTAGE GESPEICHERT\n6 / 6 Platten" : (!view.ReplayComplete ? (view.Replaying ? "ÜBUNG" : "MONTAGE") + "  ·  " + view.PlacedCount + " / 6 Platten\nDrehung: " + view.PlateRotationAt(view.SelectedPlate) * 90 + "°" : "ÜBUNG VOLLSTÄNDIG\n6 / 6 Platten");
            // An unsaved exhibit choice replaces the view's own status text.
            fossilStatus.text = fossilDisplayPending != null ? "Ausstellung noch nicht gespeichert. Erneut versuchen oder Escape zum Verwerfen." : view.Status;
            fossilRotateLeft.interactable = fossilRotateRight.interactable = view.CanInteract && !pending;
            fossilTemplate.GetComponentInChildren<Text>().text = "H · VORLAGE " + (view.TemplateVisible ? "AN" : "AUS");
            fossilTemplate.interactable = view.ArtReady && !pending;
            fossilReset.gameObject.SetActive(!pending && !view.Owned);
            fossilReset.interactable = view.ArtReady && legacyJourney.CanReconstructFossil(view.SelectedModel);
            fossilReplay.gameObject.SetActive(!pending && view.Owned);
            fossilReplay.interactable = view.ArtReady;
            fossilReplay.GetComponentInChildren<Text>().text = view.Replaying ? "ÜBUNG NEU BEGINNEN" : "ERNEUT ZUSAMMENSETZEN";
            fossilRetry.gameObject.SetActive(pending);
            fossilRetry.interactable = pending;
            var currentlyDisplayed = legacyJourney.SelectedFossilDisplay == view.SelectedModel;
            fossilDisplay.GetComponentInChildren<Text>().text = currentlyDisplayed ? "AUSSTELLUNG ENTFERNEN" : "AUSSTELLEN";
            // When the model is already displayed, eligibility is checked for "none", matching the
            // toggle in SelectWorkshopDisplay.
            fossilDisplay.interactable = !pending && view.Owned && legacyJourney.CanSelectFossilDisplay(currentlyDisplayed ? "none" : view.SelectedModel);
            foreach (var button in fossilPlanButtons) button.interactable = !pending;
            // Priority order is an explicit message, then not owned, then locked Savanna rest,
            // then displayed or not displayed.
            fossilDisplayStatus.text = fossilDisplayMessage != "" ? fossilDisplayMessage : (!view.Owned ? "Frei gestaltete Dino-Rekonstruktionen · rein kosmetisch.\nKeine Kampfwerte, Timer oder Währungsbelohnungen." : (!legacyJourney.SavannaRestUnlocked ? "Ausstellung noch gesperrt: Die Savannenrast braucht\nweiterhin ihren eigenen Savannensieg-Nachweis." : (currentlyDisplayed ? "Dieses gespeicherte Exponat steht in der Savannenrast." : "Wähle eine gespeicherte Rekonstruktion für die Savannenrast.")));
            // The focus list is rebuilt on every refresh: 3 plan buttons, 6 tray plates, 6 slots
            // and 9 panel buttons, 24 entries in all. Hidden and disabled buttons stay in the list
            // and are skipped when Tab is pressed.
            fossilWorkshopFocus.Clear();
            foreach (var button in fossilPlanButtons) fossilWorkshopFocus.Add(button);
            // Plates are added in tray order through TrayPlateAt, so Tab follows tray positions.
            for (var i = 0; i < 6; i++) fossilWorkshopFocus.Add(view.PlateButtonAt(view.TrayPlateAt(i)));
            for (var i = 0; i < 6; i++) fossilWorkshopFocus.Add(view.SlotButtonAt(i));
            fossilWorkshopFocus.Add(fossilRotateLeft);
            fossilWorkshopFocus.Add(fossilRotateRight);
            fossilWorkshopFocus.Add(fossilTemplate);
            fossilWorkshopFocus.Add(fossilReset);
            fossilWorkshopFocus.Add(fossilReplay);
            fossilWorkshopFocus.Add(fossilRetry);
            fossilWorkshopFocus.Add(fossilDisplay);
            fossilWorkshopFocus.Add(fossilBack);
            fossilWorkshopFocus.Add(fossilClose);
        }

        void SelectWorkshopDisplay()
        {
            // Choosing the model that is already displayed removes it by requesting "none".
            var id = legacyJourney.SelectedFossilDisplay == fossilWorkshopView.SelectedModel ? "none" : fossilWorkshopView.SelectedModel;
            ApplyWorkshopDisplay(id);
        }

        void ApplyWorkshopDisplay(string id)
        {
            var result = legacyJourney.SelectFossilDisplay(id);
            // Only StorageFailure keeps the id for retry. Every other result clears any earlier
            // pending choice.
            fossilDisplayPending = result == PortFossilWorkshopResult.StorageFailure ? id : null;
            // Saved and AlreadySelected count as success. Any other non-storage result adds the
            // journey's eligibility explanation.
            fossilDisplayMessage = fossilDisplayPending != null ? "Auswahl noch nicht gespeichert." : result switch
            {
                PortFossilWorkshopResult.Saved or PortFossilWorkshopResult.AlreadySelected => id == "none" ? "Ausstellung entfernt · gespeichert" : "Exponat ausgewählt · gespeichert",
                _ => "Auswahl nicht bestätigt. " + legacyJourney.FossilDisplayEligibilityProblem
            };
            RefreshFossilWorkshop();
        }

        void RetryFossilWorkshop()
        {
            // An unsaved exhibit choice is retried before the view's montage save.
            if (fossilDisplayPending != null) ApplyWorkshopDisplay(fossilDisplayPending);
            else fossilWorkshopView.RetrySave();
            RefreshFossilWorkshop();
        }

        void UpdateFossilWorkshopInput()
        {
            // Keyboard handling stops while another input policy is isolated or the view
            // suppresses physical input.
            if (modalId != "fossilWorkshop" || fossilWorkshopView == null || isolatedPolicyInput || fossilWorkshopView.SuppressPhysicalInput) return;
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                var direction = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
                // If nothing in the list is selected, the start index is -1 going forward, so step
                // 1 lands on entry 0. Going backward it is 0, so step 1 lands on the last entry.
                var active = direction < 0 ? 0 : -1;
                for (var i = 0; i < fossilWorkshopFocus.Count; i++)
                    if (EventSystem.current?.currentSelectedGameObject == fossilWorkshopFocus[i].gameObject) { active = i; break; }
                for (var step = 1; step <= fossilWorkshopFocus.Count; step++)
                {
                    // In C#, % keeps the sign of the left operand, so adding twice the count keeps
                    // the index non-negative. With 24 entries, active 0 and Shift held, step 1
                    // gives (0 - 1 + 48) % 24 = 23.
                    var next = fossilWorkshopFocus[(active + direction * step + fossilWorkshopFocus.Count * 2) % fossilWorkshopFocus.Count];
                    // Hidden or disabled entries are skipped. If every entry is skipped, the
                    // selection stays where it was.
                    if (!next.gameObject.activeInHierarchy || !next.interactable) continue;
                    EventSystem.current?.SetSelectedGameObject(next.gameObject);
                    break;
                }
                // Returning here keeps Tab from also reaching the view's key handler.
                return;
            }
            // Every FossilWorkKeys key pressed this frame goes to the view, which applies its own
            // rules.
            foreach (var key in FossilWorkKeys)
                if (Input.GetKeyDown(key)) fossilWorkshopView.HandleKey(key);
        }

        bool FossilWorkshopEscape()
        {
            // Returning false leaves Escape to the caller.
            if (modalId != "fossilWorkshop" || fossilWorkshopView == null) return false;
            // A pending exhibit choice is dropped first, so the local montage preview survives the
            // first Escape.
            if (fossilDisplayPending != null)
            {
                fossilDisplayPending = null;
                fossilDisplayMessage = "Ungespeicherte Ausstellungsauswahl verworfen.";
                RefreshFossilWorkshop();
                return true;
            }
            // With no local preview there is nothing to cancel, so Escape is not consumed.
            if (!fossilWorkshopView.LocalPreview) return false;
            fossilWorkshopView.CancelWork();
            RefreshFossilWorkshop();
            // Focus returns to the first plan button because the cancelled view's plate or slot
            // buttons may no longer be valid targets.
            EventSystem.current?.SetSelectedGameObject(fossilPlanButtons[0].gameObject);
            return true;
        }
    }
}
