using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The bottom-right thrust levers: one vertical slider per thruster found on the ship, plus a mass
/// lever, built from the "PanelTall", "Bar" and "ButtonOutline" art. Each caption sits under its
/// lever and the value plate beneath it shows <c>Thruster.Force * Level</c>.
///
/// Built entirely in code on a screen-space overlay canvas, anchored to the bottom-right corner.
/// </summary>
public class ThrustLevers : MonoBehaviour
{
    /// <summary>
    /// These are Resources paths. Any missing sprite stops the whole build.
    /// </summary>
    private const string TrackResource = "UI/Panels/PanelTall";
    private const string HandleResource = "UI/Panels/Bar";
    private const string ValuePlateResource = "UI/Panels/ButtonOutline";   // warm amber rectangular outline
    private const string FontResource = "Fonts & Materials/Tektur SDF";

    private const float Margin = 28f;
    private const float ColumnGap = 18f;
    private const float BarHeight = 240f;
    private const float LabelGap = 6f;      // between the items stacked in a column
    private const float LabelHeight = 22f;
    private const float LabelFontSize = 16f;
    private const float MinColumnWidth = 120f;
    /// <summary>
    /// Used both as the caption and as the mass column's object name.
    /// </summary>
    private const string MassCaption = "Масса";

    // Object names of the thrusters the levers steer, with their captions in the same order.
    private static readonly string[] ObjectNames = { "LeftThruster", "RightThruster", "MainThruster" };
    /// <summary>
    /// Captions must stay index-aligned with ObjectNames; a caption is picked by the same index.
    /// </summary>
    private static readonly string[] Captions = { "Левый", "Правый", "Двигатель" };

    // A column keeps enough to retarget a lever: its slider and value text, and which thruster it reports.
    private sealed class Column
    {
        /// <summary>Which thruster this column steers - one of <see cref="ObjectNames"/>.</summary>
        public string ObjectName;
        /// <summary>The lever itself.</summary>
        public Slider Slider;
        /// <summary>The force beneath it.</summary>
        public TextMeshProUGUI Value;
        /// <summary>The thruster under it, <c>null</c> when the ship has none by that name.</summary>
        public Thruster Thruster;
    }

    private Column[] columns;

    // The mass lever and its readout, built by Initialise.
    private Slider massSlider;
    private TextMeshProUGUI massValue;
    private ShipAssembly assembly;
    // The figure last written, so Update writes the text only when the mass really changed.
    private float shownMass = float.NaN;

