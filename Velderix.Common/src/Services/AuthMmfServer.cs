using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using Newtonsoft.Json;

namespace Velderix.Common.Services
{
    /// <summary>
    /// Sign-in data the program hands to the Office add-in.
    /// </summary>
    public struct AuthData
    {
        public AuthData(string code, string authInitiator)
        {
            Code = code;
            AuthInitiator = authInitiator;
        }

        public string Code { get; set; }

        public string AuthInitiator { get; set; }
    }

    public struct SettingsData
    {
        public SettingsData(string uiLang)
        {
            UiLang = uiLang;
        }

        public string UiLang { get; set; }
    }

    /// <summary>
    /// The add-in mode chosen in a task pane: 1 or 2.
    /// </summary>
    public struct RibbonStateData
    {
        public RibbonStateData(int mode)
        {
            Mode = mode;
        }

        public int Mode { get; set; }
    }

    /// <summary>
    /// Publishes one value of each type in a named memory-mapped file ("Velderix_" + the type's
    /// name) as length-prefixed JSON, for AuthMmfClient in another process. The maps stay open as
    /// long as this instance lives.
    /// </summary>
    public class AuthMmfServer
    {
        internal const int Capacity = 64 * 1024;
        private readonly Dictionary<string, MemoryMappedFile> _files = new Dictionary<string, MemoryMappedFile>();

        internal static string MapName<T>() => "Velderix_" + typeof(T).Name;

        public void SetData<T>(T data) where T : struct
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            lock (_files)
            {
                if (!_files.TryGetValue(MapName<T>(), out var file))
                {
                    _files[MapName<T>()] = file = MemoryMappedFile.CreateOrOpen(MapName<T>(), Capacity);
                }
                using (var stream = file.CreateViewStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
            }
        }
    }

    public class AuthMmfClient : IDisposable
    {
        /// <summary>
        /// Null when nothing of this type has been published.
        /// </summary>
        public T? TryGet<T>() where T : struct
        {
            try
            {
                using (var file = MemoryMappedFile.OpenExisting(AuthMmfServer.MapName<T>()))
                using (var stream = file.CreateViewStream())
                using (var reader = new BinaryReader(stream))
                {
                    var length = reader.ReadInt32();
                    if (length <= 0 || length > AuthMmfServer.Capacity)
                    {
                        return null;
                    }
                    return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(reader.ReadBytes(length)));
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
