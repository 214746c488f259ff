/*
 * Connects the server's store plugin to the Modrinth web API. It lists categories, searches and
 * pages projects, resolves each project's newest matching version, and downloads, updates, removes
 * or moves installed files under the application's base directory. Browse and search calls build a
 * search URL with JSON facets; ConvertResultToEntries then fetches each hit's version list in
 * parallel and caches the resulting entries for fifteen minutes. Installs run inside a
 * RunningTask: InstallPluginWithDependencies walks required dependencies depth-first before
 * calling InstallPlugin. InstallPlugin checks the download's content type, downloads to a temp
 * file, clears any previous install through DeleteEntry and records the placed files in the
 * datastore. DeleteEntry and SetEntryDisabled later resolve those recorded paths again, so all
 * three share the path format InstallPlugin writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using ModuleShared;
using Newtonsoft.Json;
using static ModuleShared.Utilities;


namespace StorePlugin.Stores
{
    internal partial class ModrinthStore : StoreBase, IStoreFilterProvider
    {
        /// <summary>
        /// Sentinel category ids. They head the category list, and GetEntriesForCategoryWithFilters
        /// compares the requested id against them before building any facet, so they are never sent
        /// to the API as category names.
        /// </summary>
        private const string PopularMetaCategory = "__POPULAR__";
        private const string InstalledMetaCategory = "__INSTALLED__";

        /// <summary>
        /// Target folders under App.BaseDirectory. GetInstallDirName picks between the enabled pair
        /// and GetDisabledInstallDirName between the disabled pair; both default to the plugin
        /// folders.
        /// </summary>
        private const string PluginsDir = "plugins";
        private const string DisabledPluginsDir = "plugins.disabled";
        private const string ModsDir = "mods";
        private const string DisabledModsDir = "mods.disabled";

        /// <summary>
        /// Read once when the type is initialised. If the MODRINTH_API_BASE environment variable is
        /// unset, the public v2 endpoint is used, and every request URL in the class is built on
        /// this value.
        /// </summary>
        private static readonly string ApiBase = Environment.GetEnvironmentVariable("MODRINTH_API_BASE") ?? "https://api.modrinth.com/v2";
        /// <summary>
        /// Project types hidden from the category list and from the Type filter options.
        /// </summary>
        private static readonly string[] ExcludedProjectTypes = new[] { "modpack", "resourcepack", "shader", "datapack" };
        /// <summary>
        /// Returned as-is by GetSupportedFilterKeys. GameVersions and ModLoaders are read by
        /// BuildSearchFacets, GetEntryWithFilters and, for ModLoaders, GetInstallDirName; Type is
        /// read only by BuildSearchFacets.
        /// </summary>
        private static readonly string[] SupportedFilterKeys = new[] { "GameVersions", "ModLoaders", "Type" };

        /// <summary>
        /// Filled once by GetModrinthCategories and never cleared or expired. Whatever list was
        /// built first, even one holding only the two meta categories, lasts as long as this store
        /// instance.
        /// </summary>
        private List<IStoreCategory>? _cachedCategories;
        /// <summary>
        /// Keyed by Modrinth project id. GetEntry and ConvertResultToEntries fill and read it, and
        /// SetEntryDisabled reads it. Entries built by GetEntryWithFilters are never stored, so a
        /// filtered version never replaces the cached newest one.
        /// </summary>
        private readonly InMemoryCache<string, ModrinthEntry> EntryCache = new InMemoryCache<string, ModrinthEntry>(TimeSpan.FromMinutes(15));
        /// <summary>
        /// Keyed by the literal strings GameVersions, ModLoaders and ProjectTypes, one slot per
        /// option list fetched from a tag endpoint.
        /// </summary>
        private readonly InMemoryCache<string, List<string>> OptionsCache = new InMemoryCache<string, List<string>>(TimeSpan.FromMinutes(15));

        public ModrinthStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore)
        {
        }

        public override string Name => "Modrinth";
        public override string Description => "A community-driven platform for Minecraft mods and resource packs.";
        public override string LogoUrl => "data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='512' height='514' viewBox='0 0 512 514' class='modrinth-icon text-brand' data-v-e2ec24a7=''%3E%3Cpath fill='%231bd96a' fill-rule='evenodd' d='M503.16 323.56c11.39-42.09 12.16-87.65.04-132.8C466.57 54.23 326.04-26.8 189.33 9.78 83.81 38.02 11.39 128.07.69 230.47h43.3c10.3-83.14 69.75-155.74 155.76-178.76 106.3-28.45 215.38 28.96 253.42 129.67l-42.14 11.27c-19.39-46.85-58.46-81.2-104.73-95.83l-7.74 43.840c36.53 13.47 66.16 43.84 77 84.25 15.8 58.89-13.62 119.23-67 144.26l11.53 42.99c70.16-28.95 112.31-101.86 102.34-177.02l41.98-11.23a210.2 210.2 0 0 1-3.86 84.16z' clip-rule='evenodd'%3E%3C/path%3E%3Cpath fill='%231bd96a' d='M321.99 504.22C185.27 540.8 44.75 459.77 8.11 323.24A257.6 257.6 0 0 1 0 275.46h43.27c1.09 11.91 3.2 23.89 6.41 35.83 3.36 12.51 7.77 24.46 13.11 35.78l38.59-23.15c-3.25-7.5-5.99-15.32-8.17-23.45-24.04-89.6 29.2-181.7 118.92-205.71 17-4.55 34.1-6.32 50.8-5.61L255.19 133c-10.46.05-21.08 1.42-31.66 4.25-66.22 17.73-105.52 85.7-87.78 151.84 1.1 4.07 2.38 8.04 3.84 11.9l49.35-29.61-14.87-39.43 46.6-47.87 58.9-12.69 17.05 20.99-27.15 27.5-23.68 7.45-16.92 17.39 8.290 23.07s16.79 17.84 16.82 17.85l23.72-6.31 16.88-18.54 36.86-11.67 10.98 24.7-38.03 46.63-63.73 20.18-28.58-31.82-49.82 29.89c25.54 29.08 63.94 45.23 103.75 41.86l11.53 42.99c-59.41 7.86-117.44-16.73-153.49-61.91l-38.41 23.04c50.61 66.49 138.2 99.43 223.97 76.48 61.74-16.52 109.79-58.6 135.81-111.78l42.64 15.5c-30.89 66.28-89.84 118.94-166.07 139.34'%3E%3C/path%3E%3C/svg%3E";
        public override string BrandColor1 => "#1bd96a";
        public override string BrandColor2 => "#000";
        public override string BrandColor3 => "#fff";
        /// <summary>
        /// Install, uninstall and update are advertised to callers; enable/disable is reported as
        /// unavailable.
        /// </summary>
        public override bool CanInstall => true;
        public override bool CanUninstall => true;
        public override bool CanUpdate => true;
        public override bool CanEnableDisable => false;
        public override bool Unavailable => false;

        // Note: manual category caching: result and timeout can be inconsistent otherwise
        private async Task<IEnumerable<IStoreCategory>> GetModrinthCategories(CancellationToken cancellationToken = default)
        {

            // A cached list returns at once without any request; the cancellation token only
            // reaches the single HTTP call below.
            if (_cachedCategories is not null)
            {
                return _cachedCategories;
            }

            // The two meta categories always lead the list. Categories from the API are appended
            // after them and sorted among themselves only.
            var categories = new List<IStoreCategory>
            {
                new StoreCategoryVM("Popular Plugins", PopularMetaCategory, "", "trophy", "", "", "Frequently downloaded plugins"),
                new StoreCategoryVM("Installed Plugins", InstalledMetaCategory, "", "hard_drive_2", "", "", "Plugins installed on this server"),
            };

            // Any exception, including cancellation or malformed JSON, leaves only the two meta
            // categories, and that shorter list is then cached below.
            try
            {
                var res = await HttpClient.GetAsync($"{ApiBase}/tag/category", cancellationToken);
                if (res.IsSuccessStatusCode)
                {
                    string content = await res.Content.ReadAsStringAsync();
                    var modrinthCategories = JsonConvert.DeserializeObject<ModrinthCategory[]>(content);

                    if (modrinthCategories != null)
                    {
                        // Build combined category list: regular categories first, then create separate entries for mod categories
                        var allCategories = new List<IStoreCategory>();

                        // Add regular categories (all project types except the excluded ones)
                        var regularCategories = modrinthCategories
                            .Where(c => !ExcludedProjectTypes.Contains(c.ProjectType))
                            .Select(c => new StoreCategoryVM(
                                FormatCategoryName(c.Name),
                                c.Name,
                                c.ProjectType,
                                "",
                                "",
                                c.Icon,
                                string.IsNullOrEmpty(c.ProjectType) ? FormatCategoryName(c.Name) : FormatCategoryName(c.ProjectType)));
                        // Each non-excluded category keeps its own project type. The last
                        // constructor argument is the formatted project type, or the formatted
                        // name when the type is empty; for example, project type "mod" gives
                        // "Mod".
                        allCategories.AddRange(regularCategories);

                        // Add mod categories again as separate entries of type "plugin"
                        var modCategories = modrinthCategories
                            .Where(c => c.ProjectType == "mod")
                            .Select(c => new StoreCategoryVM(
                                FormatCategoryName(c.Name),
                                c.Name,
                                "plugin",
                                "",
                                "",
                                c.Icon,
                                "plugin"));
                        // Every mod category is listed a second time with type "plugin", so a
                        // category such as "economy" yields two entries that differ only in Type.
                        // When that Type is passed on as categoryType, browsing the second copy
                        // sends project_type:plugin.
                        allCategories.AddRange(modCategories);

                        // Sort alphabetically by name, then by type
                        allCategories = allCategories
                            .OrderBy(c => c.Name)
                            .ThenBy(c => c.Type ?? string.Empty)
                            .ToList();

                        // Sorting by Name, then Type keeps the two copies of a mod category next
                        // to each other, the "mod" one before the "plugin" one.
                        categories.AddRange(allCategories);
                    }
                }
            }
            catch (Exception)
            {
                // If categories fail to load, we still return the popular category
            }

            _cachedCategories = categories;
            return _cachedCategories;
        }

        /// <summary>
        /// Turns a slug into a title: "game-mechanics" becomes "Game Mechanics" and "world_gen"
        /// becomes "World Gen". Only the first letter of each part changes, so "adventure-RPG"
        /// becomes "Adventure RPG". Consecutive separators leave an empty part and so a double
        /// space.
        /// </summary>
        private static string FormatCategoryName(string name)
        {
            // Split on common separators (dash, underscore) and capitalize each word
            return string.Join(" ", name.Split('-', '_')
                .Select(word => word.Length > 0 ? char.ToUpper(word[0]) + word.Substring(1) : word));
        }

        /// <summary>
        /// Ignores entryType and the paging arguments; the whole category list is returned every
        /// time.
        /// </summary>
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return GetModrinthCategories(cancellationToken);
        }


        public override async Task<ActionResult> DeleteEntry(string id, CancellationToken cancellationToken = default)
        {
            // Only files listed in the installed record are removed. Without a record nothing is
            // touched and a failure is returned.
            InstalledItem? installEntry = FindInstalledItem(id);
            if (installEntry is null)
            {
                return ActionResult.FailureReason($"Entry {id} is not installed.");
            }

            // The entry is looked up, from the cache or the API, only to learn its project type.
            // If that fails the type is empty, and bare file names resolve under the plugins
            // folder.
            ModrinthEntry? entry = await GetEntry(id, cancellationToken) as ModrinthEntry;
            string projectType = entry?.Project.ProjectType ?? string.Empty;
            string installDirName = GetInstallDirName(projectType);
            string installDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, installDirName));
            string baseFull = Path.GetFullPath(App.BaseDirectory);

            // A recorded path that contains a separator, such as "plugins/Foo.jar" written by
            // InstallPlugin, resolves against the base directory. A bare name resolves against the
            // type's install folder.
            foreach (string file in installEntry.EntryInstalledFiles ?? new List<string>())
            {
                string filePath = file.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                    ? Path.Combine(App.BaseDirectory, file)
                    : Path.Combine(installDir, file);
                string fullPath = Path.GetFullPath(filePath);

                // Each full path must start with the base directory's full path, compared
                // case-insensitively only on Windows. The first file that does not stops the loop,
                // and files deleted before it stay deleted.
                if (!fullPath.StartsWith(baseFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return ActionResult.FailureReason($"File {file} is not in the application directory.");
                }

                // Missing files are skipped rather than treated as errors.
                if (File.Exists(fullPath))
                {
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        return ActionResult.FailureReason($"Failed to delete file {file}: {ex.Message}");
                    }
                }
            }

            // The record is removed only after every file step succeeded; the datastore call's
            // result is discarded.
            _ = datastore.Delete(installEntry);
            return ActionResult.Success;
        }

        private async Task<List<IStoreEntry>> ConvertResultToEntries(ModrinthResult<ModrinthProject> result, CancellationToken cancellationToken)
        {
            // Shared by the parallel callbacks below, so each Add happens under a lock on the
            // list.
            List<IStoreEntry> entries = [];
            // Parallel.ForEachAsync runs the per-project work at its default degree of
            // parallelism. A project whose version request fails is left out without an error, so
            // a page can hold fewer entries than hits.
            await Parallel.ForEachAsync(result.Hits, cancellationToken, async (ModrinthProject project, CancellationToken loopCancellationToken) =>
            {
                // A cached entry still goes through PopulateInstallInfo, because its installed
                // state can change while it sits in the cache.
                if (EntryCache.TryGetValue(project.ProjectId, out var cachedEntry))
                {
                    PopulateInstallInfo(cachedEntry);
                    lock (entries)
                    {
                        entries.Add(cachedEntry);
                    }
                    return;
                }
                HttpResponseMessage versionResult = await HttpClient.GetAsync($"{ApiBase}/project/{project.ProjectId}/version?include_changelog=false", loopCancellationToken);
                if (!versionResult.IsSuccessStatusCode)
                {
                    return;
                }
                string content = await versionResult.Content.ReadAsStringAsync(loopCancellationToken);
                List<ModrinthVersion>? versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(content);
                // The newest version by publish date becomes the entry's version. If the body
                // deserialises to null or an empty list, the entry is built with no version and
                // cached that way.
                ModrinthEntry entry = new ModrinthEntry(project, versions?.OrderByDescending(v => v.DatePublished).FirstOrDefault());
                PopulateInstallInfo(entry);
                EntryCache.Add(project.ProjectId, entry);
                lock (entries)
                {
                    entries.Add(entry);
                }
            });
            // Parallel fetches end in any order: keep the service's order (e.g. most downloaded first)
            entries = entries.OrderBy(e => result.Hits.FindIndex(p => p.ProjectId == e.Id)).ToList();
            return entries;
        }

        /// <summary>
        /// Gets entries for a specific category
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, string categoryType = "", int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Same as the filtered variant, with no filters.
            return await GetEntriesForCategoryWithFilters(entryType, categoryId, categoryType, null, page, pageSize, cancellationToken);
        }

        /// <summary>
        /// Gets entries for a specific category, optionally filtered by structured filters.
        /// Filter dictionary keys: "GameVersions", "Type", "ModLoaders"
        /// </summary>
        public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategoryWithFilters(IStoreEntryType entryType, string categoryId, string categoryType, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // The Installed meta category bypasses search entirely and ignores paging and filters.
            if (categoryId == InstalledMetaCategory)
            {
                return await GetInstalledEntries();
            }

            // Build facets without the type filter
            List<List<string>> facets = BuildSearchFacets(filters, false);

            string url;
            // For Popular, no category or project-type facet is added, so only filter facets
            // narrow the downloads-sorted results. The offset is page times pageSize; for example,
            // page 2 with pageSize 50 gives offset=100.
            if (categoryId == PopularMetaCategory)
            {
                // Use downloads index for popular (most downloaded plugins)
                url = $"{ApiBase}/search?limit={pageSize}&offset={page * pageSize}&index=downloads";
            }
            else
            {
                // A regular category adds two more single-item groups. For example, categoryId
                // "economy" and categoryType "plugin" with GameVersions "1.20.1" serialise to
                // [["versions:1.20.1"],["categories:economy"],["project_type:plugin"]].
                facets.Add(new List<string> { $"categories:{categoryId}" });
                facets.Add(new List<string> { $"project_type:{categoryType}" });
                url = $"{ApiBase}/search?limit={pageSize}&offset={page * pageSize}";
            }

            // With no filters the Popular branch has no facets, so the parameter is left off
            // rather than sent as an empty array.
            if (facets.Count > 0)
            {
                string facetsJson = JsonConvert.SerializeObject(facets);
                // The facet JSON is percent-encoded because it contains brackets, quotes and
                // colons.
                url += $"&facets={Uri.EscapeDataString(facetsJson)}";
            }

            HttpResponseMessage response = await HttpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A failed search is reported as an empty page rather than an error.
                return PagedRecords<IStoreEntry>.Empty;
            }

            string content = await response.Content.ReadAsStringAsync();
            ModrinthResult<ModrinthProject>? result = JsonConvert.DeserializeObject<ModrinthResult<ModrinthProject>>(content);

            if (result == null || result.Hits == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }
            List<IStoreEntry> entries = await ConvertResultToEntries(result, cancellationToken);

            // The count comes from the deserialised search result, not from entries.Count, which
            // can be smaller when version lookups were skipped.
            return new PagedRecords<IStoreEntry>(result.Count, page, pageSize, entries);
        }

        public override async Task<IStoreEntry?> GetEntry(string id, CancellationToken cancellationToken = default)
        {
            // A cache hit skips both requests but still refreshes the install flags.
            if (EntryCache.TryGetValue(id, out var entry))
            {
                PopulateInstallInfo(entry);
                return entry;
            }

            // Two calls are made: the project, then its full version list. If either fails, or the
            // project has no versions, the method returns null and caches nothing.
            var response = await HttpClient.GetAsync($"{ApiBase}/project/{id}", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string content = await response.Content.ReadAsStringAsync();
            ModrinthProject? project = JsonConvert.DeserializeObject<ModrinthProject>(content);
            if (project == null)
            {
                return null;
            }

            // Get versions for this project
            var versionsResponse = await HttpClient.GetAsync($"{ApiBase}/project/{id}/version?include_changelog=false", cancellationToken);
            if (!versionsResponse.IsSuccessStatusCode)
            {
                return null;
            }

            string versionsContent = await versionsResponse.Content.ReadAsStringAsync();
            List<ModrinthVersion>? versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(versionsContent);
            if (versions == null || versions.Count == 0)
            {
                return null;
            }

            // The newest version by DatePublished is chosen regardless of game version or loader;
            // GetEntryWithFilters is the path that narrows it.
            var entryResult = new ModrinthEntry(project, versions.OrderByDescending(v => v.DatePublished).FirstOrDefault());
            PopulateInstallInfo(entryResult);
            EntryCache.Add(id, entryResult);
            return entryResult;
        }

        public override async Task<RunningTask> InstallEntry(string id, CancellationToken cancellationToken = default)
        {
            // Unknown ids and projects without versions both end here, since GetEntry returns null
            // for either.
            if (await GetEntry(id, cancellationToken) is not ModrinthEntry entry)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            return await InstallEntryInternal(entry, filters: null, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Installs a plugin with version/platform filters.
        /// Resolves the entry given filters directly so the correct version is matched during search.
        /// </summary>
        public override async Task<RunningTask> InstallEntryWithFilters(string id, Dictionary<string, string>? filters, CancellationToken cancellationToken = default)
        {
            // Null or empty filters fall back to the unfiltered install, which takes the newest
            // version overall.
            if (filters == null || filters.Count == 0)
            {
                return await InstallEntry(id, cancellationToken);
            }

            // Resolve entry using filters directly
            var entry = await GetEntryWithFilters(id, filters) ?? await GetEntry(id, cancellationToken) as ModrinthEntry;
            // The entry was resolved with the filters first and, if no version matched, as the
            // newest unfiltered version. It is null only when both lookups fail.
            if (entry is null)
            {
                return RunningTask.FailureReason($"No such entry with id {id}");
            }

            // Filters are passed on so dependencies get the same game version and loader
            // constraints, and the install folder can follow the chosen loader.
            return await InstallEntryInternal(entry, filters, cancellationToken);
        }

        private async Task<RunningTask> InstallEntryInternal(ModrinthEntry entry, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            // The task title depends only on the entry's IsInstalled flag.
            string taskName = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...";
            // The install runs inside the task created here. Every failure path ends the task as
            // Failed with a reason, and exceptions are caught inside the task body.
            return RunningTasks.CreateTask(taskName)
                .RunAsync(async (RunningTask task) =>
                {
                    try
                    {
                        // Here the events bracket the whole install tree, with this store as
                        // sender; InstallPlugin raises them again for each plugin it places.
                        BeforeInstallEntry?.Invoke(this, new(entry));

                        // A fresh HashSet is the visited set for this one install tree and is
                        // shared by every recursive call within it.
                        ActionResult res = await InstallPluginWithDependencies(entry, task, new HashSet<string>(), filters, cancellationToken: cancellationToken);
                        if (!res.Status)
                        {
                            task.End(TaskState.Failed, $"Failed to install {entry.Name}: {res.Reason}");
                            return;
                        }

                        AfterInstallEntry?.Invoke(this, new(entry));

                        task.End(TaskState.Completed, "");
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                    }
                });
        }

        /// <summary>
        /// Installs a plugin and its required dependencies recursively
        /// </summary>
        private async Task<ActionResult> InstallPluginWithDependencies(ModrinthEntry entry, RunningTask task, HashSet<string> installingSet, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {
            // Check if we've already processed this plugin to avoid circular dependencies
            if (installingSet.Contains(entry.Id))
            {
                // An id already in the set was processed earlier in this tree, which breaks
                // dependency cycles such as A requiring B and B requiring A.
                return ActionResult.Success;
            }

            // Check if plugin is already installed
            if (installingSet.Count > 0 && FindInstalledItem(entry.Id) is not null)
            {
                // An existing install counts as done only for dependencies, where the set is
                // already non-empty. The top-level entry always continues, which is how a
                // reinstall or update replaces its files.
                return ActionResult.Success;
            }

            // The id is marked before its dependencies are visited, so a cycle back to it returns
            // at the first check instead of recursing.
            installingSet.Add(entry.Id);

            // Install dependencies first
            List<ModrinthDependency> requiredDependencies = entry.VersionInfo?.Dependencies.Where(d => d.DependencyType == "required").ToList() ?? new List<ModrinthDependency>();
            // Only required dependencies are installed, each one fully (with its own dependencies)
            // before the next, and the main plugin last. The first failing dependency aborts the
            // install, and dependencies already placed stay in place.
            foreach (ModrinthDependency dependency in requiredDependencies)
            {
                try
                {
                    // Get the dependency version first
                    ModrinthEntry? dependencyEntry = null;

                    // A pinned version id takes precedence: that exact version is fetched, then
                    // its project for metadata, and filters are not applied to it.
                    if (!String.IsNullOrEmpty(dependency.VersionId))
                    {
                        var versionResp = await HttpClient.GetAsync($"{ApiBase}/version/{dependency.VersionId}", cancellationToken);
                        if (versionResp.IsSuccessStatusCode)
                        {
                            string content = await versionResp.Content.ReadAsStringAsync();
                            ModrinthVersion? version = JsonConvert.DeserializeObject<ModrinthVersion>(content);
                            if (version is not null && !String.IsNullOrEmpty(version.Id))
                            {
                                // Get project info for context
                                var projectResp = await HttpClient.GetAsync($"{ApiBase}/project/{dependency.ProjectId ?? version.Id}", cancellationToken);
                                if (projectResp.IsSuccessStatusCode)
                                {
                                    string projectContent = await projectResp.Content.ReadAsStringAsync();
                                    ModrinthProject? project = JsonConvert.DeserializeObject<ModrinthProject>(projectContent);
                                    if (project is not null)
                                    {
                                        dependencyEntry = new ModrinthEntry(project, version);
                                    }
                                }
                            }
                        }
                    }
                    else if (!String.IsNullOrEmpty(dependency.ProjectId))
                    {
                        // Use filters to find compatible version (version-locked dependency resolution)
                        if (filters != null && filters.Count > 0)
                        {
                            // Without a pinned version, the filters pick the newest matching
                            // version. When nothing matches, or no filters were given, the newest
                            // version of any kind is used.
                            dependencyEntry = await GetEntryWithFilters(dependency.ProjectId, filters);
                        }
                        dependencyEntry ??= await GetEntry(dependency.ProjectId, cancellationToken) as ModrinthEntry;
                    }

                    // A dependency that names an id but cannot be resolved is skipped silently.
                    // Only a dependency with both ids null fails the install.
                    if (dependencyEntry != null)
                    {
                        if (dependencyEntry.Project is null)
                        {
                            continue;
                        }

                        // Recursively install the dependency with its dependencies
                        ActionResult res = await InstallPluginWithDependencies(dependencyEntry, task, installingSet, filters, cancellationToken);
                        if (!res.Status)
                        {
                            return ActionResult.FailureReason($"Failed to install dependency {dependencyEntry.Name}: {res.Reason}");
                        }
                    }
                    else if (dependency.VersionId == null && dependency.ProjectId == null)
                    {
                        return ActionResult.FailureReason($"Failed to install one or more dependencies");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the lookups or the recursive install become a failure result
                    // carrying the full exception text.
                    return ActionResult.FailureReason($"Failed to install one or more dependencies: {ex}");
                }
            }

            // Install the main plugin
            return await InstallPlugin(entry, task, filters, cancellationToken);
        }

        /// <summary>
        /// Performs a full GET of the URL only to read its Content-Type header, and the download
        /// itself fetches the body again. A non-success status yields an empty string, which no
        /// accepted type matches.
        /// </summary>
        private async Task<string> GetMimeTypeFromURI(string uri)
        {
            var response = await HttpClient.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                return string.Empty;
            }
            return response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        }

        private async Task<ActionResult> InstallPlugin(ModrinthEntry entry, RunningTask task, Dictionary<string, string>? filters = null, CancellationToken cancellationToken = default)
        {

            // We can't really validate the user downloaded file afterwards but we can at least check they followed
            // the flow rather than trying to install a zip or something weird,
            // a bit janky but there is no alternative.
            string[] acceptableContentTypes = ["application/zip", "application/x-zip-compressed", "application/octet-stream", "application/x-java-archive", "application/java-archive"];

            // The version's primary file supplies both the URL and the preferred file name.
            ModrinthVersionFile? file = entry.VersionInfo?.PrimaryFile;
            string downloadUrl = file?.Url ?? string.Empty;

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return ActionResult.FailureReason($"No download URL found for entry {entry.Name} - it may need to be installed manually.");
            }

            string mimeType = await GetMimeTypeFromURI(downloadUrl);
            // The comparison ignores case; MediaType is the bare type without parameters such as a
            // charset.
            if (!acceptableContentTypes.Contains(mimeType, StringComparer.OrdinalIgnoreCase))
            {
                return ActionResult.FailureReason("Plugin is not available via direct download and must be installed manually.");
            }

            // Zip types map to .zip. Every other accepted type, and a zip type written in other
            // letter case, maps to .jar.
            string extension = mimeType switch
            {
                "application/zip" or "application/x-zip-compressed" => ".zip",
                "application/octet-stream" or "application/x-java-archive" or "application/java-archive" => ".jar",
                _ => ".jar",
            };

            // The file name from the version record wins; otherwise the last URL segment is used.
            string fname = file?.FileName ?? Path.GetFileName(downloadUrl);
            string ext = Path.GetExtension(fname);

            // The guessed extension is used only when the name has none. For example, an entry
            // named "My Plugin!" with an extensionless file and a jar content type is saved as
            // "My_Plugin_.jar". A name that already has an extension keeps it.
            if (string.IsNullOrWhiteSpace(ext) || !ext.StartsWith('.'))
            {
                string fileNameSlug = PluginNameSanitizer().Replace(entry.Name, "_");
                ext = extension;
                fname = $"{fileNameSlug}{ext}";
            }

            // The temp name joins the project id with a new GUID, so concurrent installs of the
            // same project do not share a file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");
            if (!await DownloadFileWithProgressAsync(downloadUrl, tempPath, task, false, UserAgent, cancellationToken))
            {
                return ActionResult.FailureReason($"Failed to download {entry.Name}");
            }

            BeforeInstallEntry?.Invoke(entry, new(entry));

            if (OperatingSystem.IsWindows())
            {
                // On Windows the downloaded file is marked Temporary until it is placed.
                File.SetAttributes(tempPath, FileAttributes.Temporary);
            }

            // Updating: the installed version's files and record make way for the new one
            if (FindInstalledItem(entry.Id) is not null && await DeleteEntry(entry.Id, cancellationToken) is { Status: false } removal)
            {
                // When a record exists, DeleteEntry removes the old version's files and record
                // before anything new is placed. Its failure result is returned unchanged.
                return removal;
            }

            // Passing the filters and the project lets the loader decide the folder. For example,
            // a project of type mod installed with ModLoaders "paper" goes into plugins.
            string installDirName = GetInstallDirName(entry.Project.ProjectType, filters, entry.Project);
            string installDir = Path.Combine(App.BaseDirectory, installDirName);

            List<string> installedFiles = new();
            if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // create the directory if it doesnt exist
                _ = Directory.CreateDirectory(installDir);
                // unpack into the install directory
                try
                {
                    List<string> extracted = new();
                    await Utilities.ExtractZipArchiveAsync(
                        tempPath,
                        installDir,
                        null,
                        null,
                        null,
                        true,
                        false,
                        null,
                        extracted);
                    // Each path collected by the extraction is combined with the folder name
                    // before it is recorded, giving DeleteEntry and SetEntryDisabled the
                    // separator-containing form they resolve from the base directory.
                    installedFiles.AddRange(extracted.Select(path => Path.Combine(installDirName, path)));
                }
                catch (Exception ex)
                {
                    task?.End(TaskState.Failed, $"Failed to extract {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
                }
            }
            else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))      // .jar
            {
                // Direct plugin installation
                string destPath = Path.GetFullPath(installDir);
                string destinationFile = Path.Combine(destPath, fname);
                try
                {
                    _ = Directory.CreateDirectory(destPath);
                    // The temp file is moved, not copied, and replaces any same-named file already
                    // in the folder.
                    File.Move(tempPath, destinationFile, overwrite: true);
                    // Recorded as folder plus name, for example "plugins/Foo-1.2.jar".
                    installedFiles.Add(Path.Combine(installDirName, fname));
                    if (OperatingSystem.IsWindows())
                    {
                        // The Temporary attribute set after download travels with the moved file,
                        // so it is reset to Normal here.
                        File.SetAttributes(destinationFile, FileAttributes.Normal);
                    }
                }
                catch (Exception ex)
                {
                    task?.End(TaskState.Failed, $"Failed to install {entry.Name}: {ex.Message}");
                    return ActionResult.FailureReason($"Failed to install {entry.Name}: {ex.Message}");
                }
            }
            else
            {
                // Reached for any extension other than .zip or .jar; for example, a file named
                // "pack.tar.gz" yields ".gz".
                task?.End(TaskState.Failed, $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
                return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
            }

            // This record is what FindInstalledItem, DeleteEntry and SetEntryDisabled later work
            // from. EntryInstalledFiles is the only list of the files placed.
            InstalledItem installEntry = new InstalledItem()
            {
                EntryId = entry.Id,
                StoreName = "ModrinthStore",
                InstalledOn = DateTime.UtcNow,
                InstalledVersion = entry.Version,
                EntryInstalledFiles = installedFiles,
            };

            _ = datastore.Add(installEntry);

            // After a jar move the temp path no longer exists, which File.Delete tolerates; after
            // a zip extraction this removes the archive.
            File.Delete(tempPath);

            AfterInstallEntry?.Invoke(entry, new(entry));
            return ActionResult.Success;
        }

        public override Task SetEntryDisabled(string id, bool disabled, CancellationToken cancellationToken = default)
        {
            // Only the datastore record drives this; nothing is downloaded or fetched remotely.
            InstalledItem? installedItem = FindInstalledItem(id);
            if (installedItem is null)
            {
                return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
            }

            // Asking for the state already recorded is a no-op that leaves files and record
            // untouched.
            if (installedItem.Disabled == disabled)
            {
                return Task.FromResult(ActionResult.Success);
            }

            // The project type comes only from the entry cache. When the entry is not cached the
            // type is null and the plugins folders are used; for example, a mod would be looked
            // for under plugins and plugins.disabled.
            ModrinthEntry? entry = EntryCache.TryGetValue(id, out ModrinthEntry? cached) ? cached : null;
            string enabledDirName = GetInstallDirName(entry?.Project.ProjectType);
            string disabledDirName = GetDisabledInstallDirName(entry?.Project.ProjectType) ?? DisabledPluginsDir;

            string enabledDir = Path.Combine(App.BaseDirectory, enabledDirName);
            string disabledDir = Path.Combine(App.BaseDirectory, disabledDirName);

            // The flag is set before any file moves. A move that throws leaves this method before
            // the record is saved.
            installedItem.Disabled = disabled;

            if (disabled)
            {
                // Move entry to disabled directory
                if (!Directory.Exists(disabledDir))
                {
                    _ = Directory.CreateDirectory(disabledDir);
                }
                // Files are moved flat by name into the disabled folder, so
                // "plugins/Foo/config.yml" lands as "plugins.disabled/config.yml". Missing sources
                // are skipped and existing destinations overwritten.
                foreach (string file in installedItem.EntryInstalledFiles ?? new List<string>())
                {
                    string sourcePath = file.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                        ? Path.Combine(App.BaseDirectory, file)
                        : Path.Combine(enabledDir, file);
                    string destinationPath = Path.Combine(disabledDir, Path.GetFileName(sourcePath));
                    if (File.Exists(sourcePath))
                    {
                        File.Move(sourcePath, destinationPath, overwrite: true);
                    }
                }
            }
            else
            {
                // Move entry to plugins directory
                if (!Directory.Exists(enabledDir))
                {
                    _ = Directory.CreateDirectory(enabledDir);
                }
                foreach (string file in installedItem.EntryInstalledFiles ?? new List<string>())
                {
                    // Recorded paths with a separator are read from the base directory, bare names
                    // from the disabled folder.
                    string sourcePath = file.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0
                        ? Path.Combine(App.BaseDirectory, file)
                        : Path.Combine(disabledDir, file);
                    string destinationPath = Path.Combine(enabledDir, Path.GetFileName(sourcePath));
                    if (File.Exists(sourcePath))
                    {
                        File.Move(sourcePath, destinationPath, overwrite: true);
                    }
                }
            }

            // The datastore update result is discarded, and the returned Task carries no result.
            _ = datastore.Update(installedItem);
            return Task.CompletedTask;
        }

        #region Search Functionality

        /// <summary>
        /// Filter keys supported by the Modrinth store.
        /// Keys: "GameVersions", "ModLoaders", "Type"
        /// </summary>
        public override IEnumerable<string> GetSupportedFilterKeys() => SupportedFilterKeys;

        /// <summary>Gets available filter values dynamically from the Modrinth API</summary>
        public override async Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey) => filterKey switch
        {
            "GameVersions" => await GetVersionOptions(),
            "ModLoaders" => await GetLoaderOptions(),
            "Type" => await GetProjectTypeOptions(),
            _ => Array.Empty<string>(),
        };

        /// <summary>
        /// Gets entry by ID with version/loader filters applied.
        /// Fetches the versions list from Modrinth with filters so the correct platform-specific bundle is selected.
        /// </summary>
        private async Task<ModrinthEntry?> GetEntryWithFilters(string id, Dictionary<string, string> filters, CancellationToken cancellationToken = default)
        {
            // Fetch the project
            var projectResponse = await HttpClient.GetAsync($"{ApiBase}/project/{id}", cancellationToken);
            // Unlike GetEntry, this never reads or writes the entry cache, so each call makes two
            // requests.
            if (!projectResponse.IsSuccessStatusCode)
            {
                return null;
            }

            string projectContent = await projectResponse.Content.ReadAsStringAsync();
            ModrinthProject? project = JsonConvert.DeserializeObject<ModrinthProject>(projectContent);
            if (project == null)
            {
                return null;
            }

            // Build versions query with game version and loader filters
            var queryParts = new List<string> { "include_changelog=false" };

            // Each filter is sent as a one-element JSON array; for example, GameVersions "1.20.1"
            // becomes game_versions=%5B%221.20.1%22%5D after escaping.
            if (filters.TryGetValue("GameVersions", out string? gameVersion) && !string.IsNullOrWhiteSpace(gameVersion))
            {
                // Modrinth accepts a JSON-encoded array of game versions as a query param
                string encoded = Uri.EscapeDataString(JsonConvert.SerializeObject(new[] { gameVersion }));
                queryParts.Add($"game_versions={encoded}");
            }

            if (filters.TryGetValue("ModLoaders", out string? loader) && !string.IsNullOrWhiteSpace(loader))
            {
                string encoded = Uri.EscapeDataString(JsonConvert.SerializeObject(new[] { loader }));
                queryParts.Add($"loaders={encoded}");
            }

            string versionsUrl = $"{ApiBase}/project/{id}/version?{string.Join("&", queryParts)}";
            var versionsResponse = await HttpClient.GetAsync(versionsUrl, cancellationToken);
            if (!versionsResponse.IsSuccessStatusCode)
            {
                return null;
            }

            string versionsContent = await versionsResponse.Content.ReadAsStringAsync();
            List<ModrinthVersion>? versions = JsonConvert.DeserializeObject<List<ModrinthVersion>>(versionsContent);
            // When no version matches the filters the method returns null, and its callers then
            // fall back to the unfiltered lookup.
            if (versions == null || versions.Count == 0)
            {
                return null;
            }

            // Among the matching versions, the newest by DatePublished wins.
            return new ModrinthEntry(project, versions.OrderByDescending(v => v.DatePublished).FirstOrDefault());
        }

        /// <summary>
        /// Builds Modrinth facets for version/platform filtering.
        /// Filter keys: "GameVersions" → MC version facets, "ModLoaders" → loader category facet, "Type" → project_type facet.
        /// </summary>
        private static List<List<string>> BuildSearchFacets(Dictionary<string, string>? filters, bool includeType = true)
        {
            List<List<string>> facets = new();

            if (filters == null || filters.Count == 0)
            {
                return facets;
            }

            if (filters.TryGetValue("GameVersions", out string? gameVersion) && !String.IsNullOrWhiteSpace(gameVersion))
            {
                // GameVersions becomes a versions facet and ModLoaders a categories facet (for
                // example, "paper" gives categories:paper). Each filter forms its own single-item
                // group.
                facets.Add(new List<string> { $"versions:{gameVersion}" });
            }

            if (filters.TryGetValue("ModLoaders", out string? loader) && !String.IsNullOrWhiteSpace(loader))
            {
                facets.Add(new List<string> { $"categories:{loader}" });
            }

            // Type is added only when includeType is true. Category browsing passes false because
            // it adds the category's own type as project_type separately.
            if (filters.TryGetValue("Type", out string? type) && !String.IsNullOrWhiteSpace(type) && includeType)
            {
                facets.Add(new List<string> { $"project_type:{type}" });
            }

            return facets;
        }

        public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            return await SearchWithFilters(entryType, searchTerm, null, page, pageSize, cancellationToken);
        }

        public override async Task<PagedRecords<IStoreEntry>> SearchWithFilters(IStoreEntryType entryType, string searchTerm, Dictionary<string, string>? filters, int page = 0, int pageSize = 50, CancellationToken cancellationToken = default)
        {
            // Free-text search: the term is escaped, and paging maps to limit and offset as in
            // category browsing.
            string searchUrl = $"{ApiBase}/search?query={Uri.EscapeDataString(searchTerm)}&limit={pageSize}&offset={page * pageSize}";

            // All three filter keys apply here, including Type.
            List<List<string>> facets = BuildSearchFacets(filters);
            if (facets.Count > 0)
            {
                string facetsJson = JsonConvert.SerializeObject(facets);
                searchUrl += $"&facets={Uri.EscapeDataString(facetsJson)}";
            }

            var response = await HttpClient.GetAsync(searchUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            string content = await response.Content.ReadAsStringAsync();
            ModrinthResult<ModrinthProject>? result = JsonConvert.DeserializeObject<ModrinthResult<ModrinthProject>>(content);
            if (result == null || result.Hits == null)
            {
                return PagedRecords<IStoreEntry>.Empty;
            }

            var entries = await ConvertResultToEntries(result, cancellationToken);
            return new PagedRecords<IStoreEntry>(result.Count, page, pageSize, entries);
        }

        #endregion

        #region Filter Options

        /// <summary>Gets available game version options dynamically from Modrinth API</summary>
        public async Task<IEnumerable<string>> GetVersionOptions()
        {
            // Check cache first
            if (OptionsCache.TryGetValue("GameVersions", out var cachedVersions))
            {
                // Served from OptionsCache for up to fifteen minutes after a successful fetch.
                return cachedVersions;
            }

            try
            {
                var response = await HttpClient.GetAsync($"{ApiBase}/tag/game_version");
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    ModrinthGameVersion[]? gameVersions = JsonConvert.DeserializeObject<ModrinthGameVersion[]>(content);
                    // Newest game versions come first by date. A body that deserialises to null
                    // gives a single "Error" item, and that list is cached like a real one.
                    var versions = gameVersions?.OrderByDescending(v => v.Date).Select(v => v.Version).ToList()
                    ?? new List<string> { "Error" };
                    OptionsCache.Add("GameVersions", versions);
                    return versions;
                }
            }
            catch (Exception)
            {
                // Return fallback if API call fails
            }

            // After a failed or throwing request, the out value from the missed lookup is used if
            // it is not null, otherwise a single "Error" item. Nothing is cached on this path, so
            // the next call retries.
            return cachedVersions ?? new List<string> { "Error" };
        }

        /// <summary>Gets available loader options dynamically from Modrinth API</summary>
        public async Task<IEnumerable<string>> GetLoaderOptions()
        {
            // Check cache first
            if (OptionsCache.TryGetValue("ModLoaders", out var cachedLoaders))
            {
                return cachedLoaders;
            }

            try
            {
                var response = await HttpClient.GetAsync($"{ApiBase}/tag/loader");
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    ModrinthLoaders[]? loaders = JsonConvert.DeserializeObject<ModrinthLoaders[]>(content);
                    // Loader names are sorted alphabetically, with the same null and failure
                    // handling as the game version list.
                    var loaderList = loaders?.OrderBy(v => v.Name).Select(v => v.Name).ToList()
                    ?? new List<string> { "Error" };
                    OptionsCache.Add("ModLoaders", loaderList);
                    return loaderList;
                }
            }
            catch (Exception)
            {
                // Return fallback if API call fails
            }

            return cachedLoaders ?? new List<string> { "Error" };
        }

        /// <summary>Gets available project type options</summary>
        public async Task<IEnumerable<string>> GetProjectTypeOptions()
        {
            // Check cache first
            if (OptionsCache.TryGetValue("ProjectTypes", out var cachedProjectTypes))
            {
                return cachedProjectTypes;
            }

            try
            {
                var response = await HttpClient.GetAsync($"{ApiBase}/tag/project_type");
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    List<string>? types = JsonConvert.DeserializeObject<List<string>>(content);
                    // Project types minus the excluded ones, sorted alphabetically. This endpoint
                    // returns plain strings, unlike the version and loader tag objects.
                    var typeList = types?.Where(v => !ExcludedProjectTypes.Contains(v)).OrderBy(v => v).ToList()
                    ?? new List<string> { "Error" };
                    OptionsCache.Add("ProjectTypes", typeList);
                    return typeList;
                }
            }
            catch (Exception)
            {
                // Return fallback if API call fails
            }

            return cachedProjectTypes ?? new List<string> { "Error" };
        }

        /// <summary>
        /// Determines the install directory for a Modrinth project based on its project type and filters.
        /// Checks filters first (ModLoaders), then falls back to project.Loaders for plugin server types.
        /// </summary>
        private static string GetInstallDirName(string? projectType, Dictionary<string, string>? filters = null, ModrinthProject? project = null)
        {
            // First try to determine from filters
            if (filters?.TryGetValue("ModLoaders", out string? loader) == true
                && !string.IsNullOrWhiteSpace(loader) && IsPluginLoader(loader))
            {
                // A ModLoaders filter naming a plugin platform decides first, whatever the project
                // type; for example, filter "paper" for a project of type mod still gives plugins.
                return PluginsDir;
            }

            // Then check project loaders (for popular/all-filter results)
            if (project?.Loaders.Count > 0)
            {
                // Otherwise any plugin platform among the project's own loaders selects plugins:
                // loaders ["fabric","paper"] does, ["fabric","forge"] does not.
                if (project.Loaders.Any(IsPluginLoader))
                {
                    return PluginsDir;
                }
            }

            // The last fallback: type "mod" in any letter case gives mods, and everything else,
            // including null or empty, gives plugins.
            return projectType?.ToLowerInvariant() switch
            {
                "mod" => ModsDir,       // shouldnt happen but just as a failsafe.
                _ => PluginsDir,
            };
        }

        /// <summary>Checks if a loader name represents a plugin server platform (not a mod loader).</summary>
        private static bool IsPluginLoader(string loader)
        {
            if (string.IsNullOrEmpty(loader)) return false;
            // Matching is by case-insensitive substring, so any loader name containing one of
            // these words counts as a plugin platform.
            return new[] { "bukkit", "spigot", "paper", "purpur", "sponge", "folia", "velocity", "bungeecord", "waterfall" }
                .Any(pl => loader.Contains(pl, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Gets the disabled install directory name outside of the enabled directory name.</summary>
        private static string? GetDisabledInstallDirName(string? projectType)
        {
            // Uses the project type alone: "mod" in any case gives mods.disabled, and anything
            // else plugins.disabled.
            return projectType?.ToLowerInvariant() switch
            {
                "mod" => DisabledModsDir,
                _ => DisabledPluginsDir,
            };
        }

        /// <summary>
        /// Source-generated regex matching each character other than ASCII letters, digits,
        /// underscore and hyphen; InstallPlugin replaces each match with an underscore.
        /// </summary>
        [GeneratedRegex("[^a-zA-Z0-9_\\-]")]
        private static partial Regex PluginNameSanitizer();

        #endregion
    }
}
