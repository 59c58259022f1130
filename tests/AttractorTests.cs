// Jobs 4-8: a Fish Attractor that the local player built at the shore; then BaitPolicy's rules.
using System.Linq;
using SolreTec.FishAttractor;
using UnityEngine;
using Xunit;

namespace FishAttractor.Tests
{
    public class AttractorTests : Game
    {
        readonly Attractor attractor;

        public AttractorTests()
        {
            Start(); Load();
            // Places one attractor at height 30.8; the basket, collider and fish heights checked
            // below are measured against this placement.
            attractor = Host.Place(Prefab("oct_fish_attractor"), new Vector3(.5f, 30.8f, 0)).GetComponent<Attractor>();
        }

        ItemDrop.ItemData Carry(string prefab, int amount)
        {
            // After adding, this returns the first stack of that prefab, so with several stacks
            // the returned one need not be the one just added.
            Me.GetInventory().AddItem(Prefab(prefab), amount);
            return Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Sums every stack of the prefab, so split stacks count together.
        /// </summary>
        int Held(string prefab) => Count(Me.GetInventory(), prefab);

        /// <summary>
        /// The basket as the attractor's networked string: meat prefab names joined by "|", oldest
        /// first, as the NeckTail|DeerMeat load order and the later spending of NeckTail show.
        /// </summary>
        string Chum => attractor.GetComponent<ZNetView>().GetZDO().GetString("oct_fish_bait");

        /// <summary>
        /// Counts every Fish in Fish.Instances with no distance filter, so any fish spawned
        /// elsewhere changes these counts.
        /// </summary>
        Fish[] FishNearby => Fish.Instances.OfType<Fish>().ToArray();

        [Fact]
        public void HoverShowsChumStatusAndTheNextMeat()
        {
            Assert.Equal("Fish Attractor", attractor.GetHoverName());
            string text = attractor.GetHoverText();
            Assert.Contains("Chum: 0/20\nLoad raw meat to begin\n", text);
            Assert.Contains("[<color=yellow><b>E</b></color>] Add raw meat", text);
            // Wood is carried first, yet the hover offers Deer meat, so the offer passes over
            // items that are not raw meat.
            Carry("Wood", 1); Carry("DeerMeat", 2);
            Assert.Contains("] Add 1 Deer meat\n", attractor.GetHoverText());
        }

        [Fact]
        public void LoadingTakesOneMeatAndSchedulesTheFirstFish()
        {
            Carry("Wood", 1); Carry("NeckTail", 2);
            var deer = Carry("DeerMeat", 3);
            // Interact without an item takes one NeckTail, the first raw meat carried, skipping
            // the Wood; UseItem then takes one of the chosen DeerMeat.
            Assert.True(attractor.Interact(Me, false, false));
            Assert.True(attractor.UseItem(Me, deer));
            Assert.Equal((1, 2, "NeckTail|DeerMeat"), (Held("NeckTail"), Held("DeerMeat"), Chum));
            Assert.Contains("Chum: 2/20\nAttracting fish", attractor.GetHoverText());
            // No fish at 55 s but one by 80 s, so the first arrival falls between the two.
            Host.Advance(55);
            Assert.Empty(FishNearby);
            Host.Advance(25);
            Assert.Single(FishNearby);
        }

        [Fact]
        public void LoadingIsRefusedWithoutMeatWhenFullForOtherItemsAndInsideAWard()
        {
            // Interact still returns true when nothing can be loaded; the refusal shows only in
            // the player's message.
            Assert.True(attractor.Interact(Me, false, false));
            Assert.Equal("Carry raw meat to load chum.", Me.m_lastMessage);

            var wood = Carry("Wood", 1);
            Assert.False(attractor.UseItem(Me, wood));
            // Spaces around extra prefab names are trimmed, and once Wood is listed it loads like
            // meat.
            Plugin.ExtraMeats.Value = " Resin, Wood";
            Assert.True(attractor.UseItem(Me, wood));
            Assert.Equal("Wood", Chum);

            // With capacity 1 and Wood already in the basket, UseItem returns true but only
            // reports the full basket; no meat leaves the inventory.
            Plugin.Capacity.Value = 1;
            var deer = Carry("DeerMeat", 2);
            Assert.True(attractor.UseItem(Me, deer));
            Assert.Equal("The chum basket is full.", Me.m_lastMessage);
            Assert.Equal(2, Held("DeerMeat"));

            Plugin.Capacity.Value = 5;
            // A ward at the attractor's position blocks loading without a false return: both deer
            // stay held and the basket still holds only Wood.
            new GameObject("ward").AddComponent<PrivateArea>().transform.position = attractor.transform.position;
            Assert.True(attractor.UseItem(Me, deer));
            Assert.Equal((2, "Wood"), (Held("DeerMeat"), Chum));
        }

        [Fact]
        public void AFishArrivesInTheWaterAndUsesTheOldestMeat()
        {
            Carry("NeckTail", 1); Carry("DeerMeat", 1);
            attractor.Interact(Me, false, false); attractor.Interact(Me, false, false);
            // The arriving fish spends the oldest entry, NeckTail, leaving DeerMeat.
            Host.Advance(80);
            var fish = Assert.Single(FishNearby);
            Assert.Contains(fish.name, new[] { "Fish1(Clone)", "Fish2(Clone)" });
            var offset = fish.transform.position - attractor.transform.position;
            // Horizontal distance only, checked against a 4 to 8 ring with a 0.01 tolerance.
            Assert.InRange(new Vector3(offset.x, 0, offset.z).magnitude, 3.99f, 8.01f);
            // The fish sits 0.6 below height 30, compared to three decimals.
            Assert.Equal(30f - .6f, fish.transform.position.y, 3);
            Assert.Equal("DeerMeat", Chum);
            Assert.Contains("Fish arrived nearby", attractor.GetHoverText());
            // Still one fish at 330 s and two by 400 s, which fits the default 300 s interval
            // counted from a first arrival between 55 and 80 s.
            Host.Advance(250);
            Assert.Single(FishNearby);
            Host.Advance(70);
            Assert.Equal(2, FishNearby.Length);
        }

        [Fact]
        public void AttractionWaitsForMeatFewerFishAndDeepWater()
        {
            Host.Advance(10);
            // With an empty basket the status reads Needs raw meat.
            Assert.Contains("Needs raw meat", attractor.GetHoverText());

            // A seabed at 29 fails the depth check and the meat stays in the basket; at 27 it
            // passes.
            ZoneSystem.instance.m_seabedHeight = 29f;
            Carry("DeerMeat", 1);
            attractor.Interact(Me, false, false);
            Host.Advance(80);
            Assert.Contains("Chum: 1/20\nNeeds deeper water nearby", attractor.GetHoverText());

            ZoneSystem.instance.m_seabedHeight = 27f;
            // Three fish reach the default nearby limit of 3 and hold attraction back; removing
            // one lets the next check bring a fish and spend the last meat.
            var crowd = Enumerable.Range(0, 3).Select(_ => Object.Instantiate(Prefab("Fish1"), new Vector3(5, 29, 0), Quaternion.identity)).ToList();
            Host.Advance(15);
            Assert.Contains("Chum: 1/20\nFish already nearby", attractor.GetHoverText());

            Object.DestroyImmediate(crowd[0]);
            Host.Advance(15);
            Assert.Contains("Chum: 0/20\nFish arrived nearby", attractor.GetHoverText());
        }

        [Fact]
        public void BasketAndRopeFollowTheWater()
        {
            Host.Advance(10);
            // The second collider's prefab center of -0.75 moves down by the basket's -0.8 offset,
            // giving -1.55.
            Assert.Equal(-.75f - .8f, attractor.GetComponents<BoxCollider>()[1].center.y, 3);
            var wear = attractor.GetComponent<WearNTear>();
            // Worn and broken models get the same basket and rope adjustment as the new one, so a
            // change of damage state keeps them in place.
            foreach (var model in new[] { wear.m_new, wear.m_worn, wear.m_broken })
            {
                Assert.Equal(-.8f, model.transform.Find("BaitBasket").localPosition.y, 3);
                var rope = model.transform.Find("BaitRope");
                Assert.Equal(-.14f, rope.localPosition.y, 3);
                Assert.Equal(2.32f, rope.localScale.z, 3);
            }
        }

        [Fact]
        public void TearingDownDropsTheMeatInStacks()
        {
            // Capacity is raised to 30 so all 27 pieces fit; each Interact loads one.
            Plugin.Capacity.Value = 30;
            Carry("DeerMeat", 20); Carry("DeerMeat", 5); Carry("NeckTail", 2);
            for (int i = 0; i < 27; i++) attractor.Interact(Me, false, false);
            attractor.GetComponent<WearNTear>().Destroy();
            var drops = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.activeInHierarchy)
                .Select(d => (d.m_itemData.m_dropPrefab.name, d.m_itemData.m_stack)).OrderBy(d => d).ToArray();
            // Every loaded piece comes back, DeerMeat as a 20 and a 5 stack; tuples sort by name
            // then count, so 5 precedes 20.
            Assert.Equal(new[] { ("DeerMeat", 5), ("DeerMeat", 20), ("NeckTail", 2) }, drops);
        }

