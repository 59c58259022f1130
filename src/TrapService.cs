/*
 * Server-authoritative fish-trap handling: each client sends its fishing skill and known fish to
 * the server, and each trap holder sends requests with readiness, bait, fitting fish and
 * activation point. The server checks that the sender owns the trap, looks up the trap creator's
 * profile, filters eligible fish by bait, biome and fit, advances the ledger through
 * TrapEconomy.Step, saves it, and replies to the sender. The world id, ledger and presence map are
 * shared state, reset whenever the world UID changes. Register must run before Update or any
 * request.
 */
using BepInEx.Configuration; using System; using System.Collections; using System.Collections.Generic; using System.Linq; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using UnityEngine;
namespace SolreTec.FishAttractor {
internal sealed class TrapService {
internal static TrapService Instance;
/// <summary>
/// fault blocks all processing and saving until the world changes; nextProfile and nextCatalog are
/// deadlines in unscaled time.
/// </summary>
CustomRPC requests, replies, profiles; TrapLedger ledger; long world; string file; bool fault; float nextProfile, nextCatalog;
/// <summary>
/// Invokes ZRoutedRpc's GetServerPeerID through the reflected Server method, since it is looked up
/// with public and non-public binding flags.
/// </summary>
long ServerPeer { get { return (long)Server.Invoke(ZRoutedRpc.instance,null); } }
internal static string Id(ZDOID id) { return id.UserID+":"+id.ID; }
/// <summary>
/// Reverses Id, so "123:45" becomes ZDOID(123,45); any other part count gives ZDOID.None, and
/// non-numeric parts throw, which the RPC handlers catch and log.
/// </summary>
internal static ZDOID Parse(string id) { var a=id.Split(':'); return a.Length==2?new ZDOID(long.Parse(a[0]),uint.Parse(a[1])):ZDOID.None; }
/// <summary>
/// Each RPC has a real handler only on its receiving side: requests and profiles on the server,
/// replies on the client.
/// </summary>
internal void Register() { Instance=this; requests=NetworkManager.Instance.AddRPC("OCT_FishTrap_Request_v2",OnRequest,Ignore); replies=NetworkManager.Instance.AddRPC("OCT_FishTrap_Reply_v2",Ignore,OnReply); profiles=NetworkManager.Instance.AddRPC("OCT_FishTrap_Profile_v2",OnProfile,Ignore); }
static System.Collections.IEnumerator Ignore(long sender, ZPackage p) { yield break; }
internal void Update() {
if(!ZNet.instance||!ZNetScene.instance||ZRoutedRpc.instance==null){world=0;return;}
// Only the server loads a ledger, so clients keep it null and their Process and AcceptProfile
// calls return early.
long w=ZNet.instance.GetWorldUID(); if(w!=world){world=w;ledger=null;fault=false;saved="";nextProfile=0;nextCatalog=0;active.Clear(); if(ZNet.instance.IsServer())Load();}
// Rebuilds the catalog every 30 seconds; PublishProfile limits itself to one send per 10 seconds
// unless forced.
if(Time.unscaledTime>=nextCatalog){FishTrap.BuildCatalog();nextCatalog=Time.unscaledTime+30;} PublishProfile(false);
}
/// <summary>
/// A missing file yields a fresh ledger. Unreadable JSON, a Version other than 1 or a null
/// collection calls Fail instead.
/// </summary>
void Load(){try{var folder=System.IO.Path.Combine(BepInEx.Paths.ConfigPath,"SolreTec.FishTraps");System.IO.Directory.CreateDirectory(folder);file=System.IO.Path.Combine(folder,"world-"+world+".json");ledger=System.IO.File.Exists(file)?Newtonsoft.Json.JsonConvert.DeserializeObject<TrapLedger>(System.IO.File.ReadAllText(file)):new TrapLedger();if(ledger==null||ledger.Version!=1||ledger.Profiles==null||ledger.Traps==null||ledger.Harvests==null)throw new System.IO.InvalidDataException("Invalid fishing ledger");}catch(Exception e){Fail(e);}}
/// <summary>
/// Unchanged JSON is not rewritten; because saved starts empty, the first Save always writes. The
/// temp file then replaces the ledger and keeps a .bak copy. Failure sets fault and rethrows, so
/// the RPC handler logs it.
/// </summary>
void Save(){ if(fault||ledger==null)throw new InvalidOperationException("Fishing ledger unavailable"); try{var json=Newtonsoft.Json.JsonConvert.SerializeObject(ledger,Newtonsoft.Json.Formatting.Indented);if(json==saved)return;string tmp=file+".tmp";System.IO.File.WriteAllText(tmp,json);if(System.IO.File.Exists(file))System.IO.File.Replace(tmp,file,file+".bak");else System.IO.File.Move(tmp,file);saved=json;}catch(Exception e){Fail(e);throw;}}
void Fail(Exception e){fault=true;Debug.LogError("[Fish Traps] Production paused; preserve/restore world ledger: "+e.Message);}
internal void PublishProfile(bool force) { var p=Player.m_localPlayer; if(world==0||!p||!ZNet.instance||ZRoutedRpc.instance==null||(!force&&Time.unscaledTime<nextProfile))return; nextProfile=Time.unscaledTime+10;
 // Level is the skill factor times 100, so 0.35 gives 35. A hosting server feeds its own package
 // straight to AcceptProfile without the network.
 string known=string.Join(",",TrapDiscovery.Known(p).OrderBy(x=>x)); float level=p.GetSkillFactor(Skills.SkillType.Fishing)*100; var package=new ZPackage();package.Write(world);package.Write(p.GetPlayerID());package.Write(p.GetPlayerName());package.Write(level);package.Write(known);if(ZNet.instance.IsServer())AcceptProfile(ZDOMan.GetSessionID(),LocalMessage.ReadFromStart(package));else profiles.SendPackage(ServerPeer,package);
}
/// <summary>
/// The host is checked against its local player; a remote peer must control a character whose ZDO
/// carries the claimed player ID.
/// </summary>
bool PlayerMatches(long sender, long player) { if(sender==ZDOMan.GetSessionID()) return Player.m_localPlayer&&Player.m_localPlayer.GetPlayerID()==player; var peer=ZNet.instance.GetPeer(sender); var z=peer==null?null:ZDOMan.instance.GetZDO(peer.m_characterID); return z!=null&&z.GetLong(ZDOVars.s_playerID,0)==player; }
/// <summary>
/// Reads in PublishProfile's write order, keeps only names that FishTrap.IsFish accepts, and
/// overwrites any earlier profile for that player.
/// </summary>
void AcceptProfile(long sender, ZPackage p) { if(!ZNet.instance.IsServer())return; if(p.ReadLong()!=world||fault||ledger==null)return; long id=p.ReadLong();string name=p.ReadString();float skill=p.ReadSingle();string raw=p.ReadString(); if(!PlayerMatches(sender,id)||name.Length>100||raw.Length>16000)return; var f=new HashSet<string>(raw.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries).Where(FishTrap.IsFish),StringComparer.Ordinal); ledger.Profiles[id]=new TrapProfile{Name=name,Skill=TrapEconomy.Skill(skill),Fish=f}; Save(); }
internal void Request(FishTrap trap, bool ready, string bait, string[] fits, Vector3 water) {
 // The field order here is exactly the order Process reads.
 if(world==0||ZRoutedRpc.instance==null)return; var z=trap.View.GetZDO();var p=new ZPackage();p.Write(world);p.Write(Id(z.m_uid));p.Write(z.GetLong("oct_trap_applied_v2",0));p.Write(ready);p.Write(bait??"");p.Write(string.Join(",",fits));p.Write(water);
 if(ZNet.instance.IsServer()) Process(ZDOMan.GetSessionID(),LocalMessage.ReadFromStart(p)); else requests.SendPackage(ServerPeer,p);
}
void Process(long sender, ZPackage p) {
 // Drops oversized strings, unknown ZDOs, other prefabs, and senders that are not the trap's
 // current owner.
 if(!ZNet.instance.IsServer()||p.ReadLong()!=world||ledger==null||fault)return; string id=p.ReadString();long ack=p.ReadLong();bool ready=p.ReadBool();string bait=p.ReadString();string raw=p.ReadString();Vector3 activation=p.ReadVector3();if(id.Length>80||bait.Length>100||raw.Length>4000)return; var z=ZDOMan.instance.GetZDO(Parse(id)); if(z==null||z.GetPrefab()!=StringExtensionMethods.GetStableHashCode("oct_fish_trap")||z.GetOwner()!=sender)return;
 // The activation point must lie within 10 units of the trap (squared distance 100).
 Vector3 p0=z.GetPosition(); if((activation-p0).sqrMagnitude>100)return;
 // now is network time in seconds. Without a creator profile, Step gets ready as false and the
 // message is replaced. nearby counts traps seen within 45 seconds that Nearby accepts.
 double now=ZNet.instance.GetTime().Ticks/1e7; active[id]=new Presence{P=p0,Seen=now}; long owner=z.GetLong(ZDOVars.s_creator,0);TrapProfile profile; bool has=ledger.Profiles.TryGetValue(owner,out profile);if(!has)profile=new TrapProfile{Name="Owner must join once",Skill=0}; var fit=new HashSet<string>(raw.Split(','),StringComparer.Ordinal); var candidates=FishTrap.Eligible(bait,Heightmap.FindBiome(activation),profile.Fish).Where(c=>fit.Contains(c.Fish)).ToArray(); string msg; var a=TrapEconomy.Step(ledger,id,ack,p0.x,p0.z,p0.y,now,profile.Skill,ready&&has,bait,candidates.Select(c=>c.Fish).ToArray(),candidates.Select(c=>c.Weight).ToArray(),UnityEngine.Random.value,UnityEngine.Random.value,out msg); if(!has)msg="Waiting for trap owner's fishing profile"; else if(candidates.Length==0&&ready)msg="Wrong biome or undiscovered fish for this bait"; Save(); int nearby=active.Values.Count(t=>now-t.Seen<=45&&TrapEconomy.Nearby(p0.x,p0.z,p0.y,t.P.x,t.P.z,t.P.y)); var r=new ZPackage(); r.Write(world);r.Write(id);r.Write(a.Sequence);r.Write(a.Pending);r.Write(a.Lost);r.Write(a.Fish);r.Write(a.Bait);r.Write(a.Due);r.Write(msg);r.Write(profile.Name);r.Write(profile.Skill);r.Write(TrapEconomy.Available(ledger,p0.x,p0.z,p0.y,now));r.Write(nearby);
 if(sender==ZDOMan.GetSessionID())Receive(LocalMessage.ReadFromStart(r));else replies.SendPackage(sender,r);
}
/// <summary>
/// The reply is dropped if the trap is not loaded or this client no longer owns it; the trap reads
/// the fields after world and id.
/// </summary>
void Receive(ZPackage p) { if(p.ReadLong()!=world)return; string id=p.ReadString();var trap=FishTrap.Loaded.FirstOrDefault(t=>t&&t.View&&t.View.IsValid()&&Id(t.View.GetZDO().m_uid)==id); if(!trap||!trap.View.IsOwner())return; trap.Receive(p); }
/// <summary>
/// Holds a trap's last position and the network time it was processed; active is emptied only when
/// the world changes.
/// </summary>
sealed class Presence { public Vector3 P; public double Seen; }
static readonly System.Reflection.MethodInfo Server=typeof(ZRoutedRpc).GetMethod("GetServerPeerID",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
string saved=""; readonly Dictionary<string,Presence> active=new Dictionary<string,Presence>();
/// <summary>
/// The handlers catch exceptions so that one bad package is only logged.
/// </summary>
System.Collections.IEnumerator OnProfile(long sender,ZPackage p){try{AcceptProfile(sender,p);}catch(Exception e){Debug.LogWarning("[Fish Traps] Profile rejected: "+e.Message);}yield break;}
System.Collections.IEnumerator OnRequest(long sender,ZPackage p){try{Process(sender,p);}catch(Exception e){Debug.LogWarning("[Fish Traps] Request paused: "+e.Message);}yield break;}
/// <summary>
/// Replies are accepted only from the server peer.
/// </summary>
System.Collections.IEnumerator OnReply(long sender,ZPackage p){try{if(sender==ServerPeer)Receive(p);}catch(Exception e){Debug.LogWarning("[Fish Traps] Reply paused: "+e.Message);}yield break;}
}}
