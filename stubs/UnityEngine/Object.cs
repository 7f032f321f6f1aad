// Stand-in for the Unity engine's object model: Object, GameObject, Component and Transform,
// with Unity's null-for-destroyed comparison, deep-copy Instantiate and deferred Destroy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        private string objectName;

        /// <summary>Set once a Destroy has taken effect; from then on the object compares == null.</summary>
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            // A child object marks its whole root here, while Unity only warns for a non-root
            // object and leaves it in its scene.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            Transform root = go.transform;
            while (root.parent != null)
                root = root.parent;
            root.gameObject.ownScene = EngineLoop.dontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject;
            // Components and other objects throw here. Unity also accepts a component, copies its
            // whole GameObject and returns the copied component.
            if (source == null)
                throw new ArgumentException("Only a GameObject can be instantiated here.");

            GameObject copy = CopyTree(source);
            copy.name = source.name + "(Clone)";
            copy.ownScene = EngineLoop.activeScene;
            if (parent != null)
                copy.transform.SetParent(parent, false);
            else
                copy.RefreshTree();
            return copy as T;
        }

        internal Object CloneObject()
        {
            // Fields are copied shallowly, so a field naming an object inside the copied tree
            // still names the original's. Unity points such references at the copies.
            Object clone = (Object)MemberwiseClone();
            clone.instanceId = ++nextInstanceId;
            return clone;
        }

        private static GameObject CopyTree(GameObject source)
        {
            GameObject copy = new GameObject(source.name, null);
            copy.activeSelf = source.activeSelf;
            copy.layer = source.layer;
            copy.components.Clear();
            foreach (Component component in source.components)
            {
                Component clone = (Component)component.CloneObject();
                clone.gameObject = copy;
                clone.OnCloned();
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject).transform.Attach(copy.transform);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>The scene of a root object; children take their root's. Null for a loaded prefab.</summary>
        internal SceneData ownScene;

        /// <summary>Set while a Destroy runs, so the messages see the object as gone.</summary>
        internal bool dying;

        public int layer;

        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name) : this(name, EngineLoop.activeScene)
        {
        }

        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            ownScene = scene;
            components.Add(new Transform { gameObject = this });
            EngineLoop.objects.Add(this);
        }

        internal SceneData Scene => transform.parent != null ? transform.parent.gameObject.Scene : ownScene;

        public Transform transform => (Transform)components[0];

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool InWorld => Scene != null && !destroyed && !dying && activeInHierarchy;

        public void SetActive(bool value)
        {
            activeSelf = value;
            RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (!(transform is RectTransform) && componentType == typeof(RectTransform))
                    transform.ReplaceWith(new RectTransform { gameObject = this });
                return transform;
            }

            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Refresh();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>Brings every behaviour of this object and its children up to date with its state.</summary>
        internal void RefreshTree()
        {
            foreach (MonoBehaviour behaviour in SelfAndDescendants().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                behaviour.Refresh();
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject descendant in child.gameObject.SelfAndDescendants())
                    yield return descendant;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.SelfAndDescendants()
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>())
                .ToArray();
        }

        /// <summary>Called on a copy made by Instantiate, to drop the state it must not share.</summary>
        internal virtual void OnCloned()
        {
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 localPosition;

        public Transform parent => parentTransform;

        public Vector3 position
        {
            // World position is only the sum of local positions, while Unity's Transform also
            // applies the parents' rotation and scale.
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            SceneData scene = gameObject.Scene;
            Attach(newParent);
            if (newParent == null)
                gameObject.ownScene = scene;
            if (worldPositionStays)
                position = world;
            gameObject.RefreshTree();
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(c => c.name == part);
                if (found == null)
                    return null;
            }
            return found;
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform == null)
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        internal void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Puts another transform in this one's place, as adding a RectTransform does in Unity.</summary>
        internal void ReplaceWith(Transform replacement)
        {
            replacement.localPosition = localPosition;
            replacement.parentTransform = parentTransform;
            replacement.children = children;
            if (parentTransform != null)
                parentTransform.children[parentTransform.children.IndexOf(this)] = replacement;
            foreach (Transform child in children)
                child.parentTransform = replacement;
            gameObject.components[0] = replacement;
        }

        internal override void OnCloned()
        {
            parentTransform = null;
            children = new List<Transform>();
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);

        /// <summary>With both anchors at one point, as here, this is the rectangle's size.</summary>
        public Vector2 sizeDelta;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
                sizeDelta.x = size;
            else
                sizeDelta.y = size;
        }
    }
}
