/*
 * Draws a coloured ring around an object flagged important or threat, plus a speed pip and a title
 * label. Awake builds a separate, hidden visual root holding a ring sprite, a pip sprite and two
 * TextMeshPro texts. Each LateUpdate then reads centre, radius and velocity from the pose set by
 * SetThreatPose, or else from the transform, the serialized radius and the Rigidbody2D. It moves
 * the root, scales the ring and passes on to UpdatePip and UpdateLabel. HudScale.Factor sizes the
 * pip, the texts and their gaps. Sprites are loaded lazily from Resources, with at most one
 * warning each.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// A solid ring at a world radius around an important or threatening object,
/// with the object's words set just off its edge and, while it moves, a pip
/// and a speed readout. The words always read screen-upright.
/// </summary>
[DefaultExecutionOrder(250)]
public class ImportantRing : MonoBehaviour
{
	private const string RingResourcePath = "UI/radius-solid 1";
	private const string PipResourcePath = "UI/pip 1";

	/// <summary>
	/// Replaces the serialized color everywhere DrawColor is read once threat is set.
	/// </summary>
	private static readonly Color ThreatColor = Color.red;

	[Tooltip("World-unit radius of the solid halo.")]
	[SerializeField] private float radius = 3f;

	/// <summary>
	/// Nothing is drawn unless at least one of these flags is set and the radius is above zero.
	/// </summary>
	[SerializeField] private bool important;
	[SerializeField] private bool threat;

	[SerializeField] private string title = "";
	[SerializeField] private Color color = new Color(1f, 0.82f, 0.35f);
	[Tooltip("Stroke centerline of radius-solid 1.png, in sprite units at 100 " +
	         "pixels per unit. The ring is scaled so that centerline sits on " +
	         "the radius.")]
	[SerializeField] private float strokeCenterRadius = 2.9106f;
	[SerializeField] private float fontSize = 8f;
	[Tooltip("How far the words sit off the stroke, in world units.")]
	[SerializeField] private float labelGap = 0.6f;
	[SerializeField] private int ringSortingOrder = 40;
	[SerializeField] private int labelSortingOrder = 60;
	[SerializeField] private int pipSortingOrder = 100;
	/// <summary>
	/// Insets the camera rectangle, times HudScale.Factor, when deciding whether the outside label
	/// spot fits.
	/// </summary>
	private const float LabelPad = 0.8f;
	/// <summary>
	/// Keeps the inside label spot from reaching or crossing the centre on rings smaller than the
	/// gap.
	/// </summary>
	private const float MinInsideDistance = 0.05f;

	// Placement of the pip sprite's arc relative to its own centre, in sprite units.
	private const float SpriteArcRadius = 1.2454f;
	private const float SpriteArcCenterOffset = 1.3667f;

	// World units past the ring for Speed's position.
	private const float SpeedGap = 2.4f;

	/// <summary>
	/// Only flips the flag; colour and visibility follow on the next LateUpdate.
	/// </summary>
	public bool Threat
	{
		get { return threat; }
		set { threat = value; }
	}

	private Transform visualRoot;
	private SpriteRenderer ringRenderer;
	private SpriteRenderer pipRenderer;
	private TextMeshPro label;
	private TextMeshPro speed;
	private Rigidbody2D body;
	private Sprite loadedRing;
	private Sprite loadedPip;
	private bool warnedRing;
	private bool warnedPip;

	private string labelText = "";
	private string speedText = "";

	/// <summary>
	/// While true, the pose fields stand in for the transform position, the serialized radius and
	/// the body velocity, until ClearThreatPose is called.
	/// </summary>
	private bool poseOverride;
	private Vector2 poseCenter;
	private float poseRadius;
	private Vector2 poseVelocity;

	/// <summary>
	/// The values are not checked; a radius of zero or less hides the ring, pip and label on the
	/// next frame.
	/// </summary>
	public void SetThreatPose(Vector2 center, float radius, Vector2 velocity)
	{
		poseOverride = true;
		poseCenter = center;
		poseRadius = radius;
		poseVelocity = velocity;
	}

	public void ClearThreatPose()
	{
		poseOverride = false;
	}

	public float Radius
	{
		get { return poseOverride ? poseRadius : radius; }
	}

	/// <summary>
	/// The ring sprite's stroke centreline in sprite units, falling back to
	/// the default when unset.
	/// </summary>
	public float StrokeCenterRadius
	{
		get { return strokeCenterRadius > 0.0001f ? strokeCenterRadius : 2.9106f; }
	}

	private Color DrawColor
	{
		get { return threat ? ThreatColor : color; }
	}

	private void Awake()
	{
		body = GetComponent<Rigidbody2D>();

		// Drawn by a separate root object rather than renderers on this one,
		// so the visuals can follow a pose instead of this transform.
		var visuals = new GameObject(name + " mark");
		// The root is neither parented to this object nor saved, so OnDestroy must destroy it
		// explicitly.
		visuals.hideFlags = HideFlags.HideAndDontSave;
		visualRoot = visuals.transform;
		visualRoot.SetPositionAndRotation(transform.position, Quaternion.identity);
		visualRoot.localScale = Vector3.one;

		// These calls parent under visualRoot, so they must run after it is assigned.
		ringRenderer = CreateSprite("Ring", ringSortingOrder);
		pipRenderer = CreateSprite("Pip", pipSortingOrder);
		label = BuildText("Title");
		speed = BuildText("Speed");
	}

	/// <summary>
	/// LateUpdate stops while disabled, so the renderers are hidden here; the next LateUpdate after
	/// re-enabling turns back on whatever applies.
	/// </summary>
	private void OnDisable()
	{
		if (ringRenderer != null) ringRenderer.enabled = false;
		if (pipRenderer != null) pipRenderer.enabled = false;
		if (label != null) label.enabled = false;
		if (speed != null) speed.enabled = false;
	}

	private void OnDestroy()
	{
		if (visualRoot != null)
			Destroy(visualRoot.gameObject);
	}

	private const float SpeedThreshold = 0.05f;

	private void LateUpdate()
	{
		// Looked up again each frame while missing, so a Rigidbody2D added after Awake is still
		// picked up.
		if (body == null)
			body = GetComponent<Rigidbody2D>();

		Vector2 center = poseOverride ? poseCenter : (Vector2)transform.position;
		float drawRadius = poseOverride ? poseRadius : radius;
		Vector2 drawVelocity = poseOverride
			? poseVelocity
			: (body != null ? body.velocity : Vector2.zero);

		if (visualRoot != null)
		{
			// Identity rotation keeps the ring, pip and words upright whatever this object's
			// rotation; only z is taken from the transform.
			visualRoot.SetPositionAndRotation(
				new Vector3(center.x, center.y, transform.position.z), Quaternion.identity);
			visualRoot.localScale = Vector3.one;
		}

		bool draw = (important || threat) && drawRadius > 0f;
		Sprite sheet = draw ? ResolveRing() : null;
		if (ringRenderer != null)
		{
			ringRenderer.enabled = sheet != null;
			if (sheet != null)
			{
				ringRenderer.transform.localPosition = Vector3.zero;
				ringRenderer.transform.localRotation = Quaternion.identity;
				// With a radius of 3, the scale is 3 / 2.9106 ≈ 1.031, which moves the sprite's
				// stroke centreline onto the world radius.
				ringRenderer.transform.localScale = Vector3.one * (drawRadius / StrokeCenterRadius);
				ringRenderer.sprite = sheet;
				ringRenderer.color = DrawColor;
				ringRenderer.sortingOrder = ringSortingOrder;
			}
		}

		// Compares squared lengths, so this means a speed of at least 0.05 units per second; it
		// also keeps the velocity nonzero for the division in UpdatePip.
		bool moving = draw && drawVelocity.sqrMagnitude >= SpeedThreshold * SpeedThreshold;
		UpdatePip(moving, drawRadius, drawVelocity);
		UpdateLabel(draw, center, drawRadius);
	}

	private void UpdatePip(bool moving, float drawRadius, Vector2 velocity)
	{
		if (pipRenderer == null)
		{
			if (speed != null) speed.enabled = false;
			return;
		}

		Sprite sprite = moving ? ResolvePip() : null;
		if (sprite == null)
		{
			pipRenderer.enabled = false;
			if (speed != null) speed.enabled = false;
			return;
		}

		float hudScale = HudScale.Factor;
		Vector2 normal = velocity / velocity.magnitude;
		// Subtracting 90° turns the sprite's local up axis onto the velocity; moving along +x
		// gives atan2 0 and a roll of −90°.
		float roll = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f;

		// Moves the scaled sprite so its arc, not its centre, meets the ring. At HUD scale 1 and a
		// radius of 3: 1.3667 + (3 − 1.2454) ≈ 3.121.
		float arcRadius = SpriteArcCenterOffset * hudScale + (drawRadius - SpriteArcRadius * hudScale);

		pipRenderer.enabled = true;
		pipRenderer.sprite = sprite;
		pipRenderer.color = DrawColor;
		pipRenderer.sortingOrder = pipSortingOrder;
		// The pip sits on the side of the ring the object is moving toward.
		pipRenderer.transform.localPosition = normal * arcRadius;
		pipRenderer.transform.localRotation = Quaternion.Euler(0f, 0f, roll);
		pipRenderer.transform.localScale = Vector3.one * hudScale;

		if (speed == null)
			return;
		speed.enabled = true;
		speed.fontSize = fontSize;
		speed.color = DrawColor;
		speed.sortingOrder = pipSortingOrder;
		// Along the same direction, past the ring; at radius 3 and scale 1 that is 5.4 units out.
		speed.transform.localPosition = normal * (drawRadius + SpeedGap * hudScale);
		speed.transform.localRotation = Quaternion.identity;
		speed.transform.localScale = Vector3.one * hudScale;

		string text = WorldScale.FormatSpeed(velocity.magnitude);
		// The text is assigned only when it changes, since assigning TextMeshPro text marks it for
		// regeneration.
		if (text != speedText)
		{
			speed.text = text;
			speedText = text;
		}
	}

	private void UpdateLabel(bool show, Vector2 center, float drawRadius)
	{
		if (label == null)
			return;
		if (!show || string.IsNullOrEmpty(title))
		{
			label.enabled = false;
			return;
		}

		Camera view = Camera.main;
		// Only an orthographic main camera is handled; its view rectangle follows from
		// orthographicSize and aspect, e.g. size 5 and aspect 1.6 give a half width of 8.
		if (view == null || !view.orthographic)
		{
			label.enabled = false;
			return;
		}

		float halfHeight = view.orthographicSize;
		float halfWidth = halfHeight * view.aspect;
		Vector2 camera = view.transform.position;
		float left = camera.x - halfWidth;
		float right = camera.x + halfWidth;
		float bottom = camera.y - halfHeight;
		float top = camera.y + halfHeight;

		// The label is hidden whenever RingEdge.EdgeOnScreen returns false for this ring and the
		// view rectangle.
		if (!RingEdge.EdgeOnScreen(center, drawRadius, left, right, bottom, top))
		{
			label.enabled = false;
			return;
		}

		// Toward the camera's centre this frame.
		Vector2 fromCamera = camera - center;
		// Falls back to straight up when the camera sits on the ring's centre.
		Vector2 direction = fromCamera.sqrMagnitude > 1e-6f
			? fromCamera / fromCamera.magnitude
			: Vector2.up;
		Vector2 edge = center + direction * drawRadius;

		// When the point facing the camera is off screen, the point from ClosestEdgeHit is used
		// instead and the direction is recomputed from it.
		if (!RingEdge.Inside(edge, left, right, bottom, top))
		{
			if (!RingEdge.ClosestEdgeHit(center, drawRadius, camera, left, right,
				bottom, top, out edge))
			{
				label.enabled = false;
				return;
			}

			Vector2 fromHit = edge - center;
			float fromHitMagnitude = fromHit.magnitude;
			// A hit at the centre gives no usable direction, so the label is hidden.
			if (fromHitMagnitude <= 1e-4f)
			{
				label.enabled = false;
				return;
			}

			direction = fromHit / fromHitMagnitude;
		}

		float hudScale = HudScale.Factor;
		float outerGap = labelGap * hudScale;
		float padding = LabelPad * hudScale;
		// At radius 3 and scale 1 the outside spot is 3.6 out and the inside spot 2.4; at radius
		// 0.5 the inside spot clamps to 0.05.
		Vector2 outside = center + direction * (drawRadius + outerGap);
		Vector2 inside = center + direction *
			Mathf.Max(MinInsideDistance, drawRadius - outerGap);
		// The outside spot is preferred and is used only if it lies inside the padded view.
		Vector2 anchor = RingEdge.Inside(outside,
			left + padding, right - padding, bottom + padding, top - padding)
			? outside
			: inside;

		label.enabled = true;
		label.fontSize = fontSize;
		label.color = DrawColor;
		label.sortingOrder = labelSortingOrder;
		// Local to the visual root, which LateUpdate has already moved to the centre.
		label.transform.localPosition = new Vector3(
			anchor.x - center.x, anchor.y - center.y, 0f);
		label.transform.localRotation = Quaternion.identity;
		label.transform.localScale = Vector3.one * hudScale;
		if (title != labelText)
		{
			label.text = title;
			labelText = title;
		}
	}

	/// <summary>
	/// Builds a hidden text under the visual root using the shared TextMeshPro
	/// default font, or returns null when no such font exists.
	/// </summary>
	private TextMeshPro BuildText(string objectName)
	{
		// A null result leaves label or speed null, and every update method skips that text.
		if (Resources.Load<TMP_Settings>("TMP Settings") == null
			|| TMP_Settings.defaultFontAsset == null)
			return null;

		var go = new GameObject(objectName);
		go.transform.SetParent(visualRoot, false);
		go.hideFlags = HideFlags.DontSave;
		var text = go.AddComponent<TextMeshPro>();
		text.font = TMP_Settings.defaultFontAsset;
		text.fontSize = fontSize;
		text.color = DrawColor;
		text.horizontalAlignment = HorizontalAlignmentOptions.Center;
		text.verticalAlignment = VerticalAlignmentOptions.Middle;
		text.enableWordWrapping = false;
		text.overflowMode = TextOverflowModes.Overflow;
		text.rectTransform.sizeDelta = new Vector2(12f, 2f);
		text.sortingOrder = labelSortingOrder;
		text.enabled = false;
		return text;
	}

	private SpriteRenderer CreateSprite(string objectName, int sortingOrder)
	{
		var go = new GameObject(objectName);
		go.transform.SetParent(visualRoot, false);
		go.hideFlags = HideFlags.DontSave;
		var renderer = go.AddComponent<SpriteRenderer>();
		renderer.sortingOrder = sortingOrder;
		renderer.enabled = false;
		return renderer;
	}

	private Sprite ResolveRing()
	{
		// The load is retried on each call while it fails, but the warning flag limits logging to
		// once.
		if (loadedRing == null)
			loadedRing = Resources.Load<Sprite>(RingResourcePath);
		if (loadedRing == null && !warnedRing)
		{
			warnedRing = true;
			Debug.LogWarning(name + " has no solid radius sprite at Resources/" + RingResourcePath + ".");
		}
		return loadedRing;
	}

	private Sprite ResolvePip()
	{
		if (loadedPip == null)
			loadedPip = Resources.Load<Sprite>(PipResourcePath);
		if (loadedPip == null && !warnedPip)
		{
			warnedPip = true;
			Debug.LogWarning(name + " has no pip sprite at Resources/" + PipResourcePath + ".");
		}
		return loadedPip;
	}

	private void OnDrawGizmosSelected()
	{
		// Follows the same pose choice as LateUpdate.
		float shown = poseOverride ? poseRadius : radius;
		if (shown <= 0f)
			return;

		Gizmos.color = DrawColor;
		Vector3 center = poseOverride
			? new Vector3(poseCenter.x, poseCenter.y, transform.position.z)
			: transform.position;

		const int segments = 64;
		Vector3 prev = center + new Vector3(shown, 0f, 0f);
		// 64 segments from angle 0 up to 2π, so the last line closes back on the starting point.
		for (int i = 1; i <= segments; i++)
		{
			float a = (i / (float)segments) * Mathf.PI * 2f;
			Vector3 next = center + new Vector3(
				Mathf.Cos(a) * shown, Mathf.Sin(a) * shown, 0f);
			Gizmos.DrawLine(prev, next);
			prev = next;
		}
	}
}
