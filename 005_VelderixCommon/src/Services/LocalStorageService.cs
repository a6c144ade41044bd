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
        Task SetAsync<T>(string name, T value);
        Task DeleteAsync(string oName);
        void Clear();
    }

    public class LocalStorageService : ILocalStorageService
    {
        private ConcurrentDictionary<string, string> _list;
        static string fileName => Path.Combine(Consts.AppDataFolder, "settings.json");

        public LocalStorageService()
        {
            try
            {
                if (File.Exists(fileName))
                {
                    // Each value is kept as its own JSON string, so the file is a JSON object of
                    // JSON texts. A missing, unreadable or malformed file leaves _list null and
                    // starts empty.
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
                    return await Task.FromResult(JsonConvert.DeserializeObject<T>(value));
                }
                catch (Exception)
                {
                }
            }
            return default(T);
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

        }

        void Save()
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(_list));
        }

        public void Clear()
        {
            _list = new ConcurrentDictionary<string, string>();
        }
    }
}
