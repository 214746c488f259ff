using ModuleShared;
using StorePlugin;

namespace StorePlugin.Tests
{
    public class PluginMainTests
    {
        [Fact]
        public async Task StartsBothStoresAndListsHangarCategories()
        {
            string instance = Directory.CreateTempSubdirectory("storeplugin-").FullName;
            var plugin = new PluginMain(new ApplicationWrapper(instance), new RunningTasksManager(), new JsonDataStoreProvider(instance));

            Assert.Equal(["Modrinth", "Hangar"], plugin.Stores.Select(s => s.Name));
            var categories = (await plugin.Stores[1].GetCategories(null!)).ToList();
            Assert.Equal(12, categories.Count);
            Assert.Equal(["Popular Plugins", "Installed Plugins"], categories.Take(2).Select(c => c.Name));
        }
    }
}
