/*
 * Tracks, per player, which fish species are unlocked for fish traps, stored as a sorted
 * comma-joined list in the player's custom data. A species is learned when the local player
 * catches it on a rod or moves it from a locally owned trap's inventory into their own. Each new
 * species shows a message and republishes the profile through TrapService. Harmony patches supply
 * these triggers and also append trap details to container hover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolreTec.FishAttractor
{
    internal static class TrapDiscovery
    {
        internal const string Key = "oct_fishtrap_discovered_v1";
        internal static HashSet<string> Known(Player p)
        {
            // A missing key yields an empty set; empty entries are skipped and names compare
            // ordinally.
            string s; return new HashSet<string>(p.m_customData.TryGetValue(Key, out s) ? s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0], StringComparer.Ordinal);
        }
        internal static void Learn(Player p, string fish)
        {
            // Acts only for the local player and recognised fish; an already known fish returns
            // with no message and no publish.
            if (!p || p != Player.m_localPlayer || !FishTrap.IsFish(fish)) return;
            var known = Known(p); if (!known.Add(fish)) return;
            // Sorting keeps the stored string the same for the same set of species.
            p.m_customData[Key] = string.Join(",", known.OrderBy(x => x));
            p.Message(MessageHud.MessageType.TopLeft, "Fish trap species unlocked: " + FishTrap.FishName(fish));
            TrapService.Instance.PublishProfile(true);
        }
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class RodCatch
        {
            /// <summary>
            /// The fish's item name is captured before Catch runs, and only when the catcher is the
            /// local player; it reaches Postfix through __state.
            /// </summary>
            private static void Prefix(Fish __0, Character __1, out string __state)
            { __state = __0 && __1 == Player.m_localPlayer ? FishTrap.ItemName(__0) : null; }
            /// <summary>
            /// Learns only when Catch returned a non-empty result.
            /// </summary>
            private static void Postfix(string __state, string __result)
            { if (!string.IsNullOrEmpty(__state) && !string.IsNullOrEmpty(__result)) Learn(Player.m_localPlayer, __state); }
        }
        [HarmonyPatch]
        private static class Collected
        {
            /// <summary>
            /// While an outer transfer is being tracked, this flag stops nested patched calls on
            /// the same thread from taking their own snapshot.
            /// </summary>
            [ThreadStatic] private static bool tracking;
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Targets every public instance overload of the three transfer methods whose first
                // parameter is the source Inventory.
                return typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => (m.Name == "MoveItemToThis" || m.Name == "MoveAll" || m.Name == "StackAll") &&
                        m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(Inventory)).Cast<MethodBase>();
            }
            private sealed class Transfer { internal Dictionary<string, int> Before, Credits; }
            private static void Prefix(Inventory __instance, Inventory __0, out Transfer __state)
            {
                __state = null; var player = Player.m_localPlayer;
                // Only transfers into the local player's inventory are tracked.
                if (tracking || !player || player.GetInventory() != __instance) return;
                // The source must be the inventory of a loaded trap owned by this client.
                var trap = FishTrap.Loaded.FirstOrDefault(t => t.Inventory == __0); if (!trap || !trap.View.IsOwner()) return;
                __state = new Transfer { Before = Counts(__instance), Credits = trap.Credits() }; tracking = true;
            }
            private static void Postfix(Inventory __instance, Transfer __state)
            {
                if (__state == null) return;
                foreach (var after in Counts(__instance))
                {
                    int before, credit; __state.Before.TryGetValue(after.Key, out before); __state.Credits.TryGetValue(after.Key, out credit);
                    // A species is learned when its count rose and the trap held credit for it.
                    // Before 0, after 2 and credit 1 unlocks it; with credit 0 it stays locked.
                    if (TrapEconomy.UnlockOnCollection(before, after.Value, credit)) Learn(Player.m_localPlayer, after.Key);
                }
            }
            /// <summary>
            /// A finalizer runs even when the patched method throws, so the call that set the flag
            /// always clears it.
            /// </summary>
            private static void Finalizer(Transfer __state) { if (__state != null) tracking = false; }
            /// <summary>
            /// Totals fish stack sizes by prefab name, ignoring everything that is not a fish.
            /// </summary>
            private static Dictionary<string, int> Counts(Inventory inv)
            { return inv.GetAllItems().Where(i => i.m_dropPrefab && FishTrap.IsFish(i.m_dropPrefab.name)).GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack)); }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Hover
        {
            /// <summary>
            /// Appends the trap's own hover line to any container that has a FishTrap.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            { var t = __instance.GetComponent<FishTrap>(); if (t) __result += "\n" + t.Hover(); }
        }
    }
}
