using System;
using UnityEngine;

namespace Torrinex
{
    /// The control scheme and second-player choices, and the reload that applies them.
    public static class Ruleset
    {
        const string SchemeKey = "Torrinex.Ruleset.Scheme", SecondPlayerKey = "Torrinex.Ruleset.SecondPlayer";
        public const string WhyProtected = "protected";
        public static ControlScheme DefaultScheme => GameConfiguration.DefaultScheme;
        static readonly ControlScheme[] Cycled =
            { ControlScheme.Stakes, ControlScheme.Freestyle, ControlScheme.Impulse, ControlScheme.Hearth, ControlScheme.Intercept, ControlScheme.Classic };

        public static ControlScheme Selected =>
            Enum.TryParse(PlayerPrefs.GetString(SchemeKey, ""), out ControlScheme scheme) && scheme != ControlScheme.Auto ? scheme : DefaultScheme;

        public static void Select(ControlScheme scheme)
        {
            PlayerPrefs.SetString(SchemeKey, scheme.ToString());
            PlayerPrefs.Save();
        }

        public static SecondPlayerMode SecondPlayer =>
            (SecondPlayerMode)Mathf.Clamp(PlayerPrefs.GetInt(SecondPlayerKey, (int)SecondPlayerMode.Bot), 0, 2);

        public static void SelectSecondPlayer(SecondPlayerMode mode)
        {
            if (mode == SecondPlayerMode.Remote) return;
            PlayerPrefs.SetInt(SecondPlayerKey, (int)mode);
            PlayerPrefs.Save();
            GameSession.SessionPlayers = mode;
        }

        public static string SecondPlayerLabel(SecondPlayerMode mode) => mode switch
        {
            SecondPlayerMode.Off => "Off",
            SecondPlayerMode.Gamepad => "2nd player · controller",
            SecondPlayerMode.Remote => "Online",
            _ => "Sparring bot",
        };

        public static ControlScheme SchemeOf(MagicTuning tuning) =>
            tuning == null ? DefaultScheme
            : tuning.stakes ? ControlScheme.Stakes
            : tuning.freestyle ? ControlScheme.Freestyle
            : tuning.impulse ? ControlScheme.Impulse
            : tuning.hearth ? ControlScheme.Hearth
            : tuning.intercept ? ControlScheme.Intercept
            : ControlScheme.Classic;

        // The scheme a rotating court plays next: each game the one after the last.
        const string RotationKey = "Torrinex.Ruleset.Rotation";
        public static ControlScheme NextInRotation()
        {
            Enum.TryParse(PlayerPrefs.GetString(RotationKey, ""), out ControlScheme last);
            ControlScheme next = Cycle(last, 1);
            PlayerPrefs.SetString(RotationKey, next.ToString());
            PlayerPrefs.Save();
            return next;
        }

        public static ControlScheme Cycle(ControlScheme scheme, int direction)
        {
            int i = Array.IndexOf(Cycled, scheme);
            if (i < 0) i = 0;
            return Cycled[((i + direction) % Cycled.Length + Cycled.Length) % Cycled.Length];
        }

        // A full look hides the wizard's silhouette, which the other side reads play from.
        public static bool IsHandicapped(Oddment item) => item != null && item.slot == caa.eei.bKV();

        // Reloads the world: the scene's objects go at the end of the frame, and a fresh Courtyard
        // boots from the session on the next one, as a scene load would.
        public static void Reload()
        {
            foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                UnityEngine.Object.Destroy(root);
            var loader = new GameObject("World reload");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Loader>();
        }

        sealed class Loader : MonoBehaviour
        {
            void Update()
            {
                Courtyard.Create();
                Destroy(gameObject);
            }
        }
    }
}
