using UnityEngine;

namespace Torrinex
{
    /// The yard's plain HUD: the local wizard's energy and dash, drawn unless the illustrated action HUD
    /// (which shows only while this one is enabled) has taken the screen.
    public sealed class CourtyardHud : MonoBehaviour
    {
        public Courtyard world;
        public IllustratedActionHud IllustratedActions;

        void OnGUI()
        {
            if (world == null || world.LocalWizard == null || world.LocalEmber == null) return;
            if (IllustratedActions != null && IllustratedActions.Showing) return;
            if (world.Menu != null && world.Menu.IsOpen) return;
            WizardMotor wizard = world.LocalWizard;
            float energy = world.LocalEmber.EnergyOf(wizard) / Mathf.Max(0.01f, world.tuning.ConcentrationCapacity) * 100f;
            GUI.Label(new Rect(24f, Screen.height - 56f, 320f, 24f), Mathf.RoundToInt(energy) + "%   " + (wizard.DashReady ? "Dash" : ""));
            if (!world.Trials.Duel) return;
            // The duel's score and clock, top centre.
            DuelMatch match = world.Trials.Match;
            int seconds = Mathf.CeilToInt(match.Overtime ? match.OvertimeElapsed : match.Remaining);
            GUI.Label(new Rect(Screen.width / 2f - 120f, 16f, 240f, 24f), world.Trials.DuelScore[0] + " - " + world.Trials.DuelScore[1]
                + "   " + (match.Overtime ? "+" : "") + seconds / 60 + ":" + (seconds % 60).ToString("00"));
        }
    }
}
