// Jobs 9-12: a Fish Trap that the local player built at the shore, the local player hosting the
// world; then the rules of TrapEconomy, TrapRules and TrapService's ids.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using SolreTec.FishAttractor;
using UnityEngine;
using Xunit;

namespace FishAttractor.Tests
{
    /// <summary>
    /// Runs a placed fish-trap container through simulated host time, then checks its fourth hover
    /// line, its stored items, its ZDO fields and the per-world ledger file. After that it calls
    /// the pure functions of TrapEconomy, TrapRules and TrapService directly. Build must run before
    /// Stored, Data and Status, because all three read the container kept in the trap field. The
    /// ledger tests write or damage the JSON file before Load runs, so what is on disk at that
    /// point decides whether production starts.
    /// </summary>
    public class TrapTests : Game
    {
        Container trap;

        /// <summary>
        /// For example, world 2 maps to world-2.json in the SolreTec.FishTraps folder under the
        /// BepInEx config path; the backup sits beside it with ".bak" appended.
        /// </summary>
        static string Ledger(long world = 1) => Path.Combine(Paths.ConfigPath, "SolreTec.FishTraps", "world-" + world + ".json");

        /// <summary>
        /// The trap is placed at x 1.5, height 30. Passing a null bait leaves it empty, so the
        /// no-bait status can be observed.
        /// </summary>
        void Build(long world = 1, string bait = "FishingBait", int amount = 5)
        {
            Start(world); Load();
            trap = Host.Place(Prefab("oct_fish_trap"), new Vector3(1.5f, 30, 0)).GetComponent<Container>();
            if (bait != null) trap.GetInventory().AddItem(Prefab(bait), amount);
        }

        int Stored(string prefab) => Count(trap.GetInventory(), prefab);

        ZDO Data => trap.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Status is the fourth hover line, the one right after the owner line in the expected tail
        /// checked below; a hover with fewer lines would throw.
        /// </summary>
        string Status => trap.GetHoverText().Split('\n')[3];

        /// <summary>
        /// Each problem is added while the earlier ones stay in place, so the status shown proves
        /// the ranking: open beats water, water beats a full store, and a full store beats no
        /// space.
        /// </summary>
        [Fact]
        public void HoverCarriesTheTrapLineAndTheTrapsOwnProblemsInOrder()
        {
            Build(bait: null);
            Me.m_skillFactors[Skills.SkillType.Fishing] = .5f;
            Host.Advance(10);
            Assert.Equal("Load fishing bait", Status);
            trap.GetInventory().AddItem(Prefab("FishingBait"), 5);
            Host.Advance(15);
            // The skill factor of 0.5 shows as Fishing 50. Interval(50) is 720 s, shown as 12 min,
            // and Loss(50) is 0.2, shown as 20%. No harvests exist yet, so shared stock is 3/3.
            Assert.EndsWith("\nOwner: Ingrid | Fishing 50\nFishing\nShared stock: 3/3 | Nearby traps (20m): 1\nAttempt: 12 min | Bait loss: 20% | Next: 12 min", trap.GetHoverText());

            for (int i = 0; i < 5; i++) trap.GetInventory().AddItem(Prefab("Wood"), 50);
            Host.Advance(15);
            Assert.Equal("No inventory space", Status);
            // Binding an existing section and key returns the plugin's live entry, so setting
            // Value lowers the running stored-fish limit to 1.
            Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("Fish trap", "Stored fish limit", 20).Value = 1;
            trap.GetInventory().RemoveItem(trap.GetInventory().GetAllItems().Last(), 50);
            trap.GetInventory().AddItem(Prefab("Fish1"), 1);
            Host.Advance(15);
            Assert.Equal("Fish storage full", Status);
            // A seabed at 29.5, just under the trap's height of 30, makes the water check fail.
            ZoneSystem.instance.m_seabedHeight = 29.5f;
            Host.Advance(15);
            Assert.Equal("Needs suitable water", Status);
            trap.SetInUse(true);
            Host.Advance(15);
            Assert.Equal("Paused while open", Status);
        }

