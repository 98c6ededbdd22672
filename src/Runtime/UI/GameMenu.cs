/*
 * Builds three settings rows, each cycling a value through a callback. Choice and Add append to
 * rows, so the hoop and time methods read the last row afterward to let the closure update its
 * description.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        private void HoopChoice()
        {
            // Captured by the lambda and only assigned after Choice appends the row.
            Row hoopRow = null;
            Choice(caa.eei.Ja(),
                HoopModes.Describe(HoopModes.Selected),
                () => HoopModes.Name(HoopModes.Selected),
                direction =>
                {
                    // Adding 3 keeps the sum non-negative before the modulo: Selected 0 with
                    // direction -1 gives (0 - 1 + 3) % 3 = 2.
                    HoopModes.Selected = (HoopMode)(((int)HoopModes.Selected + direction + 3) % 3);
                    PlayerPrefs.Save();
                    hoopRow.description = HoopModes.Describe(HoopModes.Selected);
                });
            hoopRow = rows[rows.Count - 1];
        }

        private void TimeOfDayChoice()
        {
            Row row = null;
            Choice(caa.eei.JB(),
                TimesOfDay.Describe(TimesOfDay.Selected),
                () => TimesOfDay.Name(TimesOfDay.Selected),
                direction =>
                {
                    TimesOfDay.Selected = (TimeOfDay)(((int)TimesOfDay.Selected + direction + 4) % 4);
                    // Only on the admin page does a change refresh the world and save.
                    if (Page == MenuPage.Admin)
                    {
                        world.RefreshTimeOfDay();
                        PlayerPrefs.Save();
                    }
                    (row ?? rows[rows.Count - 1]).description = TimesOfDay.Describe(TimesOfDay.Selected);
                });
            row = rows[rows.Count - 1];
        }

        private void SchemeChoice()
        {
            if (!PlayerAccess.IsAdmin) return;
            // Fixed when the row is built, choosing its label and whether Reload runs.
            bool appliesNow = Page == MenuPage.Admin;
            Add(caa.eei.Jb(), appliesNow ? caa.eei.Jc() : caa.eei.JC(), () =>
            {
                localScheme = Ruleset.Cycle(localScheme, 1);
                if (appliesNow)
                {
                    Ruleset.Reload();
                }
                Ruleset.Select(localScheme);
            }, RulesetLabel(localScheme).ToUpperInvariant(), false, 0);
        }
    }
}
