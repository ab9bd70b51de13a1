/*
 * Applies a radial impulse to each rigidbody that has a collider inside a circle, strongest at the
 * center and fading linearly to the edge value.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Explosion
{
	/// <summary>
	/// Shared buffer: at most 64 colliders are read per blast.
	/// </summary>
	static readonly Collider2D[] resultsBuffer = new Collider2D[64];
	static readonly HashSet<Rigidbody2D> affectedThisExplosion = new HashSet<Rigidbody2D>();

	public static void Trigger(Vector2 position, float radius, float forceAtCenter, float forceAtEdge = 0f, LayerMask? affectLayers = null)
	{
		ContactFilter2D filter = new ContactFilter2D
		{
			useTriggers = true,
		};
		if (affectLayers.HasValue)
		{
			filter.useLayerMask = true;
			filter.layerMask = affectLayers.Value;
		}
		int hitCount = Physics2D.OverlapCircle(position, radius, filter, resultsBuffer);
		affectedThisExplosion.Clear();

		for (int i = 0; i < hitCount; i++)
		{
			Collider2D col = resultsBuffer[i];

			Rigidbody2D rb = col.attachedRigidbody;
			if (rb == null) continue;
			// A body with several colliders is pushed only once.
			if (!affectedThisExplosion.Add(rb)) continue;

			Vector2 toTarget = rb.worldCenterOfMass - position;
			float distance = toTarget.magnitude;

			// A body sitting at the center gets a random direction.
			Vector2 direction = distance > 0.001f ? toTarget / distance : Random.insideUnitCircle.normalized;

			// Distance is measured to the center of mass: with radius 4, center force 30 and edge
			// force 0, a body 1 unit out gets 22.5.
			float t = Mathf.Clamp01(distance / radius);
			float forceMagnitude = Mathf.Lerp(forceAtCenter, forceAtEdge, t);

			rb.AddForce(direction * forceMagnitude, ForceMode2D.Impulse);
		}
	}
}
