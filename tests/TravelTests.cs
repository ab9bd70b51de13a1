using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The transfer gate's route list takes the ship to another scene with its
/// carried Δv, and ShipRespawn swaps in a new ship that the HUD follows.
/// </summary>
public class TravelTests : TestWorld
{
    public TravelTests()
    {
        // The project's 2D physics settings: a space game has no global gravity.
        Physics2D.gravity = Vector2.zero;
    }

    /// <summary>
    /// The gate's routes as the scene file holds them: rows of the private nested Route class.
    /// </summary>
    static object[] Routes(params (string destination, string scene, float deltaV)[] rows)
        => rows.Select(r => Row(typeof(TransferGate).GetNestedType("Route", BindingFlags.NonPublic),
            ("destination", r.destination), ("sceneName", r.scene), ("deltaV", r.deltaV))).ToArray();

    /// <summary>
    /// Boots a scene whose gate well (radius 20, centred below the spawn, with the ship's anchor
    /// 1.2 above it inside) the ship leaves by
    /// holding W, with a second scene "Moon" whose spawn sits elsewhere.
    /// </summary>
    BootContext BootAtGate(params (string destination, string scene, float deltaV)[] routes)
    {
        Host.AddScene("Moon", () =>
        {
            SceneCamera();
            new GameObject("ShipSpawn").AddComponent<ShipSpawn>().transform.position = new Vector3(40f, 30f, 0f);
        });
        BootContext context = Boot(() =>
        {
            GameObject gate = new GameObject("Earth gate");
            gate.transform.position = new Vector3(0f, -18f, 0f);
            Add<TransferGate>(gate, ("routes", Routes(routes)));
        });
        context.Cargo.Add(3);
        return context;
    }

    static TextMeshProUGUI List() => GameObject.Find("[HUD] Transfer")?.GetComponentInChildren<TextMeshProUGUI>();

    /// <summary>Holds W until the route list opens.</summary>
    static void LeaveWell()
    {
        Host.Press(KeyCode.W);
        for (int i = 0; i < 600 && List() == null; i++) Host.Frame();
        Host.Release(KeyCode.W);
        Host.Frame();
    }

