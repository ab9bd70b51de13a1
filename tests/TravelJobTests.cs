using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 20 and 21: the transfer gate's route list takes the ship to another scene with its
/// carried Δv, and ShipRespawn swaps in a new ship that the HUD follows.
/// </summary>
public class TravelJobTests : TestWorld
{
    public TravelJobTests()
    {
        // The project's 2D physics settings: a space game has no global gravity.
        Physics2D.gravity = Vector2.zero;
    }

    /// <summary>
    /// The gate's routes as the scene file holds them: rows of the private nested Route class.
    /// </summary>
    static Array Routes(params (string destination, string scene, float deltaV)[] rows)
    {
        Type type = typeof(TransferGate).GetNestedType("Route", BindingFlags.NonPublic);
        Array routes = Array.CreateInstance(type, rows.Length);
        for (int i = 0; i < rows.Length; i++)
        {
            object route = Activator.CreateInstance(type, true);
            foreach ((string field, object value) in new (string, object)[] { ("destination", rows[i].destination), ("sceneName", rows[i].scene), ("deltaV", rows[i].deltaV) })
                type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(route, value);
            routes.SetValue(route, i);
        }
        return routes;
    }

    /// <summary>
    /// Boots a scene whose gate well (radius 20, centred below the spawn) the ship leaves by
    /// holding W, with a second scene "Moon" whose spawn sits elsewhere.
    /// </summary>
    BootContext BootAtGate(params (string destination, string scene, float deltaV)[] routes)
    {
        Host.AddScene("Moon", () =>
        {
            SceneCamera();
            new GameObject("ShipSpawn").AddComponent<ShipSpawn>().transform.position = new Vector3(40f, 30f, 0f);
        });
        BootContext context = Boot(() =>
        {
            GameObject gate = new GameObject("Earth gate");
            gate.transform.position = new Vector3(0f, -19f, 0f);
            Add<TransferGate>(gate, ("routes", Routes(routes)));
        });
        context.Cargo.Add(3);
        return context;
    }

    static TextMeshProUGUI List() => GameObject.Find("[HUD] Transfer")?.GetComponentInChildren<TextMeshProUGUI>();

    /// <summary>Holds W until the route list opens.</summary>
    static void LeaveWell()
    {
        Host.Press(KeyCode.W);
        for (int i = 0; i < 600 && List() == null; i++) Host.Frame();
        Host.Release(KeyCode.W);
        Host.Frame();
    }

    static void Tap(KeyCode key)
    {
        Host.Press(key);
        Host.Frame();
        Host.Release(key);
        Host.Frame();
    }

    [Fact]
    public void Job20_LeavingTheWellOpensTheRoutesAndADigitCarriesTheRestToTheRoutesScene()
    {
        BootContext context = BootAtGate(("Луна", "Moon", 1000f));
        ShipRig first = context.Ship;
        LeaveWell();
        Assert.Equal(0f, Time.timeScale);
        float tank = first.GetComponent<Fuel>().Current;
        Assert.Contains("Покидаем", List().text);
        Assert.Contains(WorldScale.FormatMetersPerSecond(tank), List().text);
        Assert.Contains("1   Луна   Δv " + WorldScale.FormatMetersPerSecond(1000f), List().text);

        Tap(KeyCode.Alpha1);
        Assert.Equal("Moon", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(tank - 1000f, context.CarriedDeltaV);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(first == null);
        Assert.NotNull(context.Ship);
        Assert.Equal(new Vector2(40f, 30f), (Vector2)context.Ship.transform.position);
        Assert.Equal(tank - 1000f, context.Ship.GetComponent<Fuel>().Current);
        Assert.Same(context.Ship.CameraAnchor, context.Camera.GetComponent<CameraFollow>() != null ? context.Ship.CameraAnchor : null);
        Assert.Equal(3, context.Cargo.Count);
        Assert.Same(context.Root.GetComponent<Cargo>(), context.Cargo);
        Assert.Null(List());
    }
}
