// Stand-in for the game's own classes, which can't be had here: collision tags, the blocks a
// player places (their placement check and metadata, the Ice block, the teleporter) and what
// makes a collider deadly water or lava.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameplayEntities;
using UnityEngine;

public static class TagComparer
{
    // What a collider is to the game, as bits, so one collider can be several things.
    // 128 (Solid) is what plain ground carries; 262144 (MovingPlatform) is added for solids that
    // move and carry whoever stands on them, so 262272 is a moving solid.
    [Flags]
    public enum Tag
    {
        None = 0,
        JUMPTHROUGH = 1 << 0,
        WALL_JUMPTHROUGH = 1 << 1,
        CLIMB = 1 << 2,
        BLOCK = 1 << 3,
        DEATH = 1 << 4,
        HITSPOTS = 1 << 5,
        DartMask = 1 << 6,
        Solid = 1 << 7,
        Hazard = 1 << 8,
        GearNoBuild = 1 << 9,
        MovingPlatform = 1 << 18,
    }
}

public class CollisionTag : MonoBehaviour
{
    public TagComparer.Tag bitMask = TagComparer.Tag.Solid;

    static readonly HashSet<CollisionTag> enabledTags = new HashSet<CollisionTag>();

    // Every collider of an enabled tag in a loaded scene, with its tag. Read afresh on each use,
    // so a collider added to a tagged object after the tag, or one destroyed since, is right.
    public static Dictionary<Collider2D, CollisionTag> AllTags
    {
        get
        {
            var all = new Dictionary<Collider2D, CollisionTag>();
            foreach (var tag in enabledTags)
            {
                if (tag == null || !tag.gameObject.scene.isLoaded) continue;
                foreach (var col in tag.GetComponents<Collider2D>()) all[col] = tag;
            }
            return all;
        }
    }

    void OnEnable() { enabledTags.Add(this); }

    void OnDisable() { enabledTags.Remove(this); }

    void OnDestroy() { enabledTags.Remove(this); }

    internal static void Reset() { enabledTags.Clear(); }
}

// Water (or lava) that drowns a character falling into it.
public class DrownComponent : MonoBehaviour
{
    public bool isLava;
}

// The Ice block: whoever touches it slides. Its slickness is handed to the character negated,
// as a ForceSlickness modifier.
public class Ice : MonoBehaviour
{
    public float Slickness = 0.9f;

    internal PhysicsModifier Modifier()
    {
        return new PhysicsModifier(PhysicsModifier.ModType.ForceSlickness, -Slickness, gameObject);
    }
}

namespace GameplayEntities
{
    // One of a piece's placement colliders: one that must lie free (the usual kind), one that
    // must touch something (Required) or one that must not (AntiRequired). Its collider is a
    // Collider2D on the same object.
    public class PlacementCollider : MonoBehaviour
    {
        public bool Enabled = true;
        public bool Required;
        public bool AntiRequired;
    }
}

// A piece a player can place in build mode.
public class Placeable : MonoBehaviour
{
    public List<PlacementCollider> PlacementCollidersNew = new List<PlacementCollider>();
    public bool IgnoreBounds;
    public bool IgnorePlacementRules;

    // The game's own rules (overlaps, required contacts) are not rebuilt: the stock check allows
    // every placement, and the plug-in's postfix narrows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPlaceCheck() { return true; }
}

public class PlaceableMetadata : MonoBehaviour
{
    public bool isLevelGeometry;
    public int blockSerializeIndex;
}

// The placeable blocks the game knows, as prefabs.
public class PlaceableMetadataList : MonoBehaviour
{
    public static PlaceableMetadataList Instance;

    public PlaceableMetadata teleporterPrefabMetadata;
    public GameObject[] allBlockPrefabs = new GameObject[0];
    public GameObject[] extraBlocks = new GameObject[0];

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }
}

// The teleporter block: a frame ("Sprite") and its grid ("TeleporterGrid"), and the portal's
// animator.
public class Teleporter : MonoBehaviour
{
    public Animator portalAnimator;
}
