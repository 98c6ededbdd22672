namespace Torrinex
{
    /// <summary>Replay file names: the stream writer's "match-&lt;id&gt;.wzs" and its ".part" file, as MatchArchive reads them.</summary>
    public static partial class MatchReplay
    {
        public const string FilePrefix = "match-";
        public const string FileExtension = ".wzs";
        public const string PartExtension = ".part";
    }
}
