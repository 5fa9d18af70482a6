// The state half of pu (PortApp.Camp194.cs), the iterator of RunCamp194Probe: it hands the Camp194
// run pv to the frame loop once and ends when that run ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        private IEnumerator RunCamp194Probe()
        {
            return new pu(0) { fgu = this };
        }

        private sealed partial class pu
        {
            int fgs; object fgt; public PortApp fgu;
            public pu(int state) { fgs = state; }
            object IEnumerator<object>.Current { get { return fgt; } }
            void IDisposable.Dispose() { }
            bool IEnumerator.MoveNext()
            {
                switch (fgs)
                {
                    case 0: fgs = -1; fgt = new pv(0) { fjt = fgu }; fgs = 1; return true;
                    case 1: fgs = -1; return false;
                }
                return false;
            }
        }
    }
}
