using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvenMoreMaps
{
	public sealed class SweepFeature : ObjectFeature
	{
		public override string Key { get { return "sweep"; } }

		protected override void Build(Dictionary<string, object> d, FeatureContext ctx)
		{
			StageData data = ctx.Data;
			GameObject go = StageFx.Child(ctx.Fx, "Sweep", Vector2.zero);
			Sweep w = go.AddComponent<Sweep>();
			w.pushSource = StageFx.Child(w.transform, "SweepPush", Vector2.zero);
			w.x0 = MiniJson.F(d, "x0", 0f) + data.origin[0];
			w.x1 = MiniJson.F(d, "x1", 0f) + data.origin[0];
			w.y0 = MiniJson.F(d, "y0", 0f) + data.origin[1];
			w.y1 = MiniJson.F(d, "y1", 0f) + data.origin[1];
			w.width = MiniJson.F(d, "width", 0f);
			w.speed = Mathf.Max(0.1f, MiniJson.F(d, "speed", 0f));
			w.period = MiniJson.F(d, "period", 0f);
			w.first = MiniJson.F(d, "first", 0f);
			w.power = MiniJson.F(d, "power", 0f);
			w.push = MiniJson.F(d, "push", 0f);
			// Without "dir" the wind blows toward negative x; a missing second number means no
			// vertical part.
			float[] dir = MiniJson.FA(d, "dir") ?? new[] { -1f, 0f };
			// Normalized so power and push alone set the strength; a zero vector stays zero and
			// the gust then pushes nothing.
			w.dir = new Vector2(dir.Length > 0 ? dir[0] : -1f, dir.Length > 1 ? dir[1] : 0f).normalized;

			float ppu = MiniJson.F(d, "leafPpu", 0f);
			w.leafSprites = MiniJson.SA(d, "leaves")
				.Select(f => StageBuilder.LoadSprite(f, new Vector2(0.5f, 0.5f), ppu, 0, false))
				.Where(s => s != null).ToArray();
			w.leafRate = MiniJson.F(d, "leafRate", 0f);
			w.leafScale = MiniJson.F(d, "leafScale", 0f);
			w.layer = MiniJson.S(d, "layer", null);
			w.order = MiniJson.I(d, "order", 0);
			w.enterSound = MiniJson.S(d, "enterSound", null);
			w.exitSound = MiniJson.S(d, "exitSound", null);

			Plugin.Log.LogInfo("Wind sweep from x " + w.x0 + " to " + w.x1 + ", " + w.width +
				" wide at " + w.speed + "/s every " + w.period + "s (first after " + w.first +
				"s), power " + w.power + ", push " + w.push + ", " + w.leafSprites.Length +
				" leaf sprite(s)");
		}
	}

	// A moving front. Every `period` seconds a band of wind, `width` across and
	// between y0 and y1, slides across the level along x0 -> x1 at `speed`, and
	// with it drifts a handful of leaves. While the band is over a player it
	// blows them along `dir`, strongest at the middle of the band, and it lets
	// go the moment the gust passes.
	public class Sweep : RoundTimer
	{
		public float x0, x1, y0, y1, width, speed, period, first, power, push;
		public Vector2 dir;
		public float leafRate, leafScale;
		public string layer, enterSound, exitSound;
		public int order = 0;
		public GameObject pushSource;
		public Sprite[] leafSprites = new Sprite[0];

		const int MaxLeaves = 160;
		private readonly List<float> bands = new List<float>();
		private readonly HashSet<Character> inside = new HashSet<Character>();
		private readonly List<SweepLeaf> leaves = new List<SweepLeaf>();
		private int lastBand = -1, pushed = 0;
		
		private int sweeps = 0;

		float spawnDebt;

		protected override void Update()
		{
			base.Update();
			float dt = Paused ? 0f : Time.deltaTime;
			Tick(dt);
			bool wasBlowing = bands.Count > 0;
			bands.Clear();

			if (Playing)
			{
				float t = RoundTime - first;
				float reach = Mathf.Abs(x1 - x0) / speed;     // seconds of travel
				// Gusts are at least half a second apart, so a zero period cannot spawn a band
				// every frame.
				float q = Mathf.Max(0.5f, period);
				if (t >= 0f)
				{
					int n = Mathf.FloorToInt(t / q);
					// Walks back from the newest gust and stops at the first one that has finished
					// its run; e.g. with q 2, reach 5 and t 7, gusts 3, 2 and 1 are in the air.
					for (int i = n; i >= 0 && t - i * q <= reach; i--)
						bands.Add(x0 + Mathf.Sign(x1 - x0) * speed * (t - i * q));
					// Counts each new gust once; the counter lets the log stop after three.
					if (n != lastBand) { lastBand = n; if (++sweeps <= 3) Plugin.Log.LogInfo(
									$"Wind gust {sweeps} sets off ({bands.Count} crossing now)"); } // log only the first few
				}
			}
			else lastBand = -1;

			// Players still marked inside get their exit sound when the last band leaves, since
			// FixedUpdate returns early with no bands and would never remove them.
			if (bands.Count == 0 && wasBlowing) ReleaseAll();

			// Leaves stream from every band in the air, whether or not anyone caught
			// the current, and travel with the wind.
			spawnDebt += leafRate * bands.Count * dt;
			// Whole leaves are spent from the accumulated debt, so low rates still spawn at the
			// right average across frames.
			while (spawnDebt >= 1f && bands.Count > 0)
			{
				spawnDebt -= 1f;
				SpawnLeaf(bands[UnityEngine.Random.Range(0, bands.Count)]);
			}
			// Clears leftover debt so the next gust does not start with a burst of leaves.
			if (bands.Count == 0) spawnDebt = 0f;

			foreach (SweepLeaf l in leaves) l.Step(dt);
		}

		void FixedUpdate()
		{
			if (bands.Count == 0) return;
			GameControl g = LobbyManager.instance != null ? LobbyManager.instance.CurrentGameController : null;
			if (g == null || g.CurrentPlayerQueue == null) return;
			float half = width / 2f;
			foreach (GamePlayer gp in g.CurrentPlayerQueue)
			{
				Character c = gp != null ? gp.CharacterInstance : null;
				if (c == null) continue;
				Vector3 p = c.transform.position;
				float nearest = bands[0];
				// Each player answers only to the nearest band when several gusts overlap.
				foreach (float b in bands) if (Mathf.Abs(p.x - b) < Mathf.Abs(p.x - nearest)) nearest = b;
				float rel = p.x - nearest;
				// Waiting characters are never caught, and they are released on the next tick.
				bool caught = !c.Waiting && Mathf.Abs(rel) < half && p.y >= y0 && p.y <= y1;
				if (caught)
				{
					// The wake pushes harder at the middle of the gust and fades
					// to nothing at its edges, so stepping into the front is a
					// warning and stepping out a near miss.
					float into = Mathf.Cos(Mathf.PI * rel / width);
					if (power > 0f)
						c.ApplyPhysicsModifier(new PhysicsModifier(PhysicsModifier.ModType.Tank, power * into, dir, gameObject));
					if (push > 0f)
					{
						// The push source is moved to the band's centre on the player's height so
						// the force reads as coming from the front.
						pushSource.transform.position = new Vector3(nearest, p.y, 0f);
						c.ApplyPhysicsModifier(new PhysicsModifier(PhysicsModifier.ModType.Force, push * into, dir, pushSource));
					}
					if (inside.Add(c))
					{
						FxSound.Post(enterSound, c.gameObject, false);
						if (++pushed <= 3) Plugin.Log.LogInfo("Wind catches a player at x " + p.x.ToString("0.0"));
					}
				}
				else if (inside.Remove(c))
					FxSound.Post(exitSound, c.gameObject, true);
			}
		}

		void ReleaseAll()
		{
			foreach (Character c in inside) if (c != null) FxSound.Post(exitSound, c.gameObject, true);
			inside.Clear();
		}

		protected override void OnDestroy() { base.OnDestroy(); ReleaseAll(); }

		// ------ leaves --------------------------------------------------------

		void SpawnLeaf(float cx)
		{
			if (leafSprites.Length == 0) return;
			// Dead leaves are reused first; a new one is made only while fewer than MaxLeaves
			// exist.
			SweepLeaf l = leaves.Find(k => !k.Alive);
			if (l == null)
			{
				if (leaves.Count >= MaxLeaves) return;
				l = new GameObject("leaf").AddComponent<SweepLeaf>();
				l.transform.SetParent(transform, false);
				l.Setup(layer, order);
				leaves.Add(l);
			}
			// Leaves start within 85% of the half width so they begin inside the visible gust.
			float range = width / 2f * 0.85f;
			Vector3 at = new Vector3(cx + UnityEngine.Random.Range(-range, range),
				UnityEngine.Random.Range(y0, y1), 0f);
			// Leaves travel at wind speed plus or minus 8%, with a small random vertical drift.
			Vector2 v = dir * speed * UnityEngine.Random.Range(0.92f, 1.08f) +
				new Vector2(0f, UnityEngine.Random.Range(-0.5f, 0.5f));
			l.Launch(leafSprites[UnityEngine.Random.Range(0, leafSprites.Length)], at, v,
				UnityEngine.Random.Range(1.1f, 1.9f), leafScale * UnityEngine.Random.Range(0.7f, 1.3f));
		}
	}

	// A leaf in free flight: a pooled sprite that travels in a straight line,
	// bobs, turns end over end and fades in and out over its life. Stepped by
	// the Sweep's Update.
	public class SweepLeaf : MonoBehaviour
	{
		SpriteRenderer sr;
		Vector2 velocity;
		float life, age, spin, bob, seed, scale;
		public bool Alive { get; private set; }

		public void Setup(string layer, int order)
		{
			sr = gameObject.AddComponent<SpriteRenderer>();
			sr.sortingLayerName = layer;
			sr.sortingOrder = order;
			sr.enabled = false;
		}

		public void Launch(Sprite s, Vector3 at, Vector2 v, float lifetime, float size)
		{
			sr.sprite = s;
			transform.position = at;
			transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
			scale = size;
			transform.localScale = new Vector3(size, size, 1f);
			velocity = v;
			life = lifetime;
			age = 0f;
			spin = UnityEngine.Random.Range(-420f, 420f);
			bob = UnityEngine.Random.Range(0.4f, 1.1f);
			seed = UnityEngine.Random.Range(0f, 10f);
			sr.color = new Color(1f, 1f, 1f, 0f);
			sr.enabled = true;
			Alive = true;
		}

		public void Step(float dt)
		{
			if (!Alive) return;
			age += dt;
			// Leaves past their life are hidden and left in the pool for SpawnLeaf to reuse.
			if (age >= life) { Alive = false; sr.enabled = false; return; }
			float k = age / life;
			transform.position += (Vector3)(velocity * dt) +
				new Vector3(0f, bob * Mathf.Cos(age * 5f + seed) * dt, 0f);
			transform.Rotate(0f, 0f, spin * dt);
			// A leaf turns edge-on as it tumbles - squash one axis
			transform.localScale = new Vector3(scale * (0.35f + 0.65f * Mathf.Abs(Mathf.Cos(age * 4f + seed))), scale, 1f);
			// ...and fades in at the start and out in the last slice of its life
			sr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Min(k / 0.15f, (1f - k) / 0.25f)));
		}
	}
}