    /// <summary>
    /// Builds the lever panel for the given ship: one column per thruster found, then the mass lever.
    /// </summary>
    public void Initialise(ShipRig ship)
    {
        if (ship == null)
        {
            Debug.LogWarning("[Boot] Thrust levers have no ship.");
            return;
        }
        Sprite track = Resources.Load<Sprite>(TrackResource);
        Sprite handle = Resources.Load<Sprite>(HandleResource);
        Sprite valuePlate = Resources.Load<Sprite>(ValuePlateResource);
        if (track == null || handle == null || valuePlate == null)
        {
            string missing = track == null ? TrackResource : handle == null ? HandleResource : ValuePlateResource;
            Debug.LogWarning("[Boot] Missing lever sprite at Resources/" + missing + ". Thrust levers were not built.");
            return;
        }
        // Each size divides later: track height in barScale and plate width in the plate's aspect.
        // A zero there would give infinite or NaN layout.
        if (track.rect.height <= 0f || track.rect.width <= 0f || handle.rect.height <= 0f || handle.rect.width <= 0f
            || valuePlate.rect.height <= 0f || valuePlate.rect.width <= 0f)
        {
            Debug.LogWarning("[Boot] A lever sprite in Resources/UI has no size. Thrust levers were not built.");
            return;
        }

        // The true flag includes inactive thrusters, so a disabled one still gets its lever.
        Thruster[] thrusters = ship.GetComponentsInChildren<Thruster>(true);
        // Counted first so that columns can be sized exactly; every entry of columns then has a
        // thruster.
        int shown = 0;
        for (int i = 0; i < ObjectNames.Length; i++)
        {
            if (Find(thrusters, ObjectNames[i]) != null)
            {
                shown++;
            }
            else
            {
                // If the name is used more than once, the first match in hierarchy order wins.
                Debug.LogWarning("[Boot] " + ship.name + " has no " + ObjectNames[i] + ". That thrust lever was skipped.");
            }
        }
        // Without the font the levers still work; only their labels stay blank.
        TMP_FontAsset font = Resources.Load<TMP_FontAsset>(FontResource);
        if (font == null)
        {
            Debug.LogWarning("[Boot] No dynamic TextMesh Pro font at Resources/" + FontResource + ". Thrust lever labels will be blank.");
        }

        // Every length follows the art's imported size, scaled so the track is BarHeight tall.
        float barScale = BarHeight / track.rect.height;
        float barWidth = track.rect.width * barScale;
        float handleWidth = handle.rect.width * barScale;
        float handleHeight = handle.rect.height * barScale;
        // The column is never narrower than MinColumnWidth, so captions and plates keep room even
        // with thin art.
        float columnWidth = Mathf.Max(barWidth, handleWidth, MinColumnWidth);

        EnsureEventSystem();
        RectTransform panel = BuildPanel();

        columns = new Column[shown];
        int at = 0;
        for (int i = 0; i < ObjectNames.Length; i++)
        {
            Thruster thruster = Find(thrusters, ObjectNames[i]);
            if (thruster == null)
            {
                continue;
            }
            Column column = BuildColumn(panel, Captions[i], track, handle, valuePlate, font, columnWidth, barWidth, handleWidth, handleHeight,
                10f);
            column.ObjectName = ObjectNames[i];
            column.Thruster = thruster;
            columns[at] = column;
            at++;
        }
        for (int i = 0; i < columns.Length; i++)
        {
            Column column = columns[i];
            // The lambda reads column.Thruster at call time, so after Retarget the same listener
            // drives the new thruster.
            column.Slider.onValueChanged.AddListener(value =>
            {
                if (column.Thruster != null)
                {
                    column.Thruster.Level = value;
                }
                ShowThrust(column);
            });

            // Each thruster starts at its lever's value.
            column.Thruster.Level = column.Slider.value;
            ShowThrust(column);
        }

        // The mass lever comes after the thruster columns, so those keep their order.
        Column massColumn = BuildColumn(panel, MassCaption, track, handle, valuePlate, font, columnWidth, barWidth, handleWidth, handleHeight,
            10f);
        massSlider = massColumn.Slider;
        massValue = massColumn.Value;
        // The slider's argument is ignored; ApplyMass reads massSlider.value itself.
        massSlider.onValueChanged.AddListener(_ =>
        {
            ApplyMass();
        });
        // Binding comes last, after both sliders exist, because BindAssembly returns early while
        // massSlider is null.
        BindAssembly(ship);
    }