    [Fact]
    public void LeavingTheWellOpensTheRoutesAndADigitCarriesTheRestToTheRoutesScene()
    {
        BootContext context = BootAtGate(("Луна", "Moon", 1000f));
        ShipRig first = context.Ship;
        LeaveWell();
        Assert.Equal(0f, Time.timeScale);
        float tank = first.GetComponent<Fuel>().Current;
        Assert.Contains("Покидаем", List().text);
        Assert.Contains(WorldScale.FormatMetersPerSecond(tank), List().text);
        Assert.Contains("1   Луна   Δv " + WorldScale.FormatMetersPerSecond(1000f), List().text);

        Tap(KeyCode.Alpha1);
        Assert.Equal("Moon", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(tank - 1000f, context.CarriedDeltaV);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(first == null);
        Assert.NotNull(context.Ship);
        Assert.Equal(new Vector2(40f, 30f), (Vector2)context.Ship.transform.position);
        Assert.Equal(tank - 1000f, context.Ship.GetComponent<Fuel>().Current);
        Assert.Equal("Δv " + WorldScale.FormatMetersPerSecond(tank - 1000f),
            GameObject.Find("[HUD] Fuel").GetComponentInChildren<TextMeshPro>().text);
        Assert.Same(context.Ship.CameraAnchor, context.Camera.Target);
        Assert.Equal(3, context.Cargo.Count);
        Assert.Same(context.Root.GetComponent<Cargo>(), context.Cargo);
        Assert.Null(List());
    }

    [Fact]
    public void AnUnpaidRouteOrOneWithNoSceneStaysAndEscClosesAndUnfreezes()
    {
        BootContext context = BootAtGate(("Марс", "Moon", 99999f), ("Станция", "", 20f));
        ShipRig first = context.Ship;
        LeaveWell();
        float tank = first.GetComponent<Fuel>().Current;

        Tap(KeyCode.Alpha1);
        Assert.Contains("Не хватает Δv на Марс.", List().text);
        Assert.Equal(tank, first.GetComponent<Fuel>().Current);

        // A route with no scene warns and takes nothing from the tank.
        Tap(KeyCode.Alpha2);
        Assert.True(Logged(LogType.Warning, "[Travel] Станция has no scene."));
        Assert.Equal(tank, first.GetComponent<Fuel>().Current);
        Assert.Null(context.CarriedDeltaV);
        Assert.Equal("Test", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(0f, Time.timeScale);

        Tap(KeyCode.Escape);
        Assert.Null(List());
        Assert.Equal(1f, Time.timeScale);
        Assert.Same(first, context.Ship);
    }

    [Fact]
    public void LoadBeforeBootOrWithNoNameLogsAndLoadsNothing()
    {
        Host.AddScene("Moon", () => new GameObject("Moon marker"));
        Bootstrapper.Load("Moon");
        Host.Frame();
        Assert.True(Logged(LogType.Error, "[Boot] Cannot load a scene before boot finishes."));
        Assert.Null(GameObject.Find("Moon marker"));

        Boot();
        Bootstrapper.Load("");
        Host.Frame();
        Assert.True(Logged(LogType.Error, "[Boot] Cannot load a scene with no name."));
        Assert.Equal("Test", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void RestartLaunchesANewShipAtTheSpawnAndPointsTheHudAndGrappleAtIt()
    {
        // The spawn sits right of a body, so the ship starts on an orbit; a crate lies ahead of it.
        BootContext context = Boot(() =>
        {
            GravityWell well = Add<GravityWell>(new GameObject("Moon"), ("balance.kind", "Body"));
            GameObject spawn = new GameObject("ShipSpawn");
            spawn.transform.position = new Vector3(well.BodyRadius * 2f, 0f, 0f);
            Host.Set(spawn.AddComponent<ShipSpawn>(), "orbit", well);
            GameObject crate = new GameObject("Crate");
            crate.transform.position = spawn.transform.position + new Vector3(0f, 6f, 0f);
            crate.AddComponent<BoxCollider2D>();
            crate.AddComponent<Rigidbody2D>();
            crate.AddComponent<TetherPoint>();
        }, spawn: false);
        Assert.NotEqual(Vector2.zero, context.ShipSpawnVelocity);
        ShipRig old = context.Ship;
        Grapple oldGrapple = context.Grapple;
        Hold(KeyCode.W, 0.5f);
        Tap(KeyCode.E);
        Assert.Equal(1, oldGrapple.LiveCount);
        context.Guide.Set(GameObject.Find("Crate").transform, "Ящик");

        // Before Initialise a ShipRespawn does nothing.
        new GameObject("Stray").AddComponent<ShipRespawn>().Restart();
        Assert.Same(old, context.Ship);

        context.Root.GetComponent<ShipRespawn>().Restart();
        ShipRig ship = context.Ship;
        Assert.NotSame(old, ship);
        Assert.Same(ship, ShipRig.Controlled);
        Assert.Equal(0, oldGrapple.LiveCount);
        Assert.Equal(context.ShipSpawn.position, ship.transform.position);
        Assert.All(ship.GetComponentsInChildren<Rigidbody2D>(), b => Assert.Equal(context.ShipSpawnVelocity, b.velocity));
        Assert.Same(ship.CameraAnchor, context.Camera.Target);
        Assert.True(context.Grapple.transform.IsChildOf(ship.transform));

        // The levers drive the new ship's thrusters and S toggles its scanner.
        Host.Drag(GameObject.Find("[HUD] Thrust levers").GetComponentInChildren<UnityEngine.UI.Slider>(), 0.25f);
        Assert.Contains(ship.GetComponentsInChildren<Thruster>(), t => t.Level == 0.25f);
        Tap(KeyCode.S);
        Assert.True(ship.GetComponentInChildren<Scanner>().BeamOn);

        // One gravity pip; it, the inertia pip and the guide's mark sit on the new ship, and the
        // fuel readout reads its full tank.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<TrackingPip>(), p => p.name.EndsWith("gravity pip"));
        Vector3 anchor = ship.CameraAnchor.position;
        Assert.All(UnityEngine.Object.FindObjectsOfType<TrackingPip>(), p => Assert.Equal(anchor, p.transform.position));
        Assert.Equal("Δv " + WorldScale.FormatMetersPerSecond(ship.GetComponent<Fuel>().Current),
            GameObject.Find("[HUD] Fuel").GetComponentInChildren<TextMeshPro>().text);
        Assert.NotEqual(old.GetComponent<Fuel>().Current, ship.GetComponent<Fuel>().Current);
    }
}
