namespace Torrinex
{
    /// <summary>Routes and headers of the replay upload service.</summary>
    public static class ReplayContract
    {
        public const string Declare = "declare";
        public const string Commit = "commit";
        public const string Account = "X-Torrinex-Authorization";
        public const string Operation = "X-Torrinex-Operation";
        public const string XmlLabel = "application/xml";
        public const string RawContentType = "application/octet-stream";
    }
}
