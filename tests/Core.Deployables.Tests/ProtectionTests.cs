/*
 * Checks the guards the patches put on managed prefabs against killing, damage and pickup.
 */
using Rust;
using Xunit;

public class ProtectionTests : Server
{
    private static void Hit(BaseCombatEntity entity, DamageType type)
    {
        var info = new HitInfo();
        info.damageTypes.Set(type, 10);
        entity.Hurt(info);
    }

    [Fact]
    public void Kill_SparesManagedSignsAndDecalsOnly()
    {
        Config(c => c.ManagedPrefabs.AddRange(new[] { Sign, Decal }));
        Prefab(Sign, 10, 10);
        Prefab(Decal, 20, 10);
        ServerHost.Start();
        ServerHost.Wait(0.1f);
        // The managed sign and decal from the map survive Kill. A decal spawned after startup and
        // a crate flagged Placeholder are destroyed.
        var loose = Spawn<SprayCanSpray_Decal>(Decal, 30, 10);
        var crate = Spawn<LootContainer>(Crate, 40, 10);
        crate.SetFlag(BaseEntity.Flags.Placeholder, true);

        foreach (var entity in new BaseEntity[] { One<Signage>(Sign), All<SprayCanSpray_Decal>()[0], loose, crate }) entity.Kill();

        Assert.Single(All<Signage>(Sign));
        Assert.Single(All<SprayCanSpray_Decal>());
        Assert.True(loose.IsDestroyed);
        Assert.True(crate.IsDestroyed);
    }

    [Fact]
    public void Hurt_ManagedPrefabTakesNoDecayAndNoneWhilePlaceholder()
    {
        Config(c => c.ManagedPrefabs.Add(Door));
        // No map prefabs are used here. The doors are spawned first, and the shared startup and
        // config reload run afterwards without starting the host.
        var door = Spawn<Door>(Door, 10, 10);
        var other = Spawn<Door>(HangarDoor, 20, 10);
        Bootstrap.StartupShared();
        Main.ReloadConfig();

        // Each hit deals 10. The managed door ignores decay but not bullets, takes nothing while
        // flagged Placeholder, and takes nothing at all once DisableDamageLikeRE is set; the
        // unmanaged hangar door loses 10 to decay.
        Hit(door, DamageType.Decay);
        Hit(other, DamageType.Decay);
        Assert.Equal((100f, 90f), (door.health, other.health));
        Hit(door, DamageType.Bullet);
        Assert.Equal(90f, door.health);
        door.SetFlag(BaseEntity.Flags.Placeholder, true);
        Hit(door, DamageType.Bullet);
        Assert.Equal(90f, door.health);

        Main.config.DisableDamageLikeRE = true;
        door.SetFlag(BaseEntity.Flags.Placeholder, false);
        Hit(door, DamageType.Bullet);
        Assert.Equal(90f, door.health);
    }

    [Fact]
    public void Pickup_ManagedPrefabAtSpawnOnlyByFlyingGodAdmin()
    {
        Config(c => c.ManagedPrefabs.Add(Door));
        Prefab(Door, 10, 10);
        ServerHost.Start();
        var door = One<Door>(Door);
        var moved = Spawn<Door>(Door, 50, 50);

        // Only a player who is admin, in god mode and flying may pick up the door the map placed.
        // The door spawned after startup can be taken by anyone.
        Assert.False(door.CanCompletePickup(Join("player", 0, 0)));
        Assert.False(door.CanCompletePickup(Join("admin", 0, 0, admin: true, god: true)));
        Assert.True(door.CanCompletePickup(Join("flyer", 0, 0, admin: true, god: true, flying: true)));
        Assert.True(moved.CanCompletePickup(Join("other", 0, 0)));
    }
}
