using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// A point of no return. Leaving the gravity well's sphere of influence opens a list of
/// transfers, each paid in Δv from the ship's tank, and loads the chosen destination's scene.
[RequireComponent(typeof(GravityWell))]
public class TransferGate : MonoBehaviour
{
    GravityWell well;
    ShipRig watched;
    bool wasInside;

    void Awake()
    {
        well = GetComponent<GravityWell>();
    }

    /// <summary>
    /// A disabled gate never leaves the game paused.
    /// </summary>
    void OnDisable() { Close(); }

    void Update()
    {
        // While the list is open, only input is read and the edge tracking is frozen.
        if (panel != null) { ReadChoice(); return; }

        BootContext context = Bootstrapper.Context;
        ShipRig ship = context?.Ship;
        // A gate with no routes never opens.
        if (ship == null || well == null || routes.Length == 0) { return; }

        bool inside = Inside(ship);

        // Edge, not level: a travel scene reloads the ship, and whatever sits inside a gate's
        // influence bubble at spawn must not open it.
        if (ship != watched)
        {
            watched = ship;
            wasInside = inside;
            return;
        }

        // A zero time scale, as in the pause menu, keeps the list from opening.
        if (wasInside && !inside && Time.timeScale > 0f)
        {
            Open();
        }
        wasInside = inside;
    }

    bool Inside(ShipRig ship)
    {
        // The camera anchor is preferred over the ship root when it is present.
        Vector2 at = ship.CameraAnchor != null ? (Vector2)ship.CameraAnchor.position : (Vector2)ship.transform.position;
        return Vector2.Distance(at, transform.position) <= well.InfluenceRadius;
    }

    // MARK: Panel

    /// Region word in the list title.
    [Tooltip("Region word in the list title.")]
    [SerializeField] string regionName = "Луна";
    [SerializeField] Route[] routes = new Route[0];
    [SerializeField] Color color = new Color(0.22745098f, 0.627451f, 1f, 1f);

    const string FontResource = "Fonts & Materials/Tektur SDF";
    const float FontSize = 28f;

    // Number-row digits only: a waypoint cannot count on a keypad being there.
    static readonly KeyCode[] RouteKeys =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
    };

    [System.Serializable]
    class Route
    {
        /// Shown in the list.
        [Tooltip("Shown in the list.")]
        [SerializeField] string destination;

        /// Scene loaded on arrival. It has to be in the build settings.
        [Tooltip("Scene loaded on arrival. It has to be in the build settings.")]
        [SerializeField] string sceneName;

        /// 1:10 m/s taken from the tank. The real Hohmann departure burn divided by sqrt(10).
        [Tooltip("1:10 m/s taken from the tank. The real Hohmann departure burn divided by sqrt(10).")]
        [SerializeField] float deltaV;

        public string Destination => destination;
        public string SceneName => sceneName;
        public float DeltaV => deltaV;
    }

    GameObject panel;
    TextMeshProUGUI text;
    string warning = "";

    void Open()
    {
        TMP_FontAsset font = Resources.Load<TMP_FontAsset>(FontResource);
        if (font == null)
        {
            // Same posture as RerunButton: no SDF, no label. The list stays closed.
            Debug.LogWarning($"[Travel] No dynamic TextMesh Pro font at Resources/{FontResource}. The transfer list was not opened.");
            return;
        }

        // Digits also pulse throttle and scene shortcuts: a press held over must not pick a route.
        for (int i = 0; i < RouteKeys.Length; i++) { FlightKeys.ConsumePress(RouteKeys[i]); }
        FlightKeys.ConsumePress(KeyCode.Escape);

        panel = new GameObject("[HUD] Transfer");
        Canvas canvas = panel.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 200 draws above the annunciators at 100.
        canvas.sortingOrder = 200;  // isolation's annunciators draw at 100

        // The SDF shader reads normals, tangents and the second UV set.
        canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent | AdditionalCanvasShaderChannels.TexCoord1;

        // The scaler pins the reference resolution whatever the screen is.
        CanvasScaler scaler = panel.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        GameObject textObject = new GameObject("List", typeof(RectTransform));
        textObject.transform.SetParent(panel.transform, false);

        RectTransform rect = (RectTransform)textObject.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(1100f, 600f);

        text = textObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = FontSize;
        text.color = color;
        text.horizontalAlignment = HorizontalAlignmentOptions.Left;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        text.enableWordWrapping = false;                     // one waypoint per line
        text.raycastTarget = false;                          // no Image to catch anything; keep it that way

        warning = "";
        Refresh();
        Time.timeScale = 0f;                                  // the PauseMenu's own posture
    }

    void Refresh()
    {
        if (text == null) { return; }

        Fuel fuel = CurrentFuel();
        // The header shows zero when the ship has no Fuel.
        float delta = fuel != null ? fuel.Current : 0f;

        StringBuilder lines = new StringBuilder();
        lines.Append("Покидаем ").Append(regionName).Append("   Δv ")
            .Append(WorldScale.FormatMetersPerSecond(delta)).Append('\n');

        // At most nine routes are listed and selectable. Any extras are ignored.
        int shown = Mathf.Min(routes.Length, RouteKeys.Length);
        for (int i = 0; i < shown; i++)
        {
            Route route = routes[i];
            lines.Append('\n').Append((i + 1).ToString(CultureInfo.InvariantCulture))
                .Append("   ").Append(route.Destination)
                .Append("   Δv ").Append(WorldScale.FormatMetersPerSecond(route.DeltaV));
        }

        lines.Append("\n\nEsc   Остаться");

        if (!string.IsNullOrEmpty(warning)) { lines.Append("\n\n").Append(warning); }

        text.text = lines.ToString();
    }

    void ReadChoice()
    {
        // Esc stays in the current scene.
        if (FlightKeys.ConsumePress(KeyCode.Escape)) { Close(); return; }

        int shown = Mathf.Min(routes.Length, RouteKeys.Length);
        for (int i = 0; i < shown; i++)
        {
            if (FlightKeys.ConsumePress(RouteKeys[i])) { Go(routes[i]); return; }
        }
    }

    void Go(Route route)
    {
        if (string.IsNullOrEmpty(route.SceneName))
        {
            // No destination scene means a gate that does not exist in space.
            Debug.LogWarning($"[Travel] {route.Destination} has no scene.", this);
            return;
        }

        Fuel fuel = CurrentFuel();
        if (fuel == null || !fuel.Spend(route.DeltaV))
        {
            warning = "Не хватает Δv на " + route.Destination + ".";
            Refresh();
            return;
        }

        // The next scene builds a fresh ship: the tanked amount has to ride alongside it.
        Bootstrapper.Context.CarriedDeltaV = fuel.Current;

        Close();
        Bootstrapper.Load(route.SceneName);
    }

    static Fuel CurrentFuel()
    {
        BootContext context = Bootstrapper.Context;
        return context != null && context.Ship != null ? context.Ship.GetComponent<Fuel>() : null;
    }

    void Close()
    {
        if (panel == null) { return; }

        Destroy(panel);
        panel = null;
        text = null;
        // Closing always resets the time scale to 1, even if it was something other than 1 before
        // Open.
        Time.timeScale = 1f;
    }
}
