namespace Torrinex
{
    /// <summary>Values of the session listing's public fields.</summary>
    public static class RoomInformation
    {
        /// <summary>The IsLocked filter value of a room that still takes players.</summary>
        public const string OpenFilterValue = "false";
    }
}
