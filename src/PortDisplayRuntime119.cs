/*
 * Drives a display-mode change through a confirm-or-revert cycle and persists the chosen preset
 * only after the user confirms it. A preview or startup apply records the current display as
 * origin and requests the target through the request callback. Each frame, Tick waits for the
 * target to appear on two consecutive frames with matching geometry. A preview then gets 15
 * seconds for TryConfirm, which commits to the store; a startup apply simply returns to Idle.
 * Cancel, a timeout, a lost context or a request failure requests the origin again, and the
 * runtime ends in Idle or RestoreFailed.
 */
namespace AlbeTec
{
    using System;
    using UnityEngine;

    // Durable one-use application and verification ownership. Startup may retain an
    // unconfirmed (never persisted) preview without granting Accept authority.
    public sealed class PortDisplayRuntime119
    {
        /// <summary>
        /// Holds the persisted preset; it is written only through TryCommit in TryConfirm.
        /// </summary>
        private readonly PortDisplayStore119 store;
        /// <summary>
        /// Callback that performs the actual display change; exceptions thrown from it are caught
        /// and turned into Reverting or RestoreFailed.
        /// </summary>
        private readonly Action<PortDisplayObservation119> request;
        /// <summary>
        /// Display seen when the change began; every revert requests this value.
        /// </summary>
        private PortDisplayObservation119 origin;
        private PortDisplayObservation119 target;
        private PortDisplayObservation119 lastObserved;
        private PortDisplayGeometry119 lastGeometry;
        /// <summary>
        /// Absolute time limit for the current phase: 3 seconds after each Send, or 15 seconds once
        /// Confirming begins.
        /// </summary>
        private double deadline;
        private double lastNow;
        /// <summary>
        /// Frame on which the last request was sent; observations on that frame or earlier never
        /// count toward stability.
        /// </summary>
        private int requestedFrame;
        private int lastFrame;
        /// <summary>
        /// Last frame counted by ObserveStable; -1 means no counted frame yet.
        /// </summary>
        private int stableFrame = -1;
        private int stableCount;
        /// <summary>
        /// Monotonic source of preview tokens, so a token from an earlier preview never matches a
        /// later one.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Context validity from the last Tick; TryConfirm passes it back into Tick.
        /// </summary>
        private bool lastContext = true;
        /// <summary>
        /// Limits Reverting to one extra request for the origin when the display still shows the
        /// target.
        /// </summary>
        private bool restoreReissued;
        /// <summary>
        /// Makes TryApplyStartup one-shot per instance, even when the first attempt is rejected.
        /// </summary>
        private bool startupAttempted;
        public PortDisplayPhase119 Phase { get; private set; }
        public long Token { get; private set; }
        public string Problem { get; private set; } = "";
        public PortDisplayPreset119? PendingPreset { get; private set; }
        public bool IsStartupApplying { get; private set; }
        public PortDisplayObservation119? LastRequested { get; private set; }
        /// <summary>
        /// Example: with deadline 20.0 and lastNow 12.5 this reports 7.5; outside Confirming, or
        /// past the deadline, it reports 0.
        /// </summary>
        public float SecondsRemaining { get { return Phase == PortDisplayPhase119.Confirming ? (float)Math.Max(0d, deadline - lastNow) : 0f; } }
        public bool CanConfirm
        {
            get
            {
                // Uses only state cached by the last Tick, so it is current only after a Tick for
                // this frame.
                return Phase == PortDisplayPhase119.Confirming && lastContext && lastNow < deadline
                    && Matches(lastObserved, target) && GeometryReady(lastObserved, lastGeometry, lastFrame);
            }
        }
        public PortDisplayRuntime119(PortDisplayStore119 store, Action<PortDisplayObservation119> request)
        {
            this.store = store ?? throw new ArgumentNullException("store");
            this.request = request ?? throw new ArgumentNullException("request");
        }
        /// <summary>
        /// Starts a user preview from Idle and returns its token for TryConfirm; returns false with
        /// a message when the preview is refused or the first request fails.
        /// </summary>
        public bool TryBeginPreview(PortDisplayPreset119 preset, PortDisplayObservation119 observed, double now, int frame, out long token, out string problem)
        {
            token = 0L; problem = "";
            if (Phase != PortDisplayPhase119.Idle) { problem = "Beende zuerst den laufenden Anzeigewechsel."; return false; }
            if (store.Status == PortDisplayStoreStatus119.Protected) { problem = store.Problem; return false; }
            PortDisplayObservation119 wanted;
            if (!ValidTime(now) || observed.Width <= 0 || observed.Height <= 0 || !TryTarget(preset, observed, out wanted)) { problem = "Diese Anzeigeauswahl ist derzeit nicht verfügbar."; return false; }
            // Refuses rather than let the increment overflow into a negative or reused token.
            if (sequence == long.MaxValue) { problem = "Bitte öffne die Anzeigeeinstellungen erneut."; return false; }
            origin = observed; target = wanted; PendingPreset = preset; Token = ++sequence; token = Token; IsStartupApplying = false;
            Problem = ""; lastContext = true; lastNow = now; lastFrame = frame; Phase = PortDisplayPhase119.Applying;
            // Send may already have moved the phase to Reverting or RestoreFailed, so success is
            // read from the phase afterward.
            Send(target, now, frame); problem = Problem; return Phase == PortDisplayPhase119.Applying;
        }
        /// <summary>
        /// Reapplies the stored confirmed preset at launch without a confirmation step; it does
        /// nothing if the display already matches that preset.
        /// </summary>
        public bool TryApplyStartup(bool launchProtected, PortDisplayObservation119 observed, double now, int frame)
        {
            // The flag is set before any checks, so a rejected attempt still uses up the single
            // startup try.
            if (startupAttempted) return false; startupAttempted = true;
            PortDisplayObservation119 wanted;
            if (launchProtected || Phase != PortDisplayPhase119.Idle || store.Status != PortDisplayStoreStatus119.Ready || !store.ConfirmedPreset.HasValue || !ValidTime(now) || observed.Width <= 0 || observed.Height <= 0 || !TryTarget(store.ConfirmedPreset.Value, observed, out wanted) || Matches(observed, wanted)) return false;
            if (sequence == long.MaxValue) return false;
            origin = observed; target = wanted; PendingPreset = store.ConfirmedPreset; Token = ++sequence; IsStartupApplying = true;
            Problem = ""; lastContext = true; lastNow = now; lastFrame = frame; Phase = PortDisplayPhase119.Applying;
            Send(target, now, frame); return Phase == PortDisplayPhase119.Applying;
        }
        /// <summary>
        /// Advances the state machine once per frame; it is also called inside TryConfirm.
        /// </summary>
        public void Tick(PortDisplayObservation119 observed, PortDisplayGeometry119 geometry, double now, int frame, bool contextValid)
        {
            // A NaN, infinite or negative time, or time or frame running backward, cancels an
            // active change using the last good time and the larger frame, and leaves the cached
            // observations untouched.
            if (!ValidTime(now) || now < lastNow || frame < lastFrame)
            {
                if (Phase == PortDisplayPhase119.Applying || Phase == PortDisplayPhase119.Confirming) Cancel(observed, lastNow, Math.Max(frame, lastFrame), "Die Zeitbasis ist nicht verfügbar.");
                return;
            }
            // Cached values feed CanConfirm and SecondsRemaining.
            lastObserved = observed; lastGeometry = geometry; lastNow = now; lastFrame = frame; lastContext = contextValid;
            // RestoreFailed stays put until Cancel is called, which re-enters Reverting and sends
            // the origin again.
            if (Phase == PortDisplayPhase119.Idle || Phase == PortDisplayPhase119.RestoreFailed) return;
            if (Phase == PortDisplayPhase119.Reverting)
            {
                // The revert deadline comes from Send, so the origin must settle within 3 seconds
                // of the last revert request.
                if (now >= deadline) { Phase = PortDisplayPhase119.RestoreFailed; Problem = "Die vorherige Anzeige wurde noch nicht bestätigt. Rückstellung erneut versuchen."; return; }
                ObserveStable(observed, origin, frame);
                if (stableCount >= 2 && GeometryReady(observed, geometry, frame)) { Idle(); return; }
                // If the display still shows the target after the revert request, the origin is
                // requested once more; that reissue resets stability and requestedFrame but keeps
                // the same deadline.
                if (frame > requestedFrame && !Matches(observed, origin) && Matches(observed, target) && !restoreReissued)
                {
                    restoreReissued = true; requestedFrame = frame; stableFrame = -1; stableCount = 0; LastRequested = origin;
                    try { request(origin); }
                    catch (Exception exception) { Phase = PortDisplayPhase119.RestoreFailed; Problem = "Die Rückstellung konnte nicht angefordert werden: " + exception.Message; }
                }
                return;
            }
            // Reverting is handled above, so a lost context cannot interrupt a revert already
            // under way.
            if (!contextValid) { Cancel(observed, now, frame, "Der Anzeigewechsel wurde beim Verlassen des Lagers zurückgestellt."); return; }
            if (Phase == PortDisplayPhase119.Confirming)
            {
                // While confirming, the target must stay visible with matching geometry; any drift
                // cancels the preview.
                if (now >= deadline || !Matches(observed, target) || !GeometryReady(observed, geometry, frame)) Cancel(observed, now, frame, now >= deadline ? "Die Bestätigungszeit ist abgelaufen." : "Die Anzeige ist nicht mehr vollständig bestätigt.");
                return;
            }
            if (now >= deadline) { Cancel(observed, now, frame, "Die Anzeige wurde nicht rechtzeitig übernommen."); return; }
            ObserveStable(observed, target, frame);
            // Example: request on frame 10, target seen on frames 11 and 12 with ready geometry;
            // stableCount reaches 2 on frame 12.
            if (stableCount < 2 || !GeometryReady(observed, geometry, frame)) return;
            // A startup apply restores an already-confirmed preset, so it skips Confirming and
            // commits nothing.
            if (IsStartupApplying) { Idle(); return; }
            Phase = PortDisplayPhase119.Confirming; deadline = now + 15d;
        }
        /// <summary>
        /// Commits the pending preset if the token is current and the display is still confirmed
        /// after a fresh Tick.
        /// </summary>
        public bool TryConfirm(long token, PortDisplayObservation119 observed, PortDisplayGeometry119 geometry, double now, int frame, out string problem)
        {
            problem = "";
            if (token == 0L || token != Token || Phase != PortDisplayPhase119.Confirming) { problem = "Diese Vorschau kann nicht mehr bestätigt werden."; return false; }
            // Refreshes the cached state first; that Tick may itself cancel on timeout or drift,
            // and then CanConfirm fails and Problem holds the reason.
            Tick(observed, geometry, now, frame, lastContext);
            if (!CanConfirm) { problem = string.IsNullOrEmpty(Problem) ? "Warte auf eine stabile, vollständig sichtbare Anzeige." : Problem; return false; }
            // A failed commit reverts the display so what is shown never differs from what is
            // stored.
            if (!store.TryCommit(PendingPreset.Value, out problem)) { Problem = problem; Cancel(observed, now, frame, problem); return false; }
            Idle(); return true;
        }
        /// <summary>
        /// Starts a revert to origin from Applying, Confirming or RestoreFailed; it returns early
        /// when Idle or already Reverting.
        /// </summary>
        public void Cancel(PortDisplayObservation119 observed, double now, int frame, string reason)
        {
            if (Phase == PortDisplayPhase119.Idle || Phase == PortDisplayPhase119.Reverting) return;
            Problem = reason ?? "Anzeigewechsel abgebrochen."; Phase = PortDisplayPhase119.Reverting; Token = 0L; restoreReissued = false; IsStartupApplying = false;
            // An invalid time keeps the previous lastNow, so the revert deadline is still finite.
            lastObserved = observed; lastNow = ValidTime(now) ? now : lastNow; lastFrame = frame; Send(origin, lastNow, frame);
        }
        /// <summary>
        /// Records the request and restarts the 3-second deadline and stability tracking before
        /// invoking the callback.
        /// </summary>
        private void Send(PortDisplayObservation119 wanted, double now, int frame)
        {
            LastRequested = wanted; requestedFrame = frame; deadline = now + 3d; stableFrame = -1; stableCount = 0;
            try { request(wanted); }
            catch (Exception exception)
            {
                Problem = "Die Anzeigeanforderung konnte nicht ausgeführt werden: " + exception.Message;
                // A failure while applying triggers an immediate revert; a failure while already
                // reverting has no fallback left.
                if (Phase == PortDisplayPhase119.Applying)
                {
                    // No persistent or confirmed preview was created, but the explicit
                    // operating-system change may already have happened.
                    Phase = PortDisplayPhase119.Reverting; Token = 0L; IsStartupApplying = false; restoreReissued = false; LastRequested = origin;
                    try { request(origin); }
                    catch (Exception restore) { Phase = PortDisplayPhase119.RestoreFailed; Problem += " Rückstellung: " + restore.Message; }
                }
                else Phase = PortDisplayPhase119.RestoreFailed;
            }
        }
        /// <summary>
        /// Counts consecutive frames after the request on which the display matches wanted; a
        /// repeated frame number is ignored and a skipped frame restarts the count at 1.
        /// </summary>
        private void ObserveStable(PortDisplayObservation119 observed, PortDisplayObservation119 wanted, int frame)
        {
            // Any mismatch or stale frame resets the count, so stability needs an unbroken run.
            if (frame <= requestedFrame || !Matches(observed, wanted)) { stableCount = 0; stableFrame = -1; return; }
            if (frame != stableFrame)
            {
                stableCount = frame == stableFrame + 1 ? stableCount + 1 : 1;
                stableFrame = frame;
            }
        }
        /// <summary>
        /// Clears the token and pending preset; origin and target are left as they were but are
        /// unused until the next start.
        /// </summary>
        private void Idle() { Phase = PortDisplayPhase119.Idle; Token = 0L; PendingPreset = null; IsStartupApplying = false; stableFrame = -1; stableCount = 0; }
        private static bool ValidTime(double now) { return !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0d; }
        /// <summary>
        /// Compares size and mode only; native sizes are ignored.
        /// </summary>
        private static bool Matches(PortDisplayObservation119 a, PortDisplayObservation119 b) { return a.Width == b.Width && a.Height == b.Height && a.Mode == b.Mode; }
        /// <summary>
        /// Geometry counts only when it was measured on this exact frame and matches the observed
        /// size.
        /// </summary>
        private static bool GeometryReady(PortDisplayObservation119 observed, PortDisplayGeometry119 geometry, int frame)
        {
            return geometry.Ready && geometry.Frame == frame && geometry.Width > 0 && geometry.Height > 0 && geometry.Width == observed.Width && geometry.Height == observed.Height;
        }
        /// <summary>
        /// Maps a preset to a concrete display; Borderless takes the native size and fails when
        /// that size is unknown.
        /// </summary>
        private static bool TryTarget(PortDisplayPreset119 preset, PortDisplayObservation119 observed, out PortDisplayObservation119 target)
        {
            int width, height; FullScreenMode mode;
            if (preset == PortDisplayPreset119.Window) { width = 1280; height = 720; mode = FullScreenMode.Windowed; }
            else if (preset == PortDisplayPreset119.Window900) { width = 1600; height = 900; mode = FullScreenMode.Windowed; }
            else if (preset == PortDisplayPreset119.Borderless && observed.NativeWidth > 0 && observed.NativeHeight > 0) { width = observed.NativeWidth; height = observed.NativeHeight; mode = FullScreenMode.FullScreenWindow; }
            else { target = default(PortDisplayObservation119); return false; }
            // The target keeps the observed native size, so later comparisons are unaffected by
            // it.
            target = new PortDisplayObservation119(width, height, mode, observed.NativeWidth, observed.NativeHeight); return true;
        }
    }
}
