/*
 * A placed trap container that, on the owning peer, checks its bait, stored fish and nearby water
 * every 15 seconds and sends a request to TrapService. Replies from the host come back through
 * Receive, which copies the host's status into the trap's ZDO and may apply one catch by taking a
 * bait and adding a fish. A static catalog built from the scene's Fish prefabs maps each bait to
 * the fish it can catch, and spawner data maps each fish to its biomes. The trap watches its
 * inventory so that fish taken out lower per-species credit counters in the ZDO. Hover reads those
 * ZDO fields back as text.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SolreTec.FishAttractor
{
    public sealed class FishTrap : MonoBehaviour
    {
        /// <summary>
        /// One possible catch for a bait: the fish item name and the bait's chance, kept as its
        /// weight.
        /// </summary>
        internal sealed class Catch
        {
            internal string Fish;
            internal float Weight;
        }

        /// <summary>
        /// Maps a bait prefab name to its catches. It is shared by all traps and filled lazily by
        /// BuildCatalog.
        /// </summary>
        private static readonly Dictionary<string, List<Catch>> Catalog =
            new Dictionary<string, List<Catch>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps a fish item name to the biome flags OR'ed together from every enabled spawner of
        /// that fish.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> Habitats =
            new Dictionary<string, Heightmap.Biome>(System.StringComparer.Ordinal);

        /// <summary>
        /// Traps whose Awake passed its checks. Each one removes itself in OnDestroy.
        /// </summary>
        internal static readonly List<FishTrap> Loaded = new List<FishTrap>();
        /// <summary>
        /// Static, so every trap reads the same limit. It is bound again in each trap's Awake.
        /// </summary>
        private static ConfigEntry<int> storage;
        private ZNetView view;
        private Container container;
        private float lastReply;
        private Inventory watched;
        /// <summary>
        /// Fish counts per species from the last inventory change. InventoryChanged compares
        /// against this to find what was removed.
        /// </summary>
        private Dictionary<string, int> previous =
            new Dictionary<string, int>();

        internal static int BaitKinds { get { return Catalog.Count; } }

        internal ZNetView View { get { return view; } }

        internal Inventory Inventory
        {
            get { return container ? container.GetInventory() : null; }
        }

        internal static string ItemName(Fish fish)
        {
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            // A fish prefab that is itself an item uses its object name without "(Clone)".
            // Otherwise its pickup item name is used, and "" when neither exists, which
            // BuildCatalog skips.
            return drop ? fish.gameObject.name.Replace("(Clone)", "") :
                (fish.m_pickupItem ? fish.m_pickupItem.name : "");
        }

        internal static bool IsFish(string name)
        {
            if (Catalog.Count == 0)
                BuildCatalog();
            // Scans every catch under every bait, so a fish counts if any bait can catch it.
            return Catalog.Values.Any(cs =>
                cs.Any(c => c.Fish == name));
        }

        internal static string FishName(string id)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(id);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Falls back to the raw id when the prefab has no ItemDrop or localization is not
            // ready.
            return !drop || Localization.instance == null ? id :
                Localization.instance.Localize(
                    drop.m_itemData.m_shared.m_name);
        }

        internal static void BuildCatalog()
        {
            // Without a scene the maps stay empty, and the next IsFish, Eligible or Tick call
            // tries the build again.
            if (!ZNetScene.instance)
                return;
            Catalog.Clear();
            Habitats.Clear();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab)
                {
                    Fish fish = prefab.GetComponent<Fish>();
                    if (!fish || fish.m_baits == null)
                        continue;
                    string name = ItemName(fish);
                    if (string.IsNullOrEmpty(name))
                        continue;
                    foreach (Fish.BaitSetting bait in fish.m_baits)
                    {
                        // Baits with a zero or negative chance never add a catch.
                        if (!bait.m_bait || bait.m_chance <= 0)
                            continue;
                        string id = bait.m_bait.gameObject.name;
                        List<Catch> cs;
                        if (!Catalog.TryGetValue(id, out cs))
                        {
                            cs = new List<Catch>();
                            Catalog.Add(id, cs);
                        }
                        // A fish listed twice under one bait keeps the weight of its first entry.
                        if (!cs.Any(c => c.Fish == name))
                            cs.Add(new Catch
                            {
                                Fish = name,
                                Weight = bait.m_chance,
                            });
                    }
                }
            foreach (SpawnSystemList list in
                Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                foreach (SpawnSystem.SpawnData spawner in list.m_spawners)
                    if (spawner.m_enabled && !spawner.m_devDisabled &&
                        spawner.m_prefab)
                    {
                        Fish source = spawner.m_prefab
                            .GetComponent<Fish>();
                        if (!source)
                            continue;
                        string name = ItemName(source);
                        Heightmap.Biome biome;
                        // A missing fish leaves the biome at its default of zero, so the OR starts
                        // clean. A fish spawned in two biomes ends with both flags.
                        Habitats.TryGetValue(name, out biome);
                        Habitats[name] = biome | spawner.m_biome;
                    }
            // Set after the spawner loop, so this entry is always Mountain whatever the spawners
            // said.
            Habitats["Fish4_cave"] = Heightmap.Biome.Mountain;
        }

        internal static IEnumerable<Catch> Eligible(
            string bait, Heightmap.Biome biome, HashSet<string> known)
        {
            if (Catalog.Count == 0)
                BuildCatalog();
            List<Catch> cs;
            if (!Catalog.TryGetValue(bait, out cs))
                return new Catch[0];
            // The filter runs lazily, so Habitats and known are read when the caller enumerates
            // the result. A fish with no habitat passes biome 0 to TrapEconomy.Eligible.
            return cs.Where(c =>
            {
                Heightmap.Biome fishBiome;
                Habitats.TryGetValue(c.Fish, out fishBiome);
                return TrapEconomy.Eligible(true, known.Contains(c.Fish),
                    (int)fishBiome, (int)biome);
            });
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            container = GetComponent<Container>();
            // An invalid view or a missing container returns before registration, so such a trap
            // is never in Loaded and Tick is never scheduled.
            if (!view || !view.IsValid() || !container)
                return;
            storage = Chainloader.PluginInfos[Plugin.Guid]
                .Instance.Config.Bind("Fish trap", "Stored fish limit",
                20,
                new ConfigDescription(
                    "Maximum fish across species.",
                    new AcceptableValueRange<int>(1, 100)));
            Loaded.Add(this);
            // Starts the 45-second reply timeout from now, so a new trap does not at once show the
            // waiting-for-host status.
            lastReply = Time.unscaledTime;
            Watch();
            // The random first delay of 4 to 9 seconds spreads traps loaded together across the
            // 15-second cycle.
            InvokeRepeating("Tick", Random.Range(4f, 9f), 15f);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            if (watched != null)
                watched.m_onChanged -= InventoryChanged;
        }

        private Dictionary<string, int> Counts()
        {
            // Sums stacks of fish items by prefab name. For example, stacks of 3 and 2 of one fish
            // give 5 for that species.
            return Inventory.GetAllItems()
                .Where(i => i.m_dropPrefab &&
                    IsFish(i.m_dropPrefab.name))
                .GroupBy(i => i.m_dropPrefab.name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
        }

        private void Watch()
        {
            // Only resubscribes when the container hands out a different Inventory object.
            if (Inventory == null || watched == Inventory)
                return;
            if (watched != null)
                watched.m_onChanged -= InventoryChanged;
            watched = Inventory;
            // The snapshot is taken before subscribing, so the first change compares against the
            // current contents.
            previous = Counts();
            watched.m_onChanged += InventoryChanged;
        }

        private void InventoryChanged()
        {
            Dictionary<string, int> count = Counts();
            // Only the owner lowers credits. Every peer still updates previous, so the next
            // comparison is always against the latest counts.
            if (view && view.IsValid() && view.IsOwner())
                foreach (KeyValuePair<string, int> item in previous)
                {
                    int remaining;
                    // A species that is gone entirely reads as 0 remaining. Increases are ignored.
                    count.TryGetValue(item.Key, out remaining);
                    if (remaining < item.Value)
                    {
                        string key = "oct_trap_credit_" + item.Key;
                        ZDO zdo = view.GetZDO();
                        // Lowers the credit by the number removed, never below zero. Credit 4 with
                        // 5 stored becoming 3 gives max(0, 4 + 3 - 5) = 2.
                        zdo.Set(key, System.Math.Max(0,
                            zdo.GetInt(key, 0) +
                            remaining - item.Value));
                    }
                }
            previous = count;
        }

        internal Dictionary<string, int> Credits()
        {
            // Credits count only fish still present. With 5 stored and a credit of 2 the result is
            // 2, so fish added by hand are never counted.
            return Counts().ToDictionary(p => p.Key,
                p => System.Math.Min(p.Value,
                    view.GetZDO().GetInt(
                        "oct_trap_credit_" + p.Key, 0)));
        }

        private void Tick()
        {
            // Only the owner of a valid trap ticks, and only once the service and the world
            // systems exist.
            if (!view || !view.IsValid() || !view.IsOwner() ||
                !ZNet.instance || !ZoneSystem.instance || !container ||
                TrapService.Instance == null)
                return;
            try
            {
                if (Catalog.Count == 0)
                    BuildCatalog();
                Watch();
                Inventory inventory = Inventory;
                if (inventory == null)
                    return;
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                int stored = items.Where(i => i.m_dropPrefab &&
                        IsFish(i.m_dropPrefab.name))
                    .Sum(i => i.m_stack);
                // The first item in inventory order that is a catalog bait is the one offered.
                ItemDrop.ItemData bait = items.FirstOrDefault(i =>
                    i.m_dropPrefab &&
                    Catalog.ContainsKey(i.m_dropPrefab.name));
                Vector3 water;
                bool suitable = Water(out water);
                // Without suitable water the trap position is still sent as the location, but no
                // attempt starts.
                if (!suitable)
                    water = transform.position;
                bool startAttempt = !container.IsInUse() &&
                        bait != null && stored < storage.Value &&
                        suitable;
                // Catchable fish for this bait that still fit in the inventory. It is empty when
                // there is no bait.
                string[] fits = bait == null ? new string[0] :
                    Catalog[bait.m_dropPrefab.name].Where(c =>
                    {
                        GameObject prefab = PrefabManager.Instance
                            .GetPrefab(c.Fish);
                        return prefab &&
                            inventory.CanAddItem(prefab, 1);
                    }).Select(c => c.Fish).ToArray();
                // The first matching problem wins, in this order: open, no water, full storage, no
                // bait, no space. An empty string lets Hover show the host status.
                string local = container.IsInUse() ? "Paused while open" :
                    !suitable ? "Needs suitable water" :
                    stored >= storage.Value ? "Fish storage full" :
                    bait == null ? "Load fishing bait" :
                    fits.Length == 0 ? "No inventory space" : "";
                view.GetZDO().Set("oct_trap_local_status", local);
                // After 45 seconds without a reply this overrides the last host status. The next
                // reply replaces it again.
                if (Time.unscaledTime - lastReply > 45f)
                    view.GetZDO().Set("oct_trap_status",
                        "Waiting for fishing host or ledger recovery");
                // Sent on every tick, even when startAttempt is false, so the host's status, stock
                // and timing keep arriving.
                TrapService.Instance.Request(this, startAttempt,
                    bait == null ? "" : bait.m_dropPrefab.name,
                    fits, water);
            }
            catch (System.Exception caught)
            {
                // Any failure during the tick only pauses it with the message. The next scheduled
                // tick tries again.
                view.GetZDO().Set("oct_trap_status",
                    "Paused: " + caught.Message);
                UnityEngine.Debug.LogWarning(
                    "[Fish Trap] " + caught.Message);
            }
        }

        internal void Receive(ZPackage p)
        {
            lastReply = Time.unscaledTime;
            // These reads must follow the exact order in which the host writes the package.
            long id = p.ReadLong();
            bool apply = p.ReadBool();
            bool none = p.ReadBool();
            string caught = p.ReadString();
            string baitName = p.ReadString();
            double due = p.ReadDouble();
            string status = p.ReadString();
            string ownerName = p.ReadString();
            float skill = p.ReadSingle();
            int stock = p.ReadInt();
            int nearby = p.ReadInt();
            ZDO zdo = view.GetZDO();
            zdo.Set("oct_trap_status", status);
            zdo.Set("oct_trap_owner_name", ownerName);
            zdo.Set("oct_trap_skill", skill);
            zdo.Set("oct_trap_stock", stock);
            zdo.Set("oct_trap_nearby", nearby);
            // Stores the due time as seconds times 1e7, the same ticks-per-second scale Hover
            // divides by.
            zdo.Set("oct_trap_due_v2", (long)(due * 1e7));
            // Display fields above always update. A catch is applied only for an id above the last
            // applied one and never while the container is open, so a repeated reply changes
            // nothing.
            if (!apply || id <= zdo.GetLong("oct_trap_applied_v2", 0) ||
                container.IsInUse())
                return;
            Vector3 water;
            if (!Water(out water))
                return;
            Inventory inv = Inventory;
            ItemDrop.ItemData bait = inv.GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab && i.m_dropPrefab.name == baitName);
            // All checks are made again here, because bait, space or water may have changed since
            // the request.
            if (bait == null ||
                !Catalog.TryGetValue(baitName, out List<Catch> cs) ||
                !cs.Any(c =>
                {
                    GameObject prefab = PrefabManager.Instance
                        .GetPrefab(c.Fish);
                    return prefab && inv.CanAddItem(prefab, 1);
                }))
                return;
            int loaded = inv.GetAllItems()
                .Where(i => i.m_dropPrefab && IsFish(i.m_dropPrefab.name))
                .Sum(i => i.m_stack);
            if (loaded >= storage.Value)
                return;
            // none means the attempt caught nothing but still uses one bait.
            GameObject fish = none ? null :
                PrefabManager.Instance.GetPrefab(caught);
            if (!none && (!fish || !inv.CanAddItem(fish, 1)))
                return;
            // A copy of one bait is kept so it can be given back if the fish cannot be added.
            ItemDrop.ItemData copy = bait.Clone();
            copy.m_stack = 1;
            // The id is marked as applied before the removal. If the removal fails it becomes id -
            // 1, so this id can pass the check again.
            zdo.Set("oct_trap_applied_v2", id);
            if (!inv.RemoveItem(bait, 1))
            {
                zdo.Set("oct_trap_applied_v2", id - 1);
                return;
            }
            if (!none)
            {
                // If the fish will not fit, the bait copy goes back into the inventory or is
                // dropped just above the trap. The id stays applied, so this catch is not tried
                // again.
                if (!inv.AddItem(fish, 1))
                {
                    if (!inv.AddItem(copy))
                        ItemDrop.DropItem(copy, 1,
                            transform.position + Vector3.up,
                            Quaternion.identity);
                    return;
                }
                string creditKey = "oct_trap_credit_" + caught;
                // Each fish the trap adds earns one credit, which removals later use up.
                zdo.Set(creditKey, zdo.GetInt(creditKey, 0) + 1);
            }
            // Container.Save is not public, so it is called by reflection to store the changed
            // inventory.
            AccessTools.Method(typeof(Container), "Save").Invoke(
                container, null);
        }

        internal string Hover()
        {
            if (!view || !view.IsValid())
                return "";
            ZDO zdo = view.GetZDO();
            string local = zdo.GetString("oct_trap_local_status", "");
            // A local problem set by Tick takes priority over the host's status.
            string status = local.Length > 0 ? local :
                zdo.GetString("oct_trap_status",
                    "Waiting for owner profile");
            float skill = zdo.GetFloat("oct_trap_skill", 0);
            double now = ZNet.instance ?
                ZNet.instance.GetTime().Ticks / 1e7 : 0;
            // Seconds until the next attempt, never below zero. A due time 150 seconds away shows
            // "Next: 3 min".
            double remain = System.Math.Max(0,
                zdo.GetLong("oct_trap_due_v2", 0) / 1e7 - now);
            return "Owner: " +
                zdo.GetString("oct_trap_owner_name", "builder") +
                " | Fishing " + skill.ToString("0") + "\n" +
                status + "\n" +
                "Shared stock: " +
                zdo.GetInt("oct_trap_stock", TrapEconomy.Stock) +
                "/" + TrapEconomy.Stock + " | Nearby traps (20m): " +
                zdo.GetInt("oct_trap_nearby", 1) +
                "\nAttempt: " +
                (TrapEconomy.Interval(skill) / 60d).ToString("0.#") +
                " min | Bait loss: " +
                (TrapEconomy.Loss(skill) * 100d).ToString("0") + "%" +
                (remain > 0 ? " | Next: " +
                    System.Math.Ceiling(remain / 60d) + " min" : "");
        }

        private bool Water(out Vector3 result)
        {
            // Checks the trap position first, then 8 points 3 away at 45-degree steps, from 45
            // degrees round to +x. The first point that passes is returned.
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI / 4f;
                float distance = i == 0 ? 0 : 3;
                Vector3 candidate = transform.position + new Vector3(
                    Mathf.Cos(angle) * distance, 0,
                    Mathf.Sin(angle) * distance);
                // The liquid level is sampled 4 below the trap, at the candidate's x and z.
                float level = Floating.GetLiquidLevel(
                    new Vector3(candidate.x,
                        transform.position.y - 4, candidate.z),
                    0, LiquidType.Water);
                if (BaitPolicy.WaterSuitable(level,
                    ZoneSystem.instance.GetGroundHeight(candidate),
                    Plugin.Depth.Value, transform.position.y))
                {
                    result = candidate;
                    return true;
                }
            }
            result = Vector3.zero;
            return false;
        }
    }
}
