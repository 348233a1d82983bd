// Stand-in of the Unity engine, written from the plug-in's calls: GameObject and Component, with the
// components' look-ups and SetActive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool activeSelfFlag = true;
        internal int sceneIndex;
        private string tagName = "Untagged";
        private int layerIndex;

        public GameObject(string name)
        {
            this.name = name;
            sceneIndex = Engine.activeScene;
            tr = new Transform();
            tr.go = this;
            components.Add(tr);
            Engine.AddRoot(tr);
        }

        // A copy made by Instantiate: its Transform is set up by the copier.
        internal GameObject(GameObject original)
        {
            name = original.name;
            activeSelfFlag = original.activeSelfFlag;
            tagName = original.tagName;
            layerIndex = original.layerIndex;
            sceneIndex = original.sceneIndex;
        }

        public Transform transform => tr;
        public GameObject gameObject => this;

        public int layer
        {
            get => layerIndex;
            set
            {
                if (value < 0 || value > 31)
                    throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                layerIndex = value;
            }
        }

        public string tag
        {
            get => tagName;
            // Any name is taken as a tag here. Unity throws for a tag not defined in the project's
            // tag list, so code that works here may fail in the game.
            set => tagName = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => tagName == tag;

        public bool activeSelf => activeSelfFlag;

        // Objects outside every scene (the game's prefabs) are never active in it.
        public bool activeInHierarchy
        {
            get
            {
                Transform t = tr;
                for (; ; t = t.parentTr)
                {
                    if (!t.go.activeSelfFlag)
                        return false;
                    if (t.parentTr == null)
                        return t.go.sceneIndex != Engine.NoScene;
                }
            }
        }

        public UnityEngine.SceneManagement.Scene scene => new UnityEngine.SceneManagement.Scene(tr.root.go.sceneIndex);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value)
                return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            if (activeInHierarchy != before)
                Engine.ActiveChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            if (destroyed)
                throw new InvalidOperationException("The GameObject '" + name + "' has been destroyed but you are still trying to add a component to it.");
            if (componentType == typeof(Transform))
                return tr;
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour mb)
                Engine.BehaviourAdded(mb);
            return c;
        }

        // A component that another needs and that Unity adds along with it.
        internal T Require<T>() where T : Component
        {
            T have = GetComponent<T>();
            return have != null ? have : AddComponent<T>();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed)
                    found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Engine.Collect(tr, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Engine.Collect(tr, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parentTr)
            {
                if (!includeInactive && !t.go.activeInHierarchy)
                    continue;
                T c = t.go.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default;
        }

        // By name, or by a path from a root ("a/b/c", or "/a/b/c"); only active objects are found.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (name.IndexOf('/') >= 0)
            {
                string[] parts = name.TrimStart('/').Split('/');
                foreach (Transform root in Engine.SceneRoots())
                {
                    Transform t = FindPath(root, parts, 0);
                    if (t != null)
                        return t.go;
                }
                return null;
            }
            foreach (Transform root in Engine.SceneRoots())
            {
                Transform t = FindNamed(root, name);
                if (t != null)
                    return t.go;
            }
            return null;
        }

        private static Transform FindPath(Transform t, string[] parts, int i)
        {
            if (t.go.destroyed || !t.go.activeSelfFlag || t.go.name != parts[i])
                return null;
            if (i == parts.Length - 1)
                return t;
            foreach (Transform c in t.children.ToArray())
            {
                Transform f = FindPath(c, parts, i + 1);
                if (f != null)
                    return f;
            }
            return null;
        }

        private static Transform FindNamed(Transform t, string name)
        {
            if (t.go.destroyed || !t.go.activeSelfFlag)
                return null;
            if (t.go.name == name)
                return t;
            foreach (Transform c in t.children.ToArray())
            {
                Transform f = FindNamed(c, name);
                if (f != null)
                    return f;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.tr;

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        internal override string GetName() => go != null ? go.name : base.GetName();

        internal override void SetName(string value)
        {
            if (go != null)
                go.name = value;
            else
                base.SetName(value);
        }

        // Called once the component sits on its GameObject, before Awake.
        internal virtual void OnAdded()
        {
        }

        // Called on a copy made by Instantiate, once the whole copied tree is built.
        internal virtual void OnCloned()
        {
        }

        public bool CompareTag(string tag) => go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }
}
