using UnityEngine;

namespace Torrinex
{
    /// <summary>Procedural idle motion of an art-study piece about its rest pose, sampled by time.</summary>
    public sealed class ArtStudyMotion : MonoBehaviour
    {
        public enum Movement { Float, GentleSway, Orbit, Fish, Bubble, Duck, Sway }
        public Movement movement;
        public float phase;
        Vector3 restPosition, restScale;
        Quaternion restRotation;
        bool rested;

        void Rest()
        {
            if (rested) return;
            rested = true;
            restPosition = transform.localPosition;
            restRotation = transform.localRotation;
            restScale = transform.localScale;
        }

        private void Start() => Rest();

        private void Update() => Sample(Time.unscaledTime);

        /// <summary>Poses the piece for the given time.</summary>
        public void Sample(float time)
        {
            Rest();
            float t = time + phase;
            var position = restPosition;
            var rotation = restRotation;
            var scale = restScale;
            switch (movement)
            {
                case Movement.Float:
                    position += Vector3.up * (Mathf.Sin(t * 1.6f) * 0.02f);
                    break;
                case Movement.GentleSway:
                    rotation *= Quaternion.Euler(Mathf.Sin(t * 1.1f) * 3f, 0f, Mathf.Cos(t * 0.9f) * 2f);
                    break;
                case Movement.Orbit:
                    position = Quaternion.Euler(0f, t * 40f, 0f) * restPosition;
                    rotation = Quaternion.Euler(0f, t * 40f, 0f) * restRotation;
                    break;
                case Movement.Fish:
                    position += new Vector3(Mathf.Sin(t * 1.3f) * 0.015f, Mathf.Sin(t * 2.6f) * 0.006f, 0f);
                    rotation *= Quaternion.Euler(0f, Mathf.Sin(t * 5f) * 12f, 0f);
                    break;
                case Movement.Bubble:
                    position += Vector3.up * (Mathf.Repeat(t * 0.3f, 1f) * 0.04f);
                    scale = restScale * (1f + Mathf.Sin(t * 3f) * 0.04f);
                    break;
                case Movement.Duck:
                    position += Vector3.up * (Mathf.Sin(t * 2.2f) * 0.008f);
                    rotation *= Quaternion.Euler(Mathf.Sin(t * 2.2f + 1f) * 5f, 0f, Mathf.Sin(t * 1.1f) * 4f);
                    break;
                case Movement.Sway:
                    rotation *= Quaternion.Euler(Mathf.Sin(t * 1.8f) * 6f, 0f, Mathf.Cos(t * 1.4f) * 4f);
                    break;
            }
            transform.localPosition = position;
            transform.localRotation = rotation;
            transform.localScale = scale;
        }

        /// <summary>Returns the piece to its rest pose (for fitting).</summary>
        public void RestoreRestPose()
        {
            Rest();
            transform.SetLocalPositionAndRotation(restPosition, restRotation);
            transform.localScale = restScale;
        }
    }
}
