/*
 * Checks what the patched server does to map content once the host starts, with config set where a
 * test needs it. Locked crates get health and a lock, and named objects become CH47 landing zones.
 * Map markers are withheld from map vehicles, and a hacked crate raises a timed alarm. CH47
 * reinforcements hover lower near their target, door manipulators either drive a coaling tower or
 * pair with managed doors, and admin chat commands draw spawn points.
 */
using System.Linq;
using System.Reflection;
using Core.Deployables;
using ProtoBuf;
using UnityEngine;
using Xunit;

public class EventTests : Server
{
    [Fact]
    public void LockedCrates_GetConfiguredHealthAndLock()
    {
        Config(c => { c.LockedCrates.Add(Hackable); c.LockedCratesHealth = 2500; });
        Prefab(Hackable, 10, 10);
        Prefab(Crate, 20, 10);
        ServerHost.Start();

        var locked = One<LootContainer>(Hackable);
        Assert.Equal((2500f, true), (locked.health, locked.HasFlag(BaseEntity.Flags.Locked)));
        Assert.False(One<LootContainer>(Crate).HasFlag(BaseEntity.Flags.Locked));
    }

    [Fact]
    public void LandingZones_NamedObjectsGetCH47LandingZone()
    {
        Config(c => c.CH47LandingZoneLocations.Add(LandingZone));
        Prefab(LandingZone, 900, 900);
        Prefab(Crate, 10, 10);
        ServerHost.Start();

        var zone = World.Tracked.Single(o => o.name == LandingZone);
        Assert.NotNull(zone.GetComponent<CH47LandingZone>());
        Assert.Null(World.Tracked.Single(o => o.name == Crate).GetComponent<CH47LandingZone>());
        Assert.Equal(new Vector3(900, 0, 900), Main.CH47LandingZones.Single());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CH47Marker_NoneAtMapVehiclePositionWhenDisabled(bool enabled)
    {
        Config(c => c.EnableCH47MapMarker = enabled);
        // The vehicle blob places a CH47 at (210, 0, 200). With the marker disabled, that map
        // vehicle gets none, while one spawned later at (500, 500) still does.
        Blob(new SerializedVehicleData { vehicles = { new PrefabData { id = StringPool.Get(CH47), position = new VectorData(210, 0, 200) } } });
        Prefab(Crate, 10, 10);
        ServerHost.Start();
        var atVehicle = One<CH47Helicopter>(CH47);
        var elsewhere = Spawn<CH47Helicopter>(CH47, 500, 500);

        // mapMarkerInstance is a Unity object, so the bool cast tests whether one exists.
        Assert.Equal(enabled, (bool)atVehicle.mapMarkerInstance);
        Assert.True(elsewhere.mapMarkerInstance);
    }

    [Fact]
    public void HackAlarm_PoweredAboveCrateForSeventyFiveSeconds()
    {
        Config(c => c.EnableReinforcementAlarm = true);
        Prefab(Hackable, 10, 10);
        ServerHost.Start();

        One<HackableLockedCrate>(Hackable).StartHacking();
        var alarm = One<IOEntity>("assets/prefabs/io/electric/other/alarmsound.prefab");
        // The alarm stands 2 units above the crate at (10, 0, 10).
        Assert.Equal(new Vector3(10, 2, 10), alarm.transform.position);
        Assert.True(alarm.IsPowered());
        // Waiting 74 and then 2 more seconds brackets the 75 second lifetime: the alarm is present
        // at 74 and destroyed by 76.
        ServerHost.Wait(74);
        Assert.False(alarm.IsDestroyed);
        ServerHost.Wait(2);
        Assert.True(alarm.IsDestroyed);
    }

    [Fact]
    public void CH47Reinforcements_HoverLoweredOnceNearTarget()
    {
        Config(c => c.EnableCH47Reinforcements = true);
        Prefab(Crate, 10, 10);
        ServerHost.Start();
        var ch47 = Spawn<CH47HelicopterAIController>(CH47AI, 0, 0);

        // While the target is 200 units away, the minimum hover height stays 30. Once the
        // helicopter is moved to 160, 40 units from the target, it drops to -5 after further time.
        ch47.SetLandingTarget(new Vector3(200, 0, 0));
        ServerHost.Wait(11);
        Assert.Equal(30f, ch47.minHoverHeight);
        ch47.transform.position = new Vector3(160, 0, 0);
        ServerHost.Wait(10);
        Assert.Equal(-5f, ch47.minHoverHeight);
    }

    [Fact]
    public void CoalingTower_ManipulatorNearDrivesTowerNotDoor()
    {
        // The near manipulator is 25 units from the tower and the far one 100. Each is given the
        // door at its own position, so only the distance decides whether the tower or the door
        // responds.
        Prefab(Tower, 1000, 1000);
        Prefab(Manipulator, 1025, 1000);
        Prefab(Manipulator, 1100, 1000);
        Prefab(Door, 1025, 1000);
        Prefab(Door, 1100, 1000);
        ServerHost.Start();
        var tower = One<CoalingTower>(Tower);
        // The test relies on entities being listed in the order the prefabs were placed, near
        // first.
        var (near, far) = (All<DoorManipulator>()[0], All<DoorManipulator>()[1]);
        near.SetTargetDoor(All<Door>()[0]);
        far.SetTargetDoor(All<Door>()[1]);

        // Power is switched on and then off, so the tower flag must follow the input both ways
        // while the door stays closed.
        foreach (var on in new[] { true, false })
        {
            near.UpdateFromInput(on ? 100 : 0, 0);
            near.DoAction();
            Assert.Equal(on, tower.HasFlag(BaseEntity.Flags.Reserved8));
            Assert.False(near.targetDoor.HasFlag(BaseEntity.Flags.Open));
        }
        far.UpdateFromInput(100, 0);
        far.DoAction();
        Assert.True(far.targetDoor.HasFlag(BaseEntity.Flags.Open));
    }

    [Fact]
    public void DoorPairing_ManagedDoorsGetNearbyManipulator()
    {
        // Each managed door has a manipulator beside it: 1 unit from the plain door at 100, 5 from
        // the hangar door at 200 and 5 from the plain door at 300. Only the first two are expected
        // to pair, so a 5 unit gap is in reach for the hangar door, whose scan range is 10, but
        // not for the plain door.
        Config(c => { c.ManagedPrefabs.AddRange(new[] { Door, HangarDoor }); c.HideDoorManipulators = true; c.HangerDoorScanRange = 10; });
        Prefab(Door, 100, 100);
        Prefab(Manipulator, 101, 100);
        Prefab(HangarDoor, 200, 200);
        Prefab(Manipulator, 205, 200);
        Prefab(Door, 300, 300);
        Prefab(Manipulator, 305, 300);
        ServerHost.Start();
        ServerHost.Wait(0.1f);

        // _limitedNetworking is private, so it is read by reflection. It is expected only on the
        // two paired manipulators, which are hidden.
        var limited = typeof(BaseNetworkable).GetField("_limitedNetworking", BindingFlags.Instance | BindingFlags.NonPublic);
        var manipulators = All<DoorManipulator>();
        var doors = All<Door>();
        Assert.Equal(new[] { doors[0], doors[1], null }, manipulators.Select(m => m.targetDoor));
        Assert.Equal(new object[] { true, true, false }, manipulators.Select(m => limited.GetValue(m)));
        // Of the paired doors only the plain one is locked, while both carry Reserved11; the
        // unpaired door gets neither.
        Assert.Equal(new[] { true, false, false }, doors.Select(d => d.HasFlag(BaseEntity.Flags.Locked)));
        Assert.Equal(new[] { true, true, false }, doors.Select(d => d.HasFlag(BaseEntity.Flags.Reserved11)));
    }

    [Fact]
    public void ChatCommands_DrawSpawnPointsForAdminsOnly()
    {
        Prefab(Bear, 600, 600);
        ServerHost.Start();
        var admin = Join("admin", 0, 0, admin: true);
        var player = Join("player", 0, 0);

        // The admin's command has a doubled slash and mixed case and is still handled. The bear
        // spawn at (600, 600) is drawn as a sphere and a label, a reply goes to the admin alone,
        // and nothing reaches public chat.
        ConVar.Chat.sayAs(ConVar.Chat.ChatChannel.Global, 1, "admin", "//ShowAnimalSpawns", admin);
        Assert.True(Logged("[to admin] console: ddraw.sphere 10 RGBA(1.000, 1.000, 1.000, 1.000) (600.00, 0.00, 600.00) 1"));
        Assert.True(Logged("[to admin] console: ddraw.text 10 RGBA(1.000, 1.000, 1.000, 1.000) (600.00, 0.00, 600.00) <size=25>bear.prefab</size>"));
        Assert.True(Logged("[to admin] chat: Showing Animal Spawn Points."));
        Assert.False(Logged("[chat]"));
        foreach (var command in new[] { "/showlootspawns", "/showvendingspawns", "/showentityspawns" })
            ConVar.Chat.sayAs(ConVar.Chat.ChatChannel.Global, 1, "admin", command, admin);
        // The first reply plus one for each of the three other commands makes 4.
        Assert.Equal(4, UnityEngine.Debug.Lines.Count(l => l.StartsWith("[to admin] chat: Showing")));
        Assert.False(Logged("[chat]"));

        // Plain text from the admin and the command from a non-admin both pass through to public
        // chat, and the non-admin gets no reply.
        ConVar.Chat.sayAs(ConVar.Chat.ChatChannel.Global, 1, "admin", "hello", admin);
        ConVar.Chat.sayAs(ConVar.Chat.ChatChannel.Global, 2, "player", "/showanimalspawns", player);
        Assert.True(Logged("[chat] admin: hello"));
        Assert.True(Logged("[chat] player: /showanimalspawns"));
        Assert.False(Logged("[to player]"));
    }
}
