/*
 * Registers two hammer-built wooden pieces by cloning stock game prefabs, removing or hiding their
 * models, rebuilding the visuals from one normalised beam mesh and rendering build-menu icons for
 * them. Awake creates the trap service, applies Harmony patches and binds the settings. It then
 * hooks two manager events. Register runs once stock prefabs exist and builds the attractor and
 * then the trap. Icon runs when pieces are registered and does nothing until both prefabs exist.
 * All geometry goes through Beam, which stretches the unit-sized mesh between two points, and
 * Combine, which merges those timbers into one mesh per group.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine.Rendering;

namespace SolreTec.FishAttractor
{
    /// <summary>
    /// Jotunn rejects a connection unless both sides run this plugin at a matching minor version,
    /// since both pieces must exist for every player.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInPlugin(Guid, "Fish Attractor & Traps", "2.0.5")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin ID and the Harmony instance ID, so UnpatchSelf in OnDestroy
        /// removes exactly the patches applied in Awake.
        /// </summary>
        public const string Guid = "SolreTec.FishAttractor";
        /// <summary>
        /// These are static so other code in the assembly can read the bound values without a
        /// plugin reference; they stay null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<float> Interval, FirstDelay, Depth;
        internal static ConfigEntry<int> Capacity, FishLimit;
        internal static ConfigEntry<string> ExtraMeats;
        /// <summary>
        /// The registered prefabs; a non-null attractor also marks Register as finished, and Icon
        /// needs both before it renders anything.
        /// </summary>
        GameObject attractor, trap;
        bool iconDone;
        Harmony harmony;
        TrapService service;
        void Awake()
        {
            // The service is created before anything else, so the Update forwarding below always
            // has a target.
            service = new TrapService();
            service.Register();
            harmony = new Harmony(Guid);
            // Patches every Harmony-attributed class in this assembly at once.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Interval = Config.Bind("Attraction", "Seconds between fish", 300f, new ConfigDescription("World-time seconds between successful arrivals. No catch-up spawning burst.", new AcceptableValueRange<float>(30, 3600)));
            FirstDelay = Config.Bind("Attraction", "First fish delay", 60f, new ConfigDescription("Seconds after the first bait is loaded before the first fish can arrive.", new AcceptableValueRange<float>(15, 600)));
            FishLimit = Config.Bind("Attraction", "Nearby fish limit", 3, new ConfigDescription("Stops attracting fish when this many fish are within 25 metres. Nearby stations share the same fish count.", new AcceptableValueRange<int>(1, 10)));
            Capacity = Config.Bind("Bait", "Capacity", 20, new ConfigDescription("Maximum pieces of manually loaded raw meat.", new AcceptableValueRange<int>(1, 100)));
            Depth = Config.Bind("Attraction", "Minimum water depth", 1.5f, new ConfigDescription("Required water depth at a candidate arrival point.", new AcceptableValueRange<float>(.8f, 5)));
            ExtraMeats = Config.Bind("Bait", "Additional raw meat prefabs", "", "Optional comma-separated modded raw-meat prefab IDs. Cooked meals are not accepted by default.");
            // Prefab-based setup is deferred to these events because the stock prefabs and the
            // piece tables do not exist yet during Awake.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += Icon;
        }
        /// <summary>
        /// Forwards every frame to the trap service; the null check covers frames before Awake has
        /// run.
        /// </summary>
        void Update() { if (service != null) service.Update(); }
        void Register()
        {
            // Guards against building the pieces twice if the event fires again after a successful
            // run.
            if (attractor) return;
            try
            {
                var beehive = PrefabManager.Instance.GetPrefab("piece_beehive");
                var beam = PrefabManager.Instance.GetPrefab("wood_beam_1");
                if (!beehive || !beam) throw new InvalidOperationException("Vanilla building assets unavailable.");
                // Clones the beehive to reuse its piece, wear and network setup, then removes the
                // hive behaviour, every child model and every collider so only that shell remains.
                var prefab = PrefabManager.Instance.CreateClonedPrefab("oct_fish_attractor", beehive);
                foreach (var c in prefab.GetComponents<Beehive>()) UnityEngine.Object.DestroyImmediate(c);
                // Runs backwards because DestroyImmediate removes the child at once and shifts the
                // indices of the children after it.
                for (int i = prefab.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
                foreach (var c in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                WearNTear beamWnt = beam.GetComponent<WearNTear>(); var beamRenderer = beamWnt.m_new.GetComponentInChildren<MeshRenderer>(true); var beamFilter = beamWnt.m_new.GetComponentInChildren<MeshFilter>(true);
                // One normalised copy of the beam mesh is shared by every timber of both pieces.
                Mesh beamMesh = NormalizeBeam(beam, beamFilter);
                WearNTear wnt = prefab.GetComponent<WearNTear>();
                // All three wear states get identical geometry; only the new state stays active,
                // and it is also the only fragment root.
                wnt.m_new = MakeVisual(prefab, "new", beamMesh, beamRenderer.sharedMaterial);
                wnt.m_worn = MakeVisual(prefab, "worn", beamMesh, beamRenderer.sharedMaterial);
                wnt.m_broken = MakeVisual(prefab, "broken", beamMesh, beamRenderer.sharedMaterial);
                wnt.m_worn.SetActive(false); wnt.m_broken.SetActive(false);
                wnt.m_fragmentRoots = new[] { wnt.m_new };
                wnt.m_comOffset = Vector3.zero;
                // The colliders match the built shapes. The bar covers the post from y 0 to 1.1,
                // centred at 0.55, at x -0.4. The deck covers the basket: its rim of radius 0.34
                // around x 0.3 spans x -0.04 to 0.64, and it runs from y -1 to -0.5, centred at
                // -0.75.
                var bar = prefab.AddComponent<BoxCollider>(); bar.center = new Vector3(-.4f, .55f, 0); bar.size = new Vector3(.18f, 1.1f, .18f);
                var deck = prefab.AddComponent<BoxCollider>(); deck.center = new Vector3(.3f, -.75f, 0); deck.size = new Vector3(.6f, .5f, .6f);
                // Resets the transform so the local coordinates used by the visuals and by
                // RenderWoodIcon are the prefab's own.
                prefab.transform.localRotation = Quaternion.identity; prefab.transform.localScale = Vector3.one;
                prefab.AddComponent<Attractor>();
                // Allows the station to be placed in water, as a dock-side piece needs.
                var p = prefab.GetComponent<Piece>(); p.m_noInWater = false;
                var config = new PieceConfig { Name = "Fish Attractor", Description = "Load raw meat as chum to attract ordinary live fish. Build on a low dock or shoreline beside water at least 1.5m deep. Your companion still needs a fishing rod and normal fishing bait.", PieceTable = "Hammer", Category = "BuildingWorkbench", CraftingStation = "piece_workbench",
                    Requirements = new[] { new RequirementConfig { Item = "Wood", Amount = 10, Recover = true }, new RequirementConfig { Item = "Resin", Amount = 2, Recover = true } } };
                if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config))) throw new InvalidOperationException("Could not register fish attractor.");
                // The trap is built only after the attractor succeeds. Unsubscribing here and the
                // early return above together keep registration to one pass.
                attractor = prefab; RegisterTrap(); PrefabManager.OnVanillaPrefabsAvailable -= Register;
                Logger.LogInfo("Fish Attractor registered: manually loaded meat, live perch/pike, owner-only spawning.");
            }
            catch (Exception ex) { Logger.LogError("Fish Attractor registration failed: " + ex); }
        }
        /// <summary>
        /// Builds the trap from the wooden chest so it keeps working storage. Any failure is thrown
        /// to Register's catch and logged there.
        /// </summary>
        void RegisterTrap()
        {
            var chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            if (!chest) throw new InvalidOperationException("Vanilla chest unavailable.");
            var prefab = PrefabManager.Instance.CreateClonedPrefab("oct_fish_trap", chest);
            // A 3 by 2 grid gives the trap six storage slots.
            var storage = prefab.GetComponent<Container>(); storage.m_name = "Fish Trap"; storage.m_width = 3; storage.m_height = 2;
            // Hides the chest's own model before the timber visuals are added, so only the new
            // frame stays visible and enabled.
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
            var beam = PrefabManager.Instance.GetPrefab("wood_beam_1");
            var source = beam.GetComponent<WearNTear>().m_new;
            Mesh mesh = NormalizeBeam(beam, source.GetComponentInChildren<MeshFilter>(true));
            var wood = source.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            var wnt = prefab.GetComponent<WearNTear>();
            wnt.m_new = MakeTrapVisual(prefab, "TrapNew", mesh, wood); wnt.m_worn = MakeTrapVisual(prefab, "TrapWorn", mesh, wood); wnt.m_broken = MakeTrapVisual(prefab, "TrapBroken", mesh, wood);
            wnt.m_worn.SetActive(false); wnt.m_broken.SetActive(false); wnt.m_fragmentRoots = new[] { wnt.m_new };
            prefab.GetComponent<Piece>().m_noInWater = false;
            prefab.AddComponent<FishTrap>();
            var cfg = new PieceConfig { Name = "Fish Trap", Description = "Load fishing bait and collect matching caught fish. Needs nearby water at least 1.5m deep. Discover fish in their native biome. Fishing skill improves speed and bait retention. Traps share fish stocks within 20m.", PieceTable = "Hammer", Category = "BuildingWorkbench", CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig { Item = "Wood", Amount = 20, Recover = true }, new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true }, new RequirementConfig { Item = "BronzeNails", Amount = 10, Recover = true } } };
            if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, cfg))) throw new InvalidOperationException("Could not register fish trap.");
            trap = prefab;
            Logger.LogInfo("Fish Trap registered; bait matches are read from native fish definitions when the world loads.");
        }
        /// <summary>
        /// Builds an open slatted crate 1.4 wide, 0.9 deep and 0.67 tall, then merges it into one
        /// mesh.
        /// </summary>
        static GameObject MakeTrapVisual(GameObject parent, string name, Mesh mesh, Material wood)
        {
            var group = new GameObject(name); group.layer = parent.layer; group.transform.SetParent(parent.transform, false);
            // Draws the bottom and top rectangular frames at heights 0.08 and 0.75 with thicker
            // 0.07 timbers.
            foreach (float h in new[] { .08f, .75f })
            {
                Beam(group, mesh, wood, new Vector3(-.7f, h, -.45f), new Vector3(.7f, h, -.45f), .07f);
                Beam(group, mesh, wood, new Vector3(-.7f, h, .45f), new Vector3(.7f, h, .45f), .07f);
                Beam(group, mesh, wood, new Vector3(-.7f, h, -.45f), new Vector3(-.7f, h, .45f), .07f);
                Beam(group, mesh, wood, new Vector3(.7f, h, -.45f), new Vector3(.7f, h, .45f), .07f);
            }
            // Eleven stations along x, 0.14 apart from -0.7 to 0.7. At each one it draws a thin
            // upright on both long sides and a cross bar at both the bottom and the top.
            for (int i = 0; i <= 10; i++)
            {
                float x = -.7f + 1.4f * i / 10f;
                foreach (float z in new[] { -.45f, .45f })
                {
                    Beam(group, mesh, wood, new Vector3(x, .08f, z), new Vector3(x, .75f, z), .035f);
                }
                foreach (float y in new[] { .08f, .75f })
                {
                    Beam(group, mesh, wood, new Vector3(x, y, -.45f), new Vector3(x, y, .45f), .035f);
                }
            }
            // Adds five uprights on each short end, 0.15 apart in z. Starting at 1 and stopping
            // before 6 skips the corner posts the previous loop already drew.
            for (int i = 1; i < 6; i++)
            {
                float z = -.45f + .9f * i / 6f;
                foreach (float x in new[] { -.7f, .7f })
                {
                    Beam(group, mesh, wood, new Vector3(x, .08f, z), new Vector3(x, .75f, z), .035f);
                }
            }
            // A small handle on the lid: two uprights 0.15 tall joined by a bar at height 0.9.
            Beam(group, mesh, wood, new Vector3(-.2f, .75f, 0), new Vector3(-.2f, .9f, 0), .05f);
            Beam(group, mesh, wood, new Vector3(.2f, .75f, 0), new Vector3(.2f, .9f, 0), .05f);
            Beam(group, mesh, wood, new Vector3(-.2f, .9f, 0), new Vector3(.2f, .9f, 0), .05f);
            Combine(group, wood);
            return group;
        }
        /// <summary>
        /// Returns a copy of the mesh fitted into a unit cube centred on the origin, with its
        /// longest side on +Z. Beam depends on this, because it scales z by segment length and x
        /// and y by width.
        /// </summary>
        static Mesh NormalizeBeam(GameObject source, MeshFilter filter)
        {
            var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
            Vector3[] v = mesh.vertices;
            // Maps the filter's vertices into the prefab root's space, so any offset, rotation or
            // scale on the child is baked in.
            var m = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(v[0]), Vector3.zero);
            for (int i = 0; i < v.Length; i++) { v[i] = m.MultiplyPoint3x4(v[i]); b.Encapsulate(v[i]); }
            Vector3 s = b.size;
            // Picks the longest extent; ties go to x, then y. A beam 2 long in y and 0.2 in x and
            // z gets up as its axis, which is then rotated onto forward.
            Vector3 axis = s.x >= s.y && s.x >= s.z ? Vector3.right : s.y >= s.z ? Vector3.up : Vector3.forward;
            var align = Quaternion.FromToRotation(axis, Vector3.forward);
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = v[i] - b.center;
                // Dividing by each extent scales every side to length 1, so the vertices fall
                // within ±0.5 before the rotation.
                v[i] = align * new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
            mesh.vertices = v; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Builds the attractor: a post with a cross arm, a rope and a flared basket below it. The
        /// rope is left as its own separate object named BaitRope rather than merged.
        /// </summary>
        static GameObject MakeVisual(GameObject parent, string name, Mesh mesh, Material wood)
        {
            var group = new GameObject(name); group.layer = parent.layer; group.transform.SetParent(parent.transform, false);
            var frame = new GameObject("Post"); frame.transform.SetParent(group.transform, false);
            var basket = new GameObject("BaitBasket"); basket.transform.SetParent(group.transform, false);
            // The post rises 1.1 from x -0.4. The arm runs from -0.5 to 0.4 at height 1.05, and
            // the rope hangs from it at x 0.3 down to the basket rim.
            Beam(frame, mesh, wood, new Vector3(-.4f, 0, 0), new Vector3(-.4f, 1.1f, 0), .14f);
            Beam(frame, mesh, wood, new Vector3(-.5f, 1.05f, 0), new Vector3(.4f, 1.05f, 0), .1f);
            var rope = Beam(group, mesh, wood, new Vector3(.3f, 1.02f, 0), new Vector3(.3f, -.5f, 0), .025f); rope.name = "BaitRope";
            const int loops = 12;
            // Twelve segments of 30 degrees each. Every segment adds a sloped strut from the
            // bottom ring (radius 0.28, y -1) to the rim (radius 0.34, y -0.5), plus one edge on
            // each ring.
            for (int i = 0; i < loops; i++)
            {
                float a = i * Mathf.PI * 2f / loops, b = (i + 1) * Mathf.PI * 2f / loops;
                Vector3 d0 = new Vector3(.3f + Mathf.Cos(a) * .28f, -1, Mathf.Sin(a) * .28f), r0 = new Vector3(.3f + Mathf.Cos(a) * .34f, -.5f, Mathf.Sin(a) * .34f);
                Vector3 d1 = new Vector3(.3f + Mathf.Cos(b) * .28f, -1, Mathf.Sin(b) * .28f), r1 = new Vector3(.3f + Mathf.Cos(b) * .34f, -.5f, Mathf.Sin(b) * .34f);
                Beam(basket, mesh, wood, d0, r0, .035f); Beam(basket, mesh, wood, d0, d1, .04f); Beam(basket, mesh, wood, r0, r1, .04f);
                // Spokes to the centre of the bottom appear on segments 0, 3, 6 and 9, one every
                // 90 degrees.
                if (i % 3 == 0) Beam(basket, mesh, wood, d0, new Vector3(.3f, -1, 0), .035f);
            }
            Combine(frame, wood); Combine(basket, wood);
            return group;
        }
        /// <summary>
        /// LookRotation points local z from a to b, and the unit-length normalised mesh is scaled
        /// to the distance. A post from (-0.4,0,0) to (-0.4,1.1,0) at width 0.14 lands at
        /// (-0.4,0.55,0) with scale (0.14,0.14,1.1).
        /// </summary>
        static GameObject Beam(GameObject parent, Mesh mesh, Material wood, Vector3 a, Vector3 b, float width)
        {
            var bar = new GameObject("Timber"); bar.layer = parent.layer; bar.transform.SetParent(parent.transform, false);
            bar.transform.localPosition = (a + b) / 2f; bar.transform.localRotation = Quaternion.LookRotation(b - a); bar.transform.localScale = new Vector3(width, width, Vector3.Distance(a, b));
            bar.AddComponent<MeshFilter>().sharedMesh = mesh; bar.AddComponent<MeshRenderer>().sharedMaterial = wood;
            return bar;
        }
        /// <summary>
        /// Bakes each child timber's transform relative to the group into one merged mesh, then
        /// destroys the children. This leaves one filter and one renderer per group, which is less
        /// to draw. Each group must not already carry a MeshFilter of its own. Inactive timbers are
        /// included, since a cloned prefab and its worn and broken groups are inactive.
        /// </summary>
        static void Combine(GameObject group, Material material)
        {
            var parts = group.GetComponentsInChildren<MeshFilter>(true);
            var combine = new CombineInstance[parts.Length];
            for (int i = 0; i < combine.Length; i++) combine[i] = new CombineInstance { mesh = parts[i].sharedMesh, transform = group.transform.worldToLocalMatrix * parts[i].transform.localToWorldMatrix };
            var mesh = new Mesh(); mesh.CombineMeshes(combine, true, true);
            foreach (var part in parts) UnityEngine.Object.DestroyImmediate(part.gameObject);
            group.AddComponent<MeshFilter>().sharedMesh = mesh;
            group.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Renders an icon from copies of the enabled renderers of the piece's new-state visual,
        /// kept in a hidden temporary scene.
        /// </summary>
        Sprite RenderWoodIcon(GameObject prefab)
        {
            var wood = PrefabManager.Instance.GetPrefab("Wood");
            var woodRenderer = wood ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
            // The Wood item's material is used as the base for the icon materials; the piece's own
            // texture and colour are copied onto it.
            if (!woodRenderer || !woodRenderer.sharedMaterial) throw new InvalidOperationException("Native wood item material unavailable");
            var scene = new GameObject(prefab.name + "_icon");
            // The scene stays inactive while it is assembled, so no partial object is ever drawn.
            scene.SetActive(false);
            var materials = new List<Material>();
            // Global lighting is saved here and overridden so the icon gets flat, fog-free
            // lighting. The finally block restores it even when rendering throws.
            var oldAmbientMode = RenderSettings.ambientMode; var oldAmbient = RenderSettings.ambientLight; var oldIntensity = RenderSettings.ambientIntensity; var oldFog = RenderSettings.fog;
            RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = new Color(.65f, .65f, .65f); RenderSettings.ambientIntensity = 1; RenderSettings.fog = false;
            try
            {
                var visual = prefab.GetComponent<WearNTear>().m_new;
                foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer.enabled) continue;
                    var sourceFilter = renderer.GetComponent<MeshFilter>();
                    if (!sourceFilter || !sourceFilter.sharedMesh) continue;
                    var timber = new GameObject("Timber");
                    timber.transform.SetParent(scene.transform, false);
                    // Places each copy relative to the prefab root rather than in world space, and
                    // divides out the root's scale, so the copies match the piece as authored.
                    timber.transform.localPosition = prefab.transform.InverseTransformPoint(renderer.transform.position);
                    timber.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * renderer.transform.rotation;
                    var prefabScale = prefab.transform.lossyScale;
                    var visualScale = renderer.transform.lossyScale;
                    timber.transform.localScale = new Vector3(visualScale.x / prefabScale.x, visualScale.y / prefabScale.y, visualScale.z / prefabScale.z);
                    var visualMaterial = renderer.sharedMaterial;
                    var material = new Material(woodRenderer.sharedMaterial);
                    materials.Add(material);
                    material.mainTexture = visualMaterial.GetTexture("_MainTex");
                    material.mainTextureScale = visualMaterial.GetTextureScale("_MainTex");
                    material.mainTextureOffset = visualMaterial.GetTextureOffset("_MainTex");
                    material.color = visualMaterial.HasProperty("_Color") ? visualMaterial.GetColor("_Color") : Color.white;
                    // Zeroes shine, normal mapping, rain, noise and emission, so the icon shows
                    // only flat textured wood.
                    material.SetFloat("_Metallic", 0); material.SetFloat("_Glossiness", 0); material.SetFloat("_BumpScale", 0); material.SetFloat("_AddRain", 0);
                    material.SetFloat("_ValueNoise", 0); material.SetFloat("_ValueNoiseVertex", 0);
                    material.DisableKeyword("_NORMALMAP"); material.SetColor("_EmissionColor", Color.black);
                    timber.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                    timber.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
                // Moves the temporary scene far below the playable world before it is made
                // visible, so it does not sit among the world's scenery.
                scene.transform.position = new Vector3(0, -10000, 0);
                scene.SetActive(true);
                var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(scene)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 512,
                    Height = 512,
                    UseCache = false,
                    TargetPlugin = Info.Metadata
                });
                // An image with no pixel above alpha 16 counts as empty and throws, so the piece
                // keeps whatever icon it already had.
                if (!icon || !icon.texture || !icon.texture.GetPixels32().Any(pixel => pixel.a > 16)) throw new InvalidOperationException("Icon render is empty; retaining previous icon");
                icon.texture.filterMode = FilterMode.Bilinear;
                return icon;
            }
            finally
            {
                RenderSettings.ambientMode = oldAmbientMode;
                RenderSettings.ambientLight = oldAmbient;
                RenderSettings.ambientIntensity = oldIntensity;
                RenderSettings.fog = oldFog;
                // The scene and the per-renderer materials are destroyed after the render; the
                // returned sprite is kept.
                UnityEngine.Object.DestroyImmediate(scene);
                foreach (var material in materials) UnityEngine.Object.DestroyImmediate(material);
            }
        }
        /// <summary>
        /// Skipped when no graphics device exists, as on a dedicated server. On failure iconDone
        /// stays false and the handler stays subscribed, so a later piece registration tries again.
        /// </summary>
        void Icon()
        {
            if (!attractor || !trap || iconDone || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try
            {
                var attractorIcon = RenderWoodIcon(attractor);
                var trapIcon = RenderWoodIcon(trap);
                // Both icons are assigned together or not at all, so a single failure never leaves
                // one piece updated and the other not.
                if (!attractorIcon || !trapIcon) throw new InvalidOperationException("Icon render returned no image");
                attractor.GetComponent<Piece>().m_icon = attractorIcon;
                trap.GetComponent<Piece>().m_icon = trapIcon;
                iconDone = true;
            }
            catch (Exception ex) { Logger.LogWarning("Fish Attractor icon: " + ex.Message); }
        }
        /// <summary>
        /// Unhooks both manager events and removes this plugin's patches, so nothing calls into a
        /// destroyed plugin.
        /// </summary>
        void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            PieceManager.OnPiecesRegistered -= Icon;
            if (harmony != null) harmony.UnpatchSelf();
        }
    }
}
