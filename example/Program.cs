// The start: does the game's part, as the host does, and shows what the plug-in adds. The local
// player builds a Fish Attractor and a Fish Trap at the shore, loads them, and an hour passes.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using SolreTec.FishAttractor;
using UnityEngine;

// Settings and the trap ledger go under the output folder, cleared so that each run starts anew.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
Host.StartWorld(1);
Host.LoadPlugin(typeof(Plugin));
var player = Player.m_localPlayer;
var prefabs = PrefabManager.Instance;

var attractor = Host.Place(prefabs.GetPrefab("oct_fish_attractor"), new Vector3(0.5f, 30.5f, 0));
var trap = Host.Place(prefabs.GetPrefab("oct_fish_trap"), new Vector3(1.5f, 30f, 4));
player.GetInventory().AddItem(prefabs.GetPrefab("DeerMeat"), 5);
for (int i = 0; i < 5; i++) attractor.GetComponent<Attractor>().Interact(player, false, false);
var container = trap.GetComponent<Container>();
container.GetInventory().AddItem(prefabs.GetPrefab("FishingBait"), 10);

Host.Advance(3600);

Console.WriteLine();
Console.WriteLine("Fish Attractor:\n" + attractor.GetComponent<Attractor>().GetHoverText());
Console.WriteLine();
Console.WriteLine("Fish Trap:\n" + container.GetHoverText());
Console.WriteLine();
Console.WriteLine("Trap contents: " + string.Join(", ", container.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
