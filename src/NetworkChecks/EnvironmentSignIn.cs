namespace Torrinex
{
    /// <summary>The sign-in environment a QA run declares on its command line.</summary>
    public static class EnvironmentSignIn
    {
        /// <summary>The run signs in against the live (mainnet) services; RelayPrivacyCheck runs only with it.</summary>
        public const string MainnetMarker = "--mainnet";
    }
}
