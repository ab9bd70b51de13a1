/*
 * Checks the ship scanner: pressing S toggles the beam, a contact ahead fills and enters the scan
 * log once while one off to the side drains, and the scan HUD shows the title and body of the
 * newest entry.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The scan key toggles the beam, the locked contact fills and enters the scan log once,
/// and the scan HUD shows the newest entry.
/// </summary>
public class ScannerHudTests : TestWorld
{
    static Scannable Contact(string name, Vector2 at, string title, string body)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        return Add<Scannable>(go, ("title", title), ("body", body));
    }

    static string HudText(BootContext ctx) => ctx.ScannerHud.GetComponentInChildren<TextMeshProUGUI>().text;

    [Fact]
    public void TheBeamScansTheContactAheadAndTheHudShowsIt()
    {
        Scannable ahead = null;
        BootContext ctx = Boot(() => ahead = Contact("Wreck", new Vector2(0f, 6f), "Обломок", "Старый корпус."));

        Host.Press(KeyCode.S);
        Host.Frame();
        Host.Release(KeyCode.S);
        Host.Run(1f);
        // The contact is 6 units straight ahead; after about 1 s its progress sits partway, and it
        // is discovered by about 2.5 s.
        Assert.True(ahead.Progress > 0.3f && ahead.Progress < 0.6f);

        Host.Run(1.5f);
        Assert.True(ahead.Discovered);
        Assert.Equal(1, ScanLog.Count);
        Assert.Equal("Обломок\nСтарый корпус.", HudText(ctx));

        ScanLog.Announce("Дальше", "Найди станцию.");
        Assert.Equal("Дальше\nНайди станцию.", HudText(ctx));
    }

    [Fact]
    public void AContactOutsideTheConeDrainsAndTheKeyTurnsTheBeamOff()
    {
        Scannable aside = null;
        Boot(() => aside = Contact("Rock", new Vector2(8f, 0f), "Камень", ""));
        Scanner scanner = Bootstrapper.Context.Ship.GetComponentInChildren<Scanner>();
        // The contact starts half scanned, so draining outside the cone can be measured over 1 s.
        aside.SetProgress(0.5f);

        Host.Press(KeyCode.S);
        Host.Frame();
        Host.Release(KeyCode.S);
        Assert.True(scanner.BeamOn);
        Host.Run(1f);
        Assert.InRange(aside.Progress, 0.1f, 0.4f);
        Assert.Equal(0, ScanLog.Count);

        // A second press turns the beam off.
        Host.Press(KeyCode.S);
        Host.Frame();
        Assert.False(scanner.BeamOn);
    }
}
