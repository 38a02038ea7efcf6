/*
 * Under the -filmSuvs argument, Boot creates a persistent parker that, on its first LateUpdate,
 * reads each spec entry, clones the scene's bought-car body, drops the clone onto the ground by
 * raycast and attaches a FilmSuv to it. Each FilmSuv dresses itself once on its own first
 * LateUpdate. It swaps GenSuv2 body materials for black-textured copies, then places lights, glow
 * bars, a lamp mesh and smoke as offsets from the body's local bounds. Every frame it then pushes
 * the film clock into a global shader float and drives the amber lights and glow from one flash
 * curve, shifted by phase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.FilmCamera
{
/// <summary>
/// Film-only dressing for the bought car. It clones the game's own car body
/// from the scene, points its GenSuv2 body texture at the black SUV texture
/// and adds headlights, red tail strips, exhaust smoke and flashing amber
/// hazards.
///
/// Everything lives behind <c>-filmSuvs</c>; without the argument Boot never
/// creates the parker. The spec is
/// <c>pos:pos:pos[:heading[:flags]];...</c> with pos in world metres; the
/// flag <c>h</c> switches the hazards off.
/// </summary>
[DefaultExecutionOrder(29002)]
public sealed class FilmSuv : MonoBehaviour
{
	/// <summary>
	/// Seconds added to the film clock before the 0.8 s flash cycle, and also handed to the smoke;
	/// the parker sets it to n * 0.27.
	/// </summary>
	public float phase;
	public bool hazards = true;
	/// <summary>
	/// Filled by Dress and updated every LateUpdate, together with amberGlow.
	/// </summary>
	private readonly List<Light> amber = new List<Light>();
	private readonly List<Renderer> amberGlow = new List<Renderer>();
	private MaterialPropertyBlock mpb;
	/// <summary>
	/// Keeps Dress to a single run.
	/// </summary>
	private bool dressed;
	private static readonly int FilmTime = Shader.PropertyToID("_NKFilmTime");

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	private static void Boot()
	{
		var args = Environment.GetCommandLineArgs(); int i = Array.IndexOf(args, "-filmSuvs");
		// The flag needs a value after it, so a trailing -filmSuvs with nothing following does
		// nothing.
		if (i < 0 || i + 1 >= args.Length) return;
		// Created before the first scene loads, so it must survive that load to run its LateUpdate
		// there.
		var go = new GameObject("FilmSuvs"); DontDestroyOnLoad(go);
		go.AddComponent<SuvParker>().spec = args[i + 1];
	}

	/// <summary>
	/// Instantiates the game's own bought car and returns the clone with its
	/// colliders removed and all renderers switched on.
	/// </summary>
	public static Transform CopySuv(string name)
	{
		Transform src = null, blockRoot = null;
		// Only active objects are searched, so inactive sample car bodies are never picked.
		foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
		{
			if (!t.name.StartsWith("Sample car body ", StringComparison.Ordinal)) continue;
			// The first matching body is kept as a fallback in case none carries the GenSuv2
			// texture.
			if (blockRoot == null) blockRoot = t;
			foreach (var r in t.GetComponentsInChildren<Renderer>(true))
			{
				var mat = r.sharedMaterial; if (mat == null || !mat.HasProperty("_BaseMap") || mat.GetTexture("_BaseMap") == null) continue;
				if (mat.GetTexture("_BaseMap").name.StartsWith("GenSuv2", StringComparison.Ordinal)) { src = t; break; }
			}
			if (src != null) break;
		}
		if (src == null) src = blockRoot;
		if (src == null) { Debug.LogWarning("[FilmSuv] no bought car in the scene (needs -sampleBlock on)"); return null; }
		var car = UnityEngine.Object.Instantiate(src.gameObject); car.name = name;
		foreach (var c in car.GetComponentsInChildren<Collider>())
			UnityEngine.Object.Destroy(c);
		foreach (var r in car.GetComponentsInChildren<Renderer>()) r.enabled = true;
		car.SetActive(true);
		return car.transform;
	}

	/// <summary>Bounds of the bought car body, skipping its snow mesh, in the car's local space.</summary>
	public static Bounds LocalBounds(Transform car)
	{
		// If no mesh qualifies, the default zero-size bounds at the origin is returned.
		bool first = false; Bounds b = new Bounds();
		foreach (var mf in car.GetComponentsInChildren<MeshFilter>())
		{
			if (mf.sharedMesh == null || mf.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
			var bb = mf.sharedMesh.bounds;
			// Maps the mesh's own space into the car's local space, so child offsets and scales
			// are included.
			var toCar = car.worldToLocalMatrix * mf.transform.localToWorldMatrix;
			for (int i = 0; i < 8; i++)
			{
				// The three low bits of i pick the corner signs; for example, i = 5 (binary 101)
				// gives +x, -y, +z.
				var p = bb.center + Vector3.Scale(bb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
				var q = toCar.MultiplyPoint3x4(p);
				if (!first) { b = new Bounds(q, Vector3.zero); first = true; } else b.Encapsulate(q);
			}
		}
		return b;
	}

	private void LateUpdate()
	{
		if (!dressed)
		{
			Dress();
			dressed = true;
		}
		float now = FilmClock.Now;
		Shader.SetGlobalFloat(FilmTime, now);

		// Amber hazard flash: sharp rise, quick tail.
		float f = Mathf.Repeat(now + phase, 0.8f);
		// The rise reaches 1 at f = 0.05 and the fall starts at f = 0.34, reaching 0 at 0.42; the
		// rest of the 0.8 s cycle is dark. For example, f = 0.38 gives min(7.6, 0.5) = 0.5.
		float flash = hazards ? Mathf.Clamp01(Mathf.Min(f / 0.05f, (0.42f - f) / 0.08f)) : 0f;
		// Lights are switched off outright below 0.01 rather than left at a near-zero intensity.
		foreach (var l in amber) { l.enabled = flash > 0.01f; l.intensity = 3.5f * flash; }
		if (mpb == null) mpb = new MaterialPropertyBlock();
		foreach (var r in amberGlow)
		{
			// The block is read first so that other per-renderer overrides survive the emission
			// change.
			r.GetPropertyBlock(mpb);
			mpb.SetColor("_EmissionColor", Color.Lerp(new Color(0.08f, 0.03f, 0.00f), new Color(14.0f, 5.5f, 0.6f), flash));
			r.SetPropertyBlock(mpb);
		}
	}

	private void Dress()
	{
		var root = transform;
		// Uses the loaded library if FilmSets has one, otherwise loads the library asset from
		// Resources.
		var tex = FilmSets.Lib != null ? FilmSets.Lib.suvBlack : Resources.Load<SetLibrary>("Sets/SetLibrary")?.suvBlack;

		// Every body material on the GenSuv2 texture is pointed at the black texture.
		foreach (var rend in root.GetComponentsInChildren<Renderer>())
		{
			var mats = rend.sharedMaterials;
			bool changed = false;
			for (int i = 0; i < mats.Length; i++)
			{
				var m = mats[i];
				if (m == null || !m.HasProperty("_BaseMap")) continue;
				var tx = m.GetTexture("_BaseMap");
				// With no black texture found, every material is left as it was.
				if (tx == null || !tx.name.StartsWith("GenSuv2", StringComparison.Ordinal) || tex == null) continue;
				// A copy is made so that the scene's source car keeps its original texture.
				var copy = new Material(m) { name = m.name + " black" };
				copy.SetTexture("_BaseMap", tex);
				mats[i] = copy; changed = true;
			}
			if (changed) rend.sharedMaterials = mats;
		}

		var b = LocalBounds(root);
		// Every placement below is an offset from these bounds: z from the nose or tail face, x
		// from the half-width, and y up from the bottom.
		float nose = b.max.z, tail = b.min.z, half = b.extents.x, roof = b.min.y;
		var glow = Resources.Load<Material>("Sets/SetGlow");
		var lightsMat = Resources.Load<Material>("Sets/SetLights");
		var lamps = new LightMesh();

		// s mirrors each lamp between the left and right sides.
		foreach (float s in new[] { -1f, 1f })
		{
			var headPos = new Vector3(s * (half - 0.28f), roof + 0.78f, nose - 0.06f);
			var hl = Point(root, "headlight", headPos, new Color(1.0f, 0.93f, 0.82f), 26f, 38f);
			hl.type = LightType.Spot; hl.spotAngle = 60f; hl.innerSpotAngle = 28f;
			// Tilts the beam 7 degrees and turns each side 3 degrees outward.
			hl.transform.localRotation = Quaternion.Euler(7f, s * 3f, 0f);
			lamps.Add(headPos + Vector3.forward * 0.05f, new Color(10.0f, 9.5f, 8.5f), 0.13f);

			// Brake strip on the tailgate, red turned hot.
			var tp = new Vector3(s * (half - 0.16f), roof + 0.95f, tail + 0.04f);
			Bar(root, glow, tp, new Vector3(0.16f, 0.07f, 0.03f), new Color(0.5f, 0.02f, 0.02f), new Color(5.0f, 0.25f, 0.18f));
			lamps.Add(tp - Vector3.forward * 0.03f, new Color(3.0f, 0.12f, 0.08f), 0.09f);
			// Amber hazard lamps front and rear: glow bars plus point lights,
			// both flashed in LateUpdate.
			amberGlow.Add(Bar(root, glow, new Vector3(s * (half - 0.08f), roof + 0.82f, nose - 0.22f), new Vector3(0.05f, 0.05f, 0.12f), new Color(0.6f, 0.30f, 0.02f), Color.black));
			amberGlow.Add(Bar(root, glow, new Vector3(s * (half - 0.07f), roof + 0.95f, tail + 0.12f), new Vector3(0.05f, 0.06f, 0.1f), new Color(0.6f, 0.30f, 0.02f), Color.black));
			// The hazard point lights sit 0.30 m outside the body sides.
			amber.Add(Point(root, "hazard", new Vector3(s * (half + 0.30f), roof + 0.9f, nose - 0.30f), new Color(1.0f, 0.55f, 0.1f), 3.5f, 6f));
			amber.Add(Point(root, "hazard", new Vector3(s * (half + 0.30f), roof + 1.0f, tail + 0.20f), new Color(1.0f, 0.55f, 0.1f), 3.5f, 6f));
		}
		var tailGlow = Point(root, "tail glow", new Vector3(0f, roof + 0.8f, tail - 0.6f), new Color(1.0f, 0.08f, 0.05f), 1.6f, 5f);
		tailGlow.shadows = LightShadows.None;
		if (lightsMat != null)
		{
			var m2 = new Material(lightsMat);
			m2.SetFloat("_WaterY", -1000f);
			FilmSets.Part(root, "car lamps", lamps.ToMesh("SUV lamps", 4f), m2, false);
		}
		FilmSets.Smoke(root, new Vector3(-half * 0.55f, roof + 0.28f, tail + 0.05f),
			Quaternion.LookRotation(Vector3.back), 26, new Color(0.55f, 0.16f, 0.14f), new Color(0.3f, 0.31f, 0.34f), 0.32f, 2.4f, phase);
	}

	private Light Point(Transform car, string name, Vector3 local, Color c, float intensity, float range)
	{
		// SetParent with false keeps the local coordinates relative to the car.
		var go = new GameObject(name); go.transform.SetParent(car, false); go.transform.localPosition = local;
		var l = go.AddComponent<Light>();
		l.type = LightType.Point; l.color = c; l.intensity = intensity; l.range = range;
		l.renderMode = LightRenderMode.ForcePixel; l.shadows = LightShadows.None;
		return l;
	}

	private static Renderer Bar(Transform car, Material glow, Vector3 p, Vector3 size, Color c, Color emission)
	{
		var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
		// The cube's collider is removed so the bar adds no physics to the car.
		UnityEngine.Object.Destroy(go.GetComponent<Collider>());
		go.transform.SetParent(car, false); go.transform.localPosition = p; go.transform.localScale = size;
		var m = FilmSets.Glow(glow, c, emission, 0.7f);
		var r = go.GetComponent<Renderer>(); r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		return r;
	}

	private sealed class SuvParker : MonoBehaviour
	{
		public string spec;
		private bool done;

		private void LateUpdate()
		{
			// Runs only once, on the first LateUpdate after the scene has loaded, when the bought
			// car body can be found.
			if (done) return;
			done = true;
			var inv = CultureInfo.InvariantCulture;
			int n = 0;
			foreach (var part in spec.Split(';'))
			{
				var f = part.Split(':');
				// Entries with fewer than three fields are skipped, including an empty segment
				// left by a trailing semicolon. A malformed number throws, which ends this and all
				// later entries, and done is already set, so there is no retry.
				if (f.Length < 3) continue;
				var pos = new Vector3(float.Parse(f[0], inv), float.Parse(f[1], inv), float.Parse(f[2], inv));
				float yaw = f.Length > 3 ? float.Parse(f[3], inv) : 0f;
				var car = CopySuv("Film SUV " + n);
				// With no car body in the scene, the remaining entries and the final log are
				// skipped.
				if (car == null) return;
				// The ray starts 4 m above the spec point and runs 12 m down, so ground from 4 m
				// above to 8 m below is found; otherwise the spec height stays.
				if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out var hit, 12f, ~0, QueryTriggerInteraction.Ignore))
					pos = hit.point;
				car.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
				var su = car.gameObject.AddComponent<FilmSuv>();
				// Hazards stay on unless a fifth field is exactly "h".
				su.hazards = f.Length <= 4 || f[4] != "h";
				// For example, the third car (n = 2) gets phase 0.54.
				su.phase = n * 0.27f;
				n++;
			}
			Debug.Log("[FilmSuv] parked " + n);
		}
	}
}
}
