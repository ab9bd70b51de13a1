using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// RubbishRun walks the guide through its stages as the player tethers, scans and brings
/// bodies to the hole.
/// </summary>
public class MissionTests : TestWorld
{
    static readonly string[] Voices =
    {
        "scannedFirstShip", "tetheredFirstCosmonaut", "broughtHomeFirstCosmonaut", "scannedDome", "moonAirDone",
        "moonAirDone2", "deliveredMoonCosmonaut", "deliveredAsteroidCosmonauts", "deliveredAsteroidCosmonauts2", "scannedMoonPoint",
    };

    readonly List<string> heard = new List<string>();
    bool speaking;
    BootContext ctx;
    GameObject rubbish, hole, barrel;
    GravityWell moon;
    GameObject[] far = new GameObject[0], pair;
    Scannable vostok, dome, signal;

    /// <summary>Frames for that long, noting each line the radio starts.</summary>
    void Run(float seconds)
    {
        for (float gone = 0f; gone < seconds; gone += 1f / 60f)
        {
            Host.Frame();
            AudioSource source = RadioSpeaker.Current != null ? RadioSpeaker.Current.GetComponent<AudioSource>() : null;
            bool now = source != null && source.isPlaying;
            if (now && !speaking) heard.Add(source.clip.name);
            speaking = now;
        }
    }

    string[] Marks() => ctx.Guide.GetComponentsInChildren<TrackingPip>().Select(p => p.name.Substring(6)).ToArray();

    void Home(params GameObject[] bodies)
    {
        foreach (GameObject body in bodies) body.transform.position = hole.transform.position;
        Run(0.1f);
    }

    void Tap(KeyCode key)
    {
        Host.Press(key);
        Host.Frame();
        Host.Release(key);
        Run(0.5f);
    }

    /// <summary>The cosmonaut nearest <paramref name="from"/>: the one it threw, or the orbiter.</summary>
    static Rigidbody2D Thrown(Vector2 from) => Object.FindObjectsOfType<Crew>().Where(c => c.name == "Cosmonaut(Clone)")
        .OrderBy(c => Vector2.Distance(c.transform.position, from)).First().GetComponent<Rigidbody2D>();

