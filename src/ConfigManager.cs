/*
 * Declares every user setting for the storm weather as a config entry and chooses between two
 * fixed lightning colour sets. BindConfigs creates each entry through one shared injector, grouped
 * by section strings, and stores it in a static property that only this class can assign. Each
 * property starts as null and gets its value only when BindConfigs runs. LightningColors reads the
 * bound palette entry on every access and returns one of the two colour sets. Reading any entry,
 * or LightningColors, before BindConfigs has run gives a null property.
 */
using HatLib.Tools;
using BepInEx.Configuration;
using UnityEngine;

namespace TemporalStormWeather
{
    /// <summary>
    /// Immutable bundle of six colours, two for rust lightning and four for roar lightning,
    /// matching the palette entry's description. It is a readonly struct with get-only properties,
    /// so a value cannot change after its constructor runs.
    /// </summary>
    readonly struct LightningPaletteColors
    {
        /// <summary>
        /// Copies each argument into the property of the same name without checking it, so any
        /// Color is kept as given, including one whose components fall outside 0 to 1.
        /// </summary>
        public LightningPaletteColors(
            Color rustBaseColor,
            Color rustEmissionColor,
            Color roarCoreColor,
            Color roarBoltColor,
            Color roarGlowColor,
            Color roarLightColor)
        {
            RustBaseColor = rustBaseColor;
            RustEmissionColor = rustEmissionColor;
            RoarCoreColor = roarCoreColor;
            RoarBoltColor = roarBoltColor;
            RoarGlowColor = roarGlowColor;
            RoarLightColor = roarLightColor;
        }

        internal Color RustBaseColor { get; }
        internal Color RustEmissionColor { get; }
        internal Color RoarCoreColor { get; }
        internal Color RoarBoltColor { get; }
        internal Color RoarGlowColor { get; }
        internal Color RoarLightColor { get; }
    }

    /// <summary>
    /// Static state shared by the whole program. Nothing here clears the properties, so calling
    /// BindConfigs a second time reassigns every one of them with whatever the injector returns.
    /// </summary>
    internal static class ConfigManager
    {

        /// <summary>
        /// The single injector behind every Bind call in BindConfigs. It is built once, when the
        /// class is first used, from a key taken from Utils.Keys.
        /// </summary>
        static readonly DuskConfigInjector DuskConfig = new(Utils.Keys.DuskGUID);

        /// <summary>
        /// Fallback palette, used whenever the palette setting is anything other than Vibrant. Its
        /// rust colours are dark, with every component under 0.3. The roar colours step down from a
        /// pale core (green 0.88) through bolt (0.47) to glow (0.18). Every alpha is 1.
        /// </summary>
        static readonly LightningPaletteColors ClassicLightningColors = new(
            rustBaseColor: new Color(0.280f, 0.090f, 0.025f, 1f),
            rustEmissionColor: new Color(0.21698111f, 0.07058923f, 0.013305452f, 1f),
            roarCoreColor: new Color(1f, 0.8784314f, 0.6980392f, 1f),
            roarBoltColor: new Color(0.9019608f, 0.4666667f, 0.1960784f, 1f),
            roarGlowColor: new Color(0.5607843f, 0.1764706f, 0.0470588f, 1f),
            roarLightColor: new Color(1f, 0.6039216f, 0.2705882f, 1f)
        );

        /// <summary>
        /// Palette used only when the setting equals Vibrant. Every colour has its red channel at
        /// 1, so the rust colours are much lighter than the classic ones; for example, the base red
        /// is 1 here against 0.28 in the classic palette.
        /// </summary>
        static readonly LightningPaletteColors VibrantLightningColors = new(
            rustBaseColor: new Color(1f, 0.75f, 0.35f, 1f),
            rustEmissionColor: new Color(1f, 0.35f, 0.05f, 1f),
            roarCoreColor: new Color(1f, 0.95f, 0.8f, 1f),
            roarBoltColor: new Color(1f, 0.65f, 0.12f, 1f),
            roarGlowColor: new Color(1f, 0.25f, 0.01f, 1f),
            roarLightColor: new Color(1f, 0.75f, 0.3f, 1f)
        );

