using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// The wizard's figure: the posed body between the motor and the wardrobe. It owns the visual body,
    /// the reference wardrobe that dresses it, the poses of previews, podiums and the casting hall,
    /// the palette, and the flight-wind values the cloth reads.
    /// </summary>
    public partial class WizardAppearance : MonoBehaviour
    {
        /// <summary>Robe and trim materials, one per palette entry.</summary>
        public Material[] clothPresets, trimPresets;
        /// <summary>The wizard's input; cloth time stops while it is paused.</summary>
        public WizardInput input;
        /// <summary>Review switches that bring back the older proportions, garments, motion, connections and weight.</summary>
        public bool LegacyProportionsForReview, LegacyGarmentsForReview, LegacyMotionForReview,
            LegacyConnectionsForReview, LegacyWeightForReview;

        /// <summary>The wardrobe that dresses this body; null until built, or while the body assets are absent.</summary>
        public ReferenceWardrobe Wardrobe { get; private set; }
        /// <summary>The posed body root; its rest is the identity under this transform.</summary>
        public Transform VisualBody { get; private set; }
        /// <summary>Index of the worn palette preset.</summary>
        public int PaletteIndex { get; private set; }
        /// <summary>Velocity-lag of the cloth in world space (small; the replay keeps its square under 0.011).</summary>
        public Vector3 ClothInertia { get; set; }
        /// <summary>0..1 wind of flight and of falling, and the clock the cloth sways by.</summary>
        public float FlightWindStrength { get; set; }
        public float FallWindStrength { get; set; }
        public float FlightWindTime { get; set; }

        /// <summary>True while this wizard celebrates a goal of its team.</summary>
        public bool Cheering
        {
            get => cheering;
            set
            {
                if (value && !cheering) cheerStart = Time.time;
                cheering = value;
            }
        }

        /// <summary>The hand marker that carries the implement.</summary>
        public Transform CastingHand =>
            Wardrobe != null && Wardrobe.CastingHand != null ? Wardrobe.CastingHand : plainHands[1];

        /// <summary>World point above the offering hand where the hall's ember rests.</summary>
        public Vector3 HallOfferingPoint
        {
            get
            {
                var hand = Wardrobe != null && Wardrobe.OfferingHand != null ? Wardrobe.OfferingHand : plainHands[0];
                if (hand != null) return hand.position + Vector3.up * 0.14f;
                return VisualBody != null ? VisualBody.TransformPoint(targets[0].localPosition + Vector3.up * 0.14f)
                    : transform.position + Vector3.up * 1.6f;
            }
        }

        static readonly Vector3 LeftHandRest = new Vector3(-0.49f, 0.74f, 0.09f), RightHandRest = new Vector3(0.49f, 0.74f, 0.09f);
        static readonly Vector3 LeftFootRest = new Vector3(-0.2f, 0.13f, 0.08f), RightFootRest = new Vector3(0.2f, 0.13f, 0.08f);
        static readonly Vector3 FlightPivot = new Vector3(0f, 0.9f, 0f);

        // Pose targets under the visual body: left hand, right hand, left foot, right foot.
        readonly Transform[] targets = new Transform[4];
        readonly Transform[] plainHands = new Transform[2];
        readonly Transform[] plainFeet = new Transform[2];
        Transform plainHead;
        Renderer[] presentationRenderers = System.Array.Empty<Renderer>();
        bool cheering;
        float cheerStart, runPhase;

        /// <summary>Creates the visual body and dresses it with the given look.</summary>
        public void Build(IEnumerable<Oddment> look = null)
        {
            if (VisualBody == null)
            {
                VisualBody = new GameObject("VisualBody").transform;
                VisualBody.SetParent(transform, false);
                string[] names = { "LeftHandTarget", "RightHandTarget", "LeftFootTarget", "RightFootTarget" };
                for (int i = 0; i < targets.Length; i++)
                    targets[i] = ShapeKit.Socket(names[i], VisualBody, Rest(i));
            }
            if (Wardrobe != null)
            {
                Wardrobe.SetLook(look ?? System.Array.Empty<Oddment>());
                return;
            }
            if (ReferenceWardrobe.AssetsReady)
            {
                Wardrobe = VisualBody.gameObject.AddComponent<ReferenceWardrobe>();
                Wardrobe.Initialize(this, VisualBody, look);
            }
            else if (plainHead == null) BuildPlainFigure();
            SetPresentationPalette(PaletteIndex);
            RefreshPresentationRenderers();
            RefreshFlightCloth();
            PoseShowcase(0f);
        }

        static Vector3 Rest(int target) => target switch
        {
            0 => LeftHandRest,
            1 => RightHandRest,
            2 => LeftFootRest,
            _ => RightFootRest
        };

        /// <summary>
        /// Without the body assets the wizard is a plain figure of robe, head, hat, hands and feet in the
        /// palette's cloth and trim, so play and previews still show someone.
        /// </summary>
        void BuildPlainFigure()
        {
            var cloth = Preset(clothPresets, PaletteIndex);
            var trim = Preset(trimPresets, PaletteIndex) ?? cloth;
            ShapeKit.Frustum("Robe", VisualBody, Vector3.zero, 0.42f, 0.2f, 1.1f, cloth, 12);
            plainHead = ShapeKit.Primitive(CosmeticRegions.Head, PrimitiveType.Sphere, VisualBody, new Vector3(0f, 1.32f, 0f), Vector3.one * 0.44f, trim).transform;
            ShapeKit.Frustum("Hat", plainHead, new Vector3(0f, 0.3f, 0f), 0.6f, 0.02f, 1.1f, cloth, 12);
            for (int side = 0; side < 2; side++)
            {
                plainHands[side] = ShapeKit.Primitive(CosmeticRegions.HandMarker, PrimitiveType.Sphere, VisualBody, Rest(side), Vector3.one * 0.13f, trim).transform;
                plainFeet[side] = ShapeKit.Primitive("Foot", PrimitiveType.Cube, VisualBody, Rest(side + 2), new Vector3(0.14f, 0.1f, 0.26f), trim).transform;
            }
        }

        static Material Preset(Material[] presets, int index) =>
            presets == null || presets.Length == 0 ? null : presets[Mathf.Abs(index) % presets.Length];

        /// <summary>Wears one palette preset: the robe colour of the given cloth preset.</summary>
        public void SetPresentationPalette(int index)
        {
            PaletteIndex = index;
            var cloth = Preset(clothPresets, index);
            if (Wardrobe != null)
                Wardrobe.SetPalette(cloth != null && cloth.HasProperty(CharacterAppearance.ColorProperty)
                    ? cloth.GetColor(CharacterAppearance.ColorProperty) : WizardPalette.Indigo);
            else if (cloth != null)
                foreach (var renderer in presentationRenderers)
                    if (renderer != null && renderer.name != CosmeticRegions.Head && renderer.name != CosmeticRegions.HandMarker && renderer.name != "Foot")
                        renderer.sharedMaterial = cloth;
        }

        /// <summary>Caches the renderers of the body after its parts changed.</summary>
        public void RefreshPresentationRenderers()
        {
            presentationRenderers = VisualBody != null ? VisualBody.GetComponentsInChildren<Renderer>(true) : System.Array.Empty<Renderer>();
        }

        /// <summary>Gives every cloth mesh of the body the flight wind.</summary>
        public void RefreshFlightCloth()
        {
            if (VisualBody == null) return;
            foreach (var filter in VisualBody.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !FlightClothWind.IsCloth(filter.name) && !FlightClothWind.IsCloth(filter.sharedMesh.name)) continue;
                var wind = filter.GetComponent<FlightClothWind>();
                if (wind == null) wind = filter.gameObject.AddComponent<FlightClothWind>();
                wind.owner = this;
            }
        }

        /// <summary>Places the body and its hands and feet (body-space targets) and turns the head.</summary>
        void Apply(Vector3 bodyOffset, Quaternion bodyRotation, Quaternion head,
            Vector3 leftHand, Vector3 rightHand, Vector3 leftFoot, Vector3 rightFoot)
        {
            if (VisualBody == null) return;
            VisualBody.SetLocalPositionAndRotation(bodyOffset, bodyRotation);
            targets[0].localPosition = leftHand; targets[1].localPosition = rightHand;
            targets[2].localPosition = leftFoot; targets[3].localPosition = rightFoot;
            if (Wardrobe != null)
            {
                Wardrobe.Pose(targets[0], targets[1], targets[2], targets[3]);
                Wardrobe.PoseHead(head);
                return;
            }
            for (int side = 0; side < 2; side++)
            {
                if (plainHands[side] != null) plainHands[side].localPosition = targets[side].localPosition;
                if (plainFeet[side] != null) plainFeet[side].SetLocalPositionAndRotation(targets[side + 2].localPosition, targets[side + 2].localRotation);
            }
            if (plainHead != null) plainHead.localRotation = head;
        }

        void Calm()
        {
            FlightWindStrength = 0f;
            FallWindStrength = 0f;
            ClothInertia = Vector3.zero;
        }

        /// <summary>The idle showcase reel: breathing, a hand that gestures, a glance around.</summary>
        public void PoseShowcase(float t)
        {
            Calm();
            float breath = Mathf.Sin(t * 1.7f);
            float gesture = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(t / 3.5f, 1f));
            float glance = Mathf.Sin(t * 0.45f) * 14f;
            var left = LeftHandRest + new Vector3(-0.02f * breath, 0.015f * breath, 0f);
            var right = RightHandRest + new Vector3(-0.12f * gesture, 0.2f * gesture + 0.015f * breath, 0.16f * gesture);
            Wardrobe?.Expression(new Vector2(glance / 30f, 0f), 0f, 0.25f * gesture);
            Apply(Vector3.zero, Quaternion.identity, Quaternion.Euler(-3f * breath, glance, 0f),
                left, right, LeftFootRest, RightFootRest);
        }

        /// <summary>Flight: the body leans into the wind about its flight pivot, arms swept back.</summary>
        public void PoseFlightPreview(float t)
        {
            FlightWindStrength = 1f;
            FallWindStrength = 0f;
            FlightWindTime = t;
            ClothInertia = Vector3.zero;
            float sway = Mathf.Sin(t * 2.1f);
            var lean = Quaternion.Euler(38f, 0f, 6f * sway);
            Wardrobe?.Expression(new Vector2(0f, 0.4f), 0.3f, 0.5f);
            Apply(FlightPivot - lean * FlightPivot, lean, Quaternion.Euler(-28f, 0f, 0f),
                new Vector3(-0.56f, 0.62f, -0.2f + 0.03f * sway), new Vector3(0.56f, 0.62f, -0.2f - 0.03f * sway),
                new Vector3(-0.16f, 0.16f, -0.16f), new Vector3(0.16f, 0.2f, -0.12f));
        }

        /// <summary>One running stride at the given phase (radians): feet and hands swing in opposition.</summary>
        public void PoseRunPreview(float phase)
        {
            Calm();
            float swing = Mathf.Sin(phase), lift = Mathf.Max(0f, Mathf.Cos(phase));
            float bob = Mathf.Abs(Mathf.Sin(phase)) * 0.04f;
            Wardrobe?.Expression(Vector2.zero, 0.35f, 0.2f);
            Apply(new Vector3(0f, bob, 0f), Quaternion.Euler(8f, 0f, 0f), Quaternion.Euler(-6f, 0f, 0f),
                LeftHandRest + new Vector3(0f, 0.06f * swing, 0.22f * swing),
                RightHandRest + new Vector3(0f, -0.06f * swing, -0.22f * swing),
                LeftFootRest + new Vector3(0f, 0.12f * lift, -0.26f * swing),
                RightFootRest + new Vector3(0f, 0.12f * Mathf.Max(0f, -Mathf.Cos(phase)), 0.26f * swing));
        }

        /// <summary>Walks or stands in a preview world: the stride follows the distance travelled.</summary>
        public void PoseGroundedPreview(Vector3 velocity, float now, float delta)
        {
            var flat = new Vector3(velocity.x, 0f, velocity.z);
            if (flat.sqrMagnitude < 0.01f)
            {
                runPhase = 0f;
                PoseShowcase(now);
                return;
            }
            runPhase = Mathf.Repeat(runPhase + flat.magnitude * delta * 2.4f, Mathf.PI * 2f);
            PoseRunPreview(runPhase);
        }

        /// <summary>Falling: arms up, the fall wind lifting the hems.</summary>
        public void PoseFallingPreview(float now)
        {
            FlightWindStrength = 0f;
            FallWindStrength = 1f;
            FlightWindTime = now;
            ClothInertia = Vector3.zero;
            float flail = Mathf.Sin(now * 5f);
            Wardrobe?.Expression(new Vector2(0f, -0.5f), 0.6f, 0f);
            Apply(Vector3.zero, Quaternion.identity, Quaternion.Euler(12f, 0f, 0f),
                new Vector3(-0.62f, 1.28f + 0.05f * flail, 0.05f), new Vector3(0.62f, 1.28f - 0.05f * flail, 0.05f),
                LeftFootRest + new Vector3(0f, 0.08f, 0.04f), RightFootRest + new Vector3(0f, 0.02f, -0.04f));
        }

        /// <summary>Reading the hall's book held in both hands; writing moves the right hand as a pen.</summary>
        public void PoseHallReading(float now, bool writing)
        {
            Calm();
            float pen = writing ? Mathf.Sin(now * 9f) : 0f;
            Wardrobe?.Expression(new Vector2(0f, -0.6f), writing ? 0.3f : 0f, 0.15f);
            Apply(Vector3.zero, Quaternion.identity, Quaternion.Euler(18f, 0f, 0f),
                new Vector3(-0.26f, 0.92f, 0.36f),
                new Vector3(0.24f + 0.03f * pen, 0.95f + (writing ? 0.02f : 0f), 0.38f + 0.02f * Mathf.Cos(now * 9f)),
                LeftFootRest, RightFootRest);
        }

        /// <summary>The hearth offering: the ember hand closes up to the chest (fist), then reaches out (cast).</summary>
        public void PoseHallOffering(float time, float fist, float cast)
        {
            Calm();
            var held = Vector3.Lerp(LeftHandRest, new Vector3(-0.22f, 1.02f, 0.3f), Mathf.SmoothStep(0f, 1f, fist));
            var reach = Vector3.Lerp(held, new Vector3(-0.1f, 1.3f, 0.62f), Mathf.SmoothStep(0f, 1f, cast));
            float breath = Mathf.Sin(time * 1.7f) * 0.01f;
            Wardrobe?.Expression(new Vector2(0f, 0.2f * cast), 0.2f * fist, 0.4f * cast);
            Apply(Vector3.zero, Quaternion.Euler(-4f * cast, 0f, 0f), Quaternion.Euler(6f - 14f * cast, -8f * fist, 0f),
                reach + Vector3.up * breath, RightHandRest + new Vector3(0f, breath, 0f), LeftFootRest, RightFootRest);
        }

        /// <summary>A procedural victory emote at the given age; after it ends the showcase continues.</summary>
        public void PoseVictory(float now, int emote, float age, bool reduced = false)
        {
            var pose = VictoryEmotes.Sample(emote, age, reduced);
            if (pose.weight <= 0f)
            {
                PoseShowcase(now);
                return;
            }
            Calm();
            float w = pose.weight;
            Wardrobe?.Expression(Vector2.zero, 0f, w);
            Apply(Vector3.zero, Quaternion.Euler(pose.body * w), Quaternion.Euler(pose.head * w),
                Vector3.Lerp(LeftHandRest, pose.leftHand, w), Vector3.Lerp(RightHandRest, pose.rightHand, w),
                LeftFootRest, RightFootRest);
        }

        /// <summary>
        /// An imported celebration clip: limbs from the clip, the body offset and turn under the root
        /// (the root itself never moves). Reduced motion keeps the limbs and drops the body's travel.
        /// </summary>
        public void PoseCelebration(CelebrationClip clip, float elapsed, bool reduced)
        {
            if (clip == null || !clip.TrySample(elapsed, out var frame, out float weight))
            {
                PoseShowcase(elapsed);
                return;
            }
            Calm();
            if (VisualBody == null) return;
            float body = reduced ? 0f : weight;
            VisualBody.SetLocalPositionAndRotation(frame.bodyOffset * body,
                Quaternion.Slerp(Quaternion.identity, frame.bodyRotation, body));
            if (Wardrobe == null) return;
            Wardrobe.PoseImported(frame, weight);
            Wardrobe.PoseHead(Quaternion.Slerp(Quaternion.identity, frame.headRotation, weight));
            Wardrobe.Expression(Vector2.zero, 0f, weight);
            Wardrobe.AnimateFace(elapsed);
        }

        /// <summary>The live wizard builds itself from its world's presets on first frame.</summary>
        void Start()
        {
            if (VisualBody != null) return;
            var motor = GetComponent<WizardMotor>();
            if (input == null) input = GetComponent<WizardInput>();
            if (motor != null && motor.world != null)
            {
                if (clothPresets == null || clothPresets.Length == 0) clothPresets = motor.world.cloth;
                if (trimPresets == null || trimPresets.Length == 0) trimPresets = motor.world.trim;
            }
            Build();
            // A playing wizard leaves its flight trail; the wardrobe styles it by the worn magic.
            if (motor != null && GetComponent<WizardFlightParticles>() == null) gameObject.AddComponent<WizardFlightParticles>();
        }

        /// <summary>The live wizard's pose follows its motor: cheering, running, flying or falling.</summary>
        void LateUpdate()
        {
            var motor = GetComponent<WizardMotor>();
            if (motor == null || VisualBody == null) return;
            float now = Time.time;
            if (Cheering)
            {
                float age = Mathf.Repeat(now - cheerStart, VictoryEmotes.Duration(2));
                PoseVictory(now, 2, age);
                return;
            }
            var velocity = motor.Velocity;
            if (motor.OnSolidGround)
            {
                PoseGroundedPreview(velocity, now, Time.deltaTime);
                return;
            }
            if (velocity.y < -4f && !motor.Gliding)
            {
                PoseFallingPreview(now);
                FallWindStrength = Mathf.Clamp01(-velocity.y / 14f);
            }
            else
            {
                PoseFlightPreview(now);
                FlightWindStrength = Mathf.Clamp01(velocity.magnitude / 12f);
            }
            // The cloth lags behind the body's turn of speed, within the replayable range.
            ClothInertia = Vector3.ClampMagnitude(-velocity * 0.006f, 0.1f);
        }
    }
}
