/*
 * Harmony patches CargoShip's Spawn method so each spawned ship is passed to
 * Deployables.main.codebase's OnCargoShipSpawned handler.
 */
using System;
using HarmonyLib;
using Network;
using ProtoBuf;
using UnityEngine;



namespace Core.CargoPath
{
    [HarmonyPatch(typeof(CargoShip), "Spawn")]
    class CargoShip_Spawn
    {
        
        /// <summary>
        /// Postfix runs once the original Spawn returns.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CargoShip __instance)
        {
            // Null-conditional call skips notification while codebase is null.
            Deployables.main.codebase?.OnCargoShipSpawned(__instance);
        }
    }


}
