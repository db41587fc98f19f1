// The game's part for the moon's spawnable enemies: a few of the game's own enemy types on the moon's inside,
// outside and daytime lists, each registered with DawnLib under its vanilla key (as DawnLib does for the game's
// content), and the moon itself registered as a Dawn moon.
using System.Collections.Generic;
using Dawn;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    public static class Moon
    {
        public static void Stock(SelectableLevel moon)
        {
            Add(moon.Enemies, "hoarding_bug", "Hoarding bug", 1f, inside: true);
            Add(moon.Enemies, "flowerman", "Flowerman", 3f, inside: true);
            Add(moon.Enemies, "girl", "Girl", 2f, inside: true);
            Add(moon.OutsideEnemies, "mouthdog", "MouthDog", 2f, inside: false);
            Add(moon.DaytimeEnemies, "manticoil", "Manticoil", 1f, inside: false, daytime: true);
            LethalContent.Moons.Register(new DawnMoonInfo(NamespacedKey<DawnMoonInfo>.From(NamespacedKey.VanillaNamespace, moon.sceneName), moon));
        }

        static void Add(List<SpawnableEnemyWithRarity> list, string key, string enemyName, float power, bool inside, bool daytime = false)
        {
            var typedKey = NamespacedKey<DawnEnemyInfo>.From(NamespacedKey.VanillaNamespace, key);
            if (!LethalContent.Enemies.TryGetValue(typedKey, out var info))
            {
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.name = type.enemyName = enemyName;
                type.PowerLevel = power;
                type.MaxCount = 3;
                var prefab = GameObject.CreateAsset(enemyName);
                prefab.AddComponent<NetworkObject>();
                prefab.AddComponent<EnemyAI>().enemyType = type;
                type.enemyPrefab = prefab;
                var location = new DawnEnemyLocationInfo(50);
                info = new DawnEnemyInfo(typedKey, type, inside: inside ? location : null,
                    outside: inside || daytime ? null : location, daytime: daytime ? location : null);
                LethalContent.Enemies.Register(info);
            }
            list.Add(new SpawnableEnemyWithRarity { enemyType = info.EnemyType });
        }
    }
}
