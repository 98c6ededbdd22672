/*
 * Turns right-stick input, or mouse movement with the right button held, into a springy yaw and
 * pitch offset. Step advances the shared static spring once per frame, and Reset returns it to
 * rest.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrinex {
  // Yaw and pitch (never roll).
  public static class ReplayLook {
    public const float YawRange = 75f, PitchRange = 35f;
    static Vector2 offset, velocity;
    static float lastTime = -1f;

    public static Vector2 Offset => offset;
    public static Quaternion Rotation => Quaternion.Euler(-offset.y, offset.x, 0f);

    public static void Reset() { offset = velocity = Vector2.zero; lastTime = -1f; }

    // Settles in fixed 240 Hz steps on unscaled time, with the frame time capped, so the motion
    // doesn't depend on the refresh rate or on pauses.
    public static Quaternion Step() {
      float now = Time.unscaledTime;
      // The first call after Reset advances nothing. A gap over 0.05 s counts as 0.05 s, so at
      // most 12 substeps run.
      float dt = lastTime < 0f ? 0f : Mathf.Min(now - lastTime, 0.05f);
      lastTime = now;
      Vector2 input = Vector2.zero;
      Gamepad pad = Gamepad.current;
      if (pad != null) input = pad.rightStick.ReadValue();
      if (input.sqrMagnitude < 0.02f && Mouse.current != null && Mouse.current.rightButton.isPressed)
        input = Vector2.ClampMagnitude(Mouse.current.delta.ReadValue() * 0.02f, 1f);
      if (input.sqrMagnitude < 0.02f) input = Vector2.zero;
      Vector2 target = new Vector2(input.x * YawRange, input.y * PitchRange);
      // The spring has natural frequency 9 (81 = 9²), with damping ratio 0.9 while input is held
      // and a bouncier 0.55 once released. A full stick right aims for 75° of yaw.
      float tau = input == Vector2.zero ? 0.55f : 0.9f;
      float w = 2f * tau * 9f;
      for (float t = dt; t > 0f; t -= 1f / 240f) {
        float step = Mathf.Min(t, 1f / 240f);
        velocity += ((target - offset) * 81f - velocity * w) * step;
        offset += velocity * step;
      }
      // The spring is snapped to rest once the offset is under 0.02° and the speed is under
      // 0.1°/s.
      if (input == Vector2.zero && offset.sqrMagnitude < 0.0004f && velocity.sqrMagnitude < 0.01f)
        offset = velocity = Vector2.zero;
      return Rotation;
    }
  }
}
