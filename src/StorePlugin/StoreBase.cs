/*
 * Abstract base of the plug-in's stores: it holds the host's app, task and datastore services, one
 * shared HttpClient, and the members each store must supply. Install state comes from the
 * datastore's InstalledItem records, matched by concrete class name and entry id.
 * PopulateInstallInfo copies that state onto an entry, and GetInstalledEntries builds the
 * Installed list by calling the subclass's GetEntry once per record. The two-argument
 * GetAvailableFilterValues falls back to the one-argument form unless a store overrides it.
 */
using ModuleShared;

namespace StorePlugin
{
    /// <summary>A plugin store that the panel offers for this instance.</summary>
    public abstract class StoreBase(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : IStoreFilterProvider
    {
        protected const string UserAgent = "AMP-StorePlugin/1.0";
        /// <summary>
        /// Static, so every store instance and subclass shares one client and its connections; each
        /// request it sends carries the UserAgent header.
        /// </summary>
        protected static readonly HttpClient HttpClient = new() { DefaultRequestHeaders = { { "User-Agent", UserAgent } } };

        protected IApplicationWrapper App { get; } = app;
        protected IRunningTasksManager RunningTasks { get; } = tasks;
        protected readonly IDataStoreProvider datastore = datastore;

        public EventHandler<EventArgs<IStoreEntry>>? BeforeInstallEntry { get; set; }
        public EventHandler<EventArgs<IStoreEntry>>? AfterInstallEntry { get; set; }

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string LogoUrl { get; }
        public abstract string BrandColor1 { get; }
        public abstract string BrandColor2 { get; }
        public abstract string BrandColor3 { get; }
        public abstract bool CanInstall { get; }
        public abstract bool CanUninstall { get; }
        public abstract bool CanUpdate { get; }
        public abstract bool CanEnableDisable { get; }
        public abstract bool Unavailable { get; }

        public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        public abstract Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        /// <summary>The entry, or null when the store has no such entry.</summary>
        public abstract Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default);
        /// <summary>Installs the entry's newest version; on an installed entry this is the update.</summary>
        public abstract Task<RunningTask?> InstallEntry(string id, CancellationToken cancellationToken = default);
        public abstract Task<RunningTask?> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default);
        public abstract Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default);
        /// <summary>Moves the entry's files out of (or back into) the directory the server loads.</summary>
        public abstract Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default);

        public abstract IEnumerable<string> GetSupportedFilterKeys();
        public abstract Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

        /// <summary>The values of one filter given the others; a store whose values don't depend on them keeps this.</summary>
        public virtual Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters) => GetAvailableFilterValues(filterKey);

        /// <summary>This store's record of the installed entry, or null.</summary>
        protected InstalledItem? FindInstalledItem(string id) =>
            datastore.Query<InstalledItem>().FirstOrDefault(i => i.StoreName == GetType().Name && i.EntryId == id);

        /// <summary>
        /// Both flags are set from the record on every call, so an entry whose record has gone is
        /// reset to not installed.
        /// </summary>
        protected void PopulateInstallInfo(IStoreEntry entry)
        {
            // Records are matched by GetType().Name, so renaming a store class would leave records
            // written under the old name unmatched.
            InstalledItem? item = FindInstalledItem(entry.Id);
            entry.IsInstalled = item is not null;
            // With no record the left side is a null bool, which '== true' turns into false, so
            // the entry counts as not disabled.
            entry.IsDisabled = item?.Disabled == true;
        }

        /// <summary>The Installed category: each entry of this store that is installed here.</summary>
        protected async Task<PagedRecords<IStoreEntry>> GetInstalledEntries()
        {
            List<IStoreEntry> entries = [];
            // Only this store's records are read, one awaited GetEntry after another.
            foreach (InstalledItem item in datastore.Query<InstalledItem>().Where(i => i.StoreName == GetType().Name))
            {
                // A record whose entry the store no longer returns is skipped, not reported.
                if (await GetEntry(item.EntryId) is IStoreEntry entry)
                {
                    PopulateInstallInfo(entry);
                    entries.Add(entry);
                }
            }
            // All entries go in one page: total count and page size both equal the found count, so
            // three records with one skipped give (2, 0, 2).
            return new PagedRecords<IStoreEntry>(entries.Count, 0, entries.Count, entries);
        }
    }
}
