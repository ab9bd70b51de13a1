using UnityEngine;

// Two contact suits spawned around the same gravity well, joined by a rope that
// crosses the edge of its ring. The outside suit fires outward, with the force
// that holds the pair on one circle, and the plume shows that push.
// Latches open on Update once either suit has been surveyed.
public class HolePair : MonoBehaviour
{
    const string LineShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";
    const float RopeWidth = 0.15f;
    const float PlumeWidth = 0.45f;
    const int RopeSortingOrder = 40;
    const int PlumeSortingOrder = 45;

    static Material sharedLineMaterial;
    static bool warnedLineShader;

    [SerializeField] GameObject cosmonaut;
    [Tooltip("World units between the suits. The rope crosses the outer edge of the ring.")]
    [SerializeField, Min(0.01f)] float tetherLength = 6f;
    [Tooltip("Degrees. Both suits spawn on this ray from the well, counterclockwise from +X.")]
    [SerializeField] float startAngle;
    [Tooltip("Share of the force that holds this orbit. 1 matches the pull.")]
    [SerializeField, Range(0f, 2f)] float thrustFraction = 1f;

    [SerializeField] string innerTitle = "Космонавт, внутри";
    [SerializeField, TextArea(2, 5)] string innerBody =
        "Внутри колодца, на дальнем конце троса. Его держит тяга напарника.";
    [SerializeField] string outerTitle = "Космонавт, снаружи";
    [SerializeField, TextArea(2, 5)] string outerBody =
        "За кольцом. Двигатель заклинило, тяги не хватает на притяжение.";

    [Tooltip("World units. The plume points at the hole, so the push is outward.")]
    [SerializeField, Min(0f)] float plumeLength = 4f;

    GravityWell well;
    Rigidbody2D innerBodyRb;
    Rigidbody2D outerBodyRb;
    TetherPoint innerPoint;
    TetherPoint outerPoint;
    Scannable innerScan;
    Scannable outerScan;
    LineRenderer rope;
    LineRenderer plume;

    // Orbital sum over inertia from the start, kept fixed for the whole hold.
    float omegaSq;

    // The jet force the outside suit fires this physics step.
    float thrust;
    bool burning;
    bool latchesOpen;

