// Stand-in for the Hangar API v1: every answer is computed from the catalogue's "hangar" part.
namespace StoreApis
{
    public record HangarCatalogue(List<HangarProject> Projects);

    /// <summary>A project; an external one's downloads are links to a web page.</summary>
    public record HangarProject(string Name, string Slug, string Category, string Description, int Downloads, int Stars, List<HangarVersion> Versions, bool External = false);

    /// <summary>A version: the platforms it has a download for, each with the platform versions it runs on.</summary>
    public record HangarVersion(string Name, DateTime CreatedAt, Dictionary<string, List<string>> PlatformDependencies)
    {
        public bool RunsOn(string? platform, string? platformVersion) =>
            PlatformDependencies.Any(d => (string.IsNullOrEmpty(platform) || d.Key.Equals(platform, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(platformVersion) || d.Value.Contains(platformVersion)));
    }

    public static class HangarRoutes
    {
        public static void Map(WebApplication app, HangarCatalogue catalogue)
        {
            RouteGroupBuilder api = app.MapGroup("/hangar/api/v1");

            api.MapGet("/projects", (string? query, string? category, string? platform, string? version, string? sort, int? limit, int? offset) =>
            {
                IEnumerable<HangarProject> found = catalogue.Projects.Where(p =>
                    (string.IsNullOrEmpty(query) || new[] { p.Name, p.Slug, p.Description }.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    && (string.IsNullOrEmpty(category) || p.Category == category)
                    && p.Versions.Any(v => v.RunsOn(platform, version)));
                found = sort switch
                {
                    "-downloads" => found.OrderByDescending(p => p.Downloads),
                    "-stars" => found.OrderByDescending(p => p.Stars),
                    _ => found,
                };
                return Page(found.Select(p => Project(p)).ToList(), limit, offset);
            });

            api.MapGet("/projects/{slug}", (string slug) => FindProject(slug) is { } p ? Results.Ok(Project(p)) : Results.NotFound());

            api.MapGet("/projects/{slug}/versions", (string slug, string? platform, string? platformVersion, int? limit, int? offset, HttpRequest request) =>
            {
                if (FindProject(slug) is not { } p)
                {
                    return Results.NotFound();
                }
                // Each version gives only its name and its downloads per platform, unlike the
                // Hangar API, whose versions also carry fields such as the creation time,
                // description and platform dependencies.
                return Results.Ok(Page(p.Versions.Where(v => v.RunsOn(platform, platformVersion)).OrderByDescending(v => v.CreatedAt).Select(v => new
                {
                    name = v.Name,
                    downloads = v.PlatformDependencies.Keys.ToDictionary(platformName => platformName, platformName => p.External
                        ? new Dictionary<string, string> { ["externalUrl"] = $"{StoreApisApp.BaseUrl(request)}/hangar/pages/{p.Slug}" }
                        : new Dictionary<string, string> { ["downloadUrl"] = $"{StoreApisApp.BaseUrl(request)}/hangar/files/{p.Slug}/{v.Name}/{platformName}" }),
                }).ToList(), limit, offset));
            });

            // The platform's versions in the catalogue, grouped by their major version ("1.21": "1.21", "1.21.1"), newest first.
            api.MapGet("/platforms/{platform}/versions", (string platform) => catalogue.Projects
                .SelectMany(p => p.Versions)
                .SelectMany(v => v.PlatformDependencies.GetValueOrDefault(platform.ToUpperInvariant()) ?? [])
                .Distinct()
                .OrderByDescending(Version.Parse)
                .GroupBy(v => string.Join('.', v.Split('.').Take(2)))
                .Select(g => new { version = g.Key, subVersions = g }));

            // Downloads have no file extension in their URL, as the real service's.
            app.MapGet("/hangar/files/{slug}/{version}/{platform}", (string slug, string version, string platform) =>
                FindProject(slug) is { External: false } p && p.Versions.FirstOrDefault(v => v.Name == version) is { } v && v.PlatformDependencies.ContainsKey(platform)
                    ? StoreApisApp.Archive("application/java-archive", ("plugin.yml", $"name: {p.Name}\nversion: {v.Name}\nplatform: {platform}\n"))
                    : Results.NotFound());

            app.MapGet("/hangar/pages/{slug}", (string slug) => FindProject(slug) is { } p ? StoreApisApp.HtmlPage(p.Name) : Results.NotFound());

            HangarProject? FindProject(string slug) => catalogue.Projects.FirstOrDefault(p => p.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the name and the namespace slug are sent; Hangar's projects also carry the owner,
        /// description, category and stats.
        /// </summary>
        private static object Project(HangarProject project) => new { name = project.Name, @namespace = new { slug = project.Slug } };

        /// <summary>
        /// Pagination holds only count; Hangar's also gives the limit and offset used.
        /// </summary>
        private static object Page<T>(List<T> items, int? limit, int? offset) => new
        {
            pagination = new { count = items.Count },
            result = items.Skip(offset ?? 0).Take(limit ?? 25),
        };
    }
}
