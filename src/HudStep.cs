/*
 * Builds the in-flight HUD once the ship exists. It adds MotionBalance, FlightData and Fuel to the
 * ship, then creates the inertia, gravity, guide, fuel, lever, scanner and threat objects around
 * its camera anchor. It stores the ones ShipRespawn later retargets in the BootContext. It needs
 * ctx.Ship, ctx.Config and ctx.Root to be set already. It also gives each active body whose name
 * starts with Vasili its own balance, inertia pip and gravity pip.
 */
using TMPro;
using UnityEngine;

public class HudStep : IBootStep
{
    public string Name
    {
        get
        {
            return "HUD";
        }
    }

    public void Run(BootContext ctx)
    {
        MotionBalance balance = ctx.Ship.gameObject.AddComponent<MotionBalance>();
        balance.Initialise(ctx.Config.ThrustPip.HideBelow);

        FlightData flight = ctx.Ship.gameObject.AddComponent<FlightData>();
        Fuel fuel = ctx.Ship.gameObject.AddComponent<Fuel>();
        fuel.Initialise(ctx.StartingDeltaV);

        // A missing font only logs a warning; the HUD is still built, just without label text.
        if (TMP_Settings.instance == null || TMP_Settings.defaultFontAsset == null)
        {
            Debug.LogWarning("[Boot] No TextMesh Pro font. Import TMP Essential Resources "
                + "(Window > TextMeshPro > Import TMP Essential Resources). Pip labels will be blank.");
        }

        TrackingPip inertia = new GameObject("[HUD] Inertia pip").AddComponent<TrackingPip>();
        inertia.Initialise(ctx.Ship.CameraAnchor,
            delegate { return balance.InertiaShare; }, "Инерция", ctx.Config.ThrustPip);
        // The inertia pip shows its value as a speed; ShipRespawn calls the same helper after
        // swapping its source.
        ShowInertia(inertia);
        ctx.InertiaPip = inertia;

        // The style is set on the type before any GravityDeltaV on the ship shows its pip.
        GravityDeltaV.UseStyle(ctx.Config.GravityPip);
        // A GravityDeltaV already on the ship is reused instead of adding a second one.
        GravityDeltaV gravity = ctx.Ship.gameObject.GetComponent<GravityDeltaV>();
        if (gravity == null)
        {
            gravity = ctx.Ship.gameObject.AddComponent<GravityDeltaV>();
        }
        // The ship's gravity pip gets a tracking radius of 0, while Vasili bodies use
        // VasiliPip.TrackingRadius below.
        gravity.ShowPip(ctx.Ship.CameraAnchor, ctx.Config.GravityPip, 0f,
            delegate { return balance.GravityShare; },
            delegate { return balance.GravityAim; });
        ShowFlight(gravity.Pip, flight);
        ctx.Gravity = gravity;

        Guide guide = new GameObject("[HUD] Guide").AddComponent<Guide>();
        guide.Initialise(ctx.Ship.CameraAnchor, ctx.Config.GuidePip);
        ctx.Guide = guide;

        FuelReadout fuelReadout = new GameObject("[HUD] Fuel").AddComponent<FuelReadout>();
        fuelReadout.Initialise(ctx.Ship.CameraAnchor, fuel,
            ctx.Config.FuelLabelGap, ctx.Config.FuelFontSize,
            ctx.Config.FuelColor, ctx.Config.ThrustPip.SortingOrder);
        ctx.FuelReadout = fuelReadout;

        // Cargo goes on Root, not on the ship, and is created only if no earlier step set it; the
        // same store is passed to Grapple.Attach again on respawn.
        if (ctx.Cargo == null)
        {
            ctx.Cargo = ctx.Root.AddComponent<Cargo>();
        }
        ctx.Grapple = Grapple.Attach(ctx.Ship, ctx.Config, ctx.Cargo);

        ThrustLevers levers = new GameObject("[HUD] Thrust levers").AddComponent<ThrustLevers>();
        levers.Initialise(ctx.Ship);
        ctx.ThrustLevers = levers;

        // Passing true also finds a Scanner on an inactive child.
        Scanner scanner = ctx.Ship.GetComponentInChildren<Scanner>(true);
        if (scanner == null)
        {
            // Leaving this null makes ShipRespawn skip retargeting the scanner HUD.
            ctx.ScannerHud = null;
            Debug.LogWarning("[Boot] " + ctx.Ship.name + " has no Scanner. Scan HUD was not built.");
        }
        else
        {
            ScannerHud scanHud = new GameObject("[HUD] Scanner").AddComponent<ScannerHud>();
            scanHud.Initialise(scanner);
            ctx.ScannerHud = scanHud;
        }

        new GameObject("[HUD] Threats").AddComponent<ThreatSense>();

        // every body named Vasili gets its own inertia and gravity pips
        Rigidbody2D[] bodies = Object.FindObjectsOfType<Rigidbody2D>();
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody2D body = bodies[i];
            if (!body.name.StartsWith("Vasili"))
                continue;

            // Each loop pass declares its own vasiliBalance, so every pair of delegates reads its
            // own body's balance.
            MotionBalance vasiliBalance = body.gameObject.AddComponent<MotionBalance>();
            vasiliBalance.Initialise(ctx.Config.VasiliPip.HideBelow);
            new GameObject("[HUD] " + body.name + " inertia pip").AddComponent<TrackingPip>()
                .Initialise(body.transform, delegate { return vasiliBalance.InertiaShare; },
                    "Инерция", ctx.Config.VasiliPip);
            GravityDeltaV vasiliGravity = body.gameObject.GetComponent<GravityDeltaV>();
            if (vasiliGravity == null)
            {
                vasiliGravity = body.gameObject.AddComponent<GravityDeltaV>();
            }
            vasiliGravity.ShowPip(body.transform, ctx.Config.GravityPip,
                ctx.Config.VasiliPip.TrackingRadius,
                delegate { return vasiliBalance.GravityShare; },
                delegate { return vasiliBalance.GravityAim; });
            // The pip is checked for null before its value is set to show as an acceleration.
            if (vasiliGravity.Pip != null)
                vasiliGravity.Pip.SetValueFormat(WorldScale.FormatAcceleration);
        }
    }

    public static void ShowInertia(TrackingPip pip)
    {
        if (pip == null) return;
        pip.SetValueFormat(v => WorldScale.FormatSpeed(v));
    }

    public static void ShowFlight(TrackingPip pip, FlightData flight)
    {
        if (pip == null) return;
        pip.SetValueFormat(WorldScale.FormatAcceleration);
        // The detail text comes from FlightData each time it is read; null is passed when there is
        // no flight data.
        pip.SetDetail(flight != null ? (System.Func<string>)delegate { return flight.Detail; } : null);
    }
}
