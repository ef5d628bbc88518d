using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// A core's glow, dimmed by day and pulsing in the kind's own mood.
/// </summary>
internal class CoreDayGlow : MonoBehaviour
{
  private const float DayFloor = 1.4f;
  private const float DuskStarts = 0.2f;
  private const float DuskEnds = 0.27f;

  public CoreMood Mood;
  public Light Lamp;

  private const float NightRound = 26f;
  private const float NightGlow = 0.30f;
  private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
  private Renderer _renderer;
  private MaterialPropertyBlock _block;
  private Color _full;
  private float _nextDay;
  private float _phase;
  private float _lampFull;
  private bool _far;
  private bool _held;
  private float _day = 1f;

  /// <summary>
  /// Night factor of the crystal on its own cycle - shared so the crystal and its
  /// drawings agree.
  /// </summary>
  public static float NightOf(GameObject crystal)
  {
    // The ID offset spreads crystals over 0 to about 370 seconds, so they do not reach night
    // together. Abs covers negative IDs.
    float s = (Time.time + Mathf.Abs(crystal.GetInstanceID() % 1000) * 0.37f) % NightRound / NightRound;
    // Rises over 0.42-0.54 of the cycle and falls over 0.88-1.00.
    if (s < 0.54f) return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.54f, s));
    // Between 0.54 and 0.88 this stays at 1, and below 0.42 it is 0.
    return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.88f, 1f, s));
  }

  private void Start()
  {
    _renderer = GetComponent<Renderer>();
    if (_renderer == null || _renderer.sharedMaterial == null || !_renderer.sharedMaterial.HasProperty(Emission))
    {
      enabled = false;
      return;
    }
    _full = _renderer.sharedMaterial.GetColor(Emission);
    _block = new MaterialPropertyBlock();
    // Same spread as NightOf, but taken from this component's ID, not the object's.
    _phase = Mathf.Abs(GetInstanceID() % 1000) * 0.37f;
    if (Lamp != null) _lampFull = Lamp.intensity;
  }

  private void Update()
  {
    if (Time.time >= _nextDay)
    {
      _nextDay = Time.time + 0.5f;
      _far = CoreSettings.Far(transform.position);
      // Clearing this makes a held core write once more, so day and settings changes still reach
      // it every half second.
      _held = false;
    if (Lamp != null && Lamp.enabled != CoreSettings.Light) Lamp.enabled = CoreSettings.Light;
      if (EnvMan.instance != null)
      {
        // 0.5 is noon, 0 and 1 both midnight.
        float fromNoon = Mathf.Abs(EnvMan.instance.GetDayFraction() - 0.5f);
        // This is 1 from 0.30 to 0.70 of the day and 0 before 0.23 and after 0.77, eased in
        // between.
        float k = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(DuskStarts, DuskEnds, fromNoon));
        // By day the glow drops toward a floor set from the bar's own colour,
        // but never below the configured day glow.
          float bar = Mathf.Max(0.001f, _full.maxColorComponent);
          // By day the multiplier falls toward DayFloor over the bar's brightest channel, capped
          // at 1 and never below DayGlow. A bar peaking at 2.8 drops to 1.4 / 2.8 = 0.5, and one
          // peaking at 1.4 or less is not dimmed.
          _day = Mathf.Lerp(1f, Mathf.Max(CoreSettings.DayGlow, Mathf.Min(1f, DayFloor / bar)), k);
      }
    }
    bool hold = _far || !CoreSettings.Movement || Mood == CoreMood.Steady;
    if (hold && _held) return;
    _held = hold;
    float t = Time.time + _phase;
    float factor = 1f;
    Color colour = _full;
    switch (hold ? CoreMood.Steady : Mood)
    {
      case CoreMood.Heartbeat: // haugr: a steady beat
        factor = 0.86f + 0.24f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(t * 2.6f), 2f);
        break;
      case CoreMood.Breathing: // myrr: a long two-lobed breath
        factor = 0.86f + 0.16f * Mathf.Sin(t * 0.9f) + 0.07f * Mathf.Sin(t * 2.3f + 1f);
        break;
      case CoreMood.Gutter: // vollr: uneven, and a low spell now and then
        factor = 0.62f + 0.42f * Mathf.PerlinNoise(t * 1.1f, 3.1f);
        factor *= Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.5f, Mathf.PerlinNoise(t * 0.45f, 8.4f))));
        break;
      case CoreMood.Surge: // eitr: a restless hum with a spike now and then
        factor = 0.9f + 0.12f * Mathf.PerlinNoise(t * 12f, 1.7f) + 0.9f * Mathf.Pow(Mathf.PerlinNoise(t * 0.6f, 5.2f), 4f);
        break;
      case CoreMood.Fire: // aska: a flicker
        factor = 0.78f + 0.4f * Mathf.PerlinNoise(t * 6f, 2.3f);
        break;
      case CoreMood.Aurora:
        {
          // The mix and the brightness come off the same night factor.
          float n = NightOf(gameObject);
          // At full night the colour keeps a quarter of its red, 40% of its green and three
          // quarters of its blue.
          colour = Color.Lerp(_full, new Color(_full.r * 0.25f, _full.g * 0.4f, _full.b * 0.75f, _full.a), n);
          factor = Mathf.Lerp(1f, NightGlow, n);
          break;
        }
    }
    _renderer.GetPropertyBlock(_block);
    _block.SetColor(Emission, colour * (_day * factor * CoreSettings.Brightness));
    _renderer.SetPropertyBlock(_block);
    // The lamp takes only 70% of the swing and neither the day dimming nor the brightness. A
    // factor of 0.6 leaves it at 0.72.
    if (Lamp != null) Lamp.intensity = _lampFull * Mathf.Lerp(1f, factor, 0.7f);
  }
}
