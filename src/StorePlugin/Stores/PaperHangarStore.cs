/*
 * Implements a plugin store backed by the Hangar web API, covering browsing by category, search,
 * single-entry lookup, install and update, enable/disable and removal of plugins in the server's
 * plugins folder. Listing and search build a project query, deserialize the page, and hand it to
 * ConvertResultToEntries, which fetches one version per project in parallel and caches each built
 * entry under a key made from the project and the platform filters. Installs resolve an entry
 * through GetEntry or GetEntryWithFilters, then a running task calls InstallPlugin, which
 * downloads to a temp file, removes any earlier install through DeleteEntry, places the files and
 * writes an InstalledItem record. That record's file list and Disabled flag are what DeleteEntry
 * and SetEntryDisabled later read to find and move the files.
 */
using ModuleShared;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace StorePlugin.Stores
{
    internal partial class PaperHangarStore : StoreBase
    {
        /// <summary>
        /// Base address for every API request, read once when the type is initialized: the
        /// HANGAR_API_BASE environment variable wins, otherwise the public v1 API is used. Changing
        /// the variable after startup has no effect.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("HANGAR_API_BASE") ?? "https://hangar.papermc.io/api/v1";
        /// <summary>
        /// The two meta category ids are never sent to the API as categories:
        /// GetEntriesForCategoryWithFilters answers the installed one from local records and turns
        /// the popular one into an uncategorized query sorted by downloads.
        /// </summary>
        private const string PopularMetaCategory = "__POPULAR__";
        private const string InstalledMetaCategory = "__INSTALLED__";
        /// <summary>
        /// Both folder names are combined with App.BaseDirectory; installed files sit in the first
        /// folder while enabled and are moved to the second by SetEntryDisabled.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";
        /// <summary>
        /// Entries are held for 15 minutes under keys from GetEntryCacheKey, or under the bare id
        /// in GetEntry. Cached objects are reused across calls, so each cache hit re-runs
        /// PopulateInstallInfo to bring install state up to date.
        /// </summary>
        private readonly InMemoryCache<string, PaperHangarEntry> EntryCache = new(TimeSpan.FromMinutes(15));
        /// <summary>
        /// Holds the flattened version lists per platform for an hour, keyed as built in
        /// GetPlatformVersionOptions.
        /// </summary>
        private readonly InMemoryCache<string, List<string>> OptionsCache = new(TimeSpan.FromHours(1));
        /// <summary>
        /// These key strings are also the ones looked up in every filter dictionary in this class,
        /// so renaming one here alone would silently stop that filter from applying.
        /// </summary>
        private static readonly string[] SupportedFilterKeys = ["Platform", "PlatformVersion"];
        private static readonly string[] HangarPlatforms = ["PAPER", "VELOCITY", "WATERFALL"];

        public PaperHangarStore(ModuleShared.IApplicationWrapper app, ModuleShared.IRunningTasksManager tasks, ModuleShared.IDataStoreProvider datastore) : base(app, tasks, datastore)
        {

        }

        public override string Name => "Hangar";
        public override string Description => "Hangar allows you to find and download the best Paper plugins, Velocity plugins or Waterfall plugins for your Minecraft server";
        public override string LogoUrl => "https://hangar.papermc.io/_nuxt/hangar-logo.DNKyJEtq.svg";
        public override string BrandColor1 => "#3371ed";
        public override string BrandColor2 => "#000";
        public override string BrandColor3 => "#fff";
        public override bool CanInstall => true;
        public override bool CanUninstall => true;
        public override bool CanUpdate => true;
        public override bool CanEnableDisable => true;
        public override bool Unavailable => false;

        /// <summary>
        /// Returned unchanged for every entry type and page. The first two constructor arguments
        /// are the display name and the id; ids other than the two meta ones are sent verbatim as
        /// the Hangar category query value.
        /// </summary>
        private static readonly IEnumerable<IStoreCategory> PaperHangarCategories = new List<IStoreCategory>
        {
            new ModuleShared.StoreCategoryVM("Popular Plugins", PopularMetaCategory, "", "trophy", "", "", "Frequently downloaded plugins"),
            new ModuleShared.StoreCategoryVM("Installed Plugins", InstalledMetaCategory, "", "hard_drive_2", "", "", "Plugins installed on this server"),
            new ModuleShared.StoreCategoryVM("Admin Tools", "admin_tools", "", "handyman", "", "", ""),
            new ModuleShared.StoreCategoryVM("Chat", "chat", "", "chat_bubble", "", "", ""),
            new ModuleShared.StoreCategoryVM("Developer Tools", "dev-tools", "", "data_object", "", "", ""),
            new ModuleShared.StoreCategoryVM("Economy", "economy", "", "payments", "", "", ""),
            new ModuleShared.StoreCategoryVM("Gameplay", "gameplay", "", "stadia_controller", "", "", ""),
            new ModuleShared.StoreCategoryVM("Games", "games", "", "gamepad", "", "", ""),
            new ModuleShared.StoreCategoryVM("Protection", "protection", "", "health_and_safety", "", "", ""),
            new ModuleShared.StoreCategoryVM("Role Playing", "role_playing", "", "chess", "", "", ""),
            new ModuleShared.StoreCategoryVM("World Management", "world_management", "", "globe", "", "", ""),
            new ModuleShared.StoreCategoryVM("Miscellaneous", "misc", "", "category", "", "", "")
        };

        public override IEnumerable<string> GetSupportedFilterKeys() => SupportedFilterKeys;

        /// <summary>
        /// Without current filters, a PlatformVersion request passes a null platform, which
        /// GetPlatformVersionOptions treats as PAPER; unknown keys yield an empty list rather than
        /// an error.
        /// </summary>
        public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey)
        {
            return filterKey switch
            {
                "Platform" => Task.FromResult<IEnumerable<string>>(HangarPlatforms),
                "PlatformVersion" => GetPlatformVersionOptions(null),
                _ => Task.FromResult<IEnumerable<string>>(Array.Empty<string>())
            };
        }

        /// <summary>
        /// Only PlatformVersion depends on the other selections; every other key falls back to the
        /// single-argument overload.
        /// </summary>
        public override Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
        {
            // For PlatformVersion, return versions for the selected platform only
            if (filterKey == "PlatformVersion")
            {
                // A null dictionary or a missing Platform key gives a null platform, which ends up
                // as the Paper version list.
                string? platform = currentFilters?.GetValueOrDefault("Platform");
                return GetPlatformVersionOptions(platform);
            }
            return GetAvailableFilterValues(filterKey);
        }

        private async Task<IEnumerable<string>> GetPlatformVersionOptions(string? platform)
        {
            // The key uses the platform text as passed, so null becomes "PlatformVersion:PAPER"
            // while "velocity" and "VELOCITY" are cached under separate keys even though both
            // query VELOCITY.
            string cacheKey = $"PlatformVersion:{platform ?? "PAPER"}";
            if (OptionsCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // Upper-cased before matching, so any casing of the two named platforms works; null or
            // any other value maps to PAPER.
            string apiPlatform = platform?.ToUpperInvariant() switch
            {
                "VELOCITY" => "VELOCITY",
                "WATERFALL" => "WATERFALL",
                _ => "PAPER"
            };

            // A non-success status, empty list or thrown exception all end with an empty list and
            // nothing cached, so the next call tries the request again.
            try
            {
                var response = await HttpClient.GetAsync($"{ApiBase}/platforms/{apiPlatform}/versions");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var versions = JsonConvert.DeserializeObject<List<HangarPlatformVersion>>(json);
                    if (versions != null && versions.Count > 0)
                    {
                        // Each platform version contributes its sub-versions when it has any,
                        // otherwise its own version string. For example a version "1.20" with
                        // sub-versions ["1.20.1", "1.20.2"] adds those two, and one with no
                        // sub-versions adds "1.20".
                        var result = versions.SelectMany(v => v.SubVersions.Count > 0 ? v.SubVersions : new List<string> { v.Version }).ToList();
                        // Only a non-empty list reaches the cache.
                        OptionsCache.Add(cacheKey, result);
                        return result;
                    }
                }
            }
            catch
            {
                // Fall through to empty result
            }

            // The cache lookup failed to get here, so cached is null and the result is a new empty
            // list.
            return cached ?? new List<string>();
        }

        /// <summary>
        /// Appends filter parameters to a project listing URL that already has a query string,
        /// since each addition starts with "&amp;". For example {Platform: "PAPER",
        /// PlatformVersion: "1.20.4"} adds "&amp;platform=PAPER&amp;version=1.20.4"; blank values
        /// are skipped. Project listings carry the version as "version", whereas BuildVersionUrl
        /// sends it as "platformVersion".
        /// </summary>
        private static string AppendPlatformFilters(string url, Dictionary<string, string>? filters)
        {
            if (filters == null || filters.Count == 0) return url;
            if (filters.TryGetValue("Platform", out var platform) && !string.IsNullOrWhiteSpace(platform))
                url += $"&platform={Uri.EscapeDataString(platform)}";
            if (filters.TryGetValue("PlatformVersion", out var platformVersion) && !string.IsNullOrWhiteSpace(platformVersion))
                url += $"&version={Uri.EscapeDataString(platformVersion)}";
            return url;
        }

        /// <summary>
        /// Examples: ("abc", "PAPER", "1.20") gives "abc:PAPER:1.20", ("abc", "PAPER", null) gives
        /// "abc:PAPER", and a missing platform gives plain "abc" even when a version is set, the
        /// same key GetEntry uses for unfiltered entries.
        /// </summary>
        private static string GetEntryCacheKey(string id, string? platform, string? platformVersion)
        {
            if (string.IsNullOrEmpty(platform)) return id;
            if (!string.IsNullOrEmpty(platformVersion)) return $"{id}:{platform}:{platformVersion}";
            return $"{id}:{platform}";
        }

        /// <summary>
        /// Builds the per-project versions query; every caller here passes a limit of 1, so each
        /// entry is built from the first version the API returns for the given filters.
        /// </summary>
        private static string BuildVersionUrl(string projectKey, string? platform, string? platformVersion, int limit)
        {
            string url = $"{ApiBase}/projects/{projectKey}/versions?limit={limit}";
            if (!string.IsNullOrWhiteSpace(platform))
                url += $"&platform={Uri.EscapeDataString(platform)}";
            if (!string.IsNullOrWhiteSpace(platformVersion))
                url += $"&platformVersion={Uri.EscapeDataString(platformVersion)}";
            return url;
        }

        /// <summary>
        /// Deletes every recorded file of an installed entry, then its datastore record. The first
        /// path that resolves outside the folder or fails to delete returns a failure before the
        /// record is touched, so the record survives; files already gone from disk are skipped
        /// without error.
        /// </summary>
        public override Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
        {
            var installedItem = FindInstalledItem(id);
            if (installedItem == null)
            {
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
            }

            foreach (var filename in installedItem.EntryInstalledFiles ?? new List<string>())
            {
                // The folder follows the item's Disabled flag because SetEntryDisabled moves the
                // files there. Both paths are made absolute so the prefix comparison below works
                // on resolved paths.
                var pluginsDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, installedItem.Disabled ? DisabledPluginsDir : PluginsDir));
                var fullPath = Path.GetFullPath(Path.Combine(pluginsDir, filename));
                // A recorded name such as "../other.jar" resolves outside the folder and aborts
                // the removal; the comparison ignores case only on Windows.
                if (!fullPath.StartsWith(pluginsDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return Task.FromResult(ActionResult.FailureReason($"File {filename} is not in the plugins directory."));

                if (File.Exists(fullPath))
                {
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        return Task.FromResult(ActionResult.FailureReason($"Failed to delete file {filename}: {ex.Message}"));
                    }
                }
            }

            // Reached only after every listed file was either deleted or absent.
            datastore.Delete(installedItem);
            return Task.FromResult(ActionResult.Success);
        }

        /// <summary>
        /// Paging and entry type are ignored; the same static list comes back for every call.
        /// </summary>
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(PaperHangarCategories);
        }

        /// <summary>
        /// Turns a project page into entries: each project is served from the entry cache or costs
        /// one version request. A project whose version request returns a non-success status is
        /// dropped, so a page can hold fewer entries than the API listed; a project with no
        /// matching version still becomes an entry with a null version. Exceptions from a request
        /// propagate out of the parallel loop.
        /// </summary>
        private async Task<List<IStoreEntry>> ConvertResultToEntries(HangarResult<HangarProject> result, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            var entries = new List<IStoreEntry>();
            // With no filters both values are null, so cache keys are bare project ids and match
            // the ones GetEntry writes.
            var platform = filters?.GetValueOrDefault("Platform");
            var platformVersion = filters?.GetValueOrDefault("PlatformVersion");

            // Process projects in parallel, fetching versions for each
            await Parallel.ForEachAsync(
                result.Result,
                cancellationToken,
                async (project, loopCancellationToken) =>
                {
                    // Same key scheme as GetEntryWithFilters, so entries cached while browsing
                    // serve later filtered installs.
                    var cacheKey = GetEntryCacheKey(project.ProjectKey, platform, platformVersion);
                    if (EntryCache.TryGetValue(cacheKey, out var cachedEntry))
                    {
                        PopulateInstallInfo(cachedEntry);
                        // The loop bodies run concurrently and List is not thread-safe, so every
                        // Add happens under a lock on the list.
                        lock (entries) { entries.Add(cachedEntry); }
                        return;
                    }

                    // Fetch versions for this project
                    var versionUrl = BuildVersionUrl(project.ProjectKey, platform, platformVersion, 1);
                    var versionResponse = await HttpClient.GetAsync(versionUrl, loopCancellationToken);
                    if (versionResponse.IsSuccessStatusCode)
                    {
                        var versionContent = await versionResponse.Content.ReadAsStringAsync();
                        var versionResult = JsonConvert.DeserializeObject<HangarResult<HangarVersion>>(versionContent);
                        
                        // FirstOrDefault gives null when the filters matched no version;
                        // SelectedPlatform keeps the platform the entry was fetched for.
                        var entry = new PaperHangarEntry(project, versionResult?.Result?.FirstOrDefault()) { SelectedPlatform = platform };
                        PopulateInstallInfo(entry);
                        // Cached before being added, so a repeat of the same page within 15
                        // minutes makes no version requests.
                        EntryCache.Add(cacheKey, entry);
                        
                        lock (entries) { entries.Add(entry); }
                    }
                }
            );

            // Parallel fetches end in any order: keep the service's order (e.g. most downloaded first)
            entries = entries.OrderBy(e => result.Result.FindIndex(p => p.ProjectKey == e.Id)).ToList();
            return entries;
        }

        /// <summary>
        /// Same as the filtered overload with no filters.
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return await GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Installed entries come from local records and ignore paging, page size and filters.
            if (categoryId == InstalledMetaCategory)
            {
                return await GetInstalledEntries();
            }

            // Page is zero-based: page 2 with pageSize 50 gives offset 100. Popular lists all
            // projects by downloads descending; any other id filters by category and sorts by
            // stars descending.
            string url = categoryId switch
            {
                PopularMetaCategory => $"{ApiBase}/projects?limit={pageSize}&offset={page * pageSize}&sort=-downloads",
                _ => $"{ApiBase}/projects?category={Uri.EscapeDataString(categoryId)}&limit={pageSize}&offset={page * pageSize}&sort=-stars"
            };
            url = AppendPlatformFilters(url, filters);

            var response = await HttpClient.GetAsync(url);
            // A failed listing yields an empty page rather than an exception.
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<HangarResult<HangarProject>>(content);

            if (result == null || result.Result == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var entries = await ConvertResultToEntries(result, filters);
            // The total comes from the API's pagination count, while the entries list may be
            // shorter where version requests failed.
            return new PagedRecords<IStoreEntry>(result.Pagination.Count, page, pageSize, entries);
        }

        /// <summary>
        /// Unfiltered lookup cached under the bare id. It makes two requests, project then first
        /// version, and returns null when either fails or the project has no versions at all,
        /// unlike listings, which keep versionless projects.
        /// </summary>
        public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
        {
            if (EntryCache.TryGetValue(id, out var entry))
            {
                PopulateInstallInfo(entry);
                return entry;
            }

            // Fetch project first
            var projectUrl = $"{ApiBase}/projects/{id}";
            var projectResponse = await HttpClient.GetAsync(projectUrl);
            if (!projectResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var projectContent = await projectResponse.Content.ReadAsStringAsync();
            var project = JsonConvert.DeserializeObject<HangarProject>(projectContent);
            if (project == null)
            {
                return null;
            }

            // Fetch version separately
            var versionUrl = BuildVersionUrl(id, null, null, 1);
            var versionResponse = await HttpClient.GetAsync(versionUrl);
            if (!versionResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var versionContent = await versionResponse.Content.ReadAsStringAsync();
            var versionResult = JsonConvert.DeserializeObject<HangarResult<HangarVersion>>(versionContent);
            if (versionResult == null || versionResult.Result.Count == 0)
            {
                return null;
            }

            // The entry is built from the first version returned, with no platform recorded.
            entry = new PaperHangarEntry(project, versionResult.Result[0]);
            PopulateInstallInfo(entry);
            EntryCache.Add(id, entry);
            return entry;
        }

        /// <summary>
        /// Like GetEntry but the version request carries the platform filters and the result is
        /// cached under the filtered key. A null result means the project or a version matching
        /// those filters could not be found.
        /// </summary>
        private async Task<PaperHangarEntry?> GetEntryWithFilters(string id, Dictionary<string, string> filters)
        {
            var platform = filters.GetValueOrDefault("Platform");
            var platformVersion = filters.GetValueOrDefault("PlatformVersion");
            var cacheKey = GetEntryCacheKey(id, platform, platformVersion);

            // A cache hit may have been stored by ConvertResultToEntries during browsing with the
            // same filters.
            if (EntryCache.TryGetValue(cacheKey, out var entry))
            {
                PopulateInstallInfo(entry);
                return entry;
            }

            // Fetch project first
            var projectResponse = await HttpClient.GetAsync($"{ApiBase}/projects/{id}");
            if (!projectResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var projectContent = await projectResponse.Content.ReadAsStringAsync();
            var project = JsonConvert.DeserializeObject<HangarProject>(projectContent);
            if (project == null)
            {
                return null;
            }

            // Fetch version with platform filters
            var versionUrl = BuildVersionUrl(id, platform, platformVersion, 1);
            var versionResponse = await HttpClient.GetAsync(versionUrl);
            if (!versionResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var versionContent = await versionResponse.Content.ReadAsStringAsync();
            var versionResult = JsonConvert.DeserializeObject<HangarResult<HangarVersion>>(versionContent);
            if (versionResult == null || versionResult.Result.Count == 0)
            {
                return null;
            }

            // Unlike GetEntry, SelectedPlatform is set here so the entry records which platform it
            // was resolved for.
            entry = new PaperHangarEntry(project, versionResult.Result[0])
            {
                SelectedPlatform = platform
            };
            EntryCache.Add(cacheKey, entry);
            return entry;
        }

        /// <summary>
        /// Returns the running task at once; the install runs inside it and its outcome is reported
        /// through the task state rather than the return value. The name says Updating or
        /// Installing from IsInstalled, which PopulateInstallInfo filled in during the lookup.
        /// </summary>
        public override async Task<RunningTask?> InstallEntry(string id, CancellationToken cancellationToken = default)
        {
            var iEntry = await GetEntry(id);
            // A missing entry or one of another type yields a failed task instead of null.
            if (iEntry is not PaperHangarEntry entry) return RunningTask.FailureReason($"No such entry with id {id}");
            string taskName = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...";
            return RunningTasks.CreateTask(taskName).RunAsync(async task =>
            {
                try
                {
                    // The event fires before the download starts; AfterInstallEntry fires only
                    // when InstallPlugin reports success.
                    BeforeInstallEntry?.Invoke(this, new ModuleShared.EventArgs<IStoreEntry>(entry));
                    var result = await InstallPlugin(entry, task);
                    if (!result.Status)
                    {
                        task.End(ModuleShared.TaskState.Failed, $"Failed to install {entry.Name}: {result.Reason}");
                        return;
                    }
                    AfterInstallEntry?.Invoke(this, new ModuleShared.EventArgs<IStoreEntry>(entry));
                    task.End(ModuleShared.TaskState.Success, "");
                    return;
                }
                catch (Exception ex)
                {
                    // Exceptions thrown during install end the task as failed with the message;
                    // none leave the task body.
                    task.End(ModuleShared.TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Empty or null filters take the plain install path; otherwise the filtered lookup is
        /// tried first.
        /// </summary>
        public override async Task<RunningTask?> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default)
        {
            if (filters == null || filters.Count == 0)
            {
                return await InstallEntry(id, cancellationToken);
            }

            // Try to get entry with filters, fallback to regular GetEntry
            var entry = await GetEntryWithFilters(id, filters) ?? await GetEntry(id) as PaperHangarEntry;
            if (entry == null) return RunningTask.FailureReason($"No such entry with id {id}");
            string taskName = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...";
            return RunningTasks.CreateTask(taskName).RunAsync(async task =>
            {
                try
                {
                    BeforeInstallEntry?.Invoke(this, new ModuleShared.EventArgs<IStoreEntry>(entry));
                    var result = await InstallPlugin(entry, task);
                    if (!result.Status)
                    {
                        task.End(ModuleShared.TaskState.Failed, $"Failed to install {entry.Name}: {result.Reason}");
                        return;
                    }
                    AfterInstallEntry?.Invoke(this, new ModuleShared.EventArgs<IStoreEntry>(entry));
                    task.End(ModuleShared.TaskState.Success, "");
                    return;
                }
                catch (Exception ex)
                {
                    task.End(ModuleShared.TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Performs a full GET of the URL and returns its Content-Type media type, or an empty
        /// string on a non-success status or a missing header.
        /// </summary>
        private async Task<string> GetMimeTypeFromURI(string uri)
        {
            var req = await HttpClient.GetAsync(uri);
            if (!req.IsSuccessStatusCode) return string.Empty;
            if (req.Content.Headers.ContentType?.MediaType is { } mediaType)
                return mediaType;
            return string.Empty;
        }

        /// <summary>
        /// Downloads the entry's file, checks it is a zip or jar by content type, replaces any
        /// existing install of the same id, places the file or extracted contents in the plugins
        /// folder and records the installed files. Failures come back as a failed ActionResult;
        /// extraction and move errors also end the task directly.
        /// </summary>
        private async Task<ActionResult> InstallPlugin(PaperHangarEntry entry, RunningTask? task)
        {
            var acceptableContentTypes = new[]
            {
                "application/zip",
                "application/x-zip-compressed",
                "application/octet-stream",
                "application/x-java-archive",
                "application/java-archive"
            };

            var url = entry.DownloadUrl;
            // An entry built without a version, or one whose version has no download link, stops
            // here.
            if (string.IsNullOrWhiteSpace(url)) {
                return ActionResult.FailureReason($"No download URL found for entry {entry.Name} - it may need to be installed manually.");
            }

            // A failed request gives an empty string, which is not in the list and so reports that
            // manual install is needed; the list check ignores case.
            var mimeType = await GetMimeTypeFromURI(url);
            if (!acceptableContentTypes.Contains(mimeType, StringComparer.OrdinalIgnoreCase)) {
                return ActionResult.FailureReason($"Plugin is not available via direct download and must be installed manually.");
            }

            // This switch is case-sensitive, so an accepted type in different casing falls to the
            // default and gets ".jar".
            var newExtension = mimeType switch
            {
                "application/zip" or "application/x-zip-compressed" => ".zip",
                "application/octet-stream" or "application/x-java-archive" or "application/java-archive" => ".jar",
                _ => ".jar"
            };
            // The URL's own extension and file name are preferred. Only if the URL has none is a
            // name made from the entry name with every character outside letters, digits,
            // underscore and hyphen replaced by "_": "My Plugin!" becomes "My_Plugin_" plus the
            // extension derived from the content type.
            var ext = Path.GetExtension(url);
            var fname = Path.GetFileName(url);
            if (string.IsNullOrWhiteSpace(ext) || !ext.StartsWith('.')) {
                var safeName = PluginNameSanitizer().Replace(entry.Name, "_");
                ext = newExtension;
                fname = safeName + ext;
            }

            // A fresh GUID in the temp name keeps concurrent downloads of the same project from
            // colliding, and the extension is kept so the branch below can read it.
            var tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Slug}-{Guid.NewGuid()}{ext}");
            if (!await Utilities.DownloadFileWithProgressAsync(url, tempPath, task, false, UserAgent)) {
                return ActionResult.FailureReason($"Failed to download {entry.Name}");
            }
            BeforeInstallEntry?.Invoke(entry, new ModuleShared.EventArgs<IStoreEntry>(entry));
            // Marked temporary while in the temp folder; the jar branch sets the attribute back to
            // Normal after the move.
            if (OperatingSystem.IsWindows()) File.SetAttributes(tempPath, FileAttributes.Temporary);
            // Updating: the installed version's files and record make way for the new one
            if (FindInstalledItem(entry.Id) is not null && await DeleteEntry(entry.Id) is { Status: false } removal) return removal;
            var installedFiles = new List<string>();
            // The branch follows the extension taken from the URL, not the content type, so a URL
            // ending in an extension other than zip or jar fails here after the download.
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Archives are always unpacked into the enabled plugins folder, and the reported
                // relative paths become the recorded file list.
                string pluginsDir = Path.Combine(App.BaseDirectory, PluginsDir);
                Directory.CreateDirectory(pluginsDir);
                try
                {
                    var extracted = new List<string>();
                    // throwOnError makes extraction problems surface as exceptions caught below;
                    // the archive is kept so the temp file is removed only at the end.
                    await Utilities.ExtractZipArchiveAsync(tempPath, pluginsDir,
                        purgeTargetDirectory: null, subdirectoryName: null, ignoredFiles: null,
                        throwOnError: true, deleteArchiveWhenDone: false, null, extractedRelativePaths: extracted);
                    installedFiles.AddRange(extracted);
                }
                catch (Exception e)
                {
                    task?.End(ModuleShared.TaskState.Failed, $"Failed to extract {entry.Name}: {e.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {e.Message}");
                }
            }
            else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            {
                // An existing file with the same name is overwritten. Only the bare file name is
                // recorded, which DeleteEntry and SetEntryDisabled later combine with the folder
                // for the item's Disabled state.
                string pluginsDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, PluginsDir));
                var targetPath = Path.Combine(pluginsDir, fname);
                try
                {
                    Directory.CreateDirectory(pluginsDir);
                    File.Move(tempPath, targetPath, overwrite: true);
                    installedFiles.Add(fname);
                    if (OperatingSystem.IsWindows()) File.SetAttributes(targetPath, FileAttributes.Normal);
                }
                catch (Exception e)
                {
                    task?.End(ModuleShared.TaskState.Failed, $"Failed to install {entry.Name}: {e.Message}");
                    return ActionResult.FailureReason($"Failed to install {entry.Name}: {e.Message}");
                }
            }
            else
            {
                task?.End(ModuleShared.TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
            }

            // The store name and version are saved with the file list; this record is what
            // FindInstalledItem later finds, to report IsInstalled and to drive removal.
            var installedItem = new InstalledItem
            {
                EntryId = entry.Id,
                StoreName = "PaperHangarStore",
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles
            };
            datastore.Add(installedItem);
            // After a jar move the temp path no longer exists, and File.Delete does nothing for a
            // missing file, so this only removes downloaded archives.
            File.Delete(tempPath);
            AfterInstallEntry?.Invoke(entry, new ModuleShared.EventArgs<IStoreEntry>(entry));

            return ActionResult.Success;
        }

        /// <summary>
        /// Moves an installed entry's recorded files between the plugins folder and the disabled
        /// folder and saves the new flag. Asking for the state the item is already in returns at
        /// once; recorded files missing from the source folder are skipped.
        /// </summary>
        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
        {
            var installedItem = FindInstalledItem(id);
            if (installedItem == null)
            {
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
            }

            if (installedItem.Disabled == disabled)
                return Task.FromResult(ActionResult.Success);

            // The flag changes on the in-memory item first, but datastore.Update runs only after
            // every move, so a move that throws leaves the stored record unchanged.
            installedItem.Disabled = disabled;
            var pluginsDir = Path.Combine(App.BaseDirectory, PluginsDir);
            var disabledDir = Path.Combine(App.BaseDirectory, DisabledPluginsDir);

            if (disabled)
            {
                // Move files to plugins.disabled
                if (!Directory.Exists(disabledDir))
                    Directory.CreateDirectory(disabledDir);
                foreach (var file in installedItem.EntryInstalledFiles ?? new List<string>())
                {
                    var sourcePath = Path.Combine(pluginsDir, file);
                    var destPath = Path.Combine(disabledDir, file);
                    // Overwriting lets a stale copy left in the destination give way to the file
                    // being moved.
                    if (File.Exists(sourcePath))
                        File.Move(sourcePath, destPath, overwrite: true);
                }
            }
            else
            {
                // Move files back to plugins
                if (!Directory.Exists(pluginsDir))
                    Directory.CreateDirectory(pluginsDir);
                foreach (var file in installedItem.EntryInstalledFiles ?? new List<string>())
                {
                    var sourcePath = Path.Combine(disabledDir, file);
                    var destPath = Path.Combine(pluginsDir, file);
                    if (File.Exists(sourcePath))
                        File.Move(sourcePath, destPath, overwrite: true);
                }
            }

            // Persisting the flag is what lets DeleteEntry later look in the right folder.
            datastore.Update(installedItem);
            return Task.CompletedTask;
        }

        public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Same as the filtered search with no filters.
            return await SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // The search term is escaped before going into the query; results sort by downloads
            // descending with exact name matches favoured, and paging works as in category
            // listings.
            string url = $"{ApiBase}/projects?query={Uri.EscapeDataString(searchTerm)}&limit={pageSize}&offset={page * pageSize}&sort=-downloads&prioritizeExactMatch=true";
            url = AppendPlatformFilters(url, filters);

            var response = await HttpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<HangarResult<HangarProject>>(content);

            if (result == null || result.Result == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var entries = await ConvertResultToEntries(result, filters);
            // As with categories, the total is the API count and the entry list may be shorter.
            return new PagedRecords<IStoreEntry>(result.Pagination.Count, page, pageSize, entries);
        }

        /// <summary>
        /// Matches each character that is not an ASCII letter, digit, underscore or hyphen, for
        /// replacement when a file name is built from the entry name.
        /// </summary>
        [GeneratedRegex("[^a-zA-Z0-9_\\-]")]
        private static partial Regex PluginNameSanitizer();
    }
}
