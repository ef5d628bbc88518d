/*
 * Sweeps an occasional bright seam across a crystal by moving its texture offset. After a random
 * wait it picks a start along Length, a direction, a span, a speed and a brightness, then advances
 * until the span is covered and goes back to waiting. Every half second it checks the Veins
 * setting and the distance. While hidden, both the wait and any running sweep pause, and the
 * renderer is on only while a sweep runs and is shown.
 */
using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// A bright seam running through the crystal now and then - one sweep at a time, shown only up close.
/// </summary>
internal class CoreVeins : MonoBehaviour
{
  private const float WaitLeast = 3f;
  private const float WaitMost = 14f;
  private const float Speed = 1.1f;
  private const float Window = 0.8f;

  public float Length;

  private static readonly int Placing = Shader.PropertyToID("_MainTex_ST");
  private Renderer _renderer;
  private MaterialPropertyBlock _block;
  private float _wait;
  private bool _running;
  private bool _show;
  private float _from;
  private float _way;
  private float _span;
  private float _gone;
  private float _speed;
  private float _bright;
  private float _nextLook;

  private void Start()
  {
    _renderer = GetComponent<Renderer>();
    _block = new MaterialPropertyBlock();
    _wait = Random.Range(0.3f, WaitMost);
    Place(0f, CoreShape.VeinIdle);
  }

  private void Update()
  {
    if (_renderer == null) return;
    if (Time.time >= _nextLook)
    {
      _nextLook = Time.time + 0.5f;
      _show = CoreSettings.Veins && !CoreSettings.Far(transform.position);
    }
    if (_show) Run();
    bool show = _show && _running;
    if (_renderer.enabled != show) _renderer.enabled = show;
  }

  private void Run()
  {
    if (!_running)
    {
      _wait -= Time.deltaTime;
      if (_wait > 0f) return;
      _running = true;
      _from = Random.Range(0f, Length);
      _way = Random.value < 0.5f ? -1f : 1f;
      _span = Random.Range(0.3f, Mathf.Max(0.4f, Length));
      _speed = Speed * Random.Range(0.5f, 1.7f);
      _bright = Random.Range(0.45f, 1f);
      _gone = 0f;
    }
    _gone += _speed * Time.deltaTime;
    if (_gone >= _span)
    {
      _running = false;
      _wait = Random.Range(WaitLeast, WaitMost);
      Place(0f, CoreShape.VeinIdle);
      return;
    }
    float k = _gone / _span;
    // Fades in over the first 15% of the span and out over the last 30%. For example, k = 0.1
    // gives 0.67 and k = 0.85 gives 0.5.
    float fade = Mathf.Min(Mathf.InverseLerp(0f, 0.15f, k), Mathf.InverseLerp(1f, 0.7f, k));
    Place(_from + _way * _gone, _bright * fade);
  }

  private void Place(float at, float bright)
  {
    float width = 1.25f;
    _renderer.GetPropertyBlock(_block);
    // The X offset slides the seam by at times the 1.25 tiling. The Y offset maps a brightness of
    // 0 to 1 onto the range 0.25 to 0.75.
    _block.SetVector(Placing, new Vector4(width, 0f, 0.5f - at * width,
      Mathf.Lerp(0.25f, 0.75f, Mathf.Clamp01(bright))));
    _renderer.SetPropertyBlock(_block);
  }
}
