namespace Torrinex
{
    /// <summary>The transport a Relay-only handler starts and stops (Netcode in the game, a fake in checks).</summary>
    interface IRelayNetworkDriver
    {
        bool Available { get; }
        bool Listening { get; }
        bool Connected { get; }
        bool ShuttingDown { get; }
        void Configure(Unity.Networking.Transport.Relay.RelayServerData data);
        bool Start(bool client);
        void Shutdown();
    }
}
