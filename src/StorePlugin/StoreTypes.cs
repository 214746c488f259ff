namespace StorePlugin
{
    /// <summary>A plugin or mod that a store offers.</summary>
    public interface IStoreEntry
    {
        /// <summary>What <see cref="StoreBase.GetEntry"/> takes back.</summary>
        string Id { get; }
        string Name { get; }
        /// <summary>The newest version (or the one matching the filters).</summary>
        string? Version { get; }
        bool IsInstalled { get; set; }
        bool IsDisabled { get; set; }
    }

    /// <summary>The kind of entry the panel asks a store for.</summary>
    public interface IStoreEntryType
    {
    }

    /// <summary>A store whose browsing, search and install take filters (e.g. game version, platform).</summary>
    public interface IStoreFilterProvider
    {
        IEnumerable<string> GetSupportedFilterKeys();
        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);
        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters);
        Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default);
        Task<ModuleShared.RunningTask?> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default);
    }

    public class PagedRecords<T>(int totalCount, int page, int pageSize, IReadOnlyList<T> records)
    {
        public static PagedRecords<T> Empty => new(0, 0, 0, []);

        public int TotalCount { get; } = totalCount;
        public int Page { get; } = page;
        public int PageSize { get; } = pageSize;
        public IReadOnlyList<T> Records { get; } = records;
    }

    /// <summary>What the datastore keeps of an installed entry.</summary>
    public class InstalledItem
    {
        public string EntryId { get; set; } = "";
        /// <summary>The class name of the store that installed it.</summary>
        public string StoreName { get; set; } = "";
        public DateTime InstalledOn { get; set; }
        public string? InstalledVersion { get; set; }
        public List<string>? EntryInstalledFiles { get; set; }
        public bool Disabled { get; set; }
    }
}
