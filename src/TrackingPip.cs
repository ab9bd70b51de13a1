using System;
using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// A pip that lives on a body and tracks an function-driven vector around it.
/// Add it to any worldspace object; it builds an arc and the value text at runtime,
/// so the prefab only needs the bare GameObject.
/// </summary>
[DefaultExecutionOrder(300)]
public class TrackingPip : MonoBehaviour
{
    /// <summary>
    /// Every field below is assigned in Initialise; until then LateUpdate sees a null center,
    /// source or style and keeps the pip hidden.
    /// </summary>
    private Transform center;
    private Func<Vector2> source;
    private Func<Vector2>? aim;
    private Func<string>? detail;
    private Func<float, string>? valueFormat;
    private string label;
    private PipStyle style;
    private SpriteRenderer? arc;
    private TMPro.TextMeshPro? text;

    //the text's size when it is just its name and value, used to keep the baseline still while
    //a detail line comes and goes beneath it
    private String? measuredText;
    private Vector2 baseSize;
    private Vector2 fullSize;

    //tracking distance set at runtime, falling back to the style's when zero
    private float radiusOverride;

    /// <summary>
    /// A trackingRadius of zero or less falls back to the style's radius. A null style logs a
    /// warning and builds nothing, so the pip never shows.
    /// </summary>
    public void Initialise(Transform center, Func<Vector2> source, string label, PipStyle style, float trackingRadius = 0f, Func<Vector2>? aim = null)
    {
        this.center = center;
        this.source = source;
        this.aim = aim;
        this.label = label;
        this.style = style;
        this.radiusOverride = trackingRadius;

        if(style == null)
        {
            Debug.LogWarning($"{name} has no pip style.");
            return;
        }

        if(center == null)
            Debug.LogWarning($"{name} has no center to follow.");

        BuildArc();
        BuildLabel();
    }

    public void SetCenter(Transform center) => this.center = center;
    public void SetTrackingRadius(float radius) => this.radiusOverride = radius;
    public void SetSource(Func<Vector2> source) => this.source = source;
    public void SetAim(Func<Vector2> aim) => this.aim = aim;
    /// <summary>
    /// A null or empty label is ignored and the previous label stays, so a name can't be blanked
    /// through this setter.
    /// </summary>
    public void SetLabel(string label)
    {
        if(string.IsNullOrEmpty(label))
            return;

        this.label = label;
    }

    public void SetDetail(Func<string> detail) => this.detail = detail;
    public void SetValueFormat(Func<float, string> format) => this.valueFormat = format;

