/*
 * Gives the boot root one ShipRespawn, reusing an existing one, and passes it the BootContext.
 */
using UnityEngine;

public class RespawnStep : IBootStep
{
    public string Name
    {
        get
        {
            return "Respawn";
        }
    }

    public void Run(BootContext ctx)
    {
        ShipRespawn respawn = ctx.Root.GetComponent<ShipRespawn>();
        if (respawn == null)
        {
            respawn = ctx.Root.AddComponent<ShipRespawn>();
        }
        respawn.Initialise(ctx);
    }
}
