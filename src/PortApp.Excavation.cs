/*
 * Builds the fossil excavation modal and keeps it in step with the excavation model.
 * ShowExcavation lays out the widgets: a storage warning band when needed, a grid of dig tiles,
 * and a scrollable dossier of metrics, tool buttons, brush upgrade and reward text. It stores the
 * widgets in fields. Each tile click, right-click or button calls the excavation model first and
 * then RefreshExcavationUi, which repaints every widget from the model's state. When the storage
 * warning changes, RefreshExcavationUi rebuilds the whole modal instead. The Excavation102 helpers
 * build a completed-board save, measure the rendered layout against the screen, assert readability
 * and blocked-action rules, and capture a frame into a proof record.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
    public sealed partial class PortApp {
        /// <summary>
        /// Rebuilds the whole modal from scratch. RefreshExcavationUi also calls it whenever the
        /// storage warning state flips, so it must leave every field RefreshExcavationUi reads
        /// freshly assigned.
        /// </summary>
        void ShowExcavation() {
            if (!RequireFeature81(PortJourneyFeature.Excavation)) return;
            if (excavation == null) return;
            var panel = Modal("FOSSILIEN · Die verschüttete Spur", "excavation", 1140, 780);
            TrialFocus(PortWidgets.Button(panel, "Open fossil workshop", "WERKSTATT", 24, panel.rect.height - 61, 196, 42,
                ShowFossilWorkshop, PortWidgets.Teal, PortWidgets.TealDark, 16));
            // The atlas holds both the earth covers and the fossil art; DigUv picks the cell of it
            // that each tile shows.
            float width = panel.rect.width, height = panel.rect.height; digAtlas = Resources.Load<Texture2D>("Redesign/fossil-dig-tiles");
            // Resets the tool to dig on every build. RefreshExcavationUi saves and restores the
            // mode around its own rebuild so that one keeps the player's choice.
            digMode = 0;
            PortWidgets.Text(panel, "Excavation introduction",
                "Sechs Teile liegen im Erdreich. Nutze Hinweise, schone deine Energie und lege das vollständige Fossil frei.",
                27, 73, width - 54, 29, 16, PortWidgets.Muted, TextAnchor.MiddleCenter);
            // Snapshots the attention flag so RefreshExcavationUi can tell when it changes. The
            // message and Retry fields are nulled so the refresh skips them when no band is built.
            digStorageBand = DigStorageAttention; digStorageMessage = null; digStorageRetry = null;
            // The 80-high band plus an 8 gap; the board and dossier move down by this and shrink
            // by the same amount.
            float bandHeight = digStorageBand ? 88 : 0;
            if (digStorageBand) {
                var band = PortWidgets.Shape(panel, "Excavation storage notice", 22, 106, width - 44, 80,
                    PortWidgets.PanelTop, PortWidgets.PanelBottom, 12, PortWidgets.AmberDark, 1.2f);
                digStorageMessage = PortWidgets.Text(band.transform, "Excavation storage message", "", 12, 7,
                    width - 278, 66, 16, PortWidgets.Amber, TextAnchor.MiddleLeft);
                digStorageRetry = PortWidgets.Button(band.transform, "Retry excavation storage", "ERNEUT PRÜFEN", width - 240, 12, 182, 56,
                    RetryDigStorage, PortWidgets.Teal, PortWidgets.TealDark, 16);
            }
            // For a 1140-wide panel, 1140 × .515 = 587.1, so the 565 cap wins. The dossier then
            // starts at 604 and is 1140 − 604 − 24 = 512 wide.
            float boardWidth = Mathf.Min(565, width * .515f), dossierX = boardWidth + 39, dossierWidth = width - dossierX - 24;
            // With a 780-high panel and no band, the board sits at 138 and is 550 high. With the
            // band it sits at 226 and is 462 high.
            float boardY = 138 + bandHeight, boardHeight = height - 230 - bandHeight;
            var tray = PortWidgets.Shape(panel, "Excavation board", 22, boardY, boardWidth, boardHeight,
                    new Color(0.075f, 0.12f, 0.115f), new Color(0.045f, 0.075f, 0.071f), 16, PortWidgets.TealDark, 1.4f);
            digBoardTrailHeading = PortWidgets.Text(tray.transform, "Board heading", "DIE FUNDSTELLE  ·  5 × 4", 17, 9,
                boardWidth - 34, 31, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            const float gap = 8;
            // Five columns with four gaps inside 17 padding per side: (565 − 34 − 32) / 5 = 99.8.
            // Rows are sized for four rows and capped at the column width. With the band, (462 −
            // 90 − 24) / 4 = 87, so tiles get shorter rather than overflowing.
            float cell = (boardWidth - 34 - 4 * gap) / 5, cellHeight = Mathf.Min(cell, (boardHeight - 90 - 3 * gap) / 4);
            for (int i = 0; i < digTiles.Length; i++) {
                // A per-iteration copy for the click lambda; capturing the for-loop variable would
                // make every tile report the final index.
                int index = i;
                // Row-major placement, five per row: tile 7 lands in column 2, row 1.
                float x = 17 + (i % 5) * (cell + gap), y = 48 + (i / 5) * (cellHeight + gap);
                string id = "Dig tile " + i.ToString();
                var button = PortWidgets.Button(tray.transform, id, "", x, y, cell, cellHeight,
                    () => ClickDigTile(index), new Color(.12f,.19f,.165f), new Color(.055f,.105f,.09f));
                button.GetComponent<PortShape>().borderColor = new Color(.43f,.48f,.35f,.8f);
                RawImage art = PortWidgets.Picture(button.transform, "Earth or fossil art", digAtlas, 3, 2, cell - 6, cellHeight - 5);
                // The cover sits over the art on the same atlas. Its UV is always an earth
                // variant, so the reveal effect has something to lift off.
                RawImage cover = PortWidgets.Picture(button.transform, "Earth cover", digAtlas, 3, 2, cell - 6, cellHeight - 5);
                // Oversized by 8% on every side so the dust burst spills past the tile edge; it
                // stays hidden until the reveal effect shows it.
                RawImage dust = PortWidgets.Picture(button.transform, "Stone dust reveal", null,
                    -cell * .08f, -cellHeight * .08f, cell * 1.16f, cellHeight * 1.16f);
                dust.gameObject.SetActive(false);
                // A plate clearly inset from the fossil badges keeps the neighbour number readable without dimming the square.
                var plate = PortWidgets.Shape(button.transform, "Neighbor count plate", cell - 30, 4, 26, 26,
                    new Color(.045f,.09f,.09f,.94f), new Color(.03f,.06f,.06f,.94f), 7, PortWidgets.TealLight);
                var number = PortWidgets.Text(plate.transform, "Neighbor count", "", 0, 0, 26, 26, 15,
                    PortWidgets.TealLight, TextAnchor.MiddleCenter, true);
                var marker = PortWidgets.Text(button.transform, "Planning mark", "◆", 4, 3, 23, 25, 19,
                    PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                // The reveal effect drives the cover, fossil art and dust of this tile;
                // RefreshExcavationUi later settles or checks it.
                PortDigRevealFx fx = button.gameObject.AddComponent<PortDigRevealFx>();
                fx.cover = cover; fx.fossil = art; fx.dust = dust;
                PortDigTileInput input = button.gameObject.AddComponent<PortDigTileInput>();
                input.index = i;
                // Right-click marks through MarkDigTile whatever tool is selected.
                input.rightClick = MarkDigTile;
                // Overwrites the view from any earlier build, so refreshes only ever touch the
                // widgets of the current modal.
                digTiles[i] = new DigTileView { button = button, art = art, cover = cover, number = number, marker = marker, reveal = fx };
            }
            PortWidgets.Text(tray.transform, "Neighbor legend", "Zahl = Fossilteile auf den 8 Nachbarfeldern; das Feld selbst zählt nicht.",
                17, boardHeight - 38, boardWidth - 34, 24, 13,
                PortWidgets.Muted, TextAnchor.MiddleCenter);

            var dossier = PortWidgets.Shape(panel, "Excavation dossier", dossierX, boardY, dossierWidth, height - 275 - bandHeight,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 16, PortWidgets.AmberDark, 1.2f);
            // The dossier scroll content grows by 68 when the trail note has a pending victory or
            // storage problem to show.
            bool issueBandShown = fieldTrail.HasPendingVictory || !string.IsNullOrEmpty(fieldTrail.StorageProblem);
            var dossierView = PortWidgets.ScrollVisible(dossier.transform, "Excavation dossier scroll", 0, 0, dossierWidth,
                height - 275 - bandHeight, issueBandShown ? 701 : 633);
            var d = dossierView;
            digStatus = PortWidgets.Text(d.transform, "Excavation status", "", 20, 11, dossierWidth - 40, 38, 21, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            digHint = PortWidgets.Text(d.transform, "Excavation instruction", "", 20, 53, dossierWidth - 40, 52, 14,
                PortWidgets.Muted, TextAnchor.UpperLeft);
            // Three equal columns separated by 8-pixel gaps inside 20-pixel side margins, 20 + 8 +
            // 8 + 20 = 56.
            float mw = (dossierWidth - 56) / 3;
            digEnergy = DigMetric(d.transform, "Energy", 20, 113, mw, "ENERGIE");
            digFound = DigMetric(d.transform, "Fossil pieces", 28 + mw, 113, mw, "TEILE");
            digProbes = DigMetric(d.transform, "Scans", 36 + mw * 2, 113, mw, "SONDIERUNGEN");
            PortWidgets.Text(d.transform, "Excavation controls label", "WERKZEUG", 20, 197, dossierWidth - 40, 24, 13, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            float mode = (dossierWidth - 56) / 3;
            digModeButton = PortWidgets.Button(d.transform, "Dig mode", "GRABEN", 20, 225, mode, 37, () => SetDigMode(0), PortWidgets.Teal, PortWidgets.TealDark, 13);
            digScanButton = PortWidgets.Button(d.transform, "Scan mode", "SONDIEREN", 28 + mode, 225, mode, 37, () => SetDigMode(1), PortWidgets.Teal, PortWidgets.TealDark, 13);
            digMarkButton = PortWidgets.Button(d.transform, "Mark mode", "MARKIEREN", 36 + mode * 2, 225, mode, 37, () => SetDigMode(2), PortWidgets.Teal, PortWidgets.TealDark, 13);
            PortWidgets.Text(d.transform, "Excavation controls note", "Graben kostet 1 Energie; brüchiger Boden kostet 3. Sondieren verbraucht nur eine Sonde. Rechtsklick setzt eine Markierung.",
                20, 270, dossierWidth - 40, 48, 14, PortWidgets.Muted, TextAnchor.UpperLeft);
            var brushBox = PortWidgets.Shape(d.transform, "Excavation brush", 18, 324, dossierWidth - 36, 94,
                new Color(.09f,.14f,.125f), new Color(.06f,.095f,.09f), 12, PortWidgets.TealDark);
            digBrush = PortWidgets.Text(brushBox.transform, "Brush status", "", 13, 8, dossierWidth - 62, 33, 16,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            digUpgrade = PortWidgets.Button(brushBox.transform, "Upgrade brush", "",
                13, 48, dossierWidth - 62, 38, UpgradeDigBrush, PortWidgets.AmberDark, PortWidgets.Rust, 14);
            digHistory = PortWidgets.Text(d.transform, "Excavation history", "", 20, 428, dossierWidth - 40, 23, 13, PortWidgets.Muted, TextAnchor.MiddleLeft);
            digReward = PortWidgets.Text(d.transform, "Excavation reward", "", 20, 457, dossierWidth - 40, 45, 15,
                PortWidgets.TealLight, TextAnchor.UpperLeft, true);
            AddExcavationTrailNote(d, dossierWidth);
            // Begin and Claim share one position. RefreshExcavationUi activates exactly one of
            // them, because their visibility conditions are complements.
            digBegin = PortWidgets.Button(panel, "Begin excavation", "Neues Feld beginnen",
                dossierX + 20, height - 118, dossierWidth - 40, 40, BeginDig, PortWidgets.Teal, PortWidgets.TealDark, 15);
            digClaim = PortWidgets.Button(panel, "Claim excavation reward", "Fund bergen", dossierX + 20, height - 118,
                dossierWidth - 40, 40, ClaimDig, PortWidgets.AmberDark, PortWidgets.Rust, 15);
            RefreshExcavationUi();
        }

        /// <summary>
        /// Builds a headed box and returns only its value text, which RefreshExcavationUi rewrites
        /// on each refresh.
        /// </summary>
        Text DigMetric(Transform parent, string name, float x, float y, float width, string heading) {
            var box = PortWidgets.Shape(parent, name, x, y, width, 72, new Color(.045f,.087f,.083f), new Color(.035f,.064f,.064f), 10, PortWidgets.TealDark);
            PortWidgets.Text(box.transform, "Metric heading", heading, 5, 5, width - 10, 20, 11, PortWidgets.Muted, TextAnchor.MiddleCenter, true);
            return PortWidgets.Text(box.transform, "Metric value", "", 5, 23, width - 10, 42, 23, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        }

        void SetDigMode(int mode) { digMode = mode; RefreshExcavationUi(); }

        /// <summary>
        /// Mode 1 scans, mode 2 marks, and any other mode digs; the model reports whether the board
        /// changed.
        /// </summary>
        void ClickDigTile(int index) {
            if (!DigCanAct) return;
            bool changed = digMode == 1 ? excavation.Scan(index) : digMode == 2 ? excavation.Mark(index) : excavation.Dig(index);
            RefreshExcavationUi();
            // The reveal animation plays only for a dig that changed the board, and only after the
            // repaint has settled each tile.
            if (changed && digMode == 0) digTiles[index].reveal.Play();
        }

        /// <summary>
        /// Marks without changing the selected tool, so a right-click works in dig or scan mode.
        /// </summary>
        void MarkDigTile(int index) {
            if (!DigCanAct) return;
            excavation.Mark(index);
            RefreshExcavationUi();
        }

        /// <summary>
        /// Animations are stopped and the tool reset only when the model accepts the new field. The
        /// repaint runs either way, so a refused start still shows current status.
        /// </summary>
        void BeginDig() {
            if (excavation.Begin()) {
                foreach (var tile in digTiles) tile?.reveal?.Stop();
                digMode = 0;
            }
            RefreshExcavationUi();
        }
        /// <summary>
        /// These change profile data such as coins or brush level, so the wider app Refresh follows
        /// the modal repaint.
        /// </summary>
        void ClaimDig() { excavation.Claim(); RefreshExcavationUi(); Refresh(); }
        void UpgradeDigBrush() { excavation.UpgradeBrush(); RefreshExcavationUi(); Refresh(); }
        void RetryDigStorage() { excavation.RetryStorage(); RefreshExcavationUi(); Refresh(); }

        void RefreshExcavationUi() {
            // A no-op unless the excavation modal is open and its widgets exist, so model
            // callbacks can call it at any time.
            if (modalId != "excavation" || overlay == null || excavation == null || digStatus == null) return;

            if (digStorageBand != DigStorageAttention) {
                // Keeps the chosen tool across the rebuild, because ShowExcavation resets it to
                // dig. After the rebuild the flags match, so the nested call repaints instead of
                // rebuilding again.
                int mode = digMode; ShowExcavation(); digMode = mode; RefreshExcavationUi(); return;
            }
            var d = excavation.State;
            bool canAct = DigCanAct, hasData = excavation.HasCurrentProfileData;
            bool mutable = excavation.CanMutateBoard;
            bool preview = excavation.ViewSource == PortDigViewSource.BackupPreview;
            // Any combat state disables Retry, Begin, Claim and the brush upgrade.
            bool busy = game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active;

            if (digStorageMessage != null) digStorageMessage.text = excavation.StatusText;
            if (digStorageRetry != null) {
                digStorageRetry.interactable = !busy;
                // The label shows a sync action while a sync is pending and a plain recheck
                // otherwise.
                digStorageRetry.GetComponentInChildren<Text>().text = excavation.HasPendingSync ? "ABGLEICHEN" : "ERNEUT PRÜFEN";
            }
            // Precedence is running, then complete (rewarded or not), then never started versus a
            // lost trail after earlier attempts.
            digStatus.text = d.active ? "AUSGRABUNG LÄUFT" : d.complete ? (d.rewarded ? "FOSSIL GEBORGEN" : "FOSSIL VOLLSTÄNDIG")
                : (d.attempts == 0 ? "EIN NEUES FELD WARTET" : "SPUR VERLOREN");
            digHint.text = d.active ? "Wähle eine Kachel. Hinweise zeigen nur Nachbarfelder – auch unter einem sichtbaren Fossil."
                : d.complete && !d.rewarded ? "Alle sechs Teile sind freigelegt. Berge deinen Fund und sichere die Belohnung."
                : d.attempts > 0 && !d.complete ? "Die Energie ist aufgebraucht. Beginne kostenlos ein neues Feld."
                : "Beginne eine Fundstelle der aktuellen Stage. Ein Feld lässt sich später fortsetzen.";
            // Storage conditions override the play status, in order: backup preview, missing data,
            // then pending sync.
            if (preview) {
                digStatus.text = "ÄLTERE VORSCHAU"; digHint.text = "Aktualität unbekannt. Diese Sicherung vergibt keine Aktionen, Funde oder Feldhinweise.";
            } else if (!hasData) {
                digStatus.text = "NICHT VERFÜGBAR";
                digHint.text = "Vorhandene Grabungsdateien bleiben erhalten. Prüfe den Speicherstatus oben.";
            } else if (excavation.HasPendingSync) {
                digStatus.text = "ABGLEICH AUSSTEHEND";
                digHint.text = "Die Profilaktion ist gespeichert. Nur die Grabungsdatei muss noch abgeglichen werden.";
            }

            // Before the first attempt there is no field, so energy and probes show a dash over
            // their maximums.
            digEnergy.text = d.attempts > 0 ? d.energy + " / " + excavation.MaxEnergy : "— / " + excavation.MaxEnergy;
            digFound.text = d.attempts > 0 ? d.found + " / 6" : "0 / 6";
            digProbes.text = d.attempts > 0 ? d.probes + " / 3" : "— / 3";
            // Missing profile data blanks all three metrics, overriding the lines above.
            if (!hasData) digEnergy.text = digFound.text = digProbes.text = "—";
            // The selected tool is shown by colour alone; the other two keep the normal teal.
            digModeButton.GetComponent<PortShape>().color = digMode == 0 ? PortWidgets.AmberDark : PortWidgets.TealDark;
            digScanButton.GetComponent<PortShape>().color = digMode == 1 ? PortWidgets.AmberDark : PortWidgets.TealDark;
            digMarkButton.GetComponent<PortShape>().color = digMode == 2 ? PortWidgets.AmberDark : PortWidgets.TealDark;
            // Scanning also needs a probe left.
            digScanButton.interactable = canAct && d.probes > 0;
            digMarkButton.interactable = canAct;
            digModeButton.interactable = canAct;
            digBrush.text = "PINSEL  ·  Stufe " + game.State.excavationBrushLevel + " / 3     +2 Energie je Stufe";
            digUpgrade.GetComponentInChildren<Text>().text = game.State.excavationBrushLevel >= 3 ? "MAXIMALE STUFE"
                : "Verbessern · " + PortWidgets.Number(excavation.BrushCost) + " Coins";
            if (!mutable) digUpgrade.GetComponentInChildren<Text>().text = excavation.HasPendingSync ? "ERST ABGLEICHEN" : "AKTIONEN GESPERRT";
            // Upgrading needs a writable board, no running field, no combat, a level below 3 and
            // enough coins.
            digUpgrade.interactable = mutable && !d.active && !busy && game.State.excavationBrushLevel < 3 && game.State.coins >= excavation.BrushCost;
            digHistory.text = hasData ? "Feldtagebuch: " + d.completed + " vollständige Fossilien · " + d.attempts + " Versuche"
                : "Feldtagebuch derzeit nicht verfügbar";
            // Before any attempt the reward is estimated from the current stage: stage 0 or 1
            // gives 40, stage 5 gives 200.
            double rewardCoins = d.attempts > 0 ? excavation.RewardCoins : 40 * Math.Max(1, game.State.currentStageLevel);
            digReward.text = (d.attempts > 0 ? "Fundprämie Stage " + d.stage : "Nächster Fund") + ": "
                + PortWidgets.Number(rewardCoins) + " Coins + 1 antike Rune\nEinmalig bei vollständigem Fossil (40 × Stage).";
            // When the board is not writable, this text replaces the reward line and says no
            // reward is given from this view.
            if (!mutable) digReward.text = excavation.HasPendingSync
                ? "Profil bereits gesichert. Abgleichen wiederholt weder Auszahlung noch Kauf."
                : "Aktionen gesperrt. Aus dieser Ansicht wird keine Fundprämie vergeben.";
            // Begin also stays disabled while a completed fossil is unclaimed.
            digBegin.interactable = mutable && !d.active && (!d.complete || d.rewarded) && !busy;
            digBegin.GetComponentInChildren<Text>().text = !mutable ? "AKTIONEN GESPERRT"
                : d.active ? "Fundstelle läuft" : d.attempts == 0 ? "Fundstelle beginnen" : "Neues Feld beginnen";
            // These two conditions are complements, so Claim takes Begin's place exactly while a
            // complete fossil waits unclaimed.
            digBegin.gameObject.SetActive(!d.complete || d.rewarded);
            digClaim.gameObject.SetActive(d.complete && !d.rewarded);
            digClaim.interactable = mutable && !busy;
            digClaim.GetComponentInChildren<Text>().text = mutable ? "Fund bergen" : "AKTIONEN GESPERRT";
            for (int i = 0; i < digTiles.Length; i++) {
                var tile = digTiles[i]; if (tile == null) continue;
                bool revealed = d.revealed[i], scanned = d.scanned[i], marked = d.marked[i];
                // Tiles are dimmed and show no numbers or marks until a field exists and profile
                // data is readable.
                bool visible = hasData && d.attempts > 0;
                // A revealed positive cell n uses atlas tile 3 + n (piece 2 → tile 5). A negative
                // cell uses 11, an empty cell uses 10, and unrevealed tiles cycle earth variants
                // 0–3 by index.
                int artTile = revealed ? d.cells[i] > 0 ? 3 + d.cells[i] : d.cells[i] < 0 ? 11 : 10 : (i % 4);
                tile.art.uvRect = DigUv(artTile); tile.cover.uvRect = DigUv(i % 4);
                tile.art.color = visible ? Color.white : new Color(.65f,.68f,.59f,.45f);
                // The cover colour is left alone while a reveal animation runs.
                if (!tile.reveal.IsPlaying) tile.cover.color = Color.white;
                // Settling with true keeps the cover on an unrevealed tile, and false leaves it
                // off a revealed one.
                tile.reveal.Settle(!revealed);
                // The count plate appears once a tile is scanned or dug. The count covers
                // neighbours only, as the legend states.
                tile.number.transform.parent.gameObject.SetActive(visible && (scanned || revealed));
                tile.number.text = scanned || revealed ? excavation.AdjacentBones(i).ToString() : "";
                tile.marker.gameObject.SetActive(visible && !revealed && marked);
                // In scan mode, already scanned tiles are disabled so a probe is not spent twice.
                tile.button.interactable = canAct && !revealed && !(digMode == 1 && scanned);
            }
            RefreshExcavationTrailNote();
        }

        /// <summary>
        /// A finished but unclaimed board. Pieces 1–6 sit revealed in cells 0–5, cells 6–8 are
        /// negative, and the other cells keep their defaults. The stage is clamped to at least 1,
        /// and each call gets a fresh run id.
        /// </summary>
        static PortDigSave Excavation102CompleteFixture(int brush, int stage) {
            var save = new PortDigSave { brushLevel = brush, completed = 1, attempts = 1, runId = Guid.NewGuid().ToString("N"),
                stage = Math.Max(1, stage), energy = 10, probes = 3, found = 6, active = false, complete = true, rewarded = false };
            for (int i = 0; i < 6; i++) { save.cells[i] = i + 1; save.revealed[i] = true; }
            for (int i = 6; i < 9; i++) save.cells[i] = -1;
            return save;
        }

        /// <summary>
        /// True only when every button and every tile is non-interactable; any enabled control
        /// returns false at once.
        /// </summary>
        bool Excavation102ActionsBlocked() {
            if (digBegin.interactable || digClaim.interactable || digUpgrade.interactable
                || digModeButton.interactable || digScanButton.interactable || digMarkButton.interactable) return false;
            return digTiles.All(t => !t.button.interactable);
        }

        /// <summary>
        /// Reduces the four world corners to an axis-aligned rectangle. Excavation102Inside
        /// compares it with the screen size, so corners are treated as pixels.
        /// </summary>
        static Rect Excavation102Bounds(RectTransform rect) {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners.Min(c => c.x), corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y));
        }

        /// <summary>
        /// Allows a tenth of a pixel of float error at each screen edge.
        /// </summary>
        static bool Excavation102Inside(Rect rect) =>
            rect.xMin >= -.1f && rect.yMin >= -.1f && rect.xMax <= Screen.width + .1f && rect.yMax <= Screen.height + .1f;

        /// <summary>
        /// Coroutine that records one layout entry and one frame capture. The canvas is forced to
        /// update and the frame allowed to finish so measurements and the image match what is
        /// drawn.
        /// </summary>
        IEnumerator Excavation102Capture(string output, string file, Excavation102Proof p, PortQaFrameCapture batch, bool warning = false) {
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            // The checks start as passing, so a capture without a warning band records only
            // header, metrics and the blocked state.
            var layout = new Excavation102Layout { file = file, status = excavation.StorageState.ToString(), source = excavation.ViewSource.ToString(),
                problem = excavation.ProblemCode, warning = warning, inside = true, textFits = true, retryInside = true, notFalseEmpty = true,
                bandBoardSeparate = true, messageRetrySeparate = true };
            if (overlay != null) {
                layout.header = digStatus.text; layout.found = digFound.text; layout.actionsBlocked = Excavation102ActionsBlocked();
                // Only active objects are searched, so a band hidden or not built yields null.
                var message = overlay.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == "Excavation storage message");
                if (warning) {
                    Excavation102Require(message != null && digStorageBand && digStorageRetry != null, "actual storage band/message/Retry rendered");
                    layout.message = message.text; layout.fontPixels = message.fontSize * canvas.scaleFactor;
                    layout.preferredHeight = message.preferredHeight; layout.availableHeight = message.rectTransform.rect.height;
                    // The message must fit its box within a tenth of a pixel of float error.
                    layout.textFits = layout.preferredHeight <= layout.availableHeight + .1f;
                    Rect rawMessage = Excavation102Bounds(message.rectTransform), retry = Excavation102Bounds(digStorageRetry.transform as RectTransform);
                    // Single throws unless exactly one active band and one board exist.
                    RectTransform bandRect = overlay.GetComponentsInChildren<RectTransform>(false).Single(r => r.name == "Excavation storage notice");
                    RectTransform boardRect = overlay.GetComponentsInChildren<RectTransform>(false).Single(r => r.name == "Excavation board");
                    layout.inside = Excavation102Inside(rawMessage) && Excavation102Inside(Excavation102Bounds(bandRect));
                    layout.retryInside = Excavation102Inside(retry); layout.retryWidth = retry.width; layout.retryHeight = retry.height;
                    layout.bandBoardSeparate = !Excavation102Bounds(bandRect).Overlaps(Excavation102Bounds(boardRect));
                    layout.messageRetrySeparate = !rawMessage.Overlaps(retry);
                    // On the current view, the warning must come with the unavailable header and
                    // dash metrics, never a misleading "0 / 6"; other views are exempt.
                    layout.notFalseEmpty = excavation.ViewSource != PortDigViewSource.Current || (!layout.found.Contains("0 / 6") && layout.header == "NICHT VERFÜGBAR" && layout.found == "—");
                    Excavation102Require(!string.IsNullOrEmpty(layout.message) && layout.fontPixels >= 12.79f && layout.textFits && layout.inside && layout.retryInside
                        && layout.retryHeight >= 44.79f && layout.bandBoardSeparate && layout.messageRetrySeparate && layout.notFalseEmpty,
                        "readable warning text, usable Retry, nonoverlapping band/board and honest unavailable metrics");
                    // A backup preview must show the fixture's full 6 / 6 under the preview header
                    // with every action blocked.
                    if (excavation.ViewSource == PortDigViewSource.BackupPreview)
                        Excavation102Require(layout.header == "ÄLTERE VORSCHAU" && layout.found == "6 / 6" && layout.actionsBlocked, "complete historical preview remains visible but blocked");
                    if (excavation.HasPendingSync)
                        Excavation102Require(layout.header == "ABGLEICH AUSSTEHEND" && layout.actionsBlocked, "profile-confirmed pending status and blocked actions");
                } else Excavation102Require(message == null && !digStorageBand, "healthy Board has no warning band");
            } else Excavation102Require(!warning, "warning screenshot requires actual modal");
            // The capture is written under the output folder, and a failure reports the batch's
            // error text.
            Excavation102Require(batch.Capture(Path.Combine(output, file)), "native async capture " + batch.Error);
            // Records the file and its layout together so proof entries stay index-aligned.
            p.files.Add(file); p.layouts.Add(layout);
        }
    }
}
