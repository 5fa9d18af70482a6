using System;

namespace AlbeTec
{
    /// <summary>
    /// One field journal entry: a creature id (type, variant or "boss" plus stage) with how often
    /// it was met and defeated.
    /// </summary>
    [Serializable]
    public sealed class PortCreatureRecord
    {
        public string id;
        public int encounters;
        public int defeats;
    }
}
