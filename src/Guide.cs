using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A live HUD list of tracking pips, each emanating from the player.
/// Callers name a target and call Set / Clear; anything shown or hidden
/// should move through here rather than switching pips on its own.
/// </summary>
public class Guide : MonoBehaviour
{
	/// <summary>The scene's live guide, or null when none exists.</summary>
	public static Guide Current { get; private set; }

	private class Mark
	{
		public Transform Target;
		public TrackingPip Pip;
		public float Radius;
		public Vector2 Direction;
	}

	private readonly List<Mark> marks = new List<Mark>();

	private Transform center;
	private PipStyle style;
	private bool warnedStyle;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Current = null;
	}

	/// <summary>Sets the centre the pips start from and the shared pip style,
	/// and makes this the current guide.</summary>
	public void Initialise(Transform center, PipStyle style)
	{
		this.center = center;
		this.style = style;
		Current = this;
		if (center == null)
			Debug.LogWarning(name + " has no center to follow.");
	}

	private void OnDestroy()
	{
		if (Current == this)
			Current = null;
	}

	/// <summary>
	/// Cosine of 25°: two directions whose dot product is at least this count as pointing the same
	/// way.
	/// </summary>
	private const float SameDirection = 0.9063f;
	/// <summary>
	/// World units added to a pip's radius each time it yields outward to a new ring.
	/// </summary>
	private const float RingStep = 2.2f;

	/// <summary>Adds a pip pointing at target. A label given later for the
	/// same target renames its pip rather than stacking a second one.</summary>
	public void Set(Transform target, string title)
	{
		if (target == null)
			return;
		if (string.IsNullOrEmpty(title))
			title = target.name;

		// At most one mark per target, so a repeat Set only relabels.
		foreach (Mark mark in marks)
		{
			if (mark.Target != target)
				continue;
			mark.Pip.SetLabel(title);
			mark.Pip.gameObject.name = "[HUD] " + title;
			return;
		}

		TrackingPip pip = CreatePip(target, title);
		// Null when no style is set; the target is then not tracked, and a later Set tries again.
		if (pip == null)
			return;
		var entry = new Mark();
		entry.Target = target;
		entry.Pip = pip;
		marks.Add(entry);
	}

	/// <summary>Removes target's pip, if it has one.</summary>
	public void Clear(Transform target)
	{
		if (target == null)
			return;
		for (int i = marks.Count - 1; i >= 0; i--)
			if (marks[i].Target == target)
				RemoveAt(i);
	}

	/// <summary>Removes every pip.</summary>
	public void Clear()
	{
		for (int i = marks.Count - 1; i >= 0; i--)
			RemoveAt(i);
	}

	/// <summary>
	/// Re-points at a different centre transform, both for the offsets
	/// measured here and for every existing pip.
	/// </summary>
	public void Retarget(Transform center)
	{
		this.center = center;
		foreach (Mark mark in marks)
			if (mark.Pip != null)
				mark.Pip.SetCenter(center);
	}

	private void LateUpdate()
	{
		// Destroyed targets compare equal to null in Unity; backwards so removal keeps indices
		// valid.
		for (int i = marks.Count - 1; i >= 0; i--)
			if (marks[i].Target == null)
				RemoveAt(i);
		Spread();
	}

	/// <summary>
	/// Walks the ring outward, one step at a time, for any pip standing within
	/// 25° of one already placed on the same ring. Ties break in creation
	/// order, so the earlier pip keeps the inner place and every later one
	/// yields outward until it finds a bearing of its own. Each mark's radius
	/// is handed to its pip.
	/// </summary>
	private void Spread()
	{
		// Falls back to 4.5 when there is no style or its radius is not positive.
		float baseRadius = style != null && style.TrackingRadius > 0f ? style.TrackingRadius : 4.5f;

		for (int i = 0; i < marks.Count; i++)
		{
			Mark mark = marks[i];
			Vector2 offset = OffsetTo(mark.Target);
			float distance = offset.magnitude;
			// A target sitting on the centre gets a zero direction and is never spread or used to
			// push others.
			mark.Direction = distance > 1e-6f ? offset / distance : Vector2.zero;

			float radius = baseRadius;
			if (mark.Direction != Vector2.zero)
			{
				// Capped at one pass per mark; i earlier pips can push this one out at most i
				// steps, so the cap is never the limit in practice.
				for (int ring = 0; ring < marks.Count; ring++)
				{
					bool close = false;
					// Only earlier marks are compared, which is what gives creation order the
					// inner place.
					for (int j = 0; j < i; j++)
					{
						Mark other = marks[j];
						if (other.Direction == Vector2.zero)
							continue;
						// Radii are built by repeated float addition, so equality is tested within
						// a tolerance.
						if (Mathf.Abs(other.Radius - radius) > 0.01f)
							continue;
						if (Vector2.Dot(mark.Direction, other.Direction) < SameDirection)
							continue;
						close = true;
						break;
					}
					if (!close)
						break;
					radius += RingStep;
				}
			}

			mark.Radius = radius;
			if (mark.Pip != null)
				mark.Pip.SetTrackingRadius(radius);
		}
	}

	private Vector2 OffsetTo(Transform target)
	{
		if (center == null || target == null)
			return Vector2.zero;
		return (Vector2)target.position - (Vector2)center.position;
	}

	/// <summary>
	/// Builds a pip under this object that reads its offset to target from
	/// the current centre every time it is asked.
	/// </summary>
	private TrackingPip CreatePip(Transform target, string title)
	{
		if (style == null)
		{
			if (!warnedStyle)
			{
				warnedStyle = true;
				Debug.LogWarning(name + " has no guide pip style.");
			}
			return null;
		}

		var go = new GameObject("[HUD] " + title);
		go.transform.SetParent(transform, false);
		TrackingPip tracker = go.AddComponent<TrackingPip>();
		// The lambda captures target, so the pip always measures from whatever centre this guide
		// holds now, including after Retarget.
		tracker.Initialise(center, () => OffsetTo(target), title, style, 0f, null);
		tracker.SetValueFormat(WorldScale.FormatMissionDistance);

		return tracker;
	}

	private void RemoveAt(int index)
	{
		TrackingPip pip = marks[index].Pip;
		// Removed from the list before the pip is destroyed, so a list entry never refers to a pip
		// being torn down.
		marks.RemoveAt(index);
		if (pip != null)
			Destroy(pip.gameObject);
	}
}
