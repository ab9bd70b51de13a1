/*
 * Each test registers a BalanceConfig asset with the host, or a null one, before anything reads
 * it. It then checks what Thruster.Force and the sheet's own lookup methods return, and what the
 * log holds. Sheet fills two private lists by field name through Host.Set and Row, so those names
 * must match the sheet's serialized fields. The last test registers nothing and expects the
 * project's own sheet to be found.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The balance sheet's rows are found by id, the first wins, a duplicate warns once, and a
/// missing sheet is logged once.
/// </summary>
public class BalanceSheetTests : TestWorld
{
    /// <summary>
    /// Two thruster rows share the id main, with forces 40 and 99, so a test can tell which row a
    /// lookup takes. The one mass row, hull at 12, shares no id with them.
    /// </summary>
    static BalanceConfig Sheet()
    {
        BalanceConfig sheet = ScriptableObject.CreateInstance<BalanceConfig>();
        Host.Set(sheet, "thrusters", new[]
        {
            Row<BalanceConfig.ThrusterBalance>(("id", "main"), ("force", 40f)),
            Row<BalanceConfig.ThrusterBalance>(("id", "main"), ("force", 99f)),
        });
        Host.Set(sheet, "masses", new[] { Row<BalanceConfig.MassBalance>(("id", "hull"), ("mass", 12f)) });
        Host.AddAsset("BalanceConfig", sheet);
        return sheet;
    }

    [Fact]
    public void ThrusterForceComesFromTheFirstRowAndTheDuplicateWarnsOnce()
    {
        Sheet();
        GameObject go = new GameObject("Nozzle");
        Thruster listed = Add<Thruster>(go, ("balanceId", "main"), ("thrustForce", 5f));
        Thruster unlisted = Add<Thruster>(new GameObject("Other"), ("balanceId", "none"), ("thrustForce", 5f));

        // Read twice so that a warning repeated on every read would show up in the count below. 40
        // is the first row's force, not the authored 5 or the second row's 99.
        Assert.Equal(40f, listed.Force);
        Assert.Equal(40f, listed.Force);
        // An id with no row keeps the authored thrustForce.
        Assert.Equal(5f, unlisted.Force);
        Assert.Single(Logs, l => l.StartsWith("[Warning]") && l.Contains("more than one thruster named main"));
    }

    [Fact]
    public void RowsAreFoundByExactIdInTheirOwnList()
    {
        BalanceConfig sheet = Sheet();

        Assert.True(sheet.Mass("hull", out float mass));
        Assert.Equal(12f, mass);
        // main exists only among the thrusters, so the mass lookup misses: each lookup searches
        // only its own list.
        Assert.False(sheet.Mass("main", out _));
        // Ids match case-sensitively. A miss leaves the out value at 0 for a float and at null for
        // a row, as the next lines check.
        Assert.False(sheet.Thruster("Main", out float force));
        Assert.Equal(0f, force);
        Assert.False(sheet.Field("", out BalanceConfig.FieldBalance field));
        Assert.Null(field);
    }

    [Fact]
    public void AMissingSheetIsLoggedOnceAndTheAuthoredValuesStand()
    {
        // Registering null makes the sheet absent, so the thruster keeps its authored 7 and
        // Current stays null.
        Host.AddAsset("BalanceConfig", null);
        Thruster thruster = Add<Thruster>(new GameObject("Nozzle"), ("balanceId", "main"), ("thrustForce", 7f));

        Assert.Equal(7f, thruster.Force);
        Assert.Null(BalanceConfig.Current);
        // This counts the errors rather than only finding one, so a second error line would fail
        // the test.
        Assert.Equal(1, Logs.Count(l => l.StartsWith("[Error]") && l.Contains("No BalanceConfig")));
    }

    [Fact]
    public void TheShippedSheetLoadsFromResources()
    {
        // No asset is registered here, so Current must come from the project's Resources and load
        // without logging any error.
        Assert.NotNull(BalanceConfig.Current);
        Assert.DoesNotContain(Logs, l => l.StartsWith("[Error]"));
    }
}