    void Start()
    {
        well = GetComponentInChildren<GravityWell>();
        if (cosmonaut == null || well == null)
        {
            Debug.LogWarning(name + " needs the cosmonaut prefab and a gravity well.", this);
            return;
        }

        float influence = well.InfluenceRadius;
        if (influence <= 0.01f)
        {
            Debug.LogWarning(name + " has a gravity well with no radius.", this);
            return;
        }

        float length = Mathf.Max(0.01f, tetherLength);

        // The rope both spans and crosses the edge, so its midpoint is the radius.
        float innerRadius = Mathf.Max(0.01f, influence - length * 0.5f);
        float outerRadius = innerRadius + length;

        float angle = startAngle * Mathf.Deg2Rad;
        Vector2 radial = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        Vector2 wellAt = (Vector2)well.transform.position;

        GameObject innerObject = Spawn(innerTitle, innerBody, wellAt + radial * innerRadius);
        GameObject outerObject = Spawn(outerTitle, outerBody, wellAt + radial * outerRadius);

        innerBodyRb = innerObject.GetComponent<Rigidbody2D>();
        outerBodyRb = outerObject.GetComponent<Rigidbody2D>();
        innerPoint = innerObject.GetComponent<TetherPoint>();
        outerPoint = outerObject.GetComponent<TetherPoint>();
        innerScan = innerObject.GetComponent<Scannable>();
        outerScan = outerObject.GetComponent<Scannable>();

        if (innerBodyRb == null || outerBodyRb == null)
        {
            Debug.LogWarning(name + " spawned a cosmonaut with no Rigidbody2D.", this);
            return;
        }

        // Uniform circular motion from the first step.
        float innerAccel = well.AccelerationAt(innerRadius);
        float outerAccel = well.AccelerationAt(outerRadius);
        // The first sum is of m·r, the second of m·a. Their ratio is
        // the ω² at which the pair's summed centripetal need equals its summed pull, so the joint
        // shares the difference between the two suits.
        float massRadiusSum = innerBodyRb.mass * innerRadius + outerBodyRb.mass * outerRadius;
        float massPullSum = innerBodyRb.mass * innerAccel + outerBodyRb.mass * outerAccel;
        // With zero masses ω is 0 and the suits start at rest.
        omegaSq = massRadiusSum > 0.0001f ? massPullSum / massRadiusSum : 0f;

        float omega = Mathf.Sqrt(Mathf.Max(0f, omegaSq));
        // Counterclockwise tangent. Both speeds use the same ω, so the rope starts neither
        // stretched nor slack.
        Vector2 tangent = new Vector2(-radial.y, radial.x);
        innerBodyRb.velocity = tangent * (omega * innerRadius);
        outerBodyRb.velocity = tangent * (omega * outerRadius);
        innerBodyRb.angularVelocity = 0f;
        outerBodyRb.angularVelocity = 0f;

        // To the centres of mass, not to the spawn points.
        float ropeLength = Vector2.Distance(innerBodyRb.worldCenterOfMass, outerBodyRb.worldCenterOfMass);
        DistanceJoint2D joint = outerObject.AddComponent<DistanceJoint2D>();
        joint.autoConfigureConnectedAnchor = false;
        joint.autoConfigureDistance = false;
        // Rigid in both directions, so the rope pushes as well as pulls and holds the spacing
        // fixed.
        joint.maxDistanceOnly = false;
        joint.enableCollision = false;
        joint.anchor = Vector2.zero;
        joint.connectedAnchor = Vector2.zero;
        joint.connectedBody = innerBodyRb;
        joint.distance = ropeLength;
        joint.breakForce = Mathf.Infinity;
        joint.breakTorque = Mathf.Infinity;

        burning = true;
        rope = CreateLine("Hole tether", RopeWidth,
            new Color(1f, 0.72f, 0.35f, 0.95f), RopeSortingOrder);
        plume = CreateLine("Hole plume", PlumeWidth,
            new Color(1f, 0.55f, 0.15f, 0.95f), PlumeSortingOrder);
        if (plume != null)
            plume.enabled = false;
    }

    GameObject Spawn(string title, string body, Vector2 at)
    {
        GameObject suit = Instantiate(cosmonaut, at, Quaternion.identity);
        suit.name = title;
        Scannable scan = suit.GetComponent<Scannable>();
        if (scan != null)
            scan.Describe(title, body);
        return suit;
    }

    void Update()
    {
        if (latchesOpen)
            return;

        if (innerScan == null || outerScan == null)
            return;

        // Either suit being discovered is enough. The latch opens once and never closes.
        if (!innerScan.Discovered && !outerScan.Discovered)
            return;

        if (innerPoint != null)
            innerPoint.OpenLatch();
        if (outerPoint != null)
            outerPoint.OpenLatch();
        latchesOpen = true;
    }

    void FixedUpdate()
    {
        // Start leaves burning false on any setup failure, so nothing here runs on a half-built
        // pair.
        if (!burning || well == null || outerBodyRb == null || innerBodyRb == null)
            return;

        Vector2 wellAt = (Vector2)well.transform.position;
        Vector2 innerOffset = innerBodyRb.worldCenterOfMass - wellAt;
        Vector2 outerOffset = outerBodyRb.worldCenterOfMass - wellAt;
        float innerDistance = innerOffset.magnitude;
        float outerRadius = outerOffset.magnitude;

        // Once the inner suit is a tether length beyond the ring, the burn stops for good. Nothing
        // sets burning back to true.
        if (innerDistance >= well.InfluenceRadius + tetherLength)
        {
            burning = false;
            thrust = 0f;
            return;
        }

        thrust = 0f;
        if (outerRadius <= 0.001f)
            return;

        float innerAccel = well.AccelerationAt(innerDistance);
        float outerAccel = well.AccelerationAt(outerRadius);
        // Pull left over after the circular motion at the fixed ω² is paid for. A positive value
        // means the pair would fall in, and the outward jet cancels that share.
        float netRadial =
            innerBodyRb.mass * (innerAccel - omegaSq * innerDistance) +
            outerBodyRb.mass * (outerAccel - omegaSq * outerRadius);

        // Only outward. Once the inertia matches the pull the orbit holds on its own
        // and this goes to nothing, so there is no inward pull left to cancel further.
        thrust = netRadial * thrustFraction;
        if (thrust <= 0f)
        {
            thrust = 0f;
            return;
        }

        // Radial and nothing else, so the push adds no spin to the pair.
        Vector2 radialOut = outerOffset / outerRadius;
        outerBodyRb.AddForce(radialOut * thrust);
    }

