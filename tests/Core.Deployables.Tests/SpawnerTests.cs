/*
 * Checks the respawn managers for keycards, pickups, loot crates, vending machines and animals.
 * Each test fills the config lists and places map prefabs. Tests that need to see world-spawned
 * entities before they are replaced use Load and then OpenConnection; the rest use Start.
 * ServerHost.Wait then moves simulated time to just before and just after each respawn delay.
 * Managed replacements are expected to have enableSaving turned off.
 */
using System.Linq;
using Core.Deployables;
using UnityEngine;
using Xunit;

public class SpawnerTests : Server
{
    private const string Green = "assets/prefabs/misc/keycard/keycard_green_pickup.prefab";
    private const string Blue = "assets/prefabs/misc/keycard/keycard_blue_pickup.prefab";

    /// <summary>
    /// Counts both keycard colours together, so the assertions hold whichever one is present.
    /// </summary>
    private static BaseEntity[] Keycards() => All<BaseEntity>(Green).Concat(All<BaseEntity>(Blue)).ToArray();

    [Fact]
    public void ManagedSpawnGroup_ReplacesGroupSpawnAndRespawnsAfterDelay()
    {
        Config(c => { c.ManagedSpawners.Add(Monument); c.KeyCardsRespawnSeconds = 60; });
        Prefab(Monument, 300, 300);
        // Load without OpenConnection lets the spawn group's own keycard appear first, so the test
        // can watch it being replaced.
        ServerHost.Load();
        var group = Object.FindObjectsByType<SpawnGroup>(FindObjectsSortMode.None).Single();
        Assert.False(group.WantsTimedSpawn());
        var groupSpawn = Keycards().Single();

        // The replacement pass runs here. The world keycard is killed and a managed one appears at
        // the monument's position, with y at 0.
        ServerMgr.Instance.OpenConnection();
        Assert.True(Logged("Killed 1 existing keycard spawner managed entities"));
        Assert.True(groupSpawn.IsDestroyed);
        var managed = Keycards().Single();
        Assert.False(managed.enableSaving);
        Assert.Equal(new Vector3(300, 0, 300), managed.transform.position);

        managed.Kill();
        // Waiting 59 s and then 61 s after the kill brackets the 60 s KeyCardsRespawnSeconds.
        ServerHost.Wait(59);
        Assert.Empty(Keycards());
        ServerHost.Wait(2);
        Assert.Single(Keycards());
    }

    [Fact]
    public void ManagedPickupAndLootCrate_WorldOnesReplacedAndRespawnedInRange()
    {
        Config(c =>
        {
            // The waits below treat these ranges as minutes. The stone is back between 59 and 61
            // s. The crate is still missing at 119 s and present at 241 s, which falls inside 2 to
            // 5 minutes.
            c.ManagedPickupEntities.Add(new ManagedConsumableEntity(Stone, 1, 1));
            c.ManagedLootContainers.Add(new ManagedLootContainer(Tier1, 2, 5));
        });
        Prefab(Stone, 410, 400);
        Prefab(Tier1, 400, 400);
        ServerHost.Load();
        var worldOnes = All<BaseEntity>().ToArray();
        ServerMgr.Instance.OpenConnection();

        // The world stone and crate make up the two killed entities counted in this message.
        Assert.True(Logged("Killed 2 existing loot spawner managed entities."));
        Assert.All(worldOnes, e => Assert.True(e.IsDestroyed));
        var crate = One<LootContainer>(Tier1);
        Assert.False(crate.enableSaving);
        Assert.False(One<BaseEntity>(Stone).enableSaving);

        crate.Kill();
        One<BaseEntity>(Stone).Kill();
        ServerHost.Wait(59);
        Assert.Empty(All<BaseEntity>());
        ServerHost.Wait(2);
        Assert.Single(All<BaseEntity>(Stone));
        ServerHost.Wait(58);
        Assert.Empty(All<LootContainer>());
        ServerHost.Wait(122);
        Assert.Single(All<LootContainer>(Tier1));
    }

    [Fact]
    public void RandomizedDmCrates_SwapBetweenTheThreeTiers()
    {
        // The crate is killed and given 61 s to return, twenty times over. All three "dm tier"
        // prefab names must show up, so this check depends on the random picks.
        Config(c => { c.RandomizeIxvezoLootCrateSpawns = true; c.ManagedLootContainers.Add(new ManagedLootContainer(Tier1, 1, 1)); });
        Prefab(Tier1, 400, 400);
        ServerHost.Start();
        var seen = new System.Collections.Generic.HashSet<string>();
        for (var i = 0; i < 20; i++)
        {
            var crate = All<LootContainer>().Single();
            seen.Add(crate.PrefabName);
            crate.Kill();
            ServerHost.Wait(61);
        }
        Assert.Equal(3, seen.Count(p => p.Contains("dm tier")));
    }

