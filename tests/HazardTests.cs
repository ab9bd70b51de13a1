using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The deleter swallows bodies, the abyss ends a flight that leaves the play area,
/// and threats get a red ring.
/// </summary>
public class HazardTests : TestWorld
{
    static Deleter Hole(Vector2 at, params (string field, object value)[] fields)
    {
        GameObject go = new GameObject("Deleter");
        go.transform.position = at;
        return Add<Deleter>(go, fields);
    }

    static SpriteRenderer Disc(Deleter deleter) => deleter.GetComponentInChildren<SpriteRenderer>(true);

    /// <summary>A field row of the balance sheet as the serializer fills it.</summary>
    static BalanceConfig.FieldBalance FieldRow(string id, bool hole, float radius)
        => Row<BalanceConfig.FieldBalance>(("id", id), ("hasDeleter", hole), ("deleteRadius", radius));

    [Fact]
    public void ABodyCrossingTheHoleIsSeveredUnjoinedAnnouncedAndRemoved()
    {
        Joint2D own = null, tow = null;
        Rigidbody2D tug = null, kinematic = null, underneath = null;
        Deleter deleter = null;
        List<(GameObject body, bool severed, bool ownOn, bool towOn)> swallowed = new List<(GameObject, bool, bool, bool)>();
        Boot(() =>
        {
            // The ship spawns at the origin: its upper block (x -0.5 to 0.5, y 0.3 to 0.9) reaches
            // into this hole from the side, the hull below it and the capsule above it not.
            deleter = Hole(new Vector2(0.9f, 0.6f), ("radius", 0.45f));
            underneath = Loose("Core", new Vector2(0.9f, 0.6f));
            underneath.transform.SetParent(deleter.transform, true);
            kinematic = Loose("Buoy", new Vector2(1.1f, 0.7f));
            kinematic.bodyType = RigidbodyType2D.Kinematic;
            tug = Loose("Tug", new Vector2(4f, 1f));
            Deleter.Swallowed += go => swallowed.Add((go, go.GetComponent<ShipComponent>().IsDetached, own.enabled, tow.enabled));
        }, start: false);
        ShipRig ship = Bootstrapper.Context.Ship;
        Rigidbody2D upper = ship.transform.Find("2a_body_upper 1").GetComponent<Rigidbody2D>();
        own = upper.GetComponent<FixedJoint2D>();
        tow = tug.gameObject.AddComponent<DistanceJoint2D>();
        tow.connectedBody = upper;

        StartGame();

        (GameObject body, bool severed, bool ownOn, bool towOn) = Assert.Single(swallowed);
        Assert.Same(upper.gameObject, body);
        Assert.True(severed);
        Assert.False(ownOn);
        Assert.False(towOn);
        Assert.True(upper == null && own == null && tow == null);
        Assert.Equal(new[] { "Hull", "Capsule" }, ship.GetComponent<ShipAssembly>().Attached.Select(p => p.name));
        Assert.True(tug != null && kinematic != null && underneath != null && ship != null);
        // The disc is drawn the hole's size: 0.9 across.
        Assert.True(Disc(deleter).enabled);
        Assert.Equal(0.9f, Disc(deleter).bounds.size.x, 3);
    }

    [Fact]
    public void TheSheetSetsOrTurnsOffTheHoleAndCrewOnlyTakesOnlyCrewAndRubbish()
    {
        BalanceConfig sheet = ScriptableObject.CreateInstance<BalanceConfig>();
        Host.Set(sheet, "fields", new[] { FieldRow("pit", true, 2.5f), FieldRow("shut", false, 2.5f) });
        Host.AddAsset("BalanceConfig", sheet);
        Deleter pit = Hole(Vector2.zero, ("balanceId", "pit"), ("radius", 1f));
        // A scaled deleter still draws its disc at the hole's world size.
        pit.transform.localScale = new Vector3(2f, 2f, 1f);
        Deleter shut = Hole(new Vector2(20f, 0f), ("balanceId", "shut"));
        Hole(new Vector2(40f, 0f), ("crewOnly", true));
        Rigidbody2D inPit = Loose("Rock", new Vector2(2f, 0f));
        Rigidbody2D inShut = Loose("Rock", new Vector2(20f, 0f));
        Rigidbody2D crew = Loose("Cosmonaut", new Vector2(40f, 1f));
        crew.gameObject.AddComponent<Crew>();
        Rigidbody2D rubbish = Loose("Rubbish", new Vector2(41f, 0f));
        rubbish.gameObject.AddComponent<RubbishPass>();
        Rigidbody2D plain = Loose("Rock", new Vector2(39f, 0f));

        Host.Frame(Time.fixedDeltaTime);

        Assert.True(inPit == null && crew == null && rubbish == null);
        Assert.True(inShut != null && plain != null);
        Assert.Equal(5f, Disc(pit).bounds.size.x, 3);
        Assert.False(Disc(shut).enabled);
    }

    /// <summary>A play area 6 by 6 round <paramref name="at"/>: a trigger box with the Abyss.</summary>
    static void Area(Vector2 at)
    {
        GameObject go = new GameObject("Abyss");
        go.transform.position = at;
        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
        box.size = new Vector2(6f, 6f);
        box.isTrigger = true;
        go.AddComponent<Abyss>();
    }

