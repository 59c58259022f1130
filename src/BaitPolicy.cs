/*
 * Static rules for bait and trap timing. A fixed meat list plus a comma-separated extras string
 * decides which items count as bait. Bait lists are stored as one '|'-joined string and read back
 * the same way. Two predicates decide whether an attempt is due and whether sampled water is deep
 * enough and close enough to use.
 */
using System;
using System.Collections.Generic;

namespace SolreTec.FishAttractor
{
    public static class BaitPolicy
    {
        public static readonly string[] DefaultMeats =
        {
            "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat",
            "HareMeat", "ChickenMeat", "SerpentMeat", "SeekerMeat",
            "AsksvinMeat", "VoltureMeat", "FishRaw",
        };

        /// <summary>
        /// Matching is ordinal and case-sensitive. Extras entries are trimmed and blank ones
        /// skipped, so extras " Foo, ,Bar" accepts Foo and Bar, and null extras leaves only the
        /// defaults.
        /// </summary>
        public static bool Allowed(string prefab, string extras)
        {
            foreach (string meat in DefaultMeats)
                if (string.Equals(prefab, meat, StringComparison.Ordinal))
                    return true;
            foreach (string item in (extras ?? "").Split(','))
                if (item.Trim().Length > 0 && string.Equals(prefab, item.Trim(), StringComparison.Ordinal))
                    return true;
            return false;
        }

        public static List<string> Read(string stored)
        {
            List<string> bait = new List<string>();
            // Empty segments are dropped, so "A||B" reads as A and B, and null or "" gives an
            // empty list.
            foreach (string item in (stored ?? "").Split('|'))
                if (item.Length > 0)
                    bait.Add(item);
            return bait;
        }

        public static string Write(List<string> bait)
        {
            return string.Join("|", bait.ToArray());
        }

        public static bool Ready(int bait, int nearby, int limit, long now, long due)
        {
            // A due of zero or less means nothing is scheduled. For example, bait 2, nearby 1,
            // limit 3, now 100 and due 90 gives true.
            return bait > 0 && nearby < limit && due > 0 && now >= due;
        }

        /// <summary>
        /// Example: level 30, ground 27, depth 2 and station 31 passes, since there are 3 of water
        /// and the level is 1 from the station height.
        /// </summary>
        public static bool WaterSuitable(
            float level, float ground, float depth, float stationY)
        {
            return !float.IsNaN(level) &&
                !float.IsInfinity(level) &&
                level > -1000f &&
                level - ground >= depth &&
                Math.Abs(stationY - level) <= 4f;
        }
    }
}
