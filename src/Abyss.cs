/*
 * Watches the controlled ship each frame and ends the run once it leaves a trigger box. Update
 * checks the ship against the box; Leave starts a clock and holds the camera; End shows a centred
 * overlay line and sets the time scale to zero. The flags leaving and ended make this one-way:
 * once leaving is set the box is no longer tested, and once ended is set Update does nothing.
 * Awake builds a four-strip border mesh from the collider's size and a lazily made material, and
 * OnDestroy frees that mesh. The material, the shader warning flag and the collider scratch list
 * are static, so every instance shares them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;

// The place a flight ends and the run starts over.
//
// A BoxCollider2D with isTrigger on it marks the play area. When the controlled ship leaves it,
// the camera holds; once the ship has left the view, or four seconds have passed, a closing line
// is shown and time stops.
//
// A border is drawn around the box at play time, so the visible edge tracks the collider.
[RequireComponent(typeof(BoxCollider2D))]
public class Abyss : MonoBehaviour {
    const float EndAfter = 4f;                      // seconds from clearing the edge to the end
    const float Thickness = 0.55f;                  // border strip width
    const int BorderSortingOrder = -10;             // behind the regular play sprites
    const string BorderShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";
    const string FontResource = "Fonts & Materials/Tektur SDF";
    const float FontSize = 28f;

    const string Line = "You have flown away into the eternal abyss.";

    static Material sharedMaterial;
    static bool warnedShader;
    /// <summary>
    /// Inside reuses this list to gather the ship's colliders, so each frame's check does not need
    /// a new list; it is refilled on every call.
    /// </summary>
    static readonly List<Collider2D> colliders = new List<Collider2D>(16);

    bool warnedTrigger;
    bool leaving;
    bool ended;
    bool wasInside;
    float leftAt;
    ShipRig watched;
    ShipRig leftShip;
    Mesh border;

    void OnEnable() {
        // The warning is logged at most once per instance, even if the component is disabled and
        // enabled again.
        if (warnedTrigger)
            return;
        var box = GetComponent<BoxCollider2D>();
        if (box != null && box.isTrigger)
            return;
        warnedTrigger = true;
        Debug.LogWarning(name + " needs its BoxCollider2D set to Is Trigger.", this);
    }

    void Awake() {
        BuildBorder();
    }

    // DontSave keeps unused-asset cleanup off the border mesh, so it goes with its abyss.
    void OnDestroy() {
        if (border != null)
            Destroy(border);
    }

    void Update() {
        if (ended)
            return;

        // While leaving, the box is not tested again, so flying back into it does not cancel the
        // end.
        if (leaving) {
            // The clock is a ceiling, not the rule: a ship that has already left the view ends
            // the flight at once.
            if (!AnchorOutside(leftShip) && Time.time - leftAt < EndAfter)
                return;

            // Worked case: the ship leaves at time 10. At 12, if its anchor is still on screen,
            // Update returns early. At 14 the run ends whatever the anchor shows.
            End();
            return;
        }

        var ship = ShipRig.Controlled;
        if (ship == null)
            return;

        // On the first frame, or after control passes to another ship, only the ship's current
        // state is recorded. A ship that is already outside when it is picked up does not end the
        // run on that frame.
        if (ship != watched) {
            watched = ship;
            wasInside = Inside(ship);
            return;
        }

        bool inside = Inside(ship);
        // Only a change from inside to outside counts. A ship that starts outside has to enter the
        // box before it can leave.
        if (wasInside && !inside)
            Leave(ship);
        wasInside = inside;
    }

    void OnDrawGizmos() {
        var box = GetComponent<BoxCollider2D>();
        if (box == null)
            return;

        var old = Gizmos.matrix;
        Gizmos.color = Color.white;
        Gizmos.matrix = transform.localToWorldMatrix;
        // Drawing under the transform's matrix applies its position, rotation and scale, so the
        // wire box follows the collider in the editor.
        Gizmos.DrawWireCube(box.offset, box.size);
        Gizmos.matrix = old;
    }

    void Leave(ShipRig ship) {
        leaving = true;
        leftShip = ship;
        leftAt = Time.time;

        var context = Bootstrapper.Context;
        if (context != null && context.Camera != null) {
            // The leaving state and the clock are already set, so without a camera the flight
            // still ends after the timeout; only the hold is missing.
            context.Camera.Hold();
            return;
        }
        Debug.LogWarning("[Abyss] No camera to hold.", this);
    }

    void End() {
        // This guard means the line is shown and time is frozen only once.
        if (ended)
            return;
        ended = true;

        ShowLine();
        Time.timeScale = 0f;   // the game freezes on the final frame
    }

    static bool AnchorOutside(ShipRig ship) {
        var context = Bootstrapper.Context;
        if (context == null || context.Camera == null || ship == null)
            return false;

        var camera = context.Camera.GetComponent<Camera>();
        if (camera == null)
            return false;

        var anchor = ship.CameraAnchor != null ? ship.CameraAnchor : ship.transform;
        var point = camera.WorldToViewportPoint(anchor.position);
        // A z of zero or less means the anchor is behind the camera; x or y outside 0..1 means it
        // is off screen. Without a camera or ship this returns false, which leaves the ending to
        // the four-second clock.
        return point.z <= 0f || point.x < 0f || point.x > 1f || point.y < 0f || point.y > 1f;
    }

    void ShowLine() {
        var font = Resources.Load<TMP_FontAsset>(FontResource);
        // If the font is missing only the line is skipped; End still sets the time scale to zero.
        if (font == null) {
            Debug.LogWarning("[Abyss] No dynamic TextMesh Pro font at Resources/" + FontResource + ". The line was not shown.");
            return;
        }

        var canvasObject = new GameObject("[HUD] Abyss");
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 200 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 200;
        // TextMesh Pro's UI text uses these extra vertex channels.
        canvas.additionalShaderChannels |=
            AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;

        var scaler = canvasObject.AddComponent<UI.CanvasScaler>();
        scaler.uiScaleMode = UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // At 0.5 the scaler weights screen width and height equally against the 1920x1080
        // reference.
        scaler.matchWidthOrHeight = 0.5f;

        var lineObject = new GameObject("Line", typeof(RectTransform));
        lineObject.transform.SetParent(canvasObject.transform, false);
        var rect = (RectTransform)lineObject.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // The line wraps inside a 1400 by 200 box of reference pixels, centred on the screen.
        rect.sizeDelta = new Vector2(1400f, 200f);

        var text = lineObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = FontSize;
        text.color = new Color(58f / 255f, 160f / 255f, 1.0f, 1.0f);   // 3AA0FF
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = true;
        text.raycastTarget = false;
        text.text = Line;   // last, so the mesh is built once
    }

    // A border drawn behind the ship around what the trigger catches. Neither the object nor the
    // mesh is saved with the scene.
    void BuildBorder() {
        var box = GetComponent<BoxCollider2D>();
        if (box == null)
            return;

        var material = SharedMaterial();
        if (material == null)
            return;

        var marker = new GameObject("Border") { hideFlags = HideFlags.DontSave };
        marker.transform.SetParent(transform, false);
        var filter = marker.AddComponent<MeshFilter>();
        var renderer = marker.AddComponent<MeshRenderer>();

        var mesh = BorderMesh(box);
        mesh.hideFlags = HideFlags.DontSave;   // just as transient as the GameObject
        filter.sharedMesh = mesh;
        border = mesh;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        renderer.sortingOrder = BorderSortingOrder;
    }

    Mesh BorderMesh(BoxCollider2D box) {
        var scale = transform.lossyScale;

        // Half the strip on each side of the collider's edge, in local units.
        float hx = Thickness / 2f / SafeScale(scale.x);
        float hy = Thickness / 2f / SafeScale(scale.y);

        // These are the box's edges in the transform's local space, taken from the collider's
        // offset and size.
        float left = box.offset.x - box.size.x / 2f;
        float right = box.offset.x + box.size.x / 2f;
        float bottom = box.offset.y - box.size.y / 2f;
        float top = box.offset.y + box.size.y / 2f;

        // Four quads need 4×4 = 16 vertices and 4×6 = 24 triangle indices.
        var verts = new Vector3[16];
        var uvs = new Vector2[16];
        var colors = new Color[16];
        var tris = new int[24];

        // The top and bottom strips reach past the left and right edges by hx, so they fill the
        // corners. The side strips run up to top+hy and down to bottom-hy, so they overlap those
        // corners.
        WriteEdge(verts, uvs, colors, tris, 0, new Vector2(left - hx, bottom - hy), new Vector2(right + hx, bottom - hy),
            new Vector2(left - hx, bottom + hy), new Vector2(right + hx, bottom + hy));
        WriteEdge(verts, uvs, colors, tris, 1, new Vector2(left - hx, top - hy), new Vector2(right + hx, top - hy),
            new Vector2(left - hx, top + hy), new Vector2(right + hx, top + hy));
        WriteEdge(verts, uvs, colors, tris, 2, new Vector2(left - hx, bottom - hy), new Vector2(left + hx, bottom - hy),
            new Vector2(left - hx, top + hy), new Vector2(left + hx, top + hy));
        WriteEdge(verts, uvs, colors, tris, 3, new Vector2(right - hx, bottom - hy), new Vector2(right + hx, bottom - hy),
            new Vector2(right - hx, top + hy), new Vector2(right + hx, top + hy));

        var mesh = new Mesh { name = "Abyss border", vertices = verts, uv = uvs, colors = colors, triangles = tris };
        mesh.RecalculateBounds();
        return mesh;
    }

    static void WriteEdge(Vector3[] verts, Vector2[] uvs, Color[] colors, int[] tris, int edge,
            Vector2 bottomLeft, Vector2 bottomRight, Vector2 topLeft, Vector2 topRight) {
        // The edge index selects a block of each array: edge 2 writes vertices 8–11 and indices
        // 12–17.
        int v = edge * 4;
        verts[v] = bottomLeft;
        verts[v + 1] = bottomRight;
        verts[v + 2] = topLeft;
        verts[v + 3] = topRight;
        uvs[v] = new Vector2(0f, 0f);
        uvs[v + 1] = new Vector2(1f, 0f);
        uvs[v + 2] = new Vector2(0f, 1f);
        uvs[v + 3] = new Vector2(1f, 1f);
        colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = Color.white;

        int t = edge * 6;
        // The two triangles share the diagonal from v+1 to v+2, so together they cover the quad.
        tris[t] = v;
        tris[t + 1] = v + 1;
        tris[t + 2] = v + 2;
        tris[t + 3] = v + 1;
        tris[t + 4] = v + 3;
        tris[t + 5] = v + 2;
    }

    static Material SharedMaterial() {
        // The material is created on the first successful call and then reused by every instance.
        if (sharedMaterial != null)
            return sharedMaterial;

        var shader = Shader.Find(BorderShaderName);
        // When the shader is missing, the warning is logged once per session. Returning null makes
        // BuildBorder skip the border, and the next call tries Shader.Find again.
        if (shader == null) {
            if (!warnedShader) {
                warnedShader = true;
                Debug.LogWarning("Abyss border is missing shader " + BorderShaderName + ".");
            }
            return null;
        }

        sharedMaterial = new Material(shader);
        sharedMaterial.name = "Abyss border";
        sharedMaterial.hideFlags = HideFlags.HideAndDontSave;
        // A white texture with white tints means the strips draw in the mesh's white vertex
        // colour.
        sharedMaterial.mainTexture = Texture2D.whiteTexture;
        sharedMaterial.SetColor("_Color", Color.white);
        sharedMaterial.SetColor("_RendererColor", Color.white);
        return sharedMaterial;
    }

    static float SafeScale(float scale) {
        // A scale of zero would divide by zero. Any scale under 0.0001 in size becomes ±1 with its
        // sign kept: 0.00005 gives 1, -0.00005 gives -1, and 0 gives 1.
        if (Mathf.Abs(scale) >= 0.0001f)
            return scale;
        return scale < 0f ? -1f : 1f;
    }

    bool Inside(ShipRig ship) {
        var box = GetComponent<BoxCollider2D>();
        // Missing data counts as inside, so it can never trigger a leave.
        if (box == null || ship == null)
            return true;

        var area = box.bounds;
        ship.GetComponentsInChildren(colliders);

        bool any = false;
        for (int i = 0; i < colliders.Count; i++) {
            var collider = colliders[i];
            // Disabled colliders, trigger colliders and destroyed entries are ignored; only solid
            // colliders decide the answer.
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            any = true;
            // Both bounds are world axis-aligned boxes, so any overlap counts as inside. The ship
            // is outside only when every solid collider's box clears the area's box. If the abyss
            // object is rotated, its box is the enclosing axis-aligned rectangle.
            if (area.Intersects(collider.bounds))
                return true;
        }

        if (any)
            return false;

        // A ship with no solid colliders falls back to testing a single point.
        var anchor = ship.CameraAnchor != null ? ship.CameraAnchor.position : ship.transform.position;
        return area.Contains(anchor);
    }
}
