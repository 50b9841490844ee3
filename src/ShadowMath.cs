/*
 * Soft sun shadows over a height field. ShadowHeight marches one ray from a vertex towards the sun
 * and returns the highest reach of the ground above that ray, and how far along the ray that point
 * lies. Lit takes those two results, the vertex height and the eye distance, and returns a light
 * factor from 0 to 1.
 */
using System;

namespace FarLands
{
	/// <summary>
	/// Shadows at the far end of the view: every far vertex drops a ray towards the sun,
	/// marching over a height field, and is put in shade by the tallest thing the ray
	/// crossed. Pure functions over a height field.
	/// </summary>
	public static class ShadowMath
	{
		/// <summary>How far from the vertex the ray begins (grid spacings).</summary>
		public const float FirstStep = 1.5f;

		/// <summary>How much the step grows each time.</summary>
		public const float Growth = 1.08f;

		/// <summary>Past this the rays end.</summary>
		public const float MaxDistance = 4000f;

		/// <summary>How blurred a penumbra at one metre from its occluder is, in sine of the angle.</summary>
		public const float SunSpread = 0.0093f;

		/// <summary>The penumbra is never narrower than this.</summary>
		public const float MinSoftness = 2f;

		/// <summary>A ray must beat the ground by this first.</summary>
		public const float Bias = 1f;

		/// <summary>How much the bias grows with every metre of distance from the eye.</summary>
		public const float BiasPerMetre = 0.001f;

		/// <summary>
		/// How far the highest point between the vertex at (x, z) and the sun reaches above the
		/// ray; -10000 when nothing is found. <paramref name="occluder" /> is how far off that
		/// point is along the ray, which is what widens a penumbra; 0 when nothing is found.
		/// </summary>
		public static float ShadowHeight(HeightField field, float x, float z, float sunX, float sunY, float sunZ, out float occluder)
		{
			occluder = 0f;
			// Only the horizontal part of the sun direction steers the march. A sun straight
			// overhead has no horizontal part, so nothing shades and the no-shadow value comes
			// back at once.
			float length = (float)Math.Sqrt(sunX * sunX + sunZ * sunZ);
			if (length < 0.0001f) return -10000f;

			// Rise is the ray's climb per horizontal metre. So a sample minus step times rise is
			// how far that sample stands above a ray that starts at height zero, and Lit later
			// compares this with the vertex's own height.
			float rise = sunY / length;
			float along = sunX / length;
			float towards = sunZ / length;

			float shadow = -10000f;
			float minX = field.OriginX;
			float maxX = field.OriginX + field.Size * field.Texel;
			float minZ = field.OriginZ;
			float maxZ = field.OriginZ + field.Size * field.Texel;

			float step = FirstStep * field.Texel;
			while (step <= MaxDistance)
			{
				float px = x + along * step;
				float pz = z + towards * step;
				if (px < minX || px > maxX || pz < minZ || pz > maxZ) break;

				float sample = field.Sample(px, pz);
				// Nothing is known here: the ray passes over it.
				if (sample > -9999f)
				{
					float above = sample - step * rise;
					if (above > shadow)
					{
						shadow = above;
						occluder = step;
					}
				}
				// Steps grow geometrically and add half a texel each time. With a texel of 1 they
				// run 1.5, 2.12, 2.79 and so on, so near ground is sampled densely and few samples
				// reach the 4000 m cap.
				step = step * Growth + 0.5f * field.Texel;
			}
			return shadow;
		}

		/// <summary>
		/// 0 in full shade, 1 in full light, eased across a penumbra that grows with the
		/// distance to what is casting.
		/// </summary>
		public static float Lit(float y, float shadow, float occluder, float eyeDistance)
		{
			float penumbra = Math.Max(MinSoftness, occluder * SunSpread);
			// t is 1 once the vertex plus the bias reaches the shadow height, and 0 a full
			// penumbra below that. An occluder 1000 m off gives a 9.3 m penumbra, while one 100 m
			// off gives 0.93, which is raised to 2. With nothing found, shadow is -10000 and t
			// clamps to 1.
			float t = (y - shadow + Bias + BiasPerMetre * eyeDistance + penumbra) / penumbra;
			t = Math.Max(0f, Math.Min(1f, t));
			return t * t * (3f - 2f * t);
		}
	}
}
