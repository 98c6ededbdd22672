using UnityEngine;

namespace Torrinex
{
  /// <summary>Puts a little life into a shelf item: two sines at unrelated rates, a slight pitch, on top
  /// of its resting rotation.</summary>
  public sealed class Sway : MonoBehaviour
  {
    public float phase;
    /// <summary>Sway in the door's own plane (Z) rather than pitching it up and down, for the framed
    /// things on the wall.</summary>
    public bool inPlane;
    Quaternion rest;
    bool set;
    float kick, kickVelocity;

    /// <summary>Throw it a little off balance. A damped spring brings it back.</summary>
    public void Kick(float amount) { kickVelocity += amount * 70f; }

    void Update()
    {
      // Rest is captured on the first frame, so any rotation set before then counts as resting.
      if (!set) { rest = transform.localRotation; set = true; }
      // The kick is a damped spring of its own: Kick nudges this decaying offset onto the sway,
      // so it arrives and drains quickly instead of pulsing for the whole sway.
      if (kick != 0 || kickVelocity != 0)
      {
        // Capping the step at 0.05 s keeps the spring from overshooting wildly after a long frame.
        var k = Mathf.Min(Time.deltaTime, 0.05f);
        kickVelocity += (-kick * 30f - kickVelocity * 2.8f) * k;
        kick += kickVelocity * k;
        // Snapping to zero lets later frames skip the spring entirely.
        if (Mathf.Abs(kick) < 0.01f && Mathf.Abs(kickVelocity) < 0.05f) kick = kickVelocity = 0;
      }

      var t = Time.time * rate + phase;
      transform.localRotation = rest * (inPlane
        ? Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.73f + 1.1f) * degrees + kick)
        : Quaternion.Euler(Mathf.Sin(t) * degrees * 0.5f, 0f, Mathf.Sin(t * 0.73f + 1.1f) * degrees + kick));
    }

    public float degrees = 2.2f;
    public float rate = 0.9f;
  }
}