    /// <summary>
    /// Keeps the mass readout true while the board is up. The text is written only on a real change.
    /// </summary>
    private void Update()
    {
        if (massValue == null || assembly == null)
        {
            return;
        }
        float mass = assembly.HullMass;
        // Exact float comparison is intended: any change at all rewrites the text. The NaN start
        // never equals a mass, so the first frame always writes.
        if (mass == shownMass)
        {
            return;
        }
        shownMass = mass;
        // The "0.000" format keeps three decimals, and the invariant culture keeps the decimal
        // point the same in every locale.
        massValue.text = mass.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Points every lever at another ship's thrusters, found by the same object names as the first build.
    /// Levers whose thruster the ship lacks are disabled and their readout cleared.
    /// Does nothing before the first build.
    /// </summary>
    public void Retarget(ShipRig ship)
    {
        // Before the first build there are no columns to retarget, and that build may also have
        // stopped early on missing art.
        if (columns == null)
        {
            return;
        }
        if (ship == null)
        {
            Debug.LogWarning("[Boot] Thrust levers have no ship.");
            return;
        }
        Thruster[] thrusters = ship.GetComponentsInChildren<Thruster>(true);
        for (int i = 0; i < columns.Length; i++)
        {
            Column column = columns[i];
            Thruster thruster = Find(thrusters, column.ObjectName);
            column.Thruster = thruster;
            if (thruster == null)
            {
                Debug.LogWarning("[Boot] " + ship.name + " has no " + column.ObjectName + ". That thrust lever is unused.");
                // The lever keeps its value while disabled, so a later ship that has this thruster
                // takes that value over.
                column.Slider.interactable = false;
                ShowThrust(column);
                continue;
            }
            column.Slider.interactable = true;

            // Same two steps as the first build: the new thruster follows the lever, and its readout is shown.
            thruster.Level = column.Slider.value;
            ShowThrust(column);
        }

        BindAssembly(ship);
    }

    /// <summary>
    /// Writes the mass lever into the assembly and refreshes the readout beside it.
    /// Without an assembly the readout is cleared.
    /// </summary>
    private void ApplyMass()
    {
        if (assembly == null)
        {
            // NaN forces Update to rewrite the text once an assembly appears again.
            shownMass = float.NaN;
            if (massValue != null)
            {
                massValue.text = "";
            }
            return;
        }
        // The lever value is written as a scale, not as a mass; the shown figure is whatever
        // HullMass reports after it.
        assembly.MassScale = massSlider.value;

        // Read back through the assembly rather than reconstructed from the slider.
        shownMass = assembly.HullMass;
        if (massValue != null)
        {
            massValue.text = shownMass.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Points the mass lever at the assembly the ship carries; a ship without one leaves the lever
    /// standing but unused.
    /// </summary>
    private void BindAssembly(ShipRig ship)
    {
        assembly = ship != null ? ship.GetComponent<ShipAssembly>() : null;
        if (massSlider == null)
        {
            return;
        }
        if (assembly == null)
        {
            Debug.LogWarning("[Boot] " + ship.name + " has no ShipAssembly. The mass lever is unused.");
            massSlider.interactable = false;
            // ApplyMass clears the readout here, because the assembly is null.
            ApplyMass();
            return;
        }
        massSlider.interactable = true;
        ApplyMass();
    }

    private static void ShowThrust(Column column)
    {
        if (column.Value == null)
        {
            return;
        }
        if (column.Thruster == null)
        {
            column.Value.text = "";
            return;
        }

        // Two decimals in invariant culture, so the readout looks the same in every locale.
        float force = column.Thruster.Force * column.Thruster.Level;
        column.Value.text = force.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static Thruster Find(Thruster[] thrusters, string objectName)
    {
        for (int i = 0; i < thrusters.Length; i++)
        {
            Thruster thruster = thrusters[i];
            if (thruster != null && thruster.name == objectName)
            {
                return thruster;
            }
        }
        return null;
    }

    // The sliders need an event system; one is added when the scene has none.
    private void EnsureEventSystem()
    {
        // Only one EventSystem is wanted in a scene, so an existing one is reused.
        if (EventSystem.current != null)
        {
            return;
        }
        GameObject go = new GameObject("EventSystem");
        // The added EventSystem is parented here, so it goes away with the levers.
        go.transform.SetParent(transform, false);
        go.AddComponent<EventSystem>();
        go.AddComponent<StandaloneInputModule>();
    }

    /// <summary>
    /// Adds the overlay canvas and returns the bottom-right panel the columns are laid out in.
    /// </summary>
    private RectTransform BuildPanel()
    {
        // The canvas sits on this object itself, so BuildPanel may run only once per object. A
        // second call would try to add a second Canvas.
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        // These channels are added for TextMesh Pro's UI shaders on an overlay canvas.
        canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent;

        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match of 0.5 blends width and height scaling, so the panel keeps its proportions on
        // other aspect ratios.
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        RectTransform panel = NewRect("Levers", transform);
        // Anchored and pivoted on the bottom-right corner, Margin in from both edges.
        panel.anchorMin = new Vector2(1f, 0f);
        panel.anchorMax = new Vector2(1f, 0f);
        panel.pivot = new Vector2(1f, 0f);
        panel.anchoredPosition = new Vector2(-Margin, Margin);

        HorizontalLayoutGroup row = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = ColumnGap;
        row.childAlignment = TextAnchor.LowerCenter;
        row.childControlWidth = true;
        row.childControlHeight = true;
        // Columns keep their preferred width rather than stretching to fill the row.
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = false;

        ContentSizeFitter fit = panel.gameObject.AddComponent<ContentSizeFitter>();
        // The panel grows to fit its columns, so adding the mass column needs no size change.
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return panel;
    }

    private static Column BuildColumn(RectTransform panel, string caption, Sprite track, Sprite handle, Sprite valuePlate,
        TMP_FontAsset font, float columnWidth, float barWidth, float handleWidth, float handleHeight, float maxValue)
    {
        RectTransform column = NewRect(caption, panel);

        VerticalLayoutGroup stack = column.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.spacing = LabelGap;
        stack.childAlignment = TextAnchor.UpperCenter;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = false;
        stack.childForceExpandHeight = false;

        RectTransform sliderRect = NewRect("Slider", column);
        // sizeDelta is set for the first layout pass; the LayoutElement below is what the column's
        // layout group reads.
        sliderRect.sizeDelta = new Vector2(columnWidth, BarHeight);

        LayoutElement sliderSize = sliderRect.gameObject.AddComponent<LayoutElement>();
        sliderSize.preferredWidth = columnWidth;
        sliderSize.preferredHeight = BarHeight;

        Image trackImage = NewSprite("Track", sliderRect, track, new Vector2(barWidth, BarHeight));

        // The handle slides over the track's height less its own, so it never overhangs either end.
        float slideHeight = Mathf.Max(0f, BarHeight - handleHeight);
        RectTransform area = NewRect("Handle Slide Area", sliderRect);
        area.anchorMin = new Vector2(0.5f, 0.5f);
        area.anchorMax = new Vector2(0.5f, 0.5f);
        area.pivot = new Vector2(0.5f, 0.5f);
        area.sizeDelta = new Vector2(handleWidth, slideHeight);

        RectTransform handleRect = NewRect("Handle", area);
        // The handle spans the area's width and has its own height. The slider moves it along the
        // vertical anchors.
        handleRect.anchorMin = new Vector2(0f, 0f);
        handleRect.anchorMax = new Vector2(1f, 0f);
        handleRect.pivot = new Vector2(0.5f, 0.5f);
        handleRect.anchoredPosition = Vector2.zero;
        handleRect.sizeDelta = new Vector2(0f, handleHeight);

        Image handleImage = handleRect.gameObject.AddComponent<Image>();
        handleImage.sprite = handle;
        handleImage.color = Color.white;
        handleImage.raycastTarget = true;

        // The slider is added while its object is inactive, so it finds the handle already set up
        // when it is enabled.
        sliderRect.gameObject.SetActive(false);
        Slider slider = sliderRect.gameObject.AddComponent<Slider>();
        slider.handleRect = handleRect;
        // The track is the target graphic, so a press anywhere on the track moves the value.
        slider.targetGraphic = trackImage;
        slider.transition = Selectable.Transition.None;
        // No navigation, so the arrow keys do not move the levers.
        slider.navigation = new Navigation { mode = Navigation.Mode.None };
        slider.direction = Slider.Direction.BottomToTop;
        slider.minValue = 0f;
        slider.maxValue = maxValue;
        slider.wholeNumbers = false;
        // The start value of 1 is set before the object is reactivated, so no listener is attached
        // yet and none fires.
        slider.value = 1f;
        sliderRect.gameObject.SetActive(true);

        AddLabel(column, "Label", caption, font, columnWidth);
        TextMeshProUGUI forceValue = AddValuePlate(column, valuePlate, font, columnWidth);
        return new Column { Slider = slider, Value = forceValue };
    }

    /// <summary>
    /// The "ButtonOutline" value plate: fitted to the column's width, its height following the art's
    /// aspect, with a centred text child for the figure. Returns <c>null</c> when there is no font.
    /// </summary>
    private static TextMeshProUGUI AddValuePlate(Transform parent, Sprite plate, TMP_FontAsset font, float columnWidth)
    {
        // The plate keeps the art's aspect. For example, art 200 by 100 in a 120-wide column gives
        // a plate 60 high.
        float plateHeight = columnWidth * (plate.rect.height / plate.rect.width);

        RectTransform plateRect = NewRect("Value", parent);
        LayoutElement platePref = plateRect.gameObject.AddComponent<LayoutElement>();
        platePref.preferredWidth = columnWidth;
        platePref.preferredHeight = plateHeight;

        Image plateImage = plateRect.gameObject.AddComponent<Image>();
        plateImage.sprite = plate;
        plateImage.color = Color.white;
        plateImage.raycastTarget = false;

        // A column without a font has a null Value; ShowThrust and the mass readout both check for
        // that.
        if (font == null)
        {
            // The plate art still draws; only the number is missing.
            return null;
        }

        RectTransform textRect = NewRect("Text", plateRect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.text = "";
        text.fontSize = LabelFontSize;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        return text;
    }

    private static TextMeshProUGUI AddLabel(Transform parent, string name, string text, TMP_FontAsset font, float columnWidth)
    {
        // Without a font no label object is made at all, so the plate moves up under the slider.
        if (font == null)
        {
            return null;
        }

        RectTransform rect = NewRect(name, parent);
        LayoutElement pref = rect.gameObject.AddComponent<LayoutElement>();
        pref.preferredWidth = columnWidth;
        pref.preferredHeight = LabelHeight;

        // One unwrapped line that may spill past a narrow column; it never catches the pointer.
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.text = text;
        label.fontSize = LabelFontSize;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        return label;
    }

    private static Image NewSprite(string name, Transform parent, Sprite sprite, Vector2 size)
    {
        RectTransform rect = NewRect(name, parent);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;

        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = Color.white;
        image.raycastTarget = true;
        return image;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        // The false flag keeps local values, so a new rect is not shifted by its parent's
        // transform.
        rect.SetParent(parent, false);
        return rect;
    }
}
