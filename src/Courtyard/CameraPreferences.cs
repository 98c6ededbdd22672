using System;
using UnityEngine;

namespace Torrinex
{
    /// The player's camera and feel settings, saved as JSON in the player prefs. Rows 0-5 and
    /// 8-11 are the numbers the settings page edits (6 and 7 are the chase camera's, kept in `chase`).
    [Serializable]
    public sealed class CameraPreferences
    {
        const string Key = "Torrinex.CameraPreferences.v1";
        public static readonly string[] Labels =
        {
            "Distance", "Height", "Stick sensitivity", "Vertical stick sensitivity", "Ember height stick sensitivity", "Strike vector scale",
            "", "", "Shake", "Field of view", "Follow response", "Recenter delay"
        };
        public static readonly float[] Minimum = { 3f, 0.5f, 0.2f, 0.2f, 0.2f, 0.5f, 0f, 0f, 0f, 50f, 0.05f, 0f };
        public static readonly float[] Maximum = { 14f, 5f, 5f, 5f, 5f, 2f, 0f, 0f, 2f, 110f, 1f, 5f };
        public static readonly float[] Step = { 0.25f, 0.1f, 0.1f, 0.1f, 0.1f, 0.05f, 0f, 0f, 0.1f, 1f, 0.05f, 0.25f };
        // The defaults new players start from (an admin can adjust them for this session).
        public static readonly float[] Values = { 6.5f, 2f, 1f, 1f, 1f, 1f, 0f, 0f, 1f, 70f, 0.35f, 1.5f };

        public PersonalControls controls = new PersonalControls();
        public FreestyleChasePreferences chase = new FreestyleChasePreferences();
        public CameraFollowPreferences follow = new CameraFollowPreferences();
        public float distance = Values[0], height = Values[1], angle = 12f;
        public float stickSensitivity = Values[2], stickVerticalSensitivity = Values[3], emberHeightStickSensitivity = Values[4];
        public float strikeVectorScale = Values[5];
        public float shake = Values[8], fieldOfView = Values[9], response = Values[10], recenterDelay = Values[11];
        public bool tree = true, reducedMotion, freePlayGoals = true, goalSpeedMph, rumble = true, invertY;

        public float Get(int i) => i switch
        {
            0 => distance, 1 => height, 2 => stickSensitivity, 3 => stickVerticalSensitivity,
            4 => emberHeightStickSensitivity, 5 => strikeVectorScale, 8 => shake, 9 => fieldOfView,
            10 => response, 11 => recenterDelay, _ => 0f,
        };

        public void Set(int i, float value)
        {
            if (Maximum[i] <= Minimum[i]) return;
            value = Round(i, Mathf.Clamp(float.IsFinite(value) ? value : Values[i], Minimum[i], Maximum[i]));
            switch (i)
            {
                case 0: distance = value; break;
                case 1: height = value; break;
                case 2: stickSensitivity = value; break;
                case 3: stickVerticalSensitivity = value; break;
                case 4: emberHeightStickSensitivity = value; break;
                case 5: strikeVectorScale = value; break;
                case 8: shake = value; break;
                case 9: fieldOfView = value; break;
                case 10: response = value; break;
                case 11: recenterDelay = value; break;
            }
        }

        public static float Round(int i, float value) => Step[i] > 0f ? Mathf.Round(value / Step[i]) * Step[i] : value;
        public static float ClampStrikeVectorScale(float value) => Mathf.Clamp(Round(5, value), Minimum[5], Maximum[5]);

        public void Validate()
        {
            for (int i = 0; i < Labels.Length; i++) Set(i, Get(i));
            controls ??= new PersonalControls(); controls.Validate();
            chase ??= new FreestyleChasePreferences(); chase.Validate();
            follow ??= new CameraFollowPreferences(); follow.Validate();
        }

        public void Reset()
        {
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(new CameraPreferences()), this);
        }

        public void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }

        public static CameraPreferences Load()
        {
            var preferences = new CameraPreferences();
            string json = PlayerPrefs.GetString(Key, "");
            if (!string.IsNullOrEmpty(json))
            {
                try { JsonUtility.FromJsonOverwrite(json, preferences); }
                catch (ArgumentException) { preferences = new CameraPreferences(); }
            }
            preferences.Validate();
            return preferences;
        }
    }
}
