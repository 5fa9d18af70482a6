// Copies of field journal creature records, so two record lists can be compared by their
// serialized form without sharing instances.
using UnityEngine;

namespace AlbeTec
{
    public static class PortCreature
    {
        public static PortCreatureRecord Clone(PortCreatureRecord record)
        {
            return record == null ? null : JsonUtility.FromJson<PortCreatureRecord>(JsonUtility.ToJson(record));
        }
    }
}
