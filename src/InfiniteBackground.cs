using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// A tiling artwork drawn as an upright background: a plain quad of the material's artwork
/// that fills the camera view, so the checker, vignette, and lines read as one even ground
/// behind flying play.
///
/// The quad keeps its own upright transform and follows the camera; the camera's position is
/// fed through the material's uv offset, so the artwork slides past underneath while the
/// object stays where the camera is. Scale and offset are set in LateUpdate, after the camera
/// has moved for the frame, so the quad and the drift both land on the current frame instead
/// of the one before.
/// </summary>
[RequireComponent(typeof(Renderer))]
[DefaultExecutionOrder(200)]
public class InfiniteBackground : MonoBehaviour
{
    //covers the view with a little to spare, so nothing mid-frame clamping past the edge
    //between the uv update and the camera move can expose the quad's border
    private const float ViewPadding = 1.25f;

    /// <summary>
    /// Each repeat of the artwork spans this many world units on each axis.
    /// </summary>
    [SerializeField] private Vector2 tileSizeWorldUnits = new Vector2(13.6f, 14);
    [SerializeField] private float parallaxFactor = 1;

    private Material mat;
    private Camera cam;
    private Mesh quadMesh;

    private void Awake()
    {
        //the quad is a plain upright plane with full 0..1 texture coordinates, not the
        //Unity Plane primitive, whose flat 10m tile and 90 degree bend left the checker and
        //vignette read as a spinning floor
        var filter = GetComponent<MeshFilter>();
        if(filter != null)
        {
            quadMesh = BuildQuad();
            // Only replaces the mesh when a MeshFilter exists; otherwise the renderer keeps
            // whatever geometry it already has.
            filter.mesh = quadMesh;
        }

        //the renderer's material instance keeps the stock material's artwork and the
        //drift's mainTextureOffset writes off the shared asset
        mat = GetComponent<Renderer>().material;

        //a project can load with materials still bound to the missing-shader sentinel, which
        //renders pure magenta even though shader, color, and texture are all intact; point the
        //instance at the URP 2D sprite default so this object can never hit that fallback
        if(mat.shader == null || mat.shader.name == "Hidden/InternalErrorShader")
        {
            // Shader.Find can return null when the shader isn't in the build; the broken shader
            // then stays in place.
            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if(shader != null)
                mat.shader = shader;
        }

        cam = Camera.main;
    }

    /// <summary>A centered quad facing down the z axis, 1 unit square, vertex colors and uvs the shader expects.</summary>
    private static Mesh BuildQuad()
    {
        var quad = new Mesh();
        quad.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3( 0.5f, -0.5f, 0f),
            new Vector3(-0.5f,  0.5f, 0f),
            new Vector3( 0.5f,  0.5f, 0f),
        };
        quad.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
        };
        quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        // The winding is chosen so the front faces toward -z, where the camera sits.
        quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        quad.RecalculateBounds();
        return quad;
    }

    private void OnDestroy()
    {
        // The mesh was made at runtime, so it is freed here; a Unity mesh isn't garbage collected
        // with its object.
        if(quadMesh != null)
            Destroy(quadMesh);
        // So is the renderer's material instance.
        if(mat != null)
            Destroy(mat);
    }

    private void LateUpdate()
    {
        if(cam == null)
            cam = Camera.main;

        if(cam == null)
            return;

        var camPos = cam.transform.position;

        //an orthographic camera sizes the quad to fill the whole view in both directions;
        //a perspective one keeps the quad's own scale
        float viewHeight = cam.orthographic ? cam.orthographicSize * 2f * ViewPadding : transform.localScale.y;
        // The aspect floor keeps the width positive if the camera reports a zero aspect.
        float viewWidth = cam.orthographic ? viewHeight * Mathf.Max(cam.aspect, 0.01f) : transform.localScale.x;
        transform.localScale = new Vector3(viewWidth, viewHeight, transform.localScale.z);

        //recentered over the camera so the view is always covered, the uvs sliding underneath
        //hiding the quad's edge
        transform.position = new Vector3(camPos.x, camPos.y, transform.position.z);

        //world units per repeat matches the tuned side length in every direction, and the
        //artwork shows about a screenful at a time
        Vector2 repeats = new Vector2(viewWidth / tileSizeWorldUnits.x, viewHeight / tileSizeWorldUnits.y);
        mat.mainTextureScale = repeats;

        //world drift in repeats, with the current repeat held at the view's center; at
        //parallaxFactor 1 fixed artwork stays fixed in world space, so it scrolls past at
        //whatever speed the reference moves, while values under 1 trail behind a gentler star field
        Vector2 drift = new Vector2(camPos.x / tileSizeWorldUnits.x * parallaxFactor, camPos.y / tileSizeWorldUnits.y * parallaxFactor);
        // Subtracting half the repeat count centers the texture, so the camera's world position
        // maps to the middle of the quad.
        mat.mainTextureOffset = drift - repeats * 0.5f;
    }
}
