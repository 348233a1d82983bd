/*
 * Paints a crocus detail layer onto the terrain and builds crop textures procedurally. The two
 * painters map island-local polygon corners to world space and take their axis-aligned extent in
 * detail-map cells. They read that block with GetDetailLayer, test each cell centre back in
 * island-local space with Inside, then write the block back. Both share _terr and _crocusLayer.
 * Each texture builder fills a Color32 array from a fixed-seed System.Random, so a given size
 * always yields the same picture. It then uploads the pixels as a mipmapped RGBA32 texture with
 * clamp wrap and bilinear filtering; most pass the result through TextureLook.Sig.
 */
using System;
using System.Collections.Generic;               // List<>
using UnityEngine;                             // Unity essentials
using BepInEx;                                 // BepInEx framework
using AlveLia;                         // shared classes and functions across mods

namespace CalvoTix;

public partial class CalvoTixPlugin : BaseUnityPlugin
{
	// crocus rows along a four-cornered bed: denser on the row line, thinner at its edge
	private int PaintCrocusRows(Vector2[] quad, int rows, Transform island)
	{
		// A negative layer index means there is no crocus layer to paint, so nothing is touched
		// and zero is reported.
		if (_crocusLayer < 0)
		{
			return 0;
		}

		TerrainData data = _terr.terrainData;
		int detailW = data.detailWidth;
		int detailH = data.detailHeight;

		// An empty detail map returns early, which also keeps the cell sizes below from dividing
		// by zero.
		if (detailW <= 0 || detailH <= 0)
		{
			return 0;
		}

		Vector3 origin = _terr.transform.position;
		Vector3 terrSize = data.size;
		// The world size of one detail cell: a 1000-unit-wide terrain with a detailWidth of 1024
		// gives cellX of about 0.977.
		float cellX = terrSize.x / detailW;
		float cellZ = terrSize.z / detailH;

		float minX = float.MaxValue, maxX = float.MinValue;
		float minZ = float.MaxValue, maxZ = float.MinValue;

		foreach (Vector2 corner in quad)
		{
			// Corners are island-local x/z at height zero, so a rotated island still yields
			// correct world bounds.
			Vector3 world = island.TransformPoint(new Vector3(corner.x, 0f, corner.y));

			minX = Mathf.Min(minX, world.x);
			maxX = Mathf.Max(maxX, world.x);
			minZ = Mathf.Min(minZ, world.z);
			maxZ = Mathf.Max(maxZ, world.z);
		}

		// Floor on the minimum and Ceil on the maximum take in partly covered cells at both ends.
		// For example, offsets 10.4 and 20.2 with cellX 1 give x0 = 10 and x1 = 21, a block 12
		// cells wide. The clamp keeps the block inside the map.
		int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - origin.x) / cellX), 0, detailW - 1);
		int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX - origin.x) / cellX), 0, detailW - 1);
		int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - origin.z) / cellZ), 0, detailH - 1);
		int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ - origin.z) / cellZ), 0, detailH - 1);

		Vector2[] rowStart = new Vector2[rows];
		Vector2[] rowEnd = new Vector2[rows];

		// Rows sit at band centres between edge 0–1 and edge 3–2, so rows = 4 gives t = 0.125,
		// 0.375, 0.625, 0.875. With rows = 0 there are no rows, and every cell inside the quad is
		// set to zero.
		for (int row = 0; row < rows; row++)
		{
			float t = (row + 0.5f) / rows;

			rowStart[row] = Vector2.Lerp(quad[0], quad[1], t);
			rowEnd[row] = Vector2.Lerp(quad[3], quad[2], t);
		}

		// The block is indexed [z, x], which is why zi drives the outer loop.
		int[,] layer = data.GetDetailLayer(x0, z0, x1 - x0 + 1, z1 - z0 + 1, _crocusLayer);
		int painted = 0;
		// A fixed seed makes the thinning pattern repeat identically on every call.
		System.Random rng = new System.Random(97);

		for (int zi = 0; zi < layer.GetLength(0); zi++)
		{
			for (int xi = 0; xi < layer.GetLength(1); xi++)
			{
				// The cell centre (index plus 0.5) is taken back into island-local space, so the
				// distances below are measured in island units.
				Vector3 local = island.InverseTransformPoint(new Vector3(origin.x + (x0 + xi + 0.5f) * cellX, 0f, origin.z + (z0 + zi + 0.5f) * cellZ));
				Vector2 p = new Vector2(local.x, local.z);

				if (Inside(quad, p))
				{
					float nearest = float.MaxValue;

					for (int row = 0; row < rows; row++)
					{
						Vector2 along = rowEnd[row] - rowStart[row];
						// The cell is projected onto the row segment, and t is clamped to 0..1 so
						// points past either end measure to that endpoint. The Max guards against
						// a zero-length row.
						float t = Mathf.Clamp01(Vector2.Dot(p - rowStart[row], along) / Mathf.Max(0.0001f, along.sqrMagnitude));

						nearest = Mathf.Min(nearest, Vector2.Distance(p, rowStart[row] + along * t));
					}

					// Cells closer than 0.15 to a row get density 2, closer than 0.27 get 1, and
					// farther cells get 0. For example, distances 0.1, 0.2 and 0.3 give 2, 1 and
					// 0.
					int density = nearest < 0.15f ? 2 : nearest < 0.27f ? 1 : 0;

					// About 12% of non-empty cells lose one step, so 2 becomes 1 and 1 becomes 0,
					// breaking up the rows.
					if (density > 0 && rng.NextDouble() < 0.12)
					{
						density--;
					}

					// Every cell inside the quad is overwritten, including with zero, so earlier
					// crocus inside the bed is replaced. The return value sums densities rather
					// than counting cells.
					layer[zi, xi] = density;
					painted += density;
				}
			}
		}

		// The block is written back even when no cell fell inside the quad.
		data.SetDetailLayer(x0, z0, _crocusLayer, layer);

		return painted;
	}

	// crocus over whole patches; a density of zero or less clears them instead
	private int PaintCrocus(List<Vector2[]> polys, Transform island, int density)
	{
		// A negative layer index paints nothing and returns zero.
		if (_crocusLayer < 0)
		{
			return 0;
		}

		TerrainData data = _terr.terrainData;
		int detailW = data.detailWidth;
		int detailH = data.detailHeight;

		if (detailW <= 0 || detailH <= 0)
		{
			return 0;
		}

		Vector3 origin = _terr.transform.position;
		Vector3 terrSize = data.size;
		float cellX = terrSize.x / detailW;
		float cellZ = terrSize.z / detailH;

		float minX = float.MaxValue, maxX = float.MinValue;
		float minZ = float.MaxValue, maxZ = float.MinValue;

		// One bounding block covers every polygon, so a single read and write serves them all.
		foreach (Vector2[] poly in polys)
		{
			foreach (Vector2 corner in poly)
			{
				Vector3 world = island.TransformPoint(new Vector3(corner.x, 0f, corner.y));

				minX = Mathf.Min(minX, world.x);
				maxX = Mathf.Max(maxX, world.x);
				minZ = Mathf.Min(minZ, world.z);
				maxZ = Mathf.Max(maxZ, world.z);
			}
		}

		int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - origin.x) / cellX), 0, detailW - 1);
		int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX - origin.x) / cellX), 0, detailW - 1);
		int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - origin.z) / cellZ), 0, detailH - 1);
		int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ - origin.z) / cellZ), 0, detailH - 1);

		int[,] layer = data.GetDetailLayer(x0, z0, x1 - x0 + 1, z1 - z0 + 1, _crocusLayer);
		int changed = 0;
		System.Random rng = new System.Random(93);

		for (int zi = 0; zi < layer.GetLength(0); zi++)
		{
			for (int xi = 0; xi < layer.GetLength(1); xi++)
			{
				Vector3 local = island.InverseTransformPoint(new Vector3(origin.x + (x0 + xi + 0.5f) * cellX, 0f, origin.z + (z0 + zi + 0.5f) * cellZ));
				Vector2 p = new Vector2(local.x, local.z);
				bool inside = false;

				// A cell counts if any polygon holds its centre; the search stops at the first
				// match.
				foreach (Vector2[] poly in polys)
				{
					if (Inside(poly, p))
					{
						inside = true;
						break;
					}
				}

				if (inside)
				{
					// Clearing counts only cells that held a nonzero value, so a region already
					// clear reports zero.
					if (density <= 0)
					{
						if (layer[zi, xi] != 0)
						{
							layer[zi, xi] = 0;
							changed++;
						}
					}
					else
					{
						// Next(5) gives 0..4, so the candidate ranges from density − 2 to density
						// + 2; density 3 yields 1..5. Max never lowers an existing value: an
						// existing 4 with a candidate of 3 stays 4. Every inside cell is counted,
						// even when unchanged.
						layer[zi, xi] = Mathf.Max(layer[zi, xi], density - 2 + rng.Next(5));
						changed++;
					}
				}
			}
		}

		// The write is skipped when nothing was counted, which only happens on a clearing pass
		// with nothing to clear.
		if (changed > 0)
		{
			data.SetDetailLayer(x0, z0, _crocusLayer, layer);
		}

		return changed;
	}

	// leaning stalks, feathered with leaflets on their upper part
	private static Texture2D CarrotTex(int size)
	{
		// Color32 defaults to (0,0,0,0), so every pixel left unpainted is fully transparent.
		Color32[] px = new Color32[size * size];
		System.Random rng = new System.Random(81);

		for (int stalk = 0; stalk < 9; stalk++)
		{
			// Each of nine stalks starts within ±4 px of the centre column and leans up to ±0.55
			// px sideways per row. Its length is 70–100% of size, and its colour is picked between
			// dark and light green.
			float baseX = size * 0.5f + ((float)rng.NextDouble() - 0.5f) * 8f;
			float lean = ((float)rng.NextDouble() - 0.5f) * 1.1f;
			float length = size * (0.7f + 0.3f * (float)rng.NextDouble());
			Color32 col = Color32.Lerp(new Color32(60, 120, 36, 255), new Color32(110, 175, 60, 255), (float)rng.NextDouble());

			// The stalk is stepped in half-pixel increments from row 2, which avoids gaps; y
			// starts at 2, so only the upper bound needs checking.
			for (float t = 2f; t < length; t += 0.5f)
			{
				int x = Mathf.RoundToInt(baseX + lean * t);
				int y = Mathf.RoundToInt(t);

				if (x >= 0 && x < size && y < size)
				{
					px[y * size + x] = col;

					// Leaflets grow only above a quarter of the height, and only on every third
					// half-step (t = 16.5, 18, 19.5 … for size 64).
					if (t > size * 0.25f && (int)(t * 2f) % 3 == 0)
					{
						// More leaflets appear higher up: 2 + (int)(t / size * 5) gives 4 at half
						// height and at most 6 near the top. Each pixel lies k to the side and k/2
						// up, forming an upward V in a 10% lighter tint.
						for (int k = 1; k <= 2 + (int)(t / size * 5f); k++)
						{
							foreach (int side in new int[] { -1, 1 })
							{
								int lx = x + side * k;
								int ly = y + k / 2;

								if (lx >= 0 && lx < size && ly < size)
								{
									px[ly * size + lx] = new Color32(B(col.r * 1.1f), B(col.g * 1.08f), B(col.b * 1.1f), 255);
								}
							}
						}
					}
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix carrot tops" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return TextureLook.Sig(tex, "CarrotTex");
	}

	// ivy-like foliage with a few white, yellow-hearted flowers
	private static Texture2D PotatoTex(int size)
	{
		// Starts from IvyTex's pixels as the foliage base, then draws flowers on top.
		Color32[] px = IvyTex(size, 77, new Color32(44, 96, 36, 255), new Color32(96, 150, 56, 255), 26, 0.12f, 0.18f).GetPixels32();
		System.Random rng = new System.Random(79);

		for (int flower = 0; flower < 5; flower++)
		{
			// Five flowers are placed anywhere across the width and between 45% and 95% of the
			// height. Each has a radius of 3.5% of size, with a yellow core inside 0.3 of the
			// radius and a white rim.
			Vector2 center = new Vector2((float)rng.NextDouble() * size, size * (0.45f + 0.5f * (float)rng.NextDouble()));
			float radius = size * 0.035f;

			for (int y = Mathf.FloorToInt(center.y - radius); y <= center.y + radius; y++)
			{
				for (int x = Mathf.FloorToInt(center.x - radius); x <= center.x + radius; x++)
				{
					if (x >= 0 && y >= 0 && x < size && y < size)
					{
						float d = Vector2.Distance(new Vector2(x, y), center) / radius;

						if (!(d > 1f))
						{
							px[y * size + x] = d < 0.3f ? new Color32(240, 210, 70, 255) : new Color32(236, 232, 240, 255);
						}
					}
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix potato plants" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return tex;
	}

	// lobed leaves with pale veins, then small yellow blossoms
	private static Texture2D CucumberTex(int size)
	{
		Color32[] px = new Color32[size * size];
		System.Random rng = new System.Random(83);
		Vector2 mid = new Vector2(size * 0.5f, size * 0.5f);

		for (int leaf = 0; leaf < 7; leaf++)
		{
			// Seven leaves are centred within ±35% of the middle, with radii of 14–20% of size;
			// leaves drawn later cover earlier ones.
			Vector2 center = mid + new Vector2(((float)rng.NextDouble() - 0.5f) * size * 0.7f, ((float)rng.NextDouble() - 0.5f) * size * 0.7f);
			float radius = size * (0.14f + 0.06f * (float)rng.NextDouble());
			Color32 col = Color32.Lerp(new Color32(50, 100, 36, 255), new Color32(104, 156, 58, 255), (float)rng.NextDouble());

			for (int y = Mathf.FloorToInt(center.y - radius); y <= center.y + radius; y++)
			{
				for (int x = Mathf.FloorToInt(center.x - radius); x <= center.x + radius; x++)
				{
					if (x >= 0 && y >= 0 && x < size && y < size)
					{
						Vector2 offset = new Vector2(x, y) - center;
						float angle = Mathf.Atan2(offset.y, offset.x);
						// The boundary swings between 0.72 and 1.0 of the radius with
						// |cos(2.5·angle)|, which has five peaks around the circle and so gives
						// five lobes. The value matches at ±π, so no seam appears.
						float edge = radius * (0.72f + 0.28f * Mathf.Abs(Mathf.Cos(angle * 2.5f)));
						float d = offset.magnitude / edge;

						if (!(d > 1f))
						{
							// The outer 15% is darkened to 0.72 as a rim, while the inside fades
							// only 10% toward it. Pixels within 1.2 px of the leaf's horizontal or
							// vertical centre line are brightened 15% as a cross of veins.
							float shade = d > 0.85f ? 0.72f : 1f - 0.1f * d;

							if (Mathf.Abs(offset.x) < 1.2f || Mathf.Abs(offset.y) < 1.2f)
							{
								shade *= 1.15f;
							}

							px[y * size + x] = new Color32(B(col.r * shade), B(col.g * shade), B(col.b * shade), 255);
						}
					}
				}
			}
		}

		// Four yellow blossoms are drawn after all leaves so they always sit on top.
		for (int flower = 0; flower < 4; flower++)
		{
			Vector2 center = mid + new Vector2(((float)rng.NextDouble() - 0.5f) * size * 0.8f, ((float)rng.NextDouble() - 0.5f) * size * 0.8f);
			float radius = size * 0.035f;

			for (int y = Mathf.FloorToInt(center.y - radius); y <= center.y + radius; y++)
			{
				for (int x = Mathf.FloorToInt(center.x - radius); x <= center.x + radius; x++)
				{
					if (x >= 0 && y >= 0 && x < size && y < size && Vector2.Distance(new Vector2(x, y), center) <= radius)
					{
						px[y * size + x] = new Color32(240, 210, 60, 255);
					}
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix cucumber vines" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return TextureLook.Sig(tex, "CucumberTex");
	}

	// one ruffled cabbage leaf with its stem, midrib and side ribs
	private static Texture2D CabbageLeafTex(int size)
	{
		Color32[] px = new Color32[size * size];
		System.Random rng = new System.Random(961);
		float cx = size * 0.5f;
		// The ellipse centre lies above the middle so the lower rows stay free for the stem.
		float cy = size * 0.56f;
		float rx = size * 0.46f;
		float ry = size * 0.43f;

		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				float u = (x + 0.5f - cx) / rx;
				float v = (y + 0.5f - cy) / ry;
				float angle = Mathf.Atan2(v, u);
				float dist = Mathf.Sqrt(u * u + v * v);
				// The edge radius wobbles between 0.91 and 1.09 of the ellipse through two sine
				// terms, which gives the ruffled outline.
				float edge = 1f - 0.06f * Mathf.Sin(angle * 9f) - 0.03f * Mathf.Sin(angle * 23f + 1f);
				// The stem covers the bottom 16% of rows and widens upward. For size 128, its
				// half-width grows from 4.48 px at row 0 to about 7 px at row 20.
				bool stem = y < size * 0.16f && Mathf.Abs(x + 0.5f - cx) < size * (0.035f + 0.02f * y / (size * 0.16f));

				if (!(dist > edge) || stem)
				{
					float height = Mathf.Clamp01((float)y / (float)size);
					float noise = ((float)rng.NextDouble() - 0.5f) * 8f;
					// These Color values are on a 0–255 scale rather than 0–1, so they go straight
					// to B. Colour shifts from light at the bottom to darker at the top, fully
					// dark by about 77% of the height. Noise adds ±4 per channel, and ±3.2 on
					// blue.
					Color col = Color.Lerp(new Color(126f, 156f, 112f), new Color(78f, 112f, 82f), Mathf.Clamp01(height * 1.3f));

					col = new Color(col.r + noise, col.g + noise, col.b + noise * 0.8f);

					float off = Mathf.Abs(x + 0.5f - cx);
					// The midrib half-width narrows from 2.4 px at the bottom to 1.2 px at the
					// top.
					bool vein = off < 1.2f + 1.2f * (1f - height);

					// Four side ribs start at 29%, 46%, 63% and 80% of size and climb 0.75 px per
					// pixel outward, stopping at 85% of the horizontal radius. The loop ends once
					// any vein is found.
					for (int rib = 1; rib <= 4 && !vein; rib++)
					{
						float ribY = size * (0.12f + 0.17f * rib);

						if (Mathf.Abs(y + 0.5f - (ribY + off * 0.75f)) < 0.8f && off < rx * 0.85f)
						{
							vein = true;
						}
					}

					if (vein || stem)
					{
						col = Color.Lerp(col, new Color(196f, 210f, 176f), 0.75f);
					}

					// The outer 8% inside the ruffled edge is darkened 12% to outline the leaf.
					if (dist > edge * 0.92f)
					{
						col *= 0.88f;
					}

					px[y * size + x] = new Color32(B(col.r), B(col.g), B(col.b), 255);
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "sailwind farming cabbage leaf" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return TextureLook.Sig(tex, "CabbageLeafTex");
	}

	// climbing vines with paired leaves, and at each node a flower, a pod or a tendril
	private static Texture2D PeaVineTex(int size)
	{
		Color32[] px = new Color32[size * size];
		System.Random rng = new System.Random(963);

		// Fills a disc of radius r around a fractional centre, clipped to the texture; later dots
		// overwrite earlier ones.
		Action<float, float, float, Color32> dot = (fx, fy, r, col) =>
		{
			for (int iy = Mathf.FloorToInt(fy - r); iy <= fy + r; iy++)
			{
				for (int ix = Mathf.FloorToInt(fx - r); ix <= fx + r; ix++)
				{
					if (ix >= 0 && iy >= 0 && ix < size && iy < size && (ix - fx) * (ix - fx) + (iy - fy) * (iy - fy) <= r * r)
					{
						px[iy * size + ix] = col;
					}
				}
			}
		};

		for (int vine = 0; vine < 5; vine++)
		{
			// Five vines sit at 12%, 31%, 50%, 69% and 88% of the width, each with ±4 px jitter
			// and a random sway phase.
			float baseX = size * (0.12f + 0.19f * vine) + ((float)rng.NextDouble() - 0.5f) * 8f;
			float phase = (float)rng.NextDouble() * 6f;

			for (float along = 0f; along < size; along += 0.5f)
			{
				// The vine sways ±5 px with a period of about 78.5 px of height.
				float vineX = baseX + Mathf.Sin(along * 0.08f + phase) * 5f;

				dot(vineX, along, 0.8f, new Color32(132, 168, 92, 255));

				// A node fires at whole-number heights 7, 21, 35 …, one every 14 px. The fraction
				// test rejects 7.5, which also truncates to 7.
				if ((int)along % 14 == 7 && along - (int)along < 0.01f)
				{
					Color32 leaf = Color32.Lerp(new Color32(76, 120, 70, 255), new Color32(112, 154, 92, 255), (float)rng.NextDouble());

					foreach (int side in new int[] { -1, 1 })
					{
						float leafX = vineX + side * 6f;
						float leafY = along + 2f;

						for (int dy = -3; dy <= 3; dy++)
						{
							for (int dx = -5; dx <= 5; dx++)
							{
								// Each leaf of the pair is an ellipse with half-axes of 5 by 3 px,
								// placed 6 px to either side and 2 px up. Its centre row within 3
								// px is brightened as a midrib.
								if (!(dx * dx / 25f + dy * dy / 9f > 1f))
								{
									int lx = Mathf.RoundToInt(leafX + dx);
									int ly = Mathf.RoundToInt(leafY + dy);

									if (lx >= 0 && ly >= 0 && lx < size && ly < size)
									{
										px[ly * size + lx] = Mathf.Abs(dy) < 1 && Mathf.Abs(dx) < 4
											? new Color32(B(leaf.r * 1.15f), B(leaf.g * 1.12f), B(leaf.b * 1.1f), 255)
											: leaf;
									}
								}
							}
						}
					}

					// Roll thresholds split nodes about 30% flowers, 45% pods and 25% tendrils.
					// The pod branch draws one more random number, so reordering the branches
					// changes every later node.
					double roll = rng.NextDouble();

					if (roll < 0.3)
					{
						dot(vineX + 3f, along + 5f, 2.2f, new Color32(238, 236, 228, 255));
						dot(vineX + 5f, along + 6f, 1.6f, new Color32(226, 220, 226, 255));
					}
					else if (roll < 0.75)
					{
						float dir = rng.NextDouble() < 0.5 ? -1f : 1f;

						for (int step = 0; step < 16; step++)
						{
							float podX = vineX + dir * (3f + step * 0.15f);
							// A pod drops one pixel per step while 0.04·step² bends it back,
							// ending 6 px below the node at step 15. It drifts 3 to 5.25 px
							// outward. The two dots at each end are thinner, and every fourth dot
							// is lighter.
							float podY = along - step + 0.04f * step * step;

							dot(podX, podY, step < 2 || step > 13 ? 1.2f : 2.1f,
								step % 4 == 1 ? new Color32(132, 178, 86, 255) : new Color32(112, 160, 74, 255));
						}
					}
					else
					{
						for (int curl = 0; curl < 10; curl++)
						{
							// The tendril is ten small dots curling left and up with a sine
							// wobble.
							dot(vineX - 2f - curl * 0.6f + Mathf.Sin(curl) * 1.5f, along + curl * 0.7f, 0.5f, new Color32(150, 180, 100, 255));
						}
					}
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "sailwind farming pea vines" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return TextureLook.Sig(tex, "PeaVineTex");
	}

	// heart-shaped leaves with a purple midrib, then pink trumpet flowers
	private static Texture2D SweetPotatoTex(int size)
	{
		Color32[] px = new Color32[size * size];
		System.Random rng = new System.Random(85);
		Vector2 mid = new Vector2(size * 0.5f, size * 0.5f);

		for (int leaf = 0; leaf < 9; leaf++)
		{
			// Nine leaves are centred within ±37.5% of the middle, with radii of 11–16% of size
			// and a random pointing direction.
			Vector2 center = mid + new Vector2(((float)rng.NextDouble() - 0.5f) * size * 0.75f, ((float)rng.NextDouble() - 0.5f) * size * 0.75f);
			float radius = size * (0.11f + 0.05f * (float)rng.NextDouble());
			float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
			Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
			Vector2 side = new Vector2(-dir.y, dir.x);
			Color32 col = Color32.Lerp(new Color32(56, 110, 44, 255), new Color32(110, 165, 66, 255), (float)rng.NextDouble());
			// The heart is two round lobes, each of radius 0.55r, set 0.45r to each side and 0.15r
			// back. The ±1.3r scan box covers them, since they reach about 1.02r.
			Vector2 lobeA = center + side * radius * 0.45f - dir * radius * 0.15f;
			Vector2 lobeB = center - side * radius * 0.45f - dir * radius * 0.15f;

			for (int y = Mathf.FloorToInt(center.y - 1.3f * radius); y <= center.y + 1.3f * radius; y++)
			{
				for (int x = Mathf.FloorToInt(center.x - 1.3f * radius); x <= center.x + 1.3f * radius; x++)
				{
					if (x >= 0 && y >= 0 && x < size && y < size)
					{
						Vector2 p = new Vector2(x, y);
						bool inLobe = Vector2.Distance(p, lobeA) < radius * 0.55f || Vector2.Distance(p, lobeB) < radius * 0.55f;
						float forward = Vector2.Dot(p - center, dir);
						float lateral = Mathf.Abs(Vector2.Dot(p - center, side));
						// The tip is a triangle whose half-width is 0.95r at forward −0.2r and
						// narrows to zero at 1.05r, where (forward + 0.2r) / 1.25r reaches 1.
						bool inTip = forward > -radius * 0.2f && forward < radius * 1.05f
							&& lateral < radius * 0.95f * (1f - (forward + radius * 0.2f) / (radius * 1.25f));

						if (inLobe || inTip)
						{
							// Shade falls 8% per radius of distance from the centre. The midrib
							// runs forward of −0.2r within 1.2 px of the axis, painted purple and
							// 8% darker.
							float shade = 1f - 0.08f * (Vector2.Distance(p, center) / radius);
							bool vein = lateral < 1.2f && forward > -radius * 0.2f;

							if (vein)
							{
								shade *= 0.92f;
							}

							Color32 tint = vein ? new Color32(96, 70, 120, 255) : col;

							px[y * size + x] = new Color32(B(tint.r * shade), B(tint.g * shade), B(tint.b * shade), 255);
						}
					}
				}
			}
		}

		for (int flower = 0; flower < 3; flower++)
		{
			// Three flowers with a radius of 5.5% of size are drawn over the leaves, with a
			// magenta throat inside 0.3 of the radius and a pink rim.
			Vector2 center = mid + new Vector2(((float)rng.NextDouble() - 0.5f) * size * 0.8f, ((float)rng.NextDouble() - 0.5f) * size * 0.8f);
			float radius = size * 0.055f;

			for (int y = Mathf.FloorToInt(center.y - radius); y <= center.y + radius; y++)
			{
				for (int x = Mathf.FloorToInt(center.x - radius); x <= center.x + radius; x++)
				{
					if (x >= 0 && y >= 0 && x < size && y < size)
					{
						float d = Vector2.Distance(new Vector2(x, y), center) / radius;

						if (!(d > 1f))
						{
							px[y * size + x] = d < 0.3f ? new Color32(150, 40, 130, 255) : new Color32(222, 150, 210, 255);
						}
					}
				}
			}
		}

		Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "calvotix sweet potato vines" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return TextureLook.Sig(tex, "SweetPotatoTex");
	}

	// a long frond with a pale midrib, torn in from the edge at a few places
	private static Texture2D BananaLeafTex(int w, int h)
	{
		Color32[] px = new Color32[w * h];
		System.Random rng = new System.Random(87);
		float mid = w * 0.5f;
		List<float[]> tears = new List<float[]>();

		for (int tear = 0; tear < 6; tear++)
		{
			// Each tear is stored as { row, side (−1 or +1), depth of 15–45% of the width }.
			tears.Add(new float[] { (float)rng.NextDouble() * h, (float)rng.NextDouble() < 0.5f ? -1f : 1f, w * (0.15f + 0.3f * (float)rng.NextDouble()) });
		}

		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < w; x++)
			{
				float t = (float)y / (float)h;
				// The half-width is 0.48·w, tapering linearly over the bottom 10% and top 15%; at
				// t = 0.05 it is 0.24·w.
				float half = w * 0.48f * (t < 0.1f ? t / 0.1f : t > 0.85f ? (1f - t) / 0.15f : 1f);
				float off = x - mid;

				if (!(Mathf.Abs(off) > half))
				{
					bool torn = false;

					foreach (float[] tear in tears)
					{
						// A tear removes pixels within 1.5 px of its row that lie more than half −
						// depth toward its side. This cuts a slit about 3 px wide in from that
						// edge.
						if (Mathf.Abs(y - tear[0]) < 1.5f && off * tear[1] > half - tear[2])
						{
							torn = true;
						}
					}

					if (!torn)
					{
						float shade = 1f - 0.12f * Mathf.Abs(off) / Mathf.Max(1f, half);

						// A slanted band every 7 px, offset by distance from the midrib, is
						// darkened 7% to suggest side veins.
						if ((y + (int)(Mathf.Abs(off) * 0.6f)) % 7 == 0)
						{
							shade *= 0.93f;
						}

						Color32 col = Mathf.Abs(off) < 1.5f ? new Color32(170, 190, 90, 255) : new Color32(78, 140, 52, 255);

						px[y * w + x] = new Color32(B(col.r * shade), B(col.g * shade), B(col.b * shade), 255);
					}
				}
			}
		}

		Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix banana frond" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return tex;
	}

	// eight curved fingers fanning out from one stem, lit on one side
	private static Texture2D BananaHandTex(int w, int h)
	{
		Color32[] px = new Color32[w * h];
		System.Random rng = new System.Random(89);
		Vector2 stem = new Vector2(w * 0.5f, h * 0.08f);

		for (int finger = 0; finger < 8; finger++)
		{
			// Spread angles run evenly from −1.25 to 1.25 radians with ±0.05 jitter. Outer fingers
			// are shorter, from 78% of h at the centre down to 66% at the ends.
			float spread = Mathf.Lerp(-1.25f, 1.25f, finger / 7f) + ((float)rng.NextDouble() - 0.5f) * 0.1f;
			float length = h * (0.78f - 0.12f * Mathf.Abs(spread) / 1.25f);
			float radius = w * 0.055f;
			Color32 col = Color32.Lerp(new Color32(158, 184, 72, 255), new Color32(224, 206, 84, 255), (float)rng.NextDouble());

			for (float s = 0f; s <= length; s++)
			{
				float t = s / length;
				// The bend grows from 0.55 to 1.0 of the spread along the finger, so each finger
				// curves farther outward. The vertical reach is scaled by 0.9.
				float bend = spread * (0.55f + 0.45f * t);
				Vector2 p = stem + new Vector2(Mathf.Sin(bend) * s, Mathf.Cos(bend) * s * 0.9f);

				for (int y = Mathf.FloorToInt(p.y - radius); y <= p.y + radius; y++)
				{
					for (int x = Mathf.FloorToInt(p.x - radius); x <= p.x + radius; x++)
					{
						// Each finger is a disc swept along its path, with a radius of 5.5% of w
						// that shrinks to 60% over the last 10% for the tip.
						if (x >= 0 && y >= 0 && x < w && y < h
							&& !(Vector2.Distance(new Vector2(x, y), p) > radius * (t > 0.9f ? 0.6f : 1f)))
						{
							// Pixels left of the path are brightened 6% and those right of it
							// darkened 14%. The first 8% of each finger, at the stem, is further
							// darkened to 0.7.
							float shade = x < p.x ? 1.06f : 0.86f;

							if (t < 0.08f)
							{
								shade *= 0.7f;
							}

							px[y * w + x] = new Color32(B(col.r * shade), B(col.g * shade), B(col.b * 0.95f * shade), 255);
						}
					}
				}
			}
		}

		Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "calvotix banana hand" };

		tex.SetPixels32(px);
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		tex.Apply(true, true);

		return tex;
	}
}
