// Stand-in for the maker's shop backend: the desktop endpoints under /api/v1/mosaic/desktop/ that
// the program calls (Updates/DesktopApi.cs, the upload url set in Program.cs). It is no shop: it
// takes no payment, so every purchase stays unpaid, and it signs nothing. Countries, print formats,
// prices and the latest version come from the JSON files in Data/; error reports and uploaded files
// are written to the folder given with --out (a new temp folder when none is given).
//
//   dotnet run --project stubs/DesktopApiStub -- --urls http://127.0.0.1:5080 [--out DIR]
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves JSON endpoints under one route group, plus a few HTML pages, and rereads the Data files
// on every request, so an edited file takes effect without a restart. Purchases live only in an
// in-memory concurrent dictionary keyed by a random token, so the status query and the checkout
// page know only tokens created since this process started.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();

string dataDir = Path.Combine(AppContext.BaseDirectory, "Data");
string outDir = Path.GetFullPath(app.Configuration["out"] ?? Path.Combine(Path.GetTempPath(), "desktop-api-stub-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
string reportsDir = Directory.CreateDirectory(Path.Combine(outDir, "error-reports")).FullName;
string uploadsDir = Directory.CreateDirectory(Path.Combine(outDir, "uploads")).FullName;
Console.WriteLine("Desktop API stand-in: error reports go to " + reportsDir + ", uploads to " + uploadsDir);

ConcurrentDictionary<string, Purchase> purchases = new();

JsonNode Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, name)))!;

// A name in the requested language, else English.
string? Named(JsonNode? names, string? lang) => (string?)names?[lang ?? "en"] ?? (string?)names?["en"];

string BaseUrl(HttpRequest request) => request.Scheme + "://" + request.Host;

RouteGroupBuilder api = app.MapGroup("/api/v1/mosaic/desktop");

api.MapGet("/releases/latest", (HttpRequest request) =>
{
    JsonNode release = Data("release.json");
    string baseUrl = BaseUrl(request);
    return Results.Json(new
    {
        data = new
        {
            version = (string?)release["version"],
            date = (string?)release["date"],
            downloadUrl = baseUrl + "/app/download",
            downloadPageUrl = baseUrl + "/app/download",
            changelogUrl = baseUrl + "/app/changelog"
        }
    });
});

api.MapGet("/countries", (string? lang) =>
{
    JsonNode countries = Data("countries.json");
    return Results.Json(new
    {
        detected = (string?)countries["detected"],
        data = countries["countries"]!.AsArray().Select(c => new { country = (string?)c!["country"], name = Named(c["names"], lang), unit = (string?)c["unit"] })
    });
});

api.MapGet("/print-formats", (string? country, string? unit, string? lang) =>
{
    JsonNode countries = Data("countries.json");
    JsonNode formats = Data("print-formats.json");
    string? shop = null;
    // A country picks its unit and shop; a bare unit has no shop; neither means the detected country.
    if (string.IsNullOrEmpty(unit))
    {
        country = string.IsNullOrEmpty(country) ? (string?)countries["detected"] : country.ToUpperInvariant();
        JsonNode? entry = countries["countries"]!.AsArray().FirstOrDefault(c => (string?)c!["country"] == country);
        if (entry == null)
            return Results.NotFound(new { error = "unknown country " + country });
        unit = (string?)entry["unit"];
        shop = (string?)entry["shop"];
    }
    else
        country = null;
    if (formats["units"]![unit!] is not JsonArray list)
        return Results.NotFound(new { error = "unknown unit " + unit });
    JsonArray materials = formats["materials"]!.AsArray();
    return Results.Json(new
    {
        data = new
        {
            country,
            shop,
            unit,
            formats = list.Select(f => new
            {
                width = (double)f!["width"]!,
                height = (double)f["height"]!,
                unit,
                aspectRatio = (string?)f["aspectRatio"],
                group = (string?)f["group"],
                // Without a shop there is nothing to print on.
                materials = shop == null ? [] : f["materials"]!.AsArray().Select(id => materials.First(m => (int)m!["id"]! == (int)id!))
                    .Select(m => new { id = (int)m!["id"]!, title = Named(m["names"], lang) }).ToArray()
            })
        }
    });
});

