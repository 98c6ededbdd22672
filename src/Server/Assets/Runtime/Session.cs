using Unity.Services.Authentication;
using Unity.Services.Multiplayer;

namespace Torrinex
{
    // The Unity session or legacy room code we expected. Unity uses the stable session ID; old
    // Cloud Code rooms legitimately have only a client code. Never replace Unity's real ID with the
    // public legacy lookup code.
    internal readonly struct SessionJoinTarget
    {
        internal readonly string Id;
        internal readonly string Code;
        internal SessionJoinTarget(string id, string code) { Id = id ?? caa.eei.E(); Code = code ?? caa.eei.E(); }
        /// <summary>
        /// The session ID decides when one was expected, and the code is used only without an ID.
        /// An expected code must also match even when the IDs match. Hosts and non-members never
        /// match.
        /// </summary>
        internal bool Matches(SessionJoinMembership room, string account)
            => room != null && !string.IsNullOrEmpty(room.Id) && room.Member &&
               room.PlayerId == account && !room.IsHost &&
               (Id.Length > 0 ? room.Id == Id : Code.Length > 0 && room.Code == Code) &&
               (Code.Length == 0 || room.Code == Code);
    }

    // An account captured earlier still matches only while signed in with the same, non-empty player
    // and the same context.
    internal readonly struct SessionJoinAccount
    {
        private readonly object context;
        private readonly string player;
        internal SessionJoinAccount(object context, string player) { this.context = context; this.player = player; }
        /// <summary>
        /// The context is compared by reference, so an equal but distinct object does not match.
        /// </summary>
        internal bool Matches(object currentContext, string currentPlayer, bool signedIn)
            => signedIn && context != null && !string.IsNullOrEmpty(player) && context == currentContext && player == currentPlayer;
    }
}
