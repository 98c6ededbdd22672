/*
 * Plays short feedback on a wizard's pull and on a push of the ember. When a pull is pressed, a
 * sphere around the wizard flashes ice blue for an attempt or honey for a contact. Bursts and
 * ripples play through the court's flourishes. The ember's visual briefly swells. Start attaches
 * one hidden sphere per wizard and subscribes to the ember's pull and push events. The event
 * handlers set the flash and punch values, and LateUpdate decays them each frame into renderer
 * visibility, shader values and scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex {
// Pull and push feedback: a brief impulse sphere around the mage, ice
// for an attempt and honey for a contact, with bursts and ripples and a
// short punch of the ember's scale.
public sealed class ImpulseFlourish : MonoBehaviour
{
    public Courtyard world;

    Ember ember;
    CourtFlourishes effects;
    Material shimmer;
    MaterialPropertyBlock block;
    readonly Dictionary<WizardMotor, Sphere> spheres = new Dictionary<WizardMotor, Sphere>();
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int FlashId = Shader.PropertyToID("_");
    static readonly Color Attempt = new Color(0.45f, 0.85f, 1f, 1f);   // ice
    static readonly Color Engaged = new Color(1f, 0.78f, 0.35f, 1f);   // honey
    float punch;
    Vector3 emberScale;

    sealed class Sphere
    {
        public Transform root;
        public Renderer renderer;
        public float flash;
        public bool engaged;
    }

    void Start()
    {
        ember = world.Ember;
        effects = world.GetComponent<CourtFlourishes>();
        // Without this shader no spheres are attached, but bursts, ripples and the punch still
        // play.
        var shader = Resources.Load<Shader>("onboardingShimmerShader");
        if (shader != null) shimmer = new Material(shader);   // the ring and the spark still land
        block = new MaterialPropertyBlock();
        // If the ember has no visual now, emberScale stays zero and the punch is skipped later, so
        // the ember is never scaled to nothing.
        if (ember.visual != null) emberScale = ember.visual.localScale;
        foreach (var wizard in world.Wizards) Attach(wizard);
        ember.PullPressed += OnPull;
        ember.Pushed += OnPush;
    }

    void Attach(WizardMotor wizard)
    {
        if (shimmer == null || wizard == null) return;
        float radius = world.tuning.CatchRadius;
        // The sphere's diameter is twice the catch radius, centred at the force anchor height
        // above the wizard.
        var go = ShapeKit.Primitive("role-feedback-flourishes:mage-impulse-field", PrimitiveType.Sphere,
            wizard.transform, Vector3.up * world.tuning.forceAnchorHeight,
            Vector3.one * radius * 2f, shimmer, false);
        // Layer 2 is Unity's built-in Ignore Raycast layer, which keeps the sphere out of
        // raycasts.
        go.layer = 2;
        var renderer = go.GetComponent<Renderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        spheres[wizard] = new Sphere { root = go.transform, renderer = renderer };
    }

    void OnPull(WizardMotor who, bool engaged)
    {
        // A press only restarts the flash once the previous one has faded below half, so rapid
        // presses don't keep it pinned at full.
        if (spheres.TryGetValue(who, out var sphere) && sphere.flash < 0.5f)
        {
            sphere.flash = 1f;
            sphere.engaged = engaged;
        }
        if (effects == null) return;
        var origin = who.ForceAnchor;
        effects.Burst(origin, engaged ? CourtFlourishes.Honey : CourtFlourishes.Ice,
            engaged ? 16 : 10, 2.4f);
        effects.Ripple(origin, Vector3.up,
            engaged ? CourtFlourishes.Honey : CourtFlourishes.Ice,
            engaged ? 1.3f : 0.9f, 0.35f);
        if (engaged)
        {
            var away = origin - ember.Body.position;
            effects.Ripple(ember.Body.position,
                away.sqrMagnitude > 1e-3f ? away.normalized : Vector3.up,
                CourtFlourishes.Honey, 1.1f, 0.3f);
            punch = 1f;
        }
    }

    void OnPush(WizardMotor who, Vector3 change)
    {
        if (effects == null) return;
        effects.Burst(ember.Body.position, CourtFlourishes.Honey, 14, 3f);
        effects.Ripple(ember.Body.position,
            change.sqrMagnitude > 1e-3f ? change.normalized : Vector3.up,
            CourtFlourishes.Honey, 1.3f, 0.3f);
        // A push gives a smaller punch than a contact pull and no sphere flash.
        punch = 0.6f;
    }

    void LateUpdate()
    {
        foreach (var pair in spheres)
        {
            var sphere = pair.Value;
            // Skips spheres whose object has been destroyed along with its wizard.
            if (sphere.root == null) continue;
            // A full flash of 1 fades to 0 in 0.35 s.
            sphere.flash = Mathf.MoveTowards(sphere.flash, 0f, Time.deltaTime / 0.35f);
            sphere.renderer.enabled = sphere.flash > 0f;   // press only
            if (sphere.renderer.enabled)
            {
                block.SetColor(ColorId, sphere.engaged ? Engaged : Attempt);
                block.SetFloat(FlashId, sphere.flash);
                sphere.renderer.SetPropertyBlock(block);
            }
        }
        if (ember.visual != null && emberScale != Vector3.zero)
        {
            punch = Mathf.MoveTowards(punch, 0f, Time.deltaTime / 0.14f);
            // The punch decays over 0.14 s and is squared, so it eases off quickly. A punch of 1
            // scales the ember by 1.28, and 0.5 scales it by only 1.07.
            ember.visual.localScale = emberScale * (1f + 0.28f * punch * punch);
        }
    }

    void OnDestroy()
    {
        // Unsubscribes so the ember does not keep calling into a destroyed component.
        if (ember != null)
        {
            ember.PullPressed -= OnPull;
            ember.Pushed -= OnPush;
        }
        if (shimmer != null) Destroy(shimmer);
    }
}
}
