/*
 * Keeps a client-side override of time of day and weather, tied to the current local player and
 * EnvMan instance. SetLocalTime and SetLocalWeather first call BeginLocal, which wipes any earlier
 * override when the player or EnvMan has changed, and then record the new state. Update has to run
 * regularly: it drops the override once that binding is no longer current, and ends non-frozen
 * weather after one environment period. Other code reads LocalDayFraction and EffectiveWeather to
 * apply the override.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimAdminTool;

internal static class AdminEnvironment
{
    private static Player player;
    private static EnvMan environment;
    private static bool timeActive, timeFrozen;
    private static double timeStart;
    private static float rawTime;
    private static string weather = string.Empty;
    private static bool weatherFrozen;
    private static double weatherUntil;

    internal static bool LocalTimeActive { get { return Current && timeActive; } }
    internal static bool LocalWeatherActive { get { return Current && weather.Length > 0 && (weatherFrozen || Time.unscaledTime < weatherUntil); } }
    /// <summary>
    /// The override counts only while access is allowed and the saved player and EnvMan are still
    /// the live ones.
    /// </summary>
    private static bool Current { get { return AdminNetworkAccess.Allowed && player != null && player == Player.m_localPlayer && environment != null && environment == EnvMan.instance; } }
    internal static string[] WeatherNames
    {
        get { return EnvMan.instance == null ? Array.Empty<string>() : EnvMan.instance.m_environments.Where(e => e != null && !string.IsNullOrEmpty(e.m_name)).Select(e => e.m_name).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(); }
    }
    internal static bool ValidWeather(string name) { return name != null && name.Length <= 100 && EnvMan.instance != null && EnvMan.instance.m_environments.Any(e => e != null && e.m_name == name); }
    internal static bool ValidMinute(int minute) { return minute >= 0 && minute < 1440; }
    internal static string FormatMinute(int minute) { return string.Format("{0:00}:{1:00}", minute / 60, minute % 60); }
    internal static string TimeStatus { get { return LocalTimeActive ? (timeFrozen ? "Local time is frozen." : "Local time is running from your chosen time.") : "Following world time."; } }
    internal static string WeatherStatus { get { return LocalWeatherActive ? "Local weather: " + weather + (weatherFrozen ? " (frozen)." : " (one weather period).") : "Following natural weather."; } }
    /// <summary>
    /// Piecewise linear map from clock fraction to raw fraction: 0–0.25 goes to 0–0.15, 0.25–0.75
    /// to 0.15–0.85, and 0.75–1 to 0.85–1. For example 06:00 (0.25) becomes 0.15 and 12:00 (0.5)
    /// becomes 0.5.
    /// </summary>
    internal static float ToRaw(float displayed)
    {
        if (displayed < 0.25f) return displayed * 0.6f;
        if (displayed <= 0.75f) return (displayed - 0.25f) * 1.4f + 0.15f;
        return (displayed - 0.75f) * 0.6f + 0.85f;
    }
    /// <summary>
    /// Exact inverse of ToRaw over the same three ranges, so ToDisplay(ToRaw(x)) returns x.
    /// </summary>
    internal static float ToDisplay(float raw)
    {
        if (raw < 0.15f) return raw / 0.6f;
        if (raw <= 0.85f) return (raw - 0.15f) / 1.4f + 0.25f;
        return (raw - 0.85f) / 0.6f + 0.75f;
    }
    private static bool BeginLocal()
    {
        if (!AdminNetworkAccess.Allowed || Player.m_localPlayer == null || EnvMan.instance == null) return false;
        if (player != Player.m_localPlayer || environment != EnvMan.instance) ResetLocal();
        player = Player.m_localPlayer;
        environment = EnvMan.instance;
        return true;
    }
    internal static void SetLocalTime(int minute, bool freeze)
    {
        if (!ValidMinute(minute) || !BeginLocal()) return;
        timeActive = true;
        timeFrozen = freeze;
        timeStart = Time.unscaledTime;
        // Minute 360 gives 0.25 of the day, which is stored as raw 0.15.
        rawTime = ToRaw(minute / 1440f);
        AdminNetworkAccess.ShowMessage("Local time set to " + FormatMinute(minute) + (freeze ? " (frozen)." : "."));
    }
    internal static void SetLocalWeather(string name, bool freeze)
    {
        if (!ValidWeather(name) || !BeginLocal()) return;
        weather = name;
        weatherFrozen = freeze;
        // The override ends after one environment period of unscaled seconds. A period of zero or
        // less is raised to 1 second.
        weatherUntil = Time.unscaledTime + Math.Max(1L, environment.m_environmentDuration);
        AdminNetworkAccess.ShowMessage("Local weather: " + name + (freeze ? " (frozen)." : " for one weather period."));
    }
    internal static void ResetTime() { timeActive = false; }
    internal static void ResetWeather() { weather = string.Empty; }
    internal static void ResetLocal() { ResetTime(); ResetWeather(); player = null; environment = null; }
    /// <summary>
    /// The binding check runs only once an override has been bound. Non-frozen weather is cleared
    /// as soon as its period has passed.
    /// </summary>
    internal static void Update() { if (player != null || environment != null) { if (!Current) ResetLocal(); } if (weather.Length > 0 && !weatherFrozen && Time.unscaledTime >= weatherUntil) ResetWeather(); }
    /// <summary>
    /// When not frozen, raw time moves on by unscaled seconds elapsed divided by day length, then
    /// wraps into 0–1. With an 1800 s day, 900 s after a 12:00 start gives raw 1.0, which wraps to
    /// 0, i.e. 00:00.
    /// </summary>
    internal static float LocalDayFraction { get { return ToDisplay(Mathf.Repeat(rawTime + (timeFrozen ? 0f : (float)((Time.unscaledTime - timeStart) / Math.Max(1L, EnvMan.instance.m_dayLengthSec))), 1f)); } }
    internal static string EffectiveWeather { get { return LocalWeatherActive ? weather : string.Empty; } }
}
