using System;
using UnityEngine;

namespace Torrinex
{
    /// How the camera follows the wizard. The published configuration carries a default set
    /// (GameConfiguration reads and writes these fields by name); the player may tune their own.
    [Serializable]
    public sealed class CameraFollowPreferences
    {
        public static readonly string[] Labels = { "Follow distance", "Follow height", "Look ahead", "Ember bias", "Damping", "Yaw speed", "Pitch speed", "Sword distance", "Field of view", "Recenter speed" };
        public static readonly string[] Hints =
        {
            "How far behind the wizard the camera stays", "How high above the wizard the camera sits",
            "How far ahead of the wizard the camera looks", "How much the camera turns toward the ember",
            "How softly the camera catches up", "How quickly the view turns sideways", "How quickly the view tilts",
            "How far the camera stays while a sword is drawn", "How wide the view is", "How quickly the camera returns behind the wizard"
        };
        public static readonly string[] Units = { "m", "m", "m", "", "", "", "", "m", "°", "" };
        public static readonly float[] Minimum = { 2f, 0f, 0f, 0f, 0f, 0.2f, 0.2f, 2f, 50f, 0f };
        public static readonly float[] Maximum = { 14f, 5f, 6f, 1f, 1f, 5f, 5f, 14f, 110f, 5f };
        public static readonly float[] Step = { 0.25f, 0.1f, 0.25f, 0.05f, 0.05f, 0.1f, 0.1f, 0.25f, 1f, 0.1f };

        public float followDistance = 6.5f, followHeight = 2f, lookAhead = 1.5f, emberBias = 0.35f, damping = 0.3f;
        public float yawSpeed = 1f, pitchSpeed = 1f, swordDistance = 5f, fieldOfView = 70f, recenterSpeed = 1.5f;

        public float Get(int i) => i switch
        {
            0 => followDistance, 1 => followHeight, 2 => lookAhead, 3 => emberBias, 4 => damping,
            5 => yawSpeed, 6 => pitchSpeed, 7 => swordDistance, 8 => fieldOfView, _ => recenterSpeed,
        };

        public void Set(int i, float value)
        {
            value = Mathf.Clamp(float.IsFinite(value) ? value : new CameraFollowPreferences().Get(i), Minimum[i], Maximum[i]);
            switch (i)
            {
                case 0: followDistance = value; break;
                case 1: followHeight = value; break;
                case 2: lookAhead = value; break;
                case 3: emberBias = value; break;
                case 4: damping = value; break;
                case 5: yawSpeed = value; break;
                case 6: pitchSpeed = value; break;
                case 7: swordDistance = value; break;
                case 8: fieldOfView = value; break;
                case 9: recenterSpeed = value; break;
            }
        }

        public void Validate() { for (int i = 0; i < Labels.Length; i++) Set(i, Get(i)); }

        public static string ConfigurationLabel(int i) => i >= 0 && i < Labels.Length ? Labels[i] : "Camera follow " + i;
        public static string ConfigurationValue(int i, float value) =>
            value.ToString(System.Globalization.CultureInfo.InvariantCulture) + (i >= 0 && i < Units.Length ? Units[i] : "");
    }
}

namespace Torrinex
{
    /// A player's own camera-follow numbers, kept per control scheme (and synced to the cloud).
    public static class CameraFollowDrafts
    {
        public static string Key(ControlScheme scheme, string playerId) =>
            "Torrinex.CameraFollow." + scheme + (string.IsNullOrEmpty(playerId) ? "" : "." + playerId);

        public static void Save(CameraFollowPreferences follow, ControlScheme scheme)
        {
            if (follow == null) return;
            UnityEngine.PlayerPrefs.SetString(Key(scheme, PlayFabAccount.Instance?.PlayerId), UnityEngine.JsonUtility.ToJson(follow));
            UnityEngine.PlayerPrefs.Save();
        }

        public static CameraFollowPreferences Load(ControlScheme scheme, CameraFollowPreferences published)
        {
            var follow = new CameraFollowPreferences();
            string json = UnityEngine.PlayerPrefs.GetString(Key(scheme, PlayFabAccount.Instance?.PlayerId), "");
            if (!string.IsNullOrEmpty(json)) UnityEngine.JsonUtility.FromJsonOverwrite(json, follow);
            else if (published != null) UnityEngine.JsonUtility.FromJsonOverwrite(UnityEngine.JsonUtility.ToJson(published), follow);
            follow.Validate();
            return follow;
        }
    }
}
