/*
 * Draws a tackle aim indicator for a WizardMotor as two child LineRenderers, a five-point arrow
 * and a 25-point arc, which Start creates hidden with one shared material. Each LateUpdate shows
 * or hides them from the motor's freestyle, suppression, downed and tackle states, then places
 * them from the tackle direction and charge. A new TackleEvent with Lunge or Hit feedback starts a
 * 0.16-second flash that lengthens, widens and recolors both.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex
{
    [DefaultExecutionOrder(50)]
    public sealed class TacklePresentation : MonoBehaviour
    {
        public WizardMotor motor;
        private LineRenderer arrow;
        private LineRenderer ring;
        private Material material;
        /// <summary>
        /// Last TackleEvent value handled, so each new event is checked for a flash once.
        /// </summary>
        private uint seen;
        private float flashUntil;

        private void Start()
        {
            material = new Material(Shader.Find("Sprites/Default"));
            material.SetColor("_Color", new Color(.52f, 1, .84f));
            arrow = Line("ProjectedTackleVector", 5);
            ring = Line("ProjectedTackleCharge", 25);
            LineRenderer Line(string name, int count)
            {
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                var g = new GameObject(name) { layer = 2 };
                g.transform.SetParent(transform, false);
                var r = g.AddComponent<LineRenderer>();
                r.sharedMaterial = material;
                r.useWorldSpace = true;
                r.positionCount = count;
                r.numCapVertices = r.numCornerVertices = 3;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.enabled = false;
                return r;
            }
        }

        private void LateUpdate()
        {
            // A null arrow means Start has not run yet.
            if (motor == null || arrow == null) return;
            if (seen != motor.TackleEvent)
            {
                seen = motor.TackleEvent;
                if (motor.TackleFeedback == PushFeedbackKind.Lunge ||
                    motor.TackleFeedback == PushFeedbackKind.Hit)
                    flashUntil = Time.time + .16f;
            }
            bool show = motor.tuning.freestyle && !motor.input.TackleSuppressed && !motor.Downed &&
                        (motor.TackleCharging || motor.TackleLunging || Time.time < flashUntil);
            arrow.enabled = ring.enabled = show;
            if (!show) return;
            Vector3 dir = motor.TackleDirection.normalized;
            // Normalizing a zero direction yields zero, so the object's forward is used instead.
            if (dir.sqrMagnitude < .5f) dir = transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 pivot = NetworkSimulation.RenderPosition(transform) + Vector3.up * .95f;
            float t = motor.TackleCharge;
            float flash = Time.time < flashUntil ? 1 : 0;
            // With charge 0.5 and no flash, length is 0.65 + 0.325 = 0.975; with full charge and a
            // flash it is 1.6.
            float len = .65f + .65f * t + flash * .30f;
            Vector3 tip = pivot + dir * len;
            arrow.widthMultiplier = .055f + .045f * t + flash * .045f;
            // Traces one barb base, the tip, the other barb base, the tip again, then a shaft
            // point near the pivot.
            arrow.SetPosition(0, pivot + side * .35f + dir * .20f);
            arrow.SetPosition(1, tip);
            arrow.SetPosition(2, pivot - side * .35f + dir * .20f);
            arrow.SetPosition(3, tip);
            arrow.SetPosition(4, pivot + dir * .28f);
            ring.widthMultiplier = .04f + .04f * t;
            const int steps = 24;
            for (int i = 0; i <= steps; i++)
            {
                // The arc sweeps a fraction of a full turn equal to the charge, floored at 8%, so
                // a charge of 0.5 draws a half circle.
                float angle = i / (float)steps * 6.2831853f * Mathf.Max(.08f, t);
                Vector3 offset = (side * Mathf.Cos(angle) + dir * Mathf.Sin(angle)) * (.55f + flash * .18f);
                ring.SetPosition(i, pivot + offset);
            }
            material.SetColor("_Color", flash > 0 ? new Color(1, .91f, .62f) : new Color(.52f, 1, .84f));
        }

        private void OnDestroy()
        {
            if (material != null) Destroy(material);
        }
    }
}
