/*
 * Builds and drives an interactive rest-camp scene on an 800×450 layout with two cosmetic tasks:
 * raising a roof by dragging or with arrow keys, and placing three stones into ring gaps.
 * Initialize must run first. It loads a background, an object atlas and a JSON manifest, and if
 * any of these is missing or invalid it shows only a notice and creates no other widgets. A task
 * runs as a local preview in working until Commit hands it to the journal. A failed save is kept
 * in failure and blocks input until RetrySave or Escape, while Update redraws every frame so the
 * time-based animations advance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed class PortSavannaRestView : MonoBehaviour
    {
        [Serializable] private sealed class PixelRect { public float x, y, width, height; }
        /// <summary>
        /// pixelRect, when present, gives the object's area in pixels from the atlas top-left;
        /// otherwise column and row pick a grid cell. The pivot is the fraction across and down the
        /// image that Draw places on its anchor.
        /// </summary>
        [Serializable] private sealed class Frame { public string id; public int column, row; public PixelRect pixelRect; public float pivotX = .5f, pivotY = .85f; }
        [Serializable] private sealed class Point { public float x, y; }
        /// <summary>
        /// ringGaps holds one normalized point per gap on the ring_base image; ValidManifest
        /// requires exactly three.
        /// </summary>
        [Serializable] private sealed class Manifest { public int columns = 4, rows = 2; public Frame[] frames; public Point[] ringGaps; }
        private PortLegacyJourney journal; private Action changed, focusNavigation;
        private Texture2D atlas; private Manifest manifest;
        private RawImage roof, supports, ring, fossilExhibit;
        private PortShape fossilExhibitPanel;
        private Text fossilExhibitLabel;
        private string exhibitId = "none";
        private Button handle;
        private readonly RawImage[] stones = new RawImage[3];
        private PortShape roofZone;
        private readonly PortShape[,] stoneDust = new PortShape[3, 3];
        private readonly Button[] stoneButtons = new Button[3], gapButtons = new Button[3];
        /// <summary>
        /// Canvas positions of the loose stones, with y measured downward; each stone's button is
        /// centered on its own entry.
        /// </summary>
        private readonly Vector2[] loose = {new Vector2(465,395), new Vector2(705,345), new Vector2(655,405)};
        /// <summary>
        /// gaps is filled by ValidManifest from the manifest. slotStones maps a gap to the stone
        /// placed in it, or -1 when the gap is empty.
        /// </summary>
        private readonly Vector2[] gaps = new Vector2[3]; private readonly int[] slotStones = {-1,-1,-1};
        private readonly Vector2[] moveFrom = new Vector2[3];
        private readonly Vector2[] stoneRenderPositions = new Vector2[3];
        /// <summary>
        /// Time.unscaledTime when each stone started moving into a gap, or -1; it times the 0.15 s
        /// flight and the dust that follows it.
        /// </summary>
        private readonly float[] moveStarted = {-1f,-1f,-1f};
        /// <summary>
        /// selectedStone and selectedGap are the keyboard selection; focusReturnFrame is the frame
        /// at which Update hands focus back, or -1.
        /// </summary>
        private int selectedStone, selectedGap, entryFrame, focusReturnFrame = -1;
        private float roofLift, roofSettleStarted = -1f;
        private bool artReady;
        /// <summary>
        /// working is the id of the task being previewed, or empty; failure holds the journal
        /// result name of a failed save, or empty.
        /// </summary>
        private string working = "", failure = "";
        public bool SuppressPhysicalInput { get; set; }
        public bool ArtReady { get { return artReady; } }
        public string WorkingObject { get { return working; } }
        public float RoofLift { get { return roofLift; } }
        public int PlacedStoneCount {
            get { int n = 0; for (int slot = 0; slot < 3; slot++) { if (slotStones[slot] >= 0) { n++; } } return n; }
        }
        public bool HasUncommittedWork { get { return working != ""; } }
        public bool StorageFailed { get { return failure != ""; } }
        public bool SavedShelter { get { return journal != null && journal.IsSavannaRestPrepared("shelter"); } }
        public bool SavedRing { get { return journal != null && journal.IsSavannaRestPrepared("stone_ring"); } }
        public RectTransform RoofHandle { get { return handle == null ? null : (RectTransform)handle.transform; } }
        /// <summary>
        /// Counts stones whose 0.15 s flight into a gap is still running.
        /// </summary>
        public int ActiveStoneMotions { get {
            int active = 0;
            for (int slot = 0; slot < 3; slot++) {
                if (moveStarted[slot] >= 0f && Time.unscaledTime - moveStarted[slot] < .15f) { active++; }
            }
            return active; } }
        public bool RoofSettling { get { return roofSettleStarted >= 0f && Time.unscaledTime - roofSettleStarted < .22f; } }
        public bool FossilExhibitVisible { get { return fossilExhibitPanel != null && fossilExhibitPanel.gameObject.activeSelf; } }
        public string DisplayedFossil { get { return FossilExhibitVisible ? exhibitId : "none"; } }
        public Vector2 StoneRenderPositionAt(int index) {
            if (index < 0 || index >= stoneRenderPositions.Length) { return Vector2.zero; }
            return stoneRenderPositions[index];
        }
        /// <summary>
        /// Checks run in priority order: missing art, a failed save, an unavailable or locked
        /// journal, the running task's instructions, an eligibility problem, both parts saved, and
        /// finally the general prompt.
        /// </summary>
        public string Status {
            get {
                if (!artReady) { return "Bilddaten der Savannenrast fehlen oder sind ungültig. Die Handlungen bleiben gesperrt."; }
                if (StorageFailed) { return "Noch nicht gespeichert. Diese Änderung ist noch nicht gesichert.\nErneut sichern oder mit Escape die lokale Vorschau verwerfen."; }
                if (journal == null || !journal.SavannaRestUnlocked) { return journal == null ? "Die Reise-Chronik ist nicht verfügbar." : journal.SavannaRestEligibilityProblem; }
                if (working == "shelter") { return "Vorschau · noch nicht gespeichert. Ziehe die Seilschlaufe in die obere Zone und lass los.\nTastatur: Auf / Ab bewegt das Dach; Enter bestätigt im Ziel. Escape verwirft die Vorschau."; }
                if (working == "stone_ring") { return "Vorschau · noch nicht gespeichert. Wähle einen losen Stein, dann eine freie Lücke.\nTastatur: Links / Rechts wählt den Stein, Auf / Ab die Lücke; Enter setzt ihn ein. Escape verwirft die Vorschau."; }
                if (journal.SavannaRestEligibilityProblem != "") { return journal.SavannaRestEligibilityProblem; }
                if (SavedShelter && SavedRing) { return "Rastplatz hergerichtet. Dach und Steinring sind fertig.\nRein kosmetisch · keine Kampfwerte oder zusätzliche Währung."; }
                return "Richte das Schilfdach und den Steinring her, in beliebiger Reihenfolge.\nEscape verwirft ungesicherte Schritte. Bereits hergerichtete Teile bleiben erhalten.";
            }
        }
        public void Initialize(PortLegacyJourney legacy, Action onChanged, Action returnFocus)
        {
            journal = legacy; changed = onChanged; focusNavigation = returnFocus;
            // The object texture and its manifest share one resource path and are told apart by
            // the requested type.
            Texture2D background = Resources.Load<Texture2D>("Redesign/savanna-rest-background-v1");
            atlas = Resources.Load<Texture2D>("Redesign/savanna-rest-objects-v1");
            TextAsset json = Resources.Load<TextAsset>("Redesign/savanna-rest-objects-v1");
            // A malformed manifest leaves manifest null, so ValidManifest fails and the scene
            // falls back to the notice.
            try { if (json != null) { manifest = JsonUtility.FromJson<Manifest>(json.text); } }
            catch (Exception) { manifest = null; }
            artReady = background != null && atlas != null && ValidManifest();
            // Returning here leaves every widget field null. RefreshVisual, Update and CanBegin
            // all check artReady, so those fields are not touched.
            if (!artReady) { PortWidgets.Text(transform, "Savanna missing art", "Die Lichtung ist noch nicht verfügbar.", 40, 185, 720, 80, 20, PortWidgets.Muted, TextAnchor.MiddleCenter); return; }
            PortWidgets.Picture(transform, "Savanna authored clearing", background, 0, 0, 800, 450);
            fossilExhibitPanel = PortWidgets.Shape(transform, "Savanna earned fossil exhibit", 510, 30, 266, 160,
                new Color(.065f, .11f, .095f, .94f), new Color(.045f, .075f, .065f, .94f), 12f, PortWidgets.AmberDark, 1f);
            fossilExhibit = PortWidgets.Picture(fossilExhibitPanel.transform, "Savanna authored fossil", null, 10, 6, 246, 120);
            fossilExhibitLabel = PortWidgets.Text(fossilExhibitPanel.transform, "Savanna fossil title", "", 8, 130, 250, 24, 16,
                PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            fossilExhibitPanel.gameObject.SetActive(false);
            // UI siblings created later draw on top, so the supports come before the roof and the
            // dust after the stones.
            supports = Sprite("Savanna supports");
            roof = Sprite("Savanna authored roof");
            ring = Sprite("Savanna authored ring");
            for (int i = 0; i < 3; i++) stones[i] = Sprite("Savanna authored stone " + i);
            for (int i = 0; i < 3; i++) {
                for (int j = 0; j < 3; j++) {
                    stoneDust[i, j] = PortWidgets.Shape(transform, "Savanna local dust " + i + " " + j, 0, 0, 4, 4,
                        Color.clear, Color.clear, 2, null, 0); stoneDust[i, j].circle = true; stoneDust[i, j].gameObject.SetActive(false);
                }
            }
            Texture2D sheet = Resources.Load<Texture2D>("Redesign/brisato-sheet-final");
            // Shows the first column of the sheet's top row: a quarter of its width and a third of
            // its height.
            PortWidgets.Picture(transform, "Brisato at rest", sheet, 350, 225, 100, 126).uvRect = new Rect(0, 2f/3f, .25f, 1f/3f);
            roofZone = PortWidgets.Shape(transform, "Savanna roof destination", 218, 143, 64, 64, Color.clear, Color.clear, 12, PortWidgets.Amber, 2.5f);
            // The button's click does nothing. Roof dragging arrives through the attached
            // PortSavannaRoofDrag, which is handed this view.
            handle = TransparentButton("Savanna roof handle", new Vector2(250,355), delegate { });
            handle.gameObject.AddComponent<PortSavannaRoofDrag>().view = this;
            PortWidgets.Text(handle.transform, "Roof rope handle", "↟", 0, 0, 64, 64, 28, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            for (int i = 0; i < 3; i++) {
                // Copies the loop index so each delegate captures its own slot rather than the
                // shared i.
                int slot = i;
                stoneButtons[i] = TransparentButton("Savanna stone" + i, loose[i], delegate { SelectStone(slot); });
                // gaps was already filled by ValidManifest during the artReady check above.
                gapButtons[i] = TransparentButton("Savanna gap" + i, gaps[i], delegate { PlaceStone(slot); });
            }
            RefreshVisual();
        }
        private RawImage Sprite(string name) { return PortWidgets.Picture(transform, name, atlas, 0, 0, 1, 1); }
        private Button TransparentButton(string name, Vector2 center, Action action)
        {
            var button = PortWidgets.Button(transform, name, "", center.x - 32, center.y - 32, 64, 64, action,
                new Color(.08f, .15f, .12f, .03f), null, 16);
            // Navigation is switched off, so the EventSystem does not move between these buttons
            // with arrow keys; arrows reach the tasks through HandleKey.
            button.navigation = new Navigation{ mode = Navigation.Mode.None }; return button;
        }
        private Frame Find(string id) {
            if (manifest != null && manifest.frames != null) {
                foreach (var frame in manifest.frames) { if (frame != null && frame.id == id) { return frame; } }
            }
            return null;
        }
        private bool ValidManifest() {
            if (manifest == null || manifest.ringGaps == null || manifest.ringGaps.Length != 3) { return false; }
            foreach (var id in new[] {"roof_down","roof_half","roof_up","supports","ring_base","stone_a","stone_b","stone_c"}) {
                var f = Find(id);
                if (f == null || f.pivotX < 0 || f.pivotX > 1 || f.pivotY < 0 || f.pivotY > 1) { return false; }
                if (f.pixelRect != null && (f.pixelRect.width <= 0 || f.pixelRect.height <= 0
                    || f.pixelRect.x < 0 || f.pixelRect.y < 0
                    || f.pixelRect.x + f.pixelRect.width > atlas.width || f.pixelRect.y + f.pixelRect.height > atlas.height)) { return false; }
                if (f.pixelRect == null && (manifest.columns < 1 || manifest.rows < 1
                    || f.column < 0 || f.column >= manifest.columns || f.row < 0 || f.row >= manifest.rows)) { return false; }
            }
            var baseFrame = Find("ring_base");
            // Maps each normalized gap point to canvas space around the ring, which is drawn at
            // (565,325) with width 260. The point is placed relative to the ring pivot, with an x
            // nudge of +4, 0 and -4 per gap. A point equal to the pivot gives (569,317) for gap 0.
            for (int i = 0; i < 3; i++) { var p = manifest.ringGaps[i]; if (p == null || p.x < 0 || p.x > 1 || p.y < 0 || p.y > 1) { return false; } gaps[i] = new Vector2(565 + (p.x - baseFrame.pivotX) * 260 + (1-i) * 4, 317 + (p.y - baseFrame.pivotY) * 260 * Aspect(baseFrame)); }
            return true;
        }
        private float Aspect(Frame f)
        {
            // Height over width of the frame's source area: the pixel rect, or one grid cell of
            // the atlas.
            return f.pixelRect != null ? f.pixelRect.height / f.pixelRect.width : atlas.height / (float)manifest.rows / (atlas.width / manifest.columns);
        }
        private void Draw(RawImage image, string id, Vector2 anchor, float width, float opacity = 1f)
        {
            var frame = Find(id); var h = width * Aspect(frame); var rect = image.rectTransform;
            // Shifts the rect width·pivotX left and height·pivotY up, so the frame's pivot point
            // lands on the anchor. The y value is negated because anchors are given downward.
            rect.anchoredPosition = new Vector2(anchor.x - width * frame.pivotX, -anchor.y + h * frame.pivotY);
            rect.sizeDelta = new Vector2(width, h);
            // pixelRect rows count from the atlas top, so the UV y is flipped; grid row 0 is
            // likewise the top row.
            if (frame.pixelRect != null) { var p = frame.pixelRect; image.uvRect = new Rect(p.x/atlas.width, 1f - (p.y + p.height)/atlas.height, p.width/atlas.width, p.height/atlas.height); }
            else { image.uvRect = new Rect(frame.column / (float)manifest.columns, 1f - (frame.row+1) / (float)manifest.rows, 1f/manifest.columns, 1f/manifest.rows); }
            image.color = new Color(1,1,1,opacity);
        }
        public bool CanBegin(string id) { return artReady && !StorageFailed && journal != null && journal.CanPrepareSavannaRest(id); }
        /// <summary>
        /// ResetLocal discards any earlier preview and save failure before the new task starts.
        /// </summary>
        public void BeginWork(string id) { if (!CanBegin(id)) { return; } ResetLocal(); working = id; entryFrame = Time.frameCount; ClearSelection(); RefreshVisual(); if (changed != null) { changed(); } }
        public void CancelWork() { ResetLocal(); RefreshVisual(); if (changed != null) { changed(); } }
        private void ResetLocal() { working = failure = ""; roofLift = 0; roofSettleStarted = -1; focusReturnFrame = -1;
            for (int i = 0; i < 3; i++) { slotStones[i] = -1; moveStarted[i] = -1f; } selectedStone = selectedGap = 0; }
        private void ClearSelection() { var current = EventSystem.current; if (current != null) { current.SetSelectedGameObject(null); } }
        public void HandleKey(KeyCode key)
        {
            // While a save has failed, only RetrySave or Escape can move on; other keys are
            // ignored.
            if (!HasUncommittedWork || Time.frameCount == entryFrame) { return; }
            if (key == KeyCode.Escape) { CancelWork(); if (focusNavigation != null) { focusNavigation(); } return; }
            if (StorageFailed) { return; }
            // Each Up adds 0.2, clamped to 1. Four presses give 0.8, still below the 0.9 that
            // Enter needs to commit; five reach 1.
            if (working == "shelter") { if (key == KeyCode.UpArrow) { roofLift = Mathf.Min(1, roofLift + .2f); } if (key == KeyCode.DownArrow) { roofLift = Mathf.Max(0, roofLift - .2f); }
                if ((key == KeyCode.Return || key == KeyCode.KeypadEnter) && roofLift >= .9f) { Commit(); } }
            else { if (key == KeyCode.LeftArrow || key == KeyCode.RightArrow) { selectedStone = NextFreeStone(selectedStone, key == KeyCode.LeftArrow ? -1 : 1); }
                if (key == KeyCode.UpArrow || key == KeyCode.DownArrow) { selectedGap = NextFreeGap(selectedGap, key == KeyCode.UpArrow ? -1 : 1); }
                if (key == KeyCode.Return || key == KeyCode.KeypadEnter) { PlaceStone(selectedGap); } }
            RefreshVisual(); if (changed != null) { changed(); }
        }
        private int StoneSlot(int stone) { for (int slot=0; slot<3; slot++) { if (slotStones[slot] == stone) { return slot; } } return -1; }
        /// <summary>
        /// Tries up to three steps in the given direction; adding 6 keeps the index non-negative
        /// for step -1, so from 0 it tries 2, 1, then 0. If nothing qualifies, from is returned
        /// unchanged.
        /// </summary>
        private int NextFreeStone(int from, int step) { for (int offset=1; offset<=3; offset++) { int candidate=(from + step * offset + 6) % 3; if (StoneSlot(candidate) < 0) { return candidate; } } return from; }
        private int NextFreeGap(int from, int step) { for (int offset=1; offset<=3; offset++) { int candidate=(from + step * offset + 6) % 3; if (slotStones[candidate] < 0) { return candidate; } } return from; }
        private void SelectStone(int index)
        {
            if (working != "stone_ring" || StorageFailed || StoneSlot(index) >= 0) { return; } selectedStone=index; ClearSelection(); RefreshVisual();
        }
        private void PlaceStone(int index)
        {
            // The selected stone must still be loose and the target gap empty.
            if (working != "stone_ring" || StorageFailed || index < 0 || index > 2 || slotStones[index] >= 0 || StoneSlot(selectedStone) >= 0) { return; }
            // Records the flight start and fills the gap, then moves the selection to the next
            // loose stone and empty gap. The third placement commits at once.
            moveFrom[selectedStone]=loose[selectedStone]; moveStarted[selectedStone]=Time.unscaledTime; slotStones[index]=selectedStone; selectedStone=NextFreeStone(selectedStone, 1); selectedGap=NextFreeGap(index, 1); ClearSelection();
            if (PlacedStoneCount == 3) { Commit(); }
            RefreshVisual(); if (changed != null) { changed(); }
        }
        public void DragRoof(Vector2 screenPosition, bool finish)
        {
            if (working != "shelter" || StorageFailed) { return; }
            // Local y becomes a lift where -355 gives 0 and -175 gives 1, and -193 gives exactly
            // the 0.9 commit threshold. A null camera is passed to the conversion, as for a
            // screen-space overlay canvas.
            Vector2 local; if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, screenPosition, null, out local)) { roofLift = Mathf.Clamp01((355 + local.y) / 180f); }
            // Releasing below 0.9 leaves the preview at that lift without saving.
            if (finish && roofLift >= .9f) { Commit(); } RefreshVisual(); if (changed != null) { changed(); }
        }
        public void RetrySave() { if (StorageFailed) { Commit(); } }
        private void Commit()
        {
            // Repeats the completion rule, so a RetrySave or other call cannot save an unfinished
            // task; a missing journal also stops here.
            if (!(working == "shelter" ? roofLift >= .9f : (working == "stone_ring" && PlacedStoneCount == 3)) || journal == null) { return; }
            var result = journal.PrepareSavannaRest(working);
            // Saved and AlreadyPrepared both count as success. Focus is handed back one frame
            // later through Update, and a saved shelter starts its 0.22 s settle.
            if (result == PortSavannaPrepareResult.Saved || result == PortSavannaPrepareResult.AlreadyPrepared) { if (working == "shelter") { roofSettleStarted = Time.unscaledTime; } working = ""; failure = ""; ClearSelection(); focusReturnFrame = Time.frameCount + 1; }
            else { failure = result.ToString(); }
            RefreshVisual(); if (changed != null) { changed(); }
        }
        /// <summary>
        /// Redraws every frame so the time-driven animations progress without input, then fires the
        /// deferred focus return once its frame arrives.
        /// </summary>
        private void Update() { if (artReady) { RefreshVisual(); } if (focusReturnFrame >= 0 && Time.frameCount >= focusReturnFrame) { focusReturnFrame = -1; if (focusNavigation != null) { focusNavigation(); } } }
        private void RefreshVisual()
        {
            if (!artReady) { return; }
            RefreshFossilExhibit();
            bool shelterWork = working == "shelter", ringWork = working == "stone_ring", wasUp = SavedShelter;
            // A saved roof shows raised regardless of lift. During shelter work, a lift from 0.25
            // shows the half frame and from 0.9 the raised one.
            string roofId = wasUp ? "roof_up" : (shelterWork && roofLift >= .9f ? "roof_up" : (shelterWork && roofLift >= .25f ? "roof_half" : "roof_down"));
            supports.gameObject.SetActive(roofId == "roof_down");
            Draw(supports, "supports", new Vector2(240,300), 310);
            // Drops the roof by up to 2.5 px along half a sine over 0.22 s, peaking at 0.11 s;
            // with no settle started it is 0.
            float settle = roofSettleStarted < 0 ? 0 : Mathf.Sin(Mathf.Clamp01((Time.unscaledTime - roofSettleStarted) / .22f) * Mathf.PI) * 2.5f;
            // Unsaved previews draw at 0.65 opacity.
            Draw(roof, roofId, new Vector2(240,300+settle), 310, !wasUp && shelterWork ? .65f : 1);
            Draw(ring, "ring_base", new Vector2(565,325), 260);
            for (int i = 0; i < 3; i++) {
                // Once the ring is saved, a stone not placed in this preview is drawn in the gap
                // matching its own index.
                int slot = StoneSlot(i); if (SavedRing && slot < 0) { slot = i; }
                var position = slot >= 0 ? gaps[slot] : loose[i];
                if (slot >= 0 && moveStarted[i] >= 0f) {
                    float t = Mathf.Clamp01((Time.unscaledTime - moveStarted[i]) / .15f);
                    // Flies linearly from the loose spot over 0.15 s, lifted by up to 8 px at
                    // mid-flight on the downward-y layout.
                    position = Vector2.Lerp(moveFrom[i], position, t) + new Vector2(0, -Mathf.Sin(t*Mathf.PI)*8);
                }
                stoneRenderPositions[i] = position;
                Draw(stones[i], "stone_" + ((char)('a'+i)), position, slot >=0 ? 70 : 52, slot >=0 && !SavedRing ? .65f : 1);
                float moveAge = moveStarted[i] < 0f ? -1f : Time.unscaledTime - moveStarted[i] - .15f;
                // Dust shows for 0.12 s right after the flight ends, from 0.15 s to 0.27 s after
                // the move started.
                bool dustVisible = slot >= 0 && moveAge >= 0f && moveAge < .12f;
                for (int j = 0; j < 3; j++) {
                    var dust = stoneDust[i, j];
                    dust.gameObject.SetActive(dustVisible);
                    if (dustVisible) {
                        // The three puffs sit at spread -1, 0 and 1 and move outward from 5 to 11
                        // px while shifting 3 units in y. Alpha fades from 0.42 to 0, and at t =
                        // 0.5 each side puff is 8 px from the center.
                        float t = moveAge / .12f, spread = j - 1;
                        dust.rectTransform.anchoredPosition = new Vector2(gaps[slot].x + spread * (5 + 6 * t) - 2, -gaps[slot].y + 2 + 3 * t);
                        dust.color = new Color(.85f,.69f,.45f,.42f * (1 - t));
                    }
                }
                // Stone buttons appear only for loose stones and gap buttons only for empty gaps,
                // and both hide during a failed save.
                stoneButtons[i].gameObject.SetActive(ringWork && !StorageFailed && slot < 0);
                gapButtons[i].gameObject.SetActive(ringWork && !StorageFailed && slotStones[i] < 0);
                SetBorder(stoneButtons[i], ringWork && selectedStone == i); SetBorder(gapButtons[i], ringWork && selectedGap == i);
            }
            roofZone.gameObject.SetActive(shelterWork && !StorageFailed); handle.gameObject.SetActive(shelterWork && !StorageFailed);
            // Starts where TransparentButton placed the handle, 32 left and up of (250,355), and
            // rises 180 units as lift goes from 0 to 1, the same span DragRoof maps.
            handle.GetComponent<RectTransform>().anchoredPosition = new Vector2(218, -323 + roofLift * 180);
        }
        private void RefreshFossilExhibit()
        {
            if (fossilExhibitPanel == null) { return; }
            // Without an unlocked journal the selection counts as none, which also keeps a null
            // journal from reaching IsFossilReconstructed.
            string selected = journal != null && journal.SavannaRestUnlocked ? journal.SelectedFossilDisplay : "none";
            bool visible = selected != "none" && journal.IsFossilReconstructed(selected)
                && PortFossilWorkshopArt.TryGet(selected, out Texture2D texture, out Rect uv);
            fossilExhibitPanel.gameObject.SetActive(visible);
            if (!visible) { exhibitId = "none"; return; }
            // The picture is rebuilt only when the shown fossil changes.
            if (exhibitId == selected) { return; }
            exhibitId = selected;
            PortFossilWorkshopArt.TryGet(selected, out texture, out uv);
            fossilExhibit.texture = texture; fossilExhibit.uvRect = uv;
            // Fits the fossil's UV region, measured in pixels, into a 246×120 box centered in the
            // 266-wide panel. Aspect 3 gives 246×82 at (10,-25); aspect 1 gives 120×120 at
            // (73,-6).
            float aspect = texture.width * uv.width / (texture.height * uv.height);
            float width = Mathf.Min(246f, 120f * aspect), height = width / aspect;
            fossilExhibit.rectTransform.anchoredPosition = new Vector2((266f - width) * .5f, -6 - (120 - height) * .5f);
            fossilExhibit.rectTransform.sizeDelta = new Vector2(width, height);
            fossilExhibitLabel.text = PortFossilWorkshopArt.Title(selected);
        }
        /// <summary>
        /// Selection is shown by a thicker amber border instead of a thin teal one;
        /// SetVerticesDirty makes the shape redraw.
        /// </summary>
        private static void SetBorder(Button button, bool selected) { var shape = button.GetComponent<PortShape>(); shape.borderColor = selected ? PortWidgets.Amber : PortWidgets.TealLight; shape.borderWidth = selected ? 2.5f : 1f; shape.SetVerticesDirty(); }
    }
}
