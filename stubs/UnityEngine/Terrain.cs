// Stand-in of the Unity engine, written from the plug-in's calls: Terrain and TerrainData keeping
// heights, paint (alphamaps), detail layers and trees, with heights sampled from them.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum DetailRenderMode
    {
        /// <summary>
        /// Only Grass is declared in this stub; Unity's DetailRenderMode also has GrassBillboard
        /// and VertexLit.
        /// </summary>
        Grass = 2
    }

    /// <summary>
    /// This stub keeps only position, widthScale and prototypeIndex, while Unity's TreeInstance
    /// also carries heightScale, rotation and colours.
    /// </summary>
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
        public DetailRenderMode renderMode { get; set; } = DetailRenderMode.Grass;
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
        public float noiseSpread { get; set; } = 0.1f;
        public float bendFactor { get; set; } = 0.1f;
        public Color healthyColor { get; set; } = new Color(0.2627f, 0.9765f, 0.1647f);
        public Color dryColor { get; set; } = new Color(0.8039f, 0.7373f, 0.1020f);
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public Color specular { get; set; }
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public float normalScale { get; set; } = 1f;
    }

    public sealed class TerrainData : Object
    {
        private int heightRes = 33;
        private Vector3 terrainSize = new Vector3(1000f, 600f, 1000f);
        private float[,] heights = new float[33, 33];
        private int alphaRes = 512;
        private float[,,] alphas = new float[512, 512, 0];
        private TerrainLayer[] layers = new TerrainLayer[0];
        private int detailRes = 1024;
        private DetailPrototype[] details = new DetailPrototype[0];
        private int[][,] detailLayers = new int[0][,];
        private TreeInstance[] trees = new TreeInstance[0];
        private TreePrototype[] treeKinds = new TreePrototype[0];
        private Texture2D[] splats = new Texture2D[0];

        // A new resolution starts flat, as Unity's does.
        public int heightmapResolution
        {
            get => heightRes;
            set
            {
                // This stub only clamps to 33..4097, so a value such as 100 stays 100. Unity also
                // rounds the heightmap resolution to a power of two plus one (33, 65, 129 and so
                // on up to 4097).
                heightRes = Mathf.Clamp(value, 33, 4097);
                heights = new float[heightRes, heightRes];
            }
        }

        public Vector3 size
        {
            get => terrainSize;
            set => terrainSize = value;
        }

        // Heights 0 to 1 of size.y, indexed [y, x] from the corner (xBase, yBase).
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > heightRes || yBase + height > heightRes)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int h = heights.GetLength(0), w = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + w > heightRes || yBase + h > heightRes)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + w) + "x" + (yBase + h) + " while map size is " + heightRes + "x" + heightRes);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    this.heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }

        // The height in metres at one heightmap sample.
        public float GetHeight(int x, int y) => heights[Mathf.Clamp(y, 0, heightRes - 1), Mathf.Clamp(x, 0, heightRes - 1)] * terrainSize.y;

        // Bilinear between the four heights round (x, y), both 0 to 1 over the terrain, in metres.
        public float GetInterpolatedHeight(float x, float y)
        {
            float gx = Mathf.Clamp01(x) * (heightRes - 1), gy = Mathf.Clamp01(y) * (heightRes - 1);
            int x0 = Math.Min((int)gx, heightRes - 2), y0 = Math.Min((int)gy, heightRes - 2);
            float fx = gx - x0, fy = gy - y0;
            float h0 = heights[y0, x0] + (heights[y0, x0 + 1] - heights[y0, x0]) * fx;
            float h1 = heights[y0 + 1, x0] + (heights[y0 + 1, x0 + 1] - heights[y0 + 1, x0]) * fx;
            return (h0 + (h1 - h0) * fy) * terrainSize.y;
        }

        // The ground's normal from the slope of the interpolated heights one cell either side.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float cellX = 1f / (heightRes - 1), cellY = 1f / (heightRes - 1);
            float dx = (GetInterpolatedHeight(x + cellX, y) - GetInterpolatedHeight(x - cellX, y)) / (2f * cellX * terrainSize.x);
            float dz = (GetInterpolatedHeight(x, y + cellY) - GetInterpolatedHeight(x, y - cellY)) / (2f * cellY * terrainSize.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // The slope in degrees from level.
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        public int alphamapResolution
        {
            get => alphaRes;
            set
            {
                // This stub only clamps to 16..2048, so a value such as 300 stays 300. Unity also
                // rounds the alphamap resolution to a power of two within that range.
                alphaRes = Mathf.Clamp(value, 16, 2048);
                alphas = new float[alphaRes, alphaRes, layers.Length];
                FillFirstLayer(0);
            }
        }

        public int alphamapLayers => alphas.GetLength(2);

        // The weights as pictures, four layers to a picture (red, green, blue, alpha); the same
        // pictures each time, brought up to date.
        public Texture2D[] alphamapTextures
        {
            get
            {
                int n = (alphamapLayers + 3) / 4;
                if (splats.Length != n || splats.Any(t => t == null || t.width != alphaRes))
                    splats = Enumerable.Range(0, n).Select(i => new Texture2D(alphaRes, alphaRes, TextureFormat.RGBA32, true) { name = "SplatAlpha " + i }).ToArray();
                for (int i = 0; i < n; i++)
                {
                    Color32[] px = new Color32[alphaRes * alphaRes];
                    for (int y = 0; y < alphaRes; y++)
                    {
                        for (int x = 0; x < alphaRes; x++)
                        {
                            float[] w = new float[4];
                            for (int k = 0; k < 4 && i * 4 + k < alphamapLayers; k++)
                                w[k] = alphas[y, x, i * 4 + k];
                            px[y * alphaRes + x] = new Color(w[0], w[1], w[2], w[3]);
                        }
                    }
                    splats[i].SetPixels32(px);
                }
                return (Texture2D[])splats.Clone();
            }
        }

        // A layer added to a terrain that had none paints the whole ground, as in Unity.
        private void FillFirstLayer(int before)
        {
            if (before == 0 && layers.Length > 0)
                for (int y = 0; y < alphaRes; y++)
                    for (int x = 0; x < alphaRes; x++)
                        alphas[y, x, 0] = 1f;
        }

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])layers.Clone();
            set
            {
                TerrainLayer[] next = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                int before = layers.Length;
                float[,,] grown = new float[alphaRes, alphaRes, next.Length];
                int keep = Math.Min(before, next.Length);
                for (int y = 0; y < alphaRes; y++)
                    for (int x = 0; x < alphaRes; x++)
                        for (int l = 0; l < keep; l++)
                            grown[y, x, l] = alphas[y, x, l];
                layers = next;
                alphas = grown;
                FillFirstLayer(before);
            }
        }

        // Weights indexed [y, x, layer].
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > alphaRes || y + height > alphaRes)
                throw new ArgumentException("Invalid argument for GetAlphaMaps");
            int n = alphamapLayers;
            float[,,] result = new float[height, width, n];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < n; l++)
                        result[j, i, l] = alphas[y + j, x + i, l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int h = map.GetLength(0), w = map.GetLength(1), n = map.GetLength(2);
            if (n != alphamapLayers)
                throw new ArgumentException("Float array size wrong (layers should be " + alphamapLayers + ")");
            if (x < 0 || y < 0 || x + w > alphaRes || y + h > alphaRes)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (x + w) + "x" + (y + h) + " while map size is " + alphaRes + "x" + alphaRes);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    for (int l = 0; l < n; l++)
                        alphas[y + j, x + i, l] = map[j, i, l];
        }

        public int detailWidth => detailRes;
        public int detailHeight => detailRes;

        // A new detail resolution clears every detail layer.
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            // This stub ignores resolutionPerPatch, whereas Unity clamps it and keeps it as the
            // patch resolution of the detail map.
            detailRes = Mathf.Clamp(detailResolution, 0, 4048);
            detailLayers = new int[details.Length][,];
        }

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])details.Clone();
            set
            {
                details = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
                Array.Resize(ref detailLayers, details.Length);
            }
        }

        private int[,] DetailLayer(int layer)
        {
            if (layer < 0 || layer >= detailLayers.Length)
                throw new ArgumentException("Invalid detail layer index " + layer);
            return detailLayers[layer] ?? (detailLayers[layer] = new int[detailRes, detailRes]);
        }

        // Counts per cell indexed [y, x].
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > detailRes || yBase + height > detailRes)
                throw new ArgumentException("Trying to access out-of-bounds terrain detail information.");
            int[,] src = DetailLayer(layer);
            int[,] result = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = src[yBase + y, xBase + x];
            return result;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            int[,] dst = DetailLayer(layer);
            int h = details.GetLength(0), w = details.GetLength(1);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (yBase + y >= 0 && yBase + y < detailRes && xBase + x >= 0 && xBase + x < detailRes)
                        dst[yBase + y, xBase + x] = Mathf.Clamp(details[y, x], 0, 255);
        }

        // Prototypes are read straight from their arrays here, so there is nothing to rebuild.
        public void RefreshPrototypes()
        {
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])trees.Clone();
            set => trees = value != null ? (TreeInstance[])value.Clone() : new TreeInstance[0];
        }

        public TreePrototype[] treePrototypes
        {
            get => (TreePrototype[])treeKinds.Clone();
            set => treeKinds = value != null ? (TreePrototype[])value.Clone() : new TreePrototype[0];
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float detailObjectDensity { get; set; } = 1f;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public bool drawTreesAndFoliage { get; set; } = true;

        public static Terrain[] activeTerrains => Object.FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray();

        // The ground's height under a world point, from the terrain's own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null)
                return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 s = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / s.x, local.z / s.z);
        }

        // Changes reach nothing drawn here, so there is nothing to push.
        public void Flush()
        {
        }
    }
}
