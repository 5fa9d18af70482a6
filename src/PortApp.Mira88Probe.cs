/*
 * Runs a scripted visual check of one roster ally against a copied, already-earned save and writes
 * a JSON proof of the result. The check first confirms a neutral Welcome screen and a 1600×900
 * reference canvas, then switches off live input. It verifies the earned source files by SHA-256,
 * copies the profile files and loads a separate PortGame and its services from that copy. It
 * captures twenty mirrored pose previews, then plays two real ranged shots in opposite directions
 * while capturing four frames. A finally block puts back every field, screen and input component
 * it replaced and rechecks the source hashes before the report is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine, so each yield hands control back to Unity for at least one frame. The try
        /// block gathers evidence into p. The finally block runs whether the try finishes or stops
        /// early, and always writes the report. A last pass after one more frame confirms that the
        /// temporary objects are gone.
        /// </summary>
        private IEnumerator RunMira88Probe(string directory)
        {
            string output = Path.GetFullPath(directory);
            Directory.CreateDirectory(output);
            string report = Path.Combine(output, "mira88-proof.json");
            // Stops before any work if an earlier proof is already in the folder, so that results
            // are never silently overwritten.
            Mira88Require(!File.Exists(report), "refuse proof overwrite");
            Mira88Proof p = new Mira88Proof
            {
                width = Screen.width, height = Screen.height,
                referenceWidth = Width, referenceHeight = Height
            };
            // Everything from here to the access-profile copy is a snapshot that the finally block
            // writes back. The snapshot also gives the reference values that the restoration flags
            // compare against.
            PortGame original = game;
            PortState oldState = original.State;
            string oldPath = original.SavePathOverride;
            string oldScreen = currentScreen;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldDig = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            bool oldCore = original.enabled, oldApp = enabled, oldGuard = isolatedPolicyInput;
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            EventSystem es = EventSystem.current;
            StandaloneInputModule module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            GraphicRaycaster ray = canvas.GetComponent<GraphicRaycaster>();
            bool oldEs = es != null && es.enabled, oldModule = module != null && module.enabled;
            bool oldRay = ray != null && ray.enabled;
            bool oldNavigation = es != null && es.sendNavigationEvents;
            GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
	            PortState oldAccessProfile = accessProfile81;
	            float oldAccessRefresh = nextAccessRefresh81;
	            // Copied into a new dictionary because the live one is cleared and refilled during
	            // restoration.
	            var oldAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            GameObject holder = null, preview = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            PortQaFrameCapture captures = null;
            PortProjectile lastShot = null;
            // Counts notices that begin with "Save failed: ". The final check requires zero, so
            // any failed write to the copied profile fails the proof.
            Action<string> notices = delegate(string m)
            {
                if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            };
            // Records only shots from the "yumii" ally. Each shot's speed is the length of its
            // velocity; for example, vx 6 and vy 0 give 6, which the later shot check expects.
            // lastShot lets later code test whether that exact projectile is still in the
            // projectile list.
            Action<PortAlly, PortProjectile> fired = delegate(PortAlly a, PortProjectile s)
            {
                if (a == null || s == null || a.id != "yumii") return;
                p.allySignals++;
                lastShot = s;
                p.shots.Add(new Mira88Shot
                {
                    ally = a.id, special = s.special, frame = Time.frameCount,
                    coreTime = fixture.State.combatTimer, damage = s.damage,
                    multiplier = a.damageMultiplier, vx = s.vx, vy = s.vy,
                    speed = new Vector2(s.vx, s.vy).magnitude,
                    radius = s.radius, life = s.life
                });
            };
            // Contact attacks by this ally are only counted. The ranged check requires the count
            // to stay at zero.
            Action<PortAlly, float, float> contacted = delegate(PortAlly a, float x, float y)
            {
                if (a != null && a.id == "yumii") p.contactSignals++;
            };
            // Looks up the non-public combat tick through reflection so the probe can step combat
            // while the component itself is disabled. A missing method gives null, which the
            // baseline check rejects.
            MethodInfo tick = typeof(PortGame).GetMethod("CombatTick",
                BindingFlags.Instance | BindingFlags.NonPublic);
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            try
            {
	                // The run only starts from the Welcome screen with no overlay, no selection,
	                // no onboarding lease and normal time scale, because the finally block
	                // restores exactly these starting values.
	                Mira88Require(oldScreen == "welcome" && overlay == null && oldSelection == null &&
	                    es != null && ray != null &&
	                    onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f) &&
	                    tick != null, "clean Welcome/input/Core baseline");
                Mira88Require(Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f, "startup reference canvas");
                // Disables both the core game and this app component, so neither runs its own
                // per-frame logic while the probe drives frames by hand.
                original.enabled = enabled = false;
                isolatedPolicyInput = true;
                if (desktopInput != null) desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                // The EventSystem stays on while the raycaster, input module and desktop input are
                // off, so UI is drawn but no physical input can reach it.
                es.enabled = true;
                ray.enabled = false;
                p.inputIsolated = !enabled && !original.enabled && isolatedPolicyInput && es.enabled &&
                    !ray.enabled && (module == null || !module.enabled) && (desktopInput == null || !desktopInput.enabled);
                Mira88Require(p.inputIsolated, "App/Core/physical input isolation");
                // Waits one frame and forces a canvas rebuild before measuring, so the layout
                // flags read settled values. Only a 1600×900 or 1280×720 screen is accepted.
                yield return null;
                Canvas.ForceUpdateCanvases();
                p.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f &&
                    ((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720));
                Mira88Require(p.referenceLayoutReady, "native 900p/720p reference canvas");
                string[] args = Environment.GetCommandLineArgs();
                // The source folder comes from the command-line value that follows
                // "-portProgressionSource". The index check also rejects the flag when it is the
                // last argument with no value after it.
                int sourceArg = Array.IndexOf(args, "-portProgressionSource");
                Mira88Require(sourceArg >= 0 && sourceArg + 1 < args.Length, "earned74 source argument");
                p.sourceDirectory = Path.GetFullPath(args[sourceArg + 1]);
                p.copiedProfile = Path.Combine(output, "mira88-earned.profile.json");
                // Trailing slashes are trimmed and case is ignored, so "C:\out\" and "c:\OUT"
                // count as the same folder and are refused.
                Mira88Require(!string.Equals(output.TrimEnd('\\','/'), p.sourceDirectory.TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase), "source/output differ");
                string[] sourceNames = Apex74Names;
                // Each source file must exist and match its expected hash at the same index. The
                // receipts are kept so that the finally block can hash the same files again.
                for (int i = 0; i < sourceNames.Length; i++)
                {
                    string sp = Path.Combine(p.sourceDirectory, sourceNames[i]);
                    Mira88Require(File.Exists(sp) && ProgressionSha256(sp) == Apex74Hashes[i], "earned74 source SHA " + sourceNames[i]);
                    p.sources.Add(new ApexSourceReceipt { name = sourceNames[i], sha256 = Apex74Hashes[i] });
                }
                // The first two source files are parsed as the earlier journey report and host
                // proof. Every completion and match flag in them must be true before the earned
                // state is trusted.
                PortProgressionJourneyProbe.Report sourceReport =
                    JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(Path.Combine(p.sourceDirectory, sourceNames[0])));
                ProgressionJourneyHostProof hostSource = JsonUtility.FromJson<ProgressionJourneyHostProof>(File.ReadAllText(Path.Combine(p.sourceDirectory, sourceNames[1])));
                Mira88Require(sourceReport.completed && sourceReport.reloadMatched && sourceReport.chronicleReloadMatched && sourceReport.journalReloadMatched && sourceReport.excavationReloadMatched && sourceReport.fieldTrailReloadMatched && sourceReport.finalStageMask == 33554431 && hostSource.completed && hostSource.restored && hostSource.sourceUnchanged && hostSource.copyMatched && hostSource.earnedBaselineMatched, "earned74 five-service evidence");
                // Copies files from the third name onward. Each copy's name is the copied profile
                // path plus whatever a name has beyond the length of the third name, so the third
                // file becomes the profile itself. A name shorter than the third name would make
                // Substring throw.
                for (int i = 2; i < sourceNames.Length; i++)
                {
                    string copy = p.copiedProfile + sourceNames[i].Substring(sourceNames[2].Length);
                    File.Copy(Path.Combine(p.sourceDirectory, sourceNames[i]), copy, false);
                    Mira88Require(ProgressionSha256(copy) == Apex74Hashes[i], "copied earned family SHA");
                }
                p.copyMatched = true;
                // The fixture lives on its own GameObject, stays disabled and points its save path
                // at the copy, so saves during the probe never touch the original profile.
                holder = new GameObject("Isolated earned Mira88 art QA");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.copiedProfile;
                fixture.Notice += notices;
                Mira88Require(fixture.StartJourney(), "native earned Journey load");
                // Swaps the app's game and service fields to fixture-backed instances. The
                // services are loaded in this order because the field trail is built from the
                // excavation service.
                game = fixture;
                legacy = legacyJourney = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                legacy.Load();
                journal = fieldJournal = new PortFieldJournal(fixture);
                journal.Load();
                excavation = new PortExcavation(fixture);
                excavation.Load();
                trail = fieldTrail = new PortFieldTrail(fixture, excavation);
                trail.Load();
                // Confirms that the loaded state matches the source report's final state, that all
                // 25 legacy stages are complete and that the ally is owned at level 1.
                p.earnedBaselineMatched = ProgressionSourceMatches(fixture.State, sourceReport.final) &&
                    legacy.CompletedStages == 25;
                p.earnedMiraOwned = fixture.Level("yumii") == 1 && fixture.State.achievementStats.claimedCount >= 10;
                p.nativeRangedSemantics = PortCatalog.Find("yumii").special == "achievement_unlock" &&
                    Mathf.Approximately(PortCatalog.Find("yumii").damageMultiplier, 2.5f);
                // Checks that "yumii" resolves to its own animation key, that no boss stage from 1
                // to 25 uses that key, and that "yumi" keeps a separate key.
                p.mapping = PortRosterAnimationFrames.AllyKey("yumii") == "ally-yumii" &&
                    Enumerable.Range(1, 25).All(delegate(int stage) { return PortRosterAnimationFrames.BossKey(stage) != "ally-yumii"; }) &&
                    PortRosterAnimationFrames.AllyKey("yumi") == "ally-yumi";
                Mira88Require(p.earnedBaselineMatched && p.earnedMiraOwned && p.nativeRangedSemantics && p.mapping,
                    "actual ownership and rendering-only Mira identity");

                ShowScreen("skillTree");
                yield return end;
                // All authored poses are observed before any combat frame and
                // both ten-frame async captures are flushed first.
                p.phase = "authored-previews";
                // The 760-wide panel starts 380 left of centre, so it is centred horizontally; on
                // a 1600 canvas its left edge is at 420.
                RectTransform pr = PortWidgets.Rect(screenRoot, "Mira88 twenty-pose preview", Width / 2f - 380f, 110f, 760f, 650f);
                preview = pr.gameObject;
                PortWidgets.Shape(pr, "Mira88 preview material", 0f, 0f, 760f, 650f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 1.5f);
                Text preTitle = PortWidgets.Text(pr, "Mira88 preview title", "", 20f, 12f, 720f, 62f, 22, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(pr, "Mira88 original label", "ORIGINAL", 30f, 82f, 300f, 28f, 16, PortWidgets.TealLight, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(pr, "Mira88 mirror label", "GESPIEGELT", 430f, 82f, 300f, 28f, 16, PortWidgets.TealLight, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(pr, "Mira88 preview scope", "KUNSTVORSCHAU · Treffer und Niederlage sind ausschließlich Bildposen.", 20f, 590f, 720f, 42f, 15, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
                RawImage orig = PortWidgets.Picture(pr, "Mira88 original pose", null, 0f, 0f, 1f, 1f);
                RawImage mirror = PortWidgets.Picture(pr, "Mira88 mirrored pose", null, 0f, 0f, 1f, 1f);
                // Two batches of ten poses, each with its own capture object. Each batch must
                // finish writing all ten images before the next batch starts.
                for (int batch = 0; batch < 2; batch++)
                {
                    captures = new PortQaFrameCapture(output, 10, 30f);
                    for (int pose = batch * 10; pose < batch * 10 + 10; pose++)
                    {
                        // Four poses per row: pose 13 gives row 3, column 1. Twenty poses cover
                        // rows 0 to 4, one row per title in the list below.
                        int row = pose / 4, column = pose % 4;
                        Mira88Require(PortRosterAnimationFrames.TryFrame("ally-yumii", row, column, out PortDinoFrames.Frame frame),
                            "Mira resource/metadata " + row + ":" + column);
                        preTitle.text = "Mira Thorn · " + new[] { "Ruhe", "Lauf", "Speerangriff", "Treffer / Erholung", "Niederlage" }[row] + " · " + column;
                        // Both copies use the same 140-based size. The original is placed from
                        // anchor (180,535) and the mirror from (580,535) with the mirrored flag,
                        // and y is negated before it becomes the anchored position.
                        Vector2 pos = frame.Size(140f);
                        Vector2 origin = frame.TopLeft(new Vector2(180f, 535f), pos, false);
                        orig.rectTransform.anchoredPosition = new Vector2(origin.x, -origin.y);
                        orig.rectTransform.sizeDelta = pos;
                        orig.texture = frame.texture;
                        orig.uvRect = frame.uv;
                        Vector2 mirrorOrigin = frame.TopLeft(new Vector2(580f, 535f), pos, true);
                        mirror.rectTransform.anchoredPosition = new Vector2(mirrorOrigin.x, -mirrorOrigin.y);
                        mirror.rectTransform.sizeDelta = pos;
                        mirror.texture = frame.texture;
                        mirror.uvRect = frame.Uv(true);
                        // Waits until the frame has rendered so the check and the capture both see
                        // the pose just assigned.
                        yield return end;
                        // A mirrored UV must have negative width. The foot pivot and the
                        // unmirrored UV must both lie within 0..1.
                        Mira88Require(orig.uvRect == frame.uv && mirror.uvRect == frame.Uv(true) &&
                            mirror.uvRect.width < 0f &&
                            frame.footPivot.x >= 0f && frame.footPivot.x <= 1f && frame.footPivot.y >= 0f && frame.footPivot.y <= 1f &&
                            frame.uv.xMin >= 0f && frame.uv.xMax <= 1f && frame.uv.yMin >= 0f && frame.uv.yMax <= 1f,
                            "native mirrored UV and measured ground anchor");
                        p.mirrorChecks++;
                        string name = "mira88-pose-row" + row + "-col" + column + ".png";
                        Mira88Require(captures.Capture(Path.Combine(output, name)), "preview async capture " + captures.Error);
                        p.previews.Add(name);
                    }
                    yield return captures.Flush();
                    p.asyncRequested += captures.Requested;
                    p.asyncWritten += captures.Written;
                    Mira88Require(captures.Succeeded && captures.Written == 10, "ten preview captures completed");
                    captures.Dispose();
                    captures = null;
                }
                p.authoredPngs = p.previews.Count;
                // Deactivated before Destroy, because Destroy only takes effect later and the
                // panel must not show up in the combat frames.
                preview.SetActive(false);
                UnityEngine.Object.Destroy(preview);
                preview = null;
                p.previewBatchesFlushedBeforeCombat = p.asyncRequested == 20 && p.asyncWritten == 20 && captures == null;
                Mira88Require(p.previewBatchesFlushedBeforeCombat, "both preview batches completed before measured combat");

                // The && chain stops at the first selection that fails, so the message covers
                // whichever step was refused.
                Mira88Require(legacy.SelectMode("standard") && fixture.SetBiome("jungle") && fixture.SetExpedition("standard") && fixture.SetEncounterEvent("off") && fixture.SelectStage(1), "native standard Stage1 replay selection");
                RequestCombat();
                // If the game offers a buff before combat, the probe takes the first offer and
                // closes the modal so that combat can begin.
                if (fixture.State.pendingCombatChoice)
                {
                    Mira88Require(fixture.ChooseCombatBuff(fixture.BuffChoiceIds[0]), "native offered buff");
                    CloseModal();
                }
                Mira88Require(fixture.State.inCombat, "native combat start");
                ShowScreen("combat");
                // Two rendered frames pass before the state is edited, so the combat view is
                // already built.
                yield return end;
                yield return end;
                // Isolate only the ally contract. No HP, timer, score, or XP seed.
                PortState state = fixture.State;
                Wave29Guard(state);
                // Non-"yumii" allies are counted before removal so the report shows how many were
                // taken out.
                p.isolatedCombatAllies = state.allies.Count(delegate(PortAlly a) { return a.id != "yumii"; });
                state.allies.RemoveAll(delegate(PortAlly a) { return a.id != "yumii"; });
                PortAlly mira = state.allies.Single(delegate(PortAlly a) { return a.id == "yumii"; });
                Mira88Require(mira.special == "achievement_unlock" && Mathf.Approximately(mira.damageMultiplier, 2.5f), "native Mira actor semantics");
                // Puts the player at the middle of the width and 52% of the height. The targets
                // equal the position, so the player does not drift during the trace.
                state.player.x = fixture.OriginalCanvasWidth * .5f;
                state.player.y = fixture.OriginalCanvasHeight * .52f;
                state.player.targetX = state.player.x;
                state.player.targetY = state.player.y;
                const float ordinaryRadius = 180f;
                // A still target centred on the player with radius 180, so the first shot should
                // hit almost at once. Its large health keeps it alive through both shots.
                PortEnemy target = new PortEnemy
                {
                    id = "mira88-controlled-ordinary-target", type = "zombie",
                    x = state.player.x, y = state.player.y,
                    targetX = state.player.x + 1f, targetY = state.player.y,
                    speed = 0f, radius = ordinaryRadius,
                    health = 100000f, maxHealth = 100000f
                };
                state.enemies.Add(target);
                fixture.AllyFired += fired;
                fixture.AllyContact += contacted;
                // A single capture object collects all four combat event frames. Only the left
                // trace passes it to Mira88Observe.
                captures = new PortQaFrameCapture(output, 4, 30f);

                Mira88Trace left = new Mira88Trace { facing = "left" };
                p.traces.Add(left);
                p.phase = "native-retired-shot-left";
                int beforeCue = combatView.RosterAllyAttackSignals;
                float beforeHp = target.health;
                // The left trace may use up to three seconds of unscaled time and ends early once
                // the trace is marked returned or interrupted.
                float until = Time.unscaledTime + 3f;
                bool firstShotObserved = false;
                while (Time.unscaledTime < until && !left.returned && !left.interrupted)
                {
                    yield return null;
                    Mira88Tick(fixture, tick, left, p);
                    // Runs once, on the first frame after a shot, while targetReductionFrame is
                    // still negative. It records radius, retirement and HP loss before the target
                    // is changed.
                    if (p.allySignals > 0 && p.targetReductionFrame < 0)
                    {
                        p.targetRadiusAtFirstShot = target.radius;
                        p.firstShotRetiredBeforeTargetReduction = lastShot != null && !state.projectiles.Contains(lastShot);
                        p.firstShotHpLossBeforeTargetReduction = target.health < beforeHp;
                        p.firstShotTargetHealthBefore = beforeHp;
                        p.firstShotTargetHealthAfter = target.health;
                        Mira88Require(p.allySignals == 1 && p.targetRadiusAtFirstShot == ordinaryRadius && p.firstShotRetiredBeforeTargetReduction && p.firstShotHpLossBeforeTargetReduction && p.shots[0].frame == Time.frameCount, "first radius180 collision and retirement recorded before any target reduction");
                        // After the first hit is recorded, the radius drops to 20. The final check
                        // expects all four evidence radii to be 20.
                        target.radius = 20f;
                        p.targetReductionFrame = Time.frameCount;
                        p.evidenceTargetReducedAfterRetirement = true;
                        p.suppressedDamageNumbers = state.damageNumbers.Count;
                        foreach (PortEffect dn in state.damageNumbers)
                            p.suppressedDamagePopups.Add(new Mira88DamagePopup
                            {
                                kind = dn.kind, text = dn.text, x = dn.x, y = dn.y, life = dn.life
                            });
                        Mira88Require(p.damagePopupSuppressionFrame < 0 && p.suppressedDamageNumbers > 0 &&
                            p.suppressedDamageNumbers == p.suppressedDamagePopups.Count &&
                            p.firstShotTargetHealthBefore > p.firstShotTargetHealthAfter,
                            "record actual first-hit HP loss and native damage popups before one-time QA art suppression");
                        // Each damage popup is copied into the report before the popups are
                        // cleared once. The final check then requires zero popups in all four
                        // evidence frames.
                        state.damageNumbers.Clear();
                        p.damagePopupSuppressionFrame = Time.frameCount;
                        p.popupSuppressedForArtEvidence = true;
                    }
                    yield return end;
                    if (p.allySignals > 0)
                    {
                        // Same-tick flags are read after the first rendered frame that follows the
                        // shot: the projectile must already be gone, HP must have dropped, and
                        // exactly one attack cue must have fired.
                        if (!firstShotObserved)
                        {
                            firstShotObserved = true;
                            p.sameTickRetired = lastShot != null && !state.projectiles.Contains(lastShot);
                            p.sameTickHpLoss = target.health < beforeHp;
                            p.oneCueForRetiredShot = combatView.RosterAllyAttackSignals - beforeCue == 1;
                        }
                        Mira88Observe(left, mira, target, captures, output, p);
                    }
                }
                left.passed = Mira88TracePassed(left);
                // Four observed columns means the full attack row 0..3 was shown.
                p.retiredShotAttackRow = left.columns.Count == 4;
                Mira88Require(left.passed && p.allySignals == 1 && p.sameTickRetired && p.sameTickHpLoss && p.oneCueForRetiredShot && p.retiredShotAttackRow,
                    "same-tick retired ranged shot keeps one complete left-facing0..3 visual and recovery");

                p.phase = "native-opposite-shot-right";
                // The target moves to 88% of the width, to the player's right, so the second shot
                // faces the other way. It keeps the small radius, so the projectile stays in
                // flight long enough for the check at oppositeProjectilePresent.
                target.radius = 20f;
                target.x = fixture.OriginalCanvasWidth * .88f;
                target.y = state.player.y;
                target.targetX = target.x + 1f;
                target.targetY = target.y;
                Mira88Trace right = new Mira88Trace { facing = "right" };
                p.traces.Add(right);
                int previousSignals = p.allySignals;
                beforeCue = combatView.RosterAllyAttackSignals;
                until = Time.unscaledTime + 2f;
                while (Time.unscaledTime < until && !right.returned && !right.interrupted)
                {
                    yield return null;
                    Mira88Tick(fixture, tick, right, p);
                    yield return end;
                    if (p.allySignals > previousSignals)
                    {
                        // OR-accumulated over frames, so one frame with the projectile still in
                        // the list is enough.
                        p.oppositeProjectilePresent |= lastShot != null && state.projectiles.Contains(lastShot);
                        Mira88Observe(right, mira, target, null, output, p);
                    }
                }
                right.passed = Mira88TracePassed(right);
                // A fresh cue baseline was taken for this phase, so the second shot must add
                // exactly one cue and two shots in total.
                p.twoNativeCycles = left.passed && right.passed && p.allySignals == 2 &&
                    combatView.RosterAllyAttackSignals - beforeCue == 1;
                // The interval is in core combat time between the two recorded shots, and must
                // fall within 0.799..0.901.
                if (p.shots.Count == 2) p.nativeShotInterval = p.shots[1].coreTime - p.shots[0].coreTime;
                Mira88Require(p.twoNativeCycles && p.oppositeProjectilePresent &&
                    p.contactSignals == 0 &&
                    p.shots.Count == 2 && p.nativeShotInterval >= .799f && p.nativeShotInterval <= .901f &&
                    p.shots.All(delegate(Mira88Shot s)
                    {
                        // Each shot must keep speed 6, radius 5, life 100 and damage equal to the
                        // tool damage times 2.5.
                        return s.special == "ally" && Mathf.Approximately(s.multiplier, 2.5f) &&
                            Mathf.Abs(s.speed - 6f) < .001f &&
                            Mathf.Abs(s.damage - state.toolDamage * 2.5f) < .01f && s.radius == 5f && s.life == 100f;
                    }),
                    "unchanged ranged cadence/damage, native opposite facing, zero invented contact attacks");

                PortCombatView oldCombat = combatView;
                Mira88Require(fixture.ExitCombat(), "native combat exit");
                ShowScreen("skillTree");
                // Exit must clear all projectiles and leave the old combat view inactive.
                p.exitCleanup = state.projectiles.Count == 0 &&
                    (oldCombat == null || !oldCombat.gameObject.activeInHierarchy);
                Mira88Require(p.exitCleanup, "native projectile exit and disabled combat view");
                // The event captures are flushed only after combat ends. 20 preview plus 4 event
                // images must add up to 24 requested and 24 written.
                yield return captures.Flush();
                p.asyncRequested += captures.Requested;
                p.asyncWritten += captures.Written;
                p.eventPngs = p.events.Count;
                p.captureError = captures.Error ?? "";
                Mira88Require(captures.Succeeded && captures.Written == 4 && p.authoredPngs == 20 && p.eventPngs == 4 && p.asyncRequested == 24 && p.asyncWritten == 24 && p.saveFailures == 0 && p.evidenceTargetReducedAfterRetirement && p.evidenceTargetRadii.Count == 4 && p.evidenceTargetRadii.All(delegate(float radius) { return radius == 20f; }) && p.popupSuppressedForArtEvidence && p.suppressedDamageNumbers > 0 && p.evidenceDamageNumberCounts.Count == 4 && p.evidenceDamageNumberCounts.All(delegate(int count) { return count == 0; }),
                    "all24 async captures, explicit post-retirement art visibility fixtures, and clean copied-profile saves");
                captures.Dispose();
                captures = null;
                p.completed = true;
            }
            finally
            {
                // Reached only if the try stopped before disposing its captures. Partial counts
                // and any error are still added to the report.
                if (captures != null)
                {
                    p.asyncRequested += captures.Requested;
                    p.asyncWritten += captures.Written;
                    captures.Dispose();
                    p.captureError = captures.Error ?? "";
                }
                if (preview != null) { preview.SetActive(false); UnityEngine.Object.Destroy(preview); }
                if (fixture != null)
                {
                    // Handlers are detached before services are disposed and before the holder is
                    // destroyed, so no callback lands on a torn-down fixture.
                    fixture.AllyFired -= fired;
                    fixture.AllyContact -= contacted;
                    fixture.Notice -= notices;
                    fixture.EndKeyboardMove();
                }
                // Any modal is closed before the services and screen are swapped back.
                CloseModal();
                if (trail != null) trail.Dispose();
                if (journal != null) journal.Dispose();
                if (legacy != null) legacy.Dispose();
                // The original instances are restored by reference, which the servicesRestored
                // check below compares.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal;
                excavation = oldDig; fieldTrail = oldTrail;
	                accessProfile81 = oldAccessProfile;
	                nextAccessRefresh81 = oldAccessRefresh;
	                // Refilled in place so the dictionary object the class holds stays the same
	                // one.
	                previousAccess81.Clear();
	                foreach (KeyValuePair<PortJourneyFeature, bool> kv in oldAccess)
	                    previousAccess81[kv.Key] = kv.Value;
                ShowScreen(oldScreen);
                original.enabled = oldCore;
                enabled = oldApp;
                isolatedPolicyInput = oldGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                if (ray != null) ray.enabled = oldRay;
                // Selection is restored after the EventSystem is re-enabled.
                if (es != null) { es.enabled = oldEs; es.sendNavigationEvents = oldNavigation; es.SetSelectedGameObject(oldSelection); }
                if (holder != null) UnityEngine.Object.Destroy(holder);
                // Each restoration flag compares the live values with the snapshot taken before
                // the try.
                p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                p.savePathRestored = original.SavePathOverride == oldPath;
                p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy) &&
                    ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                p.screenRestored = currentScreen == oldScreen && overlay == null;
                p.enabledRestored = original.enabled == oldCore && enabled == oldApp;
                p.inputRestored = isolatedPolicyInput == oldGuard &&
                    (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                    (module == null || module.enabled == oldModule) &&
                    (ray == null || ray.enabled == oldRay) &&
                    (es == null || (es.enabled == oldEs && es.sendNavigationEvents == oldNavigation &&
                        es.currentSelectedGameObject == oldSelection));
                // Every source file is hashed again to prove the run left the inputs unchanged.
                p.sourceUnchanged = p.sources.Count == 7 && p.sources.All(delegate(ApexSourceReceipt s)
                {
                    string sp = Path.Combine(p.sourceDirectory, s.name);
                    return File.Exists(sp) && ProgressionSha256(sp) == s.sha256;
                });
                p.restored = p.stateRestored && p.servicesRestored && p.screenRestored && p.enabledRestored && p.inputRestored && p.savePathRestored;
                p.outcome = p.completed && p.restored && p.sourceUnchanged ? "passed" : "failed";
                // Written here so that a run that stopped early still leaves a report.
                File.WriteAllText(report, JsonUtility.ToJson(p, true));
                Debug.Log("PORT_MIRA88_RESTORED: " + p.restored);
            }
            // Destroy takes effect at the end of the frame. After this yield, Unity's null
            // comparison reports destroyed objects as null, and the report is rewritten with that
            // flag.
            yield return null;
            p.objectsDestroyed = holder == null && preview == null;
            File.WriteAllText(report, JsonUtility.ToJson(p, true));
            Mira88Require(p.outcome == "passed" && p.objectsDestroyed, "full source/state/service/input/object restoration");
            Debug.Log("PORT_MIRA88_OK: twenty mirrored previews, four actual ranged-event frames, two full native shot/recovery cycles; source and all services restored.");
        }
    }
}
