using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
	public sealed class SwayFeature : ListFeature
	{
		public override string Key { get { return "sway"; } }

		protected override void BuildItem(Dictionary<string, object> s, FeatureContext ctx)
		{
			string prefix = MiniJson.S(s, "prefix", null);
			float[] pivot = MiniJson.FA(s, "pivot");
			// With no two-number pivot the rig sits at the local origin, so the art swings about
			// that point.
			GameObject rig = StageFx.Child(ctx.Fx, "Sway_" + prefix,
				pivot != null && pivot.Length == 2 ? ctx.Data.World(pivot) : Vector2.zero);
			// SetParent with true keeps each piece's world position, so parenting alone moves
			// nothing; only the later rotation does.
			foreach (GameObject art in StageFx.Art(prefix).ToList()) art.transform.SetParent(rig.transform, true);
			Sway sway = rig.AddComponent<Sway>();
			sway.angle = MiniJson.F(s, "angle", 0f);
			// The 0.1 s floor keeps the division in Sway.Update from blowing up on a zero or
			// missing period.
			sway.period = Mathf.Max(0.1f, MiniJson.F(s, "period", 0f));
		}
	}

	// Rocks its rig back and forth around the pivot by up to `angle` degrees,
	// once every `period` seconds, each rig on its own phase.
	public class Sway : MonoBehaviour
	{
		public float angle, period;
		float phase;

		/// <summary>
		/// Phase is derived from the rig name, so two rigs with different prefixes usually start
		/// apart; e.g. a hash remainder of 500 gives a phase of 3.15 cycles.
		/// </summary>
		void Start() { phase = Mathf.Abs(name.GetHashCode() % 1000) * 0.0063f; }

		void Update()
		{
			transform.localRotation = Quaternion.Euler(0f, 0f,
				angle * Mathf.Sin(2f * Mathf.PI * (Time.time / period + phase)));
		}
	}
}
