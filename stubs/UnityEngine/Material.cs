// Stand-in of the Unity engine, written from the plug-in's calls: Shader (by name) and Material
// keeping its properties by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // The properties of Unity's built-in shaders that the plug-in asks about; a shader the
        // stand-in does not know has only what its materials are given.
        private static readonly Dictionary<string, string> builtIn = new Dictionary<string, string>
        {
            { "Standard", "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite" },
            { "Legacy Shaders/Particles/Additive", "_TintColor _MainTex _InvFade" },
            { "Particles/Additive", "_TintColor _MainTex _InvFade" },
            { "Mobile/Particles/Additive", "_MainTex" },
            { "UI/Default", "_MainTex _Color _StencilComp _Stencil _StencilOp _StencilWriteMask _StencilReadMask _ColorMask _UseUIAlphaClip _ClipRect _TextureSampleAdd unity_GUIZTestMode" },
            { "Sprites/Default", "_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha" },
            { "Unlit/Texture", "_MainTex" },
            { "Legacy Shaders/Transparent/Cutout/VertexLit", "_Color _SpecColor _Emission _Shininess _MainTex _Cutoff" },
            { "Legacy Shaders/Transparent/Cutout/Diffuse", "_Color _MainTex _Cutoff" },
            { "GUI/Text Shader", "_MainTex _Color" },
        };

        internal readonly HashSet<string> properties = new HashSet<string>();

        private Shader(string name)
        {
            this.name = name;
            if (builtIn.TryGetValue(name, out string list))
                properties.UnionWith(list.Split(' '));
        }

        // One shader per name, made the first time it is asked for.
        public static Shader Find(string name)
        {
            if (name == null)
                return null;
            // Unity's Shader.Find gives null for a name no shader has, but this stub makes a
            // shader for every non-null name, with no properties unless the name is one of the
            // built-ins above.
            if (!found.TryGetValue(name, out Shader s) || s == null)
                found[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        private Shader materialShader;
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, int> ints = new Dictionary<string, int>();
        private Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null)
                throw new ArgumentNullException("shader", "Creating a material requires a shader.");
            materialShader = shader;
        }

        public Material(Material source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            CopyFrom(source);
            name = source.name;
        }

        private void CopyFrom(Material source)
        {
            materialShader = source.materialShader;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            ints = new Dictionary<string, int>(source.ints);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            textures = new Dictionary<string, Texture>(source.textures);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            scales = new Dictionary<string, Vector2>(source.scales);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        internal override Object CloneObject()
        {
            Material copy = (Material)base.CloneObject();
            copy.CopyFrom(this);
            return copy;
        }

        public Shader shader
        {
            get => materialShader;
            set
            {
                if (value != null)
                    materialShader = value;
            }
        }

        // -1 leaves the queue to the shader, which is the opaque queue here.
        public int renderQueue
        {
            // Unity returns the shader's own queue for -1, which is 3000 for transparent shaders
            // such as Sprites/Default, but here every shader gives 2000.
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>
        /// Unity answers from the shader alone, but this stub also says yes for any name a value
        /// was set under, whatever the shader.
        /// </summary>
        public bool HasProperty(string name) =>
            (materialShader != null && materialShader.properties.Contains(name))
            || colors.ContainsKey(name) || floats.ContainsKey(name) || ints.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name);

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        private Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
            ints.Remove(name);
        }

        /// <summary>
        /// A property never set gives 0 here, where Unity gives the shader's default, such as 0.5
        /// for Standard's _Glossiness.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : ints.TryGetValue(name, out int i) ? i : 0f;

        public void SetInt(string name, int value)
        {
            ints[name] = value;
            floats.Remove(name);
        }

        public void SetVector(string name, Vector4 value) => vectors[name] = value;

        public void SetTexture(string name, Texture value) => textures[name] = value;
        private Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        private Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 o) ? o : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        private Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 s) ? s : Vector2.one;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }
}
