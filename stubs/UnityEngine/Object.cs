// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject). Plain code written from the plugin's calls: the truth
// rule for destroyed objects, cloning, destruction and the lifecycle messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model for tests: a destroyed flag makes objects test false and
    /// equal null, GameObjects hold components in a transform tree, and MonoBehaviours get
    /// lifecycle messages by reflection and advance coroutines only when stepped.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        private static bool Alive(Object value)
        {
            return !ReferenceEquals(value, null) && !value.destroyed;
        }

        // A destroyed object tests false and equals null, as in the engine.
        public static implicit operator bool(Object value)
        {
            return Alive(value);
        }

        public static bool operator ==(Object left, Object right)
        {
            return Alive(left) || Alive(right) ? ReferenceEquals(left, right) : true;
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            return copy;
        }

        /// <summary>
        /// Components are shallow copies, so references into the original hierarchy are not
        /// remapped to the copy as Unity does, and Awake reaches every behaviour, inactive ones
        /// included, with no OnEnable.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = GameObject.Clone(original, null, false);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeHierarchy();
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent and the object
        /// leaving the scene list immediately, while Unity defers Object.Destroy until after the
        /// current frame's update.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject) gameObject.DestroyHierarchy();
            else if (target is Component component) component.DestroyComponent();
            else target.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.scene.ToArray())
                if (gameObject.activeInHierarchy)
                    foreach (Component component in gameObject.components)
                        if (component is T match) found.Add(match);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        // Live objects of the scene, in creation order. Prefabs (assets) are not in it.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool asset;
        private bool activeSelf = true;

        public Transform transform { get; private set; }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components) : this(name, false, components)
        {
        }

        // An asset is a prefab: it is never in the scene and its components get no messages.
        internal GameObject(string name, bool asset, params Type[] components)
        {
            this.name = name;
            this.asset = asset;
            Type transformType = Array.Find(components, type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(transform);
            if (!asset) scene.Add(this);
            foreach (Type type in components)
                if (type != transformType) AddComponent(type);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!asset && component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in components)
                if (component is T match) found.Add(match);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Only the flag changes: no OnEnable, OnDisable or Awake is sent, unlike Unity's
        /// SetActive.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        internal static GameObject Clone(GameObject original, Transform parent, bool asset)
        {
            GameObject copy = new GameObject(original.name, asset, original.transform.GetType());
            copy.activeSelf = original.activeSelf;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                Component clone = (Component)component.CloneObject();
                if (clone is MonoBehaviour behaviour) behaviour.ResetState();
                copy.Attach(clone);
            }
            foreach (Transform child in original.transform.children.ToArray()) Clone(child.gameObject, copy.transform, asset);
            return copy;
        }

        internal void AwakeHierarchy()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Awaken();
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            transform.SetParent(null, true);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component component in components.ToArray()) component.DestroyComponent();
            destroyed = true;
            scene.Remove(this);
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

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        private Transform parentTransform;

        /// <summary>
        /// World position is the parents' local positions summed, ignoring parent rotation and
        /// scale, and rotation is a plain field not tied to the parent, while Unity composes both
        /// through the parent chain.
        /// </summary>
        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.position + localPosition : localPosition;
            set => localPosition = parentTransform != null ? value - parentTransform.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current.parentTransform)
                if (current == ancestor) return true;
            return false;
        }

        /// <summary>
        /// Matches a direct child by exact name only, while Unity's Transform.Find also accepts a
        /// path separated by slashes.
        /// </summary>
        public Transform Find(string childName)
        {
            return children.Find(child => child.gameObject.name == childName);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public class Behaviour : Component
    {
        private bool enabledState = true;

        /// <summary>
        /// OnEnable and OnDisable go out whenever the behaviour has been awakened, even on an
        /// inactive GameObject, where Unity would send neither.
        /// </summary>
        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                if (this is MonoBehaviour behaviour && behaviour.awake) behaviour.SendMessage(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledState && !destroyed && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;
        internal float resumeAt;
        internal int resumeFrame;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awake, started;

        internal void ResetState()
        {
            coroutines = new List<Coroutine>();
            awake = started = false;
        }

        internal void Awaken()
        {
            if (awake) return;
            awake = true;
            SendMessage("Awake");
        }

        // Calls a lifecycle method (public or private, on this type or a base type) by its name;
        // an exception is logged and does not stop the caller, as in the engine.
        internal void SendMessage(string methodName)
        {
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue((GetType(), methodName), out method))
                {
                    for (Type type = GetType(); type != null && method == null; type = type.BaseType)
                        method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(GetType(), methodName)] = method;
                }
            }
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        /// <summary>
        /// There is no check that the GameObject is active, which Unity requires, and every yield
        /// other than WaitForSecondsRealtime, nested coroutines included, just waits one frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutines.Contains(coroutine) && Time.frameCount >= coroutine.resumeFrame && Time.unscaledTime >= coroutine.resumeAt)
                    Step(coroutine);
        }

        private void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                more = false;
            }
            if (!more)
            {
                coroutines.Remove(coroutine);
                return;
            }
            // null waits for the next frame; WaitForSecondsRealtime for unscaled seconds too.
            coroutine.resumeFrame = Time.frameCount + 1;
            coroutine.resumeAt = coroutine.routine.Current is WaitForSecondsRealtime wait
                ? Time.unscaledTime + wait.seconds
                : 0f;
        }

        internal override void DestroyComponent()
        {
            if (awake && !destroyed)
            {
                if (isActiveAndEnabled) SendMessage("OnDisable");
                SendMessage("OnDestroy");
            }
            coroutines.Clear();
            base.DestroyComponent();
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public static class Debug
    {
        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
