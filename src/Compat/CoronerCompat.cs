/*
 * Maps this mod's enemies and hazards to custom Coroner causes of death. Register has to run first
 * so that each of the five language keys is known to Coroner. After that, each Set...DeathIfKilled
 * wrapper sends its key to one shared helper, which records the cause only for a player who is
 * already dead. Callers such as the sawblade locust's damage handler call a wrapper right after
 * dealing damage, so the player's dead state is already settled.
 */
using GameNetcodeStuff;
using Coroner;

namespace TemporalStormWeather.Compat
{
    using API = Coroner.API;

    internal static class CoronerCompat
    {
        /// <summary>
        /// Each key is used both by Register and by its setter, so renaming one here keeps the two
        /// sides matched.
        /// </summary>
        private const string LocustLanguageKey = "DeathEnemyLocust";
        private const string CorruptLocustLanguageKey = "DeathEnemyCorruptLocust";
        private const string SawbladeLocustLanguageKey = "DeathEnemySawbladeLocust";
        private const string RustHazardLanguageKey = "DeathHazardRustHazard";
        private const string TemporalGearLanguageKey = "DeathPlayerTemporalGear";

        internal static void SetLocustDeathIfKilled(PlayerControllerB player)
        {
            SetCauseOfDeathIfKilled(player, LocustLanguageKey);
        }

        internal static void SetCorruptLocustDeathIfKilled(PlayerControllerB player)
        {
            SetCauseOfDeathIfKilled(player, CorruptLocustLanguageKey);
        }

        internal static void SetSawbladeLocustDeathIfKilled(PlayerControllerB player)
        {
            SetCauseOfDeathIfKilled(player, SawbladeLocustLanguageKey);
        }

        internal static void SetRustHazardDeathIfKilled(PlayerControllerB player)
        {
            SetCauseOfDeathIfKilled(player, RustHazardLanguageKey);
        }

        internal static void SetTemporalGearDeathIfKilled(PlayerControllerB player)
        {
            SetCauseOfDeathIfKilled(player, TemporalGearLanguageKey);
        }

        internal static void Register()
        {
            API.Register(LocustLanguageKey);
            API.Register(CorruptLocustLanguageKey);
            API.Register(SawbladeLocustLanguageKey);
            API.Register(RustHazardLanguageKey);
            API.Register(TemporalGearLanguageKey);
        }

        /// <summary>
        /// Returns quietly if the player survived the hit, or if Fetch yields no cause for the key
        /// (for instance a key that was never registered). This lets callers invoke it after every
        /// damage event whatever the outcome.
        /// </summary>
        private static void SetCauseOfDeathIfKilled(PlayerControllerB player, string languageKey)
        {
            if (!player.isPlayerDead)
            {
                return;
            }

            AdvancedCauseOfDeath? causeOfDeath = AdvancedCauseOfDeath.Fetch(languageKey);
            if (!causeOfDeath.HasValue)
            {
                return;
            }

            API.SetCauseOfDeath(player, causeOfDeath.Value);
        }
    }
}
