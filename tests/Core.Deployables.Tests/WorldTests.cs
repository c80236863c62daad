/*
 * Covers map-level hooks: filtering at World.SpawnPrefabData, embedded map data blobs read at
 * start, managed prefabs spawned one per frame, entity lookup by exact position and by radius, and
 * Harmony routes into the plugin. Tests use StartupShared when they drive World calls directly,
 * Start for full map loading, and Load plus OpenConnection when they need the connection-time
 * pass.
 */
using System.Collections.Generic;
using System.Linq;
using Core.Deployables;
using HarmonyLib;
using ProtoBuf;
using UnityEngine;
using Xunit;

public class WorldTests : Server
{
    [Fact]
    public void PrefabFilter_RemovesBlocksRecordsAnimalsAndProfiles()
    {
        // StartupShared runs before the prefabs are pushed so the filter is in place. The crate at
        // 700,700 sits on a removed location and is dropped.
        Config(c => c.RemovePrefabsLocations.Add(new Vector3(700, 0, 700)));
        Bootstrap.StartupShared();
        foreach (var prefab in new[]
        {
            Prefab(Crate, 700, 700), Prefab("assets/bundled/prefabs/autospawn/blocked/blocked1.prefab", 710, 700),
            Prefab(Bear, 600, 600), Prefab(Crate, 500, 500, "loot:0:0:crate1"), Prefab(Crate, 800, 800, "loot:0:0"),
        })
            World.SpawnPrefabData(prefab);

        // Only the crates at 500 and 800 survive. The bear is not spawned but is recorded as an
        // animal spawner at its position.
        Assert.Equal(new[] { 500f, 800f }, All<LootContainer>().Select(e => e.transform.position.x).OrderBy(x => x));
        Assert.Empty(All<BaseEntity>(Bear));
        Assert.Equal(new Vector3(600, 0, 600), (Vector3)Main.AnimalsSpawners.Single().position);
        // Only the category naming a profile is recorded; the bare "loot:0:0" crate spawns but
        // adds no profile.
        Assert.Equal("loot:0:0:crate1", Main.LootProfiles.Single().category);
    }

    [Fact]
    public void MapData_ReadsEmbeddedProfilesAndRoundTrips()
    {
        Prefab(Crate, 1, 1);
        // Each Blob embeds serialized data in the map. Start must log one count per kind and keep
        // every field readable afterward.
        Blob(new SerializedVehicleData { vehicles = { new PrefabData { id = StringPool.Get(Minicopter) } } });
        Blob(new SerializedVendingContainerData { entities = { new VendingContainerData { filename = "v", items = { new VendingItemData { sellItemShortname = "wood" } } } } });
        Blob(new SerializedLootableContainerData { entities = { new LootableContainerData { filename = "l", refreshRateMax = 9, items = { new LootableItemData { shortname = "scrap", maximum = 4, blueprint = true } } } } });
        ServerHost.Start();

        Assert.True(Logged("Managed Vehicles: 1"));
        Assert.True(Logged("Managed Vending Machines: 1"));
        Assert.True(Logged("Managed Loot Profiles: 1"));
        var loot = Main.serializedLootableContainerData.entities.Single();
        Assert.Equal(("l", 9, "scrap", 4, true), (loot.filename, loot.refreshRateMax, loot.items[0].shortname, loot.items[0].maximum, loot.items[0].blueprint));
        Assert.Equal("wood", Main.serializedVendingContainerData.entities[0].items[0].sellItemShortname);
    }

    [Fact]
    public void MapData_WithoutProfilesSaysNoneFound()
    {
        Prefab(Crate, 1, 1);
        ServerHost.Start();

        Assert.True(Logged("Managed Vehicles: 0"));
        Assert.True(Logged("No Custom vending profiles found"));
        Assert.True(Logged("No Custom loot profiles found"));
        // Malformed input yields null rather than an exception.
        Assert.Null(Main.DeSerilisePlugin<SerializedVehicleData>(System.Text.Encoding.ASCII.GetBytes("<broken")));
    }

