/*
 * Builds an overlay text line on this GameObject that shows the newest ScanLog entry and updates
 * it on every EntryAdded event. Update turns a consumed S press into ToggleBeam on the current
 * scanner. Initialise must run first, because it stores the scanner, builds the text and
 * subscribes. Retarget later swaps the scanner, and OnDestroy unsubscribes. If the font asset
 * cannot be loaded, no text is built and Show returns at once, but the key still works.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scanner's screen readout: S toggles the beam of the ship's scanner, and an overlay line
/// shows the newest scan log entry, announcements included.
/// </summary>
public class ScannerHud : MonoBehaviour
{
    const string FontResource = "Fonts & Materials/Tektur SDF";
    const float FontSize = 24f;

    /// <summary>
    /// Static, so a missing font is warned about once across all HUD instances rather than once per
    /// instance.
    /// </summary>
    static bool warnedFont;

    /// <summary>
    /// Clears the flag as the subsystems register at play start, so each session can warn again
    /// even when static values carry over between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        warnedFont = false;
    }

    Scanner scanner;
    TextMeshProUGUI text;

    public void Initialise(Scanner scanner)
    {
        this.scanner = scanner;
        BuildText();
        // Removing the handler first means a second Initialise call still leaves exactly one
        // subscription, since removing a handler that is not there does nothing.
        ScanLog.EntryAdded -= Show;
        ScanLog.EntryAdded += Show;
        // Entries logged before the HUD existed would otherwise leave the line blank until the
        // next event.
        if (ScanLog.Count > 0) Show(ScanLog.Entries[ScanLog.Count - 1]);
    }

    /// <summary>
    /// A respawned ship brings its own scanner; null leaves the key doing nothing.
    /// </summary>
    public void Retarget(Scanner scanner)
    {
        this.scanner = scanner;
    }

    void OnDestroy()
    {
        ScanLog.EntryAdded -= Show;
    }

    void Update()
    {
        // A frozen game (menu, transfer list) keeps the press for later.
        if (Time.timeScale <= 0f) return;
        // The && order calls ConsumePress before testing scanner, so with a null scanner the press
        // is still taken and nothing happens.
        if (FlightKeys.ConsumePress(KeyCode.S) && scanner != null) scanner.ToggleBeam();
    }

    void Show(ScanLog.Entry entry)
    {
        if (text == null) return;
        // An entry with Title "Ore" and an empty Body shows just "Ore"; with Body "Iron" it shows
        // the two on separate lines.
        text.text = string.IsNullOrEmpty(entry.Body) ? entry.Title : entry.Title + "\n" + entry.Body;
    }

    void BuildText()
    {
        // Guards against adding a second Canvas and CanvasScaler. After a failed font load text
        // stays null, so a later call retries.
        if (text != null) return;
        TMP_FontAsset font = Resources.Load<TMP_FontAsset>(FontResource);
        if (font == null)
        {
            if (!warnedFont)
            {
                warnedFont = true;
                Debug.LogWarning("[HUD] No dynamic TextMesh Pro font at Resources/" + FontResource + ". The scan log is not shown.");
            }
            return;
        }

        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        // Adds vertex channels that TextMesh Pro's shaders read on an overlay canvas; |= keeps any
        // channels already set.
        canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent | AdditionalCanvasShaderChannels.TexCoord1;

        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // 0.5 blends width and height matching evenly: at 3840x1080 the scale is 2^(0.5·log2(2) +
        // 0.5·log2(1)) ≈ 1.41.
        scaler.matchWidthOrHeight = 0.5f;

        GameObject lineObject = new GameObject("Scan log", typeof(RectTransform));
        lineObject.transform.SetParent(transform, false);
        RectTransform rect = (RectTransform)lineObject.transform;
        // Top left, clear of the FPS line.
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(24f, -48f);
        rect.sizeDelta = new Vector2(700f, 200f);

        text = lineObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = FontSize;
        text.color = new Color(0.2f, 0.9f, 1f, 1f);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        // Keeps the overlay from catching pointer raycasts meant for UI underneath.
        text.raycastTarget = false;
        text.text = "";
    }
}
