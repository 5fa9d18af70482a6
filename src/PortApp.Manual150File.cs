/*
 * Holds one output file's path, its ProgressionSha256 hash text and its length in bytes, for the
 * proof's owned-file list.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        sealed class Manual150File
        {
            public string path;
            public string sha256;
            public long bytes;
        }
    }
}
