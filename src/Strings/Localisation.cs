using System.Collections.Generic;

namespace Torrinex
{
    // Numbered text of WearableMeshDistance: why a mesh or a query point was refused.
    public static class Localisation
    {
        private static readonly Dictionary<string, string> Numbered = new Dictionary<string, string>
        {
            ["3073"] = "The mesh needs 3 to 131072 vertices and whole triangles (at most 65536).",
            ["3074"] = "The mesh surface kind is not supported.",
            ["3075"] = "A mesh vertex is not finite or lies more than 100 m from the origin.",
            ["3076"] = "A mesh triangle names a vertex that does not exist.",
            ["3077"] = "The mesh has no triangle with any area.",
            ["3078"] = "A solid mesh must be closed, with every edge shared by two consistently wound triangles.",
            ["3079"] = "The query point is not finite or lies too far away.",
        };

        public static string Text(string key) => Numbered.TryGetValue(key, out var text) ? text : key;
    }
}
