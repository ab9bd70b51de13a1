/*
 * Drives the boot from a host scene and checks its numbered log lines and the settings it copies
 * from BootConfig. It also checks the music source, where and how fast the ship appears, and the
 * main menu's freeze, volume and start. Config builds a BootConfig holding the ship prefab,
 * overrides fields by name and registers it, so it must run before Boot. Tests with a second case
 * call Host.Reset and clear Logs between cases, so each case starts from a fresh host and an empty
 * log.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The boot sequence, runtime settings, music, the ship's spawn and the main menu.
/// </summary>
public class BootTests : TestWorld
{
    /// <summary>
    /// The eight step names in the order their log lines must appear, each after a two-digit
    /// number, as in [Boot] 05 Camera.
    /// </summary>
    static readonly string[] Steps = { "Runtime", "Music", "World", "Ship", "Camera", "HUD", "Respawn", "Menu" };

    /// <summary>A BootConfig asset as the project holds it, with the given fields set.</summary>
    static BootConfig Config(params (string field, object value)[] fields)
    {
        BootConfig config = ScriptableObject.CreateInstance<BootConfig>();
        Host.Set(config, "shipPrefab", ShipPrefab());
        foreach ((string field, object value) in fields) Host.Set(config, field, value);
        Host.AddAsset("BootConfig", config);
        return config;
    }

    /// <summary>
    /// Finds the volume control as the first Slider under the MainMenu object.
    /// </summary>
    static Slider VolumeSlider() => UnityEngine.Object.FindObjectOfType<MainMenu>().GetComponentInChildren<Slider>();

    [Fact]
    public void TheEightStepsRunInOrderAndAFailingStepHaltsAndStartsTheGame()
    {
        Boot(start: false);
        // For each step i this finds the index of its first log line; for i = 4 that line starts
        // [Log] [Boot] 05 Camera. A missing line gives -1, which the next check rejects.
        int[] at = Steps.Select((step, i) => Logs.FindIndex(l => l.StartsWith($"[Log] [Boot] {i + 1:00} {step}"))).ToArray();
        Assert.All(at, i => Assert.True(i >= 0));
        // Sorting the indices must leave them unchanged, which shows the lines came in step order.
        Assert.Equal(at.OrderBy(i => i), at);
        // With start: false the menu is still up, so time is frozen at 0 and the game has not
        // started.
        Assert.Equal(0f, Time.timeScale);
        Assert.False(MainMenu.Started);

        // A scene without a CameraFollow stops the boot at the Camera step.
        Host.Reset();
        Logs.Clear();
        // Only the ship prefab is registered, and the scene holds a ShipSpawn but no camera, so
        // step 05 must fail.
        ShipPrefab();
        Host.AddScene("NoCamera", () => new GameObject("ShipSpawn").AddComponent<ShipSpawn>());
        Host.Start("NoCamera");
        Host.Frame();
        Assert.True(Logged(LogType.Error, "[Boot] halted at 05 Camera"));
        Assert.False(Logged(LogType.Log, "[Boot] 06 HUD"));
        // Even after a halt, time runs and the game counts as started.
        Assert.Equal(1f, Time.timeScale);
        Assert.True(MainMenu.Started);
    }

    [Fact]
    public void RuntimeSettingsAreCopiedAndTheFpsOverlayIsDrawn()
    {
        // Each BootConfig field is checked against the global it is copied into.
        Config(("vSyncCount", 1), ("targetFrameRate", 30), ("fixedTimestep", 0.02f), ("maximumDeltaTime", 0.1f));
        Boot();
        Assert.Equal(1, QualitySettings.vSyncCount);
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Equal(0.02f, Time.fixedDeltaTime);
        Assert.Equal(0.1f, Time.maximumDeltaTime);
        // The overlay is read from the labels the host recorded, where FixedDT shows the 0.02 step
        // with four decimals.
        Assert.Contains(Host.Labels, l => l.StartsWith("FPS: ") && l.Contains("FixedDT: 0.0200"));
    }

    [Fact]
    public void TheMusicLoopsOnTheBootRootAndAMissingClipIsLogged()
    {
        BootContext ctx = Boot();
        AudioSource music = ctx.Root.GetComponent<AudioSource>();
        Assert.Equal("Music", music.clip.name);
        Assert.True(music.loop);
        Assert.Equal(0.45f, music.volume);
        // Two seconds on, a looping clip must still be playing.
        Host.Run(2f);
        Assert.True(music.isPlaying);

        Host.Reset();
        Logs.Clear();
        Config(("music", null));
        ctx = Boot();
        Assert.True(Logged(LogType.Error, "[Boot] No music clip on BootConfig."));
        // Without a clip no AudioSource is added, and the boot still reaches its last step.
        Assert.Null(ctx.Root.GetComponent<AudioSource>());
        Assert.True(Logged(LogType.Log, "[Boot] 08 Menu"));
    }

    [Fact]
    public void TheShipAppearsAtTheSpawnAtRestOrInOrbitAndElseAtTheFallback()
    {
        BootContext ctx = Boot(() =>
        {
            GameObject spawn = new GameObject("ShipSpawn");
            spawn.transform.position = new Vector3(3f, 4f, 0f);
            spawn.AddComponent<ShipSpawn>();
        }, start: false, spawn: false);
        // At rest: the ship sits at the spawn's position, and every block's body has zero
        // velocity.
        Assert.Equal(new Vector3(3f, 4f, 0f), ctx.Ship.transform.position);
        Assert.All(ctx.Ship.GetComponentsInChildren<Rigidbody2D>(), b => Assert.Equal(Vector2.zero, b.velocity));

        // A spawn right of a body starts on a counterclockwise circular orbit.
        Host.Reset();
        Logs.Clear();
        GravityWell moon = null;
        float distance = 0f;
        ctx = Boot(() =>
        {
            moon = Add<GravityWell>(new GameObject("Moon"), ("balance.kind", "Body"));
            // Twice the body's radius places the spawn outside the body, on the +x axis.
            distance = moon.BodyRadius * 2f;
            GameObject spawn = new GameObject("ShipSpawn");
            spawn.transform.position = new Vector3(distance, 0f, 0f);
            // The spawn's orbit field names the body to circle.
            Host.Set(spawn.AddComponent<ShipSpawn>(), "orbit", moon);
        }, start: false, spawn: false);
        float speed = moon.OrbitSpeedAt(distance);
        Assert.True(speed > 0f);
        // Going counterclockwise from a point on +x means moving straight up along +y, at the
        // moon's circular speed for that distance. Every block must carry that velocity.
        Assert.Equal(new Vector2(0f, speed), ctx.ShipSpawnVelocity);
        Assert.All(ctx.Ship.GetComponentsInChildren<Rigidbody2D>(), b => Assert.Equal(new Vector2(0f, speed), b.velocity));

        // No ShipSpawn: the fallback position, with a warning.
        Host.Reset();
        Logs.Clear();
        // With no ShipSpawn in the scene, the ship is placed at this fallback, (-5, 2) with z 0.
        Config(("fallbackSpawnPosition", new Vector2(-5f, 2f)));
        ctx = Boot(start: false, spawn: false);
        Assert.True(Logged(LogType.Warning, "No ShipSpawn in Test, using BootConfig fallback position."));
        Assert.Equal(new Vector3(-5f, 2f, 0f), ctx.Ship.transform.position);
    }

    [Fact]
    public void TheMenuOpensFrozenAtTheSavedVolumeSavesADragAndStartsTheGame()
    {
        // Saved before the boot, so the menu must open at 0.3 and set the listener volume to
        // match.
        PlayerPrefs.SetFloat("MasterVolume", 0.3f);
        Boot(start: false);
        MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(0.3f, VolumeSlider().value);
        Assert.Equal(0.3f, AudioListener.volume);

        // The drag must reach AudioListener.volume at once and also be saved, as the next run
        // shows.
        Host.Drag(VolumeSlider(), 0.7f);
        Assert.Equal(0.7f, AudioListener.volume);

        StartGame();
        Assert.Equal(1f, Time.timeScale);
        Assert.True(MainMenu.Started);
        // Starting deactivates the menu's own GameObject.
        Assert.False(menu.gameObject.activeSelf);

        // The next run reads the saved volume back from the prefs file.
        string prefs = Host.PrefsFile;
        Host.Reset();
        Logs.Clear();
        Host.PrefsFile = prefs;
        Boot(start: false);
        Assert.Equal(0.7f, VolumeSlider().value);
        Assert.Equal(0.7f, AudioListener.volume);

        // Without the levers' art the menu brings the event system, and it stays live after Start.
        Host.Reset();
        Host.AddAsset("UI/Panels/PanelTall", null);
        // Boot here runs without start: false and then expects Started.
        Boot();
        Assert.True(MainMenu.Started);
        Assert.NotNull(UnityEngine.EventSystems.EventSystem.current);
    }

    [Fact]
    public void MissingMenuArtStartsTheGameUnfrozenWithAWarning()
    {
        // Without the PanelLarge sprite no MainMenu is left in the scene, and the game runs
        // unfrozen even though Boot was given start: false.
        Host.AddAsset("UI/Panels/PanelLarge", null);
        Boot(start: false);
        // One extra frame is run before the warning, the time scale and Started are checked.
        Host.Frame();
        Assert.True(Logged(LogType.Warning, "[Boot] Missing menu sprite at Resources/UI/Panels/PanelLarge."));
        Assert.Equal(1f, Time.timeScale);
        Assert.True(MainMenu.Started);
        Assert.Null(UnityEngine.Object.FindObjectOfType<MainMenu>());
    }
}
