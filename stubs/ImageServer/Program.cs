// Stand-in for the image server that SendFileImage posts to: the real one is an outside host that can't be had here.
// POST /api/post_image stores the image under its file name and its metadata beside it in the store folder.
using System.Text.Json;

var app = WebApplication.Create(args);
var store = app.Configuration["store"] ?? "received";
Directory.CreateDirectory(store);

app.MapPost("/api/post_image", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
        return Results.BadRequest();
    var form = await request.ReadFormAsync();
    var image = form.Files["image"];
    string metadata = form["metadata"];
    if (image == null || metadata == null)
        return Results.BadRequest();
    try
    {
        JsonDocument.Parse(metadata).Dispose();
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }
    var path = Path.Combine(store, Path.GetFileName(image.FileName));
    if (File.Exists(path))
        return Results.Conflict();
    using (var file = File.Create(path))
        await image.CopyToAsync(file);
    await File.WriteAllTextAsync(path + ".json", metadata);
    return Results.Created();
});

app.Run();
