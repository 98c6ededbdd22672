using UnityEngine;

namespace Torrinex
{
  /// <summary>The lamp isn't on a switch the way a bulb is. Its flame moves: two layers of Perlin noise with
  /// their own rates and seeds, so it never quite repeats itself and never jumps.</summary>
  public sealed class LanternFlicker : MonoBehaviour
  {
    public float rest;
    Light lamp;
    float seed;
    void Awake() { lamp = GetComponent<Light>(); seed = Random.value * 100f; }
    void Update()
    {
      if (lamp == null || !lamp.enabled) return;
      var t = Time.time;
      // The slow layer sets the drift and the fast layer, at 0.35 weight, adds jitter. Together f
      // stays roughly within ±0.68.
      var f = (Mathf.PerlinNoise(t * 1.7f, seed) - 0.5f)
            + (Mathf.PerlinNoise(t * 7f, seed + 3f) - 0.5f) * 0.35f;
      // Intensity stays near rest: f = 0.5 gives rest × 1.07.
      lamp.intensity = rest * (1f + f * 0.14f);
    }
  }
}
