using UnityEngine;

namespace Lanvirio.Cores;

/// <summary>
/// The particles a core gives off - emitted only up close.
/// </summary>
internal class CoreFx : MonoBehaviour
{
  private ParticleSystem[] _systems;
  private float _nextLook;

  private void Start()
  {
    _systems = GetComponentsInChildren<ParticleSystem>(true);
  }

  private void Update()
  {
    // The distance is looked at every half second.
    if (Time.time < _nextLook) return;
    _nextLook = Time.time + 0.5f;
    bool emit = !CoreSettings.Far(transform.position);
    foreach (ParticleSystem system in _systems)
    {
      ParticleSystem.EmissionModule emission = system.emission;
      if (emission.enabled != emit) emission.enabled = emit;
    }
  }
}
