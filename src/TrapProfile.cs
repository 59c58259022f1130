/*
 * Defines the serializable ledger of trap state and the pure rules that advance it. Step runs a
 * per-trap sequence handshake: a finished attempt sets Pending and increments Sequence, and the
 * trap stays pending until an acknowledgement equal to Sequence arrives, which schedules the next
 * attempt. Successful catches are logged as harvests, and harvests within range and the recovery
 * window deplete the local stock. Skill shortens the interval and lowers the chance of losing
 * bait.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreTec.FishAttractor
{
    public sealed class TrapProfile { public float Skill; public string Name = ""; public HashSet<string> Fish = new HashSet<string>(StringComparer.Ordinal); }
    public sealed class TrapHarvest { public float X, Z, Y; public double Time; }
    /// <summary>
    /// Sequence counts finished attempts; Due uses the same time unit as the now passed to Step.
    /// </summary>
    public sealed class TrapAttempt { public long Sequence; public double Due; public bool Lost, Pending; public string Fish = "", Bait = ""; }
    public sealed class TrapLedger
    {
        public int Version = 1;
        public Dictionary<long, TrapProfile> Profiles = new Dictionary<long, TrapProfile>();
        public Dictionary<string, TrapAttempt> Traps = new Dictionary<string, TrapAttempt>();
        public List<TrapHarvest> Harvests = new List<TrapHarvest>();
    }
    public static class TrapEconomy
    {
        /// <summary>
        /// Allows 3 recent catches within 20 m horizontally; a harvest stops counting once Recovery
        /// (1800) has passed.
        /// </summary>
        public const float Range = 20f; public const int Stock = 3; public const double Recovery = 1800d;
        /// <summary>
        /// Clamps skill to 0 through 100; NaN and infinite values become 0.
        /// </summary>
        public static float Skill(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(100f, value)); }
        public static double Interval(float skill)
        {
            double s = Skill(skill);
            // Skill 0 gives 900, skill 50 gives 720 and skill 100 gives 600, so the two slopes
            // meet at 50.
            return s <= 50d ? 900d - s * 3.6d : 720d - (s - 50d) * 2.4d;
        }
        /// <summary>
        /// Loss chance falls from 0.25 at skill 0 to 0.15 at skill 100.
        /// </summary>
        public static double Loss(float skill) { return 0.25d - Skill(skill) * 0.001d; }
        public static bool Eligible(bool correctBait, bool discovered, int nativeBiomes, int currentBiome)
        { return correctBait && (discovered || (nativeBiomes & currentBiome) != 0); }
        public static bool UnlockOnCollection(int before, int after, int catchCredits)
        { return after > before && catchCredits > 0; }
        public static bool Nearby(float x, float z, float y, float bx, float bz, float by)
        { double dx=x-bx, dz=z-bz; return Math.Abs(y-by) < 100f && dx*dx + dz*dz <= Range*Range; }
        public static int Available(TrapLedger ledger, float x, float z, float y, double now)
        { return Math.Max(0, Stock - ledger.Harvests.Count(h => h.Time > now - Recovery && Nearby(x, z, y, h.X, h.Z, h.Y))); }
        public static TrapAttempt Step(TrapLedger ledger, string id, long ack, float x, float z, float y, double now, float skill, bool ready, string bait,
            string[] fish, float[] weights, double lossRoll, float fishRoll, out string status)
        {
            // Expired harvests are removed from the ledger itself.
            ledger.Harvests.RemoveAll(h => h.Time <= now - Recovery);
            TrapAttempt a; if (!ledger.Traps.TryGetValue(id, out a)) ledger.Traps[id] = a = new TrapAttempt();
            // An acknowledgement above the stored sequence throws instead of adjusting the ledger.
            if (ack > a.Sequence) throw new InvalidOperationException("Trap receipt is newer than the world ledger; restore matching saves.");
            // A matching acknowledgement clears the attempt and schedules the next one a full
            // interval from now.
            if (a.Pending && ack == a.Sequence) { a.Pending = false; a.Due = now + Interval(skill); a.Fish = ""; a.Bait = ""; a.Lost = false; }
            if (a.Pending) { status = "Catch waiting for collection into trap"; return a; }
            // When not ready, the due time is kept, so an attempt can fire as soon as readiness
            // returns.
            if (!ready || fish.Length == 0) { status = "Waiting for suitable water, eligible bait, storage or owner data"; return a; }
            if (a.Due == 0d) { a.Due = now + Interval(skill); status = "Fishing"; return a; }
            if (now < a.Due) { status = "Fishing"; return a; }
            // A scarce stock changes neither the due time nor the bait, and the check repeats on
            // every call.
            if (Available(ledger, x, z, y, now) == 0) { status = "Fish are scarce - waiting for recovery"; return a; }
            int selected = TrapRules.Choose(fishRoll, weights); if (selected < 0) { status = "No eligible fish"; return a; }
            // Lost bait still increments Sequence and sets Pending, so it also needs an
            // acknowledgement.
            a.Sequence++; a.Pending = true; a.Bait = bait; a.Lost = lossRoll < Loss(skill); a.Fish = a.Lost ? "" : fish[selected];
            // Only real catches count against the local stock.
            if (!a.Lost) ledger.Harvests.Add(new TrapHarvest { X = x, Z = z, Y = y, Time = now });
            status = a.Lost ? "Bait lost - no catch" : "Fish caught"; return a;
        }
    }
}
