using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    /// <summary>A project as the store shows it, with its newest version (or the one matching the filters).</summary>
    internal class PaperHangarEntry(HangarProject project, HangarVersion? versionInfo) : IStoreEntry
    {
        public HangarProject Project { get; } = project;
        public HangarVersion? VersionInfo { get; } = versionInfo;
        /// <summary>The platform chosen by the filters, whose download is installed.</summary>
        public string? SelectedPlatform { get; set; }
        public string Id => Project.ProjectKey;
        public string Slug => Project.ProjectKey;
        public string Name => Project.Name;
        public string? Version => VersionInfo?.Name;

        /// <summary>The download of the selected platform, else of the first platform: its direct URL, else its external one.</summary>
        public string? DownloadUrl
        {
            get
            {
                HangarDownload? download = SelectedPlatform is not null && VersionInfo?.Downloads.TryGetValue(SelectedPlatform, out var selected) == true
                    ? selected
                    : VersionInfo?.Downloads.Values.FirstOrDefault();
                return download?.DownloadUrl ?? download?.ExternalUrl;
            }
        }

        public bool IsInstalled { get; set; }
        public bool IsDisabled { get; set; }
    }

    internal class HangarProject
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("namespace")]
        public HangarNamespace Namespace { get; set; } = new();

        /// <summary>The project's slug, which the API takes in its project URLs.</summary>
        public string ProjectKey => Namespace.Slug;
    }

    internal class HangarNamespace
    {
        [JsonProperty("slug")]
        public string Slug { get; set; } = "";
    }

    internal class HangarResult<T>
    {
        [JsonProperty("pagination")]
        public HangarPagination Pagination { get; set; } = new();

        [JsonProperty("result")]
        public List<T> Result { get; set; } = [];
    }

    internal class HangarPagination
    {
        [JsonProperty("count")]
        public int Count { get; set; }
    }

    internal class HangarVersion
    {
        /// <summary>The version string.</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>The download of each platform (PAPER, VELOCITY, WATERFALL).</summary>
        [JsonProperty("downloads")]
        public Dictionary<string, HangarDownload> Downloads { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal class HangarDownload
    {
        [JsonProperty("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonProperty("externalUrl")]
        public string? ExternalUrl { get; set; }
    }

    internal class HangarPlatformVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("subVersions")]
        public List<string> SubVersions { get; set; } = [];
    }
}