    static GameObject Thing(string name, Vector2 at, params System.Type[] parts)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        foreach (System.Type part in parts) go.AddComponent(part);
        return go;
    }

    static GameObject Marked(string title, Vector2 at)
    {
        GameObject go = Thing(title, at);
        Add<GuideMark>(go, ("title", title));
        return go;
    }

    /// <summary>
    /// The mission scene: the rubbish ahead of the ship, the hole, the Vostok, the Moon far above
    /// with the dome and the signal, and, when <paramref name="full"/>, a barrel and far-side suits.
    /// </summary>
    void Boot(bool full) => ctx = Boot(() =>
    {
        System.Type[] suit = { typeof(Rigidbody2D), typeof(Crew), typeof(TetherPoint) };
        rubbish = Marked("Мусор", new Vector2(0f, 6f));
        rubbish.AddComponent<Rigidbody2D>();
        rubbish.AddComponent<TetherPoint>();
        rubbish.AddComponent<RubbishPass>();
        Add<Deleter>(hole = Marked("Шлюз", new Vector2(20f, 0f)), ("radius", 2f), ("crewOnly", true));
        vostok = Add<Scannable>(Marked("Восток", new Vector2(-0.5f, 9f)));

        GameObject sphere = new GameObject("Moon");
        sphere.transform.position = new Vector2(0f, 1000f);
        sphere.SetActive(false);
        moon = Add<GravityWell>(sphere, ("balance.kind", "Body"));   // radius 38.2, pull to 152.9
        sphere.SetActive(true);
        dome = Add<Scannable>(Marked("Купол", new Vector2(0f, 1040f)));
        signal = Thing("Signal", new Vector2(10f, 1038f), typeof(Scannable)).GetComponent<Scannable>();
        if (full)
        {
            barrel = Thing("Barrel", new Vector2(-20f, 0f), typeof(Rigidbody2D), typeof(MoonHaul));
            far = new[] { Thing("Far 1", new Vector2(-30f, -30f), suit), Thing("Far 2", new Vector2(-34f, -30f), suit) };
            foreach (GameObject f in far) f.AddComponent<FarCrew>();
        }
        pair = new[] { Thing("Pair 1", new Vector2(30f, -30f), suit), Thing("Pair 2", new Vector2(34f, -30f), suit) };

        GameObject cosmonaut = Host.Prefab("Cosmonaut");
        cosmonaut.AddComponent<CircleCollider2D>().radius = 0.5f;
        foreach (System.Type part in new[] { typeof(Rigidbody2D), typeof(Crew), typeof(Scannable), typeof(Spin) }) cosmonaut.AddComponent(part);
        Add<TetherPoint>(cosmonaut, ("requiresScan", true));

        var fields = new List<(string, object)>
        {
            ("rubbish", rubbish), ("deleter", hole), ("vostok", vostok.gameObject), ("vostokScan", vostok), ("cosmonaut", cosmonaut),
            ("moon", moon), ("dome", dome.gameObject), ("domeScan", dome), ("moonSignal", signal),
        };
        foreach (string voice in Voices)
        {
            AudioClip clip = AudioClip.Create(voice, 400, 1, 8000, false);
            clip.SetData(Enumerable.Range(0, 400).Select(i => Mathf.Sin(i * 0.5f) * 0.5f).ToArray(), 0);
            fields.Add((voice, clip));
        }
        Add<RubbishRun>(new GameObject("Run"), fields.ToArray());
    });

    [Fact]
    public void TheRunWalksFromTheRubbishToTheMoonSignalAsThePlayerActs()
    {
        Boot(true);
        Run(0.1f);
        Assert.Equal(new[] { "Мусор" }, Marks());
        Rigidbody2D orbiter = Thrown(Vector2.zero);   // on orbit 120 above the Moon
        Assert.Equal(120f, Vector2.Distance(orbiter.position, moon.transform.position), 0);
        Assert.Equal(-moon.OrbitSpeedAt(120f), orbiter.velocity.x, 2);   // counterclockwise
        Assert.Equal("Космонавт", orbiter.GetComponent<Scannable>().Title);

        // Towing the rubbish marks the hole; the hole taking it marks the Vostok.
        Tap(KeyCode.E);
        Assert.Equal(new[] { "Шлюз" }, Marks());
        Home(rubbish);
        Assert.Equal(new[] { "Восток" }, Marks());

        // The Vostok's scan throws a spinning cosmonaut, open to the tether.
        ScanLog.Commit(vostok);
        Run(0.1f);
        Rigidbody2D first = Thrown(vostok.transform.position);
        Assert.True(first.velocity.x > 0.4f && first.angularVelocity != 0f);
        Assert.Equal(new[] { "Космонавт" }, Marks());
        Tap(KeyCode.E);
        Assert.Equal(new[] { "Шлюз" }, Marks());

        // Bringing him home marks the dome; its scan marks the barrel; the barrel in the Moon's
        // pull throws the second cosmonaut off the dome.
        Home(first.gameObject);
        Assert.Equal(new[] { "Купол" }, Marks());
        ScanLog.Commit(dome);
        Run(0.1f);
        Assert.Equal(new[] { "Баллон" }, Marks());
        barrel.transform.position = new Vector2(0f, 1100f);
        Run(0.1f);
        Assert.Equal(new[] { "Космонавт" }, Marks());

        // Him home: the far-side suits, then the pair, then the Moon signal.
        Home(Thrown(dome.transform.position).gameObject);
        Assert.Equal(new[] { "Космонавт", "Космонавт" }, Marks());
        Assert.Equal("Дальше", ScanLog.Entries.Last().Title);
        Home(far);
        Assert.Equal(new[] { "Космонавт", "Космонавт" }, Marks());
        Assert.Equal("Двое", ScanLog.Entries.Last().Title);
        Home(pair);
        Assert.Equal(new[] { "Сигнал" }, Marks());
        Assert.Equal("Последний\nОстался ещё один. Вернись к Луне и просканируй точку на поверхности.",
            ctx.ScannerHud.GetComponentInChildren<TextMeshProUGUI>().text);
        ScanLog.Commit(signal);
        Run(8f);
        Assert.Empty(Marks());
        Assert.Equal(Voices.Select(v => v + " Radio"), heard);
    }

    [Fact]
    public void LettingGoPutsTheMarkBackAndStagesWithNothingInThemFallThrough()
    {
        Boot(false);
        Tap(KeyCode.E);
        Tap(KeyCode.Q);
        Assert.Equal(new[] { "Мусор" }, Marks());
        Home(rubbish);
        ScanLog.Commit(vostok);
        Run(0.1f);
        Tap(KeyCode.E);
        Tap(KeyCode.Q);
        Assert.Equal(new[] { "Космонавт" }, Marks());

        // No barrels: the dome's scan throws the second cosmonaut at once; no far-side suits: the
        // pair comes next.
        Home(Thrown(vostok.transform.position).gameObject);
        ScanLog.Commit(dome);
        Run(0.1f);
        Assert.True(Logged(LogType.Warning, "found no MoonHaul barrels"));
        Home(Thrown(dome.transform.position).gameObject);
        Assert.True(Logged(LogType.Warning, "found no far-side suits"));
        Assert.Equal("Двое", ScanLog.Entries.Last().Title);
        Assert.Equal(2, Marks().Length);
    }
}
