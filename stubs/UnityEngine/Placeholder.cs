namespace UnityEngine {
 public class Object {}
 public class Component : Object {}
 public struct Bounds {}
 public struct Color {}
 public struct Color32 {}
 public struct Matrix4x4 {}
 public struct Quaternion {}
 public struct Ray {}
 public struct RaycastHit {}
 public struct Rect {}
 public struct Vector2 {}
 public struct Vector2Int {}
 public struct Vector3 {}
 public struct Vector4 {}
 public class AssetBundle : Object {}
 public class BoxCollider : Collider {}
 public class CharacterController : Collider {}
 public class Collider : Component {}
 public class DetailPrototype : System.Object {}
 public class Font : Object {}
 public class GameObject : Object {}
 public class Light : Component {}
 public class Material : Object {}
 public class Mesh : Object {}
 public class MeshCollider : Collider {}
 public class MeshFilter : Component {}
 public class MonoBehaviour : Component {}
 public class ParticleSystem : Component {}
 public class Renderer : Component {}
 public class Shader : Object {}
 public class Terrain : Component {}
 public class TerrainData : Object {}
 public class TerrainLayer : Object {}
 public class TextMesh : Component {}
 public class Texture2D : Object {}
 public class Transform : Component {}
 public class Debug : System.Object {}
 public class Camera : Component {}
}
namespace UnityEngine.SceneManagement { internal class _P {} }
namespace UnityEngine.Rendering { internal class _P {} }
