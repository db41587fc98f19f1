/*
 * Drives the Resonator ship furniture and a Tuning Cylinder through the player's hands. Setup
 * lands a ship at a fixed server level and places both objects, and Insert grabs the cylinder and
 * uses it on the Resonator. One test shows the song plays after a start, stops once the level
 * reaches 80, and can be restarted below that. Another shows a start does nothing without a
 * cylinder or at a high level. A third shows the inserted cylinder stays in its slot across a save
 * and a new session.
 */
using System.IO;
using System.Linq;
using Example;
using TemporalStormWeather.API;
using TemporalStormWeather.Items;
using TemporalStormWeather.Unlockables;
using UnityEngine;
using Xunit;

namespace TemporalStormWeather.Tests;

// Job 20: the Resonator playing Tuning Cylinders.
public class ResonatorTests : RoundTest
{
    static readonly Vector3 ResonatorPosition = new(0f, 0f, 1.5f);
    ResonatorSurface resonator;
    TuningCylinderItem cylinder;

    /// <summary>
    /// These are looked up by child name on each use, so after a reload they refer to the newly
    /// found resonator.
    /// </summary>
    InteractTrigger StartButton => resonator.transform.Find("StartButton").GetComponent<InteractTrigger>();
    Transform Placement => resonator.transform.Find("CylinderPlacement");
    Animator Model => resonator.transform.Find("Model").GetComponent<Animator>();

    void Setup(float level)
    {
        StartShip();
        Configure(ConfigManager.MoonTimeInstabilityEnabled, false);
        GameHost.Land(round);
        TemporalInstabilityAPI.SetServerInstabilityLevel(level);
        resonator = ShipHands.Furniture<ResonatorSurface>(round, "Resonator", ResonatorPosition);
        cylinder = ShipHands.Spawn<TuningCylinderItem>(Bundles.Items.TuningCylinder, new Vector3(1f, 0f, 0f));
        // A short run lets the new objects start up before any hover text is read.
        GameHost.Run(0.1f);
    }

    void Insert()
    {
        ShipHands.Grab(round, cylinder);
        Assert.Equal("Insert Tuning Cylinder : [E]", ShipHands.Hover(round, resonator.triggerScript));
        ShipHands.Interact(round);
        GameHost.Run(0.3f);
    }

    [Fact]
    public void AnInsertedCylinderPlaysItsSongUntilHighInstabilityWindsItDown()
    {
        Setup(10f);
        Insert();
        Assert.False(round.LocalPlayer.isHoldingObject);
        // Inserting empties the player's hand and seats the cylinder at the CylinderPlacement
        // point.
        Assert.Equal(Placement.position, cylinder.transform.position);

        Assert.Equal("Start Resonator : [E]", ShipHands.Hover(round, StartButton));
        ShipHands.Interact(round);
        // While the Resonator is running, the start button is disabled and shows this tip.
        Assert.Equal("[Resonator already active]", StartButton.disabledHoverTip);
        // The start clip (2 s) plays first, then the song fades in (the horn pulses with its output: blank art is silent).
        GameHost.Run(3f);
        var song = cylinder.SongAudioSource;
        Assert.True(song.isPlaying);
        Assert.Equal("TuningCylinderSong", song.clip.name);
        Assert.Equal(ConfigManager.MaxTuningCylinderAudioVolume.Value, song.volume, 3);
        Assert.Equal("Tuning Cylinder Song", resonator.transform.Find("ScanNode").GetComponent<ScanNodeProperties>().subText);
        Assert.True(Model.GetBool("isPlaying"));
        Assert.Equal(1f, Model.speed);

        // At level 80 the Resonator winds down within the 3.5 s run, and both the song and the
        // model's isPlaying flag stop.
        TemporalInstabilityAPI.SetServerInstabilityLevel(80f);
        GameHost.Run(3.5f);
        Assert.False(song.isPlaying);
        Assert.False(Model.GetBool("isPlaying"));
        Assert.Equal("[Temporal Instability too high]", ShipHands.Hover(round, StartButton));

        // Once the level falls below 80 the button starts the Resonator again.
        TemporalInstabilityAPI.SetServerInstabilityLevel(62f);
        GameHost.Run(0.2f);
        Assert.Equal("Start Resonator : [E]", ShipHands.Hover(round, StartButton));
        ShipHands.Interact(round);
        GameHost.Run(3f);
        Assert.True(cylinder.SongAudioSource.isPlaying);
    }

    [Fact]
    public void StartDoesNothingWithoutACylinderOrAtHighInstability()
    {
        Setup(85f);
        Assert.Equal("[No Tuning Cylinder inserted]", ShipHands.Hover(round, StartButton));
        // onInteract is invoked directly, skipping the hover text, to show that the start itself
        // refuses to run.
        StartButton.onInteract.Invoke(round.LocalPlayer);
        GameHost.Run(3f);
        Assert.False(Model.GetBool("isPlaying"));

        Insert();
        Assert.Equal("[Temporal Instability too high]", ShipHands.Hover(round, StartButton));
        StartButton.onInteract.Invoke(round.LocalPlayer);
        GameHost.Run(3f);
        // Even with a cylinder inserted, level 85 keeps both the model and the song off.
        Assert.False(Model.GetBool("isPlaying"));
        Assert.False(cylinder.SongAudioSource.isPlaying);
    }

    [Fact]
    public void TheInsertedCylinderSurvivesASaveAndLoad()
    {
        Setup(10f);
        GameHost.SetPlayerInside(round, false);
        Insert();
        var savePath = GameNetworkManager.Instance.SaveFilePath;
        // The save file is deleted after the session ends, through AfterTest, so later tests do
        // not load it.
        AfterTest(() => File.Delete(savePath));
        GameHost.Leave(round);
        GameNetworkManager.Instance.SaveGame();
        GameHost.Quit(round);

        // The next session loads the save: the ship's furniture, then its items with their saved data.
        StartShip();
        // Single() also checks that loading the save produced exactly one resonator and one
        // cylinder.
        resonator = Object.FindObjectsByType<ResonatorSurface>(FindObjectsSortMode.None).Single();
        cylinder = Object.FindObjectsByType<TuningCylinderItem>(FindObjectsSortMode.None).Single();
        GameHost.Run(0.2f);
        Assert.Equal(ResonatorPosition, resonator.transform.position);
        // After the reload the resonator keeps the position it was placed at, and the cylinder
        // stays at its placement.
        Assert.Equal(Placement.position, cylinder.transform.position);
        Assert.Equal("Start Resonator : [E]", ShipHands.Hover(round, StartButton));
    }
}
