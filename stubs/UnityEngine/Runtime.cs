// Stand-in for the Unity engine's runtime services: Debug, Time, Screen, Shader globals,
// Camera, colliders, Canvas, Resources, asset bundles and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        /// <summary>
        /// Warnings, errors and exceptions print like Log here, with no severity, unlike Unity's
        /// console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);

        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub; Unity reports the actual display
        /// or window size.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    public static class Shader
    {
        internal static readonly Dictionary<string, float> globals = new Dictionary<string, float>();

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;

        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out float value) ? value : 0f;
    }

    public class Camera : Component
    {
        /// <summary>The vertical field of view, in degrees.</summary>
        public float fieldOfView = 60f;

        /// <summary>
        /// Here the first camera in the world counts as main, with no MainCamera tag check, unlike
        /// Unity.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.gameObject.InWorld);

        /// <summary>
        /// A perspective projection from the camera's position looking along +z: x and y in
        /// pixels from the screen's lower left corner, z the depth (negative behind the camera).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // Only the camera's position enters the projection and its rotation is ignored, unlike
            // Unity, which projects through the camera's full transform.
            Vector3 d = position - transform.position;
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(
                Screen.width * 0.5f + d.x * focal / d.z,
                Screen.height * 0.5f + d.y * focal / d.z,
                d.z);
        }
    }

    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds bounds => new Bounds(transform.position + center, BoundsSize);

        protected virtual Vector3 BoundsSize => size;
    }

    public class SphereCollider : Collider
    {
        public float radius;

        protected override Vector3 BoundsSize => new Vector3(2f * radius, 2f * radius, 2f * radius);
    }

    public class Canvas : Component
    {
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and loaded prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return EngineLoop.objects.OfType<T>().ToArray();
            return EngineLoop.objects.SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    /// <summary>
    /// A bundle file here is plain text, one line per object: its path from the prefab's root, a
    /// colon, then its components' type names, comma-separated. Lines starting with # are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<GameObject> roots = new List<GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;

            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string[] parts = line.Split(new[] { ':' }, 2);
                GameObject go = bundle.FindOrCreate(parts[0].Trim().Split('/'));
                foreach (string typeName in parts.Length > 1 ? parts[1].Split(',') : new string[0])
                {
                    Type type = FindComponentType(typeName.Trim());
                    if (type != null)
                        go.AddComponent(type);
                    else
                        Debug.LogWarning($"The referenced script ({typeName.Trim()}) on {go.name} is missing!");
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => roots.FirstOrDefault(r => r.name == name) as T;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                roots.ForEach(Destroy);
            roots.Clear();
        }

        private GameObject FindOrCreate(string[] path)
        {
            GameObject current = roots.FirstOrDefault(r => r.name == path[0]);
            if (current == null)
            {
                current = new GameObject(path[0], null);
                roots.Add(current);
            }
            foreach (string part in path.Skip(1))
            {
                Transform child = current.transform.Find(part);
                if (child == null)
                {
                    child = new GameObject(part, null).transform;
                    child.Attach(current.transform);
                }
                current = child.gameObject;
            }
            return current;
        }

        private static Type FindComponentType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
                })
                .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET does the parsing in this stub, so properties are filled too, unlike Unity's
        /// JsonUtility, which fills only serialized fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
