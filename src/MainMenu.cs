using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// The opening screen. While it is up, Time.timeScale stays at 0 and nothing in the
/// game moves until the player hits <c>Старт</c>.
///
/// The slider and the button are wired in code rather than through serialized events.
///
/// The artwork lives in <c>Resources/UI/Panels</c>: <c>PanelLarge</c> is the panel,
/// <c>ButtonFill</c> the start button's background, <c>ButtonOutline</c> the slider's
/// track and <c>Bar</c> its draggable handle. The labels use the <c>Tektur SDF</c>
/// font asset.
/// </summary>
public class MainMenu : MonoBehaviour
{
    /// <summary>
    /// Every sprite path is relative to a Resources folder, so Resources.Load finds it only if the
    /// asset sits under one.
    /// </summary>
    const string PanelResource = "UI/Panels/PanelLarge";
    const string ButtonResource = "UI/Panels/ButtonFill";
    const string TrackResource = "UI/Panels/ButtonOutline";
    const string HandleResource = "UI/Panels/Bar";
    const string FontResource = "Fonts & Materials/Tektur SDF";

    /// <summary>
    /// The PlayerPrefs key the volume is saved under and read back from, in the range 0 to 1.
    /// </summary>
    const string VolumeKey = "MasterVolume";

    // Width of the volume slider. Its height follows the track's native ratio at
    // this width, and the start button takes the same width.
    const float ContentWidth = 420f;

    // Space between the panel's edge and its content on every side.
    const float Pad = 56f;

    // Vertical space between the volume label, the slider, and the start button.
    const float Gap = 28f;

    const float LabelHeight = 32f;
    const float LabelFontSize = 22f;

    /// <summary>
    /// Drawn above any overlay canvas with a lower sorting order.
    /// </summary>
    const int SortOrder = 400;

    static readonly Color ButtonText = new Color(0.040f, 0.100f, 0.120f);

    /// <summary>
    /// False until the player confirms the menu, and after that the game is running.
    /// </summary>
    public static bool Started { get; private set; }

    /// <summary>
    /// Resets <see cref="Started"/> when play begins, so it doesn't carry over from a
    /// previous session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Started = false;

    /// <summary>Applies the saved volume. Safe to call more than once.</summary>
    public static void ApplySavedVolume() => SetVolume(PlayerPrefs.GetFloat(VolumeKey, 1f));

    /// <summary>
    /// Builds the menu and pauses play. If any artwork is missing or has no size, the game starts
    /// unpaused and this object is destroyed, so the player is never stuck on a blank, paused
    /// screen.
    /// </summary>
    public void Open()
    {
        Sprite panel = Resources.Load<Sprite>(PanelResource);
        Sprite button = Resources.Load<Sprite>(ButtonResource);
        Sprite track = Resources.Load<Sprite>(TrackResource);
        Sprite handle = Resources.Load<Sprite>(HandleResource);
        // All four sprites are needed; the one named in the warning is the first missing in the
        // order panel, button, track, handle.
        if (panel == null || button == null || track == null || handle == null)
        {
            string missing = panel == null ? PanelResource
                           : button == null ? ButtonResource
                           : track == null ? TrackResource
                           : HandleResource;
            Debug.LogWarning("[Boot] Missing menu sprite at Resources/" + missing + ". The menu was not built.");
            Time.timeScale = 1f;
            Begin();
            Destroy(gameObject);
            return;
        }

        // A zero width or height would divide by zero in the scale and aspect maths below.
        if (panel.rect.height <= 0f || panel.rect.width <= 0f
            || button.rect.height <= 0f || button.rect.width <= 0f
            || track.rect.height <= 0f || track.rect.width <= 0f
            || handle.rect.height <= 0f || handle.rect.width <= 0f)
        {
            Debug.LogWarning("[Boot] A menu sprite in Resources/UI has no size. The menu was not built.");
            Time.timeScale = 1f;
            Begin();
            Destroy(gameObject);
            return;
        }

        TMP_FontAsset font = Resources.Load<TMP_FontAsset>(FontResource);
        // A missing font only blanks the labels; the controls still work, so the menu is still
        // built.
        if (font == null)
            Debug.LogWarning("[Boot] No dynamic TextMesh Pro font at Resources/" + FontResource
                + ". Menu labels will be blank.");

        // Both controls are scaled to the same width.
        float scale = ContentWidth / track.rect.width;
        float trackHeight = track.rect.height * scale;
        float handleWidth = handle.rect.width * scale;
        float handleHeight = handle.rect.height * scale;
        float rowHeight = Mathf.Max(trackHeight, handleHeight);
        // The button keeps its own aspect at the content width. For example, a 200 by 50 sprite
        // becomes 420 by 105.
        float startHeight = button.rect.height * (ContentWidth / button.rect.width);
        // The label, slider row and button stacked with two gaps, matching the panel's vertical
        // layout.
        float contentHeight = LabelHeight + Gap + rowHeight + Gap + startHeight;

        // The saved volume is applied before the slider is built, so the slider starts at the
        // value already in use.
        ApplySavedVolume();
        float volume = AudioListener.volume;

        // Without an event system the slider and button would get no input.
        EnsureEventSystem();
        BuildCanvas();
        BuildDim();
        RectTransform container = BuildPanel(panel, PanelSize(panel, contentHeight));
        TextMeshProUGUI volumeLabel = AddLabel(container, font, "Громкость", Color.white);
        if (volumeLabel != null)
        {
            LayoutElement labelLayout = volumeLabel.gameObject.AddComponent<LayoutElement>();
            labelLayout.preferredWidth = ContentWidth;
            labelLayout.preferredHeight = LabelHeight;
        }
        BuildSlider(container, track, handle, trackHeight, handleWidth, handleHeight, rowHeight, volume);
        BuildStart(container, button, font, startHeight);

        // Set last, once the menu is fully built.
        Time.timeScale = 0f;
    }

