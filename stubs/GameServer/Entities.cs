// Stand-in of the game server's entities that the add-on touches; not the real game.
// Plain behaviour only: spawn, kill, flags, health, and what each job reads or changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Network;
using Rust;
using UnityEngine;

public struct NetworkableId
{
    public ulong Value;
    public NetworkableId(ulong value) { Value = value; }
    public override string ToString() => Value.ToString();
}

public class BaseNetworkable : MonoBehaviour
{
    public enum DestroyMode { None, Gib }

    public static readonly List<BaseNetworkable> serverEntities = new List<BaseNetworkable>();
    private static ulong nextId = 1000;

    public Networkable net;
    public uint prefabID;
    public string PrefabName { get; set; }
    public string ShortPrefabName => System.IO.Path.GetFileNameWithoutExtension(PrefabName ?? name);
    public bool IsDestroyed { get; private set; }
    private bool _limitedNetworking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Spawn()
    {
        net = new Networkable { ID = new NetworkableId(++nextId) };
        serverEntities.Add(this);
        ServerInit();
    }

    public virtual void ServerInit() { }

    /// <summary>
    /// Both arguments are ignored here: the entity is only removed from serverEntities and its
    /// object destroyed. The game's Kill with Gib also breaks the entity into gibs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(DestroyMode mode = DestroyMode.None, bool allowParentingOnDestroy = false)
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        serverEntities.Remove(this);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        IsDestroyed = true;
        serverEntities.Remove(this);
    }

    /// <summary>The state that the console's ents command shows.</summary>
    public virtual string Describe() => _limitedNetworking ? " limitedNetworking" : "";

    public override string ToString() => $"{ShortPrefabName}[{net?.ID.Value ?? 0}]";
}

public class BaseEntity : BaseNetworkable
{
    [Flags]
    public enum Flags
    {
        Placeholder = 1, Open = 2, Locked = 4, Reserved1 = 8, Reserved8 = 16, Reserved11 = 32
    }

    public static readonly HashSet<BaseEntity> saveList = new HashSet<BaseEntity>();
    public Flags flags;
    public bool enableSaving = true;

    public override void Spawn()
    {
        if (enableSaving) saveList.Add(this);
        base.Spawn();
    }

    public bool HasFlag(Flags f) => (flags & f) == f;

    /// <summary>
    /// recursive and networkupdate are ignored here, so only this entity's flags change and nothing
    /// is sent. The game applies a recursive change to children and sends a network update by
    /// default.
    /// </summary>
    public void SetFlag(Flags f, bool b, bool recursive = false, bool networkupdate = true)
    {
        flags = b ? flags | f : flags & ~f;
    }

    /// <summary>
    /// Does nothing here; in the game it sends this entity's state to clients.
    /// </summary>
    public void SendNetworkUpdate() { }

    public override string Describe() => $" flags={flags}" + (enableSaving ? "" : " unsaved") + base.Describe();
}

public class BaseCombatEntity : BaseEntity
{
    public float health = 100;
    public float MaxHealth = 100;

    public void InitializeHealth(float newhealth, float newmax)
    {
        MaxHealth = newmax;
        health = newhealth;
    }

    /// <summary>
    /// Subtracts the plain damage total with no protection or scaling, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(HitInfo info)
    {
        health -= info.damageTypes.Total();
        if (health <= 0) Kill(DestroyMode.Gib);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanCompletePickup(BasePlayer player) => true;

    public override string Describe() => $" health={health}" + base.Describe();
}

public class HitInfo
{
    public DamageTypeList damageTypes = new DamageTypeList();
}

public class BasePlayer : BaseCombatEntity
{
    public string displayName;
    public ulong userID;
    public bool IsAdmin { get; set; }
    public bool IsFlying { get; set; }
    public bool IsNpc { get; set; }
    public bool god;
    public bool sleeping;

