/*
 * Applies frame timing and physics step settings from BootConfig.
 */
using UnityEngine;

public class RuntimeStep : IBootStep
{
    public string Name
    {
        get
        {
            return "Runtime";
        }
    }

    public void Run(BootContext ctx)
    {
        BootConfig config = ctx.Config;
        // While vSyncCount is not zero, Unity ignores targetFrameRate on most platforms.
        QualitySettings.vSyncCount = config.VSyncCount;
        Application.targetFrameRate = config.TargetFrameRate;
        Time.fixedDeltaTime = config.FixedTimestep;
        Time.maximumDeltaTime = config.MaximumDeltaTime;
        if (config.ShowFpsOverlay) ctx.Root.AddComponent<FpsOverlay>();
    }
}