api.MapGet("/purchase-offer", (string? country) =>
{
    JsonNode offer = Data("purchase-offer.json");
    JsonNode prices = offer["prices"]![country?.ToUpperInvariant() ?? "default"] ?? offer["prices"]!["default"]!;
    return Results.Json(new
    {
        data = new
        {
            enabled = (bool)offer["enabled"]!,
            available = (bool)offer["available"]!,
            proPrice = (string?)prices["proPrice"],
            resultPrice = (string?)prices["resultPrice"],
            worthFrom = (int?)offer["worthFrom"]
        }
    });
});

api.MapPost("/purchases", (PurchaseRequest body, HttpRequest request) =>
{
    if (body.Product is not ("PRO" or "RESULT") || (body.Product == "RESULT" && string.IsNullOrEmpty(body.ResultId)))
        return Results.BadRequest(new { error = "product must be PRO, or RESULT with a resultId" });
    string token = Guid.NewGuid().ToString("N");
    purchases[token] = new Purchase(body.Product, body.ResultId, body.Language, body.Country);
    Console.WriteLine($"Purchase {token} created: {body.Product} {body.ResultId} ({body.Country}, {body.Language})");
    return Results.Json(new { data = new { token, url = BaseUrl(request) + "/app/checkout/" + token } });
});

api.MapGet("/purchases/{token}", (string token) =>
    purchases.TryGetValue(token, out Purchase? purchase)
        ? Results.Json(new { data = new { status = purchase.Status } })
        : Results.NotFound(new { error = "unknown purchase" }));

api.MapPost("/error-reports", async (HttpRequest request) =>
{
    JsonNode? report = await JsonNode.ParseAsync(request.Body);
    if (report is not JsonObject)
        return Results.BadRequest(new { error = "no report" });
    string id = Path.GetFileName((string?)report["reportId"] ?? string.Empty);
    string path = Path.Combine(reportsDir, (id.Length > 0 ? id : Guid.NewGuid().ToString("N")) + ".json");
    await File.WriteAllTextAsync(path, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine("Error report stored: " + path);
    return Results.Json(new { data = new { reportId = id } });
});

// Each order file comes as multipart form data; every file part is stored under its own name.
api.MapPost("/uploads", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
        return Results.BadRequest(new { error = "multipart form data expected" });
    IFormCollection form = await request.ReadFormAsync();
    List<object> stored = [];
    foreach (IFormFile file in form.Files)
    {
        string name = Path.GetFileName(file.FileName);
        await using (FileStream target = File.Create(Path.Combine(uploadsDir, name)))
            await file.CopyToAsync(target);
        stored.Add(new { name, size = file.Length });
        Console.WriteLine($"Upload stored: {name} ({file.Length} bytes)");
    }
    return stored.Count > 0 ? Results.Json(new { data = stored }) : Results.BadRequest(new { error = "no file" });
});

// The pages the program opens in the browser.
app.MapGet("/app/checkout/{token}", (string token) =>
    purchases.TryGetValue(token, out Purchase? purchase)
        ? Page("Checkout", $"Purchase {token}: {purchase.Product}{(purchase.ResultId is { } id ? " " + id : string.Empty)}, status {purchase.Status}. This stand-in takes no payment; the purchase stays pending.")
        : Results.NotFound());

app.MapGet("/app/{target}", (string target, HttpRequest request) => Page(target, $"Stand-in page '{target}' {request.QueryString}"));

app.Run();

static IResult Page(string title, string text) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
    "text/html; charset=utf-8");

record PurchaseRequest(string? Product, string? ResultId, string? Language, string? Country);

class Purchase(string? product, string? resultId, string? language, string? country)
{
    public string? Product { get; } = product;
    public string? ResultId { get; } = resultId;
    public string? Language { get; } = language;
    public string? Country { get; } = country;
    public string Status { get; } = "PENDING";
}
