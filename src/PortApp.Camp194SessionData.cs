// The data half of ev (PortApp.Camp194SessionChecks.cs), the camp 194 to 203 session that pv (PortApp.Camp194.cs)
// creates: its fields and handlers, the closure types its body iterator xk holds, and the state
// of xk and xl. The body of xk, the scenario steps themselves, is lost: nothing in its fields, its
// creator or the methods around it says which steps each version runs, so the run stops with
// that reason and pv records it as the proof's error.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class ev
        {
            public PortApp dbe;
            public CampProof194 proof;
            public PortQaFrameCapture capture;
            public EventSystem es;
            public bool useNewWeapon;
            public bool iconOnly;
            public bool scene;
            public bool progression;
            public bool journeyChanges;
            public bool clarity;
            public bool opening;
            public bool balance;
            public bool prizes;
            public bool guardians;

            internal void dbi(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++;
            }

            internal void dbj(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) proof.exceptions++;
            }

            internal sealed partial class xk
            {
                object IEnumerator<object>.Current { get { return this.jkb; } }
                object IEnumerator.Current { get { return this.jkb; } }
                void IEnumerator.Reset() { throw new NotSupportedException(); }

                bool IEnumerator.MoveNext()
                {
                    this.jka = -1;
                    NeedCamp194(false, "camp scenario " + this.jkc.proof.version + " steps are not available in this build");
                    return false;
                }
            }
        }

        private sealed class xl : IEnumerator<object>, IEnumerator, IDisposable
        {
            int jlf;
            object jlh;
            public ev jlg;
            public string name;

            public xl(int a)
            {
                this.jlf = a;
            }

            object IEnumerator<object>.Current { get { return this.jlh; } }
            object IEnumerator.Current { get { return this.jlh; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }

            bool IEnumerator.MoveNext()
            {
                this.jlf = -1;
                NeedCamp194(false, "camp step " + this.name + " is not available in this build");
                return false;
            }
        }

        private sealed class ex { }
        private sealed class ey { }
        private sealed class ez { }
        private sealed class fa { }
        private sealed class fb { }

        private struct fc
        {
            public string sidecar;
            public PortState controlled;
        }
    }
}
