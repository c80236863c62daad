/*
 * Checks plugin bootstrap and the config file lifecycle. On first start the file is created with
 * defaults. Edited values load back through ReloadConfig. An unparseable file is reset to defaults
 * both in memory and on disk.
 */
using System.IO;
using Core.Deployables;
using Newtonsoft.Json;
using Xunit;

public class StartupTests : Server
{
    [Fact]
    public void Load_CreatesCodebaseAndLogsVersion()
    {
        // StartupShared alone is enough to set Main and log the loaded version.
        Bootstrap.StartupShared();

        Assert.NotNull(Main);
        Assert.True(Logged("[Harmony] Loaded: Core.Deployables 1.0.0.0 by"));
    }

    [Fact]
    public void Config_WrittenWithDefaultsLoadedAndResetFromBrokenFile()
    {
        var path = Path.Combine("HarmonyConfig", "Core.Deployables.json");
        Prefab(Crate, 1, 1);
        ServerHost.Start();
        Assert.True(Logged("Created New Config File"));
        Assert.Equal(300f, Main.config.KeyCardsRespawnSeconds);
        Assert.True(File.Exists(path));

        // Config returns the object it wrote; comparing JSON serializations checks every field,
        // including list contents and the vector.
        var written = Config(c =>
        {
            c.LockedCratesHealth = 2500;
            c.ManagedPickupEntities.Add(new ManagedConsumableEntity(Stone, 2, 4));
            c.ManagedLootContainers.Add(new ManagedLootContainer(Tier1, 3, 5));
            c.RemovePrefabsLocations.Add(new UnityEngine.Vector3(1, 2, 3));
        });
        Main.ReloadConfig();
        Assert.True(Logged("Loaded Config File!"));
        Assert.Equal(JsonConvert.SerializeObject(written), JsonConvert.SerializeObject(Main.config));

        // Corrupting the file makes the next reload reset it; the reset value of 1000 appears in
        // memory and in the rewritten file.
        File.WriteAllText(path, "{ not json");
        Main.ReloadConfig();
        Assert.True(Logged("Reset Config File"));
        Assert.Equal(1000f, Main.config.LockedCratesHealth);
        Assert.Equal(1000f, JsonConvert.DeserializeObject<Config>(File.ReadAllText(path)).LockedCratesHealth);
    }
}
