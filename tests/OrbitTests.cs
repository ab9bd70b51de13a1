using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Civilian traffic, the sputnik's parking orbit, the orbit keeper, the hole pair
/// and the rock belt.
/// </summary>
public class OrbitTests : TestWorld
{
    // The project's 2D physics settings: a space game has no global gravity.
    public OrbitTests() => Physics2D.gravity = Vector2.zero;

    /// <summary>A well on the object, its nested balance filled the way the serializer fills it.</summary>
    static GravityWell Well(GameObject go, params (string field, object value)[] balance)
    {
        go.SetActive(false);
        GravityWell well = go.AddComponent<GravityWell>();
        foreach ((string field, object value) in balance) Host.Set(well, "balance." + field, value);
        go.SetActive(true);
        return well;
    }

    /// <summary>A body well in world units: surface radius, surface gravity and influence radius.</summary>
    static GravityWell Moon(Vector2 at, float radius, float gravity, float influence)
    {
        GameObject go = new GameObject("Moon");
        go.transform.position = at;
        return Well(go, ("kind", "Body"), ("sourceName", "Moon"), ("surfaceGravity", WorldScale.ToMeters(gravity)),
            ("bodyRadius", radius * 4543.66f), ("influenceRadius", influence * 4543.66f));
    }

    static float Radius(Rigidbody2D body, GravityWell well) => Vector2.Distance(body.worldCenterOfMass, well.transform.position);

    static Vector2 Radial(Rigidbody2D body, GravityWell well) => (body.worldCenterOfMass - (Vector2)well.transform.position).normalized;

    [Fact]
    public void CiviliansSpawnAtTheActiveMarkersAndFlyToStopsBeyondTheArrivalRadius()
    {
        BalanceConfig config = ScriptableObject.CreateInstance<BalanceConfig>();
        Host.Set(config, "civArriveRadius", 20f);
        Host.AddAsset("BalanceConfig", config);
        GameObject civ = Host.Prefab("Civ");
        civ.AddComponent<Rigidbody2D>();
        civ.AddComponent<BoxCollider2D>();
        Add<Thruster>(Child(civ, "Engine", new Vector2(0f, -0.5f)), ("thrustForce", 5f));
        Boot(() =>
        {
            GameObject traffic = new GameObject("Traffic");
            // Four stops within 20 of each other, and one far off.
            foreach (Vector2 at in new[] { new Vector2(100f, 0f), new Vector2(110f, 0f), new Vector2(105f, 8f), new Vector2(105f, -8f) })
                Child(traffic, "Near", at);
            Child(traffic, "Far", new Vector2(170f, 0f));
            Child(traffic, "Closed", new Vector2(130f, 0f)).SetActive(false);
            Add<CivShipWaypoints>(traffic, ("shipPrefab", civ));
        });
        Host.Run(0.05f);

        // A ship at each open stop, each near one heading for the far one and burning.
        Thruster[] ships = Object.FindObjectsOfType<Thruster>().Where(t => t.transform.root.name == "Civ(Clone)").ToArray();
        Assert.Equal(5, ships.Length);
        Thruster far = ships.Single(t => t.Body.position.x > 150f), fromA = ships.Single(t => t.Body.position.x < 102f);
        Assert.All(ships.Where(t => t != far), t => Assert.True(Vector2.Angle(t.transform.up, new Vector2(170f, 0f) - t.Body.position) < 1f));
        Assert.True(Vector2.Angle(far.transform.up, Vector2.left) < 30f);
        Assert.True(fromA.IsThrusting && fromA.AppliedForce.x > 4.9f && fromA.Body.velocity.x > 0f);

        // Within 20 of the far stop it turns for one of those behind it.
        float distance = 0f;
        for (int i = 0; i < 600 && fromA.transform.up.x > 0f; i++)
        {
            distance = 170f - fromA.Body.position.x;
            Host.Frame();
        }
        Assert.True(fromA.transform.up.x < -0.9f);
        Assert.InRange(distance, 20f - fromA.Body.velocity.x * 0.04f, 20f);
    }

