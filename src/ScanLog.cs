using System;
using System.Collections.Generic;

/// <summary>
/// What the scanner has found so far, in the order it was found rather than where in the world.
/// Nothing is ever removed.
/// </summary>
public static class ScanLog
{
    public readonly struct Entry
    {
        public readonly string Title;
        public readonly string Body;
        public Entry(string title, string body) { Title = title; Body = body; }
    }

    public static IReadOnlyList<Entry> Entries => entries;
    public static int Count => entries.Count;

    public static event Action<Entry> EntryAdded;

    static readonly List<Entry> entries = new List<Entry>();

    /// <summary>Starts empty each play session.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        entries.Clear();
        // Drops subscribers from the last session so stale objects are not called.
        EntryAdded = null;
    }

    /// <summary>Records a finished reading, once — the same thing reported twice is the same entry.</summary>
    public static void Commit(Scannable source)
    {
        // Already discovered sources are skipped, so one source makes at most one entry.
        if (source == null || source.Discovered) return;

        Entry entry = new Entry(source.Title, source.Body);
        // Marked before listeners run, so a handler that commits again cannot add a duplicate.
        source.MarkDiscovered();
        entries.Add(entry);
        EntryAdded?.Invoke(entry);
    }

    /// <summary>Adds an entry that does not come from a scan.</summary>
    public static void Announce(string title, string body)
    {
        // Announcements are not deduplicated; the same title can appear several times.
        if (string.IsNullOrEmpty(title)) title = "Контакт";

        Entry entry = new Entry(title, body ?? "");
        entries.Add(entry);
        EntryAdded?.Invoke(entry);
    }
}
