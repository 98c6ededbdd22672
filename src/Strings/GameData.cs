namespace Torrinex
{
    // The suffix of an answer file staged beside its final name before it is moved into place (TuningInbox).
    public static class GameData
    {
        public const string Generation = ".next";
    }
}
