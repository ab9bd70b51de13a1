using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// What the HUD pips, the guide, an important ring and
/// a gravity well show (renderer and text state).
/// </summary>
public class PresentationTests : TestWorld
{
    /// <summary>An orthographic view of 5 units half-height, looking at a point.</summary>
    static Camera View(Vector2 at)
    {
        GameObject go = new GameObject("Main Camera");
        go.transform.position = new Vector3(at.x, at.y, -10f);
        Camera camera = go.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 5f;
        return camera;
    }

    static TextMeshPro Label(Component pip) => pip.GetComponentsInChildren<TextMeshPro>(true).Single();

    [Fact]
    public void APipShowsItsLabelAndValueAtItsRadiusAndHidesBelowItsThreshold()
    {
        GameObject ship = new GameObject("Ship");
        ship.transform.position = new Vector3(5f, 2f, 0f);
        Vector2 pull = new Vector2(0f, 1.5f);
        GravityDeltaV gravity = ship.AddComponent<GravityDeltaV>();
        gravity.ShowPip(ship.transform, new PipStyle(), 4f, () => pull);
        Host.Frame();

        TextMeshPro label = Label(gravity.Pip);
        Assert.True(label.enabled);
        Assert.Equal("Гравитация\n" + WorldScale.FormatSpeed(1.5f), label.text);
        // Up from the ship: tracking radius 4 plus the style's label gap 2.4.
        Assert.Equal(new Vector3(5f, 8.4f, 0f), label.transform.position, new Near(1e-3f));

        pull = new Vector2(0f, 0.01f);
        Host.Frame();
        Assert.False(label.enabled);

        // A loose rock in a field (8 at its centre) gets a pip of its Δv; handed on with no source,
        // the pip reads the next body's own Δv, none, and hides.
        GravityDeltaV.UseStyle(new PipStyle());
        new GameObject("Crater").AddComponent<GravityWell>();
        Rigidbody2D rock = Loose("Rock", new Vector2(5f, 0f));
        Host.Frame();
        Host.Frame();
        GravityDeltaV rockGravity = rock.GetComponent<GravityDeltaV>();
        Assert.True(Label(rockGravity.Pip).enabled);
        GravityDeltaV next = new GameObject("Next").AddComponent<GravityDeltaV>();
        rockGravity.HandPipTo(next, next.transform, null, null);
        Host.Frame();
        Assert.False(Label(next.Pip).enabled);

        // A ship of 3.5 whose mean field is under 0.001 counts as released, however heavy it is.
        GameObject faint = new GameObject("Faint");
        faint.SetActive(false);
        faint.transform.position = new Vector3(100f, 0f, 0f);
        Host.Set(faint.AddComponent<GravityWell>(), "balance.pullAtCenter", 0.0009f);
        faint.SetActive(true);
        GameObject heavy = new GameObject("Heavy");
        heavy.transform.position = new Vector3(105f, 0f, 0f);
        Block(heavy, "Hull", Vector2.zero, 2f);
        Block(heavy, "Engine", new Vector2(0f, -0.6f), 1.5f);
        heavy.AddComponent<ShipAssembly>();
        GravityDeltaV heavyGravity = heavy.AddComponent<GravityDeltaV>();
        Host.Frame();
        Host.Frame();
        Assert.NotNull(heavy.GetComponentInChildren<GravityPull>());
        Assert.Equal(Vector2.zero, heavyGravity.DeltaV);
    }

