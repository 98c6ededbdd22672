using System.Collections.Generic;

namespace Torrinex.Runtime
{
    // The replay menu's text pairs, written at the call sites as V(english, tagalog). The menu shows English:
    // the first text, except for the pairs written Tagalog first (or Tagalog only), which are looked up here.
    public static class Vocabulary
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["FILTER NG MGA LARO"] = "FILTER MATCHES",
            ["Mga Video Export"] = "UPLOADED RECORDINGS",
            ["Wala sa mga na-save na tala ang tumutugma"] = "No saved matches fit",
            ["Tingnan muli ang nai-upload"] = "Check again",
            ["Walang recording na tumutugon sa filter na lumikha ng talang ito"] = "No recording matches this uploaded-record filter",
            ["Nagkatugma na sa bawat naka-upload na talang nakatala"] = "Reconstructed every uploaded record checked",
            [" na kondisyon"] = " filter",
            [" mga kondisyon"] = " filters",
            [" may magagamit na papalit"] = " with a replacement available",
            [" — inihahanda ang mga lumang tala "] = " — preparing older matches ",
            ["PILA"] = "QUEUED",
            ["SURI"] = "CHECKING",
            ["NA-SAVE"] = "SAVED",
            ["SUBUKAN ULI"] = "RETRY",
            ["WALA"] = "NONE",
            [" · naka-upload ka"] = " · uploaded by you",
            ["Nakapila na patungong direktang recon sa pagkompara muli"] = "Queued to be rebuilt and compared again",
            ["Kumukonsulta sa HTTPS recording inventory"] = "Checking the HTTPS recording inventory",
            ["Dina-download ang "] = "Downloading ",
            ["Kino-compute ang TIN gamit ang hindi binagong prefix ng MD5"] = "Rebuilding and checking the TIN / MD5 checksums",
            [" — naka-save sa "] = " — saved to ",
            [" — naka-save na sa pagtingin ng show-record"] = " — saved to the replay viewer",
            ["hindi na-process"] = "not processed",
        };

        public static string V(string a, string b) => English.TryGetValue(a, out var text) ? text : a;
    }
}
