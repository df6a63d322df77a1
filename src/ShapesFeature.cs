/*
 * Builds a static polygon collider for one shape entry: the flat outline array is read as x,y
 * pairs, each turned into a world point by the stage data, and set as the only path of a
 * PolygonCollider2D on a new object placed under the colliders root, or the stage root when there
 * is none.
 */
using System;
using System.Collections.Generic;
using GameplayEntities;
using UnityEngine;

namespace EvenMoreMaps
{
    public sealed class ShapesFeature : ListFeature
    {
        public override string Key => "shapes";

        protected override void BuildItem(Dictionary<string,object> s, FeatureContext ctx)
        {
            float[] outline = MiniJson.FA(s, "outline");
            string itemName = MiniJson.S(s, "name", "shape");
            // Six numbers make three x,y pairs, the fewest that form a polygon; a shorter outline
            // throws rather than being skipped.
            if (outline == null || outline.Length < 6)
                throw new Exception("fx.json shape '" + itemName + "': needs an outline of at least 3 points");
            GameObject host = new GameObject("Shape_" + itemName) { layer = 8, tag = MiniJson.S(s, "tag", "Solid") };
            host.transform.SetParent(ctx.Colliders != null ? ctx.Colliders : ctx.Root, false);
            host.transform.position = Vector3.zero;
            PolygonCollider2D col = host.AddComponent<PolygonCollider2D>();
            // An odd-length outline loses its last number: 7 numbers give 3 points.
            Vector2[] pts = new Vector2[outline.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = ctx.Data.World(outline[2*i], outline[2*i+1]);
            col.SetPath(0, pts);
            host.AddComponent<CollisionTag>().bitMask = (TagComparer.Tag)MiniJson.I(s, "mask", 128);
            Plugin.Log.LogInfo($"Shape {itemName}: {pts.Length} outline points, tag {host.tag}, mask {MiniJson.I(s, "mask", 128)}");
        }
    }
}
