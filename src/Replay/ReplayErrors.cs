namespace Torrinex
{
    /// <summary>The errors the upload transport answers itself, without asking the server.</summary>
    public static class ReplayErrors
    {
        /// <summary>No PlayFab sign-in to send.</summary>
        public const string Unauthenticated = "unauthenticated";
        /// <summary>The account changed while the request was out; its answer belongs to no one.</summary>
        public const string AccountChanged = "account_changed";
    }
}
