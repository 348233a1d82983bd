// Stand-in of the Unity engine, written from the plug-in's calls: renderers, MeshFilter, lights,
// cameras, TextMesh and fonts, LOD groups and rigidbodies. They keep their values and draw nothing.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only Spot and Point exist here, at Unity's own numbers; Unity also has Directional (1) and
    /// area kinds.
    /// </summary>
    public enum LightType
    {
        Spot = 0,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        ForcePixel = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerRight = 8
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool ownMaterial;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0)
                    mats = new Material[1];
                mats[0] = value;
                ownMaterial = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set
            {
                mats = value != null ? (Material[])value.Clone() : new Material[0];
                ownMaterial = false;
            }
        }

        // The first read gives the renderer its own copy of the material, as Unity does.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null)
                    return null;
                if (!ownMaterial)
                {
                    Material copy = new Material(shared) { name = shared.name + " (Instance)" };
                    mats[0] = copy;
                    ownMaterial = true;
                }
                return mats[0];
            }
            set => sharedMaterial = value;
        }

        // The world box round the local box, or a point at the transform when there is none.
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalBounds();
                if (local == null)
                    return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, local.Value);
            }
        }

        internal virtual Bounds? LocalBounds() => null;

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            Vector3 half = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, half * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : (Bounds?)null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds? LocalBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// The aspect stays a fixed 16/9 until it is set; Unity works it out from the screen or
        /// target size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public int cullingMask { get; set; } = -1;

        // The first enabled camera tagged MainCamera.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// This stub never raises this event; Unity raises it when a font's glyph texture is
        /// rebuilt.
        /// </summary>
        public static event Action<Font> textureRebuilt;

        public Font()
        {
            material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
        }

        public Material material { get; set; }

    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;

        // Unity gives a TextMesh its MeshRenderer.
        internal override void OnAdded() => go.Require<MeshRenderer>();
    }

    public struct LOD
    {
        /// <summary>
        /// These fields are internal here, so the plug-in can fill them only through the
        /// constructor; Unity's LOD fields are public.
        /// </summary>
        internal float screenRelativeTransitionHeight;
        internal Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        /// <summary>
        /// Neither the reference point nor the size can be read from outside here; Unity exposes
        /// them as localReferencePoint and size.
        /// </summary>
        private Vector3 referencePoint;
        private float groupSize = 1f;

        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();

        // The group's box is the one round all its renderers, in the group's own space.
        public void RecalculateBounds()
        {
            Renderer[] all = lods.Where(l => l.renderers != null).SelectMany(l => l.renderers).Where(r => r != null).ToArray();
            if (all.Length == 0)
            {
                referencePoint = Vector3.zero;
                groupSize = 1f;
                return;
            }
            Bounds b = all[0].bounds;
            foreach (Renderer r in all)
                b.Encapsulate(r.bounds);
            referencePoint = transform.InverseTransformPoint(b.center);
            groupSize = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z));
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Setting this moves the transform at once. Unity moves a body's transform only after the
        /// next physics step, and nothing here simulates physics.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }
}
