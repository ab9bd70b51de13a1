using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Plays radio calls through a convincing toy handheld: a band-limited, soft-clipped
// transistor radio in a small mono speaker.
public class RadioSpeaker : MonoBehaviour {
    const float VoiceLevel = 0.40f;         // player volume at which the source is audible

    // the link: a key-down thunk, the keying burst, the voice filtered up and down, then the squelch tail
    const float IntroSeconds = 0.07f;       // silence before each clip - the static has to be up before the first word
    const float OutroSeconds = 0.1f;        // room for the hiss to tail off after the last
    const float ThunkSeconds = 0.012f;      // the relay clicking the carrier on then off: low body plus a little click
    const float KeyBurstSeconds = 0.045f;   // then the keying hiss and static
    const float SquelchSeconds = 0.06f;     // at the end of a transmission: the squelch gate closing, a static burst snapping shut, one last tick
    const float KeyUpClickGain = 0.9f;      // the relay clicking the carrier on
    const float KeyDownClickGain = 0.8f;    // the same relay dropping
    const float BurstHpHz = 250f;
    const float BurstLpHz = 2200f;
    const float BurstDrive = 6f;
    const float BurstAttackSeconds = 0.001f;    // the keying hiss arrives on the click, with no slow swell
    const float BurstReleaseSeconds = 0.003f;
    const float KeyUpBurstGain = 0.55f;         // the keying hiss at the start of a transmission
    const float SquelchBurstGain = 0.7f;        // and the static on the squelch snap at the end

    // the set: a small mono speaker that only reproduces 350 Hz to 3 kHz
    const float HighpassHz = 350f;
    const float LowpassHz = 3000f;

    // the transistor: output gain into a tanh curve, so loud stretches of the call flatten into
    // soft-knees instead of a hard square
    const float Drive = 2.5f;

    // the struggling output stage: sample-and-hold decimation and 64-step amplitude quantization,
    // before a final gentle top cut takes the last of the glare off what those left
    const float DecimateHz = 11025f;
    const float QuantizeSteps = 64f;
    const float GritLowpassHz = 4500f;

    // the standing noise under the call, and how often the set throws a crackle
    const float HissGain = 0.035f;
    const float CracklesPerSecond = 5f;

    // where the finished mix is normalized to, so a hotter or quieter recording sits the same
    const float PeakTarget = 0.85f;

    AudioSource source;
    readonly Queue<Request> queue = new Queue<Request>();
    readonly Dictionary<AudioClip, AudioClip> baked = new Dictionary<AudioClip, AudioClip>();
    bool running;

    public static RadioSpeaker Current { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() {
        Current = null;
    }

    // The set is wanted before anything asks for it, and the scene has no speaker of it, so it
    // is created on the AudioListener.
    public static RadioSpeaker Get() {
        if (Current != null)
            return Current;

        var listener = FindObjectOfType<AudioListener>();
        var holder = new GameObject("[Radio]");
        if (listener != null)
            holder.transform.SetParent(listener.transform, false);
        else
            Debug.LogWarning("[Radio] No AudioListener in the scene.");

        Configure(holder.AddComponent<AudioSource>());
        return holder.AddComponent<RadioSpeaker>();
    }

    static void Configure(AudioSource source) {
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;           // one set in the head, not something in the room
        source.volume = VoiceLevel;
        source.mute = false;
        // The listener moves with the camera, so the source inherits the motion: it would read as
        // a Doppler slide and the reverb zones would swallow it. A two-way set does neither.
        source.dopplerLevel = 0f;
        source.bypassReverbZones = true;
        source.priority = 0;
    }

    void Awake() {
        // A second speaker destroys its whole GameObject, so nothing else should share that
        // object.
        if (Current != null && Current != this) {
            Destroy(gameObject);
            return;
        }
        Current = this;
        source = GetComponent<AudioSource>();
        if (source == null) {
            source = gameObject.AddComponent<AudioSource>();
            Configure(source);
        }
    }

    void OnDestroy() {
        if (Current == this)
            Current = null;

        // Baked clips are created at run time and belong to this speaker, so they are destroyed
        // with it.
        foreach (var pair in baked)
            if (pair.Value != null)
                Destroy(pair.Value);
        baked.Clear();
    }

    // Null clips never break the chain: a missing take is skipped, not waited for.
    public void Say(AudioClip[] lines, float gap) {
        if (lines == null || source == null)
            return;

        int kept = 0;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null)
                kept++;
        if (kept == 0)
            return;

        var copy = new AudioClip[kept];
        int j = 0;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null) {
                copy[j] = lines[i];
                j++;
            }

