namespace Torrinex
{
    /// <summary>Account results shown by the sign-in and shop pages.</summary>
    public static class ShopText
    {
        public const string Busy = "Please wait for the current request to finish.";
        public const string CloudNotConfigured = "Online accounts are not configured in this build.";
        public const string InvalidEmail = "Enter a valid email address.";
        public const string InvalidPassword = "Passwords need 6 to 100 characters.";
        public const string VerificationSent = "Check your email for a verification link.";
        public const string WrongCredentials = "Wrong email or password.";
        public const string TooManyRequests = "Too many attempts. Wait a minute and try again.";
        public const string ServiceUnavailable = "The account service is unavailable right now.";
        public const string EmailTaken = "That email address is already in use.";
        public const string NameTaken = "That name is already taken.";
        public const string InvalidRequest = "The request was not valid.";
        public const string AccountBanned = "This account is suspended.";
        public const string PlayFabError = "The account service returned an error.";
    }
}
