// The state half of qw (PortApp.104.cs), the journal-guard 100 iterator: the host snapshot its
// RestoreAfterJournalGuard100 puts back, the constructor, MoveNext driving Journal100Session.Run
// on an explicit stack, Dispose, and its creator RunJournalGuard100Probe; lq, the journey 191
// closure of RunJourney191Proof (fields and handlers); and the stepping half of ra.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
