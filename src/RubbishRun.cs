/*
 * Runs the guide as a chain of steps checked every LateUpdate. While the rubbish step runs, only
 * WatchRubbish works, swapping marks between the rubbish and the deleter as its tether is taken or
 * let go. After that, scanning the Vostok launches the first cosmonaut, and WatchCrew, AdvanceDome
 * and AdvanceEnding run each frame. domePhase only moves forward, and endPhase starts only once
 * domePhase reaches DomeDone. holeForCrew is set by WatchCrew while crew is towed, and it holds
 * both phase machines still so the player can finish a delivery first.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The run of discoveries the guide walks the player through. Rubbish first: towing it
/// marks the deleter, letting go marks the rubbish again. Once the Vostok is scanned it
/// throws a cosmonaut; bringing him home marks the dome. The dome's scan sends the barrels
/// to the Moon's pull, then a second cosmonaut is thrown off the dome. After him come the
/// far-side suits, the pair in the field, and last the signal on the Moon's surface.
/// </summary>
public class RubbishRun : MonoBehaviour
{
    /// <summary>
    /// Meters per second, turned into world units per second by LaunchUnitsPerSecond.
    /// </summary>
    private const float LaunchMetersPerSecond = 100f;
    // Gap between a thrown suit and the edge of what throws it.
    private const float LaunchPad = 0.5f;
    /// <summary>
    /// Used both as the orbiter's spawn distance from the Moon's centre and as the radius passed to
    /// OrbitSpeedAt, so the speed fits the spawn distance.
    /// </summary>
    private const float OrbitRadius = 120f;
    private const float VoiceGap = 0.4f;

    [SerializeField] private GuideMark rubbish;
    [SerializeField] private GameObject scanHint;
    [SerializeField] private GuideMark deleter;
    [SerializeField] private GuideMark vostok;
    [SerializeField] private Scannable vostokScan;
    [SerializeField] private GameObject cosmonaut;
    [SerializeField] private GravityWell moon;
    [SerializeField] private GuideMark dome;
    [SerializeField] private Scannable domeScan;
    [SerializeField] private Scannable moonSignal;
    [SerializeField] private AudioClip scannedFirstShip;
    [SerializeField] private AudioClip tetheredFirstCosmonaut;
    [SerializeField] private AudioClip broughtHomeFirstCosmonaut;
    [SerializeField] private AudioClip scannedDome;
    [SerializeField] private AudioClip moonAirDone;
    [SerializeField] private AudioClip moonAirDone2;
    [SerializeField] private AudioClip deliveredMoonCosmonaut;
    [SerializeField] private AudioClip deliveredAsteroidCosmonauts;
    [SerializeField] private AudioClip deliveredAsteroidCosmonauts2;
    [SerializeField] private AudioClip scannedMoonPoint;

    /// <summary>
    /// Dome phases. domePhase only ever moves to a higher value.
    /// </summary>
    private const int DomeWaiting = 0;
    private const int DomeMarked = 1;
    private const int DomeBarrels = 2;
    private const int DomeSuit = 3;
    private const int DomeDone = 4;

    /// <summary>
    /// Ending phases. These only start after the dome phases reach DomeDone.
    /// </summary>
    private const int EndIdle = 0;
    private const int EndFar = 1;
    private const int EndPair = 2;
    private const int EndSignal = 3;
    private const int EndDone = 4;

    /// <summary>
    /// Cached in Start and used only to hide the scan hint.
    /// </summary>
    private Scannable rubbishScan;
    /// <summary>
    /// The first cosmonaut thrown from the Vostok. Once the object is destroyed it compares equal
    /// to null, and AdvanceDome takes that as delivered.
    /// </summary>
    private GameObject ejected;
    /// <summary>
    /// Kept so that BeginPair does not count the orbiting cosmonaut as one of the pair.
    /// </summary>
    private GameObject orbiter;
    /// <summary>
    /// The cosmonaut thrown off the dome. DomeSuit waits for it to be destroyed.
    /// </summary>
    private GameObject domeCrew;
    /// <summary>
    /// True only while the rubbish step runs. LateUpdate returns early on it, so every later step
    /// waits.
    /// </summary>
    private bool watching;
    /// <summary>
    /// The last towed state seen for the rubbish. WatchCrew also reads it so the deleter mark stays
    /// while rubbish is towed.
    /// </summary>
    private bool hauling;
    private bool launched;
    /// <summary>
    /// True while the deleter is marked because crew is towed. Both AdvanceDome and AdvanceEnding
    /// pause while it is set.
    /// </summary>
    private bool holeForCrew;
    private bool warnedDome;
    private bool warnedMoon;
    private bool saidFirstTether;
    private int domePhase;
    private int endPhase;

    /// <summary>
    /// Crew tethers already seen towed, so each one's guide marker is cleared once when towing
    /// starts and set again on release.
    /// </summary>
    private readonly List<TetherPoint> hauledCrew = new List<TetherPoint>();
    private readonly List<MoonHaul> hauls = new List<MoonHaul>();
    /// <summary>
    /// Suits of the current ending phase that still exist. StillOut drops the destroyed ones.
    /// </summary>
    private readonly List<Transform> endTargets = new List<Transform>();

    private void Start()
    {
        // Without assigned rubbish, the whole rubbish step is skipped.
        watching = rubbish != null;
        if (rubbish != null)
        {
            rubbish.Mark();
            rubbishScan = rubbish.GetComponent<Scannable>();
        }
        HideHintIfScanned();
        PlaceOrbiter();
    }

    private void LateUpdate()
    {
        // Skips work while the scene is unloading, when referenced objects may already be gone.
        if (!gameObject.scene.isLoaded) return;

        HideHintIfScanned();

        if (watching)
        {
            WatchRubbish();
            return;
        }

        if (vostokScan != null && vostokScan.Discovered)
        {
            if (vostok != null) { vostok.Clear(); }
            // Setting it to null makes this block run only once.
            vostokScan = null;
            Say(scannedFirstShip);
            Launch();
        }

        WatchCrew();
        AdvanceDome();
        AdvanceEnding();
    }

    private void HideHintIfScanned()
    {
        if (scanHint == null || rubbishScan == null || !rubbishScan.Discovered) { return; }
        scanHint.SetActive(false);
        scanHint = null;
    }

    private void WatchRubbish()
    {
        // The rubbish reads as null once destroyed. That ends the rubbish step for good, drops the
        // deleter mark and points the player at the Vostok.
        if (rubbish == null) { watching = hauling = false; if (deleter != null) { deleter.Clear(); } if (vostok != null) { vostok.Mark(); } return; }

        TetherPoint tether = rubbish.GetComponent<TetherPoint>();
        Rigidbody2D body = tether != null ? tether.Body : null;
        // While the body isn't simulated the state is left as it was, so nothing flips back and
        // forth during that time.
        if (body != null && !body.simulated) { return; }

        bool towed = tether != null && body != null && tether.IsOccupied;
        // Acts only on a change. When the tether is taken, the rubbish mark moves to the deleter.
        // When it is let go, the mark moves back.
        if (towed == hauling) { return; }
        hauling = towed;

        if (towed)
        {
            rubbish.Clear();
            if (deleter != null) { deleter.Mark(); }
            return;
        }
        if (deleter != null) { deleter.Clear(); }
        rubbish.Mark();
    }

    private void Launch()
    {
        // launched makes this a one-time throw even if called again.
        if (launched || cosmonaut == null || vostok == null) { return; }
        launched = true;

        Collider2D hull = vostok.GetComponent<Collider2D>();
        Vector3 spawn = vostok.transform.position;
        // Spawns just past the right edge of the hull's bounds, at the ship's height, so the suit
        // doesn't start inside the collider. It then flies right at the launch speed.
        spawn.x = (hull != null ? hull.bounds.max.x : spawn.x) + LaunchPad;

        GameObject suit = Instantiate(cosmonaut, spawn, Quaternion.identity);
        ejected = suit;

        TetherPoint tether = suit.GetComponent<TetherPoint>();
        if (tether != null) { tether.OpenLatch(); }

        Rigidbody2D body = suit.GetComponent<Rigidbody2D>();
        if (body != null) { body.velocity = Vector2.right * LaunchUnitsPerSecond(); }

        Spin spin = suit.GetComponent<Spin>();
        if (spin != null) { spin.Impulse(); }

        if (Guide.Current != null) { Guide.Current.Set(suit.transform, "Космонавт"); }
    }

    private static float LaunchUnitsPerSecond()
    {
        // For example, with MetersPerUnit 10 and MissionTime 1 this gives 100 / (10 × 1) = 10
        // units per second.
        return LaunchMetersPerSecond / (WorldScale.MetersPerUnit * WorldScale.MissionTime);
    }

    private void AdvanceDome()
    {
        switch (domePhase)
        {
            case DomeWaiting:
                // Waits until the first cosmonaut was thrown and destroyed, and no crew is still
                // being towed.
                if (!launched || ejected != null || holeForCrew) { return; }
                Say(broughtHomeFirstCosmonaut);
                if (dome == null || domeScan == null)
                {
                    if (!warnedDome)
                    {
                        warnedDome = true;
                        Debug.LogWarning(name + " needs the main dome and its scan to continue the guide.", this);
                    }
                    // Jumping straight to DomeDone lets the ending start even without a dome.
                    domePhase = DomeDone;
                    return;
                }
                dome.Mark();
                domePhase = DomeMarked;
                return;

            case DomeMarked:
                if (domeScan == null || !domeScan.Discovered) { return; }
                dome.Clear();
                domeScan = null;
                Say(scannedDome);
                // MarkBarrels sets the next phase itself: DomeBarrels, or DomeSuit or DomeDone by
                // way of LaunchFromDome.
                MarkBarrels();
                return;

            case DomeBarrels:
                WatchBarrels();
                return;

            case DomeSuit:
                // Waits for the dome cosmonaut to be destroyed and for no crew to be in tow.
                if (domeCrew != null || holeForCrew) { return; }
                Say(deliveredMoonCosmonaut);
                domePhase = DomeDone;
                return;
        }
    }

    private void MarkBarrels()
    {
        hauls.Clear();
        // Collects every active MoonHaul in the scene and gives each a guide marker.
        foreach (MoonHaul haul in FindObjectsByType<MoonHaul>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (haul == null) { continue; }
            hauls.Add(haul);
            if (Guide.Current != null) { Guide.Current.Set(haul.transform, "Баллон"); }
        }

        if (hauls.Count == 0)
        {
            Debug.LogWarning(name + " found no MoonHaul barrels after the dome scan.", this);
            LaunchFromDome();
            return;
        }

        domePhase = DomeBarrels;
        // Checked in the same frame, so barrels already inside the Moon's pull count at once.
        WatchBarrels();
    }

    private void WatchBarrels()
    {
        // Without a Moon body the phase stays DomeBarrels. It warns once and retries every frame.
        if (moon == null || !moon.IsBody)
        {
            if (!warnedMoon)
            {
                warnedMoon = true;
                Debug.LogWarning(name + " needs the Moon to know when a barrel is in its pull.", this);
            }
            return;
        }

        float reach = moon.InfluenceRadius;
        Vector2 centre = moon.transform.position;
        bool anyArrived = false;

        // Walks backwards so RemoveAt doesn't skip the next barrel.
        for (int i = hauls.Count - 1; i >= 0; i--)
        {
            MoonHaul haul = hauls[i];
            if (haul == null)
            {
                // A destroyed barrel is dropped without counting as arrived.
                hauls.RemoveAt(i);
                continue;
            }
            if (Vector2.Distance(haul.transform.position, centre) > reach) { continue; }

            anyArrived = true;
            if (Guide.Current != null) { Guide.Current.Clear(haul.transform); }
            hauls.RemoveAt(i);
        }

        if (hauls.Count != 0) { return; }
        // The voice plays only if the last barrels left the list by arriving in this call. For
        // example, if one barrel arrives in one frame and the other is destroyed in a later frame,
        // no voice plays, but the dome launch still happens.
        if (anyArrived) { Say(moonAirDone, moonAirDone2); }
        LaunchFromDome();
    }

    private void LaunchFromDome()
    {
        // Clears markers of any barrels still listed. It runs empty when called from MarkBarrels
        // with no barrels.
        foreach (MoonHaul haul in hauls)
        {
            if (haul != null && Guide.Current != null) { Guide.Current.Clear(haul.transform); }
        }
        hauls.Clear();

        if (cosmonaut == null || dome == null || moon == null)
        {
            Debug.LogWarning(name + " needs the cosmonaut prefab, the dome, and the Moon to launch from the dome.", this);
            domePhase = DomeDone;
            return;
        }

        Collider2D shell = dome.GetComponent<Collider2D>();
        Vector2 domeCentre = shell != null ? (Vector2)shell.bounds.center : (Vector2)dome.transform.position;

        // Points from the Moon's centre through the dome. If the two centres coincide, it falls
        // back to straight up.
        Vector2 outward = domeCentre - (Vector2)moon.transform.position;
        if (outward.sqrMagnitude < 1e-06f) { outward = Vector2.up; }
        else { outward.Normalize(); }

        float offset = LaunchPad;
        if (shell != null)
        {
            Vector3 extents = shell.bounds.extents;
            // Adds the bounds extents projected on the direction, so the spawn lands at or past
            // the box edge. For example, outward (0.6, 0.8) with extents (2, 1) gives 0.5 + 1.2 +
            // 0.8 = 2.5.
            offset += Mathf.Abs(outward.x) * extents.x + Mathf.Abs(outward.y) * extents.y;
        }

        Vector3 spawn = domeCentre + outward * offset;
        GameObject suit = Instantiate(cosmonaut, spawn, Quaternion.identity);
        domeCrew = suit;

        Rigidbody2D body = suit.GetComponent<Rigidbody2D>();
        if (body != null) { body.velocity = outward * LaunchUnitsPerSecond(); }

        Spin spin = suit.GetComponent<Spin>();
        if (spin != null) { spin.Impulse(); }

        if (Guide.Current != null) { Guide.Current.Set(suit.transform, "Космонавт"); }
        domePhase = DomeSuit;
    }

    private void AdvanceEnding()
    {
        if (domePhase != DomeDone || endPhase == EndDone) { return; }

        // The signal phase is checked before holeForCrew, so the final scan still counts while
        // crew is in tow.
        if (endPhase == EndSignal)
        {
            if (moonSignal != null && moonSignal.Discovered)
            {
                if (Guide.Current != null) { Guide.Current.Clear(moonSignal.transform); }
                endPhase = EndDone;
                Say(scannedMoonPoint);
            }
            return;
        }

        // The other ending phases wait until no crew is towed.
        if (holeForCrew) { return; }

        switch (endPhase)
        {
            case EndIdle:
                BeginFar();
                return;
            case EndFar:
                if (StillOut()) { return; }
                Say(deliveredAsteroidCosmonauts, deliveredAsteroidCosmonauts2);
                BeginPair();
                return;
            case EndPair:
                if (StillOut()) { return; }
                BeginSignal();
                return;
        }
    }

    private void BeginFar()
    {
        endTargets.Clear();
        // Takes every active FarCrew as a target. With none, it falls through to BeginPair, and
        // maybe BeginSignal, in the same frame.
        foreach (FarCrew crew in FindObjectsByType<FarCrew>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (crew == null) { continue; }
            endTargets.Add(crew.transform);
            if (Guide.Current != null) { Guide.Current.Set(crew.transform, "Космонавт"); }
        }

        if (endTargets.Count == 0)
        {
            Debug.LogWarning(name + " found no far-side suits.", this);
            BeginPair();
            return;
        }

        endPhase = EndFar;
        ScanLog.Announce("Дальше", "За астероидами трое. Облети камни, зацепи каждого тросом и отвези к шлюзу.");
    }

    private void BeginPair()
    {
        endTargets.Clear();
        foreach (Crew crew in FindObjectsByType<Crew>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (crew == null) { continue; }
            // Leaves out the orbiter and the far-side suits, so only the remaining Crew become the
            // pair.
            if (orbiter != null && crew.gameObject == orbiter) { continue; }
            if (crew.GetComponent<FarCrew>() != null) { continue; }
            endTargets.Add(crew.transform);
            if (Guide.Current != null) { Guide.Current.Set(crew.transform, "Космонавт"); }
        }

        if (endTargets.Count == 0)
        {
            Debug.LogWarning(name + " found no black-hole suits.", this);
            BeginSignal();
            return;
        }

        endPhase = EndPair;
        ScanLog.Announce("Двое", "В поле ещё двое, на одном тросе. Забери обоих к шлюзу.");
    }

    private void BeginSignal()
    {
        endTargets.Clear();
        // Set first so the phase is EndSignal even before the early exits below.
        endPhase = EndSignal;

        if (moonSignal == null)
        {
            Debug.LogWarning(name + " needs the Moon signal to finish the guide.", this);
            endPhase = EndDone;
            return;
        }

        // Already scanned: the guide ends here with its voice line, without an announcement.
        if (moonSignal.Discovered)
        {
            endPhase = EndDone;
            Say(scannedMoonPoint);
            return;
        }

        ScanLog.Announce("Последний", "Остался ещё один. Вернись к Луне и просканируй точку на поверхности.");
        if (Guide.Current != null) { Guide.Current.Set(moonSignal.transform, "Сигнал"); }
    }

    private bool StillOut()
    {
        // A target counts as delivered once its object is destroyed.
        endTargets.RemoveAll(target => target == null);
        return endTargets.Count > 0;
    }

    private void WatchCrew()
    {
        bool anyTowed = false;
        // Only tethers on objects with a Crew component count here. The rubbish is handled by
        // WatchRubbish.
        IReadOnlyList<TetherPoint> tethers = TetherPoint.All;

        for (int i = 0; i < tethers.Count; i++)
        {
            TetherPoint tether = tethers[i];
            if (tether == null || tether.GetComponent<Crew>() == null) { continue; }

            Rigidbody2D body = tether.Body;
            // A tether whose body isn't simulated is skipped, so it keeps whatever hauledCrew
            // entry it had.
            if (body != null && !body.simulated) { continue; }

            bool towed = body != null && tether.IsOccupied;
            int known = hauledCrew.IndexOf(tether);

            if (towed)
            {
                anyTowed = true;
                if (known >= 0) { continue; }
                hauledCrew.Add(tether);
                // The tether line plays once, and only for the cosmonaut thrown from the Vostok.
                if (!saidFirstTether && ejected != null && tether.gameObject == ejected)
                {
                    saidFirstTether = true;
                    Say(tetheredFirstCosmonaut);
                }
                if (Guide.Current != null) { Guide.Current.Clear(tether.transform); }
            }
            else if (known >= 0)
            {
                hauledCrew.RemoveAt(known);
                if (Guide.Current != null) { Guide.Current.Set(tether.transform, "Космонавт"); }
            }
        }

        // Drops tethers whose objects were destroyed. Delivered crew therefore stop counting as
        // towed.
        hauledCrew.RemoveAll(tether => tether == null);

        // Without a deleter, holeForCrew is never set, so the dome and ending steps never pause.
        if (deleter == null) { return; }

        bool rubbishTowed = hauling && rubbish != null;
        bool crewTowed = anyTowed || hauledCrew.Count > 0;

        // Marks the deleter once when crew towing starts, then returns.
        if (crewTowed && !holeForCrew)
        {
            holeForCrew = true;
            deleter.Mark();
            return;
        }
        // The mark is cleared only when no crew is towed and the rubbish isn't being towed either,
        // so a rubbish tow keeps it up.
        if (!crewTowed && holeForCrew && !rubbishTowed)
        {
            holeForCrew = false;
            deleter.Clear();
        }
    }

    private void Say(params AudioClip[] lines)
    {
        // Passes all given clips and VoiceGap to the shared RadioSpeaker.
        RadioSpeaker.Get().Say(lines, VoiceGap);
    }

    private void PlaceOrbiter()
    {
        if (cosmonaut == null || moon == null || !moon.IsBody)
        {
            Debug.LogWarning(name + " needs the cosmonaut prefab and the Moon to place the orbiter.", this);
            return;
        }

        Vector2 up = Vector2.up;
        // Spawns OrbitRadius straight above the Moon's centre.
        Vector3 spawn = moon.transform.position + (Vector3)(up * OrbitRadius);
        orbiter = Instantiate(cosmonaut, spawn, Quaternion.identity);

        Rigidbody2D body = orbiter.GetComponent<Rigidbody2D>();
        // (-up.y, up.x) turns up by 90° to (-1, 0). The start velocity is leftward, a
        // counterclockwise orbit at the Moon's orbit speed for that radius.
        if (body != null) { body.velocity = new Vector2(-up.y, up.x) * moon.OrbitSpeedAt(OrbitRadius); }

        Scannable scan = orbiter.GetComponent<Scannable>();
        if (scan != null) { scan.Describe("Космонавт", "На лунной орбите, прямо над Луной. Забери его к шлюзу тросом."); }
    }
}