        /// <summary>
        /// Reads the palette entry on each call, so a change to the setting takes effect on the
        /// next read without rebinding. The check is an equality test against Vibrant only: Vibrant
        /// returns the vibrant set, and Classic or any other enum value returns the classic set.
        /// Before BindConfigs runs, this dereferences a null entry.
        /// </summary>
        internal static LightningPaletteColors LightningColors =>
            LightningPaletteSetting.Value == LightningPalette.Vibrant
                ? VibrantLightningColors
                : ClassicLightningColors;

        /// <summary>
        /// The null! initialisers only silence the nullable warning; the real value comes from
        /// BindConfigs. The private setter keeps assignment inside this class.
        /// </summary>
        internal static ConfigEntry<bool> TemporalRiftSkipDisabledEnemies { get; private set; } = null!;
        internal static ConfigEntry<bool> TemporalRiftRespectEnemyMaxCount { get; private set; } = null!;
        internal static ConfigEntry<bool> TemporalRiftUseCurrentMoonEnemyList { get; private set; } = null!;
        internal static ConfigEntry<bool> TemporalRiftUnrestrictEnemySpawns { get; private set; } = null!;
        /// <summary>
        /// Stored as a fraction between 0 and 1, not a percentage. This binding passes no extra
        /// numeric arguments, unlike the instability amounts.
        /// </summary>
        internal static ConfigEntry<float> TemporalRiftLocustSwarmChance { get; private set; } = null!;
        /// <summary>
        /// Minimum and maximum locust counts are bound as two independent entries, with defaults 1
        /// and 3.
        /// </summary>
        internal static ConfigEntry<int> TemporalRiftMinimumLocustWaveSize { get; private set; } = null!;
        internal static ConfigEntry<int> TemporalRiftMaximumLocustWaveSize { get; private set; } = null!;
        /// <summary>
        /// Lower and upper power budget per rift, bound separately with defaults 2 and 4.
        /// </summary>
        internal static ConfigEntry<float> TemporalRiftMinimumEnemyPowerBudget { get; private set; } = null!;
        internal static ConfigEntry<float> TemporalRiftMaximumEnemyPowerBudget { get; private set; } = null!;
        /// <summary>
        /// Each blacklist is kept as one raw comma-separated string of namespace:name keys; this
        /// class never splits or checks it.
        /// </summary>
        internal static ConfigEntry<string> TemporalRiftInsideEnemyBlacklist { get; private set; } = null!;
        internal static ConfigEntry<string> TemporalRiftOutsideEnemyBlacklist { get; private set; } = null!;

        /// <summary>
        /// Visual options. The entity blacklist uses the same comma-separated key format as the
        /// rift blacklists.
        /// </summary>
        internal static ConfigEntry<bool> EntityGlitchEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> EntityGlitchPlayerModels { get; private set; } = null!;
        internal static ConfigEntry<string> EntityGlitchEnemyBlacklist { get; private set; } = null!;
        /// <summary>
        /// Enum-typed entry that LightningColors compares against Vibrant.
        /// </summary>
        internal static ConfigEntry<LightningPalette> LightningPaletteSetting { get; private set; } = null!;

