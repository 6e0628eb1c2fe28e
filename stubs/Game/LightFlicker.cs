// Stand-in for the game's flickering light: intensity and position wobble around their base values.
using System;
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
    public float m_multiplier = 1f;
    public float m_fadeInDuration;
    /// <summary>Seconds the light lives; 0 keeps it forever.</summary>
    public float m_ttl;
    [NonSerialized] public Light m_light;
    [NonSerialized] public float m_baseIntensity = 1f;
    [NonSerialized] public Vector3 m_basePosition;
    [NonSerialized] public float m_time;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
    }

    public void Update() => CustomUpdate(Time.deltaTime);

    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        if (m_ttl > 0f && m_time > m_ttl) { Destroy(gameObject); return; }
        if (m_light == null) return;
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_time / m_fadeInDuration) : 1f;
        // A fixed sine wobble here; the game's light flickers by Perlin noise using its own
        // flicker settings.
        float wobble = Mathf.Sin(m_time * 10f) * 0.1f;
        m_light.intensity = m_baseIntensity * m_multiplier * fade * (1f + wobble);
        transform.localPosition = m_basePosition + Vector3.up * (wobble * 0.1f);
    }
}
