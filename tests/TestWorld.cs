using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The host is one world per process, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from a fresh world, with its own PlayerPrefs file and the log collected.
/// </summary>
public abstract class TestWorld : IDisposable
{
    protected readonly List<string> Logs = new List<string>();
    readonly string prefs = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".txt");

    protected TestWorld()
    {
        Host.Reset();
        Host.PrefsFile = prefs;
        Application.logMessageReceived += Record;
    }

    public virtual void Dispose()
    {
        Application.logMessageReceived -= Record;
        Host.Reset();
        File.Delete(prefs);
    }

    void Record(string message, string stackTrace, LogType type) => Logs.Add($"[{type}] {message}");

    protected bool Logged(LogType type, string part) => Logs.Any(l => l.StartsWith($"[{type}]") && l.Contains(part));

    protected static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields) Host.Set(component, field, value);
        return component;
    }

    /// <summary>
    /// A row of a serialized list, filled the way the serializer fills it.
    /// </summary>
    protected static object Row(Type type, params (string field, object value)[] fields)
    {
        object row = Activator.CreateInstance(type, true);
        foreach ((string field, object value) in fields) Host.Set(row, field, value);
        return row;
    }

    protected static T Row<T>(params (string field, object value)[] fields) => (T)Row(typeof(T), fields);

    protected static GameObject Child(GameObject parent, string name, Vector2 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>
    /// A block: a body with a box collider and its ShipComponent.
    /// </summary>
    protected static Rigidbody2D Block(GameObject parent, string name, Vector2 local, float mass = 1f)
    {
        GameObject go = Child(parent, name, local);
        Rigidbody2D body = go.AddComponent<Rigidbody2D>();
        body.mass = mass;
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 0.6f);
        go.AddComponent<ShipComponent>();
        return body;
    }

    /// <summary>
    /// A loose body: a circle of radius 0.5 with its body, at a point.
    /// </summary>
    protected static Rigidbody2D Loose(string name, Vector2 at, float mass = 1f)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        Rigidbody2D body = go.AddComponent<Rigidbody2D>();
        body.mass = mass;
        return body;
    }

    protected static Thruster Nozzle(Rigidbody2D block, string name, Vector2 local, KeyCode key, float force = 5f)
        => Add<Thruster>(Child(block.gameObject, name, local), ("thrustKey", key), ("thrustForce", force));

    /// <summary>
    /// The ship as a prefab, the way the scene's asset holds it: a hull and an upper block joined
    /// by a FixedJoint2D, Left/Right/Main thrusters (A, D, W), a Scanner, and the Capsule ahead,
    /// fixed to the hull, that is the camera anchor.
    /// It is registered under "Ship", the path BootConfig.json names.
    /// </summary>
    protected static ShipRig ShipPrefab()
    {
        GameObject root = Host.Prefab("Ship");
        Rigidbody2D hull = Block(root, "Hull", Vector2.zero, 2f);
        Rigidbody2D upper = Block(root, "2a_body_upper 1", new Vector2(0f, 0.6f));
        FixedJoint2D joint = upper.gameObject.AddComponent<FixedJoint2D>();
        joint.connectedBody = hull;
        Rigidbody2D capsule = Block(root, "Capsule", new Vector2(0f, 1.2f), 0.5f);
        capsule.gameObject.AddComponent<FixedJoint2D>().connectedBody = hull;
        Nozzle(hull, "LeftThruster", new Vector2(-0.5f, -0.3f), KeyCode.A);
        Nozzle(hull, "RightThruster", new Vector2(0.5f, -0.3f), KeyCode.D);
        Nozzle(hull, "MainThruster", new Vector2(0f, -0.3f), KeyCode.W, 10f);
        Child(upper.gameObject, "Scanner", new Vector2(0f, 0.3f)).AddComponent<Scanner>();
        root.AddComponent<ShipAssembly>();
        ShipRig rig = Add<ShipRig>(root, ("cameraAnchor", capsule.transform), ("cameraSwitchJoints", new[] { joint }));
        Host.AddAsset("Ship", root);
        return rig;
    }

    /// <summary>
    /// The scene's camera, with the follow script and the listener.
    /// </summary>
    protected static Camera SceneCamera()
    {
        GameObject go = new GameObject("Main Camera");
        go.tag = "MainCamera";
        go.transform.position = new Vector3(0f, 0f, -10f);
        Camera camera = go.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 5f;
        go.AddComponent<CameraFollow>();
        go.AddComponent<AudioListener>();
        return camera;
    }

    /// <summary>
    /// Boots a scene holding the camera, a ShipSpawn at the origin and whatever
    /// <paramref name="scene"/> adds, runs the first frame, and presses the menu's Start when asked.
    /// </summary>
    protected static BootContext Boot(Action scene = null, bool start = true, bool spawn = true)
    {
        ShipPrefab();
        Host.AddScene("Test", () =>
        {
            SceneCamera();
            if (spawn) new GameObject("ShipSpawn").AddComponent<ShipSpawn>();
            scene?.Invoke();
        });
        Host.Start("Test");
        Host.Frame();
        if (start) StartGame();
        return Bootstrapper.Context;
    }

    /// <summary>
    /// Clicks the main menu's Start button, as the player does.
    /// </summary>
    protected static void StartGame()
    {
        MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
        UnityEngine.UI.Button button = menu != null ? menu.GetComponentInChildren<UnityEngine.UI.Button>() : null;
        if (button != null) Host.Click(button);
        Host.Frame();
    }

    protected static void Tap(KeyCode key)
    {
        Host.Press(key);
        Host.Frame();
        Host.Release(key);
        Host.Frame();
    }

    protected static void Hold(KeyCode key, float seconds)
    {
        Host.Press(key);
        Host.Run(seconds);
        Host.Release(key);
        Host.Frame();
    }
}
