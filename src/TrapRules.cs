/*
 * Pure helpers deciding whether a trap may catch and picking a weighted random index.
 */
namespace SolreTec.FishAttractor
{
    public static class TrapRules
    {
        public static bool CanCatch(int count, int limit, bool inUse, bool hasSpace, bool hasBait, long now, long due)
        {
            // Due must be scheduled (above 0) and reached.
            return hasBait && !inUse && hasSpace && count < limit && due > 0 && now >= due;
        }
        public static int Choose(float unit, float[] weights)
        {
            float total = 0f;
            for (int i = 0; i < weights.Length; i++) if (weights[i] > 0f) total += weights[i];
            if (total <= 0f) return -1;
            // Weights [1, 0, 3] give a total of 4. A unit of 0.5 gives a point of 2, which stays
            // non-negative after index 0 and falls to -2 at index 2, so index 2 is chosen. A unit
            // of 0.2 chooses index 0.
            float point = unit * total;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0f) continue;
                point -= weights[i];
                if (point < 0f) return i;
            }
            // When the point never drops below zero, for example with a unit of 1, the last
            // positive weight is chosen.
            for (int i = weights.Length - 1; i >= 0; i--) if (weights[i] > 0f) return i;
            return -1;
        }
    }
}