    /// <summary>
    /// Clamped before both the listener and PlayerPrefs see it, so a stored value is always within
    /// 0 to 1.
    /// </summary>
    static void SetVolume(float value)
    {
        float clamped = Mathf.Clamp01(value);
        AudioListener.volume = clamped;
        PlayerPrefs.SetFloat(VolumeKey, clamped);
    }

    /// <summary>
    /// Marks the game as started and releases the radio speaker, if there is one.
    /// Does nothing after the first call.
    /// </summary>
    public static void Begin()
    {
        // Guards against a second start, such as the fallback path and the button both calling
        // this.
        if (Started) return;
        Started = true;
        if (RadioSpeaker.Current != null) RadioSpeaker.Current.Release();
    }

    /// <summary>
    /// Wired to the start button. Unpauses the game, starts it, and hides the menu.
    /// </summary>
    void OnStart()
    {
        // Unpaused before Begin, so anything Begin sets off runs at normal time.
        Time.timeScale = 1f;
        Begin();
        // Hidden rather than destroyed, so the menu object stays in the scene.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The panel's on-screen size, keeping the artwork's proportions. It is tall
    /// enough for <c>contentHeight</c> plus padding, and never narrower than the
    /// content width plus padding.
    /// </summary>
    static Vector2 PanelSize(Sprite panel, float contentHeight)
    {
        const float minWidth = ContentWidth + Pad * 2f;

        float height = contentHeight + Pad * 2f;
        float aspect = panel.rect.width / panel.rect.height;
        float width = height * aspect;

        // A tall, narrow panel sprite would otherwise leave the panel narrower than its content.
        // The height is then recomputed from the aspect, so it only grows.
        if (width < minWidth)
        {
            width = minWidth;
            // For example, a contentHeight of 200 gives a height of 312; at aspect 1 that is 312
            // wide, below the 532 minimum, so the panel becomes 532 by 532.
            height = width / aspect;
        }
        return new Vector2(width, height);
    }

    void EnsureEventSystem()
    {
        // Reuses any event system already in the scene, since a second one would compete with it.
        if (EventSystem.current != null) return;
        var es = new GameObject("EventSystem");
        // Parented beside the menu, under the boot root, so hiding the menu at start leaves it
        // running for the interface that follows.
        es.transform.SetParent(transform.parent, false);
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
    }

    void BuildCanvas()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortOrder;

        // Extra vertex channels the TextMesh Pro shaders read.
        canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent;

        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout sizes above are in units of a 1920 by 1080 screen, and an even blend of width and
        // height rescales them.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        gameObject.AddComponent<GraphicRaycaster>();
    }

    void BuildDim()
    {
        RectTransform dim = NewRect("Dim", transform);
        Stretch(dim);

        var image = dim.gameObject.AddComponent<Image>();
        // Half black, so the frozen game still shows through behind the menu.
        image.color = new Color(0f, 0f, 0f, 0.5f);

        // Catches clicks so they don't reach anything behind the menu.
        image.raycastTarget = true;
    }

