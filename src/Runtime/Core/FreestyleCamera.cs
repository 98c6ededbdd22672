using System;
using UnityEngine;

namespace Torrinex
{
    [Serializable]
    public sealed class FreestyleChasePreferences
    {
        public static readonly string[] Labels = { "Distance", "Height", "Tilt", "Shoulder", "Field of view", "Response", "Rotation speed", "Mode change speed", "Boost delay", "Minimum speed", "Minimum air time" };
        public static readonly string[] Units = { " m", " m", "°", " m", "°", "", "", "", " s", " m/s", " s" };
        public static readonly string[] Hints =
        {
            "How far the camera stays from your wizard.", "How high above your wizard the camera sits.", "How much the camera leans forward or back.", "Sideways offset; 0 keeps your wizard centred.", "How wide the freestyle camera sees.", "How closely the camera follows your motion.", "How quickly your view turns around your wizard.", "How quickly the camera switches between presets.", "How long ordinary flight keeps the normal camera.", "How fast your wizard must fly before the camera changes.", "How long freestyle flight must hold before its camera takes over."
        };
        public static readonly float[] Minimum = { 3, .5f, 0, -2f, 40, 0, 1, .1f, 0, 0, 0 };
        public static readonly float[] Maximum = { 14, 4, 50, 2, 110, 1, 10, 10, 2, 20, 3 };
        public static readonly float[] Step = { .25f, .1f, 1, .1f, 2, .05f, .1f, .1f, .05f, .5f, .05f };

        public float distance = 6f, height = 1.8f, angle = 3f, fieldOfView = 77.55214f, stiffness = .35f, swivelSpeed = 4f, transitionSpeed = 1f;
        public float shoulder;
        public float flightBoostDelay = .35f;
        public float flightMinimumSpeed = 4f;
        public float flightMinimumAirTime = .4f;

        public float Get(int i) => i switch
        {
            0 => distance,
            1 => height,
            2 => angle,
            3 => shoulder,
            4 => fieldOfView,
            5 => stiffness,
            6 => swivelSpeed,
            7 => transitionSpeed,
            8 => flightBoostDelay,
            9 => flightMinimumSpeed,
            _ => flightMinimumAirTime
        };

        public void Set(int i, float value)
        {
            value = Mathf.Clamp(float.IsFinite(value) ? value : new FreestyleChasePreferences().Get(i), Minimum[i], Maximum[i]);
            switch (i)
            {
                case 0: distance = value; break;
                case 1: height = value; break;
                case 2: angle = value; break;
                case 3: shoulder = value; break;
                case 4: fieldOfView = value; break;
                case 5: stiffness = value; break;
                case 6: swivelSpeed = value; break;
                case 7: transitionSpeed = value; break;
                case 8: flightBoostDelay = value; break;
                case 9: flightMinimumSpeed = value; break;
                case 10: flightMinimumAirTime = value; break;
            }
        }

        public void Validate()
        {
            // Rotation stored speed now means multiplier. Migrate original degrees-per-second values.
            if (swivelSpeed > 10f || transitionSpeed > 10f)
            {
                if (Mathf.Approximately(angle, 17f)) angle = 3f;
                if (Mathf.Approximately(shoulder, .65f)) shoulder = 0f;
                if (Mathf.Approximately(fieldOfView, 70f)) fieldOfView = new FreestyleChasePreferences().fieldOfView;
                if (Mathf.Approximately(stiffness, .45f)) stiffness = .35f;
                if (swivelSpeed > 10f) swivelSpeed /= 45f;
                if (transitionSpeed > 10f) transitionSpeed /= 180f;
            }
            for (int i = 0; i < Labels.Length; ++i) Set(i, Get(i));
        }
    }

    internal sealed class FlightCameraCommitment
    {
        private float airborne, boosted;
        public bool Committed { get; private set; }
        public void Reset() { airborne = boosted = 0; Committed = false; }
        public bool Step(bool grounded, bool flight, bool powered, float speed, float dt, FreestyleChasePreferences settings)
        {
            if (grounded) { Reset(); return false; }
            dt = float.IsFinite(dt) ? Mathf.Clamp(dt, 0, .05f) : 0;
            airborne += dt;
            if (!flight) { boosted = 0; Committed = false; return false; }
            if (Committed) return true;
            bool eligible = powered && float.IsFinite(speed) && speed >= settings.flightMinimumSpeed;
            boosted = eligible ? boosted + dt : 0;
            Committed = eligible && boosted + .00001f >= settings.flightBoostDelay && airborne + .00001f >= settings.flightMinimumAirTime;
            return Committed;
        }
    }
}
