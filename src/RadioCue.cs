using System.Collections.Generic;
using UnityEngine;

/// The same voice as TutorialBrain.Say: one source, so nothing overlaps. Fire-and-forget, no
/// interruption, no skip and no panel.
public class RadioCue : MonoBehaviour
{
    public enum When { GameStart, FirstScan, ThisScanned, Manual, Swallowed }

    /// Clips, in the order they play.
    [Tooltip("Clips, in the order they play.")]
    [SerializeField] AudioClip[] lines;

    /// Pause after each line, once its key-up chirp has finished.
    [Tooltip("Pause after each line, once its key-up chirp has finished.")]
    [SerializeField] float gap = 0.4f;

    /// Speak once this session. A reloaded scene does not repeat it.
    [Tooltip("Speak once this session. A reloaded scene does not repeat it.")]
    [SerializeField] bool once = true;

    /// Game Start lines up in Start and waits for the menu's Start. First Scan waits for the
    /// session's first discovery. This Scanned waits for the Scannable. Swallowed waits until
    /// a deleter takes this object, or Watch. Manual waits for Play().
    [Tooltip("Game Start lines up in Start and waits for the menu's Start. First Scan waits for the session's first discovery. This Scanned waits for the Scannable. Swallowed waits until a deleter takes this object, or Watch. Manual waits for Play().")]
    [SerializeField] When when = When.Manual;

    /// This Scanned reads this. Empty uses a Scannable on this object.
    [Tooltip("This Scanned reads this. Empty uses a Scannable on this object.")]
    [SerializeField] Scannable target;

    /// Session memory key. Empty keys off the object path.
    [Tooltip("Session memory key. Empty keys off the object path.")]
    [SerializeField] string cueId;

    /// Swallowed watches this body. Empty uses the object this cue is on.
    [Tooltip("Swallowed watches this body. Empty uses the object this cue is on.")]
    [SerializeField] GameObject watch;

    /// <summary>
    /// Keys are shared by every cue in the session, so two cues with the same cueId play only once
    /// between them.
    /// </summary>
    static readonly HashSet<string> played = new HashSet<string>();

    bool spent;
    bool warned;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Clears session memory on play start when domain reload is off.
        played.Clear();
    }

    void OnEnable()
    {
        // Only Swallowed cues subscribe, and the unsubscribe below is harmless for the others.
        if (when == When.Swallowed) { Deleter.Swallowed += OnSwallowed; }
    }

    void OnDisable()
    {
        Deleter.Swallowed -= OnSwallowed;
    }

    void OnSwallowed(GameObject body)
    {
        // Once fired, a cue never reacts again, even if Play refused to speak because of the once
        // rule.
        if (spent || body == null) { return; }
        GameObject watched = watch != null ? watch : gameObject;
        if (body != watched) { return; }
        Fire();
    }

    void Start()
    {
        if (when == When.ThisScanned && target == null)
        {
            target = GetComponent<Scannable>();
        }
        if (when == When.ThisScanned && target == null)
        {
            Debug.LogWarning($"{name} plays when scanned, but it has no Scannable.", this);
        }
        if (when == When.GameStart)
        {
            Fire();
        }
    }

    void Update()
    {
        if (spent) { return; }

        if (when == When.FirstScan)
        {
            // FirstScan fires on any discovery logged this session, including ones made before
            // this scene loaded.
            if (ScanLog.Count == 0) { return; }
            Fire();
        }
        else if (when == When.ThisScanned && target != null && target.Discovered)
        {
            Fire();
        }
    }

    void Fire()
    {
        // The cue is marked spent before Play, so a cue with no lines warns once and never retries
        // automatically.
        spent = true;
        Play();
    }

    /// Speaks immediately. Manual cues call this from wherever their condition lives.
    public void Play()
    {
        string key = SessionKey();
        // Replays are blocked only when once is set. Manual calls with once off speak every time.
        if (once && played.Contains(key)) { return; }

        if (!HasLine())
        {
            if (!warned)
            {
                warned = true;   // one warning per cue, not one per frame
                Debug.LogWarning($"{name} has no voice lines.", this);
            }
            return;
        }

        // The key is recorded only when a line is really sent, so an empty cue never burns its
        // session slot.
        if (once) { played.Add(key); }
        RadioSpeaker.Get().Say(lines, gap);
    }

    bool HasLine()
    {
        if (lines == null) { return false; }
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i] != null) { return true; }
        }
        return false;
    }

    /// Scene path, hierarchy path and the component's index on its object.
    string SessionKey()
    {
        if (!string.IsNullOrEmpty(cueId)) { return cueId; }

        string path = name;
        for (Transform parent = transform.parent; parent != null; parent = parent.parent)
        {
            path = parent.name + "/" + path;
        }

        int index = 0;
        RadioCue[] all = GetComponents<RadioCue>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == this) { index = i; break; }
        }
        // Example: "Assets/Scenes/A.unity/Root/Cue#1" for the second RadioCue on Root/Cue.
        // Renaming an object or reordering its components changes the key.
        return gameObject.scene.path + "/" + path + "#" + index;
    }
}
