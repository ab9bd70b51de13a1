using UnityEngine;

/// <summary>
/// One published scale factor for HUD art drawn in the world, never below one.
/// </summary>
public static class HudScale
{
	public static float Factor { get; private set; } = 1f;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Factor = 1f;
	}

	public static void Publish(float factor)
	{
		// Clamped so HUD art is never drawn smaller than its native size.
		Factor = Mathf.Max(1f, factor);
	}

	/// <summary>Factor rounded to the nearest power of two.</summary>
	public static float Stepped => Mathf.Pow(2f, Mathf.Round(Mathf.Log(Factor, 2f)));
}
