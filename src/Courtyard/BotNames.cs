using System;
using System.Linq;

namespace Torrinex
{
    /// The names the game gives its sparring wizards.
    public static class BotNames
    {
        public const string DeterministicForDemo = "Apprentice Orrin";
        static readonly string[] Names =
        {
            "Brannoc", "Ilse", "Maelis", "Tovar", "Quillon", "Sabeth", "Orrin", "Vey",
            "Calder", "Ysolde", "Harrow", "Nim", "Peregrine", "Wren", "Aldous", "Sefa"
        };
        static readonly Random random = new Random();

        // A name other than `previous`.
        public static string Pick(string previous)
        {
            string name;
            do name = Names[random.Next(Names.Length)]; while (Names.Length > 1 && name == previous);
            return name;
        }

        public static bool IsGameGiven(string name) => name == DeterministicForDemo || Names.Contains(name);
    }
}
