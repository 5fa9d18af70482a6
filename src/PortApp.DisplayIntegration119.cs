/*
 * Adds a display-settings flow to the app, plus setup for isolated command-line test runs and a
 * few excavation helpers. InitializeDisplay119 picks a settings file, loads a PortDisplayStore119
 * and builds a PortDisplayRuntime119 whose apply callback calls Screen.SetResolution. The
 * "display119" modal offers three presets. Choosing one starts a preview that the player can keep
 * only while DisplayGeometry119 reports a fully visible layout. TickDisplay119 feeds the runtime
 * fresh screen observations, geometry and the game-context flag, then refreshes labels, the input
 * fence and the start buttons. The displayBuilding119 flag keeps modal rebuilds from cancelling a
 * running preview.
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
    public sealed partial class PortApp
    {
        private void InitializeDisplay119()
        {
            try {
                // A launch counts as protected when it has a smoke-test folder argument or sets
                // the window size or mode on the command line. The flag is later handed to
                // TryApplyStartup.
                string[] startupArgs = Environment.GetCommandLineArgs();
                int smokeFlag = Array.IndexOf(startupArgs, "-portSmoke");
                displayLaunchProtected119 = smokeFlag >= 0 || startupArgs.Any(a =>
                    a == "-screen-width" || a == "-screen-height" || a == "-screen-fullscreen" || a == "-window-mode");
                string root;
                if (smokeFlag >= 0) {
                    // The per-launch proof directory cannot replace normal player settings.
                    if (smokeFlag + 1 >= startupArgs.Length || string.IsNullOrWhiteSpace(startupArgs[smokeFlag + 1]))
                        throw new ArgumentException("Testordner fehlt; kein Zugriff auf normale Anzeigeeinstellungen.");
                    // In smoke runs the settings file sits inside the given test folder, made
                    // absolute, rather than in the player's persistent data folder.
                    root = Path.Combine(Path.GetFullPath(startupArgs[smokeFlag + 1]), "desktop-display119.json");
                } else {
                    root = Path.Combine(Application.persistentDataPath, "desktop-display119.json");
                }
                displayStore119 = new PortDisplayStore119(Path.GetFullPath(root));
                displayStore119.Load();
                // The runtime never resizes the window itself. It asks this callback, which passes
                // the requested width, height and fullscreen mode to Screen.SetResolution.
                displayRuntime119 = new PortDisplayRuntime119(displayStore119, requested =>
                    Screen.SetResolution(requested.Width, requested.Height, requested.Mode));
            } catch (Exception exception) {
                // On any failure displayRuntime119 stays null, and every entry point below checks
                // for that and returns. RefreshDisplayMenu119 shows this message only when no
                // store was created.
                displayInitProblem119 = "Anzeigeeinstellungen nicht verfügbar: " + exception.Message;
            }
            // Runs even after a failure, so the first TickDisplay119 compares against the real
            // starting window and canvas size instead of zeros.
            displayWidth119 = Screen.width; displayHeight119 = Screen.height;
            displayMode119 = Screen.fullScreenMode;
            displayCanvasWidth119 = Width; displayCanvasHeight119 = Height;
        }

        /// <summary>
        /// Bundles the window size and mode with the monitor's current resolution. The runtime gets
        /// this snapshot with every call.
        /// </summary>
        private static PortDisplayObservation119 DisplayObservation119()
        {
            return new PortDisplayObservation119(Screen.width, Screen.height, Screen.fullScreenMode,
                Screen.currentResolution.width, Screen.currentResolution.height);
        }

        /// <summary>
        /// Snapshots the game object, its state, profile save path, current screen and journey
        /// flag. It runs right before a startup apply or a preview begins.
        /// </summary>
        private void BindDisplayContext119()
        {
            displayOwner119 = game;
            displayState119 = game.State;
            displayPath119 = game.ProfileSavePath;
            displayScreen119 = currentScreen;
            displayJourney119 = game.IsJourney;
        }

        private void BeginDisplayStartup119()
        {
            // Null when InitializeDisplay119 failed, so startup keeps whatever resolution the
            // player launched with.
            if (displayRuntime119 == null) return;
            BindDisplayContext119();
            displayRuntime119.TryApplyStartup(displayLaunchProtected119, DisplayObservation119(),
                Time.realtimeSinceStartup, Time.frameCount);
            RefreshDisplayMenu119();
        }

        private void AddDisplayEntry119(bool welcome)
        {
            // The entry sits 310 units from the canvas's right edge on the welcome screen and 410
            // elsewhere. With Width 1920 that gives x = 1610 or 1510.
            PortWidgets.Button(screenRoot, "Display options119", "EINSTELLUNGEN",
                Width - (welcome ? 310 : 410), 20, 140, 32, ShowDisplay119, PortWidgets.Teal, PortWidgets.TealDark, 12);
        }

        private void ShowDisplay119()
        {
            // Outside the allowed contexts the player only gets a notice and no modal opens.
            if (!DisplayStartAllowed119) { Notify("Anzeigeeinstellungen sind am Startbildschirm und im ruhenden Lager verfügbar."); return; }
            BuildDisplayMenu119();
        }

        private static string DisplayPresetName119(PortDisplayPreset119 preset)
        {
            switch (preset) {
                case PortDisplayPreset119.Window900: return "Fenster · 1600 × 900";
                case PortDisplayPreset119.Window720: return "Fenster · 1280 × 720";
                default: return "Randloses Vollbild";
            }
        }

        private void BuildDisplayMenu119()
        {
            // The flag is true only while Modal runs. The finally resets it even if Modal throws,
            // and ClosingDisplay119 skips cancelling while it is set, so replacing an open display
            // modal keeps the preview alive.
            displayBuilding119 = true;
            RectTransform panel;
            try { panel = Modal("EINSTELLUNGEN", "display119", 900, 650); }
            finally { displayBuilding119 = false; }
            float panelWidth = panel.rect.width;
            PortWidgets.Text(panel, "Display introduction119",
                "Wähle deine Ansicht. Änderungen kannst du erst nach sichtbarer Prüfung behalten.",
                24, 76, panelWidth - 48, 50, 17, PortWidgets.TealLight);
            // These text fields are kept so RefreshDisplayMenu119 can rewrite them. A null
            // displayActual119 makes that method return early.
            displayActual119 = PortWidgets.Text(panel, "Display actual119", "", 24, 137, panelWidth - 48, 30, 17, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            displaySaved119 = PortWidgets.Text(panel, "Display saved119", "", 24, 173, panelWidth - 48, 42, 15, PortWidgets.Muted);

            // Subtracts a 24-unit margin on each side and two 12-unit gaps. For a 900-wide panel
            // each button is 276 wide, placed at x = 24, 312 and 600, so the last one ends at 876.
            float buttonWidth = (panelWidth - 72) / 3f;
            PortDisplayPreset119[] presets = {
                PortDisplayPreset119.Window720, PortDisplayPreset119.Window900, PortDisplayPreset119.Borderless
            };
            for (int i = 0; i < presets.Length; ++i) {
                // Copying the array element into a per-iteration local gives each button's lambda
                // its own preset.
                PortDisplayPreset119 preset = presets[i];
                PortWidgets.Button(panel, "Display preset119 " + preset, DisplayPresetName119(preset),
                    24 + i * (buttonWidth + 12), 232, buttonWidth, 78, () => BeginDisplayPreview119(preset),
                    PortWidgets.Teal, PortWidgets.TealDark, 17);
            }
            displayStatus119 = PortWidgets.Text(panel, "Display status119", "", 32, 332, panelWidth - 64, 104, 17, PortWidgets.TealLight, TextAnchor.MiddleCenter, true);
            PortWidgets.Text(panel, "Display return contract119",
                "Nach 15 Sekunden ohne Bestätigung wird die vorherige Ansicht wiederhergestellt.\nEscape oder Fokusverlust bricht die Vorschau ab. Dein Spielfortschritt wird dabei nicht geändert.",
                28, 445, panelWidth - 56, 65, 15, PortWidgets.Muted);
            // The token is read when the menu is built. BeginDisplayPreview119 rebuilds the menu
            // after a preview starts, so the keep button carries that preview's token into
            // TryConfirm.
            long keepToken = displayRuntime119 != null ? displayRuntime119.Token : 0;
            displayKeep119 = PortWidgets.Button(panel, "Display keep119", "BEHALTEN", panelWidth / 2f - 240, 535, 224, 44,
                () => KeepDisplay119(keepToken), PortWidgets.AmberDark, PortWidgets.Rust, 17);
            displayReturn119 = PortWidgets.Button(panel, "Display return119", "ZURÜCK", panelWidth / 2f + 16, 535, 224, 44,
                ReturnDisplay119, PortWidgets.Teal, PortWidgets.TealDark, 17);
            // Keyboard reference && language selection are available from this local menu too.
            float helpWidth = (panelWidth - 84) / 4f;
            // Same margin idea as the preset row, split four ways with three 12-unit gaps: (900 −
            // 84) / 4 = 204 per slot. The audio settings take the third slot and the fourth stays
            // empty.
            PortWidgets.Button(panel, "Display help119", "Tastaturhilfe · F1", 24, 594,
                helpWidth, 32, () => { if (!DisplayBusy119) ShowDesktopHelp(); }, PortWidgets.TealDark, null, 14);
            PortWidgets.Button(panel, "Language entry142", "SPRACHE", 36 + helpWidth, 594, helpWidth, 32,
                ShowLanguage142, PortWidgets.TealDark, null, 14);
            AddAudioSettings196(panel, 48 + 2 * helpWidth, 594, helpWidth);
            RefreshDisplayMenu119();
        }

        private void BeginDisplayPreview119(PortDisplayPreset119 preset)
        {
            // Guards against starting a second preview or starting outside allowed contexts. The
            // buttons are also disabled by RefreshDisplayMenu119, but a click can arrive first.
            if (!DisplayStartAllowed119 || DisplayBusy119 || displayRuntime119 == null) return;
            BindDisplayContext119();
            long token; string reason;
            // When the runtime refuses, the reason is shown and the menu is refreshed so the
            // buttons match the unchanged phase.
            if (!displayRuntime119.TryBeginPreview(preset, DisplayObservation119(), Time.realtimeSinceStartup, Time.frameCount, out token, out reason)) {
                Notify(reason); RefreshDisplayMenu119(); return;
            }
            // The rebuild gives the keep button the new token. RefreshDisplayBlock119 then raises
            // the input fence for the preview.
            BuildDisplayMenu119();
            RefreshDisplayBlock119();
        }

        private void KeepDisplay119(long token)
        {
            if (displayRuntime119 == null) return;
            // If the game context no longer matches, the preview is cancelled rather than
            // confirmed.
            if (!DisplayContext119) { CancelDisplay119("Der Spielkontext hat sich geändert."); return; }
            string reason;
            // A failed confirm with an empty reason stays silent. Only a non-empty reason is
            // shown.
            if (!displayRuntime119.TryConfirm(token, DisplayObservation119(), DisplayGeometry119(), Time.realtimeSinceStartup, Time.frameCount, out reason) && !string.IsNullOrEmpty(reason))
                Notify(reason);
            RefreshDisplayMenu119();
        }

        private void CancelDisplay119(string reason)
        {
            // Cancel reaches the runtime only during a busy phase, so closing the menu while idle
            // changes nothing.
            if (displayRuntime119 != null && DisplayBusy119) {
                displayRuntime119.Cancel(DisplayObservation119(), Time.realtimeSinceStartup, Time.frameCount, reason);
                RefreshDisplayBlock119();
            }
        }

        private void ReturnDisplay119()
        {
            // After a failed restore, the return button retries the restore through Cancel and
            // keeps the modal open instead of closing it.
            if (displayRuntime119 != null && displayRuntime119.Phase == PortDisplayPhase119.RestoreFailed)
            { CancelDisplay119("Rückkehr erneut versuchen."); RefreshDisplayMenu119(); return; }
            CloseModal();
        }

        private void RefreshDisplayBlock119()
        {
            // The fence is hidden, not destroyed, so later previews reuse it.
            if (!DisplayBusy119) { if (displayBlocker119 != null) displayBlocker119.gameObject.SetActive(false); return; }
            // Create only when needed, as the final object before the owning overlay.
            if (displayBlocker119 == null) {
                // A full-canvas, slightly dark image with raycastTarget on swallows clicks meant
                // for everything below it in the hierarchy.
                displayBlocker119 = PortWidgets.Fill(canvas.transform, "Display input fence119");
                Graphic image = displayBlocker119.gameObject.AddComponent<Image>();
                image.color = new Color(0, 0, 0, .18f); image.raycastTarget = true;
                displayBlockerText119 = PortWidgets.Text(displayBlocker119, "Display waiting119", "",
                    0, Height / 2f - 35, Width, 70, 21, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            }
            displayBlocker119.gameObject.SetActive(true);
            displayBlockerText119.text = displayRuntime119.Phase == PortDisplayPhase119.Reverting
                ? "Vorherige Ansicht wird wiederhergestellt …" : "Anzeige wird geprüft …";
            // Position and size are set again on every refresh because Width and Height change
            // when the canvas is resized during a preview.
            displayBlockerText119.rectTransform.anchoredPosition = new Vector2(0, -(Height / 2f - 35));
            displayBlockerText119.rectTransform.sizeDelta = new Vector2(Width, 70);
            // While the display modal is open, the fence goes just beneath its overlay so the
            // modal's own buttons stay clickable. Otherwise it goes on top of everything.
            // Mathf.Max keeps the index at zero or above when the overlay is first.
            if (modalId == "display119" && overlay != null) displayBlocker119.SetSiblingIndex(Mathf.Max(0, overlay.GetSiblingIndex() - 1));
            else displayBlocker119.SetAsLastSibling();
        }

        private void ClosingDisplay119()
        {
            // A rebuild can transiently enter the preview overlay before its controls exist.
            if (!displayBuilding119 && modalId == "display119") CancelDisplay119("Vorschau verworfen.");
        }

        /// <summary>
        /// Works on world corners. NaN or infinite coordinates give false, and in that case bounds
        /// stays empty. Otherwise bounds is always filled, but the result is true only for a box
        /// with positive area that lies inside 0..Screen.width by 0..Screen.height. For example,
        /// corners from (10,10) to (110,50) on a 1280×720 window pass, while maxX = 1300 fails.
        /// </summary>
        private static bool DisplayBounds119(RectTransform rect, out Rect bounds)
        {
            bounds = new Rect();
            if (rect == null) return false;
            Vector3[] c = new Vector3[4]; rect.GetWorldCorners(c);
            if (c.Any(v => float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y))) return false;
            float minX = c.Min(v => v.x), maxX = c.Max(v => v.x), minY = c.Min(v => v.y), maxY = c.Max(v => v.y);
            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return maxX > minX && maxY > minY && minX >= 0 && minY >= 0 && maxX <= Screen.width && maxY <= Screen.height;
        }

        private PortDisplayGeometry119 DisplayGeometry119()
        {
            // Refreshing the labels and forcing a canvas layout first means the measurements
            // reflect the text and positions as they are this frame.
            RefreshDisplayMenu119();
            Canvas.ForceUpdateCanvases();
            bool valid = canvas != null && screenRoot != null && DisplayStartAllowed119;
            if (valid && modalId == "display119") {
                // The panel must be the overlay child named "Original modal". If it is missing,
                // DisplayBounds119 receives null and the geometry is invalid.
                RectTransform panel = overlay != null ? overlay.Find("Original modal") as RectTransform : null;
                Rect outer; valid = DisplayBounds119(panel, out outer);
                CanvasGroup group = panel != null ? panel.GetComponent<CanvasGroup>() : null;
                // The panel must be fully shown and clickable. Alpha is accepted within a
                // thousandth of fully opaque.
                valid = valid && group != null && group.alpha >= .999f && group.interactable && group.blocksRaycasts;
                if (valid) {
                    // Each active button must lie on screen and inside the panel's own bounds.
                    foreach (Button b in panel.GetComponentsInChildren<Button>(false)) {
                        Rect r; if (!DisplayBounds119((RectTransform)b.transform, out r) ||
                            r.xMin < outer.xMin || r.xMax > outer.xMax || r.yMin < outer.yMin || r.yMax > outer.yMax)
                        { valid = false; break; }
                    }
                }
                if (valid) {
                    // Text must also fit inside the panel, and its preferred height may exceed its
                    // box by at most half a unit. Clipped or overflowing text makes the layout
                    // invalid.
                    foreach (Text t in panel.GetComponentsInChildren<Text>(false)) {
                        Rect r; if (!DisplayBounds119(t.rectTransform, out r) ||
                            r.xMin < outer.xMin || r.xMax > outer.xMax || r.yMin < outer.yMin || r.yMax > outer.yMax ||
                            t.preferredHeight > t.rectTransform.rect.height + .5f) { valid = false; break; }
                    }
                }
            } else if (valid) {
                // On the welcome screen the start buttons must be reachable too.
                // On other screens only the settings entry is checked.
                string[] required = currentScreen == "welcome" ? new[] { "Start Journey", "Start Adventure", "Display options119" } : new[] { "Display options119" };
                foreach (string name in required) {
                    // A required button that is missing or off screen invalidates the geometry.
                    Button b = screenRoot.GetComponentsInChildren<Button>(false).FirstOrDefault(x => x.name == name);
                    Rect r; if (b == null || !DisplayBounds119((RectTransform)b.transform, out r)) { valid = false; break; }
                }
            }
            // The result is tagged with the frame and window size it was measured at.
            return new PortDisplayGeometry119(Time.frameCount, Screen.width, Screen.height, valid);
        }

        private void TickDisplay119()
        {
            // With no runtime there is nothing to drive. The blocker and the start-button gating
            // are skipped too.
            if (displayRuntime119 == null) return;
            Canvas.ForceUpdateCanvases();
            // Compares the window size, the fullscreen mode and the canvas size against the
            // snapshot from the previous change.
            bool sizingChanged = displayWidth119 != Screen.width || displayHeight119 != Screen.height || displayMode119 != Screen.fullScreenMode ||
                !Mathf.Approximately(displayCanvasWidth119, Width) || !Mathf.Approximately(displayCanvasHeight119, Height);
            if (sizingChanged) {
                // The snapshot is updated before any rebuild, so a rebuild cannot trigger itself
                // again on the next call.
                displayWidth119 = Screen.width; displayHeight119 = Screen.height;
                displayMode119 = Screen.fullScreenMode;
                displayCanvasWidth119 = Width; displayCanvasHeight119 = Height;
                // Tree screen rebuild premises can change when the canvas is resized.
                if ((currentScreen == "welcome" || currentScreen == "skillTree") &&
                    (overlay == null || modalId == "display119")) RebuildDisplayScreen119();
            }
            // Geometry is measured after any rebuild, so the runtime judges the layout the player
            // actually sees at the new size.
            displayRuntime119.Tick(DisplayObservation119(), DisplayGeometry119(), Time.realtimeSinceStartup, Time.frameCount, DisplayContext119);
            // Show recovery before applying modal control gating below.
            if (displayRuntime119.Phase == PortDisplayPhase119.RestoreFailed && modalId != "display119") BuildDisplayMenu119();
            // Each call the labels and the countdown update first, then the fence follows the new
            // phase.
            RefreshDisplayMenu119();
            RefreshDisplayBlock119();
            // Startup is disabled while the one-display preview owns resolution.
            foreach (Button b in screenRoot.GetComponentsInChildren<Button>(false))
                if (b.name == "Start Journey" || b.name == "Start Adventure") b.interactable = !DisplayBusy119;
        }

        private void RebuildDisplayScreen119()
        {
            // Records whether the display modal was open, because ShowScreen rebuilds the screen
            // without it.
            bool overlayWasOpen = modalId == "display119";
            string rebuiltScreen = currentScreen;
            // Pan position and zoom of the skill tree are saved so the resize does not reset the
            // player's view.
            Vector2 savedPan = treePan != null && treePan.content != null ? treePan.content.anchoredPosition : Vector2.zero;
            Vector3 savedScale = treePan != null && treePan.content != null ? treePan.content.localScale : Vector3.one;
            // Set during ShowScreen so that any modal closed by the rebuild does not cancel a
            // running preview through ClosingDisplay119.
            displayBuilding119 = true;
            try { ShowScreen(rebuiltScreen); }
            finally { displayBuilding119 = false; }
            if (rebuiltScreen == "skillTree" && treePan != null && treePan.content != null) {
                treePan.content.anchoredPosition = savedPan; treePan.content.localScale = savedScale;
            }
            // Reopening the menu after the rebuild also gives it fresh, correctly sized controls.
            if (overlayWasOpen) BuildDisplayMenu119();
        }

        private void RefreshDisplayMenu119()
        {
            // Returns unless the display modal has been built, since the text fields and overlay
            // below are needed.
            if (modalId != "display119" || displayActual119 == null) return;
            displayActual119.text = "AKTUELL: " + Screen.width + " × " + Screen.height + " · " +
                (Screen.fullScreenMode == FullScreenMode.Windowed ? "Fenster" : "Vollbild");
            // Precedence is: a protected store notice, then the confirmed preset, then a "nothing
            // saved" line.
            displaySaved119.text = displayStore119 != null && displayStore119.Status == PortDisplayStoreStatus119.Protected
                ? "Vorhandene Einstellungen geschützt · aktuelle Ansicht bleibt."
                : displayStore119 != null && displayStore119.ConfirmedPreset.HasValue ? "Gespeichert: " + DisplayPresetName119(displayStore119.ConfirmedPreset.Value)
                : "Noch keine eigene Anzeigeeinstellung gespeichert.";
            PortDisplayPhase119 phase = displayRuntime119 != null ? displayRuntime119.Phase : PortDisplayPhase119.Idle;
            // The runtime's problem wins. Otherwise a created store's problem is used, even when
            // empty. The init message appears only when no store exists.
            string problem = displayRuntime119 != null && !string.IsNullOrEmpty(displayRuntime119.Problem)
                ? displayRuntime119.Problem : displayStore119 != null ? displayStore119.Problem : displayInitProblem119;
            // CeilToInt rounds the countdown up, so 14.2 seconds left shows as 15.
            displayStatus119.text = phase == PortDisplayPhase119.RestoreFailed ? "Rückkehr noch nicht bestätigt.\n" + problem
                : phase == PortDisplayPhase119.Reverting ? "Vorherige Ansicht wird wiederhergestellt …"
                : phase == PortDisplayPhase119.Confirming ? "Ist alles sichtbar?\nBEHALTEN innerhalb von " + Mathf.CeilToInt(displayRuntime119.SecondsRemaining) + " Sekunden."
                : phase == PortDisplayPhase119.Applying ? "Ansicht wird geprüft …"
                : string.IsNullOrEmpty(problem) ? "Wähle oben eine Ansicht für eine sichere Vorschau." : problem;
            // Presets are enabled only while idle, with a runtime, a store that is not protected,
            // and an allowed context.
            bool idle = phase == PortDisplayPhase119.Idle && displayRuntime119 != null &&
                displayStore119.Status != PortDisplayStoreStatus119.Protected && DisplayStartAllowed119;
            foreach (Button b in overlay.GetComponentsInChildren<Button>(false)) {
                if (b.name.StartsWith("Display preset119 ", StringComparison.Ordinal)) b.interactable = idle;
                else if (b.name == "Display help119" || b.name == "Language entry142") b.interactable = phase == PortDisplayPhase119.Idle && DisplayStartAllowed119;
            }
            // Keep needs the runtime's own confirm permission and an unchanged game context. The
            // return button's label reflects whether it will close, discard or retry.
            displayKeep119.interactable = displayRuntime119 != null && displayRuntime119.CanConfirm && DisplayContext119;
            displayReturn119.GetComponentInChildren<Text>().text = phase == PortDisplayPhase119.RestoreFailed ? "ERNEUT ZURÜCK" : phase == PortDisplayPhase119.Idle ? "ZURÜCK" : "VERWERFEN";
        }

        private void InitializeEarlyBuild179Isolation()
        {
            // Returns unless this isolation flag is present on the command line.
            var argv=Environment.GetCommandLineArgs(); if(!argv.Contains("-portEarlyBuild179Only"))return;
            // Requires a built player, a value after -portSmoke, and exactly one argument that
            // starts with "-port" and ends with "Only". A second such scope flag fails this check.
            int smoke=Array.IndexOf(argv,"-portSmoke"); Early179Require(!Application.isEditor&&smoke>=0&&smoke+1<argv.Length&&argv.Count(a=>a.StartsWith("-port",StringComparison.Ordinal)&&a.EndsWith("Only",StringComparison.Ordinal))==1,"one explicit native scope/output");
            // The trailing separator makes the prefix test below match only paths inside the Logs
            // folder four levels above Application.dataPath, not a sibling whose name merely
            // starts the same way.
            string o=Path.GetFullPath(argv[smoke+1]); string logs=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            // The output folder must be new or empty. Only then is it created.
            Early179Require(o.StartsWith(logs,StringComparison.OrdinalIgnoreCase)&&(!Directory.Exists(o)||!Directory.EnumerateFileSystemEntries(o).Any()),"new empty workspace Logs output"); Directory.CreateDirectory(o);
            // A fresh "N"-format Guid (32 hex digits) names the startup profile, and the game
            // saves there instead of the normal profile path.
            earlyOutput179=o; earlyStartup179=Path.Combine(o,"early179-startup-"+Guid.NewGuid().ToString("N")+".profile.json"); game.SavePathOverride=earlyStartup179;
        }
        private static void Early179Require(bool ok,string reason)
        {
            // Failures throw with a fixed prefix followed by the failed rule's text.
            if(!ok)throw new InvalidOperationException("PORT_EARLY_BUILD179_FAILED: "+reason);
        }

        private void InitializeEarnedHunt164Isolation()
        {
            string[] argv = Environment.GetCommandLineArgs();
            // Same checks as the early-build setup, keyed to its own flag and error prefix.
            if (!argv.Contains("-portEarnedHunt164Only")) return;
            int smoke=Array.IndexOf(argv,"-portSmoke");
            Hunt164Require(!Application.isEditor&&smoke>=0&&smoke+1<argv.Length&&argv.Count(a=>a.StartsWith("-port",StringComparison.Ordinal)&&a.EndsWith("Only",StringComparison.Ordinal))==1,"one explicit native scope/output");
            string output=Path.GetFullPath(argv[smoke+1]);
            string logs=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            Hunt164Require(output.StartsWith(logs,StringComparison.OrdinalIgnoreCase)&&(!Directory.Exists(output)||!Directory.EnumerateFileSystemEntries(output).Any()),"new empty workspace Logs output");
            Directory.CreateDirectory(output);
            huntOutput164=output;
            // Redirects the game's saves to a uniquely named profile inside the isolated output
            // folder.
            huntStartup164=Path.Combine(output,"hunt164-startup-"+Guid.NewGuid().ToString("N")+".profile.json");
            game.SavePathOverride=huntStartup164;
        }
        private static void Hunt164Require(bool ok,string reason)
        {
            if(!ok)throw new InvalidOperationException("PORT_EARNED_HUNT164_FAILED: "+reason);
        }

        /// <summary>
        /// Maps a slot to a quarter-wide, third-high cell of a 4×3 grid, counting rows from the
        /// top. For slot 5, x = 0.25 and y = 1 − 2/3 = 1/3, which is the second cell of the middle
        /// row.
        /// </summary>
        private static Rect DigUv(int slot){return new Rect(slot%4*.25f,1-(slot/4+1)/3f,.25f,1f/3f);}
        private void InitializeEarnedWeapon168Isolation()
        {
            // Weapon-run variant of the same isolation setup, with its own output fields and
            // profile file prefix.
            string[] argv=Environment.GetCommandLineArgs(); if(!argv.Contains("-portEarnedWeapon168Only"))return;
            int smoke=Array.IndexOf(argv,"-portSmoke");
            Weapon168Require(!Application.isEditor&&smoke>=0&&smoke+1<argv.Length&&argv.Count(a=>a.StartsWith("-port",StringComparison.Ordinal)&&a.EndsWith("Only",StringComparison.Ordinal))==1,"one explicit native scope/output");
            string output=Path.GetFullPath(argv[smoke+1]);
            string logs=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            Weapon168Require(output.StartsWith(logs,StringComparison.OrdinalIgnoreCase)&&(!Directory.Exists(output)||!Directory.EnumerateFileSystemEntries(output).Any()),"new empty workspace Logs output");
            Directory.CreateDirectory(output); weaponOutput168=output;
            weaponStartup168=Path.Combine(output,"weapon168-startup-"+Guid.NewGuid().ToString("N")+".profile.json"); game.SavePathOverride=weaponStartup168;
        }
        /// <summary>
        /// True only when an excavation exists, its board can be changed and it is active, and no
        /// combat, pending combat choice or auto-combat is running.
        /// </summary>
        private bool DigCanAct{get{return excavation!=null&&excavation.CanMutateBoard&&excavation.State.active&&!game.State.inCombat&&!game.State.pendingCombatChoice&&!game.State.autoCombat.active;}}
        /// <summary>
        /// Reads excavation without a null check, so callers must know one exists. It is true for
        /// four storage states: save failed, sync pending, protected and binding blocked.
        /// </summary>
        private bool DigStorageAttention{get{return excavation.StorageState==PortDigStorageState.SaveFailed||excavation.StorageState==PortDigStorageState.SyncPending||excavation.StorageState==PortDigStorageState.Protected||excavation.StorageState==PortDigStorageState.BindingBlocked;}}
        private static void Weapon168Require(bool ok,string reason)
        {
            // Thrown with the weapon run's prefix so its failures can be told apart from the other
            // isolation runs.
            if(!ok)throw new InvalidOperationException("PORT_EARNED_WEAPON168_FAILED: "+reason);
        }
    }
}
