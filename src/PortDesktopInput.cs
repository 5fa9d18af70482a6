/*
 * Polls the keyboard each frame and routes presses to the game. In combat they drive the apex,
 * target cycling, targeted casts, ultimates, numbered skills and the pressure vent; outside combat
 * they open hub screens through a string-keyed callback. Setup must supply the game and callbacks
 * before Update does anything. When input is suppressed, blocked, disabled or unfocused, keyboard
 * movement ends, pending pressure-vent input is cancelled and G must be released before it fires
 * again. The selected enemy is tracked by id and announced through TargetChanged.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>Desktop keyboard controls.</summary>
    [DisallowMultipleComponent]
    public sealed class PortDesktopInput : MonoBehaviour
    {
        /// <summary>
        /// Index i maps to PortCatalog.Skills[i]: keys 1–9 are indices 0–8 and key 0 is index 9.
        /// KeypadKeys must keep the same order.
        /// </summary>
        private static readonly KeyCode[] NumberKeys = {
            KeyCode.Alpha1,KeyCode.Alpha2,KeyCode.Alpha3,KeyCode.Alpha4,KeyCode.Alpha5,
            KeyCode.Alpha6,KeyCode.Alpha7,KeyCode.Alpha8,KeyCode.Alpha9,KeyCode.Alpha0
        };
        private static readonly KeyCode[] KeypadKeys = {
            KeyCode.Keypad1,KeyCode.Keypad2,KeyCode.Keypad3,KeyCode.Keypad4,KeyCode.Keypad5,
            KeyCode.Keypad6,KeyCode.Keypad7,KeyCode.Keypad8,KeyCode.Keypad9,KeyCode.Keypad0
        };

        private PortGame game;
        private Func<bool> blocked;
        private Action<string> castSkill;
        private Action<string> hubAction;
        private Action<Vector2> targetClick;
        /// <summary>
        /// Holds the frame from SuppressThisFrame. The initial -1 matches no frame.
        /// </summary>
        private int suppressedFrame = -1;
        /// <summary>
        /// Set on every blocked or suppressed frame and cleared only on a frame where G is up. A G
        /// held across a blocked period therefore cannot trigger the vent when input returns.
        /// </summary>
        private bool pressureVentWaitForRelease92;

        /// <summary>
        /// Raised on every selection change, with null when the target is cleared.
        /// </summary>
        public event Action<PortEnemy> TargetChanged;
        private string selectedEnemyId;
        public string SelectedEnemyId => selectedEnemyId;

        public void SuppressThisFrame() => suppressedFrame = Time.frameCount;

        public void Setup(PortGame source, Func<bool> isBlocked, Action<string> onCastSkill, Action<Vector2> onTargetClick, Action<string> onHubAction)
        {
            game = source;
            blocked = isBlocked;
            castSkill = onCastSkill;
            targetClick = onTargetClick;
            hubAction = onHubAction;
        }

        private void Update()
        {
            if (game == null || game.State == null) return;
            // Suppression covers only the frame it was requested in.
            if (suppressedFrame == Time.frameCount)
            {
                StopMove();
                pressureVentWaitForRelease92=true;
                game.CancelPressureVentInput(game.PressureVent.RunToken);
                return;
            }

            bool typing = TextInputFocused();
            // Checked before the block test, so F1 still opens help during auto-combat, on the
            // welcome screen or while the blocked callback is true. It does not open help while
            // typing or with a combat choice pending.
            if (!typing && Input.GetKeyDown(KeyCode.F1) && !game.State.pendingCombatChoice) hubAction?.Invoke("help");
            if (typing || game.State.pendingCombatChoice || game.State.autoCombat.active || game.State.screen == "welcome" || (blocked != null && blocked.Invoke()))
            {
                pressureVentWaitForRelease92=true;
                game.CancelPressureVentInput(game.PressureVent.RunToken);
                StopMove();
                return;
            }
            if(!Input.GetKey(KeyCode.G)) pressureVentWaitForRelease92=false;

            if (game.State.inCombat)
            {
                if (Input.GetKeyDown(KeyCode.Space)) game.ActivateApex();
                // Holding either Shift key reverses the cycle direction.
                if (Input.GetKeyDown(KeyCode.Tab)) CycleTarget(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1);
                if (Input.GetKeyDown(KeyCode.E)) CastAtTarget();
                if (!pressureVentWaitForRelease92 && Input.GetKeyDown(KeyCode.G)) hubAction?.Invoke("pressureVent");
                if (Input.GetKeyDown(KeyCode.Q))
                {
                    // Classes other than these three have no ultimate, so Q does nothing for them.
                    string ulti = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : game.State.currentClass == "ranger" ? "perfectShot" : null;
                    if (ulti != null) castSkill?.Invoke(ulti);
                }
                // Bounded by both arrays, so a catalog with fewer than ten skills leaves the extra
                // keys unused.
                for (int i = 0; i < NumberKeys.Length && i < PortCatalog.Skills.Length; i++)
                    if (Input.GetKeyDown(NumberKeys[i]) || Input.GetKeyDown(KeypadKeys[i])) castSkill?.Invoke(PortCatalog.Skills[i].id);
            }
            else
            {
                StopMove();
                // Leaving combat clears the selection once and fires TargetChanged with null.
                if (selectedEnemyId != null) SelectTarget(null);
                // The else-if chain fires at most one hub action per frame; the earlier key wins
                // when several are pressed.
                if (Input.GetKeyDown(KeyCode.J)) hubAction?.Invoke("expeditions");
                else if (Input.GetKeyDown(KeyCode.V)) hubAction?.Invoke("chronicle");
                else if (Input.GetKeyDown(KeyCode.F)) hubAction?.Invoke("fieldTrials");
                else if (Input.GetKeyDown(KeyCode.R)) hubAction?.Invoke("biomes");
                else if (Input.GetKeyDown(KeyCode.L)) hubAction?.Invoke("excavation");
                else if (Input.GetKeyDown(KeyCode.B)) hubAction?.Invoke("bestiary");
                else if (Input.GetKeyDown(KeyCode.K)) hubAction?.Invoke("skills");
                else if (Input.GetKeyDown(KeyCode.C)) hubAction?.Invoke("classTree");
                else if (Input.GetKeyDown(KeyCode.P)) hubAction?.Invoke("prestige");
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) hubAction?.Invoke("combat");
                else if (Input.GetKeyDown(KeyCode.H)) hubAction?.Invoke("autoHunt");
            }
        }

        /// <summary>
        /// Ends movement only when a keyboard move is in progress.
        /// </summary>
        private void StopMove() { if (game.KeyboardMoving) game.EndKeyboardMove(); }

        private void CastAtTarget()
        {
            var target = SelectedOrNearest();
            if (target == null) return;
            // E uses Focus Shot only when that skill has been earned; it never
            // falls back to another skill.
            if (string.IsNullOrEmpty(game.State.activeSkill))
            {
                if(!game.IsSkillUnlocked("focusShot")) return;
                castSkill?.Invoke("focusShot");
            }
            // Reads activeSkill again after the cast callback, so the click at the target's
            // position is sent only if a skill is active by then.
            if (!string.IsNullOrEmpty(game.State.activeSkill)) targetClick?.Invoke(new Vector2(target.x, target.y));
        }

        private void CycleTarget(int step)
        {
            var enemies = game.State.enemies;
            int count=enemies.Count;
            if(count==0){SelectTarget(null);return;}
            // Forward starts at -1 so offset 1 lands on index 0; backward starts at 0 so it lands
            // on the last index. A live current selection replaces this start.
            int start=step>0?-1:0;
            for(int i=0;i<count;i++) if(enemies[i].id==selectedEnemyId&&enemies[i].health>0){start=i;break;}
            for(int offset=1;offset<=count;offset++){
                // The double modulo keeps negatives in range: count 4, start 0, step −1 gives
                // ((−1)%4+4)%4=3. Offsets run up to count, so the current target is chosen again
                // if it is the only live one.
                int candidate=((start+step*offset)%count+count)%count;
                if(enemies[candidate].health>0){SelectTarget(enemies[candidate]);return;}
            }
            // Reached when every enemy has health 0 or less.
            SelectTarget(null);
        }

        /// <summary>
        /// Returns the selected enemy if it is alive. Otherwise it selects and returns the nearest
        /// live enemy, or null if there is none. Squared distance gives the same order as distance
        /// without a square root.
        /// </summary>
        private PortEnemy SelectedOrNearest()
        {
            PortEnemy nearest=null; float best=float.MaxValue;
            foreach(var enemy in game.State.enemies){
                if(enemy.health<=0)continue;
                if(enemy.id==selectedEnemyId)return enemy;
                float d=(enemy.x-game.State.player.x)*(enemy.x-game.State.player.x)+(enemy.y-game.State.player.y)*(enemy.y-game.State.player.y);
                if(d<best){best=d;nearest=enemy;}
            }
            SelectTarget(nearest);
            return nearest;
        }

        private void SelectTarget(PortEnemy enemy)
        {
            selectedEnemyId=enemy==null?null:enemy.id;
            TargetChanged?.Invoke(enemy);
        }

        /// <summary>
        /// Matching TMP_InputField by type name finds that component without a compile-time
        /// reference to its type; inactive parents are included.
        /// </summary>
        private static bool TextInputFocused()
        {
            var selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            if (selected == null) return false;
            if (selected.GetComponentInParent<InputField>() != null) return true;
            foreach (var component in selected.GetComponentsInParent<Component>(true))
                if (component != null && component.GetType().Name == "TMP_InputField") return true;
            return false;
        }

        private void OnDisable()
        {
            // Sets the latch even when there is no game, so G must be released after the component
            // is re-enabled.
            if (game != null) { StopMove(); game.CancelPressureVentInput(game.PressureVent.RunToken); }
            pressureVentWaitForRelease92=true;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus releases movement and vent input and arms the G latch, as a blocked
            // frame does.
            if (!focused) {
                pressureVentWaitForRelease92=true;
                if(game!=null){ StopMove(); game.CancelPressureVentInput(game.PressureVent.RunToken); }
            }
        }
    }
}
