/*
 * Plain data types for the deployables' data files and their runtime pairings. The Serialized
 * classes wrap lists of entries, and LootableContainerData and VendingContainerData describe item
 * lists per file name. CustomLootContainer and CustomVendingMachines tie a live container to its
 * data entry, together with the prefab name and placement captured when the wrapper is built.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Core.Deployables
{
    public class ManagedConsumableEntity
    {
        // Internal GameObject Name - ex: assets/bundled/prefabs/radtown/dmloot/dm tier1 lootbox.prefab
        public string gameobjectName = string.Empty;
        // Random Delay in Minutes to Respawn this Entity
        public int respawnTimeMin = 1;
        public int respawnTimeMax = 1;

        /// <summary>
        /// The values are stored as given, with no check that timeMin is at most timeMax.
        /// </summary>
        public ManagedConsumableEntity(string name, int timeMin, int timeMax)
        {
            this.gameobjectName = name;
            this.respawnTimeMin = timeMin;
            this.respawnTimeMax = timeMax;
        }
    }

    public class CustomLootContainer
    {
        public string prefabName;
        public Vector3 position;
        public Quaternion rotation;
        public LootContainer lootContainer;
        public LootableContainerData lootableContainerData;

        /// <summary>
        /// Reads the prefab name, position and rotation once, here. Vector3 and Quaternion are
        /// structs, so later movement of the container does not change these fields. lootContainer
        /// must not be null.
        /// </summary>
        public CustomLootContainer(LootContainer lootContainer, LootableContainerData lootableContainerData)
        {
            this.lootContainer = lootContainer;
            this.prefabName = lootContainer.PrefabName;
            this.position = lootContainer.transform.position;
            this.rotation = lootContainer.transform.rotation;
            this.lootableContainerData = lootableContainerData;
        }
    }

    public class CustomVendingMachines
    {
        public string prefabName;
        public Vector3 position;
        public Quaternion rotation;
        public NPCVendingMachine npcVendingMachine;
        public VendingContainerData vendingContainerData;

        /// <summary>
        /// Takes the same one-time snapshot as CustomLootContainer, but from the vending machine.
        /// </summary>
        public CustomVendingMachines(NPCVendingMachine npcVendingMachine, VendingContainerData vendingContainerData)
        {
            this.npcVendingMachine = npcVendingMachine;
            this.prefabName = npcVendingMachine.PrefabName;
            this.position = npcVendingMachine.transform.position;
            this.rotation = npcVendingMachine.transform.rotation;
            this.vendingContainerData = vendingContainerData;
        }
    }

    /// <summary>
    /// The map's cargo path: the positions that cargo ships patrol.
    /// </summary>
    public class SerializedCargoPathData
    {
        public List<ProtoBuf.VectorData> nodes = new List<ProtoBuf.VectorData>();
    }

    public class SerializedVehicleData
    {
        public List<ProtoBuf.PrefabData> vehicles = new List<ProtoBuf.PrefabData>();
    }

    /// <summary>
    /// Pairs a live entity with the PrefabData it was spawned from.
    /// </summary>
    public class TakenV
    {
        public BaseEntity baseent;
        public ProtoBuf.PrefabData spawndata;
    }

    public class SerializedLootableContainerData
    {
        public List<LootableContainerData> entities = new List<LootableContainerData>();
    }

    public class LootableContainerData
    {
        /// <summary>
        /// filename defaults to an empty string rather than null.
        /// </summary>
        public string filename = string.Empty;
        public List<LootableItemData> items = new List<LootableItemData>();
        /// <summary>
        /// Each setting is a min/max pair, and both ends default to 1 until the data file supplies
        /// values.
        /// </summary>
        public int respawnRateMin = 1;
        public int respawnRateMax = 1;
        public int refreshRateMin = 1;
        public int refreshRateMax = 1;
        public int spawnAmountMin = 1;
        public int spawnAmountMax = 1;
    }

    public class LootableItemData
    {
        public string shortname;
        public int minimum;
        public int maximum;
        public bool blueprint;
    }

    public class SerializedVendingContainerData
    {
        public List<VendingContainerData> entities = new List<VendingContainerData>();
    }

    public class VendingContainerData
    {
        public string filename = string.Empty;
        public List<VendingItemData> items = new List<VendingItemData>();
    }

    public class VendingItemData
    {
        /// <summary>
        /// Each entry pairs an offered item with the currency item asked for it, each described by
        /// shortname, amount and blueprint flag.
        /// </summary>
        public string sellItemShortname;
        public int sellItemAmount;
        public bool sellItemBlueprint;
        public string currencyItemShortname;
        public int currencyItemAmount;
        public bool currencyItemBlueprint;
        public int weight;
    }
}
