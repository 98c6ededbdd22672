/*
 * Decides whether a Unity multiplayer network configuration is acceptable as a private Relay
 * connection, and separately whether direct QA connections may be allowed. Permits requires the
 * Relay network type and a Client, Server or Host role. It also requires server data whose
 * endpoint is a valid, non-loopback, non-any IPv4 or IPv6 address with a non-zero port, and whose
 * allocation id, connection data, host connection data and HMAC key are all non-default.
 * RelayPrivacyException puts RejectionCode at the start of its message, so the failure can be
 * matched by that prefix.
 */
namespace Torrinex
{
    using System;

    public static class RelayConnectionPolicy
    {
        public const string RejectionCode = "relay_privacy_rejected";

        public const string RejectionMessage =
            "This room could not provide a private Relay connection. Choose another room.";

        /// <summary>
        /// Evaluated on every read from the live editor and batch-mode state, the process command
        /// line and the signed-in account, so the result can change during a session.
        /// </summary>
        public static bool AllowDirectQa => DirectQaAllowed(
            UnityEngine.Application.isEditor,
            UnityEngine.Application.isBatchMode,
            Array.IndexOf(Environment.GetCommandLineArgs(), "-VsTestVsTestVs") >= 0,
            PlayFabAccount.Instance.SignedIn,
            PlayFabAccount.Instance.PlayerId);

        /// <summary>
        /// True in the editor whatever the other inputs are. Outside the editor, batch mode, the
        /// exact command-line flag, a signed-in account and an id equal to one of the seven listed
        /// ids are all required. For example, batch mode with the flag and sign-in but an unlisted
        /// id gives false.
        /// </summary>
        internal static bool DirectQaAllowed(
            bool editor,
            bool batch,
            bool explicitTest,
            bool signedIn,
            string id) => editor || (
                batch && explicitTest && signedIn && (
                    id == "c5e97c858bbb33db" ||
                    id == "5ddbc5defb60e7a6" ||
                    id == "d481188efed0449a" ||
                    id == "a954a266198680f5" ||
                    id == "5da205787c566925" ||
                    id == "b23208a1e11e9f4a" ||
                    id == "33eaae0c002500ca"));

        internal static bool Permits(
            Unity.Services.Multiplayer.NetworkConfiguration configuration) =>
            configuration != null &&
            configuration.Type == Unity.Services.Multiplayer.NetworkType.Relay &&
            (configuration.Role == Unity.Services.Multiplayer.NetworkRole.Client ||
             configuration.Role == Unity.Services.Multiplayer.NetworkRole.Server ||
             configuration.Role == Unity.Services.Multiplayer.NetworkRole.Host) &&
            ValidData(configuration.RelayServerData);

        /// <summary>
        /// IsSecure and IsWebSocket are accepted only as 0 or 1. Each of the three byte blobs must
        /// contain at least one nonzero byte.
        /// </summary>
        static bool ValidData(
            Unity.Networking.Transport.Relay.RelayServerData data) =>
            data.Endpoint.IsValid &&
            data.Endpoint.Port != 0 &&
            !data.Endpoint.IsAny &&
            !data.Endpoint.IsLoopback &&
            (data.Endpoint.Family == Unity.Networking.Transport.NetworkFamily.Ipv4 ||
             data.Endpoint.Family == Unity.Networking.Transport.NetworkFamily.Ipv6) &&
            data.IsSecure <= 1 &&
            data.IsWebSocket <= 1 &&
            data.AllocationId != default &&
            Assigned(data.ConnectionData) &&
            Assigned(data.HostConnectionData) &&
            Assigned(data.HMACKey);

        // A default value is rejected here instead of being mistaken for a usable key.
        static bool Assigned<T>(T value) where T : struct
        {
            // Copies the value into a one-element Temp native array so its raw bytes can be
            // viewed. It returns true at the first nonzero byte, so an all-zero struct counts as
            // unassigned.
            var storage = new Unity.Collections.NativeArray<T>(
                1,
                Unity.Collections.Allocator.Temp);
            try
            {
                storage[0] = value;
                var bytes = storage.Reinterpret<byte>(
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>());
                for (var index = 0; index < bytes.Length; index++)
                    if (bytes[index] != 0) return true;
                return false;
            }
            finally
            {
                // Runs on the early return as well, so the Temp allocation is released on every
                // path.
                storage.Dispose();
            }
        }
    }

    sealed class RelayPrivacyException : Exception
    {
        internal RelayPrivacyException() : base(
            RelayConnectionPolicy.RejectionCode +
            ": Unity matchmaker configuration is not a valid QoS-selected Relay connection")
        {
        }
    }
}
