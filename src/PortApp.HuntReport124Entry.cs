// The PortApp entry that SmokeRun selects with -portHuntReport124Only. The hunt report 124 run's
// body is not in this build (its session Hunt124Session, PortApp.Journal100.cs, keeps only CaptureFrame;
// RunHunt124Presentation in PortApp.HuntReport124Presentation.cs is another program's), so the entry fails.
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunHunt124Probe(string directory)
        {
            Hunt124Require(false, "the hunt report 124 run's body is not in this build (Hunt124Session keeps only CaptureFrame); no proof written to " + directory);
            yield break;
        }
    }
}
