using System;
using System.Collections.Generic;

namespace AlbeTec
{
    /// <summary>
    /// The field journal file, version 1: exactly "version" and "records" (PortJournalJson100).
    /// </summary>
    [Serializable]
    public sealed class PortJournalSave
    {
        public int version = 1;
        public List<PortCreatureRecord> records = new List<PortCreatureRecord>();
    }
}
