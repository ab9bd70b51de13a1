using System;
using UnityEngine;

/// <summary>
/// Inspector settings for one direction mark: its sprite and colour, the circle it
/// rides, the arc the sprite sits on, where its label goes, the label's size, the
/// length below which it hides, and its sorting order.
/// </summary>
[Serializable]
public class PipStyle
{
    [SerializeField] Sprite sprite;
    [SerializeField] Color color = new Color(0.22745098f, 0.627451f, 1f, 1f);

    [Tooltip("Radius of the circle the mark rides, in world units. It does not rotate with the ship.")]
    [SerializeField] float trackingRadius = 3f;
    /// <summary>
    /// Sizes the arc the sprite sits on, measured from a centre offset by spriteArcCenterOffset, in
    /// world units.
    /// </summary>
    [SerializeField] float spriteArcRadius = 1.2454f;
    [SerializeField] float spriteArcCenterOffset = 1.3667f;

    [Tooltip("World units from the tracking circle out to the label center. The arrow tip sticks out past the arc, so this has to clear it.")]
    [SerializeField] float labelGap = 2.4f;

    [Tooltip("TextMesh Pro point size. Left at the 3D text default, 8 is about half a world unit tall.")]
    [SerializeField] float fontSize = 8f;

    [Tooltip("The mark hides below this, so a near-zero vector doesn't spin the arrow.")]
    [SerializeField] float hideBelow = 0.05f;

    /// <summary>
    /// Sorting order for the mark's sprite.
    /// </summary>
    [SerializeField] int sortingOrder = 100;

    public Sprite Sprite => sprite;
    public Color Color => color;
    public float TrackingRadius => trackingRadius;
    public float SpriteArcRadius => spriteArcRadius;
    public float SpriteArcCenterOffset => spriteArcCenterOffset;
    public float LabelGap => labelGap;
    public float FontSize => fontSize;
    public float HideBelow => hideBelow;
    public int SortingOrder => sortingOrder;
}
