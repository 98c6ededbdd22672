using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Torrinex {
  /// <summary>
  /// The courtyard's optional secrets. Hedge birds (<see cref="CourtLife"/>) can be struck by the
  /// ember, ride on a wizard's hat or hop over to visit him; the hub's lanterns light up and swing
  /// when the ember passes them; a pennant the wizard runs through hangs on his back as a cape for
  /// a while; and the forest ivy whips when he flies fast past it.
  /// </summary>
  public sealed class CourtSecrets : MonoBehaviour {
    public static readonly Color Leaf = new Color(0.47f, 0.6f, 0.31f, 1f);

    Courtyard world;
    CourtLife life;
    CourtFlourishes effects;
    ArenaField field;
    Light[] lamps;
    LanternFlicker[] flickers;
    Transform[] lanternSockets;
    bool[] rung;
    LanternSwing[] swings;
    PennantSway[] pennants;
    float[] pennantCooldown;
    ForestIvy[] ivy;
    Vector3[] ivyTop;
    float[] ivyLength;
    float[] ivyCooldown;
    Vector3 previousEmber;
    bool previousEmberLive;
    float[] startledAt;
    // Only one bird rides at a time.
    int riding = -1;
    int ridingJumps;
    int visiting = -1;
    float visit;
    float rideCooldown;
    // The height of the birds' perch.
    float rimLine;
    // The lowest lantern.
    float lanternLine;
    readonly Transform[] capes = new Transform[2];
    readonly float[] capeUntil = new float[2];
    // The lowest point a pennant hangs down to.
    float pennantLine;

    /// <summary>Raised whenever a secret is found.</summary>
    public event Action<CourtSecret> Fired;
    public int FiredCount { get; private set; }
    public bool Riding => riding >= 0;

    // ---- Cost of the checks themselves, counted only on frames where nothing fired.
    /// <summary>Bytes allocated across all frames on which nothing fired.</summary>
    public long AllocatedBytes { get; private set; }
    public long FiringAllocatedBytes { get; private set; }
    public int Frames { get; private set; }
    public double MaxMicroseconds { get; private set; }
    public double TotalMicroseconds { get; private set; }
    public int DistanceTests { get; private set; }

    public void Attach(Courtyard world, CourtLife life, ArenaField field) {
      this.world = world;
      this.life = life;
      this.field = field;
    }

    void Start() {
      effects = world.GetComponent<CourtFlourishes>();
      var found = new List<Light>();
      foreach (Light light in GetComponentsInChildren<Light>(true)) {
        if (light.name == CourtCraft.LampName) found.Add(light);
      }
      lamps = found.ToArray();
      rung = new bool[lamps.Length];
      flickers = new LanternFlicker[lamps.Length];
      lanternSockets = new Transform[lamps.Length];
      swings = new LanternSwing[lamps.Length];
      // With no lamps this stays at float.MaxValue, so the lantern height check never passes. The
      // same holds for pennantLine and for rimLine with no birds.
      lanternLine = float.MaxValue;
      for (int i = 0; i < lamps.Length; i++) {
        flickers[i] = lamps[i].GetComponent<LanternFlicker>();
        lanternSockets[i] = lamps[i].transform.parent;
        lanternLine = Mathf.Min(lanternLine, lamps[i].transform.position.y);
      }
      pennants = GetComponentsInChildren<PennantSway>(true);
      pennantCooldown = new float[pennants.Length];
      pennantLine = float.MaxValue;
      foreach (PennantSway pennant in pennants) pennantLine = Mathf.Min(pennantLine,
        pennant.transform.position.y - Mathf.Max(0.5f, pennant.length));
      ivy = GetComponentsInChildren<ForestIvy>(true);
      ivyTop = new Vector3[ivy.Length];
      ivyLength = new float[ivy.Length];
      ivyCooldown = new float[ivy.Length];
      for (int i = 0; i < ivy.Length; i++) {
        ivyTop[i] = ivy[i].transform.position;
        ivyLength[i] = ivy[i].Length;
      }
      startledAt = new float[life.Birds];
      // The rim height is taken from bird 0's perch alone.
      rimLine = life.Birds > 0 ? life.BirdPerch(0).y : float.MaxValue;
    }

    /// <summary>
    /// Capes hang under the wizard's body, not under this object, so they are destroyed here
    /// explicitly.
    /// </summary>
    void OnDestroy() { for (int i = 0; i < capes.Length; i++) if (capes[i] != null) Destroy(capes[i].gameObject); }

    void LateUpdate() {
      if (world == null || life == null || lamps == null) return;
      WizardMotor me = world.LocalWizard;
      if (me == null) return;

      // Time and allocation are counted as the room's resting cost only on frames where nothing
      // fired; allocation while firing is counted separately.
      int firedBefore = FiredCount;
      long bytesBefore = GC.GetAllocatedBytesForCurrentThread();
      long startTicks = Stopwatch.GetTimestamp();
      Tick(me, Time.time, Time.deltaTime);
      long endTicks = Stopwatch.GetTimestamp();
      long bytesAfter = GC.GetAllocatedBytesForCurrentThread();
      // Ticks are converted to microseconds. For example, 5000 ticks at a Frequency of 10,000,000
      // is 500 µs.
      double elapsed = (endTicks - startTicks) * 1e6 / Stopwatch.Frequency;
      if (FiredCount == firedBefore) {
        Frames++;
        TotalMicroseconds += elapsed;
        if (elapsed > MaxMicroseconds) MaxMicroseconds = elapsed;
        AllocatedBytes += bytesAfter - bytesBefore;
      } else FiringAllocatedBytes += bytesAfter - bytesBefore;
    }

    /// <summary>One frame's checks, with the time passed in rather than read from the clock.</summary>
    void Tick(WizardMotor me, float t, float dt) {
      // Reset every tick, so this reports the last frame's count only.
      DistanceTests = 0;
      Vector3 body = me.transform.position + Vector3.up * 1.6f;
      float speed = me.Velocity.magnitude;

      Ember ember = world.Ember;
      bool emberLive = ember != null && !ember.Held && ember.Speed >= 4f;
      // When the ember is not live, zero is stored as its position. emberMoving also requires
      // previousEmberLive, so that zero is never used as a path start.
      Vector3 emberAt = emberLive ? ember.transform.position : Vector3.zero;

      // ---- A rider who has jumped again, or whose bird is no longer riding, is let go.
      if (riding >= 0 && (me.Jumps != ridingJumps || life.BirdState(riding) != CourtLife.BirdMode.Riding)) {
        life.Dismount(riding);
        riding = -1;
        // ...and no bird mounts again for a while.
        rideCooldown = t + 8f;
      }

      // ---- Hedge birds: only checked while birds fly, or the wizard or the ember is near the rim.
      bool near = body.y > rimLine - 8f;
      if (life.BirdsFlying || near || (emberLive && emberAt.y > rimLine - 8f)) {
        int closest = -1;
        float closestReach = float.MaxValue;
        for (int i = 0, count = life.Birds; i < count; i++) {
          // Birds that are riding, tumbling or dizzy take no part in strikes, mounting or visits.
          if (life.BirdState(i) is CourtLife.BirdMode.Riding or CourtLife.BirdMode.Tumbling or CourtLife.BirdMode.Dizzy) continue;
          Vector3 at = life.BirdPosition(i);
          if (emberLive) {
            DistanceTests++;
            // A struck bird is skipped for the rest of this frame, so it cannot also be mounted.
            if (CourtSecretRules.Within(emberAt, at, 1f)) { Struck(i, at, ember.Velocity); continue; }
          }
          if (life.BirdInFlight(i)) {
            // A flying bird close to the wizard lands on his hat.
            if (riding < 0 && t >= rideCooldown) {
              DistanceTests++;
              if (CourtSecretRules.Within(body, at, 1.15f)) Mount(me, i);
            }
          } else if (near) {
            DistanceTests++;
            Vector3 away = body - at;
            // The real distance is needed here, both for Approach and for picking the closest
            // bird.
            float gap = Mathf.Sqrt(away.x * away.x + away.y * away.y + away.z * away.z);
            // Each bird is startled at most once every 6 seconds.
            if (CourtSecretRules.Approach(gap, speed) == 2 && t - startledAt[i] > 6f) {
              startledAt[i] = t; life.Startle(i);
            }
            if (gap < closestReach) {
              closestReach = gap;
              closest = i;
            }
          }
        }
        if (closest >= 0 && CourtSecretRules.Approach(closestReach, speed) == 1) {
          if (visiting != closest) { visiting = closest; visit = 0f; }
          visit += dt;
          if (visit >= 2f) {
            // After a hop the timer is set to -30, so the same bird needs 32 seconds of approach
            // before it hops again. It is reset only when a different bird becomes closest or the
            // wizard moves away.
            visit = -30f;
            life.Hop(closest, body);
            Fire(CourtSecret.BirdsVisited);
          }
        } else if (closest < 0 || closestReach > 3.6f) {
          visiting = -1;
          visit = 0f;
        }
      }

      // ---- Lanterns: the ember moves fast, so test the path from where it was last frame.
      bool emberMoving = emberLive && previousEmberLive && (emberAt - previousEmber).sqrMagnitude
        <= Mathf.Pow(ember.Speed * Mathf.Max(0f, dt) * 2f + 0.5f, 2f);
      if (emberLive) {
        if (Mathf.Max(emberAt.y, emberMoving ? previousEmber.y : emberAt.y) > lanternLine - 3f) {
          for (int i = 0; i < lamps.Length; i++) {
            // A lantern rings only once for the life of this component, because rung is never
            // cleared.
            if (rung[i]) continue;
            DistanceTests++;
            if (CourtSecretRules.SweptTouch(emberMoving ? previousEmber : emberAt, emberAt,
                lamps[i].transform.position, 0.72f)) Ring(i, emberAt);
          }
        }
      }
      previousEmber = emberAt;
      previousEmberLive = emberLive;

      // ---- Pennants: the wizard's body is tested in the flag's own frame.
      if (body.y > pennantLine - 3f) for (int i = 0; i < pennants.Length; i++) {
        if (t < pennantCooldown[i]) continue;
        DistanceTests++;
        PennantSway p = pennants[i];
        // Inactive pennants are still counted in DistanceTests.
        if (!p.isActiveAndEnabled) continue;
        Vector3 local = p.transform.InverseTransformPoint(body);
        if (CourtSecretRules.ThroughPennant(local, p.length)) {
          pennantCooldown[i] = t + 8f; Cape(me, p, t); continue;
        }
      }

      // ---- Ivy: a wizard flying fast at it, tested against the closest point on the cascade.
      if (body.y > 3f && speed >= 9f) {
        for (int i = 0; i < ivy.Length; i++) {
          if (t < ivyCooldown[i]) continue;
          DistanceTests++;
          Vector3 at = CourtSecretRules.ClosestOnCascade(ivyTop[i], ivyLength[i], body);
          if (CourtSecretRules.Within(body, at, 1.5f)) {
            ivyCooldown[i] = t + 3f;
            Whip(i, at, me.Velocity);
          }
        }
      }

      // ---- Capes whose time is up are removed.
      for (int i = 0; i < capes.Length; i++)
        if (capes[i] != null && t > capeUntil[i]) { Destroy(capes[i].gameObject); capes[i] = null; }
    }

    void Mount(WizardMotor me, int bird) {
      Transform hat = null;
      ReferenceWardrobe robes = me.appearance != null ? me.appearance.Wardrobe : null;
      if (robes != null) hat = robes.HeadMount();
      if (hat == null && me.appearance != null) hat = me.appearance.VisualBody;
      if (hat == null) return;
      // Sit on whatever is highest among the hat's renderers.
      float top = float.MinValue;
      Vector3 center = hat.position;
      bool found = false;
      foreach (Renderer r in hat.GetComponentsInChildren<Renderer>()) {
        if (r.bounds.max.y > top) { top = r.bounds.max.y; center = r.bounds.center; found = true; }
      }
      // Without renderers, the bird sits 2 above the hat's origin. Otherwise it sits 0.02 above
      // the highest bound.
      Vector3 on = found ? new Vector3(center.x, top + 0.02f, center.z)
          : hat.position + Vector3.up * 2f;
      // The seat is passed in the hat's local space.
      life.Ride(bird, hat, hat.InverseTransformPoint(on));
      riding = bird;
      ridingJumps = me.Jumps;
      if (effects != null) effects.Burst(on, CourtLife.Feather, 6, 1f);
      Fire(CourtSecret.BirdOnHat);
    }

    void Struck(int bird, Vector3 at, Vector3 emberVelocity) {
      if (riding == bird) riding = -1;
      // Example: an ember moving at (10,0,0) throws the bird at (4.5,2.5,0).
      life.Strike(bird, emberVelocity * 0.45f + Vector3.up * 2.5f);
      if (effects != null) {
        effects.BurstCone(at, emberVelocity, CourtLife.Feather, 14, 2.6f, 1f, 1.6f);
        effects.Flash(at, Color.white, 0.5f);
      }
      Fire(CourtSecret.BirdStruck);
    }

    void Ring(int i, Vector3 emberAt) {
      rung[i] = true;
      Light lamp = lamps[i];
      LanternFlicker flick = flickers[i];
      // A disabled or nearly dark lamp is lit at 6. A lit one is brightened 1.8 times, through its
      // flicker's rest value when it has one.
      if (!lamp.enabled || lamp.intensity < 0.05f) {
        lamp.enabled = true; lamp.intensity = 6f;
        if (flick != null) { flick.rest = 6f; flick.enabled = true; }
      } else if (flick != null) flick.rest *= 1.8f;
      else lamp.intensity *= 1.8f;
      // The swing is added lazily, and to the lamp's parent socket rather than to the light.
      if (swings[i] == null && lanternSockets[i] != null)
        swings[i] = lanternSockets[i].GetComponent<LanternSwing>()
          ?? lanternSockets[i].gameObject.AddComponent<LanternSwing>();
      if (swings[i] != null) swings[i].Kick(world.Ember != null ? world.Ember.Velocity : Vector3.right);
      if (effects != null) {
        effects.Ripple(lamps[i].transform.position, Vector3.down, CourtFlourishes.Honey, 2.6f, 0.7f);
        effects.Burst(lamps[i].transform.position, CourtFlourishes.Honey, 10, 1.4f);
      }
      Fire(CourtSecret.LanternRung);
    }

    void Cape(WizardMotor me, PennantSway pennant, float t) {
      pennant.Kick(5f);
      Transform body = me.appearance != null ? me.appearance.VisualBody : null;
      if (body != null) {
        // The first free slot is used. When both are taken, slot 0 is replaced.
        int slot = capes[0] == null ? 0 : capes[1] == null ? 1 : 0;
        if (capes[slot] != null) Destroy(capes[slot].gameObject);
        Transform socket = ShapeKit.Socket("CourtCape", body, new Vector3(0f, 1.3f, -0.2f));
        socket.localRotation = Quaternion.Euler(0f, 180f, 0f);   // hanging down his back
        socket.localScale = Vector3.one * 0.5f;
        GameObject clone = ShapeKit.CloneGeneratedVisual(pennant.gameObject, socket);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        PennantSway shown = clone.GetComponent<PennantSway>();
        if (shown != null) {
          shown.lean = 12f;
          shown.Kick(4f);
        }
        foreach (ArenaDressing drive in clone.GetComponentsInChildren<ArenaDressing>(true)) Destroy(drive);
        capes[slot] = socket;
        capeUntil[slot] = t + 6f;
      }
      Fire(CourtSecret.PennantCape);
    }

    void Whip(int i, Vector3 at, Vector3 velocity) { ivy[i].Brush(at, velocity); Fire(CourtSecret.VineSwing); }

    void Fire(CourtSecret secret) {
      FiredCount++;
      CourtSecretsRecord.Shared.Mark(field, secret);
      Fired?.Invoke(secret);
    }
  }

  /// <summary>
  /// A hanging lantern that swings when kicked and springs back to its rest pose. The rest pose is
  /// captured on its first update. Without weather it disables itself once it has settled; with
  /// weather (<see cref="ForestWeather"/>) the wind keeps driving it.
  /// </summary>
  public sealed class LanternSwing : MonoBehaviour {
    public ForestWeather weather;
    Vector2 kick;                 // tilt about the two horizontal axes, degrees
    Vector2 velocity;
    Quaternion rest;
    bool set;

    /// <summary>Takes the rest pose of another swing and puts this one at rest in it.</summary>
    public void ResetReplayPose(LanternSwing source) {
      // If the source has not captured its rest pose yet, its current rotation is used instead.
      rest = source.set ? source.rest : source.transform.localRotation;
      transform.localRotation = rest;
      set = true;
      kick = velocity = Vector2.zero;
    }

    public float stiffness = 28f;
    public float damping = 1.6f;

    public void Kick(Vector3 push) {
      Vector3 flat = new Vector3(push.x, 0f, push.z);
      flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.right;
      // The horizontal push becomes a tilt rate about the perpendicular horizontal axis, at 55
      // degrees per second. A push along +z tilts about x, and a push along +x tilts negatively
      // about z.
      velocity += new Vector2(flat.z, -flat.x) * 55f;
      enabled = true;
    }

    void Update() {
      if (!set) { rest = transform.localRotation; set = true; }
      float dt = Mathf.Min(Time.deltaTime, 0.05f);
      // The wind is converted into the lantern's own frame.
      Vector3 wind = weather != null
        ? transform.InverseTransformDirection(weather.Direction) * weather.At(transform.position, 0.6f) : Vector3.zero;
      // Wind drives the tilt with the same axis mapping as Kick.
      Vector2 drive = new Vector2(wind.z, -wind.x) * 9f;
      // Two half-steps per frame, each updating velocity before tilt. With dt capped at 0.05, each
      // step is at most 0.025 s against a stiffness of 28.
      for (int step = 0; step < 2; step++) {
        velocity += (drive - kick * stiffness - velocity * damping) * (dt * 0.5f);
        kick += velocity * (dt * 0.5f);
      }
      transform.localRotation = rest * Quaternion.Euler(kick.x, 0f, kick.y);
      // It settles once the tilt is under 0.01 degrees and the rate under about 0.03 degrees per
      // second. With weather it never disables.
      if (weather == null && kick.sqrMagnitude < 0.0001f
          && velocity.sqrMagnitude < 0.001f) {
        kick = velocity = Vector2.zero;
        transform.localRotation = rest;
        enabled = false;
      }
    }
  }
}
