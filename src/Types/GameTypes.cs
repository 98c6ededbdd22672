using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The scene's game object that the menu reaches for its device and sound helpers (none outside a scene
    /// that holds one, so callers use Instance?.).
    /// </summary>
    public sealed class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public readonly Handheld handheld = new Handheld();
        public readonly MenuSounds menuFeedback = new MenuSounds();

        /// <summary>Whether text is typed on the device's own keyboard or picked with the controller.</summary>
        public sealed class Handheld
        {
            public bool UsingController { get; private set; }
            public void UseController() => UsingController = true;
            public void UseKeyboard() => UsingController = false;
        }

        /// <summary>The menu's feedback sounds, played on the court's audio when there is one.</summary>
        public sealed class MenuSounds
        {
            internal CourtAudio audio;
            public void PlayMove() => audio?.MenuMove();
            public void PlaySelect() => audio?.MenuSelect();
        }

        void Awake()
        {
            Instance = this;
            menuFeedback.audio = GetComponentInChildren<CourtAudio>() ?? FindFirstObjectByType<CourtAudio>();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>Motion shared by every player on the court.</summary>
    public static class PlayerMotion
    {
        /// <summary>Clears every wizard's downed, stagger and recovery time where they stand.</summary>
        public static void HealAll()
        {
            foreach (WizardMotor motor in UnityEngine.Object.FindObjectsByType<WizardMotor>(FindObjectsSortMode.None))
                if (!motor.NetworkReplica) motor.ResetPosition();
        }
    }

    /// <summary>The feedback form, a page of the game's backend (TORRINEX_BACKEND_URL), opened in the browser.</summary>
    public static class MenuFeedback
    {
        public const string Route = "/feedback";
        public static void Open() => Application.OpenURL(Server.BaseUrl + Route);
    }

    /// <summary>Queues a casting placement for review as a candidate for its neighbours' placements.</summary>
    public static class EmberForge
    {
        public const string NeighbourCandidateRoute = "/api/forge/neighbour-candidates";

        [Serializable]
        sealed class NeighbourCandidate
        {
            public string item;
            public float x, y, z, yaw, pitch, scale;
        }

        /// <summary>Returns null once queued, or why it was not.</summary>
        public static async Task<string> EnqueueNeighbourCandidate(string item, Vector3 position, float yaw, float pitch, float scale)
        {
            if (!PlayFabAccount.Instance.SignedIn) return "Sign in to send a placement.";
            var candidate = new NeighbourCandidate { item = item, x = position.x, y = position.y, z = position.z, yaw = yaw, pitch = pitch, scale = scale };
            try
            {
                await RankedMatch.RequestJson(NeighbourCandidateRoute, JsonUtility.ToJson(candidate));
                return null;
            }
            catch (Exception error) { return error.Message; }
        }
    }
}
