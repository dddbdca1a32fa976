// Stand-in for the Unity engine: only the members that the Part scripts call, plus
// Engine.Frame, the one call by which the host plays a frame. Behaviours get Awake, OnEnable and
// Update by name as Unity does; coroutines run at once to their first yield, then one step a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 0660, 0661 // == adds Unity's destroyed-is-null rule; Equals stays identity
    public class Object
    {
        internal bool destroyed;

        public string name;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (a is null ? b.destroyed : b is null && a.destroyed);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The copy keeps the original's name, unlike Unity, which appends "(Clone)". Fields are
        /// copied with MemberwiseClone, so references are shared rather than serialized.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Component
        {
            GameObject copy = original.gameObject.Clone();
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        public static void Destroy(Object obj)
        {
            // Passing a component throws an InvalidCastException here, unlike Unity, where Destroy
            // also removes a single component.
            GameObject gameObject = (GameObject)obj;
            if (gameObject.transform.parent != null)
            {
                gameObject.transform.parent.children.Remove(gameObject.transform);
            }
            // Neither OnDisable nor OnDestroy is called here, unlike Unity, which calls both on
            // destroyed behaviours.
            gameObject.Kill();
        }

        public static void DestroyImmediate(Object obj)
        {
            // Destroy already acts at once here, so this matches it, whereas in Unity Destroy is
            // deferred to the end of the frame.
            Destroy(obj);
        }

        // There are no scenes to load, so every object already survives them.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.Find(components, t => t.IsSubclassOf(typeof(Transform))) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components)
            {
                if (type != transformType)
                {
                    AddComponent(type);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        private Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
                // Start is never called in this stub, unlike Unity, which calls it before a
                // behaviour's first Update.
                Engine.Call(behaviour, "Awake");
                Engine.Call(behaviour, "OnEnable");
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T item)
                {
                    found.Add(item);
                }
            }
            foreach (Transform child in transform.children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }

        // Copies the object with its components and children; events in the copy start new and empty.
        internal GameObject Clone()
        {
            GameObject copy = (GameObject)MemberwiseClone();
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                Component clone = component.Copy();
                if (component == transform)
                {
                    copy.transform = (Transform)clone;
                    copy.transform.parent = null;
                    copy.transform.children = new List<Transform>();
                }
                copy.Attach(clone);
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Clone().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void Kill()
        {
            destroyed = true;
            foreach (Component component in components)
            {
                component.destroyed = true;
            }
            Engine.behaviours.RemoveAll(b => b.destroyed);
            foreach (Transform child in transform.children)
            {
                child.gameObject.Kill();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        internal Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(copy) is Events.UnityEventBase unityEvent)
                    {
                        field.SetValue(copy, Activator.CreateInstance(unityEvent.GetType()));
                    }
                }
            }
            return copy;
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        /// <summary>
        /// worldPositionStays is ignored because this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent != null)
            {
                this.parent.children.Remove(this);
            }
            this.parent = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        // The size is the parent's size times the anchors' span, plus sizeDelta.
        public Rect rect
        {
            get
            {
                return new Rect
                {
                    width = parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                    height = parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y
                };
            }
        }

        private Rect parentRect
        {
            get { return parent is RectTransform owner ? owner.rect : new Rect(); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size - parentRect.width * (anchorMax.x - anchorMin.x);
            }
            else
            {
                sizeDelta.y = size - parentRect.height * (anchorMax.y - anchorMin.y);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(string methodName)
        {
            IEnumerator routine = (IEnumerator)Engine.Call(this, methodName);
            if (routine.MoveNext())
            {
                Engine.coroutines.Add(new Engine.Coroutine { owner = this, name = methodName, routine = routine });
            }
        }

        public void StopCoroutine(string methodName)
        {
            Engine.coroutines.RemoveAll(c => c.owner == (object)this && c.name == methodName);
        }
    }

    public static class Engine
    {
        internal class Coroutine
        {
            public MonoBehaviour owner;
            public string name;
            public IEnumerator routine;
        }

        internal static List<Behaviour> behaviours = new List<Behaviour>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();

        internal static object Call(Component target, string method)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return info != null ? info.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null) : null;
        }

        // One frame: sets Time.deltaTime, calls Update on each live behaviour, then steps the coroutines.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (Behaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.destroyed)
                {
                    Call(behaviour, "Update");
                }
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                // Whatever a coroutine yields resumes it on the next frame, so a WaitForSeconds
                // gives no delay here, unlike Unity.
                if (coroutines.Contains(coroutine) && (coroutine.owner.destroyed || !coroutine.routine.MoveNext()))
                {
                    coroutines.Remove(coroutine);
                }
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public static Vector2 zero { get { return new Vector2(0, 0); } }

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public void Set(float newX, float newY)
        {
            x = newX;
            y = newY;
        }
    }

    public struct Rect
    {
        public float width;
        public float height;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }
}