        /// <summary>
        /// Instability sources mostly come as an on/off toggle paired with an amount. The
        /// days-passed pair has no toggle, only an amount and a day count.
        /// </summary>
        internal static ConfigEntry<bool> MoonTimeInstabilityEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> MoonTimeInstabilityAmount { get; private set; } = null!;
        internal static ConfigEntry<float> DaysPassedInstabilityAmount { get; private set; } = null!;
        internal static ConfigEntry<int> DaysPassedInstabilityDays { get; private set; } = null!;
        internal static ConfigEntry<bool> ApparatusInstabilityEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> ApparatusInstabilityAmount { get; private set; } = null!;
        internal static ConfigEntry<bool> PlayerFacilityInstabilityEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> FacilityInstabilityBasePerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> FacilityInstabilityPerPlayerPerSecond { get; private set; } = null!;
        internal static ConfigEntry<bool> PlayerInsanityInstabilityEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> PlayerInsanityThreshold { get; private set; } = null!;
        internal static ConfigEntry<float> PlayerInsanityInstabilityPerSecond { get; private set; } = null!;

        /// <summary>
        /// Volume entries hold fractions where 1 means full volume. Their bindings pass no extra
        /// numeric arguments.
        /// </summary>
        internal static ConfigEntry<bool> AudioPitchingEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> TemporalStormStingerEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> MaxBackgroundAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxTuningCylinderAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxApproachingWarningAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxImminentWarningAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxLowStabilityAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxWaningAudioVolume { get; private set; } = null!;
        internal static ConfigEntry<float> MaxWarningBellAudioVolume { get; private set; } = null!;

        internal static ConfigEntry<bool> LandingHudWarningEnabled { get; private set; } = null!;

        /// <summary>
        /// One toggle per roar effect. All of them default to true when bound.
        /// </summary>
        internal static ConfigEntry<bool> ThunderlordRoarTimeBreakEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarLandminesEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarTurretsEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarSteamValvesEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarLightFlickerEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarLightningEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarShockwaveEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarApparatusEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarEnemyStunEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarLostSignalEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarShipLightsEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarItemEffectsEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarManeaterTransformationEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarEarthLeviathanEmergenceEnabled { get; private set; } = null!;
        internal static ConfigEntry<bool> ThunderlordRoarFacilityMeltdownEnabled { get; private set; } = null!;

        internal static ConfigEntry<bool> DebugLogsEnabled { get; private set; } = null!;

