using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The grapple on the booted ship, driven by the player's keys, clicks and wheel.
/// BootConfig.json leaves the tether at its defaults: range 22, half angle 50, three ropes,
/// head 40 u/s, reel 8 u/s, catch 0.75. The grapple sits on "2a_body_upper 1", at (0, 0.6).
/// </summary>
public class TetherTests : TestWorld
{
    public TetherTests()
    {
        Physics2D.gravity = Vector2.zero;
    }

    static TetherPoint Point(string name, Vector2 at, params (string field, object value)[] fields)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        go.AddComponent<Rigidbody2D>();
        return Add<TetherPoint>(go, fields);
    }

    /// <summary>The key of the aim ("Tether aim") or of the release marker ("Tether release").</summary>
    static Transform Key(string marker) => GameObject.Find(marker).transform.Find("Key");

    static TextMeshPro Letter(string marker) => Key(marker).GetComponentInChildren<TextMeshPro>(true);

    static Vector2 Screen(Transform world) => Camera.main.WorldToScreenPoint(world.position);

    static DistanceJoint2D Rope(BootContext ctx) => ctx.Ship.GetComponentInChildren<DistanceJoint2D>();

    [Fact]
    public void EFiresTheHeadOutARopeHoldsTheTargetTheWheelPaysOutAndTheReleaseKeyLetsGo()
    {
        TetherPoint rock = null;
        BootContext ctx = Boot(() => rock = Point("Rock", new Vector2(0f, 6f)));
        Grapple grapple = ctx.Grapple;
        Assert.Equal("2a_body_upper 1", grapple.transform.parent.name);
        Vector2 muzzle = grapple.transform.position;

        // The ring over the target, the E key under it.
        SpriteRenderer ring = GameObject.Find("Tether aim").transform.Find("Ring").GetComponent<SpriteRenderer>();
        Assert.True(ring.enabled);
        Assert.Equal(rock.transform.position, ring.transform.position);
        Assert.True(Letter("Tether aim").enabled);
        Assert.Equal("E", Letter("Tether aim").text);

        // The head leaves at 40 u/s: three steps put it 2 units out, and no rope yet.
        Host.Press(KeyCode.E);
        Host.Frame();
        Host.Release(KeyCode.E);
        Host.Run(0.05f);
        LineRenderer line = grapple.GetComponentInChildren<LineRenderer>(true);
        Assert.Equal(2f, Vector2.Distance(muzzle, line.GetPosition(1)), 2);
        Assert.Null(Rope(ctx));

        // On arrival the rope holds the rock at the gap plus the slack (5.4 + 0.648), pulling only.
        Host.Run(0.15f);
        DistanceJoint2D joint = Rope(ctx);
        Assert.Same(rock.Body, joint.connectedBody);
        Assert.True(joint.maxDistanceOnly && joint.enabled);
        Assert.Equal(5.4f * 1.12f, joint.distance, 3);
        Assert.False(ring.enabled);

        // A rock drifting off drags the ship along once the line is taut.
        rock.Body.velocity = new Vector2(0f, 3f);
        Host.Run(1f);
        Rigidbody2D hull = ctx.Ship.transform.Find("Hull").GetComponent<Rigidbody2D>();
        Assert.True(hull.velocity.y > 0.5f);
        Assert.True(Vector2.Distance(grapple.transform.position, rock.Body.position) <= joint.distance + 0.01f);

        // The wheel: two notches out, then clamped to the catch distance and to twice the range.
        float held = joint.distance;
        Host.Scroll(2);
        Host.Frame();
        Assert.Equal(held + 1.5f, joint.distance, 3);
        Host.Scroll(-40);
        Host.Frame();
        Assert.Equal(0.75f, joint.distance, 3);
        Host.Scroll(80);
        Host.Frame();
        Assert.Equal(44f, joint.distance, 3);

        // The Q key sits over the held rock; a click on it lets go.
        Assert.Equal("Q", Letter("Tether release").text);
        Assert.True(Key("Tether release").position.y > rock.transform.position.y + 0.5f);
        Host.Click(Screen(Key("Tether release")));
        Host.Frame();
        Assert.Equal(0, grapple.LiveCount);
        Assert.Null(Rope(ctx));
        Assert.False(rock.IsOccupied);

        // A click on the E key fires again.
        Host.Frame();
        Host.Click(Screen(Key("Tether aim")));
        Host.Frame();
        Assert.Equal(1, grapple.LiveCount);
        Assert.True(rock.IsOccupied);
    }

    [Fact]
    public void TheNearestFreePointInTheConeAndRangeIsTakenNeverOneOutsideBehindOrTaken()
    {
        TetherPoint far = null, side = null, behind = null, near = null, next = null;
        BootContext ctx = Boot(() =>
        {
            far = Point("Far", new Vector2(0f, 22.8f));      // 22.2 from the grapple
            side = Point("Side", new Vector2(5f, 1.6f));     // 79° off the nose
            behind = Point("Behind", new Vector2(0f, -3f));
            near = Point("Near", new Vector2(4f, 5f));       // 42° off, 5.9 away
            next = Point("Next", new Vector2(-3f, 9f));      // 20° off, 8.9 away
        });

        Tap(KeyCode.E);
        Assert.True(near.IsOccupied);
        Assert.False(next.IsOccupied);
        Host.Run(0.5f);

        // Near is taken, so the next E goes to Next; after that nothing is left to fire at.
        Tap(KeyCode.E);
        Host.Run(0.5f);
        Tap(KeyCode.E);
        Host.Run(0.5f);
        Assert.Equal(2, ctx.Grapple.LiveCount);
        Assert.True(next.IsOccupied);
        Assert.False(far.IsOccupied || side.IsOccupied || behind.IsOccupied);
        Assert.False(GameObject.Find("Tether aim").transform.Find("Ring").GetComponent<SpriteRenderer>().enabled);
    }

    [Fact]
    public void APointThatRequiresAScanRefusesUntilTheScannerHasReadIt()
    {
        TetherPoint suit = null;
        BootContext ctx = Boot(() =>
        {
            suit = Point("Suit", new Vector2(0f, 6f), ("requiresScan", true));
            suit.gameObject.AddComponent<Scannable>();
        });

        Tap(KeyCode.E);
        Assert.Equal(0, ctx.Grapple.LiveCount);
        Assert.False(suit.IsOccupied);

        // S turns the beam on; the fill time is 2.2 s.
        Tap(KeyCode.S);
        Host.Run(2.5f);
        Assert.True(suit.GetComponent<Scannable>().Discovered);
        Tap(KeyCode.E);
        Assert.Equal(1, ctx.Grapple.LiveCount);
        Assert.True(suit.IsOccupied);
    }

    [Fact]
    public void NoMoreRopesThanTheSlotsQLetsGoOfTheNewestAndLosingControlDropsThemAll()
    {
        TetherPoint[] points = new TetherPoint[4];
        BootContext ctx = Boot(() =>
        {
            for (int i = 0; i < points.Length; i++) points[i] = Point("P" + i, new Vector2(0f, 3f + 2f * i));
        });
        Grapple grapple = ctx.Grapple;

        for (int i = 0; i < 4; i++)
        {
            Tap(KeyCode.E);
            Host.Run(0.4f);
        }
        Assert.Equal(3, grapple.LiveCount);
        Assert.False(points[3].IsOccupied);
        Assert.Equal(3, ctx.Ship.GetComponentsInChildren<DistanceJoint2D>().Length);

        Tap(KeyCode.Q);
        Assert.False(points[2].IsOccupied);
        Assert.True(points[1].IsOccupied);
        Assert.Equal(2, ctx.Ship.GetComponentsInChildren<DistanceJoint2D>().Length);

        // Another ship takes the controls: every rope goes.
        new GameObject("Other ship").AddComponent<ShipRig>().TakeControl();
        Host.Frame();
        Host.Frame();
        Assert.Equal(0, grapple.LiveCount);
        Assert.Empty(ctx.Ship.GetComponentsInChildren<DistanceJoint2D>());
        Assert.False(points[0].IsOccupied || points[1].IsOccupied);
    }

    [Fact]
    public void ACollectibleIsReeledInAndCaughtABarrelFillsTheTankAndAHomedOneSnapsHome()
    {
        TetherPoint barrel = null, crate = null;
        Transform home = null;
        BootContext ctx = Boot(() =>
        {
            barrel = Point("Barrel", new Vector2(0f, 8f), ("collectible", true), ("units", 4));
            Add<FuelBarrel>(barrel.gameObject, ("deltaV", 5000f));
            home = new GameObject("Dock").transform;
            home.position = new Vector3(30f, 30f, 0f);
            crate = Point("Crate", new Vector2(3f, 12f), ("collectible", true), ("home", home));
        });
        Fuel tank = ctx.Ship.GetComponent<Fuel>();
        float fuel = tank.Current;
        Collider2D hull = ctx.Ship.transform.Find("Hull").GetComponent<Collider2D>();

        // The barrel, nearest, is reeled at 8 u/s and passes through the hull meanwhile.
        Tap(KeyCode.E);
        Host.Run(0.2f);
        DistanceJoint2D joint = Rope(ctx);
        float before = joint.distance;
        Host.Run(0.5f);
        Assert.Equal(before - 4f, joint.distance, 0);
        Assert.True(Physics2D.GetIgnoreCollision(hull, barrel.GetComponent<Collider2D>()));

        // Reeled in to the nose, with the ship at rest, it comes within the catch distance of the
        // ship's centre, the Capsule: caught, counted, its Δv granted, the body gone.
        Host.Run(1f);
        Assert.True(barrel == null);
        Assert.Equal(4, ctx.Cargo.Count);
        Assert.True(tank.Current > fuel + 4000f);

        // Q lets go of the crate mid-reel and gives it back its collisions with the hull.
        Tap(KeyCode.E);
        Host.Run(0.5f);
        Collider2D box = crate.GetComponent<Collider2D>();
        Assert.True(Physics2D.GetIgnoreCollision(hull, box));
        Tap(KeyCode.Q);
        Assert.False(Physics2D.GetIgnoreCollision(hull, box));

        // Caught, the crate snaps to its dock, counts nothing and never latches again.
        Tap(KeyCode.E);
        Host.Run(2f);
        Assert.Equal((Vector2)home.position, crate.Body.position);
        Assert.Equal(RigidbodyType2D.Kinematic, crate.Body.bodyType);
        Assert.False(crate.CanLatch);
        Assert.Equal(4, ctx.Cargo.Count);
    }
}
