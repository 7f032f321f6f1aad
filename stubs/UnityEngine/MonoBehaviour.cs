// Stand-in for the Unity engine's MonoBehaviour: the messages Awake, OnEnable, OnDisable,
// OnDestroy, Update and LateUpdate, called as Unity calls them, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages =
            new Dictionary<(Type, string), MethodInfo>();

        private bool enabledSelf = true;
        private bool awoken;

        /// <summary>True between OnEnable and OnDisable.</summary>
        internal bool live;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                enabledSelf = value;
                Refresh();
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
                coroutine.done = true;
        }

        /// <summary>Sends Awake, OnEnable or OnDisable where the object's state now asks for it.</summary>
        internal void Refresh()
        {
            if (gameObject.InWorld && !awoken)
            {
                awoken = true;
                Send("Awake");
            }

            bool shouldLive = enabledSelf && gameObject.InWorld;
            if (shouldLive && !live)
            {
                live = true;
                Send("OnEnable");
            }
            else if (!shouldLive && live)
            {
                live = false;
                Send("OnDisable");
            }
        }

        internal void SendDestroy()
        {
            if (awoken)
                Send("OnDestroy");
        }

        /// <summary>Calls the message as the most derived class declares it, private ones included.</summary>
        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        internal override void OnCloned()
        {
            awoken = false;
            live = false;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private int wakeFrame;
        private double wakeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// Deactivating the owner's GameObject leaves its coroutines running here, unlike Unity,
        /// which stops them.
        /// </summary>
        internal bool Due => owner != null && EngineLoop.frame >= wakeFrame && EngineLoop.time >= wakeTime;

        internal bool Finished => done || owner == null;

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext())
                {
                    done = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                done = true;
                Debug.LogException(ex);
                return;
            }

            wakeFrame = EngineLoop.frame + 1;
            wakeTime = routine.Current is WaitForSeconds wait ? EngineLoop.time + wait.seconds : 0.0;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
