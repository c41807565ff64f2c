// Stand-in for the Windows Runtime (Windows.Storage and Windows.Storage.Streams): only the members
// that DalneTro calls. Settings are kept in memory; files are real files in a folder on disk that
// outlasts the process, one folder per program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Windows.Storage
{
    /// <summary>
    /// Only two of the Windows options are here; GenerateUniqueName and FailIfExists are missing.
    /// </summary>
    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
        OpenIfExists = 3
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();

        public StorageFolder LocalFolder { get; } = new StorageFolder(global::System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Packages", Assembly.GetEntryAssembly()?.GetName().Name ?? "App", "LocalState"));
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    /// <summary>
    /// Reading a key that is not there gives null, as on Windows.
    /// </summary>
    public sealed class ApplicationDataContainerSettings
    {
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            get { return values.TryGetValue(key, out object value) ? value : null; }
            // Any object can be stored here, while Windows throws for a value that is not one of
            // the Windows Runtime types that settings accept.
            set { values[key] = value; }
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return values.TryRemove(key, out _);
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            Directory.CreateDirectory(Path);
            string path = global::System.IO.Path.Combine(Path, desiredName);
            if (options == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
            {
                File.WriteAllText(path, string.Empty);
            }
            return Task.FromResult(new StorageFile(path));
        }

        /// <summary>
        /// Throws FileNotFoundException when the file is missing, as on Windows.
        /// </summary>
        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = global::System.IO.Path.Combine(Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return Task.FromResult(new StorageFile(path));
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public static class FileIO
    {
        public static Task WriteTextAsync(StorageFile file, string contents)
        {
            return File.WriteAllTextAsync(file.Path, contents);
        }

        public static Task<string> ReadTextAsync(StorageFile file)
        {
            return File.ReadAllTextAsync(file.Path);
        }

        public static async Task<IList<string>> ReadLinesAsync(StorageFile file)
        {
            return new List<string>(await File.ReadAllLinesAsync(file.Path));
        }

        public static Task WriteLinesAsync(StorageFile file, IEnumerable<string> lines)
        {
            return File.WriteAllLinesAsync(file.Path, lines);
        }

        public static Task AppendLinesAsync(StorageFile file, IEnumerable<string> lines)
        {
            return File.AppendAllLinesAsync(file.Path, lines);
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8 = 0
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only this file's Buffer is accepted, and any other IBuffer throws
            // InvalidCastException, while on Windows FromBuffer reads any IBuffer.
            return new DataReader(((Buffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}
