// Stand-in for the engine's own player loop and scene loading; not Unity API. The example host
// and the tests drive the stand-in engine through it: a frame, a scene load, a clean slate.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal readonly string name;

        internal SceneData(string name)
        {
            this.name = name;
        }
    }

    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly SceneData dontDestroyScene = new SceneData("DontDestroyOnLoad");
        internal static SceneData activeScene = new SceneData("");
        internal static int frame;
        internal static double time;

        /// <summary>Update, the coroutines that are due, LateUpdate, then the destroys of the frame.</summary>
        public static void RunFrame(float deltaTime)
        {
            frame++;
            time += deltaTime;
            Time.unscaledDeltaTime = deltaTime;

            SendToLive("Update");
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (!coroutine.Finished && coroutine.Due)
                    coroutine.Step();
            }
            coroutines.RemoveAll(c => c.Finished);
            SendToLive("LateUpdate");

            while (pendingDestroys.Count > 0)
            {
                Object obj = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// <summary>
        /// Destroys the active scene's objects (not those kept with DontDestroyOnLoad), lets fill
        /// create the new scene's objects, then raises SceneManager.sceneLoaded.
        /// </summary>
        public static void LoadScene(string name, Action fill)
        {
            // The new scene replaces the old at once here, while Unity's SceneManager.LoadScene
            // completes the load in the next frame.
            foreach (GameObject root in RootsOf(activeScene))
                DestroyNow(root);
            activeScene = new SceneData(name);
            fill?.Invoke();
            SceneManager.RaiseSceneLoaded(new Scene(activeScene));
        }

        /// <summary>Destroys every object, prefabs and kept ones included, and clears the engine's state.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(g => g.transform.parent == null).ToList())
                DestroyNow(go);
            objects.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            Shader.globals.Clear();
            frame = 0;
            time = 0;
            Time.unscaledDeltaTime = 0;
            activeScene = new SceneData("");
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !pendingDestroys.Contains(obj))
                pendingDestroys.Add(obj);
        }

        internal static List<GameObject> RootsOf(SceneData scene) =>
            objects.Where(g => g.ownScene == scene && g.transform.parent == null).ToList();

        private static void SendToLive(string message)
        {
            foreach (MonoBehaviour behaviour in objects.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
            {
                if (behaviour.live)
                    behaviour.Send(message);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj == null)
                return;

            if (obj is Component component && !(obj is Transform))
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.enabled = false;
                    behaviour.SendDestroy();
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }

            GameObject go = obj as GameObject ?? ((Component)obj).gameObject;
            List<GameObject> tree = go.SelfAndDescendants().ToList();
            foreach (GameObject g in tree)
                g.dying = true;
            go.RefreshTree();
            foreach (MonoBehaviour behaviour in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                behaviour.SendDestroy();

            go.transform.Attach(null);
            foreach (GameObject g in tree)
            {
                g.destroyed = true;
                g.components.ForEach(c => c.destroyed = true);
                objects.Remove(g);
            }
        }
    }
}
