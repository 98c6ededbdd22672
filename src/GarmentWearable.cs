/*
 * Builds a natural cubic spline through wearable path points, and validates, copies and installs
 * serialized wearable recipes. WearableData and WearablePartData are string-keyed DTOs. Their
 * Capture methods copy authored components into them. Validate rejects inconsistent or
 * out-of-range values with InvalidDataException. Apply writes values back onto components.
 * WearablePackage checks an item's whole component tree, including unique ids, known acyclic
 * parents and which recipe owns each motion part, then adds WearableHanger, WearableRecipe and
 * WearablePart components to host transforms looked up by component id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Torrinex
{
/// <summary>
/// Natural cubic spline with one parameter unit per input point, so parameters run from 0 to
/// Count-1. second holds the second derivatives at the knots, and b, c and d hold each segment's
/// polynomial coefficients.
/// </summary>
public sealed class WearableCurveSpline{readonly Vector3[]points,second,b,c,d;readonly float[]factor;
public int Count=>points.Length;
public WearableCurveSpline(Vector3[]source){if(source==null||source.Length<2||source.Length>512) throw new ArgumentException("Curve needs 2 to 512 points");points=new Vector3[source.Length];second=new Vector3[source.Length];factor=new float[source.Length];b=new Vector3[source.Length-1];c=new Vector3[b.Length];d=new Vector3[b.Length];
// Forward-elimination multipliers of the Thomas algorithm for the 1-4-1 tridiagonal system of
// uniformly spaced knots. factor[0] stays 0, so factor[1]=1/4 and factor[2]=1/3.75. They depend
// only on the count, so Update reuses them.
for(int i=1;i<source.Length-1;i++)factor[i]=1f/(4f-factor[i-1]);Update(source);}
public void Update(Vector3[]source){if(source==null||source.Length!=Count)throw new ArgumentException("Curve point count cannot change");for(int i=0;i<Count;i++){if(!WearableData.Bounded(source[i]))throw new ArgumentException("Curve point is unbounded");points[i]=source[i];}
second[0]=second[second.Length-1]=Vector3.zero;
// Forward sweep: six times the second difference of neighbouring points, minus the previously
// eliminated value, scaled by the multiplier. Both ends keep zero curvature.
for(int i=1;i<Count-1;i++)second[i]=(6f*(points[i+1]-2f*points[i]+points[i-1])-second[i-1])*factor[i];
// Back substitution from the last interior knot down to index 1 completes the solve.
for(int i=Count-2;i>0;i--)second[i]-=factor[i]*second[i+1];
// Coefficients of points[i] + b e + c e² + d e³ for a local offset e in [0,1]; at e=1 this
// reproduces points[i+1].
for(int i=0;i<b.Length;i++){b[i]=points[i+1]-points[i]-(2f*second[i]+second[i+1])/6f;c[i]=second[i]*.5f;d[i]=(second[i+1]-second[i])/6f;}}
/// <summary>
/// Splits a global parameter into a segment index and a local offset. Clamping and capping the
/// index at Count-2 make the last knot the end of the final segment. With 4 points, 3 gives segment
/// 2 with e=1, 1.5 gives segment 1 with e=0.5, and -1 gives segment 0 with e=0.
/// </summary>
int A(float a,out float e){a=Mathf.Clamp(a,0f,Count-1);int v=Mathf.Min(Count-2,Mathf.FloorToInt(a));e=a-v;return v;}
public Vector3 Evaluate(float parameter){int v=A(parameter,out float e);return points[v]+e*(b[v]+e*(c[v]+e*d[v]));}
/// <summary>
/// Segments have unit parameter length, so the derivative in the local offset is also the
/// derivative in the global parameter.
/// </summary>
public Vector3 Derivative(float parameter){int v=A(parameter,out float e);return b[v]+e*(2f*c[v]+3f*e*d[v]);}
public Vector3 SecondDerivative(float parameter){int v=A(parameter,out float e);return 2f*c[v]+6f*e*d[v];}
/// <summary>
/// Golden-section search for the parameter nearest to point within seed ± halfSpan, clipped to [0,
/// Count-1]. It finds a local minimum, so seed should already be close.
/// </summary>
public float ClosestParameter(Vector3 point,float seed,float halfSpan){
 double a=Math.Max(0,(double)seed-halfSpan),e=Math.Min(Count-1,(double)seed+halfSpan),f,g,h,i,j;
 // Each iteration shrinks the bracket to this fraction, so 32 iterations leave about 2e-7 of its
 // width.
 const double phi=0.61803398874989485;
 f=e-(e-a)*phi;g=a+(e-a)*phi;h=A(point,f);i=A(point,g);
 // If the lower probe is nearer, the minimum lies in [a,g], and the old lower probe is reused as
 // the upper one. Either way only one new distance is computed per iteration.
 for(int n=0;n<32;n++)if(h<i){e=g;g=f;i=h;f=e-(e-a)*phi;h=A(point,f);}else{a=f;f=g;h=i;g=a+(e-a)*phi;i=A(point,g);}
 // The bracket midpoint is returned, unless the window was clipped at a curve end and that end
 // knot is strictly nearer.
 j=(a+e)*.5;if(seed<halfSpan&&A(point,0)<A(point,j))j=0;if(seed>Count-1-halfSpan&&A(point,Count-1)<A(point,j))j=Count-1;return (float)j;}
/// <summary>
/// Squared distance in double precision. Unlike the float overload it does not clamp, so e must
/// already lie in [0, Count-1].
/// </summary>
double A(Vector3 a,double e){int v=Math.Min(Count-2,(int)e);double f=e-v,x=points[v].x+f*(b[v].x+f*(c[v].x+f*d[v].x))-a.x,y=points[v].y+f*(b[v].y+f*(c[v].y+f*d[v].y))-a.y,z=points[v].z+f*(b[v].z+f*(c[v].z+f*d[v].z))-a.z;return x*x+y*y+z*z;}
}

[Serializable] public sealed class WearableData {
 public int version=1; public string kind; public string material=WearableAssetStore.Soft; public bool secured; public float radius=.105f,wrapRadius=.32f,maximumFitOffset=.6f,contactPadding=.02f,supportedTravel=.05f; public Vector3[]path; public int[]shoulderPins; public int ribbonSupportedRows=1;
 /// <summary>
 /// Stops at the first failing rule, so later rules rely on earlier ones having held. F treats NaN
 /// and infinities as out of range.
 /// </summary>
 public void Validate(){bool F(float n,float min,float max)=>float.IsFinite(n)&&n>=min&&n<=max;void Require(bool ok,string why){if(!ok)throw new InvalidDataException("Wearable package rejected: "+why);}
  // More than one supported row is allowed only on a woven ribbon, and never more than the path's
  // interior point count; a 5-point path permits at most 3.
  Require(version==1,"recipe version is not 1");Require(kind==WearableAssetStore.Sash||kind==WearableAssetStore.Pendant||kind==WearableAssetStore.Ribbon||kind==WearableAssetStore.Hanger,"unknown recipe kind");Require(!secured||kind==WearableAssetStore.Hanger,"only hangers may be secured");Require(material==WearableAssetStore.Soft||material==WearableAssetStore.Woven,"unknown strand material");Require(ribbonSupportedRows>=1&&ribbonSupportedRows<=30,"ribbon support count is outside 1 to 30");Require(ribbonSupportedRows==1||kind==WearableAssetStore.Ribbon&&material==WearableAssetStore.Woven&&path!=null&&ribbonSupportedRows<=path.Length-2,"ribbon support count is unsafe for this path");
  // Hangers use only two endpoints, radius and secured, so they return before the tube, length and
  // pin checks.
  if(kind==WearableAssetStore.Hanger){Require(path!=null&&path.Length==2&&path.All(Bounded),"hanger needs exactly bounded start/end points");Require(F(Vector3.Distance(path[0],path[1]),.05f,1.5f)&&F(radius,.01f,.35f),"hanger geometry is outside bounds");Require(shoulderPins==null||shoulderPins.Length==0,"hanger may not pin bone indices");return;}
  Require(F(radius,.01f,.25f)&&F(wrapRadius,.01f,1f)&&wrapRadius>radius,"tube radii are outside bounds");
  Require(F(maximumFitOffset,.001f,1f)&&F(contactPadding,0f,.03f)&&F(supportedTravel,.01f,.2f),"fit or leash distances are outside their safety bounds");
  Require(path!=null&&path.Length>=3&&path.Length<=32&&path.All(Bounded),"path needs 3 to 32 bounded points");for(int i=1;i<path.Length;i++)Require(Vector3.Distance(path[i-1],path[i])>.005f,"path has a degenerate segment");
  // Summing segment lengths is reached only after path was proven non-null with at least 3 points.
  Require(path.Zip(path.Skip(1),Vector3.Distance).Sum()<=6f,"path is longer than 6 metres");
  // Pins are increasing interior path indices on opposite sides: both z positive and x signs
  // differing, e.g. -0.1 and 0.12. Otherwise, a sash's first point must lie within 3 cm of
  // wrapRadius from the y axis in the xz plane; (0.3, y, 0.1) has radius about 0.316, inside
  // 0.32's tolerance.
  if(kind==WearableAssetStore.Pendant){Require(shoulderPins!=null&&shoulderPins.Length==2&&shoulderPins[0]>0&&shoulderPins[1]<path.Length-1&&shoulderPins[0]<shoulderPins[1],"pendant needs interior left/right pins");Require(path[shoulderPins[0]].z>0&&path[shoulderPins[1]].z>0&&path[shoulderPins[0]].x*path[shoulderPins[1]].x<0,"pendant pins must be on opposite shoulders");}
  else{Require(shoulderPins==null||shoulderPins.Length==0,"non-pendant recipe may not pin bone indices");if(kind==WearableAssetStore.Sash)Require(Mathf.Abs(new Vector2(path[0].x,path[0].z).magnitude-wrapRadius)<.03f,"sash path must start at the collar ring");}
 }
 /// <summary>
 /// Finite and within ±5 on every axis.
 /// </summary>
 internal static bool Bounded(Vector3 p)=>float.IsFinite(p.x)&&float.IsFinite(p.y)&&float.IsFinite(p.z)&&Mathf.Max(Mathf.Abs(p.x),Mathf.Abs(p.y),Mathf.Abs(p.z))<=5;

 /// Losslessly copies an in-memory authoring recipe into its shippable DTO.
 public static WearableData Capture(WearableRecipe r)=>new() {
  version=r.version,
  kind=r.attachmentOnly?WearableAssetStore.Ribbon:r.shoulderDrape?WearableAssetStore.Pendant:WearableAssetStore.Sash,
  material=r.material==WearablePart.StrandMaterial.Woven?WearableAssetStore.Woven:WearableAssetStore.Soft,
  radius=r.radius,wrapRadius=r.wrapRadius,maximumFitOffset=r.maximumFitOffset,
  contactPadding=r.contactPadding,supportedTravel=r.supportedTravel,
  path=r.path?.ToArray(),shoulderPins=r.shoulderPins?.ToArray(),
  ribbonSupportedRows=r.ribbonSupportedRows
 };

 /// Losslessly copies a simple free hanger into the same validated DTO.
 public static WearableData Capture(WearableHanger r)=>new() {
  kind=WearableAssetStore.Hanger,secured=r.secured,radius=r.radius,
  path=new[] {r.pivot,r.tip},shoulderPins=Array.Empty<int>()
 };

 /// Verifies everything and then mutates only r.
 public void Apply(WearableHanger r){Validate();if(kind!=WearableAssetStore.Hanger)throw new InvalidDataException("not a hanger recipe");
  // Validation runs before any assignment, so a rejected or non-hanger DTO leaves r untouched.
  r.pivot=path[0];r.tip=path[1];r.radius=radius;r.secured=secured;}
 /// Verifies everything and then mutates only r.
 public void Apply(WearableRecipe r){Validate();if(kind==WearableAssetStore.Hanger)throw new InvalidDataException("hanger recipe cannot apply to a tube");
  // Capture tests attachmentOnly first, so a recipe with both flags set returns as a ribbon with
  // shoulderDrape false.
  r.version=version;r.attachmentOnly=kind==WearableAssetStore.Ribbon;r.shoulderDrape=kind==WearableAssetStore.Pendant;
  // Validate admits only Woven or Soft, and Soft becomes Plush, mirroring Capture.
  r.material=material==WearableAssetStore.Woven?WearablePart.StrandMaterial.Woven:WearablePart.StrandMaterial.Plush;
  r.radius=radius;r.wrapRadius=wrapRadius;r.maximumFitOffset=maximumFitOffset;
  // Arrays are copied so the recipe never shares them with the DTO; Validate guarantees a non-null
  // path for tube kinds.
  r.contactPadding=contactPadding;r.supportedTravel=supportedTravel;r.path=path.ToArray();
  r.shoulderPins=shoulderPins?.ToArray()??Array.Empty<int>();r.ribbonSupportedRows=ribbonSupportedRows;}
}

[Serializable] public sealed class WearablePartData {
 /// <summary>
 /// Capture looks keys up by enum value, so a motion missing from this table makes Capture throw.
 /// </summary>
 static readonly Dictionary<string,WearablePart.Motion> motions=new(){{"attached",WearablePart.Motion.Fixed},{"flexible",WearablePart.Motion.Flexible},{"rigid-end",WearablePart.Motion.RigidEnd},{"supported-wrap",WearablePart.Motion.SupportedWrap},{"detail",WearablePart.Motion.LooseDetail}};
 public string motion,material=WearableAssetStore.Soft,rigidTip;
 public int endpoint=-1;
 public bool closedSurface;
 public float radius=.04f,bendStiffness=.02f;
 public float[]sectionRadii;
 public Vector3[]path;
 /// <summary>
 /// owner.path must be non-null, because the endpoint and section-radius rules read its length.
 /// </summary>
 public void Validate(WearableData owner){void Require(bool ok,string why){if(!ok)throw new InvalidDataException("Wearable part rejected: "+why);}
  Require(motion!=null&&motions.ContainsKey(motion),"unknown part motion");
  // -1 means no endpoint; otherwise the value must be the first or last index of the owner's path.
  Require(endpoint==-1||endpoint==0||endpoint==owner.path.Length-1,"part endpoint is not a rail endpoint");
  Require(material==WearableAssetStore.Soft||material==WearableAssetStore.Woven,"unknown part material");
  Require(motion!="supported-wrap"||owner.kind==WearableAssetStore.Sash,"supporting wrap is valid only on a pendant's neck section");
  // An owner radius of 0.1 allows section radii from 0.09 to 0.11, one per owner path point.
  if(motion=="flexible")Require(sectionRadii!=null&&sectionRadii.Length==owner.path.Length&&sectionRadii.All(r=>float.IsFinite(r)&&r>=owner.radius*.9f&&r<=owner.radius*1.1f),"flexible body needs one bounded radius per rail vertex");
  else Require(sectionRadii==null||sectionRadii.Length==0,"only a flexible body may carry section radii");
  // Detail parts carry their own short tube, with the same 5 mm segment rule as recipes; every
  // other motion must have neither a path nor a rigid tip.
  if(motion=="detail"){
   Require(path!=null&&path.Length>=2&&path.Length<=128&&path.All(WearableData.Bounded),"detail path needs 2 to 128 bounded points");
   for(int i=1;i<path.Length;i++)Require(Vector3.Distance(path[i-1],path[i])>.005f,"detail path has a degenerate segment");
   Require(path.Zip(path.Skip(1),Vector3.Distance).Sum()<=2,"detail path is longer than 2 metres");
   Require(float.IsFinite(radius)&&radius>=.005f&&radius<=.25f&&float.IsFinite(bendStiffness)&&bendStiffness>=0&&bendStiffness<=1,"detail body has unsafe geometry");
  }else Require((path==null||path.Length==0)&&string.IsNullOrEmpty(rigidTip),"non-detail part may not own a detail path");
 }

 /// Losslessly copies one authored part into its validated shippable DTO.
 public static WearablePartData Capture(WearablePart p,Func<Transform,string>id)=>new() {
  motion=motions.First(kv=>kv.Value==p.motion).Key,endpoint=p.endpoint,closedSurface=p.closedSurface,sectionRadii=p.sectionRadii?.ToArray(),
  path=p.detailPath?.ToArray(),radius=p.detailRadius,bendStiffness=p.detailBendStiffness,
  material=p.detailMaterial==WearablePart.StrandMaterial.Woven?WearableAssetStore.Woven:WearableAssetStore.Soft,
  rigidTip=p.detailRigidTip!=null?id(p.detailRigidTip):null
 };

 public void Apply(WearablePart p,Func<string,Transform>resolve){
  // No validation happens here, and an unknown motion throws KeyNotFoundException;
  // WearablePackage.Apply validates first. Null arrays become empty arrays.
  p.motion=motions[motion];p.endpoint=endpoint;p.closedSurface=closedSurface;p.sectionRadii=sectionRadii?.ToArray()??Array.Empty<float>();p.detailPath=path?.ToArray()??Array.Empty<Vector3>();
  p.detailRadius=radius;p.detailBendStiffness=bendStiffness;p.detailMaterial=material==WearableAssetStore.Woven?WearablePart.StrandMaterial.Woven:WearablePart.StrandMaterial.Plush;
  // resolve must accept the identifiers that Capture's id function produced.
  p.detailRigidTip=string.IsNullOrEmpty(rigidTip)?null:resolve(rigidTip);
 }
}

public static class WearablePackage {
public static bool Present(CollectionItem item)=>item.components.Any(c=>c.wearable!=null||c.binding!=null);
 public static void Validate(CollectionItem item,bool allowHatPendant=false){void Require(bool ok,string why){if(!ok)throw new InvalidDataException("Wearable item rejected: "+why);}
  // Items without wearables pass unchecked. Identifiers must be unique before ToDictionary, which
  // throws on duplicate keys.
  if(!Present(item))return;Require(item.components.Select(c=>c.id).Distinct().Count()==item.components.Count(),"component identifiers are not unique");
  var components=item.components.ToDictionary(c=>c.id);CollectionComponent parent(CollectionComponent c)=>string.IsNullOrEmpty(c.parent)?null:components[c.parent];
  // Runs before the cycle walk, because parent indexes the dictionary and would throw on an
  // unknown parent.
  foreach(var c in item.components)Require(string.IsNullOrEmpty(c.parent)||components.ContainsKey(c.parent),"component parent is unknown "+c.id);
  // In a tree, walking up from any component takes at most Count steps, so more steps means the
  // parent chain loops.
  foreach(var c in item.components){var n=0;for(var p=c;p!=null;p=parent(p))Require(++n<=components.Count,"component parents form a cycle "+c.id);}
  // Nearest recipe holder, counting c itself; motion below does the same for bindings.
  CollectionComponent wearableAttached(CollectionComponent c){for(;c!=null;c=parent(c))if(c.wearable!=null)return c;return null;}
  CollectionComponent motion(CollectionComponent c){for(;c!=null;c=parent(c))if(c.binding!=null)return c;return null;}
  Require(item.slot!=WearableAssetStore.Body,"body may not hold wearables");
  Require(item.components.Count(c=>c.wearable!=null)<=4,"too many independent wearable roots");
  foreach(var c in item.components){
   // Ancestors above a recipe must hold no recipe, so every component has at most one owning
   // recipe.
   if(c.wearable!=null){c.wearable.Validate();Require(wearableAttached(parent(c))==null,"independent wearable is parented to another recipe");
    var hanger=c.wearable.kind==WearableAssetStore.Hanger;
    // Hangers fit back or tail, or hat when allowHatPendant is set and they are unsecured. Ribbons
    // fit any slot but body, and other tubes fit only neck.
    Require(hanger?item.slot==WearableAssetStore.AccessoryBack||item.slot==WearableAssetStore.AccessoryTail||(allowHatPendant&&item.slot==WearableAssetStore.AccessoryHat&&!c.wearable.secured):c.wearable.kind==WearableAssetStore.Ribbon||item.slot==WearableAssetStore.AccessoryNeck,"wearable kind does not fit its slot");
    var bound=item.components.Where(p=>wearableAttached(p)==c&&p.binding!=null).ToArray();
    // A woven ribbon padded by at least 5 mm whose parts are all flexible is the only tube excused
    // from needing a rigid-end part.
    var adaptiveRibbon=c.wearable.kind==WearableAssetStore.Ribbon&&c.wearable.material==WearableAssetStore.Woven&&c.wearable.contactPadding>=.005f&&bound.All(p=>p.binding.motion=="flexible");
    // A hanger owns no motion parts; a tube needs at least one flexible part.
    Require(hanger?bound.Length==0:bound.Any(p=>p.binding.motion=="flexible")&&(adaptiveRibbon||bound.Any(p=>p.binding.motion=="rigid-end")),"anatomy motion is incomplete");
    Require(bound.Count(p=>p.binding.motion=="detail")<=12,"too many loose detail parts");
   }
   var owner=wearableAttached(c);Require(c.binding==null||owner!=null,"motion component has no wearable ancestor "+c.id);
   if(owner!=null){Require(c.motion==null,"wearable-attached component still has a private motion "+c.id);
    Require((c.anchor??WearableAssetStore.Bone)==WearableAssetStore.Bone,"wearable part uses a non-portable host");
    // Components with parts under a tube need a binding on themselves or an ancestor.
    Require(owner.wearable.kind==WearableAssetStore.Hanger||c.parts.Length==0||motion(c)!=null,"decorative wearable part is detached from its motion "+c.id);
    if(c.binding!=null){c.binding.Validate(owner.wearable);
     // The nearest binding strictly above a detail part must be rigid-end.
     if(c.binding.motion=="detail")Require(motion(parent(c))?.binding.motion=="rigid-end","detail part needs a rigid-end parent");
     // The tip must be another known component and a descendant of c, with c as its nearest
     // binding, so no other motion part lies between them.
     if(!string.IsNullOrEmpty(c.binding.rigidTip)){Require(components.TryGetValue(c.binding.rigidTip,out var tip)&&tip!=c,"loose detail geometry tip is unknown");var d=parent(tip);while(d!=null&&d!=c)d=parent(d);Require(d==c&&motion(tip)==c,"loose detail geometry tip is outside its own rigid part");}
    }
   }
  }
 }

 /// Creates wearable and motion components on each host. Full validation
 /// occurs first; hosts are resolved by component identifier.
 public static void Apply(CollectionItem item,IReadOnlyDictionary<string,Transform>components){
  // allowHatPendant is true here, so unsecured hat hangers install even though Validate rejects
  // them by default.
  Validate(item,true);
  foreach(var c in item.components){
   // A component id missing from components throws KeyNotFoundException, after earlier hosts were
   // already given components.
   if(c.wearable!=null)if(c.wearable.kind==WearableAssetStore.Hanger)c.wearable.Apply(components[c.id].gameObject.AddComponent<WearableHanger>());else c.wearable.Apply(components[c.id].gameObject.AddComponent<WearableRecipe>());
   if(c.binding!=null)c.binding.Apply(components[c.id].gameObject.AddComponent<WearablePart>(),id=>components[id]);
  }
  // Each installed recipe's own Validate runs only after every host has received its components.
  foreach(var c in item.components.Where(c=>c.wearable!=null))if(c.wearable.kind==WearableAssetStore.Hanger)components[c.id].GetComponent<WearableHanger>().Validate();else components[c.id].GetComponent<WearableRecipe>().Validate();
 }
}
}
