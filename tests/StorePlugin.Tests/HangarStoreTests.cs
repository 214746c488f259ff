/*
 * Drives the Hangar store through PluginMain against the Hangar routes that Instance serves on a
 * loopback port. xUnit creates a new class object for each test, so each test starts from an empty
 * temporary instance directory. State crosses a Restart only through datastore.json and the files
 * on disk, so checks on a restarted instance test what was persisted, not what a live store holds
 * in memory.
 */
using ModuleShared;
using static StorePlugin.Tests.Instance;

namespace StorePlugin.Tests
{
    /// <summary>The Hangar jobs, through PluginMain, against the stand-in of the Hangar service (categories: PluginMainTests).</summary>
    public class HangarStoreTests
    {
        private readonly Instance instance = new();
        private StoreBase Store => instance.Hangar;

        [Fact]
        public async Task BrowsesPopularByDownloadsPagedAndACategoryByStarsWithFilters()
        {
            // The entry type is passed as null throughout. ExternalEconomy is listed here although
            // its install fails further down, so browsing keeps entries whose download is
            // external.
            var popular = await Store.GetEntriesForCategory(null!, "__POPULAR__");
            Assert.Equal(["ExternalEconomy", "ProxyChat", "SimpleHomes", "ChatGuard"], Ids(popular));
            Assert.Equal("1.1.0", popular.Records[2].Version);

            // Pages count from zero: page 1 of size 2 yields the third and fourth of the four
            // popular entries, while TotalCount stays 4, the size of the whole result.
            var secondPage = await Store.GetEntriesForCategory(null!, "__POPULAR__", page: 1, pageSize: 2);
            Assert.Equal(4, secondPage.TotalCount);
            Assert.Equal(["SimpleHomes", "ChatGuard"], Ids(secondPage));

            Assert.Equal(["ChatGuard", "ProxyChat"], Ids(await Store.GetEntriesForCategory(null!, "chat")));
            // With filters, the version shown is the one matching them: 1.0.0 for PAPER 1.20.6,
            // where the unfiltered fetch gives 1.1.0.
            var filtered = await Store.GetEntriesForCategoryWithFilters(null!, "gameplay", "", Filters("Platform=PAPER", "PlatformVersion=1.20.6"));
            Assert.Equal(("SimpleHomes", "1.0.0"), (filtered.Records.Single().Id, filtered.Records[0].Version));
        }

        [Fact]
        public async Task InstalledCategoryListsInstalledEntriesAfterARestart()
        {
            await Install(Store, "SimpleHomes");

            // The restarted store has a new datastore object, so this list can come only from
            // datastore.json.
            var installed = await instance.Restart().Hangar.GetEntriesForCategory(null!, "__INSTALLED__");

            Assert.Equal(["SimpleHomes"], Ids(installed));
            Assert.True(installed.Records[0].IsInstalled);
        }

        [Fact]
        public async Task SearchesATermAloneAndWithFilters()
        {
            Assert.Equal(["ProxyChat", "ChatGuard"], Ids(await Store.Search(null!, "chat")));
            Assert.Equal(["ProxyChat"], Ids(await Store.SearchWithFilters(null!, "chat", Filters("Platform=VELOCITY"))));
            var none = await Store.Search(null!, "no such thing");
            Assert.Equal((0, 0), (none.TotalCount, none.Records.Count));
        }

        [Fact]
        public async Task OffersPlatformsAndTheVersionsOfTheChosenPlatform()
        {
            Assert.Equal(["Platform", "PlatformVersion"], Store.GetSupportedFilterKeys());
            Assert.Equal(["PAPER", "VELOCITY", "WATERFALL"], await Store.GetAvailableFilterValues("Platform"));
            Assert.Equal(["1.21.1", "1.21", "1.20.6", "1.20.4"], await Store.GetAvailableFilterValues("PlatformVersion"));
            // PlatformVersion values follow the current filters: four versions when no Platform is
            // chosen, only 3.3 for VELOCITY.
            Assert.Equal(["3.3"], await Store.GetAvailableFilterValues("PlatformVersion", Filters("Platform=VELOCITY")));
        }

        [Fact]
        public async Task ViewsAnEntryAndShowsItInstalledOnTheFirstFetchAfterARestart()
        {
            var entry = await Store.GetEntry("SimpleHomes");
            Assert.Equal(("SimpleHomes", "1.1.0", false), (entry!.Name, entry.Version, entry.IsInstalled));

            await Install(Store, "SimpleHomes");

            // The restarted store is asked before any browse or search, so IsInstalled must come
            // from the datastore on this first fetch.
            Assert.True((await instance.Restart().Hangar.GetEntry("SimpleHomes"))!.IsInstalled);
        }

