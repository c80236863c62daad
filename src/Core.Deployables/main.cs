/*
 * Builds and keeps up a server's managed world content: spawn points, animal spawns, custom
 * vending and loot containers, keycard spawners, landing zones, door pairings and downloaded sign
 * images. While the world loads, SpawnHook and WorldSpawnHook sort map prefabs and spawned objects
 * into the shared lists, and the first SpawnHook call runs BuildPrefabList to read the config and
 * the XML profiles stored in the map's data blobs. InitializeHook then kills leftover entities at
 * managed positions and spawns, stocks and starts everything again, mostly one try block per
 * feature. Several methods return a bool, where true lets the surrounding action go ahead and
 * false refuses it.
 */
using ProtoBuf;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using ConVar;
using Rust;
using Network;
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Reflection;
using Facepunch;
using Physics = UnityEngine.Physics;
using Time = UnityEngine.Time;
using Pool = Facepunch.Pool;
using Debug = UnityEngine.Debug;

namespace Core.Deployables
{
    /// <summary>
    /// Holds all shared state as instance fields. The static codebase field lets nested types and
    /// callbacks reach the same instance.
    /// </summary>
    public class main
    {
        /// <summary>
        /// GifPlayer reads PaintedSigns through this field and StartHackingHook reads config
        /// through it, so it must point at the live instance before either runs.
        /// </summary>
        public static main codebase;
        /// <summary>
        /// Filled by WorldSpawnHook when an NPC vending machine stands exactly on a LootProfiles
        /// position whose profile is found; InitializeHook stocks each entry.
        /// </summary>
        public List<CustomVendingMachines> customVendingMachine = new();
        /// <summary>
        /// Filled by WorldSpawnHook for loot containers with a matching profile; EntitySpawned
        /// refills a spawned container whose position equals an entry's position.
        /// </summary>
        public List<CustomLootContainer> customLootContainer = new();
        /// <summary>
        /// Handlers made by WorldSpawnHook for pickup entities and loot containers named in the
        /// config; InitializeHook kills entities matching one by name and position (within 1 unit).
        /// </summary>
        public List<LootSpawnerHandler> LootSpawnerHandlers = new();
        /// <summary>
        /// One SpawnerHandler for each SpawnGroup found under a game object named in
        /// config.ManagedSpawners.
        /// </summary>
        public List<SpawnerHandler> Spawners = new();
        /// <summary>
        /// Animal prefabs that SpawnHook keeps out of normal world spawning; InitializeHook spawns
        /// them itself and attaches an AnimalSpawner to each.
        /// </summary>
        public List<PrefabData> AnimalsSpawners = new();
        public List<Vector3> CH47LandingZones = new();
        public List<BaseEntity> CoalingTower = new();
        /// <summary>
        /// Vehicles from the map's serialized data, then world prefabs whose names are in
        /// config.ManagedPrefabs; spawned one per frame by SpawnManagerPrefabs, and ProtectedHook
        /// compares against these positions.
        /// </summary>
        public List<PrefabData> SpawnPoints = new();
        public List<TakenV> TakenVehicles = new();
        /// <summary>
        /// Every world prefab whose category has a fourth colon-separated field, the profile
        /// filename used to match vending machines and loot containers by position.
        /// </summary>
        public List<PrefabData> LootProfiles = new();
        /// <summary>
        /// Reflection handle on a non-public field; StockVending writes one refill time per vending
        /// order through it.
        /// </summary>
        private FieldInfo _refillTimes = typeof(NPCVendingMachine).GetField("refillTimes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Set to true on a paired door manipulator when config.HideDoorManipulators is on.
        /// </summary>
        public FieldInfo _limitedNetworking = typeof(BaseNetworkable).GetField("_limitedNetworking", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public FieldInfo _currentFrame = typeof(NeonSign).GetField("currentFrame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public FieldInfo _animationSpeed = typeof(NeonSign).GetField("animationSpeed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public Config config;
        /// <summary>
        /// ApplySignage stores a photo frame's image CRC through this handle, since photo frames
        /// have no textureIDs array.
        /// </summary>
        public FieldInfo _overlayTextureCrc = typeof(PhotoFrame).GetField("_overlayTextureCrc", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Raw image bytes keyed by the full URL. Entries are only ever added, so each URL is
        /// fetched at most once per process, and later signs that use it reuse the bytes.
        /// </summary>
        public Dictionary<string, byte[]> CachedDownloads = new Dictionary<string, byte[]>();
        /// <summary>
        /// Maps each stored image CRC to the entity that owns it; a CRC is added once even if
        /// several signs store the same bytes. ShutdownHook walks this map to delete the images.
        /// </summary>
        public Dictionary<uint, NetworkableId> PaintedSigns = new Dictionary<uint, NetworkableId>();
        /// <summary>
        /// Stays false until the first SpawnHook call, which flips it and runs BuildPrefabList
        /// once.
        /// </summary>
        public bool Loaded = false;
        /// <summary>
        /// These four stay null when the map has no blob containing the matching type name or when
        /// XML parsing fails.
        /// </summary>
        public SerializedVehicleData serializedVehicleData;
        public SerializedVendingContainerData serializedVendingContainerData;
        public SerializedLootableContainerData serializedLootableContainerData;
        public SerializedCargoPathData serializedCargoPathData;
        /// <summary>
        /// Handle of the SpawnManagerPrefabs coroutine; InitializeHook starts it only while this is
        /// null, so a second call does not spawn the list twice.
        /// </summary>
        public Coroutine PrefabSpawnerThread;

        /// <summary>
        /// Deletes every sign image stored through ApplySignage or GifPlayer from the server file
        /// storage, so images do not pile up across restarts.
        /// </summary>
        public bool ShutdownHook()
        {
            //Remove the stored sign images from the FileStorage
            foreach (var entry in PaintedSigns.ToList())
            {
                FileStorage.server.Remove(entry.Key, FileStorage.Type.png, entry.Value);
            }
            Debug.LogWarning("[Core.Deployables] Cleaning Sign Data");
            return true;
        }

        /// <summary>
        /// Order matters: each stale entity at a managed position is killed before its replacement
        /// is spawned, so a position never ends up holding two entities. Each feature runs in its
        /// own try block so one failure does not stop the rest. Always returns true.
        /// </summary>
        public bool InitializeHook()
        {
            try
            {
                // A failure anywhere in this first block skips the rest of the keycard cleanup but
                // not the later steps.
                int removed = 0;
                //First we build a list of all managed Spawner prefabIDs
                List<uint> Ids = new List<uint>();
                // Collects the prefab IDs of all spawners into one list, used as a cheap filter
                // before the per-spawner distance checks.
                foreach (var spawnerHandler in Spawners)
                {
                    foreach (var id in spawnerHandler.ManagedPrefabIDs())
                    {
                        Ids.Add(id);
                    }
                }
                //Secondly we search for all entities that match the managed prefabIDs and kill those at a spawner's position
                foreach (var be in GameObject.FindObjectsByType<BaseEntity>(FindObjectsSortMode.None))
                {
                    // Only entities whose prefab any spawner manages go on to the per-spawner
                    // test, which also needs the entity within 0.5 units of that spawner's spawn
                    // point.
                    if (Ids.Contains(be.prefabID))
                        foreach (var spawnerHandler in Spawners)
                        {
                            if (spawnerHandler.ManagedPrefabIDs().Contains(be.prefabID))
                                if (spawnerHandler.DistanceFromSpawn(be.transform.position) < 0.5f)
                                {
                                    be.Kill();
                                    removed++;
                                }
                        }
                }
                Debug.LogWarning($"[Core.Deployables] Killed {removed} existing keycard spawner managed entities");
            }
            catch
            {
                Debug.LogError("[Core.Deployables] Failed to Kill existing keycard spawner managed entities");
            }
            {
                // Kills any entity that is within 1 unit of a loot spawner handler and has the
                // same game object name, clearing what the save brought back before the handlers
                // respawn it.
                try
                {
                    int removed = 0;
                    foreach (var entity in GameObject.FindObjectsByType<BaseEntity>(FindObjectsSortMode.None))
                    {
                        // Find returns the first matching handler; only whether one exists matters
                        // here.
                        LootSpawnerHandler found = LootSpawnerHandlers.Find(handler => Vector3.Distance(handler.position, entity.transform.position) < 1f && handler.gameObjectName == entity.gameObject.name);
                        if (found == null) continue;
                        entity.Kill();
                        removed++;
                    }
                    Debug.LogWarning($"[Core.Deployables] Killed {removed} existing loot spawner managed entities.");
                }
                catch
                {
                }
                try
                {
                    // Managed prefabs are spawned by a coroutine on ServerMgr, one per frame, so a
                    // large list does not stall a single frame.
                    if (SpawnPoints != null && SpawnPoints.Count != 0)
                    {
                        Debug.LogWarning("[Core.Deployables] Creating " + SpawnPoints.Count().ToString() + " Managed Prefabs.");
                        if (PrefabSpawnerThread == null)
                        {
                            PrefabSpawnerThread = SingletonComponent<ServerMgr>.Instance.StartCoroutine(SpawnManagerPrefabs());
                        }
                    }
                }
                catch
                {
                }
                try
                {

                    // Clears a pending SetSpawn invoke on each spawner before
                    // InitializeFirstEntity, so an earlier scheduled call is not left running
                    // alongside the new start.
                    Debug.LogWarning("[Core.Deployables] Creating " + Spawners.Count().ToString() + " Keycard Spawners.");
                    foreach (var spawnerHandler in Spawners)
                    {
                        spawnerHandler.CancelInvoke("SetSpawn");
                        spawnerHandler.InitializeFirstEntity();
                    }
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Failed To Create Spawners!");
                }
                try
                {
                    // Each custom vending machine is restocked from its profile; StockVending also
                    // recreates the machine if its entity is gone.
                    if (customVendingMachine != null && customVendingMachine.Count != 0)
                    {
                        for (int i = customVendingMachine.Count - 1; i >= 0; i--)
                        {
                            CustomVendingMachines vendingMachine = customVendingMachine[i];
                            StockVending(vendingMachine);
                        }
                        Debug.LogWarning("[Core.Deployables] Stocked " + customVendingMachine.Count + " Custom Vending Machines.");
                    }
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Failed To Stock Vending Machines!");
                }
                try
                {
                    Debug.LogWarning("[Core.Deployables] Creating " + LootSpawnerHandlers.Count().ToString() + " Loot Spawner Managers.");
                    // Works on every LootSpawnerHandler in the scene, not on the
                    // LootSpawnerHandlers list, and cancels any pending RespawnLootbox before
                    // starting each one.
                    foreach (var lootSpawnerHandler in GameObject.FindObjectsByType<LootSpawnerHandler>(FindObjectsSortMode.None))
                    {
                        lootSpawnerHandler.CancelInvoke("RespawnLootbox");
                        lootSpawnerHandler.InitializeFirstEntity();
                    }
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Failed To Create Managed Loot Spawners!");
                }
                try
                {
                    // Only logs here; the containers themselves are filled in EntitySpawned as
                    // each one spawns.
                    if (customLootContainer != null && customLootContainer.Count != 0)
                    {
                        Debug.LogWarning("[Core.Deployables] Filling " + customLootContainer.Count + " Custom LootableContainers.");
                    }
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Failed To Fill Loot Containers!");
                }
                try
                {
                    if (AnimalsSpawners != null && AnimalsSpawners.Count != 0)
                    {
                        foreach (
                            PrefabData pd in
                            AnimalsSpawners
                        )
                        {
                            try
                            {
                                // Each animal is created with the last argument false, then woken
                                // with AwakeFromInstantiate before Spawn.
                                BaseEntity animal = GameManager.server.CreateEntity(StringPool.Get(pd.id),
                                    pd.position, pd.rotation, false);
                                if (animal)
                                {
                                    // Not saved, because InitializeHook spawns these animals again
                                    // on every start.
                                    animal.enableSaving = false;
                                    animal.gameObject.AwakeFromInstantiate();
                                    animal.Spawn();
                                    AnimalSpawner spawner =
                                        animal.gameObject.AddComponent<AnimalSpawner>();
                                    spawner.PD = pd;
                                    // Lifetime is an absolute game time: now plus
                                    // config.AnimalsMinRespawnDelay seconds.
                                    spawner.Lifetime = Time.time + config.AnimalsMinRespawnDelay;
                                    if (config.LogManagedSpawns)
                                        Debug.LogWarning("[Core.Deployables] Spawned " + animal + " @ " + animal.transform.position);
                                }
                            }
                            catch
                            {
                                Debug.LogError("[Core.Deployables] Failed To Set Up " + StringPool.Get(pd.id) + " Animal Spawner!");
                            }
                        }

                        // Logs the full profile count, including entries whose setup failed in the
                        // inner catch.
                        Debug.LogWarning("[Core.Deployables] Setting up " + AnimalsSpawners.Count +
                                         " Animal Spawners.");
                    }
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Failed To Set Up Animal Spawners!");
                }
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Refuses to kill spray decals and signs carrying the Placeholder flag, which
        /// ProcessImages sets on managed signs. Anything else, and null, may be killed.
        /// </summary>
        public bool KillHook(BaseNetworkable __instance)
        {
            if (__instance == null) return true;
            if (__instance is SprayCanSpray_Decal)
            {
                return !(__instance as SprayCanSpray_Decal).HasFlag(BaseEntity.Flags.Placeholder);
            }

            if (__instance is Signage)
            {
                return !(__instance as Signage).HasFlag(BaseEntity.Flags.Placeholder);
            }
            return true;
        }

        /// <summary>
        /// Admin-only chat commands, matched case-insensitively with one or two leading slashes.
        /// Each draws a white sphere of radius 1 and a label at every matching position for 10
        /// seconds and returns false so the message is consumed; other messages and non-admin
        /// players get true.
        /// </summary>
        public bool sayAsHook(BasePlayer player, string message, Chat.ChatChannel targetChannel)
        {
            if (player.IsAdmin == false) return true;
            switch (message.ToLower())
            {
                case "/showanimalspawns":
                case "//showanimalspawns":
                    foreach (var prefabData in AnimalsSpawners)
                    {
                        var pos = prefabData.position;
                        var point = new Vector3(pos.x, pos.y, pos.z);
                        // The label is the last path segment of the prefab name, for example
                        // "assets/x/y/thing.prefab" gives "thing.prefab".
                        var array = StringPool.Get(prefabData.id).Split('/');
                        player.SendConsoleCommand("ddraw.sphere", 10f, Color.white, point, 1f);
                        player.SendConsoleCommand("ddraw.text", 10f, Color.white, point, "<size=25>" + array.Last() + "</size>");
                    }

                    player.ChatMessage("Showing Animal Spawn Points.");
                    return false;
                case "/showlootspawns":
                case "//showlootspawns":
                    foreach (var pair in customLootContainer)
                    {
                        player.SendConsoleCommand("ddraw.sphere", 10f, Color.white, pair.position, 1f);
                        player.SendConsoleCommand("ddraw.text", 10f, Color.white, pair.position, "<size=25>" + pair.lootableContainerData.filename + "</size>");
                    }
                    player.ChatMessage("Showing Custom Loot Spawn Points.");
                    return false;
                case "/showvendingspawns":
                case "//showvendingspawns":
                    foreach (var pair in customVendingMachine)
                    {
                        player.SendConsoleCommand("ddraw.sphere", 10f, Color.white, pair.position, 1f);
                        player.SendConsoleCommand("ddraw.text", 10f, Color.white, pair.position, "<size=25>" + pair.vendingContainerData.filename + "</size>");
                    }
                    player.ChatMessage("Showing Custom Vending Spawn Points.");
                    return false;
                case "/showentityspawns":
                case "//showentityspawns":
                    foreach (var prefabData in SpawnPoints)
                    {
                        var pos = prefabData.position;
                        var point = new Vector3(pos.x, pos.y, pos.z);
                        var array = StringPool.Get(prefabData.id).Split('/');
                        player.SendConsoleCommand("ddraw.sphere", 10f, Color.white, point, 1f);
                        player.SendConsoleCommand("ddraw.text", 10f, Color.white, point, "<size=25>" + array.Last() + "</size>");
                    }
                    player.ChatMessage("Showing Managed Entitys Spawn Points.");
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Loads HarmonyConfig/Core.Deployables.json relative to the working directory. A missing
        /// file is created with defaults; a file that fails to parse is overwritten with defaults,
        /// which discards its contents.
        /// </summary>
        public void ReloadConfig()
        {
            if (!Directory.Exists("HarmonyConfig"))
                Directory.CreateDirectory("HarmonyConfig");
            var path = Path.Combine("HarmonyConfig", "Core.Deployables.json");
            if (!File.Exists(path))
            {
                config = new Config();
                config.SetupDefaultConfig();
                Debug.LogWarning("[Core.Deployables] Created New Config File");
                File.WriteAllText(path, JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented));
                return;
            }
            try
            {
                config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                Debug.LogWarning("[Core.Deployables] Loaded Config File!");
            }
            catch
            {
                config = new Config();
                config.SetupDefaultConfig();
                Debug.LogWarning("[Core.Deployables] Reset Config File");
                File.WriteAllText(path, JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// Runs once, from the first SpawnHook. It gathers managed spawn points and loads the XML
        /// profiles stored in the map, each profile kind in its own try block.
        /// </summary>
        public void BuildPrefabList()
        {
            var VehicleCount = 0;
            // Config may not be loaded yet this early, so it is read on demand.
            if (config == null) ReloadConfig();
            if (serializedVehicleData == null)
            {
                var data = Get_SerializedData("SerializedVehicleData");
                if (data != null) serializedVehicleData = DeSerilisePlugin<SerializedVehicleData>(data);
            }
            if (serializedVehicleData != null)
            {
                // Map-serialized vehicles go into SpawnPoints first, ahead of world prefabs.
                SpawnPoints.AddRange(serializedVehicleData.vehicles);
                VehicleCount = serializedVehicleData.vehicles.Count;
            }
            // World prefabs whose names are in config.ManagedPrefabs are added too; those with
            // "vehicles" in the path are also counted as vehicles, so the logged total is
            // serialized vehicles plus these.
            for (int i = 0; i < World.Serialization.world.prefabs.Count; i++)
            {
                var entry = StringPool.Get(World.Serialization.world.prefabs[i].id);
                if (config.ManagedPrefabs.Contains(entry))
                {
                    SpawnPoints.Add(World.Serialization.world.prefabs[i]);
                    if (entry.Contains("vehicles"))
                        VehicleCount++;
                }
            }
            Debug.LogWarning("[Core.Deployables] Managed Vehicles: " + VehicleCount);
            Debug.LogWarning("[Core.Deployables] Managed Prefabs: " + SpawnPoints.Count());
            try
            {
                if (serializedVendingContainerData == null)
                {
                    var data = Get_SerializedData("SerializedVendingContainerData");
                    if (data != null) serializedVendingContainerData = DeSerilisePlugin<SerializedVendingContainerData>(data);
                }
                // When the data is still null this line throws, and the catch reports that no
                // profiles exist; the same holds for the two blocks below.
                Debug.LogWarning("[Core.Deployables] Managed Vending Machines: " + serializedVendingContainerData.entities.Count());
            }
            catch
            {
                Debug.LogError("[Core.Deployables] No Custom vending profiles found");
            }
            try
            {
                if (serializedLootableContainerData == null)
                {
                    var data = Get_SerializedData("SerializedLootableContainerData");
                    if (data != null) serializedLootableContainerData = DeSerilisePlugin<SerializedLootableContainerData>(data);
                }
                Debug.LogWarning("[Core.Deployables] Managed Loot Profiles: " + serializedLootableContainerData.entities.Count());
            }
            catch
            {
                Debug.LogError("[Core.Deployables] No Custom loot profiles found");
            }
            try
            {
                if (serializedCargoPathData == null)
                {
                    var data = Get_SerializedData("SerializedCargoPathData");
                    if (data != null) serializedCargoPathData = DeSerilisePlugin<SerializedCargoPathData>(data);
                }
                Debug.LogWarning("[Core.Deployables] Cargo Path Nodes: " + serializedCargoPathData.nodes.Count());
            }
            catch
            {
                Debug.LogError("[Core.Deployables] No Custom cargo path found");
            }
        }

        /* Puts a spawned cargo ship on the map's cargo path, heading for the node nearest to it */
        public void OnCargoShipSpawned(CargoShip cargoShip)
        {
            // Without a path in the map the ship keeps the game's route.
            if (serializedCargoPathData == null || serializedCargoPathData.nodes.Count == 0) return;
            // Replaces the global ocean patrol path with the map's nodes, so it applies to every
            // cargo ship from then on, not only this one.
            TerrainMeta.Path.OceanPatrolFar = serializedCargoPathData.nodes.Select(node => (Vector3)node).ToList();
            cargoShip.targetNodeIndex = cargoShip.GetClosestNodeToUs();
        }

        /// <summary>
        /// Returns the fourth colon-separated field of a prefab category, the profile filename. For
        /// "a:b:c:shop1" it gives "shop1"; for "a:b:c", null or empty input it gives an empty
        /// string.
        /// </summary>
        public string GetContainerInfo(string cat)
        {
            if (string.IsNullOrEmpty(cat)) return string.Empty;
            var bits = cat.Split(new char[] { ':' });
            if (bits.Length <= 3) return string.Empty;
            return bits[3];
        }

        /// <summary>
        /// Returns the first map data blob whose bytes, read as ASCII, contain the given name
        /// anywhere, or null if none does. The whole blob is returned for XML parsing.
        /// </summary>
        public byte[] Get_SerializedData(string Dataname)
        {
            foreach (var mapdata in World.Serialization.world.maps)
            {
                try
                {
                    if (System.Text.Encoding.ASCII.GetString(mapdata.data).Contains(Dataname))
                    {
                        return mapdata.data;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Weight selector passed to Sum in GetPrefabName.
        /// </summary>
        public int EntryWeight(SpawnGroup.SpawnEntry spawnEntry)
        {
            return spawnEntry.weight;
        }

        /// <summary>
        /// Weighted random pick of a spawn group's prefab. With weights 1 and 3 the total is 4; a
        /// roll of 2.5 gives 1.5 after the first entry and -1.5 after the second, so the second is
        /// chosen. Returns null when all weights are zero.
        /// </summary>
        public string GetPrefabName(SpawnGroup spawnGroup)
        {
            var totalWeight = spawnGroup.prefabs.Sum(EntryWeight);
            if (totalWeight == 0f)
            {
                return null;
            }
            var roll = UnityEngine.Random.Range(0f, totalWeight);
            foreach (var spawnEntry in spawnGroup.prefabs)
            {
                if ((roll -= spawnEntry.weight) <= 0f)
                {
                    return spawnEntry.prefab.resourcePath;
                }
            }
            // Reached only if the subtractions never reach zero, so the last entry is returned.
            return spawnGroup.prefabs[spawnGroup.prefabs.Count - 1].prefab.resourcePath;
        }

        /* Prevents managed prefabs from taking damage */
        public bool ProtectedHook(BaseCombatEntity __instance, HitInfo info = null)
        {
            if (__instance == null) return true;
            if (config.ManagedPrefabs.Contains(__instance.PrefabName))
            {
                if (config.DisableDamageLikeRE) return false;
                if (info == null)
                {
                    // With no hit info, only an entity standing on a managed spawn point (Unity's
                    // near-exact Vector3 equality) is protected.
                    if (SpawnPoints.Any(prefabData => __instance.transform.position == prefabData.position))
                        return false;
                }
                else
                {
                    // With hit info, decay damage and anything on a Placeholder-flagged entity are
                    // refused; other damage goes through.
                    if (info.damageTypes.GetMajorityDamageType() == DamageType.Decay || __instance.HasFlag(BaseEntity.Flags.Placeholder))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sorts each world-spawned game object into one of the managed roles. The checks run in
        /// order, and a match as a keycard spawner or a custom vending machine returns at once,
        /// skipping the checks after it.
        /// </summary>
        public void WorldSpawnHook(GameObject gameObject)
        {
            if (gameObject != null)
            {
                // Only the first child that carries a SpawnGroup gets a SpawnerHandler, and the
                // method returns right after.
                if (config.ManagedSpawners.Contains(gameObject.name))
                {
                    Debug.LogWarning("Spawning: " + gameObject.name);
                    foreach (Transform transform in gameObject.transform.GetAllChildren())
                    {
                        SpawnGroup spawnGroup = transform.GetComponent<SpawnGroup>();
                        if (spawnGroup != null)
                        {
                            if (spawnGroup.WantsTimedSpawn())
                            {
                                // Raises the upper bound of the group's respawn delay to infinity
                                // when it wants timed spawns.
                                spawnGroup.respawnDelayMax = float.PositiveInfinity;
                            }
                            Spawners.Add(spawnGroup.gameObject.AddComponent<SpawnerHandler>());
                            return;
                        }
                    }
                }

                // The first config entry whose game object name matches creates a handler on a new
                // game object, recording the original's position and rotation for respawning.
                if (!config.ManagedPickupEntities.IsNullOrEmpty())
                {
                    foreach (var pickupEntity in config.ManagedPickupEntities)
                    {
                        if (String.Equals(gameObject.name, pickupEntity.gameobjectName))
                        {
                            Debug.LogWarning("[Core.Deployables] Matches names with Managed loot container: " + gameObject.name);
                            var position = gameObject.transform.position;
                            var localRotation = gameObject.transform.rotation;
                            var lootSpawnerHandler = new GameObject("CoreCustomLootSpawnerHandler").AddComponent<LootSpawnerHandler>();
                            lootSpawnerHandler.respawnRateMin = pickupEntity.respawnTimeMin;
                            lootSpawnerHandler.respawnRateMax = pickupEntity.respawnTimeMax;
                            lootSpawnerHandler.gameObjectName = pickupEntity.gameobjectName;
                            lootSpawnerHandler.position = position;
                            lootSpawnerHandler.rotation = localRotation;
                            LootSpawnerHandlers.Add(lootSpawnerHandler);
                            break;
                        }
                    }
                }
                else
                    Debug.LogError("Config.ManagedPickupEntities is null!");

                // Landing zones are matched by game object name; the position is kept in
                // CH47LandingZones and a CH47LandingZone component is added.
                if (config.CH47LandingZoneLocations.Contains(gameObject.name))
                {
                    Debug.LogWarning("[Core.Deployables] CH47 Landing Zone Detected!: " + gameObject.transform.position);
                    CH47LandingZones.Add(gameObject.transform.position);
                    gameObject.AddComponent<CH47LandingZone>();
                }
                // A vending machine becomes custom only when a LootProfiles entry sits at exactly
                // its position and a vending profile with that filename exists. It is then kept
                // out of the save list, since InitializeHook rebuilds its stock.
                var npcVending = gameObject.GetComponent<NPCVendingMachine>();
                if (npcVending != null)
                {
                    foreach (var pd in LootProfiles)
                    {
                        if (pd.position == npcVending.transform.position)
                        {
                            var data = serializedVendingContainerData?.entities.Find(x => x.filename == GetContainerInfo(pd.category));
                            if (data != null)
                            {
                                customVendingMachine.Add(new CustomVendingMachines(npcVending, data));
                                npcVending.enableSaving = false;
                                if (BaseEntity.saveList.Contains(npcVending))
                                    BaseEntity.saveList.Remove(npcVending);
                                return;
                            }
                        }
                    }

                }
                // Loot containers are matched the same way, but the loop does not stop at a match,
                // so the last matching profile sets the respawn rates. Profile rates, when found,
                // win over the config entry's rates; both default to 1.
                var container = gameObject.GetComponent<LootContainer>();
                if (container != null)
                {
                    var found = false;
                    var newConfigRespawnMin = 1;
                    var newConfigRespawnMax = 1;
                    foreach (var pd in LootProfiles)
                    {
                        if (pd.position == container.transform.position)
                        {
                            var data = serializedLootableContainerData?.entities.Find(x => x.filename == GetContainerInfo(pd.category));
                            if (data != null)
                            {
                                customLootContainer.Add(new CustomLootContainer(container, data));
                                found = true;
                                newConfigRespawnMin = data.respawnRateMin;
                                newConfigRespawnMax = data.respawnRateMax;
                            }
                        }
                    }
                    // A loot spawner handler is created only when the game object name is in
                    // ManagedLootContainers; a profile match alone fills the container but adds no
                    // handler.
                    foreach (var pickupEntity in config.ManagedLootContainers)
                    {
                        if (String.Equals(gameObject.name, pickupEntity.gameobjectName))
                        {
                            var position = gameObject.transform.position;
                            var localRotation = gameObject.transform.rotation;
                            if (!found)
                            {
                                newConfigRespawnMin = pickupEntity.respawnTimeMin;
                                newConfigRespawnMax = pickupEntity.respawnTimeMax;
                            }
                            var lootSpawnerHandler = new GameObject("CoreCustomLootSpawnerHandler").AddComponent<LootSpawnerHandler>();
                            lootSpawnerHandler.respawnRateMin = newConfigRespawnMin;
                            lootSpawnerHandler.respawnRateMax = newConfigRespawnMax;
                            lootSpawnerHandler.gameObjectName = pickupEntity.gameobjectName;
                            lootSpawnerHandler.position = position;
                            lootSpawnerHandler.rotation = localRotation;
                            LootSpawnerHandlers.Add(lootSpawnerHandler);
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Spawns an unsaved alarm entity 2 units above the crate being hacked and kills it after
        /// 75 seconds.
        /// </summary>
        public void StartHackingHook(HackableLockedCrate hackableCrate)
        {
            IOEntity alarmsound = GameManager.server.CreateEntity("assets/prefabs/io/electric/other/alarmsound.prefab", hackableCrate.transform.position + new Vector3(0, 2, 0)) as IOEntity;
            alarmsound.enableSaving = false;
            alarmsound.Spawn();
            alarmsound.Invoke(() =>
            {
                alarmsound.Kill();
            }, 75);
            // The alarm gets 100 power on input 0 only when EnableReinforcementAlarm is on;
            // otherwise it exists without power.
            if (codebase.config.EnableReinforcementAlarm == true) alarmsound.UpdateFromInput(100, 0);
        }

        /// <summary>
        /// Polls every 10 seconds until the helicopter is within 45 units of its target, then
        /// lowers its minimum hover height to -5. Each check that is still out of range schedules
        /// the next one by calling this method again.
        /// </summary>
        public void SetLandingTargetHook(CH47HelicopterAIController AIController, Vector3 target)
        {
            if (AIController != null)
            {
                AIController.Invoke(() =>
                {
                    // The controller may be destroyed between checks; Unity's null test ends the
                    // polling then.
                    if (AIController == null) return;
                    if (Vector3.Distance(target, AIController.transform.position) < 45)
                    {
                        AIController.SetMinHoverHeight(-5f);
                    }
                    else
                        SetLandingTargetHook(AIController, target);
                }, 10); //Checks again every 10 seconds
            }
        }

        /// <summary>
        /// Removes items from the front of the inventory one by one, at most 100 times, so a
        /// container holding more than 100 items keeps the rest.
        /// </summary>
        private void ClearContainer(LootContainer lootContainer)
        {
            if (lootContainer != null)
            {
                for (var i = 0; i < 100; i++)
                {
                    var itemContainer = lootContainer.inventory;
                    if (itemContainer == null) break;
                    if ((lootContainer.inventory.itemList?.Count ?? 0) <= 0) break;
                    var item = lootContainer.inventory.itemList[0];
                    if (item == null) continue;
                    item.RemoveFromContainer();
                    item.Remove();
                }
            }
        }

        /// <summary>
        /// Refills a living container with a fresh roll; since AddContainerItems schedules the next
        /// call, the cycle goes on until the container is destroyed.
        /// </summary>
        private void ContainerRespawner(LootContainer lootContainer, LootableContainerData lootableContainerData)
        {
            if (lootContainer != null && !lootContainer.IsDestroyed)
            {
                ClearContainer(lootContainer);
                AddContainerItems(lootContainer, lootableContainerData);
            }
        }

        /// <summary>
        /// Schedules the next refill first, then fills the inventory with distinct random items
        /// from the profile.
        /// </summary>
        private void AddContainerItems(LootContainer lootContainer, LootableContainerData lootableContainerData)
        {
            if (lootContainer == null)
                return;
            if (lootContainer.IsDestroyed)
                return;
            // The refresh roll is in minutes: a roll of 3 gives 180 seconds, and any result below
            // 60 seconds is raised to 60.
            lootContainer.Invoke(() => { ContainerRespawner(lootContainer, lootableContainerData); }, Mathf.Clamp(UnityEngine.Random.Range(lootableContainerData.refreshRateMin, lootableContainerData.refreshRateMax) * 60, 60, int.MaxValue));
            // The int overload of Random.Range leaves out the maximum, so limits of 1 and 3 give
            // one or two items.
            var amountToSpawn = UnityEngine.Random.Range(lootableContainerData.spawnAmountMin, lootableContainerData.spawnAmountMax);
            // The inventory is resized to exactly as many slots as items will be spawned.
            lootContainer.inventory.ServerInitialize(null, amountToSpawn);
            lootContainer.inventory.GiveUID();
            // Works on a copy so picked items can be removed, meaning no profile item is chosen
            // twice in one refill.
            var items = new List<LootableItemData>(lootableContainerData.items);
            for (var i = 0; i < amountToSpawn; i++)
            {
                var lootableItemData = items.GetRandom();
                if (lootableItemData == null) continue;
                Item item;
                if (!lootableItemData.blueprint)
                {
                    // The quantity roll is clamped to at least 1, so a profile minimum of 0 still
                    // gives one item.
                    item = ItemManager.CreateByName(lootableItemData.shortname, Mathf.Clamp(UnityEngine.Random.Range(lootableItemData.minimum, lootableItemData.maximum), 1, int.MaxValue));
                }
                else
                {
                    // Blueprints are made as the generic blueprint item pointed at the target's
                    // item ID; an unknown shortname leaves the target at 0.
                    item = ItemManager.CreateByName("blueprintbase", Mathf.Clamp(UnityEngine.Random.Range(lootableItemData.minimum, lootableItemData.maximum), 1, int.MaxValue));
                    var findItem = ItemManager.itemList.Find(x => x.shortname == lootableItemData.shortname);
                    item.blueprintTarget = findItem != null ? findItem.itemid : 0;
                }
                item?.MoveToContainer(lootContainer.inventory, -1, true, false);
                items.Remove(lootableItemData);
            }
        }

        //This is how we stock vending machines with our own items
        private void StockVending(CustomVendingMachines vendingm)
        {
            var npcMachine = vendingm.npcVendingMachine;
            if (npcMachine == null)
            {
                npcMachine = CreateVE<NPCVendingMachine>(vendingm.prefabName, vendingm.position, vendingm.rotation);
                npcMachine.enableSaving = false;
                npcMachine.Spawn();
                vendingm.npcVendingMachine = npcMachine;
            }
            var items = new List<VendingItemData>(vendingm.vendingContainerData.items);
            var count = items.Count < 7 ? items.Count : 7;
            var orders = new List<NPCVendingOrder.Entry>();
            // One refill time per order slot, each set to 10 seconds of real time from now.
            var array = new float[count];
            for (var i = 0; i < count; i++)
            {
                var vendingItemData = items.GetRandom();
                if (vendingItemData == null) continue;
                items.Remove(vendingItemData);
                var entry = new NPCVendingOrder.Entry
                {
                    sellItem = ItemManager.FindItemDefinition(vendingItemData.sellItemShortname),
                    sellItemAmount = vendingItemData.sellItemAmount,
                    sellItemAsBP = vendingItemData.sellItemBlueprint,
                    currencyItem = ItemManager.FindItemDefinition(vendingItemData.currencyItemShortname),
                    currencyAmount = vendingItemData.currencyItemAmount,
                    currencyAsBP = vendingItemData.currencyItemBlueprint,
                    refillAmount = 1,
                    refillDelay = 10
                };
                array[i] = Time.realtimeSinceStartup + 10;
                orders.Add(entry);
            }
            // A new order set replaces whatever the machine had, then InstallFromVendingOrders
            // applies it.
            npcMachine.vendingOrders = ScriptableObject.CreateInstance<NPCVendingOrder>();
            npcMachine.vendingOrders.orders = orders.ToArray();
            _refillTimes.SetValue(npcMachine, array);
            npcMachine.InstallFromVendingOrders();
        }

        /// <summary>
        /// Instantiates a prefab into the server entity scene without spawning it, removing its
        /// Spawnable component and activating it; the caller must still call Spawn. Returns null
        /// when the prefab is not found or instantiation fails.
        /// </summary>
        public T CreateVE<T>(string prefabName, Vector3 position, Quaternion rotation) where T : Component
        {
            var gameObject = GameManager.server.FindPrefab(prefabName);
            if (!gameObject) return null;
            gameObject = Instantiate.GameObject(gameObject, position, rotation);
            if (!gameObject) return null;
            gameObject.name = prefabName;
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(gameObject, Rust.Server.EntityScene);
            UnityEngine.Object.Destroy(gameObject.GetComponent<Spawnable>());
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// Called for each spawned networkable. Locked crates named in config get the configured
        /// health and the Locked flag, and a container at a custom loot position is refilled from
        /// its profile.
        /// </summary>
        public void EntitySpawned(BaseNetworkable __instance)
        {
            if (__instance == null) return;
            // Coaling towers are kept so that DoorManipulator_DoAction can drive them.
            if (__instance is global::CoalingTower) CoalingTower.Add(__instance as BaseEntity);
            if (__instance is LootContainer)
            {
                var lootContainer = __instance as LootContainer;
                if (lootContainer == null) return;
                if (config.LockedCrates.Contains(lootContainer.PrefabName))
                {
                    lootContainer.InitializeHealth(config.LockedCratesHealth, config.LockedCratesHealth);
                    lootContainer.SetFlag(BaseEntity.Flags.Locked, true);
                }

                foreach (var container in customLootContainer)
                {
                    if (container == null) continue;
                    // The first custom entry at exactly this position wins.
                    if (container.position == __instance.transform.position)
                    {
                        ContainerRespawner(lootContainer, container.lootableContainerData);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Decides, per world prefab, whether normal world spawning goes ahead. The first call also
        /// builds the managed lists.
        /// </summary>
        public bool SpawnHook(PrefabData prefab)
        {
            if (!Loaded)
            {
                Loaded = true;
                BuildPrefabList();
            }
            // Prefabs at exact positions listed in config.RemovePrefabsLocations are never
            // spawned.
            if (config.RemovePrefabsLocations.Contains(prefab.position)) return false;
            // Prefabs with a profile filename in their category are recorded whatever the switch
            // below decides.
            if (!string.IsNullOrEmpty(GetContainerInfo(prefab.category))) this.LootProfiles.Add(prefab);
            switch (prefab.id)
            {
                // These prefab IDs are refused outright.
                case 2628005754:
                case 3919686896:
                case 3591916872:
                case 708840119:
                case 3168507223:
                case 273775677:
                case 382138391:
                case 541826828:
                case 612480793:
                case 1470785358:
                case 1549305686:
                case 1888107197:
                case 2047788867:
                case 2138552575:
                case 2780689094:
                case 3078064982:
                case 3185889399:
                case 3542189355:
                    return false;
                // These prefab IDs are refused here but kept in AnimalsSpawners, so InitializeHook
                // spawns them itself.
                case 152398164:
                case 502341109:
                case 749308997:
                case 1378621008:
                case 1799741974:
                case 2144238755:
                    this.AnimalsSpawners.Add(prefab);
                    return false;
                default:
                    return true;
            }
        }


        /* Prevents a map marker from being created for a CH47 helicopter spawned at a managed vehicle position */
        public bool CreateMapMarkerHook(CH47Helicopter __instance)
        {
            // Only the map-serialized vehicles are compared, not world prefabs added to
            // SpawnPoints.
            if (__instance != null && serializedVehicleData != null)
            {
                foreach (var pd in serializedVehicleData.vehicles)
                {
                    if (__instance.transform.position == pd.position)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear scan of all server entities for one at exactly this position. An ID of 0 matches
        /// any prefab; otherwise the prefab ID must match too.
        /// </summary>
        public BaseEntity ScanEntityList(Vector3 pos, uint ID)
        {
            foreach (var baseNetworkable in BaseNetworkable.serverEntities)
            {
                if (ID == 0 && baseNetworkable.transform.position == pos) return baseNetworkable as BaseEntity;
                if (baseNetworkable.transform.position == pos && baseNetworkable.prefabID == ID) return baseNetworkable as BaseEntity;
            }

            return null;
        }

        /// <summary>
        /// Returns the first entity within the radius with the given prefab ID, or null. The pooled
        /// list is returned to the pool on both exit paths.
        /// </summary>
        public BaseEntity FindEntity(Vector3 pos, float radius, uint ID)
        {
            List<BaseNetworkable> checkentities = Pool.Get<List<BaseNetworkable>>();
            Vis.Entities(pos, radius, checkentities, -1, QueryTriggerInteraction.Collide);
            foreach (var entity in checkentities)
            {
                if (entity.prefabID == ID)
                {
                    try
                    {
                        var found = entity as BaseEntity;
                        Pool.FreeUnmanaged(ref checkentities);
                        return found;
                    }
                    catch { }
                }
            }
            Pool.FreeUnmanaged(ref checkentities);
            return null;
        }

        /// <summary>
        /// Reserved11 marks a door as paired, so repeated calls do nothing. The first door
        /// manipulator found within config.HangerDoorScanRange is bound to the door; hangar doors
        /// are not locked.
        /// </summary>
        private void PairHangerDoor(Door door)
        {
            if (!door.HasFlag(BaseEntity.Flags.Reserved11))
            {
                List<DoorManipulator> checkDManips = new List<DoorManipulator>();
                Vis.Entities(door.transform.position, config.HangerDoorScanRange, checkDManips, -1, QueryTriggerInteraction.Collide);
                if (checkDManips != null && checkDManips.Count != 0)
                {
                    checkDManips[0].SetTargetDoor(door);
                    if (config.HideDoorManipulators == true) _limitedNetworking.SetValue(checkDManips[0], true);
                    door.SetFlag(BaseEntity.Flags.Reserved11, true, false);
                }
            }
        }

        /// <summary>
        /// Like PairHangerDoor but with a fixed 2-unit search and the door also locked, so it can
        /// only be opened through the manipulator.
        /// </summary>
        private void PairDoor(Door door)
        {
            if (!door.HasFlag(BaseEntity.Flags.Reserved11))
            {
                List<DoorManipulator> checkDManips = new List<DoorManipulator>();
                Vis.Entities(door.transform.position, 2, checkDManips, -1, QueryTriggerInteraction.Collide);
                if (checkDManips != null && checkDManips.Count != 0)
                {
                    checkDManips[0].SetTargetDoor(door);
                    if (config.HideDoorManipulators == true) _limitedNetworking.SetValue(checkDManips[0], true);
                    door.SetFlag(BaseEntity.Flags.Locked, true, false);
                    door.SetFlag(BaseEntity.Flags.Reserved11, true, false);
                }
            }
        }

        /* A managed door gets its door manipulator: a hangar door by PairHangerDoor, any other by PairDoor */
        private void PairManagedDoor(BaseEntity entity)
        {
            if (!(entity is Door door)) return;
            if (door.PrefabName.Contains("hangar")) PairHangerDoor(door);
            else PairDoor(door);
        }

        /// <summary>
        /// Spawns each managed prefab that has no match of the same prefab within 0.5 units, or
        /// reuses the match, then applies sign images and door pairing either way. It yields after
        /// each entry, so one entry is handled per frame.
        /// </summary>
        private IEnumerator SpawnManagerPrefabs()
        {
            foreach (var pd in SpawnPoints)
            {
                var existing = FindEntity(pd.position, 0.5f, pd.id);
                if (existing == null)
                {
                    var entity = GameManager.server.CreateEntity(StringPool.Get(pd.id), pd.position, pd.rotation);
                    if (entity == null) continue;
                    // Not saved, because the list is spawned again on every start.
                    entity.enableSaving = false;
                    entity.Spawn();
                    ProcessImages(entity, pd, false);
                    PairManagedDoor(entity);
                    if (config.LogManagedSpawns)
                        Debug.LogWarning("[Core.Deployables] Spawned " + entity + " @ " + entity.transform.position.ToString());
                }
                else
                {
                    ProcessImages(existing, pd, false);
                    PairManagedDoor(existing);
                }
                yield return CoroutineEx.waitForEndOfFrame;
            }
            yield break;
        }

        /// <summary>
        /// Marks the entity Placeholder, which KillHook and ProtectedHook rely on, then loads the
        /// images encoded in its category. With DoneSigns false, as SpawnManagerPrefabs passes it,
        /// any category containing img= is processed, even when the sign is already locked.
        /// </summary>
        public void ProcessImages(BaseEntity sign, PrefabData pd, bool DoneSigns)
        {
            PhotoFrame photoframe = sign as PhotoFrame;
            Signage signage = sign as Signage;
            if (!sign.HasFlag(BaseEntity.Flags.Placeholder)) sign.SetFlag(BaseEntity.Flags.Placeholder, true, false);
            if ((!sign.HasFlag(BaseEntity.Flags.Locked) && pd.category.Contains("img=")) || (!DoneSigns && pd.category.Contains("img=")))
            {
                sign.SetFlag(BaseEntity.Flags.Locked, true, false);
                try
                {
                    var slot = 0;
                    // Only the part before the first colon is used, split on "img=": a category
                    // "img=<hexA>img=<hexB>:rest" gives two entries. Each must be pure hex and
                    // decodes to a UTF-8 URL.
                    string[] Images = pd.category.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new string[] { "img=" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var image in Images)
                    {
                        try
                        {
                            if (OnlyHexInString(image))
                            {
                                string url = System.Text.Encoding.UTF8.GetString(StringToByteArray(image));
                                // Signs offer one slot per paintable source, photo frames one;
                                // other entities have none, so still images are skipped for them.
                                int slotCount = 0;
                                if (signage != null)
                                {
                                    slotCount = signage.paintableSources.Length;
                                }
                                else if (photoframe != null)
                                {
                                    slotCount = 1;
                                }
                                // slot only advances for still images, so it gives each accepted
                                // image the next free texture slot: 0, 1, 2 and so on.
                                if ((url.Contains(".png") || url.Contains(".jpg")) && slot < slotCount)
                                {
                                    // URLs without an http start are treated as relative to
                                    // config.URLPrefix.
                                    if (!url.StartsWith("http")) url = this.config.URLPrefix + url;
                                    ServerMgr.Instance.StartCoroutine(DownloadSignData(url, signage, photoframe, slot++));
                                }
                                else if (url.Contains(".gif"))
                                {
                                    if (!url.StartsWith("http")) url = this.config.URLPrefix + url;
                                    // An animated image always goes to the signage alone, with no
                                    // photo frame and frame 0.
                                    ServerMgr.Instance.StartCoroutine(DownloadSignData(url, signage, null, 0, true));
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Plays an animated image on a sign's first texture slot, one frame at a time, on a timer
        /// checked in FixedUpdate.
        /// </summary>
        public class GifPlayer : MonoBehaviour
        {
            public AnimatedGif gif;
            public Signage sign;
            private float delay;
            private int frame;
            private List<uint> Images;

            private void Awake()
            {
                // Holds the first frame for 5 seconds after the component is added.
                delay = Time.time + 5;
            }
            public void FixedUpdate()
            {
                // Nothing changes until the hold or the current frame's delay has run out.
                if (delay > Time.time)
                    return;
                if (gif == null || gif.Images.Count == 0)
                    return;
                // Frames are stored in file storage once, on the first due update, and reused
                // after that; their CRCs are recorded in PaintedSigns for removal at shutdown.
                if (Images == null || Images.Count == 0)
                {
                    Images = new List<uint>();
                    foreach (var img in gif.Images)
                    {
                        uint crc = FileStorage.server.Store(ImageToByteArray(img.Image), FileStorage.Type.png, sign.net.ID);
                        if (!main.codebase.PaintedSigns.ContainsKey(crc))
                        {
                            main.codebase.PaintedSigns.Add(crc, sign.net.ID);
                        }
                        Images.Add(crc);
                    }
                }
                
                // After the last frame the animation starts again from the first.
                if (frame >= gif.Images.Count)
                {
                    frame = 0;
                }
                // The next frame is shown after the delay stored in the GIF for the current frame,
                // which is in hundredths of a second.
                delay = Time.time + gif.Images[frame].Duration / 100f;
                // Assumes the sign has at least one texture slot.
                sign.textureIDs[0] = Images[frame];
                sign.SendNetworkUpdate();
                frame++;
            }

            /// <summary>
            /// Encodes an image in the format it reports as its raw format.
            /// </summary>
            public byte[] ImageToByteArray(System.Drawing.Image imageIn)
            {
                using (var ms = new MemoryStream())
                {
                    imageIn.Save(ms, imageIn.RawFormat);
                    return ms.ToArray();
                }
            }

            private void OnDestroy()
            {
            }
        }

        /// <summary>
        /// Decodes image bytes with System.Drawing and copies each time frame with its delay.
        /// </summary>
        public class AnimatedGif
        {
            public AnimatedGif(byte[] Image)
            {
                var stream = new MemoryStream(Image);
                System.Drawing.Image img = new System.Drawing.Bitmap(stream);
                // Only images with more than one time frame are split into frames. A still image
                // leaves Images empty, and GifPlayer then has nothing to play.
                // The image's own frame dimension: Time under GDI+, Page where the GIF reports pages.
                var dimension = new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]);
                int frames = img.GetFrameCount(dimension);
                if (frames > 1)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        img.SelectActiveFrame(dimension, i);
                        // The frame-delay property is read with frame i active. Under GDI+ it holds
                        // one 32-bit value per frame, so frame i's duration starts at byte offset
                        // 4*i; where it holds only the active frame's delay, it starts at 0.
                        byte[] times = img.GetPropertyItem(0x5100).Value;
                        int duration = BitConverter.ToInt32(times, times.Length >= 4 * (i + 1) ? 4 * i : 0);
                        // Each frame is copied into a new Bitmap so it stays usable after the
                        // source image is disposed below.
                        mImages.Add(new AnimatedGifFrame(new System.Drawing.Bitmap(img), duration));
                    }
                }
                img.Dispose();
                stream.Dispose();
            }
            public List<AnimatedGifFrame> Images
            {
                get { return mImages; }
            }
            private List<AnimatedGifFrame> mImages = new List<AnimatedGifFrame>();
        }

        /// <summary>
        /// Read-only pair of a frame image and its delay in hundredths of a second.
        /// </summary>
        public class AnimatedGifFrame
        {
            internal AnimatedGifFrame(System.Drawing.Image img, int duration)
            {
                mImage = img;
                mDuration = duration;
            }

            public System.Drawing.Image Image
            {
                get { return mImage; }
            }

            public int Duration
            {
                get { return mDuration; }
            }
            private int mDuration;
            private System.Drawing.Image mImage;
        }

        /// <summary>
        /// Stores the image and points the given texture slot at it, then sends a network update.
        /// Out-of-range indexes are ignored: with 2 paintable sources, index 2 does nothing.
        /// </summary>
        private void ApplySignage(Signage sign, PhotoFrame photoframe, byte[] imageBytes, int index)
        {
            if (sign != null)
            {
                // At least one slot, even for a sign reporting no paintable sources.
                int maxSource = Math.Max(sign.paintableSources.Length, 1);
                if (index >= maxSource) return;
                if (sign.textureIDs == null || sign.textureIDs.Length != maxSource)
                {
                    // Resizing keeps existing entries, so images already in other slots survive.
                    Array.Resize(ref sign.textureIDs, maxSource);
                }
                var crc = FileStorage.server.Store(imageBytes, FileStorage.Type.png, sign.net.ID);
                sign.textureIDs[index] = crc;
                if (!PaintedSigns.ContainsKey(crc))
                {
                    PaintedSigns.Add(crc, sign.net.ID);
                }
                sign.SendNetworkUpdate();
            }
            else if (photoframe != null)
            {
                // A photo frame has a single overlay, so only index 0 is used.
                if (index >= 1) return;
                var crc = FileStorage.server.Store(imageBytes, FileStorage.Type.png, photoframe.net.ID);
                _overlayTextureCrc.SetValue(photoframe, crc);
                if (!PaintedSigns.ContainsKey(crc))
                {
                    PaintedSigns.Add(crc, photoframe.net.ID);
                }
                photoframe.SendNetworkUpdate();
            }
        }

        /// <summary>
        /// Fetches an image once per URL, using the cache when it can, then applies it to a slot
        /// or, for animated images, attaches a GifPlayer.
        /// </summary>
        private IEnumerator DownloadSignData(string url, Signage sign, PhotoFrame photoframe, int frame, bool gif = false)
        {
            // Logs only while nothing has been cached yet.
            if (CachedDownloads.Count == 0) Debug.LogWarning("[Core.Deployables] Downloading And Applying Sign Images!");
            byte[] imageBytes;
            if (CachedDownloads.ContainsKey(url))
            {
                imageBytes = CachedDownloads[url];
            }
            else
            {
                try
                {
                    using (var client = new WebClient())
                        imageBytes = client.DownloadData(url);
                    // Bytes are cached before they are applied, so a failure later still leaves
                    // them cached.
                    CachedDownloads.Add(url, imageBytes);
                }
                catch
                {
                    Debug.LogError("[Core.Deployables] Sign Image Download Failed: " + url);
                    yield break;
                }
            }
            if (!gif)
            {
                ApplySignage(sign, photoframe, imageBytes, frame);
            }
            else if (!sign.HasComponent<GifPlayer>())
            {
                var component = sign.gameObject.AddComponent<GifPlayer>();
                component.gif = new AnimatedGif(imageBytes);
                component.sign = sign;
            }
            yield break;
        }

        /* Checks whether a string contains only hexadecimal characters */
        public bool OnlyHexInString(string test)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /* This method converts a hex string to a byte array */
        public byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /* This method searches for valid players within a certain radius and responds with true or false based on the searched results */
        public bool AnyPlayersNearby(Vector3 position, float maxDist)
        {
            List<BasePlayer> players = Pool.Get<List<BasePlayer>>();
            Vis.Entities(position, maxDist, players, (int)Layers.Mask.Player_Server, QueryTriggerInteraction.Collide);
            bool nearby = false;
            foreach (BasePlayer player in players)
            {
                if (!player.IsNpc && !player.IsSleeping() && player.IsAlive())
                {
                    nearby = true;
                    break;
                }
            }
            Pool.FreeUnmanaged(ref players);
            return nearby;
        }

        /// <summary>
        /// Parses XML into T with DTDs prohibited and no resolver. Any failure, including a blob
        /// that is not well-formed XML, is logged and gives default(T), which is null for class
        /// types.
        /// </summary>
        public T DeSerilisePlugin<T>(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.Message + " " + ex.StackTrace);
                return default;
            }
        }

        /// <summary>
        /// Inverse of DeSerilisePlugin; a null input or a serialization failure gives null.
        /// </summary>
        public byte[] SerilisePlugin<T>(T stream)
        {
            if (stream == null) return null;
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(memoryStream, stream);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }
    }
}
