// The start: the host's part and no more. It builds one small scene and the ship prefab in code,
// boots the game, presses the menu's Start, holds the main thruster and prints what the game shows.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    static GameObject Child(GameObject parent, string name, Vector2 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    // A block of the ship: a body, a collider and its ShipComponent.
    static Rigidbody2D Block(GameObject ship, string name, Vector2 local, float mass)
    {
        GameObject go = Child(ship, name, local);
        Rigidbody2D body = go.AddComponent<Rigidbody2D>();
        body.mass = mass;
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 0.6f);
        go.AddComponent<ShipComponent>();
        return body;
    }

    static void Nozzle(Rigidbody2D block, string name, Vector2 local, KeyCode key, float force)
    {
        Thruster thruster = Child(block.gameObject, name, local).AddComponent<Thruster>();
        Host.Set(thruster, "thrustKey", key);
        Host.Set(thruster, "thrustForce", force);
    }

    // The ship prefab, registered under the path BootConfig.json names.
    static void ShipPrefab()
    {
        GameObject ship = Host.Prefab("Ship");
        Rigidbody2D hull = Block(ship, "Hull", Vector2.zero, 2f);
        Rigidbody2D upper = Block(ship, "2a_body_upper 1", new Vector2(0f, 0.6f), 1f);
        FixedJoint2D joint = upper.gameObject.AddComponent<FixedJoint2D>();
        joint.connectedBody = hull;
        // The capsule ahead of the muzzle is the camera anchor; it stays with the hull when the
        // upper block breaks off.
        Rigidbody2D capsule = Block(ship, "Capsule", new Vector2(0f, 1.2f), 0.5f);
        capsule.gameObject.AddComponent<FixedJoint2D>().connectedBody = hull;
        Nozzle(hull, "LeftThruster", new Vector2(-0.5f, -0.3f), KeyCode.A, 5f);
        Nozzle(hull, "RightThruster", new Vector2(0.5f, -0.3f), KeyCode.D, 5f);
        Nozzle(hull, "MainThruster", new Vector2(0f, -0.3f), KeyCode.W, 10f);
        Child(upper.gameObject, "Scanner", new Vector2(0f, 0.3f)).AddComponent<Scanner>();
        ship.AddComponent<ShipAssembly>();
        ShipRig rig = ship.AddComponent<ShipRig>();
        Host.Set(rig, "cameraAnchor", capsule.transform);
        Host.Set(rig, "cameraSwitchJoints", new[] { joint });
        Host.AddAsset("Ship", ship);
    }

    static void Space()
    {
        GameObject cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = new Vector3(0f, 0f, -10f);
        Camera camera = cam.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 5f;
        cam.AddComponent<CameraFollow>();
        cam.AddComponent<AudioListener>();
        new GameObject("ShipSpawn").AddComponent<ShipSpawn>();
    }

    // What a HUD object's text shows.
    static string Shown(string hud)
        => GameObject.Find(hud)?.GetComponentInChildren<TextMeshPro>() is TextMeshPro text ? text.text.Replace("\n", " / ") : "(not shown)";

    static void Show(string when)
    {
        ShipRig ship = ShipRig.Controlled;
        float speed = ship != null ? ship.GetComponentInChildren<Rigidbody2D>().velocity.magnitude : 0f;
        Console.WriteLine($"-- {when}: time scale {Time.timeScale}, started {MainMenu.Started}, "
            + $"readout \"{Shown("[HUD] Fuel")}\", inertia pip \"{Shown("[HUD] Inertia pip")}\", ship speed {speed:0.00} u/s");
    }

    static void Main()
    {
        ShipPrefab();
        Host.AddScene("Space", Space);
        Host.Start("Space");
        Host.Frame();
        Show("menu open");

        // The player clicks the menu's Start button.
        Host.Click(Object.FindObjectOfType<MainMenu>().GetComponentInChildren<Button>());
        Host.Frame();
        Show("started");

        Host.Press(KeyCode.W);
        Host.Run(2f);
        Show("after 2 s of main thrust");
        Host.Release(KeyCode.W);
        Host.Run(1f);
        Show("coasting 1 s");
        Console.WriteLine("-- labels drawn: " + string.Join(" | ", Host.Labels));
    }
}
