/*
 * Respawns a loot container at a fixed position. RespawnLootbox creates the entity and tags it
 * with a LootRespawnManager that points back to this handler. When that entity is destroyed, the
 * manager calls BeginRespawnTimer, which schedules RespawnLootbox again after a random delay.
 * InitializeFirstEntity starts the cycle once and refuses if a tagged entity already exists. When
 * the config option is on and the configured prefab is one of the three tier crates, each respawn
 * may swap to another tier.
 */
using UnityEngine;

namespace Core.Deployables
{
    public class LootSpawnerHandler : MonoBehaviour
    {
        public string gameObjectName = null;

        // Random Delay in Minutes to Respawn this Entity
        public int respawnRateMin = 1;
        public int respawnRateMax = 1;

        private string[] randomCrateList;
        /// <summary>
        /// -1 means no tier randomization; any other value is the configured crate's position in
        /// randomCrateList.
        /// </summary>
        private int randomCrateIndex = -1;

        public Vector3 position;

        public Quaternion rotation;

        public void InitializeFirstEntity()
        {
            if (main.codebase.config.RandomizeIxvezoLootCrateSpawns)
            {
                InitializeRandomCrateList();
            }

            // Scans every live LootRespawnManager so that a second call does not create a
            // duplicate box for this handler.
            LootSpawnerHandler.LootRespawnManager[] lootRespawnManagers = UnityEngine.Object.FindObjectsByType<LootSpawnerHandler.LootRespawnManager>(FindObjectsSortMode.None);
            foreach (LootSpawnerHandler.LootRespawnManager lootRespawnManager in lootRespawnManagers)
            {
                if (lootRespawnManager.handler == this)
                {
                    Debug.LogError($"[Core.Deployables] LootSpawnerHandler for {this.gameObjectName} tried to initialize first entity but managed entity is Already spawned!");
                    return;
                }
            }

            this.RespawnLootbox();
        }

        private void InitializeRandomCrateList()
        {
            string[] tierCrates = new string[] { "assets/bundled/prefabs/radtown/dmloot/dm tier1 lootbox.prefab", "assets/bundled/prefabs/radtown/dmloot/dm tier2 lootbox.prefab", "assets/bundled/prefabs/radtown/dmloot/dm tier3 lootbox.prefab" };
            // A prefab that is not among the three leaves randomCrateIndex at -1, so
            // RespawnLootbox keeps gameObjectName.
            int lootBoxIndex = System.Array.IndexOf(tierCrates, this.gameObjectName);
            if (lootBoxIndex != -1)
            {
                this.randomCrateList = tierCrates;
                this.randomCrateIndex = lootBoxIndex;
            }
        }

        public void BeginRespawnTimer()
        {
            // Each increment is 60 seconds.
            float regenRate = Mathf.Clamp(Random.Range(this.respawnRateMin, this.respawnRateMax) * 60f, 60f, int.MaxValue);

            if (main.codebase.config.LogManagedSpawns) { Debug.LogWarning($"[Core.Deployables] {gameObjectName} destroyed! Respawning in {regenRate}s"); }

            InvokeHandler.Invoke(this, this.RespawnLootbox, regenRate);
        }

        public void RespawnLootbox()
        {
            string prefabName = gameObjectName;

            if (randomCrateIndex > -1)
            {
                // One roll picks a band: below 0.2 takes index 2, 0.2 to 0.5 takes index 1, and
                // 0.5 to 0.8 takes index 0. A roll of 0.8 or above keeps the configured prefab, so
                // the split is about 20/30/30/20 percent.
                float chance = Random.Range(0.0f, 1.0f);
                if (chance < 0.2f)
                {
                    prefabName = randomCrateList[2];
                }
                else if (chance < 0.5f)
                {
                    prefabName = randomCrateList[1];
                }
                else if (chance < 0.8f)
                {
                    prefabName = randomCrateList[0];
                }
            }

            BaseEntity baseEntity = GameManager.server.CreateEntity(prefabName, position, rotation);
            if (baseEntity)
            {
                baseEntity.enableSaving = false;
                PoolableEx.AwakeFromInstantiate(baseEntity.gameObject);
                baseEntity.Spawn();
                // The tag is what ties the box's destruction back to BeginRespawnTimer; without it
                // this position would not refill.
                LootRespawnManager lootRespawnManager = baseEntity.gameObject.AddComponent<LootRespawnManager>();
                lootRespawnManager.handler = this;

                if (main.codebase.config.LogManagedSpawns) { Debug.LogWarning($"[Core.Deployables] Spawned {baseEntity}@{baseEntity.transform.position}"); }
            }
        }

        public class LootRespawnManager : MonoBehaviour
        {
            public LootSpawnerHandler handler;

            private void OnDestroy()
            {
                // Nothing is rescheduled during shutdown. A null handler is only logged, and that
                // position then gets no further respawns.
                if (!Rust.Application.isQuitting && this.handler != null)
                {
                    this.handler.BeginRespawnTimer();
                    return;
                }
                else if (this.handler == null)
                {
                    Debug.LogError($"[Core.Deployables] LootSpawnerHandler is null! This means one of your Loot Containers will no longer Respawn: " + this.ToString());
                }
            }
        }

        private void OnDestroy()
        {
            Debug.LogError($"[Core.Deployables] LootSpawnerHandler has been destroyed! This isn't supposed to happen!");
        }
    }
}
