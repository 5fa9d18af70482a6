/*
 * Scales a UI button's transform toward a hover, press or rest factor in response to pointer
 * events, easing each change over a short interval of unscaled time. Pointer handlers only record
 * the hovered and pressed flags and call Retarget, which takes the current factor as the start of
 * a new tween. Update then advances that tween each frame and writes baseScale times the factor.
 * Attach adds at most one component per button and can add a disabled Outline that shows only
 * while an interactable button is hovered; disabling resets state and scale at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    [DisallowMultipleComponent]
    public sealed class PortButtonMotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Factors multiply baseScale, so hovering makes the button 3.5% larger and holding makes
        /// it 2.5% smaller; durations are seconds of unscaled time.
        /// </summary>
        const float HoverScale = 1.035f;
        const float PressScale = 0.975f;
        const float HoverSeconds = 0.12f;
        const float PressSeconds = 0.08f;

        Button button;
        Outline hoverOutline;
        /// <summary>
        /// Captured in Awake, so while a tween runs, any later outside change to localScale is
        /// overwritten.
        /// </summary>
        Vector3 baseScale;
        /// <summary>
        /// current is the factor last applied; start, target, elapsed and duration describe the
        /// tween Update is running.
        /// </summary>
        float current = 1f;
        float start = 1f;
        float target = 1f;
        float elapsed;
        float duration;
        bool hovered;
        bool pressed;

        /// <summary>
        /// Returns null for a null button; otherwise it reuses an existing component so repeated
        /// calls never stack motion.
        /// </summary>
        public static PortButtonMotion Attach(Button button, bool hoverGlow = false)
        {
            if (button == null) return null;
            PortButtonMotion motion = button.GetComponent<PortButtonMotion>();
            if (motion == null) motion = button.gameObject.AddComponent<PortButtonMotion>();
            if (hoverGlow) motion.EnableHoverGlow();
            return motion;
        }

        void Awake()
        {
            button = GetComponent<Button>();
            baseScale = transform.localScale;
        }

        void OnDisable()
        {
            // A button hidden mid-press comes back at rest scale with no stale hover or press
            // flags.
            hovered = pressed = false;
            current = start = target = 1f;
            elapsed = duration = 0f;
            transform.localScale = baseScale;
            if (hoverOutline != null) hoverOutline.enabled = false;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (button == null || !button.IsInteractable()) return;
            hovered = true;
            // Re-entering while still held keeps the press scale rather than the hover scale.
            Retarget(pressed ? PressScale : HoverScale, HoverSeconds);
            UpdateGlow();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            Retarget(pressed ? PressScale : 1f, HoverSeconds);
            UpdateGlow();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (button == null || !button.IsInteractable() || eventData.button != PointerEventData.InputButton.Left) return;
            pressed = true;
            Retarget(PressScale, PressSeconds);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Ignores releases without an accepted press, such as right clicks.
            if (!pressed) return;
            pressed = false;
            Retarget(hovered && button != null && button.IsInteractable() ? HoverScale : 1f, PressSeconds);
        }

        void Update()
        {
            // Polled every frame because losing interactability fires no pointer event; Retarget's
            // equality check stops this from restarting the tween each frame.
            if (button == null || !button.IsInteractable()) {
                hovered = pressed = false;
                Retarget(1f, HoverSeconds);
                UpdateGlow();
            }
            if (Mathf.Approximately(current, target)) return;
            elapsed += Time.unscaledDeltaTime;
            // Ease-out cubic: at t=0.5, eased = 1 - 0.125 = 0.875, so a hover from 1 to 1.035 is
            // already at about 1.0306 halfway through; a zero duration jumps straight to the
            // target.
            float t = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            current = Mathf.LerpUnclamped(start, target, eased);
            // Snapping exactly lets the Approximately check stop further updates.
            if (t >= 1f) current = target;
            transform.localScale = baseScale * current;
        }

        void Retarget(float next, float seconds)
        {
            // Repeating the same target never restarts a running tween; a new target starts from
            // current, so reversing mid-tween stays smooth.
            if (Mathf.Approximately(target, next)) return;
            start = current;
            target = next;
            elapsed = 0f;
            duration = seconds;
        }

        void EnableHoverGlow()
        {
            if (hoverOutline != null) return;
            // Added disabled; UpdateGlow turns it on only while the button is hovered and
            // interactable.
            hoverOutline = gameObject.AddComponent<Outline>();
            hoverOutline.effectColor = new Color(0.42f, 0.76f, 0.67f, 0.32f);
            hoverOutline.effectDistance = new Vector2(2f, -2f);
            hoverOutline.useGraphicAlpha = true;
            hoverOutline.enabled = false;
        }

        void UpdateGlow()
        {
            if (hoverOutline != null) hoverOutline.enabled = hovered && button != null && button.IsInteractable();
        }
    }
}
