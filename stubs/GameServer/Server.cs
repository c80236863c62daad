// Stand-in of the game server's services that the add-on touches; not the real game.
// Prefabs come from prefabs.json beside this library; the world from ProtoBuf.WorldData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

namespace Rust
{
    public static class Application { public static bool isQuitting; }
    public static class Server { public static UnityEngine.SceneManagement.Scene EntityScene = new UnityEngine.SceneManagement.Scene { name = "EntityScene" }; }
    public enum DamageType { Generic, Bullet, Slash, Blunt, Explosion, Heat, Decay, LAST }

    public class DamageTypeList
    {
        public float[] types = new float[(int)DamageType.LAST];
        public void Set(DamageType type, float amount) => types[(int)type] = amount;
        public float Total() => types.Sum();
        public DamageType GetMajorityDamageType()
        {
            var best = 0;
            for (var i = 1; i < types.Length; i++) if (types[i] > types[best]) best = i;
            return (DamageType)best;
        }
    }
}

namespace Network
{
    public class Networkable { public NetworkableId ID; }
}

namespace Facepunch
{
    public static class Pool
    {
        /// <summary>
        /// Always returns a new instance here, whereas the game's pool hands back freed instances
        /// when it has them.
        /// </summary>
        public static T Get<T>() where T : class, new() => new T();
        /// <summary>
        /// Clears and drops the list here instead of returning it to a pool.
        /// </summary>
        public static void FreeUnmanaged<T>(ref List<T> list) { list?.Clear(); list = null; }
    }
}

namespace ConVar
{
    public class Chat
    {
        public enum ChatChannel { Global, Team, Server, Cards, Local }

        /// <summary>Sends the message to every player's chat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void sayAs(ChatChannel targetChannel, ulong userId, string username, string message, BasePlayer player = null)
        {
            // Only writes one log line; the channel, user id and player are ignored, so no player
            // receives anything.
            Debug.Write("chat", $"{username}: {message}");
        }
    }
}

namespace ProtoBuf
{
    public class VectorData
    {
        public float x, y, z;
        public VectorData() { }
        public VectorData(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3(VectorData v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator VectorData(Vector3 v) => new VectorData(v.x, v.y, v.z);
        public static implicit operator Quaternion(VectorData v) => Quaternion.Euler(v.x, v.y, v.z);
    }

    public class PrefabData
    {
        public string category = "";
        public uint id;
        public VectorData position = new VectorData();
        public VectorData rotation = new VectorData();
        public VectorData scale = new VectorData(1, 1, 1);
    }

    public class MapData
    {
        public string name;
        public byte[] data;
    }

    public class PathData
    {
        public string name;
        public List<VectorData> nodes = new List<VectorData>();
    }

    public class WorldData
    {
        public List<PrefabData> prefabs = new List<PrefabData>();
        public List<MapData> maps = new List<MapData>();
        public List<PathData> paths = new List<PathData>();
    }
}

public class WorldSerialization
{
    public ProtoBuf.WorldData world = new ProtoBuf.WorldData();
}

public static class World
{
    public static WorldSerialization Serialization = new WorldSerialization();
    public static readonly List<GameObject> Tracked = new List<GameObject>();

    /// <summary>Creates the prefab's object, hands it to TrackSpawnedPrefab, then spawns its entity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnPrefabData(ProtoBuf.PrefabData prefab)
    {
        var go = Prefabs.Create(StringPool.Get(prefab.id), prefab.position, prefab.rotation);
        if (go == null) return;
        TrackSpawnedPrefab(prefab.category, go);
        go.GetComponent<BaseEntity>()?.Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TrackSpawnedPrefab(string category, GameObject instance) => Tracked.Add(instance);
}

/// <summary>The prefab list from prefabs.json: path, id, entity type and the type's settings.</summary>
public static class Prefabs
{
    public class Entry
    {
        public string path;
        public uint id;
        public string type;
        public int sources = 1;
        public List<SpawnGroup.SpawnEntry> spawnGroup;
    }

    public class Data
    {
        public List<Entry> prefabs = new List<Entry>();
        public List<ItemDefinition> items = new List<ItemDefinition>();
    }

    private static Data data;
    public static Data All => data ??= JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "prefabs.json")));
    public static Entry Find(string path) => All.prefabs.Find(p => p.path == path);

