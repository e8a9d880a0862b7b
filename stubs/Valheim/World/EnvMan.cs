// Stand-in for the game's EnvMan (day cycle from the network time, weather environments, wind) and EnvSetup.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public float m_windMin = 0.1f, m_windMax = 0.6f;
    public EnvSetup(string name = "", float windMin = 0.1f, float windMax = 0.6f) { m_name = name; m_windMin = windMin; m_windMax = windMax; }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200, m_environmentDuration = 60;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "", m_forceEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public EnvSetup m_currentEnv;
    public float m_smoothDayFraction;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    public bool m_skipTime;
    public double m_skipTarget;
    public float m_timeSkipSpeed = 60f;
    Vector3 m_envWind = Vector3.forward;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        UpdateTimeSkip(Time.fixedDeltaTime);
        m_smoothDayFraction = GetDayFraction();
        UpdateEnvironment();
    }

    // Advances the network time toward the skip target (sleeping through the night); server only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimeSkip(float dt)
    {
        if (!m_skipTime || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        double t = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
        if (t >= m_skipTarget) { t = m_skipTarget; m_skipTime = false; }
        ZNet.instance.SetNetTime(t);
    }

    double NetTime => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(NetTime % m_dayLengthSec / m_dayLengthSec);

    // Debug or forced environment first; otherwise one environment per period, chosen from the period number.
    void UpdateEnvironment()
    {
        long period = (long)(NetTime / System.Math.Max(1L, m_environmentDuration));
        string name = m_debugEnv.Length > 0 ? m_debugEnv : m_forceEnv.Length > 0 ? m_forceEnv : null;
        // Any environment in the list can come up anywhere. The game's EnvMan instead picks by
        // weight from the environments of the biome the local player is in.
        var env = name != null ? GetEnv(name) : m_environments.Count == 0 ? null : m_environments[(int)((period * 7919L) % m_environments.Count)];
        if (env == null) return;
        if (env != m_currentEnv) { m_currentEnv = env; m_envWind = Quaternion.Euler(0f, period * 47f % 360f, 0f) * Vector3.forward; }
        SetTargetWind(m_envWind, (env.m_windMin + env.m_windMax) / 2f);
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public string GetCurrentEnvironmentName() => m_currentEnv?.m_name ?? "";

    // Called every tick with the current environment's wind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetWind(Vector3 dir, float intensity)
    {
        m_windDir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
        m_windIntensity = Mathf.Clamp01(intensity);
    }

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
}
