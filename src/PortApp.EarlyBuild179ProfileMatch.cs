// The member of EarlyBuildRun that only its decompiled half (PortApp.EarlyBuild179Checks.cs) calls: the
// profile-checkpoint test FinalCheckpointAndReload records before and after the private reload.
using System.IO;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarlyBuildRun
        {
            /// <summary>
            /// The profile file on disk holds exactly the fixture's state in RAM.
            /// </summary>
            bool ProfileMatchesState()
            {
                return File.Exists(p.profile) && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile))) == JsonUtility.ToJson(fixture.State);
            }
        }
    }
}
