namespace Torrinex
{
    /// <summary>A party's chosen line-up for its next match.</summary>
    public enum PartyPreset
    {
        None,
        OneVsOne,
        FourWizard,
        TogetherVsBots
    }
}