        /// <summary>
        /// No attempt has run at 900 s, and one has run by 930 s. The catch is random, so the
        /// credit key and the serialized items are checked against whichever outcome happened.
        /// </summary>
        [Fact]
        public void AnAttemptUsesOneBaitAndLandsOneCreditedFishOrLosesTheBait()
        {
            Build();
            Host.Advance(900);
            Assert.Equal(5, Stored("FishingBait"));
            Host.Advance(30);
            Assert.Equal(4, Stored("FishingBait"));
            bool caught = Stored("Fish1") == 1;
            Assert.Equal(caught ? 1 : 0, Data.GetInt("oct_trap_credit_Fish1"));
            Assert.Equal(caught ? "FishingBait:4;Fish1:1" : "FishingBait:4", Data.GetString("items"));

            // Delivering a reply again for the sequence already stored under the applied key
            // changes neither bait nor fish, so one attempt can never credit twice.
            trap.GetComponent<FishTrap>().Receive(Reply(Data.GetLong("oct_trap_applied_v2"), "Fish1"));
            Assert.Equal((4, caught ? 1 : 0), (Stored("FishingBait"), Stored("Fish1")));
        }

        /// <summary>
        /// Three harvests from this moment, placed near the trap, empty the shared stock. The bait
        /// stays unused until enough time passes for them to recover.
        /// </summary>
        [Fact]
        public void RecentHarvestsNearbyMakeFishScarceUntilTheyRecover()
        {
            Start();
            double now = ZNet.instance.GetTime().Ticks / 1e7;
            var ledger = new TrapLedger();
            for (int i = 0; i < 3; i++) ledger.Harvests.Add(new TrapHarvest { X = 10, Y = 30, Z = 10, Time = now });
            Directory.CreateDirectory(Path.GetDirectoryName(Ledger()));
            File.WriteAllText(Ledger(), JsonConvert.SerializeObject(ledger));
            Load();
            trap = Host.Place(Prefab("oct_fish_trap"), new Vector3(1.5f, 30, 0)).GetComponent<Container>();
            trap.GetInventory().AddItem(Prefab("FishingBait"), 5);
            Host.Advance(930);
            Assert.Equal("Fish are scarce - waiting for recovery", Status);
            Assert.Contains("Shared stock: 0/3", trap.GetHoverText());
            Assert.Equal(5, Stored("FishingBait"));
            Host.Advance(900);
            Assert.Equal(4, Stored("FishingBait"));
        }

        /// <summary>
        /// Creator 999 has no profile, so the host waits. Once the real owner is set, forest bait
        /// still finds no eligible fish until Fish2 appears in the owner's discovered list.
        /// </summary>
        [Fact]
        public void TheHostWaitsForTheOwnersProfileAndForEligibleFish()
        {
            Build(bait: "FishingBaitForest");
            Data.Set(ZDOVars.s_creator, 999L);
            Host.Advance(10);
            Assert.Equal("Waiting for trap owner's fishing profile", Status);
            Data.Set(ZDOVars.s_creator, Me.GetPlayerID());
            Host.Advance(15);
            Assert.Equal("Wrong biome or undiscovered fish for this bait", Status);
            Me.m_customData["oct_fishtrap_discovered_v1"] = "Fish2";
            Host.Advance(15);
            Assert.Equal("Fishing", Status);
        }

        /// <summary>
        /// The 60 s with no attempt prove that an unchanged ledger is not rewritten: the timestamp
        /// stays as set and no .bak appears. The attempt after 900 s writes sequence 1 and keeps a
        /// .bak. Building the world again reads sequence 1 back.
        /// </summary>
        [Fact]
        public void TheLedgerIsWrittenOnChangeKeptAsBakAndReadBack()
        {
            Build();
            Host.Advance(10);
            var ledger = JsonConvert.DeserializeObject<TrapLedger>(File.ReadAllText(Ledger()));
            string id = TrapService.Id(Data.m_uid);
            Assert.True(ledger.Traps[id].Due > 0);
            File.SetLastWriteTimeUtc(Ledger(), new DateTime(2020, 1, 1));
            File.Delete(Ledger() + ".bak");
            Host.Advance(60);
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Ledger()));
            Assert.False(File.Exists(Ledger() + ".bak"));
            Host.Advance(900);
            Assert.Equal(1, JsonConvert.DeserializeObject<TrapLedger>(File.ReadAllText(Ledger())).Traps[id].Sequence);
            Assert.True(File.Exists(Ledger() + ".bak"));


