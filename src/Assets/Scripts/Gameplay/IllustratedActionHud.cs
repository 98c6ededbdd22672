/*
 * Draws a screen-space HUD for each seated wizard: a mana reservoir, a percentage number, and dash
 * and strike icons that fill up as cooldowns run out. Initialize has to run first. It registers
 * with the CourtyardHud, builds an overlay canvas and two seats from loaded art sheets, then calls
 * Refresh. After that, LateUpdate calls Refresh every frame. Refresh hides the whole canvas
 * whenever a menu, replay, onboarding or arrival state is active. Otherwise it fills the first
 * seat from the local wizard, and the second seat only during split screen.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Torrinex {
public sealed class IllustratedActionHud:MonoBehaviour {
/// <summary>
/// textScale starts at -1, so it never equals a real canvas scale factor and the first shown frame
/// always rebuilds the text.
/// </summary>
Courtyard world;CourtyardHud incumbent;FirstSteps first;Onboarding onboarding;Canvas canvas;Sprite dashSprite,strikeSprite,frameSprite;float textScale=-1f;Seat[] seats;static readonly Color Cream=new Color(.98f,.94f,.8f);static readonly Color Low=new Color(1,.53f,.31f);
public bool Showing=>canvas!=null&&canvas.enabled;
/// <summary>
/// Reports the first seat's energy as an unclamped percentage of capacity. The capacity is floored
/// at 0.01 so it never divides by zero.
/// </summary>
public float DisplayedEnergy=>seats==null?0:seats[0].energy/Mathf.Max(.01f,world.tuning.ConcentrationCapacity)*100f;
public float DisplayedDashFill=>seats==null?0:seats[0].dash.fillAmount;
public float DisplayedStrikeFill=>seats==null?0:seats[0].strike.fillAmount;
public bool DashAvailable=>seats!=null&&seats[0].dashAvailable;
public bool SecondSeatShowing=>Showing&&seats[1].root.gameObject.activeSelf;
/// <summary>
/// Holds the widgets and last values for one player. lastNumber starts at -1 so the first update
/// always writes the text.
/// </summary>
sealed class Seat{public RectTransform root;public Reservoir fill;public Image dash,strike,dashBase,strikeBase;public Text number,energyLabel,dashLabel,strikeLabel;public float energy;public bool dashAvailable;public int lastNumber=-1;}
[RequireComponent(typeof(CanvasRenderer))]
public sealed class Reservoir:MaskableGraphic {
 readonly Vector2[] triangle=new Vector2[3],clipped=new Vector2[4];float amount=-1f;
 static readonly Vector2[] Channel={new Vector2(438,273),new Vector2(1828,273),new Vector2(1873,315),new Vector2(1854,341),new Vector2(1874,363),new Vector2(1827,409),new Vector2(438,409),new Vector2(479,341)};
 public Reservoir(){useLegacyMeshGeneration=false;}
 /// <summary>
 /// Rebuilds the mesh only when the value actually changes. The initial -1 makes the first
 /// assignment always count.
 /// </summary>
 public float Amount{set{if(Mathf.Approximately(amount,value))return;amount=value;SetVerticesDirty();}}
 protected override void OnPopulateMesh(VertexHelper mesh) {
  // At zero or below no vertices are emitted, so an empty beam draws nothing.
  mesh.Clear();if(amount<=0)return;
  // Maps the amount onto the channel's x range. For example, 0.5 gives 438 + 0.5 × 1436 = 1156.
  float fill=Mathf.Lerp(438,1874,amount);Rect r=rectTransform.rect;
  for(int i=0;i<Channel.Length;i++){
   triangle[0]=new Vector2(1160,341);triangle[1]=Channel[i];triangle[2]=Channel[(i+1)%Channel.Length];int n=0;
   for(int v=0;v<3;v++){Vector2 a=triangle[(v+2)%3],b=triangle[v];
    // Clips each fan triangle against x ≤ fill, one edge at a time. When an edge crosses the line,
    // the crossing point is added. Each inside vertex is kept as well. A triangle cut by a single
    // line has at most four points, which is the size of clipped.
    if((a.x<=fill)!=(b.x<=fill))clipped[n++]=Vector2.Lerp(a,b,(fill-a.x)/(b.x-a.x));
    if(b.x<=fill)clipped[n++]=b;}
   int start=mesh.currentVertCount;
   for(int k=0;k<n;k++){
    // Shades from teal at the top edge (y 273) to deep blue at the bottom (y 409).
    Vector2 p=clipped[k];float t=Mathf.InverseLerp(273,409,p.y);
    Color c=Color.Lerp(new Color(.1f,.66f,.71f),new Color(.015f,.28f,.38f),t);
    // Art y grows downward, so it is flipped into the rect's upward y.
    mesh.AddVert(new Vector3(r.x+p.x/2048*r.width,r.y+(1-p.y/683)*r.height),c,Vector2.zero);}
   // Fans the clipped polygon into triangles. With fewer than three points nothing is added.
   for(int k=1;k+1<n;k++)mesh.AddTriangle(start,start+k,start+k+1);
  }
 }
}
/// <summary>
/// Returns the point 28 units right of a seat's panel at the given local height. The y value is
/// measured from the top of the screen.
/// </summary>
internal Vector2 ResourceScreenPoint(int seat,float bottom) {
 var root=seats[seat].root;var point=RectTransformUtility.WorldToScreenPoint(null,root.TransformPoint(new Vector3(root.rect.xMax+28,bottom,0)));
 return new Vector2(point.x,Screen.height-point.y);
}
public void Initialize(Courtyard courtyard) {
 world=courtyard;first=world.GetComponent<FirstSteps>();onboarding=world.GetComponent<Onboarding>();incumbent=world.GetComponent<CourtyardHud>();incumbent.IllustratedActions=this;
 var surface=new GameObject("Illustrated arcane actions",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
 surface.transform.SetParent(transform,false);canvas=surface.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=5;
 var scaler=surface.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1600,900);scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand;
 Texture2D dash=Resources.Load<Texture2D>($"Fonts/{nameof(IllustratedArts.DashTexture)}"),beam=Resources.Load<Texture2D>($"Fonts/{nameof(IllustratedArts.BeamTexture)}");
 dashSprite=Sprite.Create(dash,new Rect(0,0,dash.width/2,dash.height),Vector2.one*.5f,100);strikeSprite=Sprite.Create(dash,new Rect(dash.width/2,0,dash.width/2,dash.height),Vector2.one*.5f,100);
 frameSprite=Sprite.Create(beam,new Rect(0,0,beam.width,beam.height),Vector2.one*.5f,100);
 // Refresh runs right away so the canvas starts shown or hidden correctly, instead of waiting for
 // the first LateUpdate.
 seats=new[] {CreateSeat(surface.transform,"Local arcane powers"),CreateSeat(surface.transform,"Second arcane powers")};Refresh();
}
Seat CreateSeat(Transform parent,string name) {
 // The frame, the reservoir and the number share the left 272-unit column. The two ability icons
 // sit to the right at x 312 and 404.
 var seat=new Seat();seat.root=Rect(parent,name,0,0,500,190);
 Picture(seat.root,"Onboarding/Ward online",frameSprite,24,40,272,90.667f);
 seat.fill=Rect(seat.root,"Onboarding/Ward press-once prompt",24,40,272,90.667f).gameObject.AddComponent<Reservoir>();seat.fill.raycastTarget=false;
 seat.number=Label(seat.root,"Onboarding/Currency-bearing player-look chosen no reject action",24,110,272,58,48,true);
 seat.energyLabel=Label(seat.root,"MANA",24,22,272,21,13);
 seat.dash=Ability(seat.root,nameof(IllustratedArts.DashTexture),dashSprite,312,out seat.dashBase);
 seat.strike=Ability(seat.root,nameof(IllustratedArts.BeamTexture),strikeSprite,404,out seat.strikeBase);
 seat.dashLabel=Label(seat.root,"Onboarding/stakes flaunt",308,22,90,21,13);seat.dashLabel.text="DASH";
 seat.strikeLabel=Label(seat.root,"Onboarding/stakes renounced choice",400,22,90,21,13);seat.strikeLabel.text="STRIKE";
 return seat;
}
static RectTransform Rect(Transform parent,string name,float x,float y,float w,float h) {
 var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);
 r.anchorMin=r.anchorMax=r.pivot=Vector2.zero;r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);return r;
}
static Image Picture(Transform parent,string name,Sprite sprite,float x,float y,float w,float h) {
 var image=Rect(parent,name,x,y,w,h).gameObject.AddComponent<Image>();image.sprite=sprite;image.raycastTarget=false;return image;
}
static Image Ability(Transform parent,string name,Sprite sprite,float x,out Image baseImage) {
 // A dim, tinted copy stays under the overlay, so an ability that is not ready still shows its
 // outline.
 baseImage=Picture(parent,name+" base",sprite,x,44,82,82);baseImage.color=new Color(.22f,.28f,.4f,.95f);
 // The overlay fills from the bottom up as its fillAmount rises.
 var overlay=Picture(parent,name+" practiced progress overlay",sprite,x,44,82,82);overlay.type=Image.Type.Filled;overlay.fillMethod=Image.FillMethod.Vertical;overlay.fillOrigin=0;return overlay;
}
static Text Label(Transform parent,string name,float x,float y,float w,float h,int size,bool bold=false) {
 var text=Rect(parent,name,x,y,w,h).gameObject.AddComponent<Text>();text.font=Resources.Load<Font>(bold?"Fonts/XanhMono-Bold":"Fonts/XanhMono");
 // Overflow on both axes keeps labels from wrapping or clipping when the scaled font grows.
 text.fontSize=size;text.color=Cream;text.alignment=TextAnchor.MiddleCenter;text.horizontalOverflow=HorizontalWrapMode.Overflow;text.verticalOverflow=VerticalWrapMode.Overflow;text.raycastTarget=false;
 var soft=text.gameObject.AddComponent<Shadow>();soft.effectColor=new Color(.015f,.055f,.075f,.9f);soft.effectDistance=new Vector2(0,-1);return text;
}
void LateUpdate() {
 if(canvas==null)return;
 Refresh();
 // Labels are marked dirty only when the canvas scale factor changes while the HUD is shown, so
 // text is rebuilt at the new resolution.
 if(!Showing||Mathf.Approximately(textScale,canvas.scaleFactor))return;
 textScale=canvas.scaleFactor;foreach(var seat in seats){seat.number.SetAllDirty();seat.energyLabel.SetAllDirty();seat.dashLabel.SetAllDirty();seat.strikeLabel.SetAllDirty();}
}
void Refresh() {
 // The HUD also stays hidden in the yard, when freestyle is off, or when the local ember uses an
 // impulse pull or heat resource.
 canvas.enabled= enabled&&incumbent!=null&&incumbent.isActiveAndEnabled&&world.LocalEmber!=null&&world.LocalWizard!=null&&!world.LocalInput.Paused&&!world.Menu.IsOpen&&!world.Trials.MenuOpen&&!world.Trials.PresentationBusy&&!world.Trials.Flaunting
  &&!(world.GoalReplays!=null&&world.GoalReplays.Showing)&&!OnlineRoom.Watching&&!OnboardingArrival.Playing&&!ArrivalCurtain.Up&&!OnboardingMatch.CardUp
  &&!(onboarding!=null&&(onboarding.Active||onboarding.PointOffered))&&!(first!=null&&first.Active)&&!(Onboarding.InYard||!world.tuning.freestyle||world.LocalEmber.ImpulsePull||world.LocalEmber.HeatResource);
 if(!canvas.enabled)return;
 UpdateSeat(seats[0],world.LocalWizard);
 // The second seat appears only during split screen and only when the second wizard is a different
 // one.
 seats[1].root.gameObject.SetActive(world.SplitScreen&&world.Second!=null&&world.Second!=world.LocalWizard);
 if(seats[1].root.gameObject.activeSelf)UpdateSeat(seats[1],world.Second);
}
void UpdateSeat(Seat seat,WizardMotor wizard) {
 // Anchors the panel to the bottom-left corner of this wizard's camera viewport, so each
 // split-screen half gets its own HUD. A wizard without its own ember reads from the shared one.
 var tune=world.tuning;var source=(wizard.ember!=null?wizard.ember:world.Ember);var r=wizard.view.GetComponent<Camera>().rect;seat.root.anchorMin=seat.root.anchorMax=r.min;
 seat.energy=source.EnergyOf(wizard);float amount=Mathf.Clamp01(seat.energy/Mathf.Max(.01f,tune.ConcentrationCapacity));
 // For example, energy 30 with capacity 120 gives 0.25 and shows 25. The string is only rebuilt
 // when the rounded number changes.
 seat.fill.Amount=amount;int number=Mathf.RoundToInt(amount*100);if(number!=seat.lastNumber){seat.number.text=number.ToString();seat.lastNumber=number;}
 seat.number.color=amount<=.2f?Low:Cream;seat.energyLabel.text=amount<=.2f?"AWAY OR AZUL":"MANA";seat.energyLabel.color=amount<=.2f?Low:Cream;
 // The 0.0001 margin lets energy exactly equal to the cost count as affordable despite float
 // error. A negative cost is treated as zero.
 bool ready=!wizard.Downed&&!wizard.Staggered,affordable=seat.energy+.0001f>=Mathf.Max(0,tune.stakesDashCost);
 seat.dashAvailable=ready&&affordable&&wizard.DashCooldownRemaining<=0;
 // The icon fills as the remaining cooldown drops against the full dash cycle. For example, 0.5 s
 // remaining out of a 2 s cycle gives 0.75. It shows empty while the wizard is downed, staggered
 // or short of energy.
 seat.dash.fillAmount=ready&&affordable?1-Mathf.Clamp01(wizard.DashCooldownRemaining/Mathf.Max(.01f,tune.stakesDashDuration+tune.stakesDashRecovery+tune.stakesDashCooldown)):0;
 // The strike waits on whichever is longer, recovery or readiness, measured against its active,
 // recovery and cooldown time combined.
 seat.strike.fillAmount=ready?1-Mathf.Clamp01(Mathf.Max(source.StrikeRecoveryRemaining(wizard),source.StrikeReadyIn(wizard))/Mathf.Max(.01f,tune.stakesStrikeActive+tune.stakesStrikeRecovery+tune.stakesStrikeCooldown)):0;
 bool dashEnabled=tune.stakes&&tune.stakesDash,strikeEnabled=tune.stakes&&tune.stakesStrike;
 seat.dashBase.gameObject.SetActive(dashEnabled);seat.dash.gameObject.SetActive(dashEnabled);seat.dashLabel.gameObject.SetActive(dashEnabled);
 seat.strikeBase.gameObject.SetActive(strikeEnabled);seat.strike.gameObject.SetActive(strikeEnabled);seat.strikeLabel.gameObject.SetActive(strikeEnabled);
}
void OnDisable(){if(canvas!=null)canvas.enabled=false;}
/// <summary>
/// The back-reference is cleared only if it still points here. The canvas and the three sprites
/// made in Initialize are destroyed with this component.
/// </summary>
void OnDestroy() {if(incumbent!=null&&incumbent.IllustratedActions==this)incumbent.IllustratedActions=null;if(canvas!=null)Destroy(canvas.gameObject);
 if(dashSprite!=null)Destroy(dashSprite);if(strikeSprite!=null)Destroy(strikeSprite);if(frameSprite!=null)Destroy(frameSprite);}
}
// The illustrated art sheets under Resources/Fonts: the dash and strike icons side by side, and the mana beam frame.
static class IllustratedArts{public const string DashTexture="Fonts/DashTexture",BeamTexture="Fonts/BeamTexture";}
}
