/*
 * Holds tuning numbers in one asset that is loaded from Resources and cached in a static: the
 * starting delta-v, the civilian arrival radius, and three id-keyed lists for thruster force,
 * rigidbody mass and gravity wells. Callers read Current, then look up a row by id through
 * Thruster, Mass or Field. Each lookup returns false with a zero or null value when the id is
 * empty or absent. When several rows share an id, the first one wins, and a warning is logged once
 * per list and id.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "RockIt/Balance Config", fileName = "BalanceConfig")]
public class BalanceConfig : ScriptableObject
{
    [System.Serializable]
    public class ThrusterBalance
    {
        [SerializeField] string id;
        [Tooltip("Authored force, same unit as Thruster.thrustForce. The in-game lever multiplies this. It is not a speed.")]
        [SerializeField] float force;

        public string Id => id;
        public float Force => force;
    }

    [System.Serializable]
    public class MassBalance
    {
        [SerializeField] string id;
        [Tooltip("Rigidbody mass. A ship row is the sum of the pieces still on the hull.")]
        [SerializeField] float mass;

        public string Id => id;
        public float Mass => mass;
    }

    public enum WellKind { Field, Body }

    [System.Serializable]
    public class FieldBalance
    {
        [SerializeField] string id;
        [Tooltip("Field: linear falloff in world units. Body: inverse-square planet or moon, authored in 1:10 meters.")]
        [SerializeField] WellKind kind;
        [Header("Field")]
        [Tooltip("World-unit radius. Pull is pullAtCenter at the epicenter and the falloff curve at the edge. The default curve is zero there.")]
        [SerializeField] float radius = 20f;
        [Tooltip("Acceleration at the epicenter, meters per second squared. Applied as mass times this, so heavy and light bodies fall together.")]
        [SerializeField] float pullAtCenter = 8f;
        /// <summary>
        /// The default keys run from 1 at t=0 to 0 at t=1, with slope -1 at both ends, so the curve
        /// is a straight line: at distance 15 in a radius 20 field, t is 0.75 and the curve gives
        /// 0.25.
        /// </summary>
        [Tooltip("Horizontal axis is distance / radius. 1 at the epicenter and 0 at the edge is a linear fade to nothing.")]
        [SerializeField] AnimationCurve falloff = new AnimationCurve(
            new Keyframe(0f, 1f, -1f, -1f),
            new Keyframe(1f, 0f, -1f, -1f));
        [Tooltip("Field only, in world units. Inner edge for camera zoom. A body uses its body radius instead. Pull is unchanged.")]
        [SerializeField] float surfaceRadius;
        [Header("Body")]
        [Tooltip("Pull at the surface, real m/s squared. The Moon is 1.62. Gravity is not scaled.")]
        [SerializeField] float surfaceGravity = 1.62f;
        [Tooltip("Surface radius, 1:10 meters (WorldScale.MissionScale). The Moon is 173700. Must match the drawn dirt.")]
        [SerializeField] float bodyRadius = 173700f;
        [Tooltip("Pull stops here, 1:10 meters. The edge of the play area around this body.")]
        [SerializeField] float influenceRadius = 694800f;
        [Header("Camera")]
        [Tooltip("Inside this well the camera holds a zoom-out scaled to the well's size. Off leaves only the speed zoom.")]
        [SerializeField] bool cameraZoomsOut;
        [Header("Hole")]
        [Tooltip("Off means there is no hole. Delete radius is ignored.")]
        [SerializeField] bool hasDeleter;
        [Tooltip("World-unit radius of the hole. Used only when the hole is on. This is the deleter radius, not the pull radius.")]
        [SerializeField] float deleteRadius = 3f;

        public string Id => id;
        public WellKind Kind => kind;
        public float Radius => radius;
        public float SurfaceRadius => surfaceRadius;
        public float PullAtCenter => pullAtCenter;
        public AnimationCurve Falloff => falloff;
        public float SurfaceGravity => surfaceGravity;
        public float BodyRadius => bodyRadius;
        public float InfluenceRadius => influenceRadius;
        public bool CameraZoomsOut => cameraZoomsOut;
        public bool HasDeleter => hasDeleter;
        public float DeleteRadius => deleteRadius;
    }

    /// <summary>
    /// The load path is the type name, so the asset must be named BalanceConfig and sit in a
    /// Resources folder.
    /// </summary>
    const string ResourcePath = nameof(BalanceConfig);
    static BalanceConfig current;
    /// <summary>
    /// Lets a missing asset be reported once instead of on every read of Current.
    /// </summary>
    static bool missingLogged;

    [Header("Fuel")]
    [Tooltip("Engine budget at spawn, in 1:10 m/s (see WorldScale). A Moon landing plus ascent is about 1.2 km/s at this scale. Empty means attached engines apply nothing.")]
    [SerializeField] float startingDeltaV = 3000f;
    [Header("Civilians")]
    [Tooltip("World units. A civilian ship picks its next stop inside this distance of the one it is flying to.")]
    [SerializeField] float civArriveRadius = 12f;
    [SerializeField] ThrusterBalance[] thrusters = new ThrusterBalance[0];
    [SerializeField] MassBalance[] masses = new MassBalance[0];
    [SerializeField] FieldBalance[] fields = new FieldBalance[0];

    /// <summary>
    /// Keys join the list name and the id with a newline, so the same id in two different lists
    /// warns separately.
    /// </summary>
    static readonly HashSet<string> duplicateWarnings = new HashSet<string>();

    public float StartingDeltaV => startingDeltaV;
    public float CivArriveRadius => civArriveRadius;

    /// <summary>
    /// Loads lazily on the first read. When the asset is missing, current stays null and every
    /// later read calls Resources.Load again; only the error is held back after the first time.
    /// Callers must handle null.
    /// </summary>
    public static BalanceConfig Current
    {
        get
        {
            if (current != null) return current;
            current = Resources.Load<BalanceConfig>(ResourcePath);
            if (current == null && !missingLogged)
            {
                missingLogged = true;
                Debug.LogError($"No {nameof(BalanceConfig)} at Resources/{ResourcePath}.");
            }
            return current;
        }
    }

    /// <summary>
    /// Runs at subsystem registration, before any scene loads. It clears the cached asset, the
    /// missing flag and the warned keys, so a new play session starts without them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        current = null;
        missingLogged = false;
        duplicateWarnings.Clear();
    }

    void OnValidate()
    {
    }

    /// <summary>
    /// Scans every row rather than stopping at the first match, so later duplicates are still found
    /// and warned about. Null rows are skipped, and the id match is exact and case-sensitive. On
    /// false, force is 0.
    /// </summary>
    public bool Thruster(string id, out float force)
    {
        force = 0f;
        ThrusterBalance found = null;
        if (string.IsNullOrEmpty(id) || thrusters == null) return false;

        for (int i = 0; i < thrusters.Length; i++)
        {
            ThrusterBalance candidate = thrusters[i];
            if (candidate == null || candidate.Id != id) continue;
            if (found == null) found = candidate;
            else WarnDuplicate("thruster", id);
        }

        if (found == null) return false;
        force = found.Force;
        return true;
    }

    /// <summary>
    /// Same scan as Thruster, over the mass rows. On false, mass is 0, so callers should check the
    /// return value before using it.
    /// </summary>
    public bool Mass(string id, out float mass)
    {
        mass = 0f;
        MassBalance found = null;
        if (string.IsNullOrEmpty(id) || masses == null) return false;

        for (int i = 0; i < masses.Length; i++)
        {
            MassBalance candidate = masses[i];
            if (candidate == null || candidate.Id != id) continue;
            if (found == null) found = candidate;
            else WarnDuplicate("mass", id);
        }

        if (found == null) return false;
        mass = found.Mass;
        return true;
    }

    /// <summary>
    /// The out parameter itself holds the first match, so that row is kept and any later match only
    /// warns.
    /// </summary>
    public bool Field(string id, out FieldBalance field)
    {
        field = null;
        if (string.IsNullOrEmpty(id) || fields == null) return false;

        for (int i = 0; i < fields.Length; i++)
        {
            FieldBalance candidate = fields[i];
            if (candidate == null || candidate.Id != id) continue;
            if (field == null) field = candidate;
            else WarnDuplicate("field", id);
        }

        return field != null;
    }

    static void WarnDuplicate(string list, string id)
    {
        // HashSet.Add returns false for a key it has already seen, so each list and id pair warns
        // at most once until the statics are reset.
        if (!duplicateWarnings.Add($"{list}\n{id}")) return;
        Debug.LogWarning($"{nameof(BalanceConfig)} has more than one {list} named {id}. The first one is used.");
    }
}
