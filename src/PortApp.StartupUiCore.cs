// PortApp members of the UI core and the start-up path: the isolation hooks of Start(), the probe
// entry points SmokeRun names, and helpers of the UI core.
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
        /// <summary>
        /// Only runs when -portCamp194Only is on the command line. It throws through NeedCamp194
        /// unless all of these hold: the process is a standalone player, the company and product
        /// names match the ones set for this edition, -portSmoke is followed by a value, and
        /// exactly one argument starts with "-port" and ends with "Only".
        /// </summary>
        private void InitializeCamp194Isolation()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portCamp194Only")) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            // The smoke + 1 < args.Length test also guards the args[smoke + 1] read below.
            // Example: "-portCamp194Only -portSmoke X" counts one "-port…Only" switch and passes.
            // Adding "-portBuildChoice160Only" makes the count two, and the run throws.
            NeedCamp194(!Application.isEditor && Application.companyName == "BrisatoValePlaytest" && Application.productName == "Brisato Vale - Aufbruch 194" && smoke >= 0 && smoke + 1 < args.Length && args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) == 1, "one isolated standalone edition");
            var output = Path.GetFullPath(args[smoke + 1]);
            // The Logs root lies four directories above Application.dataPath. The trailing
            // separator keeps a sibling such as ".../Logs2/run" from passing the prefix test
            // against ".../Logs/".
            var logRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The output must sit under the Logs root, compared without regard to case, and must
            // either not exist yet or be empty. This way a run never writes into a folder that
            // already holds results.
            NeedCamp194(output.StartsWith(logRoot, StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(output) || !Directory.EnumerateFileSystemEntries(output).Any()), "new owned output");
            // CreateDirectory does nothing when the empty folder already exists.
            Directory.CreateDirectory(output);
            campOutput194 = output;
            // The "N" GUID format is 32 hex digits with no hyphens, so every run names its own
            // profile file. The folder was just checked to be empty, so that file cannot exist
            // yet.
            campProfile194 = Path.Combine(output, $"camp194-{Guid.NewGuid():N}.profile.json");
            // From here on, the game's saves go to this profile inside the run's output folder.
            game.SavePathOverride = campProfile194;
        }

        /// <summary>
        /// Each of these four hooks hands IsolateStartup its own flag, its own require method for
        /// failures and its own file prefix. The out arguments write the output and profile fields
        /// directly.
        /// </summary>
        private void InitializeNativeTextRender161Isolation() => IsolateStartup("-portNativeTextRender161Only", RequireNativeTextRender161, "text161", out textRenderOutput161, out textRenderProfile161);
        private void InitializeBuildChoice160Isolation() => IsolateStartup("-portBuildChoice160Only", Build160Require, "build160", out buildOutput160, out buildStartupProfile160);
        private void InitializeBuildChoice140Isolation() => IsolateStartup("-portBuildChoice140Only", Build140Require, "build140", out buildOutput140, out buildStartupProfile140);
        private void InitializeMouseJourneyIsolation137() => IsolateStartup("-portMouseJourney137Only", Mouse137Require, "mouse137", out mouseOutput137, out mouseStartupProfile137);

        /// <summary>
        /// The isolation the startup hooks above share: with their flag, exactly one -port…Only switch and
        /// an output after -portSmoke, new or empty under the workspace Logs; the game saves to a fresh
        /// "&lt;prefix&gt;-startup-…" profile there. Without the flag, output and profile stay null.
        /// </summary>
        private void IsolateStartup(string flag, Action<bool, string> require, string prefix, out string output, out string profile)
        {
            // Both outs are assigned first so that the early return below leaves them null.
            output = profile = null;
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains(flag)) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            // Same gate as the Camp194 hook without the company and product name check. The smoke
            // + 1 bound also protects the read of the output argument.
            require(!Application.isEditor && smoke >= 0 && smoke + 1 < args.Length && args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) == 1, "one explicit native scope/output");
            var path = Path.GetFullPath(args[smoke + 1]);
            var logRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The Logs-root test, with its trailing separator, and the new-or-empty test work
            // exactly as in the Camp194 hook.
            require(path.StartsWith(logRoot, StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any()), "new empty workspace Logs output");
            Directory.CreateDirectory(path); output = path;
            // Example name: "build160-startup-" followed by 32 hex digits and ".profile.json".
            profile = Path.Combine(path, prefix + "-startup-" + Guid.NewGuid().ToString("N") + ".profile.json");
            game.SavePathOverride = profile;
        }

        /// <summary>
        /// Each require method throws InvalidOperationException with its own prefix when the
        /// condition is false and does nothing otherwise. The prefix tells a log reader which probe
        /// failed.
        /// </summary>
        internal static void NeedCamp194(bool yes, string reason) { if (!yes) throw new InvalidOperationException("Camp194: " + reason); }
        internal static void Build160Require(bool yes, string reason) { if (!yes) throw new InvalidOperationException("PORT_BUILD_CHOICE160_FAILED: " + reason); }
        internal static void Mouse137Require(bool yes, string reason) { if (!yes) throw new InvalidOperationException("PORT_MOUSE_JOURNEY137_FAILED: " + reason); }

        /// <summary>
        /// The yielded enumerator runs to its end before this probe ends, whether a Unity coroutine
        /// or a stack loop like the ones below drives it.
        /// </summary>
        private IEnumerator RunMouseJourney137Probe(string directory)
        {
            yield return MouseJourney137(directory);
        }

        private IEnumerator RunJourney191Probe()
        {
            yield return RunJourney191Proof();
        }

        private IEnumerator RunResultReplay165Probe()
        {
            RequireResultReplay165(false, "the result replay 165 run is not in this build (OpenReplayManual165 and its body Replay165Body, PortApp.ResultReplay165.cs)");
            yield break;
        }

        private IEnumerator RunBestiary96Probe(string directory)
        {
            yield return RunBestiary96Proof(directory);
        }

        /// <summary>
        /// Runs the passive Welcome contract of the shutdown closure <see cref="Shutdown125Session"/> (its steps
        /// RunWelcomeContract, its notice, combat and log counters) on the live isolated game. Input stays parked
        /// until the process closes; Core and App updates stay on. The proof is written before the
        /// final check.
        /// </summary>
        private IEnumerator RunShutdown125Scenarios()
        {
            // The session object holds the step enumerators, the event handlers and the proof. It
            // gets the live game state and the journey, journal, excavation and trail objects that
            // its steps use.
            var run = new Shutdown125Session { app = this, state = game.State, legacy = legacyJourney, journal = fieldJournal, dig = excavation, trail = fieldTrail };
            // The proof records the starting state as JSON, the first frame and the graphics API,
            // so the written result can be read against the start. settingsPath stays null when
            // displayStore119 is null.
            run.p = new Shutdown125Proof
            {
                pid = System.Diagnostics.Process.GetCurrentProcess().Id, width = Screen.width, height = Screen.height,
                output = shutdownOutput125, profile = shutdownProfile125, settingsPath = displayStore119?.Path,
                initialStateJson = JsonUtility.ToJson(game.State), firstFrame = Time.frameCount,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString()
            };
            // The input module, the navigation events, the raycaster and the desktop input are
            // each switched off only when present, which parks player input for the passive run.
            run.es = EventSystem.current;
            run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null;
            run.ray = canvas.GetComponent<GraphicRaycaster>();
            isolatedPolicyInput = true;
            if (desktopInput != null) desktopInput.enabled = false;
            if (run.module != null) run.module.enabled = false;
            if (run.es != null) run.es.sendNavigationEvents = false;
            if (run.ray != null) run.ray.enabled = false;
            // realtimeSinceStartup ignores timeScale, so wallSeconds measures real elapsed time
            // even if the game is paused.
            float began = Time.realtimeSinceStartup;
            // The handlers are kept in locals so that exactly these delegates are removed again
            // once the steps end.
            Action<string> onNotice = run.OnNotice;
            Action<string> onCombat = run.OnCombat;
            Application.LogCallback onLog = run.OnLog;
            game.Notice += onNotice;
            game.CombatEvent += onCombat;
            Application.logMessageReceived += onLog;
            // The steps are driven by hand on a stack because C# does not allow yield return
            // inside a try with a catch. Pushing nested enumerators lets one try/catch cover an
            // exception thrown at any depth.
            var stack = new Stack<IEnumerator>();
            stack.Push(run.RunWelcomeContract());
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    // A finished enumerator is popped and disposed, which runs its pending finally
                    // blocks, and the loop goes back to resume its parent.
                    if (!stack.Peek().MoveNext())
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                        continue;
                    }
                    current = stack.Peek().Current;
                }
                catch (Exception ex)
                {
                    // Any exception from a step marks the proof incomplete and stops all steps.
                    // The cleanup after the loop still runs, so the handlers are detached and the
                    // proof is written.
                    run.p.completed = false;
                    run.p.error = ex.ToString();
                    break;
                }
                // A nested IEnumerator is pushed instead of handed to Unity, so it runs inside the
                // try/catch above. Other values, such as null or a wait object, go to Unity's
                // scheduler. Example: a step yields a wait enumerator, which gets pushed; that
                // enumerator yields null, and this coroutine yields null and resumes on the next
                // frame.
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }
            // A capture exists only if a step created one. Flush is awaited before the requested
            // and written counts are read, so pending frame writes are counted.
            if (run.capture != null)
            {
                yield return run.capture.Flush();
                run.p.captureRequested = run.capture.Requested;
                run.p.captureWritten = run.capture.Written;
                run.capture.Dispose();
                run.capture = null;
            }
            game.Notice -= onNotice;
            game.CombatEvent -= onCombat;
            Application.logMessageReceived -= onLog;
            run.p.wallSeconds = Time.realtimeSinceStartup - began;
            // The proof file is written before the check, so a failed run still leaves its JSON
            // behind.
            File.WriteAllText(Path.Combine(run.p.output, "shutdown125-proof.json"), JsonUtility.ToJson(run.p, true));
            // Passes only with an empty error text and completed set by the steps. Otherwise it
            // throws through RequireShutdown125 with the error appended.
            RequireShutdown125(run.p.error.Length == 0 && run.p.completed, "passive proof complete " + run.p.error);
            Debug.Log("PORT_SHUTDOWN125_READY: passive Welcome and capture complete; native exit still untested");
        }

        /// <summary>
        /// Same frame as RunJourney191Proof, with the loot closure <see cref="Loot192Session"/> as its steps and
        /// handlers: the steps run on an explicit stack with input live, since a pickup click needs
        /// it (CanPointerCollect192); input is parked at the end, the captures are flushed and the
        /// proof is written before the READY line.
        /// </summary>
        private IEnumerator RunLoot192Probe()
        {
            var run = new Loot192Session();
            run.app = this;
            string[] args = Environment.GetCommandLineArgs();
            // The -logFile value is recorded as a full path only when the flag is followed by a
            // value; otherwise an empty string is stored.
            int logIndex = Array.IndexOf(args, "-logFile");
            // The running executable's path and the hash ProgressionSha256 computes for it go into
            // the proof, tying the result to the exact binary.
            string exe = Path.GetFullPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            run.p = new Loot192Proof
            {
                pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                width = Screen.width,
                height = Screen.height,
                output = lootOutput192,
                profile = lootProfile192,
                exe = exe,
                exeSha = ProgressionSha256(exe),
                logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : ""
            };
            run.es = EventSystem.current;
            // The capture writes into the run output, with one slot per entry of the proof's
            // frames array.
            run.capture = new PortQaFrameCapture(run.p.output, run.p.frames.Length, 15f);
            Action<string> onNotice = run.OnNotice;
            Action<PortEnemy, bool> onCreature = run.OnCreature;
            Application.LogCallback onLog = run.OnLog;
            game.Notice += onNotice;
            game.CreatureEvent += onCreature;
            Application.logMessageReceived += onLog;
            // Same hand-driven stack as in RunShutdown125Scenarios, so exceptions from nested
            // steps are caught here. Unlike there, input stays live while the steps run.
            var stack = new Stack<IEnumerator>();
            stack.Push(run.RunSteps());
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    if (!stack.Peek().MoveNext())
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                        continue;
                    }
                    current = stack.Peek().Current;
                }
                catch (Exception ex)
                {
                    // Only the error text is stored here; completed is computed after the loop and
                    // fails whenever the error text is not empty.
                    run.p.error = ex.ToString();
                    break;
                }
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }
            // Any combat the steps left open is ended before the captures are flushed and the game
            // is switched off.
            if (game.State.inCombat) game.ExitCombat();
            yield return run.capture.Flush();
            run.p.captures = run.capture.Requested;
            run.p.written = run.capture.Written;
            // drained holds only when the capture has finished and every requested frame was
            // written.
            run.p.drained = run.capture.Finished && run.capture.Requested == run.capture.Written;
            // Example: with six frames in the proof and five written, completed is false even with
            // no error, no save failures and no exceptions.
            run.p.completed = run.p.error.Length == 0 && run.capture.Succeeded && run.p.written == run.p.frames.Length && run.p.saveFailures == 0 && run.p.exceptions == 0;
            run.capture.Dispose();
            game.Notice -= onNotice;
            game.CreatureEvent -= onCreature;
            Application.logMessageReceived -= onLog;
            // Input is parked only after the loot steps, because they need live pointer input.
            // This component and the game are disabled too, so neither updates any further.
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null) raycaster.enabled = false;
            StandaloneInputModule module = run.es.GetComponent<StandaloneInputModule>();
            if (module != null) module.enabled = false;
            isolatedPolicyInput = true;
            desktopInput.enabled = false;
            run.es.sendNavigationEvents = false;
            enabled = false;
            game.enabled = false;
            // inputParked reads back the switched-off states, so the proof shows what actually
            // took effect.
            run.p.inputParked = !desktopInput.enabled && !run.es.sendNavigationEvents && !enabled && !game.enabled;
            File.WriteAllText(Path.Combine(run.p.output, "loot192-proof.json"), JsonUtility.ToJson(run.p, true));
            // The READY line carries the completed value and the error text, so it is logged on
            // failure as well.
            Debug.Log("PORT_LOOT192_READY: " + run.p.completed + " " + run.p.error);
        }

        private static void Brachiosaurus76Require(bool okay, string reason)
        {
            if (!okay) throw new InvalidOperationException("PORT_BRACHIOSAURUS76_FAILED: " + reason);
        }

        /// <summary>
        /// Adds two elite enemies with zero speed and one million health near the bottom-right
        /// corner of the original canvas. They sit 22 units apart: i = 0 at x = W − 20 and i = 1 at
        /// x = W − 42, both at y = H − 20, with a radius of 1.
        /// </summary>
        private static void Brachiosaurus76SpawnGuard(PortState state, PortGame fixture)
        {
            for (int i = 0; i < 2; i++)
            {
                state.enemies.Add(new PortEnemy {
                    id = "qa-brachiosaurus76-guard-" + i, type = "elite", isElite = true,
                    health = 1000000f, maxHealth = 1000000f,
                    x = fixture.OriginalCanvasWidth - 20f - i * 22, y = fixture.OriginalCanvasHeight - 20f,
                    targetX = fixture.OriginalCanvasWidth - 20f - i * 22, targetY = fixture.OriginalCanvasHeight - 20f,
                    speed = 0f, radius = 1f });
            }
        }

        /// <summary>
        /// Ticks the fixture by reflection with one real frame delta capped at 0.1 s; a 0.25 s
        /// hitch ticks 0.1. The trace collects the tick count, the dt sum, the minimum and maximum
        /// dt, and combatTimer before the first tick and after the last. Brachiosaurus76TracePassed
        /// uses these to check that the timer advanced by the dt sum.
        /// </summary>
        private static void Brachiosaurus76Tick(PortGame fixture, MethodInfo tick, Brachiosaurus76Trace trace)
        {
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // The delta must be positive and finite, or the run throws through
            // Brachiosaurus76Require.
            Brachiosaurus76Require(dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt), "real bounded Core delta");
            if (trace != null && trace.coreTicks == 0) trace.combatTimerStart = fixture.State.combatTimer;
            tick.Invoke(fixture, new object[] { dt });
            if (trace != null) { trace.coreTicks++; trace.coreDtSum += dt; trace.coreMinDt = Mathf.Min(trace.coreMinDt, dt); trace.coreMaxDt = Mathf.Max(trace.coreMaxDt, dt); trace.combatTimerEnd = fixture.State.combatTimer; }
        }

        /// <summary>
        /// Follows one sprite row of the brachiosaurus frame by frame. trace.row is the row under
        /// test, and trace.next is the next expected column, from 0 to 3, with 4 meaning all four
        /// were seen. A picture that cannot be bound, or that binds ambiguously, marks the trace
        /// ambiguous.
        /// </summary>
        private void Brachiosaurus76Observe(Brachiosaurus76Trace trace, Vector2 position, float radius, float phase, PortQaFrameCapture captures, string directory)
        {
            Wave29BoundPicture picture; bool ambiguous;
            if (!Wave29BindRole("creature-brachiosaurus", position, radius, out picture, out ambiguous) || ambiguous) { trace.ambiguous = true; return; }
            trace.maxFootError = Mathf.Max(trace.maxFootError, picture.footError);
            int column = picture.column;
            float now = Time.unscaledTime;
            // The gap in milliseconds since the previous observation; it is 0 on the first
            // observation.
            float gap = trace.previousAt > 0f ? (now - trace.previousAt) * 1000f : 0f;
            trace.previousAt = now;
            // On row 1 the column must follow a 10 Hz clock over four columns. Example: now = 2.35
            // and phase = 0.1 give floor(24.5) = 24, and 24 % 4 = 0, so column 0 is expected.
            if (trace.row == 1 && picture.row == 1 && column != Mathf.FloorToInt((now + phase) * 10f) % 4) trace.clockMatches = false;
            // A different row in the middle of a sequence, with next from 1 to 3, interrupts it.
            // After a full row-2 sequence, a change to row 0 or 1 counts as the return. In both
            // cases the frame adds no column.
            if (picture.row != trace.row)
            {
                if (trace.next > 0 && trace.next < 4) trace.interrupted = true;
                if (trace.row == 2 && trace.next == 4 && (picture.row == 0 || picture.row == 1)) trace.returned = true;
                return;
            }
            // Inside a sequence, a gap over 80 ms between frames interrupts it; the largest gap is
            // kept for the pass check.
            if (trace.next > 0 && trace.next < 4) { trace.maxInnerGapMs = Mathf.Max(trace.maxInnerGapMs, gap); if (gap > 80f) { trace.interrupted = true; return; } }
            // A frame adds nothing once the trace is interrupted or complete. It also adds nothing
            // when it repeats the last accepted column, or when it is waiting for a start and
            // shows anything but column 0.
            if (trace.interrupted || trace.next == 4 || column == trace.next - 1 || (trace.next == 0 && column != 0)) return;
            // Column 0 starts a sequence. Any other column must be exactly the expected one.
            // Example: after columns 0 and 1, seeing column 3 while 2 is expected interrupts the
            // trace.
            if (column == 0 && trace.next == 0) trace.starts++;
            else if (column != trace.next) { trace.interrupted = true; return; }
            trace.columns.Add(column); trace.next++;
            // Only on row 2 and only in the first attempt, columns 0 and 3 are captured, e.g.
            // "brachiosaurus76-<role>-attack-attempt1-0.png". The file name and the success of
            // each capture are kept.
            if (captures != null && trace.row == 2 && trace.starts == 1 && (column == 0 || column == 3))
            {
                string file = "brachiosaurus76-" + trace.role + "-attack-attempt1-" + column + ".png";
                bool ok = captures.Capture(Path.Combine(directory, file));
                if (column == 0) { trace.zeroFile = file; trace.zeroCaptured = ok; }
                else { trace.threeFile = file; trace.threeCaptured = ok; }
            }
        }

        /// <summary>
        /// Passes only for one start with columns 0, 1, 2, 3 in order, at least one Core tick with
        /// positive dt no larger than 0.1, a timer advance matching the dt sum within 0.01, and no
        /// inner gap over 80 ms. The foot error may reach 8 on row 1 and 15 otherwise. Row 1 also
        /// needs Core movement and row 2 needs the return.
        /// </summary>
        private static bool Brachiosaurus76TracePassed(Brachiosaurus76Trace trace)
        {
            bool ok = trace.next == 4 && trace.columns.SequenceEqual(new[] { 0, 1, 2, 3 }) && trace.starts == 1
                && trace.coreTicks > 0 && trace.coreMinDt > 0f && trace.coreMaxDt <= 0.1f
                && Mathf.Abs(trace.combatTimerEnd - trace.combatTimerStart - trace.coreDtSum) < 0.01f
                && trace.maxInnerGapMs <= 80f && trace.maxFootError <= (trace.row == 1 ? 8f : 15f)
                && !trace.ambiguous && !trace.interrupted && trace.clockMatches
                && (trace.row != 1 || trace.coreMoved) && (trace.row != 2 || trace.returned);
            // Actions whose name contains "evidence" also need both the column-0 and the column-3
            // captures to have succeeded.
            if (trace.action.Contains("evidence")) ok = ok && trace.zeroCaptured && trace.threeCaptured;
            return ok;
        }

        private string MixedSkillLabel(string id)
        {
            return combatSkillButtons[id].transform.Find("Label").GetComponent<Text>().text;
        }

        /// <summary>
        /// True only while a cooldown runs, the button is not interactable and its label shows the
        /// remaining seconds rounded up. Example: 2.3 s remaining needs the label "3 s".
        /// </summary>
        private bool MixedCooldownShown(string id)
        {
            float remaining = game.SkillCooldownRemaining(id);
            var button = combatSkillButtons[id];
            return remaining > 0f && !button.interactable && MixedSkillLabel(id) == Mathf.CeilToInt(remaining) + " s";
        }

        /// <summary>
        /// Adds a snapshot to the proof: route, label, active skill, frame, accepted casts, VFX cue
        /// count and remaining cooldown, so that later entries can be compared against earlier
        /// ones.
        /// </summary>
        private void MixedStatus(MixedFeedbackProof proof, string route, string id)
        {
            proof.skillStatuses.Add(new MixedSkillStatus
            {
                route = route, id = id, label = MixedSkillLabel(id), activeSkill = game.State.activeSkill ?? "",
                frame = Time.frameCount, acceptedCasts = proof.acceptedCasts, cues = combatView.SkillVfxCastCount,
                cooldown = game.SkillCooldownRemaining(id)
            });
        }

        /// <summary>
        /// Raycasts one pointer position through the isolated EventSystem and returns the first hit.
        /// The parked EventSystem and raycaster are enabled only for the raycast itself.
        /// </summary>
        private static GameObject MixedFirstHit(EventSystem es, GraphicRaycaster raycaster, PointerEventData pointer)
        {
            // The previous enabled states are saved and put back in finally, even if the raycast
            // throws, so parked input stays parked.
            bool oldEvent = es.enabled, oldRay = raycaster.enabled;
            try
            {
                es.enabled = true; raycaster.enabled = true;
                // Canvases are updated first so the raycast sees current layout positions.
                Canvas.ForceUpdateCanvases();
                var hits = new List<RaycastResult>();
                es.RaycastAll(pointer, hits);
                // RaycastAll sorts its results front to back, so index 0 is the topmost graphic
                // under the pointer.
                return hits.Count > 0 ? hits[0].gameObject : null;
            }
            finally { es.enabled = oldEvent; raycaster.enabled = oldRay; }
        }

        /// <summary>
        /// With a null camera, the world point's x and y are used as its screen position, which
        /// matches an overlay canvas.
        /// </summary>
        private static Vector2 MixedScreenCenter(RectTransform rect) => RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));

        /// <summary>
        /// Sends a real click at the button's centre through the raycast path. It requires that the
        /// click handler found above the first hit is the skill button itself, so a covering
        /// graphic fails the run.
        /// </summary>
        private void MixedUiSkill(EventSystem es, GraphicRaycaster raycaster, string id)
        {
            var button = combatSkillButtons[id];
            MixedRequire(button != null && button.interactable && button.gameObject.activeInHierarchy, "interactable UI skill " + id);
            var pointer = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = MixedScreenCenter((RectTransform)button.transform) };
            var first = MixedFirstHit(es, raycaster, pointer);
            var handled = first != null ? ExecuteEvents.ExecuteHierarchy(first, pointer, ExecuteEvents.pointerClickHandler) : null;
            MixedRequire(handled == button.gameObject, "first raycast handler is skill " + id);
        }

        private void MixedPointerTarget(EventSystem es, GraphicRaycaster raycaster, Vector2 target)
        {
            var view = (RectTransform)combatView.transform;
            // Game coordinates, with y growing downward over OriginalCanvasWidth ×
            // OriginalCanvasHeight, are scaled to the view's rect as an offset from its pivot,
            // with y negated. Example: an original width of 1280, a view 640 wide and target.x =
            // 640 give a local x of 320.
            var screen = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(target.x / game.OriginalCanvasWidth * view.rect.width, -target.y / game.OriginalCanvasHeight * view.rect.height)));
            var pointer = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = screen };
            var first = MixedFirstHit(es, raycaster, pointer);
            var handled = first != null ? ExecuteEvents.ExecuteHierarchy(first, pointer, ExecuteEvents.pointerClickHandler) : null;
            MixedRequire(handled == combatView.gameObject, "first raycast handler is the combat view");
        }

        private static MixedHudBounds MixedBounds(string phase, string name, RectTransform rect, float arenaRight)
        {
            var corners = new Vector3[4]; rect.GetWorldCorners(corners);
            Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]), max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            // GetWorldCorners returns bottom-left at index 0 and top-right at index 2.
            // outsideArena allows half a pixel: a left edge at arenaRight − 0.4 still counts as
            // outside.
            return new MixedHudBounds { phase = phase, name = name, arenaRight = arenaRight, xMin = min.x, xMax = max.x, yMin = min.y, yMax = max.y, outsideArena = min.x >= arenaRight - .5f };
        }

        /// <summary>
        /// Records the skill dock beside the arena: whether every skill button and the Apex button lie
        /// right of the combat view, and whether the first raycast at each centre reaches its own
        /// button. The disabled Apex button is only raycast, never clicked. The final call keeps the
        /// earlier results.
        /// </summary>
        private void MixedValidateDock(MixedFeedbackProof proof, string phase, EventSystem es, GraphicRaycaster raycaster, bool final)
        {
            Canvas.ForceUpdateCanvases();
            var view = (RectTransform)combatView.transform;
            var viewCorners = new Vector3[4]; view.GetWorldCorners(viewCorners);
            float arenaRight = RectTransformUtility.WorldToScreenPoint(null, viewCorners[2]).x;
            // reachable starts false when there are no skill buttons, so an empty dock never
            // counts as reachable.
            bool right = true, reachable = combatSkillButtons.Count > 0; float minimumFont = float.MaxValue;
            foreach (var entry in combatSkillButtons)
            {
                var rect = (RectTransform)entry.Value.transform;
                var bounds = MixedBounds(phase, entry.Value.name, rect, arenaRight); proof.hudBounds.Add(bounds); right &= bounds.outsideArena;
                var pointer = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = MixedScreenCenter(rect) };
                var first = MixedFirstHit(es, raycaster, pointer);
                reachable &= first != null && ExecuteEvents.GetEventHandler<IPointerClickHandler>(first) == entry.Value.gameObject;
                // Every Text under the button, inactive ones included, counts toward the smallest
                // font size in screen pixels, which is fontSize × scaleFactor.
                foreach (var text in entry.Value.GetComponentsInChildren<Text>(true)) minimumFont = Mathf.Min(minimumFont, text.fontSize * canvas.scaleFactor);
            }
            // apex starts true only when the Apex button exists and is not interactable. A missing
            // Apex button records false.
            bool apex = apexButton != null && !apexButton.interactable;
            if (apexButton != null)
            {
                var rect = (RectTransform)apexButton.transform;
                var bounds = MixedBounds(phase, apexButton.name, rect, arenaRight); proof.hudBounds.Add(bounds); right &= bounds.outsideArena;
                var pointer = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = MixedScreenCenter(rect) };
                var first = MixedFirstHit(es, raycaster, pointer);
                apex &= first != null && ExecuteEvents.GetEventHandler<IPointerClickHandler>(first) == apexButton.gameObject;
            }
            // A final pass can only clear flags or lower the minimum font. Example: true from an
            // earlier phase and false now records false. A non-final pass overwrites the values.
            if (final) { proof.hudRightOfArena &= right; proof.allSkillsReachable &= reachable; proof.apexDisabledRaycastReachable &= apex; proof.minimumLayoutFontPixels = Mathf.Min(proof.minimumLayoutFontPixels, minimumFont); }
            else { proof.hudRightOfArena = right; proof.allSkillsReachable = reachable; proof.apexDisabledRaycastReachable = apex; proof.minimumLayoutFontPixels = minimumFont; }
            proof.layoutSkillCount = combatSkillButtons.Count;
        }

        /// <summary>
        /// Records one frozen armor fixture: the Ankylosaur positions and every rendered armor badge
        /// with its screen rect, font size and rotation inside the combat viewport.
        /// </summary>
        private void MixedArmorEvidence(MixedFeedbackProof proof, string file, float frozenCore)
        {
            Canvas.ForceUpdateCanvases();
            var state = game.State;
            // coreFrozen needs combatTimer to equal the given frozen value exactly, so any Core
            // tick since the freeze shows up.
            var stage = new MixedArmorStage { file = file, frame = Time.frameCount, coreTime = state.combatTimer, coreFrozen = state.combatTimer == frozenCore, minimumFontPixels = float.MaxValue };
            foreach (var enemy in state.enemies) if (enemy.variant == "ankylosaur") stage.positions.Add(new Vector2(enemy.x, enemy.y));
            var view = (RectTransform)combatView.transform;
            var viewCorners = new Vector3[4]; view.GetWorldCorners(viewCorners);
            Vector2 viewMin = RectTransformUtility.WorldToScreenPoint(null, viewCorners[0]), viewMax = RectTransformUtility.WorldToScreenPoint(null, viewCorners[2]);
            // Only active children are searched, and each label must also be enabled and start
            // with "PANZER " to count as an armor badge.
            foreach (var label in combatView.GetComponentsInChildren<Text>(false))
            {
                if (!label.isActiveAndEnabled || label.text == null || !label.text.StartsWith("PANZER ", StringComparison.Ordinal)) continue;
                var corners = new Vector3[4]; label.rectTransform.GetWorldCorners(corners);
                Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]), max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
                var badge = new MixedArmorBounds
                {
                    xMin = min.x, xMax = max.x, yMin = min.y, yMax = max.y,
                    viewportXMin = viewMin.x, viewportXMax = viewMax.x, viewportYMin = viewMin.y, viewportYMax = viewMax.y,
                    fontPixels = label.fontSize * canvas.scaleFactor,
                    insideViewport = min.x >= viewMin.x - .5f && max.x <= viewMax.x + .5f && min.y >= viewMin.y - .5f && max.y <= viewMax.y + .5f,
                    rotationIdentity = label.rectTransform.localRotation == Quaternion.identity
                };
                stage.badges.Add(badge); stage.minimumFontPixels = Mathf.Min(stage.minimumFontPixels, badge.fontPixels);
            }
            stage.count = stage.badges.Count;
            proof.armorFixtures.Add(stage);
        }

        /// <summary>
        /// Null until AddMovementPath137 builds the card; RefreshMovementPath137 does nothing
        /// before that.
        /// </summary>
        private Text movementPathExplanation137;
        /// <summary>
        /// The name of the setting button that held the keyboard selection when clicked. Menu
        /// consumes it once and clears it.
        /// </summary>
        private string settingFocus196;

        private string DefeatProgress197()
        {
            // Only the prefix is translated. Example: "Hunt defeats: 3 / 5".
            return PortLocalization142.Translate("Hunt defeats: ") + game.State.journeyHuntDefeats + " / " + game.NextSpearDefeats197;
        }

        /// <summary>
        /// A Journey weapon's strike at its current rank and, below its cap, at the next rank. Other
        /// nodes and free exploration have no strike preview and get an empty string.
        /// </summary>
        private string StrikePreview197(PortDef definition)
        {
            if (definition == null || definition.category != "weapon" || !game.UsesGroundLoot) return "";
            int level = game.Level(definition.id), maximum = game.TreeMaximum197(definition);
            float now = game.WeaponStrike201(definition, level);
            // At or above the cap only the current strike is shown; below it, ValueChangeText gets
            // the current and the next-rank strike.
            return level >= maximum
                ? PortLocalization142.Translate("Strike damage: ") + PortWidgets.Number(now)
                : ValueChangeText("Strike damage: ", now, game.WeaponStrike201(definition, level + 1));
        }

        private string WeaponDescription201(PortDef definition) => PortLocalization142.Translate(definition?.desc ?? "");

        /// <summary>
        /// Returns null for a null id or an id without a registered tile.
        /// </summary>
        private Button NodeTile(string id) => id != null && nodeButtons.TryGetValue(id, out var tile) ? tile : null;

        /// <summary>
        /// The outline is centred in the parent: x = parent width / 2 − width / 2. Example: a
        /// parent 204 wide and a width of 180 give x = 12. It takes no raycasts, so clicks reach
        /// what lies below it.
        /// </summary>
        private void AddCampPulse194(Transform parent, float width, float height, Color color)
        {
            var rect = (RectTransform)parent;
            var outline = PortWidgets.Shape(parent, "Camp pulse194", rect.rect.width * .5f - width * .5f, rect.rect.height * .5f - height * .5f, width, height, Color.clear, Color.clear, Mathf.Min(width, height) * .5f, color, 3f);
            outline.raycastTarget = false;
            outline.gameObject.AddComponent<PortCampHighlight194>().Play(outline, color);
        }

        private void HideModal200(string id)
        {
            // Only the modal with this id is closed; the opening modal ends through
            // FinishOpening201 instead of CloseModal.
            if (modalId != id) return;
            if (id == OpeningModal200) FinishOpening201(); else CloseModal();
        }

        /// <summary>
        /// A Journey tree node drawn as a camp boulder: the stone is the button's graphic, carries the
        /// caption, the rank status and the "Level" label that Refresh updates.
        /// </summary>
        private void DrawCampStone197(RectTransform parent, PortTreeNode[] nodes, PortTreeNode n, PortDef def)
        {
            string id = n.id;
            // The host is 204 × 64 and offset by (−62, +8) from the node's tree position.
            var host = PortWidgets.Rect(parent, "Tree item " + id, n.x - 62, n.y + 8, 204, 64);
            var stone = PortWidgets.Rect(host, "Node " + id, 0, 0, 204, 64).gameObject.AddComponent<PortTreeStone197>();
            var loot = PortLootTree192.Find(id);
            // A node with a loot entry takes its material colour; any other node stays teal.
            stone.Tint = loot != null ? LootColor192(loot.Material) : PortWidgets.TealLight;
            stone.raycastTarget = true;
            // Caption, status and level texts take no raycasts, so every click on the stone
            // reaches its button.
            stone.Caption = PortWidgets.Text(stone.transform, "Caption", TreeCaption(CampUpgradeName192(def)), 16, 5, 172, 28, 15, null, TextAnchor.MiddleLeft, true);
            stone.Caption.raycastTarget = false;
            stone.Status = PortWidgets.Text(stone.transform, "State", "", 16, 42, 116, 18, 12, PortWidgets.Muted, TextAnchor.MiddleLeft, true);
            stone.Status.raycastTarget = false;
            // The "Level" text is not kept in a field; it is found again by its name on the
            // stone's transform.
            PortWidgets.Text(stone.transform, "Level", "", 132, 42, 56, 18, 12, null, TextAnchor.MiddleRight, true).raycastTarget = false;
            var b = stone.gameObject.AddComponent<Button>(); b.targetGraphic = stone;
            // Normal, highlighted and disabled colours are white so the stone's own tint shows
            // unchanged; only pressing darkens it slightly.
            var colors = b.colors; colors.normalColor = Color.white; colors.highlightedColor = Color.white; colors.pressedColor = new Color(.84f, .84f, .84f, 1); colors.disabledColor = Color.white; b.colors = colors;
            // The click handler captures the local id, so each stone buys its own node.
            b.onClick.AddListener(() => PurchaseTreeNode(parent, nodes, false, id));
            AttachNodeExplorer(stone.gameObject, id, false);
            PortButtonMotion.Attach(b, false);
            int level = Level(id), maximum = game.TreeMaximum197(def);
            bool unlocked = Flag("IsUnlocked", id), can = Flag("CanBuy", id);
            b.transform.Find("Level").GetComponent<Text>().text = level + "/" + maximum;
            RefreshCampStone197(stone, def, level, maximum, unlocked, can);
            // Buyable decides interactable. Registering the button in nodeButtons lets NodeTile
            // find it later.
            b.interactable = can; nodeButtons[id] = b;
            var hover = stone.gameObject.AddComponent<PortNodeHover>();
            hover.hover = entered => { stone.SetHover(entered); if (entered) ShowTooltip(id); else HideTooltip(); };
        }

        private void RefreshCampStone197(PortTreeStone197 stone, PortDef d, int level, int maximum, bool unlocked, bool can)
        {
            // The checks run in this order: mastered, then SpearWaiting194 as "Rank limit", then
            // buyable as FREE at cost 0 or else READY, then owned, unlocked and locked. Example:
            // level 2 of 5, not buyable, gives "OWNED".
            string status = level >= maximum ? "MASTERED" : SpearWaiting194(d.id) ? "Rank limit"
                : can ? (game.Cost(d.id) == 0 ? "FREE" : "READY") : level > 0 ? "OWNED" : unlocked ? "CHECK COST" : "LOCKED";
            stone.UpdateRank(status, level, maximum, can);
        }

        /// <summary>
        /// The next node still missing on the tree path from the root to the first movement upgrade;
        /// once the whole path is owned, the movement upgrade itself.
        /// </summary>
        private string MovementPathNext137()
        {
            // Builds the path by walking from the goal to the node whose connections contain it,
            // inserting each parent at the front. It stops at a node without a parent or at a
            // repeat, so a cycle cannot loop forever.
            const string goal = "movementClicks1";
            var path = new List<string> { goal };
            for (string id = goal; ;)
            {
                var parent = PortCatalog.MainTree.FirstOrDefault(node => node.connections.Contains(id));
                if (parent == null || path.Contains(parent.id)) break;
                path.Insert(0, parent.id); id = parent.id;
            }
            // Example: the path root → a → movementClicks1 with the root owned and a at level 0
            // returns "a". With all three owned, it returns the goal.
            return path.FirstOrDefault(id => game.Level(id) == 0) ?? goal;
        }

        private void AddMovementPath137()
        {
            // The card sits 262 units above the bottom of the screen, 300 × 112 in size.
            var card = PortWidgets.Shape(screenRoot, "Movement path137", 20, Height - 262, 300, 112, new Color(.04f, .08f, .07f, .94f), PortWidgets.PanelBottom, 9, PortWidgets.TealDark, 1f);
            PortWidgets.Text(card.transform, "Movement path heading137", "WEG ZU MEHR BEWEGUNG", 12, 6, 276, 24, 15, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            movementPathExplanation137 = PortWidgets.Text(card.transform, "Movement path explanation137", "", 12, 30, 276, 40, 14, PortWidgets.Muted, TextAnchor.UpperLeft);
            PortWidgets.Button(card.transform, "Movement path inspect137", "NÄCHSTEN SCHRITT ANSEHEN", 12, 74, 276, 30, ShowMovementPath137, PortWidgets.Teal, PortWidgets.TealDark, 13);
            RefreshMovementPath137();
        }

        private void RefreshMovementPath137()
        {
            if (movementPathExplanation137 == null) return;
            var def = PortCatalog.Find(MovementPathNext137());
            // An empty text when the next step is not in the catalog.
            movementPathExplanation137.text = def == null ? "" : "Nächster Schritt: " + CampUpgradeName192(def) + " · Stufe " + Level(def.id) + " / " + game.TreeMaximum197(def);
        }

        private void ShowMovementPath137()
        {
            OpenTreeInspector(MovementPathNext137(), false, true);
        }

        private Button AddSettingButton(RectTransform panel, string label, float x, float y, float width, float height, Action action)
        {
            // The button name uses the label before its first colon, e.g. "Volume: 80" becomes
            // "Setting196 Volume". A value change in the label therefore keeps the same name.
            string name = "Setting196 " + label.Split(':')[0];
            return PortWidgets.Button(panel, name, label, x, y, width, height, () =>
            {
                var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                // The name is remembered only when this very button is the current selection as it
                // is clicked. Menu then uses it to give the selection back after a rebuild.
                settingFocus196 = selected != null && selected.name == name ? name : null;
                action();
            }, PortWidgets.TealDark, null, 14);
        }

        /// <summary>
        /// A setting entry of a rebuilt menu takes the keyboard selection back when the entry with
        /// its name held it before the rebuild.
        /// </summary>
        private void Menu(GameObject item)
        {
            // Only the entry whose name was remembered takes the selection. Clearing the name
            // first keeps later items from taking it as well.
            if (settingFocus196 == null || item.name != settingFocus196) return;
            settingFocus196 = null;
            EventSystem.current?.SetSelectedGameObject(item);
        }

        private void RefreshModal()
        {
            // Only the display menu is rebuilt; other modals stay as they are.
            if (modalId == "display119") BuildDisplayMenu119();
        }

        private const string BrisatoCampModal191 = "brisatoCamp191";

        /// <summary>
        /// Brisato walks into the camp and speaks the given lines one page at a time. The arrival
        /// pages show the spear, movement and loot examples beside her; a lesson shows where its
        /// discovery lives, and a weapon lesson offers both weapon names to look at.
        /// </summary>
        private void ShowBrisatoCamp191(string[] lines, CampLesson195 lesson, bool arrival)
        {
            // Without lines no modal opens, and the current modal stays.
            if (lines == null || lines.Length == 0) return;
            CloseModal(); HideTooltip();
            modalId = BrisatoCampModal191;
            overlay = PortWidgets.Fill(canvas.transform, "Brisato camp191");
            overlay.gameObject.AddComponent<Image>().color = new Color(.02f, .035f, .03f, .55f);
            // ground and destination are the walk line and the end point that
            // PortBrisatoCampWalk191 gets below.
            float ground = Height - 48f, destination = 150f;
            // The bubble width is capped at 640 and otherwise leaves 40 free to the right of x =
            // 262. Example: Width 800 gives 498. The bubble's bottom sits 20 above the screen
            // bottom.
            float bubbleX = 262f, bubbleWidth = Mathf.Min(640f, Width - bubbleX - 40f), bubbleHeight = 196f, bubbleY = Height - 20f - bubbleHeight;
            var speechRect = PortWidgets.Rect(overlay, "Brisato speech191", bubbleX, bubbleY, bubbleWidth, bubbleHeight);
            var speech = speechRect.gameObject.AddComponent<CanvasGroup>();
            PortWidgets.Shape(speechRect, "Brisato speech material", 0, 0, bubbleWidth, bubbleHeight, PortWidgets.PanelTop, PortWidgets.PanelBottom, 14f, PortWidgets.AmberDark, 1.5f);
            PortWidgets.Rect(speechRect, "Brisato speech tail191", -26f, bubbleHeight - 70f, 30f, 30f).gameObject.AddComponent<PortBrisatoSpeechTail191>().raycastTarget = false;
            string heading = lesson == null ? "BRISATO" : "BRISATO   ·   " + lesson.Primary.Location;
            PortWidgets.Text(speechRect, "Brisato heading191", heading, 20, 10, bubbleWidth - 40, 26, 16, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // The voice box is shortened to 52 when two choices are shown, leaving room for their
            // buttons at y = 96.
            var voice = PortWidgets.Text(speechRect, "Brisato voice", PortLocalization142.Translate(lines[0]), 20, 40, bubbleWidth - 40, lesson != null && lesson.Alternate != null ? 52 : 92, 17, Color.white, TextAnchor.UpperLeft);
            var pageLabel = PortWidgets.Text(speechRect, "Brisato page191", lines.Length > 1 ? "1 / " + lines.Length : "", 20, bubbleHeight - 50, 90, 36, 14, PortWidgets.Muted, TextAnchor.MiddleLeft);
            PortCampArrivalExamples195 examples = arrival ? BuildArrivalExamples195(overlay, 24f, 96f) : null;
            if (lesson != null && lesson.Alternate == null) BuildDiscoveryPreview198(overlay, lesson.Primary, bubbleX, Mathf.Max(96f, bubbleY - 380f));
            if (lesson != null && lesson.Alternate != null)
            {
                var choices = new[] { lesson.Primary, lesson.Alternate };
                // The two choice buttons share the inner width with a gap of 12. Example: a
                // 640-wide bubble gives (640 − 52) / 2 = 294 each.
                float choiceWidth = (bubbleWidth - 40f - 12f) / 2f;
                for (int i = 0; i < choices.Length; i++)
                {
                    var choice = choices[i];
                    PortWidgets.Button(speechRect, "Brisato choice191 " + (choice.Node ?? choice.Title), choice.Title, 20f + i * (choiceWidth + 12f), 96f, choiceWidth, 38f, () =>
                    {
                        // Clicks from a modal that was already replaced are ignored.
                        if (modalId != BrisatoCampModal191) return;
                        CloseModal();
                        if (choice.Node != null) FocusTreeExplorerNode(choice.Node, false);
                    }, PortWidgets.Teal, PortWidgets.TealDark, 15);
                }
            }
            // page is shared by the next-button closure across clicks. next is declared before it
            // is assigned so the closure can relabel its own button.
            int page = 0;
            Button next = null;
            next = PortWidgets.Button(speechRect, "Brisato next", lines.Length > 1 ? "WEITER" : "VERSTANDEN", bubbleWidth - 220f, bubbleHeight - 50f, 200f, 38f, () =>
            {
                if (modalId != BrisatoCampModal191) return;
                if (page + 1 < lines.Length)
                {
                    page++;
                    voice.text = PortLocalization142.Translate(lines[page]);
                    pageLabel.text = (page + 1) + " / " + lines.Length;
                    examples?.ShowPage(page);
                    // On the last page the button text changes to the final label.
                    if (page + 1 == lines.Length) next.GetComponentInChildren<Text>().text = "VERSTANDEN";
                    return;
                }
                CloseModal();
                // A single lesson moves focus to its tree node after closing; a weapon choice does
                // that through its own buttons.
                if (lesson != null && lesson.Alternate == null && lesson.Primary.Node != null) FocusTreeExplorerNode(lesson.Primary.Node, false);
            }, PortWidgets.AmberDark, PortWidgets.Rust, 16);
            // The walk component gets the speech group and the next button, along with the
            // destination and ground line.
            overlay.gameObject.AddComponent<PortBrisatoCampWalk191>().Initialize(destination, ground, speech, next);
        }

        private bool bind159 = true;

        /// <summary>
        /// A tree node of the open modal, found by its id at the given world position, becomes the
        /// keyboard selection and the inspected node.
        /// </summary>
        private void Select(string nodeId, Vector3 position)
        {
            // Inactive nodes are searched too. Matching the exact position as well as the id picks
            // one tile when the same id appears more than once.
            var node = overlay != null ? overlay.GetComponentsInChildren<PortNodeInspectInput>(true).FirstOrDefault(n => n.nodeId == nodeId && n.transform.position == position) : null;
            if (node == null) return;
            EventSystem.current?.SetSelectedGameObject(node.gameObject);
            OpenTreeInspector(nodeId, node.classTree, true);
        }

        /// <summary>
        /// The state ViewProperty (PortApp.ProbeHelpersAndRecords.cs) reads by reference: the runtime type of the combat
        /// view whose property it looks up.
        /// </summary>
        private struct CombatViewLookup { public Type viewType; }
    }
}
