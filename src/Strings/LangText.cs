namespace Torrinex
{
    // A plain stand-in for the party tray's hidden-string table (GameMenu.BootAndFriends.cs): its keys are hashes whose
    // text is not in the project, so every key reads the one fixed placeholder of caa.eei (eei.standin.cs).
    public static class LangText
    {
        public static string Get(string key) => global::caa.eei.Placeholder;

        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }
}
