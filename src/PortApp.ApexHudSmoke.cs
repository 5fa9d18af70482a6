/*
 * Runs an isolated smoke test of the Apex combat HUD as a coroutine. It checks a fixed set of
 * source files by SHA-256 and copies the earned profile files into an output directory. It then
 * swaps a disabled probe PortGame and freshly loaded services in for the live ones, and drives
 * stage-25 combat until Apex has been activated, naturally expired, reactivated and exited while
 * active. ApexHudCapture records a frame at each of the four milestones and checks layout through
 * ApexHudBounds. A finally block restores the swapped fields and input components and writes a
 * JSON proof. Audio setup, toggle and playback helpers and a bestiary capture helper sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Preconditions, each checked by ApexHudRequire: the Welcome screen with no overlay,
        /// timeScale 1, a 1600x900 or 1280x720 screen, and an output directory other than the
        /// source directory. Any failure throws InvalidOperationException after the finally block
        /// has restored state and written the proof.
        /// </summary>
        System.Collections.IEnumerator RunApexHudSmoke(string directory, string sourceDirectory) {
            // Both paths are made absolute so the source/output comparison below works on
            // normalized strings; CreateDirectory does nothing if the folder already exists.
            string output = Path.GetFullPath(directory); string source = Path.GetFullPath(sourceDirectory); Directory.CreateDirectory(output);
            // An existing proof stops the run before any state is snapshotted or changed.
            string proofPath = Path.Combine(output, "apex-hud-proof.json"); if (File.Exists(proofPath)) throw new IOException("Refusing existing Apex HUD proof.");
            ApexHudProof p = new ApexHudProof { sourceDirectory = source, width = Screen.width, height = Screen.height };
            // Everything the test replaces is captured here, so the finally block can put it back
            // and prove the restore by reference equality.
            PortGame original = game; PortState oldState = original.State; string oldPath = original.SavePathOverride; string oldScreen = currentScreen;
            PortLegacyJourney oldLegacy = legacyJourney; PortFieldJournal oldJournal = fieldJournal; PortExcavation oldDig = excavation; PortFieldTrail oldTrail = fieldTrail;
            bool oldEnabled = original.enabled; bool oldGuard = isolatedPolicyInput;
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            EventSystem es = EventSystem.current; bool oldEs = es != null && es.enabled;
            GraphicRaycaster ray = canvas.GetComponent<GraphicRaycaster>(); bool oldRay = ray != null && ray.enabled;
            GameObject holder = null; PortGame probe = null; PortLegacyJourney legacy = null; PortFieldJournal journal = null; PortExcavation dig = null; PortFieldTrail trail = null; PortQaFrameCapture captures = null;
            // Counts only notices that start with "Save failed: " (ordinal match); any nonzero
            // count fails the final capture check.
            Action<string> notices = m => { if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++; };
            // Counts "ChronicleSkill" combat events; the run must see at least one cast.
            Action<string> events = id => { if (id == "ChronicleSkill") p.casts++; };
            // The timer starts only when combat driving begins, so a run that fails earlier
            // records close to zero wall seconds.
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            try {
                p.startupReferenceWidth = Width; p.startupReferenceHeight = Height;
                // The reference canvas must already measure 1600x900 within 0.1 before the first
                // yield.
                ApexHudRequire(Mathf.Abs(p.startupReferenceWidth - 1600f) < .1f && Mathf.Abs(p.startupReferenceHeight - 900f) < .1f, "production startup reference canvas before diagnostic yield/force");
                ApexHudRequire(oldScreen == "welcome" && overlay == null && (es == null || es.currentSelectedGameObject == null) && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/timeScale required");
                // Only these two resolutions pass; ApexHudBounds scales its expected rectangles by
                // Screen.width/1600, which is 0.8 at 1280.
                ApexHudRequire((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720), "native 900p or 720p required");
                // Trailing slashes and case are ignored, so "C:/out/" and "c:/out" count as the
                // same folder and are refused.
                ApexHudRequire(!string.Equals(output.TrimEnd('\\', '/'), source.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "source/output differ");
                // Each receipt recorded here is re-hashed in finally to show the sources were not
                // modified.
                for (int i = 0; i < Apex74Names.Length; i++) { string r = Path.Combine(source, Apex74Names[i]); ApexHudRequire(File.Exists(r) && ProgressionSha256(r) == Apex74Hashes[i], "Build74 hash mismatch: " + Apex74Names[i]); p.sources.Add(new ApexSourceReceipt { name = Apex74Names[i], sha256 = Apex74Hashes[i] }); }
                // Entry 0 is read as the earlier journey report, entry 1 as the host proof, and
                // entry 2 is the profile that gets copied.
                PortProgressionJourneyProbe.Report prior = JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(Path.Combine(source, Apex74Names[0]))); ProgressionJourneyHostProof host = JsonUtility.FromJson<ProgressionJourneyHostProof>(File.ReadAllText(Path.Combine(source, Apex74Names[1]))); p.sourceProfile = Path.Combine(source, Apex74Names[2]); p.copiedProfile = Path.Combine(output, "apex-earned.profile.json");
                // The chronicle save is a sibling of the profile, at its path plus
                // ".chronicle.json".
                PortState handoffState = JsonUtility.FromJson<PortState>(File.ReadAllText(p.sourceProfile)); PortLegacyJourneySave handoffChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.sourceProfile + ".chronicle.json"));
                ApexHudRequire(prior.version == 3 && prior.completed && prior.reloadMatched && prior.finalStageMask == p.sourceStageMask && prior.chronicleReloadMatched && prior.journalReloadMatched && prior.excavationReloadMatched && prior.fieldTrailReloadMatched && host.completed && host.restored && host.sourceUnchanged && host.copyMatched && host.earnedBaselineMatched && host.copiedProfile == prior.profile && Path.GetFileName(prior.profile) == Apex74Names[2] && handoffChronicle.clearedStageMask == p.sourceStageMask && ProgressionSourceMatches(handoffState,prior.final), "earned74 evidence mismatch");
                // From entry 2 on, the part of each name after entry 2's name is appended to the
                // copied profile path. If entry 2 is P and entry 3 is P+S, the copy lands at
                // copiedProfile+S. File.Copy is called with overwrite false, so an existing target
                // throws.
                for (int i = 2; i < Apex74Names.Length; i++) { string target = p.copiedProfile + Apex74Names[i].Substring(Apex74Names[2].Length); File.Copy(Path.Combine(source, Apex74Names[i]), target, false); ApexHudRequire(ProgressionSha256(target) == Apex74Hashes[i], "copied family mismatch"); }
                p.copyMatched = true;
                // Disabling the original game, desktop input, event system and raycaster keeps
                // real input away from the HUD while the probe drives it.
                isolatedPolicyInput = true; original.enabled = false; if (desktopInput != null) desktopInput.enabled = false; if (es != null) es.enabled = false; if (ray != null) ray.enabled = false;
                p.inputIsolated = isolatedPolicyInput && (desktopInput == null || !desktopInput.enabled) && (es == null || !es.enabled) && (ray == null || !ray.enabled);
                // Waiting one frame and forcing a canvas update lets the layout re-measure before
                // the reference size is read again.
                yield return null; Canvas.ForceUpdateCanvases();
                p.referenceWidth = Width; p.referenceHeight = Height; p.referenceLayoutReady = Mathf.Abs(Width - 1600f) < .1f && Mathf.Abs(Height - 900f) < .1f;
                ApexHudRequire(p.referenceLayoutReady, "reference canvas before copied-profile layout construction");

                // The probe stays disabled so its own Update never runs; combat advances only
                // through the reflected CombatTick below. Its saves go to the copied profile.
                holder = new GameObject("Isolated earned74 Apex HUD QA"); probe = holder.AddComponent<PortGame>(); probe.enabled = false; probe.SavePathOverride = p.copiedProfile; probe.Notice += notices; probe.CombatEvent += events;
                // The legacy journey is attached to the probe before the journal, excavation and
                // trail are built, and the trail receives the excavation instance.
                ApexHudRequire(probe.StartJourney(), "native copied StartJourney"); legacy = new PortLegacyJourney(probe, null); probe.LegacyJourney = legacy; journal = new PortFieldJournal(probe); dig = new PortExcavation(probe); trail = new PortFieldTrail(probe, dig);
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                // The loaded copy must match the earlier report's final state, with Apex unlocked,
                // all 25 stages completed and no combat, pending choice or auto-combat active.
                p.earnedBaselineMatched = ProgressionSourceMatches(probe.State, prior.final) && legacy.ApexUnlocked && legacy.CompletedStages == 25 && !probe.State.inCombat && !probe.State.pendingCombatChoice && !probe.State.autoCombat.active;
                ApexHudRequire(p.earnedBaselineMatched && p.inputIsolated, "copied earned load/input");
                // Pointing the app's fields at the probe makes the HUD refresh and button
                // callbacks act on the copied profile rather than the live game.
                game = probe; legacyJourney = legacy; fieldJournal = journal; excavation = dig; fieldTrail = trail; probe.OriginalCanvasWidth = 1104; probe.OriginalCanvasHeight = 656;
                // The run makes exactly four ApexHudCapture calls, which the final check expects
                // as four requests and four writes.
                captures = new PortQaFrameCapture(output, 4, 15f);

                // CombatTick is non-public, so it is fetched by reflection and invoked with a
                // clamped delta each frame.
                timer.Start(); MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", BindingFlags.Instance | BindingFlags.NonPublic);
                ApexHudRequire(tick != null && legacy.SelectMode("brood") && probe.SetBiome("jungle") && probe.SetExpedition("standard"), "native selection/tick");
                // The kill counter is sampled so only kills made during this run are reported.
                bool activated = false, sustained = false; int initialKills = probe.State.achievementStats.zombieKills;
                // The loop moves through phases: first activation, the sustain check below 10
                // seconds, natural expiry, then a second activation that exits combat and breaks.
                // A 90-second wall-clock limit ends a run that never gets there.
                while (timer.Elapsed.TotalSeconds < 90d && !p.exitCleared) {
                    if (!probe.State.inCombat) {
                        // Combat may end only before the first activation or after expiry; ending
                        // during the first Apex window fails the run.
                        ApexHudRequire(!activated || p.expiryCleared, "combat ended before natural Apex expiry");
                        ApexHudRequire(legacy.TryCommitPendingVictory() && probe.SelectStage(25) && probe.StartCombat(), "native stage25 start");
                        // When a buff choice is pending, the first offered buff is taken so combat
                        // can continue.
                        if (probe.State.pendingCombatChoice) ApexHudRequire(probe.ChooseCombatBuff(probe.BuffChoiceIds[0]), "native offered buff");
                        // The yield lets the combat screen build before the starting charge is
                        // read.
                        ShowScreen("combat"); yield return null;
                        p.initialCharge = probe.ApexCharge; ApexHudRequire(probe.ApexCharge == 0f && !probe.ApexActive, "native start clean");
                    }
                    // Fires once for the first activation and once more after expiry; the second
                    // pass takes the exit branch.
                    if (probe.CanApex && (!activated || p.expiryCleared)) {
                        RefreshChronicleHud(); p.readyCharge = probe.ApexCharge; ApexHudRequire(apexButton != null && apexButton.interactable && chronicleHud.text.Contains("BEREIT"), "earned ready HUD");
                        apexButton.onClick.Invoke(); p.activations++;
                        // Right after the click the HUD must already show the active state: 12
                        // seconds remaining, zero charge, a disabled button with the unleashed
                        // label, and a meter 180 wide.
                        p.immediateHud = probe.ApexActive && probe.ApexRemaining == 12f && probe.ApexCharge == 0f && !apexButton.interactable && chronicleHud.text.Contains("APEX ×12") && !chronicleHud.text.Contains("BEREIT") && apexButton.GetComponentInChildren<Text>().text == "ORBITWAFFEN ×4\nENTFESSELT" && Mathf.Abs(apexMeter.rectTransform.rect.width - 180f) < .01f;
                        ApexHudRequire(p.immediateHud, "immediate callback HUD stale");
                        // On the second activation combat is exited while Apex is still active,
                        // and both the game and the combat view must report everything cleared.
                        if (p.expiryCleared) { PortCombatView exitVisual = combatView; probe.ExitCombat(); RefreshChronicleHud();
                            p.exitCleared = !probe.ApexActive && probe.ApexRemaining == 0f && probe.ApexCharge == 0f && exitVisual.ApexVisualRemaining == 0f && exitVisual.ApexDrawCommands == 0 && exitVisual.ApexVisualPhase == "inactive" && !apexButton.interactable && !chronicleHud.text.Contains("APEX ×12");
                            ApexHudRequire(p.exitCleared, "active exit cleanup"); ShowScreen("skillTree"); yield return ApexHudCapture(output, "apex-03-exited.png", p, captures); break;
                        }
                        // The active meter width is kept so the sustain check can prove it shrank.
                        activated = true; p.activeMeter = apexMeter.rectTransform.rect.width; yield return ApexHudCapture(output, "apex-00-active.png", p, captures);
                    }
                    // Runs once, the first frame remaining drops below 10 seconds; the meter must
                    // be positive but narrower than at activation.
                    if (activated && !p.expiryCleared && probe.ApexActive && probe.ApexRemaining < 10f && !sustained) {
                        RefreshChronicleHud(); p.laterMeter = apexMeter.rectTransform.rect.width; p.meterDecreased = p.laterMeter > 0f && p.laterMeter < p.activeMeter;
                        ApexHudRequire(p.meterDecreased, "native remaining meter did not decrease"); sustained = true; yield return ApexHudCapture(output, "apex-01-sustain.png", p, captures);
                    }
                    // Expiry counts only while still in combat, and the button must be back to its
                    // idle label.
                    if (activated && !p.expiryCleared && probe.ApexRemaining <= 0f && probe.State.inCombat) { RefreshChronicleHud(); p.expiryCleared = !probe.ApexActive && !chronicleHud.text.Contains("APEX ×12") && apexButton.GetComponentInChildren<Text>().text == "APEX-AUSBRUCH\nLEERTASTE"; ApexHudRequire(p.expiryCleared, "natural expiry HUD"); yield return ApexHudCapture(output, "apex-02-expired.png", p, captures); }
                    // Skills are cast before the first activation and after expiry, never during
                    // the first Apex window, so other skills cannot disturb the natural expiry
                    // being measured.
                    ApexHudDrive(probe, !activated || p.expiryCleared);
                    // The delta is clamped to 0.1 s, so a 0.5 s hitch advances combat by only 0.1
                    // s; coreSeconds sums the clamped values.
                    if (probe.State.inCombat) { float f = Mathf.Min(Time.deltaTime, .1f); tick.Invoke(probe, new object[] { f }); p.coreSeconds += f; p.frames++; }
                    yield return null;
                }
                p.kills = probe.State.achievementStats.zombieKills - initialKills;
                // Every milestone must have happened, along with at least one kill and one cast.
                ApexHudRequire(p.exitCleared && p.expiryCleared && p.meterDecreased && p.kills > 0 && p.casts > 0, "90s horizon reached without native charge/expiry/exit; no fixtures substituted");
                // Flush waits for the pending asynchronous writes before their counts are read.
                yield return captures.Flush(); p.asyncRequested = captures.Requested; p.asyncWritten = captures.Written;
                ApexHudRequire(captures.Succeeded && p.asyncRequested == 4 && p.asyncWritten == 4 && p.saveFailures == 0, "async captures/save failures");
                p.completed = true;
            } finally {
                // Runs on success or failure; the capture helper is disposed before services are
                // torn down.
                p.wallSeconds = (float)timer.Elapsed.TotalSeconds; timer.Stop(); captures?.Dispose();
                // Handlers are removed and keyboard movement is ended before the probe's holder is
                // destroyed.
                if (probe != null) { probe.Notice -= notices; probe.CombatEvent -= events; probe.EndKeyboardMove(); }
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                original.enabled = oldEnabled; isolatedPolicyInput = oldGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (es != null) es.enabled = oldEs; if (ray != null) ray.enabled = oldRay;
                // The previous screen is shown only after the original game is reassigned, and the
                // holder is destroyed last.
                CloseModal(); ShowScreen(oldScreen); if (holder != null) Destroy(holder);
                p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                p.savePathRestored = original.SavePathOverride == oldPath;
                p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                p.enabledRestored = original.enabled == oldEnabled; p.screenRestored = currentScreen == oldScreen && overlay == null;
                p.inputRestored = isolatedPolicyInput == oldGuard && (desktopInput == null || desktopInput.enabled == oldDesktop) && (es == null || es.enabled == oldEs) && (ray == null || ray.enabled == oldRay) && (es == null || es.currentSelectedGameObject == null);
                p.restored = p.stateRestored && p.servicesRestored && p.enabledRestored && p.screenRestored && p.inputRestored && p.savePathRestored;
                // Exactly seven receipts are expected. A failure partway through the hash loop
                // leaves fewer, so the sources are reported as changed.
                p.sourceUnchanged = p.sources.Count == 7; foreach (ApexSourceReceipt s in p.sources) if (!File.Exists(Path.Combine(source, s.name)) || ProgressionSha256(Path.Combine(source, s.name)) != s.sha256) p.sourceUnchanged = false;
                // The proof is written even when the run failed, so a rerun into the same
                // directory is refused by the existing-proof check.
                File.WriteAllText(proofPath, JsonUtility.ToJson(p, true)); Debug.Log("PORT_APEX_HUD_RESTORED: " + p.restored);
            }
            // Reached only when no exception was thrown; it still fails unless the restore and
            // source checks in finally passed.
            ApexHudRequire(p.completed && p.restored && p.sourceUnchanged, "completion/restoration/source isolation");
            Debug.Log("PORT_APEX_HUD_OK: earned74 native app callback, expiry and active exit; no physical keyboard claim.");
        }

        /// <summary>
        /// Waits for the end of the frame, then snapshots the HUD into a frame record. It requires
        /// the 1600x900 reference, the starting resolution, at most 20 draw commands, and, while
        /// active, a visual timer within 0.1 s of the game timer. Layout is checked only when a
        /// combat view exists, and then the asynchronous capture is queued.
        /// </summary>
        System.Collections.IEnumerator ApexHudCapture(string directory, string name, ApexHudProof p, PortQaFrameCapture captures) {
            yield return new WaitForEndOfFrame(); Canvas.ForceUpdateCanvases();
            ApexHudFrame f = new ApexHudFrame { name = name, frame = Time.frameCount, width = Screen.width, height = Screen.height,
                referenceWidth = Width, referenceHeight = Height, label = chronicleHud != null ? chronicleHud.text : "",
                button = apexButton != null ? apexButton.GetComponentInChildren<Text>().text : "", active = game.ApexActive,
                charge = game.ApexCharge, remaining = game.ApexRemaining, interactable = apexButton != null && apexButton.interactable,
                meter = apexMeter != null ? apexMeter.rectTransform.rect.width : 0f, phase = combatView != null ? combatView.ApexVisualPhase : "inactive",
                drawCommands = combatView != null ? combatView.ApexDrawCommands : 0, visualRemaining = combatView != null ? combatView.ApexVisualRemaining : 0f };
            ApexHudRequire(Mathf.Abs(f.referenceWidth - 1600f) < .1f && Mathf.Abs(f.referenceHeight - 900f) < .1f && f.width == p.width && f.height == p.height && f.drawCommands <= 20 && (!f.active || Mathf.Abs(f.remaining - f.visualRemaining) < .1f), "native frame clock/budget");
            // Expected rectangles are given in 1600x900 reference units.
            if (combatView != null) { f.layout.Add(ApexHudBounds(combatView.transform as RectTransform, "arena", new Rect(0, 0, 1380f, 820f)));
                f.layout.Add(ApexHudBounds(screenRoot.Find("Skill dock") as RectTransform, "dock", new Rect(1388, 12, 204, 798)));
                f.layout.Add(ApexHudBounds(chronicleHud.transform.parent as RectTransform, "chronicle", new Rect(1388, 12, 204, 136))); }
            ApexHudRequire(captures.Capture(Path.Combine(directory, name)), "async capture rejected"); p.captures.Add(f);
        }
        ApexScreenBounds ApexHudBounds(RectTransform rect, string name, Rect expected) {
            ApexHudRequire(rect != null, "missing native " + name + " layout");
            // World corners 0 and 2 are the bottom-left and top-right; with a null camera they
            // convert directly to screen pixels.
            Vector3[] corners = new Vector3[4]; rect.GetWorldCorners(corners); Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]), max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            ApexScreenBounds b = new ApexScreenBounds { name = name, xMin = min.x, xMax = max.x, yMin = min.y, yMax = max.y, referenceWidth = rect.rect.width, referenceHeight = rect.rect.height };
            float sx = Screen.width / 1600f, sy = Screen.height / 900f;
            // Size must match in reference units within 0.1, and edges in scaled pixels within 1.
            // At 1280x720 the dock's xMin is expected at 1388 × 0.8 = 1110.4.
            ApexHudRequire(Mathf.Abs(b.referenceWidth - expected.width) < .1f && Mathf.Abs(b.referenceHeight - expected.height) < .1f && Mathf.Abs(b.xMin - expected.xMin * sx) < 1f && Mathf.Abs(b.xMax - expected.xMax * sx) < 1f && Mathf.Abs(b.yMin - expected.yMin * sy) < 1f && Mathf.Abs(b.yMax - expected.yMax * sy) < 1f, "native " + name + " screen/reference bounds mismatch");
            return b;
        }
        /// <summary>
        /// Picks the nearest living enemy by squared distance and moves toward it, or right when
        /// none is alive. It backs off when inside the two radii plus 30; with radii 20 and 15, an
        /// enemy 50 away is under 65, so the player retreats.
        /// </summary>
        static void ApexHudDrive(PortGame probe, bool cast) {
            Vector2 p = new Vector2(probe.State.player.x, probe.State.player.y); PortEnemy nearest = null; float best = float.PositiveInfinity;
            foreach (PortEnemy e in probe.State.enemies) if (e.health > 0f) { float d = (new Vector2(e.x, e.y) - p).sqrMagnitude; if (d < best) { best = d; nearest = e; } }
            Vector2 dir = nearest == null ? Vector2.right : (new Vector2(nearest.x, nearest.y) - p).normalized;
            if (nearest != null && Mathf.Sqrt(best) < nearest.radius + probe.State.player.radius + 30f) dir *= -1f;
            // Movement starts on the first call and is only steered afterwards.
            if (probe.KeyboardMoving) probe.UpdateKeyboardMove(dir); else probe.BeginKeyboardMove(dir);
            // Skills are used only when casting is allowed and a living target exists.
            if (!cast || nearest == null) return;
            foreach (PortDef skill in PortCatalog.Skills) {
                // Stops when an earlier skill has already ended combat.
                if (!probe.State.inCombat) break;
                // UseSkill is reached only for unlocked skills with no cooldown left, and heal is
                // skipped at full health; skills that fail are skipped.
                if (!probe.IsSkillUnlocked(skill.id) || probe.SkillCooldownRemaining(skill.id) > .001f || (skill.id == "healSkill" && probe.State.currentHealth >= probe.State.maxHealth) || !probe.UseSkill(skill.id)) continue;
                // These three skills are then aimed with a canvas click on the nearest enemy's
                // position.
                if (skill.id == "focusShot" || skill.id == "meteor" || skill.id == "deathMark") probe.CanvasClick(nearest.x, nearest.y);
            }
        }
        /// <summary>
        /// Every failure message gets the same prefix, so logs can be searched for failed runs.
        /// </summary>
        static void ApexHudRequire(bool condition, string message) { if (!condition) throw new InvalidOperationException("PORT_APEX_HUD_FAILED: " + message); }

        /// <summary>
        /// Music and effects are forced on in smoke mode and otherwise read from PlayerPrefs,
        /// defaulting to on. An AudioListener is added only if the scene has none. Game events are
        /// subscribed here and removed in DisposeAudio196, so this needs game assigned first.
        /// </summary>
        void InitializeAudio196()
        {
            musicOn196 = smokeMode || PlayerPrefs.GetInt(MusicKey196, 1) != 0;
            effectsOn196 = smokeMode || PlayerPrefs.GetInt(EffectsKey196, 1) != 0;
            if (FindFirstObjectByType<AudioListener>() == null) gameObject.AddComponent<AudioListener>();
            music196 = gameObject.AddComponent<AudioSource>(); music196.playOnAwake = false; music196.loop = true; music196.volume = .31f;
            // A missing clip loads as null, and ApplyAudio196 then keeps music stopped.
            music196.clip = Resources.Load<AudioClip>("Audio196/camp-loop");
            effects196 = gameObject.AddComponent<AudioSource>(); effects196.playOnAwake = false; effects196.volume = .53f;
            loot196 = Resources.Load<AudioClip>("Audio196/loot"); upgrade196 = Resources.Load<AudioClip>("Audio196/upgrade");
            step196 = Resources.Load<AudioClip>("Audio196/step"); spear196 = Resources.Load<AudioClip>("Audio196/spear");
            game.LootGathered196 += PlayLoot196; game.TravelOrdered196 += PlayTravel196;
            game.WeaponReleased193 += PlayThrow196;
            ApplyAudio196();
        }
        void DisposeAudio196()
        {
            // With no game there is nothing to unsubscribe from.
            if (game == null) return;
            game.LootGathered196 -= PlayLoot196; game.TravelOrdered196 -= PlayTravel196;
            game.WeaponReleased193 -= PlayThrow196;
        }
        /// <summary>
        /// Music plays only when enabled and a clip is loaded; turning effects off both mutes and
        /// stops the effects source.
        /// </summary>
        void ApplyAudio196()
        {
            if (musicOn196 && music196.clip != null) { if (!music196.isPlaying) music196.Play(); }
            else music196.Stop();
            effects196.mute = !effectsOn196;
            if (!effectsOn196) effects196.Stop();
        }
        /// <summary>
        /// Returns false when effects are off, the source is missing or the clip is null; callers
        /// count only successful plays.
        /// </summary>
        bool PlayAudio196(AudioClip clip, float volume)
        {
            if (!effectsOn196 || effects196 == null || clip == null) return false;
            effects196.PlayOneShot(clip, volume); return true;
        }
        void PlayLoot196() { if (PlayAudio196(loot196, .65f)) lootSounds196++; }
        void PlayTravel196() { if (PlayAudio196(step196, .56f)) movementSounds196++; }
        void PlayUpgrade196() { if (PlayAudio196(upgrade196, .82f)) upgradeSounds196++; }
        void PlayThrow196(PortOrbital weapon, PortProjectile shot)
        {
            // Only sword shots make a sound, throttled by unscaled time. A play at 10.00 s blocks
            // until 10.24 s, and the window is set only after a sound actually played.
            if (shot.weaponId != "sword" || Time.unscaledTime < nextThrowSound196 || !PlayAudio196(spear196, .43f)) return;
            nextThrowSound196 = Time.unscaledTime + .24f; throwSounds196++;
        }
        void AddAudioSettings196(RectTransform panel, float x, float y, float width)
        {
            // The label is chosen when the button is built. The click flips the flag, stores it in
            // PlayerPrefs as 1 or 0, applies audio and calls RefreshModal.
            void AddToggle(bool music, float left) { Button b = AddSettingButton(panel, music ? (musicOn196 ? "Musik: An" : "Musik: Aus") : (effectsOn196 ? "Soundeffekte: An" : "Soundeffekte: Aus"), left, y, width, 40f, () => { if (music) { musicOn196 = !musicOn196; PlayerPrefs.SetInt(MusicKey196, musicOn196 ? 1 : 0); } else { effectsOn196 = !effectsOn196; PlayerPrefs.SetInt(EffectsKey196, effectsOn196 ? 1 : 0); } ApplyAudio196(); RefreshModal(); }); Menu(b.gameObject); }
            AddToggle(true, x);
            // The effects toggle sits one width plus 12 to the right; with x 100 and width 200 it
            // starts at 312.
            AddToggle(false, x + width + 12f);
        }
        /// <summary>
        /// Requires the game and this component to be disabled with no combat or auto-combat
        /// running, so no native update changes the frame being captured. The capture error text is
        /// added to the failure message, and the file name is recorded.
        /// </summary>
        System.Collections.IEnumerator Bestiary96Capture(string output,string file,Bestiary96Proof p,PortQaFrameCapture captures) {
            Bestiary96Require(!((Behaviour)game).enabled && !((Behaviour)this).enabled && !game.State.inCombat && !game.State.autoCombat.active,"no native Update/combat during capture");
            Canvas.ForceUpdateCanvases(); yield return new WaitForEndOfFrame();
            Bestiary96Require(captures.Capture(Path.Combine(output,file)),"native async capture "+captures.Error); p.files.Add(file);
        }
    }
}
