/*
 * Drives the Modrinth store through PluginMain against the Modrinth routes that Instance serves on
 * a loopback port, with each test in a fresh temporary instance directory. Besides browsing and
 * search, it checks where files land: jars in plugins, mods in mods, zips unpacked, and required
 * dependencies recorded first. It also checks how updates, uninstalls and refusals leave the disk
 * and the datastore.
 */
using ModuleShared;
using static StorePlugin.Tests.Instance;

namespace StorePlugin.Tests
{
    /// <summary>The Modrinth jobs, through PluginMain, against the stand-in of the Modrinth service.</summary>
    public class ModrinthStoreTests
    {
        private readonly Instance instance = new();
        private StoreBase Store => instance.Modrinth;

        [Fact]
        public async Task ListsMetaCategoriesThenServiceCategoriesWithModCategoriesAlsoAsPlugin()
        {
            // Each category is shown as Name/Type. The two meta categories have no type, and each
            // service category appears twice, once as mod and once as plugin.
            var categories = (await Store.GetCategories(null!)).Select(c => $"{c.Name}/{c.Type}");

            Assert.Equal(["Popular Plugins/", "Installed Plugins/", "Economy/mod", "Economy/plugin", "Utility/mod", "Utility/plugin", "Worldgen/mod", "Worldgen/plugin"], categories);
        }

        [Fact]
        public async Task BrowsesPopularByDownloadsPagedAndACategoryWithFilters()
        {
            var popular = await Store.GetEntriesForCategory(null!, "__POPULAR__");
            Assert.Equal(["L1lib000", "P1shopkp", "F1trade0", "W1pack00", "H1html00"], Ids(popular));
            Assert.Equal("2.0.0", popular.Records[1].Version);

            // Paging is zero-based: page 1 of size 2 skips L1lib000 and P1shopkp and yields the
            // next two, while TotalCount stays 5, the size of the whole result.
            var secondPage = await Store.GetEntriesForCategory(null!, "__POPULAR__", page: 1, pageSize: 2);
            Assert.Equal(5, secondPage.TotalCount);
            Assert.Equal(["F1trade0", "W1pack00"], Ids(secondPage));

            Assert.Equal(["P1shopkp", "F1trade0"], Ids(await Store.GetEntriesForCategory(null!, "economy", "mod")));
            // Adding game version 1.20.1 and loader paper narrows the economy mods to P1shopkp
            // alone.
            var filtered = await Store.GetEntriesForCategoryWithFilters(null!, "economy", "mod", Filters("GameVersions=1.20.1", "ModLoaders=paper"));
            Assert.Equal(["P1shopkp"], Ids(filtered));
        }

        [Fact]
        public async Task InstalledCategoryListsInstalledEntriesAfterARestart()
        {
            await Install(Store, "P1shopkp");

            // A restarted instance has new objects, so this list can come only from
            // datastore.json.
            var installed = await instance.Restart().Modrinth.GetEntriesForCategory(null!, "__INSTALLED__");

            Assert.Equal(["P1shopkp"], Ids(installed));
            Assert.True(installed.Records[0].IsInstalled);
        }

        [Fact]
        public async Task SearchesATermAloneAndWithFilters()
        {
            Assert.Equal(["F1trade0"], Ids(await Store.Search(null!, "trading")));
            // An empty term combined with filters still returns the entries that match those
            // filters.
            Assert.Equal(["W1pack00", "H1html00"], Ids(await Store.SearchWithFilters(null!, "", Filters("GameVersions=1.20.4", "Type=mod"))));
            var none = await Store.Search(null!, "no such thing");
            Assert.Equal((0, 0), (none.TotalCount, none.Records.Count));
        }

        [Fact]
        public async Task OffersFilterValuesFromTheServiceTags()
        {
            Assert.Equal(["GameVersions", "ModLoaders", "Type"], Store.GetSupportedFilterKeys());
            Assert.Equal(["1.21.1", "1.21", "1.20.4", "1.20.1"], await Store.GetAvailableFilterValues("GameVersions"));
            Assert.Equal(["fabric", "forge", "paper", "spigot"], await Store.GetAvailableFilterValues("ModLoaders"));
            // Type values are also requested with an empty current-filter dictionary, which must
            // not narrow them.
            Assert.Equal(["mod", "plugin"], await Store.GetAvailableFilterValues("Type", []));
        }

        [Fact]
        public async Task ViewsAnEntryAndShowsItInstalledOnTheFirstFetchAfterARestart()
        {
            var entry = await Store.GetEntry("P1shopkp");
            Assert.Equal(("ShopKeeper", "2.0.0", false), (entry!.Name, entry.Version, entry.IsInstalled));

            await Install(Store, "P1shopkp");

            // The restarted store is asked before any browse, so IsInstalled must come from the
            // datastore.
            Assert.True((await instance.Restart().Modrinth.GetEntry("P1shopkp"))!.IsInstalled);
        }