            Build();
            Host.Advance(10);
            Assert.Equal(1, JsonConvert.DeserializeObject<TrapLedger>(File.ReadAllText(Ledger())).Traps[id].Sequence);
        }

        [Fact]
        public void AnUnreadableOrForeignLedgerPausesProductionUntilTheWorldChanges()
        {
            // World 1 holds broken JSON and world 2 holds a ledger with Version 2. Both pause
            // production, leave the file byte-for-byte unchanged and use no bait. World 3, which
            // has no file, fishes normally.
            foreach (var (world, text) in new[] { (1L, "{ not json"), (2L, "{\"Version\":2,\"Profiles\":{},\"Traps\":{},\"Harvests\":[]}") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Ledger(world)));
                File.WriteAllText(Ledger(world), text);
                Build(world);
                Host.Advance(1000);
                Assert.Contains("Production paused", Log.ToString());
                Assert.Equal(text, File.ReadAllText(Ledger(world)));
                Assert.Equal((5, 0), (Stored("FishingBait"), Stored("Fish1")));
                Assert.Equal("Waiting for fishing host or ledger recovery", Status);
            }
            Build(3);
            Host.Advance(10);
            Assert.Equal("Fishing", Status);
        }

        /// <summary>
        /// The unknown name "Bogus" is dropped and the factor 0.35 becomes skill 35. The rename is
        /// not in the ledger 5 s later but is there after 10 s.
        /// </summary>
        [Fact]
        public void TheOwnersProfileReachesTheHostEveryTenSeconds()
        {
            Build(bait: null);
            Me.m_customData["oct_fishtrap_discovered_v1"] = "Fish3,Bogus";
            Me.m_skillFactors[Skills.SkillType.Fishing] = .35f;
            TrapProfile Profile() => JsonConvert.DeserializeObject<TrapLedger>(File.ReadAllText(Ledger())).Profiles[Me.GetPlayerID()];
            Host.Advance(1);
            Assert.Equal(("Ingrid", 35f, "Fish3"), (Profile().Name, Profile().Skill, string.Join(",", Profile().Fish)));
            Me.m_playerName = "Astrid";
            Host.Advance(5);
            Assert.Equal("Ingrid", Profile().Name);
            Host.Advance(5);
            Assert.Equal("Astrid", Profile().Name);
        }

        /// <summary>
        /// Here the returned attempt is one object that each Step updates. Passing ready false at
        /// 2000 leaves Due at 1000 and only changes the status. With weights 1 and 3 and the final
        /// .5 argument, Fish2 is chosen.
        /// </summary>
        [Fact]
        public void StepRunsTheAttemptHandshake()
        {
            var ledger = new TrapLedger();
            string status = null;
            TrapAttempt Step(long ack, double now, bool ready = true, float[] weights = null, double loss = .9) =>
                TrapEconomy.Step(ledger, "t", ack, 0, 0, 30, now, 0, ready, "FishingBait", new[] { "Fish1", "Fish2" }, weights ?? new[] { 1f, 3f }, loss, .5f, out status);

            var a = Step(0, 100);
            Assert.Equal((1000d, "Fishing"), (a.Due, status));
            Step(0, 2000, ready: false);
            Assert.Equal((1000d, "Waiting for suitable water, eligible bait, storage or owner data"), (a.Due, status));
            Step(0, 1000, weights: new[] { 0f, -1f });
            Assert.Equal(("No eligible fish", 0L), (status, a.Sequence));

            Step(0, 1000);
            Assert.Equal((1L, true, false, "Fish2", "FishingBait", "Fish caught"), (a.Sequence, a.Pending, a.Lost, a.Fish, a.Bait, status));
            Assert.Single(ledger.Harvests);
            Step(0, 1100);
            Assert.Equal(("Catch waiting for collection into trap", 1L), (status, a.Sequence));
            // Acknowledging sequence 2 while only 1 exists throws. Acknowledging 1 clears Pending
            // and sets Due to 1100 + 900 = 2000.
            Assert.Throws<InvalidOperationException>(() => Step(2, 1100));
            Step(1, 1100);
            Assert.Equal((false, 2000d, "", "Fishing"), (a.Pending, a.Due, a.Fish, status));

            // A lost bait still advances the sequence to 2 but adds no harvest, so only the
            // earlier one is on record.
            Step(1, 2000, loss: .1);
            Assert.Equal((2L, true, true, "", "Bait lost - no catch"), (a.Sequence, a.Pending, a.Lost, a.Fish, status));
            Assert.Single(ledger.Harvests);

            Step(2, 2001);
            for (int i = 0; i < 3; i++) ledger.Harvests.Add(new TrapHarvest { X = 10, Y = 30, Time = 2500 });
            Step(2, 2901);
            // By 2901 the harvest from 1000 is 1901 s old and has been pruned, leaving the three
            // new ones. Stock is zero, so Due stays at now rather than moving forward.
            Assert.Equal(("Fish are scarce - waiting for recovery", 2901d, 3), (status, a.Due, ledger.Harvests.Count));
        }

        [Fact]
        public void EconomyRules()
        {
            // Skill clamps to 0..100, and NaN and infinity become 0. Interval falls linearly from
            // 900 to 600 and loss from 0.25 to 0.15.
            Assert.Equal(new[] { 0f, 0f, 0f, 100f, 35f }, new[] { float.NaN, float.PositiveInfinity, -5f, 150f, 35f }.Select(TrapEconomy.Skill));
            Assert.Equal(new[] { 900d, 720d, 600d }, new[] { 0f, 50f, 100f }.Select(TrapEconomy.Interval));
            Assert.Equal(new[] { .25, .2, .15 }, new[] { 0f, 50f, 100f }.Select(s => Math.Round(TrapEconomy.Loss(s), 6)));
            // The first flag is required. Third and fourth values of 1 and 1 pass, while 8 and 1
            // pass only when the second flag is set.
            Assert.True(TrapEconomy.Eligible(true, false, 1, 1));
            Assert.False(TrapEconomy.Eligible(true, false, 8, 1));
            Assert.True(TrapEconomy.Eligible(true, true, 8, 1));
            Assert.False(TrapEconomy.Eligible(false, true, 1, 1));
            // Offsets 12 and 16 give exactly 20 and count as nearby. 16.01 falls outside, and 100
            // on the last argument fails even at zero offset.
            Assert.True(TrapEconomy.Nearby(0, 0, 0, 12, 16, 99.9f));
            Assert.False(TrapEconomy.Nearby(0, 0, 0, 12, 16.01f, 0));
            Assert.False(TrapEconomy.Nearby(0, 0, 0, 0, 0, 100));
            var ledger = new TrapLedger();
            ledger.Harvests.AddRange(new[] { new TrapHarvest { Time = 0 }, new TrapHarvest { X = 30, Time = 100 }, new TrapHarvest { X = 5, Time = 100 } });
            // The harvest from time 0 no longer counts at 1800, one from 100 still does, and the
            // one at x 30 is too far, so 3 - 1 = 2. Four counted harvests clamp the result to 0
            // rather than going negative.
            Assert.Equal(2, TrapEconomy.Available(ledger, 0, 0, 0, 1800));
            ledger.Harvests.AddRange(Enumerable.Range(0, 3).Select(_ => new TrapHarvest { Time = 1000 }));
            Assert.Equal(0, TrapEconomy.Available(ledger, 0, 0, 0, 1800));
            Assert.True(TrapEconomy.UnlockOnCollection(0, 2, 1));
            Assert.False(TrapEconomy.UnlockOnCollection(0, 2, 0));
            Assert.False(TrapEconomy.UnlockOnCollection(2, 2, 1));
        }

        [Fact]
        public void TrapRulesChooseByWeightAndCatchOnlyWhenDue()
        {
            // The roll is scaled by the total weight. For weights {1, 0, 3}, 0.5 gives 2, which
            // passes the first cumulative 1 and lands in the third entry; 0.2 gives 0.8, which
            // lands in the first. A non-positive weight is never chosen, and -1 means no positive
            // weight exists.
            Assert.Equal(new[] { 2, 0, 2 }, new[] { .5f, .2f, 1f }.Select(u => TrapRules.Choose(u, new[] { 1f, 0f, 3f })));
            Assert.Equal(1, TrapRules.Choose(0, new[] { -1f, 2f }));
            Assert.Equal(-1, TrapRules.Choose(.5f, new[] { 0f, -2f }));
            // The passing case is then changed one argument at a time, so every condition is shown
            // to be required.
            Assert.True(TrapRules.CanCatch(0, 1, false, true, true, 10, 10));
            Assert.False(TrapRules.CanCatch(1, 1, false, true, true, 10, 10));
            Assert.False(TrapRules.CanCatch(0, 1, true, true, true, 10, 10));
            Assert.False(TrapRules.CanCatch(0, 1, false, false, true, 10, 10));
            Assert.False(TrapRules.CanCatch(0, 1, false, true, false, 10, 10));
            Assert.False(TrapRules.CanCatch(0, 1, false, true, true, 10, 0));
            Assert.False(TrapRules.CanCatch(0, 1, false, true, true, 9, 10));
        }

        [Fact]
        public void TrapIdsRoundTrip()
        {
            // An id is the two ZDOID parts joined by a colon. Three parts parse to ZDOID.None, and
            // a non-numeric part throws.
            Assert.Equal("123:45", TrapService.Id(new ZDOID(123, 45)));
            Assert.Equal(new ZDOID(123, 45), TrapService.Parse("123:45"));
            Assert.Equal(ZDOID.None, TrapService.Parse("1:2:3"));
            Assert.Throws<FormatException>(() => TrapService.Parse("a:1"));
        }
    }
}
