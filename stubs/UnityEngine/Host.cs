// Stand-in of the Unity engine, written from the plug-in's calls: the engine's own state (the live
// objects, the scene roots, the frame loop) and the host's handle on it. EngineHost is not Unity's
// API: it is how the example host and the tests run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        // Advances Time and runs one frame: pending Starts, Updates, coroutines, LateUpdates, then
        // the destroys that are due.
        public static void Step(float deltaTime) => Engine.Frame(deltaTime);

        // Destroys every object and sets Time back to 0.
        public static void Reset() => Engine.Reset();

        // The live root objects, in the order they became roots.
        public static IEnumerable<GameObject> Roots => Engine.SceneRoots().Select(t => t.go).ToArray();

        // A GameObject outside every scene, as the game's prefabs are: GameObject.Find and
        // FindObjectsOfType do not see it, its scene is not valid and its behaviours do not run;
        // Instantiate makes live copies of it.
        public static GameObject NewPrefab(string name)
        {
            GameObject go = new GameObject(name);
            Engine.RemoveRoot(go.transform);
            go.sceneIndex = Engine.NoScene;
            return go;
        }

        // Presses a key: Input.GetKeyDown answers true for it during the next frame.
        public static void PressKey(KeyCode key) => Input.pressed.Add(key);

        // Adds a loaded scene holding the given root objects (the game's other scenes).
        public static Scene AddScene(string name, int buildIndex, params GameObject[] roots)
        {
            Engine.scenes.Add(new Engine.SceneData { name = name, buildIndex = buildIndex });
            int index = Engine.scenes.Count - 1;
            foreach (GameObject go in roots)
                go.transform.root.gameObject.sceneIndex = index;
            return new Scene(index);
        }
    }

    internal static class Engine
    {
        internal sealed class SceneData
        {
            internal string name;
            internal int buildIndex;
        }

        private static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<SceneData> scenes = new List<SceneData> { new SceneData { name = "main", buildIndex = 0 } };
        internal static readonly SceneData dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1 };
        internal const int DontDestroyScene = -1;
        internal const int NoScene = -2;
        internal static int activeScene;
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static void Register(Object o) => live[o.instanceId] = o;

        internal static IEnumerable<Object> LiveObjects() => live.Values.Where(o => !o.destroyed).ToArray();

        // A scene object counts when it is active; an asset always does.
        internal static bool InActiveScene(Object o)
        {
            if (o is GameObject g)
                return g.activeInHierarchy;
            if (o is Component c)
                return c.go != null && c.go.activeInHierarchy;
            return true;
        }

        internal static void AddRoot(Transform t)
        {
            if (t.go.sceneIndex != NoScene)
                roots.Add(t);
        }
        internal static void RemoveRoot(Transform t) => roots.Remove(t);
        internal static int RootIndex(Transform t) => roots.Where(r => r.go.sceneIndex == t.go.sceneIndex).ToList().IndexOf(t);
        internal static IEnumerable<Transform> SceneRoots() => roots.Where(t => !t.go.destroyed && t.go.sceneIndex != NoScene).ToArray();
        internal static int SceneOf(Transform t) => t == null ? activeScene : t.root.go.sceneIndex;

        internal static void Report(Exception ex, Object context)
        {
            if (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            // Unity sends such exceptions to its log and goes on with the next message. This stub
            // instead prints the type, message and stack trace to standard error, after unwrapping
            // the reflection wrapper so that the exception the method threw is the one reported.
            Console.Error.WriteLine(ex.GetType().FullName + ": " + ex.Message + (context != null ? " (in " + context.name + ")" : ""));
            Console.Error.WriteLine(ex.StackTrace);
        }

        // The message method of the concrete type (public or not, declared there or on a base).
        private static MethodInfo Message(Type type, string message)
        {
            if (!messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
                messages[type] = byName = new Dictionary<string, MethodInfo>();
            if (!byName.TryGetValue(message, out MethodInfo m))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                byName[message] = m;
            }
            return m;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = Message(mb.GetType(), message);
            if (m == null)
                return;
            object result;
            try
            {
                result = m.Invoke(mb, null);
            }
            catch (Exception ex)
            {
                Report(ex, mb);
                return;
            }
            // Any message that returns an IEnumerator is started as a coroutine here, Awake and
            // Update included, while Unity runs Start that way but not Awake.
            if (result is IEnumerator routine && !mb.destroyed && mb.go.activeInHierarchy)
                mb.StartCoroutine(routine);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            if (!mb.destroyed && mb.enabledFlag && mb.go.activeInHierarchy)
                Send(mb, "OnEnable");
        }

        internal static void BehaviourAdded(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.go.activeInHierarchy)
                Wake(mb);
        }

        private static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (Transform c in go.tr.children.ToArray())
                foreach (GameObject g in Subtree(c.go))
                    yield return g;
        }

        // The object went from inactive to active in the hierarchy, or back.
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (GameObject g in Subtree(go).ToArray())
            {
                if (g.destroyed || g.activeInHierarchy != nowActive)
                    continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed)
                        continue;
                    if (nowActive)
                        Wake(mb);
                    else
                    {
                        if (mb.awoken && mb.enabledFlag)
                            Send(mb, "OnDisable");
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void QueueDestroy(Object o, float when)
        {
            if (o.destroyQueued)
                return;
            o.destroyQueued = true;
            pendingDestroys.Add(new KeyValuePair<Object, float>(o, when));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed)
                return;
            if (o is GameObject go)
            {
                DestroyTree(go);
                return;
            }
            if (o is Component c)
            {
                // Unity refuses to take a Transform off its GameObject.
                if (c is Transform)
                    return;
                if (c is MonoBehaviour mb)
                    Farewell(mb, c.go != null && c.go.activeInHierarchy);
                c.go?.components.Remove(c);
            }
            Forget(o);
        }

        private static void Farewell(MonoBehaviour mb, bool active)
        {
            if (mb.awoken && active && mb.enabledFlag)
                Send(mb, "OnDisable");
            if (mb.awoken)
                Send(mb, "OnDestroy");
            mb.StopAllCoroutines();
        }

        private static void DestroyTree(GameObject go)
        {
            GameObject[] all = Subtree(go).ToArray();
            bool[] active = all.Select(g => g.activeInHierarchy).ToArray();
            for (int i = 0; i < all.Length; i++)
                foreach (Component c in all[i].components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed)
                        Farewell(mb, active[i]);
            Transform t = go.tr;
            if (t.parentTr != null)
                t.parentTr.children.Remove(t);
            else
                roots.Remove(t);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                    Forget(c);
                Forget(g);
            }
        }

        private static void Forget(Object o)
        {
            o.destroyed = true;
            live.Remove(o.instanceId);
        }

        /// <summary>
        /// Only Start, Update, coroutines and LateUpdate run in a frame here. Unity's frame also
        /// has FixedUpdate, physics, rendering and OnGUI calls, and none of them happen in this
        /// stub.
        /// </summary>
        internal static void Frame(float deltaTime)
        {
            Time.delta = deltaTime;
            Time.now += deltaTime;
            Time.frames++;
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] now = behaviours.ToArray();
            foreach (MonoBehaviour mb in now)
            {
                if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in now)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled)
                    Send(mb, "Update");
            foreach (MonoBehaviour mb in now)
                if (!mb.destroyed && mb.coroutines.Count > 0)
                    mb.StepCoroutines();
            foreach (MonoBehaviour mb in now)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled)
                    Send(mb, "LateUpdate");
            DestroyDue();
            Input.pressed.Clear();
        }

        private static void DestroyDue()
        {
            while (true)
            {
                KeyValuePair<Object, float>[] due = pendingDestroys.Where(p => p.Value <= Time.now).ToArray();
                if (due.Length == 0)
                    return;
                pendingDestroys.RemoveAll(p => p.Value <= Time.now);
                foreach (KeyValuePair<Object, float> p in due)
                    DestroyNow(p.Key);
            }
        }

        internal static void Reset()
        {
            foreach (Transform t in roots.ToArray())
                if (!t.go.destroyed)
                    DestroyNow(t.go);
            foreach (Object o in live.Values.ToArray())
                DestroyNow(o);
            live.Clear();
            roots.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            scenes.RemoveRange(1, scenes.Count - 1);
            Input.pressed.Clear();
            activeScene = 0;
            Time.now = 0f;
            Time.delta = 0f;
            Time.frames = 0;
        }

        internal static void Collect<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !t.go.activeInHierarchy)
                return;
            CollectFrom(t, includeInactive, found, firstOnly);
        }

        private static bool CollectFrom<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly)
        {
            foreach (Component c in t.go.components)
            {
                if (c is T tc && !c.destroyed)
                {
                    found.Add(tc);
                    if (firstOnly)
                        return true;
                }
            }
            foreach (Transform child in t.children.ToArray())
            {
                if (!includeInactive && !child.go.activeSelfFlag)
                    continue;
                if (CollectFrom(child, includeInactive, found, firstOnly))
                    return true;
            }
            return false;
        }

        // Copies the tree of a GameObject (or of a component's GameObject) with its components;
        // references inside the tree are pointed at the copies.
        internal static T CloneTree<T>(T original, Transform parent, Vector3 pos, Quaternion rot, bool world) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).go;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyNode(src, map);
            copy.name = src.name + "(Clone)";
            copy.sceneIndex = parent != null ? SceneOf(parent) : activeScene;
            if (parent != null)
            {
                copy.tr.parentTr = parent;
                parent.children.Add(copy.tr);
            }
            else
                roots.Add(copy.tr);
            if (world)
            {
                copy.tr.position = pos;
                copy.tr.rotation = rot;
                if (parent != null)
                {
                    Vector3 s = src.tr.lossyScale, ps = parent.lossyScale;
                    copy.tr.localScl = new Vector3(ps.x != 0f ? s.x / ps.x : s.x, ps.y != 0f ? s.y / ps.y : s.y, ps.z != 0f ? s.z / ps.z : s.z);
                }
            }
            else
            {
                copy.tr.localPos = pos;
                copy.tr.localRot = rot;
            }
            List<Component> made = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (Component c in made)
                Remap(c, map);
            foreach (Component c in made)
                c.OnCloned();
            foreach (GameObject g in Subtree(copy).ToArray())
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        behaviours.Add(mb);
                        if (g.activeInHierarchy)
                            Wake(mb);
                    }
                }
            }
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CopyNode(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(src);
            Transform t = new Transform();
            t.go = g;
            g.tr = t;
            g.components.Add(t);
            t.localPos = src.tr.localPos;
            t.localRot = src.tr.localRot;
            t.localScl = src.tr.localScl;
            map[src] = g;
            map[src.tr] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                Component cc = (Component)c.CloneObject();
                cc.go = g;
                g.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.tr.children)
            {
                GameObject cg = CopyNode(child.go, map);
                cg.tr.parentTr = t;
                t.children.Add(cg.tr);
            }
            return g;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Unity remaps references throughout its serialized data, nested serializable classes
            // included. This stub looks only at fields that hold an Object directly, in a
            // one-dimensional array or in a List, and it checks every instance field below
            // MonoBehaviour whether Unity would serialize it or not.
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o)
                    {
                        if (map.TryGetValue(o, out Object r))
                            f.SetValue(c, r);
                    }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()) && a.Rank == 1)
                    {
                        Array na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object r))
                                na.SetValue(r, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                        && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        IList nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list)
                            nl.Add(e is Object eo && map.TryGetValue(eo, out Object r) ? r : e);
                        f.SetValue(c, nl);
                    }
                }
            }
        }
    }
}