    [Fact]
    public void TheSputnikIsParkedJustOutsideTheInfluenceAtOrbitSpeedAndHeldThereByItsThruster()
    {
        GravityWell moon = null;
        Rigidbody2D hull = null, big = null;
        Thruster nozzle = null;
        Boot(() =>
        {
            moon = Moon(new Vector2(200f, 0f), 10f, 10f, 40f);
            GameObject loader = new GameObject("Loader");
            loader.transform.position = new Vector2(200f, 25f);
            hull = loader.AddComponent<Rigidbody2D>();
            loader.AddComponent<BoxCollider2D>().size = new Vector2(2f, 1f);
            nozzle = Add<Thruster>(Child(loader, "Nozzle", new Vector2(0f, -0.5f)), ("thrustForce", 5f));
            loader.AddComponent<SputnikOrbit>();

            // The same box scaled twice.
            GameObject scaled = new GameObject("Scaled");
            scaled.transform.position = new Vector2(175f, 0f);
            scaled.transform.localScale = new Vector3(2f, 2f, 1f);
            big = scaled.AddComponent<Rigidbody2D>();
            scaled.AddComponent<BoxCollider2D>().size = new Vector2(2f, 1f);
            Add<Thruster>(Child(scaled, "Nozzle", new Vector2(0f, -0.5f)), ("thrustForce", 5f));
            scaled.AddComponent<SputnikOrbit>();
        });

        // Influence 40, the box's corner 1.118 and the pad 1; √(g R² / r) = √(1000 / 42.118).
        float target = 40f + Mathf.Sqrt(1.25f) + 1f;
        // Scaled twice, the corner reaches 2.236.
        Assert.Equal(target + Mathf.Sqrt(1.25f), Vector2.Distance(big.position, moon.transform.position), 1);
        UnityEngine.Object.Destroy(big.gameObject);
        Vector2 radial = Radial(hull, moon);
        Assert.Equal(target, Radius(hull, moon), 1);
        Assert.Equal(Mathf.Sqrt(1000f / target), hull.velocity.magnitude, 2);
        Assert.True(Mathf.Abs(Vector2.Dot(hull.velocity.normalized, radial)) < 0.01f);
        Assert.True(Vector2.Angle(nozzle.transform.up, -radial) < 1f && nozzle.IsThrusting);

        // Half a lap later it still sits on its circle.
        float low = target, high = target;
        for (int i = 0; i < 30 * 60; i++)
        {
            Host.Frame();
            low = Mathf.Min(low, Radius(hull, moon));
            high = Mathf.Max(high, Radius(hull, moon));
        }
        Assert.True(Vector2.Dot(Radial(hull, moon), radial) < 0f);
        Assert.True(low > target - 0.3f && high < target + 0.3f);
    }

