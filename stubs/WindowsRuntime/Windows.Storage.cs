// Stand-in for the Windows Runtime namespaces Windows.Storage and Windows.Storage.Streams.
// The app's data lives under one folder on this machine: the environment variable STANDIN_APPDATA
// when set, else "DaltaNia.StandIn" in the user's local application data folder. LocalFolder and
// LocalCacheFolder are its subfolders LocalState and LocalCache; LocalSettings are kept in its
// settings.json, so a later run of the app sees what an earlier run stored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3,
    }

    public sealed class ApplicationData
    {
        private static readonly Lazy<ApplicationData> _current = new Lazy<ApplicationData>(() => new ApplicationData());
        private readonly string _root;
        private readonly Lazy<ApplicationDataContainer> _localSettings;

        private ApplicationData()
        {
            _root = Environment.GetEnvironmentVariable("STANDIN_APPDATA");
            if (string.IsNullOrEmpty(_root))
                _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaNia.StandIn");
            _localSettings = new Lazy<ApplicationDataContainer>(
                () => new ApplicationDataContainer(new SettingsValues(Path.Combine(_root, "settings.json"))));
        }

        public static ApplicationData Current => _current.Value;

        public StorageFolder LocalFolder => Folder("LocalState");

        public StorageFolder LocalCacheFolder => Folder("LocalCache");

        public ApplicationDataContainer LocalSettings => _localSettings.Value;

        private StorageFolder Folder(string name)
        {
            string path = Path.Combine(_root, name);
            Directory.CreateDirectory(path);
            return new StorageFolder(path);
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values) => Values = values;

        /// <summary>The stored settings; reading a missing key gives null.</summary>
        public IPropertySet Values { get; }
    }

    /// <summary>A group of settings stored and read back together under one key.</summary>
    public sealed class ApplicationDataCompositeValue : IPropertySet
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string key]
        {
            get => _values.TryGetValue(key, out object value) ? value : null;
            set => _values[key] = value;
        }

        public ICollection<string> Keys => _values.Keys;
        public ICollection<object> Values => _values.Values;
        public int Count => _values.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => _values.Add(key, value);
        public void Add(KeyValuePair<string, object> item) => _values.Add(item.Key, item.Value);
        public void Clear() => _values.Clear();
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_values).Contains(item);
        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_values).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
        public bool Remove(string key) => _values.Remove(key);
        public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_values).Remove(item);
        public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The settings of LocalSettings: loaded from their file on first use and written back on every
    /// change. Values are long, int, string, bool, double, or composite values of those; a composite
    /// value is copied when stored and when read, as the platform does. Storing null removes the key.
    /// </summary>
    internal sealed class SettingsValues : IPropertySet
    {
        private readonly string _file;
        private readonly object _lock = new object();
        private Dictionary<string, object> _values;

        public SettingsValues(string file) => _file = file;

        public object this[string key]
        {
            get
            {
                lock (_lock)
                    return Load().TryGetValue(key, out object value) ? CopyOf(value) : null;
            }
            set
            {
                lock (_lock)
                {
                    if (value == null)
                        Load().Remove(key);
                    else
                        Load()[key] = CopyOf(Checked(value));
                    Save();
                }
            }
        }

        public ICollection<string> Keys
        {
            get { lock (_lock) return Load().Keys.ToList(); }
        }

        public ICollection<object> Values
        {
            get { lock (_lock) return Load().Values.Select(CopyOf).ToList(); }
        }

        public int Count
        {
            get { lock (_lock) return Load().Count; }
        }

        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            lock (_lock)
            {
                Load().Add(key, CopyOf(Checked(value)));
                Save();
            }
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            lock (_lock)
            {
                Load().Clear();
                Save();
            }
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            lock (_lock)
                return Load().TryGetValue(item.Key, out object value) && Equals(value, item.Value);
        }

        public bool ContainsKey(string key)
        {
            lock (_lock)
                return Load().ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => Snapshot().CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Snapshot().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Remove(string key)
        {
            lock (_lock)
            {
                if (!Load().Remove(key))
                    return false;
                Save();
                return true;
            }
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            lock (_lock)
                return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(string key, out object value)
        {
            value = this[key];
            return value != null;
        }

        private List<KeyValuePair<string, object>> Snapshot()
        {
            lock (_lock)
                return Load().Select(pair => new KeyValuePair<string, object>(pair.Key, CopyOf(pair.Value))).ToList();
        }

        /// <summary>
        /// No size check is made here, unlike Windows, which limits a setting to 8K bytes and a
        /// composite value to 64K bytes.
        /// </summary>
        private static object Checked(object value)
        {
            if (value is ApplicationDataCompositeValue composite)
            {
                foreach (var pair in composite)
                {
                    if (pair.Value != null && !IsSimple(pair.Value))
                        throw new ArgumentException("Data of this type is not supported: " + pair.Value.GetType(), nameof(value));
                }
                return value;
            }
            if (!IsSimple(value))
                throw new ArgumentException("Data of this type is not supported: " + value?.GetType(), nameof(value));
            return value;
        }

        /// <summary>
        /// Only these five types are accepted here. Windows settings also take others, such as
        /// float, byte, char, Guid, DateTimeOffset, TimeSpan, Point and arrays. Anything else
        /// throws ArgumentException here.
        /// </summary>
        private static bool IsSimple(object value) => value is long || value is int || value is string || value is bool || value is double;

        private static object CopyOf(object value)
        {
            if (!(value is ApplicationDataCompositeValue composite))
                return value;
            var copy = new ApplicationDataCompositeValue();
            foreach (var pair in composite)
            {
                if (pair.Value != null)
                    copy[pair.Key] = pair.Value;
            }
            return copy;
        }

        // The file: {"key": {"type": "long", "value": 5}, "group": {"type": "composite", "value": {...}}}

        private Dictionary<string, object> Load()
        {
            if (_values != null)
                return _values;
            _values = new Dictionary<string, object>();
            if (!File.Exists(_file))
                return _values;
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject;
                foreach (var pair in root ?? new JsonObject())
                    _values[pair.Key] = FromJson(pair.Value);
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                // An unreadable settings file counts as no settings.
            }
            return _values;
        }

        private void Save()
        {
            var root = new JsonObject();
            foreach (var pair in _values)
                root[pair.Key] = ToJson(pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            string temporary = _file + ".tmp";
            File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, _file, true);
        }

        private static JsonObject ToJson(object value)
        {
            switch (value)
            {
                case long l: return Tagged("long", JsonValue.Create(l));
                case int i: return Tagged("int", JsonValue.Create(i));
                case string s: return Tagged("string", JsonValue.Create(s));
                case bool b: return Tagged("bool", JsonValue.Create(b));
                case double d: return Tagged("double", JsonValue.Create(d.ToString("R", CultureInfo.InvariantCulture)));
                case ApplicationDataCompositeValue composite:
                    var members = new JsonObject();
                    foreach (var pair in composite)
                        members[pair.Key] = ToJson(pair.Value);
                    return Tagged("composite", members);
                default:
                    throw new ArgumentException("Data of this type is not supported: " + value?.GetType());
            }
        }

        private static JsonObject Tagged(string type, JsonNode value) => new JsonObject { ["type"] = type, ["value"] = value };

        private static object FromJson(JsonNode node)
        {
            JsonNode value = node["value"];
            switch ((string)node["type"])
            {
                case "long": return (long)value;
                case "int": return (int)value;
                case "string": return (string)value;
                case "bool": return (bool)value;
                case "double": return double.Parse((string)value, CultureInfo.InvariantCulture);
                case "composite":
                    var composite = new ApplicationDataCompositeValue();
                    foreach (var pair in value.AsObject())
                        composite[pair.Key] = FromJson(pair.Value);
                    return composite;
                default:
                    throw new FormatException("Unknown settings value type: " + (string)node["type"]);
            }
        }
    }

    public interface IStorageFile
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return Task.Run(() => CreateFile(desiredName, options)).AsAsyncOperation();
        }

        /// <summary>The file of this name in the folder; fails with FileNotFoundException when there is none.</summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return Task.Run(() =>
            {
                string path = IOPath.Combine(Path, name);
                if (!File.Exists(path))
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(path);
            }).AsAsyncOperation();
        }

        private StorageFile CreateFile(string name, CreationCollisionOption options)
        {
            Directory.CreateDirectory(Path);
            string path = IOPath.Combine(Path, name);
            if (File.Exists(path))
            {
                switch (options)
                {
                    case CreationCollisionOption.OpenIfExists:
                        return new StorageFile(path);
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("Cannot create a file when that file already exists: " + path);
                    case CreationCollisionOption.GenerateUniqueName:
                        path = UniqueName(path);
                        break;
                }
            }
            File.WriteAllBytes(path, Array.Empty<byte>());
            return new StorageFile(path);
        }

        private static string UniqueName(string path)
        {
            string folder = IOPath.GetDirectoryName(path);
            string stem = IOPath.GetFileNameWithoutExtension(path);
            string extension = IOPath.GetExtension(path);
            for (int n = 2; ; n++)
            {
                string candidate = IOPath.Combine(folder, $"{stem} ({n}){extension}");
                if (!File.Exists(candidate))
                    return candidate;
            }
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = IOPath.GetFullPath(path);
        }

        public string Name => IOPath.GetFileName(Path);

        public string Path { get; }

        /// <summary>The file at this full path; fails with FileNotFoundException when there is none.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            // A relative path or one with forward slashes is accepted here, and the StorageFile
            // constructor resolves it against the current directory. Windows requires a full path
            // with backslashes.
            return Task.Run(() =>
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile(path);
            }).AsAsyncOperation();
        }

        public IAsyncAction DeleteAsync()
        {
            return Task.Run(() =>
            {
                if (!File.Exists(Path))
                    throw new FileNotFoundException("The system cannot find the file specified.", Path);
                File.Delete(Path);
            }).AsAsyncAction();
        }
    }

    public static class FileIO
    {
        public static IAsyncAction AppendTextAsync(IStorageFile file, string contents)
        {
            return File.AppendAllTextAsync(file.Path, contents).AsAsyncAction();
        }

        public static IAsyncOperation<string> ReadTextAsync(IStorageFile file)
        {
            return File.ReadAllTextAsync(file.Path).AsAsyncOperation();
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8 = 0,
        Utf16LE = 1,
        Utf16BE = 2,
    }

    public interface IBuffer
    {
        /// <summary>
        /// Only a read-only Length is declared here. The Windows IBuffer also has Capacity and lets
        /// Length be set.
        /// </summary>
        uint Length { get; }
    }

    /// <summary>A buffer over a byte array.</summary>
    internal sealed class ByteBuffer : IBuffer
    {
        private readonly byte[] _bytes;

        public ByteBuffer(byte[] bytes) => _bytes = bytes;

        public uint Length => (uint)_bytes.Length;

        public byte[] ToArray() => (byte[])_bytes.Clone();
    }

    /// <summary>Reads the bytes of a buffer in order.</summary>
    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(buffer.ToArray());
        }

        /// <summary>Fills the array with the next bytes of the buffer.</summary>
        public void ReadBytes(byte[] value)
        {
            if (_bytes.Length - _position < value.Length)
                throw new InvalidOperationException("The operation attempted to access data outside the valid range.");
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IRandomAccessStreamWithContentType : IInputStream
    {
    }
}
