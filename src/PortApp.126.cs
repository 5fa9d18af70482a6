// PortApp members that helper G found defined nowhere: the entry SmokeRun calls for
// -portClaim162Only. The earned claim 162 run (FinishClaim162Native with its session Claim162Run)
// is not in this build (PortApp.93.Foreign.cs), so the entry fails.
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        IEnumerator FinishClaim162Native()
        {
            RequireClaim162(false, "the earned claim 162 run is not in this build (FinishClaim162Native and its session Claim162Run, PortApp.93.Foreign.cs); no proof written to " + claimOutput162);
            yield break;
        }
    }
}
