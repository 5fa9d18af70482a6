/*
 * Immutable diagnostic copy of a timed frost window: its run token, phase, window index, current
 * and next centers, timers, arming and suspension flags, and pulse counts. Only the internal
 * constructor sets it, and Radius is always 72 whatever the caller passes.
 */
using UnityEngine;

namespace AlbeTec
{
    /// <summary>Diagnostic copy of the timed Glacial Heartbeat; not Core truth.</summary>
    public readonly struct PortFrostWindowSnapshot126
    {
        public long RunToken { get; }
        public PortFrostWindowPhase126 Phase
        {
            get;
        }
        public int WindowIndex { get; }
        public Vector2 Center { get; }
        public Vector2 NextCenter { get; }
        public float Radius { get; }
        public float Seconds { get; }
        public bool Armed { get; }
        public bool Suspended { get; }
        public int Pulses { get; }
        public int LastAffected { get; }
        public int TotalAffected { get; }
        public Vector2 LastPulseCenter { get; }
        public float PulseAge { get; }
        public string Reason { get; }
        /// <summary>
        /// Copies each argument into its property. Radius takes no argument and is fixed at 72.
        /// </summary>
        internal PortFrostWindowSnapshot126(long token, PortFrostWindowPhase126 phase,
            int index, Vector2 center, Vector2 next, float seconds, bool armed,
            bool suspended, int pulses, int lastAffected, int totalAffected,
            Vector2 lastPulse, float pulseAge, string reason)
        {
            RunToken = token; Phase = phase; WindowIndex = index; Center = center;
            NextCenter = next; Radius = 72f; Seconds = seconds; Armed = armed;
            Suspended = suspended; Pulses = pulses; LastAffected = lastAffected;
            TotalAffected = totalAffected; LastPulseCenter = lastPulse;
            PulseAge = pulseAge; Reason = reason;
        }
    }
}
