namespace Torrinex
{
    /// <summary>Where the settings CloudSettings syncs are kept (PlayerPrefsStore on a device).</summary>
    public interface ISettingsStore
    {
        bool Has(string key);
        string Text(string key);
        float Number(string key);
        int Whole(string key);
        void SetText(string key, string value);
        void SetNumber(string key, float value);
        void SetWhole(string key, int value);
        void Save();
    }
}
