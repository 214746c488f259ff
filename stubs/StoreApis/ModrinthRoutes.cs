// Stand-in for the Modrinth API v2: every answer is computed from the catalogue's "modrinth" part.
using System.Text.Json;

namespace StoreApis
{
    public record ModrinthCatalogue(List<ModrinthCategory> Categories, List<string> Loaders, List<ModrinthGameVersion> GameVersions, List<string> ProjectTypes, List<ModrinthProject> Projects);

    public record ModrinthCategory(string Name, string ProjectType);

    public record ModrinthGameVersion(string Version, DateTime Date);

    public record ModrinthProject(string Id, string Slug, string Title, string Description, string ProjectType, List<string> Categories, int Downloads, List<ModrinthVersion> Versions)
    {
        public IEnumerable<string> Loaders => Versions.SelectMany(v => v.Loaders).Distinct();
        public IEnumerable<string> GameVersions => Versions.SelectMany(v => v.GameVersions).Distinct();
    }

    /// <summary>A version with one file; its dependencies are project ids that it requires.</summary>
    public record ModrinthVersion(string Id, string VersionNumber, DateTime DatePublished, List<string> GameVersions, List<string> Loaders, List<string> Requires, string File);

    public static class ModrinthRoutes
    {
        private const string Icon = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><circle cx=\"12\" cy=\"12\" r=\"9\"/></svg>";

        public static void Map(WebApplication app, ModrinthCatalogue catalogue)
        {
            RouteGroupBuilder api = app.MapGroup("/modrinth/v2");

            api.MapGet("/search", (string? query, string? facets, string? index, int? offset, int? limit) =>
            {
                List<List<string>> groups = facets is null ? [] : JsonSerializer.Deserialize<List<List<string>>>(facets)!;
                IEnumerable<ModrinthProject> found = catalogue.Projects.Where(p =>
                    (string.IsNullOrEmpty(query) || new[] { p.Title, p.Slug, p.Description }.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    && groups.All(group => group.Any(facet => Matches(p, facet))));
                // Only index=downloads reorders the results. Any other index keeps catalogue
                // order, whereas Modrinth ranks by relevance by default.
                if (index == "downloads")
                {
                    found = found.OrderByDescending(p => p.Downloads);
                }
                List<ModrinthProject> hits = found.ToList();
                // Only hits and total_hits are sent, and each hit has just four fields; Modrinth's
                // search also returns offset and limit, and its hits are richer.
                return new
                {
                    hits = hits.Skip(offset ?? 0).Take(limit ?? 10).Select(p => new { project_id = p.Id, title = p.Title, project_type = p.ProjectType, categories = p.Categories.Concat(p.Loaders) }),
                    total_hits = hits.Count,
                };
            });

            api.MapGet("/project/{id}", (string id) => FindProject(id) is { } p
                ? Results.Ok(new { id = p.Id, title = p.Title, project_type = p.ProjectType, loaders = p.Loaders })
                : Results.NotFound());

            api.MapGet("/project/{id}/version", (string id, string? loaders, string? game_versions, HttpRequest request) =>
            {
                if (FindProject(id) is not { } p)
                {
                    return Results.NotFound();
                }
                List<string>? loaderList = loaders is null ? null : JsonSerializer.Deserialize<List<string>>(loaders);
                List<string>? gameVersionList = game_versions is null ? null : JsonSerializer.Deserialize<List<string>>(game_versions);
                return Results.Ok(p.Versions
                    .Where(v => (loaderList is null || v.Loaders.Intersect(loaderList).Any()) && (gameVersionList is null || v.GameVersions.Intersect(gameVersionList).Any()))
                    .Select(v => Version(p, v, request)));
            });

            api.MapGet("/version/{id}", (string id, HttpRequest request) =>
                catalogue.Projects.SelectMany(p => p.Versions.Select(v => (p, v))).FirstOrDefault(pv => pv.v.Id == id) is ({ } p, { } v)
                    ? Results.Ok(Version(p, v, request))
                    : Results.NotFound());

            // Tags carry only these fields; Modrinth's categories also have a header, and its
            // loaders list their supported project types.
            api.MapGet("/tag/category", () => catalogue.Categories.Select(c => new { icon = Icon, name = c.Name, project_type = c.ProjectType }));
            api.MapGet("/tag/loader", () => catalogue.Loaders.Select(name => new { name }));
            // Game versions here lack Modrinth's version_type and major fields.
            api.MapGet("/tag/game_version", () => catalogue.GameVersions.Select(v => new { version = v.Version, date = v.Date }));
            api.MapGet("/tag/project_type", () => catalogue.ProjectTypes);

            // A .jar is a plugin archive, a .zip holds two files, anything else is a web page.
            app.MapGet("/modrinth/files/{versionId}/{fileName}", (string versionId, string fileName) =>
            {
                if (catalogue.Projects.SelectMany(p => p.Versions.Select(v => (p, v))).FirstOrDefault(pv => pv.v.Id == versionId && pv.v.File == fileName) is not ({ } p, { } v))
                {
                    return Results.NotFound();
                }
                string pluginYml = $"name: {p.Title}\nversion: {v.VersionNumber}\n";
                return Path.GetExtension(fileName) switch
                {
                    ".jar" => StoreApisApp.Archive("application/java-archive", ("plugin.yml", pluginYml)),
                    ".zip" => StoreApisApp.Archive("application/zip", ($"{p.Slug}/plugin.yml", pluginYml), ($"{p.Slug}/README.txt", p.Description)),
                    _ => StoreApisApp.HtmlPage(p.Title),
                };
            });

            ModrinthProject? FindProject(string id) => catalogue.Projects.FirstOrDefault(p => p.Id == id || p.Slug == id);
        }

        /// <summary>A facet "key:value": categories (which loaders match too), versions (game versions) or project_type.</summary>
        private static bool Matches(ModrinthProject project, string facet)
        {
            string[] parts = facet.Split(':', 2);
            // Any other facet key matches nothing here, while Modrinth accepts further keys such
            // as client_side and license.
            return parts[0] switch
            {
                "categories" => project.Categories.Concat(project.Loaders).Contains(parts[1]),
                "versions" => project.GameVersions.Contains(parts[1]),
                "project_type" => project.ProjectType == parts[1],
                _ => false,
            };
        }

        private static object Version(ModrinthProject project, ModrinthVersion version, HttpRequest request) => new
        {
            id = version.Id,
            version_number = version.VersionNumber,
            date_published = version.DatePublished,
            dependencies = version.Requires.Select(id => new { project_id = id, dependency_type = "required" }),
            files = new[] { new { url = $"{StoreApisApp.BaseUrl(request)}/modrinth/files/{version.Id}/{version.File}", filename = version.File, primary = true } },
        };
    }
}
