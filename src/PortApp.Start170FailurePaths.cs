// The failure dump paths of the start journey 170 proof (Start170Proof, PortApp.ProofsReplayToStart.cs and PortApp.ProofsStartToWeapon.cs),
// which RunStart170Proof (PortApp.Start170Proof.cs) leaves out of the owned files.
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
