/*
 * Makes one sprite mirror another's look. Each LateUpdate copies the source's shared material and
 * colour, and only assigns when they differ. Follow adds the component to the copy and links the
 * source.
 */
using UnityEngine;

namespace EvenMoreMaps
{
    public class TreeColour : MonoBehaviour
    {
        /// The SpriteRenderer whose material and colour are copied every frame.
        public SpriteRenderer Source;
        SpriteRenderer sr;

        void LateUpdate()
        {
            // The renderer is fetched once, on the first frame that finds it.
            if (sr == null) sr = GetComponent<SpriteRenderer>();
            if (Source == null || sr == null) return;
            if (sr.sharedMaterial != Source.sharedMaterial) sr.sharedMaterial = Source.sharedMaterial;
            if (sr.color != Source.color) sr.color = Source.color;
        }

        public static void Follow(SpriteRenderer copy, SpriteRenderer source)
        {
            if (copy != null && source != null) copy.gameObject.AddComponent<TreeColour>().Source = source;
        }
    }
}
