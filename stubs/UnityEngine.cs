// Stand-in for Unity's UnityEngine (the engine is not rebuilt): objects with Unity's truth test, components on game
// objects (Awake on AddComponent, OnDestroy on Destroy; the host program calls Update every frame), the clock that the
// host program advances, and an immediate-mode GUI that prints one text line per control instead of rendering it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static int next;
        private readonly int id = ++next;
        private bool destroyed;

        public int GetInstanceID() => id;

        /// <summary>Unity's truth test: false for null and for a destroyed object.</summary>
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        public static void Destroy(Object value)
        {
            if (!value) return;
            value.destroyed = true;
            if (value is GameObject owner) foreach (Component component in owner.Components.ToArray()) Destroy(component);
            else value.GetType().GetMethod("OnDestroy", Any)?.Invoke(value, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public bool activeInHierarchy => this;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            type.GetMethod("Awake", Any)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
    }

    public struct Vector2
    {
        public float x, y;
    }

    public sealed class GUIStyle { }
    public sealed class GUILayoutOption { }

    /// <summary>
    /// Prints to Output while a page is drawn. Button answers true once for a queued click whose text it contains;
    /// TextField answers the text queued for the label drawn right before it.
    /// </summary>
    public static class GUILayout
    {
        public static TextWriter Output = TextWriter.Null;
        public static readonly List<string> Clicks = new();
        public static readonly List<KeyValuePair<string, string>> Typed = new();
        private static string label = "";

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            label = text;
            Output.WriteLine(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            label = "";
            Output.WriteLine("[" + text + "]");
            int index = Clicks.FindIndex(click => text.Contains(click, StringComparison.Ordinal));
            if (index < 0) return false;
            Clicks.RemoveAt(index);
            return true;
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            int index = label.Length == 0 ? -1 : Typed.FindIndex(typed => label.Contains(typed.Key, StringComparison.Ordinal));
            if (index >= 0)
            {
                text = Typed[index].Value;
                Typed.RemoveAt(index);
            }
            if (text.Length > maxLength) text = text[..maxLength];
            label = "";
            Output.WriteLine("  > " + text);
            return text;
        }

        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
    }
}
