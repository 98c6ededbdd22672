/*
 * Runs a one-shot host/guest check of collector networking, and Prepare must run before Run.
 * Prepare refuses to run unless the process was started for the check, then turns off account
 * rewards and cloud settings and installs an OddmentStore backed by a fresh temporary JSON file
 * with a wand equipped. Run waits on the OnlineRoom for the remote look and, on the host, plays
 * the match to its end. Both sides then verify the results podium, the match report and the
 * career, and play three emotes once or twice. Every exit goes through Abort, which deletes the
 * temporary files, logs PASS or FAIL and ends the run.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Torrinex
{
    // Eénmalige gastheer/gast-controle: transport van het echte ReferenceWardrobe,
    // winnaarseigenaar, lokale match-afsluiting met 420 punten/3 doelpunten en PlayFab-
    // identiteit.
    internal static class CollectorNetworkCheck
    {
        /// <summary>
        /// Temporary store file created by Prepare; it stays null if Prepare never ran, and then
        /// Abort has nothing to delete.
        /// </summary>
        static string path;
        /// <summary>
        /// Set to true by Prepare and never reset in this class.
        /// </summary>
        internal static bool SuppressAccountRewards { get; private set; }

        public static void Prepare(bool host)
        {
            // The guard passes only when the -TorrinexCollectorMatchCheck argument is present and
            // the process is in batch mode, has native presentation requested, or has both shop
            // special flags requested; otherwise it throws before any state changes.
            if ((!Application.isBatchMode && !CollectorNativePresentation.Requested &&
                (!ShopSpecialNativeCheck.Requested || !ShopSpecialNativeCheck.VictoryRequested)) ||
                 Array.IndexOf(Environment.GetCommandLineArgs(), "-TorrinexCollectorMatchCheck") < 0)
                throw new InvalidOperationException("Collector networking controleren is alleen bij de handgestarte host-/guest-controle toegestaan.");
            SuppressAccountRewards = true;
            PlayFabShopSettings.Current.enabled = false;
            CollectibleCloud.Settings.enabled = false;
            // A new GUID per run keeps host and guest processes on one machine from sharing a
            // store file.
            path = Path.Combine(Path.GetTempPath(), "TorrinexCollectorCheck-" + Guid.NewGuid().ToString() + ".json");
            var seed = Resources.Load<TextAsset>("wizocHHi-Oddments");
            var store = new OddmentStore(seed.text, path);
            // Installs the new store into OddmentStore's private static field "local" through
            // reflection.
            typeof(OddmentStore).GetField("local", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, store);
            // The host takes the first wand and the guest the second, so the two sides carry
            // different wardrobes; First throws if the seed has too few wands.
            var item = store.Items.Where(i => i.slot == "wand").Skip(host ? 0 : 1).First();
            store.Profile.owned.Add(item.id);
            store.Equip(item.id, false);
        }

        public static IEnumerator Run(OnlineRoom room, bool host)
        {
            // local is the seat whose results are checked: 1 by default, or 0 when
            // TORRINEX_COLLECTOR_EMOTE_HOLD is "1".
            var local = Environment.GetEnvironmentVariable("TORRINEX_COLLECTOR_EMOTE_HOLD") == "1" ? 0 : 1;
            // controller is true for the host when local is 0 and for the guest when local is 1;
            // the controller sends the emotes and the other side waits to receive them.
            var controller = (host ? 0 : 1) == local;
            // The look, results-page and report waits share this one 20-second real-time deadline,
            // so time spent in an earlier wait shortens the later ones; a timed-out loop falls
            // through to a check that fails.
            var deadline = Time.realtimeSinceStartup + 20;
            while (room.RemoteMatchLook.Length == 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Exactly one remote look must arrive; receiving none by the deadline, or receiving
            // several, both abort.
            if (room.RemoteMatchLook.Length != 1) {
                Abort(false, "Het echte gedeelde match-ReferenceWardrobe is niet één keer aan de gastheer aangekomen.");
                yield break;
            }
            if (host) {
                // Host only: awards local three duel points, registers a deflect by that seat's
                // wizard (Wizard for seat 0, Second for seat 1), then ticks with three goals for
                // local and none for the other seat.
                for (var point = 0; point < 3; point++)
                    room.World.Trials.AwardDuelPoint(local, "Collector wordt door een wederzijdse ladingdeflectie gescoord.", 1, false);
                room.World.Trials.RegisterDeflect(local == 0 ? room.World.Wizard : room.World.Second);
                room.World.Trials.Match.Tick(301, local == 0 ? 3 : 0, local == 1 ? 3 : 0, true);
                if (!room.World.Trials.Match.Finished || room.World.Trials.Match.Winner != local) {
                    Abort(false, "De netwerkeigenaar kwam niet door een echte exitlasser-deflectie in 420-3-3.");
                    yield break;
                }
            }
            // Both sides wait for the results page; the guest depends on the host's finished match
            // reaching it.
            while (room.World.Menu.Page != MenuPage.DuelResults && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(0.4f);
            var stage = room.World.Menu.Canvas.GetComponentInChildren<CollectorStage>();
            // The podium counts as ready only when the wizard's parent has a Character child and
            // no Placeholder child.
            if (stage == null || stage.Wizard == null || stage.Wizard.parent.Find("Placeholder") != null || stage.Wizard.parent.Find("Character") == null) {
                Abort(false, "Het collectorpodium staat niet klaar op het resultaatscherm: pagina=" + room.World.Menu.Page +
                    " afgelopen=" + room.World.Trials.Match.Finished + " winnaar=" + room.World.Trials.Match.Winner +
                    " podium=" + (stage != null) + " tovenaar=" + (stage?.Wizard != null));
                yield break;
            }
            var expected = room.World.Seat(local)?.appearance?.Wardrobe;
            var shown = stage.Wizard.GetComponent<WizardAppearance>()?.Wardrobe;
            // Sorting both id lists makes the comparison independent of order, so [b, a] on the
            // podium matches [a, b] on the seat; duplicate ids must also match in number.
            if (expected == null || shown == null || !shown.EquippedIds.OrderBy(id => id).SequenceEqual(expected.EquippedIds.OrderBy(id => id))) {
                Abort(false, "Het collectorpodium toont niet het echte ReferenceWardrobe van de speler.");
                yield break;
            }
            var experience = room.World.GetComponent<MatchExperience>();
            while (experience.Report?.complete != true && Time.realtimeSinceStartup < deadline)
                yield return null;
            var report = experience.Report;
            var career = experience.Career;
            // The report must be complete but not counted, with no cloud career and an Unrated
            // ranked status; the career must show exactly one match, a win only on the controller
            // side, and positive xp; the name must equal the room's player name and pass
            // PlayerIdentity.Valid.
            if (report?.complete != true || report.counted ||
                experience.CloudCareer || RankedMatch.Status != RankedMatch.State.Unrated ||
                report.winner != local || report.players[local].goals != 3 || report.players[local].points != 420 ||
                career.Profile.matches != 1 || career.Profile.wins != (controller ? 1 : 0) || career.Profile.xp <= 0 ||
                report.names[local] != room.PlayerName(local) || !PlayerIdentity.Valid(report.names[local]) ||
                room.RemoteMatchLook.Length != 1) {
                Abort(false, "Gastheer/gast-uitslag, echte winnaar/verliezer, 420 punten/3 doelpunten, PlayFab-naam, ranking en laatste ReferenceWardrobe zijn niet exact aangekomen: compleet=" +
                    report?.complete + " geteld=" + report?.counted + " cloud=" + experience.CloudCareer +
                    " ranking=" + RankedMatch.Status + " winnaar=" + report?.winner +
                    " doelpunten=" + report?.players[local].goals + " punten=" + report?.players[local].points +
                    " wedstrijden=" + career.Profile.matches + " overwinningen=" + career.Profile.wins +
                    " xp=" + career.Profile.xp + " looks=" + room.RemoteMatchLook.Length);
                yield break;
            }
            // Indices -1 and 3 must be refused, and a non-controller must be unable to send emote
            // 0; any send that returns true aborts.
            if (room.SendCollectorEmote(-1) || room.SendCollectorEmote(3) || (!controller && room.SendCollectorEmote(0))) {
                Abort(false, "Controllerdialoog bleef na de echte Details-klik niet op het resultaatscherm.");
                yield break;
            }
            // The baseline is captured so that each emote can be checked for leaving the wizard's
            // position and rotation unchanged.
            var basePosition = stage.Wizard.localPosition;
            var baseRotation = stage.Wizard.localRotation;
            // Two passes run when native presentation is requested, with UiMotion.Reduced set on
            // the second; otherwise one pass runs. Each pass plays emotes 0 to 2.
            for (var capture = 0; capture < (CollectorNativePresentation.Requested ? 2 : 1); capture++) {
                for (var emote = 0; emote < 3; emote++) {
                    if (CollectorNativePresentation.Requested)
                        UiMotion.Reduced = capture == 1;
                    if (controller) {
                        stage.Emote(emote);
                        if (!room.SendCollectorEmote(emote)) {
                            Abort(false, "Collector-emote kon niet via de echte NetworkEmote-transportruimte naar de gast worden gestuurd.");
                            yield break;
                        }
                    } else {
                        // The receiver polls CurrentEmote for up to 7 seconds per emote.
                        var emoteDeadline = Time.realtimeSinceStartup + 7;
                        while (stage.CurrentEmote != emote && Time.realtimeSinceStartup < emoteDeadline)
                            yield return null;
                        if (stage.CurrentEmote != emote) {
                            Abort(false, "Gast kreeg gailagervoorstelling " + emote + " niet binnen de echte timeout.");
                            yield break;
                        }
                    }
                    Debug.Log("COLLECTOR NETWORK controller " + local + " host=" + controller + " emote=" + emote + ".");
                    if (CollectorNativePresentation.Requested)
                        yield return CollectorNativePresentation.Capture(stage, host, controller, capture, emote);
                    // After each emote the controller waits 4.2 seconds and the receiver 1 second,
                    // so the receiver is polling for the next emote before the controller sends
                    // it.
                    yield return new WaitForSecondsRealtime(controller ? 4.2f : 1f);
                    if (stage.Wizard.localPosition != basePosition || stage.Wizard.localRotation != baseRotation) {
                        Abort(false, "Emote heeft de achterliggende wandbasisruimte verplaatst of gedraaid.");
                        yield break;
                    }
                }
            }
            Debug.Log("COLLECTOR NETWORK CAPTURES WritablePersistentDataPath.");
            Debug.Log("COLLECTOR NETWORK CHECK PASS");
            // The non-controller waits 6 seconds and the controller 2 seconds before Abort ends
            // the run.
            yield return new WaitForSecondsRealtime(controller ? 2 : 6);
            Abort(true, "");
        }

        static void Abort(bool success, string reason)
        {
            // Deletes the store file and any .bak or .tmp files next to it, checking each one
            // exists first.
            if (path != null)
                foreach (var suffix in new[] { string.Empty, ".bak", ".tmp" })
                    if (File.Exists(path + suffix)) File.Delete(path + suffix);
            Debug.Log("COLLECTOR NETWORK CHECK " + (success ? "PASS: " : "FAIL: ") + reason);
            // Without native presentation, the process quits with exit code 0 on a pass and 1 on a
            // failure.
            if (CollectorNativePresentation.Requested)
                CollectorNativePresentation.Finish(success, reason);
            else
                Application.Quit(success ? 0 : 1);
        }
    }
}
