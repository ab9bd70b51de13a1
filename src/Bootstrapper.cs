/*
 * Brings the game up in code before the first scene loads. It freezes time and creates a
 * persistent boot object; in Start it loads BootConfig and runs an ordered list of boot steps that
 * fill a shared BootContext. Every later scene load reruns the world, ship, camera, HUD and
 * respawn steps against that same context. A failing step stops its run, and during the first boot
 * it also restores the time scale and opens the main menu.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

public class BootContext
{
    public GameObject Root { get; }
    public BootConfig Config { get; }
    public Pose ShipSpawn { get; set; }
    public Vector2 ShipSpawnVelocity { get; set; }

    /// <summary>
    /// A carried value takes priority over the config; with neither available, 3000 is used, which
    /// matches the asset's default.
    /// </summary>
    public float StartingDeltaV
        => CarriedDeltaV ?? (BalanceConfig.Current != null ? BalanceConfig.Current.StartingDeltaV : 3000f);

    public ShipRig Ship { get; set; }
    public CameraFollow Camera { get; set; }
    public TrackingPip InertiaPip { get; set; }
    public Guide Guide { get; set; }
    public FuelReadout FuelReadout { get; set; }
    public ThrustLevers ThrustLevers { get; set; }
    public ScannerHud ScannerHud { get; set; }
    public GravityDeltaV Gravity { get; set; }
    public Cargo Cargo { get; set; }
    public Grapple Grapple { get; set; }
    public float? CarriedDeltaV { get; set; }

    public BootContext(GameObject root, BootConfig config)
    {
        Root = root;
        Config = config;
    }
}

/// <summary>
/// The low order makes its Start run ahead of default-order scripts in the same frame, so Context
/// is filled first.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class Bootstrapper : MonoBehaviour
{
    const string ConfigResourcePath = nameof(BootConfig);

    static Bootstrapper instance;

    public static BootContext Context { get; private set; }

    /// <summary>
    /// Order matters: CameraStep reads ctx.Ship, so ShipStep must run before it. New step objects
    /// are built on each call.
    /// </summary>
    static IBootStep[] Sequence() => new IBootStep[]
    {
        new RuntimeStep(), new MusicStep(),
        new WorldStep(), new ShipStep(), new CameraStep(),
        new HudStep(), new RespawnStep(),
        new MenuStep(),
    };

    /// <summary>
    /// Scene reloads leave out the runtime, music and menu steps.
    /// </summary>
    static IBootStep[] SceneSequence() => new IBootStep[]
    {
        new WorldStep(), new ShipStep(), new CameraStep(),
        new HudStep(), new RespawnStep(),
    };

    /// <summary>
    /// Refuses to load before boot has a context, or when the name is empty. Otherwise a
    /// single-mode load replaces the scene, and OnSceneLoaded reruns the scene steps.
    /// </summary>
    public static void Load(string sceneName)
    {
        if (instance == null || Context == null)
        {
            Debug.LogError("[Boot] Cannot load a scene before boot finishes.");
            return;
        }
        if (string.IsNullOrEmpty(sceneName))
        {
            Debug.LogError("[Boot] Cannot load a scene with no name.");
            return;
        }

        SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        instance = null;
        Context = null;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Create()
    {
        if (instance != null) return;

        // Time is frozen here; the boot failure paths and OnDestroy of the live instance set it
        // back to 1.
        Time.timeScale = 0f;

        MainMenu.ApplySavedVolume();

        GameObject bootRoot = new GameObject("[Boot]");
        // Keeps the Bootstrapper and its sceneLoaded handler alive across single-mode scene loads.
        DontDestroyOnLoad(bootRoot);
        instance = bootRoot.AddComponent<Bootstrapper>();
    }

    void OnGUI()
    {
        FlightKeys.Note(Event.current);
    }

    void Start()
    {
        BootConfig config = Resources.Load<BootConfig>(ConfigResourcePath);
        if (config == null)
        {
            Time.timeScale = 1f;
            MainMenu.Begin();
            Debug.LogError($"[Boot] No {nameof(BootConfig)} at Resources/{ConfigResourcePath}. Boot halted.");
            return;
        }

        Context = new BootContext(gameObject, config);
        if (!Run(Sequence(), Context))
        {
            Time.timeScale = 1f;
            MainMenu.Begin();
            return;
        }

        // Removing the handler before adding it keeps it registered only once, even if Start runs
        // again.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (instance == this) Time.timeScale = 1f;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Ignores loads seen by a stale object or before Context exists.
        if (instance != this || Context == null) return;
        Run(SceneSequence(), Context);
    }

    /// <summary>
    /// Runs the steps in order and times each one. The first exception is logged along with its
    /// label, for example 05 Camera during the first boot or 03 Camera on a reload. That ends the
    /// run with false and leaves the changes from earlier steps in place.
    /// </summary>
    static bool Run(IBootStep[] steps, BootContext ctx)
    {
        Stopwatch stopwatch = new Stopwatch();
        for (int i = 0; i < steps.Length; i++)
        {
            string label = $"{i + 1:00} {steps[i].Name}";
            stopwatch.Restart();
            try { steps[i].Run(ctx); }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                Debug.LogError($"[Boot] halted at {label}");
                return false;
            }
            // The -14 alignment pads the label so the timings line up in a column.
            Debug.Log($"[Boot] {label,-14} {stopwatch.Elapsed.TotalMilliseconds:0.0}ms");
        }
        return true;
    }
}

/// <summary>
/// Counts frames over unscaled time, so it keeps working while timeScale is 0. About once a second
/// it shows frames divided by elapsed time: 58 frames over 1.02 s shows 57.
/// </summary>
public class FpsOverlay : MonoBehaviour
{
    float timer;
    int frames;
    float displayedFps;

    void Update()
    {
        frames++;
        timer += Time.unscaledDeltaTime;
        if (timer >= 1f)
        {
            displayedFps = frames / timer;
            frames = 0;
            timer = 0f;
        }
    }

    void OnGUI()
    {
        GUI.Label(new Rect(10f, 10f, 200f, 20f),
            $"FPS: {displayedFps:F0}  FixedDT: {Time.fixedDeltaTime:F4}");
    }
}
