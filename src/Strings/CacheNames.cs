namespace Torrinex
{
    /// <summary>
    /// A plain stand-in for the updater's hidden-string routine: the updater passes each of its names and texts as an
    /// encoded key whose text is not in the project, so pv returns the one fixed placeholder of caa.eei
    /// (eei.standin.cs) for every key.
    /// </summary>
    public static class CacheNames
    {
        public static string pv(string key) => global::caa.eei.Placeholder;
    }
}
