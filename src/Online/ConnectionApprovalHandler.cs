namespace Torrinex
{
    /// <summary>The reasons the host's connection approval gives a refused peer.</summary>
    public static class ConnectionApprovalHandler
    {
        public const string AuthRejected = "The host could not confirm your account.";
    }
}
