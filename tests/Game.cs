// Test helper: each test plays the host - a fresh world, the plug-in loaded as the game loads it,
// settings in a folder of the test's own, and the console kept so that log lines can be read.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using SolreTec.FishAttractor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FishAttractor.Tests
{
    public abstract class Game : IDisposable
    {
        readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected static Player Me => Player.m_localPlayer;

        protected Game()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("fish-").FullName;
            Console.SetOut(Log);
            UnityEngine.Random.InitState(7);
        }

        public void Dispose() => Console.SetOut(console);

        protected static void Start(long world = 1) => Host.StartWorld(world);

        protected static Plugin Load() => (Plugin)Host.LoadPlugin(typeof(Plugin));

        protected static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);

        protected static int Count(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// A host's reply to a trap (after the world and trap id) that applies attempt id with a catch.
        /// </summary>
        protected static ZPackage Reply(long id, string fish)
        {
            var reply = new ZPackage();
            reply.Write(id); reply.Write(true); reply.Write(false); reply.Write(fish); reply.Write("FishingBait");
            reply.Write(0d); reply.Write("Fish caught"); reply.Write("Ingrid"); reply.Write(0f); reply.Write(3); reply.Write(1);
            reply.SetPos(0);
            return reply;
        }
    }
}
