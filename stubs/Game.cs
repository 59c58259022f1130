/*
 * Stand-in for the survival game that loads the plug-in (global namespace). Not the game: a plain
 * model of the members the plug-in calls - pieces, containers and inventories, items, a networked
 * object's data (ZDO) on one hosting peer, packages, a world of land, water and one biome, a local
 * player, fish and their spawn lists - and the host's own part in Host: starting a world, loading
 * the plug-in, running the clock and placing pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IMonoUpdater { }

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same across runs (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

public class Beehive : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Piece : MonoBehaviour
{
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount; public bool m_recover; }
    public string m_name = "", m_description = "", m_category = "";
    public bool m_noInWater = true;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public GameObject[] m_fragmentRoots;
    public Vector3 m_comOffset;
    public Action m_onDestroyed;
    /// <summary>
    /// Tears the piece down: the listeners hear of it, then the object is destroyed.
    /// </summary>
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        DestroyImmediate(gameObject);
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// How many of the item still fit: the free slots and the room left on its stacks.
    /// </summary>
    int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        return (m_width * m_height - m_inventory.Count) * max +
            m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Math.Max(0, max - i.m_stack));
    }
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && Room(drop.m_itemData) >= (stack > 0 ? stack : drop.m_itemData.m_stack);
    }
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount)) return false;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount;
        return AddItem(item);
    }
    /// <summary>
    /// Fills the stacks of the same item first, then free slots; all of it or nothing.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || Room(item) < item.m_stack) return false;
        int left = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Math.Min(left, max - stack.m_stack);
            if (moved > 0) { stack.m_stack += moved; left -= moved; }
        }
        for (; left > 0; left -= Math.Min(left, max))
        {
            var rest = item.Clone(); rest.m_stack = Math.Min(left, max);
            m_inventory.Add(rest);
        }
        m_onChanged?.Invoke();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }
    /// <summary>
    /// Moves one item from the other inventory into this one when it fits.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory.m_inventory.Contains(item) && AddItem(item.Clone())) fromInventory.RemoveItem(item, item.m_stack);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList()) MoveItemToThis(fromInventory, item);
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable] public class SharedData { public string m_name = ""; public int m_maxStackSize = 1; }
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
    public ItemData m_itemData = new ItemData();
    /// <summary>
    /// A copy made in the world points its item back at the prefab it came from.
    /// </summary>
    void Awake()
    {
        var prefab = PrefabManager.Instance.GetPrefab(name.Replace("(Clone)", ""));
        if (prefab) m_itemData.m_dropPrefab = prefab;
    }
    /// <summary>
    /// Lays the item in the world as a copy of its prefab holding the amount.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    /// <summary>
    /// The host sets this while the player has the container open.
    /// </summary>
    public void SetInUse(bool inUse) => m_inUse = inUse;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (m_inventory.GetAllItems().Count == 0 ? " ( empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    /// <summary>
    /// Writes the contents to the object's data as prefab:count pairs.
    /// </summary>
    void Save()
    {
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set("items", string.Join(";", m_inventory.GetAllItems().Select(i => (i.m_dropPrefab ? i.m_dropPrefab.name : "") + ":" + i.m_stack)));
    }
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => new ZDOID(0, 0);
}

public static class ZDOVars
{
    public static readonly string s_playerID = "playerID", s_creator = "creator";
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal long m_owner;
    internal Vector3 m_position;
    readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    readonly Dictionary<string, long> longs = new Dictionary<string, long>();
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    public void Set(string key, string value) => strings[key] = value;
    public void Set(string key, long value) => longs[key] = value;
    public void Set(string key, int value) => ints[key] = value;
    public void Set(string key, float value) => floats[key] = value;
    public string GetString(string key, string defaultValue = "") => strings.TryGetValue(key, out var v) ? v : defaultValue;
    public long GetLong(string key, long defaultValue = 0) => longs.TryGetValue(key, out var v) ? v : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out var v) ? v : defaultValue;
    public float GetFloat(string key, float defaultValue = 0) => floats.TryGetValue(key, out var v) ? v : defaultValue;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public Vector3 GetPosition() => m_position;
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID = 7301;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    uint m_nextID;
    public static long GetSessionID() => s_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextID), m_owner = s_sessionID, m_position = position, m_prefab = prefab };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>
    /// A placed object gets its data, owned by this peer; a prefab never wakes and has none.
    /// </summary>
    void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
    }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    /// <summary>
    /// Runs the owner's handler; the owner is this peer.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    internal ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    internal byte[] GetArray() => m_stream.ToArray();
    public void Write(long data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 data) { m_writer.Write(data.x); m_writer.Write(data.y); m_writer.Write(data.z); }
    public long ReadLong() => m_reader.ReadInt64();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
}

public class ZNetPeer { public ZDOID m_characterID; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal long m_worldUID;
    internal DateTime m_startTime;
    internal float m_startClock;
    internal readonly Dictionary<long, ZNetPeer> m_peers = new Dictionary<long, ZNetPeer>();
    /// <summary>
    /// World time runs with the engine's clock from the world's start.
    /// </summary>
    public DateTime GetTime() => m_startTime.AddSeconds(Time.unscaledTime - m_startClock);
    public long GetWorldUID() => m_worldUID;
    public bool IsServer() => true;
    public ZNetPeer GetPeer(long uid) => m_peers.TryGetValue(uid, out var peer) ? peer : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long GetServerPeerID() => ZDOMan.GetSessionID();
}

public enum LiquidType { Water, Tar, All }

/// <summary>
/// The world's shape: land above the water where x is below m_shoreX, the seabed beyond it, one
/// water level and one biome everywhere. All are settings.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f, m_landHeight = 32f, m_seabedHeight = 27f, m_shoreX = 0f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float GetGroundHeight(Vector3 p) => p.x < m_shoreX ? m_landHeight : m_seabedHeight;
}

public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Heightmap
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static Biome FindBiome(Vector3 point) => ZoneSystem.instance ? ZoneSystem.instance.m_biome : Biome.None;
}

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public class Skills { public enum SkillType { None = 0, Fishing = 104 } }

public class Character : MonoBehaviour
{
    /// <summary>
    /// The last message shown to this character.
    /// </summary>
    public string m_lastMessage = "";
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        Console.WriteLine("[" + type + "] " + msg);
    }
}

public class Humanoid : Character
{
    readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<Skills.SkillType, float> m_skillFactors = new Dictionary<Skills.SkillType, float>();
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.TryGetValue(skill, out var f) ? f : 0f;
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    [Serializable] public class BaitSetting { public ItemDrop m_bait; public float m_chance; }
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public GameObject m_pickupItem;
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
}

public class FishingFloat : MonoBehaviour
{
    /// <summary>
    /// The rod catch: the fish goes into the catcher's inventory. Returns the caught item's name,
    /// "" when it could not be taken.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Catch(Fish fish, Character owner)
    {
        var drop = fish ? fish.GetComponent<ItemDrop>() : null;
        var catcher = owner as Humanoid;
        if (!drop || !catcher || !catcher.GetInventory().AddItem(drop.m_itemData.Clone())) return "";
        DestroyImmediate(fish.gameObject);
        return drop.m_itemData.m_shared.m_name;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable] public class SpawnData { public bool m_enabled = true, m_devDisabled; public GameObject m_prefab; public Heightmap.Biome m_biome; }
}

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }

public class Localization
{
    public static Localization instance;
    internal readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public string Localize(string text) => Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
}

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public List<long> m_permitted = new List<long>();
    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);
    /// <summary>
    /// False only inside a ward that does not admit the local player.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_allAreas.Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius &&
            !(Player.m_localPlayer && a.m_permitted.Contains(Player.m_localPlayer.GetPlayerID())));
}

/// <summary>
/// The host's part, as the game does it: start a world, load the plug-in, run the clock, and let the
/// local player place a piece.
/// </summary>
public static class Host
{
    /// <summary>
    /// Tears down any earlier world, then sets up a hosted world with the game's prefabs, a local
    /// player and a shore along x = 0.
    /// </summary>
    public static void StartWorld(long worldId)
    {
        Engine.Teardown();
        PrefabManager.Reset(); PieceManager.Reset(); Chainloader.PluginInfos.Clear();
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        var net = new GameObject("_NetScene");
        ZNet.instance = net.AddComponent<ZNet>();
        ZNet.instance.m_worldUID = worldId; ZNet.instance.m_startTime = new DateTime(2026, 1, 1); ZNet.instance.m_startClock = Time.unscaledTime;
        ZNetScene.instance = net.AddComponent<ZNetScene>();
        ZoneSystem.instance = net.AddComponent<ZoneSystem>();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        Localization.instance = new Localization();
        Localization.instance.m_words["KEY_Use"] = "E";
        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);

        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }
        var wood = new Material { name = "wood" };
        wood.mainTexture = new Texture2D(4, 4); wood.color = new Color(.6f, .45f, .3f);
        GameObject Model(GameObject parent, string name, Vector3 size)
        {
            var model = new GameObject(name);
            model.transform.SetParent(parent.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box(size);
            model.AddComponent<MeshRenderer>().sharedMaterial = wood;
            return model;
        }
        GameObject Building(string name, Vector3 size)
        {
            var go = Prefab(name);
            go.AddComponent<ZNetView>(); go.AddComponent<Piece>();
            go.AddComponent<BoxCollider>().size = size;
            var wear = go.AddComponent<WearNTear>();
            wear.m_new = Model(go, "New", size); wear.m_fragmentRoots = new[] { wear.m_new };
            return go;
        }
        ItemDrop Item(string name, string text, int stack)
        {
            var drop = Prefab(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = stack };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            Localization.instance.m_words["item_" + name.ToLowerInvariant()] = text;
            return drop;
        }

        Building("piece_beehive", new Vector3(1, 1.5f, 1)).AddComponent<Beehive>();
        var beam = Building("wood_beam_1", new Vector3(.2f, 2, .2f));
        beam.GetComponent<WearNTear>().m_new.transform.localPosition = new Vector3(0, 1, 0);
        var chest = Building("piece_chest_wood", new Vector3(1.5f, .8f, .8f));
        var container = chest.AddComponent<Container>(); container.m_name = "Chest"; container.m_width = 5; container.m_height = 2;
        Prefab("piece_workbench").AddComponent<CraftingStation>().m_name = "Workbench";
        Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Model(Item("Wood", "Wood", 50).gameObject, "log", new Vector3(.2f, .2f, 1));
        Item("Resin", "Resin", 50); Item("FineWood", "Fine wood", 50); Item("BronzeNails", "Bronze nails", 100);
        Item("RawMeat", "Boar meat", 20); Item("DeerMeat", "Deer meat", 20); Item("NeckTail", "Neck tail", 20);
        var bait = new Dictionary<string, ItemDrop>
        {
            ["FishingBait"] = Item("FishingBait", "Fishing bait", 100),
            ["FishingBaitForest"] = Item("FishingBaitForest", "Mossy fishing bait", 100),
            ["FishingBaitOcean"] = Item("FishingBaitOcean", "Cold fishing bait", 100),
        };
        var spawns = new GameObject("_SpawnSystem").AddComponent<SpawnSystemList>();
        foreach (var (name, text, biome, baits) in new[]
        {
            ("Fish1", "Perch", Heightmap.Biome.Meadows, new[] { ("FishingBait", 1f) }),
            ("Fish2", "Pike", Heightmap.Biome.BlackForest, new[] { ("FishingBait", .5f), ("FishingBaitForest", 1f) }),
            ("Fish3", "Tuna", Heightmap.Biome.Ocean, new[] { ("FishingBaitOcean", 1f) }),
        })
        {
            var fish = Item(name, text, 10).gameObject.AddComponent<Fish>();
            fish.m_baits = baits.Select(b => new Fish.BaitSetting { m_bait = bait[b.Item1], m_chance = b.Item2 }).ToList();
            spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = fish.gameObject, m_biome = biome });
        }

        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = 4242; player.m_playerName = "Ingrid";
        player.transform.position = new Vector3(-2, 32, 0);
        Player.m_localPlayer = player;
    }

    /// <summary>
    /// The loader's part: the plug-in loaded through the chainloader, the game's prefabs announced,
    /// and the added pieces registered.
    /// </summary>
    public static BepInEx.BaseUnityPlugin LoadPlugin(Type plugin)
    {
        var loaded = Chainloader.Load(plugin);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        RegisterPieces();
        return loaded;
    }

    /// <summary>
    /// Puts the added pieces into their tables and tells the listeners, as each time the game
    /// registers pieces.
    /// </summary>
    public static void RegisterPieces() => PieceManager.Instance.RegisterPieces();

    /// <summary>
    /// Runs the clock N seconds forward in frames: engine time and world time together.
    /// </summary>
    public static void Advance(float seconds) => Engine.Advance(seconds);

    /// <summary>
    /// The local player places a piece from its prefab; the player is its creator.
    /// </summary>
    public static GameObject Place(GameObject prefab, Vector3 point)
    {
        var piece = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
        var view = piece.GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        return piece;
    }

    static Mesh Box(Vector3 size)
    {
        var h = size / 2f;
        var mesh = new Mesh { name = "box" };
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