        [Fact]
        public void BaitPolicyRules()
        {
            // FishRaw passes with no extras while rawmeat does not; listed extras are trimmed, and
            // an empty name is refused even when the list holds a blank entry.
            Assert.True(BaitPolicy.Allowed("FishRaw", null));
            Assert.False(BaitPolicy.Allowed("rawmeat", ""));
            Assert.True(BaitPolicy.Allowed("Foo", " Foo, ,Bar"));
            Assert.False(BaitPolicy.Allowed("", " Foo, ,Bar"));
            // Read drops empty segments and treats null as empty; Write joins with "|", so a round
            // trip removes blanks.
            Assert.Equal(new[] { "A", "B" }, BaitPolicy.Read("|A||B|"));
            Assert.Empty(BaitPolicy.Read(null));
            Assert.Equal("A|B", BaitPolicy.Write(BaitPolicy.Read("A||B")));
            // The passing case comes first; each later case breaks one condition: first argument
            // 0, second equal to third, fifth 0, or fourth below fifth.
            Assert.True(BaitPolicy.Ready(2, 1, 3, 100, 90));
            Assert.False(BaitPolicy.Ready(0, 1, 3, 100, 90));
            Assert.False(BaitPolicy.Ready(2, 3, 3, 100, 90));
            Assert.False(BaitPolicy.Ready(2, 1, 3, 100, 0));
            Assert.False(BaitPolicy.Ready(2, 1, 3, 89, 90));
            // 30 against 28 with a minimum of 2 passes exactly at the limit while 28.01 fails; the
            // fourth argument fails at 34.01, the -1000 case fails despite a difference of 10, and
            // NaN fails.
            Assert.True(BaitPolicy.WaterSuitable(30, 28, 2, 34));
            Assert.False(BaitPolicy.WaterSuitable(30, 28.01f, 2, 34));
            Assert.False(BaitPolicy.WaterSuitable(30, 28, 2, 34.01f));
            Assert.False(BaitPolicy.WaterSuitable(-1000, -1010, 2, -1001));
            Assert.False(BaitPolicy.WaterSuitable(float.NaN, 0, 0, 0));
        }
    }
}
