// Stand-in for the Unity engine, TMPro and Unity's Localization.
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name, parent) { activeSelf = original.activeSelf };
            foreach (Component component in original.components.Skip(1))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform)
                Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// Only removes a component, and does so at once. Unity defers destruction to the end of
        /// the frame and also destroys GameObjects, which this stub ignores.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
                component.gameObject.components.Remove(component);
        }
    }

    public class GameObject : Object
    {
        public string name;
        public bool activeSelf = true;
        public Scene scene;
        public Transform transform;
        internal List<Component> components = new();

        /// <summary>
        /// The second parameter is a parent Transform. Unity's constructor takes component types
        /// there instead.
        /// </summary>
        public GameObject(string name, Transform parent = null)
        {
            this.name = name;
            scene = parent?.gameObject.scene ?? SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
            transform.parent = parent;
            (parent ?? scene.root).children.Add(transform);
        }

        public static GameObject Find(string path) => SceneManager.GetActiveScene().root.Find(path)?.gameObject;

        public void SetActive(bool value) => activeSelf = value;

        // As in the engine, a new component's Awake runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            includeInactive || gameObject.activeSelf
                ? gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : [];
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        public Transform parent;
        internal List<Transform> children = new();

        public Transform Find(string path) =>
            path.Split('/').Aggregate(this, (found, name) => found?.children.Find(c => c.name == name));

        public void SetAsFirstSibling()
        {
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }
}

namespace UnityEngine.SceneManagement
{
    public class Scene
    {
        public string name;
        internal Transform root = new();
    }

    // The loaded scene replaces the one before, with its objects.
    public static class SceneManager
    {
        private static Scene active = new();
        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The stub loads at once and raises sceneLoaded with only the scene. Unity finishes
        /// loading in a later frame and also passes a LoadSceneMode.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(active = new Scene { name = sceneName });
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub has no members. Unity's Button has an onClick event and interactable state.
    /// </summary>
    public class Button : MonoBehaviour { }
}

namespace UnityEngine.Localization
{
    public record Locale(LocaleIdentifier Identifier);
    public record struct LocaleIdentifier(string Code);
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// <summary>
        /// This is a plain field here, so setting it raises no change event. Unity's Localization
        /// setter notifies SelectedLocaleChanged listeners.
        /// </summary>
        public static Locale SelectedLocale;
    }
}

namespace UnityEngine.Localization.PropertyVariants
{
    public class GameObjectLocalizer : MonoBehaviour { }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
    }
}
