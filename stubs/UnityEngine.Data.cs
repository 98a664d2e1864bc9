// Stand-in for the game engine's data and asset loading (JsonUtility, Resources, AssetBundle, scenes,
// Addressables), written from the plugin's calls. JSON goes through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Like the engine: public and [SerializeField] fields only, never properties; lists are replaced, not appended to.
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var list = new List<MemberInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly
                            && !typeof(Object).IsAssignableFrom(f.FieldType) && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(), ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonConvert.DeserializeObject(json, type, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> builtin = new Dictionary<(Type, string), Object>();
        // The engine's own assets (a font, a material…): one plain instance per type and path.
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (!builtin.TryGetValue((type, path), out var o) || !o)
            {
                o = (Object)Object.NewInstance(type);
                o.name = Path.GetFileNameWithoutExtension(path);
                builtin[(type, path)] = o;
            }
            return o;
        }
    }

    // No bundle format can be read here: a missing file gives null as in the engine, a present one a bundle without assets.
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var name = Path.GetFileName(path);
            if (loaded.Any(b => b && b.name == name)) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            var bundle = new AssetBundle { name = name };
            loaded.Add(bundle);
            return bundle;
        }
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (var b in loaded.ToArray()) b.Unload(unloadAllObjects); }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.Where(b => b).ToArray();
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type) => assets.TryGetValue(name, out var a) && a && type.IsInstanceOfType(a) ? a : null;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public bool Contains(string name) => assets.ContainsKey(name);
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in assets.Values) Object.DestroyImmediate(a);
            assets.Clear(); loaded.Remove(this); Object.DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        /// <summary>
        /// Unlike the engine, which returns only the root objects of this scene, this ignores the
        /// handle and returns every parentless object not kept by DontDestroyOnLoad, whichever
        /// Scene value it is called on.
        /// </summary>
        public GameObject[] GetRootGameObjects() => GameObject.all.Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "title", handle = 1 };
        static int nextHandle = 1;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        // Stand-in only: loads a scene the way the engine does (root objects not kept by DontDestroyOnLoad are destroyed).
        public static void LoadScene(string name)
        {
            // The old roots are destroyed and activeSceneChanged fires within this call, whereas
            // the engine finishes SceneManager.LoadScene on the next frame.
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray()) Object.DestroyImmediate(go);
            var old = active;
            active = new Scene { name = name, handle = ++nextHandle };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public struct AsyncOperationHandle<TObject>
    {
        internal sealed class Op { public TObject result; public AsyncOperationStatus status; public Exception error; public bool released; }
        readonly Op op;
        internal AsyncOperationHandle(TObject result, Exception error)
        {
            // Each handle is finished when it is built, so IsDone is true at once, PercentComplete
            // stays 1 and WaitForCompletion returns without waiting, unlike real Addressables
            // loads, which complete asynchronously.
            op = new Op { result = result, error = error, status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed };
        }
        internal void Release() { if (op != null) op.released = true; }
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => Valid().status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => Valid().status;
        public TObject Result => Valid().result;
        public Exception OperationException => Valid().error;
        public float PercentComplete => 1f;
        public TObject WaitForCompletion() => Valid().result;
        Op Valid() => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // Answers from the game's asset table (RoR2.GameAssets); an unknown key fails as the real system does.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            object asset = key == null ? null : RoR2.GameAssets.Load(key.ToString(), typeof(TObject));
            if (asset is TObject t && (!(asset is Object o) || o)) return new AsyncOperationHandle<TObject>(t, null);
            return new AsyncOperationHandle<TObject>(default, new Exception($"InvalidKeyException: No Location found for Key={key}, Type={typeof(TObject)}"));
        }
        /// <summary>
        /// This only marks the handle invalid, so later use of it throws; no reference count is
        /// kept and nothing is unloaded, whereas real Addressables counts references and frees the
        /// asset when the count reaches zero.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
    }
}

// Namespaces the plugin names only in `using` lines: one placeholder type each.
namespace UnityEngine.AI { public static class NavMesh { } }
namespace UnityEngine.Events { public class UnityEvent { } }
namespace UnityEngine.Playables { public class PlayableDirector { } }
namespace UnityEngine.ResourceManagement.Exceptions { public class OperationException : System.Exception { } }
namespace UnityEngine.ResourceManagement.ExtensionMethods { public static class ResourceManagerExtensions { } }
namespace UnityEngine.ResourceManagement.ResourceLocations { public interface IResourceLocation { } }
namespace UnityEngine.ResourceManagement.ResourceProviders { public struct SceneInstance { } }
namespace UnityEngine.ResourceManagement.Util { public static class ResourceManagerConfig { } }
