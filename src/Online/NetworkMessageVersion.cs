namespace Torrinex
{
    public static class NetworkMessageVersion
    {
        public const uint Value = NetworkProtocol.Version;
    }
}