    void LateUpdate()
    {
        bool spawned = innerBodyRb != null && outerBodyRb != null;

        if (rope != null)
        {
            rope.enabled = spawned;
            if (spawned)
            {
                rope.SetPosition(0, innerBodyRb.worldCenterOfMass);
                rope.SetPosition(1, outerBodyRb.worldCenterOfMass);
            }
        }

        // thrust is written in FixedUpdate and only read here, so the plume shows the last physics
        // step's burn.
        bool burstOn = thrust > 0f && outerBodyRb != null && well != null;
        if (plume == null)
            return;

        plume.enabled = burstOn;
        if (!burstOn)
            return;

        Vector2 toHole = (Vector2)well.transform.position - outerBodyRb.worldCenterOfMass;
        float magnitude = toHole.magnitude;
        // Falls back to a fixed direction when the outer suit sits on the well, so the division is
        // skipped.
        Vector2 inward = magnitude > 0.001f ? toHole / magnitude : Vector2.down;

        Vector3 mouth = outerBodyRb.worldCenterOfMass;
        plume.SetPosition(0, mouth);
        plume.SetPosition(1, mouth + (Vector3)(inward * plumeLength));
    }

    void OnDestroy()
    {
        // The line objects are not parented to this one, so they must be destroyed by hand.
        if (rope != null)
            Destroy(rope.gameObject);
        if (plume != null)
            Destroy(plume.gameObject);
    }

    static LineRenderer CreateLine(string objectName, float width, Color color, int sortingOrder)
    {
        GameObject child = new GameObject(objectName)
        {
            hideFlags = HideFlags.DontSave
        };

        LineRenderer line = child.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = width;
        line.endWidth = width;
        line.numCapVertices = 4;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sortingOrder = sortingOrder;
        line.textureMode = LineTextureMode.Stretch;
        line.startColor = color;
        line.endColor = color;

        Material material = SharedLineMaterial();
        if (material != null)
            line.sharedMaterial = material;
        else
            line.enabled = false;

        return line;
    }

    // Shared across prefab instances so each HolePair reuses one material.
    static Material SharedLineMaterial()
    {
        if (sharedLineMaterial != null)
            return sharedLineMaterial;

        // URP's 2D Unlit reads vertex color.
        // The plain 3D Unlit shader ignores LineRenderer vertex colors, so it cannot paint this line.
        Shader shader = Shader.Find(LineShaderName);
        if (shader == null)
        {
            // The static flag means one warning per session, however many pairs ask.
            if (!warnedLineShader)
            {
                warnedLineShader = true;
                Debug.LogWarning("Hole tether is missing shader " + LineShaderName + ".");
            }
            return null;
        }

        sharedLineMaterial = new Material(shader);
        sharedLineMaterial.name = "Hole tether";
        // HideAndDontSave keeps the shared material alive across scenes and out of saved assets.
        // No code here ever destroys it.
        sharedLineMaterial.hideFlags = HideFlags.HideAndDontSave;
        sharedLineMaterial.mainTexture = Texture2D.whiteTexture;
        sharedLineMaterial.SetColor("_Color", Color.white);
        sharedLineMaterial.SetColor("_RendererColor", Color.white);
        return sharedLineMaterial;
    }
}
