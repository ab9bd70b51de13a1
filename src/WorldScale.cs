/*
 * Converts game units to displayed metres, speeds and accelerations, and formats them with ru-RU
 * number formatting, so the decimal separator is a comma. Every readout is multiplied by Shown
 * (0.1) before printing.
 */
using System.Globalization;
using UnityEngine;

public static class WorldScale
{
    public const float MetersPerUnit = 10.87f;
    /// <summary>
    /// Square root of MissionScale, about 20.45; FormatSpeed uses it as a time factor.
    /// </summary>
    public static readonly float MissionTime = Mathf.Sqrt(MissionScale);
    public const float MissionScale = 418f;
    private const float Shown = 0.1f;
    private static readonly CultureInfo Readout = CultureInfo.GetCultureInfo("ru-RU");

    public static float ToMeters(float units)
    {
        return units * MetersPerUnit;
    }

    public static float ToUnits(float meters)
    {
        return meters / MetersPerUnit;
    }

    public static float MissionMetersToUnits(float missionMeters)
    {
        // 4543.66 equals MetersPerUnit times MissionScale (10.87 × 418), so this is the inverse of
        // UnitsToMissionMeters.
        return missionMeters / 4543.66f;
    }

    public static float UnitsToMissionMeters(float units)
    {
        return ToMeters(units) * MissionScale;
    }

    public static string FormatDistance(float units)
    {
        return FormatMeters(ToMeters(units));
    }

    public static string FormatMissionDistance(float units)
    {
        return FormatMeters(ToMeters(units) * MissionScale);
    }

    public static string FormatSpeed(float unitsPerSecond)
    {
        // For example, 1 unit/s gives 10.87 m/s, times about 20.45 is about 222.2, and the 0.1
        // factor gives "22,2 м/с".
        return FormatMetersPerSecond(ToMeters(unitsPerSecond) * MissionTime);
    }

    public static string FormatAcceleration(float unitsPerSecondSquared)
    {
        float metersPerSecondSquared = ToMeters(unitsPerSecondSquared) * Shown;
        // Two decimals below 100, none above. For example, 2 units/s² gives 21.74, then 2.174,
        // printed as "2,17 м/с²".
        string format = metersPerSecondSquared < 100f ? "0.00" : "0";
        return metersPerSecondSquared.ToString(format, Readout) + " м/с²";
    }

    public static string FormatMetersPerSecond(float metersPerSecond)
    {
        metersPerSecond *= Shown;
        string format = metersPerSecond < 100f ? "0.0" : "0";
        return metersPerSecond.ToString(format, Readout) + " м/с";
    }

    private static string FormatMeters(float meters)
    {
        meters *= Shown;
        return meters.ToString("0", Readout) + " м";
    }
}
