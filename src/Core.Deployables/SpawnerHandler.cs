/*
 * Keeps a single entity present at a SpawnGroup's spawn point. CreateEntity spawns the group's
 * prefab at the first BaseSpawnPoint found among the children and tags it with a SpawnManager.
 * When that entity is destroyed outside shutdown, the manager clears entitySpawned and calls
 * SetSpawn, which schedules CreateEntity after the configured delay. InitializeFirstEntity starts
 * the cycle once, and entitySpawned keeps SetSpawn from queuing while an entity is present.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Core.Deployables
{
    public class SpawnerHandler : MonoBehaviour
    {
        private SpawnGroup spawnGroup;

        private BaseSpawnPoint baseSpawnPoint;

        internal bool entitySpawned = false;

        /// <summary>
        /// Both lookups run before any other method, so a SpawnGroup must be on this object and a
        /// BaseSpawnPoint on it or a child. The group is cleared before this handler spawns
        /// anything.
        /// </summary>
        private void Awake()
        {
            spawnGroup = this.GetComponent<SpawnGroup>();
            baseSpawnPoint = this.GetComponentInChildren<BaseSpawnPoint>();

            spawnGroup.Clear();
        }

        /// <summary>
        /// Returns one resource ID per group entry, in list order, with duplicates kept.
        /// </summary>
        public List<uint> ManagedPrefabIDs()
        {
            List<uint> PrefabIdList = new List<uint>();
            foreach (SpawnGroup.SpawnEntry spawnEntry in spawnGroup.prefabs)
            {
                PrefabIdList.Add(spawnEntry.prefab.resourceID);
            }
            return PrefabIdList;
        }

        /// <summary>
        /// Measures straight-line distance to whatever location the spawn point reports at call
        /// time.
        /// </summary>
        public float DistanceFromSpawn(Vector3 entityPosition)
        {
            baseSpawnPoint.GetLocation(out var position, out _);
            return Vector3.Distance(entityPosition, position);
        }

        public void InitializeFirstEntity()
        {
            // Any live SpawnManager that already points at this handler means an entity exists, so
            // the method stops instead of creating a second one.
            SpawnerHandler.SpawnManager[] allSpawnManagers = UnityEngine.Object.FindObjectsByType<SpawnerHandler.SpawnManager>(FindObjectsSortMode.None);
            foreach (SpawnerHandler.SpawnManager SpawnManagerFound in allSpawnManagers)
            {
                if (SpawnManagerFound.spawnhandler == this)
                {
                    Debug.LogError($"[Core.Deployables] Spawnhandler for {main.codebase.GetPrefabName(this.spawnGroup)} tried to initialize first entity but managed entity is Already spawned!");
                    return;
                }
            }

            this.CreateEntity();
        }

        internal void SetSpawn()
        {
            // The delay is KeyCardsRespawnSeconds. While entitySpawned is true, the call does
            // nothing.
            if (!this.entitySpawned) InvokeHandler.Invoke(this, this.CreateEntity, main.codebase.config.KeyCardsRespawnSeconds);
        }

        private void CreateEntity()
        {
            baseSpawnPoint.GetLocation(out Vector3 position, out Quaternion rotation);
            BaseEntity baseEntity = GameManager.server.CreateEntity(main.codebase.GetPrefabName(this.spawnGroup), position, rotation);
            if (baseEntity)
            {
                baseEntity.enableSaving = false;
                PoolableEx.AwakeFromInstantiate(baseEntity.gameObject);
                baseEntity.Spawn();
                baseEntity.gameObject.AddComponent<SpawnManager>().spawnhandler = this;
                // Set only after a successful spawn; if creation fails entitySpawned stays false and
                // nothing more is queued.
                this.entitySpawned = true;

                if (main.codebase.config.LogManagedSpawns) { Debug.LogWarning($"[Core.Deployables] Spawned {baseEntity}@{baseEntity.transform.position}"); }
            }
        }

        private class SpawnManager : MonoBehaviour
        {
            public SpawnerHandler spawnhandler;

            private void OnDestroy()
            {
                if (!Rust.Application.isQuitting)
                {
                    // Clearing entitySpawned first lets SetSpawn queue the replacement.
                    this.spawnhandler.entitySpawned = false;
                    this.spawnhandler.SetSpawn();
                }
            }
        }
    }
}
