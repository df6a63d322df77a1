using System;
using HarmonyLib;
using UnityEngine;

namespace EvenMoreMaps
{
	// A sprite cycling its frames at a set fps. `flapGlide` flaps for one to
	// three cycles, then holds the first frame for a while before flapping again.
	public class FrameAnim : MonoBehaviour
	{
		public Sprite[] frames;
		public float fps = 12f;
		public bool flapGlide;
		// Synced animators read one global clock instead of their own:
		// sprite = (time * fps) % frames.Length.
		public bool synced;

		SpriteRenderer sr;
		float clock, glideUntil = -1f;
		int cyclesLeft;

		void Start()
		{
			sr = GetComponent<SpriteRenderer>();
			// They run apart at the start, not drift apart afterwards
			clock = UnityEngine.Random.value * frames.Length / fps;
			cyclesLeft = UnityEngine.Random.Range(1, 4);   // flaps in the next glide
		}

		void Update()
		{
			if (sr == null || frames == null || frames.Length == 0) return;
			// Synced pieces ignore their own clock and glide, so all show the same frame from
			// Time.time.
			if (synced) { sr.sprite = frames[(int)(Time.time * fps) % frames.Length]; return; }
			if (flapGlide && Time.time < glideUntil) { sr.sprite = frames[0]; return; }
			float was = clock;
			clock += Time.deltaTime;
			float period = frames.Length / fps;
			// Counts a flap each time the clock crosses a whole loop; when none remain, it glides.
			if (flapGlide && Mathf.Floor(clock / period) > Mathf.Floor(was / period) && --cyclesLeft <= 0)
			{
				// Glide for a while, then another one to three flaps
				glideUntil = Time.time + UnityEngine.Random.Range(1.2f, 3.2f);
				cyclesLeft = UnityEngine.Random.Range(1, 4);
				clock = 0f;
				sr.sprite = frames[0];
				return;
			}
			sr.sprite = frames[(int)(clock * fps) % frames.Length];
		}
	}
}
