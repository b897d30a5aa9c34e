// Stand-in for the Firebase SDK (Firebase, Firebase.Database, Firebase.Storage,
// Firebase.Unity.Editor): a small replacement over local files. The database is a JSON export
// (database.json) and storage a folder (storage/), both in the folder that the host sets.
using System.Text.Json;

namespace Firebase
{
    public class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; } = new();
        /// <summary>Set by the host: the folder holding database.json and storage/.</summary>
        public static string dataFolder;
        internal string databaseUrl;

        /// <summary>The SDK's calls answer with tasks; here the work is done at once and the task is complete.</summary>
        internal static Task<T> Run<T>(Func<T> work)
        {
            var task = new Task<T>(work);
            task.RunSynchronously();
            return task;
        }
    }
}

namespace Firebase.Unity.Editor
{
    public static class FirebaseEditorExtensions
    {
        public static void SetEditorDatabaseUrl(this FirebaseApp app, string databaseUrl) => app.databaseUrl = databaseUrl;
    }
}

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static FirebaseDatabase DefaultInstance { get; } = new();
        public DatabaseReference RootReference => GetReference("");
        public DatabaseReference GetReference(string path) => new(path);
    }

    public class DatabaseReference
    {
        readonly string path;
        internal DatabaseReference(string path) => this.path = path;

        /// <summary>The node at the path: objects as dictionaries, arrays as lists, null where the path is missing.</summary>
        public Task<DataSnapshot> GetValueAsync() => FirebaseApp.Run(() =>
        {
            using var export = JsonDocument.Parse(File.ReadAllText(Path.Join(FirebaseApp.dataFolder, "database.json")));
            JsonElement? node = export.RootElement;
            foreach (var key in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = node?.ValueKind == JsonValueKind.Object && node.Value.TryGetProperty(key, out var child) ? child : null;
            return new DataSnapshot { Value = node is JsonElement found ? Convert(found) : null };
        });

        static object Convert(JsonElement node) => node.ValueKind switch
        {
            JsonValueKind.Object => node.EnumerateObject().ToDictionary(p => p.Name, p => Convert(p.Value)),
            JsonValueKind.Array => node.EnumerateArray().Select(Convert).ToList(),
            JsonValueKind.Number => node.TryGetInt64(out var whole) ? (object)whole : node.GetDouble(),
            JsonValueKind.String => node.GetString(),
            JsonValueKind.True or JsonValueKind.False => node.GetBoolean(),
            _ => null,
        };
    }

    public class DataSnapshot
    {
        public object Value { get; internal set; }
    }
}

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        public static FirebaseStorage DefaultInstance { get; } = new();
        public StorageReference GetReferenceFromUrl(string fullUrl) => new(new Uri(fullUrl).AbsolutePath);
    }

    public class StorageReference
    {
        readonly string path;
        internal StorageReference(string path) => this.path = path;
        public StorageReference Child(string pathString) => new(path + "/" + pathString);

        /// <summary>The file's bytes; a missing file, or one over the maximum, faults the task.</summary>
        public Task<byte[]> GetBytesAsync(long maxDownloadSizeBytes) => FirebaseApp.Run(() =>
        {
            var bytes = File.ReadAllBytes(Path.Join(FirebaseApp.dataFolder, "storage", path));
            return bytes.Length <= maxDownloadSizeBytes ? bytes : throw new IOException($"{path} is over {maxDownloadSizeBytes} bytes");
        });
    }
}
