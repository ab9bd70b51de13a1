using UnityEngine;
using Xunit;

/// <summary>
/// Gravity wells pull the bodies inside them, and an explosion pushes the bodies
/// around it and goes.
/// </summary>
public class PhysicsTests : TestWorld
{
    /// <summary>
    /// A well with its nested balance filled the way the serializer fills it, then woken.
    /// </summary>
    static GravityWell Well(string name, Vector2 at, params (string field, object value)[] balance)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        GravityWell well = go.AddComponent<GravityWell>();
        foreach ((string field, object value) in balance) Host.Set(well, "balance." + field, value);
        go.SetActive(true);
        return well;
    }

    [Fact]
    public void WellsPullTheBodiesInsideTowardTheirCentreByTheStrongestPullOncePerStep()
    {
        // A field with its authored values: radius 20, 8 at the centre, fading linearly to the rim.
        Well("Anomaly", Vector2.zero);
        // A body well: surface 5 units, surface gravity 10 units/s², influence 40 units.
        Well("Moon", new Vector2(30f, 0f), ("kind", "Body"), ("sourceName", "Moon"),
            ("surfaceGravity", WorldScale.ToMeters(10f)), ("bodyRadius", 5f * 4543.66f), ("influenceRadius", 40f * 4543.66f));
        // In both: the field's 8 * (1 - 5/20) = 6 beats the moon's 10 * (5/25)² = 0.4, and only it applies.
        Rigidbody2D inField = Loose("Probe", new Vector2(5f, 0f), 2f);
        // The moon's alone: 10 * (5/10)² = 2.5, whatever the mass.
        Rigidbody2D inMoon = Loose("Rock", new Vector2(30f, 10f), 3f);
        Rigidbody2D outside = Loose("Far", new Vector2(0f, -80f), 1f);
        float dt = Time.fixedDeltaTime;

        Host.Frame(dt);
        Assert.Equal(-6f * dt, inField.velocity.x, 4);
        Assert.Equal(0f, inField.velocity.y, 4);
        Assert.Equal(-2.5f * dt, inMoon.velocity.y, 4);
        Assert.Equal(0f, inMoon.velocity.x, 4);
        Assert.Equal(Vector2.zero, outside.velocity);
        Assert.Equal("Gravity", inField.GetComponent<GravityPull>().SourceName);

        // The next step adds one more step's pull, not two.
        Host.Frame(dt);
        Assert.Equal(-12f * dt, inField.velocity.x, 3);
        Assert.Equal(-5f * dt, inMoon.velocity.y, 3);
        Assert.True(inField.position.x < 5f && inMoon.position.y < 10f);
    }

    [Fact]
    public void AnExplosionPushesTheBodiesInItsRadiusWithTheFalloffImpulseAndRemovesItself()
    {
        GameObject prefab = Host.Prefab("Explosion");
        ExplosionEffect effect = prefab.AddComponent<ExplosionEffect>();
        GameObject ring = new GameObject("Ring");
        ring.transform.SetParent(prefab.transform, false);
        Host.Set(effect, "ringVisual", ring.AddComponent<SpriteRenderer>());

        // Radius 2.5, 30 at the centre and 0 at the edge: 15 at 1.25, 6 at 2.
        Rigidbody2D near = Loose("Near", new Vector2(1.25f, 0f), 1f);
        near.gameObject.AddComponent<BoxCollider2D>();
        Rigidbody2D heavy = Loose("Heavy", new Vector2(0f, -2f), 2f);
        Rigidbody2D far = Loose("Far", new Vector2(4f, 0f), 1f);

        GameObject boom = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        Host.Frame();

        // A body with two colliders gets one impulse.
        Assert.Equal(15f, near.velocity.x, 3);
        Assert.Equal(0f, near.velocity.y, 3);
        Assert.Equal(-3f, heavy.velocity.y, 3);
        Assert.Equal(Vector2.zero, far.velocity);

        Host.Run(0.3f);
        Assert.True(boom != null);
        Assert.True(near.position.x > 5f && heavy.position.y < -2.5f);
        Assert.True(boom.transform.Find("Ring").localScale.x > 2f);
        Host.Run(0.2f);
        Assert.True(boom == null);
        Assert.Equal(15f, near.velocity.x, 3);
    }
}
