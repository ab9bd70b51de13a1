using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Something worth a scanner's reading: a planet, an anomaly, a dead hull with logs still in it.
/// </summary>
public class Scannable : MonoBehaviour
{
    public static IReadOnlyList<Scannable> All => all;
    static readonly List<Scannable> all = new List<Scannable>();

    [SerializeField] private string title = "Контакт";
    [SerializeField, TextArea(3, 8)] private string body = "";

    /// <summary>
    /// A blank title falls back to the object's name.
    /// </summary>
    public string Title => string.IsNullOrEmpty(title) ? name : title;
    public string Body  => body;

    /// <summary>0...1 toward completion; back to 0 once discovered.</summary>
    public float Progress { get; private set; }

    /// <summary>Finished and on the record.</summary>
    public bool Discovered { get; private set; }

    /// <summary>When its reading was begun — lowest first. 0 until a reading has begun.</summary>
    static int nextScanOrder;
    int scanOrder;
    public int ScanOrder => scanOrder;

    /// <summary>
    /// Guarded against double adds; disabled objects leave the list but keep their progress.
    /// </summary>
    void OnEnable()  { if (!all.Contains(this)) all.Add(this); }
    void OnDisable() => all.Remove(this);

    public void Describe(string newTitle, string newBody)
    {
        title = newTitle;
        body  = newBody;
    }

    /// <summary>Clamps to 0...1; starting a reading takes the next scan order, dropping to 0 clears it.</summary>
    public void SetProgress(float value)
    {
        float clamped = Mathf.Clamp01(value);

        // Only a rise from zero takes a new order, e.g. 0 to 0.2 takes order 1, and 0.2 to 0.6
        // keeps it.
        if (Progress <= 0f && clamped > 0f) scanOrder = nextScanOrder = nextScanOrder + 1;
        else if (clamped <= 0f)             scanOrder = 0;

        Progress = clamped;
    }

    /// <summary>
    /// Leaves scanOrder as it was.
    /// </summary>
    public void MarkDiscovered()
    {
        Discovered = true;
        Progress   = 0f;
    }

    /// <summary>Fresh per play session.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        all.Clear();
        // Orders restart at 1 each session.
        nextScanOrder = 0;
    }
}
