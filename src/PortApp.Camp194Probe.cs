// The state half of Camp194ProbeRoutine (PortApp.Camp194.cs), the iterator of RunCamp194Probe: it hands the Camp194
// run Camp194HostRoutine to the frame loop once and ends when that run ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        private IEnumerator RunCamp194Probe()
        {
            return new Camp194ProbeRoutine(0) { app = this };
        }

        private sealed partial class Camp194ProbeRoutine
        {
            int state; object current; public PortApp app;
            public Camp194ProbeRoutine(int state) { this.state = state; }
            object IEnumerator<object>.Current { get { return current; } }
            void IDisposable.Dispose() { }
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0: state = -1; current = new Camp194HostRoutine(0) { host = app }; state = 1; return true;
                    case 1: state = -1; return false;
                }
                return false;
            }
        }
    }
}
