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
        }
    }
}
