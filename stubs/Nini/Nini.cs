// Stand-in for the Nini configuration library (not served by NuGet here), written from its
// callers: ServiceConfigViewModel (tray program) and ServiceConfigHelper (service). An XML source
// keeps the layout <Nini><Section Name=".."><Key Name=".." Value=".."/></Section></Nini>; a
// registry source reads the values of a mapped key and saves them back as strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Nini.Config
{
    public interface IConfig
    {
        string Name { get; }
        string[] GetKeys();
        string Get(string key);
        string GetString(string key);
        string GetString(string key, string defaultValue);
        int GetInt(string key, int defaultValue);
        bool GetBoolean(string key);
        bool GetBoolean(string key, bool defaultValue);
        void Set(string key, object value);
    }

    /// <summary>A named section of keys and their text values.</summary>
    public class ConfigBase : IConfig
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigBase(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string[] GetKeys()
        {
            return values.Keys.ToArray();
        }

        public string Get(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public string GetString(string key)
        {
            return Get(key);
        }

        public string GetString(string key, string defaultValue)
        {
            return Get(key) ?? defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            string value = Get(key);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(string key)
        {
            return GetBoolean(key, false);
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            bool result;
            return bool.TryParse(Get(key), out result) ? result : defaultValue;
        }

        public void Set(string key, object value)
        {
            values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The sections of a source by name; an absent name gives null.</summary>
    public class ConfigCollection : IEnumerable<IConfig>
    {
        private readonly List<IConfig> configs = new List<IConfig>();

        public IConfig this[string name]
        {
            get { return configs.FirstOrDefault(c => c.Name == name); }
        }

        internal void Add(IConfig config)
        {
            configs.RemoveAll(c => c.Name == config.Name);
            configs.Add(config);
        }

        public IEnumerator<IConfig> GetEnumerator() { return configs.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class XmlConfigSource
    {
        private string path;

        public XmlConfigSource()
        {
            Configs = new ConfigCollection();
        }

        public ConfigCollection Configs { get; private set; }

        public IConfig AddConfig(string name)
        {
            var config = new ConfigBase(name);
            Configs.Add(config);
            return config;
        }

        /// <summary>Replaces the sections with those of the file.</summary>
        public void Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            if (root == null || root.Name != "Nini") throw new FormatException("The file is not a Nini XML file: " + path);
            Configs = new ConfigCollection();
            foreach (XElement section in root.Elements("Section"))
            {
                IConfig config = AddConfig((string)section.Attribute("Name"));
                foreach (XElement key in section.Elements("Key"))
                {
                    config.Set((string)key.Attribute("Name"), (string)key.Attribute("Value"));
                }
            }
            this.path = path;
        }

        /// <summary>Writes the sections back to the file they were loaded from.</summary>
        public void Save()
        {
            if (path == null) throw new InvalidOperationException("No file was loaded or saved by this source.");
            Save(path);
        }

        public void Save(string path)
        {
            new XDocument(new XElement("Nini",
                Configs.Select(c => new XElement("Section", new XAttribute("Name", c.Name),
                    c.GetKeys().Select(k => new XElement("Key", new XAttribute("Name", k), new XAttribute("Value", c.Get(k))))))))
                .Save(path);
            this.path = path;
        }
    }

    /// <summary>
    /// Each mapped registry key is a section named after the key's last segment.
    /// </summary>
    public class RegistryConfigSource
    {
        private readonly Dictionary<string, Tuple<RegistryKey, string>> mappings = new Dictionary<string, Tuple<RegistryKey, string>>();

        public RegistryConfigSource()
        {
            Configs = new ConfigCollection();
        }

        public ConfigCollection Configs { get; private set; }

        /// <summary>
        /// Reads the values of baseKey\path into a section; mapping the same key again reads it
        /// again. A key that does not exist gives no section.
        /// </summary>
        public void AddMapping(RegistryKey baseKey, string path)
        {
            string name = path.Split('\\').Last();
            using (RegistryKey key = baseKey.OpenSubKey(path))
            {
                if (key == null) return;
                var config = new ConfigBase(name);
                foreach (string valueName in key.GetValueNames())
                {
                    config.Set(valueName, key.GetValue(valueName));
                }
                Configs.Add(config);
            }
            mappings[name] = Tuple.Create(baseKey, path);
        }

        public void Save()
        {
            foreach (IConfig config in Configs)
            {
                Tuple<RegistryKey, string> mapping = mappings[config.Name];
                using (RegistryKey key = mapping.Item1.CreateSubKey(mapping.Item2))
                {
                    foreach (string valueName in config.GetKeys())
                    {
                        key.SetValue(valueName, config.Get(valueName));
                    }
                }
            }
        }
    }
}
