// Stand-in of the Unity engine, written from the plug-in's calls: Object, with Destroy, Instantiate
// and the finds, and Unity's `== null` on a destroyed object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        internal int instanceId;
        internal bool destroyed;
        internal bool destroyQueued;
        private string objectName = "";

        public Object()
        {
            instanceId = ++lastId;
            Engine.Register(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);

        public override int GetHashCode() => instanceId;

        private static bool IsDead(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        // Unity destroys at the end of the frame; a delay waits that many seconds of Time.time.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj))
                return;
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so any object is destroyed; Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsDead(obj))
                return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.sceneIndex = Engine.DontDestroyScene;
        }

        // A plain object is copied member by member; Mesh, Material and Texture2D copy their data.
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Revive();
            return copy;
        }

        internal void Revive()
        {
            instanceId = ++lastId;
            destroyed = false;
            destroyQueued = false;
            Engine.Register(this);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                Transform src = original is GameObject g ? g.transform : ((Component)(Object)original).transform;
                return Engine.CloneTree(original, null, src.position, src.rotation, true);
            }
            Object copy = CheckOriginal(original).CloneObject();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Transform src = SourceTransform(CheckOriginal(original));
            if (worldPositionStays)
                return Engine.CloneTree(original, parent, src.position, src.rotation, true);
            return Engine.CloneTree(original, parent, src.localPosition, src.localRotation, false);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            SourceTransform(CheckOriginal(original));
            return Engine.CloneTree(original, null, position, rotation, true);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            SourceTransform(CheckOriginal(original));
            return Engine.CloneTree(original, parent, position, rotation, true);
        }

        private static T CheckOriginal<T>(T original) where T : Object
        {
            if (IsDead(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            return original;
        }

        private static Transform SourceTransform(Object original)
        {
            if (original is GameObject g)
                return g.transform;
            if (original is Component c)
                return c.transform;
            throw new ArgumentException("Cannot instantiate " + original.GetType().Name + " with a parent or a place: it is not a GameObject or a Component.");
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Engine.LiveObjects())
                if (o is T t && Engine.InActiveScene(o))
                    return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Engine.LiveObjects())
                if (o is T t && Engine.InActiveScene(o))
                    found.Add(t);
            return found.ToArray();
        }
    }
}
