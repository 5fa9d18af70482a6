/*
 * Holds save data as public serializable counters, flags and four 20-entry arrays, with version
 * and stage starting at 1.
 */
using System;

namespace AlbeTec {

[Serializable]
public sealed class PortDigSave {
    public int version = 1;
    public int brushLevel;
    public int completed;
    public int attempts;
    public int stage = 1;
    public string runId;
    public int energy;
    public int probes;
    public int found;
    public bool active;
    public bool complete;
    public bool rewarded;
    /// <summary>
    /// All four arrays start with 20 entries, so code that indexes them together relies on them
    /// keeping the same length.
    /// </summary>
    public int[] cells = new int[20];
    public bool[] revealed = new bool[20];
    public bool[] scanned = new bool[20];
    public bool[] marked = new bool[20];
}

}
