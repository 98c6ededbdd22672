using System.Text.RegularExpressions;

namespace Torrinex
{
    public sealed partial class PlayFabAccount
    {
        /// <summary>An address the account service can take: one @, a dotted domain, no spaces, at most 254 characters.</summary>
        public static bool ValidEmail(string email)
        {
            string trimmed = email?.Trim();
            return !string.IsNullOrEmpty(trimmed) && trimmed.Length <= 254
                && Regex.IsMatch(trimmed, @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$");
        }
    }
}
