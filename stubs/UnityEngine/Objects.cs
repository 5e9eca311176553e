// Stands in for the engine (UnityEngine): objects and their registry, game objects, components, the
// transform hierarchy, behaviours, cameras, renderers, colliders and rigidbodies.
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Every live object is kept in a registry; a destroyed one compares equal to null.
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int lastId;
        readonly int id;
        string objectName = "";
        internal bool destroyed;

        public Object() { id = ++lastId; Live.Add(this); }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value ?? ""; }
        public int GetInstanceID() { return id; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        // As in the engine, the object goes at the end of the frame (or after t), not at once.
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            StandIn.DestroyLater(obj, t);
        }
        // There are no scene loads in the stand-in, so every object already survives them.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            Live.Remove(this);
        }

        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }
        public override bool Equals(object other) { return (other == null || other is Object) && this == (Object)other; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag that
        /// is not defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        // Set by AnimationClip.SampleAnimation: "<clip> @<time>", so the host can show the sampled pose.
        public string StandInPose;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform(); t.gameObject = this; components.Add(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { Transform p = transform.parent; return active && (p == null || p.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Turning an object on sends no OnEnable and no pending Awake in this stub; Unity sends
        /// OnEnable to each behaviour that becomes active and enabled.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == active) return;
            List<MonoBehaviour> before = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) if (b.isActiveAndEnabled) before.Add(b);
            active = value;
            foreach (MonoBehaviour b in before) if (!b.isActiveAndEnabled) StandIn.Send(b, "OnDisable");
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>
        /// Awake is sent at once even when the object is inactive, and no OnEnable follows it;
        /// Unity holds Awake until the object is active, then calls OnEnable for an enabled
        /// behaviour.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null) { StandIn.Register(b); StandIn.Send(b, "Awake"); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T) return (T)(object)c;
            return default(T);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        // This object first, then its children depth first; inactive ones only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T) found.Add((T)(object)c);
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 1; i--) components[i].DestroyNow();
            Transform t = transform;
            t.SetParent(null, false);
            t.destroyed = true; Live.Remove(t);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject == null ? null : gameObject.transform; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        internal override string GetName() { return gameObject != null ? gameObject.name : base.GetName(); }
        internal override void SetName(string value) { if (gameObject != null) gameObject.name = value; else base.SetName(value); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        // A transform goes only with its game object.
        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            MonoBehaviour b = this as MonoBehaviour;
            if (b != null)
            {
                if (b.isActiveAndEnabled) StandIn.Send(b, "OnDisable");
                StandIn.Send(b, "OnDestroy");
                StandIn.Unregister(b);
            }
            if (gameObject != null) gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal Transform() { }
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public void SetParent(Transform parent) { SetParent(parent, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent == null ? null : parent;
            if (parentTransform != null) parentTransform.children.Add(this);
            // Only position and rotation are kept here; with worldPositionStays, Unity also
            // adjusts the local scale for the new parent, which this stub leaves unchanged.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        // True for the transform itself and for anything below the given one.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get { return on; }
            // Only OnDisable is sent in this stub; switching a behaviour on sends no OnEnable,
            // unlike Unity.
            set
            {
                if (on == value) return;
                bool was = isActiveAndEnabled; on = value;
                MonoBehaviour b = this as MonoBehaviour;
                if (b != null && was && !isActiveAndEnabled) StandIn.Send(b, "OnDisable");
                // An Animator switched back on plays its own animation again: the sampled pose ends.
                if (value && this is Animator && gameObject != null) gameObject.StandInPose = null;
            }
        }
        public bool isActiveAndEnabled { get { return on && !destroyed && gameObject != null && gameObject.activeInHierarchy; } }
    }

    // Its messages (Awake, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) are found by
    // reflection and sent by StandIn.
    public class MonoBehaviour : Behaviour
    {
        internal int creation, guiDepth;
        internal bool started;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Object o in Object.Live)
                {
                    Camera c = o as Camera;
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        /// <summary>
        /// This flag is only stored in this stub and affects nothing; in Unity, turning it off
        /// stops the renderer from drawing.
        /// </summary>
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class Collider : Component
    {
        /// <summary>
        /// This flag is only stored in this stub; in Unity, a disabled collider takes no part in
        /// collisions.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class CharacterController : Collider { }

    /// <summary>
    /// Gravity, kinematic state and velocities are only stored in this stub, and nothing moves the
    /// body, unlike Unity, whose physics moves a non-kinematic rigidbody each step.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Object.Live) if (type.IsInstanceOfType(o)) found.Add(o);
            return found.ToArray();
        }
    }
}
