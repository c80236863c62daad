/*
 * Passes each object grouped through SetHierarchyGroup to a spawn hook before the original method
 * runs, and holds loot container respawn settings.
 */
using UnityEngine;
using HarmonyLib;

namespace Core.Deployables
{
    [HarmonyPatch(typeof(GameObjectEx), nameof(GameObjectEx.SetHierarchyGroup), typeof(GameObject), typeof(string), typeof(bool), typeof(bool))]
    internal class GameObjectEx_SetHierarchyGroup
    {
        [HarmonyPrefix]
        static bool Prefix(GameObject obj, string strRoot, bool groupActive = true, bool persistant = false)
        {
            // Any exception from the hook is discarded, so a hook failure never stops the object
            // from being grouped.
            try
            {
                main.codebase.WorldSpawnHook(obj);
            }
            catch { }

            // Returning true lets Harmony run the original method.
            return true;
        }
    }

    public class ManagedLootContainer
    {
        public string gameobjectName = "";
        public int respawnTimeMin = 1;
        public int respawnTimeMax = 1;
        public ManagedLootContainer(string name, int timeMin, int timeMax) { this.gameobjectName = name; this.respawnTimeMin = timeMin; this.respawnTimeMax = timeMax; }
    }

}
