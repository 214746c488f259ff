/*
 * Checks that a new Instance lists the Modrinth then Hangar stores, and that Hangar returns twelve
 * categories starting with popular and installed plugins.
 */
namespace StorePlugin.Tests
{
    public class PluginMainTests
    {
        [Fact]
        public async Task StartsBothStoresAndListsHangarCategories()
        {
            var instance = new Instance();

            Assert.Equal(["Modrinth", "Hangar"], instance.Plugin.Stores.Select(s => s.Name));
            // ToList materializes the categories once, so Count and Take read the same results.
            var categories = (await instance.Hangar.GetCategories(null!)).ToList();
            Assert.Equal(12, categories.Count);
            Assert.Equal(["Popular Plugins", "Installed Plugins"], categories.Take(2).Select(c => c.Name));
        }
    }
}
