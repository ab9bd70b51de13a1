/*
 * Builds a TextMeshPro label under this object once, in Initialise, and then each LateUpdate
 * places it below the followed centre and writes the fuel's current Δv. The label exists only if
 * Initialise got a fuel and the font loaded. Retarget swaps the centre and fuel but never builds a
 * label, so a readout that failed setup stays blank.
 */
using TMPro;
using UnityEngine;

// Remaining Δv, shown as a world-space label below a followed centre.
[DefaultExecutionOrder(300)]
public class FuelReadout : MonoBehaviour
{
    // Dynamic SDF font loaded from Resources.
    const string FontResource = "Fonts & Materials/Tektur SDF";

    Transform center;
    Fuel fuel;
    float gap;
    TextMeshPro text;

    public void Initialise(Transform center, Fuel fuel, float gap, float fontSize, Color color, int sortingOrder)
    {
        this.center = center;
        this.fuel = fuel;
        this.gap = gap;
        // A missing centre only warns. Setup goes on, and LateUpdate skips until Retarget supplies
        // one.
        if (center == null) Debug.LogWarning(name + " has no center to follow.");
        if (fuel == null)
        {
            Debug.LogWarning(name + " has no fuel to read.");
            // Returning here leaves text null, so LateUpdate draws nothing, even after a later
            // Retarget.
            return;
        }

        var font = Resources.Load<TMP_FontAsset>(FontResource);
        if (font == null)
        {
            Debug.LogWarning("[Boot] No dynamic TextMesh Pro font at Resources/" + FontResource + ". The fuel readout will be blank.");
            return;
        }

        var go = new GameObject("Label");
        go.transform.SetParent(transform, false);
        text = go.AddComponent<TextMeshPro>();
        text.font = font;
        text.fontSize = fontSize;
        text.color = color;
        text.horizontalAlignment = HorizontalAlignmentOptions.Center;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.rectTransform.sizeDelta = new Vector2(8f, 2f);
        text.sortingOrder = sortingOrder;
    }

    // Points an existing readout at a new centre and fuel.
    public void Retarget(Transform center, Fuel fuel)
    {
        this.center = center;
        this.fuel = fuel;
    }

    // After the transform update, so this frame's hull positions count.
    void LateUpdate()
    {
        if (center == null || fuel == null || text == null) return;

        // The gap and the scale both use HudScale.Factor, so the label keeps its place relative to
        // its own size. For example, a gap of 2 at a factor of 1.5 puts it 3 units below the
        // centre.
        var hud = HudScale.Factor;
        transform.SetPositionAndRotation(
            center.position + Vector3.down * (gap * hud), Quaternion.identity);

        transform.localScale = Vector3.one * hud;
        text.text = "Δv " + WorldScale.FormatMetersPerSecond(fuel.Current);
    }
}
