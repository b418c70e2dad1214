using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObjectCache
{
    /// <summary>
    /// Per-user cache of objects kept by section and id, held in memory and saved as JSON under CacheDir,
    /// a file for each section. Changed sections are written on Dispose, and before a section is read
    /// again from disk.
    /// </summary>
    public class JsonObjectCache : IDisposable
    {
        /// <summary>
        /// MultiFile keeps each section in a file of its own in CacheDir. UseTempCache does the same in
        /// CacheDir's Temp folder, so that it never shares a file with a MultiFile cache on the same folder.
        /// </summary>
        public enum CacheMode
        {
            MultiFile,
            UseTempCache
        }

        /// <summary>
        /// Json hands out objects made anew from their JSON on every read; Memory hands out the live
        /// objects that the cache holds.
        /// </summary>
        public enum CacheObjectType
        {
            Json,
            Memory
        }

        // Strings that look like dates stay strings when a file is read back.
        static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        // Each section maps ids to their JSON, or in Memory mode to the live object once it is read.
        Dictionary<string, Dictionary<string, object>> _sections = new Dictionary<string, Dictionary<string, object>>();
        HashSet<string> _changed = new HashSet<string>();
        string _folder;
        string _name;

        public string CacheDir { get; private set; }
        public CacheObjectType ObjectType { get; set; }
        /// <summary>
        /// File names are hashed from section names with SHA-256 when set, MD5 otherwise.
        /// </summary>
        public bool fipsCompliance { get; set; }

        public JsonObjectCache(string cacheDir, CacheMode mode, string name)
        {
            this.CacheDir = cacheDir;
            this._folder = mode == CacheMode.UseTempCache ? Path.Combine(cacheDir, "Temp") : cacheDir;
            this._name = name;
        }

        /// <summary>
        /// Adds the item under its id, replacing one already there.
        /// </summary>
        public void AddObject<T>(string id, T item, string section)
        {
            GetSection(section)[id] = this.ObjectType == CacheObjectType.Json ? JToken.FromObject(item) : item;
            _changed.Add(section);
        }

        /// <summary>
        /// Returns null for an unknown id. With useCache false the section is read again from disk.
        /// </summary>
        public T GetObject<T>(string id, string section, bool useCache)
        {
            var items = useCache ? GetSection(section) : ReadSection(section);
            return items.ContainsKey(id) ? Get<T>(items, id) : default(T);
        }

        public List<T> GetObjects<T>(string section)
        {
            return GetObjects<T>(section, x => true, true);
        }

        public List<T> GetObjects<T>(string section, Func<T, bool> filter, bool useCache)
        {
            var items = useCache ? GetSection(section) : ReadSection(section);
            return items.Keys.ToList().Select(id => Get<T>(items, id)).Where(filter).ToList();
        }

        public void RemoveObject<T>(string id, string section)
        {
            if (GetSection(section).Remove(id))
                _changed.Add(section);
        }

        public void RemoveAllObjects<T>(string section)
        {
            GetSection(section).Clear();
            _changed.Add(section);
        }

        /// <summary>
        /// Empties the whole cache, in memory and on disk.
        /// </summary>
        public void ResetCache()
        {
            _sections.Clear();
            _changed.Clear();
            if (Directory.Exists(_folder))
                foreach (var file in Directory.GetFiles(_folder, _name + ".*.json"))
                    File.Delete(file);
        }

        public void Dispose()
        {
            foreach (var section in _changed.ToList())
                Save(section);
        }

        T Get<T>(Dictionary<string, object> items, string id)
        {
            var json = items[id] as JToken;
            if (json == null)
                return (T)items[id];

            var item = json.ToObject<T>();
            if (this.ObjectType == CacheObjectType.Memory)
                items[id] = item;
            return item;
        }

        Dictionary<string, object> GetSection(string section)
        {
            Dictionary<string, object> items;
            if (!_sections.TryGetValue(section, out items))
                _sections[section] = items = ReadSection(section);
            return items;
        }

        Dictionary<string, object> ReadSection(string section)
        {
            if (_changed.Contains(section))
                Save(section);

            var items = new Dictionary<string, object>();
            var file = FileName(section);
            if (File.Exists(file))
                foreach (var pair in JsonConvert.DeserializeObject<JObject>(File.ReadAllText(file), FileSettings))
                    items[pair.Key] = pair.Value;
            return items;
        }

        void Save(string section)
        {
            var json = new JObject();
            foreach (var pair in _sections[section])
                json[pair.Key] = pair.Value as JToken ?? JToken.FromObject(pair.Value);

            Directory.CreateDirectory(_folder);
            File.WriteAllText(FileName(section), json.ToString(Formatting.None));
            _changed.Remove(section);
        }

        string FileName(string section)
        {
            using (HashAlgorithm hash = this.fipsCompliance ? SHA256.Create() : MD5.Create())
                return Path.Combine(_folder, _name + "." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(section))).Replace("-", "") + ".json");
        }
    }
}