        [Fact]
        public async Task InstallsTheNewestJarIntoPluginsAfterASearchFoundIt()
        {
            // A search runs first, so the install below also covers an id that a search has
            // already returned.
            await Store.Search(null!, "shop");
            var task = await Install(Store, "P1shopkp");

            // The state here is Completed, which RunAsync sets when work returns without ending
            // the task; the Hangar store ends in Success instead.
            Assert.Equal(("Installing ShopKeeper...", TaskState.Completed), (task.Name, task.State));
            Assert.Equal(["plugins/shopkeeper-2.0.0.jar"], instance.Files());
            Assert.Contains("version: 2.0.0", instance.PluginYml("plugins/shopkeeper-2.0.0.jar"));
            var item = Assert.Single(instance.Installed);
            Assert.Equal(("ModrinthStore", "P1shopkp", "2.0.0"), (item.StoreName, item.EntryId, item.InstalledVersion));
            // Installed files are stored relative to the instance directory with the platform's
            // separator, which is why Path.Combine is used here instead of the slash that Files()
            // returns.
            Assert.Equal([Path.Combine("plugins", "shopkeeper-2.0.0.jar")], item.EntryInstalledFiles);
        }

        [Fact]
        public async Task InstallsAZipByUnpackingIt()
        {
            Assert.Equal(TaskState.Completed, (await Install(Store, "W1pack00")).State);

            // The zip is unpacked into plugins/world-pack and is not kept on disk, and both
            // extracted files are recorded on the one datastore item.
            Assert.Equal(["plugins/world-pack/README.txt", "plugins/world-pack/plugin.yml"], instance.Files());
            Assert.Equal(2, Assert.Single(instance.Installed).EntryInstalledFiles!.Count);
        }

        [Fact]
        public async Task InstallsAModIntoModsAfterItsRequiredDependency()
        {
            Assert.Equal(TaskState.Completed, (await Install(Store, "F1trade0")).State);

            // The mod goes into mods, not plugins, together with its required library, and the
            // datastore records the library before the mod.
            Assert.Equal(["mods/fabric-trade-1.3.0.jar", "mods/libcore-0.9.0.jar"], instance.Files());
            Assert.Equal(["L1lib000", "F1trade0"], instance.Installed.Select(i => i.EntryId));
        }

        [Fact]
        public async Task SkipsARequiredDependencyThatIsInstalled()
        {
            await Install(Store, "L1lib000");
            DateTime libraryInstalledOn = instance.Installed[0].InstalledOn;

            await Install(Store, "F1trade0");

            // An unchanged InstalledOn and a single record show that the dependency, already
            // installed, was skipped rather than installed again.
            Assert.Equal(libraryInstalledOn, Assert.Single(instance.Installed, i => i.EntryId == "L1lib000").InstalledOn);
        }

        [Fact]
        public async Task InstallsTheVersionMatchingTheFilters()
        {
            // These filters select 1.0.0 over the newest version, 2.0.0.
            await Install(Store, "P1shopkp", Filters("GameVersions=1.20.1", "ModLoaders=paper"));

            Assert.Equal(["plugins/shopkeeper-1.0.0.jar"], instance.Files());
            Assert.Equal("1.0.0", Assert.Single(instance.Installed).InstalledVersion);
        }

        [Fact]
        public async Task UpdatesAnInstalledEntryToItsNewestVersion()
        {
            await Install(Store, "P1shopkp", Filters("GameVersions=1.20.1"));

            var task = await Install(Store, "P1shopkp");

            Assert.Equal(("Updating ShopKeeper...", TaskState.Completed), (task.Name, task.State));
            // The new version's file has a different name, so the old shopkeeper jar must be
            // deleted, not just overwritten, for only one file to remain.
            Assert.Equal(["plugins/shopkeeper-2.0.0.jar"], instance.Files());
            Assert.Equal("2.0.0", Assert.Single(instance.Installed).InstalledVersion);
        }

        [Fact]
        public async Task UninstallsAnInstalledEntry()
        {
            await Install(Store, "P1shopkp");

            Assert.True((await Store.DeleteEntry("P1shopkp")).Status);

            Assert.Empty(instance.Files());
            Assert.Empty(instance.Installed);
        }

        [Fact]
        public async Task RefusesToUninstallWhatIsNotInstalledOrLiesOutsideTheInstance()
        {
            // With nothing installed, the delete reports failure.
            Assert.False((await Store.DeleteEntry("P1shopkp")).Status);

            string outside = Path.Combine(Path.GetTempPath(), $"outside-{Guid.NewGuid()}.jar");
            File.WriteAllText(outside, "");
            // The instance directory is a subdirectory of the temp folder, so .. joined with the
            // file name resolves to the file created above, outside the instance. The delete must
            // fail and leave that file in place.
            instance.Data.Add(new InstalledItem { EntryId = "P1shopkp", StoreName = "ModrinthStore", EntryInstalledFiles = [Path.Combine("..", Path.GetFileName(outside))] });
            Assert.False((await Store.DeleteEntry("P1shopkp")).Status);
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public async Task RefusesAnUnknownIdAndAFileThatIsNoDirectDownload()
        {
            Assert.Null(await Store.GetEntry("nope"));
            var unknown = await Install(Store, "nope");
            Assert.Equal((TaskState.Failed, "No such entry with id nope"), (unknown.State, unknown.Message));

            // H1html00's file is not a direct download, so the install fails and leaves no file or
            // record.
            var webPage = await Install(Store, "H1html00");
            Assert.Equal(TaskState.Failed, webPage.State);
            Assert.Contains("direct download", webPage.Message);
            Assert.Empty(instance.Files());
            Assert.Empty(instance.Installed);
        }
    }
}
