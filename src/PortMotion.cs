/*
 * Gives UI panels short motion effects and sets the text shown for content entries. The motion
 * components are added on first use through their static Show, Attach or Play calls. Each one runs
 * its animation in Update on unscaled time and puts its target back in a resting state when
 * disabled. PortModalMotion fades and scales modal panels, PortScreenFade raises a screen's alpha,
 * PortNodePulse tints a node's border, and PortCounterTween eases a label's number toward a
 * target. PortNames rewrites names, icons and descriptions on catalog entries found by ID and
 * copies boss names into a shared array, and PortNodeInspectInput forwards right-clicks to a
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec {
    // Adds motion to modal panels: fade plus a slight scale in and out.
    // Built lazily on first use, so a panel remains unchanged until it is
    // shown through this path.
    [DisallowMultipleComponent]
    public sealed class PortModalMotion : MonoBehaviour {
        /// <summary>
        /// The open animation runs 0.18 s and the close 0.14 s, measured in unscaled seconds by
        /// Update.
        /// </summary>
        private const float InSeconds = 0.18f;
        private const float OutSeconds = 0.14f;
        /// <summary>
        /// Scale factor a panel starts from when opening and shrinks to when closing, taken
        /// relative to baseScale, so 0.97 is 97% of its resting size.
        /// </summary>
        private const float StartScale = 0.97f;
        /// <summary>
        /// CanvasGroup found or added in Awake; every alpha and input change goes through it.
        /// </summary>
        private CanvasGroup group;
        /// <summary>
        /// Resting scale recorded once in Awake; every animated scale is a multiple of it, and
        /// OnDisable restores it.
        /// </summary>
        private Vector3 baseScale;
        /// <summary>
        /// Progress and length of the current animation; Begin resets elapsed to zero.
        /// </summary>
        private float elapsed, duration;
        /// <summary>
        /// Endpoints of the current animation, set by Begin and read every frame by Update.
        /// </summary>
        private float fromAlpha, toAlpha, fromScale, toScale;
        /// <summary>
        /// animating lets Update run; hideOnFinish picks whether a finished animation deactivates
        /// the panel or leaves it open and usable.
        /// </summary>
        private bool animating, hideOnFinish;

        /// <summary>
        /// The panel is activated before Attach so that a newly added component runs Awake straight
        /// away, which makes group and baseScale ready before PlayIn uses them.
        /// </summary>
        public static PortModalMotion Show(Transform modal) {
            if (modal == null) return null;
            modal.gameObject.SetActive(true);
            PortModalMotion motion = Attach(modal);
            motion.PlayIn();
            return motion;
        }

        /// <summary>
        /// Panels that never received this component are switched off at once with no animation;
        /// the others play the close animation, which deactivates them when it ends.
        /// </summary>
        public static void Hide(Transform modal) {
            if (modal == null) return;
            PortModalMotion motion = modal.GetComponent<PortModalMotion>();
            if (motion == null) modal.gameObject.SetActive(false);
            else motion.PlayOut();
        }

        /// <summary>
        /// Returns the existing component when one is present, so repeated calls never stack copies
        /// (DisallowMultipleComponent also forbids that).
        /// </summary>
        public static PortModalMotion Attach(Transform modal) {
            if (modal == null) return null;
            PortModalMotion motion = modal.GetComponent<PortModalMotion>();
            return motion != null ? motion : modal.gameObject.AddComponent<PortModalMotion>();
        }

        /// <summary>
        /// Records the scale as it is at first attach. A panel that already has a CanvasGroup keeps
        /// it, and one is added only when none exists.
        /// </summary>
        private void Awake() {
            baseScale = transform.localScale;
            group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Forces the starting frame at once (invisible, no input, 97% size) so nothing shows at
        /// full size before the first Update.
        /// </summary>
        public void PlayIn() {
            gameObject.SetActive(true);
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            transform.localScale = baseScale * StartScale;
            Begin(0f, 1f, StartScale, 1f, InSeconds, false);
        }

        /// <summary>
        /// Input is turned off as the close starts, so the panel cannot be clicked while it fades
        /// out.
        /// </summary>
        public void PlayOut() {
            group.interactable = false;
            group.blocksRaycasts = false;
            // Works out the current scale factor so a close that interrupts an open continues from
            // where it is. For example, a base of 1 at a current scale of 0.985 gives 0.985, which
            // then eases to 0.97. A zero base x falls back to 1 to avoid dividing by zero.
            float current = baseScale.x == 0f ? 1f : transform.localScale.x / baseScale.x;
            Begin(group.alpha, 0f, current, StartScale, OutSeconds, true);
        }

        /// <summary>
        /// Only stores the endpoints and restarts the clock; it changes nothing visible, so the
        /// caller must set any starting state itself.
        /// </summary>
        private void Begin(float alphaFrom, float alphaTo, float scaleFrom,
                           float scaleTo, float seconds, bool hide) {
            fromAlpha = alphaFrom;
            toAlpha = alphaTo;
            fromScale = scaleFrom;
            toScale = scaleTo;
            duration = seconds;
            elapsed = 0f;
            hideOnFinish = hide;
            animating = true;
        }

        /// <summary>
        /// Each frame between Begin and the end of an animation, it moves alpha and scale together
        /// from the from values to the to values.
        /// </summary>
        private void Update() {
            if (!animating) {
                return;
            }
            // unscaledDeltaTime keeps the motion smooth even while the game is paused.
            elapsed += Time.unscaledDeltaTime;
            // Normalized progress, clamped so a long frame cannot carry the animation past its
            // end.
            float t = Mathf.Clamp01(elapsed / duration);
            // Ease-out cubic so the panel settles rather than snapping to rest.
            float e = 1f - (1f - t) * (1f - t) * (1f - t);
            // Worked value: at t = 0.5 the ease is 1 - 0.5³ = 0.875, so an open shows alpha 0.875
            // at scale 0.97 + 0.03 × 0.875 ≈ 0.996.
            group.alpha = Mathf.LerpUnclamped(fromAlpha, toAlpha, e);
            transform.localScale = baseScale * Mathf.LerpUnclamped(fromScale, toScale, e);
            // On completion a close deactivates the object, which fires OnDisable and resets the
            // panel. An open sets exact resting values and turns input back on, so rounding cannot
            // leave alpha or scale slightly off.
            if (t >= 1f) {
                animating = false;
                if (hideOnFinish) {
                    gameObject.SetActive(false);
                } else {
                    group.alpha = 1f;
                    group.interactable = true;
                    group.blocksRaycasts = true;
                    transform.localScale = baseScale;
                }
            }
        }

        /// <summary>
        /// Runs when a close finishes (through SetActive(false)) and whenever something else
        /// disables the panel mid-animation. A hidden panel therefore always sits at alpha 1 and
        /// base scale, and PlayIn sets its own starting frame each time.
        /// </summary>
        private void OnDisable() {
            // Leave the panel in its exact resting state for its next use.
            animating = false;
            if (group != null) {
                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
            transform.localScale = baseScale;
        }
    }

    // Rarity-colored "acquired" pulse for skill-tree nodes. Observes the node
    // each time it redraws and fires one pulse when the node newly unlocks or
    // gains a level. The baseline is recorded on first observation, so
    // pre-existing state never animates — only later changes do.
    [DisallowMultipleComponent]
    public sealed class PortNodePulse : MonoBehaviour {
        /// <summary>
        /// Full pulse length in unscaled seconds: the tint rises over the first half and falls back
        /// over the second.
        /// </summary>
        private const float PulseSeconds = 0.46f;
        private PortShape shape;
        /// <summary>
        /// baseBorder is the border color to return to; pulseColor is the tint for the current
        /// pulse.
        /// </summary>
        private Color baseBorder, pulseColor;
        private float elapsed;
        /// <summary>
        /// initialized is false until the first Observe call, which only records a baseline;
        /// lastUnlocked and lastLevel hold what the previous call saw.
        /// </summary>
        private bool pulsing, initialized, lastUnlocked;
        private int lastLevel;

        /// <summary>
        /// Returns the node's existing component or adds one, so each node keeps one baseline
        /// across redraws.
        /// </summary>
        public static PortNodePulse Attach(Button node) {
            if (node == null) return null;
            PortNodePulse pulse = node.GetComponent<PortNodePulse>();
            return pulse != null ? pulse : node.gameObject.AddComponent<PortNodePulse>();
        }

        // Fires a one-shot pulse directly.
        // Gold for a purchase, teal for a plain unlock.
        public static void Play(Button node, bool purchased) {
            // Skips the Observe baseline check, so this plays even when the node's state has not
            // changed since it was last observed.
            PortNodePulse pulse = Attach(node);
            if (pulse != null) pulse.StartPulse(purchased ? PortWidgets.Amber : PortWidgets.TealLight);
        }

        /// <summary>
        /// A node without a PortShape leaves shape null, and every later pulse call then does
        /// nothing.
        /// </summary>
        private void Awake() {
            shape = GetComponent<PortShape>();
        }

        /// <summary>
        /// Compares each call with the previous one. For example, calls with (false, 0), then
        /// (true, 0), then (true, 1) give no pulse, then a teal pulse, then an amber pulse.
        /// </summary>
        public void Observe(bool unlocked, int level) {
            if (initialized) {
                // A level gain is checked first, so a call where the node both unlocks and gains a
                // level plays only the amber pulse; a level that drops or stays the same plays
                // nothing.
                if (level > lastLevel) StartPulse(PortWidgets.Amber);
                else if (unlocked && !lastUnlocked) StartPulse(PortWidgets.TealLight);
            }
            // The baseline is updated on every call, including ones that fire no pulse.
            initialized = true;
            lastUnlocked = unlocked;
            lastLevel = level;
        }

        /// <summary>
        /// Restarts the clock, so a second pulse during a running one begins a new full 0.46 s
        /// pulse in the new tint.
        /// </summary>
        private void StartPulse(Color tint) {
            if (shape == null) return;
            // Pulsing over an in-flight pulse keeps the original resting border,
            // so the outline can never drift away from the node's own state.
            if (!pulsing) baseBorder = shape.borderColor;
            // The tint is replaced straight away, so the running pulse switches to the new color
            // from the next frame.
            pulseColor = tint;
            elapsed = 0f;
            pulsing = true;
        }

        /// <summary>
        /// Blends the border toward the tint and back, marking the Graphic's vertices dirty each
        /// frame so Unity rebuilds the mesh with the new color.
        /// </summary>
        private void Update() {
            if (!pulsing || shape == null) return;
            elapsed += Time.unscaledDeltaTime;
            // The blend weight is sin(t·π), which is 0 at both ends. For example, at t = 0.25
            // (about 0.115 s) the weight is about 0.71.
            float t = Mathf.Clamp01(elapsed / PulseSeconds);
            // A gentle rise and fall — never a harsh flash to full accent.
            shape.borderColor = Color.Lerp(baseBorder, pulseColor,
                Mathf.Sin(t * Mathf.PI));
            shape.SetVerticesDirty();
            // When the pulse ends the saved resting color is written back exactly, not left at the
            // last blended value.
            if (t >= 1f) {
                pulsing = false;
                shape.borderColor = baseBorder;
                shape.SetVerticesDirty();
            }
        }

        /// <summary>
        /// If the node is disabled mid-pulse, the resting border is restored first, so the tint
        /// cannot stay on the node while it is hidden.
        /// </summary>
        private void OnDisable() {
            if (pulsing && shape != null) {
                shape.borderColor = baseBorder;
                shape.SetVerticesDirty();
            }
            pulsing = false;
        }
    }



    // Fades a full-screen panel in (alpha 0.58 -> 1) when its combat screen opens,
    // replacing a hard pop-in. Built lazily on first use, so screens that
    // never present through this path keep their exact current behaviour.
    [DisallowMultipleComponent]
    public sealed class PortScreenFade : MonoBehaviour {
        /// <summary>
        /// CanvasGroup found or added in Awake; fading gates Update between a non-instant Play and
        /// the end of the fade.
        /// </summary>
        private CanvasGroup group;
        private float elapsed;
        private bool fading;

        /// <summary>
        /// Resets and restarts the fade on each call, so a second Play during a fade jumps back to
        /// 0.58. AddComponent runs Awake on an active root, which sets group before it is used
        /// below.
        /// </summary>
        public static void Play(RectTransform root, bool instant = false) {
            if (root == null) return;
            PortScreenFade fade = root.GetComponent<PortScreenFade>();
            if (fade == null) fade = root.gameObject.AddComponent<PortScreenFade>();
            // Input is turned on at once, so the screen takes clicks during the fade as well as
            // after it.
            fade.group.interactable = true;
            fade.group.blocksRaycasts = true;
            // An instant Play sets full alpha and clears fading, so Update does nothing.
            fade.group.alpha = instant ? 1f : 0.58f;
            fade.elapsed = 0f;
            fade.fading = !instant;
        }

        /// <summary>
        /// An existing CanvasGroup is reused; one is added only when the object has none.
        /// </summary>
        private void Awake() {
            group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Raises alpha from 0.58 to 1 over 0.16 unscaled seconds.
        /// </summary>
        private void Update() {
            if (!fading) return;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / 0.16f);
            // Ease-out quadratic.
            float eased = 1f - (1f - t) * (1f - t);
            // Worked value: at t = 0.5 the eased value is 1 - 0.25 = 0.75, so alpha is 0.58 + 0.42
            // × 0.75 = 0.895.
            group.alpha = 0.58f + 0.42f * eased;
            if (t >= 1f) {
                group.alpha = 1f;
                fading = false;
            }
        }

        /// <summary>
        /// Stops any fade in progress so a screen that is re-enabled does not resume an old fade.
        /// </summary>
        private void OnDisable() {
            // Leave the screen at full alpha so its next open starts clean even in
            // the brief window before Play() runs again.
            fading = false;
            if (group != null) group.alpha = 1f;
        }
    }



    // Keeps a number label's old value while the real value changes, easing the shown
    // number between the two and then settling on the exact number. Zero gameplay
    // impact; only the label text moves.
    //
    // Deliberately component-local and lazily attached: a label that nothing enrolls in
    // animation behaves exactly as it does today.
    [DisallowMultipleComponent]
    public sealed class PortCounterTween : MonoBehaviour {
        /// <summary>
        /// The Text on the same object, found in Awake; Snap skips writing when it is null.
        /// </summary>
        private Text label;
        /// <summary>
        /// Converts the shown value to text; it defaults to PortWidgets.Number and can be replaced
        /// through Attach.
        /// </summary>
        private Func<double, string> formatter;
        /// <summary>
        /// shown is the value currently displayed and moves toward target each frame; Snap sets
        /// both to the same value.
        /// </summary>
        private double shown;
        private double target;
        private bool initialized;

        /// <summary>
        /// A null formatter keeps the one already set, so repeated Attach calls without a formatter
        /// do not reset a custom one.
        /// </summary>
        public static PortCounterTween Attach(Text label, Func<double, string> formatter = null) {
            if (label == null) return null;
            PortCounterTween tween = label.GetComponent<PortCounterTween>();
            if (tween == null) tween = label.gameObject.AddComponent<PortCounterTween>();
            if (formatter != null) tween.formatter = formatter;
            return tween;
        }

        /// <summary>
        /// The component starts disabled, so Update runs only after SetValue sets a new target.
        /// </summary>
        private void Awake() {
            label = GetComponent<Text>();
            formatter = PortWidgets.Number;
            enabled = false;
        }

        // Tells the counter what the real value has become. The first value it is given
        // is taken as the starting point and shown immediately.
        public void SetValue(double value) {
            // NaN and infinite values are dropped, so the tween math and the label never see them.
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            // The first valid value is shown at once with no tween, so the initial amount does not
            // count up from zero.
            if (!initialized) { Snap(value); return; }
            // An unchanged target does nothing, and a tween already running keeps going.
            if (value == target) return;
            target = value;
            // Enabling the component starts Update; a new target during a tween continues from the
            // value shown now, not from the old target.
            enabled = true;
        }

        /// <summary>
        /// Jumps straight to the value, writes the label and stops the per-frame updates. Update
        /// also uses this to finish a tween on the exact number.
        /// </summary>
        public void Snap(double value) {
            shown = target = value;
            initialized = true;
            // Falls back to PortWidgets.Number when the formatter is null.
            if (label != null) label.text = (formatter ?? PortWidgets.Number)(shown);
            enabled = false;
        }

        /// <summary>
        /// Moves the shown value part of the way toward target each frame until the remaining gap
        /// is under 0.5, then snaps to it.
        /// </summary>
        private void Update() {
            double remaining = target - shown;
            // The 0.5 threshold ends the tween once less than half a unit is left, so the last
            // step lands exactly on the target.
            if (Math.Abs(remaining) < 0.5) { Snap(target); return; }
            // Independent of frame rate: a constant time constant reads the same at
            // 30 fps as at 144.
            double rate = 1.0 - Math.Exp(-Time.unscaledDeltaTime / COUNT_SECONDS);
            // At 60 fps, dt ≈ 0.0167 s gives rate = 1 - e^(-0.139) ≈ 0.13, so a gap of 1000 closes
            // by about 130 in that frame. The gap falls below 0.5 after about ln(2000) ≈ 7.6 time
            // constants, roughly 0.9 s.
            shown += remaining * rate;
            label.text = (formatter ?? PortWidgets.Number)(shown);
        }

        // Time constant, not a hard duration: ease-out that never appears to stop.
        private const double COUNT_SECONDS = 0.12;
    }

    // Fills in themed display names, icons and descriptions for content IDs
    // (upgrades, weapons, allies, towers, skills, buffs, achievements, bosses).
    // Gameplay IDs never change — only the text shown to the player.
    public static class PortNames {
        /// <summary>
        /// Calls Set once per entry to overwrite fields on the shared catalog definitions, then
        /// copies in the boss names. Every input string is a constant and Set only splits off a
        /// leading emoji, so running this again gives the same result.
        /// </summary>
        public static void Apply() {
            // ===== Upgrades =====
            Set("maxHealth1", "🛡️ Vitality I",     "+50 max health");
            Set("maxHealth2", "🛡️ Vitality II",    "+100 max health");
            Set("maxHealth3", "🛡️ Vitality III",   "+150 max health");
            Set("movementClicks1", "🦖 Swift Stride I",   "+2 Bewegungsklicks pro Jagd");
            Set("movementClicks2", "🦖 Swift Stride II",  "+3 Bewegungsklicks pro Jagd");
            Set("movementClicks3", "🦖 Swift Stride III", "+5 Bewegungsklicks pro Jagd");
            Set("damageBoost1",  "🦴 Primal Force I",    "+10% damage");
            Set("damageBoost2",  "🦴 Primal Force II",   "+15% damage");
            Set("damageBoost3",  "🦴 Primal Force III",  "+25% damage");
            Set("attackSpeed",   "⚡ Raptor Reflexes",   "+10% attack speed");
            Set("projectileSpeed", "🏹 Hunter's Aim",    "+20% projectile speed");
            Set("shinyChance1",  "✨ Rare Hide I",       "+5% rare creature chance");
            Set("shinyChance2",  "✨ Rare Hide II",      "+5% rare creature chance");
            Set("shinyChance3",  "✨ Rare Hide III",     "+10% rare creature chance");
            Set("critChance",    "🎯 Precision I",       "+5% critical chance");
            Set("critChance2",   "🎯 Precision II",      "+5% critical chance");
            Set("critChance3",   "🎯 Precision III",     "+10% critical chance");
            Set("critDamage1",   "💥 Crushing Impact I", "+50% critical damage");
            Set("critDamage2",   "💥 Crushing Impact II","+50% critical damage");
            Set("critDamage3",   "💥 Crushing Impact III","+100% critical damage");
            Set("coinMultiplier",  "🪙 Fossil Finds I",   "+25% coin gain");
            Set("coinMultiplier2", "🪙 Fossil Finds II",  "+25% coin gain");
            Set("coinMultiplier3", "🪙 Fossil Finds III", "+50% coin gain");
            Set("pierceChance1", "🏹 Armor Break I",     "+10% chance for attacks to pierce");
            Set("pierceChance2", "🏹 Armor Break II",    "+10% chance for attacks to pierce");
            Set("pierceChance3", "🏹 Armor Break III",   "+15% chance for attacks to pierce");
            Set("chainDamage1",  "⚡ Pack Strike I",    "+10% chain damage");
            Set("chainDamage2",  "⚡ Pack Strike II",   "+10% chain damage");
            Set("chainDamage3",  "⚡ Pack Strike III",  "+15% chain damage");
            Set("explosion1", "💥 Fossil Burst I",   "+2% explosion chance");
            Set("explosion2", "💥 Fossil Burst II",  "+2% explosion chance");
            Set("explosion3", "💥 Fossil Burst III", "+3% explosion chance");
            Set("xpBoost1", "⭐ Field Study I",    "+25% experience gain");
            Set("xpBoost2", "⭐ Field Study II",   "+25% experience gain");
            Set("xpBoost3", "⭐ Field Study III",  "+50% experience gain");
            Set("zombieShiny1", "✨ Featherclaw Rare Hide I",  "+10% Featherclaw rare-variant chance");
            Set("zombieShiny2", "✨ Featherclaw Rare Hide II", "+15% Featherclaw rare-variant chance");
            Set("soldierShiny1", "✨ Dilophosaurus Rare Hide I",  "+10% Dilophosaurus rare-variant chance");
            Set("soldierShiny2", "✨ Dilophosaurus Rare Hide II", "+15% Dilophosaurus rare-variant chance");
            Set("tankShiny1", "✨ Triceratops Rare Hide I",  "+10% Triceratops rare-variant chance");
            Set("tankShiny2", "✨ Triceratops Rare Hide II", "+15% Triceratops rare-variant chance");
            Set("chaserShiny1", "✨ Smilodon Rare Hide I",  "+10% Smilodon rare-variant chance");
            Set("chaserShiny2", "✨ Smilodon Rare Hide II", "+15% Smilodon rare-variant chance");
            Set("zombieSpawn1", "🪶 Featherclaw Migration I",  "+50% Featherclaw spawn rate");
            Set("zombieSpawn2", "🪶 Featherclaw Migration II", "+100% Featherclaw spawn rate");
            Set("soldierSpawn1", "🦎 Dilophosaurus Migration I",  "+50% Dilophosaurus spawn rate");
            Set("soldierSpawn2", "🦎 Dilophosaurus Migration II", "+100% Dilophosaurus spawn rate");
            Set("tankSpawn1", "🛡️ Triceratops Migration I",  "+50% Triceratops spawn rate");
            Set("tankSpawn2", "🛡️ Triceratops Migration II", "+100% Triceratops spawn rate");
            Set("chaserSpawn1", "🦷 Smilodon Migration I",  "+50% Smilodon spawn rate");
            Set("chaserSpawn2", "🦷 Smilodon Migration II", "+100% Smilodon spawn rate");

            // ===== Weapons =====
            Set("sword",      "🦴 Fossil-Edge Blade",  "");
            // Each weapon entry here passes an empty description, which is not null, so Set
            // overwrites the stored description with empty text; only a null description leaves it
            // unchanged.
            Set("dagger",     "🪶 Featherclaw Talons", "");
            Set("bow",        "🏹 Raptor Hunter Bow",  "");
            Set("staff",      "🦎 Dilophosaurus Spitter","");
            Set("wand",       "✨ Amber Focus",        "");
            Set("hammer",     "🔨 Bonebreaker Maul",   "");
            Set("crossbow",   "🎯 Fossil-Piercer",     "");
            Set("spear",      "🔱 Triceratops Horn Spear","");
            Set("shuriken",   "🪶 Feather Blades", "");
            Set("celestial",  "🌟 Apex Tyrant Fang",   "");
            Set("battleAxe",  "🪓 Obsidian Cleaver",   "Stoneguard class weapon");
            Set("arcaneStaff","🪄 Ancestor Staff",     "Spiritcaller class weapon");
            Set("hunterBow",  "🏹 Primal Bow",         "Trailwarden class weapon");

            // ===== Allies (display names; gameplay IDs unchanged) =====
            Set("crazymen", "🛠️ Tweak",       "Field scout; damage factor 1.5");
            Set("crazybitch", "🏹 Elara Veyn",     "May charm a creature; damage factor 1.6");
            Set("yumi",      "🛡️ Alissa Mey",   "Skilled companion; damage factor 1.4");
            Set("nessie",    "🐉 Dragon",    "Powerful flying predator; damage factor 1.8");
            Set("ripper",    "🦷 Smilodon",  "May instantly defeat a creature; damage factor 1.7");
            Set("blaze",     "🔥 Inferno Triceratops",     "Fire-forged Triceratops; damage factor 1.5");
            Set("frost",     "❄️ Mammoth",    "Armored Mammoth; damage factor 1.4");
            Set("thunder",   "⚡ Kael Stormfeather", "Kael's storm-charged strikes; damage factor 1.6");
            Set("shadow",    "🌑 Bloodfang Warlord",    "Human warrior wielding a fur cleaver; damage factor 1.5");
            Set("crow",      "🪽 Pterodactyl",      "Flying hunter; damage factor 1.8");
            Set("titan",     "🛡️ Brachiosaurus",    "Colossal defender; damage factor 2.0");
            Set("yumii",     "🌿 Mira Thorn",    "Achievement ally; damage factor 2.5");

            // ===== Coin towers =====
            Set("flameTower","🔥 Ember Spitter", "Fires at the nearest creature");
            Set("gasTower",  "☁️ Venom Fern", "Deals poison damage over time in an area");
            Set("midasTower","👑 Amber Cache", "Turns creatures into gold");
            Set("flameTowerDamage",   "🔥 Ember Spitter: Power", "+5 damage per level");
            Set("flameTowerRange",    "🔥 Ember Spitter: Reach", "+15 range per level");
            Set("flameTowerCooldown", "🔥 Ember Spitter: Reload", "-80 ms cooldown per level");
            Set("gasTowerDamage",   "☁️ Venom Fern: Potency", "+4 poison damage per level");
            Set("gasTowerRange",    "☁️ Venom Fern: Reach", "+20 range per level");
            Set("gasTowerCooldown", "☁️ Venom Fern: Growth", "-150 ms cooldown per level");
            Set("midasTowerRange",    "👑 Amber Cache: Reach", "+15 range per level");
            Set("midasTowerCooldown", "👑 Amber Cache: Harvest", "-300 ms cooldown per level");
            Set("midasTowerGold",     "👑 Amber Cache: Yield", "+20 bonus coins per level");

            // ===== Offline & milestone upgrades =====
            Set("offlineStorage1",    "📦 Expedition Rations I", "+2 hours of offline time");
            Set("offlineStorage2",    "📦 Expedition Rations II","+4 hours of offline time");
            Set("offlineStorage3",    "📦 Expedition Rations III","+6 hours of offline time");
            Set("offlineEfficiency1", "⚙️ Fossil Survey I",   "+20% offline rewards");
            Set("offlineEfficiency2", "⚙️ Fossil Survey II",  "+30% offline rewards");
            Set("offlineEfficiency3", "⚙️ Fossil Survey III", "+50% offline rewards");
            Set("combatChoices", "🎲 Field Adaptation", "Unlock special buffs before each combat");
            Set("prestigeDamage1", "🦴 Primal Legacy I",    "+50% damage");
            Set("prestigeDamage2", "🦴 Primal Legacy II",   "+100% damage");
            Set("prestigeDamage3", "🦴 Primal Legacy III",  "+150% damage");
            Set("prestigeShiny",   "✨ Rare-Hide Tracker",  "+5% rare creature chance");
            Set("prestigeGold",    "🪙 Amber Prospector",   "+50% coin gain");
            Set("prestigePierce",  "🎯 Armor Breaker",      "+25% pierce chance");
            Set("prestigeCrit",    "💥 Apex Precision",     "+10% critical chance");
            Set("prestigeXP",      "⭐ Naturalist's Insight","+50% experience gain");
            // Class unlocks keep the gameplay IDs warrior/mage/ranger.
            Set("warriorGate", "🦖 Tyranno Path", "Unlocks Tyranno combat skills");
            Set("mageGate",    "🦎 Dilophosaurus Path", "Unlocks Dilophosaurus combat skills");
            Set("rangerGate",  "🪶 Featherclaw Path", "Unlocks Featherclaw combat skills");

            // ===== Class skills =====
            // Tyranno path (ID prefix: warrior)
            Set("cleaveMastery",   "🌀 Tyranno Sweep I", "Attacks hit +1 additional creature");
            Set("advancedCleave",  "🌀 Tyranno Sweep II", "Attacks hit +2 additional creatures");
            Set("warriorwhirlwind","🌀 Tailstorm (Ultimate)", "Spin to strike all nearby creatures");
            Set("heavySwing",     "💪 Crushing Lunge", "+20% damage, -10% attack speed");
            Set("crushingBlows",  "💥 Bone-Crushing Blows", "15% chance to deal double damage");
            Set("ironSkin",       "🛡️ Fossil-Plated Hide", "Reduce all damage by 5");
            Set("battleHardened", "⚡ Hardened Scales", "Gain 2 armor per creature hit (max 20)");
            Set("lastStand",      "🔥 Last Stand", "+100% damage below 30% health");

            // Dilophosaurus path (ID prefix: mage)
            Set("manaFlow",       "💫 Amber Flow", "+10% attack speed");
            Set("spellEcho",      "📖 Echoing Call", "20% chance to cast twice");
            Set("arcanePower",    "✨ Primal Resonance", "Damage scales with player level (+2% per level)");
            Set("meteorStorm",    "☄️ Meteorite Fall (Ultimate)", "Call meteors to deal heavy area damage");
            Set("fireMagic",      "🔥 Scorching Spit", "Attacks burn creatures for 50% damage over 3s");
            Set("iceMagic",       "❄️ Glacial Roar", "Attacks slow creatures by 50% for 2s");
            Set("lightningMagic", "⚡ Storm Call", "Attacks chain to 2 nearby creatures");

            // Featherclaw path (ID prefix: ranger)
            Set("rapidFire",      "⚡ Rapid Volley", "+15% attack speed");
            Set("perfectShot",    "🎯 Featherstorm (Ultimate)", "Fire a volley of 12 piercing arrows");
            Set("eagleEye",       "👁️ Hunter's Eye", "+10% critical chance");
            Set("deadlyPrecision","💀 Apex Precision", "+50% critical damage");
            Set("poisonArrows",   "☠️ Venom-Tipped Arrows", "Attacks poison creatures for 30% damage over 4s");
            Set("bleedingShot",   "🩸 Wound-Seeking Shot", "+50% damage to bosses");
            Set("exposeWeakness", "🎯 Expose the Weakness", "Creatures take +20% damage from all sources");

            // ===== Skills =====
            Set("freezeSkill",    "❄️ Glacial Snare", "Freeze all creatures on screen");
            Set("focusShot",      "🎯 Hunter's Focus", "Fire a powerful focused shot");
            Set("echoGuard",      "🪞 Echoing Guard", "Gain a timed guard that blocks multiple hits");
            Set("healSkill",      "✨ Vital Surge",      "Restore health");
            Set("shockwave",      "💥 Seismic Stomp", "Send a damaging shockwave outward");
            Set("voidBlast",      "🌌 Primal Roar",  "Blast all creatures on screen");
            Set("meteor",         "🔥 Meteorite Impact", "Target an area for a delayed meteor strike");
            Set("chainLightning", "⚡ Storm Chain", "Chain lightning between creatures");
            Set("invincible",     "🛡️ Ironhide", "Become invulnerable briefly");
            Set("deathMark",      "💀 Apex Mark", "Mark a weakened creature for execution");

            // ===== Combat buffs =====
            Set("damage50",  "💪 Primal Surge",  "+50% damage for this combat");
            Set("damage100", "⚡ Apex Surge", "+100% damage for this combat");
            Set("chain",     "🔗 Pack Lightning", "All projectiles chain once");
            Set("explode",   "💣 Fossil Burst", "All creatures explode when defeated");
            Set("allySpeed", "🎯 Pack Coordination", "Allies attack 2x faster");
            Set("freeze",    "❄️ Glacial Field", "Creatures move 50% slower");
            Set("coins",     "🪙 Amber Rush", "Triple coin drops");
            Set("crit",      "🎯 Apex Instinct", "+25% critical chance");
            Set("pierce",    "🏹 Armor-Piercing Volley", "All attacks pierce through creatures");

            // ===== Achievements =====
            Set("kill_10",   "First Hunt", "Defeat 10 creatures");
            Set("kill_50",   "Raptor Tracker", "Defeat 50 creatures");
            Set("kill_250",  "Apex Predator", "Defeat 250 creatures");
            Set("kill_1000", "Era's End", "Defeat 1,000 creatures");
            Set("boss_10",   "Horde Breaker",  "Defeat 10 bosses");
            Set("prestige_1","New Expedition", "Prestige once");
            Set("level_10",  "Field Naturalist",    "Reach level 10");
            Set("stage_10",  "Territory Conqueror", "Complete stage 10");
            Set("stage_25",  "Apex Champion", "Complete stage 25");
            Set("click_100", "Quick Reflexes", "Click 100 times in combat");
            Set("boss_1",    "First Apex",     "Defeat your first boss");
            Set("level_5",   "First Footprints", "Reach level 5");
            Set("stage_3",   "Trailblazer", "Complete stage 3");
            Set("stage_5",   "Hunt Progress",   "Complete stage 5");
            Set("weapon_1",  "Armed for the Hunt", "Unlock your first weapon");
            Set("weapon_3",  "Field Arsenal", "Unlock 3 weapons");
            Set("ally_1",    "First Companion", "Recruit your first ally");
            Set("upgrade_5", "Prepared Explorer", "Purchase 5 upgrades");
            Set("coins_1000","Amber Collector", "Earn 1,000 total coins");

            // ===== Boss names (IDs unchanged) =====
            string[] boss = new string[] {
                "Apex Tyrant",   "Ember Dragon", "Inferno Triceratops", "Bone Titan",
                "Venom Dilophosaurus",  "Frost Mammoth", "Kael Stormfeather", "Bloodfang Warlord",
                "Tidal Spinosaurus","Thorn Therizinosaurus","Skeletal Theropod", "Night Prowler Dragon",
                "Armored Pachycephalosaurus","Saber-Toothed Smilodon","Ancient Brachiosaurus","Apex Tyrant Alpha",
                "Ember Dragon Prime","Inferno Triceratops Alpha",  "Bone Titan Prime","Venom Dilophosaurus Alpha",
                "Frost Mammoth Prime","Kael Stormfeather Ascendant","Bloodfang Warlord Prime", "Tidal Spinosaurus Alpha",
                "Apex Tyrant, Last of the Era"
            };
            // Copies the 25 names into the start of PortCatalog.BossNames; entries past index 24
            // are left unchanged. Array.Copy throws if the target array holds fewer than 25
            // entries.
            Array.Copy(boss, 0, PortCatalog.BossNames, 0, boss.Length);
        }

        /// <summary>
        /// Updates one catalog entry in place. An ID that PortCatalog.Find does not return is
        /// ignored, so unknown IDs in Apply do nothing.
        /// </summary>
        private static void Set(string id, string name, string description) {
            PortDef def = PortCatalog.Find(id);
            if (def == null) return;
            // An empty or null name leaves name, icon and emoji as they are.
            if (!string.IsNullOrEmpty(name)) {
                // Split leading emoji into the icon/emoji slot so the UI renders it properly.
                int sp = name.IndexOf(' ');
                // Only text with a space after at least one character is split; a name with no
                // space is stored whole.
                if (sp > 0) {
                    string lead = name.Substring(0, sp);
                    // The first token counts as an emoji when its first char is a high surrogate
                    // or has a code of 0x2300 or more. For example, in "First Hunt" the 'F' is
                    // below that, so the whole string stays the name and icon is not touched.
                    bool isEmoji = char.IsHighSurrogate(lead[0]) || lead[0] >= 0x2300;
                    if (isEmoji) {
                        // Ally entries store the token in emoji and all other categories in icon;
                        // the rest of the name has leading spaces trimmed.
                        if (def.category == "ally") def.emoji = lead;
                        else def.icon = lead;
                        name = name.Substring(sp + 1).TrimStart();
                    }
                }
                def.name = name;
            }
            // Only a null description is skipped; an empty string clears the stored text.
            if (description != null) def.desc = description;
        }

        /// <summary>
        /// Maps both a class ID and its gate ID to the same display name, for example both mage and
        /// mageGate give Spiritcaller.
        /// </summary>
        public static string ClassName(string id) {
            switch (id) {
                case "warrior":
                case "warriorGate": return "Stoneguard";
                case "mage":
                case "mageGate":    return "Spiritcaller";
                case "ranger":
                case "rangerGate":  return "Trailwarden";
                // Any other ID is returned unchanged, so callers always get a non-empty string
                // when they pass one.
                default:            return id;
            }
        }
    }

    // Opens the Inspect popup for a skill node on right-click.
    // Attaches per node and changes nothing about the left-click (buy) path.
    [DisallowMultipleComponent]
    public sealed class PortNodeInspectInput : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler {
        /// <summary>
        /// Set by whoever adds this component; they are passed back unchanged to the inspect
        /// callback.
        /// </summary>
        public string nodeId;
        public bool classTree;
        /// <summary>
        /// Called on right-click; when null, right-clicks do nothing.
        /// </summary>
        public System.Action<string, bool> inspect;

        /// <summary>
        /// Unity's event system calls this for clicks on this object's raycast target; left and
        /// middle clicks are ignored here and go only to other handlers.
        /// </summary>
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) {
            // Only the right button reaches the callback, with this node's ID and its classTree
            // flag.
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) {
                inspect?.Invoke(nodeId, classTree);
            }
        }
    }
}
