namespace Torrinex
{
    /// <summary>The account's role record, read-only user data that only the server writes.</summary>
    public static class AccountState
    {
        /// <summary>The read-only data key of the role (the key PlayerAccess names).</summary>
        public const string RoleKey = PlayerAccess.RoleKey;
        /// <summary>The role value of an administrator; any other value, or none, is a player.</summary>
        public const string AdminValue = "admin";
    }
}
