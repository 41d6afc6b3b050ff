/*
 * STAND-IN for the maker's servers, for tries on this machine only; it is not the real service.
 * - POST v1/activate refuses every activation: no licence is ever issued here, so the program's
 *   licence check stays in force.
 * - POST v1/share keeps the bill's PDF in this stand-in's data folder and answers a link, which
 *   GET v1/share/{id} serves back.
 * Start it on loopback and point the program at it:
 *   dotnet run --project stubs/RenvivoCloud --urls http://127.0.0.1:5080
 *   RENVIVO_LICENCE_API=http://127.0.0.1:5080/  RENVIVO_SHARE_API=http://127.0.0.1:5080/
 */
var app = WebApplication.CreateBuilder(args).Build();
var shared = Path.Combine(app.Environment.ContentRootPath, "data", "shared");
Directory.CreateDirectory(shared);

app.MapPost("/v1/activate", () => Results.Json(new
{
    ok = false,
    error = "This licence server is a stand-in and cannot activate licences. " +
            "Please call RENVIVO TECHNOLOGY LLP for a licence file.",
    licence = (string?)null,
}));

app.MapPost("/v1/share", async (HttpRequest request, string? name) =>
{
    var id = Guid.NewGuid().ToString("N");
    await using (var file = File.Create(Path.Combine(shared, id + ".pdf")))
        await request.Body.CopyToAsync(file);
    await File.WriteAllTextAsync(Path.Combine(shared, id + ".name"), Path.GetFileName(name ?? "bill.pdf"));
    return Results.Json(new { ok = true, url = $"{request.Scheme}://{request.Host}/v1/share/{id}", error = "" });
});

app.MapGet("/v1/share/{id}", (string id) =>
{
    if (!Guid.TryParseExact(id, "N", out _) || !File.Exists(Path.Combine(shared, id + ".pdf")))
        return Results.NotFound();
    return Results.File(Path.Combine(shared, id + ".pdf"), "application/pdf", File.ReadAllText(Path.Combine(shared, id + ".name")));
});

app.Run();
