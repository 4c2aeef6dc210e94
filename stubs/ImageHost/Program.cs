// Stand-in for the product's upload server, which can't be had here: a minimal API for local runs
// and tests that answers the editor's web upload (presign, PUT of the PNG, confirm) and serves the
// share page. Images and the confirm JSON are kept as {slug}.png and {slug}.json in the folder set
// by IMAGEHOST_DIR (environment variable or --IMAGEHOST_DIR option), default a folder in the temp dir.
// Start: dotnet run --project stubs/ImageHost -- --urls http://127.0.0.1:5080
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dir = app.Configuration["IMAGEHOST_DIR"] ?? Path.Combine(Path.GetTempPath(), "imagehost");
Directory.CreateDirectory(dir);
app.Logger.LogInformation("Storing images in {Dir}", dir);

string PngPath(string slug) => Path.Combine(dir, slug + ".png");
bool HasBearer(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ");
IResult Unauthorized() => Results.Json(new { error = "Missing bearer token." }, statusCode: 401);

// Presign: the body ({fileName, fileSize, fileType}) is not needed; the answer is where to PUT the
// bytes and where the image will be served.
app.MapPost("/api/upload", (HttpRequest req) =>
{
    if (!HasBearer(req)) return Unauthorized();
    var slug = Guid.NewGuid().ToString("N")[..12];
    var host = $"{req.Scheme}://{req.Host}";
    return Results.Json(new { url = $"{host}/upload/{slug}", image_url = $"{host}/images/{slug}.png", slug });
});

app.MapPut("/upload/{slug}", async (string slug, HttpRequest req) =>
{
    await using (var file = File.Create(PngPath(slug)))
        await req.Body.CopyToAsync(file);
    return Results.Ok();
});

// Confirm: the JSON (slug, image_url, title, file_size, created_at, expires_at) is kept as sent.
app.MapPost("/api/upload/confirm", async (HttpRequest req) =>
{
    if (!HasBearer(req)) return Unauthorized();
    var json = await new StreamReader(req.Body).ReadToEndAsync();
    var slug = JsonDocument.Parse(json).RootElement.GetProperty("slug").GetString()!;
    await File.WriteAllTextAsync(Path.Combine(dir, slug + ".json"), json);
    return Results.Ok();
});

app.MapGet("/images/{slug}.png", (string slug) =>
    File.Exists(PngPath(slug)) ? Results.File(PngPath(slug), "image/png") : Results.NotFound());

app.MapGet("/screenshot/{slug}", (string slug) =>
    File.Exists(PngPath(slug))
        ? Results.Content($"<!DOCTYPE html><html><body><img src=\"/images/{slug}.png\"></body></html>", "text/html")
        : Results.NotFound());

app.Run();
