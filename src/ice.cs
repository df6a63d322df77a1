using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreMaps
{
	public class IceSurface : MonoBehaviour
	{
		public static readonly HashSet<GameObject> All = new HashSet<GameObject>();
		public static bool Any { get { return All.Count > 0; } }
		void OnEnable() { All.Add(gameObject); }
		void OnDisable() { All.Remove(gameObject); }

		public const float FallbackSlickness = 0.95f;

		static PhysicsModifier modifier;
		static GameObject fallbackSource;
		static bool loggedContact, loggedRays;

		// Between levels. The modifier holds a reference to the Ice prefab, which
		// may not outlive the level - so it is looked up again next time.
		public static void Reset() { modifier = null; loggedContact = loggedRays = false; }

		// The game's own Ice block, borrowed whole: reading its slickness hands us
		// the block's exact traction. With no such block in the build, the same
		// modifier on a source of our own gives a fixed slickness without the
		// streaks.
		public static PhysicsModifier Modifier
		{
			get
			{
				if (modifier != null) return modifier;
				Ice ice = FindIcePrefab();
				if (ice != null)
				{
					// The slickness is passed negated, as the fallback also does.
					modifier = new PhysicsModifier(PhysicsModifier.ModType.ForceSlickness,
						-ice.Slickness, ice.gameObject);
					Plugin.Log.LogInfo("Ice: the Ice block's slickness " +
						ice.Slickness.ToString("0.###") + " (prefab " + ice.gameObject.name + ")");
				}
				else
				{
					if (fallbackSource == null)
					{
						fallbackSource = new GameObject("EMM_IceSource");
						// The fallback source survives scene loads, so it is made once and kept
						// across resets.
						fallbackSource.hideFlags = HideFlags.HideAndDontSave;
						UnityEngine.Object.DontDestroyOnLoad(fallbackSource);
					}
					modifier = new PhysicsModifier(PhysicsModifier.ModType.ForceSlickness,
						-FallbackSlickness, fallbackSource);
					Plugin.Log.LogWarning("Ice: no Ice block prefab found - slickness " +
						FallbackSlickness + " without ice streaks");
				}
				return modifier;
			}
		}

		// The first block prefab in the placeable list that carries an Ice
		// component.
		static Ice FindIcePrefab()
		{
			PlaceableMetadataList list = PlaceableMetadataList.Instance;
			if (list == null) return null;
			GameObject[][] banks = { list.allBlockPrefabs, list.extraBlocks };
			foreach (GameObject[] bank in banks)
				if (bank != null) foreach (GameObject go in bank)
					{
						Ice ice = go != null ? go.GetComponentInChildren<Ice>(true) : null;
						if (ice != null) return ice;
					}
			return null;
		}

		// Casts the character's own ground rays again - same anchors, same
		// length scaled the same way - and reports whether one of them hits an
		// ice surface within the collision distance.
		public static bool UnderRays(CharacterRaycaster r)
		{
			if (r.raycastStartAnchor == null || r.raycastEndAnchor == null || r.numRays <= 0) return false;
			float len = r.raycastLength * Modifiers.GetInstance().CharacterRelativeScale;
			bool was = Physics2D.queriesHitTriggers;
			// Triggers are excluded while casting, and the flag is restored in finally even if a
			// cast throws.
			Physics2D.queriesHitTriggers = false;
			try
			{
				for (int i = 0; i < r.numRays; i++)
				{
					Vector2 origin = (i == 0 || r.numRays == 1) ? r.raycastStartAnchor.position :
						Vector3.Lerp(r.raycastStartAnchor.position, r.raycastEndAnchor.position, i / (float)(r.numRays - 1));
					RaycastHit2D hit = Physics2D.Raycast(origin, r.raycastDirection, len, r.layerMask.value);
					// The small 0.02 margin counts a hit just beyond the collision distance as
					// standing on ice.
					if (hit.collider != null && hit.distance <= r.realCollisionDistance + 0.02f &&
						All.Contains(hit.collider.gameObject)) return true;
				}
			}
			finally { Physics2D.queriesHitTriggers = was; }
			return false;
		}

		internal static void Apply(Character c, bool viaRays)
		{
			c.ApplyPhysicsModifier(Modifier);
			if (!Plugin.DevMode.Value) return;
			// Each path logs once per level in dev mode, as Reset clears the flags.
			if (viaRays && !loggedRays) { loggedRays = true; Plugin.Log.LogInfo("Ice: slippery via the character's rays"); }
			if (!viaRays && !loggedContact) { loggedContact = true; Plugin.Log.LogInfo("Ice: slippery via contact"); }
		}
	}

	// Contact path: when the game hands a physics modifier over from an object
	// that is an ice surface, the character gets the slickness too.
	[HarmonyPatch(typeof(CheckCollidingPlayer), "PassPhysicsModifier")]
	static class IceContactPatch
	{
		static void Postfix(CheckCollidingPlayer __instance, GameObject go)
		{
			if (!IceSurface.Any || go == null || __instance.AssociatedCharacter == null || !IceSurface.All.Contains(go)) return;
			IceSurface.Apply(__instance.AssociatedCharacter, false);
		}
	}

	// Ray path: after each raycast update while colliding, the slickness is
	// applied again whenever the rays still find ice underneath.
	[HarmonyPatch(typeof(CharacterRaycaster), "RaycastUpdate")]
	static class IceRaycastPatch
	{
		static void Postfix(CharacterRaycaster __instance)
		{
			if (!IceSurface.Any || !__instance.Colliding) return;
			Character c = __instance.character;
			// Characters whose raycaster skips modifiers on the ground are left alone while
			// grounded.
			if (c == null || (__instance.NoPhysicsModifiersIfOnGround && c.OnGround)) return;
			if (IceSurface.UnderRays(__instance)) IceSurface.Apply(c, true);
		}
	}
}
