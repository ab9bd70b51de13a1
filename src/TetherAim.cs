using TMPro;
using UnityEngine;

/// The held-E radius sprite and key. Two children of this object: the ring sprite, and the key
/// placed below it.
public class TetherAim : MonoBehaviour
{
    static readonly Color Orange = new Color(1f, 0.45f, 0.05f, 1f);
    const string RingResourcePath = "UI/radius-solid 1";
    const float Radius = 3f;
    /// <summary>
    /// 3 - 0.04 - 0.055 = 2.9106, the radius at which the ring sprite's stroke centre sits.
    /// </summary>
    const float StrokeCenter = 2.9106f;   // 3 - 0.08 / 2 - 0.11 / 2
    const float KeySize = 0.85f;
    const float KeyPad = 0.12f;
    const float FontSize = 6f;
    const int FrameTex = 32;
    const int FramePx = 4;
    const int RingSortingOrder = 41;
    const int FrameSortingOrder = 61;
    const int LetterSortingOrder = 62;

    static Sprite frameSprite;

    SpriteRenderer ringRenderer;
    Transform keyRoot;
    SpriteRenderer frameRenderer;
    TextMeshPro letter;

    Sprite loadedRing;
    bool warnedRing;

    /// Manual grey box rigs, the validation gym and the tutorial teach have no BootContext to
    /// build aim feedback, so the brain asks for it before its first hold.
    public static TetherAim Create()
    {
        GameObject aimObject = new GameObject("Tether aim") { hideFlags = HideFlags.DontSave };
        return aimObject.AddComponent<TetherAim>();
    }

    void Awake()
    {
        ringRenderer = CreateSprite("Ring", RingSortingOrder);
        BuildKey();
    }

    public void Show(TetherPoint point)
    {
        if (point == null)
        {
            Hide();
            return;
        }

        Circle(point, out float radius, out float stroke);
        transform.SetPositionAndRotation(point.transform.position, Quaternion.identity);

        Sprite ring = ResolveRing();
        // No ring, no key: only a point on a real ring lands on this path.
        bool ok = ringRenderer != null && ring != null;
        if (ringRenderer != null)
        {
            ringRenderer.enabled = ok;
            if (ok)
            {
                ringRenderer.sprite = ring;
                ringRenderer.color = Orange;
                // The outer diameter covers the ring's middle, the stroke radius.
                float scale = radius / stroke;
                ringRenderer.transform.localScale = new Vector3(scale, scale, 1f);
            }
        }
        if (!ok) { HideKey(); return; }
        SetLetter("E");
        PlaceKey();
    }

    /// The key above a point, with no ring. Q takes the same frame sitting over a point.
    public void ShowAbove(Vector3 top)
    {
        if (ringRenderer != null) { ringRenderer.enabled = false; }
        SetLetter("Q");
        // Half of KeySize (0.85 / 2 = 0.425), so the key's lower edge sits KeyPad above the given
        // top point.
        PlaceKeyAt(top.x, top.y + KeyPad + KeySize / 2f, top.z);
    }

    /// World bounds of the rendered key: what arming clicks land on.
    public bool KeyContains(Vector2 world)
    {
        // A hidden frame means there is no key on screen, so clicks never land on a stale
        // position.
        if (keyRoot == null || frameRenderer == null || !frameRenderer.enabled) { return false; }
        Vector3 c = keyRoot.position;
        const float half = KeySize / 2f;
        return world.x >= c.x - half && world.x <= c.x + half
            && world.y >= c.y - half && world.y <= c.y + half;
    }

    public void Hide()
    {
        if (ringRenderer != null) { ringRenderer.enabled = false; }
        HideKey();
    }

    // MARK: Key

    void PlaceKey()
    {
        if (keyRoot == null || frameRenderer == null) { return; }
        // Centres the key one KeyPad plus half a key below the ring's lowest world edge, so
        // ringRenderer must already be scaled before this runs.
        float y = ringRenderer.bounds.min.y - KeyPad - KeySize / 2f;
        Vector3 at = transform.position;
        PlaceKeyAt(at.x, y, at.z);
    }

    void PlaceKeyAt(float x, float y, float z)
    {
        if (keyRoot == null || frameRenderer == null) { return; }
        keyRoot.SetPositionAndRotation(new Vector3(x, y, z), Quaternion.identity);
        frameRenderer.enabled = true;
        frameRenderer.color = Orange;
        if (letter != null)
        {
            letter.enabled = true;
            letter.color = Orange;
        }
    }

