// Code of another program that was mixed into PortApp.Lifecycle.cs, moved here verbatim; this file stays
// out of the build. RunWeaponAnimation193Probe drives a weapon-destiny/battle-spectacle combat of
// another game: a dictionary of allies with levels, game.Tr, SelectWeaponDestiny,
// EngageBattleSpectacle and ResolveAttackChoice, a resizable PortCanvas with a pixel-perfect
// camera and director, PortCombatView cast rects, hit animations and a bundled sprite package
// (PortCombatSpritePackage). None of those exists in this game and they cannot be worked out from
// their callers. The game's own weapon-193 runner (the one that used ProofLambdas's IsWeapon204Switch to cut, WeaponProof193
// and WeaponWitness193 in PortApp.ProofsStartToWeapon.cs and PortApp.ProofLambdas.cs) is lost; ProofLambdas holds only its static lambdas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        IEnumerator RunWeaponAnimation193Probe()
        {
            // The first yield waits one frame; WaitForEndOfFrame then resumes after that frame's
            // cameras and GUI have rendered.
            yield return null;
            yield return new WaitForEndOfFrame();
            game.State.weaponDestinyMechanics = true;
            // Assigning through the indexer replaces any ally already stored under the same id
            // instead of throwing.
            game.State.allies["riley"] = new PortAlly { id = "riley", level = 1 };
            game.State.allies["aria"] = new PortAlly { id = "aria", level = 1 };
            yield return null;
            ShowScreen("hub");
            // The weapon is chosen on the hub before the battle is engaged; each step is followed
            // by a frame so the state change can show.
            Call("SelectWeaponDestiny", "ironBlade");
            yield return null;
            Call("EngageBattleSpectacle", "duskGrave");
            yield return null;
            RectTransform cast = combatView.CastRectForAction(
                PortCombatView.WeaponCastAction193.DashThrust);
            // Unity assertions are compiled only where UNITY_ASSERTIONS is defined and by default
            // log rather than throw, so the RequireWeapon193 checks are the ones that reliably
            // stop the probe.
            UnityEngine.Assertions.Assert.IsTrue(cast.name.StartsWith(
                "Iron Blade Spear Stab guard"));
            yield return null;
            combatView.PrimaryAction(canSpend: true);
            yield return null;
            RectTransform choicePanel = FindObjectsOfType<RectTransform>(true)
                .FirstOrDefault(candidate => candidate.name == "Dash choice");
            UnityEngine.Assertions.Assert.IsNotNull(choicePanel);
            UnityEngine.Assertions.Assert.IsTrue(choicePanel.gameObject.activeInHierarchy);

            // Presses only the first Text under the dash panel that reads the translated
            // "Horizontal". If none matches, no button is pressed and the choice is still resolved
            // on the next line.
            foreach (UnityEngine.UI.Text text in choicePanel.GetComponentsInChildren<UnityEngine.UI.Text>(true))
            {
                if (text.text != game.Tr("Horizontal"))
                {
                    continue;
                }
                var button = text.GetComponentInParent<UnityEngine.UI.Button>();
                UnityEngine.Assertions.Assert.IsNotNull(button);
                button.onClick.Invoke();
                break;
            }
            Call("ResolveAttackChoice", "dash", "horizontal", false);
            UnityEngine.Assertions.Assert.IsNotNull(combatView);
            yield return null;
            System.IO.Directory.CreateDirectory(weaponOutput193);
            RequireWeapon193(combatView.canvas != null, "canvas did not instantiate");
            // Uses the same name test that the assertion above checked, so the camera is
            // pixel-perfect whenever that assertion held.
            combatView.canvas.pixelPerfectCamera = cast.name.StartsWith(
                "Iron Blade Spear Stab guard");
            combatView.canvas.Resize(1920, 1080, true);
            yield return null;
            // Read again after the resize and the following frame, because the width check below
            // is made on the resized rect.
            cast = combatView.CastRectForAction(PortCombatView.WeaponCastAction193.DashThrust);
            Texture2D texture = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
            // Copies a 1920×1080 block of the current render target from its bottom-left corner
            // into the texture; Apply uploads the pixels before they are sampled.
            texture.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0, false);
            texture.Apply(false);
            // Each sample point needs at least one channel above 0.04, and the cast rect, scaled
            // to a 1920-wide screen, must be wider than 360 pixels. With Screen.width 960, for
            // example, the rect must be wider than 180.
            RequireWeapon193(texture.GetPixel(960, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(560, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(1360, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(960, 520).maxColorComponent > 0.04f &&
                              (360f / 2f) < (cast.Width() / Screen.width * 1920f / 2f),
                             "seam/halo omitted");
            // Every capture in this probe is written to this same file name, so only the last
            // image remains on disk.
            File.WriteAllBytes(Path.Combine(weaponOutput193, "generic-primitive-seam.png"),
                              texture.EncodeToPNG());
            Destroy(texture);
            Destroy(combatView.canvas.gameObject);
            // The canvas found here has its director's local region restoring turned off before
            // the hit and the arrow are queued.
            FindObjectOfType<PortCanvas>().director.restoreLocalRegion = false;
            combatView.localCanvas = true;
            combatView.brisatoCombatPose = true;
            combatView.BeginOrExtendHit("Slash", 0f);
            combatView.QueueProjectile(
                "Arrow", false, -310f);
            combatView.SyncCombatScene();
            yield return null;
            combatView.canvas.pixelPerfectCamera = true;
            combatView.canvas.Resize(1920, 1080, true);
            yield return null;

            // With 1.924 × 0.755 ≈ 1.4526 and steps of 1/60, the loop runs about 88 times.
            // WaitForSeconds uses scaled time, so the pass lasts at least about 1.45 game seconds.
            for (float elapsed = 0f; elapsed < 1.924f * 0.755f; elapsed += 1 / 60f)
            {
                // Takes the most recently added Arrow clip each step; if hitAnimations is null,
                // clip is null and the assertion reports it.
                var clip = combatView.hitAnimations?.LastOrDefault(value =>
                    value.visual == "Arrow");
                UnityEngine.Assertions.Assert.IsNotNull(clip);
                // The overrides are set again every step before the scene is synced and refreshed,
                // so the arrow is held at this origin and bow value for the whole pass.
                clip.weaponOriginOverride = new Vector2(6f, -365f);
                clip.bowAnimationOverride = -0.755f;
                combatView.SyncCombatScene();
                combatView.Refresh(game.State);
                yield return new WaitForSeconds(1 / 60f);
            }
            // The second capture measures the Shoot cast rect and samples inner points at x 620
            // and 1280 and at y 500, unlike the dash capture.
            cast = combatView.CastRectForAction(PortCombatView.WeaponCastAction193.Shoot);
            texture = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0, false);
            texture.Apply(false);
            RequireWeapon193(texture.GetPixel(960, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(620, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(1280, 960).maxColorComponent > 0.04f &&
                              texture.GetPixel(960, 500).maxColorComponent > 0.04f &&
                              (360f / 2f) < (cast.Width() / Screen.width * 1920f / 2f),
                              "seam/halo omitted");
            File.WriteAllBytes(Path.Combine(weaponOutput193, "generic-primitive-seam.png"),
                              texture.EncodeToPNG());
            Destroy(texture);
            Destroy(combatView.canvas.gameObject);
            FindObjectOfType<PortCanvas>().director.restoreLocalRegion = false;
            combatView.localCanvas = true;
            combatView.brisatoCombatPose = true;
            combatView.BeginOrExtendHit("Slash", 0f);
            combatView.QueueProjectile(
                "Arrow", false, -310f);
            combatView.SyncCombatScene();
            yield return null;
            combatView.canvas.pixelPerfectCamera = true;
            combatView.canvas.Resize(1920, 1080, true);
            yield return null;

            for (float elapsed = 0f; elapsed < 1.924f * 0.755f; elapsed += 1 / 60f)
            {
                var clip = combatView.hitAnimations?.LastOrDefault(value =>
                    value.visual == "Arrow");
                UnityEngine.Assertions.Assert.IsNotNull(clip);
                // Repeats the first arrow pass with the weapon origin x set to 2 instead of 6.
                clip.weaponOriginOverride = new Vector2(2f, -365f);
                clip.bowAnimationOverride = -0.755f;
                combatView.SyncCombatScene();
                combatView.Refresh(game.State);
                yield return new WaitForSeconds(1 / 60f);
            }

            cast = combatView.CastRectForAction(PortCombatView.WeaponCastAction193.Shoot);
            var packageAsset = Resources.Load<TextAsset>(
                PortCombatView.BundledWeaponAnimationLabel);
            UnityEngine.Assertions.Assert.IsNotNull(packageAsset);
            int declared = PortCombatSpritePackage.SourceByteCount(
                packageAsset.bytes);
            uint declaredHash = PortCombatSpritePackage.StreamHash(
                new MemoryStream(packageAsset.bytes, false));

            texture = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0, false);
            texture.Apply(false);
            // The int count and the uint hash are both widened to long for the comparison, so a
            // negative count can never match. The count must also exceed 3,000,000 before the
            // pixel and width checks apply.
            RequireWeapon193(
                declared == declaredHash && declared > 3_000_000 &&
                texture.GetPixel(960, 960).maxColorComponent > 0.04f &&
                texture.GetPixel(620, 960).maxColorComponent > 0.04f &&
                texture.GetPixel(1280, 960).maxColorComponent > 0.04f &&
                texture.GetPixel(960, 500).maxColorComponent > 0.04f &&
                (360f / 2f) < (cast.Width() / Screen.width * 1920f / 2f),
                "seam/halo omitted");
            File.WriteAllBytes(Path.Combine(weaponOutput193, "generic-primitive-seam.png"),
                               texture.EncodeToPNG());
            Destroy(texture);
            Destroy(combatView.canvas.gameObject);
            // Completion marker with the package label and its declared byte count, logged only
            // after all three captures have passed.
            Debug.Log($"PORT_WEAPON_ANIMATION_193_COMPLETE resident={PortCombatView.BundledWeaponAnimationLabel} bytes={declared}");
            // Exits with code 0; in the Unity editor Application.Quit has no effect.
            Application.Quit(0);
        }
    }
}
