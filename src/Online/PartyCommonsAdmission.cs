namespace Torrinex
{
    /// <summary>The party whose room a member follows into the commons: the party lobby and the leader
    /// who opened the room.</summary>
    public sealed class PartyCommonsAdmission
    {
        public string lobbyId;
        public string leader;
    }
}
