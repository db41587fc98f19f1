// The example's view of the storm's hazards: once a second it prints what changed (rifts opening and closing with
// their scan text, enemies coming through, the rust field's growth step, spatial tears, gear piles and the gears
// they drop), as a player scanning the level would see it.
using System;
using System.Collections.Generic;
using System.Linq;
using TemporalStormWeather.Hazards;
using TemporalStormWeather.Items;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// All state is static, so it lasts across calls: each count holds what the last check saw, and
    /// only a change from it is printed.
    /// </summary>
    public static class HazardLog
    {
        static readonly Dictionary<TemporalRift, string> rifts = new();
        static readonly HashSet<TemporalRift> closing = new();
        /// <summary>
        /// rustStep starts at -1, so the first check that finds any rust prints the field's size
        /// and the pile count, and only later changes print a growth step.
        /// </summary>
        static int enemies, gears, rustStep = -1, tears;
        static float nextCheck;

        public static void Frame(Round round)
        {
            // nextCheck starts at 0, so the first call goes through, and after that checks come
            // one second of game time apart.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            int tearCount = Object.FindObjectsByType<SpatialTear>(FindObjectsSortMode.None).Length;
            // The assignment inside the condition updates tears on any change but prints only a
            // nonzero count, so tears going from 3 to 0 pass without a line.
            if (tearCount != tears && (tears = tearCount) > 0) Console.WriteLine($"-- {tears} Spatial Tears lie hidden outside");

            var rust = Object.FindObjectsByType<RustHazard>(FindObjectsSortMode.None);
            // The step is the number of enabled renderers under the first rust hazard found, or 0
            // when there is no rust, a case the check below does not print.
            int step = rust.Length == 0 ? 0 : rust[0].GetComponentsInChildren<Renderer>().Count(r => r.enabled);
            if (rust.Length > 0 && step != rustStep)
            {
                var piles = Object.FindObjectsByType<GearPileHazard>(FindObjectsSortMode.None);
                Console.WriteLine(rustStep < 0
                    ? $"-- The rust field: {rust.Length} growths outside; {piles.Length} gear piles inside"
                    : $"-- The rust field grows: {step} of 4 growth steps showing");
                rustStep = step;
            }

            var spawned = round.RoundManager.SpawnedEnemies;
            if (spawned.Count > enemies)
                Console.WriteLine($"-- Through the rifts come: {string.Join(", ", spawned.Skip(enemies).Select(e => e.enemyType.enemyName))}");
            enemies = spawned.Count;

            foreach (var rift in Object.FindObjectsByType<TemporalRift>(FindObjectsSortMode.None))
            {
                var scan = rift.GetComponentInChildren<ScanNodeProperties>().subText;
                if (!rifts.ContainsKey(rift)) Console.WriteLine($"-- A Temporal Rift opens {rift.spawnLocation.ToString().ToLowerInvariant()} ({scan})");
                rifts[rift] = scan;
                if (rift.IsClosing && closing.Add(rift)) Console.WriteLine($"-- A Temporal Rift closes ({scan})");
            }
            // Destroyed rifts stay in the dictionary as keys and compare equal to null under
            // Unity's overloaded ==; one already reported as closing is dropped quietly, and any
            // other is reported as despawned.
            foreach (var gone in rifts.Keys.Where(r => r == null).ToList())
            {
                if (!closing.Remove(gone)) Console.WriteLine($"-- A Temporal Rift is despawned ({rifts[gone]})");
                rifts.Remove(gone);
            }

            var dropped = Object.FindObjectsByType<TemporalGearItem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (dropped.Length > gears)
            {
                var names = dropped.Skip(gears).GroupBy(g => g.itemProperties.itemName).Select(g => $"{g.Count()} {g.Key}");
                Console.WriteLine($"-- The gear piles drop {string.Join(" and ", names)} ({dropped.Length} in all)");
            }
            gears = dropped.Length;
        }
    }
}
