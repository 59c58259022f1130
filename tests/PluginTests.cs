// Jobs 1-3: the plug-in's start, piece registration and build-menu icons, through Plugin as the
// loader starts it.
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SolreTec.FishAttractor;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FishAttractor.Tests
{
    public class PluginTests : Game
    {
        /// <summary>
        /// The hammer's build table, read from its prefab on each access.
        /// </summary>
        static PieceTable Hammer => Prefab("_HammerPieceTable").GetComponent<PieceTable>();

        [Fact]
        public void StartBindsTheSettingsFileAndAppliesThePatches()
        {
            string file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            // The settings file exists before load with an out-of-range capacity and a custom
            // first delay.
            File.WriteAllText(file, "[Bait]\nCapacity = 500\n\n[Attraction]\nFirst fish delay = 20\n");
            Start(); Load();
            // Capacity 500 is clamped to 100 and saved back; the delay keeps its file value, and
            // entries the file lacked take defaults.
            Assert.Equal(100, Plugin.Capacity.Value);
            Assert.Equal(20f, Plugin.FirstDelay.Value);
            Assert.Equal(300f, Plugin.Interval.Value);
            string text = File.ReadAllText(file);
            // Binding writes every setting into the file, including those it did not contain.
            foreach (var line in new[] { "Seconds between fish = 300", "First fish delay = 20", "Nearby fish limit = 3", "Capacity = 100", "Minimum water depth = 1.5", "Additional raw meat prefabs = " })
                Assert.Contains(line, text);
            Assert.NotNull(TrapService.Instance);
            // The hover patch on Container.GetHoverText is registered under the plug-in's Guid.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "GetHoverText")).Owners);
        }

        [Fact]
        public void DestroyUnhooksTheEventsAndRemovesThePatches()
        {
            Start();
            // A Null graphics device skips icon rendering at load, leaving the later
            // RegisterPieces call as the only point where an icon could appear.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            var plugin = Load();
            var trap = Host.Place(Prefab("oct_fish_trap"), new Vector3(1, 30, 0)).GetComponent<Container>();
            Assert.Contains("Shared stock", trap.GetHoverText());
            // Destroying the plug-in object removes the hover patch, so Shared stock leaves the
            // trap's text.
            Object.DestroyImmediate(plugin.gameObject);
            Assert.DoesNotContain("Shared stock", trap.GetHoverText());
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            // With a real device the attractor's icon stays null after RegisterPieces, showing the
            // plug-in no longer answers that event.
            Host.RegisterPieces();
            Assert.Null(Prefab("oct_fish_attractor").GetComponent<Piece>().m_icon);
        }

        [Fact]
        public void RegistersTheAttractorBuiltOnTheBeehive()
        {
            Start(); Load();
            var prefab = Prefab("oct_fish_attractor");
            // The source piece's Beehive component is gone and Attractor takes its place.
            Assert.Empty(prefab.GetComponents<Beehive>());
            Assert.NotNull(prefab.GetComponent<Attractor>());
            var wear = prefab.GetComponent<WearNTear>();
            Assert.Equal(new[] { "new", "worn", "broken" }, Enumerable.Range(0, prefab.transform.childCount).Select(i => prefab.transform.GetChild(i).name));
            // Only the new model starts active, and only it provides fragments when the piece
            // breaks.
            Assert.Equal(new[] { true, false, false }, new[] { wear.m_new, wear.m_worn, wear.m_broken }.Select(m => m.activeSelf));
            Assert.Equal(new[] { wear.m_new }, wear.m_fragmentRoots);
            foreach (var model in new[] { wear.m_new, wear.m_worn, wear.m_broken })
                foreach (var part in new[] { "Post", "BaitBasket", "BaitRope" }) Assert.NotNull(model.transform.Find(part));
            // The second collider is the one seen lowered by the basket offset after placement.
            Assert.Equal(new[] { new Vector3(-.4f, .55f, 0), new Vector3(.3f, -.75f, 0) }, prefab.GetComponents<BoxCollider>().Select(c => c.center));
            var post = wear.m_new.transform.Find("Post");
            // The post is a single mesh without children, 0.9 wide, 1.1 tall and at most 0.142
            // deep.
            Assert.Equal(0, post.childCount);
            var v = post.GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Equal(-.5f, v.Min(p => p.x), 3); Assert.Equal(.4f, v.Max(p => p.x), 3);
            Assert.Equal(0f, v.Min(p => p.y), 3); Assert.Equal(1.1f, v.Max(p => p.y), 3);
            Assert.All(v, p => Assert.InRange(p.z, -.071f, .071f));
            var piece = prefab.GetComponent<Piece>();
            // With m_noInWater false the placement check does not refuse water.
            Assert.False(piece.m_noInWater);
            Assert.Equal(("Fish Attractor", "BuildingWorkbench", "Workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation.m_name));
            Assert.Equal(new[] { ("Wood", 10), ("Resin", 2) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Assert.Contains(prefab, Hammer.m_pieces);
            Assert.Contains("Fish Attractor registered", Log.ToString());
        }

        [Fact]
        public void RegistersTheTrapBuiltOnTheChest()
        {
            Start(); Load();
            var prefab = Prefab("oct_fish_trap");
            var storage = prefab.GetComponent<Container>();
            Assert.Equal(("Fish Trap", 3, 2), (storage.m_name, storage.m_width, storage.m_height));
            Assert.NotNull(prefab.GetComponent<FishTrap>());
            // The inherited New child's renderer is disabled, and TrapNew, TrapWorn and TrapBroken
            // serve the wear states.
            Assert.False(prefab.transform.Find("New").GetComponent<MeshRenderer>().enabled);
            var wear = prefab.GetComponent<WearNTear>();
            Assert.Equal(new[] { "TrapNew", "TrapWorn", "TrapBroken" }, new[] { wear.m_new, wear.m_worn, wear.m_broken }.Select(m => m.name));
            Assert.Equal(new[] { true, false, false }, new[] { wear.m_new, wear.m_worn, wear.m_broken }.Select(m => m.activeSelf));
            var v = wear.m_new.GetComponent<MeshFilter>().sharedMesh.vertices;
            // Compared to two decimals: the -0.7 and 0.9 extents are widened by 0.035 and 0.025.
            Assert.Equal(-.7f - .035f, v.Min(p => p.x), 2); Assert.Equal(.9f + .025f, v.Max(p => p.y), 2);
            var piece = prefab.GetComponent<Piece>();
            Assert.False(piece.m_noInWater);
            Assert.Equal(new[] { ("Wood", 20), ("FineWood", 10), ("BronzeNails", 10) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Assert.Contains(prefab, Hammer.m_pieces);
            Assert.Contains("Fish Trap registered", Log.ToString());
        }

        [Fact]
        public void WithoutTheBeehiveNothingIsRegistered()
        {
            Start();
            // Without the beehive prefab the attractor fails and the trap is not registered
            // either, so nothing reaches the hammer.
            ZNetScene.instance.m_prefabs.Remove(Prefab("piece_beehive"));
            Load();
            Assert.Contains("Fish Attractor registration failed", Log.ToString());
            Assert.Null(Prefab("oct_fish_attractor"));
            Assert.Null(Prefab("oct_fish_trap"));
            Assert.Empty(Hammer.m_pieces);
        }

        [Fact]
        public void IconsWaitForAGraphicsDeviceAndANonBlankRender()
        {
            Start();
            // With no graphics device at load, neither piece gets an icon.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Load();
            var pieces = new[] { Prefab("oct_fish_attractor"), Prefab("oct_fish_trap") }.Select(p => p.GetComponent<Piece>()).ToArray();
            Assert.All(pieces, p => Assert.Null(p.m_icon));

            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            var renderers = pieces[0].GetComponent<WearNTear>().m_new.GetComponentsInChildren<MeshRenderer>(true);
            // Hidden renderers give a blank render: a log line about the attractor icon is written
            // and both pieces stay without icons.
            foreach (var r in renderers) r.enabled = false;
            Host.RegisterPieces();
            Assert.Contains("Fish Attractor icon", Log.ToString());
            Assert.All(pieces, p => Assert.Null(p.m_icon));

            foreach (var r in renderers) r.enabled = true;
            // Once the renderers show, a repeat registration gives both pieces icons, each with at
            // least one pixel of alpha above 16.
            Host.RegisterPieces();
            Assert.All(pieces, p => Assert.Contains(p.m_icon.texture.GetPixels32(), c => c.a > 16));
        }
    }
}
