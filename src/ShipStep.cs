/*
 * Spawns the player ship from the BootConfig prefab at the pose and velocity that WorldStep put
 * into ctx, then gives it control.
 */
using System;
using UnityEngine;

public class ShipStep : IBootStep
{
    public string Name
    {
        get
        {
            return "Ship";
        }
    }

    public void Run(BootContext ctx)
    {
        ShipRig prefab = ctx.Config.ShipPrefab;
        if (prefab == null)
        {
            // Throwing here fails the boot step instead of leaving ctx.Ship null for later steps.
            throw new InvalidOperationException("BootConfig has no ship prefab assigned.");
        }

        ctx.Ship = UnityEngine.Object.Instantiate(prefab, ctx.ShipSpawn.position, ctx.ShipSpawn.rotation);
        ctx.Ship.TakeControl();
        ctx.Ship.Launch(ctx.ShipSpawnVelocity);
    }
}
