// PortState members that the UI reads and the first files never declared (shared by every part;
// append only).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortState
    {
        public List<string> disabledAchievementIds = new List<string>();
    }
}