        // A negative gap is treated as no gap.
        queue.Enqueue(new Request { Lines = copy, Gap = Mathf.Max(0f, gap) });
        Pump();
    }

    public void Release() {
        Pump();
    }

    void Pump() {
        // Nothing plays before MainMenu.Started; Say keeps queueing, and Release pulls the queue
        // once play has started.
        if (running || queue.Count == 0 || !MainMenu.Started)
            return;
        running = true;
        StartCoroutine(PlayQueue());
    }

    IEnumerator PlayQueue() {
        running = true;
        while (queue.Count > 0) {
            var request = queue.Dequeue();
            var lines = request.Lines;
            float gap = request.Gap;
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                if (line == null || source == null)
                    continue;

                // Clips that load on demand are asked to load here, and waited for, before length
                // and GetData are read.
                if (line.loadState != AudioDataLoadState.Loaded)
                    line.LoadAudioData();
                while (line.loadState == AudioDataLoadState.Loading)
                    yield return null;

                if (line.length <= 0f) {
                    Debug.LogWarning("[Radio] " + line.name + " has no length, so it was skipped.");
                    continue;
                }

                var played = Bake(line);
                if (played == null)
                    continue;

                yield return Play(played);   // every clip keeps the band, the burst and the hiss
                // The gap follows every line, the last of a request included, and uses real time
                // as Play does.
                if (gap > 0f)
                    yield return new WaitForSecondsRealtime(gap);
            }
        }

        // running is cleared only once the queue is empty, so a Say arriving during playback is
        // picked up by the same loop.
        running = false;
        if (source != null) {
            source.loop = false;
            source.Stop();
        }
    }

    IEnumerator Play(AudioClip clip) {
        if (clip == null || source == null)
            yield break;

        source.loop = false;
        source.clip = clip;
        source.Play();

        if (clip.length > 0f)
            yield return new WaitForSecondsRealtime(clip.length);   // unscaled: the pause menu stops the world
    }

    // The filtered copy is cached per source clip, so the burst and the static are rendered once
    // per line rather than on every transmission.
    AudioClip Bake(AudioClip sourceClip) {
        AudioClip played;
        // A cached entry destroyed elsewhere reads as null, so it is baked again instead of
        // handing back a dead clip.
        if (baked.TryGetValue(sourceClip, out played) && played != null)
            return played;

        int channels = Mathf.Max(1, sourceClip.channels);
        // A clip with no samples is returned unchanged, so it plays dry rather than being skipped.
        if (sourceClip.samples <= 0)
            return sourceClip;

        var raw = new float[sourceClip.samples * channels];
        if (!sourceClip.GetData(raw, 0)) {
            Debug.LogWarning("[Radio] Can't read " + sourceClip.name + ", playing it dry.");
            return sourceClip;
        }

        var voice = new float[sourceClip.samples];
        // The channels are averaged down to mono, since the output clip is always single-channel.
        for (int i = 0; i < voice.Length; i++) {
            float sum = 0f;
            for (int ch = 0; ch < channels; ch++)
                sum += raw[i * channels + ch];
            voice[i] = sum / channels;
        }

        // 44100 is only the fallback when the clip reports no frequency.
        int rate = sourceClip.frequency > 0 ? sourceClip.frequency : 44100;
        // Seeding from the clip's instance id makes the noise the same every time that clip is
        // baked within a session.
        var output = Radioize(voice, rate, new System.Random(sourceClip.GetInstanceID()));

        var filtered = AudioClip.Create(sourceClip.name + " Radio", output.Length, 1, rate, false);
        filtered.SetData(output, 0);

        baked[sourceClip] = filtered;
        return filtered;
    }

    static float[] Radioize(float[] voice, int rate, System.Random rng) {
        HighpassInPlace(voice, HighpassHz, rate);
        HighpassInPlace(voice, HighpassHz, rate);   // 12 dB per octave on the low side of the set
        LowpassInPlace(voice, LowpassHz, rate);
        Normalize(voice, 1f);

        // Sample-and-hold length in source samples: at 44100 Hz the value is held for 4 samples,
        // at 22050 Hz for 2; a rate below about 16.5 kHz rounds to 1 and the hold does nothing.
        int hold = Mathf.Max(1, Mathf.RoundToInt(rate / DecimateHz));
        float step = 0f;
        for (int i = 0; i < voice.Length; i++) {
            if (i % hold == 0)
                step = Mathf.Round(Soft(voice[i] * Drive) * QuantizeSteps) / QuantizeSteps;
            voice[i] = step;
        }
        LowpassInPlace(voice, GritLowpassHz, rate);
        // The grit pass ends with the voice at the key-down click's level, so the voice and the
        // bursts rendered after it keep a fixed balance until the final normalize.
        Normalize(voice, KeyDownClickGain);

        int lead = (int)(IntroSeconds * rate);
        int tail = (int)(OutroSeconds * rate);
        // The lead and tail are added outside the voice, so the key-up and squelch never overlap a
        // word: at 44100 Hz that is 3087 samples before and 4410 after.
        var output = new float[lead + voice.Length + tail];
        Array.Copy(voice, 0, output, lead, voice.Length);
        RenderKeyUp(output, rng, lead, rate);                       // the push-to-talk caught its breath
        RenderSquelchTail(output, rng, lead + voice.Length, tail, rate);   // ...and was let go
        // Hiss runs over the whole output, lead and tail included, so a transmission never starts
        // or ends on digital silence.
        RenderHiss(output, rng, rate);   // ahead of the shared normalize, so hiss and burst sit at the levels that were mixed to together

        Normalize(output, PeakTarget);
        // The 2 ms fade-in and 10 ms fade-out run after normalizing, so they act on the final
        // levels and cannot be scaled back up.
        FadeEdges(output, (int)(0.002f * rate), (int)(0.01f * rate));
        return output;
    }

    // The start of a transmission is a key-up: the relay closing, then a short burst of
    // band-passed static - the click, then the hiss. The hiss waits until the click has gone.
    static void RenderKeyUp(float[] output, System.Random rng, int length, int rate) {
        RenderThunk(output, rng, 0, rate, KeyUpClickGain);

        int thunk = (int)(ThunkSeconds * rate);
        // The keying hiss starts after the thunk and is cut to what is left of the lead; with a
        // lead shorter than the thunk it has zero length and is skipped.
        int hiss = Mathf.Min((int)(KeyBurstSeconds * rate), Mathf.Max(0, length - thunk));
        RenderBurst(output, rng, thunk, hiss, rate, KeyUpBurstGain);
    }

    // The end of a transmission is the squelch closing, in order: a short burst of static, then
    // one tick of the relay letting go.
    static void RenderSquelchTail(float[] output, System.Random rng, int begin, int length, int rate) {
        // The squelch burst is capped by the tail length, and the closing tick follows it;
        // RenderThunk clips it at the end of the buffer.
        int hiss = Mathf.Min((int)(SquelchSeconds * rate), length);
        RenderBurst(output, rng, begin, hiss, rate, SquelchBurstGain);
        RenderThunk(output, rng, begin + hiss, rate, KeyDownClickGain);
    }

    // A hash of band-passed noise under an attack-and-release gate: the same keying sound at either
    // end.
    static void RenderBurst(float[] output, System.Random rng, int begin, int length, int rate, float gain) {
        if (length <= 0)
            return;

        var band = new BandState(Coeff(BurstHpHz, rate), Coeff(BurstLpHz, rate));
        int attack = Mathf.Max(1, (int)(BurstAttackSeconds * rate));
        int release = Mathf.Max(1, (int)(BurstReleaseSeconds * rate));
        int end = Mathf.Min(output.Length, begin + length);

        for (int i = begin; i < end; i++) {
            int age = i - begin;
            // Linear ramp over the attack and down over the release: with 44100 Hz, 44 samples up
            // and 132 down.
            float gate = age < attack ? age / (float)attack : 1f;
            int left = end - 1 - i;
            // left reaches 0 on the last sample, so every burst ends exactly at silence.
            if (left < release)
                gate *= left / (float)release;

            output[i] += Soft(band.Next(NextNoise(rng)) * BurstDrive) * gate * gain;
        }
    }

    // The relay click: its body falls from 180 Hz to 70 Hz over the 12 ms, a 700 Hz sine over it
    // gives the bright edge, and noise sounds only during the attack.
    static void RenderThunk(float[] output, System.Random rng, int begin, int rate, float gain) {
        int end = Mathf.Min(output.Length, begin + (int)(ThunkSeconds * rate));
        int attack = begin + Mathf.Max(1, (int)(BurstAttackSeconds * rate));
        int release = Mathf.Max(1, (int)(BurstReleaseSeconds * rate));
        float body = 0f;
        float ring = 0f;
        for (int i = begin; i < end; i++) {
            float t = (i - begin) / (float)rate;
            // Phase is accumulated rather than computed from t, so the falling pitch sweeps
            // smoothly instead of jumping.
            body += Mathf.Lerp(180f, 70f, t / ThunkSeconds) / rate;
            ring += 700f / rate;

            float tone = Mathf.Sin(body * 2f * Mathf.PI);
            float edge = Mathf.Sin(ring * 2f * Mathf.PI);
            // attack is an absolute index here, offset by begin, unlike the relative age used in
            // RenderBurst.
            float noise = i < attack ? NextNoise(rng) : 0f;

            float gate = 1f;
            int left = end - 1 - i;
            if (left < release)
                gate = left / (float)release;

            output[i] += Soft((tone * 0.7f + edge * 0.5f + noise * 0.8f) * 3f) * gate * gain;
        }
    }

    // The soft static's floor: white noise band-passed between 1 kHz and 5 kHz, modulated by a
    // slow wander, with the set throwing a random stream of crackle picks over it. Mixed before
    // the final normalize so it holds its level against the voice.
    static void RenderHiss(float[] output, System.Random rng, int rate) {
        var band = new BandState(Coeff(1000f, rate), Coeff(5000f, rate));
        float wander = 0f;
        float wanderStep = Coeff(6f, rate);
        // Per-sample chance of starting a crackle: 5/44100 gives about five picks a second on
        // average.
        float crackleOdds = CracklesPerSecond / rate;
        int pickSamples = 0;
        float pickLevel = 0f;
        int pickLength = Mathf.Max(1, (int)(0.002f * rate));

        for (int i = 0; i < output.Length; i++) {
            float n = NextNoise(rng);
            wander += wanderStep * (NextNoise(rng) - wander);
            // Wander is low-passed noise near 6 Hz; the clamp keeps the hiss level within 60% to
            // 140% of its base.
            float modulation = Mathf.Clamp(1f + wander * 8f, 0.6f, 1.4f);

            output[i] += band.Next(n) * 4f * modulation * HissGain;

            // A new pick only starts once the last has decayed, so picks never stack.
            if (pickSamples <= 0 && rng.NextDouble() < crackleOdds) {
                pickSamples = pickLength;
                pickLevel = 0.15f + 0.25f * (float)rng.NextDouble();
            }
            if (pickSamples > 0) {
                // Each pick fades linearly from its level to zero over about 2 ms.
                output[i] += NextNoise(rng) * pickLevel * (pickSamples / (float)pickLength);
                pickSamples--;
            }
        }
    }

    struct BandState {
        readonly float hp, lp;
        float high, high2, low, low2;

        public BandState(float hpCoeff, float lpCoeff) {
            hp = hpCoeff;
            lp = lpCoeff;
            high = high2 = low = low2 = 0f;
        }

        public float Next(float x) {
            // Each of the two high-pass stages subtracts a tracking low-pass from its input, the
            // same way HighpassInPlace does.
            high += hp * (x - high);            // high-pass at hp (6 dB per octave)
            float cut = x - high;
            high2 += hp * (cut - high2);        // becomes a 12 dB per octave high-pass together
            cut -= high2;
            low += lp * (cut - low);            // two cascaded low-passes at lp
            low2 += lp * (low - low2);
            return low2;
        }
    }

    struct Request {
        public AudioClip[] Lines;
        public float Gap;
    }

    // ---------------------------------------------------------------------
    // Filters and gain staging.
    // ---------------------------------------------------------------------

    // One-pole high-pass: each sample keeps only what it has moved relative to a lazily-tracking
    // reference, so DC and slow drift settle out.
    static void HighpassInPlace(float[] samples, float cutoff, int rate) {
        float reference = 0f;
        float b = Coeff(cutoff, rate);
        for (int i = 0; i < samples.Length; i++) {
            reference += b * (samples[i] - reference);
            samples[i] -= reference;
        }
    }

    // Two cascaded one-pole low-passes: 12 dB per octave.
    static void LowpassInPlace(float[] samples, float cutoff, int rate) {
        float first = 0f;
        float second = 0f;
        float b = Coeff(cutoff, rate);
        for (int i = 0; i < samples.Length; i++) {
            first += b * (samples[i] - first);
            second += b * (first - second);
            samples[i] = second;
        }
    }

    static void Normalize(float[] samples, float peakTarget) {
        float peak = 0f;
        for (int i = 0; i < samples.Length; i++)
            peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
        // An all-but-silent buffer is left as it is rather than blown up to full level.
        if (peak < 0.00001f)
            return;
        float gain = peakTarget / peak;
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= gain;
    }

    // Keeps the clip's hard start and end from clicking.
    static void FadeEdges(float[] samples, int fadeIn, int fadeOut) {
        fadeIn = Mathf.Min(fadeIn, samples.Length);
        for (int i = 0; i < fadeIn; i++)
            samples[i] *= i / (float)fadeIn;

        fadeOut = Mathf.Min(fadeOut, samples.Length);
        for (int i = 0; i < fadeOut; i++)
            samples[samples.Length - 1 - i] *= i / (float)fadeOut;
    }

    // One-pole coefficient for a cutoff: the share of each step the running value moves.
    static float Coeff(float cutoffHz, int rate) {
        // Example: 350 Hz at 44100 Hz gives about 0.049, so the running value moves about 5% per
        // sample; Clamp01 keeps a cutoff above the rate at 1.
        return Mathf.Clamp01(1f - Mathf.Exp(-2f * Mathf.PI * cutoffHz / rate));
    }

    static float NextNoise(System.Random rng) {
        return (float)(rng.NextDouble() * 2.0 - 1.0);
    }

    static float Soft(float x) {
        return (float)Math.Tanh(x);
    }
}
