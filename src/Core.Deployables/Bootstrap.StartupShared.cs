using HarmonyLib;
using System.Reflection;
using UnityEngine;
namespace Core.Deployables
{
    /// <summary>
    /// Harmony prefix on Bootstrap.StartupShared. Creates the plugin instance and logs the version.
    /// </summary>
    [HarmonyPatch(typeof(Bootstrap), "StartupShared")]
    class Bootstrap_StartupShared
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Every other patch reads main.codebase, so it must exist before startup continues.
            // Until then those patches throw, the catch swallows it, and the original runs.
            main.codebase = new main();
            Debug.LogWarning("[Harmony] Loaded: Core.Deployables " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " by bralavia & maintained by WeldaVia");
            // Returning true lets the game's own startup run after this.
            return true;
        }
    }

    /// <summary>
    /// Harmony prefix on CH47Helicopter.CreateMapMarker. Runs the original when
    /// EnableCH47MapMarker is set; otherwise CreateMapMarkerHook decides.
    /// </summary>
    [HarmonyPatch(typeof(CH47Helicopter), "CreateMapMarker")]
    class CH47Helicopter_CreateMapMarker
    {
        [HarmonyPrefix]
        static bool Prefix(CH47Helicopter __instance)
        {
            // Any exception here falls through to return true, so a failing hook never suppresses
            // the marker.
            try
            {
                if (main.codebase.config.EnableCH47MapMarker) return true;
                // A false return from the hook skips the game's marker creation.
                return main.codebase.CreateMapMarkerHook(__instance);
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Harmony prefix on HackableLockedCrate.StartHacking. Forwards to StartHackingHook
    /// when EnableReinforcementAlarm is set.
    /// </summary>
    [HarmonyPatch(typeof(HackableLockedCrate), "StartHacking")]
    class HackableLockedCrate_StartHacking
    {
        /// <summary>
        /// A void prefix cannot cancel the original, so hacking always starts whatever the hook
        /// does.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(HackableLockedCrate __instance)
        {
            try
            {
                if (!main.codebase.config.EnableReinforcementAlarm) return;
                main.codebase.StartHackingHook(__instance);
            }
            catch { }
        }
    }

    /// <summary>
    /// Harmony postfix on CH47HelicopterAIController.SetLandingTarget. Forwards to
    /// SetLandingTargetHook when EnableCH47Reinforcements is set.
    /// </summary>
    [HarmonyPatch(typeof(CH47HelicopterAIController), "SetLandingTarget")]
    class CH47HelicopterAIController_SetLandingTarget
    {
        /// <summary>
        /// As a postfix this runs after the landing target has been set, so the hook sees the
        /// target already applied.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(CH47HelicopterAIController __instance, Vector3 target)
        {
            try
            {
                if (!main.codebase.config.EnableCH47Reinforcements) return;
                main.codebase.SetLandingTargetHook(__instance, target);
            }
            catch { }
        }
    }

    /// <summary>
    /// Harmony prefix on World.SpawnPrefabData. SpawnHook decides whether the original runs.
    /// </summary>
    [HarmonyPatch(typeof(World), "SpawnPrefabData", new System.Type[] { typeof(ProtoBuf.PrefabData) })]
    class World_SpawnPrefabData
    {
        [HarmonyPrefix]
        static bool Prefix(ProtoBuf.PrefabData prefab)
        {
            // If SpawnHook throws, the prefab spawns normally. Only an explicit false blocks it.
            try
            {
                return main.codebase.SpawnHook(prefab);
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Harmony postfix on BaseNetworkable.Spawn. Passes every spawned entity to EntitySpawned.
    /// </summary>
    [HarmonyPatch(typeof(BaseNetworkable), "Spawn")]
    class BaseNetworkable_Spawn
    {
        /// <summary>
        /// This runs for every networked entity spawn, so the hook's cost adds to every spawn.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(BaseNetworkable __instance)
        {
            try
            {
                main.codebase.EntitySpawned(__instance);
            }
            catch { }
        }
    }

    /// <summary>
    /// Harmony prefix on World.TrackSpawnedPrefab. Passes the spawned prefab instance to
    /// WorldSpawnHook and always lets the original run.
    /// </summary>
    [HarmonyPatch(typeof(World), "TrackSpawnedPrefab", new System.Type[] { typeof(string), typeof(GameObject) })]
    class World_TrackSpawnedPrefab
    {
        [HarmonyPrefix]
        static bool Prefix(string category, GameObject instance)
        {
            try
            {
                main.codebase.WorldSpawnHook(instance);
            }
            catch { }
            // The return value is fixed, so WorldSpawnHook can observe the instance but never stop
            // tracking.
            return true;
        }
    }

    /// <summary>
    /// Harmony postfix on ServerMgr.OpenConnection. Calls InitializeHook once the server opens.
    /// </summary>
    [HarmonyPatch(typeof(ServerMgr), "OpenConnection")]
    class ServerMgr_OpenConnection
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                main.codebase.InitializeHook();
            }
            catch { }
        }
    }

    /// <summary>
    /// Harmony prefix on BaseCombatEntity.CanCompletePickup. ProtectedHook decides whether
    /// pickup may complete; admins in god mode who are flying always bypass it.
    /// </summary>
    [HarmonyPatch(typeof(BaseCombatEntity), "CanCompletePickup", new System.Type[] { typeof(BasePlayer) })]
    class BaseCombatEntity_CanCompletePickup
    {
        // Both pickup and Hurt share ProtectedHook. A null HitInfo here tells it this is a pickup
        // check, not damage.
        [HarmonyPrefix]
        static bool Prefix(BasePlayer player, BaseCombatEntity __instance)
        {
            try
            {
                // All three conditions must hold. An admin who is not flying, or not in god mode,
                // is still checked.
                if (player.IsAdmin && player.IsGod() && player.IsFlying) return true;
                // If player is null, the exception is caught and pickup is allowed.
                return main.codebase.ProtectedHook(__instance, null);
            }
            catch { }
            return true;
        }
    }
    
    /// <summary>
    /// Harmony prefix on BaseNetworkable.Kill. KillHook decides whether the entity may be destroyed.
    /// </summary>
    [HarmonyPatch(typeof(BaseNetworkable), "Kill", new System.Type[] { typeof(BaseNetworkable.DestroyMode), typeof(bool) })]
    class BaseNetworkable_Kill
    {
        // This matches only the Kill overload taking a DestroyMode and a bool. The hook's false
        // leaves the entity alive.
        [HarmonyPrefix]
        static bool Prefix(BaseNetworkable __instance)
        {
            try
            {
                return main.codebase.KillHook(__instance);
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Harmony prefix on BaseCombatEntity.Hurt. ProtectedHook decides whether the damage applies.
    /// </summary>
    [HarmonyPatch(typeof(BaseCombatEntity), "Hurt", new System.Type[] { typeof(HitInfo) })]
    class BaseCombatEntity_Hurt
    {
        [HarmonyPrefix]
        static bool Prefix(HitInfo info, BaseCombatEntity __instance)
        {
            // Exceptions fail open: the damage is applied as if unpatched.
            try
            {
                return main.codebase.ProtectedHook(__instance, info);
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Harmony prefix on DoorManipulator.DoAction. When a coaling tower entity lies within
    /// 30 units, mirrors the manipulator's power state onto its Reserved8 flag and skips
    /// the original action.
    /// </summary>
    [HarmonyPatch(typeof(DoorManipulator), "DoAction")]
    class DoorManipulator_DoAction
    {
        [HarmonyPrefix]
        static bool Prefix(DoorManipulator __instance)
        {
            // This has no try/catch, so an exception here propagates into the game's DoAction
            // call. Only the first tower within range is updated.
            foreach (BaseEntity e in main.codebase.CoalingTower)
            {
                // The range is inclusive. A manipulator exactly 30 units away still counts as
                // linked.
                if (Vector3.Distance(e.transform.position, __instance.transform.position) <= 30f)
                {
                    // The flag tracks IsPowered in both directions, so losing power clears
                    // Reserved8.
                    e.SetFlag(global::BaseEntity.Flags.Reserved8, __instance.IsPowered(), false, true);
                    // Skipping the original means a linked manipulator never drives its own door.
                    return false;
                }
            }
            // With no tower in range, the manipulator behaves as unpatched.
            return true;
        }
    }

    /// <summary>
    /// Harmony prefix on ServerMgr.Shutdown. Calls ShutdownHook before the server exits.
    /// </summary>
    [HarmonyPatch(typeof(ServerMgr), "Shutdown")]
    class ServerMgr_Shutdown
    {
        /// <summary>
        /// As a prefix, this runs while server state is still intact, before the shutdown itself.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                main.codebase.ShutdownHook();
            }
            catch { }
        }
    }

    /// <summary>
    /// Harmony prefix on Chat.sayAs. sayAsHook decides whether the message is sent.
    /// </summary>
    [HarmonyPatch(typeof(ConVar.Chat), "sayAs")]
    class Chat_sayAs
    {
        [HarmonyPrefix]
        static bool Prefix(ConVar.Chat.ChatChannel targetChannel, ulong userId, string username, string message, BasePlayer player = null)
        {
            try
            {
                // A false return drops the message. Any exception lets it through.
                return main.codebase.sayAsHook(player, message, targetChannel);
            }
            catch { }
            return true;
        }
    }
}
