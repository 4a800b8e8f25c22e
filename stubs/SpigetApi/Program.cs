// Stand-in for the SpiGet web API, which can't be reached here: the endpoints that SpigetStore calls, served
// from one JSON data file in SpiGet's own field names, read on each request.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

SpigetApi.Create(args).Run();

public static class SpigetApi
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;
        IEnumerable<JsonNode> Resources() => Data()["resources"]!.AsArray().Select(r => r!);
        JsonNode? Resource(int id) => Resources().FirstOrDefault(r => (int)r["id"]! == id);

        var v2 = app.MapGroup("/v2");
        v2.MapGet("/categories", (HttpContext http) => Paged(http, Data()["categories"]!.AsArray().Select(c => c!)));
        v2.MapGet("/resources", (HttpContext http) => Paged(http, Resources()));
        v2.MapGet("/categories/{id:int}/resources", (HttpContext http, int id) => Paged(http, Resources().Where(r => (int)r["category"]!["id"]! == id)));
        v2.MapGet("/search/resources/{term}", (HttpContext http, string term) =>
            Paged(http, Resources().Where(r => ((string)r["name"]!).Contains(term, StringComparison.OrdinalIgnoreCase))));
        v2.MapGet("/resources/{id:int}", (int id) => Resource(id) is { } r ? Results.Json(r) : Results.NotFound());
        v2.MapGet("/resources/{id:int}/download", (int id) => Resource(id) is { } r ? Results.File(Download(r), "application/octet-stream") : Results.NotFound());
        return app;
    }

    private static IResult Paged(HttpContext http, IEnumerable<JsonNode> items)
    {
        var query = http.Request.Query;
        var page = int.TryParse(query["page"], out var p) ? p : 0;
        var size = int.TryParse(query["size"], out var s) ? s : 10;
        var sort = query["sort"].ToString();
        var field = sort.TrimStart('-', '+');
        if (field.Length > 0)
            items = sort.StartsWith('-') ? items.OrderByDescending(i => (double?)i[field]) : items.OrderBy(i => (double?)i[field]);

        var all = items.ToList();
        http.Response.Headers["X-Total"] = all.Count.ToString();
        http.Response.Headers["X-Page-Size"] = size.ToString();
        http.Response.Headers["X-Page-Index"] = page.ToString();
        return Results.Json(all.Skip(page * size).Take(size));
    }

    /// <summary>
    /// The download is generated here: a jar holding only a plugin.yml made from the resource's
    /// name and version, or, when the file type is .zip, a zip of two such jars. SpiGet instead
    /// serves the file that was uploaded for the resource.
    /// </summary>
    private static byte[] Download(JsonNode resource)
    {
        var name = (string)resource["name"]!;
        var version = (string)resource["version"]!["uuid"]!;
        return (string?)resource["file"]?["type"] == ".zip"
            ? Zip(($"{name}.jar", Jar(name, version)), ($"{name}Addon.jar", Jar(name + "Addon", version)))
            : Jar(name, version);
    }

    private static byte[] Jar(string name, string version) =>
        Zip(("plugin.yml", Encoding.UTF8.GetBytes($"name: {name}\nversion: {version}\nmain: {name.ToLowerInvariant()}.{name}\n")));

    private static byte[] Zip(params (string Name, byte[] Content)[] files)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (fileName, content) in files)
            {
                using var entry = zip.CreateEntry(fileName).Open();
                entry.Write(content);
            }
        }
        return stream.ToArray();
    }
}