    public bool IsGod() => god;
    public bool IsSleeping() => sleeping;
    public bool IsAlive() => health > 0 && !IsDestroyed;

    /// <summary>
    /// Only logs the command here; the game sends it to the player's client.
    /// </summary>
    public void SendConsoleCommand(string command, params object[] args) =>
        Debug.Write($"to {displayName}", "console: " + command + " " + string.Join(" ", args.Select(a => a?.ToString())));

    public void ChatMessage(string message) => Debug.Write($"to {displayName}", "chat: " + message);
}

public class MeshPaintableSource { }

public class Signage : BaseCombatEntity
{
    public MeshPaintableSource[] paintableSources = new MeshPaintableSource[1];
    public uint[] textureIDs;

    public override void ServerInit() => textureIDs = new uint[paintableSources.Length];

    public override string Describe() => " textures=" + string.Join(",", textureIDs ?? new uint[0]) + base.Describe();
}

public class NeonSign : Signage
{
    private int currentFrame;
    private float animationSpeed = 1f;
}

public class PhotoFrame : BaseCombatEntity
{
    private uint _overlayTextureCrc;

    public override string Describe() => $" overlay={_overlayTextureCrc}" + base.Describe();
}

public class SprayCanSpray_Decal : BaseEntity { }

public class StorageContainer : BaseCombatEntity
{
    public ItemContainer inventory = new ItemContainer();

    public override string Describe() =>
        " items=[" + string.Join(", ", inventory.itemList.Select(i => i.ToString())) + "]" + base.Describe();
}

public class LootContainer : StorageContainer { }

public class HackableLockedCrate : LootContainer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartHacking() => SetFlag(Flags.Reserved1, true);
}

public class NPCVendingMachine : StorageContainer
{
    public NPCVendingOrder vendingOrders;
    private float[] refillTimes;
    public readonly List<string> sellOrders = new List<string>();

    /// <summary>Makes one sell order for each vending order.</summary>
    public void InstallFromVendingOrders()
    {
        sellOrders.Clear();
        foreach (var order in vendingOrders?.orders ?? new NPCVendingOrder.Entry[0])
            sellOrders.Add($"{order.sellItemAmount} {order.sellItem?.shortname}{(order.sellItemAsBP ? " bp" : "")} for {order.currencyAmount} {order.currencyItem?.shortname}{(order.currencyAsBP ? " bp" : "")}");
    }

    public override string Describe() => " orders=[" + string.Join("; ", sellOrders) + "]" + base.Describe();
}

public class NPCVendingOrder : ScriptableObject
{
    public Entry[] orders;

    [Serializable]
    public class Entry
    {
        public ItemDefinition sellItem;
        public int sellItemAmount;
        public bool sellItemAsBP;
        public ItemDefinition currencyItem;
        public int currencyAmount;
        public bool currencyAsBP;
        public int refillAmount;
        public float refillDelay;
    }
}

public class IOEntity : BaseCombatEntity
{
    public virtual void UpdateFromInput(int inputAmount, int inputSlot) => SetFlag(Flags.Reserved8, inputAmount > 0);

    public bool IsPowered() => HasFlag(Flags.Reserved8);
}

public class Door : BaseCombatEntity { }

public class DoorManipulator : IOEntity
{
    public Door targetDoor;

    public void SetTargetDoor(Door door) => targetDoor = door;

    /// <summary>Opens its door while powered and closes it otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAction()
    {
        if (targetDoor) targetDoor.SetFlag(Flags.Open, IsPowered());
    }

    public override string Describe() => $" door={(targetDoor ? targetDoor.ToString() : "none")}" + base.Describe();
}

public class CoalingTower : IOEntity { }

public class CH47Helicopter : BaseCombatEntity
{
    public BaseEntity mapMarkerInstance;

    public override void ServerInit() => CreateMapMarker();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMapMarker()
    {
        mapMarkerInstance = GameManager.server.CreateEntity("assets/prefabs/tools/map/ch47marker.prefab", transform.position);
        mapMarkerInstance?.Spawn();
    }

