/*
 * Boots the flight scene with the ship prefab through Fly and starts the game. Keys, lever drags
 * and host frames then check thrust, spin damping, fuel spend, lever values, breaking blocks, mass
 * rows and the camera. Fly lets a test change the prefab or add to the scene, and returns the boot
 * context whose Ship, Camera, ThrustLevers and FuelReadout the tests read. Sheet registers a
 * BalanceConfig that holds a single field before Fly, so the boot finds it. Another makes a second
 * ship from the same prefab, which the keys do not steer.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Flight controls, fuel, thrust levers, ship assembly and the camera, from the boot
/// with the player's keys and levers.
/// </summary>
public class FlightTests : TestWorld
{
    /// <summary>
    /// TestWorld's boot, with the ship prefab as these scenes hold it: ShipPhysics on each block,
    /// and whatever <paramref name="ship"/> adds.
    /// </summary>
    static BootContext Fly(Action<ShipRig> ship = null, Action scene = null)
    {
        // ShipPrefab registers the prefab. Anything added here is on every ship made from it,
        // including those from Another.
        ShipRig rig = ShipPrefab();
        foreach (Rigidbody2D block in rig.GetComponentsInChildren<Rigidbody2D>()) block.gameObject.AddComponent<ShipPhysics>();
        ship?.Invoke(rig);
        Host.AddScene("Test", () =>
        {
            SceneCamera();
            new GameObject("ShipSpawn").AddComponent<ShipSpawn>();
            scene?.Invoke();
        });
        // One frame runs the boot up to the menu, and StartGame then leaves the menu, so each test
        // begins in live flight.
        Host.Start("Test");
        Host.Frame();
        StartGame();
        return Bootstrapper.Context;
    }

    /// <summary>A booster (X, force 20) on the upper block, whose joint gives at a force of 5.</summary>
    static void Breakable(ShipRig rig)
    {
        // The block named 2a_body_upper 1 under the rig.
        Rigidbody2D upper = Block(rig, "2a_body_upper 1");
        // A booster fired by X with force 20, placed at local (0, -0.3).
        Nozzle(upper, "Booster", new Vector2(0f, -0.3f), KeyCode.X, 20f);
        // A force of 20 against a break force of 5 means the joint gives on the first burn.
        upper.GetComponent<FixedJoint2D>().breakForce = 5f;
    }

    static Rigidbody2D Block(ShipRig ship, string name) => ship.transform.Find(name).GetComponent<Rigidbody2D>();

    /// <summary>
    /// Searches inactive thrusters too; First throws if no thruster has that name.
    /// </summary>
    static Thruster Jet(ShipRig ship, string name) => ship.GetComponentsInChildren<Thruster>(true).First(t => t.name == name);

    /// <summary>
    /// Placed at (20, 0, 0), away from the first ship.
    /// </summary>
    static ShipRig Another() => Object.Instantiate(Bootstrapper.Context.Config.ShipPrefab, new Vector3(20f, 0f, 0f), Quaternion.identity);

    static void Sheet(string field, object rows)
    {
        BalanceConfig sheet = ScriptableObject.CreateInstance<BalanceConfig>();
        Host.Set(sheet, field, rows);
        Host.AddAsset("BalanceConfig", sheet);
    }

    /// <summary>
    /// A lever's caption is the name of its row object, and its plate is the text under that row's
    /// Value/Text.
    /// </summary>
    static Slider Lever(string caption) => GameObject.Find(caption).GetComponentInChildren<Slider>();

    static string Plate(string caption) => GameObject.Find(caption).transform.Find("Value/Text").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void AHeldKeyFiresItsThrusterOnTheSteeredShipOnlyAndSpinIsDamped()
    {
        ShipRig ship = Fly().Ship;
        Thruster main = Jet(ship, "MainThruster"), left = Jet(ship, "LeftThruster");
        Thruster idle = Jet(Another(), "MainThruster");

        Host.Press(KeyCode.W);
        Host.Run(0.5f);
        Assert.True(main.IsThrusting);
        // 10 is the force at the default level; the lever test below shows level 2.5 giving 25.
        Assert.Equal(10f, main.AppliedForce.y, 4);
        Assert.True(main.Body.velocity.y > 1f);
        // The second ship shares the prefab but is not steered, so W leaves it idle and at rest.
        Assert.False(idle.IsThrusting);
        Assert.Equal(Vector2.zero, idle.Body.velocity);
        Host.Release(KeyCode.W);

        // The left nozzle sits off the centre of mass: it turns the ship clockwise.
        Hold(KeyCode.A, 0.3f);
        float spin = left.Body.angularVelocity;
        // In 2D a negative angular velocity is clockwise, and after 0.3 s of A it must be past
        // -10.
        Assert.True(spin < -10f);
        Host.Run(1f);
        // A second of coasting keeps 75 to 95 percent of the spin: it is damped but not stopped.
        Assert.InRange(left.Body.angularVelocity / spin, 0.75f, 0.95f);

        // An outside burn needs no key.
        idle.SetPilotBurn(true);
        Host.Run(0.5f);
        Assert.True(idle.IsThrusting);
        Assert.True(idle.Body.velocity.y > 1f);
    }

    [Fact]
    public void BurnsSpendDeltaVAgainstTheMassUntilThePartialLastStepAndABarrelRefills()
    {
        // A startingDeltaV of 30 is less than three steps of about 10.59 (31.77), so the third
        // step can only be partial.
        Sheet("startingDeltaV", 30f);
        BootContext ctx = Fly(scene: () => new GameObject("Barrel").AddComponent<FuelBarrel>());
        Fuel fuel = ctx.Ship.GetComponent<Fuel>();
        Thruster main = Jet(ctx.Ship, "MainThruster");
        TextMeshPro readout = ctx.FuelReadout.GetComponentInChildren<TextMeshPro>();
        float dt = Time.fixedDeltaTime;
        // Force 10 on the hull's mass of 3.5: about 10.59 a step.
        float step = 10f / 3.5f * dt * WorldScale.MetersPerUnit * WorldScale.MissionTime;

        Host.Press(KeyCode.W);
        Host.Frame(dt);
        Host.Frame(dt);
        // After two frames one full step has been spent: 30 minus about 10.59 leaves about 19.41.
        Assert.Equal(30f - step, fuel.Current, 3);
        Assert.Equal("Δv " + WorldScale.FormatMetersPerSecond(fuel.Current), readout.text);
        // The readout is Δv followed by the value as WorldScale formats it, and it sits below the
        // camera anchor.
        Assert.True(readout.transform.position.y < ctx.Ship.CameraAnchor.position.y);

        // The third step has only what is left, and the throttle cuts the push to that share.
        Host.Frame(dt);
        Host.Frame(dt);
        Assert.Equal(0f, fuel.Current);
        // The partial step's share: 30 - 2 × 10.59 ≈ 8.82 is left, and 8.82 / 10.59 of the force
        // 10 is about 8.33.
        Assert.Equal(10f * (30f - 2f * step) / step, main.AppliedForce.y, 3);
        // One more frame with an empty tank gives no thrust and no applied force, and the readout
        // shows 0,0 with a comma.
        Host.Frame(dt);
        Assert.False(main.IsThrusting);
        Assert.Equal(Vector2.zero, main.AppliedForce);
        Assert.Equal("Δv 0,0 м/с", readout.text);

        // Grant fills the tank to 20000.
        Object.FindObjectOfType<FuelBarrel>().Grant();
        Assert.Equal(20000f, fuel.Current);
        Host.Frame(dt);
        Host.Frame(dt);
        Assert.True(main.IsThrusting);
        // The readout shows this larger value with no decimal part.
        Assert.Equal("Δv 1999 м/с", readout.text);
    }

    [Fact]
    public void ATankRefusesASpendPastItsContentsAndWithoutAnAssemblyStaysShut()
    {
        Fuel fuel = new GameObject("Tank").AddComponent<Fuel>();
        fuel.Initialise(100f);
        // Spending more than the contents or less than zero is refused and leaves the tank as it
        // was.
        Assert.False(fuel.Spend(150f));
        Assert.False(fuel.Spend(-5f));
        Assert.Equal(100f, fuel.Current);
        // A spend of exactly the contents succeeds and empties the tank.
        Assert.True(fuel.Spend(100f));
        Assert.True(fuel.IsEmpty);

        fuel.Initialise(100f);
        // With no ShipAssembly on its object the tank keeps its throttle at 0 and logs a warning
        // naming the missing assembly.
        Host.Run(0.1f);
        Assert.Equal(0f, fuel.Throttle);
        Assert.True(Logged(LogType.Warning, "no ShipAssembly"));
    }

    [Fact]
    public void TheLeversSetTheirThrustersLevelAndTheMassLeverScalesTheHull()
    {
        BootContext ctx = Fly();
        Thruster main = Jet(ctx.Ship, "MainThruster");
        ShipAssembly assembly = ctx.Ship.GetComponent<ShipAssembly>();
        RectTransform panel = (RectTransform)ctx.ThrustLevers.transform.Find("Levers");
        // The lever rows sit under the Levers child in this order, and the panel's anchorMin is
        // (1, 0), its parent's lower right corner.
        Assert.Equal(new[] { "Левый", "Правый", "Двигатель", "Масса" },
            Enumerable.Range(0, panel.childCount).Select(i => panel.GetChild(i).name));
        Assert.Equal(new Vector2(1f, 0f), panel.anchorMin);

        Host.Drag(Lever("Двигатель"), 2.5f);
        // Level 2.5 shows as 25.00 on the main plate, while the left plate still shows its own
        // value, 5.00.
        Assert.Equal(2.5f, main.Level);
        Assert.Equal("25.00", Plate("Двигатель"));
        Assert.Equal("5.00", Plate("Левый"));
        Host.Press(KeyCode.W);
        Host.Frame();
        Host.Frame();
        // Held for two frames, the main thruster pushes 10 × 2.5 = 25.
        Assert.Equal(25f, main.AppliedForce.y, 3);
        Host.Release(KeyCode.W);

        Host.Drag(Lever("Масса"), 2f);
        // A mass scale of 2 doubles the assembly's 3.5 to 7, and the plate shows it with three
        // decimals.
        Assert.Equal(2f, assembly.MassScale);
        Assert.Equal(7f, assembly.Mass, 4);
        Assert.Equal("7.000", Plate("Масса"));

        // Retargeted, the levers steer the other ship with their values and leave the first alone.
        ShipRig other = Another();
        ctx.ThrustLevers.Retarget(other);
        Thruster otherMain = Jet(other, "MainThruster");
        // The other ship takes the levers' current values as soon as it is retargeted, so its main
        // thruster is already at 2.5.
        Assert.Equal(2.5f, otherMain.Level);
        Host.Drag(Lever("Двигатель"), 4f);
        Assert.Equal(4f, otherMain.Level);
        Assert.Equal(2.5f, main.Level);
        Host.Drag(Lever("Масса"), 0.5f);
        // Scale 0.5 on the other ship's 3.5 gives 1.75, while the first ship keeps its 7.
        Assert.Equal(1.75f, other.GetComponent<ShipAssembly>().Mass, 4);
        Assert.Equal(7f, assembly.Mass, 4);
        Assert.Equal("1.750", Plate("Масса"));
    }

    [Fact]
    public void ABrokenOffOrDestroyedBlockLeavesTheHullWithItsVelocityAndStopsDrawingFuel()
    {
        BootContext ctx = Fly(Breakable);
        ShipAssembly assembly = ctx.Ship.GetComponent<ShipAssembly>();
        Fuel fuel = ctx.Ship.GetComponent<Fuel>();
        Rigidbody2D hull = Block(ctx.Ship, "Hull"), upper = Block(ctx.Ship, "2a_body_upper 1");
        Thruster booster = upper.GetComponentInChildren<Thruster>();
        // While joined, the hull and the upper block ignore each other's collisions, and the
        // assembly weighs 3.5.
        Assert.True(Physics2D.GetIgnoreCollision(hull.GetComponent<Collider2D>(), upper.GetComponent<Collider2D>()));
        Assert.Equal(3.5f, assembly.Mass);

        // The booster pulls harder than the joint holds: it snaps on the first burn.
        Host.Press(KeyCode.X);
        Host.Frame();
        Host.Frame();
        Host.Release(KeyCode.X);
        Host.Frame();
        // Broken off, the block has no parent, its mass leaves the assembly (3.5 down to 2.5), and
        // it collides with the hull again.
        Assert.Null(upper.transform.parent);
        Assert.Equal(2.5f, assembly.Mass);
        Assert.False(Physics2D.GetIgnoreCollision(hull.GetComponent<Collider2D>(), upper.GetComponent<Collider2D>()));
        Vector2 velocity = upper.velocity;
        float y = upper.position.y;
        Assert.True(velocity.y > 0.1f);
        Host.Run(0.5f);
        // Nothing changes the loose block's velocity, and in 0.5 s it rises by more than 0.4 s of
        // that velocity.
        Assert.Equal(velocity.y, upper.velocity.y, 4);
        Assert.True(upper.position.y > y + 0.4f * velocity.y);

        // Loose, it burns on without touching the ship's tank.
        float tank = fuel.Current;
        Host.Press(KeyCode.X);
        Host.Run(0.3f);
        Assert.True(booster.IsThrusting);
        // The loose booster spends nothing from the ship's Fuel.
        Assert.Equal(tank, fuel.Current);
        Host.Release(KeyCode.X);

        // A destroyed block severs too.
        ShipRig other = Another();
        ShipAssembly otherAssembly = other.GetComponent<ShipAssembly>();
        // One frame after the block of the second ship is destroyed, that ship weighs 2.5 and has
        // two attached blocks left.
        Object.Destroy(Block(other, "2a_body_upper 1").gameObject);
        Host.Frame();
        Assert.Equal(2.5f, otherAssembly.Mass);
        Assert.Equal(2, otherAssembly.Attached.Count);
    }

    [Fact]
    public void MassRowsScaleTheHullToTheRowAndSetABodysMass()
    {
        // The ship row at 6 is for the assembly, and the rock row at 4 is for a lone body with
        // BalanceMass.
        Sheet("masses", new[]
        {
            Row<BalanceConfig.MassBalance>(("id", "ship"), ("mass", 6f)),
            Row<BalanceConfig.MassBalance>(("id", "rock"), ("mass", 4f)),
        });
        Rigidbody2D rock = null;
        // The balanceId is set on the prefab, so the spawned ship uses the ship row.
        BootContext ctx = Fly(ship => Host.Set(ship.GetComponent<ShipAssembly>(), "balanceId", "ship"), () =>
        {
            GameObject go = new GameObject("Rock");
            rock = go.AddComponent<Rigidbody2D>();
            Add<BalanceMass>(go, ("balanceId", "rock"));
        });
        ShipAssembly assembly = ctx.Ship.GetComponent<ShipAssembly>();

        Assert.Equal(6f, assembly.Mass, 4);
        // The hull's 2 of the ship's 3.5, scaled to 6.
        Assert.Equal(2f * 6f / 3.5f, Block(ctx.Ship, "Hull").mass, 4);
        Assert.Equal(4f, rock.mass);
        // Scaling applies on top of the row: 0.5 × 6 = 3.
        assembly.MassScale = 0.5f;
        Assert.Equal(3f, assembly.HullMass, 4);

        // A row of no mass leaves the hull as authored.
        Host.Reset();
        Sheet("masses", new[] { Row<BalanceConfig.MassBalance>(("id", "ship"), ("mass", 0f)) });
        ctx = Fly(ship => Host.Set(ship.GetComponent<ShipAssembly>(), "balanceId", "ship"));
        Assert.Equal(3.5f, ctx.Ship.GetComponent<ShipAssembly>().Mass, 4);
    }

    /// <summary>
    /// Sets baseSize and maxSize of one of the camera's balance fields, named by a dotted path.
    /// </summary>
    static void Balance(CameraFollow follow, string which, float baseSize, float maxSize)
    {
        Host.Set(follow, which + ".baseSize", baseSize);
        Host.Set(follow, which + ".maxSize", maxSize);
    }

    [Fact]
    public void TheCameraTrailsAndZoomsOnTheBalanceOfTheFlightsStageHoldsAndPublishesTheHudScale()
    {
        // A zooming field well with no pull, for the end.
        Sheet("fields", new[]
        {
            Row<BalanceConfig.FieldBalance>(("id", "Gravity"), ("radius", 60f), ("pullAtCenter", 0f), ("cameraZoomsOut", true)),
        });
        // Sizes per stage: before any burn 4 to 8, after W 6 to 12, after the X booster from
        // Breakable 9 to 18.
        BootContext ctx = Fly(Breakable, () =>
        {
            CameraFollow follow = Object.FindObjectOfType<CameraFollow>();
            Balance(follow, "preThrustBalance", 4f, 8f);
            Balance(follow, "initialBalance", 6f, 12f);
            Balance(follow, "alternateBalance", 9f, 18f);
        });
        Camera camera = ctx.Camera.GetComponent<Camera>();
        // The camera follows the prefab's anchor, the Capsule, by its own body.
        Rigidbody2D capsule = Block(ctx.Ship, "Capsule");
        Assert.Same(capsule.transform, ctx.Ship.CameraAnchor);
        // Speed zoom: from base to max as the speed nears 15.
        float Size(float baseSize, float maxSize) => Mathf.Lerp(baseSize, maxSize, capsule.velocity.magnitude / 15f);

        Host.Run(2f);
        // The ship is still at rest, so the pre-thrust base size of 4 holds.
        Assert.Equal(4f, camera.orthographicSize, 2);

        Hold(KeyCode.W, 0.3f);
        Host.Run(2f);
        Assert.Equal(Size(6f, 12f), camera.orthographicSize, 2);
        Assert.True(capsule.velocity.y > 0.5f);
        // The camera trails the ship by its velocity times the trail time.
        Assert.Equal(capsule.position.y - capsule.velocity.y * 0.07f, camera.transform.position.y, 2);
        // The camera keeps its z at -10.
        Assert.Equal(-10f, camera.transform.position.z);

        Hold(KeyCode.X, 0.1f);
        Host.Run(2f);
        Assert.Equal(Size(9f, 18f), camera.orthographicSize, 2);

        // Hold freezes the camera where it is until SetTarget hands it a target again.
        ctx.Camera.Hold();
        Vector3 held = camera.transform.position;
        Host.Run(1f);
        Assert.Equal(held, camera.transform.position);
        ctx.Camera.SetTarget(capsule.transform);
        Host.Run(1f);
        Assert.Equal(capsule.position.y - capsule.velocity.y * 0.07f, camera.transform.position.y, 2);

        // Inside the well the view widens past the speed zoom, and the HUD scale follows.
        GameObject well = new GameObject("Anomaly");
        // Centred on the capsule, so the ship starts inside the sheet's 60-radius field.
        well.transform.position = capsule.position;
        well.AddComponent<GravityWell>();
        Host.Run(2f);
        // The size lands between 21.5 and 22.5, above 18, the speed zoom's maximum for this stage.
        Assert.InRange(camera.orthographicSize, 21.5f, 22.5f);
        // The HUD factor is the camera size divided by 18, this stage's maxSize.
        Assert.Equal(camera.orthographicSize / 18f, HudScale.Factor, 3);
    }
}
