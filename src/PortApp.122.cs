// PortApp members that helper E2 (PortApp.94, .97, .98) found defined nowhere: the entry SmokeRun
// selects with -portHuntReport124Only, which leads to the game's own hunt report 124 run
// (RunHunt124Presentation, PortApp.103.cs).
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunHunt124Probe(string directory)
        {
            yield return RunHunt124Presentation(directory);
        }
    }
}
