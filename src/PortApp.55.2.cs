// The failure dump paths of the start journey 170 proof (Start170Proof, PortApp.55.cs and PortApp.56.cs),
// which RunStart170Proof (PortApp.2.2.cs) leaves out of the owned files.
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Proof
        {
            public string failureStatePath;
            public string failureStatsPath;
        }
    }
}
