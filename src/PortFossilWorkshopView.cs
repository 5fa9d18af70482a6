/*
 * Runs a puzzle in which six plates cut from one skeleton image must each be turned to zero
 * quarter turns and dropped into the matching cell of a three-by-two grid. Completion is then
 * committed to the journal under a session generation. Initialize builds the widgets and calls
 * BeginModel, which asks the journal for a generation unless the model is already reconstructed.
 * Every state change runs RefreshVisual and then the changed callback, while Update drives the
 * time-based settle and glow effects. In replay mode the same puzzle can be solved without
 * committing, and PortFossilPlateDrag forwards left-button drags to DragPlate.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
	public sealed class PortFossilWorkshopView : MonoBehaviour
	{
		/// <summary>
		/// Each row is picked by the model's index in PortFossilWorkshopArt.Models and maps a tray
		/// position to a plate index; for example, the first row puts plate 3 at tray position A.
		/// </summary>
		private static readonly int[][] TrayOrders =
		{
			new[] { 3, 0, 5, 1, 4, 2 },
			new[] { 4, 2, 0, 5, 1, 3 },
			new[] { 1, 5, 3, 0, 2, 4 }
		};

		private PortLegacyJourney journal;
		private Action changed;
		private readonly Button[] plates = new Button[6], slots = new Button[6];
		private readonly RawImage[] plateImages = new RawImage[6], slotImages = new RawImage[6];
		private readonly Text[] plateLabels = new Text[6];
		private readonly int[] pieceAtSlot = { -1, -1, -1, -1, -1, -1 };
		/// <summary>
		/// Starting quarter turns per plate. A plate fits only at zero turns, and ResetLocal
		/// restores these same values.
		/// </summary>
		private readonly int[] turns = { 1, 3, 2, 1, 2, 3 };
		/// <summary>
		/// Unscaled time at which each slot received its plate, or -1 when no settle animation is
		/// running; Update clears it once the 0.14 s animation ends.
		/// </summary>
		private readonly float[] placedAt = { -1f, -1f, -1f, -1f, -1f, -1f };
		private readonly PortShape[,] plateDust = new PortShape[6, 3];
		private PortShape completionGlow;
		private float completedAt = -1f;
		/// <summary>
		/// Frame on which a selection or session start happened, so a Return press on that same
		/// frame does not also place a plate.
		/// </summary>
		private int consumedFrame = -1;
		private string model = "triceratops";
		private string message = "";
		/// <summary>
		/// Token from BeginFossilReconstruction. A value above zero marks a live session that
		/// CancelSession hands back to the journal and Commit needs.
		/// </summary>
		private long generation;
		private bool storageFailed, artReady, replaying, replayComplete, templateVisible = true;
		private RawImage ghost, finished, dragImage;
		private Texture2D texture;
		private Rect fullUv;
		private int selectedPlate, selectedSlot, dragging = -1;
		private Text trayHeading;

		public bool SuppressPhysicalInput { get; set; }
		public bool ArtReady => artReady;
		public string SelectedModel => model;
		public bool Owned => journal != null && journal.IsFossilReconstructed(model);
		public bool Saved => Owned && !replaying;
		public bool Replaying => replaying;
		public bool ReplayComplete => replayComplete;
		public bool TemplateVisible => templateVisible;
		/// <summary>
		/// Treats a finished replay like a saved reconstruction for display, so the puzzle widgets
		/// hide and the finished image shows.
		/// </summary>
		private bool DisplayComplete => (Saved || (replaying && replayComplete));
		public bool Working => (replaying && !replayComplete) || (generation > 0 && !Owned);
		public bool LocalPreview => Working || replaying;
		public bool StorageFailed => storageFailed;
		public long Generation => generation;
		/// <summary>
		/// Counts slots still inside the 0.14 s settle window after placement.
		/// </summary>
		public int ActivePlateMotions { get { if (DisplayComplete) return 0; int n = 0; for (int i = 0; i < 6; ++i) if (placedAt[i] >= 0 && Time.unscaledTime - placedAt[i] < .14f) ++n; return n; } }
		public bool CompletionGlowActive => completedAt >= 0 && Time.unscaledTime - completedAt < .28f;
		public int SelectedPlate => selectedPlate;
		public int SelectedSlot => selectedSlot;
		public int PlacedCount { get { if (DisplayComplete) return 6; int n = 0; for (int i = 0; i < 6; ++i) if (pieceAtSlot[i] >= 0) ++n; return n; } }
		/// <summary>
		/// Outside replay, the journal must report an empty eligibility problem. In replay, the
		/// model must already be owned.
		/// </summary>
		private bool CanWork => artReady && Working && !storageFailed && journal != null && (replaying ? Owned : journal.FossilWorkshopEligibilityProblem == "");
		public bool CanInteract => CanWork;
		/// <summary>
		/// Returns -1 for an out-of-range position or a model not found in Models.
		/// </summary>
		public int TrayPlateAt(int position)
		{
			int m = Array.IndexOf(PortFossilWorkshopArt.Models, model);
			return position < 0 || position >= 6 || m < 0 ? -1 : TrayOrders[m][position];
		}
		public string TrayLabelAt(int position) => position < 0 || position >= 6 ? "" : ((char)('A' + position)).ToString();
		/// <summary>
		/// Reverse lookup of TrayPlateAt: finds the tray position holding a plate index.
		/// </summary>
		private int TrayPosition(int piece) { for (int i = 0; i < 6; ++i) if (TrayPlateAt(i) == piece) return i; return -1; }
		public Button PlateButtonAt(int index) => index < 0 || index >= 6 ? null : plates[index];
		public Button SlotButtonAt(int index) => index < 0 || index >= 6 ? null : slots[index];
		public int PlateRotationAt(int index) => index < 0 || index >= 6 ? -1 : turns[index];
		/// <summary>
		/// Takes a plate index and returns the slot holding it, or -1 while the plate is still in
		/// the tray.
		/// </summary>
		public int PlateSlotAt(int index) { for (int i = 0; i < 6; ++i) if (pieceAtSlot[i] == index) return i; return -1; }
		public int[] PieceAtSlotCopy() => (int[])pieceAtSlot.Clone();
		/// <summary>
		/// Per slot, reports the quarter turns of the plate placed there. Empty slots stay 0, and
		/// placed plates are always at 0 because PlaceSelected demands it.
		/// </summary>
		public int[] QuarterTurnsCopy() { int[] values = new int[6]; for (int i = 0; i < 6; ++i) if (pieceAtSlot[i] >= 0) values[i] = turns[pieceAtSlot[i]]; return values; }
		public string Status
		{
			get
			{
				// Checks run in priority order: missing art, failed save, missing journal, saved,
				// replay, eligibility, pending message, and only then the default hint.
				if (!artReady)
					return "Die Skelettbilder fehlen oder sind ungültig. Die Werkstatt bleibt gesperrt.";
				if (storageFailed)
					return "Noch nicht gespeichert. Die fertige Rekonstruktion ist noch nicht gesichert. Erneut versuchen oder Escape zum Verwerfen.";
				if (journal == null)
					return "Die Reise-Chronik ist nicht verfügbar.";
				if (Saved)
					return "Rekonstruktion gespeichert. Dieses Exponat ist fertig zusammengesetzt.";
				if (replaying)
					return replayComplete
						? "ÜBUNG · ohne neue Belohnung. Rekonstruktion vollständig. Dein gespeichertes Exponat bleibt erhalten."
						: "ÜBUNG · ohne neue Belohnung." + (message == "" ? " Setze die sechs Platten erneut zusammen." : "\n" + message);
				if (journal.FossilWorkshopEligibilityProblem != "")
					return journal.FossilWorkshopEligibilityProblem;
				if (message != "")
					return message;
				return Working
					? "Vorschau · noch nicht gespeichert. Drehe jede Platte passend und setze sie in ihre Fassung."
					: "Wähle einen Bauplan. Ein gespeicherter Fund öffnet alle drei Rekonstruktionen.";
			}
		}
		public void Initialize(PortLegacyJourney legacy, Action onChanged)
		{
			journal = legacy; changed = onChanged;
			// Draws the mat first and the glow frame second, so the glow overlays it at the same
			// 744 by 310 size.
			PortWidgets.Shape(transform, "Fossil assembly mat", 0, 0, 744, 310, PortWidgets.PanelBottom, new Color(.035f, .065f, .06f), 14, PortWidgets.TealDark, 1);
			completionGlow = PortWidgets.Shape(transform, "Fossil saved completion glow", 0, 0, 744, 310, Color.clear, Color.clear, 14, PortWidgets.Amber, 2);
			completionGlow.gameObject.SetActive(false);
			ghost = PortWidgets.Picture(transform, "Fossil guide silhouette"); finished = PortWidgets.Picture(transform, "Fossil durable silhouette");
			for (int i = 0; i < 6; ++i)
			{
				int index = i;
				// Slot buttons start at a 1-pixel placeholder rect; RefreshVisual sizes and
				// positions them over the artwork.
				slots[i] = PortWidgets.Button(transform, "Fossil slot " + i, "", 0, 0, 1, 1, () => PlaceSelected(index), new Color(.08f, .14f, .12f, .12f));
				// Built-in navigation is off, so arrow keys reach HandleKey instead of moving UI
				// focus.
				slots[i].navigation = new Navigation { mode = Navigation.Mode.None };
				slotImages[i] = PortWidgets.Picture(slots[i].transform, "Fossil placed plate " + i);
				for (int particle = 0; particle < 3; ++particle)
				{
					plateDust[i, particle] = PortWidgets.Shape(slots[i].transform, "Fossil local settling dust " + particle, 0, 0, 3, 3, Color.clear, Color.clear, 2);
					plateDust[i, particle].circle = true; plateDust[i, particle].gameObject.SetActive(false);
				}
				// Tray plates start ordered by plate index; RefreshVisual moves each one to its
				// tray position for the current model.
				plates[i] = PortWidgets.Button(transform, "Fossil plate " + i, "", 4 + i * 124, 344, 112, 140, () => SelectPlate(index), PortWidgets.PanelTop, PortWidgets.PanelBottom, 16);
				plates[i].navigation = new Navigation { mode = Navigation.Mode.None };
				plates[i].gameObject.AddComponent<PortFieldTrialFocus>();
				plates[i].gameObject.AddComponent<PortFossilPlateDrag>().Initialize(this, index);
				plateImages[i] = PortWidgets.Picture(plates[i].transform, "Fossil loose plate " + i);
				plateLabels[i] = PortWidgets.Text(plates[i].transform, "Plate letter", "", 4, 112, 104, 24, 16, PortWidgets.Muted, TextAnchor.MiddleCenter);
			}
			trayHeading = PortWidgets.Text(transform, "Fossil tray heading", "", 4, 315, 736, 25, 16, PortWidgets.Amber, TextAnchor.MiddleLeft);
			dragImage = PortWidgets.Picture(transform, "Fossil dragged plate"); dragImage.rectTransform.pivot = new Vector2(.5f, .5f); dragImage.gameObject.SetActive(false);
			BeginModel(model);
		}
		public void BeginModel(string id)
		{
			// While a save has failed, switching models is ignored, so the completed layout stays
			// for RetrySave until Escape discards it.
			if (storageFailed || Array.IndexOf(PortFossilWorkshopArt.Models, id) < 0)
				return;
			CancelSession(); ResetLocal(); model = id;
			artReady = PortFossilWorkshopArt.TryGet(id, out texture, out fullUv);
			// Only a model not yet reconstructed opens a journal session; an owned model is shown
			// as saved.
			if (artReady && journal != null && !Owned) generation = journal.BeginFossilReconstruction(id);
			// A saved model shows its plates upright.
			if (Saved) for (int i = 0; i < 6; ++i) turns[i] = 0;
			selectedPlate = TrayPlateAt(0); consumedFrame = Time.frameCount; EventSystem.current?.SetSelectedGameObject(null); RefreshVisual(); changed?.Invoke();
		}
		public void BeginReplay()
		{
			// Replay needs an owned model and no open session, and it never requests a generation.
			if (!Owned || !artReady || storageFailed || generation != 0) return;
			ResetLocal(); replaying = true; selectedPlate = TrayPlateAt(0); consumedFrame = Time.frameCount;
			EventSystem.current?.SetSelectedGameObject(null); RefreshVisual(); changed?.Invoke();
		}
		public void ToggleTemplate() { if (!artReady || storageFailed) return; templateVisible = !templateVisible; RefreshVisual(); changed?.Invoke(); }
		private void CancelSession() { if (generation > 0) journal?.CancelFossilReconstruction(generation); generation = 0; }
		private void OnDisable() { CancelSession(); ResetLocal(); }
		private void ResetLocal()
		{
			// Restores the same starting turns as the field initializer: plates 0 and 3 get one
			// turn, 2 and 4 get two, and 1 and 5 get three.
			for (int i = 0; i < 6; ++i) { pieceAtSlot[i] = -1; placedAt[i] = -1; turns[i] = i == 0 || i == 3 ? 1 : (i == 2 || i == 4 ? 2 : 3); }
			selectedPlate = selectedSlot = 0; replaying = replayComplete = storageFailed = false; message = ""; dragging = -1; completedAt = -1;
			if (dragImage != null) dragImage.gameObject.SetActive(false);
		}
		public void CancelWork() { CancelSession(); ResetLocal(); if (Saved) for (int i = 0; i < 6; ++i) turns[i] = 0; selectedPlate = TrayPlateAt(0); RefreshVisual(); changed?.Invoke(); }
		public void SelectPlate(int index) { if (!CanWork || index < 0 || index >= 6 || PlateSlotAt(index) >= 0) return; selectedPlate = index; message = ""; consumedFrame = Time.frameCount; EventSystem.current?.SetSelectedGameObject(null); RefreshVisual(); changed?.Invoke(); }
		/// <summary>
		/// Adding 4 keeps the result non-negative because C# remainder keeps the sign: turns 0 with
		/// step -1 gives (0 - 1 + 4) % 4 = 3.
		/// </summary>
		public void RotateSelected(int step) { if (!CanWork || PlateSlotAt(selectedPlate) >= 0) return; turns[selectedPlate] = (turns[selectedPlate] + step % 4 + 4) % 4; message = ""; RefreshVisual(); changed?.Invoke(); }
		public bool PlaceSelected(int slot)
		{
			// Placement needs an empty slot and a selected plate that is still in the tray.
			if (!CanWork || slot < 0 || slot >= 6 || pieceAtSlot[slot] >= 0 || PlateSlotAt(selectedPlate) >= 0) return false;
			selectedSlot = slot;
			// A plate fits only in the slot with its own index and at zero turns. A wrong slot is
			// reported before a wrong rotation.
			if (selectedPlate != slot || turns[selectedPlate] != 0) { message = selectedPlate != slot ? "Diese Platte gehört in eine andere Fassung." : "Die Drehung passt noch nicht. Q / E oder die Drehknöpfe nutzen."; RefreshVisual(); changed?.Invoke(); return false; }
			pieceAtSlot[slot] = selectedPlate; placedAt[slot] = Time.unscaledTime; message = "Platte eingesetzt. " + PlacedCount + " / 6 Platten liegen richtig.";
			// Moves the selection forward through tray order, wrapping, to the next loose plate.
			// Once all six are placed, no candidate is found and the selection stays.
			int position = TrayPosition(selectedPlate); for (int step = 1; step <= 6; ++step) { int next = TrayPlateAt((position + step) % 6); if (PlateSlotAt(next) < 0) { selectedPlate = next; break; } }
			// A normal session commits on the sixth plate. A replay only marks itself complete and
			// starts the glow timer.
			if (PlacedCount == 6 && !replaying) Commit(); else { if (PlacedCount == 6) { replayComplete = true; completedAt = Time.unscaledTime; EventSystem.current?.SetSelectedGameObject(null); } RefreshVisual(); changed?.Invoke(); }
			return true;
		}
		public void RetrySave() { if (storageFailed) Commit(); }
		private void Commit()
		{
			// Needs a live generation and a full board; after a successful commit CancelSession
			// clears the generation, so a second call does nothing.
			if (generation <= 0 || PlacedCount != 6 || journal == null) return;
			// A storage failure keeps the board in place and sets storageFailed, which locks
			// interaction until RetrySave or Escape.
			PortFossilWorkshopResult result = journal.ReconstructFossil(model, generation, PieceAtSlotCopy(), QuarterTurnsCopy()); storageFailed = result == PortFossilWorkshopResult.StorageFailure;
			if (result == PortFossilWorkshopResult.Success || result == PortFossilWorkshopResult.AlreadyReconstructed)
			{
				completedAt = Time.unscaledTime; CancelSession(); message = ""; EventSystem.current?.SetSelectedGameObject(null);
			}
			else if (!storageFailed) message = "Abschluss nicht bestätigt: " + result + ". Die Vorschau bleibt ungespeichert.";
			RefreshVisual(); changed?.Invoke();
		}
		public void HandleKey(KeyCode key)
		{
			// Escape and H work even when interaction is locked, so a failed save can still be
			// discarded.
			if (key == KeyCode.Escape) { CancelWork(); return; }
			if (key == KeyCode.H) { ToggleTemplate(); return; }
			if (!CanWork) return;
			// A focused tray button becomes the selected plate, provided it is still loose.
			for (int i = 0; i < 6; ++i) if (EventSystem.current?.currentSelectedGameObject == plates[i].gameObject && PlateSlotAt(i) < 0) selectedPlate = i;
			if (key == KeyCode.Q) { RotateSelected(-1); return; }
			if (key == KeyCode.E) { RotateSelected(1); return; }
			// Placement by keyboard is skipped when a UI object has focus or the selection changed
			// on this frame, so one press does not act twice.
			if (key == KeyCode.Return || key == KeyCode.KeypadEnter) { if (consumedFrame != Time.frameCount && EventSystem.current?.currentSelectedGameObject == null) PlaceSelected(selectedSlot); return; }
			int next = selectedSlot;
			// Slots form three columns in two rows, and left/right wrap within a row: left from
			// slot 3 goes to 5, right from slot 2 goes to 0.
			if (key == KeyCode.LeftArrow) next = selectedSlot % 3 == 0 ? selectedSlot + 2 : selectedSlot - 1; else if (key == KeyCode.RightArrow) next = selectedSlot % 3 == 2 ? selectedSlot - 2 : selectedSlot + 1;
			else if (key == KeyCode.UpArrow || key == KeyCode.DownArrow) next = (selectedSlot + 3) % 6; else return;
			selectedSlot = next; EventSystem.current?.SetSelectedGameObject(null); RefreshVisual(); changed?.Invoke();
		}
		public void DragPlate(int index, Vector2 screenPosition, bool finish)
		{
			if (!CanWork || index < 0 || index >= 6 || PlateSlotAt(index) >= 0) return;
			// Only the first event for a new plate selects it, which resets the message and marks
			// the frame as consumed.
			if (dragging != index) { SelectPlate(index); dragging = index; }
			// The null camera suits a screen-space overlay canvas; the ghost image is hidden on
			// the final event.
			if (RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform, screenPosition, null, out Vector2 local)) { dragImage.rectTransform.anchoredPosition = local; dragImage.gameObject.SetActive(!finish); dragImage.transform.SetAsLastSibling(); }
			if (!finish) return;
			dragging = -1; dragImage.gameObject.SetActive(false);
			// Places into the first slot whose rect contains the release point. PlaceSelected then
			// applies its usual slot and rotation checks.
			for (int i = 0; i < 6; ++i) if (RectTransformUtility.RectangleContainsScreenPoint(slots[i].transform as RectTransform, screenPosition)) { PlaceSelected(i); return; }
			message = "Platte nicht eingesetzt. Ziehe sie auf eine Fassung oder wähle diese per Klick."; RefreshVisual(); changed?.Invoke();
		}
		/// <summary>
		/// Plate i takes column i % 3 and row i / 3 of the art region. Row 0 is the upper half
		/// because UV y counts from the bottom, so plate 4 starts at x + width/3 and y + 0.
		/// </summary>
		private Rect PlateUv(int i) => new Rect(fullUv.x + i % 3 * fullUv.width / 3, fullUv.y + (1 - i / 3) * fullUv.height / 2, fullUv.width / 3, fullUv.height / 2);
		/// <summary>
		/// Centers are given in top-down pixels; negating y turns them into anchored positions
		/// under a top-left anchor.
		/// </summary>
		private static void Position(RawImage image, Vector2 center, Vector2 size) { RectTransform rect = image.rectTransform; rect.pivot = new Vector2(.5f, .5f); rect.anchoredPosition = new Vector2(center.x, -center.y); rect.sizeDelta = size; }
		private void Update()
		{
			if (!artReady) return;
			for (int i = 0; i < 6; ++i)
			{
				// A slot with no placement time gets age 1, which is outside the 0.14 s window and
				// so inactive.
				float age = placedAt[i] < 0 ? 1 : Time.unscaledTime - placedAt[i]; bool active = age >= 0 && age < .14f && pieceAtSlot[i] >= 0 && !DisplayComplete;
				// Smoothstep easing, 3f² − 2f³, of the fraction of the 0.14 s settle time.
				Vector2 size = (slots[i].transform as RectTransform).rect.size; float fraction = Mathf.Clamp01(age / .14f), eased = fraction * fraction * (3 - 2 * fraction);
				// The placed plate starts 4 px above its cell center and eases down, then stops
				// being repositioned.
				if (placedAt[i] >= 0) { Position(slotImages[i], size * .5f + new Vector2(0, -4 * (1 - eased)), size); if (!active) placedAt[i] = -1; }
				for (int particle = 0; particle < 3; ++particle)
				{
					PortShape dust = plateDust[i, particle]; dust.gameObject.SetActive(active);
					// Three dust dots spread from ±6 to ±15 px around the bottom center, rise 7 px
					// and fade from half alpha to zero.
					if (active) { dust.rectTransform.anchoredPosition = new Vector2(size.x * .5f + (particle - 1) * (6 + 9 * eased), -size.y + 10 + 7 * eased); dust.color = new Color(.94f, .7f, .34f, .5f * (1 - eased)); }
				}
			}
			bool showCompletionGlow = CompletionGlowActive && DisplayComplete;
			completionGlow.gameObject.SetActive(showCompletionGlow);
			// The border alpha falls linearly from 0.6 to 0 over 0.28 s.
			if (showCompletionGlow) { completionGlow.borderColor = new Color(.96f, .72f, .34f, .6f * (1 - (Time.unscaledTime - completedAt) / .28f)); completionGlow.SetVerticesDirty(); }
		}
		private void RefreshVisual()
		{
			// Returns early when called before Initialize has created the widgets.
			if (ghost == null) return;
			ghost.gameObject.SetActive(artReady && templateVisible && !DisplayComplete); finished.gameObject.SetActive(artReady && DisplayComplete);
			trayHeading.text = DisplayComplete ? "REKONSTRUKTION VOLLSTÄNDIG · sechs passende Platten" : replaying ? "ÜBUNG · auswählen, drehen, einsetzen" : "SECHS FUNDPLATTEN · auswählen, drehen, einsetzen";
			// Fits the art to at most 704 by 272 px, centered on the mat, with fallback aspect 2.
			// For example, aspect 2 gives 544 by 272 at origin (100, 19) and slots of about 181 by
			// 136.
			float aspect = artReady ? texture.width * fullUv.width / (texture.height * fullUv.height) : 2; Vector2 artSize = new Vector2(Mathf.Min(704, 272 * aspect), 0); artSize.y = artSize.x / aspect; Vector2 origin = new Vector2((744 - artSize.x) * .5f, (310 - artSize.y) * .5f); Vector2 slotSize = new Vector2(artSize.x / 3, artSize.y / 2);
			ghost.texture = finished.texture = texture; ghost.uvRect = finished.uvRect = fullUv; ghost.color = new Color(.7f, .79f, .7f, .16f); finished.color = Color.white;
			Position(ghost, origin + artSize * .5f, artSize); Position(finished, origin + artSize * .5f, artSize);
			for (int i = 0; i < 6; ++i)
			{
				RectTransform fit = slots[i].transform as RectTransform; fit.anchoredPosition = new Vector2(origin.x + i % 3 * slotSize.x, -origin.y - i / 3 * slotSize.y); fit.sizeDelta = slotSize; slots[i].gameObject.SetActive(artReady && !DisplayComplete); slots[i].interactable = CanWork && pieceAtSlot[i] < 0; slots[i].GetComponentInChildren<Text>().text = "";
				PortShape border = slots[i].GetComponent<PortShape>(); border.borderColor = i == selectedSlot && CanWork ? PortWidgets.Amber : PortWidgets.TealDark; border.borderWidth = i == selectedSlot && CanWork ? 2 : 1; border.SetVerticesDirty();
				int piece = pieceAtSlot[i]; slotImages[i].gameObject.SetActive(piece >= 0);
				if (piece >= 0) { slotImages[i].texture = texture; slotImages[i].uvRect = PlateUv(piece); slotImages[i].color = storageFailed ? new Color(1, 1, 1, .7f) : Color.white; Position(slotImages[i], slotSize * .5f, slotSize); }
				// Tray slots sit 124 px apart by tray position, and the label letter follows that
				// position.
				int trayPosition = TrayPosition(i); (plates[i].transform as RectTransform).anchoredPosition = new Vector2(4 + trayPosition * 124, -344); plateLabels[i].text = "PLATTE " + TrayLabelAt(trayPosition); plates[i].interactable = CanWork && PlateSlotAt(i) < 0; plateImages[i].gameObject.SetActive(artReady && (DisplayComplete || PlateSlotAt(i) < 0));
				// Tray thumbnails are 94 px wide, shrunk so height also stays within 94. They
				// rotate clockwise 90° per quarter turn and show upright once complete.
				Vector2 plateSize = new Vector2(94, 94 * slotSize.y / slotSize.x); if (plateSize.y > 94) plateSize *= 94 / plateSize.y; plateImages[i].texture = texture; plateImages[i].uvRect = PlateUv(i); Position(plateImages[i], new Vector2(56, 57), plateSize); plateImages[i].rectTransform.localRotation = Quaternion.Euler(0, 0, DisplayComplete ? 0 : -90 * turns[i]);
				PortShape frame = plates[i].GetComponent<PortShape>(); frame.borderColor = i == selectedPlate && CanWork ? PortWidgets.Amber : PortWidgets.TealDark; frame.borderWidth = i == selectedPlate && CanWork ? 2.5f : 1; frame.SetVerticesDirty();
			}
			// The drag image copies the selected plate's region and rotation at 130 px width.
			dragImage.texture = texture; dragImage.uvRect = PlateUv(selectedPlate); Vector2 dragSize = new Vector2(130, 130 * slotSize.y / slotSize.x); dragImage.rectTransform.sizeDelta = dragSize; dragImage.rectTransform.localRotation = Quaternion.Euler(0, 0, -90 * turns[selectedPlate]);
		}
	}
	public sealed class PortFossilPlateDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		private PortFossilWorkshopView view; private int index;
		public void Initialize(PortFossilWorkshopView owner, int plate) { view = owner; index = plate; }
		/// <summary>
		/// Turning off click eligibility stops the button's click from also firing when the drag
		/// ends.
		/// </summary>
		public void OnBeginDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { e.eligibleForClick = false; view.DragPlate(index, e.position, false); } }
		public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) view.DragPlate(index, e.position, false); }
		public void OnEndDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) view.DragPlate(index, e.position, true); }
	}
}
