// Stand-in of the Unity engine, written from the plug-in's calls: Behaviour, MonoBehaviour with its
// life (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and coroutines, and Time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value)
                    return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy && mb.awoken)
                    Engine.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal override Object CloneObject()
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneObject();
            copy.awoken = false;
            copy.started = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }

        // The routine runs at once up to its first yield, then once a frame after the Updates.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // On an inactive object this stub throws; Unity instead logs this error and returns
            // null. A caller here must not start routines on objects that are not active in the
            // hierarchy.
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            Coroutine c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }

        /// <summary>
        /// This is internal here, so plug-in code cannot call it, unlike Unity's public
        /// StopAllCoroutines.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
                c.Stop();
        }

        // Steps every routine once; those started during the step wait for the next frame.
        internal void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (destroyed || go == null || !go.activeInHierarchy)
                    return;
                if (!c.done && c.frame < Time.frameCount)
                    c.Advance();
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Coroutine waitingFor;
        internal bool done;
        internal int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            owner.coroutines.Remove(this);
        }

        // Runs the routine (and the routines it yields) up to its next yield.
        internal void Advance()
        {
            frame = Time.frameCount;
            if (waitingFor != null)
            {
                if (!waitingFor.done)
                    return;
                waitingFor = null;
            }
            while (stack.Count > 0 && !done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Engine.Report(ex, owner);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    if (!other.done)
                    {
                        waitingFor = other;
                        return;
                    }
                    continue;
                }
                return;
            }
            if (!done)
                Stop();
        }
    }

    public static class Time
    {
        internal static float now;
        internal static float delta;
        internal static int frames;

        public static float time => now;
        public static float deltaTime => delta;
        public static int frameCount => frames;
        public static float unscaledTime => now;

        // The host's clock: it runs with the frames the host steps.
        public static float realtimeSinceStartup => now;
    }
}
