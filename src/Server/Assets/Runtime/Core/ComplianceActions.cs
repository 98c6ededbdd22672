/*
 * Coroutine that checks, on a non-host client, that the menu can be forced to its home page and
 * then left with play still running: first by activating a named row, then by going back. Each
 * attempt is logged. The results are combined into one flag that is passed to
 * NetworkLaunch.Finish. A host only waits, so it always finishes with true.
 */
using System.Collections;
using System.Collections.Generic;

namespace Torrinex
{
    internal static class ReturnToMatchNetworkCheck
    {
        public static IEnumerator Run(OnlineRoom room, bool host)
        {
            Courtyard world = room.World;
            bool success = true;

            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            if (host)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(4f);
            }
            else
            {
                GameMenu menu = world.Menu;
                foreach (bool pause in new[] { false, true })
                {
                    menu.ForceHomeForChecks();
                    // Wait one frame so the forced page change shows before the menu state is
                    // read.
                    yield return null;
                    // Has moves the row focus while it searches, so focus may have changed before
                    // the row is activated.
                    bool returned = menu.IsOpen && menu.Page == MenuPage.Home && Has(menu, caa.eei.JD());
                    if (pause)
                    {
                        menu.Back();
                    }
                    else
                    {
                        menu.ActivateRow(caa.eei.JD());
                    }
                    // Give the menu half a real-time second to close and the session to resume
                    // before checking.
                    yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                    bool playing = !menu.IsOpen && menu.HasSession && OnlineRoom.Playing;
                    UnityEngine.Debug.Log(caa.eei.CMv() + (pause ? caa.eei.ck() : caa.eei.CMW()) + caa.eei.CMw() + returned + caa.eei.CMX() + playing);
                    // One failed attempt leaves success false for the rest of the run.
                    success &= returned && playing;
                }
            }
            yield return new UnityEngine.WaitForSecondsRealtime(host ? 0.2f : 1f);
            NetworkLaunch.Finish(success, caa.eei.CMx());
        }

        private static bool Has(GameMenu menu, string title)
        {
            for (int i = 0; i < menu.RowCount; i++)
            {
                // The comparison reads SelectedTitle, so each row must be focused first.
                menu.Focus(i, true);
                if (menu.SelectedTitle == title) return true;
            }
            return false;
        }
    }
}
