namespace Torrinex
{
    /// <summary>Where a party member is: away from the party's room, lost (no answer), or with it.</summary>
    public enum PartyMemberState
    {
        Away,
        Lost,
        Together
    }
}