    /// <summary>Makes the prefab's object at a place, named by its prefab path, with its entity component.</summary>
    public static GameObject Create(string path, Vector3 position, Quaternion rotation)
    {
        var entry = Find(path);
        if (entry == null) { Debug.LogError("Unknown prefab: " + path); return null; }
        var go = new GameObject(path);
        go.transform.position = position;
        go.transform.rotation = rotation;
        var type = entry.type == null ? null : typeof(Prefabs).Assembly.GetType(entry.type);
        if (type != null && typeof(BaseNetworkable).IsAssignableFrom(type))
        {
            var entity = (BaseNetworkable)go.AddComponent(type);
            entity.prefabID = entry.id;
            entity.PrefabName = path;
            if (entity is Signage sign) sign.paintableSources = new MeshPaintableSource[entry.sources];
        }
        if (entry.spawnGroup != null)
        {
            var child = new GameObject(path + "/spawngroup");
            child.transform.SetParent(go.transform);
            child.transform.position = position;
            child.AddComponent<SpawnGroup>().prefabs = entry.spawnGroup;
            var point = new GameObject("spawnpoint");
            point.transform.SetParent(child.transform);
            point.transform.position = position;
            point.AddComponent<BaseSpawnPoint>();
        }
        return go;
    }
}

public static class StringPool
{
    public static string Get(uint id) => Prefabs.All.prefabs.Find(p => p.id == id)?.path ?? string.Empty;
    public static uint Get(string path) => Prefabs.Find(path)?.id ?? 0;
}

public class GameManager
{
    public static GameManager server = new GameManager();

    public BaseEntity CreateEntity(string strPrefab, Vector3 pos = default, Quaternion rot = default, bool startActive = true)
    {
        var go = Prefabs.Create(strPrefab, pos, rot);
        if (go == null) return null;
        go.SetActive(startActive);
        var entity = go.GetComponent<BaseEntity>();
        if (entity == null) UnityEngine.Object.Destroy(go);
        return entity;
    }

    /// <summary>The prefab itself: an inactive object that Instantiate copies.</summary>
    public GameObject FindPrefab(string strPrefab)
    {
        // Makes a new object on each call rather than returning one shared prefab. The object is
        // taken out of Engine.Objects, so FindObjectsByType and frames never see it.
        if (Prefabs.Find(strPrefab) == null) return null;
        var prefab = new GameObject(strPrefab);
        UnityEngine.Engine.Objects.Remove(prefab);
        prefab.SetActive(false);
        return prefab;
    }
}

public static class Instantiate
{
    /// <summary>
    /// Builds a new object from the prefab list by the given object's name instead of copying that
    /// object. Components or changes added to the given object are not carried over; only its
    /// active state is.
    /// </summary>
    public static GameObject GameObject(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        var go = Prefabs.Create(prefab.name, pos, rot);
        go?.SetActive(prefab.activeSelf);
        return go;
    }
}

public static class PoolableEx
{
    public static void AwakeFromInstantiate(this GameObject go) => go.SetActive(true);
}

public static class InvokeHandler
{
    public static void Invoke(MonoBehaviour behaviour, Action action, float time) => behaviour.Invoke(action, time);
}

public static class CoroutineEx
{
    public static readonly WaitForEndOfFrame waitForEndOfFrame = new WaitForEndOfFrame();
}

public static class Layers
{
    public static class Mask { public const int Player_Server = 1 << 17; }
}

public static class Vis
{
    /// <summary>Live entities of the type within the radius.</summary>
    public static void Entities<T>(Vector3 position, float radius, List<T> list, int layerMask = -1, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Collide) where T : BaseNetworkable
    {
        // layerMask and triggerInteraction are ignored here, and distance is measured to each
        // entity's position in serverEntities. The game instead queries physics colliders in the
        // masked layers.
        list.AddRange(BaseNetworkable.serverEntities.OfType<T>().Where(e => e && Vector3.Distance(e.transform.position, position) <= radius));
    }
}

public static class GameEx
{
    public static bool IsNullOrEmpty<T>(this List<T> list) => list == null || list.Count == 0;
    public static T GetRandom<T>(this List<T> list) => list == null || list.Count == 0 ? default : list[UnityEngine.Random.Range(0, list.Count)];
    public static bool HasComponent<T>(this Component component) => component.GetComponent<T>() != null;

    public static List<Transform> GetAllChildren(this Transform transform)
    {
        var all = new List<Transform>();
        foreach (var child in transform.children)
        {
            all.Add(child);
            all.AddRange(child.GetAllChildren());
        }
        return all;
    }
}

public class FileStorage
{
    public enum Type { png, jpg, ogg }
    public static FileStorage server = new FileStorage();
    public readonly Dictionary<(uint crc, ulong entity), byte[]> Files = new Dictionary<(uint, ulong), byte[]>();

