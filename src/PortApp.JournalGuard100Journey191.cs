// The state half of qw (PortApp.LanguageManual150Proof.cs), the journal-guard 100 iterator: the host snapshot its
// RestoreAfterJournalGuard100 puts back, the constructor, MoveNext driving Journal100Session.Run
// on an explicit stack, Dispose, and its creator RunJournalGuard100Probe; lq, the journey 191
// closure of RunJourney191Proof (fields, handlers, press/capture helpers and its steps); and the
// stepping half of ra.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunJournalGuard100Probe(string directory)
        {
            qw run = new qw(0);
            run.gug = this;
            run.directory = directory;
            return run;
        }

        private sealed partial class qw
        {
            private int gue;
            private object guf;
            public PortApp gug;
            public string directory;
            private Journal100Session guh;
            private string gui;
            private PortState guj;
            private PortLegacyJourney guk;
            private PortFieldJournal gul;
            private PortExcavation gum;
            private PortFieldTrail gun;
            private string guo;
            private string gup;
            private bool guq;
            private bool gur;
            private bool gus;
            private bool gut;
            private PortState guu;
            private float guv;
            private Dictionary<PortJourneyFeature, bool> guw;
            private bool gux;
            private bool guy;
            private bool guz;
            private bool gva;
            private GameObject gvb;
            private Exception gvc;
            private Stack<IEnumerator> gvd;

            [DebuggerHidden]
            public qw(int initialState) { gue = initialState; }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // The restore runs only for states reached after the host snapshot was taken.
                if (gue == -3 || gue == 1)
                {
                    try { }
                    finally { RestoreAfterJournalGuard100(); }
                }
            }

            bool IEnumerator.MoveNext()
            {
                switch (gue)
                {
                    case 0:
                        {
                            gue = -1;
                            PortApp app = gug;
                            guh = new Journal100Session();
                            guh.app = app;
                            guh.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(guh.output);
                            gui = Path.Combine(guh.output, "journal-guard100-proof.json");
                            Journal100Require(!File.Exists(gui), "refuse existing proof overwrite");
                            guh.p = new Journal100Proof { width = Screen.width, height = Screen.height };
                            guh.original = app.game;
                            guj = guh.original.State;
                            guo = guh.original.SavePathOverride;
                            guh.oldScreen = app.currentScreen;
                            guk = app.legacyJourney;
                            gul = app.fieldJournal;
                            gum = app.excavation;
                            gun = app.fieldTrail;
                            gup = app.lastLockedJournalNotice100;
                            guq = guh.original.enabled;
                            gur = app.enabled;
                            gus = app.isolatedPolicyInput;
                            gut = app.desktopInput != null && app.desktopInput.enabled;
                            guu = app.accessProfile81;
                            guv = app.nextAccessRefresh81;
                            // The access cache is copied, because the run changes the live dictionary.
                            guw = new Dictionary<PortJourneyFeature, bool>(app.previousAccess81);
                            guh.es = EventSystem.current;
                            guh.module = guh.es == null ? null : guh.es.GetComponent<StandaloneInputModule>();
                            guh.ray = app.canvas.GetComponent<GraphicRaycaster>();
                            gux = guh.es != null && guh.es.enabled;
                            guy = guh.es != null && guh.es.sendNavigationEvents;
                            guz = guh.module != null && guh.module.enabled;
                            gva = guh.ray != null && guh.ray.enabled;
                            gvb = guh.es == null ? null : guh.es.currentSelectedGameObject;
                            guh.notices = guh.Notice;
                            gvc = null;
                            gue = -3;
                            gvd = new Stack<IEnumerator>();
                            gvd.Push(guh.Run());
                            break;
                        }
                    case 1:
                        gue = -3;
                        break;
                    case 2:
                        {
                            gue = -1;
                            Journal100Require(gvc == null && guh.p.completed && guh.p.restored && guh.p.existingSavesUnchanged && guh.p.sourceUnchanged, "host/source/save restoration; " + guh.p.error);
                            Debug.Log("PORT_JOURNAL_GUARD100_OK: outcome=" + guh.p.outcome + " captures=" + guh.p.asyncWritten);
                            return false;
                        }
                    default:
                        return false;
                }
                // Nested enumerators are stepped here, so an exception at any depth is caught
                // and recorded before the host is restored.
                while (gvd.Count > 0 && gvc == null)
                {
                    object step = null;
                    bool advanced = false;
                    try
                    {
                        advanced = gvd.Peek().MoveNext();
                        if (advanced) step = gvd.Peek().Current;
                        else (gvd.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception error) { gvc = error; }
                    if (gvc != null) break;
                    if (!advanced) continue;
                    if (step is IEnumerator nested) { gvd.Push(nested); continue; }
                    guf = step;
                    gue = 1;
                    return true;
                }
                if (gvc != null)
                {
                    guh.p.error = gvc.ToString();
                    while (gvd.Count > 0) { try { (gvd.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
                }
                guh.p.outcome = gvc == null && guh.p.completed ? "completed" : "failed";
                gvd = null;
                RestoreAfterJournalGuard100();
                // One frame passes so the holder destroyed by the restore is really gone.
                guf = null;
                gue = 2;
                return true;
            }
        }

        /// <summary>
        /// The journey 191 closure RunJourney191Proof drives: the proof, the input it parks, the
        /// capture batch, and the notice, creature and log handlers it subscribes to the game.
        /// </summary>
        private sealed partial class lq
        {
            public Journey191Proof p;
            public PortApp ecx;
            public EventSystem es;
            public PortQaFrameCapture capture;

            internal void ecy(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Bosses and elites are left out; a kill is never counted as a spawn. The first spawn
            /// records the combat time, and every spawn the most enemies alive at once.
            /// </summary>
            internal void ecz(PortEnemy enemy, bool killed)
            {
                if (enemy == null || enemy.isBoss || enemy.isElite) return;
                if (killed) { p.kills++; return; }
                p.spawns++;
                if (p.spawns == 1) p.firstSpawn = ecx.game.State.combatTimer;
                p.maxAlive = Mathf.Max(p.maxAlive, ecx.game.State.enemies.Count);
            }

            internal void eda(string text, string stackTrace, LogType type)
            {
                if (type == LogType.Exception) p.exceptions++;
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast, then lets one frame pass.
            /// </summary>
            internal IEnumerator edb(string name)
            {
                Canvas.ForceUpdateCanvases();
                Button button = ecx.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                RequireJourney191(button != null, "button present and interactable: " + name);
                RectTransform rect = (RectTransform)button.transform;
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                RequireJourney191(handled == button.gameObject, "first raycast reaches " + name);
                yield return null;
                Canvas.ForceUpdateCanvases();
            }

            /// <summary>
            /// Settles the canvases and queues the native capture of the planned frame with this
            /// index.
            /// </summary>
            internal IEnumerator edc(int index)
            {
                yield return SettleCanvasesForJourney191();
                yield return new WaitForEndOfFrame();
                RequireJourney191(capture.Capture(Path.Combine(p.output, p.frames[index])), p.frames[index] + ": " + capture.Error);
            }

            internal bool edd()
            {
                return ecx.overlay != null && (ecx.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived ?? false);
            }

            internal bool ede()
            {
                return ecx.overlay == null;
            }

            /// <summary>
            /// The journey 191 steps, one capture each: Brisato walking into the fresh camp, the
            /// starter tree once her pages are read, the first enemies of a native hunt, and
            /// Brisato returning to the camp after the hunt is left.
            /// </summary>
            internal IEnumerator edf()
            {
                PortApp app = ecx; PortGame game = app.game;
                p.isolated = game.ProfileSavePath == p.profile && !File.Exists(p.profile);
                RequireJourney191(p.isolated, "own isolated profile");
                yield return edb("Start Journey");
                yield return WaitForJourney191(() => edd() || IntroSkipOffered(app), 10f, "Brisato arrival or intro");
                if (IntroSkipOffered(app))
                {
                    yield return edb("Brisato skip");
                    p.introSaved = !game.JourneyIntroPending && File.Exists(game.ProfileSavePath);
                    yield return WaitForJourney191(edd, 10f, "Brisato walks into the camp");
                }
                p.quietOpening = app.modalId != OpeningModal200;
                yield return edc(0);
                while (edd()) yield return edb("Brisato next");
                RequireJourney191(ede() && game.IsJourney, "journey camp without open overlay");
                p.freeChoice = app.currentScreen == "skillTree" && game.State.achievementStats.upgradesPurchased == 0;
                yield return edc(1);
                p.clicksBefore = game.State.movementClicks;
                yield return edb("Start Combat");
                if (game.State.pendingCombatChoice) yield return edb("Choose buff");
                RequireJourney191(game.State.inCombat, "native hunt started");
                Vector2 start = new Vector2(game.State.player.x, game.State.player.y);
                yield return WaitForJourney191(() => p.spawns > 0 || !game.State.inCombat, 30f, "first enemies");
                yield return edc(2);
                p.distanceMoved = Vector2.Distance(start, new Vector2(game.State.player.x, game.State.player.y));
                p.clicksAfter = game.State.movementClicks;
                if (game.State.inCombat) yield return edb("Exit Combat");
                p.quitHunt = !game.State.inCombat;
                RequireJourney191(p.quitHunt, "native hunt exit");
                float until = Time.realtimeSinceStartup + 10f;
                while (app.modalId != BrisatoCampModal191 && Time.realtimeSinceStartup < until) yield return null;
                p.returned = app.modalId == BrisatoCampModal191 && app.overlay != null;
                p.returnUtility = p.returned && app.overlay.GetComponentsInChildren<Text>(false).Any(t => t.name == "Brisato heading191" && t.text != "BRISATO");
                yield return edc(3);
            }

            static bool IntroSkipOffered(PortApp app)
            {
                return app.overlay != null && app.overlay.GetComponentsInChildren<Button>(false).Any(b => b.name == "Brisato skip" && b.interactable);
            }
        }

        /// <summary>
        /// ra holds the host snapshot of the localization 142 run around its session mb; the run
        /// itself, snapshot and restore included, is RunLocalization142Probe, which MoveNext steps
        /// on its stack.
        /// </summary>
        private sealed partial class ra
        {
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        stack = new Stack<IEnumerator>();
                        stack.Push(owner.RunLocalization142Probe());
                        break;
                    case 1:
                        state = -1;
                        break;
                    default:
                        return false;
                }
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    if (step is IEnumerator nested) { stack.Push(nested); continue; }
                    current = step;
                    state = 1;
                    return true;
                }
                current = null;
                return false;
            }

            object IEnumerator<object>.Current { get { return current; } }

            void IEnumerator.Reset() { throw new NotSupportedException(); }

            object IEnumerator.Current { get { return current; } }
        }
    }
}
