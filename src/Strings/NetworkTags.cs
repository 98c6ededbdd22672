namespace Torrinex
{
    /// <summary>Netcode message names; the same names the room registers (caa.eei).</summary>
    public static class NetworkTags
    {
        public static string Ready => caa.eei.aIn();
        public static string RoomReady => caa.eei.aIr();
    }
}
