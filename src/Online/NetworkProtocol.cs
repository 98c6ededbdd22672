using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    /// <summary>The online protocol's one table: the protocol version, the named messages (the same
    /// names the room registers), the session property keys, and the checks every peer applies.</summary>
    public static class NetworkProtocol
    {
        public const uint Version = 45u;
        /// <summary>A match end sent outside the tick stream.</summary>
        public const uint TickIndex = 0u;

        // == Activities ==========================================================
        public const int PracticeGround = 24; // free play on the practice ground
        public const int Commons = 25;    // the party commons (hangout)
        public const int Colosseum = 30;  // the duel arena

        // == Room limits =========================================================
        public const int MinTimeOfDay = -1;  // -1: the field's own time
        public const int MaxTimeOfDay = 3;
        public const int MaxDuelSeats = 6;
        public const int MaxRoomSeats = 12;
        /// <summary>The seat a watcher's camera follows.</summary>
        public const int WatchPrimarySeat = 0;
        /// <summary>Addresses every ready watcher instead of one client.</summary>
        public const ulong WatcherTransportId = ulong.MaxValue - 1;
        public const string NoSession = "";

        // == Named messages (registered by OnlineRoom.RegisterMessages) ===========
        public static string AuditPing => caa.eei.aIq();
        public static string AuditPong => caa.eei.aIR();
        public static string ForfeitRequest => caa.eei.aIw();
        public static string MatchEnd => caa.eei.aIW();
        public static string StartMessage => caa.eei.aIo();
        public static string LobbyMessage => caa.eei.aIz();
        public static string CauldronMessage => caa.eei.aIt();
        public static string PostLobbyMessage => caa.eei.aII();
        public static string PostLobbyRequestMessage => caa.eei.aIi();
        public static string ConnectionQuality => caa.eei.aIX();
        public static string ImportedCelebration => caa.eei.aIL();
        public static string ImportedCelebrationAuthorized => caa.eei.aIk();
        public static string ImportedCelebrationRejected => caa.eei.aIk();
        public static string ImportedCelebrationRoster => caa.eei.aIl();

        // == Session properties ==================================================
        public const string SessionType = "torrinex";
        public const string StateProperty = "state";
        public const string SessionIdProperty = "room";
        public const string KindProperty = "kind";
        public const string KindParty = "party";
        public const string StakeProperty = "stake";
        public const string StakeMms = "mms";
        public const string RotationProperty = "rotation";
        public const string PlayerAccountProperty = "account";
        public const string LobbyState = "lobby";
        public const string SessionState = "session";
        /// <summary>The session state of a room that takes nobody more.</summary>
        public const string CloseMessage = "closed";

        // == Text marks ==========================================================
        public const string LeftMark = " (left)";
        public const string LeftLobbyMark = " (left the lobby)";
        public const string NowWatchingMark = " (now watching)";
        public const string ReturnedToLobbyReason = "Returned to the lobby.";

        /// <summary>True when <paramref name="value"/> comes after <paramref name="previous"/>,
        /// across the wrap of a 32-bit counter.</summary>
        public static bool Newer(uint value, uint previous) => (int)(value - previous) > 0;

        public static bool Finite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
            !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
            !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>A PlayFab id: 1 to 32 hexadecimal characters.</summary>
        public static bool ValidPlayFabId(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 32 && Regex.IsMatch(value, "^[0-9A-Fa-f]+$");

        /// <summary>The seats a room of this size holds: a party room up to twelve, a duel room an even 2..6.</summary>
        public static int RoomSeats(int seats, bool party) =>
            party ? Mathf.Clamp(seats, 2, MaxRoomSeats) : Teams.Clamp(seats);

        public static bool ValidRoomSeats(int seats, bool party, bool quick, bool matchRoom)
        {
            if (seats < 2 || seats > MaxRoomSeats || seats % 2 != 0) return false;
            if (quick) return seats <= 4;
            if (matchRoom) return seats <= MaxDuelSeats;
            return party || seats <= MaxDuelSeats;
        }

        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>A fresh six-letter room id, free of letters that read alike.</summary>
        public static string RandomCode()
        {
            var code = new char[6];
            for (int i = 0; i < code.Length; i++) code[i] = CodeLetters[UnityEngine.Random.Range(0, CodeLetters.Length)];
            return new string(code);
        }
    }
}
