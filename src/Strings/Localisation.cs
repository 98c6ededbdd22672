namespace Torrinex
{
    // A plain stand-in for WearableMeshDistance's numbered hidden-string table: the numbers' text is not in the
    // project, so every number reads the one fixed placeholder of caa.eei (eei.standin.cs).
    public static class Localisation
    {
        public static string Text(string key) => global::caa.eei.Placeholder;
    }
}
