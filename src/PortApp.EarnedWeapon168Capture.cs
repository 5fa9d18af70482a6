/*
 * Captures one named screenshot frame and records the game state and the layout of certain texts
 * with it. The coroutine first shows the requested view, forces canvas layout, waits for the end
 * of the frame and settles, so the values it reads match what is drawn. It then builds a frame
 * record from the fixture state and checks the matching HUD and inspector texts for fit and
 * bounds. The results feed the shared geometryMatched flag. Finally it requires a capture to
 * succeed and appends the frame to p.frames.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarnedWeapon168Run {
        internal IEnumerator CaptureWeapon168Frame(string file)
        {
            yield return ShowWeapon168Capture(file);
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            SettleWeapon168Frame();
            PortState state = fixture.State;
            // For the rocket file the run ends here unless combat is active and a hammer rocket
            // projectile with life above zero exists, so no frame is recorded or captured.
            if (file == "168-05-native-rocket.png" &&
                (!state.inCombat || !state.projectiles.Any(v => v.weaponId == "hammer" && v.special == "rocket" && v.life > 0f)))
                yield break;
            Weapon168Frame frame = new Weapon168Frame
            {
                file = file,
                frame = Time.frameCount,
                width = Screen.width,
                height = Screen.height,
                hunt = activeHunt?.index ?? 0,
                screen = app.currentScreen,
                modal = app.modalId,
                stage = state.currentStageLevel,
                clicks = state.movementClicks,
                capacity = state.maxMovementClicks,
                kills = state.combatKills,
                sword = fixture.Level("sword"),
                core = state.combatTimer,
                health = state.currentHealth,
                x = state.player.x,
                y = state.player.y,
                coins = state.coins,
                combat = state.inCombat,
                coreEnabled = fixture.enabled,
                appEnabled = app.enabled,
                hammerProjectiles = state.projectiles.Count(v => v.weaponId == "hammer" && v.special == "rocket"),
                bossSpawned = state.bossSpawned,
                liveBosses = state.enemies.Count(e => e.health > 0f && e.isBoss),
                liveOrdinary = state.enemies.Count(e => e.health > 0f && !e.isBoss)
            };
            // Texts are searched under the overlay when one is open, otherwise under the screen
            // root, and the achievement claim row is only looked for inside an overlay.
            RectTransform root = app.overlay != null ? app.overlay : app.screenRoot;
            Transform claimRow = app.overlay != null
                ? app.overlay.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "Achievement kill_50")
                : null;
            foreach (Text text in root.GetComponentsInChildren<Text>(false).Where(t =>
                (claimRow != null && t.transform.IsChildOf(claimRow)) ||
                t.name == "Health and movement" || t.name == "Inspected skill" ||
                t.name == "Skill cost" || t.name == "Skill state" ||
                t.name == "Movement path heading137" || t.name == "Movement path explanation137" ||
                (t.GetComponentInParent<Button>() != null && t.GetComponentInParent<Button>().name == "Movement path inspect137")))
            {
                RectTransform rect = text.rectTransform;
                Rect bounds = Excavation102Bounds(rect);
                // Fit allows one pixel of slack: a preferred height of 40.8 in a 40-high rect
                // still fits.
                Tutorial132Geometry geometry = new Tutorial132Geometry
                {
                    name = text.name,
                    text = text.text,
                    width = rect.rect.width,
                    height = rect.rect.height,
                    preferredHeight = text.preferredHeight,
                    fontPixels = text.fontSize * app.canvas.scaleFactor,
                    inside = Excavation102Inside(bounds),
                    fits = text.preferredHeight <= rect.rect.height + 1f
                };
                frame.geometry.Add(geometry);
                // Because of &=, one failing text keeps the flag false for every later check in
                // this run.
                p.geometryMatched &= geometry.inside && geometry.fits;
            }
            Weapon168Require(p.geometryMatched, "actual HUD/inspector text fit/bounds");
            // The count test runs first, so after seven requested captures Capture is not called
            // and the requirement fails.
            Weapon168Require(captures.Requested < 7 && captures.Capture(Path.Combine(output, file)),
                "seven dynamic native async captures; " + captures.Error);
            // Frames cut short by the rocket check above never reach this list.
            p.frames.Add(frame);
        }
        }
    }
}
