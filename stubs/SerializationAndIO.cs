// Stand-ins for the framework's JSON serializer (on Newtonsoft.Json) and file helpers (on System.IO).
using System.IO;
using Newtonsoft.Json;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        T DeserializeFile<T>(string path);
    }

    public class JsonSerializer : IJsonSerializer
    {
        public T DeserializeFile<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
    }
}

namespace Braroro.Elvovia.Libs.IO
{
    public interface IFileSystemWatcher
    {
        event FileSystemEventHandler Changed;

        event FileSystemEventHandler Deleted;

        bool EnableRaisingEvents { get; set; }

        string Path { get; set; }

        string Filter { get; set; }
    }

    public class FileWatcher : FileSystemWatcher, IFileSystemWatcher
    {
    }

    public interface IFileHelper
    {
        string GetFileName(string path);

        string GetDirectoryName(string path);
    }

    public class FileHelper : IFileHelper
    {
        public string GetFileName(string path) => Path.GetFileName(path);

        public string GetDirectoryName(string path) => Path.GetDirectoryName(Path.GetFullPath(path));
    }
}