    [Fact]
    public void LootProfileRespawnTimes_WinOverConfig()
    {
        Config(c => c.ManagedLootContainers.Add(new ManagedLootContainer(Crate, 1, 1)));
        // The category "loot:0:0:p" links the first crate to profile "p". Its respawn range of 3
        // to 4 replaces the config's 1 to 1, while the unlinked crate keeps the config values.
        Blob(new SerializedLootableContainerData { entities = { new LootableContainerData { filename = "p", respawnRateMin = 3, respawnRateMax = 4 } } });
        Prefab(Crate, 10, 10, "loot:0:0:p");
        Prefab(Crate, 20, 10);
        ServerHost.Start();

        // Handlers are expected in placement order, linked crate first.
        Assert.Equal(new[] { (3, 4), (1, 1) }, Main.LootSpawnerHandlers.Select(h => (h.respawnRateMin, h.respawnRateMax)));
    }

    [Fact]
    public void CustomLootContainer_FilledFromProfileAndRefreshed()
    {
        Blob(new SerializedLootableContainerData { entities = { new LootableContainerData
        {
            // The profile has two item entries, and the crate ends up holding exactly two items.
            filename = "p", spawnAmountMin = 2, spawnAmountMax = 3, refreshRateMin = 2, refreshRateMax = 2,
            items = { new LootableItemData { shortname = "scrap", minimum = 5, maximum = 10 }, new LootableItemData { shortname = "rifle.ak", minimum = 1, maximum = 1, blueprint = true } },
        } } });
        Prefab(Crate, 10, 10, "loot:0:0:p");
        ServerHost.Start();

        var crate = One<LootContainer>(Crate);
        var items = crate.inventory.itemList.ToArray();
        Assert.Equal(2, items.Length);
        var scrap = items.Single(i => i.info.shortname == "scrap");
        Assert.InRange(scrap.amount, 5, 9);
        // A blueprint entry arrives as a blueprintbase item whose blueprintTarget is the rifle's
        // item id.
        Assert.Equal(ItemManager.FindItemDefinition("rifle.ak").itemid, items.Single(i => i.info.shortname == "blueprintbase").blueprintTarget);

        // refreshRate 2 behaves as minutes: at 119 s the contents are unchanged, and by 121 s
        // every item has been swapped for new ones.
        ServerHost.Wait(119);
        Assert.Equal(items, crate.inventory.itemList);
        ServerHost.Wait(2);
        Assert.Equal(2, crate.inventory.itemList.Count);
        Assert.Empty(items.Intersect(crate.inventory.itemList));
    }

    [Fact]
    public void CustomVendingMachines_StockedUnsavedAndRecreated()
    {
        Blob(new SerializedVendingContainerData { entities = { new VendingContainerData
        {
            filename = "v",
            items = Enumerable.Range(1, 8).Select(n => new VendingItemData { sellItemShortname = "wood", sellItemAmount = n, currencyItemShortname = "scrap", currencyItemAmount = 1 }).ToList(),
        } } });
        Prefab(Vending, 10, 10, "vending:0:0:v");
        Prefab(Vending, 20, 10, "vending:0:0:v");
        ServerHost.Load();
        // The second machine is killed before OpenConnection, which must recreate it at x = 20
        // alongside the surviving one at x = 10.
        All<NPCVendingMachine>().Last().Kill();
        ServerMgr.Instance.OpenConnection();

        var machines = All<NPCVendingMachine>();
        Assert.Equal(new[] { 10f, 20f }, machines.Select(m => m.transform.position.x).OrderBy(x => x));
        Assert.All(machines, m =>
        {
            Assert.Equal(7, m.sellOrders.Distinct().Count());
            Assert.False(m.enableSaving);
            Assert.DoesNotContain(m, BaseEntity.saveList);
        });
    }

    [Fact]
    public void Animals_RespawnOnlyWithoutPlayersNearAndAfterMinimumDelay()
    {
        // The player stands 10 units from the spawn point, inside the 50-unit block. The NPC
        // stands right on it and is expected not to block.
        Config(c => { c.AnimalsMinRespawnDelay = 60; c.PlayerDistanceBlockAnimals = 50; });
        Prefab(Bear, 600, 600);
        ServerHost.Start();
        var bear = One<BaseCombatEntity>(Bear);
        Assert.False(bear.enableSaving);
        var player = Join("player", 610, 600);
        Join("npc", 600, 600).IsNpc = true;

        bear.Kill();
        ServerHost.Wait(90);
        Assert.Empty(All<BaseCombatEntity>(Bear));
        // Once the player is asleep the respawn goes ahead, so a sleeping player does not block
        // it.
        player.sleeping = true;
        ServerHost.Wait(30);
        var next = One<BaseCombatEntity>(Bear);
        Assert.Equal(new Vector3(600, 0, 600), next.transform.position);

        next.Kill();
        player.sleeping = false;
        player.transform.position = new Vector3(0, 0, 0);
        // With the player about 849 units away, the bear is still absent at 31 s and present by 61
        // s, so the 60 s minimum is counted from the kill.
        ServerHost.Wait(31);
        Assert.Empty(All<BaseCombatEntity>(Bear));
        ServerHost.Wait(30);
        Assert.Single(All<BaseCombatEntity>(Bear));
    }
}
