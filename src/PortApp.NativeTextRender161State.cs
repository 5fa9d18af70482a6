// The state half of rg (PortApp.NativeTextRender161.cs), the native text-render 161 iterator: its fields, the
// constructor, Dispose (its MoveNext holds no finally, so there is nothing to unwind), and its
// creator RunNativeTextRender161Probe; the stepping half of the postgame 110 iterator ri; and the
// scopes nc and nd of the onboarding 81 iterator rh.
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
            rg run = new rg(0);
            run.hhx = this;
            return run;
        }

        private sealed partial class rg
        {
            private int hhv;
            private object hhw;
            public PortApp hhx;
            private mw hhy;
            private string hhz;
            private PortState hia;
            private PortLegacyJourney hib;
            private PortFieldJournal hic;
            private PortExcavation hid;
            private PortFieldTrail hie;
            private Exception hif;
            private Action<string> hig;
            private Action<string> hih;
            private Application.LogCallback hii;
            private Stack<IEnumerator> hij;

            [DebuggerHidden]
            public rg(int state) { hhv = state; }

            [DebuggerHidden]
            void IDisposable.Dispose() { }
        }

        /// <summary>
        /// ri holds the host snapshot of the postgame 110 run around its session ni; the run itself,
        /// snapshot and restore included, is Postgame110Proof, which MoveNext steps on its stack.
        /// </summary>
        private sealed partial class ri
        {
            bool IEnumerator.MoveNext()
            {
                switch (hlc)
                {
                    case 0:
                        hlc = -1;
                        hng = new Stack<IEnumerator>();
                        hng.Push(hle.Postgame110Proof(directory));
                        break;
                    case 1:
                        hlc = -1;
                        break;
                    default:
                        return false;
                }
                while (hng.Count > 0)
                {
                    IEnumerator top = hng.Peek();
                    if (!top.MoveNext()) { (hng.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    if (step is IEnumerator nested) { hng.Push(nested); continue; }
                    hld = step;
                    hlc = 1;
                    return true;
                }
                hld = null;
                return false;
            }

            object IEnumerator<object>.Current { [DebuggerHidden] get { return hld; } }

            [DebuggerHidden]
            void IEnumerator.Reset() { throw new NotSupportedException(); }

            object IEnumerator.Current { [DebuggerHidden] get { return hld; } }
        }

        /// <summary>
        /// The onboarding 81 closure rh keeps as its scope: the proof and the source check it
        /// applies to each hash-pinned source file.
        /// </summary>
        private sealed class nc
        {
            public Onboarding81Proof p;

            internal bool eim(ApexSourceReceipt source)
            {
                string path = System.IO.Path.Combine(p.sourceDirectory, source.name);
                return System.IO.File.Exists(path) && ProgressionSha256(path) == source.sha256;
            }
        }

        /// <summary>
        /// The per-step scope rh keeps; nothing of it is read outside the lost step body.
        /// </summary>
        private sealed class nd
        {
        }
    }
}