        /// <summary>
        /// Creates every entry and assigns it to its property. This must run before any property or
        /// LightningColors is read. The order of the Bind calls below, not the order in which the
        /// properties are declared, decides the order in which entries are created.
        /// </summary>
        internal static void BindConfigs()
        {
            // Rift options. Most are booleans, with three defaulting to false: max count,
            // unrestricted spawns and, further down, the landing warning.
            TemporalRiftSkipDisabledEnemies = DuskConfig.Bind(
                "Temporal Rift Options",
                "Skip disabled enemies",
                true,
                "If true, temporal rifts will not spawn enemies marked as spawning disabled");

            TemporalRiftRespectEnemyMaxCount = DuskConfig.Bind(
                "Temporal Rift Options",
                "Respect enemy max count",
                false,
                "If true, temporal rifts will not spawn an enemy after its max count allowed on the moon is reached");

            // Defaults to true. Its description links it to the inside and outside blacklists
            // bound further down in this method.
            TemporalRiftUseCurrentMoonEnemyList = DuskConfig.Bind(
                "Temporal Rift Options",
                "Use current moon enemy list",
                true,
                "If true, temporal rifts can only spawn enemies from the current moon's spawnable enemy lists. " +
                "This option respects 'Inside/Outside enemy blacklists'");

            // Defaults to false. Its description makes it depend on another installed mod and on
            // the moon-list and blacklist entries above and below.
            TemporalRiftUnrestrictEnemySpawns = DuskConfig.Bind(
                "Temporal Rift Options",
                "Unrestrict enemy spawns",
                false,
                "If true and StarlancerAIFix is installed, temporal rifts ignore inside/outside enemy location restrictions. " +
                "This option respects 'Use current moon enemy list' and 'Inside/Outside enemy blacklists'");

            // Default 0.85, given as a fraction. No extra numeric arguments are passed with it.
            TemporalRiftLocustSwarmChance = DuskConfig.Bind(
                "Temporal Rift Options",
                "Locust only rift chance",
                0.85f,
                "Chance that a rift becomes a locust swarm when its first enemy wave begins, e.g. 0.85 = 85%");

            // This and the next binding both use int defaults, 1 and 3, so these entries are typed
            // as ConfigEntry<int>.
            TemporalRiftMinimumLocustWaveSize = DuskConfig.Bind(
                "Temporal Rift Options",
                "Min locust spawn count",
                1,
                "Minimum number of locusts released in each wave from a locust swarm rift");

            TemporalRiftMaximumLocustWaveSize = DuskConfig.Bind(
                "Temporal Rift Options",
                "Max locust spawn count",
                3,
                "Maximum number of locusts released in each wave from a locust swarm rift");

            // Float budgets with defaults 2f and 4f. Like the locust counts, they are bound one at
            // a time.
            TemporalRiftMinimumEnemyPowerBudget = DuskConfig.Bind(
                "Temporal Rift Options",
                "Minimum enemy power budget",
                2f,
                "Minimum enemy power budget assigned to a temporal rift");

            TemporalRiftMaximumEnemyPowerBudget = DuskConfig.Bind(
                "Temporal Rift Options",
                "Maximum enemy power budget",
                4f,
                "Maximum enemy power budget assigned to a temporal rift");

            // Default inside blacklist with two namespace:name keys, separated by a comma and no
            // spaces.
            TemporalRiftInsideEnemyBlacklist = DuskConfig.Bind(
                "Temporal Rift Options",
                "Inside enemy blacklist",
                "lethal_company:butler_bees,lethal_company:girl",
                "DawnLib enemy namespaced keys that inside temporal rifts cannot spawn, separated by commas");

            // Default outside blacklist. It is a longer list in the same format, mixing keys from
            // several namespaces.
            TemporalRiftOutsideEnemyBlacklist = DuskConfig.Bind(
                "Temporal Rift Options",
                "Outside enemy blacklist",
                "lethal_company:red_locust_bees,lethal_company:manticoil,lethal_company:docile_locust_bees,lethal_company:feiopar,lethal_company:giantkiwi,lethal_company:bush_wolf,lethallib:sparktower,code_rebirth:tornado,code_rebirth:guardsman",
                "DawnLib enemy namespaced keys that outside temporal rifts cannot spawn, separated by commas");

            EntityGlitchEnabled = DuskConfig.Bind(
                "Temporal Storm Visual Options",
                "Entity Glitch Enabled",
                true,
                "If true, temporal instability can apply glitch materials to entities");

            EntityGlitchPlayerModels = DuskConfig.Bind(
                "Temporal Storm Visual Options",
                "Player models glitch",
                true,
                "If true, temporal instability can apply glitch materials to other player models");

            // Glitch blacklist default, in the same comma-separated format as the rift blacklists.
            EntityGlitchEnemyBlacklist = DuskConfig.Bind(
                "Temporal Storm Visual Options",
                "Enemy Blacklist",
                "lethal_company:girl,lethal_company:blob,lethal_company:clay_surgeon,surfaced:mantis_shrimp,surfaced:urchin,surfaced:horse,surfaced:scary,lethallib:shrimp,lethallib:sparktower,lethallib:tourist,lethallib:tour_bus,code_rebirth:tornado,code_rebirth:mistress,espira:phantom_bracken",
                "DawnLib enemy namespaced keys that cannot receive temporal glitch effects, separated by commas");

            // Passing the enum value Classic as the default makes this a
            // ConfigEntry<LightningPalette>, the type LightningColors reads.
            LightningPaletteSetting = DuskConfig.Bind(
                "Temporal Storm Visual Options",
                "Lightning Palette",
                LightningPalette.Classic,
                "The colour palette used by rust lightning and Thunderlord roar lightning");

            // Landing warning is off by default, unlike the stinger toggle bound further down.
            LandingHudWarningEnabled = DuskConfig.Bind(
                "Temporal Storm Options",
                "Landing Warning Enabled",
                false,
                "If true, the Temporal Storm landing warning is displayed");

            // First binding with two extra numeric arguments, 0f and 100f, after the description.
            // Its default of 25 lies between them.
            DaysPassedInstabilityAmount = DuskConfig.Bind(
                "Temporal Instability Options",
                "Days Passed Instability Increase Amount",
                25f,
                "The maximum temporal instability added by days passed",
                0f, 100f);

            // Integer version of the same pattern: default 50, with extra arguments 1 and 1000.
            DaysPassedInstabilityDays = DuskConfig.Bind(
                "Temporal Instability Options",
                "Days Passed Maximum Days Allowed",
                50,
                "The day amount required to reach the maximum days passed temporal instability",
                1, 1000);

            MoonTimeInstabilityEnabled = DuskConfig.Bind(
                "Temporal Instability Options",
                "Moon Time Instability Enabled",
                true,
                "If true, moon time adds temporal instability during a storm");

            // Default 60, with the same 0f and 100f extra arguments as the other instability
            // amounts.
            MoonTimeInstabilityAmount = DuskConfig.Bind(
                "Temporal Instability Options",
                "Moon Time Instability Amount",
                60f,
                "The total temporal instability added by moon time during a storm",
                0f, 100f);

            ApparatusInstabilityEnabled = DuskConfig.Bind(
                "Temporal Instability Options",
                "Apparatus Instability Enabled",
                true,
                "If true, removing the apparatus adds temporal instability");

            // Default 20, again paired with 0f and 100f.
            ApparatusInstabilityAmount = DuskConfig.Bind(
                "Temporal Instability Options",
                "Apparatus Instability Amount",
                20f,
                "The temporal instability added when the apparatus is removed",
                0f, 100f);

            PlayerFacilityInstabilityEnabled = DuskConfig.Bind(
                "Temporal Instability Options",
                "Player Facility Instability Enabled",
                true,
                "If true, players inside the facility add temporal instability over time");

            // Per-second rates are small: a base of 0.08 and, in the next binding, 0.01 per
            // player. Both are paired with 0f and 1f.
            FacilityInstabilityBasePerSecond = DuskConfig.Bind(
                "Temporal Instability Options",
                "Facility Instability Base Per Second",
                0.08f,
                "The base temporal instability added per second while players are inside the facility",
                0f, 1f);

            FacilityInstabilityPerPlayerPerSecond = DuskConfig.Bind(
                "Temporal Instability Options",
                "Facility Instability Per Player Per Second",
                0.01f,
                "The additional temporal instability added per second for each player inside the facility",
                0f, 1f);

            PlayerInsanityInstabilityEnabled = DuskConfig.Bind(
                "Temporal Instability Options",
                "Player Insanity Instability Enabled",
                true,
                "If true, player insanity adds temporal instability over time");

            // Threshold default of 40, paired with 0f and 50f rather than the 0 to 100 used by the
            // instability amounts.
            PlayerInsanityThreshold = DuskConfig.Bind(
                "Temporal Instability Options",
                "Player Insanity Threshold",
                40f,
                "The insanity level at which a player starts adding temporal instability",
                0f, 50f);

            // Per-second rate of 0.01, paired with 0f and 1f like the facility rates.
            PlayerInsanityInstabilityPerSecond = DuskConfig.Bind(
                "Temporal Instability Options",
                "Player Insanity Instability Per Second",
                0.01f,
                "The temporal instability added per second by each player above the insanity threshold",
                0f, 1f);

            // Audio options: two toggles followed by seven volume levels.
            AudioPitchingEnabled = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Audio Pitching Enabled",
                true,
                "If true, temporal instability can pitch and filter active audio sources");

