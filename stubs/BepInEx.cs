// Stand-in for the BepInEx plugin loader: what the plugin uses of it, plainly.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID = GUID, Name = Name;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger;
        protected ConfigFile Config;

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile($"BepInEx/config/{info.GUID}.cfg");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value;
    }

    // Reads "[Section]" and "Key = value" lines; a missing file or key leaves the default.
    public class ConfigFile(string path)
    {
        /// <summary>
        /// This only reads the file, unlike BepInEx, whose Bind also writes a missing entry with
        /// its default and description back to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            string current = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (line.Trim().StartsWith('['))
                    current = line.Trim(' ', '[', ']');
                else if (current == section && line.Split('=') is [var name, var value] && name.Trim() == key)
                    entry.Value = (T)Convert.ChangeType(value.Trim(), typeof(T));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string source)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}
