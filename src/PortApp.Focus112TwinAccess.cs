/*
 * Checks a feature/flag pair against the app's previously recorded access map, matching only when
 * that feature was stored with the same flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Focus112Twin
        {
            internal bool MatchesPreviousAccess(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool previous;
                // A feature missing from the map gives false, even when the entry's flag is false.
                return app.previousAccess81.TryGetValue(entry.Key, out previous) && previous == entry.Value;
            }
        }
    }
}
