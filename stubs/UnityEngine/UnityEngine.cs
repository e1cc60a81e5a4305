// Stand-in of the Unity engine: not the engine, only the members that the scripts and the
// example call, so that they build and run outside Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Networking { }
namespace UnityEngine.SceneManagement { }

namespace UnityEngine
{
    public class Object
    {
        // A copy of a component gets a GameObject of its own.
        public static T Instantiate<T>(T original) where T : Object
        {
            Component copy = new GameObject(((Component)(Object)original).gameObject.name + "(Clone)").AddComponent(original.GetType());
            return (T)(Object)copy;
        }

        // Takes the component off its GameObject, so it gets no more messages.
        public static void Destroy(Object obj)
        {
            Component component = (Component)obj;
            component.gameObject.components.Remove(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component { }

    public class GameObject
    {
        public string name;
        public Transform transform { get; } = new Transform();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // Calls the method of that name on every component that has one.
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                method?.Invoke(component, null);
            }
        }
    }

    public class Transform
    {
        private Transform parent;
        public Transform root { get { return parent == null ? this : parent.root; } }
        public void SetParent(Transform parent, bool worldPositionStays) { this.parent = parent; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }
}