    public uint Store(byte[] data, Type type, NetworkableId entityID, uint numID = 0)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        crc = ~crc;
        Files[(crc, entityID.Value)] = data;
        return crc;
    }

    public void Remove(uint crc, Type type, NetworkableId entityID) => Files.Remove((crc, entityID.Value));
}

public class ItemDefinition
{
    public string shortname;
    public int itemid;
}

public class Item
{
    public ItemDefinition info;
    public int amount;
    public int blueprintTarget;
    public ItemContainer parent;

    /// <summary>
    /// The slot and stacking arguments are ignored and the item never merges into an existing
    /// stack. The move fails only when the container is full, whereas the game stacks items.
    /// </summary>
    public bool MoveToContainer(ItemContainer newcontainer, int iTargetPos = -1, bool allowStack = true, bool ignoreStackLimit = false)
    {
        if (newcontainer.itemList.Count >= newcontainer.capacity) return false;
        RemoveFromContainer();
        newcontainer.itemList.Add(this);
        parent = newcontainer;
        return true;
    }

    public void RemoveFromContainer()
    {
        parent?.itemList.Remove(this);
        parent = null;
    }

    public void Remove(float fTime = 0) => RemoveFromContainer();

    public override string ToString() => $"{amount} {info.shortname}" + (blueprintTarget != 0 ? $"(bp {blueprintTarget})" : "");
}

public class ItemContainer
{
    public List<Item> itemList = new List<Item>();
    public int capacity = 36;
    public uint uid;
    private static uint nextUid;

    public void ServerInitialize(Item parentItem, int iMaxCapacity) => capacity = iMaxCapacity;
    public void GiveUID() => uid = ++nextUid;
}

public static class ItemManager
{
    public static List<ItemDefinition> itemList => Prefabs.All.items;

    public static ItemDefinition FindItemDefinition(string shortName) => itemList.Find(i => i.shortname == shortName);

    /// <summary>
    /// skin is ignored here, while the game sets it on the new item.
    /// </summary>
    public static Item CreateByName(string strName, int iAmount = 1, ulong skin = 0)
    {
        var definition = FindItemDefinition(strName);
        return definition == null ? null : new Item { info = definition, amount = iAmount };
    }
}

public class SingletonComponent<T> : MonoBehaviour where T : SingletonComponent<T>
{
    public static T Instance;
    protected virtual void Awake() => Instance = (T)this;
}

public class ServerMgr : SingletonComponent<ServerMgr>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenConnection() => Debug.Log("Server open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Rust.Application.isQuitting = true;
        Debug.Log("Server shut down");
    }
}

public class Bootstrap
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartupShared() => Debug.Log($"Bootstrap: {Prefabs.All.prefabs.Count} prefabs, {ItemManager.itemList.Count} items");
}

/// <summary>What the server does outside the add-on: a fresh world, the start sequence, and game time.</summary>
public static class ServerHost
{
    public static void Reset()
    {
        Engine.Reset();
        BaseNetworkable.serverEntities.Clear();
        BaseEntity.saveList.Clear();
        World.Serialization = new WorldSerialization();
        World.Tracked.Clear();
        FileStorage.server.Files.Clear();
        TerrainMeta.Path = new TerrainPath();
        Rust.Application.isQuitting = false;
        Debug.Lines.Clear();
        ServerMgr.Instance = new GameObject("ServerMgr").AddComponent<ServerMgr>();
    }

    /// <summary>Spawns the world's prefabs, groups its plain objects, fills spawn groups, then opens.</summary>
    public static void Start()
    {
        Load();
        ServerMgr.Instance.OpenConnection();
    }

    public static void Load()
    {
        Bootstrap.StartupShared();
        var paths = World.Serialization.world.paths;
        TerrainMeta.Path.OceanPatrolFar = paths.Find(p => p.name == "OceanPatrolFar")?.nodes.Select(n => (Vector3)n).ToList()
            ?? Enumerable.Range(0, 8).Select(i => new Vector3(2000f * (float)Math.Cos(i * Math.PI / 4), 0, 2000f * (float)Math.Sin(i * Math.PI / 4))).ToList();
        foreach (var prefab in World.Serialization.world.prefabs.ToList()) World.SpawnPrefabData(prefab);
        foreach (var path in paths) GameObjectEx.SetHierarchyGroup(new GameObject(path.name), "Paths");
        foreach (var group in UnityEngine.Object.FindObjectsByType<SpawnGroup>(FindObjectsSortMode.None)) group.Fill();
    }

    public static void Wait(float seconds)
    {
        var end = Engine.Now + seconds;
        while (Engine.Now + Engine.FrameTime / 2 < end) Engine.Frame();
    }
}
