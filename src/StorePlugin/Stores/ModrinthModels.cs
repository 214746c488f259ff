/*
 * Classes that Newtonsoft.Json fills from Modrinth API v2 responses, plus ModrinthEntry, which
 * pairs a project with its chosen version to present it as an IStoreEntry. ModrinthProject reads
 * both a search hit and a /project response. Two write-only private setters route 'id' into
 * ProjectId and 'categories' into Loaders, so one class serves both shapes.
 */
using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    /// <summary>A project as the store shows it, with its newest version (or the one matching the filters).</summary>
    internal class ModrinthEntry(ModrinthProject project, ModrinthVersion? versionInfo) : IStoreEntry
    {
        public ModrinthProject Project { get; } = project;
        public ModrinthVersion? VersionInfo { get; } = versionInfo;
        public string Id => Project.ProjectId;
        public string Name => Project.Title;
        /// <summary>
        /// Null when the entry was built without a version.
        /// </summary>
        public string? Version => VersionInfo?.VersionNumber;
        public bool IsInstalled { get; set; }
        public bool IsDisabled { get; set; }
    }

    /// <summary>A search hit (/search) or a project (/project/{id}).</summary>
    internal class ModrinthProject
    {
        /// <summary>
        /// Search hits name the id here. The 'id' of a /project response reaches the same property
        /// through the private setter below, and the later of the two wins.
        /// </summary>
        [JsonProperty("project_id")]
        public string ProjectId { get; set; } = "";

        /// <summary>/project names the project id "id".</summary>
        [JsonProperty("id")]
        private string Id { set => ProjectId = value; }

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("project_type")]
        public string ProjectType { get; set; } = "";

        /// <summary>
        /// A /project response fills this. The Categories setter below writes only while this list
        /// is still empty, so JSON order doesn't matter, but an empty 'loaders' array lets
        /// 'categories' stand in.
        /// </summary>
        [JsonProperty("loaders")]
        public List<string> Loaders { get; set; } = [];

        /// <summary>A search hit has no loaders: its categories hold them.</summary>
        [JsonProperty("categories")]
        private List<string> Categories { set => Loaders = Loaders.Count > 0 ? Loaders : value; }
    }

    internal class ModrinthResult<T>
    {
        [JsonProperty("hits")]
        public List<T> Hits { get; set; } = [];

        /// <summary>
        /// The total across all pages, not the number of hits returned: 37 matches fetched 10 at a
        /// time give 10 hits and a Count of 37.
        /// </summary>
        [JsonProperty("total_hits")]
        public int Count { get; set; }
    }

    internal class ModrinthVersion
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("version_number")]
        public string VersionNumber { get; set; } = "";

        [JsonProperty("date_published")]
        public DateTime DatePublished { get; set; }

        [JsonProperty("dependencies")]
        public List<ModrinthDependency> Dependencies { get; set; } = [];

        /// <summary>
        /// PrimaryFile below picks the file flagged primary, else the first file; an empty list
        /// gives null.
        /// </summary>
        [JsonProperty("files")]
        public List<ModrinthVersionFile> Files { get; set; } = [];

        /// <summary>The primary file, else the first.</summary>
        public ModrinthVersionFile? PrimaryFile => Files.FirstOrDefault(f => f.Primary) ?? Files.FirstOrDefault();
    }

    internal class ModrinthDependency
    {
        /// <summary>
        /// Either id may be absent from the JSON, and it then stays null.
        /// </summary>
        [JsonProperty("version_id")]
        public string? VersionId { get; set; }

        [JsonProperty("project_id")]
        public string? ProjectId { get; set; }

        /// <summary>required, optional, incompatible or embedded.</summary>
        [JsonProperty("dependency_type")]
        public string DependencyType { get; set; } = "";
    }

    internal class ModrinthVersionFile
    {
        [JsonProperty("url")]
        public string Url { get; set; } = "";

        /// <summary>
        /// Only Url has a default; FileName stays null when the JSON omits it.
        /// </summary>
        [JsonProperty("filename")]
        public string? FileName { get; set; }

        [JsonProperty("primary")]
        public bool Primary { get; set; }
    }

    internal class ModrinthCategory
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("project_type")]
        public string ProjectType { get; set; } = "";

        /// <summary>Inline SVG.</summary>
        [JsonProperty("icon")]
        public string Icon { get; set; } = "";
    }

    /// <summary>
    /// Only the name of each loader is read.
    /// </summary>
    internal class ModrinthLoaders
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
    }

    internal class ModrinthGameVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("date")]
        public DateTime Date { get; set; }
    }
}
