/*
 * Exercises scene props by running a simulated frame host: a spawner fired by its timer, its key,
 * a click and its trigger zone, weighted prefab choice, a sliding door, a spinning body, thruster
 * and sputter plumes, trigger zones wired to events, and a scrolling background. Placed builds
 * each object the way a loaded scene does: it creates the object inactive, lets a callback add
 * components and set their fields, then activates it. Rock makes a prefab whose clones Spawned
 * counts by name. Choices builds the spawner's private row list by reflection. Each test advances
 * time with Host.Run or Host.Frame and then checks counts, positions, velocities or logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The background, the spawner, the door, the spin, the plumes and the
/// trigger zone.
/// </summary>
public class PropsTests : TestWorld
{
    /// <summary>A prefab: a collider on a dynamic body, with a kinematic body under it.</summary>
    static GameObject Rock(string name = "Rock")
    {
        GameObject root = Host.Prefab(name);
        root.AddComponent<CircleCollider2D>().radius = 0.3f;
        root.AddComponent<Rigidbody2D>();
        // The kinematic child lets the first test check that the launch speed lands on the dynamic
        // root body and leaves the kinematic body at zero.
        Child(root, "Mount", Vector2.zero).AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        return root;
    }

    /// <summary>
    /// Instantiate names each clone "&lt;name&gt;(Clone)", so an exact match counts spawned copies
    /// and never the prefab itself.
    /// </summary>
    static List<GameObject> Spawned(string name = "Rock") =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name + "(Clone)").ToList();

    /// <summary>The spawner's choices as the scene file holds them: rows of its private Choice class.</summary>
    static object Choices(params (GameObject prefab, float weight)[] rows)
    {
        // The nested Choice type is private, so it is found with NonPublic binding; each prefab
        // and weight pair becomes one instance, matching the list the spawner's serialized field
        // holds.
        Type row = typeof(Spawner).GetNestedType("Choice", BindingFlags.NonPublic);
        return rows.Select(r => Row(row, ("prefab", r.prefab), ("weight", r.weight))).ToList();
    }

    /// <summary>A scene object: built inactive, its fields set, then woken, as a scene loads it.</summary>
    static GameObject Placed(string name, Vector2 at, Action<GameObject> build)
    {
        GameObject go = new GameObject(name);
        // Deactivating first delays Awake and OnEnable until SetActive(true) below, so they see
        // the values build sets rather than the component defaults.
        go.SetActive(false);
        go.transform.position = at;
        build(go);
        go.SetActive(true);
        return go;
    }

    [Fact]
    public void ASpawnerLaunchesARockAheadOnItsTimerItsKeyAndAClickNotOverTheUi()
    {
        GameObject rock = Rock();
        Image cover = null;
        GameObject launcher = null;
        Boot(() =>
        {
            launcher = Placed("Launcher", new Vector2(-4f, 2f), go =>
            {
                // Turned 90° about z, the launcher's up axis points along -x, so "ahead" is to its
                // left.
                go.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
                go.AddComponent<BoxCollider2D>().size = Vector2.one;
                // From (-4, 2), spawnAhead 2 and speed 3 should put each clone near (-6, 2) moving
                // at (-3, 0); the timer fires first at 1 s and then every 2 s.
                Add<Spawner>(go, ("choices", Choices((rock, 1f))), ("spawnAhead", 2f), ("speed", 3f), ("onTimer", true),
                    ("startDelay", 1f), ("interval", 2f), ("onKey", true), ("key", KeyCode.G), ("onClick", true));
            });
            // A canvas with a GraphicRaycaster under a stretched Image catches every click on
            // screen before it can reach a world collider.
            GameObject canvas = new GameObject("Overlay");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<GraphicRaycaster>();
            cover = new GameObject("Cover").AddComponent<Image>();
            cover.transform.SetParent(canvas.transform, false);
            cover.rectTransform.anchorMin = Vector2.zero;
            cover.rectTransform.anchorMax = Vector2.one;
            cover.rectTransform.sizeDelta = Vector2.zero;
        });

        // 0.9 s is still short of the 1 s start delay, so nothing has spawned yet; the next 0.2 s
        // crosses it.
        Host.Run(0.9f);
        Assert.Empty(Spawned());
        Host.Run(0.2f);
        // Up is -x when turned 90°: two units ahead, the dynamic body at 3 along up, the kinematic one left alone.
        GameObject first = Assert.Single(Spawned());
        Assert.True((first.GetComponent<Rigidbody2D>().velocity - new Vector2(-3f, 0f)).magnitude < 1e-4f);
        Assert.Equal(Vector2.zero, first.transform.Find("Mount").GetComponent<Rigidbody2D>().velocity);
        // Two units ahead of -4 is -6, and the clone keeps moving left at 3 units/s for up to
        // about 0.1 s after launch, roughly 0.3 units, which is the slack in this range.
        Assert.InRange(first.transform.position.x, -6.35f, -6f);
        Assert.Equal(2f, first.transform.position.y, 3);

        // Press, one frame, release, one frame: a single key press must add exactly one clone,
        // making two.
        Host.Press(KeyCode.G);
        Host.Frame();
        Host.Release(KeyCode.G);
        Host.Frame();
        Assert.Equal(2, Spawned().Count);

        // The full-screen graphic takes the click; once it stops catching rays the spawner gets it.
        Host.Click(Camera.main.WorldToScreenPoint(new Vector3(-4f, 2f)));
        Host.Frame();
        Assert.Equal(2, Spawned().Count);
        // With raycastTarget off, the GraphicRaycaster ignores the image, so the same click now
        // falls through to the launcher.
        cover.raycastTarget = false;
        Host.Click(Camera.main.WorldToScreenPoint(new Vector3(-4f, 2f)));
        Host.Frame();
        Assert.Equal(3, Spawned().Count);

        // By now the clock is a little past 1.1 s; 2 s more crosses the 3 s timer tick and adds
        // the fourth clone.
        Host.Run(2f);
        Assert.Equal(4, Spawned().Count);

        // The lever board as ThrustLevers lays it out: four columns 120 wide and 18 apart, 28 in from
        // the bottom right; each lever is the top 240 of its column, above a 6 gap, the 22-high caption,
        // a 6 gap and the value plate (the art's aspect at the column's width).
        Rect plate = Resources.Load<Sprite>("UI/Panels/ButtonOutline").rect;
        // leverY is the vertical centre of each lever in screen pixels. For a plate twice as wide
        // as it is tall, the plate is 60 high at 120 wide, giving 28 + 60 + 34 + 120 = 242.
        float leverY = 28f + 120f * plate.height / plate.width + 6f + 22f + 6f + 240f / 2f;
        void ClickLauncherAt(float x)   // the click reaches the spawner through its collider, so it goes under the pointer
        {
            // The launcher is moved under the pointer before each click, so only the lever board
            // decides whether the click gets through.
            launcher.transform.position = (Vector2)Camera.main.ScreenToWorldPoint(new Vector3(x, leverY));
            Host.Click(new Vector2(x, leverY));
            Host.Frame();
        }
        for (int i = 0; i < 4; i++)
        {
            // Column centres sit 28 + 60 in from the right edge and step 138 leftward, so i = 3
            // lands at width - 502; a click on a lever must spawn nothing.
            ClickLauncherAt(Screen.width - 28f - 60f - i * (120f + 18f));
            Assert.Equal(4, Spawned().Count);
        }
        // The leftmost column's left edge is at width - 562, so width - 602 is 40 pixels clear of
        // the board, and this click spawns the fifth clone.
        ClickLauncherAt(Screen.width - 28f - 4 * 120f - 3 * 18f - 40f);
        Assert.Equal(5, Spawned().Count);
    }

    [Fact]
    public void ASpawnerZoneSpawnsOncePerSolidBodyEntryAndNeverForTriggersOrItsOwnSpawns()
    {
        GameObject rock = Rock();
        // Zero ahead and zero speed: each spawn sits inside the zone.
        Placed("Gate", new Vector2(6f, 0f), go =>
        {
            // The trigger box has the default 1 by 1 size, so it spans x 5.5 to 6.5 around the
            // gate.
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            Add<Spawner>(go, ("choices", Choices((rock, 1f))), ("speed", 0f), ("onZoneEnter", true));
        });
        Rigidbody2D probe = Placed("Probe", new Vector2(3f, 0f), go =>
        {
            go.AddComponent<BoxCollider2D>();
            // The Fin collider gives the probe two colliders on one body, so a spawner that
            // counted colliders rather than bodies would fire twice.
            Child(go, "Fin", new Vector2(0.5f, 0f)).AddComponent<BoxCollider2D>();
            go.AddComponent<Rigidbody2D>().velocity = new Vector2(4f, 0f);
        }).GetComponent<Rigidbody2D>();
        // This moving trigger also sweeps through the gate, and it must cause no spawn.
        Placed("Sensor", new Vector2(3f, 0.2f), go =>
        {
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.AddComponent<Rigidbody2D>().velocity = new Vector2(4f, 0f);
        });

        // Over 2 s at 4 units/s the probe runs from x 3 to about 11, through the gate once, so
        // exactly one clone appears.
        Host.Run(2f);
        Assert.Single(Spawned());

        // Out and back in again: a new entry.
        probe.velocity = new Vector2(-4f, 0f);
        Host.Run(1.5f);
        Assert.Equal(2, Spawned().Count);
    }

    [Fact]
    public void ASpawnerPicksByWeightSkipsZeroAndMissingAndWarnsOnceWhenNothingFits()
    {
        GameObject heavy = Rock("Heavy"), light = Rock("Light"), never = Rock("Never");
        // The weights are 2, 1 and 0, plus a null prefab weighted 5; the zero row and the null row
        // must never be drawn.
        Spawner spawner = Placed("Spawner", Vector2.zero, go =>
            Add<Spawner>(go, ("choices", Choices((heavy, 2f), (light, 1f), (never, 0f), (null, 5f))))).GetComponent<Spawner>();
        // A fixed seed makes the 600 draws repeatable.
        UnityEngine.Random.InitState(7);
        for (int i = 0; i < 600; i++) spawner.Spawn();
        Host.Frame();

        Assert.Empty(Spawned("Never"));
        Assert.Equal(600, Spawned("Heavy").Count + Spawned("Light").Count);
        // Weights 2 to 1 give an expected ratio of 2, about 400 to 200 clones; the band allows for
        // sampling spread.
        Assert.InRange(Spawned("Heavy").Count / (float)Spawned("Light").Count, 1.6f, 2.5f);

        // The only row here has weight zero, so Spawn has nothing to pick.
        Spawner empty = Placed("Empty", Vector2.zero, go => Add<Spawner>(go, ("choices", Choices((never, 0f))))).GetComponent<Spawner>();
        empty.Spawn();
        empty.Spawn();
        // Two failed Spawn calls must produce exactly one warning.
        Assert.Single(Logs, l => l.StartsWith("[Warning]") && l.Contains("no prefab with a weight above zero"));
    }

    [Fact]
    public void ADoorSlidesToItsOffsetOverItsDurationOnceAndZeroDurationSnaps()
    {
        Door Slab(string name, Vector2 at, float duration) => Placed(name, at, go =>
        {
            go.AddComponent<Rigidbody2D>();
            Add<Door>(go, ("openOffset", new Vector2(0f, 4f)), ("duration", duration));
        }).GetComponent<Door>();
        Door door = Slab("Door", new Vector2(5f, 2f), 0.5f);
        Rigidbody2D body = door.GetComponent<Rigidbody2D>();
        Host.Frame();

        door.Open();
        // At 0.25 s of a 0.5 s slide the door is about halfway, y 2 + 2 = 4; the band allows for
        // easing and frame steps.
        Host.Run(0.25f);
        // The body is kinematic while it slides.
        Assert.Equal(RigidbodyType2D.Kinematic, body.bodyType);
        Assert.Equal(5f, body.position.x, 4);
        Assert.InRange(body.position.y, 3.5f, 4.5f);
        // 0.55 s in total is past the 0.5 s duration, so the door sits exactly at (5, 2) + (0, 4).
        Host.Run(0.3f);
        Assert.Equal(new Vector2(5f, 6f), body.position);

        // A second Open on an open door leaves it where it is.
        door.Open();
        Host.Run(0.2f);
        Assert.Equal(new Vector2(5f, 6f), body.position);

        Door snap = Slab("Hatch", new Vector2(-1f, 0f), 0f);
        // With zero duration, Open moves the door inside the call itself, before any frame runs.
        snap.Open();
        Assert.Equal(new Vector2(-1f, 4f), snap.GetComponent<Rigidbody2D>().position);
    }

    static Rigidbody2D Spinner(string name, RigidbodyType2D type, RigidbodyConstraints2D constraints, params (string, object)[] fields)
        => Placed(name, Vector2.zero, go =>
        {
            Rigidbody2D body = go.AddComponent<Rigidbody2D>();
            body.bodyType = type;
            body.constraints = constraints;
            go.AddComponent<BoxCollider2D>();
            Add<Spin>(go, fields);
        }).GetComponent<Rigidbody2D>();

    [Fact]
    public void ImpulseKeepsABodyTurningRightAtItsRateUntilStop()
    {
        Rigidbody2D body = Spinner("Wheel", RigidbodyType2D.Dynamic, RigidbodyConstraints2D.None, ("speed", 90f));
        Spin spin = body.GetComponent<Spin>();
        // With a speed of 90, turning right means clockwise, which is a negative angular velocity.
        spin.Impulse();
        Host.Run(1f);
        // Set each step, then the body's angular drag of one step.
        Assert.Equal(-90f, body.angularVelocity, 0);
        // After 1 s the rotation is near -90°; the band allows for the drag described above.
        Assert.InRange(body.rotation, -92f, -86f);

        spin.Stop();
        float stopped = body.rotation;
        Host.Run(0.5f);
        Assert.Equal(0f, body.angularVelocity);
        // After Stop, the angular velocity is zero and the angle holds.
        Assert.Equal(stopped, body.rotation, 3);
    }

    [Fact]
    public void SpinTurnsAKinematicBodyLeftByMoveRotationStartsOnStartAndRefusesFrozenRotation()
    {
        // A negative speed cannot flip the direction.
        Rigidbody2D kinematic = Spinner("Fan", RigidbodyType2D.Kinematic, RigidbodyConstraints2D.None, ("speed", -60f), ("spinLeft", true));
        // With no speed set, this body is expected to turn at -45°/s from Start alone, with no
        // Impulse call.
        Rigidbody2D onStart = Spinner("Top", RigidbodyType2D.Dynamic, RigidbodyConstraints2D.None, ("spinOnStart", true));
        // With FreezeRotation set, Spin warns as soon as the object wakes, and Impulse must leave
        // the body still.
        Rigidbody2D frozen = Spinner("Bolt", RigidbodyType2D.Dynamic, RigidbodyConstraints2D.FreezeRotation);
        Assert.True(Logged(LogType.Warning, "Bolt has Freeze Rotation on"));
        kinematic.GetComponent<Spin>().Impulse();
        frozen.GetComponent<Spin>().Impulse();
        Host.Run(1f);

        // Once, not twice, the rate: the move and the body's own angular velocity are one turn.
        Assert.InRange(kinematic.rotation, 57f, 61f);
        Assert.Equal(-45f, onStart.angularVelocity, 0);
        Assert.Equal(0f, frozen.angularVelocity);
        Assert.Equal(0f, frozen.rotation);
    }

    static ParticleSystem Flame(Transform under)
    {
        GameObject flame = new GameObject("Flame");
        flame.transform.SetParent(under, false);
        flame.AddComponent<ParticleSystem>();
        // ThrusterVFX sits beside the ParticleSystem it drives, under the given thruster
        // transform.
        flame.AddComponent<ThrusterVFX>();
        return flame.GetComponent<ParticleSystem>();
    }

    [Fact]
    public void AThrustersFlamePlaysWhileItFiresAndStopsAfter()
    {
        Boot();
        Transform ship = ShipRig.Controlled.transform;
        ParticleSystem main = Flame(ship.Find("Hull/MainThruster")), left = Flame(ship.Find("Hull/LeftThruster"));
        Host.Frame();
        Assert.False(main.isPlaying);

        // W fires the main thruster only, so the left flame stays off.
        Host.Press(KeyCode.W);
        Host.Run(0.3f);
        Assert.True(main.isPlaying);
        Assert.False(left.isPlaying);

        Host.Release(KeyCode.W);
        // The flame stops within 0.1 s of the key's release.
        Host.Run(0.1f);
        Assert.False(main.isPlaying);
    }

    [Fact]
    public void ASputterPuffsForItsPuffTimeAtRandomGapsAndItsRetunedPlumeFollowsIt()
    {
        Sputter sputter = Placed("Debris", Vector2.zero, go => Add<Sputter>(go, ("gapMin", 0.5f), ("gapMax", 1.5f),
            ("puffSeconds", 0.25f), ("emissionRate", 50f), ("lifetime", 0.4f))).GetComponent<Sputter>();
        // Sputter builds a child "Flame" plume and passes its lifetime and emission rate to it.
        ParticleSystem plume = sputter.transform.Find("Flame").GetComponent<ParticleSystem>();
        Assert.Equal(0.4f, plume.main.startLifetime.constantMax);
        Assert.Equal(50f, plume.emission.rateOverTime.constant);

        List<(float at, bool lit)> changes = new List<(float, bool)>();
        bool was = false;
        // This runs 1200 frames; the ranges below allow 1.5/60 s of slack, a frame and a half at
        // 60 frames per second.
        for (int i = 0; i < 60 * 20; i++)
        {
            Host.Frame();
            Assert.Equal(sputter.Lit, plume.isPlaying);
            // The plume starts unlit, so even entries are lights and odd entries are outs.
            if (sputter.Lit != was) changes.Add((Time.time, was = sputter.Lit));
        }

        // A puff is an out minus the light before it; a gap is a light minus the previous out.
        // Changes at 1.0, 1.25 and 2.0 give a puff of 0.25 and a gap of 0.75.
        float[] puffs = Enumerable.Range(0, changes.Count / 2).Select(i => changes[2 * i + 1].at - changes[2 * i].at).ToArray();
        float[] gaps = Enumerable.Range(1, changes.Count / 2 - 1).Select(i => changes[2 * i].at - changes[2 * i - 1].at).ToArray();
        Assert.InRange(puffs.Length, 10, 20);
        Assert.All(puffs, p => Assert.InRange(p, 0.25f, 0.25f + 1.5f / 60f));
        Assert.All(gaps, g => Assert.InRange(g, 0.5f, 1.5f + 1.5f / 60f));
        // A spread above 0.3 shows the gaps are drawn at random, not fixed.
        Assert.True(gaps.Max() - gaps.Min() > 0.3f);
    }

    [Fact]
    public void ATriggerZoneOpensADoorWhenTheSteeredShipEntersAndMarksWhenItsLastColliderLeaves()
    {
        Door door = null;
        Boot(() =>
        {
            door = Placed("Hatch", new Vector2(8f, 8f), go =>
            {
                go.AddComponent<Rigidbody2D>();
                Add<Door>(go, ("duration", 0f));
            }).GetComponent<Door>();
            GuideMark beacon = Add<GuideMark>(new GameObject("Beacon"), ("title", "Маяк"));
            UnityEvent enter = new UnityEvent(), exit = new UnityEvent();
            // Persistent listeners are called by method name, as a scene's serialized events are,
            // so entry calls Door.Open and exit calls GuideMark.Mark.
            enter.AddPersistentListener(door, "Open");
            exit.AddPersistentListener(beacon, "Mark");
            Placed("Gate", new Vector2(0f, 5f), go =>
            {
                BoxCollider2D box = go.AddComponent<BoxCollider2D>();
                // The 8 by 1 trigger at (0, 5) spans y 4.5 to 5.5 and x -4 to 4.
                box.size = new Vector2(8f, 1f);
                box.isTrigger = true;
                Add<TriggerZone>(go, ("onEnter", enter), ("onExit", exit));
            });
            // Another ship resting in the zone does not count.
            UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Ship"), new Vector3(3f, 5f, 0f), Quaternion.identity);
        });
        Transform ship = ShipRig.Controlled.transform;
        Transform hull = ship.Find("Hull"), upper = ship.Find("2a_body_upper 1"), capsule = ship.Find("Capsule");
        // A wide trigger on the steered ship reaches the zone long before its blocks do, and does not count.
        Child(hull.gameObject, "Sensor", Vector2.zero).AddComponent<CircleCollider2D>().radius = 2f;
        hull.Find("Sensor").GetComponent<CircleCollider2D>().isTrigger = true;
        Vector2 closed = door.transform.position;
        Host.Frame();
        Assert.Equal(closed, (Vector2)door.transform.position);

        Host.Press(KeyCode.W);
        // W stays held, and frames step until the door moves, up to 600 of them.
        for (int i = 0; i < 600 && (Vector2)door.transform.position == closed; i++) Host.Frame();
        // The capsule's top edge has just crossed the zone's lower edge at 4.5; the upper block is still below it.
        Assert.InRange(capsule.position.y + 0.3f, 4.5f, 4.8f);
        Assert.True(upper.position.y + 0.3f < 4.5f);
        // Only duration was set, so the door moves by the default openOffset, expected to be (3,
        // 0).
        Assert.Equal(closed + new Vector2(3f, 0f), (Vector2)door.transform.position);

        Host.Release(KeyCode.W);
        // Mark is expected to create a HUD object named with the beacon's title.
        for (int i = 0; i < 600 && GameObject.Find("[HUD] Маяк") == null; i++) Host.Frame();
        Assert.NotNull(GameObject.Find("[HUD] Маяк"));
        // Marked as the hull's lower edge leaves the zone's upper edge at 5.5.
        Assert.InRange(hull.position.y - 0.3f, 5.5f, 5.8f);
    }

    [Fact]
    public void ATriggerZoneEntersOnceWhenSetAndEachTimeWhenNotButLeavesEveryTime()
    {
        // A bare rig takes control, with one body and two colliders (root and Nose), so each pass
        // brings two collider entries.
        ShipRig rig = Add<ShipRig>(new GameObject("Ship"));
        rig.TakeControl();
        Rigidbody2D body = rig.gameObject.AddComponent<Rigidbody2D>();
        rig.gameObject.AddComponent<BoxCollider2D>();
        Child(rig.gameObject, "Nose", new Vector2(0f, 0.5f)).AddComponent<BoxCollider2D>();
        int[] counts = new int[4];
        foreach (bool once in new[] { true, false })
        {
            UnityEvent enter = new UnityEvent(), exit = new UnityEvent();
            // Slots 0 and 1 count enter and exit for the once zone; slots 2 and 3 count them for
            // the other zone.
            int k = once ? 0 : 2;
            enter.AddListener(() => counts[k]++);
            exit.AddListener(() => counts[k + 1]++);
            Placed("Zone", new Vector2(0f, once ? 5f : 10f), go =>
            {
                go.AddComponent<BoxCollider2D>().isTrigger = true;
                Add<TriggerZone>(go, ("once", once), ("onEnter", enter), ("onExit", exit));
            });
        }
        for (int pass = 0; pass < 2; pass++)
        {
            body.position = Vector2.zero;
            // At 10 units/s for 1.5 s the ship climbs from 0 to about 15, through the zones at y 5
            // and y 10.
            body.velocity = new Vector2(0f, 10f);
            Host.Run(1.5f);
        }
        // Over two passes the once zone enters once and the other zone twice, while both leave
        // twice; the second collider never doubles a count.
        Assert.Equal(new[] { 1, 2, 2, 2 }, counts);
    }

    [Fact]
    public void TheBackgroundCoversTheCameraViewAndItsTextureSlidesWithTheCamera()
    {
        MeshRenderer quad = null;
        Boot(() =>
        {
            GameObject go = new GameObject("Background");
            go.AddComponent<MeshFilter>();
            quad = go.AddComponent<MeshRenderer>();
            // The material carries a small texture whose scale and offset the background sets.
            quad.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(4, 4) };
            Add<InfiniteBackground>(go, ("tileSizeWorldUnits", new Vector2(10f, 8f)));
        });
        // Holding W for 1 s moves the ship, and with it the camera, upward.
        Hold(KeyCode.W, 1f);
        Host.Run(0.5f);

        Camera camera = Camera.main;
        Vector3 at = camera.transform.position;
        Assert.True(at.y > 1f);
        Assert.Equal(new Vector2(at.x, at.y), (Vector2)quad.transform.position);
        // The view with its 1.25 padding, in world units and in repeats of the 10 by 8 tile.
        float height = camera.orthographicSize * 2f * 1.25f, width = height * camera.aspect;
        Assert.Equal(width, quad.transform.localScale.x, 3);
        Assert.Equal(height, quad.transform.localScale.y, 3);
        Material material = quad.material;
        Assert.Equal(width / 10f, material.mainTextureScale.x, 4);
        Assert.Equal(height / 8f, material.mainTextureScale.y, 4);
        // The offset is the camera's position in tiles minus half the view in tiles; for a camera
        // at x 0 and a view 20 wide, 0/10 - 20/20 = -1.
        Assert.Equal(at.x / 10f - width / 20f, material.mainTextureOffset.x, 4);
        Assert.Equal(at.y / 8f - height / 16f, material.mainTextureOffset.y, 4);
    }
}
