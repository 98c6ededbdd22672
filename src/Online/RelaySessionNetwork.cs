using System;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The Relay network of one session as the room sees it: the transport it runs on, whether it
    /// started and stayed private, the failure it reports, and the session properties it publishes.
    /// It wraps the session's Relay-only handler when the session starts the network itself, or
    /// follows the session's own network when the room starts Netcode over the transport.
    /// </summary>
    sealed class RelaySessionNetwork
    {
        internal sealed class Settings
        {
            internal NetworkManager Manager;
            internal UnityTransport Transport;
            internal string Region;
        }

        readonly ISession session;
        readonly RelayOnlyNetworkHandler handler;
        readonly Settings settings;
        readonly Action<SessionError> startFailed;
        readonly Action<NetworkState> stateChanged;
        bool closed, failed;
        NetworkState state = NetworkState.Stopped;

        RelaySessionNetwork(ISession session, RelayOnlyNetworkHandler handler, Settings settings,
            Action<SessionError> startFailed, Action<NetworkState> stateChanged)
        {
            this.session = session;
            this.handler = handler;
            this.settings = settings;
            this.startFailed = startFailed;
            this.stateChanged = stateChanged;
        }

        /// <summary>The network of a session whose Relay start runs through <paramref name="handler"/>.</summary>
        internal static RelaySessionNetwork For(RelayOnlyNetworkHandler handler, Settings settings) =>
            handler == null ? null : new RelaySessionNetwork(null, handler, settings, null, null);

        /// <summary>The network of a session created without a handler; null when there is nothing to run it on.</summary>
        internal static RelaySessionNetwork Create(ISession session, Settings settings,
            Action<SessionError> startFailed, Action<NetworkState> stateChanged)
        {
            if (session == null || settings?.Manager == null || settings.Transport == null) return null;
            var network = new RelaySessionNetwork(session, null, settings, startFailed, stateChanged);
            if (session.Network != null)
            {
                session.Network.StartFailed += network.OnStartFailed;
                session.Network.StateChanged += network.OnStateChanged;
            }
            return network;
        }

        void OnStartFailed(SessionError error)
        {
            failed = true;
            if (!closed) startFailed?.Invoke(error);
        }

        void OnStateChanged(NetworkState value)
        {
            state = value;
            if (!closed) stateChanged?.Invoke(value);
        }

        internal NetworkTransport Transport => settings?.Transport;

        internal bool Rejected => handler != null ? handler.Rejected : failed;

        internal bool Started => handler != null
            ? handler.Started
            : !closed && settings?.Manager != null && settings.Manager.IsListening;

        /// <summary>Private: the Relay-only handler admitted the endpoint, or the session's own (Relay)
        /// network is connected; never a plain transport started beside it.</summary>
        internal bool Secure => !Rejected && !closed && (handler != null || state == NetworkState.Connected);

        internal string FailureDiagnostic => handler != null ? handler.FailureDiagnostic
            : "/f" + (failed ? "refused" : "none") + "/s" + state;

        /// <summary>Publishes one public session property (host only).</summary>
        internal async void Publish(string key, string value)
        {
            ISession target = session;
            if (closed || target == null || !target.IsHost) return;
            try
            {
                IHostSession host = target.AsHost();
                host.SetProperty(key, new SessionProperty(value ?? "", VisibilityPropertyOptions.Public));
                await host.SavePropertiesAsync();
            }
            catch (Exception error) { Debug.LogWarning("[Multiplayer] session property " + key + " not saved: " + error.GetType().Name); }
        }

        internal void Close()
        {
            if (closed) return;
            closed = true;
            handler?.Close();
            if (session?.Network != null)
            {
                session.Network.StartFailed -= OnStartFailed;
                session.Network.StateChanged -= OnStateChanged;
            }
        }
    }
}
