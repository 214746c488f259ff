using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using ModuleShared;
using StoreApis;

namespace StorePlugin.Tests
{
    /// <summary>
    /// A fresh instance directory with the plug-in started in it as the host starts it. The stand-in web services
    /// run once for the whole test run, on a free loopback port, and the stores are pointed at them before first use.
    /// </summary>
    internal sealed class Instance
    {
        /// <summary>
        /// Runs once, before the first Instance is built, so every PluginMain sees both base URLs.
        /// Port 0 lets the OS choose a free port; app.Urls holds the bound address only after
        /// StartAsync.
        /// </summary>
        static Instance()
        {
            WebApplication app = StoreApisApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
            app.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("MODRINTH_API_BASE", app.Urls.First() + "/modrinth/v2");
            Environment.SetEnvironmentVariable("HANGAR_API_BASE", app.Urls.First() + "/hangar/api/v1");
        }

        /// <summary>
        /// Each test class instance gets its own temp directory, so tests share no files or
        /// datastore.
        /// </summary>
        public Instance() : this(Directory.CreateTempSubdirectory("storeplugin-").FullName)
        {
        }

        /// <summary>
        /// Restart comes through here with the same directory, so files and datastore carry over.
        /// </summary>
        private Instance(string dir)
        {
            Dir = dir;
            Data = new JsonDataStoreProvider(dir);
            Plugin = new PluginMain(new ApplicationWrapper(dir), new RunningTasksManager(), Data);
        }

        public string Dir { get; }
        public JsonDataStoreProvider Data { get; }
        public PluginMain Plugin { get; }
        public StoreBase Modrinth => Plugin.Stores[0];
        public StoreBase Hangar => Plugin.Stores[1];
        public List<InstalledItem> Installed => Data.Query<InstalledItem>().ToList();

        /// <summary>The same instance after the host restarted: new services, new plug-in.</summary>
        public Instance Restart() => new(Dir);

        /// <summary>Installs (with filters when given) and waits for the task to end.</summary>
        public static async Task<RunningTask> Install(StoreBase store, string id, Dictionary<string, string>? filters = null)
        {
            RunningTask task = (filters is null ? await store.InstallEntry(id) : await store.InstallEntryWithFilters(id, filters))!;
            await task.Ended;
            return task;
        }

        /// <summary>The files under the instance directory, relative to it, datastore left out.</summary>
        public List<string> Files() => Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Dir, f).Replace('\\', '/')).Where(f => f != "datastore.json").Order(StringComparer.Ordinal).ToList();

        public string PluginYml(string relativePath)
        {
            using ZipArchive jar = ZipFile.OpenRead(Path.Combine(Dir, relativePath));
            return new StreamReader(jar.GetEntry("plugin.yml")!.Open()).ReadToEnd();
        }

        /// <summary>
        /// Pairs are written as key=value. A repeated key throws, since ToDictionary allows no
        /// duplicates.
        /// </summary>
        public static Dictionary<string, string> Filters(params string[] keyValues) =>
            keyValues.Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]);

        public static List<string> Ids(PagedRecords<StorePlugin.IStoreEntry> page) => page.Records.Select(e => e.Id).ToList();
    }
}
