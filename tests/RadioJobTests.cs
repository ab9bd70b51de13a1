using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Job 18: radio cues fire on their events, once a session when told; the speaker holds lines
/// until the menu's Start, bakes a radio copy of each clip and plays the lines in turn.
/// </summary>
public class RadioJobTests : TestWorld
{
    const int Rate = 8000, Lead = 560, Tail = 800;   // the key-up lead and squelch tail at 8 kHz

    /// <summary>A 1 kHz tone over a DC offset, in <paramref name="channels"/> channels.</summary>
    static AudioClip Tone(string name, float seconds, int channels = 1)
    {
        int samples = (int)(seconds * Rate);
        float[] data = new float[samples * channels];
        for (int i = 0; i < data.Length; i++) data[i] = 0.4f + 0.3f * Mathf.Sin(2f * Mathf.PI * 1000f * (i / channels) / Rate);
        AudioClip clip = AudioClip.Create(name, samples, channels, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static RadioCue Cue(GameObject go, RadioCue.When when, params AudioClip[] lines)
        => Add<RadioCue>(go, ("when", when), ("lines", lines), ("gap", 0.5f));

    static AudioSource Source => RadioSpeaker.Current.GetComponent<AudioSource>();
    static string Playing => Source.isPlaying ? Source.clip.name : null;

    [Fact]
    public void AGameStartCueWaitsForTheMenuThenPlaysEachBakedLineInTurnInUnscaledTime()
    {
        AudioClip first = Tone("Первый", 0.5f, 2), second = Tone("Второй", 0.25f);
        Boot(() => Cue(new GameObject("Cue"), RadioCue.When.GameStart, first, null, second), start: false);

        Assert.Equal("Main Camera", RadioSpeaker.Current.transform.parent.name);
        Host.Run(1f);
        Assert.Null(Playing);

        StartGame();
        AudioClip baked = Source.clip;
        Assert.Equal("Первый Radio", Playing);
        Assert.Equal((1, Rate, Lead + 4000 + Tail), (baked.channels, baked.frequency, baked.samples));
        float[] data = new float[baked.samples];
        baked.GetData(data, 0);
        Assert.Equal(0.85f, data.Max(Mathf.Abs), 3);
        Assert.InRange(data.Skip(Lead).Take(4000).Average(), -0.05f, 0.05f);   // the DC is cut

        Time.timeScale = 0f;   // a frozen game still hears the radio
        Host.Run(baked.length + 0.4f);
        Assert.Null(Playing);   // the gap
        Host.Run(0.15f);
        Assert.Equal("Второй Radio", Playing);
        Host.Run(Source.clip.length + 0.6f);
        Assert.Null(Playing);
    }
}
