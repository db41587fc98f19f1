/*
 * Checks that, above a set instability level, enemies and other players' body renderers have their
 * first material replaced by one named "EntityGlitchOpaque", and that they get their own materials
 * back when the level falls, the weather object is switched off, or the enemy is killed or
 * destroyed. The helpers build an enemy type with a lit skin and an unlit second material and
 * register it with Dawn, keeping its key so that Dispose can unregister it. Level sets the server
 * level and then lets simulated time pass. Glitched judges a renderer only by the name of its
 * first material.
 */
using System;
using System.Collections.Generic;
using Dawn;
using Example;
using GameNetcodeStuff;
using TemporalStormWeather.API;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TemporalStormWeather.Tests;

// Job 8: entity glitch on enemies and other players from 70.
public class EntityGlitchTests : RoundTest, IDisposable
{
    /// <summary>
    /// Property ID of the glitch strength, read from the swapped material to check how strong the
    /// effect is at a given level.
    /// </summary>
    static readonly int strengthId = Shader.PropertyToID("_TemporalGlitchStrength");
    /// <summary>
    /// Keys of every enemy that Enemy registered; the shared Dawn registry would otherwise keep
    /// them after this test class ends.
    /// </summary>
    readonly List<NamespacedKey<DawnEnemyInfo>> registered = new();

    /// <summary>
    /// Each material gets its own name so that an original can never be taken for the glitch
    /// material, which Glitched recognises only by name.
    /// </summary>
    static Material Lit(string name) => new Material(new Shader { name = "HDRP/Lit" }) { name = name };

