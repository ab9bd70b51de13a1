/*
 * Rebuilds the player ship on request. Restart does nothing until Initialise has stored a
 * BootContext. Respawn spawns the prefab at ctx.ShipSpawn with ctx.ShipSpawnVelocity, then repeats
 * HudStep's per-ship setup. It points the HUD objects kept in ctx at the new ship instead of
 * creating new ones, and writes the new ship, gravity component and grapple back into ctx.
 */
using UnityEngine;

public class ShipRespawn : MonoBehaviour
{
    private const bool Enabled = false;

    private BootContext ctx;

    public void Initialise(BootContext context)
    {
        ctx = context;
    }

    private void Update()
    {
    }

    public void Restart()
    {
        if (ctx == null)
        {
            return;
        }
        Respawn();
    }

    private void Respawn()
    {
        // Without a prefab nothing happens and the old ship stays in ctx.
        ShipRig prefab = ctx.Config.ShipPrefab;
        if (prefab == null)
        {
            return;
        }

        // drop whatever the old ship holds before a new one is launched
        if (ctx.Grapple != null)
        {
            // The old grapple drops its load before ctx.Grapple is replaced below.
            ctx.Grapple.DropAll();
        }

        ShipRig ship = UnityEngine.Object.Instantiate(prefab, ctx.ShipSpawn.position, ctx.ShipSpawn.rotation);
        ship.TakeControl();
        ship.Launch(ctx.ShipSpawnVelocity);
        ctx.Ship = ship;

        if (ctx.Camera != null)
        {
            ctx.Camera.SetTarget(ship.CameraAnchor, ship.CameraSwitchJoints, true);
        }

        // Fresh MotionBalance, FlightData and Fuel components are needed because the HUD delegates
        // below read from the new ship's components.
        MotionBalance balance = ship.gameObject.AddComponent<MotionBalance>();
        balance.Initialise(ctx.Config.ThrustPip.HideBelow);
        FlightData flight = ship.gameObject.AddComponent<FlightData>();
        Fuel fuel = ship.gameObject.AddComponent<Fuel>();
        fuel.Initialise(ctx.StartingDeltaV);

        if (ctx.InertiaPip != null)
        {
            ctx.InertiaPip.SetCenter(ship.CameraAnchor);
            ctx.InertiaPip.SetSource(delegate { return balance.InertiaShare; });
            HudStep.ShowInertia(ctx.InertiaPip);
        }

        if (ctx.Guide != null)
        {
            ctx.Guide.Retarget(ship.CameraAnchor);
        }

        if (ctx.FuelReadout != null)
        {
            ctx.FuelReadout.Retarget(ship.CameraAnchor, fuel);
        }

        // point the levers at the new ship
        if (ctx.ThrustLevers != null)
        {
            ctx.ThrustLevers.Retarget(ship);
        }

        // hand the previous pip to the new ship's component when there is one,
        // otherwise show a fresh pip on it
        GravityDeltaV previous = ctx.Gravity;
        GravityDeltaV gravity = ship.gameObject.GetComponent<GravityDeltaV>();
        if (gravity == null)
        {
            gravity = ship.gameObject.AddComponent<GravityDeltaV>();
        }

        // When ctx.Gravity is null, or is this same component, no hand-over is possible, so a pip
        // is shown with the configured style and a tracking radius of 0.
        if (previous != null && previous != gravity)
        {
            previous.HandPipTo(gravity, ship.CameraAnchor,
                delegate { return balance.GravityShare; },
                delegate { return balance.GravityAim; });
        }
        else
        {
            gravity.ShowPip(ship.CameraAnchor, ctx.Config.GravityPip, 0f,
                delegate { return balance.GravityShare; },
                delegate { return balance.GravityAim; });
        }

        // The flight detail and acceleration format are set again, because the pip may now belong
        // to a different component.
        HudStep.ShowFlight(gravity.Pip, flight);
        ctx.Gravity = gravity;

        if (ctx.ScannerHud != null)
        {
            ctx.ScannerHud.Retarget(ship.GetComponentInChildren<Scanner>(true));
        }

        // hook the cargo store up to the new ship
        ctx.Grapple = Grapple.Attach(ship, ctx.Config, ctx.Cargo);
    }
}
