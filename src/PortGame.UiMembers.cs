// PortGame members that the UI calls and the first files never declared (shared by every part;
// append only).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortGame : MonoBehaviour
    {
        /// <summary>
        /// Switches the notification bell of one achievement row (the 🔔/🔕 button of the
        /// achievements list) and saves the profile.
        /// </summary>
        public void ToggleAchievementDisabled(string id)
        {
            if (!State.disabledAchievementIds.Remove(id)) State.disabledAchievementIds.Add(id);
            Save();
        }
    }
}
