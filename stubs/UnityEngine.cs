/*
 * Stand-in for the Unity engine, which is not served here. It keeps the live objects, calls
 * Awake, Start, Update, OnGUI and OnDestroy on behaviours as Unity does, and steps coroutines,
 * with WaitForSeconds measured on its own clock. The host runs one frame with Engine.Step and
 * feeds key presses and typed text in through Input. Drawing and sound go to no screen or
 * device: GUI.Drawn keeps the last frame's labels and AudioSource.Played the clips played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name = "";

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Destruction, OnDestroy included, takes effect at once here, where Unity defers it to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj.destroyed) return;
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.components.ToList()) Destroy(component);
            if (obj is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
        }

        /// <summary>
        /// Gives the earliest-created live object of the type.
        /// </summary>
        public static T? FindObjectOfType<T>() where T : Object
        {
            return Live.OfType<T>().FirstOrDefault();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) { return !(a == b); }
        public override bool Equals(object? other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Runs the routine up to its first yield now, and the rest in later frames.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeAt;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        // Returns false once the routine has finished.
        internal bool Step()
        {
            if (Time.time < resumeAt) return true;
            if (!routine.MoveNext()) return false;
            // Any other yielded value, a Coroutine included, resumes the next frame, so a nested
            // routine is not waited for as in Unity.
            if (routine.Current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // The stand-in's frame loop, which the host calls in place of the engine's own.
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => b != null))
            {
                if (!behaviour.started) { behaviour.started = true; behaviour.Call("Start"); }
                behaviour.Call("Update");
            }
            foreach (var behaviour in behaviours.Where(b => b != null))
                foreach (var coroutine in behaviour.coroutines.ToList())
                    if (!coroutine.Step()) behaviour.coroutines.Remove(coroutine);
            GUI.Drawn.Clear();
            foreach (var behaviour in behaviours.Where(b => b != null)) behaviour.Call("OnGUI");
            Input.Clear();
        }

        // Destroys every object, as unloading the scene would.
        public static void Reset()
        {
            foreach (var obj in Object.Live.ToList()) Object.Destroy(obj);
            AudioSource.Played.Clear();
        }
    }

    public static class Time
    {
        /// <summary>
        /// A settable field that only Engine.Step advances; in Unity Time.time is read-only.
        /// </summary>
        public static float time;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static string inputString { get; private set; } = "";

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        // Host side: a key pressed or text typed during the next frame.
        public static void Press(KeyCode key) { down.Add(key); }
        public static void Type(string text) { inputString += text; }

        internal static void Clear()
        {
            down.Clear();
            inputString = "";
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Slash = 47,
        T = 116,
    }

    public static class Random
    {
        private static System.Random source = new System.Random();
        /// <summary>
        /// Never 1 here, since NextDouble stays below 1; Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
        public static void InitState(int seed) { source = new System.Random(seed); }
    }

    /// <summary>
    /// Record equality compares exactly, where Unity's == on vectors and colors allows a small
    /// tolerance.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt(Dot(a - b)); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        private static float Dot(Vector3 v) { return v.x * v.x + v.y * v.y + v.z * v.z; }
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public static class Screen
    {
        /// <summary>
        /// Fixed, settable values here; in Unity these report the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    // An orthographic camera, one world unit to one pixel, centred on the camera's position.
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any live camera counts here; Unity's Camera.main needs the MainCamera tag.
        /// </summary>
        public static Camera? main => FindObjectOfType<Camera>();

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var offset = position - transform.position;
            return new Vector3(Screen.width / 2f + offset.x, Screen.height / 2f + offset.y, offset.z);
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static readonly List<(Rect Position, string Text, Color Color)> Drawn = new List<(Rect, string, Color)>();

        public static void Label(Rect position, string text) { Drawn.Add((position, text, color)); }
    }

    public sealed class AudioClip : Object
    {
        public float[] samples = Array.Empty<float>();
        public int frequency;
        /// <summary>
        /// Samples of all channels are stored together, so a stereo clip reports twice its length
        /// here; Unity divides samples per channel by the frequency.
        /// </summary>
        public float length => (float)samples.Length / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public static readonly List<(AudioClip Clip, float Volume)> Played = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale) { Played.Add((clip, volumeScale)); }
    }
}
