// Stand-in for the mod's content as its bundle registers it with DawnLib when it loads: the Temporal Gear and
// Madness Gear items and the three locust enemies, under the keys in Utils/Keys.cs. Their prefabs are plain (the
// item or enemy component from src with its NetworkObject, blank art).
using Dawn;
using TemporalStormWeather.Enemies;
using TemporalStormWeather.Items;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Bundles
{
    public static class Content
    {
        public static void Register()
        {
            LethalContent.Items.Register(new DawnItemInfo(Keys.TemporalGearItem, Gear("Temporal Gear", "TemporalGear")));
            LethalContent.Items.Register(new DawnItemInfo(Keys.MadnessGearItem, Gear("Madness Gear", "MadnessGear")));
            LethalContent.Enemies.Register(new DawnEnemyInfo(Keys.LocustEnemyInfo, Enemy<LocustEnemyAI>("Locust", 1f, 12), inside: new DawnEnemyLocationInfo(), outside: new DawnEnemyLocationInfo()));
            LethalContent.Enemies.Register(new DawnEnemyInfo(Keys.CorruptLocustEnemyInfo, Enemy<CorruptLocustEnemyAI>("Corrupt Locust", 1f, 6), inside: new DawnEnemyLocationInfo(), outside: new DawnEnemyLocationInfo()));
            LethalContent.Enemies.Register(new DawnEnemyInfo(Keys.SawbladeLocustEnemyInfo, Enemy<SawbladeLocustEnemyAI>("Sawblade Locust", 2f, 4), inside: new DawnEnemyLocationInfo(), outside: new DawnEnemyLocationInfo()));
        }

        static Item Gear(string itemName, string prefabName)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = prefabName;
            item.itemName = itemName;
            item.weight = 1.05f;
            item.isConductiveMetal = true;
            var prefab = GameObject.CreateAsset(prefabName);
            prefab.AddComponent<NetworkObject>();
            var gear = prefab.AddComponent<TemporalGearItem>();
            gear.itemProperties = item;
            var audio = Weather.Source(prefab, prefabName + "Audio", null);
            gear.Set("gearSpinTransform", Weather.Child(prefab, "GearSpin").transform)
                .Set("gearAudioSource", audio)
                .Set("gearWindUpClip", Weather.Clip(prefabName + "WindUp", 2f))
                .Set("gearDistortionFilter", audio.gameObject.AddComponent<AudioDistortionFilter>())
                .Set("gearHighPassFilter", audio.gameObject.AddComponent<AudioHighPassFilter>());
            Weather.Child(prefab, "ScanNode").AddComponent<ScanNodeProperties>().headerText = itemName;
            item.spawnPrefab = prefab;
            return item;
        }

        static EnemyType Enemy<T>(string enemyName, float power, int maxCount) where T : EnemyAI
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = enemyName.Replace(" ", "");
            type.enemyName = enemyName;
            type.PowerLevel = power;
            type.MaxCount = maxCount;
            type.canBeStunned = true;
            var prefab = GameObject.CreateAsset(type.name);
            prefab.layer = LayerMask.NameToLayer("Enemies");
            prefab.AddComponent<NetworkObject>();
            var enemy = prefab.AddComponent<T>();
            enemy.enemyType = type;
            enemy.agent = prefab.AddComponent<NavMeshAgent>();
            type.enemyPrefab = prefab;
            return type;
        }
    }
}
