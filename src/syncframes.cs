/*
 * Marks animated pieces under the given prefixes as synced, and runs a zap rod as a repeating
 * idle, charge and fire cycle keyed to phase time. Zapper maps that time to one of three states:
 * changes go through Enter, which handles the sounds and the beam collider. Every frame it also
 * sets sprite alphas, the charge scale and lamp dimming. ZapFeature builds the Zapper from config
 * and turns a named collider into a disabled trigger hazard that only the Zapper switches on.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
	public sealed class SyncFramesFeature : Feature
	{
		public override string Key { get { return "syncFrames"; } }

		// Puts every animated piece under the listed prefixes on the shared
		// frame clock, so they all show the same frame at once.
		public override void Build(object cfg, FeatureContext ctx)
		{
			List<object> prefixes = cfg as List<object>;
			// A config that is not a list does nothing, and OfType below skips any entry that is
			// not a string.
			if (prefixes == null) return;
			foreach (string prefix in prefixes.OfType<string>())
				foreach (UnityEngine.GameObject piece in StageFx.Art(prefix))
				{
					FrameAnim a = piece.GetComponent<FrameAnim>();
					// Pieces without a FrameAnim are left alone.
					if (a != null) a.synced = true;
				}
		}
	}

	// A zap rod's cycle: idle, then charging with a rising crackle, then the
	// beam. Only the charge is stopped with its event - the discharge has to
	// run out its own tail.
	public class Zapper : PhaseClock
	{
		public float idle, charge, fire, lampFlicker;
		public string chargeSound, chargeStopSound, fireSound;
		public Collider2D beamCollider;
		public SpriteRenderer[] beam, charges, warn, lights, lamps;

		/// <summary>
		/// Base colours are stored with alpha forced to 1, so Set can scale alpha from full. Lamps
		/// keep their own alpha and are dimmed relative to it.
		/// </summary>
		Color[] beamColor, chargeColor, warnColor, lightColor, lampColor;
		/// <summary>
		/// Original scales are kept so SetChargeScale multiplies from them instead of compounding
		/// each frame.
		/// </summary>
		Vector3[] chargeScale;
		uint chargeId;
		/// <summary>
		/// Starting at -1 means the first Enter(0) does not call StopCharge.
		/// </summary>
		int state = -1;

		protected override void Start()
		{
			base.Start();
			beamColor = Opaque(beam);
			chargeColor = Opaque(charges);
			chargeScale = charges.Select(r => r.transform.localScale).ToArray();
			warnColor = Opaque(warn);
			lightColor = Opaque(lights);
			lampColor = new Color[lamps.Length];
			for (int i = 0; i < lamps.Length; i++) lampColor[i] = lamps[i].color;
			Enter(0);
		}

		static Color[] Opaque(SpriteRenderer[] rs)
		{
			Color[] colors = new Color[rs.Length];
			for (int i = 0; i < rs.Length; i++)
				colors[i] = new Color(rs[i].color.r, rs[i].color.g, rs[i].color.b, 1f);
			return colors;
		}

		/// <summary>
		/// The cycle also runs during the place phase, but Enter enables the beam collider only
		/// while Playing, so the beam cannot hit anything then.
		/// </summary>
		bool Cycling { get { return Playing || Phase == GameControl.GamePhase.PLACE; } }

		protected override void Update()
		{
			base.Update();
			float cycle = idle + charge + fire;
			// Example: idle 2, charge 1 and fire 0.5 give a cycle of 3.5. A PhaseTime of 5.8 wraps
			// to t = 2.3, which means charging.
			float t = Cycling && cycle > 0f ? Mathf.Repeat(PhaseTime, cycle) : 0f;
			int s = !Cycling || t < idle ? 0 : t < idle + charge ? 1 : 2;
			if (s != state) Enter(s);

			float now = Time.time;
			float buzz = 0.85f + 0.15f * Mathf.Sin(now * 47f) * Mathf.Sin(now * 23f);
			float lightAlpha, chargeAlpha, warnAlpha, beamAlpha;
			if (s == 0)
			{
				lightAlpha = 0.12f + 0.08f * Mathf.Sin(now * 2f);
				chargeAlpha = warnAlpha = beamAlpha = 0f;
			}
			else if (s == 1)
			{
				// State 1 needs t < idle + charge, so charge is positive here and k runs from 0 up
				// to 1. For t = 2.3, k is 0.3.
				float k = (t - idle) / charge;
				float pulse = 0.5f + 0.5f * Mathf.Sin(now * Mathf.Lerp(6f, 30f, k));
				lightAlpha = Mathf.Lerp(0.2f, 1f, k) * (0.7f + 0.3f * pulse);
				chargeAlpha = k * buzz;
				SetChargeScale(0.35f + 0.75f * k);
				// The warning blinks between its ramped alpha and 40% of it, following the sign of
				// a fast sine.
				warnAlpha = (0.15f + 0.45f * k) * (Mathf.Sin(now * 18f) > 0f ? 1f : 0.4f);
				beamAlpha = 0f;
			}
			else
			{
				float k = (t - idle - charge) / fire;
				// The last fifth of the beam fades out linearly. For example, k = 0.9 gives a tail
				// of 0.5.
				float tail = k > 0.8f ? (1f - k) / 0.2f : 1f;
				lightAlpha = buzz;
				chargeAlpha = beamAlpha = buzz * tail;
				SetChargeScale(1.1f);
				warnAlpha = 0f;
			}

			for (int i = 0; i < lights.Length; i++) Set(lights[i], lightColor[i], lightAlpha);
			for (int i = 0; i < charges.Length; i++) Set(charges[i], chargeColor[i], chargeAlpha);
			for (int i = 0; i < warn.Length; i++) Set(warn[i], warnColor[i], warnAlpha);
			for (int i = 0; i < beam.Length; i++) Set(beam[i], beamColor[i], beamAlpha);

			// The room's lamps stutter from just before the beam until the cycle ends
			bool flicker = Cycling && t >= idle + charge - lampFlicker;
			for (int i = 0; i < lamps.Length; i++)
			{
				Color c = lampColor[i];
				float n = Mathf.PerlinNoise(now * 14f, i * 3.7f);
				// Perlin noise is bucketed into three levels: nearly off, half or full.
				float dim = flicker ? (n < 0.45f ? 0.08f : n < 0.6f ? 0.5f : 1f) : 1f;
				lamps[i].color = new Color(c.r, c.g, c.b, c.a * dim);
			}
		}

		void Enter(int s)
		{
			// Leaving the charge state for either idle or fire ends the charge sound.
			if (state == 1 && s != 1) StopCharge();
			if (s == 1) chargeId = FxSound.Post(chargeSound, gameObject, false);
			if (s == 2) FxSound.Post(fireSound, gameObject, false);
			if (beamCollider != null) beamCollider.enabled = s == 2 && Playing;
			state = s;
		}

		void StopCharge()
		{
			FxSound.Post(chargeStopSound, gameObject, true);
			if (chargeId != 0u)
				AkSoundEngine.StopPlayingID(chargeId, 120, AkCurveInterpolation.AkCurveInterpolation_Linear);
			chargeId = 0u;
		}

		void SetChargeScale(float k)
		{
			for (int i = 0; i < charges.Length; i++)
				if (charges[i] != null) charges[i].transform.localScale = chargeScale[i] * k;
		}

		static void Set(SpriteRenderer r, Color c, float alpha)
		{
			if (r != null) r.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Without this, a rod destroyed mid-charge would leave its charge sound playing.
			if (state == 1) StopCharge();
		}
	}

	// A zap rod: powers up with a charging sound, sparks, then a sustained beam.
	public sealed class ZapFeature : ObjectFeature
	{
		public override string Key { get { return "zap"; } }

		protected override void Build(Dictionary<string, object> z, FeatureContext ctx)
		{
			UnityEngine.Transform beam = StageFx.Collider(ctx.Colliders, MiniJson.S(z, "collider", null));
			UnityEngine.BoxCollider2D bc = beam.GetComponent<UnityEngine.BoxCollider2D>();
			UnityEngine.Rect r = StageFx.RectOf(ctx.Data, beam.name);
			beam.gameObject.layer = 18;
			beam.gameObject.tag = "Hazard";
			beam.GetComponent<CollisionTag>().bitMask = TagComparer.Tag.DartMask;
			bc.isTrigger = true;
			// The beam is a trigger hazard on layer 18, kept disabled until Enter switches it on
			// in the fire state.
			bc.enabled = false;                                           // on only while firing

			// The rod's visual root sits at the top centre of the beam's rect.
			Zapper zap = StageFx.Child(ctx.Fx, "Zap", new UnityEngine.Vector2(r.center.x, r.yMax))
				.AddComponent<Zapper>();
			zap.beamCollider = bc;
			zap.idle = MiniJson.F(z, "idleTime", 0f);
			zap.charge = MiniJson.F(z, "chargeTime", 0f);
			zap.fire = MiniJson.F(z, "fireTime", 0f);
			zap.lampFlicker = MiniJson.F(z, "lampFlicker", 0f);
			zap.chargeSound = MiniJson.S(z, "chargeSound", null);
			zap.chargeStopSound = MiniJson.S(z, "chargeStopSound", null);
			zap.fireSound = MiniJson.S(z, "fireSound", null);
			zap.beam = StageFx.Renderers(MiniJson.S(z, "beam", null));
			zap.charges = StageFx.Renderers(MiniJson.S(z, "charge", null));
			zap.warn = StageFx.Renderers(MiniJson.S(z, "warn", null));
			zap.lights = StageFx.Renderers(MiniJson.S(z, "lights", null));
			// Lamps are read from ctx.Source rather than this zap's own entry.
			zap.lamps = StageFx.Renderers(MiniJson.S(ctx.Source, "lampPrefix", null));
		}
	}
}
