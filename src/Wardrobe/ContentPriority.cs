namespace Torrinex
{
    /// <summary>Download order of content packages: the lower value is fetched first.</summary>
    public enum ContentPriority { EquippedSelf, ActivePreview }

    /// <summary>Where one content package stands in the cache.</summary>
    public enum ContentState { Missing, Queued, Downloading, Ready, Failed }
}
