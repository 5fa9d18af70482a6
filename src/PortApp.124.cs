// PortApp members that PortApp.88, PortApp.92 and PortApp.96 call and that were defined nowhere.
using System;
using System.IO;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// The build choice 160 run owns the files of its own profile family in the output, the
        /// ones named after "build160-".
        /// </summary>
        private static bool IsBuild160OwnedFile(string path)
        {
            return Path.GetFileName(path).StartsWith("build160-", StringComparison.Ordinal);
        }
    }
}
