// Stand-in for Unity's prefab assets loaded with Resources.Load<GameObject>: a prefab ships as a small JSON
// description under Resources (name, position, rotation in euler degrees, scale, a primitive mesh with a named
// material and colour, components with their public fields, children); the loader builds that hierarchy once,
// keeps it out of play under an inactive holder (as an asset is), and Instantiate copies it.
// Written from the callers (the wardrobe's body assets).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    static class Prefabs
    {
        static GameObject holder;

        /// <summary>The prefab described at the resource path, or null when none ships.</summary>
        internal static GameObject Load(string path)
        {
            if (path.StartsWith("builtin:")) return null;
            var file = Resources.FindFile(path, ".json");
            if (file == null) return null;
            if (holder == null)
            {
                holder = new GameObject("Prefab assets", inactive: true);
                Object.DontDestroyOnLoad(holder);
            }
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var root = Build(json.RootElement, holder.transform);
            root.name = Path.GetFileNameWithoutExtension(path);
            return root;
        }

        static GameObject Build(JsonElement node, Transform parent)
        {
            var go = new GameObject(node.TryGetProperty("name", out var name) ? name.GetString() : "GameObject");
            go.transform.SetParent(parent, false);
            if (node.TryGetProperty("position", out var p)) go.transform.localPosition = Vec(p);
            if (node.TryGetProperty("rotation", out var r)) go.transform.localRotation = Quaternion.Euler(Vec(r));
            if (node.TryGetProperty("scale", out var s)) go.transform.localScale = Vec(s);
            if (node.TryGetProperty("mesh", out var mesh))
            {
                go.AddComponent<MeshFilter>().sharedMesh = Primitives.Mesh(Enum.Parse<PrimitiveType>(mesh.GetString()));
                var material = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                {
                    name = node.TryGetProperty("material", out var m) ? m.GetString() : "Default"
                };
                if (node.TryGetProperty("color", out var c) && ColorUtility.TryParseHtmlString(c.GetString(), out var color))
                    material.SetColor("_BaseColor", color);
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            if (node.TryGetProperty("components", out var components))
                foreach (var description in components.EnumerateArray())
                {
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(description.GetProperty("type").GetString()))
                        .First(t => t != null);
                    var component = go.AddComponent(type);
                    foreach (var field in description.EnumerateObject())
                    {
                        var info = type.GetField(field.Name, BindingFlags.Instance | BindingFlags.Public);
                        if (info == null) continue;
                        info.SetValue(component, info.FieldType == typeof(Vector3) ? Vec(field.Value)
                            : info.FieldType == typeof(bool) ? field.Value.GetBoolean()
                            : info.FieldType == typeof(float) ? field.Value.GetSingle()
                            : field.Value.GetString());
                    }
                }
            if (node.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray()) Build(child, go.transform);
            return go;
        }

        static Vector3 Vec(JsonElement e) => new Vector3(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());
    }
}
