// Stand-in of the game server's console program: it does the server's part and no more.
// Usage, from the server's root (where HarmonyConfig/ is): Start MAP.json
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using ProtoBuf;
using UnityEngine;

/// <summary>
/// Runs a server from a console. Main resets the host, then loads the DLLs in the HarmonyMods
/// folder beside the executable in name order and applies each one's Harmony patches. LoadMap then
/// fills the serialized world with the map file's prefabs, paths and data blobs, reading blob files
/// from the map file's folder, and only after that does ServerHost.Start run. Each non-empty input
/// line is echoed and run as one space-separated command against live entities, players or the
/// clock, until quit or end of input. An exception from a command is printed as bad arguments
/// instead of ending the loop, and the server is shut down on exit.
/// </summary>
public static class Program
{
    /// <summary>The map file: prefabs by path or id, map paths, and map data blobs read from files beside it.</summary>
    public class MapFile
    {
        public class Prefab { public string prefab; public uint id; public string category = ""; public float[] position; public float[] rotation; }
        public class Path { public string name; public List<float[]> nodes = new List<float[]>(); }
        public class Blob { public string name; public string file; }
        public List<Prefab> prefabs = new List<Prefab>();
        public List<Path> paths = new List<Path>();
        public List<Blob> maps = new List<Blob>();
    }

    private static VectorData V(float[] a) => a == null ? new VectorData() : new VectorData(a[0], a[1], a[2]);

    public static void LoadMap(string file)
    {
        var map = JsonConvert.DeserializeObject<MapFile>(File.ReadAllText(file));
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file));
        var world = World.Serialization.world;
        foreach (var p in map.prefabs)
            world.prefabs.Add(new PrefabData { id = p.prefab != null ? StringPool.Get(p.prefab) : p.id, category = p.category, position = V(p.position), rotation = V(p.rotation) });
        foreach (var p in map.paths)
            world.paths.Add(new PathData { name = p.name, nodes = p.nodes.Select(V).ToList() });
        foreach (var b in map.maps)
            world.maps.Add(new MapData { name = b.name, data = File.ReadAllBytes(System.IO.Path.Combine(dir, b.file)) });
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1) { Console.WriteLine("usage: Start MAP.json"); return; }
        ServerHost.Reset();
        var mods = System.IO.Path.Combine(AppContext.BaseDirectory, "HarmonyMods");
        foreach (var dll in Directory.Exists(mods) ? Directory.GetFiles(mods, "*.dll").OrderBy(f => f) : Enumerable.Empty<string>())
        {
            var assembly = Assembly.LoadFrom(dll);
            new Harmony(assembly.GetName().Name).PatchAll(assembly);
            Console.WriteLine("Patched " + System.IO.Path.GetFileName(dll));
        }
        LoadMap(args[0]);
        ServerHost.Start();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line);
            try { Run(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"bad arguments: {line} ({e.Message})"); }
        }
        ServerMgr.Instance.Shutdown();
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 At(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    private static BasePlayer Player(string name) => BaseNetworkable.serverEntities.OfType<BasePlayer>().FirstOrDefault(p => p.displayName == name);

    private static T Entity<T>(string id) where T : BaseNetworkable
    {
        var entity = BaseNetworkable.serverEntities.FirstOrDefault(e => e.net.ID.Value.ToString() == id);
        if (entity is T found) return found;
        Console.WriteLine(entity == null ? $"no entity {id}" : $"{entity} is no {typeof(T).Name}");
        return null;
    }

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "join":
                var player = GameManager.server.CreateEntity("assets/prefabs/player/player.prefab", At(a, 2)) as BasePlayer;
                player.displayName = a[1];
                player.userID = (ulong)(76561198000000000L + BaseNetworkable.serverEntities.Count);
                player.IsAdmin = a.Contains("admin");
                player.god = a.Contains("god");
                player.IsFlying = a.Contains("flying");
                player.sleeping = a.Contains("sleeping");
                player.Spawn();
                Console.WriteLine($"{player.displayName} joined as {player}");
                break;
            case "say":
                var speaker = Player(a[1]);
                if (speaker == null) { Console.WriteLine($"no player {a[1]}"); break; }
                ConVar.Chat.sayAs(ConVar.Chat.ChatChannel.Global, speaker.userID, speaker.displayName, string.Join(" ", a.Skip(2)), speaker);
                break;
            case "spawn":
                var spawned = GameManager.server.CreateEntity(a[1], At(a, 2));
                spawned?.Spawn();
                Console.WriteLine(spawned ? $"spawned {spawned}" : $"no entity prefab {a[1]}");
                break;
            case "kill":
                var victim = Entity<BaseNetworkable>(a[1]);
                if (victim == null) break;
                victim.Kill();
                Console.WriteLine(victim.IsDestroyed ? $"killed {victim}" : $"{victim} was not killed");
                break;
            case "hurt":
                var target = Entity<BaseCombatEntity>(a[1]);
                if (target == null) break;
                var info = new HitInfo();
                info.damageTypes.Set(Enum.Parse<Rust.DamageType>(a[3], true), F(a[2]));
                target.Hurt(info);
                Console.WriteLine(target.IsDestroyed ? $"{target} died" : $"{target} health {target.health}");
                break;
            case "pickup":
                var item = Entity<BaseCombatEntity>(a[1]);
                var picker = Player(a[2]);
                if (picker == null) Console.WriteLine($"no player {a[2]}");
                if (item == null || picker == null) break;
                if (item.CanCompletePickup(picker)) { item.Kill(); Console.WriteLine($"{picker.displayName} picked up {item}"); }
                else Console.WriteLine($"{picker.displayName} can't pick up {item}");
                break;
            case "hack":
                Entity<HackableLockedCrate>(a[1])?.StartHacking();
                break;
            case "land":
                Entity<CH47HelicopterAIController>(a[1])?.SetLandingTarget(At(a, 2));
                break;
            case "move":
                var moved = Entity<BaseNetworkable>(a[1]);
                if (moved != null) moved.transform.position = At(a, 2);
                break;
            case "power":
                var manipulator = Entity<DoorManipulator>(a[1]);
                if (manipulator == null) break;
                manipulator.UpdateFromInput(a[2] == "on" ? 100 : 0, 0);
                manipulator.DoAction();
                break;
            case "wait":
                ServerHost.Wait(F(a[1]));
                Console.WriteLine($"time {UnityEngine.Time.time:F2}");
                break;
            case "ents":
                foreach (var e in BaseNetworkable.serverEntities.ToList())
                    Console.WriteLine($"{e.net.ID.Value} {e.PrefabName} {e.transform.position}{e.Describe()}");
                break;
            case "files":
                foreach (var f in FileStorage.server.Files)
                    Console.WriteLine($"crc {f.Key.crc} entity {f.Key.entity} {f.Value.Length} bytes");
                break;
            default:
                Console.WriteLine("unknown command: " + a[0]);
                break;
        }
    }
}
