// Jobs 13-14: species discovery through the game methods that the plug-in patches at start.
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using SolreTec.FishAttractor;
using UnityEngine;
using Xunit;

namespace FishAttractor.Tests
{
    public class DiscoveryTests : Game
    {
        /// <summary>
        /// Player custom-data key under which discovered species are stored as a comma-separated
        /// list.
        /// </summary>
        const string Key = "oct_fishtrap_discovered_v1";

        public DiscoveryTests() { Start(); Load(); Host.Advance(1); }

        static Fish Spawn(string prefab) => Object.Instantiate(Prefab(prefab), new Vector3(5, 29, 0), Quaternion.identity).GetComponent<Fish>();

        [Fact]
        public void ARodCatchUnlocksANewSpeciesAndPublishesTheProfileAtOnce()
        {
            var rod = new GameObject("float").AddComponent<FishingFloat>();
            // For a new species Catch returns the item's name token and shows the unlock message
            // with the species' display name.
            Assert.Equal("$item_fish2", rod.Catch(Spawn("Fish2"), Me));
            Assert.Equal("Fish trap species unlocked: Pike", Me.m_lastMessage);
            rod.Catch(Spawn("Fish1"), Me);
            // Fish1 comes first although Fish2 was caught first.
            Assert.Equal("Fish1,Fish2", Me.m_customData[Key]);
            // The profile reaches a per-world ledger file at once, keyed by player id; world 1
            // comes from Start's default.
            string ledger = Path.Combine(Paths.ConfigPath, "SolreTec.FishTraps", "world-1.json");
            Assert.Equal("Fish1,Fish2", string.Join(",", JsonConvert.DeserializeObject<TrapLedger>(File.ReadAllText(ledger)).Profiles[Me.GetPlayerID()].Fish));

            Me.m_lastMessage = "";
            // A repeat catch stays silent, another Humanoid's catch leaves the local profile
            // alone, and once 32 stacks of wood are carried Catch returns an empty string and
            // Fish3 stays locked.
            rod.Catch(Spawn("Fish2"), Me);
            rod.Catch(Spawn("Fish3"), new GameObject("other").AddComponent<Humanoid>());
            for (int i = 0; i < 32; i++) Me.GetInventory().AddItem(Prefab("Wood"), 50);
            Assert.Equal("", rod.Catch(Spawn("Fish3"), Me));
            Assert.Equal(("", "Fish1,Fish2"), (Me.m_lastMessage, Me.m_customData[Key]));
        }

        [Fact]
        public void CollectingCreditedFishFromATrapUnlocksThemAndSpendsTheCredit()
        {
            var trap = Host.Place(Prefab("oct_fish_trap"), new Vector3(1.5f, 30, 0));
            var inventory = trap.GetComponent<Container>().GetInventory();
            var zdo = trap.GetComponent<ZNetView>().GetZDO();
            inventory.AddItem(Prefab("FishingBait"), 5);
            inventory.AddItem(Prefab("Fish2"), 2);
            // Fish2 taken from the trap without any credit unlocks nothing.
            Me.GetInventory().MoveItemToThis(inventory, inventory.GetAllItems().Last());
            Assert.False(Me.m_customData.ContainsKey(Key));

            // Each reply with a new attempt id adds one credit for Fish1, giving 2.
            trap.GetComponent<FishTrap>().Receive(Reply(1, "Fish1"));
            trap.GetComponent<FishTrap>().Receive(Reply(2, "Fish1"));
            inventory.AddItem(Prefab("Fish1"), 1);
            Assert.Equal(2, zdo.GetInt("oct_trap_credit_Fish1"));
            var fish = inventory.GetAllItems().Last();
            // Removing a Fish1 inside the trap spends one credit without unlocking anything.
            inventory.RemoveItem(fish, 1);
            Assert.Equal(1, zdo.GetInt("oct_trap_credit_Fish1"));
            // Taking the rest out spends the last credit and unlocks Fish1.
            Me.GetInventory().MoveAll(inventory);
            Assert.Equal("Fish1", Me.m_customData[Key]);
            Assert.Equal(0, zdo.GetInt("oct_trap_credit_Fish1"));
        }
    }
}