    /// <summary>An enemy as a content mod registers it with Dawn: a prefab with a lit skin and an unlit eye.</summary>
    EnemyType Enemy(string key, bool masked = false)
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = key;
        type.enemyPrefab = GameObject.CreateAsset(key);
        type.enemyPrefab.AddComponent<NetworkObject>();
        // The masked flag puts a MaskedPlayerEnemy on the prefab instead of a plain EnemyAI, for
        // the test that tracks masked enemies.
        var enemy = masked ? type.enemyPrefab.AddComponent<MaskedPlayerEnemy>() : type.enemyPrefab.AddComponent<EnemyAI>();
        enemy.enemyType = type;
        var body = new GameObject("Body");
        body.transform.SetParent(type.enemyPrefab.transform, false);
        // Slot 0 holds the lit skin that is expected to glitch; slot 1 holds the unlit material,
        // which the first test expects to stay the very same instance.
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { Lit(key + "Skin"), new Material(new Shader { name = "HDRP/Unlit" }) };
        // The key is "lethal_company" plus the enemy name, the same "namespace:key" form that the
        // blacklist test writes, for example "lethal_company:blob".
        var info = new DawnEnemyInfo(NamespacedKey<DawnEnemyInfo>.From("lethal_company", key), type);
        LethalContent.Enemies.Register(info);
        registered.Add(info.TypedKey);
        return type;
    }

    Renderer Spawn(EnemyType type)
    {
        // Spawns at 20 m along z with no rotation, using the type passed in.
        round.RoundManager.SpawnEnemyGameObject(new Vector3(0f, 0f, 20f), 0f, 0, type);
        // The newest spawned enemy is read as the one just spawned; the prefab root has no
        // renderer, so the search finds the Body's skinned renderer.
        return round.RoundManager.SpawnedEnemies[^1].GetComponentInChildren<Renderer>();
    }

    /// <summary>Another connected player, whose body model this client sees.</summary>
    Renderer OtherPlayer()
    {
        var player = new GameObject("Player (1)").AddComponent<PlayerControllerB>();
        player.isPlayerControlled = true;
        player.playerClientId = 1;
        var model = new GameObject("ScavengerModel");
        model.transform.SetParent(player.transform, false);
        var renderer = model.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMaterial = Lit("Suit");
        // The array is replaced as a whole, so any earlier entries are dropped and only the local
        // player and this one remain.
        round.StartOfRound.allPlayerScripts = new[] { round.LocalPlayer, player };
        return renderer;
    }

    void Level(float level)
    {
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        // Two seconds give the eased client view time to reach the new level; InstabilityTests
        // shows it settling within about one second.
        GameHost.Run(2f);
    }

    static bool Glitched(Renderer renderer) => renderer.sharedMaterials[0].name == "EntityGlitchOpaque";

    void IDisposable.Dispose()
    {
        // Calls the inherited Dispose first, then removes this class's enemy registrations.
        Dispose();
        foreach (var key in registered) LethalContent.Enemies.Remove(key);
    }

    [Fact]
    public void EnemiesAndOtherPlayersGlitchFrom70AndGetTheirMaterialsBack()
    {
        // Moon time is switched off because it would add to the level on its own, which
        // InstabilityTests shows adding 60, and the test needs only the levels it sets.
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        var suit = OtherPlayer();
        // The suit's material is kept so the test can check later that this exact instance comes
        // back.
        var suitMaterial = suit.sharedMaterial;
        GameHost.Land(round);
        var type = Enemy("flowerman");
        var skin = Spawn(type);
        var originals = skin.sharedMaterials;

        Level(70f);
        // At exactly 70 nothing is swapped yet; the array is compared element by element.
        Assert.Equal(originals, skin.sharedMaterials);

        Level(85f);
        Assert.True(Glitched(skin));
        // Half strength at 85, with its pulse; the unlit eye keeps its material.
        Assert.InRange(skin.sharedMaterials[0].GetFloat(strengthId), 0.44f, 0.56f);
        Assert.Same(originals[1], skin.sharedMaterials[1]);
        Assert.True(Glitched(suit));
        // An enemy spawned during the glitch is taken up through its Start.
        var late = Spawn(type);
        // The short run lets the late enemy's Start pick up the glitch that is already active.
        GameHost.Run(0.3f);
        Assert.True(Glitched(late));

        // Dropping to 60 restores every glitched renderer, including the late one.
        Level(60f);
        Assert.Equal(originals, skin.sharedMaterials);
        Assert.Same(suitMaterial, suit.sharedMaterial);
        Assert.False(Glitched(late));

        Level(100f);
        Assert.True(Glitched(skin) && Glitched(suit));
        // The check follows right after switching the weather off with no time run, so the restore
        // has to happen at once.
        round.Weather.SetActive(false);
        Assert.Equal(originals, skin.sharedMaterials);
        Assert.Same(suitMaterial, suit.sharedMaterial);
    }

    [Fact]
    public void BlacklistedEnemiesAreLeftAloneAndPlayerModelsFollowTheirSwitch()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        // The list is comma separated with a space after the comma; "girl" is never spawned, so
        // only the blob is tested.
        Configure(ConfigManager.EntityGlitchEnemyBlacklist, "lethal_company:girl, lethal_company:blob");
        StartShip();
        var suit = OtherPlayer();
        GameHost.Land(round);
        var listed = Spawn(Enemy("blob"));
        var unlisted = Spawn(Enemy("crawler"));
        Level(100f);
        Assert.False(Glitched(listed));
        Assert.True(Glitched(unlisted) && Glitched(suit));

        // With "Player models glitch" turned off the model gets its material back at the next level change.
        Configure(ConfigManager.EntityGlitchPlayerModels, false);
        // The change of level is what makes the player-model switch take effect.
        Level(95f);
        Assert.False(Glitched(suit));
        Assert.True(Glitched(unlisted));
    }

    [Fact]
    public void WithEntityGlitchOffNothingGlitches()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        Configure(ConfigManager.EntityGlitchEnabled, false);
        StartShip();
        var suit = OtherPlayer();
        GameHost.Land(round);
        var skin = Spawn(Enemy("crawler"));
        Level(100f);
        Assert.False(Glitched(skin) || Glitched(suit));
    }

    [Fact]
    public void MaskedEnemiesAreTrackedAndKilledOrDestroyedEnemiesLetTheirGlitchGo()
    {
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        StartShip();
        GameHost.Land(round);
        // The level is raised before either enemy spawns, so both have to be taken up as they
        // spawn.
        Level(100f);
        var masked = Spawn(Enemy("masked", masked: true));
        var other = Spawn(Enemy("crawler"));
        GameHost.Run(0.3f);
        Assert.True(Glitched(masked) && Glitched(other));

        // The original is read from the prefab, whose renderer is never swapped, because the
        // spawned renderer now holds the glitch material.
        var original = masked.GetComponentInParent<EnemyAI>().enemyType.enemyPrefab.GetComponentInChildren<Renderer>().sharedMaterials[0];
        masked.GetComponentInParent<EnemyAI>().KillEnemy();
        // Compared straight after KillEnemy with no time run, so the restore has to happen on the
        // kill itself.
        Assert.Same(original, masked.sharedMaterials[0]);

        var glitch = other.sharedMaterials[0];
        Object.Destroy(other.GetComponentInParent<EnemyAI>().gameObject);
        GameHost.Run(0.2f);
        // Unity's overloaded == reports a destroyed object as null, which a plain reference check
        // would miss; this shows the glitch material was destroyed along with its enemy.
        Assert.True(glitch == null);
    }
}
