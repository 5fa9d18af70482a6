// The creators of the technique 205 and Theriz 94 iterators Technique205MatrixRoutine and Theriz94HostRoutine (PortApp.Theriz94Technique205.cs), the
// closure Technique205Run that Technique205MatrixRoutine runs (its fields, the weapon release/impact, notice and log handlers, and
// RunBody, the technique matrix body), the stepping half of the tutorial 132 iterator TutorialPractice132Routine, and the
// missing half of the fragment rs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunTechnique205Matrix()
        {
            Technique205MatrixRoutine run = new Technique205MatrixRoutine(0);
            run.app = this;
            return run;
        }

        private IEnumerator RunTheriz94Scenario(string directory)
        {
            Theriz94HostRoutine run = new Theriz94HostRoutine(0);
            run.app = this;
            run.directory = directory;
            return run;
        }

        private sealed partial class Technique205Run
        {
            public PortApp cxe;
            public string[] args;
            public TechniqueProof205 proof;
            public EventSystem es;
            public PortQaFrameCapture capture;
            public string active;
            public int firstFrame = -1;
            public List<PortProjectile> shots = new List<PortProjectile>();
            public List<float> hits = new List<float>();
            public Vector2 firstDirection;
            public PortProjectile lead;

            /// <summary>
            /// A native release of the weapon under test: the first one fixes the frame, the
            /// direction and the lead projectile the turn is measured on.
            /// </summary>
            internal void RecordRelease(PortOrbital orbital, PortProjectile shot)
            {
                if (orbital == null || shot == null || orbital.weaponId != active) return;
                shots.Add(shot);
                if (firstFrame < 0)
                {
                    firstFrame = Time.frameCount;
                    firstDirection = new Vector2(shot.vx, shot.vy);
                    lead = shot;
                }
            }

            internal void RecordImpact(PortProjectile shot, Vector2 point, float damage)
            {
                if (shot != null && shot.weaponId == active) hits.Add(damage);
            }

            internal void RecordNotice(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++;
            }

            internal void RecordLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) proof.exceptions++;
            }

            internal IEnumerator RunBody()
            {
                return RunTechniqueProof205();
            }
        }

        /// <summary>
        /// TutorialPractice132Routine holds the host snapshot of the tutorial practice 132 run around its closure Tutorial132Session; the
        /// run itself, snapshot and restore included, is RunTutorialPractice132Isolated, which
        /// MoveNext steps on its stack.
        /// </summary>
        private sealed partial class TutorialPractice132Routine
        {
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        routines = new Stack<IEnumerator>();
                        routines.Push(host.RunTutorialPractice132Isolated(directory));
                        break;
                    case 1:
                        state = -1;
                        break;
                    default:
                        return false;
                }
                while (routines.Count > 0)
                {
                    IEnumerator top = routines.Peek();
                    if (!top.MoveNext()) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    if (step is IEnumerator nested) { routines.Push(nested); continue; }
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

        /// <summary>
        /// rs is a fragment: only its Current and Reset survive, no creator names it and no field
        /// or method around it tells of a step, so the completed enumerator ends at once.
        /// </summary>
        private sealed partial class rs
        {
            private int state;
            private object current;

            public rs(int state) { this.state = state; }

            void IDisposable.Dispose() { }

            bool IEnumerator.MoveNext()
            {
                state = -1;
                current = null;
                return false;
            }
        }
    }
}
