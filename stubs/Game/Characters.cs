// Stand-in for the game's own classes, which can't be had here: the characters, their feet rays
// and body contact, and the physics modifiers that surfaces and effects hand them. The game's
// character physics is not rebuilt: a character stands where the host or the plug-in puts it,
// and each physics step only works out whether it is on the ground and what it touches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public class PhysicsModifier
{
    public enum ModType { ForceSlickness, MovementSpeedSet, RotationSpeedSet, Tank, Force, PLAYER_BLOWER }

    public ModType type;
    public float value;
    // A direction (belts, wind) or a point (the centre a rotating surface turns about).
    public Vector2 vector;
    public GameObject source;

    public PhysicsModifier(ModType type, float value, GameObject source)
    {
        this.type = type;
        this.value = value;
        this.source = source;
    }

    public PhysicsModifier(ModType type, float value, Vector2 vector, GameObject source) : this(type, value, source)
    {
        this.vector = vector;
    }

    public override string ToString()
    {
        return string.Format("{0} {1:0.###} ({2:0.##}, {3:0.##}) from {4}", type, value, vector.x, vector.y,
            source != null ? source.name : "nothing");
    }
}

// Game-wide multipliers that power-ups and perks change.
public class Modifiers : MonoBehaviour
{
    static Modifiers instance;

    public float CharacterRelativeScale = 1f;
    public float RotatorSpeed = 1f;

    public static Modifiers GetInstance() { return instance; }

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }
}

public class Character : NetworkBehaviour
{
    public enum Animals { NONE, CHICKEN, HORSE, RACCOON, SHEEP, MONKEY }

    public static List<Character> AllCharacters = new List<Character>();

    // Layers the body doesn't touch: "Ignore Raycast" (bounds, zones) and the players' own.
    const int NoContactLayers = (1 << 2) | (1 << 9);
    // How near a collider counts as touching the body.
    const float ContactSkin = 0.02f;

    public Animals CharacterSprite;
    public bool Picked;
    public bool Enabled = true;
    public bool Frozen, Dead, Dying, InCannon, Sitting, Waiting;
    public bool onGround, onWall;
    public bool OnGround { get { return onGround; } }

    public CharacterRaycaster Feet;
    public Collider2D LowerBodyTrigger, UpperBodyTrigger;
    public CheckCollidingPlayer BodyContact;

    // The lobby player this character belongs to, if any.
    internal LobbyPlayer Player;

    List<PhysicsModifier> thisStep = new List<PhysicsModifier>();
    List<PhysicsModifier> lastStep = new List<PhysicsModifier>();

    // What the last whole frame's physics step handed this character.
    public IList<PhysicsModifier> LastStepModifiers { get { return lastStep.AsReadOnly(); } }

    void Awake() { AllCharacters.Add(this); }

    void OnDestroy() { AllCharacters.Remove(this); }

    public void PositionCharacter(Vector3 position) { transform.position = position; }

    public void ApplyPhysicsModifier(PhysicsModifier modifier)
    {
        if (modifier != null) thisStep.Add(modifier);
    }

    void FixedUpdate()
    {
        if (Feet != null) Feet.RaycastUpdate();
        TouchBody();
    }

    // Every modifier of the frame's physics step has arrived by now, whichever script sent it.
    void LateUpdate()
    {
        lastStep = thisStep;
        thisStep = new List<PhysicsModifier>();
    }

    // Each object a body trigger touches is handed to the body's contact check once a step.
    void TouchBody()
    {
        if (BodyContact == null) return;
        var seen = new HashSet<GameObject>();
        foreach (var col in FindObjectsOfType<Collider2D>())
        {
            if (!col.enabled || ((1 << col.gameObject.layer) & NoContactLayers) != 0) continue;
            if (col.GetComponentInParent<Character>() != null) continue;
            if (Touches(LowerBodyTrigger, col) || Touches(UpperBodyTrigger, col))
                if (seen.Add(col.gameObject)) BodyContact.PassPhysicsModifier(col.gameObject);
        }
    }

    static bool Touches(Collider2D body, Collider2D other)
    {
        if (body == null || !body.enabled || !body.gameObject.activeInHierarchy) return false;
        var d = body.Distance(other);
        return d.isValid && d.distance <= ContactSkin;
    }
}

// The feet: rays cast down from across the feet find the ground.
public class CharacterRaycaster : MonoBehaviour
{
    public Transform raycastStartAnchor, raycastEndAnchor;
    public int numRays = 3;
    public float raycastLength = 0.4f;
    public Vector2 raycastDirection = Vector2.down;
    public LayerMask layerMask = 1 << 8;
    // A ray meeting ground nearer than this means the feet are on it.
    public float realCollisionDistance = 0.15f;
    public bool Colliding;
    public Character character;
    public bool NoPhysicsModifiersIfOnGround;

    // One physics step of the feet: numRays rays spread evenly from the start anchor to the end
    // anchor, each raycastLength long (times the character scale), triggers left out. The
    // ground found hands over its modifier (the Ice block's slickness), unless this raycaster
    // takes none on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastUpdate()
    {
        Colliding = false;
        GameObject ground = null;
        if (raycastStartAnchor != null && raycastEndAnchor != null && numRays > 0)
        {
            Modifiers m = Modifiers.GetInstance();
            float len = raycastLength * (m != null ? m.CharacterRelativeScale : 1f);
            bool was = Physics2D.queriesHitTriggers;
            Physics2D.queriesHitTriggers = false;
            try
            {
                for (int i = 0; i < numRays && !Colliding; i++)
                {
                    float t = numRays == 1 ? 0f : i / (float)(numRays - 1);
                    Vector2 origin = Vector3.Lerp(raycastStartAnchor.position, raycastEndAnchor.position, t);
                    RaycastHit2D hit = Physics2D.Raycast(origin, raycastDirection, len, layerMask.value);
                    if (hit.collider != null && hit.distance <= realCollisionDistance)
                    {
                        Colliding = true;
                        ground = hit.collider.gameObject;
                    }
                }
            }
            finally { Physics2D.queriesHitTriggers = was; }
        }
        if (character == null) return;
        character.onGround = Colliding;
        if (ground != null && !NoPhysicsModifiersIfOnGround)
        {
            Ice ice = ground.GetComponent<Ice>();
            if (ice != null) character.ApplyPhysicsModifier(ice.Modifier());
        }
    }
}

// The body's contact check: told each step what the body touches.
public class CheckCollidingPlayer : MonoBehaviour
{
    public Character AssociatedCharacter;

    // Hands the touched object's modifier (the Ice block's slickness) to the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassPhysicsModifier(GameObject go)
    {
        if (go == null || AssociatedCharacter == null) return;
        Ice ice = go.GetComponent<Ice>();
        if (ice != null) AssociatedCharacter.ApplyPhysicsModifier(ice.Modifier());
    }
}
