namespace Torrinex
{
    /// <summary>Replay camera names.</summary>
    public static class Word
    {
        public const string Camera_Broadcast = "Broadcast";
        public const string Camera_Ember = "Ember";
        public const string Camera_Eyes = "'s eyes";
        public const string Camera_Free = "Free";
        public const string Duel_Seat = "Wizard ";
    }
}