    private void BuildArc()
    {
        // A SpriteArcRadius of zero or less builds no art, which leaves only the value text around
        // the body.
        if(style == null || style.SpriteArcRadius <= 0f)
            return;

        var arcObj = new GameObject("Arc");
        arcObj.transform.SetParent(transform, false);
        arc = arcObj.AddComponent<SpriteRenderer>();
        arc.sprite = style.Sprite;
        arc.color = style.Color;
        arc.sortingOrder = style.SortingOrder;
        // Starts hidden so nothing flashes at the local origin before the first LateUpdate places
        // it.
        arc.enabled = false;

        if(arc.sprite == null)
            Debug.LogWarning($"{name} has no pip sprite assigned.");

        //the sprite's own proportional size is the base; LateUpdate multiplies in the HUD factor
        arc.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Example: with radiusOverride 0 and a style radius of 2, the circle is 2; with an override of
    /// 3.5 it is 3.5.
    /// </summary>
    private float CircleRadius => radiusOverride > 0f ? radiusOverride : style.TrackingRadius;

    private void BuildLabel()
    {
        //the default font asset comes from the TMP settings, which a project gets when it accepts
        //TMP's import prompt; without them the label stays off rather than spamming errors
        var settings = Resources.Load<TMPro.TMP_Settings>("TMP Settings");
        // Returns with text still null, and LateUpdate checks for that before touching the label.
        if(settings == null || TMPro.TMP_Settings.defaultFontAsset == null)
            return;

        var labelObj = new GameObject("Label");
        labelObj.transform.SetParent(transform, false);
        text = labelObj.AddComponent<TMPro.TextMeshPro>();
        text.font = TMPro.TMP_Settings.defaultFontAsset;
        text.fontSize = style.FontSize;
        text.color = style.Color;

        //centered and vertically centered on its own pivot, so it never writes over the ship's name
        text.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
        text.verticalAlignment = TMPro.VerticalAlignmentOptions.Middle;
        text.enableWordWrapping = false;
        text.overflowMode = TMPro.TextOverflowModes.Overflow;

        //measured explicitly in LateUpdate, since the size prop yields zeros the first frames on
        //a freshly built TMP; the value refreshes each frame and grows over the baseline
        text.rectTransform.sizeDelta = new Vector2(8f, 2f);

        text.sortingOrder = style.SortingOrder;
        text.enabled = false;
    }

    private void LateUpdate()
    {
        if(center == null || source == null || style == null)
        {
            SetVisible(false);
            return;
        }

        //follow the parent's position without picking up its rotation
        var pos = center.position;
        // Resets rotation every frame, so any rotation inherited from a parent never reaches the
        // arc or the label.
        transform.SetPositionAndRotation(pos, Quaternion.identity);

        //the whole pip grows with the HUD so its nested geometry stays proportional
        transform.localScale = Vector3.one * HudScale.Factor;

        var vector = source();
        var bearing = aim != null ? aim() : Vector2.zero;

        //below the reference speed there is no meaningful bearing at all, so the pip hides
        //rather than inventing one; given a bearing it points that way even at zero speed
        bool aimed = bearing.sqrMagnitude > 0.000001f;
        // With no bearing and a speed under HideBelow, the pip hides. That check also stops the
        // division by a zero magnitude below.
        bool visibleNow = aimed || vector.magnitude >= style.HideBelow;
        SetVisible(visibleNow);
        if(!visibleNow)
            return;

        // Only reached with a usable bearing or a non-zero vector, so the normalisation never
        // divides by zero.
        Vector2 dir = aimed ? bearing.normalized : vector / vector.magnitude;
        // Subtracting 90 degrees makes the sprite's up axis point along dir. Example: dir (1,0)
        // gives -90.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;

        float circleRadius = CircleRadius;

        if(arc != null)
        {
            //a different artwork scale and center from the hairline circle; the plain circle
            //stays, so SpriteArcRadius 0 skips the art and leaves just value and text
            float artRadius = style.SpriteArcCenterOffset + (circleRadius - style.SpriteArcRadius);
            arc.transform.localPosition = dir * artRadius;
            arc.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        if(text == null)
            return;

        //what identifies the thing, then the tuning value (speed by default, or a caller format),
        //and then anything extra the caller asks for on its own line
        string head = label + "\n" + (valueFormat != null ? valueFormat(vector.magnitude) : WorldScale.FormatSpeed(vector.magnitude));
        string? extra = detail != null ? detail() : null;
        string content = string.IsNullOrEmpty(extra) ? head : head + "\n" + extra;

        //measure the two-line base and the full case with the real font, so the anchor below can
        //hold the baseline fixed and grow only into the added line. cached per distinct text,
        //since the value changes every frame but the detail and the name rarely do
        if(content != measuredText)
        {
            measuredText = content;
            baseSize = text.GetPreferredValues(head);
            // When there is no detail line the two sizes match, so growth is zero and the label
            // sits at the plain gap.
            fullSize = content == head ? baseSize : text.GetPreferredValues(content);
        }

        var growth = fullSize - baseSize;

        //anchored to just off the head side of the ring at the closest reach, pushed out further
        //as the text runs in that direction so it stays this gap clear instead of crossing the
        //line. the rect centers on the anchor, which is the middle of the block, so the column
        //builds above and below it rather than down from it and the long detail row spreads
        //sideways; the growth term then holds that baseline steady when the extra line appears
        //below it. growth is the rect extent along the head's own out and right axes, and the
        //two out and side components together cover up and down and right and left for any angle
        var growthReach = 0.5f * (Mathf.Abs(dir.x) * growth.x + Mathf.Abs(dir.y) * growth.y);
        text.transform.localPosition = dir * (circleRadius + style.LabelGap + growthReach);

        //counter-rotate to keep the label upright
        text.transform.localRotation = Quaternion.identity;

        text.text = content;
    }

    /// <summary>Shows or hides the art and the label together, through the renderers so the object stays active for the next reveal.</summary>
    private void SetVisible(bool visible)
    {
        if(arc != null)
            arc.enabled = visible;

        if(text != null)
            text.enabled = visible;
    }
}
