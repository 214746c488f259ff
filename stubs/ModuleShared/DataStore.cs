// Stand-in for AMP's SDK (ModuleShared): the plug-in's datastore, kept in a JSON file in the instance directory.
using Newtonsoft.Json.Linq;

namespace ModuleShared
{
    public interface IDataStoreProvider
    {
        bool Add<T>(T item) where T : class;
        bool Update<T>(T item) where T : class;
        bool Delete<T>(T item) where T : class;
        IEnumerable<T> Query<T>() where T : class;
    }

    /// <summary>Keeps the items of each type in memory and writes them all to datastore.json on each change.</summary>
    public class JsonDataStoreProvider : IDataStoreProvider
    {
        private readonly string path;
        private readonly JObject file;
        private readonly Dictionary<Type, System.Collections.IList> items = new();

        public JsonDataStoreProvider(string baseDirectory)
        {
            path = Path.Combine(baseDirectory, "datastore.json");
            file = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        private List<T> Items<T>()
        {
            if (!items.TryGetValue(typeof(T), out var list))
            {
                items[typeof(T)] = list = file[typeof(T).Name]?.ToObject<List<T>>() ?? new List<T>();
            }
            return (List<T>)list;
        }

        private bool Save()
        {
            foreach (var (type, list) in items)
            {
                file[type.Name] = JArray.FromObject(list);
            }
            File.WriteAllText(path, file.ToString());
            return true;
        }

        public bool Add<T>(T item) where T : class
        {
            lock (items)
            {
                Items<T>().Add(item);
                return Save();
            }
        }

        /// <summary>Stores the changes made to an item that came from this datastore.</summary>
        public bool Update<T>(T item) where T : class
        {
            lock (items)
            {
                return Items<T>().Contains(item) && Save();
            }
        }

        public bool Delete<T>(T item) where T : class
        {
            lock (items)
            {
                return Items<T>().Remove(item) && Save();
            }
        }

        public IEnumerable<T> Query<T>() where T : class
        {
            lock (items)
            {
                return Items<T>().ToList();
            }
        }
    }
}
