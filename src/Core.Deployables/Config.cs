/*
 * Holds the add-on's settings as public fields: names of managed prefabs, spawners and locked
 * crates, pickup and loot-container entries, positions, numeric tunings and on/off switches. The
 * class has no constructor, so a Config made with new has every list null, every number zero and
 * every switch false until SetupDefaultConfig runs or another source fills the fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Core.Deployables
{
    /// <summary>
    /// Settings read from HarmonyConfig/Core.Deployables.json; ReloadConfig writes the defaults when the
    /// file is missing or unreadable.
    /// </summary>
    public class Config
    {
        public List<string> ManagedPrefabs;
        public List<string> ManagedSpawners;
        public List<ManagedConsumableEntity> ManagedPickupEntities;
        public List<ManagedLootContainer> ManagedLootContainers;
        public List<string> CH47LandingZoneLocations;
        public List<string> LockedCrates;
        public List<Vector3> RemovePrefabsLocations;
        public float LockedCratesHealth;
        public float KeyCardsRespawnSeconds;
        public float AnimalsMinRespawnDelay;
        public float PlayerDistanceBlockAnimals;
        public float HangerDoorScanRange;
        public bool RandomizeIxvezoLootCrateSpawns;
        public bool EnableCH47MapMarker;
        public bool EnableReinforcementAlarm;
        public bool EnableCH47Reinforcements;
        public bool DisableDamageLikeRE;
        public bool HideDoorManipulators;
        public bool LogManagedSpawns;
        public string URLPrefix;

        /// <summary>
        /// Overwrites all twenty fields, not only the unset ones. Each list is replaced by a new
        /// empty list, so entries already loaded are dropped rather than merged. Of the seven
        /// switches, only EnableCH47MapMarker defaults to true.
        /// </summary>
        public void SetupDefaultConfig()
        {
            ManagedPrefabs = new List<string>();
            ManagedSpawners = new List<string>();
            ManagedPickupEntities = new List<ManagedConsumableEntity>();
            ManagedLootContainers = new List<ManagedLootContainer>();
            CH47LandingZoneLocations = new List<string>();
            LockedCrates = new List<string>();
            RemovePrefabsLocations = new List<Vector3>();
            LockedCratesHealth = 1000f;
            KeyCardsRespawnSeconds = 300f;
            AnimalsMinRespawnDelay = 300f;
            PlayerDistanceBlockAnimals = 50f;
            HangerDoorScanRange = 10f;
            RandomizeIxvezoLootCrateSpawns = false;
            EnableCH47MapMarker = true;
            EnableReinforcementAlarm = false;
            EnableCH47Reinforcements = false;
            DisableDamageLikeRE = false;
            HideDoorManipulators = false;
            LogManagedSpawns = false;
            URLPrefix = "";
        }
    }
}
