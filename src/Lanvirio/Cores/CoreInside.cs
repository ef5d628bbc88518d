using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// One drawing inside the crystal's own body - its colour, its cutoff and its drift.
/// </summary>
internal class CoreInside : MonoBehaviour
{
  /// <summary>
  /// Higher cutoffs hide more of the drawing.
  /// </summary>
  private const float CutBare = 0.97f;   // almost nothing shows
  private const float CutFull = 0.18f;   // the drawing shows in full
  private const float CutSpread = 0.30f; // the open state of a spreading drawing

  private static readonly int Colour = Shader.PropertyToID("_Color");
  private static readonly int Cut = Shader.PropertyToID("_Cutoff");
  private static readonly int Placing = Shader.PropertyToID("_MainTex_ST");
  private static readonly int Glow = Shader.PropertyToID("_EmissionColor");

  public SkinWay Way;
  public Color Body;
  public float DriftAcross;
  public float DriftDown;
  /// <summary>Takes its phase and glow from the crystal it sits on, so the drawings of one
  /// crystal agree.</summary>
  public bool Together;
  private Renderer _parent;
  private MaterialPropertyBlock _parentBlock;
  public float Most = 1f;
  public float Round = 13f;
  /// <summary>The glow of a drawing a light shows through.</summary>
  public Color Light;
  // Where in its cycle this one runs, so two drawings of one body do not move together.
  public float Swing;

  private Renderer _renderer;
  private MaterialPropertyBlock _block;
  private float _phase;
  private float _parentFull;
  private float _nextLook;
  private bool _far;
  private bool _held;
  private float _since;

  private void Start()
  {
    _renderer = GetComponent<Renderer>();
    _block = new MaterialPropertyBlock();
    // Night and paired drawings take their phase from the crystal they sit on.
    Object source = (Way == SkinWay.Night || Together) && transform.parent != null ? transform.parent.gameObject : this;
    _phase = Mathf.Abs(source.GetInstanceID() % 1000) * 0.37f;
  }

  private void Update()
  {
    if (_renderer == null) return;
    // The settings and the distance are looked at every half second.
    if (Time.time >= _nextLook)
    {
      _nextLook = Time.time + 0.5f;
      bool look = CoreSettings.Inside;
      if (_renderer.enabled != look) _renderer.enabled = look;
      bool far = CoreSettings.Far(transform.position);
      if (far != _far)
      {
        _far = far;
        _since = Time.time;
      }
      // A far drawing stands still where it was when it went far, and is written once each look
      // so its glow still follows the crystal's.
      _held = false;
    }
    if (!_renderer.enabled || (_far && _held)) return; // off, or far and already written this look
    _held = _far;
    float t = (_far ? _since : Time.time) + _phase;
    // Night drawings bob a little on top of their drift.
    float swing = Way == SkinWay.Night && transform.parent != null ? 0.025f * Mathf.Sin(t * 0.6f) : 0f;
    // A cutoff of -1 means there is no cutoff to write.
    float shine = 1f, cutoff = -1f;
    switch (Way)
    {
      case SkinWay.Creep:
        // Fills from a shallow point to the whole body over most of the round, then falls back.
        float t1 = t % Round / Round;
        // The drawing fills over 88% of the round and empties over the last 12%, which is 11.44 s
        // and 1.56 s of the default 13.
        float filled = t1 < 0.88f ? Mathf.Lerp(0.12f, 1f, t1 / 0.88f) : Mathf.Lerp(1f, 0.12f, (t1 - 0.88f) / 0.12f);
        cutoff = Mathf.Lerp(CutBare, CutFull, Mathf.InverseLerp(0.12f, 1f, filled));
        break;
      case SkinWay.Spread:
        // Opens, holds, closes, and rests.
        float w = t % Round / Round;
        // The drawing opens for 45% of the round, holds for 15%, closes over 30% and rests for
        // 10%.
        float stance = w < 0.45f ? w / 0.45f : w < 0.6f ? 1f : w < 0.9f ? 1f - (w - 0.6f) / 0.3f : 0f;
        cutoff = Mathf.Lerp(CutBare, CutSpread, Mathf.SmoothStep(0f, 1f, stance));
        break;
      case SkinWay.Shift:
        // Only moves.
        cutoff = 0.5f + 0.24f * Mathf.Sin(t * 0.5f + Swing);
        break;
      case SkinWay.Night:
        // Shows at the crystal's night, and not while far or held still.
        shine = _far || !CoreSettings.Movement || transform.parent == null ? 0f : CoreDayGlow.NightOf(transform.parent.gameObject);
        // Drawings with the same DriftAcross flicker in step. Shine keeps 35% to 100% of the night
        // factor.
        shine *= 0.35f + 0.65f * Mathf.SmoothStep(0f, 1f, Mathf.PerlinNoise(t * 0.55f, 40f + DriftAcross * 300f));
        break;
      case SkinWay.Gather:
        // The drawing is fully shown when the sine is at or above 0.75 and hidden at or below
        // -0.15.
        shine = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.15f, 0.75f, Mathf.Sin(t * 0.45f)));
        break;
    }
    Color colour = Body;
    // Body's own alpha is replaced.
    colour.a = Mathf.Clamp01(shine) * Most;
    _renderer.GetPropertyBlock(_block);
    _block.SetColor(Colour, colour);
    // Only written where the way sets a cutoff.
    if (cutoff >= 0f) _block.SetFloat(Cut, cutoff);
    if (Together && Light.maxColorComponent > 0f)
    {
      if (_parent == null && transform.parent != null)
      {
        _parent = transform.parent.GetComponent<Renderer>();
        // The bar's full glow is read straight off its material.
        if (_parent != null && _parent.sharedMaterial != null) _parentFull = _parent.sharedMaterial.GetColor(Glow).maxColorComponent;
      }
      if (_parent != null && _parentFull > 0f)
      {
        // Scaled with the bar's current glow, so both dim together.
        if (_parentBlock == null) _parentBlock = new MaterialPropertyBlock();
        _parent.GetPropertyBlock(_parentBlock);
        // The bar's current glow over its full glow tracks how far the bar is dimmed. A bar
        // written at 1.4 of a full 2.8 halves this drawing's Light too. Nothing is written until
        // the bar's block holds a glow.
        float parentGlow = _parentBlock.GetColor(Glow).maxColorComponent;
        if (parentGlow > 0f) _block.SetColor(Glow, Light * (parentGlow / _parentFull));
      }
    }
    _block.SetVector(Placing, new Vector4(1f, 1f, t * DriftAcross, t * DriftDown + swing));
    _renderer.SetPropertyBlock(_block);
  }
}
