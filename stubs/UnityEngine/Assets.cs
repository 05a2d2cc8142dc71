// Stand-in for Unity's asset types and asset bundles. Missing art is a blank placeholder: a bundle
// gives a blank asset for any name it is asked for and no assets when listed.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name };
    }

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int,
    }

    public sealed class Shader : Object
    {
        public readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Shader shader;

        public Material(Shader shader) => this.shader = shader;

        public void CopyPropertiesFromMaterial(Material other)
        {
            _values.Clear();
            foreach (var pair in other._values) _values[pair.Key] = pair.Value;
        }

        private T Get<T>(string property) => _values.TryGetValue(property, out object v) && v is T t ? t : default;

        public float GetFloat(string property) => Get<float>(property);
        public void SetFloat(string property, float value) => _values[property] = value;
        public Color GetColor(string property) => Get<Color>(property);
        public void SetColor(string property, Color value) => _values[property] = value;
        public Vector4 GetVector(string property) => Get<Vector4>(property);
        public void SetVector(string property, Vector4 value) => _values[property] = value;
        public Texture GetTexture(string property) => Get<Texture>(property);
        public void SetTexture(string property, Texture value) => _values[property] = value;
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>Null when the file is missing, like Unity.</summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        public T LoadAsset<T>(string assetName) where T : Object
        {
            // Any name gives an asset here, and a GameObject request gets a fresh prefab from
            // Engine.Prefab, while Unity returns null for a name the bundle does not hold;
            // LoadAllAssets is likewise always empty, unlike Unity, which returns every matching
            // asset in the bundle.
            Object asset = typeof(T) == typeof(GameObject) ? Engine.Prefab(assetName) : (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = assetName;
            return (T)asset;
        }

        public T[] LoadAllAssets<T>() where T : Object => Array.Empty<T>();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "title" };

        /// <summary>Raised once a scene is loaded: the game builds a scene's own objects then.</summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Unloads every scene object not kept with DontDestroyOnLoad and makes the scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            // The old scene is unloaded and sceneLoaded is raised before LoadScene returns, unlike
            // Unity, where a scene loaded this way finishes loading only in the next frame.
            Engine.UnloadScene();
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
