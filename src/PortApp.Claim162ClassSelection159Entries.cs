// The entries SmokeRun calls for -portClaim162Only and -portClassSelection159Only. Their runs are not in this
// build (README): RunClaim162Probe and RunClassSelection159Probe (PortApp.ClassSelectionProbes.Foreign.cs) need a profile subsystem that
// exists nowhere, and the game's own runs FinishClaim162Native (PortApp.Claim162Native.cs, its session Claim162Run is lost)
// and Class159SelectionTransaction (PortApp.ClassSelection159.cs, another program's types) can't be built, so each entry fails.
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        IEnumerator RunClaim162Probe()
        {
            RequireClaim162(false, "the earned claim 162 run is not in this build (FinishClaim162Native and its session Claim162Run, PortApp.Claim162Native.cs); no proof written to " + claimOutput162);
            yield break;
        }

        IEnumerator RunClassSelection159Probe()
        {
            RequireClassSelection159(false, "the class selection 159 run is not in this build (Class159SelectionTransaction, PortApp.ClassSelection159.cs); no proof written to " + classOutput159);
            yield break;
        }
    }
}