    [Fact]
    public void TwoTargetsOneWaySpreadToTheNextRingAndClearRemovesThePip()
    {
        GameObject ship = new GameObject("Ship");
        Guide guide = new GameObject("[HUD] Guide").AddComponent<Guide>();
        guide.Initialise(ship.transform, new PipStyle());
        Transform near = new GameObject("Near").transform, far = new GameObject("Far").transform;
        near.position = new Vector3(10f, 0f, 0f);
        far.position = new Vector3(30f, 1f, 0f);
        guide.Set(near, "Станция");
        guide.Set(far, "Восток");
        Host.Frame();

        TextMeshPro first = Label(guide.transform.Find("[HUD] Станция"));
        TextMeshPro second = Label(guide.transform.Find("[HUD] Восток"));
        // 10 units at 10.87 m and the mission scale of 418, shown as a tenth.
        Assert.Equal("Станция\n4544 м", first.text);
        // The style's ring is 3 and the label sits 2.4 past it; the second pip yields one step of 2.2.
        Assert.Equal(3f + 2.4f, first.transform.position.magnitude, 3);
        Assert.Equal(3f + 2.2f + 2.4f, second.transform.position.magnitude, 3);

        guide.Clear(far);
        Host.Frame();
        Assert.True(second == null);
        Assert.Null(guide.transform.Find("[HUD] Восток"));
        Assert.True(first != null && first.enabled);
    }

    [Fact]
    public void AnImportantRingDrawsItsRingAtItsRadiusAndItsTitleTowardTheView()
    {
        View(Vector2.zero);
        GameObject buoy = new GameObject("Buoy");
        buoy.transform.position = new Vector3(6f, 0f, 0f);
        ImportantRing ring = Add<ImportantRing>(buoy, ("important", true), ("title", "Буй"), ("radius", 3f));
        Host.Frame();

        SpriteRenderer drawn = Object.FindObjectsOfType<SpriteRenderer>().Single(r => r.name == "Ring");
        Assert.True(drawn.enabled);
        Assert.Equal(3f / ring.StrokeCenterRadius, drawn.transform.localScale.x, 4);
        Assert.Equal(new Vector3(6f, 0f, 0f), drawn.bounds.center, new Near(1e-3f));

        TextMeshPro title = Object.FindObjectsOfType<TextMeshPro>().Single(t => t.name == "Title");
        Assert.True(title.enabled);
        Assert.Equal("Буй", title.text);
        // Toward the camera at the origin: the edge at x = 3, then the 0.6 gap outward.
        Assert.Equal(new Vector3(2.4f, 0f, 0f), title.transform.position, new Near(1e-3f));
    }

    [Fact]
    public void AWellDrawsItsTintDashedRingAndEdgeLabelWhileTheRingCrossesTheView()
    {
        GravityWell well = new GameObject("Crater").AddComponent<GravityWell>();
        float radius = well.InfluenceRadius;
        Camera camera = View(new Vector2(radius, 0f));
        Host.Frame();

        SpriteRenderer tint = well.transform.Find("Tint").GetComponent<SpriteRenderer>();
        Assert.True(tint.enabled);
        Assert.Equal(2f * radius, tint.bounds.size.x, 3);

        MeshRenderer ring = well.transform.Find("Ring").GetComponent<MeshRenderer>();
        Mesh dashes = ring.GetComponent<MeshFilter>().sharedMesh;
        Assert.True(ring.enabled);
        Assert.True(dashes.triangles.Length >= 12 && dashes.triangles.Length % 6 == 0);
        Assert.InRange(dashes.vertices.Max(v => ((Vector2)v).magnitude), radius, radius + 1f);
        // Dashed: fewer quads than a closed loop of about one unit per segment would need.
        Assert.True(dashes.triangles.Length / 6 < Mathf.CeilToInt(2f * Mathf.PI * radius));

        TextMeshPro label = well.GetComponentsInChildren<TextMeshPro>(true).Single();
        Assert.True(label.enabled);
        Assert.Equal(well.SourceName + "\nконец " + WorldScale.FormatMissionDistance(radius), label.text);
        Assert.EndsWith(" м", label.text);

        camera.transform.position = new Vector3(radius * 3f, 0f, -10f);
        Host.Frame();
        Assert.False(label.enabled);
    }

    /// <summary>Vectors equal within a tolerance.</summary>
    sealed class Near : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        readonly float tolerance;
        public Near(float tolerance) { this.tolerance = tolerance; }
        public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
        public int GetHashCode(Vector3 v) => 0;
    }
}
