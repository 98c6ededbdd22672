namespace Torrinex
{
    /// <summary>The relay privacy QA harness: its flag, environment variables, spec values, signal files and log tags.</summary>
    public static class HarnessContract
    {
        // Launch.
        public const string RelayMarker = "--relay-privacy-check";
        public const string Spec = "TORRINEX_RELAY_PRIVACY_SPEC";
        public const string Credentials = "TORRINEX_RELAY_PRIVACY_CREDENTIALS";
        public const string RelayComponent = "RelayPrivacyCheck";
        public const string RelayMode = "RelayPrivacyCheck: runs only in batch mode against mainnet.";

        // Spec values.
        public const string Host = "host";
        public const string Guest = "guest";
        public const string Fixture = "fixture";
        public const string RelayBalances = "relay-balances";
        public const string Setup = "setup";
        public const string Peeking = "peeking";
        public const string Invitation = "invitation";
        public const string Private = "private";
        public const string Public = "public";

        // The QA accounts each role must sign in as (placeholders; the harness's credentials file must match).
        public const string HostEmail = "relay-host@qa.torrinex.invalid";
        public const string GuestEmail = "relay-guest@qa.torrinex.invalid";
        public const string HostPlayFabId = "0000000000000A01";
        public const string GuestPlayFabId = "0000000000000A02";

        // Files in the spec directory.
        public const string Ready = "ready.json";
        public const string GuestResult = "guest-result.json";
        public const string ResultSuffix = "-result.json";
        public const string TemporarySuffix = ".tmp";
        public const string Signal = "1";
        public const string Attempt = "guest-attempt";
        public const string ConnectionSeen = "guest-connection-seen";
        /// <summary>The host waits for the guest's connection-seen signal.</summary>
        public const string GuestJoined = ConnectionSeen;
        public const string GuestJoinedSignal = "host-saw-guest";
        public const string HostReady = "host-ready";
        public const string Done = "done";

        // Session.
        public const string FixtureSession = "Relay privacy fixture";
        public const string SessionType = "relay-privacy-";
        public const string Wildcard = "0.0.0.0";
        public const string LeaveReason = "relay privacy check finished";
        public const string GenerationField = "generation";
        public const string SessionField = "session";

        // Results and log.
        public const string Finished = "RelayPrivacyCheck:";
        public const string Pass = "PASS ";
        public const string Fail = "FAIL ";
        public const string Missing = "no-result";
        public const string Failed = "RelayPrivacyCheck: failed with ";
        public const string Harness = "harness-";
        public const string FixtureCategory = "fixture";
        public const string Protocol45 = "protocol-45";
        public const string Protocol45Fail = "protocol-45-fail";
        public const string LowerBoundPass = "lower-bound-pass";
        public const string LowerBoundFail = "lower-bound-fail";
        public const string PrivacyPhysicalGap = "privacy-physical-gap";

        // Errors.
        public const string InvalidSpec = "The relay privacy spec is invalid.";
        public const string InvalidCredentials = "The relay privacy credentials do not match the role.";
        public const string Authentication = "The relay privacy account did not sign in.";
        public const string PrivacyCreate = "The hosted session is not private.";
        public const string PrivacyRoom = "The room session is not private.";
    }
}