    /// <summary>
    /// A ship that is not the player's: a hull and an engine block on a fixed joint, launched,
    /// with its orbit keeper.
    /// </summary>
    static (OrbitKeep keep, Thruster nozzle, ShipComponent engine) Keeper(Vector2 at, float turn, Vector2 launch, float breakForce)
    {
        GameObject keeper = new GameObject("Keeper");
        keeper.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, turn));
        Rigidbody2D hull = Block(keeper, "Hull", Vector2.zero, 2f);
        Rigidbody2D engine = Block(keeper, "Engine", new Vector2(0f, -0.6f));
        FixedJoint2D joint = engine.gameObject.AddComponent<FixedJoint2D>();
        joint.connectedBody = hull;
        joint.breakForce = breakForce;
        Thruster nozzle = Nozzle(engine, "Nozzle", new Vector2(0f, -0.3f), KeyCode.W, 3f);
        keeper.AddComponent<ShipAssembly>();
        keeper.AddComponent<ShipRig>().Launch(launch);
        return (keeper.AddComponent<OrbitKeep>(), nozzle, engine.GetComponent<ShipComponent>());
    }

    [Fact]
    public void AnUnsteeredKeeperBurnsBrieflyBackTowardItsAltitudeAndStopsForGoodOnceItsNozzleBreaksOff()
    {
        GravityWell moon = null;
        (OrbitKeep keep, Thruster nozzle, ShipComponent engine) sturdy = default, loose = default;
        Boot(() =>
        {
            moon = Moon(new Vector2(300f, 0f), 10f, 25f, 100f);
            // Both at altitude 30 with 0.7 of the circular speed, so both sink well past the band.
            float speed = 0.7f * Mathf.Sqrt(2500f / 40f);
            sturdy = Keeper(new Vector2(300f, 40f), 0f, new Vector2(-speed, 0f), float.PositiveInfinity);
            // This one's engine joint gives way under the keeper's first correction, before it burns.
            loose = Keeper(new Vector2(300f, -40f), 180f, new Vector2(speed, 0f), 1f);
        });

        List<float> starts = new List<float>();
        float burnt = 0f;
        bool was = false;
        for (int i = 0; i < 27 * 60; i++)
        {
            Host.Frame();
            if (sturdy.nozzle.IsThrusting && !was) starts.Add(Time.time);
            if (sturdy.nozzle.IsThrusting && starts.Count == 1)
            {
                burnt += Time.deltaTime;
                // Too low: the nozzle was turned outward before it fired.
                Assert.True(Vector2.Angle(sturdy.nozzle.AppliedForce, Radial(sturdy.nozzle.Body, moon)) < 45f);
            }
            was = sturdy.nozzle.IsThrusting;
            if (starts.Count > 0 && Time.time > starts[0] + 0.05f)
                Assert.True(loose.engine.IsDetached && !loose.keep.enabled && !loose.nozzle.IsThrusting && loose.nozzle.AppliedForce == Vector2.zero);
        }
        // No look before 6 s; a burn lasts 0.15 s, and the drift is looked at again 6 s on.
        Assert.Equal(2, starts.Count);
        Assert.InRange(starts[0], 6f, 8f);
        Assert.InRange(burnt, 0.15f, 0.19f);
        Assert.True(starts[1] > starts[0] + 6f);
        Assert.False(loose.nozzle.HasEverThrusted);
        // Three hundred units out, the hulls' mass shapes are what they are at the origin.
        Assert.False(Logged(LogType.Warning, "zero inertia"));

        // From rest, a keeper whose engine carries its mass off its pivot turns onto the radial in one piece.
        Host.Reset();
        (OrbitKeep keep, Thruster nozzle, ShipComponent engine) still = default;
        Boot(() =>
        {
            Moon(new Vector2(300f, 0f), 10f, 25f, 100f);
            still = Keeper(new Vector2(340f, 0f), 0f, Vector2.zero, float.PositiveInfinity);
            still.engine.Body.centerOfMass = new Vector2(0.4f, 0f);
        });
        Rigidbody2D stillHull = still.keep.transform.Find("Hull").GetComponent<Rigidbody2D>();
        Assert.Equal(90f, Mathf.Abs(stillHull.rotation), 0);
        Assert.Equal(0.6f, Vector2.Distance(stillHull.position, still.engine.Body.position), 3);
    }

    [Fact]
    public void OrbitKeep_OnTheSteeredShipSetsItOnItsCircleFromRestButNeverTurnsIt()
    {
        GravityWell moon = null;
        Boot(() =>
        {
            moon = Moon(new Vector2(0f, -40f), 10f, 25f, 100f);
            Resources.Load<GameObject>("Ship").AddComponent<OrbitKeep>();
        });
        Rigidbody2D hull = ShipRig.Controlled.transform.Find("Hull").GetComponent<Rigidbody2D>();
        Rigidbody2D upper = ShipRig.Controlled.transform.Find("2a_body_upper 1").GetComponent<Rigidbody2D>();
        Rigidbody2D capsule = ShipRig.Controlled.transform.Find("Capsule").GetComponent<Rigidbody2D>();
        Assert.Equal(-Mathf.Sqrt(2500f / 40f), (2f * hull.velocity.x + upper.velocity.x + 0.5f * capsule.velocity.x) / 3.5f, 1);
        Assert.Equal(Mathf.Sqrt(2500f / 40f) / 40f * Mathf.Rad2Deg, hull.angularVelocity, 0);

        // Pushed a second outward by the player, it climbs past the band, and its nose keeps off the inward turn.
        Hold(KeyCode.W, 1f);
        float top = 0f;
        for (int i = 0; i < 15 * 60; i++)
        {
            Host.Frame();
            top = Mathf.Max(top, Radius(hull, moon));
            Assert.True(Vector2.Angle(hull.transform.up, Radial(hull, moon)) < 60f);
        }
        // Past the keeper's band of 15 above its altitude.
        Assert.True(top > 40f + 15f);
    }

    [Fact]
    public void TheHolePairCirclesOnItsRopeAcrossTheEdgeAndScanningOneSuitOpensBothLatches()
    {
        GameObject suit = Host.Prefab("Cosmonaut");
        suit.AddComponent<Rigidbody2D>();
        suit.AddComponent<CircleCollider2D>().radius = 0.4f;
        Add<TetherPoint>(suit, ("requiresScan", true));
        suit.AddComponent<Scannable>();
        Vector2 hole = new Vector2(0f, 36f);
        Boot(() =>
        {
            // A field of radius 20 pulling 1 at its centre, out of the ship's reach but not its scanner's.
            GameObject pair = new GameObject("Hole");
            pair.transform.position = hole;
            Well(pair, ("pullAtCenter", 1f));
            Add<HolePair>(pair, ("cosmonaut", suit), ("startAngle", 270f));
        });
        GameObject inner = GameObject.Find("Космонавт, внутри"), outer = GameObject.Find("Космонавт, снаружи");
        Rigidbody2D a = inner.GetComponent<Rigidbody2D>(), b = outer.GetComponent<Rigidbody2D>();
        // Down the ray, 3 either side of the edge; ω² = Σ m a / Σ m r = (1 · 3/20) / (17 + 23).
        float omega = Mathf.Sqrt(0.15f / 40f);
        Assert.True(Vector2.Distance(a.position, new Vector2(0f, 19f)) < 0.05f && Vector2.Distance(b.position, new Vector2(0f, 13f)) < 0.05f);
        Assert.Equal(17f * omega, a.velocity.x, 3);
        Assert.Equal(23f * omega, b.velocity.x, 3);
        Assert.Equal("Внутри колодца, на дальнем конце троса. Его держит тяга напарника.", inner.GetComponent<Scannable>().Body);
        DistanceJoint2D rope = outer.GetComponent<DistanceJoint2D>();
        Assert.True(rope.connectedBody == a && rope.distance == 6f && !rope.maxDistanceOnly);

        // The outer suit sits in the ship's scanner cone: S, and the beam fills it.
        Hold(KeyCode.S, 2.6f);
        Assert.True(outer.GetComponent<Scannable>().Discovered && !inner.GetComponent<Scannable>().Discovered);
        Assert.True(inner.GetComponent<TetherPoint>().CanLatch && outer.GetComponent<TetherPoint>().CanLatch);

        Host.Run(10f);
        Assert.Equal(17f, Vector2.Distance(a.position, hole), 1);
        Assert.Equal(23f, Vector2.Distance(b.position, hole), 1);
        Assert.Equal(omega * Time.time, Vector2.Angle(Vector2.down, b.position - hole) * Mathf.Deg2Rad, 1);

        // Knocked slower, the pull passes the orbit's need: the outer suit burns outward, its plume to the hole.
        a.velocity *= 0.8f;
        b.velocity *= 0.8f;
        Host.Run(1f);
        LineRenderer plume = GameObject.Find("Hole plume").GetComponent<LineRenderer>();
        Vector2 mouth = plume.GetPosition(0), tip = plume.GetPosition(1);
        Assert.True(plume.enabled && Vector2.Distance(mouth, b.worldCenterOfMass) < 0.1f);
        Assert.True(Vector2.Angle(tip - mouth, hole - mouth) < 1f && Mathf.Abs((tip - mouth).magnitude - 4f) < 0.01f);
        // Unpushed, the inner suit would be down to 7.5 by now.
        Host.Run(20f);
        Assert.InRange(Vector2.Distance(a.position, hole), 12f, 17f);
    }

    [Fact]
    public void TheRockBeltSpawnsSeededRocksOnCircularOrbitsBetweenItsRadii()
    {
        GameObject rock = Host.Prefab("Rock");
        rock.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
        rock.AddComponent<Rigidbody2D>().mass = 2f;
        rock.AddComponent<CircleCollider2D>().radius = 0.5f;
        rock.AddComponent<Scannable>();
        GravityWell moon = null;
        Boot(() =>
        {
            moon = Moon(new Vector2(0f, 300f), 10f, 10f, 120f);
            // The inner radius lies under the surface, so the belt starts at the surface.
            Add<RockBelt>(moon.gameObject, ("rockPrefab", rock), ("count", 12), ("innerRadius", 5f), ("outerRadius", 40f), ("scanBody", "Камень."));
            // A field well fills no belt.
            Add<RockBelt>(new GameObject("Anomaly"), ("rockPrefab", rock));
        });
        Assert.True(Logged(LogType.Warning, "Anomaly needs a rock prefab and a body well"));

        Rigidbody2D[] rocks = Object.FindObjectsOfType<Rigidbody2D>().Where(r => r.name.StartsWith("Астероид ")).OrderBy(r => int.Parse(r.name.Substring(9))).ToArray();
        Assert.Equal(Enumerable.Range(1, 12).Select(i => "Астероид " + i), rocks.Select(r => r.name));
        // The seed's draws per rock: angle, share of the area between the radii, scale, spin.
        System.Random seeded = new System.Random(7);
        foreach (Rigidbody2D r in rocks)
        {
            float angle = (float)seeded.NextDouble() * 2f * Mathf.PI, share = (float)seeded.NextDouble(), scale = Mathf.Lerp(0.6f, 2.2f, (float)seeded.NextDouble());
            seeded.NextDouble();
            Vector2 offset = r.position - (Vector2)moon.transform.position;
            Assert.Equal(Mathf.Sqrt(Mathf.Lerp(100f, 1600f, share)), offset.magnitude, 1);
            Assert.True(Vector2.Angle(offset, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))) < 1f);
            Assert.Equal(1.5f * scale, r.transform.localScale.x, 3);
            Assert.Equal(2f * scale * scale, r.mass, 3);
            Assert.Equal(moon.OrbitSpeedAt(offset.magnitude), r.velocity.magnitude, 2);
            Assert.Equal(90f, Vector2.SignedAngle(offset, r.velocity), 0);
            Assert.Equal(("Астероид", "Камень."), (r.GetComponent<Scannable>().Title, r.GetComponent<Scannable>().Body));
        }
        // The moon's pull holds each on its circle.
        float[] radii = rocks.Select(r => Radius(r, moon)).ToArray();
        Host.Run(10f);
        Assert.All(rocks, (r, i) => Assert.InRange(Radius(r, moon), radii[i] - 0.3f, radii[i] + 0.3f));
    }
}
