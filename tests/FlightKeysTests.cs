/*
 * Starts an empty scene and runs one frame, so that input is fed to FlightKeys before any test
 * sends events. Each test then pushes host input events, runs frames and reads FlightKeys.
 * Presses, clicks and scroll are latches that a Consume call empties, while Held reports whether
 * the key is down now.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// The key latch: FlightKeys is fed by the Bootstrapper's OnGUI from the host's input events.
/// </summary>
public class FlightKeysTests : TestWorld
{
    public FlightKeysTests()
    {
        Host.AddScene("Empty", () => { });
        Host.Start("Empty");
        Host.Frame();
    }

    [Fact]
    public void APressIsLatchedUntilReadAndNotRepeatedWhileHeld()
    {
        Host.Press(KeyCode.E);
        // Two frames pass before the read, so the latch must last through frames in which nothing
        // consumed it.
        Host.Frame();
        Host.Frame();

        Assert.True(FlightKeys.Held(KeyCode.E));
        Assert.True(FlightKeys.ConsumePress(KeyCode.E));
        // The first Consume empties the latch.
        Assert.False(FlightKeys.ConsumePress(KeyCode.E));

        // The OS repeats a held key; the latch does not.
        Host.Press(KeyCode.E);
        // A second press event while the key is still held sets no new latch.
        Host.Frame();
        Assert.False(FlightKeys.ConsumePress(KeyCode.E));

        Host.Release(KeyCode.E);
        Host.Frame();
        Assert.False(FlightKeys.Held(KeyCode.E));
    }

    [Fact]
    public void ClicksAndScrollAreLatchedWithThePointer()
    {
        Host.Click(new Vector2(100f, 200f));
        Host.Scroll(2);
        // Scroll steps add up: 2 and then -1 give 1, and reading the total resets it to 0.
        Host.Scroll(-1);
        Host.Frame();

        Assert.True(FlightKeys.ConsumeClick());
        Assert.False(FlightKeys.ConsumeClick());
        Assert.Equal(1, FlightKeys.ConsumeScroll());
        Assert.Equal(0, FlightKeys.ConsumeScroll());
        Assert.Equal(new Vector2(100f, 200f), FlightKeys.Pointer);
    }

    [Fact]
    public void LosingFocusClearsHeldKeysAndLatches()
    {
        Host.Press(KeyCode.W);
        Host.Click(new Vector2(10f, 10f));
        Host.Frame();

        // Losing focus takes effect at once, with no frame run after it.
        Host.Focus(false);

        Assert.False(FlightKeys.Held(KeyCode.W));
        Assert.False(FlightKeys.ConsumePress(KeyCode.W));
        Assert.False(FlightKeys.ConsumeClick());
    }
}
