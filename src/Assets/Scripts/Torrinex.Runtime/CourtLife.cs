namespace Torrinex
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using caa;

	/// <summary>
	/// What the courtyard is made of, beyond the signs. Both arenas keep perched birds, lanterns that answer a goal
	/// and pennants that sway; the woods also get their hidden things. Home does none of this: it is the game's
	/// tutorial, and a sky full of behaviour is the wrong first lesson.
	///
	/// Everything is decoration in the strict sense. Each bird's colliders are removed at construction time and its
	/// root is put on the ignore-raycast layer, so nothing here changes play.
	/// </summary>
	public sealed class CourtLife : MonoBehaviour
	{
		public static readonly Color Feather = new Color(0.93f, 0.9f, 0.84f);

		public Courtyard world;

		List<Bird> birds = new List<Bird>();
		List<Light> lanterns = new List<Light>();
		List<PennantSway> pennants = new List<PennantSway>();
		List<Material> owned = new List<Material>();
		CourtFeedback feedback;
		CourtFlourishes effects;
		/// <summary>
		/// Far enough in the past that glow starts above 3 and nothing lights before the first
		/// goal.
		/// </summary>
		float goalAt = -10f;
		Vector3 goalPoint;
		Dictionary<Light, float> lantern = new Dictionary<Light, float>();
		Transform birdsRoot;
		bool forest;

		public enum BirdMode
		{
			Free = 0,
			Riding = 1,
			Tumbling = 2,
			Dizzy = 3,
			Returning = 4,
			Hopping = 5
		}

		sealed class Bird
		{
			public Transform root;
			public Transform leftWing;
			public Transform rightWing;
			public Vector3 perch;
			public float phase;
			public float flying;
			public float nextFlight;
			public BirdMode mode;
			public float modeAt;
			public float lastStar;
			public Vector3 from;
			public Vector3 velocity;
			public Vector3 hopTo;
			public float length = 11f;
			/// <summary>
			/// Infinity means no departure is scheduled.
			/// </summary>
			public float departAt = float.PositiveInfinity;
		}

		public int Birds { get { return birds.Count; } }
		public bool BirdsFlying
		{
			get
			{
				foreach (Bird b in birds) if (b.mode == BirdMode.Free && b.flying > 0f) return true;
				return false;
			}
		}
		public IReadOnlyList<Light> Lanterns { get { return lanterns; } }
		public IReadOnlyList<PennantSway> Pennants { get { return pennants; } }
		public bool BirdInFlight(int i) { return birds[i].mode == BirdMode.Free && birds[i].flying > 0f; }
		public BirdMode BirdState(int i) { return birds[i].mode; }
		/// <summary>Where a bird is right now, in world space - they fly off the perch and ride and tumble.</summary>
		public Vector3 BirdPosition(int i) { return birds[i].root.position; }
		public Vector3 BirdPerch(int i) { return birdsRoot.TransformPoint(birds[i].perch); }

		/// <summary>
		/// Build the magical life for a court, or nothing at all for Home. Called by <see cref="Courtyard"/> after
		/// its own build. Home deliberately gets <b>no</b> component.
		/// </summary>
		public static CourtLife Build(Courtyard world, Transform room, float height, ArenaField field)
		{
			// Every other field, Home included, gets null, so callers must accept no component.
			if (field != ArenaField.Forest && field != ArenaField.Kingdom) return null;
			CourtLife life = room.gameObject.AddComponent<CourtLife>();
			life.world = world;
			life.forest = field == ArenaField.Forest;
			life.BuildBirds(room, height);
			if (field == ArenaField.Forest) room.gameObject.AddComponent<CourtSecrets>().Attach(world, life, ArenaField.Forest);
			return life;
		}

		Material Tint(Color color, string name)
		{
			// Each colour gets its own copy of the ember material, listed in owned so OnDestroy
			// can destroy it.
			Material m = new Material(world.emberMaterial) { name = name };
			m.SetColor(eei.a(), color);
			if (m.HasProperty(eei.BAQ())) m.color = color;
			owned.Add(m);
			return m;
		}

		void BuildBirds(Transform room, float height)
		{
			Material feather = Tint(Feather, eei.BAq());
			Material beak = Tint(new Color(0.95f, 0.6f, 0.2f), eei.BAR());

			float forwardFar = ForestField.HalfLength - 16f;
			float forwardNear = ForestField.HalfWidth;
			Transform root = ShapeKit.Socket(eei.BAr(), room, Vector3.zero);
			// A fixed seed gives the same perches, phases, headings and first flights on every
			// build.
			System.Random roll = new System.Random(7);
			birdsRoot = root;

			// On a MonolithLook court the bank behind the wall is taller than it and would hide the birds, so their
			// perches sit at a fixed height there. Kingdom keeps the height it always had.
			float roosts = MonolithLook.Enabled ? 5.5f : height - 7f;

			// They sit along both side walls, alternating sides.
			for (int index = 0; index < 12; index++)
			{
				float side = index % 2 == 0 ? -1f : 1f;
				float far = index / 2;
				// index / 2 is integer division, so each pair of birds shares a slot; (far + 0.5)
				// / 6 runs 1/12 to 11/12, centring six slots along the wall. The ±2.4 staggers the
				// two walls so the birds are not opposite each other.
				float z = 4f + Mathf.Lerp(-(forwardFar - 1f), forwardFar - 1f, (far + 0.5f) / 6f) + (side < 0 ? -2.4f : 2.4f);
				Vector3 perch = new Vector3(side * (forwardNear - 1.3f), roosts + 0.6f, z);
				Bird bird = new Bird
				{
					perch = perch, phase = (float)roll.NextDouble() * 6.28f, nextFlight = 20f + (float)roll.NextDouble() * 60f
				};
				bird.root = ShapeKit.Socket(eei.BAq(), root, perch);
				// Each body faces its own way, or all twelve would look the same way down both walls.
				bird.root.localRotation = Quaternion.Euler(0f, (float)roll.NextDouble() * 360f, 0f);
				bird.root.localScale = Vector3.one * 2.2f;

				GameObject body = ShapeKit.Frustum(eei.BAS(), bird.root, Vector3.zero, 0.1f, 0.05f, 0.3f, feather, 5);
				body.transform.localRotation = Quaternion.Euler(70f, 0f, 0f);
				GameObject beakMesh = ShapeKit.Frustum(eei.BAR(), bird.root, new Vector3(0f, 0.12f, 0.2f), 0.03f, 0f, 0.09f, beak, 4);
				beakMesh.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
				bird.leftWing = Wing(bird.root, feather, -1);
				bird.rightWing = Wing(bird.root, feather, 1);

				birds.Add(bird);
			}

			foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
			{
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
			}
			// Birds are not ground: their colliders go and they sit on the ignore-raycast layer, so a spell passes through them.
			foreach (Collider c in root.GetComponentsInChildren<Collider>()) Destroy(c);
			ShapeKit.Layer(root.gameObject, 2);
		}

		static Transform Wing(Transform bird, Material material, int side)
		{
			Transform hinge = new GameObject(side < 0 ? eei.BAT() : eei.BAs()).transform;
			hinge.SetParent(bird, false);
			hinge.localPosition = new Vector3(side * 0.05f, 0.08f, 0.02f);
			List<Vector3> corners = new List<Vector3>
			{
				Vector3.zero, new Vector3(side * 0.34f, 0f, 0.1f), new Vector3(side * 0.3f, 0f, -0.14f)
			};
			// Each list holds both windings, so the wing shows from above and below; the left
			// wing's order is mirrored.
			List<int> faces = side >= 0 ? new List<int> { 0, 2, 1, 0, 1, 2 } : new List<int> { 0, 1, 2, 0, 2, 1 };
			ShapeKit.MeshObject(eei.BAt(), hinge, Vector3.zero, corners, faces, material);
			return hinge;
		}

		void Start()
		{
			feedback = world.GetComponent<CourtFeedback>();
			effects = world.GetComponent<CourtFlourishes>();
			if (feedback != null) feedback.Raised += On;
			// Lanterns are found by name among all children, inactive ones included.
			foreach (Light l in transform.GetComponentsInChildren<Light>(true)) if (l.name == eei.aus()) lanterns.Add(l);
			pennants.AddRange(transform.GetComponentsInChildren<PennantSway>(true));
		}

		void OnDestroy()
		{
			if (feedback != null) feedback.Raised -= On;
			foreach (Material m in owned) if (m != null) Destroy(m); // the pigments belong to this court; the rock and moss still belong to the world
			foreach (Bird b in birds) if (b.mode == BirdMode.Riding && b.root != null) Destroy(b.root.gameObject); // a ridden bird is parented elsewhere and would outlive the court
		}

		void On(CourtEvent e)
		{
			if (e.kind != CourtMoment.Goal) return;
			goalAt = Time.time;
			goalPoint = e.point;
			// The lanterns' intensities at the goal are the base the glow scales.
			lantern.Clear();
			foreach (Light l in lanterns) if (l != null) lantern[l] = l.intensity;
			foreach (Bird b in birds)
			{
				// Only birds on the roost or in a free flight react; ridden, tumbling, dizzy,
				// returning and hopping birds are left as they are.
				if (b.mode != BirdMode.Free) continue;
				// A goal startles the birds into flight. On the forest the flight is paced by distance from the goal.
				if (forest) { b.length = 12f; b.departAt = Time.time + 0.15f + Vector3.Distance(b.root.position, e.point) * 0.014f + b.phase * 0.025f; }
				else { b.length = 12f; b.flying = 1f; }
			}
			foreach (PennantSway p in pennants)
			{
				// The pennants use the same 0.012 s per unit as the lanterns, plus 0.1 s.
				if (forest) p.ScheduleKick(1f, 0.1f + Vector3.Distance(p.transform.position, e.point) * 0.012f);
				else p.Kick(1f);
			}
			if (effects != null)
			{
				Vector3 ground = new Vector3(e.point.x, transform.position.y + 0.04f, e.point.z);
				// Both arenas get the wide ring; the kingdom adds its open-air flourish.
				effects.Ripple(ground, Vector3.up, CourtFlourishes.Honey, 26f, 1.4f);
				if (!forest)
				{
					effects.Ripple(ground, Vector3.up, CourtFlourishes.Honey, 14f, 0.9f);
					effects.BurstCone(e.point, Vector3.up, CourtFlourishes.Honey, 36, 7f, 0.9f, 3.2f);
					effects.BurstCone(e.point, Vector3.up, CourtImpact.Hot, 12, 5f, 1.2f, 2.4f);
				}
			}
		}

		public void Startle(int i)
		{
			Bird b = birds[i];
			// A bird already flying or busy in another mode is not startled again.
			if (b.mode != BirdMode.Free || b.flying > 0f) return;
			if (forest) b.departAt = Time.time + 0.12f; else b.flying = 1f;
			// A startle gives a short 6 s flight against the goal's 12.
			b.length = 6f;
		}

		/// <summary>Seats a bird on a mount, at the given local seat.</summary>
		public void Ride(int i, Transform mount, Vector3 seat)
		{
			Bird b = birds[i];
			if (mount == null) return;
			// With worldPositionStays set, the local scale is recomputed under the mount, so it is
			// put back to 2.2, the same value used at construction, in Return and in Strike.
			b.root.SetParent(mount, true);
			b.root.localPosition = seat;
			b.root.localRotation = Quaternion.identity;
			b.root.localScale = Vector3.one * 2.2f;
			b.mode = BirdMode.Riding;
			b.modeAt = Time.time;
			b.flying = 0f;
		}

		public void Dismount(int i)
		{
			Bird b = birds[i];
			if (b.mode == BirdMode.Riding) Return(b);
		}

		void Return(Bird b)
		{
			b.root.SetParent(birdsRoot, true);
			b.root.localScale = Vector3.one * 2.2f;
			b.from = b.root.localPosition;
			b.mode = BirdMode.Returning;
			b.modeAt = Time.time;
			b.flying = 0f;
		}

		/// <summary>A heavy thing landed on a bird.</summary>
		public void Strike(int i, Vector3 worldVelocity)
		{
			Bird b = birds[i];
			// A bird already tumbling or dizzy ignores further strikes; one returning or hopping
			// can still be struck.
			if (b.mode == BirdMode.Tumbling || b.mode == BirdMode.Dizzy) return;
			// A ridden or otherwise reparented bird is brought back under birdsRoot first, because
			// its velocity and the ground test below are both in birdsRoot space.
			if (b.root.parent != birdsRoot) { b.root.SetParent(birdsRoot, true); b.root.localScale = Vector3.one * 2.2f; }
			b.velocity = birdsRoot.InverseTransformVector(worldVelocity);
			b.mode = BirdMode.Tumbling;
			b.modeAt = Time.time;
			b.flying = 0f;
		}

		public void Hop(int i, Vector3 towardWorld)
		{
			Bird b = birds[i];
			if (b.mode != BirdMode.Free || b.flying > 0f) return;
			Vector3 to = birdsRoot.InverseTransformPoint(towardWorld);
			// The hop only moves along the wall, at most 0.7 units either way.
			float direction = Mathf.Clamp(to.z - b.perch.z, -0.7f, 0.7f);
			b.from = b.perch;
			b.hopTo = b.perch + new Vector3(0f, 0f, direction);
			b.mode = BirdMode.Hopping;
			b.modeAt = Time.time;
		}

		void LateUpdate()
		{
			if (world == null || world.Ember == null) return;
			float t = Time.time;
			float glow = t - goalAt;

			foreach (Bird b in birds)
			{
				switch (b.mode)
				{
					case BirdMode.Free: Free(b, t); break;
					case BirdMode.Riding:
						// Only the top of each sine cycle flaps: the extra angle peaks at (1 -
						// 0.7) * 40 = 12 degrees.
						float beat = Mathf.Max(0f, Mathf.Sin(t * 9f + b.phase) - 0.7f) * 40f;
						b.leftWing.localRotation = Quaternion.Euler(0f, 0f, 8f + beat);
						b.rightWing.localRotation = Quaternion.Euler(0f, 0f, -8f - beat);
						b.root.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 0.6f + b.phase) * 35f, 0f);
						break;
					case BirdMode.Tumbling:
						// The step is capped at 0.05 s, so one long frame cannot throw the bird
						// far in a single step.
						float dt = Mathf.Min(Time.deltaTime, 0.05f);
						float age = t - b.modeAt;
						b.velocity += new Vector3(0f, -18f, 0f) * dt;
						b.velocity *= 1f - 1.2f * dt;
						Vector3 p = b.root.localPosition + b.velocity * dt;
						b.root.localRotation = Quaternion.Euler(age * 900f, age * 420f, age * 260f);
						b.leftWing.localRotation = Quaternion.Euler(0f, 0f, 70f);
						b.rightWing.localRotation = Quaternion.Euler(0f, 0f, -70f);
						// 0.22 is the ground height in birdsRoot's space; the bird's velocity is
						// dropped once it lands.
						if (p.y <= 0.22f)
						{
							// The wreck is on the ground: the bird stands back up dizzy.
							p.y = 0.22f;
							// Backdating lastStar makes the first star burst fire on the first
							// dizzy frame.
							b.mode = BirdMode.Dizzy; b.modeAt = t; b.lastStar = t - 1f;
							b.root.localRotation = Quaternion.Euler(0f, b.phase * 57f, 0f);
						}
						b.root.localPosition = p;
						break;
					case BirdMode.Dizzy:
						float elapsed = t - b.modeAt;
						b.root.localRotation = Quaternion.Euler(Mathf.Sin(elapsed * 9f) * 10f, b.phase * 57f + Mathf.Sin(elapsed * 5f) * 45f, Mathf.Sin(elapsed * 7f) * 14f);
						b.leftWing.localRotation = Quaternion.Euler(0f, 0f, 40f);
						b.rightWing.localRotation = Quaternion.Euler(0f, 0f, -40f);
						if (effects != null && t - b.lastStar > 0.3f)
						{
							b.lastStar = t;
							effects.Burst(b.root.position + Vector3.up * 0.55f, CourtFlourishes.Honey, 3, 0.7f);
						}
						// Out of the way in good time, so the roost is full again by the time the next thing happens.
						if (elapsed > 2.4f) Return(b);
						break;
					case BirdMode.Returning:
						// A 2.6 s smoothstep back to the perch, rising 2.5 units at the middle of
						// the way.
						float back = Mathf.Clamp01((t - b.modeAt) / 2.6f);
						float eased = back * back * (3f - 2f * back);
						Vector3 along = Vector3.Lerp(b.from, b.perch, eased) + Vector3.up * (Mathf.Sin(back * Mathf.PI) * 2.5f);
						Vector3 toward = b.perch - b.from;
						toward.y = 0f;
						if (toward.sqrMagnitude > 0.01f) b.root.localRotation = Quaternion.LookRotation(toward.normalized);
						// The wings beat less as it comes to rest, so it reads as alighting rather than being put away.
						float stow = Mathf.Sin((t - b.modeAt) * 16f) * 50f * (1f - eased) + 10f;
						b.leftWing.localRotation = Quaternion.Euler(0f, 0f, -stow);
						b.rightWing.localRotation = Quaternion.Euler(0f, 0f, stow);
						b.root.localPosition = along;
						if (back >= 1f)
						{
							b.mode = BirdMode.Free; b.flying = 0f;
							b.root.localPosition = b.perch;
							// After a return the next idle flight comes 30 to 70 s later.
							b.nextFlight = t + 30f + Mathf.Abs(Mathf.Sin(b.phase * 7f)) * 40f;
						}
						break;
					case BirdMode.Hopping:
						float hop = Mathf.Clamp01((t - b.modeAt) / 0.55f);
						b.root.localPosition = Vector3.Lerp(b.from, b.hopTo, hop) + Vector3.up * (Mathf.Sin(hop * Mathf.PI) * 0.4f);
						b.leftWing.localRotation = Quaternion.Euler(0f, 0f, 8f + Mathf.Sin(hop * Mathf.PI) * 30f);
						b.rightWing.localRotation = Quaternion.Euler(0f, 0f, -8f - Mathf.Sin(hop * Mathf.PI) * 30f);
						// The hop moves the perch for good, so repeated hops can walk a bird up to
						// 0.7 units at a time along its wall.
						if (hop >= 1f) { b.perch = b.hopTo; b.mode = BirdMode.Free; b.flying = 0f; }
						break;
				}
			}

			// On the kingdom the light lifts with the court and settles quickly. In the woods the light travels: a
			// lantern answers after the distance from the goal.
			if (glow < 3f)
			{
				foreach (KeyValuePair<Light, float> kv in lantern)
				{
					if (kv.Key == null) continue;
					if (!forest)
					{
						// At the goal the boost is 2.6 times the base and falls to 1 by 1.2 s;
						// writing on until 1.4 s lands every lantern exactly on its base.
						if (glow < 1.4f) kv.Key.intensity = kv.Value * (1f + 1.6f * Mathf.Clamp01(1f - glow / 1.2f));
						continue;
					}
					// d is the time since the wave reached this lantern; it pulses over 1.4 s and
					// peaks at 2.6 times the base at 0.7 s. The pulse only completes within the 3
					// s window where the distance is at most (3 - 1.4) / 0.012, about 133 units.
					float d = glow - Vector3.Distance(kv.Key.transform.position, goalPoint) * 0.012f;
					if (d >= 0f && d <= 1.4f) kv.Key.intensity = kv.Value * (1f + 1.6f * Mathf.Sin(Mathf.PI * d / 1.4f));
				}
			}
		}

		void Free(Bird b, float t)
		{
			// A scheduled departure begins the flight.
			if (t >= b.departAt)
			{
				b.departAt = float.PositiveInfinity;
				// A tiny positive value marks the bird as in flight while starting the path at its
				// very beginning, on the perch; the kingdom's 1 starts it a second into the arc.
				if (b.flying <= 0f) b.flying = 0.001f;
			}
			if (b.flying > 0f)
			{
				b.flying += Time.deltaTime;
				float t1 = b.flying;
				float hold = b.length;
				// A short hop straight up, then a circle off towards the centre court, then back and in.
				float arc = Mathf.Sin(Mathf.Clamp01(t1 / hold) * Mathf.PI) * 3.5f;
				// settle ramps from 0 to 1 over the last 1.6 s; with a hold of 12 it starts at
				// 10.4 s.
				float settle = Mathf.Clamp01((t1 - (hold - 1.6f)) / 1.6f);
				float omega = 0.8f;
				// The radius is zero at both ends of the flight and 22 at its middle, so the path
				// leaves from and comes back to the perch.
				float radius = 22f * Mathf.Sin(Mathf.Clamp01(t1 / hold) * Mathf.PI);
				// Each bird heads off toward the court's centre line.
				Vector3 along = Vector3.ProjectOnPlane(new Vector3(0f, 0f, 4f) - b.perch, Vector3.up).normalized;
				Vector3 aloft = along * (radius * 0.8f);
				aloft += new Vector3(Mathf.Sin(t1 * omega + b.phase) * radius * 0.6f, arc, Mathf.Cos(t1 * omega + b.phase) * radius * 0.6f);
				Vector3 before = b.root.localPosition;
				b.root.localPosition = Vector3.Lerp(b.perch + aloft, b.perch, settle);
				float wing = Mathf.Sin(t1 * 16f) * 50f * (1f - settle) + 10f;
				b.leftWing.localRotation = Quaternion.Euler(0f, 0f, -wing);
				b.rightWing.localRotation = Quaternion.Euler(0f, 0f, wing);
				// On open ground the circle's tangent is the heading. In the woods the body is slewed to look along
				// its own path, so it turns head-first into where it goes.
				Vector3 travel = b.root.localPosition - before;
				if (forest && travel.sqrMagnitude > 1e-5f) b.root.localRotation = Quaternion.Slerp(b.root.localRotation, Quaternion.LookRotation(travel), Mathf.Min(1f, Time.deltaTime * 10f));
				else if (!forest && settle < 1f) b.root.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(t1 * omega + b.phase), 0f, -Mathf.Sin(t1 * omega + b.phase)));
				if (t1 > hold)
				{
					b.flying = 0f; b.root.localPosition = b.perch;
					// After a flight the next idle flight comes 25 to 75 s later.
					b.nextFlight = t + 25f + Mathf.Abs(Mathf.Sin(b.phase * 7f)) * 50f;
				}
				return;
			}

			// On the roost a bird breathes, turns its head very slowly, and occasionally looks about.
			b.leftWing.localRotation = Quaternion.Euler(0f, 0f, 8f);
			b.rightWing.localRotation = Quaternion.Euler(0f, 0f, -8f);
			// Zero except near the top of the sine, peaking at 0.9, a 22.5 degree glance.
			float look = Mathf.Max(0f, Mathf.Sin(t * 1.3f + b.phase * 3f) - 0.85f) * 6f;
			b.root.localPosition = b.perch + Vector3.up * (Mathf.Abs(Mathf.Sin(t * 0.7f + b.phase)) * 0.03f);
			b.root.localRotation = Quaternion.Euler(look * 25f, b.phase * 57f + Mathf.Sin(t * 0.2f + b.phase) * 40f, 0f);
			// An idle flight lasts 9 s.
			if (t > b.nextFlight) { b.flying = forest ? 0.001f : 1f; b.length = 9f; }
		}
	}

	/// <summary>
	/// The card names and stories for a court's hidden things.
	/// </summary>
	public static class CourtSecretText
	{
		/// <summary>How many there are.</summary>
		public const int Count = 6;
		public const string Hidden = "?  ·  something on this court";
		public const string HiddenStory = "Found by playing. There is no hint; when it happens, you will know.";

		public static string Name(CourtSecret s)
		{
			switch (s)
			{
				case CourtSecret.BirdOnHat: return eei.BAU();
				case CourtSecret.BirdStruck: return eei.BAu();
				case CourtSecret.LanternRung: return eei.BAV();
				case CourtSecret.PennantCape: return eei.BAv();
				case CourtSecret.BirdsVisited: return eei.BAW();
				default: return eei.BAw();
			}
		}

		public static string Story(CourtSecret s)
		{
			switch (s)
			{
				case CourtSecret.BirdOnHat: return eei.BAX();
				case CourtSecret.BirdStruck: return eei.BAx();
				case CourtSecret.LanternRung: return eei.BAY();
				case CourtSecret.PennantCape: return eei.BAy();
				case CourtSecret.BirdsVisited: return eei.BAZ();
				default: return eei.BAz();
			}
		}
	}

	/// <summary>
	/// The woods' hidden things as <b>decisions</b>, so they can be tested: a touch is a claim about two points,
	/// a swept stroke a claim about a segment and a point, an approach a claim about distance and speed.
	/// </summary>
	/// <remarks>
	/// Kept free of every collider, body and particle system on purpose.
	/// </remarks>
	public static class CourtSecretRules
	{
		public const float TouchReach = 1.15f;
		public const float EmberReach = 1f;
		public const float EmberMinSpeed = 4f;
		public const float LanternReach = 0.72f;
		/// <summary>A visit is counted standing close and slow for a few seconds.</summary>
		public const float VisitReach = 2.6f, VisitLeave = 3.6f, VisitSeconds = 2f;
		public const float SlowSpeed = 2.5f;
		/// <summary>Fast and close startles.</summary>
		public const float StartleReach = 4f, StartleSpeed = 7f;
		/// <summary>A brush counts only when the wand point is close and actually moving fast.</summary>
		public const float IvyReach = 1.5f, BrushSpeed = 9f;
		/// <summary>The pennant's half-width for a passage through it.</summary>
		public const float PennantHalfWidth = 0.95f;
		/// <summary>Forward extent of the crossing.</summary>
		public const float PennantDepth = 0.7f;

		public static bool Within(Vector3 a, Vector3 b, float reach)
		{
			float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
			return dx * dx + dy * dy + dz * dz <= reach * reach;
		}

		/// <summary>The same touch, swept: the whole stroke from one frame to the next is what is compared.</summary>
		public static bool SweptTouch(Vector3 from, Vector3 to, Vector3 point, float reach)
		{
			Vector3 segment = to - from;
			float length = segment.sqrMagnitude;
			// A stroke of no length is compared from its start point.
			float t = length > 1e-8f ? Mathf.Clamp01(Vector3.Dot(point - from, segment) / length) : 0f;
			return Within(from + segment * t, point, reach);
		}

		/// <summary>Is a point, in the pennant's local space, through a hanging pennant? Across its width, down its length, and thin through it.</summary>
		public static bool ThroughPennant(Vector3 local, float length)
		{
			// Vertically the pennant runs from 0.15 above its hanging point down to its length, at
			// least 0.5.
			return Mathf.Abs(local.x) <= PennantHalfWidth && local.y <= 0.15f && local.y >= -Mathf.Max(0.5f, length) && Mathf.Abs(local.z) <= PennantDepth;
		}

		/// <summary>How one moving caster is read.</summary>
		/// <returns>0 = nothing this frame, 1 = passing close and slow, 2 = close and fast.</returns>
		public static int Approach(float distance, float speed)
		{
			// Startle is tested first, so close and fast is never read as a visit.
			if (distance <= StartleReach && speed >= StartleSpeed) return 2;
			if (distance <= VisitReach && speed <= SlowSpeed) return 1;
			return 0;
		}

		/// <summary>A swing counts only if it is close and well above the idle sway of a still wand.</summary>
		public static bool Brush(float distanceToIvy, float speed)
		{
			return distanceToIvy <= IvyReach && speed >= BrushSpeed;
		}

		public static Vector3 ClosestOnCascade(Vector3 top, float length, Vector3 point)
		{
			// A point above the top maps to the top and one below the bottom maps to the bottom.
			float below = Mathf.Clamp(top.y - point.y, 0f, length);
			return new Vector3(top.x, top.y - below, top.z);
		}
	}

	/// <summary>One player's finds on the courts, kept between visits.</summary>
	[Serializable]
	public sealed class CourtSecretsRecord
	{
		const string Key = "Torrinex.CourtSecrets.v1";

		public List<string> found = new List<string>();

		/// <summary>Every find, the first time a player counts it.</summary>
		public static event Action<ArenaField, CourtSecret> Found;

		static CourtSecretsRecord shared;

		public static CourtSecretsRecord Shared
		{
			get
			{
				if (shared != null) return shared;
				shared = new CourtSecretsRecord();
				try
				{
					// Batch mode never reads the player's saved finds and starts from an empty
					// list.
					string json = Application.isBatchMode ? null : PlayerPrefs.GetString(eei.BaA(), null);
					if (!string.IsNullOrEmpty(json))
					{
						CourtSecretsRecord loaded = JsonUtility.FromJson<CourtSecretsRecord>(json);
						// A saved record without a list leaves the empty one in place.
						if (loaded != null && loaded.found != null) shared.found = loaded.found;
					}
				}
				catch (Exception e) { Debug.LogWarning(eei.Baa() + e.Message); }
				return shared;
			}
		}

		/// <summary>
		/// The key is built from the enum names, so renaming an ArenaField or CourtSecret value
		/// leaves finds already saved under the old name unmatched.
		/// </summary>
		public static string KeyOf(ArenaField field, CourtSecret secret) { return field + eei.Hs() + secret; }

		public bool Has(ArenaField field, CourtSecret secret) { return found.Contains(KeyOf(field, secret)); }

		public int Count(ArenaField field)
		{
			int n = 0;
			// This counts only secrets whose enum values run from 0 to CourtSecretText.Count - 1.
			for (int i = 0; i < CourtSecretText.Count; i++) if (Has(field, (CourtSecret)i)) n++;
			return n;
		}

		/// <summary>True on the first find, and only then writes.</summary>
		public bool Mark(ArenaField field, CourtSecret secret)
		{
			string key = KeyOf(field, secret);
			// A repeated find neither saves nor raises Found.
			if (found.Contains(key)) return false;
			found.Add(key);
			// Save runs before Found, so a listener sees the record already holding the key.
			Save();
			// Only the first find is announced.
			Found?.Invoke(field, secret);
			return true;
		}

		public void Clear() { found.Clear(); Save(); }

		void Save()
		{
			if (Application.isBatchMode) return; // a measured scene never writes the player's machine
			try
			{
				using (Hitches.Span span = Hitches.Measure(eei.BaB()))
				{
					PlayerPrefs.SetString(eei.BaA(), JsonUtility.ToJson(this));
					PlayerPrefs.Save();
				}
			}
			catch (Exception e) { Debug.LogWarning(eei.Bab() + e.Message); }
		}
	}
}
