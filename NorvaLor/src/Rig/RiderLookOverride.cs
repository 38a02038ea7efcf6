/*
 * Runs once after the first scene loads, reads the file named after "-look", parses it as JSON
 * and, if it asks for any change, creates a persistent host that holds it. From then on,
 * LateUpdate throttles calls to Apply, which looks up every renderer, light and behaviour in the
 * scene, including inactive ones. Apply edits shared materials whose names match a row, adjusts or
 * clones lights named by rows, and reasserts the post, ambient and fog settings. Two sets record
 * finished materials and light rows, so each is applied once while unmatched ones are retried on
 * later passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Rig
{
	/// <summary>
	/// Applies a look file named by the "-look" command-line argument: material
	/// tints and smoothness, light overrides and clones, post-processing off,
	/// a flat ambient color and fog off. It is reapplied every quarter second
	/// during the first twenty seconds so objects loaded later are caught too.
	/// </summary>
	public class RiderLookOverride : MonoBehaviour
	{
		private LookFile look;
		private string path;
		/// <summary>
		/// Compared against Time.unscaledTime, which counts from application start, so passes stop
		/// 20 seconds after startup, not 20 seconds after Init.
		/// </summary>
		private float until;
		/// <summary>
		/// Starts at zero, so the first LateUpdate applies straight away.
		/// </summary>
		private float next;

		/// <summary>
		/// Holds only materials that matched a row; unmatched materials are checked again on every
		/// pass.
		/// </summary>
		private readonly HashSet<Material> doneMaterials = new HashSet<Material>();
		/// <summary>
		/// Keyed by row name, not by light, so a row is finished once any light of that name has
		/// been set.
		/// </summary>
		private readonly HashSet<string> doneLights = new HashSet<string>();

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Init()
		{
			string[] args = Environment.GetCommandLineArgs();
			int index = Array.IndexOf(args, "-look");
			// The flag must match an argument exactly and be followed by a value.
			if (index < 0 || index + 1 >= args.Length)
			{
				return;
			}

			string file = StreetLookConfig.Resolve(args[index + 1], Application.streamingAssetsPath);
			LookFile loaded;
			try
			{
				loaded = JsonUtility.FromJson<LookFile>(File.ReadAllText(file));
			}
			catch (Exception e)
			{
				Debug.LogError("[Look] -look " + file + " not read: " + e.Message);
				return;
			}

			// A file that asks for nothing leaves no host behind.
			if (loaded == null
				|| (loaded.materials.Count == 0 && loaded.lights.Count == 0
					&& !loaded.postOff && !loaded.setAmbient && !loaded.fogOff))
			{
				return;
			}

			GameObject host = new GameObject("RiderLookOverride");
			DontDestroyOnLoad(host);
			RiderLookOverride lookOverride = host.AddComponent<RiderLookOverride>();
			lookOverride.look = loaded;
			lookOverride.path = file;
			lookOverride.until = 20.0f;
			Debug.Log("[Look] -look " + file + ": "
				+ loaded.materials.Count.ToString() + " material rows, "
				+ loaded.lights.Count.ToString() + " light rows, post "
				+ (loaded.postOff ? "off" : "as built"));
		}

		private void LateUpdate()
		{
			// Once the window ends, the host stays alive but does nothing.
			if (look == null || Time.unscaledTime > until)
			{
				return;
			}

			if (Time.unscaledTime < next)
			{
				return;
			}

			next = Time.unscaledTime + 0.25f;
			Apply();
		}

		private void Apply()
		{
			StringBuilder applied = new StringBuilder();

			foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
			{
				foreach (Material material in renderer.sharedMaterials)
				{
					if (material == null || doneMaterials.Contains(material))
					{
						continue;
					}

					// Rows are tried in order and the first match wins. Row "Brick" matches
					// "Brick" and "Brick (Instance)" but not "BrickWall".
					for (int i = 0; i < look.materials.Count; i++)
					{
						MaterialRow row = look.materials[i];
						if (string.IsNullOrEmpty(row.name)
							|| !material.name.StartsWith(row.name, StringComparison.Ordinal))
						{
							continue;
						}

						// The row matches the whole name or a prefix ending at a space.
						if (material.name.Length > row.name.Length && material.name[row.name.Length] != ' ')
						{
							continue;
						}

						// These edits go to the shared asset, so every renderer using this
						// material sees them.
						if (row.setTint)
						{
							if (material.HasProperty("_BaseColor"))
							{
								material.SetColor("_BaseColor", row.tint);
							}
							if (material.HasProperty("_Color"))
							{
								material.SetColor("_Color", row.tint);
							}
						}

						if (row.setSmoothness && material.HasProperty("_Smoothness"))
						{
							material.SetFloat("_Smoothness", row.smoothness);
						}

						doneMaterials.Add(material);
						applied.Append(' ').Append(material.name);
						break;
					}
				}
			}

			List<Light> lights = new List<Light>(FindObjectsByType<Light>(FindObjectsInactive.Include));
			for (int j = 0; j < look.lights.Count; j++)
			{
				LightRow row = look.lights[j];
				// A row whose light is missing is retried on the next pass, since it isn't marked
				// done.
				if (string.IsNullOrEmpty(row.name) || doneLights.Contains(row.name))
				{
					continue;
				}

				Light light = lights.Find(x => x != null && x.name == row.name);
				if (light == null && !string.IsNullOrEmpty(row.cloneFrom))
				{
					// The source must already exist under the cloneFrom name, either in the scene
					// or cloned earlier in this pass.
					Light source = lights.Find(x => x != null && x.name == row.cloneFrom);
					if (source != null)
					{
						// The clone copies the whole source object, with its children, under the
						// same parent.
						GameObject clone = Instantiate(source.gameObject, source.transform.parent);
						clone.name = row.name;
						light = clone.GetComponent<Light>();
						// Adding the clone lets later rows find it by name, either as a target or
						// as a clone source.
						lights.Add(light);
					}
				}

				if (light == null)
				{
					continue;
				}

				// Applied even when no other field is set, so a row with only a name still
				// switches the light to row.enabled.
				light.enabled = row.enabled;
				if (row.setColor)
				{
					light.color = row.color;
				}
				if (row.setIntensity)
				{
					light.intensity = row.intensity;
				}
				if (row.setEuler)
				{
					light.transform.rotation = Quaternion.Euler(row.euler);
				}

				doneLights.Add(row.name);
				applied.Append(" light:").Append(row.name);
			}

			if (look.postOff)
			{
				foreach (Behaviour behaviour in FindObjectsByType<Behaviour>(FindObjectsInactive.Include))
				{
					// Matches by type name alone. Once a volume is disabled, it is skipped on
					// later passes.
					if (behaviour != null && behaviour.enabled && behaviour.GetType().Name == "Volume")
					{
						behaviour.enabled = false;
						applied.Append(" post-off:").Append(behaviour.name);
					}
				}
			}

			if (look.setAmbient)
			{
				// Unlike materials and lights, ambient and fog are set again on every pass.
				RenderSettings.ambientMode = AmbientMode.Flat;
				RenderSettings.ambientLight = look.ambient;
			}

			if (look.fogOff)
			{
				RenderSettings.fog = false;
			}

			if (applied.Length > 0)
			{
				Debug.Log("[Look] applied" + applied.ToString());
			}
		}

		[Serializable]
		public class MaterialRow
		{
			public string name;
			public bool setTint;
			public bool setSmoothness;
			public float smoothness;
			public Color tint = Color.white;
		}

		[Serializable]
		public class LightRow
		{
			public string name;
			public string cloneFrom;
			public bool setColor;
			public bool setIntensity;
			public float intensity;
			public bool setEuler;
			public Vector3 euler;
			public bool enabled = true;
			public Color color = Color.white;
		}

		[Serializable]
		public class LookFile
		{
			public bool postOff;
			public bool setAmbient;
			public bool fogOff;
			public List<MaterialRow> materials = new List<MaterialRow>();
			public List<LightRow> lights = new List<LightRow>();
			public Color ambient = new Color(0.5f, 0.5f, 0.5f);
		}
	}
}
