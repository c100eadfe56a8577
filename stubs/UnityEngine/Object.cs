// Stand-in for the Unity engine (UnityEngine): objects, GameObjects, components and the frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        /// <summary>
        /// Cylinder is 0 and Cube 1 here, while in Unity they are 2 and 3, after Sphere and
        /// Capsule, so casts from numbers give other shapes.
        /// </summary>
        Cylinder,
        Cube
    }

    public class Object
    {
        private string objectName = "";
        private HideFlags objectHideFlags;
        private bool destroyed;

        public string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags
        {
            get { return objectHideFlags; }
            set { objectHideFlags = value; }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
            {
                obj.Destroy();
            }
        }

        internal virtual Object Clone()
        {
            // Any type that does not override Clone throws here, while Unity's Instantiate copies
            // any Object, and copies components together with their GameObject.
            throw new NotSupportedException("The stand-in cannot instantiate " + GetType().Name + ".");
        }

        internal virtual void Destroy()
        {
            destroyed = true;
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// This is reference equality only, so a destroyed object's Equals(null) is false here,
        /// while Unity's Equals applies the same null rule as ==.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                // Awake runs at once even when the GameObject is inactive, and OnEnable and Start
                // are never called. Unity defers Awake until the object is active and calls
                // OnEnable, then Start before the first Update.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T)
                {
                    return (T)(object)component;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        // Itself first, then every descendant, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeSelf)
            {
                return;
            }
            foreach (Component component in gameObject.components)
            {
                if (component is T)
                {
                    found.Add((T)(object)component);
                }
            }
            foreach (Transform child in gameObject.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            // Both shapes get the same box mesh from -0.5 to 0.5 and a plain Collider, while Unity
            // gives a cylinder its own mesh and a CapsuleCollider and a cube a BoxCollider.
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one * -0.5f, Vector3.one * 0.5f);
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        private void Attach(Component component)
        {
            component.Attach(this);
            components.Add(component);
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
        }

        internal override void Destroy()
        {
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Destroy();
            }
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray())
            {
                component.Destroy();
            }
            base.Destroy();
        }

        // A clone of the whole hierarchy; references into the original hierarchy point at the clones.
        internal override Object Clone()
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(map);
            copy.name = name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    for (Type type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                    {
                        // Every instance field declared below Component is copied, private and
                        // unserialized ones included, while Unity's Instantiate copies only
                        // serialized fields and leaves the rest at their defaults.
                        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), map));
                        }
                    }
                }
            }
            return copy;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name);
            copy.hideFlags = hideFlags;
            copy.activeSelf = activeSelf;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = copy.transform;
            for (int i = 1; i < components.Count; i++)
            {
                // Clones come from the constructor, which also puts a MonoBehaviour on the frame
                // list, and no Awake is called on them, while Unity runs Awake on the active
                // clones' scripts.
                Component component = (Component)Activator.CreateInstance(components[i].GetType(), true);
                copy.Attach(component);
                map[components[i]] = component;
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object obj = value as Object;
            Object mapped;
            if (!ReferenceEquals(obj, null) && map.TryGetValue(obj, out mapped))
            {
                return mapped;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length && !array.GetType().GetElementType().IsValueType; i++)
                {
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            return value;
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        internal override void Destroy()
        {
            owner.Detach(this);
            base.Destroy();
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        public MonoBehaviour()
        {
            live.Add(this);
        }

        // Host call: one frame, Update on every live, enabled MonoBehaviour that has one.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour.enabled && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Call("Update");
                }
            }
        }

        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null)
            {
                info.Invoke(this, null);
            }
        }

        internal override void Destroy()
        {
            live.Remove(this);
            base.Destroy();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform[] Children => children.ToArray();

        public Transform parent => parentTransform;

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPositionValue : parentTransform.TransformPoint(localPositionValue); }
            set { localPositionValue = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue; }
            set { localRotationValue = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScaleValue;
                Matrix4x4 local = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.Rotate(Quaternion.Inverse(localRotationValue))
                    * Matrix4x4.Translate(-localPositionValue);
                return parentTransform == null ? local : local * parentTransform.worldToLocalMatrix;
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            // Only position and rotation are kept and localScale is left as it was, while Unity
            // also adjusts the scale to keep the world scale as far as it can.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return localToWorldMatrix.MultiplyPoint3x4(point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(point);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Host call: the stand-in game registers its assets under their paths.
        public static void Register(string path, Object asset)
        {
            assets[path] = asset;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset;
            return assets.TryGetValue(path, out asset) && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }
    }
}
