/*
 * Implements a buildable device that players load with raw meat, which the device's owning client
 * turns into fish spawned in nearby water. Any client adds meat through Interact or UseItem: it
 * removes one item from its own inventory and sends an RPC, and the owner appends the meat's
 * prefab name to a queue stored in the networked object's data. A repeating Tick runs on every
 * client. It moves the basket and rope visuals to the water level. On the owner only, it also
 * checks the due time and nearby fish, then spawns a fish and consumes the oldest meat. The status
 * text written by the owner is what the hover text shows. When the piece is destroyed, the owner
 * drops all remaining meat as items.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace SolreTec.FishAttractor
{
    public sealed class Attractor : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Stored data keys. The bait key holds the serialized list of meat prefab names. The due
        /// key holds world-time ticks for the next spawn, with 0 meaning unscheduled. The status
        /// key holds the line shown on hover.
        /// </summary>
        private const string BaitKey = "oct_fish_bait", DueKey = "oct_fish_due", StatusKey = "oct_fish_status";
        /// <summary>
        /// Basket collider and rope geometry at zero water offset; UpdateBasket adds the current
        /// offset to these bases.
        /// </summary>
        private const float BasketX = 0.3f, BasketYBase = -0.75f, RopeYLocalBase = 1.02f, RopeDiameter = 0.025f, RopeLengthBase = 1.52f;
        private ZNetView view;
        /// <summary>
        /// One entry per wear model that exists. Find may yield null when a model lacks the child,
        /// so the update loops check each entry.
        /// </summary>
        private readonly List<Transform> baskets = new List<Transform>();
        private readonly List<Transform> ropes = new List<Transform>();
        private BoxCollider basketCollider;
        void Awake()
        {
            view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            // The collider whose centre lies at positive x is treated as the basket collider and
            // follows the water level.
            basketCollider = GetComponents<BoxCollider>().FirstOrDefault(c => c.center.x > 0f);
            // Any client can raise this RPC, but AddChum only acts on the owner.
            view.Register("OCT_AddChum", (long sender, string prefab) => AddChum(sender, prefab));
            var wear = GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_onDestroyed += ReturnBait;
                foreach (var model in new[] { wear.m_new, wear.m_worn, wear.m_broken })
                    if (model)
                    {
                        baskets.Add(model.transform.Find("BaitBasket"));
                        ropes.Add(model.transform.Find("BaitRope"));
                    }
            }
            // The first tick lands between 3 and 8 seconds after spawn, then repeats every 15
            // seconds.
            InvokeRepeating(nameof(Tick), Random.Range(3f, 8f), 15f);
        }
        /// <summary>
        /// Returns a fresh list on each call, so any change only persists once it is written back
        /// with BaitPolicy.Write.
        /// </summary>
        private List<string> Bait() => BaitPolicy.Read(view.GetZDO().GetString(BaitKey));
        private static string Prefab(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";
        /// <summary>
        /// Picks the first allowed meat in inventory order.
        /// </summary>
        private ItemDrop.ItemData NextMeat(Humanoid user) => user.GetInventory().GetAllItems().FirstOrDefault(i => BaitPolicy.Allowed(Prefab(i), Plugin.ExtraMeats.Value));
        public string GetHoverName() => "Fish Attractor";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (!view || !view.IsValid()) return "Fish Attractor";
            var meat = Player.m_localPlayer ? NextMeat(Player.m_localPlayer) : null;
            string instruction = meat != null ? "Add 1 " + Localization.instance.Localize(meat.m_shared.m_name) : "Add raw meat";
            return Localization.instance.Localize("Fish Attractor\nChum: " + Bait().Count + "/" + Plugin.Capacity.Value + "\n" +
                view.GetZDO().GetString(StatusKey, "Load raw meat to begin") + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                instruction + "\nUse a raw-meat hotbar item while pointing here to choose the meat.");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            var meat = NextMeat(user);
            if (meat == null) { user.Message(MessageHud.MessageType.Center, "Carry raw meat to load chum."); return true; }
            return UseItem(user, meat);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false only for items that are not allowed as bait; every other path reports
            // the use as handled, even when nothing is added.
            if (!BaitPolicy.Allowed(Prefab(item), Plugin.ExtraMeats.Value)) return false;
            if (!view || !view.IsValid() || !PrivateArea.CheckAccess(transform.position)) return true;
            // This capacity check uses the client's copy of the data; AddChum checks again on the
            // owner.
            if (Bait().Count >= Plugin.Capacity.Value) { user.Message(MessageHud.MessageType.Center, "The chum basket is full."); return true; }
            string prefab = Prefab(item);
            // The meat leaves the inventory before the RPC is sent; if removal fails, nothing is
            // sent.
            if (!user.GetInventory().RemoveItem(item, 1)) return true;
            view.InvokeRPC("OCT_AddChum", prefab);
            return true;
        }
        private void AddChum(long sender, string prefab)
        {
            if (!view.IsOwner() || !BaitPolicy.Allowed(prefab, Plugin.ExtraMeats.Value)) return;
            var bait = Bait();
            // When the basket filled up meanwhile, the meat already taken from the player is
            // dropped at the device instead.
            if (bait.Count >= Plugin.Capacity.Value) { Drop(prefab, 1); return; }
            bait.Add(prefab);
            var zdo = view.GetZDO();
            zdo.Set(BaitKey, BaitPolicy.Write(bait));
            // A spawn is scheduled only if none is pending, so adding more meat never delays an
            // existing due time.
            if (zdo.GetLong(DueKey) == 0L) zdo.Set(DueKey, ZNet.instance.GetTime().AddSeconds(Plugin.FirstDelay.Value).Ticks);
            zdo.Set(StatusKey, "Attracting fish");
        }
        private void Tick()
        {
            if (!view || !view.IsValid() || !ZoneSystem.instance) return;
            // Visuals update on every client; everything after the owner check changes shared
            // data.
            UpdateBasket();
            if (!view.IsOwner() || !ZNet.instance) return;
            // Any exception cancels this instance's repeating tick, which also stops its basket
            // updates.
            try
            {
                var zdo = view.GetZDO();
                var bait = Bait();
                // Clearing the due time means the next load waits the full first delay again.
                if (bait.Count == 0) { zdo.Set(DueKey, 0L); zdo.Set(StatusKey, "Needs raw meat"); return; }
                long now = ZNet.instance.GetTime().Ticks, due = zdo.GetLong(DueKey);
                if (due == 0L) { zdo.Set(DueKey, ZNet.instance.GetTime().AddSeconds(Plugin.FirstDelay.Value).Ticks); return; }
                if (now < due) return;
                // Counts fish within 25 m by comparing squared distance with 625.
                int nearby = 0; foreach (IMonoUpdater updater in Fish.Instances) { var fish = updater as Fish; if (fish && ((fish.transform.position - transform.position).sqrMagnitude < 25f * 25f)) nearby++; }
                // When BaitPolicy.Ready refuses, the due time stays unchanged, so the same check
                // repeats on every tick.
                if (!BaitPolicy.Ready(bait.Count, nearby, Plugin.FishLimit.Value, now, due)) {
                    zdo.Set(StatusKey, "Fish already nearby"); return;
                }
                if (!FindWater(out var point)) { zdo.Set(StatusKey, "Needs deeper water nearby"); return; }
                // Picks Fish1 with 65% chance, otherwise Fish2.
                var prefab = PrefabManager.Instance.GetPrefab(Random.value < 0.65f ? "Fish1" : "Fish2");
                if (!prefab) { zdo.Set(StatusKey, "Fish prefab unavailable"); return; }
                var obj = Object.Instantiate(prefab, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                if (!obj) return;
                // The oldest meat is consumed only after a fish was actually created.
                bait.RemoveAt(0);
                zdo.Set(BaitKey, BaitPolicy.Write(bait));
                zdo.Set(DueKey, ZNet.instance.GetTime().AddSeconds(Plugin.Interval.Value).Ticks);
                zdo.Set(StatusKey, "Fish arrived nearby");
            }
            catch (System.Exception error) { Debug.LogWarning("[Fish Attractor] Attraction paused: " + error.Message); CancelInvoke(nameof(Tick)); }
        }
        private void UpdateBasket()
        {
            // The water probe starts 4 m below the device. A reading below -1000, or more than 4 m
            // from the device height, leaves the visuals as they are.
            float water = Floating.GetLiquidLevel(transform.position - Vector3.up * 4f, 0f, LiquidType.Water);
            if (water < -1000f || Mathf.Abs(water - transform.position.y) > 4f) return;
            // Example: device at y 30, water at 29.2, offset -0.8. The collider centre y becomes
            // -1.55, the rope's local y (1.02 - 0.8 - 0.5) / 2 = -0.14, and its length 1.52 + 0.8
            // = 2.32.
            float offset = water - transform.position.y;
            if (basketCollider) basketCollider.center = new Vector3(BasketX, BasketYBase + offset, 0f);
            foreach (var basket in baskets)
                if (basket) basket.localPosition = new Vector3(0f, offset, 0f);
            foreach (var rope in ropes)
                if (rope)
                {
                    rope.localPosition = new Vector3(BasketX, (RopeYLocalBase + offset - 0.5f) / 2f, 0f);
                    rope.localScale = new Vector3(RopeDiameter, RopeDiameter, RopeLengthBase - offset);
                }
        }
        private bool FindWater(out Vector3 point)
        {
            // Samples up to 12 random points on a ring 4 to 8 m from the device.
            for (int i = 0; i < 12; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f), radius = Random.Range(4f, 8f);
                var candidate = transform.position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                float water = Floating.GetLiquidLevel(new Vector3(candidate.x, transform.position.y - 4f, candidate.z), 0f, LiquidType.Water);
                float ground = ZoneSystem.instance.GetGroundHeight(candidate);
                // A suitable point yields a spawn position 0.6 m below the water surface.
                if (BaitPolicy.WaterSuitable(water, ground, Plugin.Depth.Value, transform.position.y))
                { point = new Vector3(candidate.x, water - 0.6f, candidate.z); return true; }
            }
            // After 12 misses Tick reports that deeper water is needed and keeps the bait.
            point = default; return false;
        }
        private void Drop(string prefab, int count)
        {
            var source = PrefabManager.Instance.GetPrefab(prefab);
            if (!source) return;
            var sourceItem = source.GetComponent<ItemDrop>(); if (!sourceItem) return;
            var item = sourceItem.m_itemData.Clone();
            item.m_dropPrefab = source;
            // Drops the count in stacks no larger than the item's stack size, so 25 meat with a
            // stack size of 10 drop as 10, 10 and 5. The Max with 1 keeps each step positive even
            // for a zero stack size.
            for (; count > 0; count -= System.Math.Min(count, Mathf.Max(1, item.m_shared.m_maxStackSize)))
                ItemDrop.DropItem(item, System.Math.Min(count, Mathf.Max(1, item.m_shared.m_maxStackSize)), transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        private void ReturnBait()
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // The stored bait is cleared before dropping, so a second call finds nothing to
            // return.
            var bait = Bait(); view.GetZDO().Set(BaitKey, "");
            foreach (var group in bait.GroupBy(s => s)) Drop(group.Key, group.Count());
        }
    }
}
