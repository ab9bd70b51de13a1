/*
 * Holds boot settings in one asset: frame pacing and the physics step, music, the ship prefab and
 * fallback spawn point, HUD pip styles, the fuel label's look, and tether limits. Bootstrapper
 * loads it from Resources by its type name, so the asset must be named BootConfig. Values are
 * exposed only through read-only properties, so changing them means editing the asset.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "RockIt/Boot Config", fileName = "BootConfig")]
public class BootConfig : ScriptableObject
{
    [Header("Runtime")]
    [SerializeField] int vSyncCount;
    [SerializeField] int targetFrameRate = 60;
    /// <summary>
    /// The default step of 1/60 s gives one physics step per frame at the default 60 fps target.
    /// </summary>
    [SerializeField] float fixedTimestep = 1f / 60f;
    [Tooltip("Caps how many FixedUpdate steps a single slow frame can trigger.")]
    [SerializeField] float maximumDeltaTime = 0.05f;
    [SerializeField] bool showFpsOverlay = true;

    [Header("Music")]
    [SerializeField] AudioClip music;

    [Header("Ship")]
    [SerializeField] ShipRig shipPrefab;
    [Tooltip("Used when the loaded scene has no ShipSpawn marker.")]
    [SerializeField] Vector2 fallbackSpawnPosition;

    [Header("HUD")]
    [SerializeField] PipStyle thrustPip = new PipStyle();
    [SerializeField] PipStyle vasiliPip = new PipStyle();
    [SerializeField] PipStyle gravityPip = new PipStyle();
    [SerializeField] PipStyle guidePip = new PipStyle();

    [Header("Fuel")]
    [Tooltip("World units below the camera anchor. The line does not rotate with the ship.")]
    [SerializeField] float fuelLabelGap = 2.4f;
    [SerializeField] float fuelFontSize = 8f;
    [SerializeField] Color fuelColor = new Color(0.22745098f, 0.627451f, 1f);

    [Header("Tether")]
    [Tooltip("How far from the nose a point can be latched. The radius is not drawn.")]
    [SerializeField] float tetherRange = 22f;
    [Tooltip("Half-angle of the forward arc, in degrees.")]
    [SerializeField] float tetherHalfAngle = 50f;
    [SerializeField] int maxTethers = 3;
    [Tooltip("How fast the hook flies out, in world units per second.")]
    [SerializeField] float tetherFlySpeed = 40f;
    [Tooltip("How fast a collectible rope shortens, in world units per second.")]
    [SerializeField] float tetherReelSpeed = 8f;
    [Tooltip("A collectible resolves once it is this close to the ship center.")]
    [SerializeField] float tetherCatchDistance = 0.75f;

    public int VSyncCount => vSyncCount;
    public int TargetFrameRate => targetFrameRate;
    public float FixedTimestep => fixedTimestep;
    public float MaximumDeltaTime => maximumDeltaTime;
    public bool ShowFpsOverlay => showFpsOverlay;
    public AudioClip Music => music;
    public ShipRig ShipPrefab => shipPrefab;
    public Vector2 FallbackSpawnPosition => fallbackSpawnPosition;
    public PipStyle ThrustPip => thrustPip;
    public PipStyle VasiliPip => vasiliPip;
    public PipStyle GravityPip => gravityPip;
    public PipStyle GuidePip => guidePip;
    public float FuelLabelGap => fuelLabelGap;
    public float FuelFontSize => fuelFontSize;
    public Color FuelColor => fuelColor;
    public float TetherRange => tetherRange;
    public float TetherHalfAngle => tetherHalfAngle;
    public int MaxTethers => maxTethers;
    public float TetherFlySpeed => tetherFlySpeed;
    public float TetherReelSpeed => tetherReelSpeed;
    public float TetherCatchDistance => tetherCatchDistance;
}