    void SetLetter(string glyph)
    {
        // Skipping an unchanged glyph avoids rebuilding the TMP mesh every frame Show runs.
        if (letter == null || letter.text == glyph) { return; }
        letter.text = glyph;
    }

    void HideKey()
    {
        if (frameRenderer != null) { frameRenderer.enabled = false; }
        if (letter != null) { letter.enabled = false; }
    }

    // MARK: Circle

    static void Circle(TetherPoint point, out float radius, out float stroke)
    {
        ImportantRing ring = point.GetComponent<ImportantRing>();
        if (ring == null && point.Body != null) { ring = point.Body.GetComponent<ImportantRing>(); }
        // A ring with a radius of zero or less falls back to the default 3-unit circle.
        if (ring != null && ring.Radius > 0f)
        {
            radius = ring.Radius;
            stroke = ring.StrokeCenterRadius;
            return;
        }
        radius = Radius;
        stroke = StrokeCenter;
    }

    // MARK: Build

    SpriteRenderer CreateSprite(string objectName, int sortingOrder)
    {
        GameObject child = new GameObject(objectName) { hideFlags = HideFlags.DontSave };
        child.transform.SetParent(transform, false);
        SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
        renderer.sortingOrder = sortingOrder;
        renderer.enabled = false;
        return renderer;
    }

    void BuildKey()
    {
        GameObject root = new GameObject("Key") { hideFlags = HideFlags.DontSave };
        keyRoot = root.transform;
        keyRoot.SetParent(transform, false);

        frameRenderer = CreateSprite("Frame", FrameSortingOrder);
        frameRenderer.transform.SetParent(keyRoot, false);
        frameRenderer.sprite = FrameSprite();

        letter = BuildLetter();
    }

    TextMeshPro BuildLetter()
    {
        // No dynamic font asset is linked into this project, so rendering this bare would warn
        // and draw nothing: no key at all is what we want then.
        if (Resources.Load<TMP_Settings>("TMP Settings") == null || TMP_Settings.defaultFontAsset == null)
        {
            return null;
        }

        GameObject child = new GameObject("Letter") { hideFlags = HideFlags.DontSave };
        child.transform.SetParent(keyRoot, false);
        TextMeshPro text = child.AddComponent<TextMeshPro>();
        text.font = TMP_Settings.defaultFontAsset;
        text.fontSize = FontSize;
        text.text = "E";
        text.color = Orange;
        text.horizontalAlignment = HorizontalAlignmentOptions.Center;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        // TMP's world quad has to span Frame's tile.
        text.rectTransform.sizeDelta = new Vector2(KeySize, KeySize);
        text.sortingOrder = LetterSortingOrder;
        text.enabled = false;
        return text;
    }

    /// A white FramePx-wide border around a clear square, non-antialiased like the other brain
    /// art. Built once, never freed.
    static Sprite FrameSprite()
    {
        // The frame sprite is static and shared by every TetherAim instance.
        if (frameSprite != null) { return frameSprite; }

        Texture2D tex = new Texture2D(FrameTex, FrameTex, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };

        Color[] pixels = new Color[FrameTex * FrameTex];
        for (int y = 0; y < FrameTex; y++)
        {
            for (int x = 0; x < FrameTex; x++)
            {
                // With FrameTex 32 and FramePx 4, the outer 4 pixels on each side are white and
                // the inner 24x24 is clear.
                bool solid = x < FramePx || y < FramePx || x >= FrameTex - FramePx || y >= FrameTex - FramePx;
                pixels[y * FrameTex + x] = solid ? Color.white : Color.clear;
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();

        frameSprite = Sprite.Create(
            tex,
            new Rect(0f, 0f, FrameTex, FrameTex),
            new Vector2(0.5f, 0.5f),
            FrameTex / KeySize);
        frameSprite.hideFlags = HideFlags.HideAndDontSave;
        return frameSprite;
    }

    // MARK: Sprite

    Sprite ResolveRing()
    {
        // A failed load is retried on each call, but the warning below fires only once.
        if (loadedRing == null)
        {
            loadedRing = Resources.Load<Sprite>(RingResourcePath);
        }
        if (loadedRing == null && !warnedRing)
        {
            warnedRing = true;  // one warning per object, never a per-frame flood
            Debug.LogWarning($"Tether aim has no solid radius sprite at Resources/{RingResourcePath}.");
        }
        return loadedRing;
    }
}
