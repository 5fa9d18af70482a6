// The data half of Hunt124Session (PortApp.Journal100.cs): the fields its frame capture reads and the
// wall-clock stamp it takes before each frame row.
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Hunt124Session
        {
            public Hunt124Proof p;
            public PortApp app;
            public PortGame fixture;
            public PortQaFrameCapture captures;
            public string output;
            public float started;

            private void Stamp()
            {
                p.wallSeconds = Time.realtimeSinceStartup - started;
            }
        }
    }
}
