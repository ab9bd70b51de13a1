/*
 * Boot step that points the scene's CameraFollow at ctx.Ship's camera anchor; a missing camera or
 * anchor throws, halting the boot run.
 */
using System;

public class CameraStep : IBootStep
{
    public string Name => "Camera";

    public void Run(BootContext ctx)
    {
        CameraFollow cam = UnityEngine.Object.FindObjectOfType<CameraFollow>();
        if (cam == null) throw new InvalidOperationException("No CameraFollow in the scene.");

        if (ctx.Ship.CameraAnchor == null)
            throw new InvalidOperationException($"{ctx.Ship.name} has no camera anchor on its ShipRig.");

        cam.SetTarget(ctx.Ship.CameraAnchor, ctx.Ship.CameraSwitchJoints, false);
        ctx.Camera = cam;
    }
}
