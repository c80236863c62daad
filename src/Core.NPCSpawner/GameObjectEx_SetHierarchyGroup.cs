/*
 * Runs WorldSpawnHook on each object passed to GameObjectEx.SetHierarchyGroup, through a Harmony
 * prefix, before the original method executes.
 */
using System;
using HarmonyLib;
using UnityEngine;

using Core.Deployables;

namespace Core.NPCSpawner
{
    [HarmonyPatch(typeof(UnityEngine.GameObjectEx), nameof(GameObjectEx.SetHierarchyGroup), new Type[]{typeof(GameObject), typeof(string), typeof(bool), typeof(bool)})]
    internal class GameObjectEx_SetHierarchyGroup
    {
        [HarmonyPrefix]
        private static bool Prefix(GameObject obj, string strRoot, bool groupActive = true, bool persistant = false)
        {
            // Any exception from the hook is discarded, so grouping still proceeds.
            try{
                main.codebase.WorldSpawnHook(obj);
            }catch{}

            // Returning true lets the original method run after the hook.
            return true;
        }
    }
}
