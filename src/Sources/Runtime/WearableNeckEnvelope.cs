/*
 * Builds a horizontal envelope of body, head and headwear meshes around the neck, in a fit space
 * taken from the frame and an optional WearableNeckRegion, and moves points and bands outward to
 * clear it. Measure reduces meshes to points and edges and, via SectionJob, keeps the furthest
 * projection onto 48 directions within a height slab. Profile inflates that by the band thickness
 * and, via ProfileJob, resamples it into a 512-entry radius table per 2 cm lift step, widened by
 * outfit capsules. Fit, FitBand and AddContacts read these, and MapBand carries a band's offsets
 * to nearby points. Static FIFO caches share results across instances during play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using MagicaCloth2;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Torrinex
{
	public sealed partial class WearableNeckEnvelope
	{
		/// <summary>
		/// Number of evenly spaced horizontal directions, 7.5 degrees apart, along which support
		/// distances are measured; every support array has this length.
		/// </summary>
		const int Directions = 48;
		/// <summary>
		/// Default bottom and top of the neck slab in fit-space height, used when no region
		/// supplies its own heights.
		/// </summary>
		const float Low = .96f, High = 1.26f;
		/// <summary>
		/// Unit vectors per direction index, index i at i * 7.5 degrees from +x in the xz-plane.
		/// </summary>
		static readonly Vector2[] normals = Normals();
		/// <summary>
		/// Section geometry keyed by a hash of the source meshes and their fit matrices, so
		/// instances built from identical parts reuse it; sectionOrder records insertion order for
		/// first-in-first-out eviction.
		/// </summary>
		static readonly Dictionary<string, SectionData> sharedSections =
			new Dictionary<string, SectionData>();
		static readonly Queue<string> sectionOrder = new Queue<string>();
		/// <summary>
		/// Shared geometry of one measured part: triangles, merged points, undirected edges and the
		/// lowest and highest triangle heights. The lists are held by reference by every instance
		/// that hit the cache, so they must not change after insertion.
		/// </summary>
		sealed class SectionData
		{
			public List<Triangle> faces;
			public Vector3[] points;
			public (int, int)[] edges;
			public Vector2 heights;
			/// <summary>
			/// Approximate footprint: a Triangle is three Vector3 plus two floats, 44 bytes; a
			/// point 12; an edge pair of ints 8.
			/// </summary>
			public int Bytes => faces.Count * 44 + points.Length * 12 + edges.Length * 8;
		}
		/// <summary>
		/// Runs at subsystem registration so the static caches and byte total start empty each play
		/// session, even when the domain is not reloaded.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetProfileCache()
		{
			sharedProfiles.Clear();
			profileOrder.Clear();
			sharedSections.Clear();
			sectionOrder.Clear();
			sectionBytes = 0;
		}
		/// <summary>
		/// Any of these parts may be null; Measure ignores a null part.
		/// </summary>
		readonly Transform frame, body, head, headwear;
		readonly Transform attachment;
		public Transform Attachment => attachment;
		/// <summary>
		/// Furthest extent of body, head and headwear in each direction within the neck slab,
		/// filled by the constructor.
		/// </summary>
		readonly float[] support = new float[Directions];
		/// <summary>
		/// Running total of Bytes over every entry in sharedSections, kept at or below 16 MiB.
		/// </summary>
		static int sectionBytes;
		readonly float surfaceHeight;
		/// <summary>
		/// Slab heights from the wearing region's FitFrame when one was found; they override the
		/// defaults here and in FitBand.
		/// </summary>
		readonly Vector2? regionHeights;
		readonly WearableNeckRegion wearingRegion;
		public WearableNeckRegion WearingRegion => wearingRegion;
		/// <summary>
		/// Fit-space capsules the profile must clear: authored recipe capsules, body shapes and
		/// head shapes.
		/// </summary>
		readonly List<WearableSurfaceRecipe.Capsule> outfit =
			new List<WearableSurfaceRecipe.Capsule>();
		/// <summary>
		/// Shapes past BodyShapeCount; they don't shape the profile but make Fit lift and FitBand
		/// widen.
		/// </summary>
		readonly List<WearableSurfaceRecipe.Capsule> arms =
			new List<WearableSurfaceRecipe.Capsule>();
		/// <summary>
		/// When set, the surfaces argument is ignored, skinned meshes join the measured geometry,
		/// and the shared section cache is bypassed.
		/// </summary>
		readonly bool surfaceOnly;
		/// <summary>
		/// Angular resolution of Profile's radius tables, one entry every 360/512 degrees.
		/// </summary>
		const int FitSamples = 512;
		/// <summary>
		/// Extra clearance added to head and headwear distances by default; FitBand passes .003
		/// instead.
		/// </summary>
		const float HeadContactPadding = .025f;
		const int ProfileCacheCapacity = 1024;
		/// <summary>
		/// Radius tables keyed by (geometry hash, lift step, thickness, head padding), reused
		/// across instances during play; profileOrder drives FIFO eviction once 1024 entries are
		/// stored.
		/// </summary>
		static readonly Dictionary<(string, int, float, float), float[]>
			sharedProfiles = new Dictionary<(string, int, float, float), float[]>();
		static readonly Queue<(string, int, float, float)>
			profileOrder = new Queue<(string, int, float, float)>();
		/// <summary>
		/// Hash of everything Profile reads, computed on first use by IdentityHash and then kept,
		/// so all parts must be measured before it.
		/// </summary>
		string profileGeometry;

		// Cached geometry, reused across fits.
		readonly HashSet<Transform> authoredRegions = new HashSet<Transform>();
		/// <summary>
		/// Triangles of each measured part in fit space, filled once per part by Measure and
		/// possibly shared with other instances.
		/// </summary>
		readonly Dictionary<Transform, List<Triangle>> geometry = new Dictionary<Transform, List<Triangle>>();
		/// <summary>
		/// Merged points and edges per part, the input SectionJob sweeps.
		/// </summary>
		readonly Dictionary<Transform, (Vector3[], (int, int)[])> sections =
			new Dictionary<Transform, (Vector3[], (int, int)[])>();
		/// <summary>
		/// Per part, the lowest and highest triangle height, used to skip slabs that miss it; a
		/// part without triangles holds (+infinity, -infinity) and never overlaps.
		/// </summary>
		readonly Dictionary<Transform, Vector2> sectionHeights =
			new Dictionary<Transform, Vector2>();
		/// <summary>
		/// Maps fit space to frame space; identity unless a wearing region supplied a fit frame.
		/// </summary>
		readonly Matrix4x4 fitToFrame = Matrix4x4.identity;
		readonly Matrix4x4 frameToFit = Matrix4x4.identity;
		/// <summary>
		/// A part's local space into fit space: its pose relative to the frame, then the inverse
		/// fit frame.
		/// </summary>
		Matrix4x4 ToFit(Transform part) => frameToFit * WearableFitPose.RelativeMatrix(part, frame);
		/// <summary>
		/// This instance's radius tables keyed only by lift step, so they are cleared whenever
		/// thickness or head padding changes.
		/// </summary>
		readonly Dictionary<int, float[]> fitProfiles =
			new Dictionary<int, float[]>();
		float fitThickness;
		float fitHeadPadding = HeadContactPadding;

		/// <summary>
		/// Collects capsules and measures the neck slab once; Measure also fills the geometry
		/// caches that Profile and IdentityHash rely on, so every fit runs after this. Capsules are
		/// stored in fit space with radii scaled by the largest stretch of their anchor's matrix.
		/// </summary>
		public WearableNeckEnvelope(Transform body, Transform head, Transform headwear,
			Transform frame, WearableSurfaces surfaces = null, float surfaceHeight = 1.12f,
			bool surfaceOnly = false)
		{
			using (Hitches.Measure("Wearables"))
			{
				this.frame = frame;
				this.body = body;
				this.head = head;
				this.headwear = headwear;
				this.surfaceHeight = surfaceHeight;
				this.surfaceOnly = surfaceOnly;
				// A region on headwear wins; the body's region is looked up only when headwear has
				// none.
				wearingRegion = headwear != null ? headwear.GetComponent<WearableNeckRegion>() : null;
				if (WearingRegion == null && body != null)
					wearingRegion = body.GetComponent<WearableNeckRegion>();
				if (WearingRegion != null)
				{
					fitToFrame = WearingRegion.FitFrame(frame, surfaceHeight, out var heights);
					frameToFit = fitToFrame.inverse;
					regionHeights = heights;
				}
				// Parts with a WearableSurfaceRecipe are marked authored; Profile and AddContacts
				// then rely on their capsules instead of their meshes.
				foreach (var part in new[] { body, head, headwear })
				{
					var recipe = part != null ? part.GetComponent<WearableSurfaceRecipe>() : null;
					if (recipe == null) continue;
					recipe.ValidateForUse();
					authoredRegions.Add(part);
					foreach (var cap in recipe.capsules)
					{
						var m = ToFit(cap.anchor);
						outfit.Add(new WearableSurfaceRecipe.Capsule
						{
							a = m.MultiplyPoint3x4(cap.a), b = m.MultiplyPoint3x4(cap.b),
							radius = cap.radius * WearableSurfaces.MaximumStretch(m),
						});
					}
				}
				if (surfaces != null && !surfaceOnly)
				{
					// Shapes before BodyShapeCount shape the profile; the rest are treated as
					// arms.
					for (int q = 0; q < surfaces.Shapes.Count; q++)
					{
						var cap = surfaces.Shapes[q];
						var m = ToFit(cap.anchor);
						(q < surfaces.BodyShapeCount ? outfit : arms).Add(new WearableSurfaceRecipe.Capsule
						{
							a = m.MultiplyPoint3x4(cap.a), b = m.MultiplyPoint3x4(cap.b),
							radius = cap.radius * WearableSurfaces.MaximumStretch(m),
						});
					}
					foreach (var cap in surfaces.HeadShapes)
					{
						var m = ToFit(cap.anchor);
						outfit.Add(new WearableSurfaceRecipe.Capsule
						{
							a = m.MultiplyPoint3x4(cap.a), b = m.MultiplyPoint3x4(cap.b),
							radius = cap.radius * WearableSurfaces.MaximumStretch(m),
						});
					}
				}
				float low = regionHeights?.x ?? Low, high = regionHeights?.y ?? High;
				// Body and head fill support directly, while headwear goes into its own array so
				// its protrusion can be counted.
				Measure(body, low, high, support);
				Measure(head, low, high, support);
				var hat = new float[Directions];
				Measure(headwear, low, high, hat);
				// Counts directions where headwear reaches more than 1 cm beyond body and head,
				// such as a brim.
				int brim = 0;
				for (int q = 0; q < Directions; q++)
				{
					if (hat[q] > support[q] + .01f) brim++;
					support[q] = Mathf.Max(support[q], hat[q]);
				}
				// Headwear is the attachment when the wearing region lives on it, or when it
				// sticks out in at least 16 of 48 directions, a third of the circle; && binds
				// before ||.
				attachment = WearingRegion != null && WearingRegion.transform == headwear || brim >= 16
					? headwear : null;
			}
		}

		static Vector2[] Normals()
		{
			var normals = new Vector2[Directions];
			for (int i = 0; i < Directions; i++)
			{
				float a = i * 2 * Mathf.PI / Directions;
				normals[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
			}

			return normals;
		}

		/// <summary>
		/// Distance from the axis along direction to the edge of the convex polygon bounded by
		/// lines dot(x, normals[i]) = profile[i] + offset, taking the nearest line facing the
		/// direction. With an all-zero profile and zero offset it returns 0.
		/// </summary>
		static float Reach(float[] profile, Vector2 direction, float offset)
		{
			float reach = float.MaxValue;
			for (int i = 0; i < Directions; i++)
			{
				float dot = Vector2.Dot(direction, normals[i]);
				if (dot > .0001f) reach = Mathf.Min(reach, (profile[i] + offset) / dot);
			}

			return reach;
		}

		/// <summary>
		/// Moves one point outward to the inflated profile and, if it lands inside an arm capsule,
		/// raises it in 2 cm lift steps and retries, at most five times; the last attempt is
		/// returned even if it still touches an arm. A point within 1 cm of the vertical axis has
		/// no direction and skips the radial fit.
		/// </summary>
		public Vector3 Fit(Vector3 point, float sourceRadius, float thickness)
		{
			var horizontal = new Vector2(point.x, point.z);
			if (horizontal.sqrMagnitude < .0001f) return A(point);
			var direction = horizontal.normalized;
			// A new thickness invalidates every table built for the previous one.
			if (fitThickness != thickness)
			{
				fitThickness = thickness;
				fitProfiles.Clear();
			}
			// Turns the direction's angle into a fractional table index in [0, 512); +z, where
			// atan2 gives pi/2, maps to 128. The modulo keeps a rounded 512 in range.
			float angle = Mathf.Repeat(
				Mathf.Atan2(direction.y, direction.x) * FitSamples / (2 * Mathf.PI),
				FitSamples);
			int start = Mathf.FloorToInt(angle), sample = start % FitSamples;
			int step = 0;
			var fitted = point;
			for (int w = 0; w < 5; w++)
			{
				var profile = Profile(step, thickness);
				float target = Mathf.Lerp(profile[sample], profile[(sample + 1) % FitSamples], angle - start);
				// The point moves outward only by how far the target exceeds sourceRadius, never
				// inward, plus 2 cm per lift step.
				fitted = point + new Vector3(direction.x, 0, direction.y) * Mathf.Max(0, target - sourceRadius) +
				         Vector3.up * (step * .02f);
				float armLift = 0;
				foreach (var cap in arms)
				{
					const float ArmMargin = .004f;
					float gap = cap.radius + thickness + ArmMargin;
					if (WearableBodyShell.DistanceToSegment(
						fitted, cap.a, cap.b) < gap)
						armLift = Mathf.Max(armLift, WearableBodyShell.RayExit(
							fitted, Vector3.up, cap.a, cap.b, gap));
				}

				if (armLift < .0001f) return A(fitted);
				// Lift is rounded up to whole steps: an arm exit of 3 cm adds two steps, 4 cm.
				step += Mathf.CeilToInt(armLift / .02f);
			}

			return A(fitted);
		}

		/// <summary>
		/// Fits path points first to last onto the inflated profile, picking one lift per point so
		/// the band stays short and near surfaceHeight, and returns a new array. Points outside the
		/// range shift with the nearest fitted end. Throws on bad indices, non-positive or
		/// non-finite thickness, unbounded points, a point over the axis, or a closed ring with
		/// differing ends or under four segments.
		/// </summary>
		public Vector3[] FitBand(Vector3[] path, int first, int last, float thickness,
			bool closed = false)
		{
			using (Hitches.Measure("Wearables"))
			{
				if (path == null || first < 0 || last <= first || last >= path.Length ||
				    thickness <= 0 || !float.IsFinite(thickness))
					throw new InvalidOperationException("FitBand received an invalid band");
				for (int p = first; p <= last; p++)
					if (!WearableData.Bounded(path[p]))
						throw new InvalidOperationException("FitBand received an unbounded point");
				if (closed)
				{
					if (last - first < 3 || Vector3.Distance(path[first], path[last]) > 1e-5f)
						throw new InvalidOperationException("FitBand received an unclosed ring");
				}

				if (fitThickness != thickness)
				{
					fitThickness = thickness;
					fitProfiles.Clear();
				}

				// Lift range: surfaceHeight plus or minus thickness by default, the region's
				// heights when present, otherwise from half a thickness below the lowest head
				// triangle up by at least a thickness or 30% of the head's height.
				float low = surfaceHeight - thickness, high = surfaceHeight + thickness;
				if (regionHeights != null) (low, high) = (regionHeights.Value.x, regionHeights.Value.y);
				else if (head != null && geometry.TryGetValue(head, out var headFaces) && headFaces.Count > 0)
				{
					float neckLow = float.PositiveInfinity, neckHigh = float.NegativeInfinity;
					foreach (var f in headFaces)
					{
						neckLow = Mathf.Min(neckLow, f.low);
						neckHigh = Mathf.Max(neckHigh, f.high);
					}

					low = neckLow - thickness * .5f;
					high = neckLow + Mathf.Max(thickness, (neckHigh - neckLow) * .3f);
				}

				// Candidate lifts are whole 2 cm steps in [low, high], at least one and at most
				// 32. With surfaceHeight 1.12, thickness .05 and neither region nor head, low 1.07
				// and high 1.17 give first0 -2 and count 5, lifts -2 to 2.
				int first0 = Mathf.CeilToInt((low - surfaceHeight) / .02f);
				int count = Mathf.Clamp(Mathf.FloorToInt((high - surfaceHeight) / .02f) - first0 + 1, 1, 32);
				// A closed band repeats its first point to close the join, so that point is fitted once.
				int n = last - first + (closed ? 0 : 1);
				// Per point and lift: the candidate position, the least cost of a path ending
				// there, and the lift it came from.
				var candidates = new Vector3[n, count];
				var cost = new float[n, count];
				var previous = new int[n, count];
				for (int step = 0; step < count; step++)
				{
					int lift = first0 + step;
					// A smaller head padding than Fit's, so these tables are cached separately.
					var profile = Profile(lift, thickness, .003f);
					float height = surfaceHeight + lift * .02f;
					for (int i = 0; i < n; i++)
					{
						var p = path[first + i];
						var d = new Vector2(p.x, p.z);
						if (d.sqrMagnitude < .0001f) throw new InvalidOperationException("fit point is over its axis");
						d.Normalize();
						float angle = Mathf.Repeat(Mathf.Atan2(d.y, d.x) * FitSamples / (2 * Mathf.PI), FitSamples);
						int start = Mathf.FloorToInt(angle), sample = start % FitSamples;
						// Interpolate the profile so the band does not step at every sector boundary.
						float radius = Mathf.Lerp(profile[sample], profile[(sample + 1) % FitSamples], angle - start);
						var direction = new Vector3(d.x, 0, d.y);
						// Arm capsules widen the radius to where a ray from the axis at this
						// height leaves each inflated arm.
						foreach (var shape in arms)
							radius = Mathf.Max(radius, WearableBodyShell.RayExit(Vector3.up * height,
								direction, shape.a, shape.b, shape.radius + thickness + .004f));
						// The candidate sits exactly on the profile at the lift height; the input
						// point's own radius and height are not kept.
						candidates[i, step] = direction * radius + Vector3.up * height;
					}
				}

				// Dynamic programming over lifts: cost sums the distances between consecutive
				// candidates plus .1 times the squared height offset from surfaceHeight at each
				// point.
				var chosen = new int[n];
				float best = float.PositiveInfinity;
				// A closed ring is solved once per starting lift, pinning the first point to it
				// and adding the closing segment back, so the join is scored like any segment; an
				// open band solves once with every first lift free.
				int starts = closed ? count : 1;
				for (int start = 0; start < starts; start++)
				{
					for (int i = 0; i < n; i++)
						for (int step = 0; step < count; step++)
						{
							float floating = .1f * Mathf.Pow(candidates[i, step].y - surfaceHeight, 2);
							// Only the pinned lift, or every lift when open, may start; the rest
							// stay infinite so no path uses them.
							cost[i, step] = i == 0 && (!closed || step == start) ? floating : float.PositiveInfinity;
							if (i == 0) continue;
							for (int j = 0; j < count; j++)
							{
								float candidate = cost[i - 1, j] + Vector3.Distance(
									candidates[i, step], candidates[i - 1, j]) + floating;
								if (candidate < cost[i, step])
								{
									cost[i, step] = candidate;
									previous[i, step] = j;
								}
							}
						}

					for (int step = 0; step < count; step++)
					{
						float candidate = cost[n - 1, step] + (closed
							? Vector3.Distance(candidates[n - 1, step], candidates[0, start])
							: 0);
						// Keeps the strict best over all starts and lifts and backtracks
						// immediately, so chosen always matches best; ties keep the earlier path.
						if (candidate >= best) continue;
						best = candidate;
						int s = step;
						for (int i = n - 1; i >= 0; i--)
						{
							chosen[i] = s;
							s = previous[i, s];
						}
					}
				}

				var fitted = (Vector3[])path.Clone();
				for (int i = 0; i < n; i++) fitted[first + i] = candidates[i, chosen[i]];
				// Closes the ring again by copying the fitted first point over its duplicate.
				if (closed) fitted[last] = fitted[first];
				// Path parts outside first..last are translated rigidly by their neighbouring
				// end's offset so they stay attached.
				var before = fitted[first] - path[first];
				var after = fitted[last] - path[last];
				for (int i = 0; i < first; i++) fitted[i] += before;
				for (int i = last + 1; i < path.Length; i++) fitted[i] += after;
				for (int i = 0; i < fitted.Length; i++) fitted[i] = A(fitted[i]);
				return fitted;
			}
		}

		/// <summary>
		/// Moves any point by the offset a fitted band applied near it: finds the nearest point on
		/// the source polyline and blends the offsets of that segment's ends by the same fraction.
		/// A point nearest the middle of a segment whose ends moved 1 cm and 3 cm along x moves 2
		/// cm. Throws on missing or mismatched arrays, fewer than two points, or coincident
		/// consecutive source points.
		/// </summary>
		public static Vector3 MapBand(Vector3 point, Vector3[] source, Vector3[] fitted)
		{
			if (source == null || fitted == null || source.Length < 2 || source.Length != fitted.Length)
				throw new InvalidOperationException("MapBand received an invalid band");
			float best = float.PositiveInfinity;
			var delta = Vector3.zero;
			for (int i = 1; i < source.Length; i++)
			{
				var segment = source[i] - source[i - 1];
				float length = segment.sqrMagnitude;
				if (length < 1e-8f) throw new InvalidOperationException("MapBand received a repeated bone point");
				float amount = Mathf.Clamp01(Vector3.Dot(point - source[i - 1], segment) / length);
				float distance = (point - Vector3.Lerp(source[i - 1], source[i], amount)).sqrMagnitude;
				// A tie with an earlier segment keeps the earlier one.
				if (distance >= best) continue;
				best = distance;
				delta = Vector3.Lerp(fitted[i - 1] - source[i - 1], fitted[i] - source[i], amount);
			}

			return point + delta;
		}

		/// <summary>
		/// Returns the 512-entry radius table for one lift step, looking in this instance's tables,
		/// then in the shared table during play, and otherwise building it. The array is held by
		/// both caches, so callers must not modify it.
		/// </summary>
		float[] Profile(int liftStep, float thickness, float headPadding = HeadContactPadding)
		{
			// Tables keyed by lift step alone go stale when head padding changes; Fit and FitBand
			// handle thickness changes before calling.
			if (fitHeadPadding != headPadding)
			{
				fitHeadPadding = headPadding;
				fitProfiles.Clear();
			}
			if (fitProfiles.TryGetValue(liftStep, out var cached)) return cached;
			if (profileGeometry == null) profileGeometry = IdentityHash();
			var sharedKey = (profileGeometry, liftStep, thickness, headPadding);
			if (Application.isPlaying && sharedProfiles.TryGetValue(sharedKey, out cached))
			{
				fitProfiles.Add(liftStep, cached);
				return cached;
			}
			using (Hitches.Measure("Wearables"))
			{
				cached = new float[FitSamples];
				// The empty array is cached before filling; the job result is copied into it
				// below.
				fitProfiles.Add(liftStep, cached);
				float height = surfaceHeight + liftStep * .02f;
				var result = new float[Directions];
				// Approximates inflating the geometry by a sphere of radius thickness: the slab
				// height ± thickness is cut into 16 slices, and each slice's support grows by the
				// sphere's horizontal radius at its nearest vertical distance. With thickness .01
				// the bottom slice, -.01 to -.00875, gets about .0048; slices touching zero get
				// the full .01.
				for (int half = 0; half < 16; half++)
				{
					float low = Mathf.Lerp(-thickness, thickness, half / 16f);
					float high = Mathf.Lerp(-thickness, thickness, (half + 1) / 16f);
					float depth = low > 0 ? low : high < 0 ? -high : 0;
					float offset = Mathf.Sqrt(Mathf.Max(0, thickness * thickness - depth * depth));
					var chord = new float[Directions];
					// Authored parts are skipped because their recipe capsules in outfit stand in
					// for them.
					if (!authoredRegions.Contains(body)) Measure(body, height + low, height + high, chord);
					for (int q = 0; q < Directions; q++) result[q] = Mathf.Max(result[q], chord[q] + offset);
					Array.Clear(chord, 0, chord.Length);
					// Head and headwear share one chord array and get headPadding on top of the
					// body's offset.
					if (!authoredRegions.Contains(head)) Measure(head, height + low, height + high, chord);
					if (!authoredRegions.Contains(headwear)) Measure(headwear, height + low, height + high, chord);
					for (int q = 0; q < Directions; q++)
						result[q] = Mathf.Max(result[q], chord[q] + offset + headPadding);
				}

				// Keeps outfit capsules whose vertical span, grown by the inflated radius, reaches
				// this height; the radius grows by thickness plus 4 mm.
				var capsules = new List<ProfileCapsule>();
				foreach (var shape in outfit)
				{
					var cap = shape;
					const float OutfitMargin = .004f;
					float gap = cap.radius + thickness + OutfitMargin;
					if (height >= Mathf.Min(cap.a.y, cap.b.y) - gap && height <= Mathf.Max(cap.a.y, cap.b.y) + gap)
						capsules.Add(new ProfileCapsule { a = cap.a, b = cap.b, radius = gap });
				}
				using (Hitches.Measure("WearableParallelFit"))
				{
					using var planesNative = new NativeArray<float>(result, Allocator.TempJob);
					using var axesNative = new NativeArray<Vector2>(normals, Allocator.TempJob);
					using var capsulesNative = new NativeArray<ProfileCapsule>(capsules.ToArray(), Allocator.TempJob);
					using var resultNative = new NativeArray<float>(FitSamples, Allocator.TempJob);
					var job = new ProfileJob
					{
						planes = planesNative, axes = axesNative, capsules = capsulesNative,
						result = resultNative, height = height,
					};
					// One job index per table entry in batches of 32; Complete blocks so the
					// result can be copied back at once.
					job.Schedule(FitSamples, 32).Complete();
					resultNative.CopyTo(cached);
				}

				if (Application.isPlaying)
				{
					// Oldest key is evicted first once 1024 tables are stored; outside play tables
					// stay per instance.
					if (sharedProfiles.Count >= ProfileCacheCapacity)
						sharedProfiles.Remove(profileOrder.Dequeue());
					sharedProfiles.Add(sharedKey, cached);
					profileOrder.Enqueue(sharedKey);
				}
				return cached;
			}
		}

		/// <summary>
		/// Hashes everything a radius table depends on besides lift step, thickness and padding:
		/// surfaceHeight, each part's authored flag and raw triangle bytes, and every outfit
		/// capsule, floats bit for bit. Authored, null or unmeasured parts write a zero count. Arm
		/// capsules are left out since Profile never reads them.
		/// </summary>
		string IdentityHash()
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				WearableHashWriter.WriteFloatBits(writer, surfaceHeight);
				foreach (var part in new[] { body, head, headwear })
				{
					bool authored = part != null && authoredRegions.Contains(part);
					writer.Write(authored);
					if (authored || part == null || !geometry.TryGetValue(part, out var faces))
					{
						writer.Write(0);
						continue;
					}

					writer.Write(faces.Count);
					var triangles = faces.ToArray();
					// Writes the Triangle structs' raw memory, 44 bytes each, so identical meshes
					// in identical poses hash alike.
					stream.Write(MemoryMarshal.AsBytes(triangles.AsSpan()));
				}

				writer.Write(outfit.Count);
				foreach (var cap in outfit)
				{
					WritePoint(cap.a); WritePoint(cap.b);
					WearableHashWriter.WriteFloatBits(writer, cap.radius);
					void WritePoint(Vector3 p)
					{
						WearableHashWriter.WriteFloatBits(writer, p.x);
						WearableHashWriter.WriteFloatBits(writer, p.y);
						WearableHashWriter.WriteFloatBits(writer, p.z);
					}
				}

				writer.Flush();
				// Only the written length is hashed; GetBuffer may return a longer array.
				return Hash128.Compute(stream.GetBuffer(), 0, (int)stream.Length).ToString();
			}
		}

		/// <summary>
		/// Raises each entry of result to the furthest projection of part's geometry onto that
		/// direction within [low, high], keeping larger existing values, so parts accumulate into
		/// one array. The first call for a part gathers its meshes into fit space and caches
		/// triangles, points, edges and height range; later calls only sweep.
		/// </summary>
		void Measure(Transform part, float low, float high, float[] result)
		{
			if (part == null) return;
			if (!geometry.TryGetValue(part, out var faces))
			{
				var mtx = new List<(Mesh, Matrix4x4)>();
				foreach (var cloth in part.GetComponentsInChildren<MeshFilter>())
				{
					// Meshes under these components are skipped, as are missing, unreadable or
					// disabled ones.
					if (cloth.GetComponentInParent<CosmeticPoseLimb>() != null ||
					    cloth.GetComponentInParent<WearableRecipe>() != null ||
					    cloth.GetComponentInParent<WearableHanger>() != null ||
					    cloth.GetComponentInParent<WearableContactDecoration>() != null)
						continue;

					if (cloth.sharedMesh == null || !cloth.sharedMesh.isReadable) continue;
					var renderer = cloth.GetComponent<Renderer>();
					if (renderer != null && !renderer.enabled) continue;
					// Uses WearableFitPose.RestMesh rather than the live mesh, placed by its
					// transform's fit matrix.
					var rest = WearableFitPose.RestMesh(cloth);
					mtx.Add((rest, ToFit(cloth.transform)));
				}

				string sectionHash = null;
				// The key covers mesh count, every fit matrix bit for bit and the packed vertices
				// and triangles, so a hit means identical input; it is skipped outside play and
				// when surfaceOnly adds skinned meshes the key doesn't cover.
				if (Application.isPlaying && !surfaceOnly)
				{
					using (var stream = new MemoryStream())
					using (var writer = new BinaryWriter(stream))
					{
						writer.Write(mtx.Count);
						foreach (var entry in mtx)
						{
							var matrix = entry.Item2;
							for (int column = 0; column < 16; column++)
								WearableHashWriter.WriteFloatBits(writer, matrix[column]);
							WearableHashWriter.WritePacked(writer, entry.Item1.vertices);
							WearableHashWriter.WritePacked(writer, entry.Item1.triangles);
						}

						writer.Flush();
						sectionHash = Hash128.Compute(stream.GetBuffer(), 0, (int)stream.Length).ToString();
						if (sharedSections.TryGetValue(sectionHash, out var section))
						{
							// A hit reuses the shared lists directly and skips the rebuild below.
							geometry.Add(part, section.faces);
							sections.Add(part, (section.points, section.edges));
							sectionHeights.Add(part, section.heights);
						}
					}
				}

				if (!geometry.ContainsKey(part))
				{
					faces = new List<Triangle>();
					geometry.Add(part, faces);
					var tally = new GeometryTally
					{
						points = new List<Vector3>(),
						indices = new Dictionary<Vector3, int>(),
						edges = new HashSet<(int, int)>(),
					};
					foreach (var entry in mtx)
						ToSections(entry.Item1, entry.Item2, faces, tally);
					// Skinned meshes are skinned on the CPU: each vertex is the weighted sum over
					// its four bones of fit matrix times bind pose, landing in fit space.
					if (surfaceOnly)
					{
						foreach (var hosted in part.GetComponentsInChildren<SkinnedMeshRenderer>())
						{
							if (!hosted.enabled || hosted.sharedMesh == null ||
							    !hosted.sharedMesh.isReadable ||
							    hosted.GetComponentInParent<WearableRecipe>() != null ||
							    hosted.GetComponentInParent<WearableHanger>() != null ||
							    hosted.GetComponentInParent<WearableContactDecoration>() != null)
								continue;

							var mesh = hosted.sharedMesh;
							var vs = mesh.vertices;
							var bw = mesh.boneWeights;
							var bns = hosted.bones;
							var bps = mesh.bindposes;
							var cnv = new Matrix4x4[bns.Length];
							for (int bone = 0; bone < bns.Length; bone++)
								cnv[bone] = ToFit(bns[bone]) * bps[bone];
							for (int q = 0; q < vs.Length; q++)
							{
								var v = vs[q];
								var bw1 = bw[q];
								Vector3 p = Vector3.zero;
								Accumulate(bw1.boneIndex0, bw1.weight0);
								Accumulate(bw1.boneIndex1, bw1.weight1);
								Accumulate(bw1.boneIndex2, bw1.weight2);
								Accumulate(bw1.boneIndex3, bw1.weight3);
								void Accumulate(int bone, float weight)
								{
									if (weight > 0) p += cnv[bone].MultiplyPoint3x4(v) * weight;
								}
								vs[q] = p;
							}

							AddTriangles(vs, mesh.triangles, faces, tally);
						}
					}
					var chainPoints = tally.points.ToArray();
					var chainEdges = new (int, int)[tally.edges.Count];
					tally.edges.CopyTo(chainEdges);
					sections.Add(part, (chainPoints, chainEdges));
					// Starts as (+infinity, -infinity), so a part without triangles never overlaps
					// a slab.
					var heights = new Vector2(float.PositiveInfinity, float.NegativeInfinity);
					foreach (var face in faces)
					{
						heights.x = Mathf.Min(heights.x, face.low);
						heights.y = Mathf.Max(heights.y, face.high);
					}
					sectionHeights.Add(part, heights);
					int bytes = faces.Count * 44 + tally.points.Count * 12 + chainEdges.Length * 8;
					// Only entries up to 8 MiB are shared; the oldest are evicted to stay within
					// 16 MiB and 128 entries. Since one entry is at most half the total, the loop
					// always stops before the queue empties.
					if (sectionHash != null && bytes <= 8388608)
					{
						while (sharedSections.Count >= 128 || sectionBytes + bytes > 16777216)
						{
							string evicted = sectionOrder.Dequeue();
							sectionBytes -= sharedSections[evicted].Bytes;
							sharedSections.Remove(evicted);
						}

						sharedSections.Add(sectionHash, new SectionData
						{
							faces = faces,
							points = sections[part].Item1,
							edges = chainEdges,
							heights = heights,
						});
						sectionOrder.Enqueue(sectionHash);
						sectionBytes += bytes;
					}
				}
			}

			var bounds = sectionHeights[part];
			// Slabs outside the part's height range leave result unchanged.
			if (high < bounds.x || low > bounds.y) return;
			var sectionData = sections[part];
			using var points = new NativeArray<Vector3>(sectionData.Item1, Allocator.TempJob);
			using var edges = new NativeArray<(int, int)>(sectionData.Item2, Allocator.TempJob);
			using var axes = new NativeArray<Vector2>(normals, Allocator.TempJob);
			using var profile = new NativeArray<float>(result, Allocator.TempJob);
			// Runs synchronously; copying result through a native array and back keeps prior
			// maxima.
			new SectionJob
			{
				points = points, edges = edges, axes = axes,
				result = profile, low = low, high = high,
			}.Run();
			profile.CopyTo(result);
		}

		/// <summary>
		/// Adds rings of 16 capsule colliders at nine heights, .985 to 1.385 in 5 cm steps, shaped
		/// to the head and headwear outline, reporting each collider in contacts and its GameObject
		/// in owned. Each radius is sqrt(.0013) + .003, about .039. Authored parts are not measured
		/// here.
		/// </summary>
		public void AddContacts(List<ColliderComponent> contacts, List<GameObject> owned)
		{
			using (Hitches.Measure("Wearables"))
				for (int band = 0; band < 9; band++)
				{
					float radius = Mathf.Sqrt(.0013f) + .003f;
					float centre = .985f + band * .05f;
					var profile = new float[Directions];
					Vector3 Point(int n)
					{
						// Vertex n is where the support lines of directions 3n and 3(n+1) meet,
						// solved by Cramer's rule with a cross product of sin 22.5 degrees, about
						// .383. Point(16) wraps to direction 0, closing the ring; the vertex is
						// then pulled 2 cm toward the axis.
						int left = n * Directions / 16 % Directions;
						int right = (n + 1) * Directions / 16 % Directions;
						var first = normals[left];
						var second = normals[right];
						float cross = first.x * second.y - first.y * second.x;
						var u = new Vector2((profile[left] * second.y - first.y * profile[right]) / cross,
							(first.x * profile[right] - profile[left] * second.x) / cross);
						u -= u.normalized * .02f;
						return new Vector3(u.x, centre, u.y);
					}
					if (!authoredRegions.Contains(head)) Measure(head, centre - .03f, centre + .03f, profile);
					if (!authoredRegions.Contains(headwear)) Measure(headwear, centre - .03f, centre + .03f, profile);
					// Reach along +x is at most profile[0]; a band with under 5 cm of measured
					// outline there, including one where nothing was measured, gets no capsules.
					if (Reach(profile, Vector2.right, 0) >= .05f)
						for (int i = 0; i < 16; i++)
						{
							var a = A(Point(i));
							var b = A(Point(i + 1));
							// Segments shorter than 1 mm are dropped.
							if ((a - b).sqrMagnitude < 1e-6f) continue;
							var child = new GameObject("TorrinexEnvelopeCapsule");
							child.transform.SetParent(frame, false);
							child.transform.localPosition = (a + b) * .5f;
							// The capsule's Y axis runs along the segment; its length covers the
							// segment plus both end caps.
							child.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
							var collider = child.AddComponent<MagicaCapsuleCollider>();
							collider.direction = MagicaCapsuleCollider.Direction.Y;
							collider.SetSize(radius, radius, Vector3.Distance(a, b) + radius * 2);
							// Built under the frame first, then re-expressed relative to headwear,
							// or head when there is none, via WearableFitPose.RelativeMatrix and
							// reparented with those local values so the collider follows that
							// part.
							var contactBody = headwear != null ? headwear : head;
							var relative = WearableFitPose.RelativeMatrix(child.transform, contactBody);
							child.transform.SetParent(contactBody, false);
							child.transform.SetLocalPositionAndRotation(relative.GetColumn(3), relative.rotation);
							child.transform.localScale = relative.lossyScale;
							contacts.Add(collider);
							owned.Add(child);
						}
				}
		}

		/// <summary>
		/// For each of the 512 table directions, finds where a ray from the axis leaves the polygon
		/// of inflated support lines, as Reach does, then pushes the radius out to where it leaves
		/// every kept capsule, adding 1 mm. Burst runs it in strict, high-precision float mode.
		/// </summary>
		[BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.High)]
		struct ProfileJob : IJobParallelFor
		{
			[ReadOnly] public NativeArray<float> planes;
			[ReadOnly] public NativeArray<Vector2> axes;
			[ReadOnly] public NativeArray<ProfileCapsule> capsules;
			public NativeArray<float> result;
			public float height;
			public void Execute(int i)
			{
				float angle = i * 2 * Mathf.PI / FitSamples;
				var d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
				float radius = float.MaxValue;
				for (int p = 0; p < axes.Length; p++)
				{
					float denominator = Vector2.Dot(d, axes[p]);
					if (denominator > .0001f) radius = Mathf.Min(radius, planes[p] / denominator);
				}
				for (int c = 0; c < capsules.Length; c++)
				{
					var cap = capsules[c];
					radius = Mathf.Max(radius, WearableBodyShell.RayExit(
						Vector3.up * height, new Vector3(d.x, 0, d.y), cap.a, cap.b, cap.radius));
				}

				result[i] = radius + .001f;
			}
		}

		/// <summary>
		/// Raises each direction's support to the furthest projection of the cross-section between
		/// low and high: vertices inside the slab count directly, and each non-horizontal edge
		/// crossing the bottom or top plane adds its crossing point. Edges wholly inside need no
		/// crossing since both ends are already counted.
		/// </summary>
		[BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.High)]
		struct SectionJob : IJob
		{
			[ReadOnly] public NativeArray<Vector3> points;
			[ReadOnly] public NativeArray<(int, int)> edges;
			[ReadOnly] public NativeArray<Vector2> axes;
			public NativeArray<float> result;
			public float low, high;

			void Include(Vector3 p)
			{
				var point = new Vector2(p.x, p.z);
				for (int d = 0; d < axes.Length; d++)
					result[d] = Mathf.Max(result[d], Vector2.Dot(point, axes[d]));
			}

			public void Execute()
			{
				for (int i = 0; i < points.Length; i++)
				{
					var p = points[i];
					if (p.y >= low && p.y <= high) Include(p);
				}

				for (int i = 0; i < edges.Length; i++)
				{
					(int a, int b) = edges[i];
					var p = points[a];
					var q = points[b];
					float minimum = Mathf.Min(p.y, q.y), maximum = Mathf.Max(p.y, q.y);
					// Nearly horizontal edges are skipped; their endpoints are handled by the
					// point pass.
					if (minimum > high || maximum < low || Mathf.Abs(p.y - q.y) < 1e-5f) continue;
					if (low > minimum && low < maximum) Include(Vector3.Lerp(p, q, (low - p.y) / (q.y - p.y)));
					if (high > minimum && high < maximum) Include(Vector3.Lerp(p, q, (high - p.y) / (q.y - p.y)));
				}
			}
		}

		/// <summary>
		/// Collects merged points with their first index and undirected edges; being a struct of
		/// references, copies passed to helpers still fill the same collections.
		/// </summary>
		struct GeometryTally
		{
			public Dictionary<Vector3, int> indices;
			public List<Vector3> points;
			public HashSet<(int, int)> edges;
		}

		struct ProfileCapsule
		{
			public Vector3 a;
			public Vector3 b;
			public float radius;
		}

		/// <summary>
		/// Fit-space triangle with its lowest and highest y; IdentityHash hashes this layout byte
		/// for byte.
		/// </summary>
		struct Triangle
		{
			public Vector3 a;
			public Vector3 b;
			public Vector3 c;
			public float low;
			public float high;
		}

		/// <summary>
		/// Transforms a copy of the mesh vertices into fit space before adding its triangles.
		/// </summary>
		static void ToSections(Mesh mesh, Matrix4x4 matrix, List<Triangle> faces, GeometryTally tally)
		{
			var vertices = mesh.vertices;
			for (int i = 0; i < vertices.Length; i++) vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
			AddTriangles(vertices, mesh.triangles, faces, tally);
		}

		/// <summary>
		/// Appends each triangle and links its three corners; the index array is read in threes.
		/// Points merge by exact Vector3 equality, so seams with identical positions share one
		/// index.
		/// </summary>
		static void AddTriangles(Vector3[] vertices, int[] triangles, List<Triangle> faces, GeometryTally tally)
		{
			for (int i = 0; i < triangles.Length; i += 3)
			{
				var a = vertices[triangles[i]];
				var b = vertices[triangles[i + 1]];
				var c = vertices[triangles[i + 2]];
				faces.Add(new Triangle
				{
					a = a, b = b, c = c,
					low = Mathf.Min(a.y, Mathf.Min(b.y, c.y)),
					high = Mathf.Max(a.y, Mathf.Max(b.y, c.y)),
				});
				int ia = Index(a, tally);
				int ib = Index(b, tally);
				int ic = Index(c, tally);
				Link(ia, ib, tally);
				Link(ib, ic, tally);
				Link(ic, ia, tally);
			}
		}

		static int Index(Vector3 p, GeometryTally tally)
		{
			if (tally.indices.TryGetValue(p, out int index)) return index;
			index = tally.points.Count;
			tally.indices.Add(p, index);
			tally.points.Add(p);
			return index;
		}

		static void Link(int a, int b, GeometryTally tally)
		{
			// Stores each edge once with the smaller index first; edges from a point to itself are
			// skipped.
			if (a != b) tally.edges.Add(a < b ? (a, b) : (b, a));
		}
	}
}
