/*
 * Stand-in for the Unity engine: vectors, time, objects with a name and position, coroutines and
 * scene loading. Only what the plugin and the example host call. Time.unscaledTime is advanced
 * by the host, and coroutines run through at once, since every handle they wait on is already
 * done.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        /// <summary>Seconds since the game started, unaffected by pause; set by the host each frame.</summary>
        public static float unscaledTime { get; set; }
    }

    public class Object
    {
        public string name { get; set; } = "";
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) => this.name = name;
    }

    public class Component : Object
    {
        private Transform? _transform;

        public Transform transform => this as Transform ?? (_transform ??= new Transform());
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its end, stepping into nested routines and yielded handles.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                    StartCoroutine(inner);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public sealed class Scene
    {
        private readonly List<GameObject> _roots = new();

        internal Scene(string name) => this.name = name;

        public string name { get; }

        public GameObject[] GetRootGameObjects() => _roots.ToArray();

        internal void Add(GameObject gameObject) => _roots.Add(gameObject);
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        private static Scene _active = new("");

        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Replaces the active scene with a new, empty one and raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            _active = new Scene(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }

        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene) => scene.Add(gameObject);
    }
}
