/*
 * Base class for the tests. The static constructor applies Harmony patches from three assemblies
 * once for the process. Each test instance gets a new temporary folder as its working directory, a
 * reset server host and a random source seeded with 7. Helpers write the config file, add prefabs
 * and serialized blobs to the world before ServerHost.Start, spawn entities and players, query
 * live entities and the log, and serve files over a local HTTP listener. Tests run one at a time
 * because the working directory, world and log are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Core.Deployables;
using HarmonyLib;
using Newtonsoft.Json;
using ProtoBuf;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Patches the parts as the server does, once; gives each test a fresh world and working folder.</summary>
public abstract class Server : IDisposable
{
    public const string Sign = "assets/prefabs/deployable/signs/sign.large.wood.prefab";
    public const string DoubleSign = "assets/prefabs/deployable/signs/sign.post.double.prefab";
    public const string Frame = "assets/prefabs/deployable/signs/photoframe.large.prefab";
    public const string Neon = "assets/prefabs/deployable/signs/sign.neon.125x125.prefab";
    public const string Decal = "assets/prefabs/tools/spraycan/spray.decal.prefab";
    public const string Crate = "assets/bundled/prefabs/radtown/crate_normal.prefab";
    public const string Tier1 = "assets/bundled/prefabs/radtown/dmloot/dm tier1 lootbox.prefab";
    public const string Stone = "assets/bundled/prefabs/autospawn/collectable/stone/stone-collectable.prefab";
    public const string Vending = "assets/prefabs/deployable/vendingmachine/npcvendingmachines/npcvendingmachine_attire.prefab";
    public const string Bear = "assets/rust.ai/agents/bear/bear.prefab";
    public const string Monument = "assets/bundled/prefabs/autospawn/monument/small/keycard_room.prefab";
    public const string Hackable = "assets/prefabs/deployable/chinooklockedcrate/codelockedhackablecrate.prefab";
    public const string LandingZone = "assets/bundled/prefabs/modding/ch47landingzone.prefab";
    public const string CH47 = "assets/prefabs/npc/ch47/ch47.entity.prefab";
    public const string CH47AI = "assets/prefabs/npc/ch47/ch47scientists.entity.prefab";
    public const string Door = "assets/prefabs/building/door.hinged/door.hinged.metal.prefab";
    public const string HangarDoor = "assets/bundled/prefabs/static/door.hinged.hangar.prefab";
    public const string Manipulator = "assets/prefabs/io/electric/switches/doormanipulator.prefab";
    public const string Tower = "assets/content/structures/train_yard/coaling_tower.prefab";
    public const string Minicopter = "assets/content/vehicles/minicopter/minicopter.entity.prefab";
    public const string CargoShipPrefab = "assets/content/vehicles/boats/cargoship/cargoshiptest.prefab";
    public const string Player = "assets/prefabs/player/player.prefab";

    /// <summary>
    /// A static constructor runs once per process, so the patches are not applied again for each
    /// derived test class.
    /// </summary>
    static Server()
    {
        foreach (var part in new[] { "Core.CargoPath", "Core.Deployables", "Core.NPCSpawner" })
            new Harmony(part).PatchAll(Assembly.Load(part));
    }

    /// <summary>
    /// Created as each instance is built, so every test has its own folder; Dispose deletes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("server").FullName;
    private HttpListener listener;
    protected readonly Dictionary<string, int> Requests = new Dictionary<string, int>();

    protected Server()
    {
        // Relative paths, such as HarmonyConfig/ in Config, then resolve inside the test's own
        // folder.
        Directory.SetCurrentDirectory(folder);
        ServerHost.Reset();
        // A fixed seed makes UnityEngine.Random give the same sequence on every run.
        UnityEngine.Random.Source = new System.Random(7);
    }

    public void Dispose()
    {
        listener?.Close();
        // The working directory is moved off the folder first, since a directory in use as the
        // current one may not be deletable.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(folder, true);
    }

    protected static main Main => main.codebase;

    /// <summary>Writes the config file: defaults, then the test's changes.</summary>
    protected static Config Config(Action<Config> edit = null)
    {
        // Defaults are filled in before the edit, so a test only states what differs. The file is
        // written into the current folder, ready before the host starts.
        var config = new Config();
        config.SetupDefaultConfig();
        edit?.Invoke(config);
        Directory.CreateDirectory("HarmonyConfig");
        File.WriteAllText("HarmonyConfig/Core.Deployables.json", JsonConvert.SerializeObject(config));
        return config;
    }

    protected static PrefabData Prefab(string path, float x, float z, string category = "")
    {
        var prefab = new PrefabData { id = StringPool.Get(path), category = category, position = new VectorData(x, 0, z) };
        World.Serialization.world.prefabs.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// The blob is named after its type, e.g. SerializedCargoPathData, and its bytes come from
    /// main.SerilisePlugin.
    /// </summary>
    protected static void Blob<T>(T data) => World.Serialization.world.maps.Add(new MapData { name = typeof(T).Name, data = new main().SerilisePlugin(data) });

    /// <summary>
    /// Entities come in serverEntities order; given a path, only entities of that prefab are kept.
    /// </summary>
    protected static List<T> All<T>(string path = null) where T : BaseNetworkable =>
        BaseNetworkable.serverEntities.OfType<T>().Where(e => path == null || e.PrefabName == path).ToList();

    /// <summary>
    /// Single throws unless exactly one entity matches.
    /// </summary>
    protected static T One<T>(string path) where T : BaseNetworkable => All<T>(path).Single();

    protected static T Spawn<T>(string path, float x, float z) where T : BaseEntity
    {
        // The cast throws if the prefab makes an entity of another type.
        var entity = (T)GameManager.server.CreateEntity(path, new Vector3(x, 0, z));
        entity.Spawn();
        return entity;
    }

    protected static BasePlayer Join(string name, float x, float z, bool admin = false, bool god = false, bool flying = false)
    {
        // Unlike the console join command, no userID is set here.
        var player = (BasePlayer)GameManager.server.CreateEntity(Player, new Vector3(x, 0, z));
        player.displayName = name;
        player.IsAdmin = admin;
        player.god = god;
        player.IsFlying = flying;
        player.Spawn();
        return player;
    }

    /// <summary>
    /// Matches any substring of any logged line, so a short text such as "[chat]" checks for a
    /// whole kind of line.
    /// </summary>
    protected static bool Logged(string text) => UnityEngine.Debug.Lines.Any(l => l.Contains(text));

    /// <summary>
    /// Uppercase hex with the dashes removed, two digits per byte: "a.png" gives "612E706E67".
    /// </summary>
    protected static string Hex(string text) => BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(text)).Replace("-", "");

    /// <summary>Serves files on 127.0.0.1 and points URLPrefix at it; returns the prefix.</summary>
    protected string Serve(Dictionary<string, byte[]> files)
    {
        // Port 0 lets the system pick a free port, which is read and then released for
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The loop serves until GetContext throws, as it does once Dispose closes the listener.
        // The exception is swallowed and the background thread ends.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var name = context.Request.Url.AbsolutePath.TrimStart('/');
                    // Every request is counted by its path without the leading slash, found or
                    // not. The lock is there because this thread writes Requests while the test
                    // may read it.
                    lock (Requests) Requests[name] = Requests.GetValueOrDefault(name) + 1;
                    // Unknown names get a 404 with an empty body.
                    if (files.TryGetValue(name, out var bytes)) context.Response.OutputStream.Write(bytes);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return prefix;
    }

    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>A 1x1 GIF of two frames, black for 50 and white for 100 hundredths of a second.</summary>
    public static readonly byte[] Gif = GifBytes();

    private static byte[] GifBytes()
    {
        byte[] Frame(byte pixels, byte delay) => new byte[] { 0x21, 0xF9, 4, 0, delay, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, pixels, 1, 0 };
        return System.Text.Encoding.ASCII.GetBytes("GIF89a").Concat(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 })
            .Concat(Frame(0x44, 50)).Concat(Frame(0x4C, 100)).Concat(new byte[] { 0x3B }).ToArray();
    }
}
