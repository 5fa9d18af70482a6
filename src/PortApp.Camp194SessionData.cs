// The data half of Camp194Session (PortApp.Camp194SessionChecks.cs), the camp 194 to 203 session that Camp194HostRoutine (PortApp.Camp194.cs)
// creates: its fields and handlers, the closure types its body iterator Camp194ScenarioRoutine holds, and the state
// of Camp194ScenarioRoutine and Camp194StepRoutine. The body of Camp194ScenarioRoutine, the scenario steps themselves, is lost: nothing in its fields, its
// creator or the methods around it says which steps each version runs, so the run stops with
// that reason and Camp194HostRoutine records it as the proof's error.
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
        private sealed partial class Camp194Session
        {
            public PortApp app;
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

            internal void OnNotice(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++;
            }

            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) proof.exceptions++;
            }

            internal sealed partial class Camp194ScenarioRoutine
            {
                object IEnumerator<object>.Current { get { return this.current; } }
                object IEnumerator.Current { get { return this.current; } }
                void IEnumerator.Reset() { throw new NotSupportedException(); }

                bool IEnumerator.MoveNext()
                {
                    this.state = -1;
                    NeedCamp194(false, "camp scenario " + this.session.proof.version + " steps are not available in this build");
                    return false;
                }
            }
        }

        private sealed class Camp194StepRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            int state;
            object current;
            public Camp194Session session;
            public string name;

            public Camp194StepRoutine(int a)
            {
                this.state = a;
            }

            object IEnumerator<object>.Current { get { return this.current; } }
            object IEnumerator.Current { get { return this.current; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }

            bool IEnumerator.MoveNext()
            {
                this.state = -1;
                NeedCamp194(false, "camp step " + this.name + " is not available in this build");
                return false;
            }
        }

        private sealed class ex { }
        private sealed class ey { }
        private sealed class ez { }
        private sealed class fa { }
        private sealed class fb { }

        private struct Camp194StageFixture
        {
            public string sidecar;
            public PortState controlled;
        }
    }
}
