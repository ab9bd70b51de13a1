/*
 * Records where and how the ship should spawn. It reads the pose and start velocity from one
 * ShipSpawn in the active scene, or uses BootConfig's fallback position at rest when the scene has
 * none.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class WorldStep : IBootStep
{
    public string Name
    {
        get
        {
            return "World";
        }
    }

    public void Run(BootContext ctx)
    {
        Scene scene = SceneManager.GetActiveScene();
        if (!scene.isLoaded)
        {
            // An unloaded active scene stops the boot instead of searching an empty scene.
            throw new InvalidOperationException("Active scene " + scene.name + " is not loaded.");
        }

        // Only one ShipSpawn is used, even if the scene holds several.
        ShipSpawn spawn = UnityEngine.Object.FindObjectOfType<ShipSpawn>();
        if (spawn != null)
        {
            ctx.ShipSpawn = new Pose(spawn.transform.position, spawn.transform.rotation);
            ctx.ShipSpawnVelocity = spawn.StartVelocity();
            return;
        }

        Debug.LogWarning("[Boot] No ShipSpawn in " + scene.name + ", using BootConfig fallback position.");
        // The fallback spawn uses identity rotation and zero velocity.
        ctx.ShipSpawn = new Pose(ctx.Config.FallbackSpawnPosition, Quaternion.identity);
        ctx.ShipSpawnVelocity = Vector2.zero;
    }
}
