/*
 * Keeps an animal present at a saved prefab location. Each spawned animal carries its own
 * AnimalSpawner holding the PrefabData and an earliest-respawn time. When that component is
 * destroyed with its entity, OnDestroy builds a fresh entity from the same data and passes it to
 * Spawn. Spawn either places it or retries every 30 seconds, so the cycle passes from one animal
 * to the next.
 */
using UnityEngine;

namespace Core.Deployables
{
    public class AnimalSpawner : MonoBehaviour
    {
        public ProtoBuf.PrefabData PD;

        public float Lifetime;

        public void Spawn(BaseEntity baseEntity)
        {
            if (!baseEntity) { return; }

            // Both conditions must hold: no player within the configured distance and the stored
            // Lifetime already reached. For example, Lifetime 500 at Time.time 480 defers the
            // spawn.
            if (!main.codebase.AnyPlayersNearby(PD.position, main.codebase.config.PlayerDistanceBlockAnimals) && Lifetime <= Time.time)
            {
                baseEntity.enableSaving = false;
                PoolableEx.AwakeFromInstantiate(baseEntity.gameObject);

                baseEntity.Spawn();

                AnimalSpawner animalSpawnerComponent = baseEntity.gameObject.AddComponent<AnimalSpawner>();
                animalSpawnerComponent.PD = PD;
                // The new animal's respawn gate starts now, so its replacement cannot appear
                // sooner than AnimalsMinRespawnDelay after this spawn.
                animalSpawnerComponent.Lifetime = Time.time + main.codebase.config.AnimalsMinRespawnDelay;
            }
            else
            {
                // Retries with the same unspawned entity; the lambda reads this component's PD and
                // Lifetime again on each attempt.
                baseEntity.Invoke(() => { Spawn(baseEntity); }, 30f);
            }
        }

        private void OnDestroy()
        {
            // The AnimalSpawner will delete itself when the server shutsdown.
            if (Rust.Application.isQuitting) { return; }

            BaseEntity baseEntity = GameManager.server.CreateEntity(StringPool.Get(PD.id), PD.position, PD.rotation);

            if (!baseEntity) { return; }
            
            Spawn(baseEntity);

            if (main.codebase.config.LogManagedSpawns) { Debug.LogWarning($"[Core.Deployables] Spawned {baseEntity}@{baseEntity.transform.position}"); }
        }
    }
}
