/*
 * Plays the configured music on the boot root as a looping 2D source at a fixed volume.
 */
using UnityEngine;

public class MusicStep : IBootStep
{
    private const float Level = 0.45f;

    public string Name
    {
        get
        {
            return "Music";
        }
    }

    public void Run(BootContext ctx)
    {
        AudioClip clip = ctx.Config.Music;
        if (clip == null)
        {
            // A missing clip only stops this step; it does not throw as ShipStep does.
            Debug.LogError("[Boot] No music clip on BootConfig.");
            return;
        }

        AudioSource source = ctx.Root.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        // Fully 2D with no Doppler or reverb zones, so the camera position never changes the
        // music.
        source.spatialBlend = 0f;
        source.volume = Level;
        source.dopplerLevel = 0f;
        source.bypassReverbZones = true;
        source.Play();
    }
}
