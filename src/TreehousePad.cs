/*
 * Builds paired teleport pads from a teleporter prefab's artwork and moves characters between
 * them. Create assembles one pad in a scene from copied sprites and the prefab's animator, and
 * Partner must be set afterwards because Update does nothing without it. Each frame, every pad
 * checks all active characters. A character stepping onto an armed pad, while level select isn't
 * locked, triggers send and arrive effects and is placed beside the partner. The armed and
 * trip-time tables are static and shared by every pad, so a trip disarms the character until it
 * has left both pads of that pair and the settle time has passed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvenMoreMaps
{
    public class TreehousePad : MonoBehaviour
    {
        public TreehousePad Partner;
        private float scale = 1f, arrive = 1.5f, settle = 0.5f;
        private Animator anim;
        private Vector2 foot;
        private bool quiet = true;
        private LevelSelectController lsc;
        /// <summary>
        /// Per character, whether stepping onto a pad will send it; one table is shared by every
        /// pad instance.
        /// </summary>
        private static readonly Dictionary<Character, bool> armed = new Dictionary<Character, bool>();
        private static readonly Dictionary<Character, float> tripAt = new Dictionary<Character, float>();

        // The teleporter's own portal art, minus the scripting.
        public static TreehousePad Create(Scene scene, Teleporter prefab, Vector2 at,
                                          Dictionary<string, object> cfg, string name,
                                          Sprite art)
        {
            var go = new GameObject(name);
            SceneManager.MoveGameObjectToScene(go, scene);
            float s = MiniJson.F(cfg, "scale", 1f);
            // Lifts the root half a scaled unit above at, while foot keeps at as the floor point;
            // for example, at (3, 1) with scale 2 puts the root at (3, 2).
            go.transform.position = new Vector3(at.x, at.y + 0.5f * s, 0);
            go.transform.localScale = new Vector3(s, s, 1);

            foreach (var what in new[] { "Sprite", "TeleporterGrid" })
            {
                var t = prefab.transform.Find(what);
                if (t == null) continue;
                var part = new GameObject(what);
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = t.localPosition;
                part.transform.localRotation = t.localRotation;
                part.transform.localScale = t.localScale;
                var src = t.GetComponent<SpriteRenderer>();
                var sr = part.AddComponent<SpriteRenderer>();
                // Custom art replaces only the body sprite and leaves the renderer's default
                // material and color; the grid always copies the prefab's look.
                if (what == "Sprite" && art != null)
                    sr.sprite = art;
                else
                {
                    sr.sprite = src.sprite;
                    sr.sharedMaterial = src.sharedMaterial;
                    sr.color = src.color;
                }
                sr.sortingLayerID = src.sortingLayerID;
                sr.sortingOrder = src.sortingOrder;
                // Set after the copied layer ID, so this layer name is the one that sticks.
                if (what == "TeleporterGrid")
                    sr.sortingLayerName = "Effects";
            }

            var pad = go.AddComponent<TreehousePad>();
            pad.foot = at;
            pad.scale = s;
            pad.arrive = MiniJson.F(cfg, "arrive", 1.5f);
            pad.settle = MiniJson.F(cfg, "settle", 0.5f);
            pad.anim = go.AddComponent<Animator>();
            pad.anim.runtimeAnimatorController =
                prefab.portalAnimator != null ? prefab.portalAnimator.runtimeAnimatorController : null;
            if (pad.anim.runtimeAnimatorController == null)
                Plugin.Log.LogWarning("Treehouse: the teleporter has no animation - its portal won't move");
            else
                pad.anim.SetBool("On", true);
            return pad;
        }

        public void activateSound()
        {
            // Because quiet starts true, the first call only clears it and makes no sound; each
            // later call plays the activate sound.
            if (!quiet) FxSound.Post("SFX_Pieces_Teleporter_Activate", gameObject);
            quiet = false;
        }

        public void setReadyTrue()
        {
            anim.ResetTrigger("Receive");
            anim.ResetTrigger("Receiving");
            anim.ResetTrigger("Send");
        }

        // Out the portal's right lip, feet on the portal's floor.
        private Vector3 Arrival(Character c)
        {
            return new Vector3(foot.x + arrive, foot.y, c.transform.position.z);
        }

        private bool Inside(Character c)
        {
            Vector3 p = c.transform.position;
            // With scale 1, a character counts as inside when it is within 0.5 of foot
            // horizontally and between 0.5 below and 2 above it.
            return Mathf.Abs(p.x - foot.x) < 0.5f * scale &&
                p.y > foot.y - 0.5f &&
                p.y < foot.y + 2f * scale;
        }

        private bool Locked
        {
            get
            {
                // Searched again on every read until one is found, then cached.
                if (lsc == null)
                    lsc = UnityEngine.Object.FindObjectOfType<LevelSelectController>();
                return lsc != null &&
                    (lsc.levelChosen || lsc.castingVotes ||
                    (lsc.CountDownStart != null && lsc.CountDownStart.Visible));
            }
        }

        private void Update()
        {
            if (Partner == null || Character.AllCharacters == null) return;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || !c.Picked || !c.Enabled || c.Frozen ||
                    c.Dead || c.Dying || c.InCannon || c.Sitting)
                    continue;
                bool on = Inside(c);
                bool near = on || Partner.Inside(c);
                bool arm;
                // On first sighting the character is armed only if it is away from both pads, so
                // one that starts on a pad isn't sent until it steps off.
                if (!armed.TryGetValue(c, out arm))
                    arm = armed[c] = !near;
                if (!near)
                {
                    float t;
                    // Re-arms once the character is away from both pads and settle seconds have
                    // passed since its last trip; for example, with settle 0.5 and a trip at 10.0,
                    // it re-arms from 10.5 on.
                    if (!tripAt.TryGetValue(c, out t) || Time.time - t >= settle)
                        armed[c] = true;
                    continue;
                }
                if (on && arm)
                {
                    // A locked room admits nobody.
                    if (Locked) continue;
                    // Disarmed before sending, so landing near the partner can't send the
                    // character straight back.
                    armed[c] = false;
                    tripAt[c] = Time.time;
                    Send(c);
                }
            }
        }

        private void Send(Character c)
        {
            if (anim.runtimeAnimatorController != null)
            {
                anim.SetTrigger("Send");
                Partner.anim.SetTrigger("Receive");
            }
            FxSound.Post("SFX_Pieces_Teleporter_Send", gameObject);
            FxSound.Post("SFX_Pieces_Teleporter_Arrive", Partner.gameObject);
            // Sounds and animations run on every client, but only the one with authority moves the
            // character.
            if (c.hasAuthority)
                c.PositionCharacter(Partner.Arrival(c));
        }

        private void OnDestroy()
        {
            // Destroying any pad clears the shared tables, resetting every character's state for
            // all pads.
            armed.Clear();
            tripAt.Clear();
        }
    }
}
