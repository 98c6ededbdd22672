/*
 * Stores convex collision hulls for worn meshes in JSON files named by a hash of the mesh
 * geometry. Export writes a mesh's vertices and triangles as a Source record to <hash>.json unless
 * that file already exists. Load reads the same path as a Baked record, checks every hull against
 * the source mesh and builds one Mesh per hull.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torrinex {
public static class WearableConvexCompound {
[Serializable] public sealed class Hull { public Vector3[] vertices; public int[] triangles; }
[Serializable] public sealed class Source { public string name; public string sourceHash; public Vector3[] vertices; public int[] triangles; public int version=1; }
/// <summary>
/// Load accepts only version 1, a sourceHash equal to the file's own key and 1 to 64 hulls;
/// generator is read but never checked.
/// </summary>
[Serializable] public sealed class Baked { public int version; public string sourceHash; public string generator; public Hull[] hulls; }

/// <summary>The worn mesh a body source was measured from (the rest mesh under a flight-wind copy); baked hulls are keyed by it.</summary>
public static Mesh WornSource(WearableBodyShell.Source source) => source.filter != null ? WearableFitPose.RestMesh(source.filter) : source.mesh;
/// <summary>
/// True only when every vertex puts weight0 above .9999 on the first vertex's bone; bone is that
/// index, or -1 (with false) for a mesh without bone weights.
/// </summary>
public static bool RigidBone(SkinnedMeshRenderer skin, out int bone) { var weights = skin.sharedMesh.boneWeights; bone=weights.Length==0?-1:weights[0].boneIndex0; int index=bone; return bone>=0&&weights.All(w=>w.weight0>.9999f&&w.boneIndex0==index); }

public static string Key(Mesh mesh) {
using var stream=new MemoryStream();
// Writes the counts first, then each x, y, z and each index, so only meshes with equal counts,
// positions and index order share a key; the digest becomes 64 lowercase hex digits.
using(var writer=new BinaryWriter(stream,Encoding.UTF8,true)) { var vertices=mesh.vertices; var triangles=mesh.triangles; writer.Write(vertices.Length); writer.Write(triangles.Length); foreach(var v in vertices) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); } foreach(int i in triangles) writer.Write(i); }
using var hash=SHA256.Create();
return BitConverter.ToString(hash.ComputeHash(stream.ToArray())).Replace("-","").ToLowerInvariant();
}

/// <summary>
/// Skinned meshes weighted to more than one bone produce no file.
/// </summary>
public static void Export(SkinnedMeshRenderer skin,string folder) { if(!RigidBone(skin,out _)) return; Export(skin.sharedMesh,skin.name,folder); }

public static void Export(Mesh mesh,string name,string folder) {
Directory.CreateDirectory(folder);
string key=Key(mesh); string path=Path.Combine(folder,key+".json"); if(File.Exists(path)) return;
var baked=new Source { name=name,sourceHash=key,vertices=mesh.vertices,triangles=mesh.triangles };
File.WriteAllText(path,JsonUtility.ToJson(baked));
}

public static IReadOnlyList<Mesh> Load(Mesh source,string folder) {
string key=Key(source); string path=Path.Combine(folder,key+".json"); var baked=JsonUtility.FromJson<Baked>(File.ReadAllText(path));
// A file without hulls, with another version, or with a hash that no longer matches the mesh fails
// here, before any Mesh exists.
if(baked==null||baked.version!=1||baked.sourceHash!=key||baked.hulls==null||baked.hulls.Length<1||baked.hulls.Length>64) throw new InvalidDataException("Invalid convex collider for "+source.name);
var meshes=new List<Mesh>();
// If any hull fails, the meshes already built are destroyed (Destroy in play mode,
// DestroyImmediate otherwise) and the exception is rethrown.
try {
 // Expand grows the size by .012, so hull vertices may sit up to .006 outside the source bounds on
 // each side.
 var bounds=source.bounds; bounds.Expand(.012f);
 foreach(Hull hull in baked.hulls) {
  if(hull==null||hull.vertices==null||hull.vertices.Length<4||hull.vertices.Length>64||hull.triangles==null||hull.triangles.Length<12||hull.triangles.Length>762||hull.triangles.Length%3!=0||hull.triangles.Any(i=>i<0||i>=hull.vertices.Length)||hull.vertices.Any(v=>!float.IsFinite(v.x)||!float.IsFinite(v.y)||!float.IsFinite(v.z)||!bounds.Contains(v))) throw new InvalidDataException("Invalid convex hull for "+source.name);
  var mesh=new Mesh { name=source.name+" Convex Hull" }; meshes.Add(mesh); mesh.vertices=hull.vertices; mesh.triangles=hull.triangles; mesh.RecalculateBounds();
 }
 return meshes;
} catch { foreach(var mesh in meshes) { if(Application.isPlaying) UnityEngine.Object.Destroy(mesh); else UnityEngine.Object.DestroyImmediate(mesh); } throw; }
}
}
}
