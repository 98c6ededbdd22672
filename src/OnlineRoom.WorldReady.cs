/*
 * Responds to a courtyard world becoming ready in a room whose second player is remote. Watchers
 * prepare the world and tell the server they are ready. Players wire the seats; the host then
 * sends its config (entering the match first in hangout mode), while a guest sends its look, a
 * ready message and its privacy setting.
 */
using System;
using System.Threading.Tasks;
using Unity.Burst;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class OnlineRoom : MonoBehaviour
    {
        private async void WhenWorldReady(Courtyard world)
        {
            if (!Active || Phase == RoomPhase.Leaving || world.SecondPlayer != SecondPlayerMode.Remote)
                return;
            World = world;
            await Task.Yield();
            // World is stored before the yield, so this check drops the call if a later ready
            // world replaced it, the world was destroyed, or the room went inactive meanwhile.
            if (world == null || !Active || world != World)
                return;
            if (IsWatcher) {
                PrepareWatcherWorld(world);
                worldReady = true;
                world.Menu.ShowRoot(MenuPage.Room);
                Send(NetworkTags.RoomReady, NetworkManager.ServerClientId, new NetworkSignal { version = NetworkProtocol.Version }, NetworkDelivery.ReliableSequenced);
                return;
            }
            WireSeats(world);
            worldReady = true;
            MovedAt = Time.unscaledTime;
            world.Menu.ShowRoot(Hangout ? MenuPage.Landing : MenuPage.Room);
            if (IsHost && Hangout) {
                // In hangout mode the host's own seat goes onto the field before the match is
                // entered.
                seats[HostSeat].onField = true;
                EnterMatch();
            }
            if (IsHost) {
                TrySendConfig();
                SendPendingWatcherConfigs();
            } else {
                SendMatchLook(ulong.MaxValue);
                GuestReady = true;
                if (Quick) matchFoundAt = Time.unscaledTime;
                Send(NetworkTags.Ready, NetworkManager.ServerClientId, new NetworkReady {
                    version = NetworkProtocol.Version,
                    playerName = new FixedString64Bytes(localPlayerName),
                    playFabId = new FixedString64Bytes(PlayFabAccount.Instance.PlayerId ?? string.Empty)
                }, NetworkDelivery.ReliableSequenced);
                SendPrivacy();
            }
        }
    }
}