    public override string Describe() => $" marker={(mapMarkerInstance ? mapMarkerInstance.ToString() : "none")}" + base.Describe();
}

public class CH47HelicopterAIController : CH47Helicopter
{
    public Vector3 landingTarget;
    public float minHoverHeight = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLandingTarget(Vector3 target) => landingTarget = target;

    public void SetMinHoverHeight(float height) => minHoverHeight = height;

    public override string Describe() => $" landing={landingTarget} hover={minHoverHeight}" + base.Describe();
}

public class CH47LandingZone : MonoBehaviour { }

public class CargoShip : BaseEntity
{
    public int targetNodeIndex = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Spawn()
    {
        base.Spawn();
        targetNodeIndex = GetClosestNodeToUs();
    }

    public int GetClosestNodeToUs()
    {
        var route = TerrainMeta.Path.OceanPatrolFar;
        var best = -1;
        for (var i = 0; i < route.Count; i++)
            if (best < 0 || Vector3.Distance(route[i], transform.position) < Vector3.Distance(route[best], transform.position)) best = i;
        return best;
    }

    public override string Describe() =>
        $" node={targetNodeIndex}" + (targetNodeIndex >= 0 ? $"@{TerrainMeta.Path.OceanPatrolFar[targetNodeIndex]}" : "") + $" route={TerrainMeta.Path.OceanPatrolFar.Count}" + base.Describe();
}

public class TerrainPath
{
    public List<Vector3> OceanPatrolFar = new List<Vector3>();
}

public static class TerrainMeta
{
    public static TerrainPath Path = new TerrainPath();
}

public class Spawnable : MonoBehaviour { }

public class GameObjectRef
{
    public string resourcePath;
    public uint resourceID => StringPool.Get(resourcePath);
}

/// <summary>Fills its spawn point with one entity picked by weight, and again after a delay when that one is gone.</summary>
public class SpawnGroup : MonoBehaviour
{
    public class SpawnEntry
    {
        public GameObjectRef prefab;
        public int weight;
    }

    public List<SpawnEntry> prefabs = new List<SpawnEntry>();
    public float respawnDelayMin = 60f;
    public float respawnDelayMax = 120f;
    private readonly List<BaseEntity> spawned = new List<BaseEntity>();

    public bool WantsTimedSpawn() => respawnDelayMax != float.PositiveInfinity;

    public void Clear()
    {
        foreach (var entity in spawned.ToList()) if (entity) entity.Kill();
        spawned.Clear();
    }

    public void Fill()
    {
        if (spawned.Any(e => e)) return;
        var total = prefabs.Sum(p => p.weight);
        var roll = UnityEngine.Random.Range(0, total);
        var entry = prefabs.FirstOrDefault(p => (roll -= p.weight) < 0);
        var point = GetComponentInChildren<BaseSpawnPoint>();
        if (entry == null || point == null) return;
        point.GetLocation(out var position, out var rotation);
        var entity = GameManager.server.CreateEntity(entry.prefab.resourcePath, position, rotation);
        if (!entity) return;
        entity.Spawn();
        spawned.Add(entity);
        entity.gameObject.AddComponent<SpawnPointInstance>().group = this;
    }

    public class SpawnPointInstance : MonoBehaviour
    {
        public SpawnGroup group;

        private void OnDestroy()
        {
            // The delay is always respawnDelayMin here, while the game picks a random delay
            // between the minimum and the maximum.
            if (group && group.WantsTimedSpawn() && !Application.isQuitting) group.Invoke(group.Fill, group.respawnDelayMin);
        }
    }
}

public class BaseSpawnPoint : MonoBehaviour
{
    public void GetLocation(out Vector3 position, out Quaternion rotation)
    {
        position = transform.position;
        rotation = transform.rotation;
    }
}
