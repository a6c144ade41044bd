using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Velderix.Common.Services
{
    public interface ILocalStorageService
    {
        Task<T> GetAsync<T>(string name);
        Task<T> GetFreshAsync<T>(string name);
        Task SetAsync<T>(string name, T value);
        Task DeleteAsync(string name);
        void Clear();
    }

    public class LocalStorageService : ILocalStorageService
    {
        private ConcurrentDictionary<string, string> _list;
        private readonly string fileName;
        private readonly object fileLock = new object();

        public LocalStorageService() : this(Path.Combine(Consts.AppDataFolder, "settings.json"))
        {
        }

        public LocalStorageService(string filePath)
        {
            fileName = filePath;
            Load();
        }

        void Load()
        {
            try
            {
                if (File.Exists(fileName))
                {
                    // Each value is kept as its own JSON string, so the file is a JSON object of
                    // JSON texts. A missing, unreadable or malformed file leaves _list as it was:
                    // empty on the first load, the values already read on a later one.
                    _list = JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(File.ReadAllText(fileName));
                }
            }
            catch
            {
            }
            if (_list == null)
            {
                _list = new ConcurrentDictionary<string, string>();
            }
        }

        public async Task<T> GetAsync<T>(string name)
        {
            string value;
            if (_list.TryGetValue(name, out value))
            {
                try
                {
                    // A stored value that will not deserialize as T returns default(T), the same
                    // as an unknown name.
                    return JsonConvert.DeserializeObject<T>(value);
                }
                catch (Exception)
                {
                }
            }
            return default(T);
        }

        /// <summary>
        /// Reads the file again first, so a value that another process (the program or the Office
        /// add-in) wrote after this instance loaded is seen.
        /// </summary>
        public Task<T> GetFreshAsync<T>(string name)
        {
            Load();
            return GetAsync<T>(name);
        }

        public async Task SetAsync<T>(string name, T value)
        {
            var json = JsonConvert.SerializeObject(value);
            _list.TryGetValue(name, out string current);
            // The serialized text is compared, so setting an equal value again skips the file
            // write. For example, storing 5 twice gives "5" both times, and the file is written
            // once.
            if (current != json)
            {
                _list[name] = json;
                // The whole dictionary is rewritten on every change.
                Save();
            }
        }

        public async Task DeleteAsync(string name)
        {
            if (_list.TryRemove(name, out _))
            {
                Save();
            }
        }

        void Save()
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllText(fileName, JsonConvert.SerializeObject(_list));
            }
        }

        public void Clear()
        {
            _list = new ConcurrentDictionary<string, string>();
            Save();
        }
    }
}
