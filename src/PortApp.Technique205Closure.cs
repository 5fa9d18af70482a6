// The creators of the technique 205 and Theriz 94 iterators rt and rv (PortApp.Theriz94Technique205.cs), the
// closure dy that rt runs (its fields, the weapon release/impact, notice and log handlers, and
// cxp, the technique matrix body), the stepping half of the tutorial 132 iterator rw, and the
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
            rt run = new rt(0);
            run.ido = this;
            return run;
        }

        private IEnumerator RunTheriz94Scenario(string directory)
        {
            rv run = new rv(0);
            run.ifa = this;
            run.directory = directory;
            return run;
        }

        private sealed partial class dy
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
            internal void cxj(PortOrbital orbital, PortProjectile shot)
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

            internal void cxk(PortProjectile shot, Vector2 point, float damage)
            {
                if (shot != null && shot.weaponId == active) hits.Add(damage);
            }

            internal void cxl(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++;
            }

            internal void cxm(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) proof.exceptions++;
            }

            internal IEnumerator cxp()
            {
                return RunTechniqueProof205();
            }
        }

        /// <summary>
        /// rw holds the host snapshot of the tutorial practice 132 run around its closure et; the
        /// run itself, snapshot and restore included, is RunTutorialPractice132Isolated, which
        /// MoveNext steps on its stack.
        /// </summary>
        private sealed partial class rw
        {
            bool IEnumerator.MoveNext()
            {
                switch (ifz)
                {
                    case 0:
                        ifz = -1;
                        iih = new Stack<IEnumerator>();
                        iih.Push(igb.RunTutorialPractice132Isolated(directory));
                        break;
                    case 1:
                        ifz = -1;
                        break;
                    default:
                        return false;
                }
                while (iih.Count > 0)
                {
                    IEnumerator top = iih.Peek();
                    if (!top.MoveNext()) { (iih.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    if (step is IEnumerator nested) { iih.Push(nested); continue; }
                    iga = step;
                    ifz = 1;
                    return true;
                }
                iga = null;
                return false;
            }

            object IEnumerator<object>.Current { get { return iga; } }

            void IEnumerator.Reset() { throw new NotSupportedException(); }

            object IEnumerator.Current { get { return iga; } }
        }

        /// <summary>
        /// rs is a fragment: only its Current and Reset survive, no creator names it and no field
        /// or method around it tells of a step, so the completed enumerator ends at once.
        /// </summary>
        private sealed partial class rs
        {
            private int ian;
            private object iao;

            public rs(int state) { ian = state; }

            void IDisposable.Dispose() { }

            bool IEnumerator.MoveNext()
            {
                ian = -1;
                iao = null;
                return false;
            }
        }
    }
}