    static TextMeshProUGUI ClosingLine() => Object.FindObjectsOfType<TextMeshProUGUI>().SingleOrDefault(t => t.text.Contains("abyss"));

    [Fact]
    public void FlyingOutOfThePlayAreaHoldsTheCameraAndEndsOnceTheShipIsOutOfView()
    {
        // The ship spawns inside the first area and outside the second, which must not set it off.
        Boot(() => { Area(Vector2.zero); Area(new Vector2(0f, -40f)); });
        Transform anchor = Bootstrapper.Context.Ship.CameraAnchor;
        Camera camera = Camera.main;

        Host.Press(KeyCode.W);
        for (int i = 0; i < 600 && Time.timeScale > 0f; i++) Host.Frame();

        // The camera followed the capsule, 1.2 ahead of the hull, up to the edge (the hull clears
        // y 3 at y 3.3) and held there, and the end came as the anchor left the top of the view,
        // before the four seconds ran out.
        Assert.Equal(0f, Time.timeScale);
        Assert.InRange(camera.transform.position.y, 4f, 4.4f);
        Assert.True(camera.WorldToViewportPoint(anchor.position).y > 1f);
        Assert.True(Time.time < 4f);
        TextMeshProUGUI line = ClosingLine();
        Assert.Equal("You have flown away into the eternal abyss.", line.text);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, line.canvas.renderMode);
        Vector3 stopped = anchor.position;
        Host.Frame();
        Assert.Equal(stopped, anchor.position);
    }

    [Fact]
    public void AShipDriftingOutSlowlyEndsTheFlightFourSecondsAfterLeaving()
    {
        Boot(() => Area(Vector2.zero));
        Transform anchor = Bootstrapper.Context.Ship.CameraAnchor;
        // A short burn: about 1 unit/s upward.
        Hold(KeyCode.W, 0.3f);
        // The hull leaves the area at y 3.3, the anchor 1.2 ahead of it.
        while (anchor.position.y <= 4.5f) Host.Frame();

        Host.Run(3.8f);
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(ClosingLine());
        Host.Run(0.4f);
        Assert.Equal(0f, Time.timeScale);
        Assert.NotNull(ClosingLine());
    }

    static Rigidbody2D Threatened(Rigidbody2D body) => body.GetComponent<ImportantRing>() is ImportantRing ring && ring.Threat ? body : null;

    [Fact]
    public void AFastBodyOnCourseGetsARedRingThatClearsWhenItTurnsAwayOrSlows()
    {
        Rigidbody2D rock = null, wide = null;
        Boot(() =>
        {
            rock = Loose("Rock", new Vector2(20f, 0f));
            wide = Loose("Stone", new Vector2(20f, 10f));
        });
        rock.velocity = wide.velocity = new Vector2(-10f, 0f);
        Host.Frame();
        Host.Frame();

        ImportantRing ring = rock.GetComponent<ImportantRing>();
        Assert.True(ring.Threat);
        SpriteRenderer drawn = GameObject.Find("Rock mark").transform.Find("Ring").GetComponent<SpriteRenderer>();
        Assert.True(drawn.enabled);
        Assert.Equal(Color.red, drawn.color);
        // Fast, but its course passes 10 units wide of the ship.
        Assert.Null(wide.GetComponent<ImportantRing>());

        rock.velocity = new Vector2(10f, 0f);
        Host.Frame();
        Assert.False(ring.Threat);
        rock.velocity = new Vector2(-10f, 0f);
        Host.Frame();
        Assert.True(ring.Threat);
        rock.velocity = new Vector2(-2f, 0f);
        Host.Frame();
        Assert.False(ring.Threat);
    }

    [Fact]
    public void AnotherShipIsOneVesselWithOneRingOverItsWholeHull()
    {
        Boot();
        ShipRig other = Object.Instantiate(Bootstrapper.Context.Config.ShipPrefab, new Vector3(-20f, 0f, 0f), Quaternion.identity);
        other.Launch(new Vector2(10f, 0f));
        Host.Frame();
        Host.Frame();

        Rigidbody2D[] blocks = other.GetComponentsInChildren<Rigidbody2D>();
        Rigidbody2D host = blocks.OrderBy(b => b.GetInstanceID()).First();
        Assert.Equal(new[] { host }, blocks.Where(b => Threatened(b) != null));
        // The hull (y -0.3 to 0.3), the upper block (0.3 to 0.9) and the capsule (0.9 to 1.5), 1 wide:
        // centre 0.6 up, to the far corner.
        ImportantRing ring = host.GetComponent<ImportantRing>();
        Assert.Equal(Mathf.Sqrt(0.5f * 0.5f + 0.9f * 0.9f), ring.Radius, 4);
        Transform drawn = GameObject.Find(host.name + " mark").transform;
        Assert.Equal(host.position.y + 0.6f, drawn.position.y, 3);

        other.Launch(new Vector2(-10f, 0f));
        Host.Frame();
        Assert.False(ring.Threat);
    }
}
