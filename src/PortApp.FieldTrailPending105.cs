/*
 * Sets up PortApp's QA probes for the field trail and the first reward. It also provides a
 * stream-backed enumerator's cleanup and Current accessors, and small predicate holders that
 * compare files against recorded SHA-256 hashes. TrailRun.Run is the main path: it checks a clean
 * Welcome baseline, cuts off every physical input route, and hashes the normal saves. It then
 * verifies an earned104 source directory, copies its six-file profile family into the output
 * directory, and boots a disabled private PortGame on that copy. From there it drives excavation,
 * opt-in, marker movement and the pending scenario while capturing frames. Its On* handlers, once
 * subscribed through the notice, logger, creature and combat fields, fill the counters that Run's
 * closing check demands. The guard classes re-confirm captured UI and state references before
 * acting, and FirstReward178Session collects health counters and comparison strings for a reward
 * claim run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Diagnostics;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class il
        {
            internal sealed partial class zi : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
            {
                /// <summary>
                /// Marks the enumerator finished by setting state to -1, then disposes the held
                /// stream when one is present.
                /// </summary>
                private void ReleaseStream()
                {
                    state = -1;
                    // The object cast turns this into a plain reference null test, bypassing any
                    // overloaded equality on the stream's type.
                    if ((object)stream != null)
                    {
                        ((System.IDisposable)stream).Dispose();
                    }
                }

                /// <summary>
                /// Performs the same two steps as ReleaseStream: state becomes -1 and any held
                /// stream is disposed.
                /// </summary>
                private void ReleaseStreamOnExit()
                {
                    state = -1;
                    if ((object)stream != null)
                    {
                        ((System.IDisposable)stream).Dispose();
                    }
                }

                /// <summary>
                /// Returns the stored current field as-is; there is no state check, so a read
                /// outside an active step returns whatever was last stored.
                /// </summary>
                object System.Collections.Generic.IEnumerator<object>.Current
                {
                    [System.Diagnostics.DebuggerHiddenAttribute]
                    get
                    {
                        return current;
                    }
                }

                /// <summary>
                /// Rewinding is not supported, so replaying the sequence needs a new instance.
                /// </summary>
                [System.Diagnostics.DebuggerHiddenAttribute]
                void System.Collections.IEnumerator.Reset()
                {
                    throw new System.NotSupportedException();
                }

                /// <summary>
                /// The non-generic accessor returns the same field as the generic Current.
                /// </summary>
                object System.Collections.IEnumerator.Current
                {
                    [System.Diagnostics.DebuggerHiddenAttribute]
                    get
                    {
                        return current;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a list of file paths with a profile path prefix so HasFile can be passed as a
        /// predicate over suffixes.
        /// </summary>
        private sealed class SourceFamily
        {
            public string[] family;

            public string sourceProfile;

            public SourceFamily()
            {
            }

            /// <summary>
            /// True only when family holds exactly sourceProfile + s as an ordinal full-string
            /// match; with sourceProfile "dir/p.json" and s ".bak" it looks for "dir/p.json.bak",
            /// and s "" looks for the profile itself.
            /// </summary>
            internal bool HasFile(string s)
            {
                return System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)family, (string)(sourceProfile + s));
            }
        }

        /// <summary>
        /// Holds the list of save paths found now so IsUnchanged can test recorded guards against
        /// it.
        /// </summary>
        private sealed class ExcavationSaveCheck
        {
            public System.Collections.Generic.List<string> saves;

            public ExcavationSaveCheck()
            {
            }

            /// <summary>
            /// A guard passes only if its path is still listed and rehashing it gives the recorded
            /// hash; an unlisted path returns false without being hashed, because &amp;&amp;
            /// short-circuits.
            /// </summary>
            internal bool IsUnchanged(PortApp.Excavation102Guard g)
            {
                return saves.Contains(g.path) && PortApp.ProgressionSha256(g.path) == g.sha256;
            }
        }

        /// <summary>
        /// Carries everything one field trail 105 run needs: the proof record p, the live app and
        /// input objects captured before the run, the output directory, the services built around
        /// the private fixture, and the delegates to subscribe. The caller fills these fields
        /// before starting Run.
        /// </summary>
        private sealed class TrailRun
        {
            public PortApp.Trail105Proof p;

            public PortGame fixture;

            public string oldScreen;

            public PortApp app;

            public EventSystem es;

            public GraphicRaycaster ray;

            public GameObject oldSelection;

            public PortGame original;

            public StandaloneInputModule module;

            public string output;

            public GameObject holder;

            public System.Action<string> notice;

            public UnityEngine.Application.LogCallback logger;

            public PortFieldJournal journal;

            public PortExcavation dig;

            public PortFieldTrail trail;

            public PortLegacyJourney legacy;

            public System.Action<PortEnemy, bool> creature;

            public System.Action<string> combat;

            public PortQaFrameCapture batch;

            public TrailRun()
            {
            }

            /// <summary>
            /// Each notice is stored with the frame count and the current stage level, using 0
            /// while fixture is still null. Notices beginning "Save failed: " are also counted, and
            /// Run's closing check requires that count to be zero.
            /// </summary>
            internal void OnNotice(string text)
            {
                p.notices.Add(UnityEngine.Time.frameCount.ToString() + " stage=" + ((UnityEngine.Object)fixture != (UnityEngine.Object)null ? fixture.State.currentStageLevel : 0).ToString() + " " + text);
                if (text != null && text.StartsWith("Save failed: ", System.StringComparison.Ordinal))
                {
                    p.saveFailures++;
                }
            }

            /// <summary>
            /// Only log messages with the trail save prefix are counted, and all other messages and
            /// log types are ignored. Run's closing check expects exactly one such warning.
            /// </summary>
            internal void OnLog(string message, string stack, UnityEngine.LogType type)
            {
                if (message != null && message.StartsWith("PORT_FIELD_TRAIL_SAVE:", System.StringComparison.Ordinal))
                {
                    p.trailWriteWarnings++;
                    p.events.Add(message);
                }
            }

            /// <summary>
            /// Null and non-boss enemies are ignored. For a boss, killed=true counts a kill and
            /// returns early; otherwise the event counts as a spawn.
            /// </summary>
            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy != null && enemy.isBoss)
                {
                    if (killed)
                    {
                        p.bossKills++;
                        p.events.Add("CreatureEvent:BossKilled");
                        return;
                    }
                    p.bossSpawns++;
                    p.events.Add("CreatureEvent:BossSpawned");
                }
            }

            /// <summary>
            /// Only the "BossVictory" id is recorded; every other combat id is dropped.
            /// </summary>
            internal void OnCombat(string id)
            {
                if (id == "BossVictory")
                {
                    p.bossVictories++;
                    p.events.Add("CombatEvent:BossVictory");
                }
            }

            /// <summary>
            /// Steps run strictly in order: baseline, input isolation, save hashing, source
            /// verification, copy, fixture boot, excavation Begin, opt-in, combat start, warmup,
            /// movement, pending scenario, capture flush. p.completed is set only after the final
            /// check.
            /// </summary>
            internal System.Collections.IEnumerator Run()
            {
                // Holds the earned104 profile path and its matching files; its HasFile method is
                // the predicate used in the six-file check.
                TrailSourceFamily sourceFamily = new TrailSourceFamily();
                // Baseline: Welcome screen, no overlay, both an EventSystem and a GraphicRaycaster
                // present, nothing selected, and unscaled time.
                PortApp.Trail105Require(oldScreen == "welcome" && (UnityEngine.Object)app.overlay == (UnityEngine.Object)null && (UnityEngine.Object)es != (UnityEngine.Object)null && (UnityEngine.Object)ray != (UnityEngine.Object)null && (UnityEngine.Object)oldSelection == (UnityEngine.Object)null && UnityEngine.Time.timeScale == 1f, "clean Welcome baseline");
                // Only 1600×900 or 1280×720 capture sizes are accepted.
                PortApp.Trail105Require(p.width == 1600 && p.height == 900 || p.width == 1280 && p.height == 720, "900p or720p own QA");
                // Disables the original game, the app, desktop input, the EventSystem and its
                // navigation, the input module and the raycaster, so later UI activation comes
                // only through the probe's own calls.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if ((UnityEngine.Object)app.desktopInput != (UnityEngine.Object)null)
                {
                    app.desktopInput.enabled = false;
                }
                es.enabled = false;
                es.sendNavigationEvents = false;
                if ((UnityEngine.Object)module != (UnityEngine.Object)null)
                {
                    module.enabled = false;
                }
                ray.enabled = false;
                // Isolation is recomputed from the live flags rather than assumed from the
                // assignments above; a missing desktop input or input module counts as isolated.
                p.inputIsolated = !original.enabled && !app.enabled && app.isolatedPolicyInput && ((UnityEngine.Object)app.desktopInput == (UnityEngine.Object)null || !app.desktopInput.enabled) && !es.enabled && ((UnityEngine.Object)module == (UnityEngine.Object)null || !module.enabled) && !ray.enabled;
                PortApp.Trail105Require(p.inputIsolated, "single-owner physical input isolation");
                // Every normal save path is hashed before anything is touched, so the guards can
                // later show that these files were left alone.
                foreach (string savePath in PortApp.Campaign98NormalSavePaths())
                {
                    PortApp.Trail105Guard guard = new PortApp.Trail105Guard();
                    guard.path = savePath;
                    guard.sha256 = PortApp.ProgressionSha256(savePath);
                    p.guardedSaves.Add(guard);
                }
                yield return app.TrialUiReady();

                // The canvas reference size must be within 1 unit of 1600×900, even for a 1280×720
                // capture.
                p.referenceLayoutReady = System.Math.Abs(app.Width - 1600f) < 1f && System.Math.Abs(app.Height - 900f) < 1f;
                PortApp.Trail105Require(p.referenceLayoutReady, "native reference Canvas");
                string[] args = System.Environment.GetCommandLineArgs();
                // The source directory is the argument that follows "-portFieldTrailSource"; the
                // index test rejects a missing flag or a flag given as the last argument.
                int sourceIndex = System.Array.IndexOf<string>(args, "-portFieldTrailSource");
                PortApp.Trail105Require(sourceIndex >= 0 && sourceIndex + 1 < args.Length, "explicit earned104 source argument");
                p.sourceDirectory = System.IO.Path.GetFullPath(args[sourceIndex + 1]);
                // Both paths are compared case-insensitively after trailing slashes and
                // backslashes are trimmed, so "dir" and "dir/" count as the same folder and are
                // refused.
                PortApp.Trail105Require(!string.Equals(output.TrimEnd(new char[]
                {
                    '\\',
                    '/'
                }), p.sourceDirectory.TrimEnd(new char[]
                {
                    '\\',
                    '/'
                }), System.StringComparison.OrdinalIgnoreCase), "source/output distinct");
                string summaryPath = System.IO.Path.Combine(p.sourceDirectory, "campaign-audit104-summary.json");
                string proofPath = System.IO.Path.Combine(p.sourceDirectory, "campaign-audit104-proof.json");
                PortCampaignAudit104Probe.Report summary = UnityEngine.JsonUtility.FromJson<PortCampaignAudit104Probe.Report>(System.IO.File.ReadAllText(summaryPath));
                PortApp.Trail105Prior prior = UnityEngine.JsonUtility.FromJson<PortApp.Trail105Prior>(System.IO.File.ReadAllText(proofPath));
                // The earned104 evidence must show version 104, completion, goal reached, no
                // budget limit, the expected stage mask, five stage victories, 15 initial and 5
                // new receipts, matched reloads and zero save failures. The prior proof must also
                // report a restored, unchanged and exactly copied source.
                PortApp.Trail105Require(summary.version == 104 && summary.completed && summary.goalReached && !summary.budgetLimited && summary.stageMask == 1048575 && summary.stageVictories == 5 && summary.initialVictoryReceipts.Count == 15 && summary.newVictoryReceipts.Count == 5 && summary.nativeVictoryReceiptsMatched && summary.reloadMatched && summary.journalReloadMatched && summary.saveFailures == 0 && prior.completed && prior.restored && prior.sourceUnchanged && prior.existingSavesUnchanged && prior.objectsDestroyed && prior.copyMatched, "actual earned104 five native16..20 wins/restored evidence");
                // Only the file name of prior.profile is kept and rejoined to the source
                // directory, so the directory the prior run recorded is ignored.
                sourceFamily.sourceProfile = System.IO.Path.Combine(p.sourceDirectory, System.IO.Path.GetFileName(prior.profile));
                // The family is every top-level file in the source directory whose name starts
                // with the profile's file name.
                sourceFamily.family = System.IO.Directory.GetFiles(p.sourceDirectory, string.Concat(System.IO.Path.GetFileName(sourceFamily.sourceProfile), "*"), System.IO.SearchOption.TopDirectoryOnly);
                string[] suffixes = new string[]
                {
                    "",
                    ".bak",
                    ".chronicle.json",
                    ".chronicle.json.bak",
                    ".journal.json",
                    ".journal.json.bak"
                };
                // The count must be exactly six, all six suffixes must be present, and the sorted
                // file names must equal the sorted names prior recorded. Because the six suffixes
                // are distinct, the family cannot contain any extra or substituted file.
                PortApp.Trail105Require(sourceFamily.family.Length == 6 && suffixes.All(new System.Func<string, bool>(sourceFamily.HasFile)) && prior.profileFiles.Select(new System.Func<string, string>(System.IO.Path.GetFileName)).OrderBy((string x) => x).SequenceEqual(sourceFamily.family.Select(new System.Func<string, string>(System.IO.Path.GetFileName)).OrderBy((string x) => x)), "exact six-file source family");
                // Records eight hashes in this order: the summary report, the proof report, then
                // the six family files.
                foreach (string sourcePath in (new string[]
                {
                    summaryPath,
                    proofPath
                }).Concat<string>(sourceFamily.family))
                {
                    PortApp.Trail105Source source = new PortApp.Trail105Source();
                    source.name = System.IO.Path.GetFileName(sourcePath);
                    source.sha256 = PortApp.ProgressionSha256(sourcePath);
                    p.sources.Add(source);
                }
                // The "N" GUID format gives 32 hex digits with no hyphens, making a fresh profile
                // name; the next check refuses to continue if any file in output already starts
                // with it.
                p.profile = System.IO.Path.Combine(output, string.Concat("fieldtrail105-", System.Guid.NewGuid().ToString("N"), ".profile.json"));
                PortApp.Trail105Require(System.IO.Directory.GetFiles(output, string.Concat(System.IO.Path.GetFileName(p.profile), "*")).Length == 0, "new copy family absent");
                // Each source is rehashed immediately before copying. Only family files, whose
                // names start with the source profile name, are copied: a source named
                // "<profile>.journal.json" becomes p.profile + ".journal.json". Passing false to
                // File.Copy makes an existing target throw instead of being overwritten.
                foreach (PortApp.Trail105Source source in p.sources)
                {
                    string sourcePath = System.IO.Path.Combine(p.sourceDirectory, source.name);
                    source.beforeCopySha256 = PortApp.ProgressionSha256(sourcePath);
                    PortApp.Trail105Require(source.beforeCopySha256 == source.sha256, "source immediately before copy");
                    if (source.name.StartsWith(System.IO.Path.GetFileName(sourceFamily.sourceProfile), System.StringComparison.Ordinal))
                    {
                        string copyPath = string.Concat(p.profile, source.name.Substring(System.IO.Path.GetFileName(sourceFamily.sourceProfile).Length));
                        System.IO.File.Copy(sourcePath, copyPath, false);
                        source.copiedSha256 = PortApp.ProgressionSha256(copyPath);
                        PortApp.Trail105Require(source.copiedSha256 == source.sha256, "exact byte copy");
                    }
                }
                // The two report files are never copied, so at most six copied hashes can match;
                // the check requires eight sources with exactly six matching copies.
                p.copyMatched = p.sources.Count == 8 && p.sources.Count((PortApp.Trail105Source s) => s.copiedSha256 == s.sha256) == 6;
                PortApp.Trail105Require(p.copyMatched, "eight protected sources/six copies");
                // The fixture lives on its own GameObject and stays disabled, so Unity never calls
                // its Update. All of its saves go to the copied profile through SavePathOverride.
                holder = new GameObject("Own field trail pending QA105");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                // The notice and log handlers are attached before StartJourney, so messages raised
                // during start and loading are counted.
                fixture.Notice += notice;
                UnityEngine.Application.logMessageReceived += logger;
                PortApp.Trail105Require(fixture.StartJourney(), "native copied Journey start");
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                // The services share the one fixture, and the trail is also given the excavation
                // service. They are loaded in the order legacy, journal, excavation, trail.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                p.trailBeforeChronicle = true;
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // Creature and combat hooks are attached only after loading, so any events raised
                // while loading are not counted.
                fixture.CreatureEvent += creature;
                fixture.CombatEvent += combat;
                // Points the app's screens at the fixture and its services, so later UI shows the
                // copied profile.
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                // Snapshots the copied journal and chronicle files and the live state JSON for
                // later comparison.
                p.initialJournalJson = System.IO.File.ReadAllText(string.Concat(p.profile, ".journal.json"));
                p.initialChronicleJson = System.IO.File.ReadAllText(string.Concat(p.profile, ".chronicle.json"));
                p.initialStateJson = UnityEngine.JsonUtility.ToJson(fixture.State);
                // The normalized start state must equal the earned104 reloaded state, with 20
                // stages and 20 victories. The journal must be ready from its primary file with
                // nothing unsaved, excavation must be fresh, and no excavation or fieldtrail file
                // may exist yet for the new profile.
                p.earnedBaselineMatched = PortCampaignAudit104Probe.NormalizeState(p.initialStateJson) == PortCampaignAudit104Probe.NormalizeState(summary.reloadedStateJson) && legacy.CompletedStages == 20 && legacy.TotalVictories == 20 && journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && !journal.HasUnsavedObservations && dig.StorageState == PortDigStorageState.Fresh && !System.IO.File.Exists(string.Concat(p.profile, ".excavation.json")) && !System.IO.File.Exists(string.Concat(p.profile, ".fieldtrail.json"));
                PortApp.Trail105Require(p.earnedBaselineMatched, "native five-service earned104 baseline");
                app.ShowScreen("skillTree");
                yield return app.TrialUiReady();

                // The closing check expects six captures requested and six written through this
                // batch.
                batch = new PortQaFrameCapture(output, 6, 30f);
                // GetComponentsInChildren(false) sees only active buttons, and Single throws
                // unless exactly one of them is named "Excavation".
                PortApp.Trail105Click(app.screenRoot.GetComponentsInChildren<Button>(false).Single<Button>((Button b) => b.name == "Excavation"), es, ray, p);
                yield return app.TrialUiReady();

                PortApp.Trail105Click(app.digBegin, es, ray, p);
                yield return app.TrialUiReady();

                // Begin must leave an active board on its first attempt, with storage ready and
                // the board usable by the trail; its runId is kept as boardId.
                p.nativeBegin = dig.State.active && dig.State.attempts == 1 && dig.StorageState == PortDigStorageState.Ready && dig.CanUseForTrail;
                p.boardId = dig.State.runId;
                PortApp.Trail105Require(p.nativeBegin, "native random Begin committed active Board");
                yield return app.Trail105Capture(output, "105-00-native-active-board.png", p, batch);

                // The modal is closed before opting in, and opt-in counts only when SetOptIn
                // succeeds and OptIn then reads true.
                app.CloseModal();
                p.nativeOptIn = trail.SetOptIn(true) && trail.OptIn;
                PortApp.Trail105Require(p.nativeOptIn, "native opt-in committed");
                PortApp.Trail105Require(fixture.SetExpedition("stampede") && fixture.SelectStage(20) && fixture.StartCombat(), "native Stampede fixture start on already earned20");
                // If combat start left a buff choice pending, the first offered buff is taken so
                // combat can proceed.
                if (fixture.State.pendingCombatChoice)
                {
                    PortApp.Trail105Require(fixture.ChooseCombatBuff(fixture.BuffChoiceIds[0]), "native offered buff");
                }
                fixture.State.invincibleTimer = 40f;
                app.ShowScreen("combat");
                yield return app.TrialUiReady();

                // Seventeen ticks of 0.1 give 1.7 units of trail time, one tick per frame, after
                // which the marker must be Visible.
                for (int warmup = 0; warmup < 17; warmup++)
                {
                    trail.Tick(0.1f);
                    p.trailPasses++;
                    yield return null;
                }
                PortFieldTrailRenderState marker = trail.RenderState;
                PortApp.Trail105Require(marker.phase == PortFieldTrailPhase.Visible, "normal Trail marker after controlled warmup");
                // The movement charges and player position are recorded before the click, so the
                // loop's effect can be measured.
                p.chargesBefore = fixture.State.movementClicks;
                float startX = fixture.State.player.x;
                float startY = fixture.State.player.y;
                PortApp.Trail105Require(fixture.CanvasClick(marker.x, marker.y), "native CanvasClick movement target");
                // MovePlayer is a non-public instance method, so it is fetched through reflection
                // and each loop step calls it with 0.05.
                System.Reflection.MethodInfo movePlayer = typeof(PortGame).GetMethod("MovePlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                PortApp.Trail105Require(movePlayer != (System.Reflection.MethodInfo)null, "native MovePlayer hook");
                // At most 20 steps, totalling 1.0 unit of movement time, stopping as soon as the
                // phase becomes Secured. Each step moves the player, ticks the trail by the same
                // 0.05, refreshes the screen and HUD, then yields a frame.
                for (int step = 0; step < 20 && trail.RenderState.phase != PortFieldTrailPhase.Secured; step++)
                {
                    movePlayer.Invoke(fixture, new object[]
                    {
                        0.05f
                    });
                    p.movePasses++;
                    trail.Tick(0.05f);
                    p.trailPasses++;
                    app.Refresh();
                    app.RefreshFieldTrailHud();
                    yield return null;
                }
                p.chargesAfter = fixture.State.movementClicks;
                // Exactly one charge must be spent, and the player must have moved on either axis.
                // The marker must be secured while no hint has appeared yet.
                p.nativeMovement = p.chargesAfter == p.chargesBefore - 1 && (fixture.State.player.x != startX || fixture.State.player.y != startY);
                p.securedWithoutHint = trail.RenderState.phase == PortFieldTrailPhase.Secured && !trail.HasHint;
                PortApp.Trail105Require(p.nativeMovement && p.securedWithoutHint, "actual native movement/proximity secures candidate with one charge and no premature hint");
                yield return app.Trail105Capture(output, "105-01-candidate-secured.png", p, batch);

                yield return app.FieldTrail105PendingScenario(output, p, fixture, legacy, journal, dig, trail, batch, es, ray);

                // Flush is awaited before the counters are read, so Requested and Written reflect
                // finished captures.
                yield return batch.Flush();

                p.asyncRequested = batch.Requested;
                p.asyncWritten = batch.Written;
                // Needs six requested and written captures, three scroll raycasts, zero save
                // failures and zero core ticks, plus exactly one trail write warning, counted by
                // OnLog.
                PortApp.Trail105Require(batch.Succeeded && batch.Requested == 6 && batch.Written == 6 && p.scrollRaycasts == 3 && p.saveFailures == 0 && p.coreTicks == 0 && p.trailWriteWarnings == 1, "six actual captures/drain; exactly one intended Trail write refusal/no main-profile failure or Core tick");
                p.completed = true;
            }

            /// <summary>
            /// Passes only when previousAccess81 holds the same key with the same bool; a key
            /// missing from the map fails.
            /// </summary>
            internal bool AccessUnchanged(System.Collections.Generic.KeyValuePair<PortJourneyFeature, bool> e)
            {
                bool previous;
                return this.app.previousAccess81.TryGetValue(e.Key, out previous) && previous == e.Value;
            }

            /// <summary>
            /// Rehashes the named file in the source directory and compares it with the hash
            /// recorded at the start of the run.
            /// </summary>
            internal bool SourceUnchanged(PortApp.Trail105Source s)
            {
                return PortApp.ProgressionSha256(System.IO.Path.Combine(p.sourceDirectory, s.name)) == s.sha256;
            }
        }

        /// <summary>
        /// Behaves the same as SourceFamily and is the family holder Run uses for the six-file
        /// check.
        /// </summary>
        private sealed class TrailSourceFamily
        {
            public string[] family;

            public string sourceProfile;

            public TrailSourceFamily()
            {
            }

            /// <summary>
            /// Looks for the exact ordinal string sourceProfile + s in family, so a suffix of ""
            /// matches the profile file itself.
            /// </summary>
            internal bool HasFile(string s)
            {
                return System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)family, (string)(sourceProfile + s));
            }
        }

        /// <summary>
        /// Holds the currently listed save paths in now, so guards recorded earlier can be checked
        /// against them.
        /// </summary>
        private sealed class TrailSaveCheck
        {
            public System.Collections.Generic.List<string> now;

            public TrailSaveCheck()
            {
            }

            /// <summary>
            /// A guard fails if its path is no longer listed or if its current hash differs from
            /// the recorded one.
            /// </summary>
            internal bool IsUnchanged(PortApp.Trail105Guard g)
            {
                return now.Contains(g.path) && PortApp.ProgressionSha256(g.path) == g.sha256;
            }
        }

        /// <summary>
        /// Captures the game, state, tutorial path, practice model, generation and card at
        /// creation, so a deferred action can tell whether they are still live.
        /// </summary>
        private sealed class TutorialPracticeGuard
        {
            public PortApp app;

            public PortGame owner;

            public PortState state;

            public string path;

            public PortTutorialPractice132 model;

            public int generation;

            public RectTransform card;

            public TutorialPracticeGuard()
            {
            }

            /// <summary>
            /// The object casts make these reference comparisons, so a replaced state, model or
            /// card with identical content still fails. The guard also requires Journey mode, the
            /// skillTree screen, no overlay, no combat, no pending choice, no auto combat and an
            /// idle display.
            /// </summary>
            internal bool IsCurrent()
            {
                if ((UnityEngine.Object)app.game == (UnityEngine.Object)owner && (object)app.game.State == (object)state && app.game.IsJourney && path != null && path == app.TutorialPath132() && (object)model == (object)app.tutorialPractice132 && generation == app.TutorialPractice132.Generation && (object)card == (object)app.tutorialCard132 && app.currentScreen == "skillTree" && (UnityEngine.Object)app.overlay == (UnityEngine.Object)null && !app.game.State.inCombat && !app.game.State.pendingCombatChoice && !app.game.State.autoCombat.active)
                {
                    return !app.DisplayBusy119;
                }
                return false;
            }

            /// <summary>
            /// Does nothing when stale; otherwise it consumes the onboarding input, closes any open
            /// inspector, and opens the "sword" inspector.
            /// </summary>
            internal void OpenSwordInspector()
            {
                if (!this.IsCurrent())
                {
                    return;
                }
                app.ConsumeOnboardingInput81();
                app.CloseTreeInspector();
                app.OpenTreeInspector("sword", false, true);
            }

            /// <summary>
            /// Does nothing when stale; unlike OpenSwordInspector, it shows the path first and
            /// consumes the onboarding input afterwards.
            /// </summary>
            internal void ShowMovementPath()
            {
                if (!this.IsCurrent())
                {
                    return;
                }
                app.ShowMovementPath137();
                app.ConsumeOnboardingInput81();
            }
        }

        /// <summary>
        /// Snapshots the reward entry, its generation, the game and state, the profile path, the UI
        /// root, panel, button and detail text, the language and the reward id, so OpenAchievements
        /// can refuse to act on a rebuilt or changed screen.
        /// </summary>
        private sealed class FirstRewardGuard
        {
            public PortFirstReward178Entry entry;

            public int generation;

            public PortGame owner;

            public PortApp app;

            public PortState state;

            public bool journey;

            public string path;

            public RectTransform root;

            public Transform panel;

            public Button button;

            public Text detail;

            public string language;

            public string rewardId;

            public FirstRewardGuard()
            {
            }

            /// <summary>
            /// Every link must still hold. The entry must be active with the same generation, the
            /// same game, state and mode must be live, and the profile path must match
            /// case-insensitively. The panel must be the entry's own transform, a child of the live
            /// root, named "Achievements". The button and detail must be active children of that
            /// panel, and the detail must be both app.achievementsCount and the entry's Detail.
            /// Language, hub state, reward id and the button's groups must also match.
            /// </summary>
            internal bool IsCurrent()
            {
                return (UnityEngine.Object)this.entry != (UnityEngine.Object)null && ((UnityEngine.Behaviour)this.entry).isActiveAndEnabled && this.entry.Generation == this.generation && (UnityEngine.Object)this.owner != (UnityEngine.Object)null && (UnityEngine.Object)this.app.game != (UnityEngine.Object)null && this.state != null && (object)this.app.game == (object)this.owner && (object)this.app.game.State == (object)this.state && this.app.game.IsJourney == this.journey && this.path != null && string.Equals(this.path, this.app.FirstRewardProfile178(), System.StringComparison.OrdinalIgnoreCase) && (object)this.app.screenRoot == (object)this.root && (UnityEngine.Object)this.root != (UnityEngine.Object)null && ((Component)this.root).gameObject.activeInHierarchy && (object)((Component)this.entry).transform == (object)this.panel && (object)this.panel.parent == (object)this.root && ((UnityEngine.Object)this.panel).name == "Achievements" && ((Component)this.panel).gameObject.activeInHierarchy && (object)this.entry.Button == (object)this.button && (UnityEngine.Object)this.button != (UnityEngine.Object)null && ((Behaviour)this.button).isActiveAndEnabled && this.button.IsInteractable() && (object)((Component)this.button).transform.parent == (object)this.panel && (object)this.app.achievementsCount == (object)this.detail && (object)this.entry.Detail == (object)this.detail && (UnityEngine.Object)this.detail != (UnityEngine.Object)null && ((Behaviour)this.detail).isActiveAndEnabled && (object)((Component)this.detail).transform.parent == (object)this.panel && PortLocalization142.Language == this.language && this.app.FirstRewardHub178() && this.app.FirstRewardId178() == this.rewardId && PortApp.FirstRewardGroups178(((Component)this.button).transform);
            }

            /// <summary>
            /// Refuses while stale or while onboarding holds escape, a lease, an arrival or input
            /// focus. After consuming input it re-checks everything, including that the consumption
            /// happened this frame and that no overlay or modal appeared, before showing
            /// achievements for rewardId.
            /// </summary>
            internal void OpenAchievements()
            {
                if (!this.IsCurrent() || this.app.OnboardingConsumesEscape81 || (UnityEngine.Object)this.app.onboardingLease81 != (UnityEngine.Object)null || this.app.onboardingArrival81 || this.app.FirstRewardInputFocused178())
                {
                    return;
                }
                // The overlay is captured before consuming input, so the re-check detects an
                // overlay swapped by that call.
                RectTransform overlay = this.app.overlay;
                this.app.ConsumeOnboardingInput81();
                if (this.app.onboardingConsumedFrame81 != UnityEngine.Time.frameCount || !this.IsCurrent() || (object)this.app.overlay != (object)overlay || (UnityEngine.Object)this.app.overlay != (UnityEngine.Object)null || !string.IsNullOrEmpty(this.app.modalId) || (UnityEngine.Object)this.app.onboardingLease81 != (UnityEngine.Object)null || this.app.onboardingArrival81 || this.app.FirstRewardInputFocused178())
                {
                    return;
                }
                this.app.ShowAchievements(this.rewardId);
            }
        }

        private sealed partial class FirstReward178Session
        {
            public PortApp.Reward178Proof p;

            public float started;

            public PortFieldJournal journal;

            public PortLegacyJourney legacy;

            public PortFieldTrail trail;

            public string output;

            public PortGame fixture;

            public PortExcavation dig;

            public PortApp app;

            /// <summary>
            /// The list's element type lets it hold any Unity objects, whether panels or other hint
            /// parts.
            /// </summary>
            public List<UnityEngine.Object> ownedHintPanels;

            public EventSystem es;

            public PortQaFrameCapture captures;

            public string oldScreen;

            public GameObject oldSelection;

            public GraphicRaycaster ray;

            public PortTutorialPractice132 oldTutorial;

            public RectTransform oldTutorialCard;

            public Transform oldHintPanel;

            public Text oldAchievementCount;

            public PortGame original;

            public StandaloneInputModule module;

            public GameObject holder;

            public System.Action<string> notices;

            public System.Action<string> combat;

            public UnityEngine.Application.LogCallback logger;

            public bool bound;

            public System.Func<string, bool> check;

            public FirstReward178Session()
            {
            }

            /// <summary>
            /// Keeps the latest message for failure text, and logs each notice as
            /// frame|operation|message. It also counts "Save failed: " notices, which
            /// RequireHealthy requires to be zero.
            /// </summary>
            internal void OnNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add(Time.frameCount.ToString() + "|" + p.operation + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", System.StringComparison.Ordinal))
                {
                    p.saveFailures++;
                }
            }

            /// <summary>
            /// Every event raises combatEvents, which RequireHealthy requires to be zero, so any
            /// combat event fails the health check. Known ids also bump their own counters.
            /// </summary>
            internal void OnCombat(string evt)
            {
                p.combatEvents++;
                p.events.Add(Time.frameCount.ToString() + "|" + evt);
                if (evt == "Start")
                {
                    p.nativeStarts++;
                }
                if (evt == "Exit")
                {
                    p.nativeExits++;
                }
                if (evt == "Death")
                {
                    p.nativeDeaths++;
                }
                if (evt == "BossVictory")
                {
                    p.nativeVictories++;
                }
            }

            /// <summary>
            /// Only exceptions are counted, and each one is stored with its stack; warnings and
            /// errors are ignored.
            /// </summary>
            internal void OnLog(string message, string stack, UnityEngine.LogType type)
            {
                if (type == LogType.Exception)
                {
                    p.runtimeExceptions++;
                    p.events.Add("Exception:" + message + " " + stack);
                }
            }

            /// <summary>
            /// Health means zero save failures, exceptions and combat events, with the failure text
            /// carrying the current operation and last notice. It also requires that less than 60
            /// real seconds have passed since started.
            /// </summary>
            internal void RequireHealthy()
            {
                PortApp.Reward178Require(p.saveFailures == 0 && p.runtimeExceptions == 0 && p.combatEvents == 0, "native health/zero combat; " + p.operation + "; " + p.lastNotice);
                PortApp.Reward178Require(Time.realtimeSinceStartup - started < 60f, "bounded60-second first earned claim activity");
            }

            /// <summary>
            /// Waits one frame and then 0.21 real seconds, which ignore timeScale, forces a canvas
            /// layout pass, and finally checks health.
            /// </summary>
            internal System.Collections.IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
                this.RequireHealthy();
            }

            /// <summary>
            /// Serializes the in-memory records in the on-disk PortJournalSave shape, so memory can
            /// be compared with the saved file.
            /// </summary>
            internal string JournalJson()
            {
                PortJournalSave save = new PortJournalSave();
                save.records = journal.Records.ToList<PortCreatureRecord>();
                return UnityEngine.JsonUtility.ToJson(save);
            }

            /// <summary>
            /// Returns the "&lt;missing&gt;" marker instead of hashing when no journal file exists
            /// for the profile.
            /// </summary>
            internal string JournalSha()
            {
                if (!System.IO.File.Exists(string.Concat((string)p.profile, ".journal.json")))
                {
                    return "<missing>";
                }
                return PortApp.ProgressionSha256(string.Concat((string)p.profile, ".journal.json"));
            }

            /// <summary>
            /// Settled means nothing unsaved, with saving and observing allowed. The journal must
            /// either be loaded from its primary file, or be fresh with no view source and no
            /// journal file on disk.
            /// </summary>
            internal bool JournalSettled()
            {
                return !journal.HasUnsavedObservations && journal.CanSave && journal.CanObserve && (journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary || journal.StorageState == PortJournalStorageState.Fresh && journal.ViewSource == PortJournalViewSource.None && !System.IO.File.Exists(string.Concat((string)p.profile, ".journal.json")));
            }

            /// <summary>
            /// Pipe-joins the legacy counters, selections and pending-victory flag into one string,
            /// so a before and after comparison is a single string equality.
            /// </summary>
            internal string LegacySummary()
            {
                return legacy.CompletedStages.ToString() + "|" + legacy.TotalVictories.ToString() + "|" + legacy.TotalKills.ToString() + "|" + legacy.TotalSkillCasts.ToString() + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory.ToString();
            }

            /// <summary>
            /// Pipe-joins opt-in, hint, pending victory and storage problem into one comparable
            /// string.
            /// </summary>
            internal string TrailSummary()
            {
                return trail.OptIn.ToString() + "|" + trail.HasHint.ToString() + "|" + trail.HasPendingVictory.ToString() + "|" + trail.StorageProblem;
            }

            /// <summary>
            /// Lists every output file whose name starts with the profile file name as name:hash,
            /// sorted ordinally and joined by "|". The fixed order makes two calls over identical
            /// files produce identical strings.
            /// </summary>
            internal string ProfileFamilySummary()
            {
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy((string path) => path, StringComparer.Ordinal).Select((string path) => Path.GetFileName(path) + ":" + PortApp.ProgressionSha256(path)));
            }
        }
    }
}
