/*
 * Stand-in for the Jotunn modding library (Jotunn, Jotunn.Managers, Jotunn.Entities, Jotunn.Configs,
 * Jotunn.Utils): a small working replacement written from the plug-in's calls. It clones and finds
 * prefabs, keeps custom pieces and puts them into their piece tables, carries RPC packages to their
 * handlers, and renders a plain silhouette where the library would draw an icon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig { public string Item; public int Amount; public bool Recover; }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; }
        public string PieceTable { get; }
        /// <summary>
        /// Applies the config to the prefab's Piece; requirements and the station are looked up
        /// among the known prefabs.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; FixReference = fixReference; PieceTable = config.PieceTable;
            Piece = prefab.GetComponent<Piece>();
            if (!Piece) return;
            var prefabs = Managers.PrefabManager.Instance;
            Piece.m_name = config.Name; Piece.m_description = config.Description; Piece.m_category = config.Category;
            var station = config.CraftingStation == null ? null : prefabs.GetPrefab(config.CraftingStation);
            Piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            Piece.m_resources = config.Requirements.Select(r =>
            {
                var item = prefabs.GetPrefab(r.Item);
                return new Piece.Requirement { m_resItem = item ? item.GetComponent<ItemDrop>() : null, m_amount = r.Amount, m_recover = r.Recover };
            }).ToArray();
        }
    }

    public class CustomRPC
    {
        public string Name { get; }
        readonly Managers.NetworkManager.CoroutineHandler server, client;
        internal CustomRPC(string name, Managers.NetworkManager.CoroutineHandler server, Managers.NetworkManager.CoroutineHandler client) { Name = name; this.server = server; this.client = client; }
        /// <summary>
        /// Delivers a copy of the package to the receiving side's handler: the server's when the
        /// target is the server peer, the client's otherwise, with this peer as the sender.
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            var handler = target == ZRoutedRpc.instance.GetServerPeerID() ? server : client;
            var run = handler(ZDOMan.GetSessionID(), new ZPackage(package.GetArray()));
            while (run != null && run.MoveNext()) { }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        public static PrefabManager Instance => instance ?? (instance = new PrefabManager());
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> cloned = new Dictionary<string, GameObject>();
        GameObject container;
        internal static void Reset() => instance = null;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        /// <summary>
        /// A cloned prefab first, then the game's prefabs; null when the name is unknown.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (cloned.TryGetValue(name, out var prefab) && prefab) return prefab;
            return ZNetScene.instance ? ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.name == name) : null;
        }
        /// <summary>
        /// A deep copy kept under an inactive holder, so its components never wake.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!container) { container = new GameObject("Prefabs"); container.SetActive(false); }
            var copy = Engine.Clone(prefab, container.transform);
            copy.name = name;
            cloned[name] = copy;
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(copy);
            return copy;
        }
    }

    public class PieceManager
    {
        static PieceManager instance;
        public static PieceManager Instance => instance ?? (instance = new PieceManager());
        public static event Action OnPiecesRegistered;
        readonly List<CustomPiece> pieces = new List<CustomPiece>();
        internal static void Reset() => instance = null;
        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.Piece || pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            pieces.Add(customPiece);
            return true;
        }
        /// <summary>
        /// Puts each piece into its named table ("Hammer" is the prefab _HammerPieceTable), then
        /// tells the listeners.
        /// </summary>
        internal void RegisterPieces()
        {
            foreach (var piece in pieces)
            {
                var holder = PrefabManager.Instance.GetPrefab("_" + piece.PieceTable + "PieceTable");
                var table = holder ? holder.GetComponent<PieceTable>() : null;
                if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class NetworkManager
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        static NetworkManager instance;
        public static NetworkManager Instance => instance ?? (instance = new NetworkManager());
        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive) => new CustomRPC(name, serverReceive, clientReceive);
    }

    /// <summary>
    /// Not a renderer: it marks opaque the pixels where the enabled mesh renderers' vertices fall
    /// when the target is seen through Rotation and fitted to the frame.
    /// </summary>
    public class RenderManager
    {
        static RenderManager instance;
        public static RenderManager Instance => instance ?? (instance = new RenderManager());
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public bool UseCache { get; set; } = true;
            public BepInPlugin TargetPlugin { get; set; }
            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest request)
        {
            var origin = request.Target.transform.position;
            var points = new List<Vector3>();
            foreach (var renderer in request.Target.GetComponentsInChildren<MeshRenderer>())
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (!renderer.enabled || !filter || !filter.sharedMesh) continue;
                var matrix = renderer.transform.localToWorldMatrix;
                points.AddRange(filter.sharedMesh.vertices.Select(v => request.Rotation * (matrix.MultiplyPoint3x4(v) - origin)));
            }
            var texture = new Texture2D(request.Width, request.Height);
            if (points.Count > 0)
            {
                float minX = points.Min(p => p.x), minY = points.Min(p => p.y);
                float spanX = Math.Max(points.Max(p => p.x) - minX, 1e-5f), spanY = Math.Max(points.Max(p => p.y) - minY, 1e-5f);
                float scale = Math.Min((request.Width - 1) / spanX, (request.Height - 1) / spanY);
                foreach (var p in points)
                    texture.SetPixel((int)((p.x - minX) * scale), (int)((p.y - minY) * scale), new Color32(160, 120, 80, 255));
            }
            return new Sprite(texture);
        }
    }
}
