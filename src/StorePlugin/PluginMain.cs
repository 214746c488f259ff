using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
    /// <summary>The plug-in's start: the host creates it with its services and takes the stores it offers.</summary>
    public class PluginMain(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
    {
        public IReadOnlyList<StoreBase> Stores { get; } =
        [
            new ModrinthStore(app, tasks, datastore),
            new PaperHangarStore(app, tasks, datastore),
        ];
    }
}
