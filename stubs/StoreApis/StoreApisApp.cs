// Stand-in for the Modrinth and Hangar web services: the app, its catalogue and the files it builds on request.
using System.IO.Compression;
using System.Text.Json;

namespace StoreApis
{
    public static class StoreApisApp
    {
        /// <summary>The app with the Modrinth routes under /modrinth/v2 and the Hangar routes under /hangar/api/v1.</summary>
        public static WebApplication Create(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
            Catalogue catalogue = JsonSerializer.Deserialize<Catalogue>(json, JsonSerializerOptions.Web)!;
            ModrinthRoutes.Map(app, catalogue.Modrinth);
            HangarRoutes.Map(app, catalogue.Hangar);
            return app;
        }

        /// <summary>The address the client used to reach this app, for the file URLs it hands out.</summary>
        public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        /// <summary>A real zip archive holding the given text files.</summary>
        public static IResult Archive(string contentType, params (string Name, string Text)[] files)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, text) in files)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            return Results.Bytes(stream.ToArray(), contentType);
        }

        public static IResult HtmlPage(string title) =>
            Results.Content($"<html><body><h1>{title}</h1><p>Download it from the author's site.</p></body></html>", "text/html");
    }

    public record Catalogue(ModrinthCatalogue Modrinth, HangarCatalogue Hangar);
}
