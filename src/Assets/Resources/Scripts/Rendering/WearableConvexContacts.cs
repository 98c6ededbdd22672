/*
 * Covers a closed convex collider mesh with at most 64 padded spheres, stored as capsules whose
 * two ends coincide. TryGenerate welds and transforms the collider, derives outward face planes,
 * then builds candidate balls that stay inside every plane, each with a bitmask of the sample
 * points from WearableBodyShell.Sample it reaches. A greedy pass keeps the candidate covering the
 * most uncovered points until none remain; every failed check reports its reason through rejected
 * and returns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex {
public static class WearableConvexContacts {
/// <summary>
/// Padding and Coverage are metres, divided by metresPerUnit before use; MaximumShapes also serves
/// as the 64-bit word width of the coverage masks.
/// </summary>
public const float Padding=.003f, Coverage=.006f; public const int MaximumShapes=64;
struct Face { public Vector3 normal,centre; public float offset; }
struct Ball { public Vector3 centre; public float radius; public ulong[] coverage; }

public static bool TryGenerate(Mesh mesh,Matrix4x4 matrix,Transform anchor,float metresPerUnit,out List<WearableSurfaceRecipe.Capsule> shapes,System.Action<string> rejected=null) {
using(Hitches.Span measured=Hitches.Measure("WearableConvexContacts.TryGenerate")) {
shapes=null; bool Reject(string reason){ rejected?.Invoke(reason); return false; }
if(mesh==null||!mesh.isReadable||!float.IsFinite(metresPerUnit)||metresPerUnit<=0f) return Reject("mesh unreadable or unit invalid");
var vertices=mesh.vertices; var triangles=mesh.triangles; if(vertices.Length<4||triangles.Length<12||triangles.Length>4096*3) return Reject("mesh empty or too complex");
Vector3Int Q(Vector3 p,float s) { return new Vector3Int(Mathf.RoundToInt(p.x/s),Mathf.RoundToInt(p.y/s),Mathf.RoundToInt(p.z/s)); }
bool Finite(Vector3 v) { return float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z); }
// With metresPerUnit .01, epsilon is .001 units, padding .3 and coverage .6.
float epsilon=1e-5f/metresPerUnit; float padding=Padding/metresPerUnit; float coverage=Coverage/metresPerUnit;
var raw=new List<Vector3>(); int[] remap=new int[vertices.Length]; var index=new Dictionary<Vector3Int,int>();
// Transformed vertices rounding to the same epsilon grid cell merge into one raw point, so split
// seams share indices for the edge check.
for(int i=0;i<vertices.Length;i++) { Vector3 p=matrix.MultiplyPoint3x4(vertices[i]); if(!Finite(p)) return Reject("non-finite collider vertex"); var key=Q(p,epsilon); if(!index.TryGetValue(key,out int found)) { found=raw.Count; index.Add(key,found); raw.Add(p); } remap[i]=found; }
Vector3 centroid=Vector3.zero; foreach(Vector3 p in raw) centroid+=p; centroid/=raw.Count;
var faces=new List<Face>(); var edges=new Dictionary<(int,int),(int,int)>(); double six=0;
// Per undirected edge, counts uses and sums +1 or -1 by direction; a closed, consistently wound
// surface gives (2, 0) for every edge.
void Edge(int a,int b) { var key=a<b?(a,b):(b,a); edges.TryGetValue(key,out var v); edges[key]=(v.Item1+1,v.Item2+(a<b?1:-1)); }
// Degenerate and near-zero-area triangles are dropped; six accumulates six times the signed volume
// around the centroid, whose sign reveals the winding.
for(int i=0;i<triangles.Length;i+=3) { int a=remap[triangles[i]],b=remap[triangles[i+1]],c=remap[triangles[i+2]]; if(a==b||b==c||c==a) continue; Vector3 A=raw[a],B=raw[b],C=raw[c],normal=Vector3.Cross(B-A,C-A); float area=normal.sqrMagnitude; if(area<epsilon*epsilon*Mathf.Max((B-A).sqrMagnitude,(C-A).sqrMagnitude)) continue; six+=Vector3.Dot(A-centroid,Vector3.Cross(B-centroid,C-centroid)); normal/=normal.magnitude; float offset=Vector3.Dot(normal,A); faces.Add(new Face { normal=normal,offset=offset,centre=(A+B+C)/3f }); Edge(a,b); Edge(b,c); Edge(c,a); }
if(faces.Count<4) return Reject("topology too small");
foreach(var edge in edges.Values) if(edge.Item1!=2||edge.Item2!=0) return Reject("non-manifold collider");
// Negative volume means inward normals, so all planes flip to point outward, making offset minus
// normal·point positive inside.
if(six<0) for(int i=0;i<faces.Count;i++) { var f=faces[i]; f.normal=-f.normal; f.offset=-f.offset; faces[i]=f; }
float inradius=float.PositiveInfinity; foreach(var face in faces) inradius=Mathf.Min(inradius,face.offset-Vector3.Dot(face.normal,centroid));
if(inradius<=epsilon) return Reject("thin collider");
var body=new List<Vector3>(); if(!WearableBodyShell.Sample(mesh,matrix,body,32768)) return Reject("body unavailable");
var points=new List<Vector3>(); var unique=new HashSet<Vector3Int>(); foreach(var p in body) if(unique.Add(Q(p,epsilon))) points.Add(p);
if(points.Count>4096) return Reject("body too complex");
// One ulong per 64 points, rounded up: 100 points need 2 words, and point 70 is bit 6 of word 1.
int words=(points.Count+63)/MaximumShapes; var candidates=new List<Ball>();
void Candidate(Vector3 c,float radius) {
 if(radius<0f||!float.IsFinite(radius)||!Finite(c)) return;
 // A ball crossing any plane by more than 4 epsilon is dropped; accepted ones are padded and cover
 // points within radius plus coverage.
 foreach(var face in faces) if(Vector3.Dot(face.normal,c)+radius-face.offset>epsilon*4f) return;
 radius+=padding; float limit=(radius+coverage)*(radius+coverage); var mask=new ulong[words];
 for(int i=0;i<points.Count;i++) if((points[i]-c).sqrMagnitude<=limit) mask[i/MaximumShapes]|=1UL<<(i%MaximumShapes);
 candidates.Add(new Ball { centre=c,radius=radius,coverage=mask });
}
// One central ball is often exact and drastically cheaper.
Candidate(centroid,inradius);
if(candidates.Count>0) {
 var only=candidates[0]; int count=0; foreach(ulong word in only.coverage) count+=PopCount(word);
 if(count==points.Count) { shapes=new List<WearableSurfaceRecipe.Capsule> { new WearableSurfaceRecipe.Capsule { anchor=anchor,a=only.centre,b=only.centre,radius=only.radius } }; return true; }
}
foreach(var face in faces) {
 float limit=float.PositiveInfinity;
 foreach(var other in faces) {
  float cosine=1f-Vector3.Dot(face.normal,other.normal);
  // A ball of radius r touching this face at its centre stays inside another plane only while r ≤
  // depth/(1 − dot of normals), so limit is the largest such ball.
  if(cosine>1e-6f) limit=Mathf.Min(limit,Mathf.Max(0f,other.offset-Vector3.Dot(other.normal,face.centre))/cosine);
 }
 Candidate(face.centre-face.normal*limit,limit);
}
foreach(Vector3 point in points) {
 Vector3 ray=centroid-point; float length=ray.magnitude; if(length<=epsilon) continue; ray/=length; float distance=length;
 // The step toward the centroid is capped so the centre's depth in each plane stays at least the
 // step minus padding and 95% of coverage; radius is then the centre's actual smallest depth.
 foreach(var face in faces) { float speed=1f+Vector3.Dot(face.normal,ray); if(speed>1e-6f) distance=Mathf.Min(distance,(face.offset-Vector3.Dot(face.normal,point)+padding+coverage*.95f)/speed); }
 if(distance<0f) continue;
 Vector3 centre=point+ray*distance; float radius=float.PositiveInfinity;
 foreach(var face in faces) radius=Mathf.Min(radius,face.offset-Vector3.Dot(face.normal,centre));
 Candidate(centre,radius);
}
foreach(Vector3 point in raw) Candidate(point,0f);
var remaining=new ulong[words]; for(int i=0;i<points.Count;i++) remaining[i/MaximumShapes]|=1UL<<(i%MaximumShapes);
int left=points.Count; var chosen=new List<WearableSurfaceRecipe.Capsule>();
while(left>0&&chosen.Count<MaximumShapes) {
 int best=-1,bestCount=0;
 // Ties keep the earlier candidate.
 for(int c=0;c<candidates.Count;c++) { int count=0; for(int w=0;w<words;w++) count+=PopCount(candidates[c].coverage[w]&remaining[w]); if(count>bestCount) { best=c;bestCount=count; } }
 if(best<0) return Reject("no compact closed cover ("+left+" of "+points.Count+" left after "+chosen.Count+", "+candidates.Count+" candidates)");
 var b=candidates[best]; chosen.Add(new WearableSurfaceRecipe.Capsule { anchor=anchor,a=b.centre,b=b.centre,radius=b.radius });
 for(int w=0;w<words;w++) remaining[w]&=~b.coverage[w]; left-=bestCount;
}
if(left>0) return Reject("no compact closed cover ("+left+" of "+points.Count+" left)");
shapes=chosen; return true; }}
/// <summary>
/// Counts set bits by summing pairs, nibbles and bytes in parallel, then gathering the byte sums
/// into the top byte through the multiply.
/// </summary>
static int PopCount(ulong v) { v=v-((v>>1)&0x5555555555555555UL); v=(v&0x3333333333333333UL)+((v>>2)&0x3333333333333333UL); return (int)((((v+(v>>4))&0x0F0F0F0F0F0F0F0FUL)*0x0101010101010101UL)>>56); }
}
}