        [Fact]
        public async Task InstallsTheNewestVersionIntoPlugins()
        {
            var task = await Install(Store, "SimpleHomes");

            // A first install is named Installing and ends in Success, not the Completed that
            // RunAsync sets when work returns without ending the task.
            Assert.Equal(("Installing SimpleHomes...", TaskState.Success), (task.Name, task.State));
            Assert.Equal(["plugins/SimpleHomes.jar"], instance.Files());
            Assert.Contains("version: 1.1.0", instance.PluginYml("plugins/SimpleHomes.jar"));
            var item = Assert.Single(instance.Installed);
            // StoreName holds the store's class name, which ties the record to this store.
            Assert.Equal(("PaperHangarStore", "SimpleHomes", "1.1.0"), (item.StoreName, item.EntryId, item.InstalledVersion));
        }

        [Fact]
        public async Task InstallsTheDownloadOfTheChosenPlatform()
        {
            await Install(Store, "ProxyChat", Filters("Platform=VELOCITY"));

            // The platform line shows that the VELOCITY download was taken, not the first one in
            // the version's download map.
            Assert.Contains("platform: VELOCITY", instance.PluginYml("plugins/ProxyChat.jar"));
        }

        [Fact]
        public async Task UpdatesAnInstalledEntryToItsNewestVersion()
        {
            // These filters install 1.0.0, which gives the unfiltered install below an older
            // version to replace.
            await Install(Store, "SimpleHomes", Filters("Platform=PAPER", "PlatformVersion=1.20.6"));

            var task = await Install(Store, "SimpleHomes");

            Assert.Equal(("Updating SimpleHomes...", TaskState.Success), (task.Name, task.State));
            // One jar and one record afterwards: the update replaces both instead of adding new
            // ones beside them.
            Assert.Equal(["plugins/SimpleHomes.jar"], instance.Files());
            Assert.Contains("version: 1.1.0", instance.PluginYml("plugins/SimpleHomes.jar"));
            Assert.Equal("1.1.0", Assert.Single(instance.Installed).InstalledVersion);
        }

        [Fact]
        public async Task UninstallsAnInstalledEntry()
        {
            await Install(Store, "SimpleHomes");

            Assert.True((await Store.DeleteEntry("SimpleHomes")).Status);

            Assert.Empty(instance.Files());
            Assert.Empty(instance.Installed);
        }

        [Fact]
        public async Task RefusesToUninstallOrDisableWhatIsNotInstalledAndFilesOutsideThePlugins()
        {
            Assert.False((await Store.DeleteEntry("SimpleHomes")).Status);
            // exactMatch false accepts any type assignable to Task<ActionResult>. The refusal
            // comes back as a Reason, not an exception.
            var disable = Assert.IsType<Task<ActionResult>>(Store.SetEntryDisabled("SimpleHomes", true), exactMatch: false);
            Assert.Equal("Entry SimpleHomes is not installed.", (await disable).Reason);

            File.WriteAllText(Path.Combine(instance.Dir, "server.properties"), "");
            // A record added straight to the datastore, whose path climbs with .. out of the
            // plugins folder to server.properties. The delete must fail and leave that file in
            // place.
            instance.Data.Add(new InstalledItem { EntryId = "SimpleHomes", StoreName = "PaperHangarStore", EntryInstalledFiles = [Path.Combine("..", "server.properties")] });
            Assert.False((await Store.DeleteEntry("SimpleHomes")).Status);
            Assert.Equal(["server.properties"], instance.Files());
        }

        [Fact]
        public async Task DisablesAndEnablesAnEntryAndUninstallsItWhileDisabled()
        {
            await Install(Store, "SimpleHomes");

            await Store.SetEntryDisabled("SimpleHomes", true);
            // Disabling moves the jar into plugins.disabled. The restarted datastore shows that
            // the Disabled flag was written to disk.
            Assert.Equal(["plugins.disabled/SimpleHomes.jar"], instance.Files());
            Assert.True(instance.Restart().Installed.Single().Disabled);

            await Store.SetEntryDisabled("SimpleHomes", false);
            Assert.Equal(["plugins/SimpleHomes.jar"], instance.Files());
            Assert.False(instance.Restart().Installed.Single().Disabled);

            await Store.SetEntryDisabled("SimpleHomes", true);
            Assert.True((await Store.DeleteEntry("SimpleHomes")).Status);
            Assert.Empty(instance.Files());
        }

        [Fact]
        public async Task RefusesAnUnknownIdAndAnExternalDownload()
        {
            Assert.Null(await Store.GetEntry("nope"));
            // An unknown id still yields a task, already failed, rather than null.
            var unknown = await Install(Store, "nope");
            Assert.Equal((TaskState.Failed, "No such entry with id nope"), (unknown.State, unknown.Message));

            // ExternalEconomy's download is external, so the install fails with a message naming a
            // direct download and leaves no file or record.
            var external = await Install(Store, "ExternalEconomy");
            Assert.Equal(TaskState.Failed, external.State);
            Assert.Contains("direct download", external.Message);
            Assert.Empty(instance.Files());
            Assert.Empty(instance.Installed);
        }
    }
}