    RectTransform BuildPanel(Sprite sprite, Vector2 size)
    {
        RectTransform panel = NewRect("Panel", transform);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = size;

        var image = panel.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = Color.white;
        image.raycastTarget = true;

        var stack = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        // RectOffset takes whole numbers, so Pad is rounded.
        int inset = Mathf.RoundToInt(Pad);
        stack.padding = new RectOffset(inset, inset, inset, inset);
        stack.spacing = Gap;
        stack.childAlignment = TextAnchor.MiddleCenter;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = false;
        stack.childForceExpandHeight = false;

        return panel;
    }

    /// <summary>
    /// Built by hand from the artwork: the track underneath, and the handle on a
    /// slide area above it, centred on the row.
    /// </summary>
    void BuildSlider(RectTransform panel, Sprite track, Sprite handle,
                     float trackHeight, float handleWidth, float handleHeight,
                     float rowHeight, float volume)
    {
        RectTransform root = NewRect("Slider", panel);
        LayoutElement rowLayout = root.gameObject.AddComponent<LayoutElement>();
        rowLayout.preferredWidth = ContentWidth;
        rowLayout.preferredHeight = rowHeight;

        Image trackImage = NewSprite("Track", root, track, new Vector2(ContentWidth, trackHeight));

        // The handle's own width is subtracted off, so it stops inside the ends of
        // the track instead of hanging over them.
        float slideWidth = Mathf.Max(0f, ContentWidth - handleWidth);
        RectTransform slide = NewRect("Handle Slide Area", root);
        slide.anchorMin = new Vector2(0.5f, 0.5f);
        slide.anchorMax = new Vector2(0.5f, 0.5f);
        slide.pivot = new Vector2(0.5f, 0.5f);
        slide.sizeDelta = new Vector2(slideWidth, handleHeight);

        RectTransform handleRect = NewRect("Handle", slide);
        // Anchored to the left edge at full height. The slider moves these anchors along the slide
        // area to show the value, so the handle's height follows the slide area.
        handleRect.anchorMin = new Vector2(0f, 0f);
        handleRect.anchorMax = new Vector2(0f, 1f);
        handleRect.pivot = new Vector2(0.5f, 0.5f);
        handleRect.anchoredPosition = Vector2.zero;
        handleRect.sizeDelta = new Vector2(handleWidth, 0f);

        Image handleImage = handleRect.gameObject.AddComponent<Image>();
        handleImage.sprite = handle;
        handleImage.color = Color.white;
        handleImage.raycastTarget = true;

        // Set up while inactive, so the slider picks up its parts and value before
        // it first runs.
        root.gameObject.SetActive(false);

        var slider = root.gameObject.AddComponent<Slider>();
        slider.handleRect = handleRect;
        slider.targetGraphic = trackImage;
        slider.transition = Selectable.Transition.None;
        slider.navigation = new Navigation { mode = Navigation.Mode.None };
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        // Assigned before the listener is added, so setting the start value does not call
        // SetVolume.
        slider.value = volume;

        root.gameObject.SetActive(true);
        // The slider's value goes straight into SetVolume, so every drag is both applied and
        // saved.
        slider.onValueChanged.AddListener(SetVolume);
    }

    void BuildStart(RectTransform panel, Sprite sprite, TMP_FontAsset font, float height)
    {
        RectTransform holder = NewRect("Start", panel);
        LayoutElement holderLayout = holder.gameObject.AddComponent<LayoutElement>();
        holderLayout.preferredWidth = ContentWidth;
        holderLayout.preferredHeight = height;

        var image = holder.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = Color.white;
        image.raycastTarget = true;

        var button = holder.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.None;
        button.navigation = new Navigation { mode = Navigation.Mode.None };

        // Wired in code rather than serialized in a scene.
        button.onClick.AddListener(OnStart);

        TextMeshProUGUI label = AddLabel(holder, font, "Старт", ButtonText);
        // With no font there is no label, and the button shows artwork only.
        if (label == null) return;

        Stretch(label.rectTransform);
        label.alignment = TextAlignmentOptions.Center;
    }

    static TextMeshProUGUI AddLabel(Transform parent, TMP_FontAsset font, string text, Color color)
    {
        // No font asset means no material, and TextMeshPro can't render without one.
        if (font == null) return null;

        TextMeshProUGUI label = NewRect("Label", parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.text = text;
        label.fontSize = LabelFontSize;
        label.color = color;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        return label;
    }

    static Image NewSprite(string name, Transform parent, Sprite sprite, Vector2 size)
    {
        RectTransform rect = NewRect(name, parent);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;

        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = Color.white;
        image.raycastTarget = true;
        return image;
    }

    static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        // Parented without keeping world position, so the new rect uses its parent's local space.
        rect.SetParent(parent, false);
        return rect;
    }

    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
