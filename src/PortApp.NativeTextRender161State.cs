// The state half of NativeTextRender161Routine (PortApp.NativeTextRender161.cs), the native text-render 161 iterator: its fields, the
// constructor, Dispose (its MoveNext holds no finally, so there is nothing to unwind), and its
// creator RunNativeTextRender161Probe; the stepping half of the postgame 110 iterator Postgame110Routine; and the
// scopes Onboarding81Scope and Onboarding81StepScope of the onboarding 81 iterator Onboarding81Routine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunNativeTextRender161Probe()
        {
            NativeTextRender161Routine run = new NativeTextRender161Routine(0);
            run.host = this;
            return run;
        }

        private sealed partial class NativeTextRender161Routine
        {
            private int state;
            private object current;
            public PortApp host;
            private TextRender161Session session;
            private string proofPath;
            private PortState originalState;
            private PortLegacyJourney originalLegacyJourney;
            private PortFieldJournal originalFieldJournal;
            private PortExcavation originalExcavation;
            private PortFieldTrail originalFieldTrail;
            private Exception failure;
            private Action<string> noticeHandler;
            private Action<string> combatHandler;
            private Application.LogCallback logHandler;
            private Stack<IEnumerator> nestedRoutines;

            [DebuggerHidden]
            public NativeTextRender161Routine(int state) { this.state = state; }

            [DebuggerHidden]
            void IDisposable.Dispose() { }
        }

        /// <summary>
        /// Postgame110Routine holds the host snapshot of the postgame 110 run around its session Postgame110Session; the run itself,
        /// snapshot and restore included, is Postgame110Proof, which MoveNext steps on its stack.
        /// </summary>
        private sealed partial class Postgame110Routine
        {
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        nestedRoutines = new Stack<IEnumerator>();
                        nestedRoutines.Push(app.Postgame110Proof(directory));
                        break;
                    case 1:
                        state = -1;
                        break;
                    default:
                        return false;
                }
                while (nestedRoutines.Count > 0)
                {
                    IEnumerator top = nestedRoutines.Peek();
                    if (!top.MoveNext()) { (nestedRoutines.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    if (step is IEnumerator nested) { nestedRoutines.Push(nested); continue; }
                    current = step;
                    state = 1;
                    return true;
                }
                current = null;
                return false;
            }

            object IEnumerator<object>.Current { [DebuggerHidden] get { return current; } }

            [DebuggerHidden]
            void IEnumerator.Reset() { throw new NotSupportedException(); }

            object IEnumerator.Current { [DebuggerHidden] get { return current; } }
        }

        /// <summary>
        /// The onboarding 81 closure Onboarding81Routine keeps as its scope: the proof and the source check it
        /// applies to each hash-pinned source file.
        /// </summary>
        private sealed class Onboarding81Scope
        {
            public Onboarding81Proof p;

            internal bool SourceUnchanged(ApexSourceReceipt source)
            {
                string path = System.IO.Path.Combine(p.sourceDirectory, source.name);
                return System.IO.File.Exists(path) && ProgressionSha256(path) == source.sha256;
            }
        }

        /// <summary>
        /// The per-step scope Onboarding81Routine keeps; nothing of it is read outside the lost step body.
        /// </summary>
        private sealed class Onboarding81StepScope
        {
        }
    }
}
