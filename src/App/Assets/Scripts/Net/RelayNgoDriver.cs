/*
 * Adapts a Netcode NetworkManager and its UnityTransport to IRelayNetworkDriver, so the start and
 * stop logic can query state and drive the transport through one small interface.
 */
namespace Torrinex
{
    sealed class RelayNgoDriver : IRelayNetworkDriver
    {
        readonly Unity.Netcode.NetworkManager manager;
        readonly Unity.Netcode.Transports.UTP.UnityTransport transport;
        internal RelayNgoDriver(Unity.Netcode.NetworkManager manager)
        {
            this.manager = manager;
            // Stays null when there is no manager or its transport is not a UnityTransport, which
            // makes Available false.
            transport = manager != null
                ? manager.NetworkConfig.NetworkTransport as
                    Unity.Netcode.Transports.UTP.UnityTransport
                : null;
        }
        /// <summary>
        /// Also checks that the manager still uses the transport captured at construction, in case
        /// the configured transport has since been replaced.
        /// </summary>
        public bool Available => manager != null && transport != null &&
                                 manager.NetworkConfig.NetworkTransport == transport;
        public bool Listening => manager != null && manager.IsListening;
        public bool Connected => manager != null && manager.IsListening &&
                                 manager.IsConnectedClient;
        public bool ShuttingDown => manager != null && manager.ShutdownInProgress;
        /// <summary>
        /// Neither Configure nor Start checks for null; callers check Available first.
        /// </summary>
        public void Configure(Unity.Networking.Transport.Relay.RelayServerData data)
        {
            transport.SetRelayServerData(data);
        }
        /// <summary>
        /// Only the client flag starts a client; every other call starts a host.
        /// </summary>
        public bool Start(bool client) => client ? manager.StartClient() : manager.StartHost();
        public void Shutdown()
        {
            if (manager != null) manager.Shutdown(discardMessageQueue: false);
        }
    }
}
