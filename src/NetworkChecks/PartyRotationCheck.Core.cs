namespace Torrinex
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using UnityEngine;

    // The other half of PartyRotationCheck (Assets/Code/App): the route every -wiznetconfig run shares. Every
    // account in the order (ids and public names in the same order) is signed in on its own process; the first
    // befriends the others and gathers them into one
    // party hangout. A lifecycle or commons-capacity run then continues with its own check; a plain run plays one
    // rotation round, the host forfeits it, and every process proves the same outcome from the host's record.
    internal static partial class PartyRotationCheck
    {
        private static string[] Order()
        {
            string order = CommonsCapacityNetworkCheck.Requested ? A("-torrinexNetworkCommonsIds") : A("-partyOrder");
            return order.Split(',');
        }
        private static string[] Names()
        {
            string names = CommonsCapacityNetworkCheck.Requested ? A("-torrinexNetworkCommonsNames") : A("-partyTeams");
            return names.Split(',');
        }

        private static IEnumerator RunCore(OnlineRoom room)
        {
            string[] ids = Order(), names = Names();
            yield return A(() => PlayFabAccount.Instance.SignedIn && PartyService.OnMenus(out _) && !GameMenu.ConfigurationLoading, 120f);
            PartyService party = PartyService.Instance;
            string me = PlayFabAccount.Instance.PlayerId;
            int index = Array.IndexOf(ids, me);
            if (party == null || !PlayFabAccount.Instance.SignedIn || index < 0 || ids.Distinct().Count() != ids.Length || ids.Length < 2 ||
                names.Length != ids.Length || PlayFabAccount.Instance.PublicName != names[index])
            { A(false, "PARTY_ROTATION this account is not one of the party order"); yield break; }
            bool leader = index == 0;
            Debug.Log("PARTY_ROTATION account " + index + " of " + ids.Length + (leader ? " leads" : ""));

            // Friends: the leader asks every other account by name; each of them accepts the leader's request.
            yield return A(party.RefreshFriends());
            if (leader)
            {
                for (int i = 1; i < ids.Length; i++)
                    if (!party.IsConfirmed(ids[i])) yield return A(party.AddFriend(names[i]));
            }
            else if (!party.IsConfirmed(ids[0]))
            {
                yield return A(() => party.Requests.Exists(r => r.id == ids[0]), 120f);
                PartyService.FriendRequest request = party.Requests.Find(r => r.id == ids[0]);
                if (request == null) { A(false, "PARTY_ROTATION no friend request from the leader"); yield break; }
                yield return A(party.AcceptRequest(request));
            }
            b(me + ".friends");
            yield return A(() => ids.All(id => B(id + ".friends")));
            yield return A(party.RefreshFriends());
            if (!(leader ? ids.Skip(1).All(party.IsConfirmed) : party.IsConfirmed(ids[0])))
            { A(false, "PARTY_ROTATION friends not confirmed"); yield break; }

            // Party: the leader invites everyone; the party hangout holds every account.
            if (leader)
            {
                foreach (string id in ids.Skip(1)) yield return A(party.InviteFriend(party.Friends.Find(f => f.id == id)));
            }
            else
            {
                yield return A(() => party.PendingInvite?.fromId == ids[0], 120f);
                if (party.PendingInvite?.fromId != ids[0]) { A(false, "PARTY_ROTATION no party invite from the leader"); yield break; }
                yield return A(party.AcceptInvite());
            }
            System.Func<bool> gathered = () => party.Members.Count == ids.Length && ids.All(party.IsMember) && party.Leader?.id == ids[0] &&
                OnlineRoom.Active && room.PartyRoom && room.WorldReady && room.ReadyCount == ids.Length;
            yield return A(gathered);
            if (!gathered()) { A(false, "PARTY_ROTATION party hangout did not gather every account"); yield break; }
            yield return Capture("party", 1f);
            b(me + ".party");
            yield return A(() => ids.All(id => B(id + ".party")));

            if (PartyRotationLifecycleCheck.Requested)
            {
                yield return PartyRotationLifecycleCheck.Run(room, ids, names);
                yield break;
            }
            if (CommonsCapacityNetworkCheck.Requested)
            {
                yield return CommonsCapacityNetworkCheck.Run(room, ids, names);
                yield break;
            }

            // Plain route: one rotation round with every account volunteering.
            if (leader) party.OpenRotation(1);
            yield return A(() => party.RotationActive && party.CanChooseRotationWaiting, 120f);
            if (!party.RotationActive) { A(false, "PARTY_ROTATION rotation did not open"); yield break; }
            party.SetRotationWaiting(true);
            yield return A(() => party.Rotation.volunteers.Length == ids.Length && party.Rotation.playing.Length == 2, 120f);
            if (party.Rotation.volunteers.Length != ids.Length || party.Rotation.playing.Length != 2)
            { A(false, "PARTY_ROTATION not every account volunteered"); yield break; }
            yield return Capture("lineup", 1f);
            b(me + ".lineup");
            yield return A(() => ids.All(id => B(id + ".lineup")));
            if (leader) party.StartRotationRound();
            yield return A(() => OnlineRoom.Playing && room.RotationRoom && room.WorldReady, 180f);
            if (!(OnlineRoom.Playing && room.RotationRoom && room.WorldReady)) { A(false, "PARTY_ROTATION rotated match did not start"); yield break; }
            bool seated = party.Rotation.Seat(me) >= 0;
            if (room.IsWatcher == seated) { A(false, "PARTY_ROTATION seat and watcher role disagree with the lineup"); yield break; }
            yield return Capture("match", 2f);
            b(me + ".playing");
            yield return A(() => ids.All(id => B(id + ".playing")));

            Courtyard world = room.World;
            if (room.IsHost) room.ForfeitMatch();
            yield return A(() => party.Rotation.phase == "waiting" && world.Trials.Match.Finished, 120f);
            if (!world.Trials.Match.Finished) { A(false, "PARTY_ROTATION forfeited round did not finish"); yield break; }
            if (leader) party.PauseRotationCountdown();
            if (room.IsHost)
            {
                var outcome = new FinalOutcome { winner = world.Trials.Match.Winner, score = world.Trials.DuelScore.ToArray(), accounts = party.Rotation.playing.ToArray() };
                File.WriteAllText(a("outcome.tmp"), JsonUtility.ToJson(outcome));
                File.Move(a("outcome.tmp"), a("outcome"));
            }
            yield return A(() => B("outcome"), 60f);
            if (!B("outcome")) { A(false, "PARTY_ROTATION the host recorded no outcome"); yield break; }
            FinalOutcome final = JsonUtility.FromJson<FinalOutcome>(File.ReadAllText(a("outcome")));
            yield return Capture("result", 1f);
            bool agreed = final.winner == world.Trials.Match.Winner && final.winner == party.Rotation.winner &&
                final.score != null && final.score.SequenceEqual(world.Trials.DuelScore) &&
                final.accounts != null && final.accounts.All(ids.Contains) && final.accounts.Length == 2;
            Debug.Log("PARTY_ROTATION outcome " + JsonUtility.ToJson(final) + " agreed=" + agreed);
            b(me + ".outcome");
            yield return A(() => ids.All(id => B(id + ".outcome")));

            if (leader) party.StopRotation();
            yield return A(party.LeaveParty());
            yield return A(() => !party.InParty && !OnlineRoom.Active, 60f);
            A(agreed && !party.InParty, "PARTY_ROTATION " + (agreed ? "every account saw the same outcome" : "outcome differs"));
        }
    }
}