            TemporalStormStingerEnabled = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Landing Stinger Enabled",
                true,
                "If true, a stinger plays when a Temporal Storm day starts");

            // Volume defaults range from 0.7 to 0.95. None of these bindings pass extra numeric
            // arguments.
            MaxBackgroundAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Background Audio Volume",
                0.7f,
                "The maximum volume level for background audio during Temporal Storms, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxTuningCylinderAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Tuning Cylinder Audio Volume",
                0.85f,
                "The maximum volume level for tuning cylinder music, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxApproachingWarningAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Approaching Warning Audio Volume",
                0.95f,
                "The maximum volume level for the first warning audio, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxImminentWarningAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Imminent Warning Audio Volume",
                0.7f,
                "The maximum volume level for the second warning audio, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxLowStabilityAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Low Stability Warning Audio Volume",
                0.9f,
                "The maximum volume level for third warning audio, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxWaningAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Waning Audio Volume",
                0.9f,
                "The maximum volume level for bell audio that plays when the storm wanes, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            MaxWarningBellAudioVolume = DuskConfig.Bind(
                "Temporal Storm Audio Options",
                "Maximum Warning Bell Audio Volume",
                0.9f,
                "The maximum volume level for bell audio that plays at each warning, e.g. 1 = 100% volume, 0.5 = 50% volume, etc.");

            // Roar effect toggles. Every one defaults to true, and each is bound once in this
            // block.
            ThunderlordRoarTimeBreakEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Time Break Enabled",
                true,
                "If true, the roar disrupts the current time");

            ThunderlordRoarLandminesEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Landmine Detonation Enabled",
                true,
                "If true, the roar detonates active landmines");

            ThunderlordRoarTurretsEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Turret Berserk Enabled",
                true,
                "If true, the roar sets active turrets to berserk mode");

            ThunderlordRoarSteamValvesEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Steam Valve Cracking Enabled",
                true,
                "If true, the roar cracks active steam valves");

            ThunderlordRoarLightFlickerEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Light Flicker Enabled",
                true,
                "If true, the roar flickers powered lights, flashlights and helmet lights");

            ThunderlordRoarLightningEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Lightning Enabled",
                true,
                "If true, the roar fires its lightning barrage");

            // Shockwave toggle. Its description is separate from the outdoor item effects toggle
            // further down, whose description refers to this shockwave.
            ThunderlordRoarShockwaveEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Shockwave Enabled",
                true,
                "If true, the roar creates its destructive shockwave");

            ThunderlordRoarApparatusEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Apparatus Removal Enabled",
                true,
                "If true, the roar removes the apparatus");

            // Bound between the apparatus and enemy stun toggles, although its property is
            // declared last among the roar entries. Its description ties it to another installed
            // mod.
            ThunderlordRoarFacilityMeltdownEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Facility Meltdown Enabled",
                true,
                "If true and Facility Meltdown is installed, the roar starts a facility meltdown");

            ThunderlordRoarEnemyStunEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Enemy Stun Enabled",
                true,
                "If true, the roar stuns active enemies");

            ThunderlordRoarLostSignalEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "No Signal Enabled",
                true,
                "If true, the roar interrupts the ship monitor map");

            ThunderlordRoarShipLightsEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Ship Lights Enabled",
                true,
                "If true, the roar turns off the ship lights");

            // Its description limits it to the shockwave's effect on outdoor items.
            ThunderlordRoarItemEffectsEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Outdoor Item Effects Enabled",
                true,
                "If true, the shockwave affects outdoor items");

            ThunderlordRoarManeaterTransformationEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Baby Maneater Transformation Enabled",
                true,
                "If true, the roar transforms active baby Maneaters");

            ThunderlordRoarEarthLeviathanEmergenceEnabled = DuskConfig.Bind(
                "Thunderlord Roar Options",
                "Earth Leviathan Emergence Enabled",
                true,
                "If true, the roar causes underground Earth Leviathans to emerge");

            // Last binding. It sits in its own "Internal" section and defaults to false.
            DebugLogsEnabled = DuskConfig.Bind(
                "Internal",
                "Enable Debug Logging",
                false,
                "If true, enables debug logging");
        }
    }
}