    [Fact]
    public void ManagedPrefabs_SpawnedUnsavedOneAFrameReusingWorldOnes()
    {
        Config(c => c.ManagedPrefabs.Add(Sign));
        Prefab(Sign, 100, 100);
        Blob(new SerializedVehicleData { vehicles = { new PrefabData { id = StringPool.Get(Minicopter), position = new VectorData(200, 0, 200) },
                                                      new PrefabData { id = StringPool.Get(Minicopter), position = new VectorData(210, 0, 200) } } });
        ServerHost.Start();
        // Right after Start only one of the two minicopters exists, because managed prefabs are
        // spawned one per frame.
        Assert.Single(All<BaseEntity>(Minicopter));

        ServerHost.Wait(0.1f);
        var spawned = All<BaseEntity>(Minicopter).Concat(All<BaseEntity>(Sign)).ToList();
        // After 0.1 s both minicopters exist and the existing world sign is reused, giving three
        // entities, each flagged Placeholder.
        Assert.Equal(3, spawned.Count);
        Assert.All(spawned, e => Assert.True(e.HasFlag(BaseEntity.Flags.Placeholder)));
        Assert.All(All<BaseEntity>(Minicopter), e => Assert.False(e.enableSaving));
        // The reused world sign keeps enableSaving; only the newly spawned minicopters are
        // unsaved.
        Assert.True(One<BaseEntity>(Sign).enableSaving);
    }

    [Fact]
    public void EntityLookups_ByExactPositionAndWithinRadius()
    {
        var crate = Spawn<LootContainer>(Crate, 10, 10);
        var sign = Spawn<Signage>(Sign, 10, 10.3f);
        Bootstrap.StartupShared();

        // ScanEntityList matches on exact position. A prefab id of 0 matches any prefab, while the
        // wrong id at the sign's spot returns null.
        Assert.Same(crate, Main.ScanEntityList(new Vector3(10, 0, 10), StringPool.Get(Crate)));
        Assert.Same(sign, Main.ScanEntityList(new Vector3(10, 0, 10.3f), 0));
        Assert.Null(Main.ScanEntityList(new Vector3(10, 0, 10.3f), StringPool.Get(Crate)));
        // The sign is 0.3 units from the search point, so a 0.5 radius finds it and a 0.2 radius
        // does not.
        Assert.Same(sign, Main.FindEntity(new Vector3(10, 0, 10), 0.5f, StringPool.Get(Sign)));
        Assert.Null(Main.FindEntity(new Vector3(10, 0, 10), 0.2f, StringPool.Get(Sign)));
    }

    [Fact]
    public void HookRoutes_ReachWorldSpawnHookEntitySpawnedAndInitializeHook()
    {
        Config(c => { c.CH47LandingZoneLocations.Add("zone"); c.LockedCrates.Add(Crate); });
        Prefab(Crate, 1, 1);
        ServerHost.Load();

        // A GameObject named after a CH47LandingZoneLocations entry gets a CH47LandingZone through
        // either route, TrackSpawnedPrefab or SetHierarchyGroup.
        var tracked = new GameObject("zone");
        World.TrackSpawnedPrefab("", tracked);
        Assert.NotNull(tracked.GetComponent<CH47LandingZone>());
        var grouped = new GameObject("zone");
        GameObjectEx.SetHierarchyGroup(grouped, "Group");
        Assert.NotNull(grouped.GetComponent<CH47LandingZone>());
        var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameObjectEx), nameof(GameObjectEx.SetHierarchyGroup))).Prefixes.Select(p => p.owner);
        // SetHierarchyGroup carries prefixes from exactly these two owners; the ordering makes the
        // comparison independent of patch order.
        Assert.Equal(new[] { "Core.Deployables", "Core.NPCSpawner" }, owners.OrderBy(o => o));

        // Listing the crate in LockedCrates gives it the Locked flag once Load has run.
        Assert.True(One<LootContainer>(Crate).HasFlag(BaseEntity.Flags.Locked));
        ServerMgr.Instance.OpenConnection();
        // With no managed spawners configured, the keycard pass still runs and reports zero kills.
        Assert.True(Logged("Killed 0 existing keycard spawner managed entities"));
    }
}
