// Stand-in for the game (assembly_valheim): the environment manager. Its Update turns the ZNet
// clock into the day fraction and the day/night/morning/evening weights, and SetEnv writes the
// vanilla sun light, ambient and fog that the plug-in's Harmony postfix then adjusts.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup {
    public float m_sunAngle = 60f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.3f;
    public Color m_sunColorDay = new Color(1f, 0.95f, 0.85f);
    public Color m_sunColorNight = new Color(0.35f, 0.45f, 0.75f);
    public Color m_sunColorMorning = new Color(1f, 0.65f, 0.4f);
    public Color m_sunColorEvening = new Color(1f, 0.55f, 0.35f);
    public Color m_ambColorDay = new Color(0.45f, 0.47f, 0.5f);
    public Color m_ambColorNight = new Color(0.08f, 0.09f, 0.13f);
    public Color m_fogColorDay = new Color(0.75f, 0.8f, 0.85f);
    public Color m_fogColorNight = new Color(0.06f, 0.07f, 0.1f);
    public Color m_fogColorMorning = new Color(0.85f, 0.7f, 0.6f);
    public Color m_fogColorEvening = new Color(0.8f, 0.6f, 0.5f);
}

public class EnvMan : MonoBehaviour {
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;
    public Light m_dirLight;
    public GameObject m_clouds;
    // Stand-in: the environment the host puts in place (the game picks it from the weather).
    public EnvSetup m_currentEnv = new EnvSetup();

    // Clock scale: 0 = midnight, 0.25 = sunrise, 0.5 = noon, 0.75 = sunset.
    private float m_smoothDayFraction;
    private Color m_sunFogColor = Color.white;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public float GetDayFraction() {
        return m_smoothDayFraction;
    }

    public EnvSetup GetCurrentEnvironment() {
        return m_currentEnv;
    }

    public Color GetSunFogColor() {
        return m_sunFogColor;
    }

    private void Update() {
        if (ZNet.instance == null || m_dayLengthSec <= 0L) {
            return;
        }
        double days = ZNet.instance.GetTimeSeconds() / m_dayLengthSec;
        float raw = (float)(days - Math.Floor(days));
        // The raw day 0.15..0.85 is stretched onto the clock's 0.25..0.75; the night quarters are squeezed.
        if (raw >= 0.15f && raw <= 0.85f) {
            m_smoothDayFraction = 0.25f + (raw - 0.15f) / 0.7f * 0.5f;
        } else if (raw > 0.85f) {
            m_smoothDayFraction = 0.75f + (raw - 0.85f) / 0.15f * 0.25f;
        } else {
            m_smoothDayFraction = raw / 0.15f * 0.25f;
        }

        float f = m_smoothDayFraction;
        // Morning and evening peak at sunrise and sunset and fade out over 0.08 of a day either side;
        // the rest is day between them and night outside, so the four always sum to 1.
        float morningInt = 1f - Mathf.Clamp01(Mathf.Abs(f - 0.25f) / 0.08f);
        float eveningInt = 1f - Mathf.Clamp01(Mathf.Abs(f - 0.75f) / 0.08f);
        float rest = 1f - morningInt - eveningInt;
        bool daytime = f > 0.25f && f < 0.75f;
        float dayInt = daytime ? rest : 0f;
        float nightInt = daytime ? 0f : rest;
        SetEnv(GetCurrentEnvironment(), dayInt, nightInt, morningInt, eveningInt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt) {
        if (env == null) {
            return;
        }
        float lit = dayInt + morningInt + eveningInt;
        if (m_dirLight != null) {
            m_dirLight.intensity = env.m_lightIntensityDay * lit + env.m_lightIntensityNight * nightInt;
            m_dirLight.color = env.m_sunColorDay * dayInt + env.m_sunColorNight * nightInt +
                env.m_sunColorMorning * morningInt + env.m_sunColorEvening * eveningInt;
            // Angle 0 at sunrise, 90 at noon. At night the light is turned half a circle, so it comes
            // from above (the moon side) rather than from under the ground.
            float angle = (m_smoothDayFraction - 0.25f) * 360f;
            if (angle < 0f) {
                angle += 360f;
            }
            if (angle > 180f) {
                angle -= 180f;
            }
            // The sun path rises in the east (+x), and m_sunAngle is its highest elevation at noon.
            m_dirLight.transform.rotation = Quaternion.Euler(90f - env.m_sunAngle, 0f, 0f) * Quaternion.Euler(angle, -90f, 0f);
        }
        RenderSettings.ambientLight = env.m_ambColorDay * lit + env.m_ambColorNight * nightInt;
        Color fog = env.m_fogColorDay * dayInt + env.m_fogColorNight * nightInt +
            env.m_fogColorMorning * morningInt + env.m_fogColorEvening * eveningInt;
        RenderSettings.fogColor = fog;
        m_sunFogColor = fog;
    }
}
