/*
 * Registers two hammer-built pieces through Jotunn: a fish attractor cloned from the beehive and a
 * fish trap cloned from the wooden chest. Each gets wooden visuals built from the vanilla beam
 * mesh. Awake binds the config entries and subscribes Register to the vanilla-prefab event and
 * Icon to the pieces-registered event. Register strips the beehive clone, builds its new, worn and
 * broken visuals through MakeVisual, Beam and Combine, then calls RegisterTrap, which does the
 * same for the chest clone. Icon renders piece icons later, once both prefabs exist.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SolreTec.FishAttractor
{
    /// <summary>
    /// Every client must have the mod, and versions are checked down to the minor number.
    /// </summary>
    [BepInPlugin(Guid, "Fish Attractor & Traps", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid="SolreTec.FishAttractor";
        /// <summary>
        /// Static so other classes can read the settings; they are null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<float> Interval,FirstDelay,Depth; internal static ConfigEntry<int> Capacity,FishLimit; internal static ConfigEntry<string> ExtraMeats;
        /// <summary>
        /// attractor also serves as the "already registered" flag for Register and the precondition
        /// for Icon; iconDone stops repeat renders.
        /// </summary>
        GameObject attractor,trap; bool iconDone;
        void Awake(){
            // The AcceptableValueRange limits what values the config accepts, here 30 to 3600
            // seconds.
            Interval=Config.Bind("Attraction","Seconds between fish",300f,new ConfigDescription("World-time seconds between successful arrivals. No catch-up spawning burst.",new AcceptableValueRange<float>(30f,3600f)));
            FirstDelay=Config.Bind("Attraction","First fish delay",60f,new ConfigDescription("Seconds after the first bait is loaded before the first fish can arrive.",new AcceptableValueRange<float>(15f,600f)));
            FishLimit=Config.Bind("Attraction","Nearby fish limit",3,new ConfigDescription("Stops attracting fish when this many fish are within 25 metres. Nearby stations share the same fish count.",new AcceptableValueRange<int>(1,10)));
            Capacity=Config.Bind("Bait","Capacity",20,new ConfigDescription("Maximum pieces of manually loaded raw meat.",new AcceptableValueRange<int>(1,100)));
            Depth=Config.Bind("Attraction","Minimum water depth",1.5f,new ConfigDescription("Required water depth at a candidate arrival point.",new AcceptableValueRange<float>(0.8f,5f)));
            // Free text with an empty default; it is only stored here and not parsed in this
            // class.
            ExtraMeats=Config.Bind("Bait","Additional raw meat prefabs","","Optional comma-separated modded raw-meat prefab IDs. Cooked meals are not accepted by default.");
            // Register needs vanilla prefabs to clone, and Icon needs the pieces already
            // registered, so each is tied to the matching event.
            PrefabManager.OnVanillaPrefabsAvailable += Register; PieceManager.OnPiecesRegistered += Icon;
        }
        void Register(){
            // Returns early when the event fires again after a successful registration.
            if(attractor)return;
            try{
                GameObject source=PrefabManager.Instance.GetPrefab("piece_beehive"), beam=PrefabManager.Instance.GetPrefab("wood_beam_1");
                // Throwing jumps to the catch below. The handler is only unsubscribed after
                // success, so it stays attached after a failure.
                if(!source||!beam)throw new InvalidOperationException("Vanilla building assets unavailable.");
                GameObject p=PrefabManager.Instance.CreateClonedPrefab("oct_fish_attractor",source);
                foreach(Beehive old in p.GetComponents<Beehive>())UnityEngine.Object.DestroyImmediate(old);
                // Iterates backwards because DestroyImmediate removes the child at once, which
                // would shift later indices forward.
                for(int i=p.transform.childCount-1;i>=0;i-=1)UnityEngine.Object.DestroyImmediate(p.transform.GetChild(i).gameObject);
                foreach(Collider old in p.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(old);
                WearNTear source_wear=beam.GetComponent<WearNTear>();
                MeshRenderer renderer=source_wear.m_new.GetComponentInChildren<MeshRenderer>(true);
                MeshFilter wood=source_wear.m_new.GetComponentInChildren<MeshFilter>(true);
                // Yields a unit-sized beam mesh aligned to Z, which Beam then scales to any length
                // and width.
                Mesh beamMesh=NormalizeBeam(beam,wood);
                WearNTear wear=p.GetComponent<WearNTear>();
                wear.m_new=MakeVisual(p,"new",beamMesh,renderer.sharedMaterial);
                wear.m_worn=MakeVisual(p,"worn",beamMesh,renderer.sharedMaterial); wear.m_broken=MakeVisual(p,"broken",beamMesh,renderer.sharedMaterial);
                // Only the new visual is used for fragments, and the centre-of-mass offset is
                // reset because the beehive's offset no longer matches this shape.
                wear.m_worn.SetActive(false); wear.m_broken.SetActive(false); wear.m_fragmentRoots=new GameObject[]{wear.m_new}; wear.m_comOffset=Vector3.zero;
                // Matches the upright post in MakeVisual, which runs from y 0 to 1.10 at x -0.4,
                // so its centre is 0.55 with height 1.10.
                BoxCollider post=p.AddComponent<BoxCollider>(); post.center=new Vector3(-.4f,.55f,0); post.size=new Vector3(.18f,1.10f,.18f);
                // Encloses the hanging basket: rings from y -1 to -0.5 give a centre of -0.75 and
                // height 0.5, around x 0.3.
                BoxCollider support=p.AddComponent<BoxCollider>(); support.center=new Vector3(.3f,-.75f,0); support.size=new Vector3(.6f,.5f,.6f);
                p.transform.localRotation=Quaternion.identity; p.transform.localScale=Vector3.one;
                p.AddComponent<Attractor>();
                // Clearing m_noInWater lets the piece be placed in water.
                Piece placement=p.GetComponent<Piece>(); placement.m_noInWater=false;
                PieceConfig config=new PieceConfig(); config.Name="Fish Attractor"; config.Description="Load raw meat as chum to attract ordinary live fish. Build on a low dock or shoreline beside water at least 1.5m deep. Your companion still needs a fishing rod and normal fishing bait."; config.PieceTable="Hammer"; config.Category="BuildingWorkbench"; config.CraftingStation="piece_workbench";
                config.Requirements=new RequirementConfig[]{new RequirementConfig{Item="Wood",Amount=10,Recover=true},new RequirementConfig{Item="Resin",Amount=2,Recover=true}};
                if(!PieceManager.Instance.AddPiece(new CustomPiece(p,false,config)))throw new InvalidOperationException("Could not register fish attractor.");
                attractor=p;
                // Any exception from RegisterTrap propagates into the catch below.
                RegisterTrap();
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                Logger.LogInfo("Fish Attractor registered: manually loaded meat, live perch/pike, owner-only spawning.");
            }catch(Exception e){Logger.LogError("Fish Attractor registration failed: "+e);}
        }
        void RegisterTrap(){
            GameObject source=PrefabManager.Instance.GetPrefab("piece_chest_wood"); if(!source)throw new InvalidOperationException("Vanilla chest unavailable.");
            // A 3 by 2 grid gives the trap six inventory slots.
            GameObject p=PrefabManager.Instance.CreateClonedPrefab("oct_fish_trap",source); Container c=p.GetComponent<Container>(); c.m_name="Fish Trap"; c.m_width=3; c.m_height=2;
            // The chest renderers are disabled rather than destroyed, so the rest of the chest
            // hierarchy stays intact.
            foreach(MeshRenderer old in p.GetComponentsInChildren<MeshRenderer>(true))old.enabled=false;
            GameObject beam=PrefabManager.Instance.GetPrefab("wood_beam_1"); GameObject visual=beam.GetComponent<WearNTear>().m_new;
            Mesh mesh=NormalizeBeam(beam,visual.GetComponentInChildren<MeshFilter>(true)); Material wood=visual.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            WearNTear wear=p.GetComponent<WearNTear>(); wear.m_new=MakeTrapVisual(p,"TrapNew",mesh,wood); wear.m_worn=MakeTrapVisual(p,"TrapWorn",mesh,wood); wear.m_broken=MakeTrapVisual(p,"TrapBroken",mesh,wood);
            // As with the attractor, only the new state is visible at first and is the sole
            // fragment root.
            wear.m_worn.SetActive(false); wear.m_broken.SetActive(false); wear.m_fragmentRoots=new GameObject[]{wear.m_new}; p.GetComponent<Piece>().m_noInWater=false; p.AddComponent<FishTrap>();
            PieceConfig config=new PieceConfig(); config.Name="Fish Trap"; config.Description="Load fishing bait and collect matching caught fish. Needs nearby water at least 1.5m deep. One bait per catch; pauses when full."; config.PieceTable="Hammer"; config.Category="BuildingWorkbench"; config.CraftingStation="piece_workbench";
            config.Requirements=new RequirementConfig[]{new RequirementConfig{Item="Wood",Amount=20,Recover=true},new RequirementConfig{Item="FineWood",Amount=10,Recover=true},new RequirementConfig{Item="BronzeNails",Amount=10,Recover=true}};
            if(!PieceManager.Instance.AddPiece(new CustomPiece(p,false,config)))throw new InvalidOperationException("Could not register fish trap.");
            trap=p;
            Logger.LogInfo("Fish Trap registered; bait matches are read from native fish definitions when the world loads.");
        }
        /// <summary>
        /// Builds a box frame 1.4 wide and 0.9 deep, with rails at heights 0.08 and 0.75 plus a
        /// handle on top, merged into one mesh.
        /// </summary>
        static GameObject MakeTrapVisual(GameObject parent,string name,Mesh mesh,Material wood){
            GameObject root=new GameObject(name); root.layer=parent.layer; root.transform.SetParent(parent.transform,false);
            float[] heights={.08f,.75f};
            foreach(float y in heights){Beam(root,mesh,wood,new Vector3(-.7f,y,-.45f),new Vector3(.7f,y,-.45f),.07f);Beam(root,mesh,wood,new Vector3(-.7f,y,.45f),new Vector3(.7f,y,.45f),.07f);Beam(root,mesh,wood,new Vector3(-.7f,y,-.45f),new Vector3(-.7f,y,.45f),.07f);Beam(root,mesh,wood,new Vector3(.7f,y,-.45f),new Vector3(.7f,y,.45f),.07f);}
            // Eleven slats per long side, spaced 0.14 apart; i=5 gives x = -0.7 + 0.7 = 0.
            for(int i=0;i<=10;i+=1){float x=-.7f+1.4f*i/10f;
                foreach(float z in new float[]{-.45f,.45f})Beam(root,mesh,wood,new Vector3(x,.08f,z),new Vector3(x,.75f,z),.035f);
                foreach(float y in new float[]{.08f,.75f})Beam(root,mesh,wood,new Vector3(x,y,-.45f),new Vector3(x,y,.45f),.035f);
            }
            // Only i from 1 to 5, so z = -0.45 + 0.15i; the corner positions at ±0.45 are skipped
            // because the loop above already covers them.
            for(int i=1;i<6;i+=1){float z=-.45f+.9f*i/6f;
                foreach(float x in new float[]{-.7f,.7f})Beam(root,mesh,wood,new Vector3(x,.08f,z),new Vector3(x,.75f,z),.035f);
            }
            // Two uprights and a crossbar, 0.4 apart, form a carrying handle above the lid.
            Beam(root,mesh,wood,new Vector3(-.2f,.75f,0),new Vector3(-.2f,.9f,0),.05f);
            Beam(root,mesh,wood,new Vector3(.2f,.75f,0),new Vector3(.2f,.9f,0),.05f);
            Beam(root,mesh,wood,new Vector3(-.2f,.9f,0),new Vector3(.2f,.9f,0),.05f);
            Combine(root,wood); return root;
        }
        static Mesh NormalizeBeam(GameObject source,MeshFilter filter){
            // Instantiate copies the mesh so the shared vanilla asset is not altered. The matrix
            // moves vertices from the filter's space into the beam prefab root's space.
            Mesh mesh=UnityEngine.Object.Instantiate(filter.sharedMesh); Vector3[] v=mesh.vertices; Matrix4x4 m=source.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
            Bounds b=new Bounds(m.MultiplyPoint3x4(v[0]),Vector3.zero); for(int i=0;i<v.Length;i+=1){v[i]=m.MultiplyPoint3x4(v[i]);b.Encapsulate(v[i]);}
            // Picks the longest bounding axis as the beam's length; on ties x wins over y, and y
            // over z.
            Vector3 s=b.size; int axis=s.x>=s.y&&s.x>=s.z?0:s.y>=s.z?1:2; Vector3 from=axis==0?Vector3.right:axis==1?Vector3.up:Vector3.forward;
            Quaternion align=Quaternion.FromToRotation(from,Vector3.forward);
            // Centring and dividing by the size maps every axis to the range -0.5 to 0.5; for
            // example, a 2 by 0.2 by 0.2 log becomes a unit cube with its long axis rotated onto
            // Z.
            for(int i=0;i<v.Length;i+=1){Vector3 p=v[i]-b.center;v[i]=align*new Vector3(p.x/s.x,p.y/s.y,p.z/s.z);} mesh.vertices=v; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Called once for each wear state, so each state gets an identical but separate copy of
        /// the geometry.
        /// </summary>
        static GameObject MakeVisual(GameObject parent,string name,Mesh mesh,Material wood){
            GameObject root=new GameObject(name); root.layer=parent.layer; root.transform.SetParent(parent.transform,false);
            GameObject post=new GameObject("Post"); post.transform.SetParent(root.transform,false);
            GameObject basket=new GameObject("BaitBasket"); basket.transform.SetParent(root.transform,false);
            // Large visible log post and arm.
            Beam(post,mesh,wood,new Vector3(-.4f,0,0),new Vector3(-.4f,1.10f,0),.14f);
            Beam(post,mesh,wood,new Vector3(-.5f,1.05f,0),new Vector3(.4f,1.05f,0),.10f);
            // The rope is parented to root rather than post or basket, so Combine leaves it as a
            // separate renamed object.
            Beam(root,mesh,wood,new Vector3(.3f,1.02f,0),new Vector3(.3f,-.5f,0),.025f).name="BaitRope";
            // A rope-tied round basket hanging in the water.
            for(int i=0;i<12;i+=1){float a=i*Mathf.PI*2f/12f,b=(i+1)*Mathf.PI*2f/12f;Vector3 ua=new Vector3(.3f+Mathf.Cos(a)*.28f,-1f,Mathf.Sin(a)*.28f),ma=new Vector3(.3f+Mathf.Cos(a)*.34f,-.5f,Mathf.Sin(a)*.34f);Beam(basket,mesh,wood,ua,ma,.035f);Beam(basket,mesh,wood,ua,new Vector3(.3f+Mathf.Cos(b)*.28f,-1f,Mathf.Sin(b)*.28f),.04f);Beam(basket,mesh,wood,ma,new Vector3(.3f+Mathf.Cos(b)*.34f,-.5f,Mathf.Sin(b)*.34f),.04f); if(i%3==0)Beam(basket,mesh,wood,ua,new Vector3(.3f,-1f,0),.035f);}
            Combine(post,wood); Combine(basket,wood); return root;
        }
        static GameObject Beam(GameObject parent,Mesh mesh,Material wood,Vector3 a,Vector3 b,float width){
            GameObject beam=new GameObject("Timber"){layer=parent.layer}; beam.transform.SetParent(parent.transform,false);
            // LookRotation points local Z from a to b, and the Z scale equals their distance, so
            // the unit mesh spans exactly from a to b; for example, a to b of 1.10 gives a length
            // of 1.10.
            beam.transform.localPosition=(a+b)/2f; beam.transform.localRotation=Quaternion.LookRotation(b-a); beam.transform.localScale=new Vector3(width,width,Vector3.Distance(a,b));
            beam.AddComponent<MeshFilter>().sharedMesh=mesh; beam.AddComponent<MeshRenderer>().sharedMaterial=wood; return beam;
        }
        static void Combine(GameObject group,Material material){
            // Each part's matrix is taken relative to the group, so the merged mesh keeps its
            // placement under the group. The group has no MeshFilter yet, so only its children are
            // gathered.
            MeshFilter[] parts=group.GetComponentsInChildren<MeshFilter>(); CombineInstance[] instances=new CombineInstance[parts.Length]; for(int i=0;i<instances.Length;i+=1)instances[i]=new CombineInstance{mesh=parts[i].sharedMesh,transform=group.transform.worldToLocalMatrix*parts[i].transform.localToWorldMatrix};
            // The source timbers are destroyed after merging, leaving one filter and one renderer
            // on the group.
            Mesh combined=new Mesh(); combined.CombineMeshes(instances,true,true); foreach(MeshFilter part in parts)UnityEngine.Object.DestroyImmediate(part.gameObject); group.AddComponent<MeshFilter>().sharedMesh=combined; group.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        void Icon(){
            // Skips headless runs, where the graphics device is Null and nothing can be rendered,
            // as well as runs before registration or after icons are done.
            if(!attractor||iconDone||SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
            // iconDone is set only when the attractor sprite renders, so a trap render failure
            // does not cause a retry.
            try{Sprite sprite=RenderManager.Instance.Render(attractor,RenderManager.IsometricRotation);if(sprite){attractor.GetComponent<Piece>().m_icon=sprite;if(trap){Sprite t=RenderManager.Instance.Render(trap,RenderManager.IsometricRotation);if(t)trap.GetComponent<Piece>().m_icon=t;}iconDone=true;}}catch(Exception e){Logger.LogWarning("Fish Attractor icon: "+e.Message);}}
        /// <summary>
        /// Detaches both handlers so a destroyed plugin is not called by later events.
        /// </summary>
        void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable -= Register;PieceManager.OnPiecesRegistered -= Icon;}
    }
}
