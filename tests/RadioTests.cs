/*
 * Tests the radio cue and speaker with generated tone clips and a frame-stepping helper. Heard
 * runs an action, then steps 240 frames and records each clip at the moment the speaker's source
 * goes from silent to playing. The tests check when cues fire, the format of the baked radio copy,
 * the gap between lines in unscaled time, and that playback keyed per session survives a scene
 * reload.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Radio cues fire on their events, once a session when told; the speaker holds lines
/// until the menu's Start, bakes a radio copy of each clip and plays the lines in turn.
/// </summary>
public class RadioTests : TestWorld
{
    /// <summary>
    /// At 8000 Hz, a Lead of 560 samples is 0.07 s and a Tail of 800 samples is 0.1 s.
    /// </summary>
    const int Rate = 8000, Lead = 560, Tail = 800;   // the key-up lead and squelch tail at 8 kHz

    /// <summary>A 1 kHz tone over a DC offset, in <paramref name="channels"/> channels.</summary>
    static AudioClip Tone(string name, float seconds, int channels = 1)
    {
        int samples = (int)(seconds * Rate);
        float[] data = new float[samples * channels];
        // i / channels gives both interleaved samples of a frame the same value; 0.4 plus a 0.3
        // swing peaks at 0.7.
        for (int i = 0; i < data.Length; i++) data[i] = 0.4f + 0.3f * Mathf.Sin(2f * Mathf.PI * 1000f * (i / channels) / Rate);
        AudioClip clip = AudioClip.Create(name, samples, channels, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static RadioCue Cue(GameObject go, RadioCue.When when, params AudioClip[] lines)
        => Add<RadioCue>(go, ("when", when), ("lines", lines), ("gap", 0.5f));

    static AudioSource Source => RadioSpeaker.Current.GetComponent<AudioSource>();
    static string Playing => Source.isPlaying ? Source.clip.name : null;

    /// <summary>Does <paramref name="act"/>, then lists the clips that start playing over 4 s.</summary>
    static AudioClip[] Heard(Action act)
    {
        act();
        var heard = new System.Collections.Generic.List<AudioClip>();
        bool was = false;
        for (int frame = 0; frame < 240; frame++)
        {
            Host.Frame();
            // The Current check guards the frames in which no speaker exists.
            bool now = RadioSpeaker.Current != null && Source.isPlaying;
            if (now && !was) heard.Add(Source.clip);
            was = now;
        }
        return heard.ToArray();
    }

    static GameObject Body(string name, Vector2 at)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<Rigidbody2D>();
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        return go;
    }

    static string[] Names(AudioClip[] clips) => clips.Select(c => c.name).ToArray();

    [Fact]
    public void AGameStartCueWaitsForTheMenuThenPlaysEachBakedLineInTurnInUnscaledTime()
    {
        AudioClip first = Tone("Первый", 0.5f, 2), second = Tone("Второй", 0.25f);
        // The null line is expected to be skipped; start: false keeps the menu up, so the cue must
        // wait.
        Boot(() => Cue(new GameObject("Cue"), RadioCue.When.GameStart, first, null, second), start: false);

        Assert.Equal("Main Camera", RadioSpeaker.Current.transform.parent.name);
        Host.Run(1f);
        Assert.Null(Playing);

        StartGame();
        AudioClip baked = Source.clip;
        Assert.Equal("Первый Radio", Playing);
        // The 0.5 s stereo source is 4000 frames; the baked copy is mono and holds 560 + 4000 +
        // 800 = 5360 samples.
        Assert.Equal((1, Rate, Lead + 4000 + Tail), (baked.channels, baked.frequency, baked.samples));
        float[] data = new float[baked.samples];
        baked.GetData(data, 0);
        Assert.Equal(0.85f, data.Max(Mathf.Abs), 3);
        Assert.InRange(data.Skip(Lead).Take(4000).Average(), -0.05f, 0.05f);   // the DC is cut

        Time.timeScale = 0f;   // a frozen game still hears the radio
        // Past the baked length plus 0.4 s, the 0.5 s gap has not yet ended; the next 0.15 s ends
        // it.
        Host.Run(baked.length + 0.4f);
        Assert.Null(Playing);   // the gap
        Host.Run(0.15f);
        Assert.Equal("Второй Radio", Playing);
        Host.Run(Source.clip.length + 0.6f);
        Assert.Null(Playing);
    }

    [Fact]
    public void CuesFireOnTheFirstScanTheirOwnScanAndTheirWatchedBodySwallowed()
    {
        Scannable wreck = null;
        GameObject junk = null, hole = null;
        Boot(() =>
        {
            Cue(new GameObject("Radio"), RadioCue.When.FirstScan, Tone("Первый скан", 0.2f));
            wreck = new GameObject("Wreck").AddComponent<Scannable>();
            Cue(wreck.gameObject, RadioCue.When.ThisScanned, Tone("Обломок", 0.2f));
            junk = Body("Junk", new Vector2(30f, 0f));
            Host.Set(Cue(new GameObject("Watcher"), RadioCue.When.Swallowed, Tone("Мусор", 0.2f)), "watch", junk);
            Body("Rock", new Vector2(30f, 20f));   // swallowed at once, and the cue keeps silent
            Add<Deleter>(hole = new GameObject("Hole"), ("radius", 2f)).transform.position = new Vector2(30f, 20f);
        });

        Assert.Empty(Heard(() => { }));
        Assert.Equal(new[] { "Первый скан Radio" }, Names(Heard(() => ScanLog.Announce("Дальше", ""))));
        Assert.Equal(new[] { "Обломок Radio" }, Names(Heard(() => ScanLog.Commit(wreck))));
        // The later Announce is not the first scan, so only the swallowed cue speaks.
        Assert.Equal(new[] { "Мусор Radio" }, Names(Heard(() => { junk.transform.position = hole.transform.position; ScanLog.Announce("Ещё", ""); })));
        // The == null check is true for a destroyed Unity object.
        Assert.True(junk == null);
    }

    [Fact]
    public void ACueSpeaksOnceASessionByItsKeyAndEachClipIsBakedOnce()
    {
        AudioClip call = Tone("Вызов", 0.2f);
        RadioCue first = null, twin = null, loose = null;
        Boot(() =>
        {
            Cue(new GameObject("Hello"), RadioCue.When.GameStart, Tone("Привет", 0.2f));
            first = Add<RadioCue>(new GameObject("A"), ("lines", new[] { call }), ("cueId", "call"));
            twin = Add<RadioCue>(new GameObject("B"), ("lines", new[] { call }), ("cueId", "call"));
            loose = Add<RadioCue>(new GameObject("C"), ("lines", new[] { call }), ("once", false));
        });

        Assert.Equal(new[] { "Привет Radio" }, Names(Heard(() => { })));
        // The same cueId makes the twin, and the repeat call, stay silent.
        AudioClip[] heard = Heard(() => { first.Play(); twin.Play(); first.Play(); });
        Assert.Equal(new[] { "Вызов Radio" }, Names(heard));
        // With once off, the cue plays twice, and both times it uses the same baked clip.
        Assert.Equal(new[] { heard[0], heard[0] }, Heard(() => { loose.Play(); loose.Play(); }));

        // Session state outlives the reload, so the GameStart cue there has already had its turn.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Test");
        Assert.Empty(Heard(() => { }));   // the reloaded scene's GameStart cue keeps silent
    }
}
